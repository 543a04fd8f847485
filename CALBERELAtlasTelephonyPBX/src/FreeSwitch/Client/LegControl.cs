using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>
    /// The commands to the switch. Call-control jobs (AsyncCmd) go as background jobs whose result completes the AsyncCmd;
    /// several-step jobs run their api commands in order and stop at the first error. Commands only the call controller's
    /// module knows go as api commands of that module (SessionControl.XccCALBERELCommand) carrying their XML.
    /// </summary>
    public partial class LegControl
    {
        public enum FsFolder { Recording }
        public enum DeleteCriteria { Access, Creation }

        private readonly SessionControl m_session;

        internal LegControl(SessionControl a_session)
        {
            m_session = a_session;
        }

        private string Module => m_session.XccCALBERELCommand;

        // ----- helpers -----------------------------------------------------------------------------

        private static string Var(string a_value)
        {
            string v = (a_value ?? "").Replace(",", "\\,");
            return v.IndexOf(' ') >= 0 ? "'" + v + "'" : v;
        }

        private static string Vars(params (string Name, string Value)[] a_vars)
            => "{" + string.Join(",", a_vars.Where(v => !string.IsNullOrEmpty(v.Value)).Select(v => v.Name + "=" + Var(v.Value))) + "}";

        private static string LegVars(OriginateData a_data, params (string, string)[] a_more)
            => Vars(new[] { ("origination_uuid", a_data.CallId), ("origination_caller_id_number", a_data.Clip),
                ("origination_caller_id_name", a_data.CallerName), ("calberel_post_consultation_transfer_numbers", a_data.PostConsultationTransferNumbers) }
                .Concat(a_more).ToArray());

        /// <summary>The dial string of a leg: a dial string as given, else the number through the gateway of the profile.</summary>
        private static string Endpoint(string a_destination, string a_profile)
            => a_destination != null && a_destination.Contains("/") ? a_destination : $"sofia/gateway/GW_{a_profile}/{a_destination}";

        private static bool IsOk(string a_reply) => a_reply != null && a_reply.StartsWith("+OK", StringComparison.Ordinal);

        /// <summary>Runs api commands one after the other and completes the job with the last reply or the first error.</summary>
        private void Steps(AsyncCmd a_cmd, params string[] a_commands)
        {
            a_cmd.AddState(enumAsyncCmdState.Sent);
            Task.Run(() =>
            {
                string reply = "+OK";
                foreach (var command in a_commands.Where(c => c != null))
                {
                    reply = m_session.Api(command) ?? "-ERR not connected";
                    if (!IsOk(reply))
                        break;
                }
                a_cmd.Complete(IsOk(reply), reply, m_session);
            });
        }

        private static string Escape(string a_xml) => a_xml.Replace("\r", "").Replace("\n", " ");

        private static string ToXml(object a_obj)
        {
            if (a_obj is string s)
                return s;
            var serializer = new XmlSerializer(a_obj.GetType());
            var ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            using (var writer = new StringWriter())
            using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                serializer.Serialize(xml, a_obj, ns);
                xml.Flush();
                return writer.ToString();
            }
        }

        private static string ConfigSection(enumConfigurationType a_type)
        {
            switch (a_type)
            {
                case enumConfigurationType.Dialplan: return "dialplan";
                case enumConfigurationType.Acl: return "acl";
                default: return a_type.ToString();
            }
        }

        // ----- calls -------------------------------------------------------------------------------

        /// <summary>Rings leg A; when it answers, the dialplan of the profile routes it to B's destination (B gets B's uuid).</summary>
        public void EstablishCallLegAndGoToDialplan(OriginateData originateDataA, OriginateData originateDataB, AsyncCmd asyncCmd, string a_sipProfileName)
        {
            asyncCmd.SetLegA(originateDataA.CallId);
            asyncCmd.SetLegB(originateDataB.CallId);
            asyncCmd.SetProfile(a_sipProfileName);
            string vars = LegVars(originateDataA, ("xcc_other_leg_uuid", originateDataB.CallId),
                ("xcc_other_leg_caller_id_number", originateDataB.Clip), ("xcc_other_leg_caller_id_name", originateDataB.CallerName));
            // The called number as the caller puts it on leg A (E.164, for the dialplan), else the end of B's dial string.
            string destB = originateDataA.E164DestinationNo ?? originateDataB.Destination?.Split('/').Last();
            m_session.BgApi($"originate {vars}{Endpoint(originateDataA.Destination, a_sipProfileName)} {destB} XML {a_sipProfileName}", asyncCmd);
        }

        /// <summary>
        /// Rings a new leg (LegA, LegAData) and parks it when it answers. The job returns once the leg rings (return_ring_ready):
        /// the caller registers the leg then and gets its answer (Active) as an event.
        /// </summary>
        public void EstablishCallLeg(AsyncCmd a_cmd)
            => m_session.BgApi($"originate {LegVars(a_cmd.LegAData, ("return_ring_ready", "true"))}{Endpoint(a_cmd.LegAData.Destination, a_cmd.Profile)} &park()", a_cmd);

        public void DropCall(AsyncCmd a_cmd) => m_session.BgApi($"uuid_kill {a_cmd.LegA}", a_cmd);

        /// <summary>Drops the consultation partner (C); when asked, reconnects the first call's parties A and B.</summary>
        public void DropConsultationCall(AsyncCmd a_cmd)
            => Steps(a_cmd, $"uuid_kill {a_cmd.LegC}", a_cmd.ReconnectAandB ? Unhold(a_cmd.LegB) : null,
                a_cmd.ReconnectAandB ? $"uuid_bridge {a_cmd.LegA} {a_cmd.LegB}" : null);

        /// <summary>Puts the partner (B) on hold.</summary>
        public void HoldCall(AsyncCmd a_cmd)
            => Steps(a_cmd, a_cmd.BypassMediaChanged && a_cmd.UndoBypassMedia ? $"uuid_media {a_cmd.LegB}" : null, $"uuid_hold {a_cmd.LegB}");

        /// <summary>Takes the held one of the call's legs off hold and bridges the two again (the job is UnholdBridge).</summary>
        public void UnholdCall(AsyncCmd a_cmd)
        {
            var held = new[] { a_cmd.LegA, a_cmd.LegB }.Where(m_session.IsHeld).ToList();
            var bridge = !string.IsNullOrEmpty(a_cmd.LegA) && !string.IsNullOrEmpty(a_cmd.LegB) ? $"uuid_bridge {a_cmd.LegA} {a_cmd.LegB}" : null;
            if (held.Count == 0)
                Steps(a_cmd, $"uuid_hold off {a_cmd.LegB}", bridge);
            else
                Steps(a_cmd, held.Select(l => $"uuid_hold off {l}").Concat(new[] { bridge }).ToArray());
        }

        /// <summary>Holds the active partner (B), takes the held partner (C) off hold and connects it with the own leg (A).</summary>
        public void SwapHoldCall(AsyncCmd a_cmd)
            => Steps(a_cmd, $"uuid_hold {a_cmd.LegB}", Unhold(a_cmd.LegC), $"uuid_bridge {a_cmd.LegA} {a_cmd.LegC}");

        /// <summary>Rings the consultation partner (LegC, LegAData) and connects it with the own leg (A); the held partner (B) stays.</summary>
        public void ConsultationCall(AsyncCmd a_cmd)
            => m_session.BgApi($"uuid_transfer {a_cmd.LegA} 'bridge:{LegVars(a_cmd.LegAData)}{Endpoint(a_cmd.LegAData.Destination, a_cmd.Profile)}' inline", a_cmd);

        /// <summary>Connects the partners of both calls (B with C, off hold) and releases the own leg (A).</summary>
        public void TransferConsultationCall(AsyncCmd a_cmd)
            => Steps(a_cmd, PostTransferVar(a_cmd.LegB, a_cmd.LegCData), PostTransferVar(a_cmd.LegC, a_cmd.LegCData),
                Unhold(a_cmd.LegB), Unhold(a_cmd.LegC), $"uuid_bridge {a_cmd.LegB} {a_cmd.LegC}", $"uuid_kill {a_cmd.LegA}");

        /// <summary>The softphone's calls: connects their partners (A, the held call's, and B) with each other.</summary>
        public void TransferConsultationSpCall(AsyncCmd a_cmd)
            => Steps(a_cmd, PostTransferVar(a_cmd.LegA, a_cmd.LegCData), PostTransferVar(a_cmd.LegB, a_cmd.LegCData),
                Unhold(a_cmd.LegA), Unhold(a_cmd.LegB), StopMusic(a_cmd.LegA), StopMusic(a_cmd.LegB), $"uuid_bridge {a_cmd.LegA} {a_cmd.LegB}");

        /// <summary>"uuid_hold off" for a leg the switch reported held, else no step.</summary>
        private string Unhold(string a_leg) => m_session.IsHeld(a_leg) ? $"uuid_hold off {a_leg}" : null;

        /// <summary>"uuid_displace stop" (as the softphone's retrieve) for a leg hearing its music on hold, else no step.</summary>
        private string StopMusic(string a_leg) => m_session.HasMusicOnHold(a_leg) ? $"uuid_displace {a_leg} stop" : null;

        private static string PostTransferVar(string a_leg, OriginateData a_data)
            => string.IsNullOrEmpty(a_leg) || a_data?.PostConsultationTransferNumbers == null ? null
                : $"uuid_setvar {a_leg} calberel_post_consultation_transfer_numbers {a_data.PostConsultationTransferNumbers}";

        /// <summary>Sends the partner (A) to the destination through the dialplan and releases the own leg (B).</summary>
        public void BlindTransfer(AsyncCmd a_cmd)
            => Steps(a_cmd, PostTransferVar(a_cmd.LegA, a_cmd.LegAData),
                $"uuid_transfer {a_cmd.LegA} {a_cmd.LegAData.E164DestinationNo ?? a_cmd.LegAData.Destination} XML {a_cmd.Profile}",
                string.IsNullOrEmpty(a_cmd.LegB) ? null : $"uuid_kill {a_cmd.LegB}");

        /// <summary>Redirects the call: as a blind transfer of the partner (A).</summary>
        public void Redirect(AsyncCmd a_cmd) => BlindTransfer(a_cmd);

        public void SendDTMF(AsyncCmd a_cmd) => m_session.BgApi($"uuid_send_dtmf {a_cmd.LegA} {a_cmd.Extended}", a_cmd);

        /// <summary>Moves the member legs (a held one off hold) into the conference named by the call guid and drops obsolete legs.</summary>
        public void ConferenceCall(AsyncCmd a_cmd)
        {
            string room = a_cmd.CallGuids.FirstOrDefault().ToString();
            var steps = new List<string>();
            foreach (var member in a_cmd.AddMemberLegs ?? new Dictionary<string, string>())
            {
                steps.Add(Unhold(member.Key));
                steps.Add(StopMusic(member.Key));
                if (!string.IsNullOrEmpty(member.Value))
                    steps.Add($"uuid_setvar {member.Key} conference_member_flags {member.Value}");
                steps.Add($"uuid_transfer {member.Key} 'conference:{room}' inline");
            }
            foreach (var leg in a_cmd.DeleteObsoleteLegs ?? new List<string>())
                steps.Add($"uuid_kill {leg}");
            Steps(a_cmd, steps.ToArray());
        }

        /// <summary>
        /// Bridges the partner (B) with the answered handover leg (A) and releases the old own leg (C). The partner is the bridge's
        /// originator, so the switch reports the bridge (Join) on the partner's leg with the handover leg as the other one.
        /// </summary>
        public void FinalizeHandoverFromAnyDevice(AsyncCmd a_cmd)
            => Steps(a_cmd, $"uuid_bridge {a_cmd.LegB} {a_cmd.LegA}", $"uuid_kill {a_cmd.LegC}");

        /// <summary>Takes the switch out of the media path of leg A (or back in, with SetUndoBypassMedia).</summary>
        public void BypassMedia(AsyncCmd a_cmd)
            => m_session.BgApi(a_cmd.UndoBypassMedia ? $"uuid_media {a_cmd.LegA}" : $"uuid_media off {a_cmd.LegA}", a_cmd);

        /// <summary>Music on hold for the partner (B; the own leg A when there is none): it hears the music instead of the own side.</summary>
        public void HoldViaDisplace(AsyncCmd a_cmd)
            => m_session.BgApi($"uuid_displace {(string.IsNullOrEmpty(a_cmd.LegB) ? a_cmd.LegA : a_cmd.LegB)} start local_stream://moh 0 mux", a_cmd);

        public void UnHoldViaDisplace(AsyncCmd a_cmd)
            => m_session.BgApi($"uuid_displace {(string.IsNullOrEmpty(a_cmd.LegB) ? a_cmd.LegA : a_cmd.LegB)} stop", a_cmd);

        public bool TerminateCallLeg(string a_uuid, string a_cause)
            => IsOk(m_session.Api($"uuid_kill {a_uuid}" + (string.IsNullOrEmpty(a_cause) ? "" : " " + a_cause)));

        public bool ConnectCallLegs(string a_legA, string a_legB) => IsOk(m_session.Api($"uuid_bridge {a_legA} {a_legB}"));

        public bool SetChannelVar(string a_uuid, string a_name, string a_value) => IsOk(m_session.Api($"uuid_setvar {a_uuid} {a_name} {a_value}"));

        public bool SetGlobalVar(string a_name, string a_value) => IsOk(m_session.Api($"global_setvar {a_name}={a_value}"));

        // ----- conferences -------------------------------------------------------------------------

        private void ForMembers(string a_room, List<string> a_members, string a_action, string a_arg = null)
        {
            foreach (var member in a_members ?? new List<string>())
                m_session.Api($"conference {a_room} {a_action} {member}" + (a_arg == null ? "" : " " + a_arg));
        }

        public void ConferenceMuteMember(string a_room, List<string> a_members) => ForMembers(a_room, a_members, "mute");
        public void ConferenceUnmuteMember(string a_room, List<string> a_members) => ForMembers(a_room, a_members, "unmute");
        public void ConferenceDeafMember(string a_room, List<string> a_members) => ForMembers(a_room, a_members, "deaf");
        public void ConferenceUndeafMember(string a_room, List<string> a_members) => ForMembers(a_room, a_members, "undeaf");
        public void ConferenceVolumeIn(string a_room, List<string> a_members, int a_level) => ForMembers(a_room, a_members, "volume_in", a_level.ToString());
        public void ConferenceVolumeOut(string a_room, List<string> a_members, int a_level) => ForMembers(a_room, a_members, "volume_out", a_level.ToString());
        public void ConferenceEnergy(string a_room, List<string> a_members, int a_level) => ForMembers(a_room, a_members, "energy", a_level.ToString());
        /// <summary>Kicks the members (a_kick) or hangs them up.</summary>
        public void ConferenceRemoveMember(string a_room, List<string> a_members, bool a_kick) => ForMembers(a_room, a_members, a_kick ? "kick" : "hup");
        public void ConferenceRemoveAllMember(string a_room, bool a_kick) => m_session.Api($"conference {a_room} {(a_kick ? "kick" : "hup")} all");
        public void ConferenceLock(string a_room) => m_session.Api($"conference {a_room} lock");
        public void ConferenceUnlock(string a_room) => m_session.Api($"conference {a_room} unlock");
        public void ConferenceRecordStart(string a_room) => m_session.Api($"conference {a_room} recording start $${{recordings_dir}}/{a_room}.wav");
        public void ConferenceRecordStop(string a_room) => m_session.Api($"conference {a_room} recording stop all");
        public void ConferenceRecordPause(string a_room) => m_session.Api($"conference {a_room} recording pause all");
        public void ConferenceRecordResume(string a_room) => m_session.Api($"conference {a_room} recording resume all");

        // ----- the module's commands ---------------------------------------------------------------

        /// <summary>Sends a database command object (dbApiCmd) to the module as XML.</summary>
        public bool SendCalberelDbMessage(object a_dbCmd) => IsOk(m_session.Api($"{Module} db {Escape(ToXml(a_dbCmd))}"));

        /// <summary>Pushes a configuration section as XML; the module answers with a config event.</summary>
        public bool SetConfigXml(string a_xml, enumConfigurationType a_type)
            => IsOk(m_session.Api($"{Module} config set {ConfigSection(a_type)} {Escape(a_xml)}"));

        public async Task<bool> TrySetConfigXmlAsync(string a_xml, enumConfigurationType a_type)
            => IsOk(await m_session.ApiAsync($"{Module} config set {ConfigSection(a_type)} {Escape(a_xml)}").ConfigureAwait(false));

        public bool DeleteAllXml() => IsOk(m_session.Api($"{Module} config deleteall"));

        public bool DeleteConferenceIVRExpression(string a_expression)
            => IsOk(m_session.Api($"{Module} config delete dialplan-expression {a_expression}"));

        /// <summary>
        /// Writes the sofia profile of a SIP trunk and its gateway (both as XML; the gateway gets the additional parameters, e.g.
        /// "cnoID"), the B2BUA's profile and gateway when given, then starts the profile(s).
        /// </summary>
        public bool SetSofiaGateway(string a_profile, string a_profileXml, string a_gatewayXml, string a_b2buaProfileXml, string a_b2buaGatewayXml,
            Dictionary<string, string> a_additional)
        {
            if (string.IsNullOrEmpty(a_profileXml) || string.IsNullOrEmpty(a_gatewayXml))
                return false;
            var extra = new StringBuilder();
            foreach (var p in a_additional ?? new Dictionary<string, string>())
                extra.Append($"<param name=\"{SecurityElementEscape(p.Key)}\" value=\"{SecurityElementEscape(p.Value)}\"/>");
            int end = a_gatewayXml.LastIndexOf("</", StringComparison.Ordinal);
            var gateway = end > 0 ? a_gatewayXml.Insert(end, extra.ToString()) : a_gatewayXml;
            if (!IsOk(m_session.Api($"{Module} config set Gateway {Escape(gateway)}")))
                return false;
            if (!string.IsNullOrEmpty(a_b2buaProfileXml) && !string.IsNullOrEmpty(a_b2buaGatewayXml)
                && (!IsOk(m_session.Api($"{Module} config set Gateway {Escape(a_b2buaGatewayXml)}"))
                    || !TrySetSofiaGatewayAsync(a_profile + "_B2Bua", a_b2buaProfileXml, null, null).Result))
                return false;
            if (!string.IsNullOrEmpty(a_b2buaProfileXml))
                lock (m_b2buaProfiles) m_b2buaProfiles.Add(a_profile);
            return TrySetSofiaGatewayAsync(a_profile, a_profileXml, null, null).Result;
        }

        /// <summary>Writes a sofia profile (XML) and starts it.</summary>
        public async Task<bool> TrySetSofiaGatewayAsync(string a_profile, string a_xml, string a_errorMsg, object a_state)
        {
            if (!IsOk(await m_session.ApiAsync($"{Module} config set profile {a_profile} {Escape(a_xml)}").ConfigureAwait(false)))
                return false;
            return IsOk(await m_session.ApiAsync($"sofia profile {a_profile} start").ConfigureAwait(false));
        }

        public bool DeleteSofiaGateway(string a_profile, string a_domain) => TryDeleteSofiaGatewayAsync(a_profile, a_domain).Result;

        /// <summary>Stops the profile (its gateway goes) and deletes its configuration.</summary>
        public async Task<bool> TryDeleteSofiaGatewayAsync(string a_profile, string a_domain)
        {
            // A gateway written with its B2BUA profile loses both.
            bool b2bua;
            lock (m_b2buaProfiles) b2bua = m_b2buaProfiles.Remove(a_profile);
            if (b2bua)
                await TryDeleteSofiaGatewayAsync(a_profile + "_B2Bua", a_domain).ConfigureAwait(false);
            await m_session.ApiAsync($"sofia profile {a_profile} stop").ConfigureAwait(false);
            return IsOk(await m_session.ApiAsync($"{Module} config delete profile {a_profile} {a_domain}").ConfigureAwait(false));
        }

        private readonly HashSet<string> m_b2buaProfiles = new HashSet<string>();

        private static string SecurityElementEscape(string a_value) => System.Security.SecurityElement.Escape(a_value);

        /// <summary>Control messages: "send_sighup" (reopen the logs) or "loglevel N".</summary>
        public bool SendControlMsg(string a_msg) => IsOk(m_session.Api("fsctl " + a_msg));

        /// <summary>Stops the switch from sending these events (custom: subclass names).</summary>
        public bool SuppressEvents(List<string> a_events, bool a_custom = false)
            => IsOk(m_session.SocketCommand($"nixevent {(a_custom ? "CUSTOM " : "")}{string.Join(" ", a_events)}"));

        /// <summary>Deletes files of a folder of the switch older than a_olderThan (by access or creation time).</summary>
        public async Task<bool> TryCleanUpFolderAsync(FsFolder a_folder, DeleteCriteria a_criteria, TimeSpan a_olderThan)
            => IsOk(await m_session.ApiAsync($"{Module} cleanup {a_folder.ToString().ToLowerInvariant()} {a_criteria.ToString().ToLowerInvariant()} {(long)a_olderThan.TotalSeconds}").ConfigureAwait(false));

        public class ExternalIpResult
        {
            public bool IsSuccessful { get; set; }
            public IPAddress ResolvedAddress { get; set; }
        }

        /// <summary>Asks the switch for its external address through a STUN server.</summary>
        public async Task<ExternalIpResult> TryGetExternalIpAsync(string a_stunServer)
        {
            string reply = await m_session.ApiAsync("stun " + a_stunServer).ConfigureAwait(false);
            string text = (reply ?? "").Trim();
            if (text.Count(c => c == ':') == 1)
                text = text.Split(':')[0];
            bool ok = IPAddress.TryParse(text, out var address);
            return new ExternalIpResult { IsSuccessful = ok, ResolvedAddress = ok ? address : null };
        }

        /// <summary>Sets the external RTP/SIP address to the first STUN server that answers.</summary>
        public async Task<bool> TryResetExternalIpAsync(List<string> a_stunServers)
        {
            foreach (var server in a_stunServers ?? new List<string>())
                if ((await TryGetExternalIpAsync(server).ConfigureAwait(false)).IsSuccessful)
                    return SetGlobalVar("external_rtp_ip", "stun:" + server) && SetGlobalVar("external_sip_ip", "stun:" + server);
            return false;
        }

        /// <summary>Tells the module to report (or stop reporting) calls for a line ("profile;number").</summary>
        internal void RegisterLine(string a_key, bool a_add)
            => m_session.Api($"{Module} line <line action=\"{(a_add ? "add" : "delete")}\" key=\"{SecurityElementEscape(a_key)}\"/>");
    }
}
