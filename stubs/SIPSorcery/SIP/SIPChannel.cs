// Stand-in for the SIPSorcery library (not served here): UDP and TCP channels that carry SIP messages.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Sys;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.SIP
{
    public delegate void SIPMessageReceivedDelegate(SIPChannel a_channel, SIPEndPoint a_remoteEndPoint, byte[] a_buffer);

    public abstract partial class SIPChannel : IDisposable
    {
        public SIPEndPoint ListeningSIPEndPoint { get; protected set; }
        public IPEndPoint ListeningEndPoint => ListeningSIPEndPoint.GetIPEndPoint();
        public SIPProtocolsEnum SIPProtocol => ListeningSIPEndPoint.Protocol;
        public bool IsReliable => SIPProtocol != SIPProtocolsEnum.udp;
        public bool Closed { get; protected set; }

        public event SIPMessageReceivedDelegate SIPMessageReceived;

        protected void OnMessage(SIPEndPoint a_remote, byte[] a_buffer)
        {
            try { SIPMessageReceived?.Invoke(this, a_remote, a_buffer); }
            catch (Exception x) { Log.Logger.LogError("SIP channel message handler: {0}", x); }
        }

        public abstract Task<SocketError> SendAsync(IPEndPoint a_destination, byte[] a_buffer);

        public abstract void Close();

        public void Dispose() => Close();
    }

    public partial class SIPUDPChannel : SIPChannel
    {
        private readonly UdpClient m_client;

        /// <param name="a_endPoint">local end point to bind (port 0 picks a free one)</param>
        /// <param name="a_useDualMode">IPv6 socket that also takes IPv4</param>
        public SIPUDPChannel(IPEndPoint a_endPoint, bool a_useDualMode = false)
        {
            m_client = new UdpClient(a_endPoint.AddressFamily);
            if (a_useDualMode && a_endPoint.AddressFamily == AddressFamily.InterNetworkV6) { m_client.Client.DualMode = true; }
            m_client.Client.Bind(a_endPoint);
            ListeningSIPEndPoint = new SIPEndPoint(SIPProtocolsEnum.udp, (IPEndPoint)m_client.Client.LocalEndPoint);
            var thread = new Thread(Receive) { IsBackground = true, Name = "sip-udp-" + ListeningSIPEndPoint.Port };
            thread.Start();
        }

        private void Receive()
        {
            while (!Closed)
            {
                try
                {
                    IPEndPoint remote = null;
                    var buffer = m_client.Receive(ref remote);
                    if (buffer.Length > 4) { OnMessage(new SIPEndPoint(SIPProtocolsEnum.udp, remote), buffer); }
                }
                catch (SocketException x) when (!Closed && (x.SocketErrorCode == SocketError.ConnectionReset || x.SocketErrorCode == SocketError.MessageSize)) { }
                catch (Exception x)
                {
                    if (!Closed) { Log.Logger.LogError("SIP UDP receive: {0}", x.Message); }
                    if (Closed || x is ObjectDisposedException) { return; }
                }
            }
        }

        /// <summary>Sends at once; the task is complete when it returns.</summary>
        public override Task<SocketError> SendAsync(IPEndPoint a_destination, byte[] a_buffer)
        {
            try
            {
                m_client.Send(a_buffer, a_buffer.Length, a_destination);
                return Task.FromResult(SocketError.Success);
            }
            catch (SocketException x) { return Task.FromResult(x.SocketErrorCode); }
            catch (ObjectDisposedException) { return Task.FromResult(SocketError.NotConnected); }
        }

        public override void Close()
        {
            if (Closed) { return; }
            Closed = true;
            m_client.Close();
        }
    }

    public partial class SIPTCPChannel : SIPChannel
    {
        private readonly TcpListener m_listener;
        private readonly ConcurrentDictionary<string, TcpClient> m_connections = new ConcurrentDictionary<string, TcpClient>();

        public SIPTCPChannel(IPEndPoint a_endPoint)
        {
            m_listener = new TcpListener(a_endPoint);
            m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_listener.Start();
            ListeningSIPEndPoint = new SIPEndPoint(SIPProtocolsEnum.tcp, (IPEndPoint)m_listener.LocalEndpoint);
            Task.Run(Accept);
        }

        private async Task Accept()
        {
            while (!Closed)
            {
                try
                {
                    var client = await m_listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    Add(client);
                }
                catch (Exception x)
                {
                    if (!Closed) { Log.Logger.LogError("SIP TCP accept: {0}", x.Message); }
                    return;
                }
            }
        }

        private void Add(TcpClient a_client)
        {
            var remote = (IPEndPoint)a_client.Client.RemoteEndPoint;
            m_connections[remote.ToString()] = a_client;
            Task.Run(() => Read(a_client, remote));
        }

        /// <summary>Reads a stream, cutting it into messages by the blank line and Content-Length.</summary>
        private async Task Read(TcpClient a_client, IPEndPoint a_remote)
        {
            var pending = new System.Collections.Generic.List<byte>();
            var buffer = new byte[8192];
            var sipRemote = new SIPEndPoint(SIPProtocolsEnum.tcp, a_remote);
            try
            {
                var stream = a_client.GetStream();
                while (!Closed)
                {
                    int n = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (n <= 0) { break; }
                    pending.AddRange(buffer.Take(n));
                    while (TryCut(pending, out var message)) { OnMessage(sipRemote, message); }
                }
            }
            catch (Exception x) { if (!Closed) { Log.Logger.LogDebug("SIP TCP connection {0} closed: {1}", a_remote, x.Message); } }
            finally
            {
                m_connections.TryRemove(a_remote.ToString(), out _);
                a_client.Close();
            }
        }

        internal static bool TryCut(System.Collections.Generic.List<byte> a_pending, out byte[] a_message)
        {
            a_message = null;
            // keep-alive CRLFs between messages
            while (a_pending.Count > 0 && (a_pending[0] == '\r' || a_pending[0] == '\n')) { a_pending.RemoveAt(0); }
            var text = Encoding.UTF8.GetString(a_pending.ToArray());
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end < 0) { return false; }
            int headBytes = Encoding.UTF8.GetByteCount(text.Substring(0, end + 4));
            int length = 0;
            foreach (var line in text.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) { continue; }
                var name = line.Substring(0, colon).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name == "l") { int.TryParse(line.Substring(colon + 1).Trim(), out length); }
            }
            if (a_pending.Count < headBytes + length) { return false; }
            a_message = a_pending.Take(headBytes + length).ToArray();
            a_pending.RemoveRange(0, headBytes + length);
            return true;
        }

        /// <summary>Sends at once (connecting first if needed); the task is complete when it returns.</summary>
        public override Task<SocketError> SendAsync(IPEndPoint a_destination, byte[] a_buffer) => Task.FromResult(Send(a_destination, a_buffer));

        private SocketError Send(IPEndPoint a_destination, byte[] a_buffer)
        {
            try
            {
                if (!m_connections.TryGetValue(a_destination.ToString(), out var client))
                {
                    client = new TcpClient(a_destination.AddressFamily);
                    try { client.Connect(a_destination); }
                    catch (SocketException)
                    {
                        // A peer that connected to us from another port than its Contact names is
                        // reached over the connection it opened.
                        client.Close();
                        client = m_connections.Values.FirstOrDefault(c => ((IPEndPoint)c.Client.RemoteEndPoint).Address.Equals(a_destination.Address));
                        if (client == null) { return SocketError.ConnectionRefused; }
                    }
                    if (!m_connections.Values.Contains(client)) { Add(client); }
                }
                var stream = client.GetStream();
                lock (client) { stream.Write(a_buffer, 0, a_buffer.Length); }
                return SocketError.Success;
            }
            catch (SocketException x) { return x.SocketErrorCode; }
            catch (Exception) { return SocketError.NotConnected; }
        }

        public override void Close()
        {
            if (Closed) { return; }
            Closed = true;
            m_listener.Stop();
            foreach (var c in m_connections.Values) { c.Close(); }
            m_connections.Clear();
        }
    }
}
