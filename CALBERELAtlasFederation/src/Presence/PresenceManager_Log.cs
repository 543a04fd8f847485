/*
 * Trace helpers for presence logging: each overload takes a subscription, a user guid or a pair of
 * URIs, checks that the log level is active, applies the URI filter in HideTrace, and logs the
 * caller's text prefixed with ids and URIs. The message is built lazily inside the lambda given to
 * Log.Presence.TRACE, and the caller's member, file and line are forwarded so the entry names the
 * call site rather than Trace. Each overload picks one URI as the internal side and one as the
 * external side for the filter.
 */
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.User;
using SIPSorcery.SIP;
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace CALBEREL.Atlas.Federation.Presence
{
    partial class PresenceManager
    {
        /// <summary>
        /// Returns true (hide) only when FederationTraceUriFilter is set and neither URI contains
        /// it, ignoring case; with no filter every trace is shown. Example: filter "ABC" becomes
        /// "abc", and a trace is shown if either parameterless URI, lowercased, contains "abc".
        /// </summary>
        private static bool HideTrace(SIPURI a_internal, SIPURI a_external)
        {
            string uriFilter = Config.ATConfigFile.FederationTraceUriFilter ;
            if (string.IsNullOrWhiteSpace(uriFilter))
            {
                return false;
            }

            uriFilter = uriFilter.ToLowerInvariant();

            // A null URI becomes an empty string, which never contains the non-blank filter, so
            // the other URI alone decides.
            string internalUri = (a_internal == null) ? "" : a_internal.ToParameterlessString().ToLowerInvariant();
            string externalUri = (a_external == null) ? "" : a_external.ToParameterlessString().ToLowerInvariant();

            return !internalUri.Contains(uriFilter) && !externalUri.Contains(uriFilter);
        }

        internal static void Trace(Subscription a_subscription, Func<object> a_messageFunc, ATLogLevel a_level = ATLogLevel.DETAIL, ATLogEventType a_type = ATLogEventType.SYSTEM, [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            // The level check comes first, so the configured filter is read only for active
            // levels.
            if (Log.Presence.IsActive(a_level))
            {
                // The observed user is the internal side and the observing user the external side
                // in this overload.
                if (HideTrace(a_subscription.ObservedUser, a_subscription.ObservingUser))
                {
                    return;
                }

                Log.Presence.TRACE(() =>
                {
                    // 200 is only the initial capacity; the builder grows as needed.
                    var sb = new StringBuilder(200);
                    sb.AppendFormat("Subscription: {0}", a_subscription.SubscriptionId); sb.AppendLine();
                    sb.AppendFormat("UserGuid: {0}", a_subscription.XPhoneUserGuid); sb.AppendLine();
                    sb.AppendFormat("Observed User: {0}", a_subscription.ObservedUser.ToParameterlessString()); sb.AppendLine();
                    sb.AppendFormat("Observing User: {0}", a_subscription.ObservingUser.ToParameterlessString()); sb.AppendLine();
                    // A null message, or a null ToString result, appends nothing.
                    sb.Append(a_messageFunc()?.ToString());
                    return sb.ToString();
                }, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
            }
        }

        internal static void Trace(OutboundSubscription a_subscription, Func<object> a_messageFunc, ATLogLevel a_level = ATLogLevel.DETAIL, ATLogEventType a_type = ATLogEventType.SYSTEM, [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            if (Log.Presence.IsActive(a_level))
            {
                // The internal URI is looked up from the user guid before filtering, so the lookup
                // runs for every active-level call even when the trace is then hidden; a null
                // result leaves ObservedUser alone to decide and prints an empty value.
                var internalSip = UserManagerServices.GetSipUriByUserGuid(a_subscription.XPhoneUserGuid);
                if (HideTrace(internalSip, a_subscription.ObservedUser))
                {
                    return;
                }

                Log.Presence.TRACE(() =>
                {
                    var sb = new StringBuilder(200);
                    // A null or empty TransportId prints as "not set".
                    sb.AppendFormat("OutboundSubscription: {0} - {1}", a_subscription.SubscriptionId, String.IsNullOrEmpty(a_subscription.TransportId) ? "not set" : a_subscription.TransportId); sb.AppendLine();
                    sb.AppendFormat("UserGuid: {0}", a_subscription.XPhoneUserGuid); sb.AppendLine();
                    sb.AppendFormat("InternalSip: {0}", internalSip?.ToParameterlessString()); sb.AppendLine();
                    sb.AppendFormat("ExternalSip: {0}", a_subscription.ObservedUser.ToParameterlessString()); sb.AppendLine();
                    sb.Append(a_messageFunc()?.ToString());
                    return sb.ToString();
                }, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
            }
        }

        internal static void Trace(OutboundSubscriptionSip a_subscription, Func<object> a_messageFunc, ATLogLevel a_level = ATLogLevel.DETAIL, ATLogEventType a_type = ATLogEventType.SYSTEM, [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            if (Log.Presence.IsActive(a_level))
            {
                // The SIP subscription's observing user is the internal side and the parent
                // subscription's observed user the external side.
                if (HideTrace(a_subscription.ObservingUser, a_subscription.Subscription.ObservedUser))
                {
                    return;
                }

                Log.Presence.TRACE(() =>
                {
                    var sb = new StringBuilder(200);
                    sb.AppendFormat("OutboundSubscriptionSip: {0}", a_subscription.CallId); sb.AppendLine();
                    sb.AppendFormat("OutboundSubscription: {0} - {1}", a_subscription.Subscription.SubscriptionId, String.IsNullOrEmpty(a_subscription.Subscription.TransportId) ? "not set" : a_subscription.Subscription.TransportId); sb.AppendLine();
                    sb.AppendFormat("UserGuid: {0}", a_subscription.Subscription.XPhoneUserGuid); sb.AppendLine();
                    sb.AppendFormat("InternalSip: {0}", a_subscription.ObservingUser.ToParameterlessString()); sb.AppendLine();
                    sb.AppendFormat("ExternalSip: {0}", a_subscription.Subscription.ObservedUser.ToParameterlessString()); sb.AppendLine();
                    sb.Append(a_messageFunc()?.ToString());
                    return sb.ToString();
                }, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
            }
        }

        internal static void Trace(InboundSubscription a_subscription, Func<object> a_messageFunc, ATLogLevel a_level = ATLogLevel.DETAIL, ATLogEventType a_type = ATLogEventType.SYSTEM, [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            if (Log.Presence.IsActive(a_level))
            {
                // The resource URI is internal and the subscriber URI external, the same mapping
                // as in the InboundSubscriptionSip overload.
                if (HideTrace(a_subscription.ResourceUri, a_subscription.SubscriberUri))
                {
                    return;
                }

                Log.Presence.TRACE(() =>
                {
                    var sb = new StringBuilder(200);
                    sb.AppendFormat("InboundSubscription: {0}", a_subscription.SubscriptionId); sb.AppendLine();
                    sb.AppendFormat("InboundSubscriptionSip: {0}", a_subscription.SubscriptionSip.CallId); sb.AppendLine();
                    // The user guid is read through SubscriptionSip.
                    sb.AppendFormat("UserGuid: {0}", a_subscription.SubscriptionSip.XPhoneUserId); sb.AppendLine();
                    sb.AppendFormat("InternalSip: {0}", a_subscription.ResourceUri.ToParameterlessString()); sb.AppendLine();
                    sb.AppendFormat("ExternalSip: {0}", a_subscription.SubscriberUri.ToParameterlessString()); sb.AppendLine();
                    sb.Append(a_messageFunc()?.ToString());
                    return sb.ToString();
                }, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
            }
        }

        internal static void Trace(InboundSubscriptionSip a_subscription, Func<object> a_messageFunc, ATLogLevel a_level = ATLogLevel.DETAIL, ATLogEventType a_type = ATLogEventType.SYSTEM, [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            if (Log.Presence.IsActive(a_level))
            {
                if (HideTrace(a_subscription.ResourceUri, a_subscription.SubscriberUri))
                {
                    return;
                }

                Log.Presence.TRACE(() =>
                {
                    var sb = new StringBuilder(200);
                    sb.AppendFormat("InboundSubscription: {0}", a_subscription.SubscriptionId); sb.AppendLine();
                    sb.AppendFormat("InboundSubscriptionSip: {0}", a_subscription.CallId); sb.AppendLine();
                    sb.AppendFormat("UserGuid: {0}", a_subscription.XPhoneUserId); sb.AppendLine();
                    sb.AppendFormat("InternalSip: {0}", a_subscription.ResourceUri.ToParameterlessString()); sb.AppendLine();
                    sb.AppendFormat("ExternalSip: {0}", a_subscription.SubscriberUri.ToParameterlessString()); sb.AppendLine();
                    sb.Append(a_messageFunc()?.ToString());
                    return sb.ToString();
                }, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
            }
        }

        internal static void Trace(ATGuid a_userguid, Func<object> a_messageFunc, ATLogLevel a_level = ATLogLevel.DETAIL, ATLogEventType a_type = ATLogEventType.SYSTEM, [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            if (Log.Presence.IsActive(a_level))
            {
                var internalSip = UserManagerServices.GetSipUriByUserGuid(a_userguid);
                // Only the internal URI is checked; with a filter set, the trace shows only if the
                // user's SIP URI contains it, and a user whose lookup returns null is always
                // hidden.
                if (HideTrace(internalSip, null))
                {
                    return;
                }

                Log.Presence.TRACE(() =>
                {
                    var sb = new StringBuilder(200);
                    sb.AppendFormat("UserGuid: {0}", a_userguid.ToString()); sb.AppendLine();
                    sb.AppendFormat("InternalSip: {0}", internalSip?.ToParameterlessString()); sb.AppendLine();
                    sb.Append(a_messageFunc()?.ToString());
                    return sb.ToString();
                }, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
            }
        }

        internal static void Trace(ATUri a_internalUserUri, ATUri a_externalUserUri, Func<object> a_messageFunc, ATLogLevel a_level = ATLogLevel.DETAIL, ATLogEventType a_type = ATLogEventType.SYSTEM, [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            if (Log.Presence.IsActive(a_level))
            {
                // Either URI may be null; the null-conditional passes null on, which HideTrace
                // treats as an empty string.
                if (HideTrace(a_internalUserUri?.ToSipUri(), a_externalUserUri?.ToSipUri()))
                {
                    return;
                }

                Log.Presence.TRACE(() =>
                {
                    var sb = new StringBuilder(200);
                    // The section for a null URI is left out of the message entirely.
                    if (a_internalUserUri != null)
                    {
                        sb.AppendFormat("Internal Uri: {0}", a_internalUserUri); sb.AppendLine();
                        sb.AppendFormat("UserGuid: {0}", a_internalUserUri.ToUserGuid()); sb.AppendLine();
                        sb.AppendFormat("InternalSip: {0}", a_internalUserUri.ToSipUri()?.ToParameterlessString()); sb.AppendLine();
                    }
                    if (a_externalUserUri != null)
                    {
                        sb.AppendFormat("External Uri: {0}", a_externalUserUri); sb.AppendLine();
                        sb.AppendFormat("ExternalSip: {0}", a_externalUserUri.ToSipUri()?.ToParameterlessString()); sb.AppendLine();
                    }
                    sb.Append(a_messageFunc()?.ToString());
                    return sb.ToString();
                }, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
            }
        }

        internal static void Trace(SIPURI a_internalUserUri, SIPURI a_externalUserUri, Func<object> a_messageFunc, ATLogLevel a_level = ATLogLevel.DETAIL, ATLogEventType a_type = ATLogEventType.SYSTEM, [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            if (Log.Presence.IsActive(a_level))
            {
                if (HideTrace(a_internalUserUri, a_externalUserUri))
                {
                    return;
                }

                Log.Presence.TRACE(() =>
                {
                    var sb = new StringBuilder(200);
                    if (a_internalUserUri != null)
                    {
                        // The user id is resolved from the SIP URI only when the message is
                        // actually built.
                        sb.AppendFormat("UserGuid: {0}", UserManagerServices.GetXPhoneUserId(a_internalUserUri)); sb.AppendLine();
                        sb.AppendFormat("InternalSip: {0}", a_internalUserUri.ToParameterlessString()); sb.AppendLine();
                    }
                    if (a_externalUserUri != null)
                    {
                        sb.AppendFormat("ExternalSip: {0}", a_externalUserUri.ToParameterlessString()); sb.AppendLine();
                    }
                    sb.Append(a_messageFunc()?.ToString());
                    return sb.ToString();
                }, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
            }
        }
    }
}
