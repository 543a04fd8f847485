// The session's parts that use the XML library CALBEREL.Atlas.Telephony.FreeSwitchXmlLib (Conference, Role, FmcGw, dbApiCmd,
// ConferenceHelper.ConferenceAsyncData). The module reports conferences as
// CUSTOM xcc::conference events (header Conference-Event; Member-Event: true for a member's event, else a room's, which
// Floor-Change: true (Old-Floor, New-Floor) or Hidden-Change: true mark; body the Conference XML) and a line's FMC data as xcc::line events
// (Line-Event Fmc_Number with the FmcGw XML, Fmc_Forwarding with the dbApiCmd XML).
using System;
using System.Collections.Generic;

using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using XmlLibConferenceHelper = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceHelper;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    public class SessionConferenceEventArgs : EventArgs
    {
        public SessionConferenceEventArgs(ConfSessionEventType a_type, Conference a_data) { EventType = a_type; ConferenceData = a_data; }
        public ConfSessionEventType EventType { get; }
        public Conference ConferenceData { get; }
        public override string ToString() => $"{EventType} {ConferenceData?.name}";
    }

    /// <summary>An event of conference members (their data in ConferenceData.members).</summary>
    public class SessionConfMemberEvent : SessionConferenceEventArgs
    {
        public SessionConfMemberEvent(ConfSessionEventType a_type, Conference a_data) : base(a_type, a_data) { }
    }

    /// <summary>A change of the room: the video floor moved from one member id to another.</summary>
    public class SessionConfChangeFloor : SessionConferenceEventArgs
    {
        public SessionConfChangeFloor(Conference a_data, string a_oldId, string a_newId)
            : base(ConfSessionEventType.Change, a_data) { OldId = a_oldId; NewId = a_newId; }
        public string OldId { get; }
        public string NewId { get; }
    }

    /// <summary>A change of the room: members were hidden or shown.</summary>
    public class SessionConfChangeHiddenState : SessionConferenceEventArgs
    {
        public SessionConfChangeHiddenState(Conference a_data) : base(ConfSessionEventType.Change, a_data) { }
    }

    public class LineFmcNumberEventArgs : LineBaseEventArgs
    {
        public LineFmcNumberEventArgs(string a_gatewayName, FmcGw a_data) : base(LineControlMsg.Fmc_Number, a_gatewayName) { FmcData = a_data; }
        public FmcGw FmcData { get; }
    }

    public class LineFmcForwardingEventArgs : LineBaseEventArgs
    {
        public LineFmcForwardingEventArgs(string a_gatewayName, dbApiCmd a_data) : base(LineControlMsg.Fmc_Forwarding, a_gatewayName) { ForwardData = a_data; }
        public dbApiCmd ForwardData { get; }
    }

    public partial class SessionControl
    {
        /// <summary>Conference events for the conference lines.</summary>
        public event EventHandler<SessionConferenceEventArgs> ConferenceSessionEvent;
        /// <summary>Conference events for calls that wait for their conference room.</summary>
        public event EventHandler<SessionConferenceEventArgs> m_conferenceSessionEvent;

        /// <summary>Gives a member another role (moderator, participant...) in the conference's database.</summary>
        public bool ConferenceChangeMemberRole(Guid? a_conferenceDbGuid, List<string> a_channelUuids, List<string> a_memberIds, Role a_role)
            => Api($"{XccCALBERELCommand} conference role <role conference=\"{a_conferenceDbGuid}\" uuid=\"{string.Join(",", a_channelUuids ?? new List<string>())}\" members=\"{string.Join(",", a_memberIds ?? new List<string>())}\" role=\"{(a_role == Role.moderator ? nameof(Role.moderator) : a_role.ToString())}\"/>")
                ?.StartsWith("+OK", StringComparison.Ordinal) == true;

        partial void OnOtherCustomEvent(string a_subclass, EslMessage a_ev)
        {
            string error = null;
            if (a_subclass == "xcc::conference")
            {
                if (!Enum.TryParse(a_ev["Conference-Event"], out ConfSessionEventType type))
                    return;
                var data = FsXmlLibHelper.XmlStringToObject(a_ev.Body, typeof(Conference), ref error) as Conference;
                if (data == null)
                {
                    m_log.Write(Log.Log.FileInfo(), Log.Log.Prio.Error, "conference event without data: {0}", error);
                    return;
                }
                SessionConferenceEventArgs args =
                    a_ev["Member-Event"] == "true" ? new SessionConfMemberEvent(type, data)
                    : a_ev["Floor-Change"] == "true" ? new SessionConfChangeFloor(data, a_ev["Old-Floor"], a_ev["New-Floor"])
                    : a_ev["Hidden-Change"] == "true" ? new SessionConfChangeHiddenState(data)
                    : new SessionConferenceEventArgs(type, data);
                // A booked room's resource list is for the calls waiting for their room only.
                foreach (var handler in type == ConfSessionEventType.ResourceListE ? new[] { m_conferenceSessionEvent } : new[] { m_conferenceSessionEvent, ConferenceSessionEvent })
                    foreach (EventHandler<SessionConferenceEventArgs> h in handler?.GetInvocationList() ?? new Delegate[0])
                        Guarded(() => h(this, args));
            }
            else if (a_subclass == "xcc::line")
            {
                string key = a_ev["Line-Key"] ?? "", gateway = key.Split(';')[0];
                switch (a_ev["Line-Event"])
                {
                    case "Fmc_Number":
                        if (FsXmlLibHelper.XmlStringToObject(a_ev.Body, typeof(FmcGw), ref error) is FmcGw fmc)
                            ToLine(key, new LineFmcNumberEventArgs(gateway, fmc));
                        break;
                    case "Fmc_Forwarding":
                        if (FsXmlLibHelper.XmlStringToObject(a_ev.Body, typeof(dbApiCmd), ref error) is dbApiCmd fwd)
                            ToLine(key, new LineFmcForwardingEventArgs(gateway, fwd));
                        break;
                }
            }
        }
    }

    public partial class LegControl
    {
        /// <summary>Hands a delayed conference action (check, stop, close) to the module, which runs it in order.</summary>
        public bool ConferenceAsyncSequenceAction(XmlLibConferenceHelper.ConferenceAsyncData a_data)
            => IsOk(m_session.Api($"{Module} conference async {Escape(ToXml(a_data))}"));
    }
}
