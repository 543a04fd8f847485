// Part of the BroadWorks XSI stand-in: users, their calls and services, channels and subscriptions.
// Each action changes the call model and sends the events an XSI server sends for that change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BroadWorksStandIn
{
    public sealed class XsiUser
    {
        public XsiUser(string a_id, string a_number, string a_password, string a_name = null, bool a_admin = false)
        {
            Id = a_id; Number = a_number ?? string.Empty; Password = a_password; Name = a_name ?? a_id; IsAdmin = a_admin;
        }

        public string Id { get; }
        public string Number { get; }
        public string Password { get; }
        public string Name { get; }
        public bool IsAdmin { get; }
        public List<string> Services { get; } = new List<string>
        {
            "Call Forwarding Always", "Do Not Disturb", "Three-Way Call", "N-Way Call", "Call Transfer",
            "Voice Messaging User", "Directed Call Pickup",
        };
        public bool Dnd { get; set; }
        public bool CfaActive { get; set; }
        public string CfaNumber { get; set; }
        public bool VmActive { get; set; } = true;
        public bool VmAlways { get; set; }
        public List<Leg> Legs { get; } = new List<Leg>();
        public Conf Conference { get; set; }
        /// <summary>Digits sent by DTMF, in order.</summary>
        public List<string> Digits { get; } = new List<string>();
        /// <summary>Count of changes of the user's services (DND, forwarding, voice messaging).</summary>
        public int ServiceUpdates { get; set; }
    }

    public sealed class Party
    {
        public string Name, Number, UserId, CallType = "Group";
    }

    /// <summary>One user's half of a call.</summary>
    public sealed class Leg
    {
        public string Id, TrackingId, Personality, State;
        public XsiUser Owner;
        public Party Remote;
        public Leg Peer;
        public bool Answered;
        public long StartTime;
        public (string address, string reason)? Redirect;
        public (Party party, string reason)? Redirection;
    }

    public sealed class Conf
    {
        public string State = "Active";
        public List<Leg> Participants = new List<Leg>();
    }

    public sealed class XsiSubscription
    {
        public string Id, UserId, Package, ChannelSetId, ApplicationId;
        public int Expires, Sequence;
    }

    /// <summary>The XSI stand-in: HTTP front, users, calls, services, channels and subscriptions.</summary>
    public sealed class XsiServer : IDisposable
    {
        public const string VoiceMailNumber = "*86";
        private static readonly XNamespace X = "http://schema.broadsoft.com/xsi";
        private static readonly XNamespace XI = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly Regex s_path = new Regex(@"^/[^/]+\.xsi-(actions|events)/v2\.0/(.*)$", RegexOptions.Compiled);

        private readonly object m_lock = new object();
        private readonly HttpServer m_http;
        private readonly Dictionary<string, XsiUser> m_users = new Dictionary<string, XsiUser>(StringComparer.OrdinalIgnoreCase);
        private readonly List<XsiChannel> m_channels = new List<XsiChannel>();
        private readonly Dictionary<string, XsiSubscription> m_subscriptions = new Dictionary<string, XsiSubscription>();
        private int m_nextId;
        private List<Action> m_deferred;

        public XsiServer(int a_port, IEnumerable<XsiUser> a_users = null)
        {
            foreach (var u in a_users ?? DefaultUsers())
                m_users[u.Id] = u;
            m_http = new HttpServer(a_port, Handle);
        }

        public static IEnumerable<XsiUser> DefaultUsers() => new[]
        {
            new XsiUser("admin@example.com", null, "secret", "Admin", true),
            new XsiUser("alice@example.com", "1001", "secret", "Alice"),
            new XsiUser("bob@example.com", "1002", "secret", "Bob"),
            new XsiUser("carol@example.com", "1003", "secret", "Carol"),
        };

        /// <summary>Event packages whose subscriptions get no event (to try a subscription that stays unconfirmed).</summary>
        public HashSet<string> SilentPackages { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public int Port => m_http.Port;
        public Action<string> Log { get => m_http.Log; set => m_http.Log = value ?? (_ => { }); }

        public void Start() => m_http.Start();

        public void Dispose()
        {
            lock (m_lock)
                foreach (var c in m_channels)
                    c.Close();
            m_http.Dispose();
        }

        public XsiUser User(string a_id) { lock (m_lock) return m_users.TryGetValue(a_id, out var u) ? u : null; }

        /// <summary>A snapshot of a user's calls: (callId, state, remote number).</summary>
        public List<(string callId, string state, string remote)> Calls(string a_userId)
        {
            lock (m_lock)
                return User(a_userId)?.Legs.Select(l => (l.Id, l.State, l.Remote?.Number)).ToList() ?? new List<(string, string, string)>();
        }

        #region request dispatch
        private HttpResponse Handle(HttpRequest a_request)
        {
            XsiUser account;
            lock (m_lock)
                account = a_request.User != null && m_users.TryGetValue(a_request.User, out var u) && u.Password == a_request.Password ? u : null;
            if (account == null)
                return HttpResponse.Status(401);
            var m = s_path.Match(a_request.Path);
            if (!m.Success)
                return HttpResponse.Xml(HttpServer.ErrorInfo("unknown path"), 404);
            var seg = m.Groups[2].Value.TrimEnd('/').Split('/');
            lock (m_lock)
            {
                // Events caused by the request are sent after its response, as a server notifies once it answered.
                var deferred = m_deferred = new List<Action>();
                try
                {
                    var response = m.Groups[1].Value == "events" ? HandleEvents(a_request, account, seg) : HandleActions(a_request, account, seg);
                    if (deferred.Count > 0)
                        response.After = () => deferred.ForEach(x => x());
                    return response;
                }
                finally
                {
                    m_deferred = null;
                }
            }
        }

        private static HttpResponse Error(int a_code, string a_text) => HttpResponse.Xml(HttpServer.ErrorInfo(a_text), a_code);

        private XsiUser Target(XsiUser a_account, string a_userId, out HttpResponse a_error)
        {
            a_error = null;
            if (!m_users.TryGetValue(a_userId, out var user))
                a_error = Error(404, "user not found: " + a_userId);
            else if (!a_account.IsAdmin && !ReferenceEquals(a_account, user))
                a_error = Error(403, "not allowed for " + a_userId);
            return a_error == null ? user : null;
        }

        private HttpResponse HandleEvents(HttpRequest r, XsiUser a_account, string[] s)
        {
            if (s[0] == "channel" && s.Length == 1 && r.Method == "POST")
                return OpenChannel(r);
            if (s[0] == "channel" && s.Length == 2 && s[1] == "eventresponse" && r.Method == "POST")
            {
                var doc = Parse(r.Body);
                var eventId = Value(doc, "eventID");
                var status = int.TryParse(Value(doc, "statusCode"), out var code) ? code : 0;
                return m_channels.Any(c => c.Acknowledge(eventId, status)) ? HttpResponse.Status(200) : Error(404, "event not pending");
            }
            if (s[0] == "channel" && s.Length >= 2)
            {
                var channel = m_channels.FirstOrDefault(c => c.Id == s[1] && !c.IsClosed);
                if (channel == null)
                    return Error(404, "channel not found");
                if (s.Length == 3 && s[2] == "heartbeat" && r.Method == "PUT")
                {
                    var beat = Document("ChannelHeartBeat", Ex("channelId", channel.Id));
                    m_deferred.Add(() => channel.Enqueue(beat, null));
                    return HttpResponse.Status(200);
                }
                if (s.Length == 2 && r.Method == "PUT")
                {
                    if (int.TryParse(Value(Parse(r.Body), "expires"), out var expires))
                        channel.Expires = expires;
                    return HttpResponse.Xml(Document("Channel", Ex("channelId", channel.Id), Ex("expires", channel.Expires)));
                }
                if (s.Length == 2 && r.Method == "DELETE")
                {
                    channel.Close();
                    m_channels.Remove(channel);
                    return HttpResponse.Status(200);
                }
            }
            if (s[0] == "user" && s.Length == 3 && s[2] == "subscription" && r.Method == "POST")
            {
                var user = Target(a_account, s[1], out var error);
                return error ?? Subscribe(r, user);
            }
            if (s[0] == "subscription" && s.Length == 2)
            {
                if (!m_subscriptions.TryGetValue(s[1], out var sub))
                    return Error(404, "subscription not found");
                if (r.Method == "PUT")
                {
                    if (int.TryParse(Value(Parse(r.Body), "expires"), out var expires))
                        sub.Expires = expires;
                    return HttpResponse.Xml(Document("Subscription", Ex("subscriptionId", sub.Id), Ex("expires", sub.Expires)));
                }
                if (r.Method == "DELETE")
                {
                    Send(sub, new XElement(X + "eventData", new XAttribute(XI + "type", "xsi:SubscriptionTerminatedEvent")));
                    m_subscriptions.Remove(sub.Id);
                    return HttpResponse.Status(200);
                }
            }
            return Error(404, "unknown request");
        }

        private HttpResponse OpenChannel(HttpRequest r)
        {
            var doc = Parse(r.Body);
            var setId = Value(doc, "channelSetId");
            if (string.IsNullOrEmpty(setId))
                return Error(400, "channelSetId missing");
            int.TryParse(Value(doc, "expires"), out var expires);
            var id = "chan-" + (++m_nextId);
            var channel = new XsiChannel(id, setId, Value(doc, "applicationId"), expires,
                Document("Channel", Ex("channelId", id), Ex("expires", expires))) { Log = Log };
            m_channels.Add(channel);
            return new HttpResponse { Stream = channel };
        }

        private HttpResponse Subscribe(HttpRequest r, XsiUser a_user)
        {
            var doc = Parse(r.Body);
            var package = Value(doc, "event");
            var setId = Value(doc, "channelSetId");
            if (string.IsNullOrEmpty(package))
                return Error(400, "event missing");
            if (!m_channels.Any(c => c.SetId == setId && !c.IsClosed))
                return Error(400, "no channel for channelSetId " + setId);
            // The subscription's expiry is stored and echoed but never enforced, whereas a real
            // XSI server ends a subscription that is not refreshed before it expires.
            int.TryParse(Value(doc, "expires"), out var expires);
            var sub = new XsiSubscription
            {
                Id = "sub-" + (++m_nextId), UserId = a_user.Id, Package = package, ChannelSetId = setId,
                ApplicationId = Value(doc, "applicationId"), Expires = expires > 0 ? expires : 3600,
            };
            m_subscriptions[sub.Id] = sub;
            if (!SilentPackages.Contains(package))
                Task.Delay(20).ContinueWith(_ => { lock (m_lock) if (m_subscriptions.ContainsKey(sub.Id)) SendInitial(sub, a_user); });
            return HttpResponse.Xml(Document("Subscription", Ex("subscriptionId", sub.Id), Ex("expires", sub.Expires)));
        }

        private void SendInitial(XsiSubscription a_sub, XsiUser a_user)
        {
            switch (a_sub.Package)
            {
                case "Advanced Call":
                case "Basic Call":
                case "Standard Call":
                    Send(a_sub, Data("CallSubscriptionEvent", Ex("hookStatus", "On-Hook"),
                        a_user.Legs.Count > 0 ? Ex("calls", a_user.Legs.Select(l => CallXml(l))) : null,
                        a_user.Conference != null ? ConferenceXml(a_user.Conference) : null));
                    break;
                case "Call Forwarding Always":
                    Send(a_sub, CfaEvent(a_user));
                    break;
                case "Do Not Disturb":
                    Send(a_sub, DndEvent(a_user));
                    break;
                case "Voice Messaging":
                    Send(a_sub, VmEvent(a_user));
                    break;
                case "Voice Mail Message Summary":
                    // The summary is always zero new messages, whereas a real server reports the
                    // count in the user's mailbox.
                    Send(a_sub, Data("VoiceMailMessageSummaryEvent", Ex("voiceMailMessageSummary", Ex("summary", Ex("newMessages", 0)))));
                    break;
                default:
                    Send(a_sub, null);
                    break;
            }
        }

        private HttpResponse HandleActions(HttpRequest r, XsiUser a_account, string[] s)
        {
            if (s[0] != "user" || s.Length < 3)
                return Error(404, "unknown request");
            var user = Target(a_account, s[1], out var error);
            if (error != null)
                return error;
            var rest = string.Join("/", s.Skip(2));
            switch (r.Method + " " + rest)
            {
                case "GET profile":
                    return HttpResponse.Xml(Document("Profile", Ex("details", Ex("userId", user.Id), Ex("number", user.Number), Ex("extension", user.Number))));
                case "GET services":
                    return HttpResponse.Xml(Document("Services", user.Services.Select(n => Ex("service", Ex("name", n), Ex("uri", "/v2.0/user/" + user.Id + "/services/" + n.Replace(" ", "").ToLowerInvariant())))));
                case "GET directories/enterprise":
                    // Only the number and results query parameters are read. Other search
                    // parameters that a real enterprise directory accepts, such as names, are
                    // ignored here and return every user.
                    return Directory(r.Query.TryGetValue("number", out var number) ? number : null, r.Query.TryGetValue("results", out var res) && int.TryParse(res, out var max) ? max : 50);
                case "GET services/donotdisturb":
                    // ringSplash is always false and a PUT cannot change it, whereas a real server
                    // stores and reports the user's setting.
                    return HttpResponse.Xml(Document("DoNotDisturb", Ex("active", user.Dnd), Ex("ringSplash", false)));
                case "PUT services/donotdisturb":
                    {
                        var active = Value(Parse(r.Body), "active");
                        if (active == null) return Error(400, "active missing");
                        user.Dnd = active == "true";
                        user.ServiceUpdates++;
                        Push(user, "Do Not Disturb", DndEvent(user));
                        return HttpResponse.Status(200);
                    }
                case "GET services/callforwardingalways":
                    return HttpResponse.Xml(Document("CallForwardingAlways", Ex("active", user.CfaActive), user.CfaNumber != null ? Ex("forwardToPhoneNumber", user.CfaNumber) : null));
                case "PUT services/callforwardingalways":
                    {
                        var doc = Parse(r.Body);
                        var active = Value(doc, "active") == "true";
                        var to = Value(doc, "forwardToPhoneNumber");
                        if (active && string.IsNullOrWhiteSpace(to ?? user.CfaNumber))
                            return Error(400, "forwardToPhoneNumber missing");
                        user.CfaActive = active;
                        user.ServiceUpdates++;
                        if (!string.IsNullOrWhiteSpace(to)) user.CfaNumber = to;
                        Push(user, "Call Forwarding Always", CfaEvent(user));
                        return HttpResponse.Status(200);
                    }
                case "GET services/voicemessaging":
                    return HttpResponse.Xml(Document("VoiceMessaging", VmInfo(user)));
                case "PUT services/voicemessaging":
                    {
                        var doc = Parse(r.Body);
                        // Only active and alwaysRedirectToVoiceMail are taken from the body. The
                        // busy and no-answer settings, which a real server lets a client change,
                        // stay fixed, as VmInfo shows.
                        if (Value(doc, "active") is string a) user.VmActive = a == "true";
                        if (Value(doc, "alwaysRedirectToVoiceMail") is string al) user.VmAlways = al == "true";
                        user.ServiceUpdates++;
                        Push(user, "Voice Messaging", VmEvent(user));
                        return HttpResponse.Status(200);
                    }
                case "POST calls/new":
                    return MakeCall(user, r.Query.TryGetValue("address", out var address) ? address : null);
                case "POST calls/directedpickup":
                    return DirectedPickup(user, r.Query.TryGetValue("address", out var target) ? target : null);
                case "POST calls/conference":
                    return StartConference(user, Parse(r.Body));
                case "PUT calls/conference":
                    return AddToConference(user, Parse(r.Body));
                case "PUT calls/conference/hold":
                    return HoldConference(user, true);
                case "PUT calls/conference/talk":
                    return HoldConference(user, false);
                case "DELETE calls/conference":
                    return ReleaseConference(user);
            }
            if (s.Length >= 4 && s[2] == "calls")
            {
                var leg = user.Legs.FirstOrDefault(l => l.Id == s[3]);
                if (leg == null)
                    return Error(404, "call not found: " + s[3]);
                var op = s.Length >= 5 ? s[4] : null;
                if (r.Method == "DELETE" && op == null)
                    return ReleaseCall(leg, r.Query.TryGetValue("decline", out var d) && d == "true");
                if (r.Method != "PUT")
                    return Error(400, "method not allowed");
                switch (op)
                {
                    case "talk": return Talk(leg);
                    case "hold": return Hold(leg);
                    case "reconnect": return Reconnect(leg);
                    case "transmitdtmf":
                        if (leg.State != "Active") return Error(400, "call not active");
                        user.Digits.Add(r.Query.TryGetValue("playdtmf", out var digits) ? digits : string.Empty);
                        return HttpResponse.Status(200);
                    case "blindtransfer":
                    case "mutetransfer":
                        return Transfer(leg, r.Query.TryGetValue("address", out var to) ? to : null, leg.State == "Alerting" ? "deflection" : "transfer");
                    case "vmtransfer":
                        return Transfer(leg, VoiceMailNumber, "voicemail");
                    case "consulttransfer":
                        var other = s.Length >= 6 ? user.Legs.FirstOrDefault(l => l.Id == s[5]) : null;
                        return other == null ? Error(404, "second call not found") : ConsultTransfer(leg, other);
                }
            }
            return Error(404, "unknown request");
        }

        private HttpResponse Directory(string a_number, int a_max)
        {
            var n = Bare(a_number);
            var found = m_users.Values.Where(u => !u.IsAdmin && (n == null || u.Number == n || string.Equals(u.Id, n, StringComparison.OrdinalIgnoreCase))).Take(a_max).ToList();
            return HttpResponse.Xml(Document("Enterprise", Ex("startIndex", 1), Ex("numberOfRecords", found.Count), Ex("totalAvailableRecords", found.Count),
                Ex("enterpriseDirectory", found.Select(u => Ex("directoryDetails", Ex("userId", u.Id), Ex("firstName", u.Name), Ex("lastName", ""), Ex("number", u.Number), Ex("extension", u.Number))))));
        }
        #endregion

        #region calls
        private Leg NewLeg(XsiUser a_owner, string a_personality, string a_state, Party a_remote)
        {
            var n = ++m_nextId;
            var leg = new Leg
            {
                Id = $"callhalf-{n}:0", TrackingId = $"{n}:1", Owner = a_owner, Personality = a_personality, State = a_state,
                Remote = a_remote, StartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            a_owner.Legs.Add(leg);
            return leg;
        }

        private static Party UserParty(XsiUser u) => new Party { Name = u.Name, Number = u.Number, UserId = u.Id };
        /// <summary>The address without scheme and parameters ("tel:+491002;ext=1" -> "+491002").</summary>
        private static string Bare(string a_address)
        {
            if (a_address == null) return null;
            var a = Regex.Replace(a_address.Trim(), "^(tel|sip|sips):", string.Empty, RegexOptions.IgnoreCase);
            return a.Split(';')[0];
        }

        /// <summary>What an address reaches: a user, the voice mail of a_caller, a feature code, or an outside number.</summary>
        private (string kind, XsiUser user, string number) Resolve(string a_address, XsiUser a_caller)
        {
            var full = Bare(a_address);
            int at = full.IndexOf('@');
            var n = at > 0 ? full.Substring(0, at) : full;
            if (n == VoiceMailNumber)
                return ("voicemail", a_caller, n);
            var user = m_users.Values.FirstOrDefault(u => !u.IsAdmin && (u.Number == n || string.Equals(u.Id, full, StringComparison.OrdinalIgnoreCase)));
            if (user != null)
                return ("user", user, n);
            if (n.StartsWith("*") || n.StartsWith("#"))
                return ("feature", null, n);
            return ("external", null, n);
        }

        private HttpResponse MakeCall(XsiUser a_user, string a_address)
        {
            if (string.IsNullOrWhiteSpace(a_address))
                return Error(400, "address missing");
            // A new call holds the user's active call first (automatic hold), as Retrieve does.
            foreach (var other in a_user.Legs.Where(l => l.State == "Active" && !(a_user.Conference?.Participants.Contains(l) ?? false)).ToList())
                HoldLeg(other);
            var a = NewLeg(a_user, "Originator", "Alerting", new Party { Number = Bare(a_address) });
            Push(a_user, Data("CallOriginatingEvent", CallXml(a, "Click-to-Dial")));
            a.State = "Active";
            Push(a_user, Data("CallOriginatedEvent", CallXml(a)));
            Reach(a, a_address, null, 0);
            return HttpResponse.Xml(Document("CallStartInfo", Ex("callId", a.Id), Ex("externalTrackingId", a.TrackingId)));
        }

        /// <summary>Lets the calling leg a reach an address, following forwarding; events to both sides.</summary>
        private void Reach(Leg a, string a_address, (Party party, string reason)? a_via, int a_depth)
        {
            var (kind, t, number) = Resolve(a_address, a.Owner);
            if (kind == "user" && a_depth < 3 && ReferenceEquals(t, a.Owner) == false)
            {
                if (t.CfaActive && !string.IsNullOrEmpty(t.CfaNumber))
                {
                    Reach(a, t.CfaNumber, (UserParty(t), "unconditional"), a_depth + 1);
                    return;
                }
                if (t.VmAlways || (t.Dnd && t.VmActive))
                {
                    ToVoiceMail(a, t, (UserParty(t), t.Dnd ? "do-not-disturb" : "voicemail"), "CallForwardedEvent");
                    return;
                }
                if (t.Dnd)
                {
                    Release(a, false);
                    return;
                }
                a.Remote = UserParty(t);
                var b = NewLeg(t, "Terminator", "Alerting", UserParty(a.Owner));
                b.Redirection = a_via;
                a.Peer = b;
                b.Peer = a;
                if (a_via != null)
                    Push(a.Owner, Data("CallForwardedEvent", CallXml(a)));
                Push(t, Data("CallReceivedEvent", CallXml(b)));
                return;
            }
            if (kind == "voicemail")
            {
                ToVoiceMail(a, t, a_via, a_via != null ? "CallForwardedEvent" : null);
                return;
            }
            a.Remote = new Party { Number = number, CallType = kind == "feature" ? "Group" : "Network" };
            if (a_via != null)
                Push(a.Owner, Data("CallForwardedEvent", CallXml(a)));
            // The far end: an outside number answers after a moment; a feature code is answered and ends.
            Task.Delay(kind == "feature" ? 50 : 300).ContinueWith(_ =>
            {
                lock (m_lock)
                {
                    if (!a.Owner.Legs.Contains(a) || a.Peer != null || a.Answered)
                        return;
                    a.Answered = true;
                    a.State = "Active";
                    Push(a.Owner, Data("CallAnsweredEvent", CallXml(a)));
                }
                if (kind == "feature")
                    Task.Delay(500).ContinueWith(__ => { lock (m_lock) if (a.Owner.Legs.Contains(a)) Release(a, false); });
            });
        }

        /// <summary>Connects leg a with the voice mail of a_box; the remote party shown is the box's user.</summary>
        private void ToVoiceMail(Leg a, XsiUser a_box, (Party party, string reason)? a_via, string a_firstEvent)
        {
            a.Remote = UserParty(a_box);
            a.Peer = null;
            if (a_firstEvent != null)
                Push(a.Owner, Data(a_firstEvent, CallXml(a)));
            a.State = "Active";
            a.Answered = true;
            Push(a.Owner, Data("CallAnsweredEvent", CallXml(a)));
        }

        private HttpResponse Talk(Leg leg)
        {
            if (leg.State == "Alerting" && leg.Personality == "Terminator")
            {
                leg.State = "Active";
                leg.Answered = true;
                Push(leg.Owner, Data("CallAnsweredEvent", CallXml(leg)));
                if (leg.Peer != null)
                {
                    leg.Peer.State = "Active";
                    leg.Peer.Answered = true;
                    Push(leg.Peer.Owner, Data("CallAnsweredEvent", CallXml(leg.Peer)));
                }
                return HttpResponse.Status(200);
            }
            if (leg.State == "Held")
            {
                Retrieve(leg);
                return HttpResponse.Status(200);
            }
            return Error(400, "call is " + leg.State);
        }

        /// <summary>Takes a held call back; the user's other active calls are held (automatic hold) if a_holdOthers.</summary>
        private void Retrieve(Leg leg, bool a_holdOthers = true)
        {
            if (a_holdOthers)
                foreach (var other in leg.Owner.Legs.Where(l => l != leg && l.State == "Active" && !(leg.Owner.Conference?.Participants.Contains(l) ?? false)).ToList())
                    HoldLeg(other);
            leg.State = "Active";
            Push(leg.Owner, Data("CallRetrievedEvent", CallXml(leg)));
            if (leg.Peer != null && leg.Peer.State == "Remote Held")
            {
                leg.Peer.State = "Active";
                Push(leg.Peer.Owner, Data("CallRetrievedEvent", CallXml(leg.Peer)));
            }
        }

        private HttpResponse Hold(Leg leg)
        {
            if (leg.State != "Active")
                return Error(400, "call is " + leg.State);
            HoldLeg(leg);
            return HttpResponse.Status(200);
        }

        private void HoldLeg(Leg leg)
        {
            leg.State = "Held";
            Push(leg.Owner, Data("CallHeldEvent", CallXml(leg)));
            if (leg.Peer != null && leg.Peer.State == "Active")
            {
                leg.Peer.State = "Remote Held";
                Push(leg.Peer.Owner, Data("CallHeldEvent", CallXml(leg.Peer)));
            }
        }

        /// <summary>Ends the other active calls of the user and takes this held one back.</summary>
        private HttpResponse Reconnect(Leg leg)
        {
            if (leg.State != "Held")
                return Error(400, "call is " + leg.State);
            foreach (var other in leg.Owner.Legs.Where(l => l != leg && l.State != "Held").ToList())
                Release(other, true);
            Retrieve(leg);
            return HttpResponse.Status(200);
        }

        private HttpResponse ReleaseCall(Leg leg, bool a_decline)
        {
            if (a_decline && leg.State != "Alerting")
                return Error(400, "only an alerting call can be declined");
            Release(leg, true);
            return HttpResponse.Status(200);
        }

        private void Release(Leg leg, bool a_withPeer)
        {
            if (!leg.Owner.Legs.Remove(leg))
                return;
            leg.State = "Released";
            var conf = leg.Owner.Conference;
            if (conf != null && conf.Participants.Remove(leg) && conf.Participants.Count == 0)
            {
                leg.Owner.Conference = null;
                Push(leg.Owner, Data("ConferenceReleasedEvent", ConferenceXml(new Conf { State = "Released" })));
            }
            Push(leg.Owner, Data("CallReleasedEvent", CallXml(leg)));
            var peer = leg.Peer;
            leg.Peer = null;
            if (peer != null)
            {
                peer.Peer = null;
                if (a_withPeer)
                    Release(peer, false);
            }
        }

        /// <summary>
        /// Sends the remote party of leg to a_address (blind transfer, or redirect of an alerting call); leg
        /// leaves the call.
        /// </summary>
        private HttpResponse Transfer(Leg leg, string a_address, string a_reason)
        {
            if (string.IsNullOrWhiteSpace(a_address))
                return Error(400, "address missing");
            if (leg.State != "Alerting" && leg.State != "Active" && leg.State != "Held")
                return Error(400, "call is " + leg.State);
            var user = leg.Owner;
            var remote = leg.Peer;
            leg.Peer = null;
            if (remote != null)
                remote.Peer = null;
            if (leg.State == "Alerting")
            {
                user.Legs.Remove(leg);
                leg.State = "Released";
                leg.Redirect = (a_address == VoiceMailNumber ? "tel:" + user.Number : a_address, a_reason);
                Push(user, Data("CallRedirectedEvent", Ex("calls", CallXml(leg))));
            }
            else
            {
                Release(leg, false);
            }
            if (remote != null)
            {
                var (kind, t, number) = Resolve(a_address, user);
                if (kind == "voicemail")
                {
                    ToVoiceMail(remote, user, (UserParty(user), a_reason), "CallTransferredEvent");
                }
                else if (kind == "user")
                {
                    remote.Remote = UserParty(t);
                    var b = NewLeg(t, "Terminator", "Alerting", UserParty(remote.Owner));
                    b.Redirection = (UserParty(user), a_reason);
                    remote.Peer = b;
                    b.Peer = remote;
                    Push(remote.Owner, Data("CallTransferredEvent", CallXml(remote)));
                    Push(t, Data("CallReceivedEvent", CallXml(b)));
                }
                else
                {
                    remote.Answered = false;
                    Reach(remote, a_address, (UserParty(user), a_reason), 0);
                    Push(remote.Owner, Data("CallTransferredEvent", CallXml(remote)));
                }
            }
            return HttpResponse.Status(200);
        }

        /// <summary>Joins the remote parties of two calls of the user and ends both of the user's calls.</summary>
        private HttpResponse ConsultTransfer(Leg c1, Leg c2)
        {
            var r1 = c1.Peer;
            var r2 = c2.Peer;
            Release(c1, false);
            Release(c2, false);
            if (r1 != null && r2 != null)
            {
                r1.Peer = r2;
                r2.Peer = r1;
                r1.Remote = UserParty(r2.Owner);
                r2.Remote = UserParty(r1.Owner);
                foreach (var r in new[] { r1, r2 })
                {
                    if (r.State == "Remote Held" || r.State == "Held")
                        r.State = "Active";
                    Push(r.Owner, Data("CallTransferredEvent", CallXml(r)));
                }
            }
            else
            {
                foreach (var r in new[] { r1, r2 }.Where(x => x != null))
                    Release(r, false);
            }
            return HttpResponse.Status(200);
        }

        private HttpResponse DirectedPickup(XsiUser a_user, string a_address)
        {
            var (kind, t, _) = Resolve(a_address ?? string.Empty, a_user);
            var ringing = kind == "user" ? t.Legs.FirstOrDefault(l => l.State == "Alerting" && l.Personality == "Terminator") : null;
            if (ringing == null)
                return Error(404, "no alerting call at " + a_address);
            var caller = ringing.Peer;
            ringing.Peer = null;
            Release(ringing, false);
            var p = NewLeg(a_user, "Originator", "Active", caller != null ? UserParty(caller.Owner) : ringing.Remote);
            p.Answered = true;
            Push(a_user, Data("CallPickedUpEvent", CallXml(p)));
            if (caller != null)
            {
                p.Peer = caller;
                caller.Peer = p;
                caller.Remote = UserParty(a_user);
                caller.State = "Active";
                caller.Answered = true;
                Push(caller.Owner, Data("CallAnsweredEvent", CallXml(caller)));
            }
            return HttpResponse.Xml(Document("CallStartInfo", Ex("callId", p.Id), Ex("externalTrackingId", p.TrackingId)));
        }
        #endregion

        #region conference
        private List<Leg> ParticipantLegs(XsiUser a_user, XElement a_doc)
            => a_doc?.Descendants(X + "callId").Select(e => a_user.Legs.FirstOrDefault(l => l.Id == e.Value)).ToList() ?? new List<Leg>();

        private HttpResponse StartConference(XsiUser a_user, XElement a_doc)
        {
            var legs = ParticipantLegs(a_user, a_doc);
            if (legs.Count < 2 || legs.Any(l => l == null || (l.State != "Active" && l.State != "Held")))
                return Error(400, "conference needs two active or held calls");
            if (a_user.Conference != null)
                return Error(409, "conference exists");
            foreach (var l in legs.Where(l => l.State == "Held"))
                Retrieve(l, false);
            a_user.Conference = new Conf { Participants = legs };
            Push(a_user, Data("ConferenceStartedEvent", ConferenceXml(a_user.Conference)));
            return HttpResponse.Status(200);
        }

        private HttpResponse AddToConference(XsiUser a_user, XElement a_doc)
        {
            var conf = a_user.Conference;
            var legs = ParticipantLegs(a_user, a_doc);
            if (conf == null)
                return Error(404, "no conference");
            if (legs.Count == 0 || legs.Any(l => l == null || conf.Participants.Contains(l)))
                return Error(400, "call not found or already in the conference");
            foreach (var l in legs.Where(l => l.State == "Held"))
                Retrieve(l, false);
            conf.Participants.AddRange(legs);
            Push(a_user, Data("ConferenceUpdatedEvent", ConferenceXml(conf)));
            return HttpResponse.Status(200);
        }

        private HttpResponse HoldConference(XsiUser a_user, bool a_hold)
        {
            var conf = a_user.Conference;
            if (conf == null)
                return Error(404, "no conference");
            if ((conf.State == "Held") == a_hold)
                return Error(400, "conference is " + conf.State);
            conf.State = a_hold ? "Held" : "Active";
            foreach (var l in conf.Participants)
            {
                if (a_hold && l.State == "Active") HoldLeg(l);
                else if (!a_hold && l.State == "Held") Retrieve(l, false);
            }
            Push(a_user, Data(a_hold ? "ConferenceHeldEvent" : "ConferenceRetrievedEvent", ConferenceXml(conf)));
            return HttpResponse.Status(200);
        }

        private HttpResponse ReleaseConference(XsiUser a_user)
        {
            var conf = a_user.Conference;
            if (conf == null)
                return Error(404, "no conference");
            a_user.Conference = null;
            foreach (var l in conf.Participants.ToList())
                Release(l, true);
            Push(a_user, Data("ConferenceReleasedEvent", ConferenceXml(new Conf { State = "Released" })));
            return HttpResponse.Status(200);
        }
        #endregion

        #region events and xml
        private static bool IsCallPackage(string a_package) => a_package == "Advanced Call" || a_package == "Basic Call" || a_package == "Standard Call";

        /// <summary>Sends a call or conference event to the user's call subscriptions.</summary>
        private void Push(XsiUser a_user, XElement a_eventData) => Push(a_user, null, a_eventData);

        private void Push(XsiUser a_user, string a_package, XElement a_eventData)
        {
            foreach (var sub in m_subscriptions.Values.Where(x => x.UserId == a_user.Id && (a_package == null ? IsCallPackage(x.Package) : x.Package == a_package)).ToList())
                Send(sub, a_eventData);
        }

        private void Send(XsiSubscription a_sub, XElement a_eventData)
        {
            var channel = m_channels.FirstOrDefault(c => c.SetId == a_sub.ChannelSetId && !c.IsClosed);
            if (channel == null)
                return;
            var eventId = Guid.NewGuid().ToString();
            var root = new XElement(X + "Event",
                new XAttribute(XNamespace.Xmlns + "xsi", X.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xsi1", XI.NamespaceName),
                new XAttribute(XI + "type", "xsi:SubscriptionEvent"),
                Ex("eventID", eventId), Ex("sequenceNumber", ++a_sub.Sequence), Ex("userId", a_sub.UserId),
                Ex("externalApplicationId", a_sub.ApplicationId), Ex("subscriptionId", a_sub.Id), Ex("channelId", channel.Id),
                Ex("targetId", a_sub.UserId),
                a_eventData ?? new XElement(X + "eventData", new XAttribute(XI + "nil", "true")));
            var xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + root.ToString(SaveOptions.DisableFormatting);
            xml = xml.Replace("<xsi:eventData xsi1:nil=\"true\" />", "<xsi:eventData xsi1:nil=\"true\"/>");
            if (m_deferred != null)
                m_deferred.Add(() => channel.Enqueue(xml, eventId));
            else
                channel.Enqueue(xml, eventId);
        }

        private static XElement Ex(string a_name, params object[] a_content) => new XElement(X + a_name, a_content.Where(c => c != null).Select(c => c is bool b ? (object)(b ? "true" : "false") : c));

        private static XElement Data(string a_type, params object[] a_content)
            => new XElement(X + "eventData", new XAttribute(XI + "type", "xsi:" + a_type), a_content);

        private static string Document(string a_root, params object[] a_content)
        {
            var root = new XElement(X + a_root, new XAttribute("xmlns", X.NamespaceName), a_content);
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + root.ToString(SaveOptions.DisableFormatting);
        }

        private static XElement PartyXml(string a_element, Party p) => p == null ? null : Ex(a_element,
            p.Name != null ? Ex("name", p.Name) : null,
            Ex("address", new XAttribute("countryCode", "49"), "tel:" + p.Number),
            p.UserId != null ? Ex("userId", p.UserId) : null,
            Ex("callType", p.CallType));

        private static XElement CallXml(Leg l, string a_personality = null) => Ex("call",
            Ex("callId", l.Id), Ex("extTrackingId", l.TrackingId), Ex("personality", a_personality ?? l.Personality), Ex("state", l.State),
            PartyXml("remoteParty", l.Remote),
            l.Redirect != null ? Ex("redirect", Ex("address", l.Redirect.Value.address.StartsWith("tel:") ? l.Redirect.Value.address : "tel:" + l.Redirect.Value.address), Ex("reason", l.Redirect.Value.reason), Ex("redirectTime", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) : null,
            l.Redirection != null ? Ex("redirections", Ex("redirection", PartyXml("party", l.Redirection.Value.party), Ex("reason", l.Redirection.Value.reason))) : null,
            Ex("startTime", l.StartTime));

        private static XElement ConferenceXml(Conf c) => Ex("conference", Ex("state", c.State),
            c.Participants.Count > 0 ? Ex("conferenceParticipantList", c.Participants.Select(l => Ex("conferenceParticipant", Ex("callId", l.Id)))) : null);

        private static XElement CfaEvent(XsiUser u) => Data("CallForwardingAlwaysEvent", Ex("info", Ex("active", u.CfaActive),
            u.CfaNumber != null ? Ex("forwardToPhoneNumber", u.CfaNumber) : null, Ex("ringSplash", false)));

        private static XElement DndEvent(XsiUser u) => Data("DoNotDisturbEvent", Ex("info", Ex("active", u.Dnd), Ex("ringSplash", false)));

        /// <summary>
        /// busyRedirectToVoiceMail and noAnswerRedirectToVoiceMail are always reported as true,
        /// whereas a real server reports the user's own settings.
        /// </summary>
        private static object[] VmInfo(XsiUser u) => new object[] { Ex("active", u.VmActive), Ex("alwaysRedirectToVoiceMail", u.VmAlways), Ex("busyRedirectToVoiceMail", true), Ex("noAnswerRedirectToVoiceMail", true) };

        private static XElement VmEvent(XsiUser u) => Data("VoiceMessagingEvent", Ex("info", VmInfo(u)));

        private static XElement Parse(string a_body)
        {
            try { return string.IsNullOrWhiteSpace(a_body) ? null : XElement.Parse(a_body); }
            catch { return null; }
        }

        private static string Value(XElement a_doc, string a_name) => a_doc?.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == a_name)?.Value;
        #endregion
    }
}
