using System;
using System.Text;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// Class to add or change functionality to the <see cref="SIPHeader"/> type.
    /// </summary>
    internal static class ExtensionsSIPHeader
    {
        /// <summary>
        /// Sets the 'ms-asserted-verification-level' HEADER to indicate a trusted Skype for B counterpart, needed for Remote Management / Remote Macros from the partner to us.
        /// </summary>
        public static void SetMicrosoftVerificationLevel(this SIPHeader a_sipHeader)
        {
            // SetHeader replaces an existing entry, so repeated calls leave a single header.
            a_sipHeader.SetHeader("ms-asserted-verification-level", "ms-source-verified-user=verified");
        }

        public static bool TryGetMicrosoftVerificationLevel(this SIPHeader a_sipHeader, out string a_level)
        {
            return a_sipHeader.TryGetHeader("ms-asserted-verification-level", out a_level);
        }

        /// <summary>
        /// Sets the 'ms-telemetry-id' header.
        /// As the telemetry id comes from SfB, we can assume that this binding is made there. The binding in the XMPP world are made by anonymous on the server.
        /// So don't set this header in the XMPP world!
        /// </summary>
        public static void SetMicrosoftTelemetryId(this SIPHeader a_sipHeader, string telemetryId)
        {
            // An empty id leaves any existing header in place.
            if (string.IsNullOrEmpty(telemetryId))
            {
                return;
            }

            a_sipHeader.SetHeader("ms-telemetry-id", telemetryId);
        }

        /// <summary>
        /// XPhone DND. Re Fed-HLD-112 - Forwarding disabled for X-Phone "Do not disturb" buddy state
        /// </summary>
        public static void SetClientDiagnosticToUserDoNotWantToBeDisturbed(this SIPHeader a_sipHeader)
        {
            // The value is the diagnostic code followed by a quoted reason text.
            a_sipHeader.SetHeader("ms-client-diagnostics", "52070; reason=\"User does not want to be disturbed\"");
        }

        public static bool TryGetMicrosoftTelemetryId(this SIPHeader a_sipHeader, out Guid a_id)
        {
            // Guid.Empty is returned when the header is missing; a present but unparsable value
            // also returns false.
            a_id = Guid.Empty;

            if (!a_sipHeader.TryGetHeader("ms-telemetry-id", out string l_id))
            {
                return false;
            }

            return Guid.TryParse(l_id, out a_id);
        }

        /// <summary>
        /// Does not parse wether this methods SHALL be addressed or not. This is why piggybacking is the only mode of operation for subscriptions. 
        /// </summary>
        public static bool SupportsMsPiggybackFirstNotify(this SIPHeader a_sipHeader)
        {
            // A null Supported header yields false.
            return a_sipHeader.Supported?.Contains("ms-piggyback-first-notify") == true;
        }

        public static void SetSubscriptionEnhancePresenceContentType(this SIPHeader a_sipHeader)
        {
            // The boundary is fixed; body parts must use the same boundary, which GetBoundary
            // reads back.
            a_sipHeader.ContentType = "multipart/related; type=\"application/rlmi+xml\"; start=resourceList; boundary=9250dbba7cdf422e9d448b68ffb3644a";
        }

        /// <returns>the boundary of the Content-Type HEADER.</returns>
        public static string GetBoundary(this SIPHeader a_sipHeader)
        {
            // A null Content-Type is treated like a missing boundary and returns an empty string.
            int l_indexOfBoundary = a_sipHeader.ContentType?.IndexOf("boundary=") ?? -1;
            if (l_indexOfBoundary < 0)
            {
                return string.Empty;
            }

            string l_boundary = a_sipHeader.ContentType.Substring(l_indexOfBoundary + "boundary=".Length)?.Trim();
            // E.g. "multipart/related; boundary=abc; start=x" gives "abc"; quotes around the value
            // stay.
            return l_boundary?.Contains(";") == true ? l_boundary.Split(';')[0] : l_boundary;
        }

        /// <returns>
        /// Returns true if the HEADER shows that the notifications from the peer network contains an Interest Category List (i.e. in Subscription Acceptance Notifications). 
        /// </returns>
        public static bool HasInterestCategoryList(this SIPHeader a_sipHeader)
        {
            return a_sipHeader.ContentType?.IndexOf("application/msrtc-adrl-categorylist+xml", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <returns>
        /// Returns the PresenceModel the header says is accepted in an SIPSubscribe from the peer network.
        /// </returns>
        public static PresenceModel GetAcceptedPresenceModelFromAcceptHeader(this SIPHeader a_sipHeader)
        {
            // Flags are combined, so several types in Accept set several bits; no match leaves
            // NONE.
            PresenceModel l_model = PresenceModel.NONE;

            if (a_sipHeader.Accept?.IndexOf("application/msrtc-event-categories+xml", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                l_model |= PresenceModel.EnhancedPresence;
            }
            if (a_sipHeader.Accept?.IndexOf("application/xpidf+xml", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                l_model |= PresenceModel.XPIDF;
            }
            if (a_sipHeader.Accept?.IndexOf("text/xml+msrtc.pidf", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                l_model |= PresenceModel.MSRTC;
            }
            if (a_sipHeader.Accept?.IndexOf("application/pidf+xml", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                l_model |= PresenceModel.PIDF;
            }

            return l_model;
        }

        /// <returns>
        /// Returns the PresenceModel the header says can be supplied by the peer network in NOTIFICATIONS.
        /// </returns>
        public static PresenceModel GetAcceptedPresenceModelFromContentTypeHeader(this SIPHeader a_sipHeader)
        {
            PresenceModel l_model = PresenceModel.NONE;

            // Both multipart/related and rlmi must appear; anything else, including no
            // Content-Type, is read as PIDF.
            if (a_sipHeader.ContentType?.IndexOf("multipart/related", StringComparison.InvariantCultureIgnoreCase) >= 0
                && a_sipHeader.ContentType?.IndexOf("application/rlmi+xml", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                l_model |= PresenceModel.EnhancedPresence;
            }
            else
            {
                //Enhanced presence notifications shall always come inside of a multipart/related Content-Type:
                l_model |= PresenceModel.PIDF;
            }

            return l_model;
        }

        public static void SetEnhancedPresenceAndPIDFAccepted(this SIPHeader a_sipHeader)
        {
            // Appended instead of replaced so types set earlier stay; there is no duplicate check.
            string l_acceptedPresenceModel = "application/msrtc-event-categories+xml,application/pidf+xml,application/rlmi+xml,multipart/related";
            if (string.IsNullOrWhiteSpace(a_sipHeader.Accept))
                a_sipHeader.Accept = l_acceptedPresenceModel;
            else
                a_sipHeader.Accept += ", " + l_acceptedPresenceModel;
        }

        /// <returns>null if none found. Else the value</returns>
        public static string GetTelemetryId(this SIPHeader a_sipHeader)
        {
            if (a_sipHeader.TryGetHeader("ms-telemetry-id", out string l_telemetryId))
            {
                return l_telemetryId;
            }

            return null;
        }

        /// <summary>
        /// Does the Header say SfB supports embedded first messages?
        /// </summary>
        public static bool SupportsMsEmbeddedFirstMessageInvite(this SIPHeader a_sipHeader)
        {
            // Unlike the other checks, this one compares with the current culture.
            return a_sipHeader.Supported?.IndexOf("ms-embedded-first-message", StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Adds a HEADER in order to indicate that the peer speaks the 'ms-piggyback-first-notify' protocol.
        /// </summary>
        public static void AddSupportedMsPiggybackFirstNotify(this SIPHeader a_sipHeader)
        {
            // An empty Supported header is set; otherwise the token is appended comma-separated,
            // without a duplicate check.
            if (string.IsNullOrWhiteSpace(a_sipHeader.Supported))
            {
                a_sipHeader.Supported = "ms-piggyback-first-notify";
            }
            else
            {
                a_sipHeader.Supported += ", ms-piggyback-first-notify";
            }
        }

        /// <summary>
        /// Adds a HEADER in order to indicate that XPhone supports the 'eventlist' extension.
        /// </summary>
        public static void AddSupportedEventList(this SIPHeader a_sipHeader)
        {
            if (string.IsNullOrWhiteSpace(a_sipHeader.Supported))
            {
                a_sipHeader.Supported = "eventlist";
            }
            else
            {
                a_sipHeader.Supported += ", eventlist";
            }
        }

        /// <summary>
        /// Adds a HEADER in order to indicate that we support embedded first message in invites.
        /// </summary>
        public static void AddSupportedMsEmbeddedFirstMessageInInvite(this SIPHeader a_sipHeader)
        {
            if (string.IsNullOrWhiteSpace(a_sipHeader.Supported))
            {
                a_sipHeader.Supported = "ms-embedded-first-message";
            }
            else
            {
                // Checked first so the token is never listed twice.
                if (!a_sipHeader.SupportsMsEmbeddedFirstMessageInvite())
                {
                    a_sipHeader.Supported += ", ms-embedded-first-message";
                }
            }
        }

        /// <summary>
        /// Sets the 'ms-piggyback-cseq' HEADER in order to indicate that we support the 'ms-embedded-first-message' protocol and how many CSeqs shall be piggybacked:
        /// 1 = the current Subscribe
        /// 2 = the current Subscribe plus the Subscribe right before
        /// _Values higher than 2 are not allows according to MS Documentation)_
        /// </summary>
        public static void SetMsPiggybackCseq(this SIPHeader a_sipHeader, int a_cseq)
        {
            // Written as decimal text; the range is not checked here.
            a_sipHeader.SetHeader("ms-piggyback-cseq", a_cseq.ToString());
        }

        public static bool TryGetMsPiggybackCseq(this SIPHeader a_sipHeader, out int a_cseq)
        {
            // 1 is returned when the header is missing; an unparsable value gives false and 0.
            a_cseq = 1;

            if (!a_sipHeader.TryGetHeader("ms-piggyback-cseq", out string l_id))
            {
                return false;
            }

            return int.TryParse(l_id, out a_cseq);
        }

        /// <summary>
        /// Try getting the embedded message inside 'Supported' - HEADER value 'ms-text-format' - more specifically the Base64 encoded message in 'ms-body' inside of that.
        /// </summary>
        public static bool TryGetEmbeddedMessage(this SIPHeader a_sipHeader, out string a_message)
        {
            a_message = string.Empty;

            // The Supported token must be present before ms-text-format is read.
            if (!a_sipHeader.SupportsMsEmbeddedFirstMessageInvite()) return false;

            if (!a_sipHeader.TryGetHeader("ms-text-format", out string l_textFormat)) return false;

            //The reason to resort to IndexOf instead of Substring or Split for getting the message is because length and Base64Padding may vary.
            int l_index = l_textFormat.IndexOf("ms-body=", StringComparison.InvariantCultureIgnoreCase);

            if (l_index < 0) return false;

            // Everything after ms-body= is taken as Base64; invalid Base64 returns false.
            string l_messageEncoded = l_textFormat.Substring(l_index + "ms-body=".Length)?.Trim();
            try
            {
                a_message = Encoding.UTF8.GetString(Convert.FromBase64String(l_messageEncoded));
            }
            catch (FormatException)
            {
                return false;
            }
            return true;
        }

        private static void SetHeader(this SIPHeader a_sipHeader, string a_name, string a_value)
        {
            // Removing first keeps one entry per name, as RemoveHeader drops the first match.
            a_sipHeader.RemoveHeader(a_name);
            a_sipHeader.UnknownHeaders.Add($"{a_name}: {a_value}");
        }

        private static bool TryGetHeader(this SIPHeader a_sipHeader, string a_name, out string a_value)
        {
            a_value = null;

            foreach (string l_header in a_sipHeader.UnknownHeaders)
            {
                // Unknown headers are stored as "name: value" lines; the value is the trimmed text
                // after the first colon.
                int l_indexOf = l_header.IndexOf(':');
                // The name may appear anywhere in the line, case-insensitively; the first match
                // wins.
                if (l_indexOf >= 0 && l_header.IndexOf(a_name, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    a_value = l_header.Substring(l_indexOf + 1).Trim();
                    return true;
                }
            }

            return false;
        }

        private static void RemoveHeader(this SIPHeader a_sipHeader, string a_name)
        {
            // Only the first matching entry is removed.
            for (int i = 0; i < a_sipHeader.UnknownHeaders.Count; i++)
            {
                string l_header = a_sipHeader.UnknownHeaders[i];
                if (l_header.IndexOf(':') >= 0 && l_header.IndexOf(a_name, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    a_sipHeader.UnknownHeaders.RemoveAt(i);
                    return;
                }
            }
        }
    }
}
