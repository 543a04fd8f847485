// Stand-in for SIPSorcery's TLS channel (older API used by the federation module): SIP over TLS connections,
// accepted and opened on demand, with the caller's certificate checks for both directions.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace SIPSorcery.SIP
{
    public delegate bool SIPTLSInboundCertificateValidator(SIPTLSChannel a_channel, IPEndPoint a_remoteEndPoint, X509Certificate a_certificate, X509Chain a_chain, SslPolicyErrors a_errors);

    public delegate bool SIPTLSOutboundCertificateValidator(SIPTLSChannel a_channel, IPEndPoint a_remoteEndPoint, string a_serverFQDN, X509Certificate a_certificate, X509Chain a_chain, SslPolicyErrors a_errors);

    public delegate void SIPTLSConnectionDelegate(SIPTLSChannel a_channel, SIPConnection a_connection);

    public class SIPTLSChannel : SIPChannel
    {
        private sealed class Connection
        {
            public TcpClient Client;
            public SslStream Stream;
            public SIPConnection Info;
            public readonly SemaphoreSlim WriteLock = new SemaphoreSlim(1, 1);
        }

        private readonly X509Certificate2 m_certificate;
        private readonly X509Certificate2Collection m_clientCertificates;
        private readonly SslProtocols m_protocols;
        private readonly bool m_requireClientCertificate;
        private readonly bool m_checkRevocation;
        private readonly SIPTLSInboundCertificateValidator m_inboundValidator;
        private readonly SIPTLSOutboundCertificateValidator m_outboundValidator;
        private readonly Action<string> m_debug;
        private readonly Action<string> m_error;
        private readonly TcpListener m_listener;
        private readonly ConcurrentDictionary<string, Connection> m_connections = new ConcurrentDictionary<string, Connection>();
        private readonly ConcurrentDictionary<string, string> m_hostNames = new ConcurrentDictionary<string, string>();

        public event SIPTLSConnectionDelegate ConnectionOpened;
        public event SIPTLSConnectionDelegate ConnectionClosed;

        public SIPTLSChannel(X509Certificate2 a_certificate, X509Certificate2Collection a_clientCertificates, SslProtocols a_protocols,
            bool a_requireClientCertificate, bool a_checkRevocation, SIPTLSInboundCertificateValidator a_inboundValidator,
            SIPTLSOutboundCertificateValidator a_outboundValidator, IPEndPoint a_endPoint, bool a_reuseAddress,
            Action<string> a_debug, Action<string> a_error)
        {
            m_certificate = a_certificate;
            m_clientCertificates = a_clientCertificates ?? (a_certificate == null ? new X509Certificate2Collection() : new X509Certificate2Collection(a_certificate));
            m_protocols = a_protocols;
            m_requireClientCertificate = a_requireClientCertificate;
            m_checkRevocation = a_checkRevocation;
            m_inboundValidator = a_inboundValidator;
            m_outboundValidator = a_outboundValidator;
            m_debug = a_debug ?? (_ => { });
            m_error = a_error ?? (_ => { });
            m_listener = new TcpListener(a_endPoint);
            if (a_reuseAddress) { m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); }
            m_listener.Start();
            ListeningSIPEndPoint = new SIPEndPoint(SIPProtocolsEnum.tls, (IPEndPoint)m_listener.LocalEndpoint);
            Task.Run(Accept);
        }

        /// <summary>The host name to check the certificate of a_endPoint's server against.</summary>
        public void SetServerName(IPEndPoint a_endPoint, string a_host) => m_hostNames[a_endPoint.ToString()] = a_host;

        private async Task Accept()
        {
            while (!Closed)
            {
                TcpClient client;
                try { client = await m_listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception x)
                {
                    if (!Closed) { m_error("TLS accept: " + x.Message); }
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient a_client)
        {
            var remote = (IPEndPoint)a_client.Client.RemoteEndPoint;
            var stream = new SslStream(a_client.GetStream(), false,
                (sender, certificate, chain, errors) =>
                {
                    if (!m_requireClientCertificate && certificate == null) { return true; }
                    return m_inboundValidator == null ? errors == SslPolicyErrors.None : m_inboundValidator(this, remote, certificate, chain, errors);
                });
            try
            {
                await stream.AuthenticateAsServerAsync(m_certificate, m_requireClientCertificate, m_protocols, m_checkRevocation).ConfigureAwait(false);
            }
            catch (Exception x)
            {
                m_error($"TLS handshake with {remote} failed: {x.Message}");
                a_client.Close();
                return;
            }
            var connection = new Connection { Client = a_client, Stream = stream, Info = new SIPConnection(remote, SIPConnectionsEnum.Listener) };
            Add(remote, connection);
        }

        private void Add(IPEndPoint a_remote, Connection a_connection)
        {
            m_connections[a_remote.ToString()] = a_connection;
            ConnectionOpened?.Invoke(this, a_connection.Info);
            Task.Run(() => Read(a_remote, a_connection));
        }

        private async Task Read(IPEndPoint a_remote, Connection a_connection)
        {
            var pending = new List<byte>();
            var buffer = new byte[8192];
            var sipRemote = new SIPEndPoint(SIPProtocolsEnum.tls, a_remote);
            try
            {
                while (!Closed)
                {
                    int n = await a_connection.Stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (n <= 0) { break; }
                    pending.AddRange(buffer.Take(n));
                    while (SIPTCPChannel.TryCut(pending, out var message)) { OnMessage(sipRemote, message); }
                }
            }
            catch (Exception x) when (x is IOException || x is ObjectDisposedException || x is SocketException)
            {
                if (!Closed) { m_debug($"TLS connection {a_remote} closed: {x.Message}"); }
            }
            finally
            {
                if (m_connections.TryRemove(a_remote.ToString(), out _)) { ConnectionClosed?.Invoke(this, a_connection.Info); }
                a_connection.Client.Close();
            }
        }

        private async Task<Connection> Connect(IPEndPoint a_destination)
        {
            var client = new TcpClient(a_destination.AddressFamily);
            await client.ConnectAsync(a_destination.Address, a_destination.Port).ConfigureAwait(false);
            string serverName = m_hostNames.TryGetValue(a_destination.ToString(), out string host) ? host : a_destination.Address.ToString();
            var stream = new SslStream(client.GetStream(), false,
                (sender, certificate, chain, errors) =>
                    m_outboundValidator == null ? errors == SslPolicyErrors.None : m_outboundValidator(this, a_destination, serverName, certificate, chain, errors),
                (sender, target, local, remote, issuers) => m_clientCertificates.Count > 0 ? m_clientCertificates[0] : null);
            try
            {
                await stream.AuthenticateAsClientAsync(serverName, m_clientCertificates, m_protocols, m_checkRevocation).ConfigureAwait(false);
            }
            catch
            {
                client.Close();
                throw;
            }
            var connection = new Connection { Client = client, Stream = stream, Info = new SIPConnection(a_destination, SIPConnectionsEnum.Caller) };
            Add(a_destination, connection);
            return connection;
        }

        public override async Task<SocketError> SendAsync(IPEndPoint a_destination, byte[] a_buffer)
        {
            try
            {
                if (!m_connections.TryGetValue(a_destination.ToString(), out Connection connection))
                {
                    connection = await Connect(a_destination).ConfigureAwait(false);
                }
                await connection.WriteLock.WaitAsync().ConfigureAwait(false);
                try { await connection.Stream.WriteAsync(a_buffer, 0, a_buffer.Length).ConfigureAwait(false); }
                finally { connection.WriteLock.Release(); }
                return SocketError.Success;
            }
            catch (SocketException x)
            {
                m_error($"TLS send to {a_destination}: {x.Message}");
                return x.SocketErrorCode;
            }
            catch (Exception x)
            {
                m_error($"TLS send to {a_destination}: {x.Message}");
                return SocketError.NotConnected;
            }
        }

        public override void Close()
        {
            if (Closed) { return; }
            Closed = true;
            m_listener.Stop();
            foreach (var connection in m_connections.Values) { connection.Client.Close(); }
            m_connections.Clear();
        }
    }
}
