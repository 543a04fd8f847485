/*
 * Provides small helpers used around the connector: Base64 text coding, port and scheme defaults
 * per connection type, wildcard tokens for URI parameters, success and error tests on operations,
 * and classifiers for call and conference events. The event classifiers compare exact runtime
 * types against fixed sets. The call-id and detach tests accept a wrapper event, a single-call
 * event or a redirect event carrying several calls, and each overload returns false on null input
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    static class Extensions
    {
        public static string Base64Encode(this string a_plainText)
        {
            if (a_plainText == null)
            {
                return string.Empty;
            }
            // Text is taken as UTF-16 little-endian bytes, so the output round-trips only through
            // Base64Decode below, not through decoders that assume UTF-8. Null yields an empty
            // string.
            var bytes = Encoding.Unicode.GetBytes(a_plainText);
            return Convert.ToBase64String(bytes);
        }
        public static string Base64Decode(this string a_base64EncodedData)
        {
            if (a_base64EncodedData == null)
            {
                return string.Empty;
            }
            // Input that is not valid Base64 makes FromBase64String throw FormatException, which
            // reaches the caller.
            var data = Convert.FromBase64String(a_base64EncodedData);
            return Encoding.Unicode.GetString(data);
        }

        public static int DefaultPort(this BSConnectionType a_connection)
        {
            // tcp and tls have fixed ports of their own, and values not listed give 0.
            switch (a_connection)
            {
                case BSConnectionType.http:
                    return 80;

                case BSConnectionType.https:
                    return 443;

                case BSConnectionType.tcp:
                    return 8011;

                case BSConnectionType.tls:
                    return 8012;

                default:
                    return 0;
            }
        }

        public static string ToSchema(this BSConnectionType a_connection)
        {
            // Only the two HTTP types map to a URI scheme; tcp, tls and any other value give null.
            switch (a_connection)
            {
                case BSConnectionType.http:
                    return "http";

                case BSConnectionType.https:
                    return "https";

                default:
                    return null;
            }
        }

        public static IPAddress ToIPAddress(this string a_ip, IPAddress a_fallback = null)
        {
            // Null or unparseable text falls back to a_fallback, or to IPAddress.None when no
            // fallback is given, so the result is never null.
            if (!IPAddress.TryParse(a_ip, out var ipa))
            {
                ipa = a_fallback ?? IPAddress.None;
            }
            return ipa;
        }

        public static string ToWildcard(this BSParamName a_param)
        {
            // Formats the enum name between percent signs, so a value named X becomes %X%;
            // ToWildcardQuery below gives X=%X%.
            return string.Format("%{0}%", a_param);
        }

        public static string ToWildcardQuery(this BSParamName a_param)
        {
            return string.Format("{0}=%{1}%", a_param, a_param);
        }

        public static string FormatError(this BSOperation a_operation)
        {
            // Returns null unless a response code is set and lies outside 200-299. Otherwise it
            // returns the stored reason, falling back to the code text when the reason is null.
            if (a_operation == null || !a_operation.ResponseReceived || a_operation.Success)
            {
                return null;
            }
            return a_operation.ResponseReason ?? string.Format("Code {0}", a_operation.ResponseCode);
        }

        public static bool IsSuccess(this HttpStatusCode a_code)
        {
            // Only 200 through 299 count as success, so the 900 and 901 codes from TrySetError and
            // the zero of no response all fail.
            return (int)a_code >= 200 && (int)a_code < 300;
        }

        /// <summary>
        /// Membership is checked with GetType, so only these exact classes count; a subclass of one
        /// of them is not included.
        /// </summary>
        private static readonly HashSet<Type> m_newCallEvents = new HashSet<Type>
        {
            typeof(BS.CallOriginatingEvent),
            typeof(BS.CallOriginatedEvent),

            typeof(BS.CallReceivedEvent),

            typeof(BS.CallAnsweredEvent),

            typeof(BS.CallHeldEvent),

            typeof(BS.CallRetrievedEvent),

            typeof(BS.CallUpdatedEvent),

            typeof(BS.CallPickedUpEvent),

            typeof(BS.CallForwardedEvent),

            typeof(BS.CallCollectingEvent),
        };

        public static bool IsNewCallEvent(this BS.CallEvent a_callEvent)
        {
            if (a_callEvent == null)
            {
                return false;
            }
            return m_newCallEvents.Contains(a_callEvent.GetType());
        }

        public static bool IsNewCallState(this BS.Call a_call)
        {
            if (a_call == null)
            {
                return false;
            }
            switch (a_call.state)
            {
                case BS.CallState.Alerting:
                case BS.CallState.Active:
                    return true;
            }
            return false;
        }

        private static readonly HashSet<Type> m_newConferenceEvents = new HashSet<Type>
        {
            typeof(BS.ConferenceUpdatedEvent),

            typeof(BS.ConferenceStartedEvent),

            typeof(BS.ConferenceRetrievedEvent),

            typeof(BS.ConferenceHeldEvent),
        };

        public static bool IsNewConferenceEvent(this BS.ConferenceEvent a_conferenceEvent)
        {
            if (a_conferenceEvent == null)
            {
                return false;
            }
            return m_newConferenceEvents.Contains(a_conferenceEvent.GetType());
        }

        public static bool IsNewConferenceState(this BS.Conference a_conference)
        {
            if (a_conference == null)
            {
                return false;
            }
            switch (a_conference.state)
            {
                case BS.ConferenceState.Active:
                case BS.ConferenceState.Held:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// These are the events that can end a call. The detach tests also require the call itself
        /// to be Released or Detached, so membership alone is not enough.
        /// </summary>
        private static readonly HashSet<Type> m_detachCallEvents = new HashSet<Type>
        {
            typeof(BS.CallReleasedEvent),
            typeof(BS.CallReleasingEvent),

            typeof(BS.CallRedirectedEvent),
        };

        public static bool IsDetachCallEvent(this BSEvent a_event, string a_callId)
        {
            if (a_event == null)
            {
                return false;
            }
            // The wrapped event is tried first as a single-call event and then as a redirect
            // event. Each as cast yields null for the wrong type, and each overload returns false
            // on null. Only the redirect path uses a_callId; a single-call event is judged on its
            // own call state.
            return (a_event.Event as BS.CallEvent).IsDetachCallEvent()
                || (a_event.Event as BS.CallRedirectedEvent).IsDetachCallEvent(a_callId);
        }

        public static bool IsDetachCallEvent(this BS.CallEvent a_callEvent)
        {
            if (a_callEvent == null || a_callEvent.call == null)
            {
                return false;
            }
            if (!m_detachCallEvents.Contains(a_callEvent.GetType()))
            {
                return false;
            }
            return a_callEvent.call.state == BS.CallState.Released
                || a_callEvent.call.state == BS.CallState.Detached;
        }

        public static bool IsDetachCallEvent(this BS.CallRedirectedEvent a_callEvent, string a_callId)
        {
            if (a_callEvent == null || a_callEvent.calls == null)
            {
                return false;
            }
            if (!m_detachCallEvents.Contains(a_callEvent.GetType()))
            {
                return false;
            }

            // Finds the first listed call with this id, so only that call's state decides. A
            // redirect where other calls ended but this one did not returns false.
            var atdc = a_callEvent.calls.FirstOrDefault(x => x.IsEqualCallId(a_callId));
            if (atdc == null)
            {
                return false;
            }
            return atdc.state == BS.CallState.Released
                || atdc.state == BS.CallState.Detached;
        }

        public static bool IsEqualCallId(this BS.Call a_call, string a_callId)
        {
            if (a_call == null)
            {
                return false;
            }
            // Uses ordinal, case-sensitive comparison, and a call whose callId is null matches
            // only a null a_callId.
            return string.Equals(a_call.callId, a_callId);
        }

        public static bool IsEqualCallId(this BSEvent a_event, string a_callId)
        {
            if (a_event == null)
            {
                return false;
            }
            return (a_event.Event as BS.CallEvent).IsEqualCallId(a_callId)
                || (a_event.Event as BS.CallRedirectedEvent).IsEqualCallId(a_callId);
        }

        public static bool IsEqualCallId(this BS.CallRedirectedEvent a_callEvent, string a_callId)
        {
            if (a_callEvent == null || a_callEvent.calls == null)
            {
                return false;
            }
            return a_callEvent.calls.Any(x => x.IsEqualCallId(a_callId));
        }

        public static bool IsEqualCallId(this BS.CallEvent a_callEvent, string a_callId)
        {
            if (a_callEvent == null)
            {
                return false;
            }
            // A null call is passed on to the Call overload, which returns false.
            return a_callEvent.call.IsEqualCallId(a_callId);
        }

        public static TelUri ToUri(this BS.Address a_address)
        {
            if (a_address == null)
            {
                return null;
            }
            // A null address and text that TelUri cannot parse both give null.
            if (!TelUri.TryParse(a_address.Value, out var uri))
            {
                return null;
            }
            return uri;
        }

        public static bool IsDisconnected(this BSConnectionState a_state)
        {
            return a_state == BSConnectionState.Disconnected;
        }

        public static bool IsFailed(this BSConnectionState a_state)
        {
            return a_state == BSConnectionState.Failed;
        }

        public static bool IsConnected(this BSConnectionState a_state)
        {
            return a_state == BSConnectionState.Connected;
        }

        public static bool IsConnecting(this BSConnectionState a_state)
        {
            return a_state == BSConnectionState.Connecting;
        }

        public static bool IsConnectedOrConnecting(this BSConnectionState a_state)
        {
            // Disconnected and Failed both return false here.
            return a_state == BSConnectionState.Connected
                || a_state == BSConnectionState.Connecting;
        }
    }
}
