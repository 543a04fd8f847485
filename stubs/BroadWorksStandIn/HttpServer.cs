// Stand-in for a BroadWorks XSI server (Xsi-Actions and Xsi-Events over HTTP/1.1) for tests and tries of
// the BroadWorks plug-in: a small HTTP server on 127.0.0.1 with Basic authentication; the call model is
// in XsiModel.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BroadWorksStandIn
{
    /// <summary>One HTTP request as read from the socket.</summary>
    public sealed class HttpRequest
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public Dictionary<string, string> Query { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body { get; set; } = string.Empty;
        public string User { get; set; }
        public string Password { get; set; }
    }

    public sealed class HttpResponse
    {
        public int Code { get; set; } = 200;
        public string Body { get; set; }
        /// <summary>Set by the channel request: the connection then streams chunks until the channel closes.</summary>
        public XsiChannel Stream { get; set; }
        /// <summary>Runs once the response is sent (the events a request causes follow its response).</summary>
        public Action After { get; set; }

        public static HttpResponse Xml(string a_body, int a_code = 200) => new HttpResponse { Code = a_code, Body = a_body };
        public static HttpResponse Status(int a_code) => new HttpResponse { Code = a_code };
    }

    /// <summary>HTTP/1.1 with keep-alive, Content-Length and chunked request bodies, chunked streaming replies.</summary>
    public sealed class HttpServer : IDisposable
    {
        private readonly TcpListener m_listener;
        private readonly Func<HttpRequest, HttpResponse> m_handler;
        private readonly List<TcpClient> m_clients = new List<TcpClient>();
        private readonly CancellationTokenSource m_stop = new CancellationTokenSource();

        public HttpServer(int a_port, Func<HttpRequest, HttpResponse> a_handler)
        {
            m_handler = a_handler;
            // The server listens only on the loopback address and speaks plain HTTP, unlike a real
            // XSI server, which is reached over the network and commonly over HTTPS.
            m_listener = new TcpListener(IPAddress.Loopback, a_port);
        }

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;
        public Action<string> Log { get; set; } = _ => { };

        public void Start()
        {
            m_listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            m_stop.Cancel();
            try { m_listener.Stop(); } catch { }
            lock (m_clients)
            {
                foreach (var c in m_clients)
                    try { c.Close(); } catch { }
                m_clients.Clear();
            }
        }

        private async Task AcceptLoop()
        {
            while (!m_stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await m_listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { return; }
                lock (m_clients) m_clients.Add(client);
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient a_client)
        {
            try
            {
                using (a_client)
                using (var stream = a_client.GetStream())
                {
                    var reader = new HttpReader(stream);
                    while (!m_stop.IsCancellationRequested)
                    {
                        var request = await reader.ReadRequestAsync().ConfigureAwait(false);
                        if (request == null)
                            return;
                        HttpResponse response;
                        try { response = m_handler(request); }
                        catch (Exception ex)
                        {
                            Log("handler failed: " + ex);
                            response = HttpResponse.Xml(ErrorInfo(ex.Message), 500);
                        }
                        Log($"{request.Method} {request.Path} -> {response.Code}");
                        if (response.Stream != null)
                        {
                            await WriteAsync(stream, "HTTP/1.1 200 OK\r\nContent-Type: application/xml; charset=UTF-8\r\nTransfer-Encoding: chunked\r\n\r\n").ConfigureAwait(false);
                            await response.Stream.RunAsync(stream, m_stop.Token).ConfigureAwait(false);
                            return;
                        }
                        var body = Encoding.UTF8.GetBytes(response.Body ?? string.Empty);
                        var head = $"HTTP/1.1 {response.Code} {Reason(response.Code)}\r\n"
                            + (response.Code == 401 ? "WWW-Authenticate: Basic realm=\"BroadWorks\"\r\n" : string.Empty)
                            + (body.Length > 0 ? "Content-Type: application/xml; charset=UTF-8\r\n" : string.Empty)
                            + $"Content-Length: {body.Length}\r\n\r\n";
                        await WriteAsync(stream, head).ConfigureAwait(false);
                        await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                        await stream.FlushAsync().ConfigureAwait(false);
                        response.After?.Invoke();
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
            }
            finally
            {
                lock (m_clients) m_clients.Remove(a_client);
            }
        }

        private static Task WriteAsync(Stream a_stream, string a_text)
        {
            var bytes = Encoding.ASCII.GetBytes(a_text);
            return a_stream.WriteAsync(bytes, 0, bytes.Length);
        }

        public static string ErrorInfo(string a_summary)
            => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ErrorInfo xmlns=\"http://schema.broadsoft.com/xsi\"><summary>"
               + System.Security.SecurityElement.Escape(a_summary) + "</summary></ErrorInfo>";

        private static string Reason(int a_code)
        {
            switch (a_code)
            {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 409: return "Conflict";
                default: return a_code >= 500 ? "Internal Server Error" : "Status";
            }
        }

        /// <summary>Reads requests from a connection, byte by byte for the head, then the body.</summary>
        private sealed class HttpReader
        {
            private readonly Stream m_stream;
            private readonly byte[] m_buffer = new byte[8192];
            private int m_pos, m_len;

            public HttpReader(Stream a_stream) { m_stream = a_stream; }

            private async Task<int> ReadByteAsync()
            {
                if (m_pos >= m_len)
                {
                    m_len = await m_stream.ReadAsync(m_buffer, 0, m_buffer.Length).ConfigureAwait(false);
                    m_pos = 0;
                    if (m_len <= 0)
                        return -1;
                }
                return m_buffer[m_pos++];
            }

            private async Task<string> ReadLineAsync()
            {
                var sb = new StringBuilder();
                while (true)
                {
                    int b = await ReadByteAsync().ConfigureAwait(false);
                    if (b < 0)
                        return sb.Length > 0 ? sb.ToString() : null;
                    if (b == '\n')
                        return sb.ToString().TrimEnd('\r');
                    sb.Append((char)b);
                }
            }

            private async Task<byte[]> ReadBytesAsync(int a_count)
            {
                var data = new byte[a_count];
                for (int i = 0; i < a_count; i++)
                {
                    int b = await ReadByteAsync().ConfigureAwait(false);
                    if (b < 0)
                        throw new IOException("connection closed in body");
                    data[i] = (byte)b;
                }
                return data;
            }

            public async Task<HttpRequest> ReadRequestAsync()
            {
                string line;
                do
                {
                    line = await ReadLineAsync().ConfigureAwait(false);
                    if (line == null)
                        return null;
                } while (line.Length == 0);
                var parts = line.Split(' ');
                if (parts.Length < 2)
                    return null;
                var request = new HttpRequest { Method = parts[0].ToUpperInvariant() };
                var target = parts[1];
                int q = target.IndexOf('?');
                request.Path = Uri.UnescapeDataString(q >= 0 ? target.Substring(0, q) : target);
                if (q >= 0)
                {
                    foreach (var kv in target.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int eq = kv.IndexOf('=');
                        var key = Uri.UnescapeDataString(eq >= 0 ? kv.Substring(0, eq) : kv);
                        request.Query[key] = eq >= 0 ? Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' ')) : string.Empty;
                    }
                }
                while (!string.IsNullOrEmpty(line = await ReadLineAsync().ConfigureAwait(false)))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                var body = new MemoryStream();
                if (request.Headers.TryGetValue("Transfer-Encoding", out var te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    while (true)
                    {
                        var size = Convert.ToInt32((await ReadLineAsync().ConfigureAwait(false) ?? "0").Split(';')[0].Trim(), 16);
                        if (size == 0)
                        {
                            while (!string.IsNullOrEmpty(await ReadLineAsync().ConfigureAwait(false))) { }
                            break;
                        }
                        var chunk = await ReadBytesAsync(size).ConfigureAwait(false);
                        body.Write(chunk, 0, chunk.Length);
                        await ReadLineAsync().ConfigureAwait(false);
                    }
                }
                else if (request.Headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var length) && length > 0)
                {
                    var data = await ReadBytesAsync(length).ConfigureAwait(false);
                    body.Write(data, 0, data.Length);
                }
                request.Body = Encoding.UTF8.GetString(body.ToArray());
                if (request.Headers.TryGetValue("Authorization", out var auth) && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                        int colon = pair.IndexOf(':');
                        request.User = colon >= 0 ? pair.Substring(0, colon) : pair;
                        request.Password = colon >= 0 ? pair.Substring(colon + 1) : string.Empty;
                    }
                    catch (FormatException) { }
                }
                return request;
            }
        }
    }
}
