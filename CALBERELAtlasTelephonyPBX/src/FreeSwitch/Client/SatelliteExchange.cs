using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

using CALBEREL.Atlas.Telephony.PBX.Interfaces;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>
    /// Settings for the Linux satellite that runs the switch (firewall rules, log retention, SIP trace), sent as module
    /// commands "satellite &lt;guid&gt; ..." over the session. A refused command faults the task with the module's answer.
    /// </summary>
    public class SatelliteExchange
    {
        private readonly SessionControl m_session;

        internal SatelliteExchange(SessionControl a_session) { m_session = a_session; }

        private async Task Send(string a_satelliteGuid, string a_command)
        {
            string reply = await m_session.ApiAsync($"{m_session.XccCALBERELCommand} satellite {a_satelliteGuid} {a_command}").ConfigureAwait(false);
            if (reply == null || !reply.StartsWith("+OK", StringComparison.Ordinal))
                throw new ApplicationException("satellite: " + (reply ?? "no answer"));
        }

        public Task SetFirewallRules(string a_satelliteGuid, List<FirewallInfo> a_rules)
            => Send(a_satelliteGuid, "firewall <firewall>" + string.Concat((a_rules ?? new List<FirewallInfo>()).Select(r => "<rule " + r.ToAttributes() + "/>")) + "</firewall>");

        public Task SetPBXLogAutoDeleteAfterDays(string a_satelliteGuid, int a_days) => Send(a_satelliteGuid, $"log-retention {a_days}");

        /// <summary>Starts (level above 0, with the capture's arguments) or stops the SIP trace into a_path.</summary>
        public Task UpdateSipGatewayLogging(string a_satelliteGuid, int a_level, string a_path, string a_arguments)
            => Send(a_satelliteGuid, $"sip-trace <trace level=\"{a_level}\" path=\"{SecurityElement.Escape(a_path ?? "")}\" arguments=\"{SecurityElement.Escape(a_arguments ?? "")}\"/>");
    }
}
