using System.Net;

namespace CALBEREL.Atlas.Telephony.PBX.Interfaces
{
    public enum NetworkProtocolType { Udp, Tcp }

    /// <summary>A firewall rule the Linux satellite that runs the switch opens (SessionControl.SatelliteExchange.SetFirewallRules).</summary>
    public abstract class FirewallInfo
    {
        /// <summary>The rule as XML attributes for the satellite.</summary>
        public abstract string ToAttributes();
        public override string ToString() => GetType().Name + " " + ToAttributes();
    }

    /// <summary>A SIP gateway's connection: local address and port to a remote address (port 0: any).</summary>
    public class FirewallEndpointConnectionInfo : FirewallInfo
    {
        public FirewallEndpointConnectionInfo(IPAddress a_localIp, ushort a_localPort, IPAddress a_remoteIp, ushort a_remotePort, NetworkProtocolType a_protocol)
        {
            LocalIp = a_localIp; LocalPort = a_localPort; RemoteIp = a_remoteIp; RemotePort = a_remotePort; Protocol = a_protocol;
        }
        public IPAddress LocalIp { get; }
        public ushort LocalPort { get; }
        public IPAddress RemoteIp { get; }
        public ushort RemotePort { get; }
        public NetworkProtocolType Protocol { get; }
        public override string ToAttributes()
            => $"kind=\"endpoint\" local=\"{LocalIp}:{LocalPort}\" remote=\"{RemoteIp}:{RemotePort}\" protocol=\"{Protocol.ToString().ToLowerInvariant()}\"";
    }

    /// <summary>The RTP port range (UDP).</summary>
    public class FirewallRtpPortRangeInfo : FirewallInfo
    {
        public FirewallRtpPortRangeInfo((ushort, ushort) a_range) { StartPort = a_range.Item1; EndPort = a_range.Item2; }
        public ushort StartPort { get; }
        public ushort EndPort { get; }
        public override string ToAttributes() => $"kind=\"rtp\" ports=\"{StartPort}-{EndPort}\" protocol=\"udp\"";
    }

    /// <summary>Answers from a STUN server's port (UDP).</summary>
    public class FirewallStunServerInfo : FirewallInfo
    {
        public FirewallStunServerInfo(ushort a_remotePort) { RemotePort = a_remotePort; }
        public ushort RemotePort { get; }
        public override string ToAttributes() => $"kind=\"stun\" remote-port=\"{RemotePort}\" protocol=\"udp\"";
    }

    /// <summary>The telephony server's address, allowed to reach the switch.</summary>
    public class FirewallXphoneServerInfo : FirewallInfo
    {
        public FirewallXphoneServerInfo(IPAddress a_switchIp, IPAddress a_serverIp) { SwitchIp = a_switchIp; ServerIp = a_serverIp; }
        public IPAddress SwitchIp { get; }
        public IPAddress ServerIp { get; }
        public override string ToAttributes() => $"kind=\"server\" local=\"{SwitchIp}\" remote=\"{ServerIp}\"";
    }
}
