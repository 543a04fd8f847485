// The gateway data that needs the telephony framework's RegExpArray (CALBERELAtlas).
using System;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    public partial class GatewayData
    {
        /// <summary>A SIP trunk: the Diversion header pattern (and its replacement rules) and the inbound number prefix.</summary>
        public GatewayData(Action<object, GatewayEventArgs> a_handler, string a_diversionHeaderPattern, RegExpArray a_diversionRules, string a_inPrefix)
            : this(a_handler)
        {
            DiversionHeaderPattern = a_diversionHeaderPattern;
            DiversionRules = a_diversionRules;
            InPrefix = a_inPrefix;
        }

        public RegExpArray DiversionRules { get; }
    }
}
