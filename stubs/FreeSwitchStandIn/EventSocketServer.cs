// Stand-in for FreeSWITCH's event socket (mod_event_socket, inbound mode), not the real switch: it speaks the socket's
// protocol (auth/request, auth, event, nixevent, api, bgapi, exit) and hands api commands to the stand-in Switch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FreeSwitchStandIn
{
    public class EventSocketServer
    {
        private readonly string m_password;
        private TcpListener m_listener;
        private readonly List<Session> m_sessions = new List<Session>();
        private Timer m_heartbeat;
        private int m_requestedPort;

        public EventSocketServer(int a_port, string a_password, string a_module = "managedcore")
        {
            m_requestedPort = a_port;
            m_password = a_password;
            Switch = new Switch(a_module, Broadcast);
        }

        public Switch Switch { get; }
        public int Port { get; private set; }
        public int AuthFailures;
        public Action<string> Log = s => { };

        public void Start()
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_requestedPort);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "stand-in accept" }.Start();
            m_heartbeat = new Timer(_ => Switch.Heartbeat(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
        }

        public void Stop()
        {
            m_heartbeat?.Dispose();
            try { m_listener?.Stop(); } catch { }
            lock (m_sessions)
            {
                foreach (var s in m_sessions)
                    s.Close();
                m_sessions.Clear();
            }
        }

        public int SessionCount { get { lock (m_sessions) return m_sessions.Count; } }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = m_listener.AcceptTcpClient(); }
                catch { return; }
                var session = new Session(this, client);
                lock (m_sessions) m_sessions.Add(session);
                new Thread(session.Run) { IsBackground = true, Name = "stand-in session" }.Start();
            }
        }

        private void Broadcast(Dictionary<string, string> a_event, string a_body)
        {
            List<Session> sessions;
            lock (m_sessions) sessions = m_sessions.ToList();
            foreach (var s in sessions)
                s.SendEvent(a_event, a_body);
        }

        private void Remove(Session a_session) { lock (m_sessions) m_sessions.Remove(a_session); }

        private class Session
        {
            private readonly EventSocketServer m_server;
            private readonly TcpClient m_client;
            private readonly Stream m_stream;
            private readonly object m_writeLock = new object();
            private bool m_authed, m_allEvents;
            private readonly HashSet<string> m_events = new HashSet<string>();
            private readonly HashSet<string> m_nixEvents = new HashSet<string>();
            private readonly HashSet<string> m_nixCustom = new HashSet<string>();

            public Session(EventSocketServer a_server, TcpClient a_client)
            {
                m_server = a_server;
                m_client = a_client;
                m_stream = a_client.GetStream();
            }

            public void Close() { try { m_client.Close(); } catch { } }

            public void Run()
            {
                try
                {
                    Write("Content-Type: auth/request\n\n");
                    while (true)
                    {
                        var (command, headers) = ReadCommand();
                        if (command == null) break;
                        if (!Handle(command, headers)) break;
                    }
                }
                catch (Exception) { }
                Close();
                m_server.Remove(this);
            }

            private bool Handle(string a_command, Dictionary<string, string> a_headers)
            {
                string verb = a_command.Split(' ')[0];
                string rest = a_command.Length > verb.Length ? a_command.Substring(verb.Length + 1) : "";
                if (!m_authed)
                {
                    if (verb == "auth" && rest == m_server.m_password)
                    {
                        m_authed = true;
                        Reply("+OK accepted");
                        return true;
                    }
                    Interlocked.Increment(ref m_server.AuthFailures);
                    m_server.Log("auth refused");
                    Reply("-ERR invalid");
                    Disconnect();
                    return false;
                }
                switch (verb)
                {
                    case "event":
                        // The first word after "event" is the format, and it is dropped. Events
                        // therefore always go out as text/event-plain, and the reply always says
                        // plain, whereas FreeSWITCH also sends json or xml events when asked for
                        // them.
                        var names = rest.Split(' ').Skip(1).ToList();
                        lock (m_writeLock)
                        {
                            if (names.Contains("ALL")) m_allEvents = true;
                            foreach (var n in names) m_events.Add(n);
                        }
                        Reply("+OK event listener enabled plain");
                        m_server.Switch.Subscribed();
                        return true;
                    case "nixevent":
                        var nix = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        lock (m_writeLock)
                        {
                            if (nix.FirstOrDefault() == "CUSTOM") foreach (var n in nix.Skip(1)) m_nixCustom.Add(n);
                            else foreach (var n in nix) m_nixEvents.Add(n);
                        }
                        Reply("+OK events nixed");
                        return true;
                    case "api":
                        string result = m_server.Switch.Execute(rest);
                        byte[] body = Encoding.UTF8.GetBytes(result);
                        Write($"Content-Type: api/response\nContent-Length: {body.Length}\n\n{result}");
                        return true;
                    case "bgapi":
                        string jobId = a_headers.TryGetValue("Job-UUID", out var j) ? j : Guid.NewGuid().ToString();
                        Reply("+OK Job-UUID: " + jobId, "Job-UUID: " + jobId + "\n");
                        Task.Run(() => m_server.Switch.BackgroundJob(jobId, rest));
                        return true;
                    case "exit":
                        Reply("+OK bye");
                        Disconnect();
                        return false;
                    default:
                        // Commands such as noevents, filter, myevents, linger, sendmsg and
                        // divert_events end up here as "command not found", whereas FreeSWITCH's
                        // event socket carries them out.
                        Reply("-ERR command not found");
                        return true;
                }
            }

            private void Reply(string a_text, string a_extra = "") => Write($"Content-Type: command/reply\nReply-Text: {a_text}\n{a_extra}\n");

            private void Disconnect()
            {
                const string text = "Disconnected, goodbye.\n";
                Write($"Content-Type: text/disconnect-notice\nContent-Length: {Encoding.UTF8.GetByteCount(text)}\n\n{text}");
            }

            public void SendEvent(Dictionary<string, string> a_event, string a_body)
            {
                string name = a_event["Event-Name"];
                lock (m_writeLock)
                {
                    // Subclass names given after CUSTOM in "event" are stored like event names,
                    // but this check matches only Event-Name. So a session that asked for CUSTOM
                    // gets every subclass not nixed, whereas FreeSWITCH sends only the subclasses
                    // listed.
                    if (!m_authed || !(m_allEvents || m_events.Contains(name)) || m_nixEvents.Contains(name))
                        return;
                    if (name == "CUSTOM" && a_event.TryGetValue("Event-Subclass", out var sub) && m_nixCustom.Contains(sub))
                        return;
                }
                var sb = new StringBuilder();
                foreach (var h in a_event)
                    sb.Append(h.Key).Append(": ").Append(Uri.EscapeDataString(h.Value ?? "")).Append('\n');
                if (!string.IsNullOrEmpty(a_body))
                    sb.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(a_body)).Append("\n\n").Append(a_body);
                else
                    sb.Append('\n');
                string plain = sb.ToString();
                try { Write($"Content-Length: {Encoding.UTF8.GetByteCount(plain)}\nContent-Type: text/event-plain\n\n{plain}"); }
                catch { Close(); }
            }

            private void Write(string a_text)
            {
                var bytes = Encoding.UTF8.GetBytes(a_text);
                lock (m_writeLock)
                {
                    m_stream.Write(bytes, 0, bytes.Length);
                    m_stream.Flush();
                }
            }

            private (string, Dictionary<string, string>) ReadCommand()
            {
                string command = null;
                var headers = new Dictionary<string, string>();
                while (true)
                {
                    string line = ReadLine();
                    if (line == null) return (null, null);
                    if (line.Length == 0)
                    {
                        if (command == null) continue;
                        return (command, headers);
                    }
                    if (command == null) command = line;
                    else
                    {
                        int i = line.IndexOf(": ", StringComparison.Ordinal);
                        if (i > 0) headers[line.Substring(0, i)] = line.Substring(i + 2);
                    }
                }
            }

            private string ReadLine()
            {
                var bytes = new List<byte>();
                while (true)
                {
                    int b = m_stream.ReadByte();
                    if (b < 0) return null;
                    if (b == '\n') return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
                    bytes.Add((byte)b);
                }
            }
        }
    }
}
