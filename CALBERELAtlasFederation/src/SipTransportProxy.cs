/*
 * Wraps a SIPSorcery SIPTransport so the federation layer gets one TLS channel, DNS-based target
 * resolution, a transaction engine with periodic expiry cleanup, and request and response events
 * passed on to its own subscribers. Open builds the parts in a fixed order: endpoint, DnsManager,
 * transaction engine and cleanup timer, transport, certificate, event hooks, then the TLS channel.
 * Close takes them down and waits for any running cleanup pass before it drops the engine.
 * Before-send and before-use hooks rewrite the Route and Record-Route headers of INVITE and
 * SUBSCRIBE dialogs using this node's own route entry from configuration. Trace hooks log traffic,
 * filtered by the configured trace URI filter, and update performance counters.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.Federation.Extensions;
using SIPSorcery.SIP;
using System.Security.Authentication;
using System.Net.Security;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Visualization.Config;




namespace CALBEREL.Atlas.Federation {
    /// <summary>
    ///     wraps a SIPTransport class and do some special changes
    /// </summary>
    internal class SipTransportProxy {

        /// <summary>
        /// Period in milliseconds for the cleanup timer, used as both the first delay and the
        /// repeat interval, so expired transactions are removed about every 5 s.
        /// </summary>
        private const int CleanUpIntervall = 5000;

        /// <summary>
        /// Raised from the transport's request event; by then the before-use hook has already
        /// popped this node's own top Route entry.
        /// </summary>
        public event SIPTransportRequestDelegate RequestReceived;
        public event SIPTransportResponseDelegate ResponseReceived;

        /// <summary>
        /// Null until Open gets past creating it, and null again after Close; Close uses null to
        /// tell that there is nothing to shut down.
        /// </summary>
        private SIPTransport m_sipTransport;
        /// <summary>
        /// underlying sip transport layer
        /// </summary>
        public SIPTransport Transport => m_sipTransport;
        /// <summary>
        /// holds the federation configuration and provides access from inside this class
        /// </summary>
        private readonly CFGFederationSettings m_configuration;

        /// <summary>
        /// dns manager instance for resolving entries using dns
        /// </summary>
        private DnsManager m_dnsManager;
        /// <summary>
        /// Read once from configuration at construction. Its Host is the key that every header hook
        /// compares, ignoring case, against the top or bottom entry of the Route and Record-Route
        /// sets.
        /// </summary>
        private readonly SIPRoute m_ownRouteEntry;
        /// <summary>
        /// transaction engine for handling sip transaction work
        /// </summary>
        private SIPTransactionEngine m_transactionEngine;
        /// <summary>
        /// Calls CleanupTransactions on a thread pool thread; Close disposes it and sets it to
        /// null.
        /// </summary>
        private Timer m_transactionCleanUpTimer;
        /// <summary>
        /// Signaled whenever no cleanup pass is running, so Close can wait on it before it drops
        /// the engine; it is also the lock object that guards m_inClose.
        /// </summary>
        private readonly ManualResetEventSlim m_cleanupDone = new ManualResetEventSlim(initialState: true);
        /// <summary>
        /// Set under the lock by Close; a timer callback that sees true returns without touching
        /// the engine.
        /// </summary>
        private bool m_inClose;

        /// <summary>
        /// Only stores the settings and resolves the own route; no socket, timer or certificate is
        /// touched until Open.
        /// </summary>
        public SipTransportProxy(CFGFederationSettings a_configuration) {
            m_configuration = a_configuration;
            m_ownRouteEntry = m_configuration.GetSIPRoute();
            m_inClose = false;
        }
        /// <summary>
        ///     initializes sip transport layer
        /// </summary>
        /// <returns></returns>
        public bool Open() {
            // Any exception in the setup steps is logged and reported as false; objects created
            // before the failure stay assigned.
            try {
                IPAddress localAddress;
                if (!string.IsNullOrWhiteSpace(m_configuration.LocalhostAddress) &&
                    m_configuration.LocalhostAddress == "0.0.0.0") {
                    localAddress = IPAddress.Any;
                } else {
                    localAddress = IPAddress.Parse(m_configuration.LocalhostAddress);
                }

                var localIPEndPoint = new IPEndPoint(localAddress, m_configuration.LocalhostPort);
                // The DnsManager is built from the configured remote address list, and its
                // ResolveSipService method is later handed to the transport as the resolver.
                m_dnsManager = new DnsManager(m_configuration.RemoteAddressList);


                m_transactionEngine = new SIPTransactionEngine();
                // Marks "no cleanup running" before the timer exists, so a Close right after Open
                // does not block on the event.
                m_cleanupDone.Set();
                // First callback after 5000 ms, then every 5000 ms.
                m_transactionCleanUpTimer = new Timer(CleanupTransactions, null, CleanUpIntervall, CleanUpIntervall);


                // The transport shares the resolver and transaction engine created above and runs
                // its work on the high-priority federation scheduler.
                m_sipTransport = new SIPTransport(m_dnsManager.ResolveSipService, m_transactionEngine, FederationTaskScheduler.Instance.HighPrio);
                // GetCertificate returns null when no certificate matches the thumbprint, and that
                // value is passed on to channel creation as is.
                var certificate = GetCertificate(m_configuration.SelectedCertificate);

                // The hooks are attached to the transport before the TLS channel is added to it.
                AttachToSipTransportEvents();

                // This is the only channel added, so all traffic through this proxy uses TLS on
                // the configured local endpoint.
                m_sipTransport.AddSIPChannel(CreateSipTlsChannel(certificate, localIPEndPoint));
                return true;
            } catch (Exception e) {
                Log.Common.ERROR(e);
                return false;
            }
        }

        /// <summary>
        /// Timer callback. It returns early once Close has set m_inClose. Otherwise it resets the
        /// event for the length of the pass, so that Close's Wait blocks until the pass ends.
        /// Exceptions from the engine are swallowed, and finally sets the event again on every
        /// path.
        /// </summary>
        private void CleanupTransactions(object state) {
            try {
                // Uses the same lock as Close, so m_inClose is read and written under one lock.
                lock (m_cleanupDone) {
                    if (m_inClose) {
                        return;
                    }
                }
                m_cleanupDone.Reset();
                m_transactionEngine.RemoveExpiredTransactions();
            } catch {
            } finally {
                // Runs on the early-return path too, so a skipped or failed pass still leaves the
                // event signaled for Close.
                m_cleanupDone.Set();
            }
        }

        /// <summary>
        ///     unbinds the sip transport and unregisters event handlers
        /// </summary>
        public void Close() {
            // Returns here when Open never created the transport or when Close has already run, so
            // a second Close call does nothing.
            if (m_sipTransport == null)
                return;

            Log.Sip.TRACE(() => "Shutting down SIP Transport.");
            // The transport is shut down first; the handlers are detached and the timer stopped
            // afterwards.
            m_sipTransport.Shutdown();
            Log.Sip.TRACE(() => "Shutted down SIP Transport.");

            DetachFromSipTransportEvents();

            // From here on, a timer callback that has not yet begun its pass returns early instead
            // of starting one.
            lock (m_cleanupDone) {
                m_inClose = true;
            }
            // Disposing stops further callbacks, but a callback already running may still be
            // inside its pass, which is why the wait follows.
            m_transactionCleanUpTimer.Dispose();
            m_transactionCleanUpTimer = null;
            // Blocks until a running pass has set the event again, so the engine reference is not
            // cleared while RemoveExpiredTransactions is still using it.
            m_cleanupDone.Wait();

            m_sipTransport = null;
            m_transactionEngine = null;
        }



        /// <summary>
        /// Opens the local machine personal store read-only and looks for an exact thumbprint
        /// match.
        /// </summary>
        private X509Certificate2 GetCertificate(ATCertificate a_atCertificate) {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so a certificate is returned even if it would fail chain or
            // expiry checks; validation of peers happens later in the TLS callbacks.
            var collection = store.Certificates.Find(X509FindType.FindByThumbprint, a_atCertificate.Thumbprint, false);

            // No match gives a warning that names the friendly name and a null result; otherwise
            // the first match is passed through CertificateInspector.WithMachineKey.
            if (collection.Count == 0) {
                Log.Common.WARNING(
                    "Certificate '{0}' not found in Store",
                    a_atCertificate.FriendlyName);
                return null;
            }

            return CertificateInspector.WithMachineKey(collection[0]);
        }



        /// <summary>
        /// Builds the TLS channel on the local endpoint, allowing TLS 1.1 and 1.2 only, with the
        /// inbound and outbound certificate callbacks below and with debug and error text sent to
        /// the SIP log.
        /// </summary>
        private SIPTLSChannel CreateSipTlsChannel(X509Certificate2 a_certificate, IPEndPoint a_localIpEndPoint) {
            var channel = new SIPTLSChannel(
                a_certificate,
                null,
                SslProtocols.Tls11 | SslProtocols.Tls12,
                true,
                false,
                ValidateInboundCertificate,
                ValidateOutboundCertificate,
                a_localIpEndPoint,
                true,
                x => ChannelLogDebug(x),
                x => ChannelLogError(x));

            // Open and close events of each connection are only logged; no state is kept.
            channel.ConnectionClosed += Channel_ConnectionClosed;
            channel.ConnectionOpened += Channel_ConnectionOpened;

            return channel;
        }



        /// <summary>
        /// Subscribes every hook; DetachFromSipTransportEvents must name exactly the same set, so
        /// add or remove a hook in both places.
        /// </summary>
        private void AttachToSipTransportEvents() {
            m_sipTransport.SIPTransportRequestReceived += SipTransportRequestReceived;
            m_sipTransport.SIPTransportResponseReceived += SipTransportResponseReceived;
            m_sipTransport.SIPRequestInBeforeUseEvent +=
                SipTransportOnSipRequestInBeforeUseEvent;
            m_sipTransport.SIPResponseInBeforeUseEvent +=
                SipTransportOnSipResponseInBeforeUseEvent;
            m_sipTransport.SIPRequestOutBeforeSendEvent +=
                SipTransportOnSipRequestOutBeforeSendEvent;
            m_sipTransport.SIPResponseOutBeforeSendEvent +=
                SipTransportOnSipResponseOutBeforeSendEvent;

            m_sipTransport.SIPRequestInTraceEvent += SIPRequestInTraceEvent;
            m_sipTransport.SIPBadRequestInTraceEvent += SIPBadRequestInTraceEvent;
            m_sipTransport.SIPResponseInTraceEvent += SIPResponseInTraceEvent;
            m_sipTransport.SIPBadResponseInTraceEvent += SIPBadResponseInTraceEvent;
            m_sipTransport.SIPRequestOutTraceEvent += SIPRequestOutTraceEvent;
            m_sipTransport.SIPResponseOutTraceEvent += SIPResponseOutTraceEvent;
        }

        /// <summary>
        /// Mirrors AttachToSipTransportEvents one for one, so that Close leaves no handler of this
        /// instance on the transport.
        /// </summary>
        private void DetachFromSipTransportEvents() {
            m_sipTransport.SIPTransportRequestReceived -= SipTransportRequestReceived;
            m_sipTransport.SIPTransportResponseReceived -= SipTransportResponseReceived;
            m_sipTransport.SIPRequestInBeforeUseEvent -=
                SipTransportOnSipRequestInBeforeUseEvent;
            m_sipTransport.SIPResponseInBeforeUseEvent -=
                SipTransportOnSipResponseInBeforeUseEvent;
            m_sipTransport.SIPRequestOutBeforeSendEvent -=
                SipTransportOnSipRequestOutBeforeSendEvent;
            m_sipTransport.SIPResponseOutBeforeSendEvent -=
                SipTransportOnSipResponseOutBeforeSendEvent;

            m_sipTransport.SIPRequestInTraceEvent -= SIPRequestInTraceEvent;
            m_sipTransport.SIPBadRequestInTraceEvent -= SIPBadRequestInTraceEvent;
            m_sipTransport.SIPResponseInTraceEvent -= SIPResponseInTraceEvent;
            m_sipTransport.SIPBadResponseInTraceEvent -= SIPBadResponseInTraceEvent;
            m_sipTransport.SIPRequestOutTraceEvent -= SIPRequestOutTraceEvent;
            m_sipTransport.SIPResponseOutTraceEvent -= SIPResponseOutTraceEvent;
        }


        /// <summary>
        ///     eventhandler for a received sip request
        /// </summary>
        /// <param name="a_localSipEndPoint"></param>
        /// <param name="a_remoteSipEndPoint"></param>
        /// <param name="a_sipRequest"></param>
        private void SipTransportRequestReceived(SIPEndPoint a_localSipEndPoint,
            SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest) {

            // With no subscriber the request goes nowhere past this point.
            RequestReceived?.Invoke(a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest);
        }

        /// <summary>
        ///     eventhandler for a received sip response
        /// </summary>
        /// <param name="a_localSipEndPoint"></param>
        /// <param name="a_remoteSipEndPoint"></param>
        /// <param name="a_sipResponse"></param>
        private void SipTransportResponseReceived(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint,
            SIPResponse a_sipResponse) {
            ResponseReceived?.Invoke(a_localSipEndPoint, a_remoteSipEndPoint, a_sipResponse);
        }

        /// <summary>
        ///     eventhandler before sip request get send
        /// </summary>
        /// <param name="a_siptransport"></param>
        /// <param name="a_localsipendpoint"></param>
        /// <param name="a_remoteendpoint"></param>
        /// <param name="a_siprequest"></param>
        private void SipTransportOnSipRequestOutBeforeSendEvent(SIPTransport a_siptransport,
            SIPEndPoint a_localsipendpoint, SIPEndPoint a_remoteendpoint,
            ref SIPRequest a_siprequest) {

            // The user agent is set on every outgoing request, before any early return, so all
            // methods carry it.
            a_siprequest.Header.UserAgent = UserAgentServices.UserAgent;

            // Records whether the request has already been replaced by a copy, so the Record-Route
            // step does not copy it a second time.
            bool changedThisRequest = false;
            if ((a_siprequest.Header.Routes != null) && (a_siprequest.Header.Routes.Length != 0)) {
                // When the top Route host equals the own host, the request is copied, the copy is
                // assigned back through ref, and its top entry is popped. Example: Routes [own,
                // peer] leave as [peer].
                if (string.Compare(a_siprequest.Header.Routes.TopRoute.Host, m_ownRouteEntry.Host, StringComparison.InvariantCultureIgnoreCase) == 0) {
                    // top route entry is my route entry, remove it   (strict route since we put our call one's path to the route header
                    // rfc secs 12.2.1.1
                    // http://tools.ietf.org/html/rfc3261#section-12.2.1.1
                    a_siprequest = a_siprequest.Copy();
                    changedThisRequest = true;
                    a_siprequest.Header.Routes.PopRoute();
                }
            }

            // Record-Route is only added to INVITE and SUBSCRIBE requests; any other method leaves
            // after the user agent stamp and the possible Route pop.
            if ((a_siprequest.Method != SIPMethodsEnum.INVITE) && (a_siprequest.Method != SIPMethodsEnum.SUBSCRIBE)) {
                return; // return of method is not INVITE or Subscribe, no record route added
            }

            // With no own route configured, no Record-Route is added.
            if (m_ownRouteEntry == null) {
                return; // return when no route was defined.
            }

            // The record routes of outgoing invites contained our host
            // return otherwise outgoing invites contains my route twice
            if ((a_siprequest.Header.RecordRoutes != null) && (a_siprequest.Header.RecordRoutes.Length != 0)) {
                // When the top Record-Route host is already the own host, nothing is pushed, so
                // the entry does not appear twice.
                if (string.Compare(a_siprequest.Header.RecordRoutes.TopRoute.Host, m_ownRouteEntry.Host, StringComparison.InvariantCultureIgnoreCase) == 0) {
                    return;
                }
            }

            // Reuses the copy made by the Route pop; otherwise the request is copied now, so the
            // push is done on a fresh object assigned back through ref.
            if (!changedThisRequest) {
                a_siprequest = a_siprequest.Copy();
            }

            // A request without a Record-Route set gets an empty one, so the push has a target.
            if (a_siprequest.Header.RecordRoutes == null) {
                a_siprequest.Header.RecordRoutes = new SIPRouteSet();
            }
            // Pushes the own route on top. Example: Record-Routes [peer] become [own, peer]; with
            // no earlier set they become [own].
            a_siprequest.Header.RecordRoutes.PushRoute(m_ownRouteEntry);
        }

        /// <summary>
        ///     eventhandler when a sip response gets received
        /// </summary>
        /// <param name="a_siptransport"></param>
        /// <param name="a_localsipendpoint"></param>
        /// <param name="a_remoteendpoint"></param>
        /// <param name="a_sipresponse"></param>
        private void SipTransportOnSipResponseInBeforeUseEvent(SIPTransport a_siptransport,
            SIPEndPoint a_localsipendpoint, SIPEndPoint a_remoteendpoint, ref SIPResponse a_sipresponse) {


            // Only responses whose CSeq method is INVITE or SUBSCRIBE are changed; every other
            // response is used unchanged.
            if ((a_sipresponse.Header.CSeqMethod != SIPMethodsEnum.INVITE) &&
                (a_sipresponse.Header.CSeqMethod != SIPMethodsEnum.SUBSCRIBE)) {
                return; // return if method is not INVITE or SUBSCRIBE
            }

            // A missing or empty Record-Route set leaves nothing to remove.
            if ((a_sipresponse.Header.RecordRoutes == null) || (a_sipresponse.Header.RecordRoutes.Length == 0)) {
                return;
            }

            // Compares the bottom entry, not the top one, and removes it in place with no copy
            // when it is the own host. Example: Record-Routes [peer, own] become [peer]; [own,
            // peer] stay as they are.
            if (string.Compare(a_sipresponse.Header.RecordRoutes.BottomRoute.Host, m_ownRouteEntry.Host,
                    StringComparison.InvariantCultureIgnoreCase) == 0) {
                a_sipresponse.Header.RecordRoutes.RemoveBottomRoute();
            }
        }

        /// <summary>
        ///     executes the strict route function, only called once at a sip proxy
        /// </summary>
        /// <param name="a_siptransport"></param>
        /// <param name="a_localsipendpoint"></param>
        /// <param name="a_remoteendpoint"></param>
        /// <param name="a_siprequest"></param>
        private void SipTransportOnSipRequestInBeforeUseEvent(SIPTransport a_siptransport,
            SIPEndPoint a_localsipendpoint, SIPEndPoint a_remoteendpoint, ref SIPRequest a_siprequest) {
            // An incoming request whose top Route host is the own host has that one entry popped
            // in place before the transaction layer and the subscribers see it. Example: [own,
            // next] become [next]; a second own entry lower down stays.
            if ((a_siprequest.Header.Routes != null) && (a_siprequest.Header.Routes.Length != 0)) {
                if (string.Compare(a_siprequest.Header.Routes.TopRoute.Host, m_ownRouteEntry.Host,
                        StringComparison.InvariantCultureIgnoreCase) == 0) {
                    a_siprequest.Header.Routes.PopRoute();
                }
            }
        }

        /// <summary>
        ///     eventhandler when a sip response gets sent
        /// </summary>
        /// <param name="a_siptransport"></param>
        /// <param name="a_localsipendpoint"></param>
        /// <param name="a_remoteendpoint"></param>
        /// <param name="a_sipresponse"></param>
        private void SipTransportOnSipResponseOutBeforeSendEvent(SIPTransport a_siptransport,
            SIPEndPoint a_localsipendpoint, SIPEndPoint a_remoteendpoint, ref SIPResponse a_sipresponse) {

            // The user agent is set on every outgoing response, before the method check.
            a_sipresponse.Header.UserAgent = UserAgentServices.UserAgent;

            // Own Record-Route is only added to responses for INVITE or SUBSCRIBE, judged by the
            // CSeq method.
            if ((a_sipresponse.Header.CSeqMethod != SIPMethodsEnum.INVITE) &&
                (a_sipresponse.Header.CSeqMethod != SIPMethodsEnum.SUBSCRIBE)) {
                return; // return of method is not INVITE or SUBSCRIBE, no record route added
            }

            // The record routes of outgoing invites/subscribes contained our host
            if ((a_sipresponse.Header.RecordRoutes != null) && (a_sipresponse.Header.RecordRoutes.Length != 0)) {
                // Top Record-Route already the own host: the response is sent as is.
                if (string.Compare(a_sipresponse.Header.RecordRoutes.TopRoute.Host, m_ownRouteEntry.Host, StringComparison.InvariantCultureIgnoreCase) == 0) {
                    return;
                }
            }
            
            // Unlike the request path, which may reuse an earlier copy, the response is always
            // copied here, and the copy is assigned back through ref before the push.
            a_sipresponse = a_sipresponse.Copy();
            if (a_sipresponse.Header.RecordRoutes == null) {
                a_sipresponse.Header.RecordRoutes = new SIPRouteSet();
            }
            // Example: Record-Routes [peer] become [own, peer].
            a_sipresponse.Header.RecordRoutes.PushRoute(m_ownRouteEntry);
        }

        /// <summary>
        /// Check for the certificate of a server this side connects to. Any SslPolicyErrors value
        /// leads to a warning with the chain dump, and AtlasConfig.BypassOutboundCertificate is
        /// returned, so the check fails unless the bypass is on. Without errors it logs the subject
        /// at high level and accepts.
        /// </summary>
        private bool ValidateOutboundCertificate(SIPTLSChannel a_channel, IPEndPoint a_remotEndPoint, string a_serverFQDN,
            X509Certificate a_certificate, X509Chain a_chain, SslPolicyErrors a_sslPolicyErrors) {
            if (a_sslPolicyErrors != SslPolicyErrors.None) {
                if (AtlasConfig.BypassOutboundCertificate) {
                    Log.Sip.TRACE(() =>
                        $"Outbound connection to {a_remotEndPoint} - ignore certificate validation failed: Expected server {a_serverFQDN}, certificate {a_certificate?.Subject}, ssl policy error {a_sslPolicyErrors}, chain status {DumpCertificateChain(a_chain)}", ATLogEventType.WARN);
                } else {
                    Log.Sip.TRACE(() =>
                        $"Outbound connection to {a_remotEndPoint} - certificate validation failed: Expected server {a_serverFQDN}, certificate {a_certificate?.Subject}, ssl policy error {a_sslPolicyErrors}, chain status {DumpCertificateChain(a_chain)}", ATLogEventType.WARN);

                }

                // ignore bad certificate if AtlasConfig.BypassOutboundCertificate is true
                // mostly for migration to new certificates
                return AtlasConfig.BypassOutboundCertificate;
            }

            Log.Sip.TRACE(() => 
                $"Outbound connection to {a_remotEndPoint} - certificate valid: Expected server {a_serverFQDN}. Certificate {a_certificate?.Subject}", ATLogEventType.INFO, ATLogLevel.HIGH);
            return true;
        }

        /// <summary>
        /// Same rules as the outbound check, for clients that connect in; no server name is passed,
        /// so only the policy errors reported by the TLS layer decide.
        /// AtlasConfig.BypassInboundCertificate chooses the result when errors are present.
        /// </summary>
        private bool ValidateInboundCertificate(SIPTLSChannel a_channel, IPEndPoint a_remotEndPoint, X509Certificate a_certificate,
            X509Chain a_chain, SslPolicyErrors a_sslPolicyErrors) {
            if (a_sslPolicyErrors != SslPolicyErrors.None) {
                if (AtlasConfig.BypassInboundCertificate) {
                    Log.Sip.TRACE(() =>
                        $"Inbound connection from {a_remotEndPoint} - ignore certificate validation failed: Certificate {a_certificate?.Subject}, ssl policy error {a_sslPolicyErrors}, chain status {DumpCertificateChain(a_chain)}", ATLogEventType.WARN);
                } else {
                    Log.Sip.TRACE(() =>
                        $"Inbound connection from {a_remotEndPoint} - certificate validation failed: Certificate {a_certificate?.Subject}, ssl policy error {a_sslPolicyErrors}, chain status {DumpCertificateChain(a_chain)}", ATLogEventType.WARN);
                }
                 
                // ignore bad certificate if AtlasConfig.BypassInboundCertificate is true
                // mostly for migration to new certificates
                return AtlasConfig.BypassInboundCertificate;
            }

            Log.Sip.TRACE(() => 
                $"Inbound connection from {a_remotEndPoint} - certificate valid: {a_certificate?.Subject}", ATLogEventType.INFO, ATLogLevel.HIGH);
            return true;
        }

        /// <summary>
        /// Writes the chain as one bracket group per element, in the form [subject 'information'
        /// {status,status}]. A null chain or a null element list gives a fixed marker instead, and
        /// a null element prints empty fields through the null-conditional reads.
        /// </summary>
        private static string DumpCertificateChain(X509Chain a_chain) {

            if (a_chain == null) {
                return "[<null == chain>]";
            }

            if (a_chain.ChainElements == null) {
                return "[<null ==chain.ChainElements>]";
            }

            // 50 is only the starting capacity; the builder grows for long chains.
            StringBuilder mySb = new StringBuilder(50);

            X509ChainElementEnumerator myEnum = a_chain.ChainElements.GetEnumerator();
            while (myEnum.MoveNext()) {
                X509ChainElement current = myEnum.Current;
                mySb.Append('[');

                // The doubled brace writes a literal '{' that opens the status list.
                mySb.AppendFormat("{0} '{1}' {{", current?.Certificate?.SubjectName?.Name, current?.Information);

                // first stops a comma from being written before the first status of each element.
                bool first = true;
                if (current?.ChainElementStatus != null) {
                    foreach (X509ChainStatus myStatus in current.ChainElementStatus) {
                        if (!first) {
                            mySb.Append(',');
                        } else {
                            first = false;
                        }

                        mySb.AppendFormat("{0}", myStatus);
                    }
                }

                mySb.Append("}]");
            }

            return mySb.ToString();
        }

        /// <summary>
        ///     eventhandler when a new connection get opened
        /// </summary>
        /// <param name="a_channel"></param>
        /// <param name="a_connection"></param>
        private void Channel_ConnectionOpened(SIPTLSChannel a_channel, SIPConnection a_connection) {
            // Connections of type Caller are logged as outgoing and all others as inbound, at high
            // trace level.
            if (a_connection.ConnectionType == SIPConnectionsEnum.Caller) {
                Log.Sip.TRACEHIGH(() => $"Outgoing connection to {a_connection.RemoteEndPoint} established");
            } else {
                Log.Sip.TRACEHIGH(() => $"Inbound connection from {a_connection.RemoteEndPoint} established");
            }
        }

        /// <summary>
        ///     eventhandler when a connection get closed
        /// </summary>
        /// <param name="a_channel"></param>
        /// <param name="a_connection"></param>
        private void Channel_ConnectionClosed(SIPTLSChannel a_channel, SIPConnection a_connection) {
            // Uses the same split between outgoing and inbound as the open event.
            if (a_connection.ConnectionType == SIPConnectionsEnum.Caller) {
                Log.Sip.TRACEHIGH(() => $"Outgoing connection to {a_connection.RemoteEndPoint} closed");
            } else {
                Log.Sip.TRACEHIGH(() => $"Inbound connection from {a_connection.RemoteEndPoint} closed");
            }
        }

        /// <summary>
        /// The full request text is only built when high-level tracing is on and HideTrace allows
        /// it. Time in queue is now minus Created: created at 10:00:00.100 and logged at
        /// 10:00:00.350 gives "250ms". The inbound counter is incremented even when nothing is
        /// logged.
        /// </summary>
        private void SIPRequestInTraceEvent(SIPEndPoint a_localSipEndPoint,
            SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest) {
            if (Log.Sip.IsActive(ATLogLevel.HIGH) && !HideTrace(a_sipRequest)) {
                Log.Sip.TRACEHIGH(() =>
                    $"Request Received: {a_localSipEndPoint} <- {a_remoteSipEndPoint}\r\nreceived at {a_sipRequest.Created:HH:mm:ss.fff}, time in queue {(DateTime.Now - a_sipRequest.Created).TotalMilliseconds:F0}ms\r\n{a_sipRequest.ToString(ATConfigFile.FederationLogBody)}");
            }
            PerformanceCounterServices.Instance.IncInboundRequestsRate(1);
        }

        /// <summary>
        /// Bad requests are logged at default level as warnings; the filter is matched against the
        /// validation message only, not against the raw text.
        /// </summary>
        private void SIPBadRequestInTraceEvent(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, 
            string a_message, SIPValidationFieldsEnum a_errorField, string a_rawMessage) {

            if (Log.Sip.IsActive(ATLogLevel.DEFAULT) && !HideTrace(a_message)) {
                Log.Sip.TRACE(
                    () =>
                        $"Bad Request Received: {a_localSipEndPoint} <- {a_remoteSipEndPoint}\r\n{a_message}\r\n{a_errorField}\r\n{a_rawMessage}", ATLogEventType.WARN);
            }
        }

        /// <summary>
        /// Same format as the received-request trace; no counter is changed for received responses.
        /// </summary>
        private void SIPResponseInTraceEvent(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPResponse a_sipResponse) {
            if (Log.Sip.IsActive(ATLogLevel.HIGH) && !HideTrace(a_sipResponse)) {
                Log.Sip.TRACEHIGH(() =>
                    $"Response Received: {a_localSipEndPoint} <- {a_remoteSipEndPoint}\r\nreceived at {a_sipResponse.Created:HH:mm:ss.fff}, time in queue {(DateTime.Now - a_sipResponse.Created).TotalMilliseconds:F0}ms\r\n{a_sipResponse.ToString(ATConfigFile.FederationLogBody)}");
            }
        }

        private void SIPBadResponseInTraceEvent(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint,
            string a_message, SIPValidationFieldsEnum a_errorField, string a_rawMessage) {

            if (Log.Sip.IsActive(ATLogLevel.DEFAULT) && !HideTrace(a_message)) {
                Log.Sip.TRACE(
                    () =>
                        $"Bad Response Received: {a_localSipEndPoint} <- {a_remoteSipEndPoint}\r\n{a_message}\r\n{a_errorField}\r\n{a_rawMessage}", ATLogEventType.WARN);
            }
        }

        /// <summary>
        /// Time here is measured from creation until sending; nothing is counted for sent requests.
        /// </summary>
        private void SIPRequestOutTraceEvent(SIPEndPoint a_localSipEndPoint,
            SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest) {

            if (Log.Sip.IsActive(ATLogLevel.HIGH) && !HideTrace(a_sipRequest)) {
                Log.Sip.TRACEHIGH(() =>
                    $"Request Sent: {a_localSipEndPoint} -> {a_remoteSipEndPoint}\r\ncreated at {a_sipRequest.Created:HH:mm:ss.fff}, time until sent {(DateTime.Now - a_sipRequest.Created).TotalMilliseconds:F0}ms\r\n{a_sipRequest.ToString(ATConfigFile.FederationLogBody)}");
            }
        }

        private void SIPResponseOutTraceEvent(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint,
            SIPResponse a_sipResponse) {
            if (Log.Sip.IsActive(ATLogLevel.HIGH) && !HideTrace(a_sipResponse)) {
                Log.Sip.TRACEHIGH(() =>
                    $"Response Sent: {a_localSipEndPoint} -> {a_remoteSipEndPoint}\r\ncreated at {a_sipResponse.Created:HH:mm:ss.fff}, time until sent {(DateTime.Now - a_sipResponse.Created).TotalMilliseconds:F0}ms\r\n{a_sipResponse.ToString(ATConfigFile.FederationLogBody)}");
            }
            // Incremented once for every sent response, whether or not it was logged.
            PerformanceCounterServices.Instance.IncOutboundRequestsRate(1);
        }

        /// <summary>
        /// Channel debug text passes the same level check and string filter as the message traces.
        /// </summary>
        private void ChannelLogDebug(string a_message) {
            if (Log.Sip.IsActive(ATLogLevel.HIGH) && !HideTrace(a_message)) {
                Log.Sip.TRACEHIGH(a_message);
            }
        }

        /// <summary>
        /// Channel errors are always logged, with no level check and no filter.
        /// </summary>
        private void ChannelLogError(string a_message) {
            Log.Sip.TRACE(a_message, ATLogEventType.ERROR);
        }


        /// <summary>
        /// Blanket trace filter for UC Server.  When ATConfigFile.FederationTraceUriFilter
        /// is set, this function will block all trace output for all messages, other than
        /// those from/to that UC id.
        /// </summary>
        /// <param name="a_response"></param>
        /// <returns></returns>
        internal static bool HideTrace(SIPResponse a_response) {
            // An unset or whitespace filter hides nothing. With a filter set, a null response or
            // header is hidden, and a response stays visible only if its To or From URI, without
            // parameters, contains the filter. Example: filter "AB12" and To "sip:ab12@host" give
            // false, so the response is shown.
            string traceFilter = ATConfigFile.FederationTraceUriFilter;
            if (string.IsNullOrWhiteSpace(traceFilter)) {
                return false;
            }

            if (a_response == null || a_response.Header == null) {
                return true;
            }

            // Both sides are lowercased, so the match ignores case; Contains is a substring test,
            // so filter "ab1" also matches a URI with "ab12".
            traceFilter = traceFilter.ToLowerInvariant();

            if (a_response.Header.To != null) {
                if (a_response.Header.To.ToURI != null) {
                    if (a_response.Header.To.ToURI
                        .ToParameterlessString().ToLowerInvariant().Contains(traceFilter)) {
                        return false;
                    }
                }
            }

            if (a_response.Header.From != null) {
                if (a_response.Header.From.FromURI != null) {
                    if (a_response.Header.From.FromURI
                        .ToParameterlessString().ToLowerInvariant().Contains(traceFilter)) {
                        return false;
                    }
                }
            }
            // Neither URI matched, or both were missing, so the response is hidden.
            return true;
        }


        /// <summary>
        /// Blanket trace filter for UC Server.  When ATConfigFile.FederationTraceUriFilter
        /// is set, this function will block all trace output for all messages, other than
        /// those from/to that UC id.
        /// </summary>
        /// <param name="a_request"></param>
        /// <returns></returns>
        internal static bool HideTrace(SIPRequest a_request) {
            // Same rules as the response overload: unset filter shows all, null request or header
            // is hidden, and a To or From URI containing the filter, ignoring case, shows the
            // request.
            string traceFilter = ATConfigFile.FederationTraceUriFilter;
            if (string.IsNullOrWhiteSpace(traceFilter)) {
                return false;
            }

            if (a_request == null || a_request.Header == null) {
                return true;
            }

            traceFilter = traceFilter.ToLowerInvariant();

            if (a_request.Header.To != null) {
                if (a_request.Header.To.ToURI != null) {
                    if (a_request.Header.To.ToURI
                        .ToParameterlessString().ToLowerInvariant().Contains(traceFilter)) {
                        return false;
                    }
                }
            }

            if (a_request.Header.From != null) {
                if (a_request.Header.From.FromURI != null) {
                    if (a_request.Header.From.FromURI
                        .ToParameterlessString().ToLowerInvariant().Contains(traceFilter)) {
                        return false;
                    }
                }
            }
            // Neither URI matched the filter, so the request is hidden.
            return true;
        }


        internal static bool HideTrace(string a_message) {
            // Unset filter hides nothing; a null message is hidden when a filter is set.
            string traceFilter = ATConfigFile.FederationTraceUriFilter;
            if (string.IsNullOrWhiteSpace(traceFilter)) {
                return false;
            }

            if (a_message == null) {
                return true;
            }

            traceFilter = traceFilter.ToLowerInvariant();

            // The filter may match anywhere in the lowercased text, including header values or
            // body content, not only URIs.
            if (a_message.ToLowerInvariant().Contains(traceFilter)) {
                return false;
            }

            return true;
        }
    }
}
