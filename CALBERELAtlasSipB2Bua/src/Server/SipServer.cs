/*
 * Runs a SIP endpoint bound to one local address that talks to a single remote peer. It watches
 * that peer's reachability with periodic OPTIONS pings and routes INVITE, BYE and CANCEL requests
 * to per-user SipClient objects it creates and registers. Start builds a SIPSorcery transport with
 * a UDP or TCP channel, attaches the request and response handlers, and arms the keep-alive timer
 * ten seconds later; Stop tears this down and tells each registered client the server is down.
 * Pings are registered in the inherited invoke list by CSeq, so the response or timeout handler
 * can match them, update Connected and raise OnConnectionState. Start, Stop, GenerateSipClient and
 * DeleteSipClient report their results through a caller-supplied callback, and most operations
 * take m_syncRoot through a TryEnter with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using CALBEREL.Atlas.SipB2Bua.Client;
using CALBEREL.Atlas.SipB2Bua.Events;
using Microsoft.Extensions.Logging;
using SIPSorcery.SIP;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;

namespace CALBEREL.Atlas.SipB2Bua.Server
{
    public sealed class SipServer : SipCommons, IDisposable
    {
        #region __ PRIVATE MEMBERS __________ 

        /// <summary>
        /// Sends the keep-alive OPTIONS ping; created by StartKeepAliveTimer, and disposed and
        /// nulled by StopKeepAliveTimer and Dispose.
        /// </summary>
        private Timer m_keepAliveTimer = null;

        /// <summary>
        /// OPTIONS request built once in the constructor and reused for every ping;
        /// GetOptionsRequest rewrites its CSeq and Call-ID in place each time.
        /// </summary>
        private SIPRequest m_sipOptionRequest = null;

        /// <summary>
        /// Created anew by each Start and set to null by Stop, so it is null while the server is
        /// stopped; the send paths either null-check it or copy it to a local first.
        /// </summary>
        private SIPTransport m_sipTransport = null;

        /// <summary>
        /// UDP or TCP channel added to m_sipTransport in Start; it is always closed before the
        /// transport is shut down.
        /// </summary>
        private SIPChannel m_channel = null;

        /// <summary>
        /// Registered clients keyed by their SIP URI string; incoming INVITE, BYE and CANCEL
        /// requests are routed by looking up the To URI here.
        /// </summary>
        private ConcurrentDictionary<String, ClientInfo> m_clients = null;

        /// <summary>
        /// Holds the same clients as m_clients so the Clients property can return a snapshot; the
        /// generate and delete paths add to and remove from both collections together under
        /// m_syncRoot.
        /// </summary>
        private List<SipClient> m_clientList = null;

        /// <summary>
        /// Applied to the To header of incoming requests; its named group sipUri must produce the
        /// same string that is used as the key in m_clients.
        /// </summary>
        private Regex m_sipUriRegex = null;

        private Regex m_canonicalRegex = null;

        /// <summary>
        /// Source of both the signalling and the common queue, and passed to every SipClient
        /// created here; its concurrency cap comes from the constructor's a_maxConcurrencyLevel.
        /// </summary>
        private QueuedTaskScheduler m_taskScheduler = null;

        private bool m_disposed = false;

        #endregion __ PRIVATE MEMBERS _______ 

        #region __ EVENTS ___________________ 

        /// <summary>
        /// Raised on the signalling queue after each keep-alive ping result or timeout; Stop
        /// removes all subscribers, so they must subscribe again after a restart.
        /// </summary>
        public event B2BuaConnectionStateDelegate OnConnectionState;

        #endregion __ EVENTS ________________ 

        #region __ PROPERTIES _______________

        /// <summary>
        /// Name of the object
        /// </summary>
        public String Name { get; private set; }

        /// <summary>
        /// The constructor rejects a null local or remote endpoint, so the IP and port shortcuts
        /// below never read through a null endpoint once it has returned.
        /// </summary>
        public IPEndPoint LocalEndPoint { get; private set; } = null;

        public IPAddress LocalIP { get { return LocalEndPoint.Address; } }

        public int LocalPort { get { return LocalEndPoint.Port; } }

        public IPEndPoint RemoteEndPoint { get; private set; } = null;

        public IPAddress RemoteIP { get { return RemoteEndPoint.Address; } }

        public int RemotePort { get { return RemoteEndPoint.Port; } }

        /// <summary>
        /// Falls back to the remote IP in text form when the constructor receives no domain.
        /// </summary>
        public String SipDomain { get; private set; } = null;

        public String SipUriStr { get; private set; } = null;

        /// <summary>
        /// Copies m_clientList while holding the lock, so callers get a read-only snapshot that
        /// later generate or delete calls do not change.
        /// </summary>
        public ReadOnlyCollection<SipClient> Clients
        {
            get
            {
                List<SipClient> clones;

                lock (m_syncRoot)
                {
                    clones = m_clientList.ToList<SipClient>();
                }

                return clones.AsReadOnly();
            }
        }

        /// <summary>
        /// A sip-scheme URI built from the local endpoint and the transport layer; each client URI
        /// is a copy of it with the user part filled in.
        /// </summary>
        internal SIPURI SipUri { get; private set; } = null;

        internal SIPTransport SipTransport { get { return m_sipTransport; } }

        internal SIPProtocolsEnum SipTransportLayer { get; private set; }

        #endregion __ PROPERTIES ____________

        #region __ CONSTRUCTORS _____________

        /// <summary>
        /// Validates the required arguments, derives the server URI and the keep-alive OPTIONS
        /// template, and sets up the client maps and task queues; nothing is bound or sent until
        /// Start. a_keepAliveInterval is passed to the base class, and StartKeepAliveTimer uses
        /// KeepAliveInterval as the timer period.
        /// </summary>
        internal SipServer(String a_name, 
                         IPEndPoint a_local,
                         IPEndPoint a_remote,
                         String a_sipDomain = null,
                         Int32 a_maxConcurrencyLevel = 20,
                         Int32 a_keepAliveInterval = 60000,
                         SIPProtocolsEnum a_transportLayer = SIPProtocolsEnum.udp) : base(a_keepAliveInterval, "SipServer")
        {
            Logger.LogDebug("Constructor");

            if (String.IsNullOrEmpty(a_name) || 
                a_local == null || 
                a_remote == null)
            {
                throw new ArgumentNullException("a_name, a_local, a_remote, may not be empty!");
            }

            this.Name = a_name;
            this.LocalEndPoint = a_local;
            this.RemoteEndPoint = a_remote;

            // The assignment inside the test stores a_sipDomain first; a null or empty value is
            // then replaced by the remote IP's text form.
            if (String.IsNullOrEmpty(this.SipDomain = a_sipDomain))
            {
                this.SipDomain = RemoteIP.ToString();
            }

            this.SipTransportLayer = a_transportLayer;
            this.SipUri = new SIPURI(SIPSchemesEnum.sip, new SIPEndPoint(SipTransportLayer, LocalEndPoint));
            this.SipUriStr = SipUri.ToString();

            // Must run after SipUri and Name are set, because the template's From header and
            // User-Agent are taken from them.
            this.m_sipOptionRequest = this.GetInitialOptionsRequest();

            this.m_clients = new ConcurrentDictionary<String, ClientInfo>();
            this.m_clientList = new List<SipClient>();

            this.m_canonicalRegex = new Regex(Constants.StrCanonicalPattern);
            this.m_sipUriRegex = new Regex(Constants.StrSipUriPattern);

            // Both queues below come from this one scheduler, and the same scheduler instance is
            // also handed to every SipClient.
            this.m_taskScheduler = new QueuedTaskScheduler(TaskScheduler.Default, a_maxConcurrencyLevel);
            this.m_signallingSchedular = this.m_taskScheduler.ActivateNewQueue(1 /* priority */);
            this.m_commonScheduler = this.m_taskScheduler.ActivateNewQueue(0 /* priority */);
        }

        #endregion __ CONSTRUCTORS __________

        #region _____________________________  
        //                  SIP SERVER INTERFACE

        public bool TryStart(out String a_msg)
        {
            // Blocking wrapper over Start: the callback writes started and msg, and the method
            // waits at most 20 seconds for the Start task. A server that is already running is
            // reported as started with the warning text; a TLS setup or lock failure is reported
            // as false with the exception message.
            a_msg = null;
            String msg = "";
            bool started = false;

            try
            {
                if (!this.Start(new Action<B2BuaEventArgs>(
                (B2BuaEventArgs a_args) =>
                {
                    try
                    {
                        // If the event arguments are not StartEventArgs, args is null, and the
                        // message of the resulting exception becomes the result.
                        StartEventArgs args = a_args as StartEventArgs;
                        started = args.Started;
                        if (!String.IsNullOrEmpty(args.Message))
                        { msg = args.Message; }
                    }
                    catch (Exception x)
                    {
                        msg = x.Message;
                    }

                    return;
                })).Wait(TimeSpan.FromSeconds(20)))
                {
                    // Wait returned false, so the Start task had not finished; started keeps its
                    // value, which is false unless the callback has already run.
                    msg = "Timeout (20s)!";
                }
            }
            catch (Exception x)
            {
                msg = x.Message;
            }
            finally
            {
                a_msg = msg;
            }

            return started;
        }

        /// <summary>
        /// Starts SIP server
        /// </summary>
        public Task Start(Action<B2BuaEventArgs> a_action)
        {
            // The callback is checked before any work begins; everything else runs on the thread
            // pool inside the returned task.
            if (a_action == null)
            { throw new ArgumentNullException("a_action may not be null!"); }

            Logger.LogDebug("Start started");

            return Task.Run(() =>
            {
                String msg = "";
                bool lockTaken = false;

                try
                {
                    // The lock is only tried for Constants.MonitorTimeOut; if it is not obtained
                    // an exception is logged and the callback reports the failure.
                    Monitor.TryEnter(this.m_syncRoot, Constants.MonitorTimeOut, ref lockTaken);
                    if (lockTaken)
                    {
                        // A second Start while running changes nothing and still reports Started
                        // true, with the warning as the message.
                        if (this.Started)
                        { 
                            msg = "SipServer is started!";
                            Logger.LogWarning(msg);
                        }
                        else
                        {
                            // Started is set before the transport is built; the catch block resets
                            // it if building fails.
                            this.Started = true;
                            // A transport left over from an earlier run is closed before a new one
                            // replaces it.
                            if (m_sipTransport != null)
                            {
                                m_channel?.Close();
                                m_sipTransport?.Shutdown();
                                m_sipTransport = null;

                                Logger.LogWarning("Shutdown transport!");
                            }

                            this.m_sipTransport = new SIPTransport();
                            /*****************************************
                             * A SIP channel serves as an abstraction
                             * for a physical transport layer (UDP/TCP/TLS) 
                             * ***************************************/
                            this.m_channel = null;
                            // Only UDP and TCP get a channel; TLS throws, and the catch below
                            // turns that into a failed StartEventArgs.
                            switch (SipTransportLayer)
                            {
                                case SIPProtocolsEnum.udp:
                                    Logger.LogDebug("Generate udp channel!");
                                    this.m_channel = new SIPUDPChannel(LocalEndPoint, false);
                                    break;
                                case SIPProtocolsEnum.tcp:
                                    Logger.LogDebug("Generate tcp channel!");
                                    this.m_channel = new SIPTCPChannel(LocalEndPoint);
                                    break;
                                case SIPProtocolsEnum.tls:
                                    msg = "\"TLS\" is not supported!";
                                    Logger.LogError(msg);
                                    throw new NotImplementedException(msg);
                            }

                            // The two handlers are attached after the channel is added; Stop
                            // detaches the same two before it shuts the transport down.
                            this.m_sipTransport.AddSIPChannel(m_channel);
                            this.m_sipTransport.SIPTransportRequestReceived += this.EvtOnSipRequestReceived;
                            this.m_sipTransport.SIPTransportResponseReceived += this.EvtOnSipResponseReceived;

                            // Start with keepAlive SIP OPTION request 10s after the SIP server is running
                            Task.Run(async () =>
                            {
                                await Task.Delay(TimeSpan.FromSeconds(10));
                                // StartKeepAliveTimer uses due time 0, so the first OPTIONS goes
                                // out right after this 10 second delay and then once per
                                // KeepAliveInterval.
                                this.StartKeepAliveTimer();
                            });

                            // The lock is released and lockTaken cleared before the callback runs,
                            // so the callback may call back into the server and the finally block
                            // does not exit the monitor a second time; the same pattern recurs
                            // throughout the class.
                            Monitor.Exit(m_syncRoot);
                            lockTaken = false;

                            FireCommonEvent(new StartEventArgs(Name, true, null, ""), a_action);

                            return;
                        }

                        // Reached only on the already-started path, with the warning text as the
                        // message.
                        FireCommonEvent(new StartEventArgs(Name, true, null, msg), a_action);
                    }
                    else
                    {
                        // Thrown when TryEnter times out, so the catch reports a failed start
                        // through the callback.
                        throw new ApplicationException("The lock was not acquired.");
                    }
                }
                catch (Exception x)
                {
                    Logger.LogError(Constants.StrException, x);
                    // Undoes Started = true so that a later Start can try again.
                    Started = false;

                    if (lockTaken)
                    {
                        Monitor.Exit(m_syncRoot);
                        lockTaken = false;
                    }

                    FireCommonEvent(new StartEventArgs(Name, false, null, x.Message), a_action);
                }
                finally
                {
                    if (lockTaken)
                    { Monitor.Exit(m_syncRoot); }
                }

                Logger.LogDebug("Start completed!");

            });
        }

        /// <summary>
        /// Stops SIP server
        /// </summary>
        public Task Stop(Action<B2BuaEventArgs> a_action)
        {
            // Unlike Start, teardown runs whether or not the server was started, and a lock
            // timeout or an exception is only logged, so in those cases the callback is never
            // called.
            if (a_action == null)
            { throw new ArgumentNullException("a_action may not be null!"); }

            Logger.LogDebug("Stop started");

            return Task.Run(() =>
            {
                bool lockTaken = false;

                try
                {
                    Monitor.TryEnter(m_syncRoot, Constants.MonitorTimeOut, ref lockTaken);
                    if (lockTaken)
                    {
                        String msg = "";

                        if (!this.Started)
                        {
                            msg = "SipServer is not started!";
                            Logger.LogWarning(msg);
                        }

                        // Connected is cleared together with Started, so the status reads
                        // disconnected until a later ping succeeds after a restart.
                        this.Started = false;
                        this.Connected = false;

                        this.StopKeepAliveTimer();

                        this.OnConnectionState = null;
                        
                        // Notify all sip clients that the server is down
                        foreach (var client in m_clients)
                        {
                            // Each client's registered action, its EvtOnSipServerAction, receives
                            // the event; the clients stay registered and are not stopped here.
                            client.Value.SipAction(new SipServerDownEventArgs(EnumSipEventArgsType.EVENT, EnumMessageType.EXPECTED, ""));
                        }

                        if (this.m_sipTransport != null)
                        {
                            Logger.LogDebug("transport is not null!");

                            m_sipTransport.SIPTransportRequestReceived -= this.EvtOnSipRequestReceived;
                            m_sipTransport.SIPTransportResponseReceived -= this.EvtOnSipResponseReceived;

                            // The channel is closed before the transport is shut down, the same
                            // order Start uses when it replaces a transport.
                            m_channel?.Close();
                            m_sipTransport.Shutdown();
                            m_sipTransport = null;

                            Logger.LogDebug("transport destroid!");
                        }
                        else
                        {
                            Logger.LogDebug("transport is null!");
                        }

                        Monitor.Exit(m_syncRoot);
                        lockTaken = false;

                        // Success is reported even when the server was not running.
                        FireCommonEvent(new StopEventArgs(Name, true, null, ""), a_action);

                        Logger.LogDebug("Stop completed!");

                        return;
                    }
                    else
                    {
                        throw new ApplicationException("The lock was not acquired.");
                    }
                }
                catch (Exception x)
                {
                    Logger.LogError(Constants.StrException, x);
                }
                finally
                {
                    if (lockTaken)
                    { Monitor.Exit(m_syncRoot); }
                }
            });
        }

        /// <summary>
        /// Runs GenerateSipClientInternal without a callback and returns its result. The result is
        /// null if the lock times out or the user or password is empty; if a client for the same
        /// user already exists, that client is returned.
        /// </summary>
        public Task<SipClient> GenerateSipClientAsync(String a_sipUser, 
                                                      String a_sipPassword,
                                                      String a_canonical,
                                                      String a_name,
                                                      Int32 a_keepAliveInterval, 
                                                      Int32 a_failInterfal = 60)
        {
            return Task.Run(() =>
            {
                return GenerateSipClientInternal(null,
                                                 a_sipUser,
                                                 a_sipPassword,
                                                 a_canonical,
                                                 a_name /* name */, 
                                                 a_keepAliveInterval /* keep alive interval */,
                                                 a_failInterfal /* fail interval */);
            });
        }

        /// <summary>
        /// Callback variant: on success the callback receives GenerateSipClientEventArgs, but it is
        /// never called when creation fails, because the internal method only logs errors.
        /// </summary>
        public Task GenerateSipClient(Action<B2BuaEventArgs> a_action,
                                      String a_sipUser, 
                                      String a_sipPassword, 
                                      String a_canonical,
                                      String a_name = "",
                                      Int32 a_keepAliveInterval = 60, 
                                      Int32 a_failInterval = 60)
        {
            if (a_action == null)
            { throw new ArgumentNullException("a_action may not be null!"); }

            return Task.Run(() =>
            {
                GenerateSipClientInternal(a_action,
                                          a_sipUser,
                                          a_sipPassword,
                                          a_canonical,
                                          a_name,
                                          a_keepAliveInterval,
                                          a_failInterval);
            });
        }

        /// <summary>
        /// Builds the client URI from the server URI plus a_sipUser, then returns either the client
        /// already registered under that URI or a new one that it creates and registers. For an
        /// existing client the password, canonical, name and intervals passed in are ignored and
        /// msg carries a warning, yet the event still reports success.
        /// </summary>
        private SipClient GenerateSipClientInternal(Action<B2BuaEventArgs> a_action,
                                                    String a_sipUser,
                                                    String a_sipPassword,
                                                    String a_canonical,
                                                    String a_name = "",
                                                    Int32 a_keepAliveInterval = 60,
                                                    Int32 a_failInterval = 60)
        {
            SIPURI sipUri = null;
            bool lockTaken = false;

            try
            {
                Logger.LogDebug("Start GenerateSipClient");

                Monitor.TryEnter(m_syncRoot, Constants.MonitorTimeOut, ref lockTaken);
                if (lockTaken)
                {
                    var sipClient = default(SipClient);
                    var msg = "";

                    if (String.IsNullOrEmpty(a_sipUser) ||
                        String.IsNullOrEmpty(a_sipPassword))
                    {
                        throw new ArgumentNullException("a_sipUser and a_sipPassword may not be null or empty!");
                    }

                    // CopyOf leaves the shared SipUri unchanged; only the copy gets the user, so
                    // user 1001 yields the server's URI with user part 1001 at the same host, port
                    // and transport.
                    sipUri = this.SipUri.CopyOf();
                    sipUri.User = a_sipUser;

                    // Client already in valid clients?
                    if (m_clients.TryGetValue(sipUri.ToString(), out ClientInfo cinfo))
                    {
                        sipClient = cinfo.Client;

                        Logger.LogWarning(msg = string.Format("Client exists: {0}", sipUri.ToString()));
                    }
                    else
                    {
                        sipClient = new SipClient(this,
                                                  a_sipUser,
                                                  a_sipPassword,
                                                  sipUri,
                                                  a_canonical,
                                                  m_taskScheduler,
                                                  a_name,
                                                  a_keepAliveInterval,
                                                  a_failInterval);

                        cinfo = new ClientInfo(sipClient, sipClient.EvtOnSipServerAction);

                        // The list and the dictionary are updated together under the lock, which
                        // keeps the Clients snapshot and request routing in step.
                        m_clientList.Add(sipClient);
                        m_clients.TryAdd(sipClient.SipUriStr, cinfo);
                    }

                    if (lockTaken)
                    { 
                        Monitor.Exit(m_syncRoot);
                        lockTaken = false;
                    }

                    // a_action is null when called from GenerateSipClientAsync, which takes the
                    // client from the return value instead.
                    if (a_action != null)
                    {
                        FireCommonEvent(new GenerateSipClientEventArgs(Name, true, sipClient, sipClient.SipUriStr, msg), a_action);
                    }

                    return sipClient;
                }
                else
                {
                    throw new ApplicationException("The lock was not acquired.");
                }
            }
            catch (Exception x)
            {
                Logger.LogError(Constants.StrException, x);
            }
            finally
            {
                if (lockTaken)
                { Monitor.Exit(m_syncRoot); }
            }

            // Reached after any caught failure, including empty credentials and a lock timeout.
            return null;
        }

        /// <summary>
        /// a_sipUri is looked up as an exact string key, so it must match the client's SipUriStr
        /// character for character.
        /// </summary>
        public Task DeleteSipClient(Action<B2BuaEventArgs> a_action, String a_sipUri)
        {
            if (a_action == null)
            { throw new ArgumentNullException("a_action may not be null!"); }
            if (string.IsNullOrEmpty(a_sipUri))
            { throw new ArgumentNullException("a_sipUri may not be null or empty!"); }

            return Task.Run(() =>
            {
                bool lockTaken = false;

                try
                {
                    Monitor.TryEnter(m_syncRoot, Constants.MonitorTimeOut, ref lockTaken);
                    if (lockTaken)
                    {
                        if (m_clients.TryGetValue(a_sipUri, out ClientInfo cinfo))
                        {
                            // The lock is released before the client's Stop, whose callback takes
                            // the lock again by itself to remove the client.
                            Monitor.Exit(m_syncRoot);
                            lockTaken = false;

                            var sipClient = cinfo.Client;
                            // Removal happens in Stop's callback whatever a_args reports, and the
                            // delete callback fires only from there, so nothing is reported if
                            // Stop never calls back.
                            cinfo.Client.Stop((B2BuaEventArgs a_args) =>
                            {
                                bool lock2Taken = false;

                                try
                                {
                                    Monitor.TryEnter(m_syncRoot, Constants.MonitorTimeOut, ref lock2Taken);
                                    if (lock2Taken)
                                    {
                                        m_clientList.Remove(sipClient);
                                        // Both collections lose the client together, keeping them
                                        // in step.
                                        m_clients.TryRemove(a_sipUri, out cinfo);

                                        Monitor.Exit(m_syncRoot);
                                        lock2Taken = false;

                                        sipClient = null;

                                        FireCommonEvent(new DeleteSipClientEventArgs(Name, true, a_sipUri, ""), a_action);
                                    }
                                    else
                                    {
                                        throw new ApplicationException("The lock was not acquired.");
                                    }

                                    return;
                                }
                                catch (Exception x)
                                {
                                    Logger.LogError(Constants.StrException, x);
                                    return;
                                }
                                finally
                                {
                                    if (lock2Taken)
                                    { Monitor.Exit(m_syncRoot); }
                                }
                            });
                        }
                        else
                        {                           
                            Monitor.Exit(m_syncRoot);
                            lockTaken = false;

                            String msg = String.Format("Client for SIP URI [{0}] not found!", a_sipUri);
                            // An unknown URI is still reported with success true; only the message
                            // tells the caller that nothing was removed.
                            FireCommonEvent(new DeleteSipClientEventArgs(Name, true, a_sipUri, msg), a_action);
                        }
                    }
                    else
                    {
                        throw new ApplicationException("The lock was not acquired.");
                    }

                    return;
                }
                catch (Exception x)
                {
                    Logger.LogError(Constants.StrException, x);
                    return;
                }
                finally
                {
                    if (lockTaken)
                    { Monitor.Exit(m_syncRoot); }
                }
            });
        }

        /// <summary>
        /// Registers the request in the invoke list before sending it, so a quick response finds
        /// its entry when the response handler searches by CSeq. Without a_info the sequence has no
        /// tag and a timeout value of 1000, so its replies and timeouts never change Connected.
        /// </summary>
        private void SendNonInviteRequest(SIPRequest a_request, SequenceInfo a_info = null)
        {
            try
            {
                var sequence = a_info ?? new SequenceInfo(a_request, null, 1000);
                sequence.TimeOut += this.EvtOnSequenceTimeOut;
                this.AddRequestToInvokeList(sequence);

                // Always sent to the configured remote endpoint; if Stop has nulled the transport
                // nothing is sent, but the sequence stays registered.
                m_sipTransport?.SendRequestAsync(new SIPEndPoint(SipTransportLayer, RemoteEndPoint), a_request);
            }
            catch (Exception x)
            {
                Logger.LogError(Constants.StrException, x);
            }
        }

        /// <summary>
        /// The StrKeepAlivePing tag is what IsKeepAlivePing checks in the response and timeout
        /// handlers; this sequence uses 10000 as its timeout value instead of 1000.
        /// </summary>
        private void SendRequestKeepAlivePing(SIPRequest a_request)
        {
            // Add keep alive sequence to WatchGod
            var seq = new SequenceInfo(a_request, Constants.StrKeepAlivePing, 10000);
            this.SendNonInviteRequest(a_request, seq);
        }

        /// <summary>
        /// From is the server URI and To is a URI for the remote endpoint. The Via branch is
        /// created only here, so every ping sent from this template carries the same branch. CSeq
        /// and Call-ID are left for GetOptionsRequest to set.
        /// </summary>
        private SIPRequest GetInitialOptionsRequest()
        {
            var sipRequest = new SIPRequest(SIPMethodsEnum.OPTIONS, SipUri);

            var from = new SIPFromHeader(null, SipUri, null);
            var to = new SIPToHeader(null, new SIPURI(SIPSchemesEnum.sip, new SIPEndPoint(SipTransportLayer, RemoteEndPoint)), null);
            var branch = CallProperties.CreateBranchId();

            var header = new SIPHeader();
            header.To = to;
            header.From = from;
            header.CSeqMethod = SIPMethodsEnum.OPTIONS;
            header.MaxForwards = 70;
            header.UserAgent = Name;

            var via = new SIPViaHeader(this.LocalEndPoint, branch, SipTransportLayer);
            header.Vias.PushViaHeader(via);

            sipRequest.Header = header;

            return sipRequest;
        }

        /// <summary>
        /// Mutates and returns the single template, so each call replaces the CSeq and Call-ID of
        /// the previous ping object; the CSeq comes from NextSequenceNo and is the key the response
        /// handler matches on.
        /// </summary>
        private SIPRequest GetOptionsRequest()
        {
            m_sipOptionRequest.Header.CSeq = NextSequenceNo;
            m_sipOptionRequest.Header.CallId = CallProperties.CreateNewCallId();
            return m_sipOptionRequest;
        }

        /// <summary>
        /// Any existing timer is disposed first, so calling this twice still leaves just one timer
        /// running.
        /// </summary>
        private void StartKeepAliveTimer()
        {
            try
            {
                if (m_keepAliveTimer != null)
                {
                    m_keepAliveTimer.Dispose();
                    m_keepAliveTimer = null;
                }
                m_keepAliveTimer = new Timer(EvtOnKeepAliveTimerElapsed, null, 0, this.KeepAliveInterval);
            }
            catch (Exception x)
            {
                Logger.LogError(Constants.StrException, x);
            }
        }

        /// <summary>
        /// Called by Stop; does nothing when no timer exists.
        /// </summary>
        private void StopKeepAliveTimer()
        {
            if (m_keepAliveTimer != null)
            {
                m_keepAliveTimer.Dispose();
                m_keepAliveTimer = null;
            }
        }

        /// <summary>
        /// return true if ping
        /// </summary>
        private static bool IsKeepAlivePing(SequenceInfo a_info)
        {
            // if the sequence is null or has no tag or tag is not string?
            if (a_info == null || a_info.Tag == null || !(a_info.Tag is String) || ((String)a_info.Tag != Constants.StrKeepAlivePing))
            {
                // Only a string tag equal to StrKeepAlivePing counts; a null sequence, an untagged
                // sequence from SendNonInviteRequest, or a tag of another type all give false.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queues the subscriber call on the signalling queue instead of calling it inline, so a
        /// slow subscriber does not hold up the response or timer thread that detected the change;
        /// with no subscribers nothing is queued.
        /// </summary>
        private void FireSipServerStatusEvent(ConnectionStateEventArgs a_eventArgs)
        {
            try
            {
                if (this.OnConnectionState != null)
                {
                    Task.Factory.StartNew(
                        () => { this.OnConnectionState(a_eventArgs); },
                        CancellationToken.None,
                        TaskCreationOptions.DenyChildAttach,
                        this.m_signallingSchedular);
                }
            }
            catch (Exception x)
            {
                Logger.LogError(Constants.StrException, x);
            }
        }

        #endregion ___________________________ 

        #region _____________________________  
        //                  EVENTS

        /// <summary>
        /// SIP request received
        /// </summary>
        /// <param name="a_localSIPEndPoint">local end point</param>
        /// <param name="a_remoteEndPoint">remote end point</param>
        /// <param name="a_sipRequest">sip request</param>
        private async Task EvtOnSipRequestReceived(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPRequest a_sipRequest)
        {
            // Only OPTIONS and SUBSCRIBE get an immediate 200 OK from the server; INVITE, BYE and
            // CANCEL go to the client whose URI matches the To header, and all other methods are
            // ignored without a response.
            bool lockTaken = false;

            try
            {
                // The dispatch runs while the lock is held; it is released before the 200
                // response is sent.
                Monitor.TryEnter(m_syncRoot, Constants.MonitorTimeOut, ref lockTaken);
                if (lockTaken)
                {
                    Logger.LogDebug(a_sipRequest.Header.CSeqMethod.ToString());

                    switch (a_sipRequest.Method)
                    {
                        case SIPMethodsEnum.OPTIONS:
                        case SIPMethodsEnum.SUBSCRIBE:
                            {
                                SIPResponse sipResponse = SIPResponse.GetResponse(a_sipRequest, SIPResponseStatusCodesEnum.Ok, null);
                                // The transport is read into a local while the lock is held, so
                                // the send uses that instance even if Stop nulls the field after
                                // the lock is released.
                                var transport = m_sipTransport;
                                Monitor.Exit(m_syncRoot);
                                lockTaken = false;
                                await transport.SendResponseAsync(sipResponse);
                                break;
                            }
                        case SIPMethodsEnum.BYE:
                        case SIPMethodsEnum.CANCEL:
                        case SIPMethodsEnum.INVITE:
                            {
                                var sipUri = "";
                                // The To header is matched as text; when the regex fails, sipUri
                                // stays empty, the lookup finds no client, and the request is
                                // dropped after the error is logged.
                                var match = m_sipUriRegex.Match((a_sipRequest.Header.To).ToString());

                                if (!match.Success || String.IsNullOrEmpty(sipUri = match.Groups["sipUri"].Value))
                                {
                                    Logger.LogError("Could not parse the SIP uri [{0}]", (a_sipRequest.Header.To).ToString());
                                }

                                Logger.LogInformation(string.Format("{2} Received: To[{0}] From[{1}]",
                                                                    sipUri,
                                                                    (a_sipRequest.Header.From).ToString(),
                                                                    a_sipRequest.Method));

                                if (m_clients.TryGetValue(sipUri, out ClientInfo cinfo))
                                {
                                    Monitor.Exit(m_syncRoot);
                                    lockTaken = false;

                                    // Called outside the lock so that the client's handler can
                                    // call back into the server.
                                    cinfo.SipAction(new SipRequestEventArgs(a_sipRequest, a_localSIPEndPoint, a_remoteEndPoint, ""));
                                }
                                break;
                            }
                    }
                    // Paths that keep the lock, such as a request for an unknown client, release
                    // it in the finally block.
                    return;
                }
                else
                {
                    throw new ApplicationException("The lock was not acquired.");
                }
            }
            catch (Exception x)
            {
                Logger.LogError(Constants.StrException, x);
                return;
            }
            finally
            {
                if (lockTaken)
                { Monitor.Exit(m_syncRoot); }
            }
        }

        /// <summary>
        /// SIP response received
        /// </summary>
        /// <param name="a_localSIPEndPoint">local end point</param>
        /// <param name="a_remoteEndPoint">remote end point</param>
        /// <param name="a_sipResponse">sip response</param>
        private async Task EvtOnSipResponseReceived(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPResponse a_sipResponse)
        {
            // Null responses are ignored and the rest runs on the thread pool; each response is
            // matched to its request by CSeq in the invoke list, and only OPTIONS replies change
            // state.
            if (a_sipResponse == null)
            { return; }

            await Task.Run(() =>
            {
                bool lockTaken = false;

                try
                {
                    Monitor.TryEnter(m_syncRoot, Constants.MonitorTimeOut, ref lockTaken);
                    if (lockTaken)
                    {
                        SequenceInfo sequence = null;

                        if (!this.m_invokeList.TryGetValue(a_sipResponse.Header.CSeq, out sequence))
                        {
                            // A missing sequence may happen, because we could have been outrunned
                            // by a time out
                            Logger.LogError(string.Format("No SIPRequest for SequenceID [{0}] found! SeqMethode[{1}], Reason[{2}], Status[{3}]",
                                                          a_sipResponse.Header.CSeq,
                                                          a_sipResponse.Header.CSeqMethod,
                                                          a_sipResponse.ReasonPhrase,
                                                          a_sipResponse.Status));
                            return;
                        }

                        // The lock is dropped once the sequence is found; the state update and the
                        // removal below run without it.
                        Monitor.Exit(m_syncRoot);
                        lockTaken = false;

                        if (a_sipResponse.Header.CSeqMethod == SIPMethodsEnum.OPTIONS)
                        {
                            Logger.LogDebug("Options reply received.");

                            string strMethod = "SIP OPTION";

                            // Every 200 to a ping sets Connected and raises the event again, even
                            // when already connected, so subscribers see one event per successful
                            // ping.
                            if (a_sipResponse.Status == SIPResponseStatusCodesEnum.Ok)
                            {
                                if (IsKeepAlivePing(sequence))
                                {
                                    this.Connected = true;
                                    this.FireSipServerStatusEvent(new ConnectionStateEventArgs(Name, this.Connected, this.Started, null));
                                }
                            }
                            else
                            {
                                // Only react on error if it pertains to active sequences otherwise it may interfere
                                // with already established connections
                                if (IsKeepAlivePing(sequence))
                                {
                                    this.Connected = false;
                                    // The message joins the method, the reason phrase and the
                                    // status enum name; for example, a 404 with reason Not Found
                                    // gives "SIP OPTION Not Found: NotFound".
                                    this.FireSipServerStatusEvent(new ConnectionStateEventArgs(Name, this.Connected, this.Started, string.Format("{0} {1}: {2}", strMethod, a_sipResponse.ReasonPhrase, a_sipResponse.Status)));
                                }
                            }
                        }
                        else
                        {
                            // Responses for other methods are only logged, yet their sequence is
                            // still removed below.
                            Logger.LogError("SIPMethodEnum [{0}] unknown!", a_sipResponse.Header.CSeqMethod);
                        }

                        // Once removed, a retransmitted response with the same CSeq finds no entry
                        // and is only logged as unmatched.
                        this.RemoveRequestFromInvokeList(a_sipResponse.Header.CSeq);
                    }
                    else
                    {
                        throw new ApplicationException("The lock was not acquired.");
                    }

                    return;
                }
                catch (Exception x)
                {
                    Logger.LogError(Constants.StrException, x);
                    return;
                }
                finally
                {
                    if (lockTaken)
                    { Monitor.Exit(m_syncRoot); }
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Keep Alive: Timer elapsed
        /// </summary>
        /// <param name="a_state">timer object</param>
        private void EvtOnKeepAliveTimerElapsed(object a_state)
        {
            // Send OPTION request
            try
            {
                // Each tick reuses the template with a fresh CSeq and Call-ID; exceptions are
                // caught so that none escapes the timer thread.
                this.SendRequestKeepAlivePing(this.GetOptionsRequest());
            }
            catch (Exception x)
            {
                Logger.LogError(Constants.StrException, x);
            }
        }

        /// <summary>
        /// Sequence on time out
        /// </summary>
        private void EvtOnSequenceTimeOut(SequenceInfo a_sequence)
        {
            // Runs when a registered sequence expires; because it is removed first, a response
            // that arrives afterwards finds no entry and is only logged.
            try
            {
                // Remove from invoke list
                this.RemoveRequestFromInvokeList(a_sequence.Request.Header.CSeq);

                // Sequence invoked by the KeepAliveTimer?
                if (a_sequence.Request.Header.CSeqMethod == SIPMethodsEnum.OPTIONS &&
                    IsKeepAlivePing(a_sequence))
                {
                    // Only timed-out pings change the state: Connected becomes false and the event
                    // message is "SIP OPTION - " followed by StrTimeOut.
                    this.Connected = false;

                    this.FireSipServerStatusEvent(new ConnectionStateEventArgs(Name, this.Connected, this.Started, string.Format("SIP OPTION - {0}", Constants.StrTimeOut)));
                }

                Logger.LogWarning("Time out for SIP object [{0}] sequence [{1}] SIPUrl [{2}]", a_sequence.Request.Header.CSeqMethod, a_sequence.Request.Header.CSeq, SipUri.ToString());
            }
            catch (Exception x)
            {
                Logger.LogError(Constants.StrException, x);
            }
        }

        #endregion ___________________________ 

        #region __ IDISPOSABLE ______________

        /// <summary>
        /// m_disposed makes a second call do nothing. Only the client list, the scheduler and the
        /// timer are released; transport shutdown and client notification happen only in Stop, and
        /// m_clients keeps its entries.
        /// </summary>
        public void Dispose()
        {
            if (!m_disposed)
            {
                m_disposed = true;

                m_clientList.Clear();

                if (m_taskScheduler != null)
                {
                    // This is the scheduler instance that was passed to every SipClient created
                    // here.
                    m_taskScheduler.Dispose();
                    m_taskScheduler = null;
                }

                if (m_keepAliveTimer != null)
                {
                    m_keepAliveTimer.Dispose();
                    m_keepAliveTimer = null;
                }
            }

            GC.SuppressFinalize(this);
        }

        #endregion __ IDISPOSABLE ___________

        #region __ STRUCTS __________________

        /// <summary>
        /// Pairs a client with the action that receives server events for it, which is set to the
        /// client's EvtOnSipServerAction; both fields are references, so a copy taken out of the
        /// dictionary still points at the same client and delegate.
        /// </summary>
        private struct ClientInfo
        {
            public Action<SipEventArgs> SipAction;
            public SipClient Client;

            public ClientInfo(SipClient a_client, Action<SipEventArgs> a_sipAction)
            {
                this.SipAction = a_sipAction;
                Client = a_client;
            }
        }

        #endregion __ STRUCTS _______________
    }
}
