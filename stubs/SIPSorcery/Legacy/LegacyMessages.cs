// Stand-in for SIPSorcery (older API used by the federation module): message, header and URI members.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SIPSorcery.SIP
{
    public partial class SIPURI
    {
        /// <summary>Like ParseSIPURI, but a URI without scheme is read as sip:.</summary>
        public static SIPURI ParseSIPURIRelaxed(string a_uri)
        {
            if (string.IsNullOrWhiteSpace(a_uri)) { return null; }
            string text = a_uri.Trim().Trim('<', '>');
            return ParseSIPURI(text.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || text.StartsWith("sips:", StringComparison.OrdinalIgnoreCase) ? text : "sip:" + text);
        }
    }
}

namespace SIPSorcery.SIP
{
    public partial class SIPURI
    {
        /// <summary>The address of record: user@host.</summary>
        public string ToAOR() => (string.IsNullOrEmpty(User) ? string.Empty : User + "@") + Host;
    }

    public partial class SIPHeader
    {
        /// <summary>Min-Expires (423 responses); -1 when absent. Kept as a header line.</summary>
        public int MinExpires
        {
            get => int.TryParse(GetUnknownHeaderValue("Min-Expires"), out int value) ? value : -1;
            set => SetUnknownHeader("Min-Expires", value < 0 ? null : value.ToString());
        }

        /// <summary>The end point a proxy received the request from (Proxy-ReceivedFrom).</summary>
        public string ProxyReceivedFrom
        {
            get => GetUnknownHeaderValue("Proxy-ReceivedFrom");
            set => SetUnknownHeader("Proxy-ReceivedFrom", value);
        }

        /// <summary>The end point a proxy received the request on (Proxy-ReceivedOn).</summary>
        public string ProxyReceivedOn
        {
            get => GetUnknownHeaderValue("Proxy-ReceivedOn");
            set => SetUnknownHeader("Proxy-ReceivedOn", value);
        }

        private void SetUnknownHeader(string a_name, string a_value)
        {
            UnknownHeaders.RemoveAll(h => h.StartsWith(a_name + ":", StringComparison.OrdinalIgnoreCase));
            if (a_value != null) { UnknownHeaders.Add(a_name + ": " + a_value); }
        }
    }

    public partial class SIPDialogue
    {
        public SIPDialogue(UASInviteTransaction a_transaction, string a_owner, string a_adminMemberId) : this(a_transaction) { }
    }
}
