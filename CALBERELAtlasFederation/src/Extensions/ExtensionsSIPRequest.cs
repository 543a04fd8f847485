using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// Class to add or change functionality to the <see cref="SIPRequest"/> type.
    /// </summary>
    internal static class ExtensionsSIPRequest
    {
        /// <returns>whether the HEADERS of the SIP Request from contain a From-Tag or not.</returns>
        
        public static bool ContainsFromTag(this SIPRequest a_sipRequest)
        {
            // A missing From header counts as having no tag.
            return a_sipRequest.Header.From?.FromTag != null;
        }

        /// <returns>whether the HEADERS of the SIP Request to contain a To-Tag or not.</returns>
        public static bool ContainsToTag(this SIPRequest a_sipRequest)
        {
            return a_sipRequest.Header.To?.ToTag != null;
        }

        /// <returns> For multiple From-HEADERS, could not find a way to access a set/list, this is why FIRST only</returns>
        public static string GetFromUri(this SIPRequest a_sipRequest)
        {
            // The literal text "null" is returned for a missing From header, so log output needs
            // no null check.
            return a_sipRequest.Header.From?.FromURI.ToString() ?? "null";
        }

        /// <returns>true if the request shall trigger a particular action in the Chat-Module. false if it shall only be forwarded as-is.</returns>
        public static bool IsMethodProcessedByChat(this SIPRequest a_sipRequest)
        {
            // All other methods are only forwarded.
            switch (a_sipRequest.Method)
            {
                case SIPMethodsEnum.INVITE:
                case SIPMethodsEnum.ACK:
                case SIPMethodsEnum.BYE:
                case SIPMethodsEnum.INFO:
                case SIPMethodsEnum.MESSAGE:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsInvite(this SIPRequest a_sipRequest)
        {
            return a_sipRequest.Method == SIPMethodsEnum.INVITE;
        }

        public static bool IsSubscribe(this SIPRequest a_sipRequest)
        {
            return a_sipRequest.Method == SIPMethodsEnum.SUBSCRIBE;
        }

        /// <param name="a_logBody">whether the body shall be included or not</param>
        public static string ToString(this SIPRequest a_sipRequest, bool a_logBody)
        {
            string l_text = a_sipRequest.ToString();
            if (!a_logBody)
            {
                // The body is taken to be the last ContentLength characters of the text and is cut
                // off.
                l_text = l_text.Substring(0, l_text.Length - a_sipRequest.Header.ContentLength);
            }
            return l_text;
        }

        public static bool IsTimedOutNow(this SIPRequest a_sipRequest)
        {
            // Uses local time, so Created must be in the same time base.
            return a_sipRequest.IsTimedOut(System.DateTime.Now);
        }

        public static bool IsTimedOut(this SIPRequest a_sipRequest, System.DateTime a_checkTime)
        {
            return (a_sipRequest.IsTimedOut(a_sipRequest.Created, a_checkTime));
        }

        public static bool IsTimedOut(this SIPRequest a_sipRequest, System.DateTime a_sentTime, System.DateTime a_checkTime)
        {
            // 32000 ms is 64 × T1 (500 ms), the SIP transaction timeout.
            return ((a_checkTime - a_sentTime).TotalMilliseconds > 32000);
        }
    }
}
