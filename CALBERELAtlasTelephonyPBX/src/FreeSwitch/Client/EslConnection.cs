/*
 * Speaks FreeSWITCH's inbound event-socket protocol over one TCP connection. Connect opens the
 * socket, starts a background reader thread, waits for the switch's auth/request and then sends
 * the password. After that, SendAsync writes commands while the reader thread handles each
 * incoming message in one of three ways: it completes the oldest waiting command, raises
 * EventReceived with a parsed event, or records a disconnect reason. Replies carry no id, so
 * commands and replies are paired purely by order, through a queue guarded by one lock. Close runs
 * once, from either side, and releases every waiter with null before raising Disconnected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>
    /// One message of FreeSWITCH's event socket: header lines "Name: value", a blank line, and a body of Content-Length bytes.
    /// For events (text/event-plain) the body holds the event's own headers (URL-encoded values) and maybe a body of its own.
    /// </summary>
    internal class EslMessage
    {
        /// <summary>
        /// Header names match case-insensitively, and a repeated name keeps its last value.
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body { get; set; } = "";

        /// <summary>
        /// Returns null for a missing header, which ReplyText and int.TryParse then treat as
        /// absent.
        /// </summary>
        public string this[string a_name] => Headers.TryGetValue(a_name, out var v) ? v : null;
        public string ContentType => this["Content-Type"];

        /// <summary>Parses an event-plain body into an event message.</summary>
        public static EslMessage ParseEvent(string a_plain)
        {
            var ev = new EslMessage();
            // Only the first blank line separates head from body; with none, the whole text is
            // headers and Body stays empty.
            int blank = a_plain.IndexOf("\n\n", StringComparison.Ordinal);
            string head = blank < 0 ? a_plain : a_plain.Substring(0, blank);
            foreach (var line in head.Split('\n'))
            {
                int i = line.IndexOf(": ", StringComparison.Ordinal);
                // A line without ": ", or starting with it, is skipped; values are URL-decoded
                // here, unlike the outer message headers in ReadMessage.
                if (i > 0)
                    ev.Headers[line.Substring(0, i)] = Uri.UnescapeDataString(line.Substring(i + 2));
            }
            // The body is cut to Content-Length characters but never past the text's end: for
            // "Event-Name: X\nContent-Length: 3\n\nabcdef" Body is "abc", and with Content-Length
            // 9 it is "abcdef".
            if (blank >= 0 && int.TryParse(ev["Content-Length"], out int len))
                ev.Body = a_plain.Substring(blank + 2, Math.Min(len, a_plain.Length - blank - 2));
            return ev;
        }
    }

    /// <summary>
    /// An inbound event-socket connection: authenticates, sends commands (each answered in order by command/reply or
    /// api/response), and hands events and the disconnect to the owner. Not for reuse: a reconnect makes a new one.
    /// </summary>
    internal class EslConnection : IDisposable
    {
        private readonly TcpClient m_client = new TcpClient();
        private Stream m_stream;
        private Stream m_input;
        private readonly object m_sendLock = new object();
        /// <summary>
        /// Completion sources of commands already written and still unanswered, oldest first; the
        /// reader completes the head for each command/reply or api/response, and only code holding
        /// m_sendLock touches the queue.
        /// </summary>
        private readonly Queue<TaskCompletionSource<EslMessage>> m_pending = new Queue<TaskCompletionSource<EslMessage>>();
        /// <summary>
        /// Set true by the reader on auth/request, or false by Close, so that a waiting Connect
        /// stops waiting either way.
        /// </summary>
        private readonly TaskCompletionSource<bool> m_authRequest = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// 0 while open, 1 once Close has run; it is switched with Interlocked so teardown happens
        /// once.
        /// </summary>
        private int m_closed;

        /// <summary>
        /// EventReceived is raised on the reader thread, Disconnected on whichever thread calls
        /// Close; an exception thrown by an EventReceived handler ends the read loop and closes the
        /// connection.
        /// </summary>
        public event Action<EslMessage> EventReceived;
        public event Action<string> Disconnected;

        /// <summary>
        /// Bounds the TCP connect, the wait for auth/request and each synchronous Send.
        /// </summary>
        public static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

        /// <summary>Connects and authenticates; throws on refusal, wrong password or timeout.</summary>
        public void Connect(string a_host, int a_port, string a_password)
        {
            if (!m_client.ConnectAsync(a_host, a_port).Wait(ReplyTimeout))
                throw new TimeoutException($"connect to {a_host}:{a_port} timed out");
            m_client.NoDelay = true;
            m_stream = m_client.GetStream();
            m_input = new BufferedStream(m_stream);
            // The reader must be running before the wait below, since only it sets m_authRequest.
            new Thread(ReadLoop) { IsBackground = true, Name = "ESL reader" }.Start();
            // If the connection closes first, this wait ends with false, the auth Send then gets
            // null, and the failure surfaces as UnauthorizedAccessException with empty text.
            if (!m_authRequest.Task.Wait(ReplyTimeout))
                throw new TimeoutException("no auth/request from the event socket");
            var reply = Send("auth " + a_password);
            if (!IsOk(reply))
                throw new UnauthorizedAccessException("event socket: " + ReplyText(reply));
        }

        /// <summary>
        /// Example: Reply-Text "+OK accepted" gives true and "-ERR invalid" gives false; a null
        /// reply is never OK.
        /// </summary>
        public static bool IsOk(EslMessage a_reply) => a_reply != null && ReplyText(a_reply).StartsWith("+OK", StringComparison.Ordinal);

        public static string ReplyText(EslMessage a_reply)
            => a_reply == null ? "" : a_reply.ContentType == "api/response" ? a_reply.Body.Trim() : (a_reply["Reply-Text"] ?? "").Trim();

        /// <summary>Sends a command and waits for its reply (null on timeout or when the connection closes).</summary>
        public EslMessage Send(string a_command, IDictionary<string, string> a_headers = null)
        {
            var task = SendAsync(a_command, a_headers);
            try
            {
                // A faulted task, as when the connection is already closed, makes Wait throw
                // AggregateException, which becomes null just like a timeout.
                return task.Wait(ReplyTimeout) ? task.Result : null;
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        public Task<EslMessage> SendAsync(string a_command, IDictionary<string, string> a_headers = null)
        {
            var tcs = new TaskCompletionSource<EslMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Line breaks in the command become spaces, because a newline would split the command
            // into extra header lines; header keys and values are written as given.
            var sb = new StringBuilder(a_command.Replace("\r", " ").Replace("\n", " ")).Append('\n');
            if (a_headers != null)
                foreach (var h in a_headers)
                    sb.Append(h.Key).Append(": ").Append(h.Value).Append('\n');
            // The empty line ends the message for the switch.
            sb.Append('\n');
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            // Enqueueing and writing under one lock keeps queue order equal to wire order, which
            // is what pairs each reply with its command.
            lock (m_sendLock)
            {
                if (m_closed != 0)
                {
                    tcs.TrySetException(new IOException("event socket closed"));
                    return tcs.Task;
                }
                // Enqueued before writing, so that the reply, which the reader may see as soon as
                // the bytes go out, always finds its completion source.
                m_pending.Enqueue(tcs);
                try
                {
                    m_stream.Write(bytes, 0, bytes.Length);
                    m_stream.Flush();
                }
                catch (Exception e)
                {
                    // Close takes m_sendLock again, which the reentrant lock allows, and completes
                    // this command's source with null along with the rest.
                    Close(e.Message);
                }
            }
            return tcs.Task;
        }

        private void ReadLoop()
        {
            // Kept when the stream simply ends; replaced by a disconnect-notice body or an
            // exception message.
            string reason = "closed by the switch";
            try
            {
                while (true)
                {
                    // null means the stream ended, possibly in the middle of a message.
                    var msg = ReadMessage();
                    if (msg == null)
                        break;
                    switch (msg.ContentType)
                    {
                        case "auth/request":
                            m_authRequest.TrySetResult(true);
                            break;
                        case "command/reply":
                        case "api/response":
                            TaskCompletionSource<EslMessage> tcs = null;
                            lock (m_sendLock)
                                if (m_pending.Count > 0)
                                    tcs = m_pending.Dequeue();
                            // A reply with nothing waiting is dropped; content types with no case
                            // below are ignored.
                            tcs?.TrySetResult(msg);
                            break;
                        case "text/event-plain":
                            // The event's own headers live in the body, so they are parsed a
                            // second time.
                            EventReceived?.Invoke(EslMessage.ParseEvent(msg.Body));
                            break;
                        case "text/disconnect-notice":
                            // The loop goes on reading; this text becomes the reason once the
                            // switch closes the stream.
                            reason = msg.Body.Trim();
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                reason = e.Message;
            }
            // Reached on end of stream or on any error, including one thrown by an event handler.
            Close(reason);
        }

        private EslMessage ReadMessage()
        {
            var msg = new EslMessage();
            while (true)
            {
                string line = ReadLine();
                if (line == null)
                    return null;
                if (line.Length == 0)
                {
                    // Blank lines before any header are skipped, so stray separators between
                    // messages do not yield empty messages.
                    if (msg.Headers.Count == 0)
                        continue;
                    break;
                }
                int i = line.IndexOf(": ", StringComparison.Ordinal);
                if (i > 0)
                    msg.Headers[line.Substring(0, i)] = line.Substring(i + 2);
            }
            // Content-Length counts bytes, so the body is read as bytes and decoded afterwards; a
            // missing, unparsable or zero length leaves Body empty.
            if (int.TryParse(msg["Content-Length"], out int len) && len > 0)
            {
                var buf = new byte[len];
                for (int got = 0; got < len;)
                {
                    int n = m_input.Read(buf, got, len - got);
                    // A stream that ends before the whole body has arrived counts as end of
                    // stream.
                    if (n <= 0)
                        return null;
                    got += n;
                }
                msg.Body = Encoding.UTF8.GetString(buf);
            }
            return msg;
        }

        private string ReadLine()
        {
            var bytes = new List<byte>();
            while (true)
            {
                int b = m_input.ReadByte();
                // End of stream discards any partial line.
                if (b < 0)
                    return null;
                // Lines end at LF, and a trailing CR from CRLF is dropped; collecting bytes before
                // decoding keeps multi-byte UTF-8 characters whole.
                if (b == '\n')
                    return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
                bytes.Add((byte)b);
            }
        }

        private void Close(string a_reason)
        {
            // Only the first caller proceeds; later calls, including Dispose after a drop, return
            // at once.
            if (Interlocked.Exchange(ref m_closed, 1) != 0)
                return;
            try { m_client.Close(); } catch { }
            m_authRequest.TrySetResult(false);
            lock (m_sendLock)
                while (m_pending.Count > 0)
                    m_pending.Dequeue().TrySetResult(null);
            // Raised once, with the reason of whichever close came first.
            Disconnected?.Invoke(a_reason);
        }

        public void Dispose() => Close("closed by the client");
    }
}
