using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;

// Types and members the gateway and FMC line files use under names no file of the part declares.
namespace CALBEREL.Atlas.Telephony.PBX
{
    /// <summary>How a SIP header carries a number (settings Xcc*Format; the same values as enumAddressFormat).</summary>
    public enum enumSipFormat { Default = 0, E164 = 1, International = 2, Country = 3, Extension = 4 }

    /// <summary>Address formats of the Xcc*Format settings: Canonical is E.164 ("+4930123").</summary>
    public enum enumAddressFormat { Canonical = enumSipFormat.E164, CanonicalPretty = 5, CanonicalNoScreening = 6 }

    /// <summary>Follow-me state of a line (line option FollowMeState).</summary>
    public enum enumNumberFollowMe { None = 0, ManualOff = 1, ManualOn = 2, AutoOff = 3 }

    /// <summary>Caller-ID header of the gateway (XccCallerIdType): the values of the B2BUA's EnumCallerIdType.</summary>
    public enum enumCallerIdType { RemotePartyId = 0, PreferdIdentity = 1, PAssertedId = 2, PPreferredIdentity = 3 }

    /// <summary>Caller-ID types beyond the standard headers.</summary>
    public enum CallerIdType { Sp_widh_SylekExtension = 4 }

    /// <summary>SIP transport of the gateway (XccSipProtocol): the values of the B2BUA's EnumSipProtocol.</summary>
    public enum enumSIPTransportProtocol { Udp = 0, Tcp = 1, Tls = 2 }

    public static class FsPbx
    {
        /// <summary>Values of the ConfigCommand property: read the settings before an edit, apply them after.</summary>
        public enum ConfigCommandType { None = 0, FmcGetConfig = 0x1, FmcSetConfig = 0x2 }
    }

    public partial class FsGatewayPbx
    {
        /// <summary>The file name the configuration writer's log lines name.</summary>
        private const string LogPath = "FsGatewayPbxConfig";
        private string XccFileInfo => Log.FileInfo(nameof(FsGatewayPbx), LogPath);
    }
}
