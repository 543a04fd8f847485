// Stand-in for the call controller module's database, not the real module: it keeps the conferences, one-number (FMC)
// settings and forwardings the client writes with "db <dbApiCmd>", and reports them as the module does: CUSTOM
// xcc::conference events (header Conference-Event, Member-Event for member events, body the Conference XML) for the
// stored conferences and what happens in their switch conference, and CUSTOM xcc::line events (Line-Event Fmc_Number with
// the FmcGw XML, Fmc_Forwarding with the line's forwardings as dbApiCmd XML) for the line "gateway;line".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace FreeSwitchStandIn
{
    public partial class Switch
    {
        /// <summary>Stored conferences by name (the database guid, also the switch's conference name).</summary>
        public readonly Dictionary<string, XElement> DbConferences = new Dictionary<string, XElement>();
        /// <summary>One-number settings (FmcGw) by "gateway;line".</summary>
        public readonly Dictionary<string, XElement> DbFmc = new Dictionary<string, XElement>();
        /// <summary>Forwardings by "gateway;line", by type.</summary>
        public readonly Dictionary<string, Dictionary<string, XElement>> DbForwardings = new Dictionary<string, Dictionary<string, XElement>>();
        /// <summary>Channel to the stored member (database name) it joined its conference as.</summary>
        private readonly Dictionary<string, string> m_memberOfChannel = new Dictionary<string, string>();

        private string Database(XElement a_cmd)
        {
            string action = (string)a_cmd.Attribute("action") ?? "";
            var forwardingLines = new List<string>();
            foreach (var item in a_cmd.Elements())
                switch (item.Name.LocalName)
                {
                    case "Conference": DbConference(action, item); break;
                    case "FmcGw": DbFmcGw(action, item); break;
                    case "FmcForwarding": forwardingLines.Add(DbForwarding(action, item)); break;
                }
            foreach (var key in forwardingLines.Distinct())
            {
                XElement all;
                lock (m_lock) all = new XElement("dbApiCmd", new XAttribute("action", "set"), DbForwardings[key].Values.Select(f => new XElement(f)));
                LineEvent(key, "Fmc_Forwarding", all);
            }
            if (action == "cleanup")
                lock (m_lock)
                {
                    var keep = new HashSet<string>(a_cmd.Elements("Conference").Select(c => (string)c.Attribute("name")));
                    foreach (var name in DbConferences.Keys.Where(n => !keep.Contains(n)).ToList())
                        DbConferences.Remove(name);
                }
            return "+OK";
        }

        // ----- conferences -------------------------------------------------------------------------

        private void DbConference(string a_action, XElement a_conf)
        {
            string name = (string)a_conf.Attribute("name") ?? "";
            XElement stored;
            lock (m_lock) DbConferences.TryGetValue(name, out stored);
            switch (a_action)
            {
                case "new":
                    stored = new XElement(a_conf);
                    foreach (var m in stored.Descendants("member"))
                        m.SetAttributeValue("result", string.IsNullOrEmpty((string)m.Attribute("name")) ? "Error" : "Ok");
                    lock (m_lock) DbConferences[name] = stored;
                    ConferenceXmlEvent("Init", false, stored, null);
                    // The booked room's resource list (its members with their dial-in numbers), for the calls waiting for it.
                    ConferenceXmlEvent("ResourceListE", false, stored, null);
                    break;
                case "update" when stored != null:
                    if ((string)a_conf.Attribute("actionExtension") == "members")
                        lock (m_lock)
                        {
                            stored.Element("members")?.Remove();
                            stored.Add(new XElement(a_conf.Element("members") ?? new XElement("members")));
                        }
                    else
                        lock (m_lock)
                            foreach (var a in a_conf.Attributes())
                                stored.SetAttributeValue(a.Name, a.Value);
                    ConferenceXmlEvent("Change", false, stored, null);
                    break;
                case "remove" when stored != null:
                    lock (m_lock)
                        foreach (var m in a_conf.Descendants("member").Select(m => (string)m.Attribute("name")).ToList())
                            stored.Descendants("member").Where(x => (string)x.Attribute("name") == m).Remove();
                    break;
                case "delete" when stored != null:
                    lock (m_lock) DbConferences.Remove(name);
                    ConferenceXmlEvent("Delete", false, stored, null);
                    break;
            }
        }

        private XElement FindDbConference(string a_roomName)
        {
            lock (m_lock)
                return DbConferences.TryGetValue(a_roomName, out var c) ? c
                    : DbConferences.Values.FirstOrDefault(x => (string)x.Attribute("guid") == a_roomName);
        }

        /// <summary>The conference's data (without members), with the given members.</summary>
        private static XElement ConferenceWith(XElement a_conf, IEnumerable<XElement> a_members)
            => new XElement("Conference", a_conf.Attributes(), a_members == null ? null : new XElement("members", a_members));

        private void ConferenceXmlEvent(string a_type, bool a_member, XElement a_conf, IEnumerable<XElement> a_members, params (string, string)[] a_more)
        {
            XElement body;
            lock (m_lock) body = a_members == null ? new XElement(a_conf) : ConferenceWith(a_conf, a_members);
            var ev = NewEvent("CUSTOM", "xcc::conference");
            ev["Conference-Event"] = a_type;
            ev["Conference-Name"] = (string)a_conf.Attribute("name");
            if (a_member)
                ev["Member-Event"] = "true";
            foreach (var (k, v) in a_more)
                ev[k] = v;
            Emit(ev, body.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>The stored member a channel joins as: the one named by calberel_conference_member, else one whose from-header is
        /// the caller's number, else the first not yet in the room; a caller the conference does not know becomes a new member.</summary>
        private XElement MemberForChannel(XElement a_conf, Channel a_ch, Room a_room)
        {
            lock (m_lock)
            {
                var stored = a_conf.Descendants("member").ToList();
                var present = new HashSet<string>(m_memberOfChannel.Where(m => a_room.Members.Any(x => x.Uuid == m.Key)).Select(m => m.Value));
                a_ch.Vars.TryGetValue("calberel_conference_member", out string wanted);
                var member = stored.FirstOrDefault(m => (string)m.Attribute("name") == wanted)
                    ?? stored.FirstOrDefault(m => !present.Contains((string)m.Attribute("name")) && m.Elements("fromHeader").Any(f => f.Value == a_ch.CallerIdNumber))
                    ?? stored.FirstOrDefault(m => !present.Contains((string)m.Attribute("name")) && (string)m.Attribute("result") != "Error");
                if (member == null)
                {
                    member = new XElement("member", new XAttribute("guid", Guid.NewGuid().ToString()), new XAttribute("name", Guid.NewGuid().ToString()),
                        new XAttribute("type", "member"), new XAttribute("fromHeader", a_ch.CallerIdNumber ?? ""));
                    (a_conf.Element("members") ?? AddMembers(a_conf)).Add(member);
                }
                if (string.IsNullOrEmpty((string)member.Attribute("guid")))
                    member.SetAttributeValue("guid", Guid.NewGuid().ToString());
                m_memberOfChannel[a_ch.Uuid] = (string)member.Attribute("name");
                return member;
            }
        }

        private static XElement AddMembers(XElement a_conf)
        {
            var members = new XElement("members");
            a_conf.Add(members);
            return members;
        }

        /// <summary>The member as the module reports it: its stored data with the switch's member id, channel and state.</summary>
        private XElement MemberState(XElement a_stored, Member a_member, string a_volumeType = "none", int a_volume = 0)
        {
            var flags = new List<string>();
            if (!a_member.Muted) flags.Add("speak");
            if (!a_member.Deaf) flags.Add("hear");
            if (a_member.Moderator) flags.Add("moderator");
            var member = new XElement(a_stored);
            member.SetAttributeValue("id", a_member.Id.ToString(CultureInfo.InvariantCulture));
            member.SetAttributeValue("uuid", a_member.Uuid);
            member.Element("property")?.Remove();
            member.Add(new XElement("property", new XAttribute("flags", flags.Count == 0 ? "none" : string.Join(" ", flags)),
                new XAttribute("energy", a_member.Energy), new XAttribute("volume", a_volume), new XAttribute("volumeType", a_volumeType)));
            return member;
        }

        /// <summary>Called for each conference::maintenance event: the module's view of it, for a stored conference.</summary>
        private void ModuleConferenceEvent(Room a_room, string a_action, Member a_member)
        {
            var conf = FindDbConference(a_room.Name);
            if (conf == null)
                return;
            XElement stored = null;
            if (a_member != null)
                lock (m_lock)
                {
                    string name = m_memberOfChannel.TryGetValue(a_member.Uuid, out var n) ? n : null;
                    stored = conf.Descendants("member").FirstOrDefault(m => (string)m.Attribute("name") == name);
                }
            if (a_member != null && stored == null && a_action != "add-member")
                return;
            switch (a_action)
            {
                case "conference-create":
                    lock (m_lock) conf.SetAttributeValue("isActive", "true");
                    ConferenceXmlEvent("New", false, conf, null);
                    break;
                case "conference-destroy":
                    lock (m_lock) conf.SetAttributeValue("isActive", "false");
                    ConferenceXmlEvent("Delete", false, conf, null);
                    break;
                case "add-member":
                    var ch = FindChannel(a_member.Uuid);
                    stored = ch == null ? null : MemberForChannel(conf, ch, a_room);
                    if (stored == null) return;
                    if ((string)stored.Attribute("type") == "moderator" || (string)stored.Attribute("type") == "owner")
                        a_member.Moderator = true;
                    ConferenceXmlEvent("Added", true, conf, new[] { MemberState(stored, a_member) });
                    break;
                case "del-member":
                    ConferenceXmlEvent("Deleted", true, conf, new[] { MemberState(stored, a_member) });
                    break;
                case "kick-member":
                    ConferenceXmlEvent("Kicked", true, conf, new[] { MemberState(stored, a_member) });
                    break;
                case "mute-member":
                case "unmute-member":
                case "deaf-member":
                case "undeaf-member":
                case "energy-level-member":
                    ConferenceXmlEvent("Change", true, conf, new[] { MemberState(stored, a_member) });
                    break;
                case "volume-in-member":
                    ConferenceXmlEvent("Change", true, conf, new[] { MemberState(stored, a_member, "input", a_member.VolumeIn) });
                    break;
                case "volume-out-member":
                    ConferenceXmlEvent("Change", true, conf, new[] { MemberState(stored, a_member, "output", a_member.VolumeOut) });
                    break;
                case "lock":
                case "unlock":
                    lock (m_lock) conf.SetAttributeValue("locked", a_action == "lock" ? "Locked" : "Unlocked");
                    ConferenceXmlEvent("Change", false, conf, null);
                    break;
                case "start-recording":
                case "stop-recording":
                case "pause-recording":
                case "resume-recording":
                    string type = a_action == "start-recording" ? "Inactive" : a_action == "stop-recording" ? "Terminated" : a_action == "pause-recording" ? "Paused" : "Resumed";
                    lock (m_lock) conf.SetAttributeValue("recordingType", type);
                    ConferenceXmlEvent("Change", false, conf, null);
                    break;
            }
        }

        /// <summary>conference role &lt;role conference= uuid= members= role=/&gt; | conference async &lt;conferenceAsync name= action=/&gt;</summary>
        private string ModuleConference(string a_args)
        {
            var p = a_args.Split(new[] { ' ' }, 2);
            var xml = XElement.Parse(p.Length > 1 ? p[1] : "");
            switch (p[0])
            {
                case "role":
                    {
                        var conf = FindDbConference((string)xml.Attribute("conference") ?? "");
                        string role = (string)xml.Attribute("role");
                        if (conf == null) return "-ERR no conference " + (string)xml.Attribute("conference");
                        foreach (var uuid in ((string)xml.Attribute("uuid") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            XElement member;
                            Room room;
                            lock (m_lock)
                            {
                                string name = m_memberOfChannel.TryGetValue(uuid, out var n) ? n : null;
                                member = conf.Descendants("member").FirstOrDefault(m => (string)m.Attribute("name") == name);
                                if (member == null) return "-ERR no member on " + uuid;
                                member.SetAttributeValue("type", role);
                                Rooms.TryGetValue((string)conf.Attribute("name"), out room);
                            }
                            var inRoom = room?.Members.FirstOrDefault(m => m.Uuid == uuid);
                            if (inRoom != null)
                            {
                                inRoom.Moderator = role == "moderator" || role == "owner" || role == "organizer";
                                ConferenceXmlEvent("Change", true, conf, new[] { MemberState(member, inRoom) });
                            }
                        }
                        return "+OK";
                    }
                case "async":
                    {
                        var action = ((string)xml.Attribute("action") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (action.Contains("CloseConf") || action.Contains("CheckStopConference") || action.Contains("DelayedCheckStopConference"))
                        {
                            Room room;
                            lock (m_lock) Rooms.TryGetValue((string)xml.Attribute("name") ?? "", out room);
                            if (room != null)
                                Conference(room.Name + " hup all");
                        }
                        return "+OK";
                    }
                default:
                    return "-ERR Usage: conference role|async <xml>";
            }
        }

        // ----- one number and forwarding -----------------------------------------------------------

        private void LineEvent(string a_key, string a_event, XElement a_body)
        {
            var ev = NewEvent("CUSTOM", "xcc::line");
            ev["Line-Key"] = a_key;
            ev["Line-Event"] = a_event;
            Emit(ev, a_body.ToString(SaveOptions.DisableFormatting));
        }

        private void DbFmcGw(string a_action, XElement a_gw)
        {
            string gateway = (string)a_gw.Attribute("name") ?? "";
            var user = a_gw.Element("FmcUser");
            string key = gateway + ";" + (string)user?.Attribute("name");
            if (a_action == "delete")
            {
                lock (m_lock)
                    foreach (var k in DbFmc.Keys.Where(k => user == null ? k.StartsWith(gateway + ";", StringComparison.Ordinal) : k == key).ToList())
                        DbFmc.Remove(k);
                return;
            }
            if (a_action != "set" || user == null)
                return;
            var stored = new XElement(a_gw);
            stored.SetAttributeValue("changed", "true");
            stored.Element("FmcUser").SetAttributeValue("changed", "true");
            // The module follows the user's calls to the mobile when follow-me is on.
            stored.Element("FmcUser").SetAttributeValue("isFollowMeEnabled", (string)user.Attribute("followMe") == "eOn" ? "true" : "false");
            lock (m_lock) DbFmc[key] = stored;
            LineEvent(key, "Fmc_Number", stored);
        }

        /// <summary>Stores (or deletes) a forwarding of a line and returns the line's key.</summary>
        private string DbForwarding(string a_action, XElement a_fwd)
        {
            string key = (string)a_fwd.Attribute("gwName") + ";" + (string)a_fwd.Attribute("lineName");
            lock (m_lock)
            {
                if (!DbForwardings.TryGetValue(key, out var byType))
                    DbForwardings[key] = byType = new Dictionary<string, XElement>();
                if (a_action == "delete")
                    byType.Remove((string)a_fwd.Attribute("type") ?? "");
                else
                    byType[(string)a_fwd.Attribute("type") ?? ""] = new XElement(a_fwd);
            }
            return key;
        }
    }
}
