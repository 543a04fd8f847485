using System;
using System.Net;
using System.Net.Sockets;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper
{
    internal static class IPAddressExtensions
    {
        internal static bool IPAddressIsV4LoopbackAddr(this IPAddress ipAddress)
        {
            if (ipAddress == null)
            {
                return false;
            }

            // IPv6 loopback (::1) is rejected here, as is an IPv4-mapped form such as
            // ::ffff:127.0.0.1.
            if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            IPAddress localhostV4 = IPAddress.Parse("127.0.0.1");

            if (!ipAddress.Equals(localhostV4))
            {
                return false;
            }

            return true;
        }

        internal static bool IPStringIsV4LoopbackAddr(this string ipAddrStr)
        {
            if (string.IsNullOrWhiteSpace(ipAddrStr))
            {
                return false;
            }

            IPAddress ipAddr;

            // Text that does not parse, such as the host name localhost, returns false instead of
            // throwing.
            if (!IPAddress.TryParse(ipAddrStr, out ipAddr))
            {
                return false;
            }

            return ipAddr.IPAddressIsV4LoopbackAddr();
        }
    }
}
