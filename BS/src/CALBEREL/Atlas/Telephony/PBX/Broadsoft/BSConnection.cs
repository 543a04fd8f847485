/*
 * Runs one connection to an XSI server. ConnectAsync validates the settings, sends a profile GET
 * through the pbx handler to check the credentials, then opens the event channel over two
 * HttpClients and waits a bounded time for it to report Connected. Channel events pass through
 * HandleChannelEvent to BSSubscription objects keyed by subscription id, with a short holding area
 * for events that beat their subscription's registration. Action methods build relative URIs with
 * wildcard placeholders plus BSParams, wrap them in BSOperation objects and send them through
 * GetHandler, which picks the pbx handler or a per-user one. DisconnectAsync releases all of it,
 * and ConnectAsync calls it first, so a connection can be reopened in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony.PBX.Extensions;
using CALBEREL.Atlas.Telephony.PBX.Tasks.Extensions;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    /// <summary>
    /// Connection to a BroadWorks XSI server: the event channel, the handlers that send requests with the
    /// pbx's or a line user's credentials, the subscriptions the channel's events are routed to, and the
    /// XSI actions the lines and calls use. URIs (relative to http(s)://host:port/): {prefix}.xsi-actions/v2.0/...
    /// and {prefix}.xsi-events/v2.0/...
    /// </summary>
    internal sealed class BSConnection : IDisposable
    {
        /// <summary>
        /// Upper bound on how long ConnectAsync waits for the channel to report Connected or Failed
        /// before it returns false.
        /// </summary>
        private static readonly TimeSpan ChannelConnectTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// How long an event for a subscription id not yet registered stays in m_pendingEvents for
        /// AddSubscription to claim before it is answered 481.
        /// </summary>
        private static readonly TimeSpan PendingEventTimeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Timeout of the ack client and of every handler client built by InitHttpClient; the
        /// channel client alone is built without a timeout.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        private readonly ITelTrace Trace;
        /// <summary>
        /// Guards the settings ConnectAsync writes, the handler list, the swap of m_channel in
        /// DisconnectAsync and user-handler creation in GetHandler; m_pendingEvents is guarded by
        /// locking itself instead.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// Keyed by SubscriptionId and read by HandleChannelEvent without m_lock, hence the
        /// concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, BSSubscription> m_subscriptions = new ConcurrentDictionary<string, BSSubscription>();
        /// <summary>
        /// Events whose subscription is not registered yet, keyed by their subscription id, with
        /// the empty string when an event has none.
        /// </summary>
        private readonly Dictionary<string, List<EventArgs<BSEvent>>> m_pendingEvents = new Dictionary<string, List<EventArgs<BSEvent>>>();
        /// <summary>
        /// One handler per BSAuthentication instance, matched by reference; the table keeps an
        /// entry only as long as that authentication object itself is reachable.
        /// </summary>
        private readonly ConditionalWeakTable<BSAuthentication, BSHandlerHttpAuthentication> m_userHandlers = new ConditionalWeakTable<BSAuthentication, BSHandlerHttpAuthentication>();
        /// <summary>
        /// Every handler CreateHandler made, pbx and user alike; DisconnectAsync disconnects and
        /// disposes each one.
        /// </summary>
        private readonly List<BSHandlerHttpAuthentication> m_handlers = new List<BSHandlerHttpAuthentication>();
        private BSHandlerHttpAuthentication m_pbxHandler;
        private BSChannelHttp m_channel;
        private HttpClient m_httpChannel;
        private HttpClient m_httpAck;
        private Uri m_baseAddress;
        /// <summary>
        /// Applied by CreateHttpClient only when the host is not blank.
        /// </summary>
        private (string Host, int Port, string User, string Password)? m_proxy;
        /// <summary>
        /// Defaults used before any connect; ConnectAsync rebuilds both paths from the given
        /// prefix, and the default prefix gives these same values.
        /// </summary>
        private string m_actionsPath = "com.broadsoft.xsi-actions/v2.0/";
        private string m_eventsPath = "com.broadsoft.xsi-events/v2.0/";
        /// <summary>
        /// The state is boxed in an object so SetState can swap it atomically with
        /// Interlocked.Exchange(ref object); State unboxes it on each read.
        /// </summary>
        private object m_state = BSConnectionState.Disconnected;

        public BSConnection(XMLCoding a_coding, ITelTrace a_trace)
        {
            Coding = a_coding ?? throw new ArgumentNullException(nameof(a_coding));
            Trace = new TelTraceClient(a_trace.Verify(), true) { MessagePrefix = "BSConnection." };
            // A fresh id for each instance: "BSPbx-" followed by the Guid's 32 hex digits without
            // hyphens ("N" format).
            ApplicationId = "BSPbx-" + Guid.NewGuid().ToString("N");
        }

        public XMLCoding Coding { get; }
        public IdFactory OperationIdFactory { get; } = new IdFactory(1);
        public IdFactory ObjectIdFactory { get; } = new IdFactory(1);
        public IdFactory SubscriptionIdFactory { get; } = new IdFactory(1);
        public IdFactory EventIdFactory { get; } = new IdFactory(1);
        /// <summary>Sent with the channel and each subscription; events must carry it (as prefix).</summary>
        public string ApplicationId { get; }
        public (string Host, int Port, BSAuthentication Authentication, BSConnectionFlags Flags) Pbx { get; private set; }
        /// <summary>
        /// Stays 30 until ConnectAsync sets it; it is sent as the results parameter of directory
        /// lookups.
        /// </summary>
        public int PagingMaxCount { get; private set; } = 30;
        public BSConnectionState State => (BSConnectionState)m_state;

        /// <summary>Follows the state of the event channel.</summary>
        public event EventHandler<EventArgs<(BSConnectionState NewState, BSConnectionState OldState)>> StateChanged;

        #region connect
        /// <summary>
        /// Checks the credentials with one request, then opens the event channel. Returns (false, error);
        /// a rejected password gives an ApplicationException whose Data holds "Unauthorized" and
        /// "UserAuthentication".
        /// </summary>
        public async Task<(bool, Exception)> ConnectAsync(BSConnectionType a_type,
            (string Host, int Port, BSAuthentication Authentication, BSConnectionFlags Flags) a_pbx,
            (string Host, int Port, string User, string Password)? a_proxy, string a_uriPrefix, IPAddress a_localIP,
            int a_pagingMaxCount, int a_connectionLimit)
        {
            // Every failure, including the argument checks below, comes back as (false, exception)
            // rather than being thrown.
            try
            {
                // Drops any earlier channel, handlers, subscriptions and pending events before the
                // new settings are stored.
                await DisconnectAsync().ConfigureAwait(false);
                // A null scheme means the connection type has no mapping, which is reported as not
                // supported.
                var schema = a_type.ToSchema() ?? throw new NotSupportedException($"Connection type {a_type} is not supported");
                if (string.IsNullOrWhiteSpace(a_pbx.Host))
                    throw new ArgumentException("BSConnectionHost is empty");
                if (BSAuthentication.IsNullOrEmpty(a_pbx.Authentication))
                    throw new ArgumentException("BSAuthenticationName is empty");
                // A port of 0 or less falls back to the connection type's default port.
                var port = a_pbx.Port > 0 ? a_pbx.Port : a_type.DefaultPort();
                // A prefix of " my.prefix " is trimmed to "my.prefix", which makes the actions
                // path "my.prefix.xsi-actions/v2.0/"; a blank prefix gives the default paths.
                var prefix = string.IsNullOrWhiteSpace(a_uriPrefix) ? "com.broadsoft" : a_uriPrefix.Trim();
                lock (m_lock)
                {
                    Pbx = (a_pbx.Host, port, a_pbx.Authentication, a_pbx.Flags);
                    PagingMaxCount = a_pagingMaxCount;
                    m_proxy = a_proxy;
                    m_baseAddress = new Uri($"{schema}://{a_pbx.Host}:{port}/");
                    m_actionsPath = $"{prefix}.xsi-actions/v2.0/";
                    m_eventsPath = $"{prefix}.xsi-events/v2.0/";
                }
                // ServicePointManager keeps one ServicePoint per address for the whole process, so
                // these settings reach every request to this base address; a limit of 0 or less
                // leaves the existing limit as it is.
                var sp = ServicePointManager.FindServicePoint(m_baseAddress);
                if (a_connectionLimit > 0)
                    sp.ConnectionLimit = a_connectionLimit;
                // Any and None mean no binding; any other address binds outgoing sockets to it
                // with port 0, letting the OS choose the port.
                if (a_localIP != null && !a_localIP.Equals(IPAddress.Any) && !a_localIP.Equals(IPAddress.None))
                    sp.BindIPEndPointDelegate = (s, remote, retry) => new IPEndPoint(a_localIP, 0);
                Trace.TRACE_Information(() => $"Connecting {m_baseAddress} prefix={prefix} user={a_pbx.Authentication.UserId}");

                // The pbx handler must exist before the check, which is sent through it;
                // CreateHandler blocks until the handler has connected.
                m_pbxHandler = CreateHandler(a_pbx.Authentication);

                // Credentials first: the event channel gives no answer to a wrong password but silence.
                var check = new BSOperationEmpty(this, BSMethod.GET, GetActionUri($"user/{BSParamName.userid.ToWildcard()}/profile"), new BSParams(BSParamName.userid, a_pbx.Authentication));
                await m_pbxHandler.ExecuteAsync(check).ConfigureAwait(false);
                // Only 401 and 403 count as a rejected password; any other HTTP status, 404
                // included, lets the connect go on.
                if (check.ResponseCode == HttpStatusCode.Unauthorized || check.ResponseCode == HttpStatusCode.Forbidden)
                {
                    var ex = new ApplicationException($"Unauthorized: {check}");
                    ex.Data["Unauthorized"] = true;
                    ex.Data["UserAuthentication"] = a_pbx.Authentication.Authentication;
                    return (false, ex);
                }
                // A code of 0, or one of 900 and up (outside the HTTP range), means no HTTP status
                // came back at all, which fails the connect.
                if ((int)check.ResponseCode >= 900 || check.ResponseCode == 0)
                    return (false, new ApplicationException($"Connect failed: {check.ResponseReason}"));

                // The channel client has no timeout and the ack client 30 seconds; both send the
                // pbx credentials.
                m_httpChannel = CreateHttpClient(a_pbx.Authentication, a_pbx.Flags, System.Threading.Timeout.InfiniteTimeSpan);
                m_httpAck = CreateHttpClient(a_pbx.Authentication, a_pbx.Flags, RequestTimeout);
                var channel = new BSChannelHttp(this, m_httpChannel, m_httpAck, Trace);
                // Completed by the channel's first Connected or Failed state; TrySetResult ignores
                // every later change.
                var connected = new TaskCompletionSource<BSConnectionState>();
                // Subscribed before channel.ConnectAsync so no early state change is missed; every
                // change is still passed on to HandleChannelStateChanged.
                channel.StateChanged += (s, e) =>
                {
                    if (e.Value.NewState == BSConnectionState.Connected || e.Value.NewState == BSConnectionState.Failed)
                        connected.TrySetResult(e.Value.NewState);
                    HandleChannelStateChanged(s, e);
                };
                channel.EventReceived += HandleChannelEvent;
                // Set before connecting because HandleChannelStateChanged drops any state change
                // whose sender is not the current m_channel.
                m_channel = channel;
                await channel.ConnectAsync().ConfigureAwait(false);
                // If the channel reports Failed after 3 seconds, connected.Task wins with Failed
                // and false is returned; if it reports nothing within 10 seconds, the delay wins.
                var done = await Task.WhenAny(connected.Task, Task.Delay(ChannelConnectTimeout)).ConfigureAwait(false);
                if (done != connected.Task || connected.Task.Result != BSConnectionState.Connected)
                    return (false, new ApplicationException("Event channel not connected"));
                Trace.TRACE_Information(() => $"Connected, channel={channel.ChannelId}");
                return (true, null);
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(ex);
                return (false, ex);
            }
        }

        public async Task DisconnectAsync()
        {
            BSChannelHttp channel;
            List<BSHandlerHttpAuthentication> handlers;
            // Fields are taken and cleared under the lock, so later callers find nothing connected
            // at once; the awaits run after the lock is released, since a lock cannot span an
            // await.
            lock (m_lock)
            {
                channel = m_channel;
                m_channel = null;
                handlers = m_handlers.ToList();
                m_handlers.Clear();
                m_pbxHandler = null;
            }
            // The channel is closed before the handlers, so nothing more arrives on it while their
            // connections shut down.
            if (channel != null)
            {
                await channel.DisconnectAsync().ConfigureAwait(false);
                channel.Dispose();
            }
            foreach (var h in handlers)
            {
                await h.DisconnectAsync().ConfigureAwait(false);
                h.Dispose();
            }
            m_httpChannel.SafeDispose();
            m_httpAck.SafeDispose();
            m_httpChannel = m_httpAck = null;
            // Registered subscriptions are forgotten without being told; held events are dropped
            // without a 481 answer.
            m_subscriptions.Clear();
            lock (m_pendingEvents) m_pendingEvents.Clear();
            SetState(BSConnectionState.Disconnected);
        }

        public void Dispose()
        {
            // Waits at most 5 seconds; a failure arrives wrapped by Wait in an AggregateException
            // and is only traced.
            try { DisconnectAsync().Wait(TimeSpan.FromSeconds(5)); }
            catch (Exception ex) { Trace.TRACE_Error(ex); }
        }

        private void HandleChannelStateChanged(object sender, EventArgs<(BSConnectionState NewState, BSConnectionState OldState)> e)
        {
            // Ignores changes from a channel that is no longer current, such as one
            // DisconnectAsync has already detached.
            if (!ReferenceEquals(sender, m_channel))
                return;
            SetState(e.Value.NewState);
        }

        private void SetState(BSConnectionState a_state)
        {
            // Exchange returns the value it replaced, so a repeated state raises no event and each
            // real change is reported with its true predecessor.
            var old = (BSConnectionState)System.Threading.Interlocked.Exchange(ref m_state, a_state);
            if (old == a_state)
                return;
            Trace.TRACE_Information(() => $"State {old} -> {a_state}");
            StateChanged.SafeInvoke(this, new EventArgs<(BSConnectionState, BSConnectionState)>((a_state, old)));
        }
        #endregion

        #region http
        private HttpClient CreateHttpClient(BSAuthentication a_auth, BSConnectionFlags a_flags, TimeSpan a_timeout)
        {
            // PreAuthenticate and the Basic header set below let requests carry credentials
            // without waiting for a challenge.
            var handler = new HttpClientHandler { AllowAutoRedirect = true, PreAuthenticate = true };
            var proxy = m_proxy;
            if (proxy.HasValue && !string.IsNullOrWhiteSpace(proxy.Value.Host))
            {
                handler.UseProxy = true;
                // Proxy credentials are attached only when a proxy user name is given.
                handler.Proxy = new WebProxy(proxy.Value.Host, proxy.Value.Port)
                {
                    Credentials = string.IsNullOrEmpty(proxy.Value.User) ? null : new NetworkCredential(proxy.Value.User, proxy.Value.Password)
                };
            }
            // disposeHandler is true, so disposing the client also disposes its handler.
            var client = new HttpClient(handler, true) { BaseAddress = m_baseAddress, Timeout = a_timeout };
            client.DefaultRequestHeaders.Authorization = BasicHeader(a_auth);
            if (a_flags.HasFlag(BSConnectionFlags.EnableTransferEncodingChunked))
                client.DefaultRequestHeaders.TransferEncodingChunked = true;
            return client;
        }

        /// <summary>
        /// For user "u" and password "p" this encodes the UTF-8 bytes of "u:p" as Base64, giving
        /// "Basic dTpw".
        /// </summary>
        private static AuthenticationHeaderValue BasicHeader(BSAuthentication a_auth)
            => new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{a_auth.UserId}:{a_auth.Password}")));

        /// <summary>Builds the client of a handler anew whenever its credentials changed.</summary>
        private Tuple<HttpClient, (HttpClientHandler, NetworkCredential, AuthenticationHeaderValue)> InitHttpClient(HttpClient a_old,
            (HttpClientHandler, NetworkCredential, AuthenticationHeaderValue) a_oldData, BSAuthentication a_auth, BSConnectionFlags a_flags)
        {
            // The old client is disposed first; the returned credential and header let the handler
            // see later whether the credentials changed, and the handler slot is returned null.
            a_old.SafeDispose();
            var client = CreateHttpClient(a_auth, a_flags, RequestTimeout);
            return Tuple.Create(client, ((HttpClientHandler)null, new NetworkCredential(a_auth.UserId, a_auth.Password), client.DefaultRequestHeaders.Authorization));
        }

        private BSHandlerHttpAuthentication CreateHandler(BSAuthentication a_auth)
        {
            // Blocks until the handler has connected; when GetHandler calls it, this happens under
            // m_lock, so other GetHandler calls wait meanwhile.
            var handler = new BSHandlerHttpAuthentication(this, a_auth, InitHttpClient, Trace);
            handler.ConnectAsync().Wait();
            lock (m_lock) m_handlers.Add(handler);
            return handler;
        }

        /// <summary>A line user with its own password gets its own handler; else the pbx's credentials are used.</summary>
        private BSHandler GetHandler(BSAuthentication a_auth)
        {
            var pbx = m_pbxHandler;
            // The pbx handler serves null authentication, authentication without its own password,
            // and the pbx's own authentication instance; an equal but separate object still gets
            // its own handler, and before any connect this returns null.
            if (a_auth == null || !a_auth.IsPasswordUsed || pbx == null || ReferenceEquals(a_auth, Pbx.Authentication))
                return pbx;
            lock (m_lock)
                return m_userHandlers.GetValue(a_auth, CreateHandler);
        }

        /// <summary>
        /// The public entry always sends with the pbx credentials.
        /// </summary>
        public Task<bool> ExecuteAsync(BSOperation a_operation) => ExecuteAsync(null, a_operation);

        private async Task<bool> ExecuteAsync(BSAuthentication a_auth, BSOperation a_operation)
        {
            var handler = GetHandler(a_auth);
            // Null only when no pbx handler exists; the operation carries the error and false is
            // returned without any request.
            if (handler == null)
            {
                a_operation.TrySetError("Not connected");
                return false;
            }
            return await handler.ExecuteAsync(a_operation).ConfigureAwait(false);
        }

        /// <summary>Sends through the event channel's own connection.</summary>
        public Task<bool> ExecuteChannelAsync(BSOperation a_operation)
        {
            // Read once, so a disconnect running meanwhile cannot null it between the check and
            // the call.
            var channel = m_channel;
            if (channel == null)
            {
                a_operation.TrySetError("Channel not connected");
                return Task.FromResult(false);
            }
            return channel.ExecuteAsync(a_operation);
        }

        /// <summary>
        /// Both event URI builders prepend the same events path; neither checks its input.
        /// </summary>
        public string GetEventUri(string a_relative) => m_eventsPath + a_relative;
        public string GetEventChannelUri(string a_relative) => m_eventsPath + a_relative;
        private string GetActionUri(string a_relative) => m_actionsPath + a_relative;
        #endregion

        #region subscriptions
        /// <summary>
        /// channelSetId is null when no channel exists.
        /// </summary>
        public BS.Subscription PrepareSubscription() => new BS.Subscription
        {
            channelSetId = m_channel?.ChannelSetId,
            applicationId = ApplicationId,
        };

        /// <summary>Registers a subscription by its id; returns the events that came for it before.</summary>
        public List<EventArgs<BSEvent>> AddSubscription(BSSubscription a_subscription)
        {
            // A null subscription or id registers nothing and returns null; a second subscription
            // with the same id replaces the first.
            if (a_subscription?.SubscriptionId == null)
                return null;
            m_subscriptions[a_subscription.SubscriptionId] = a_subscription;
            lock (m_pendingEvents)
            {
                // Taking the list out here is what makes the held events' timers find nothing and
                // skip their 481 answer; the caller receives those events instead.
                if (m_pendingEvents.TryGetValue(a_subscription.SubscriptionId, out var list))
                {
                    m_pendingEvents.Remove(a_subscription.SubscriptionId);
                    return list;
                }
            }
            return null;
        }

        public void RemoveSubscription(BSSubscription a_subscription)
        {
            var id = a_subscription?.SubscriptionId;
            // Removes only the stored instance, so cleanup of an older subscription cannot remove
            // a newer one that reused the id.
            if (id != null && m_subscriptions.TryGetValue(id, out var current) && ReferenceEquals(current, a_subscription))
                m_subscriptions.TryRemove(id, out _);
        }

        /// <summary>
        /// Hands an event to its subscription. An event that comes before its subscription is registered is
        /// kept a short while; unclaimed, or refused, it is answered 481.
        /// </summary>
        private void HandleChannelEvent(object sender, EventArgs<BSEvent> e)
        {
            // A null id becomes the empty string so it can key both dictionaries.
            var id = e.Value.SubscriptionId ?? string.Empty;
            if (m_subscriptions.TryGetValue(id, out var subscription))
            {
                // A subscription that refuses the event has it answered 481.
                if (!subscription.RaiseEvent(e))
                    e.Value.TrySetResponse(481);
                return;
            }
            lock (m_pendingEvents)
            {
                if (!m_pendingEvents.TryGetValue(id, out var list))
                    m_pendingEvents[id] = list = new List<EventArgs<BSEvent>>();
                list.Add(e);
            }
            // One timer per held event: at 2 seconds it takes the event back out if it is still
            // there.
            Task.Delay(PendingEventTimeout).ContinueWith(_ =>
            {
                bool unclaimed;
                lock (m_pendingEvents)
                {
                    // Event held at 0 s, subscription added at 1 s: AddSubscription has taken the
                    // list, so at 2 s TryGetValue fails and no 481 is sent.
                    unclaimed = m_pendingEvents.TryGetValue(id, out var list) && list.Remove(e);
                    if (unclaimed && list.Count == 0)
                        m_pendingEvents.Remove(id);
                }
                if (unclaimed)
                {
                    Trace.TRACE_Warning(() => $"Event {e.Value} for unknown subscription {id}");
                    e.Value.TrySetResponse(481);
                }
            }).Forget();
        }
        #endregion

        #region actions
        /// <summary>
        /// These helpers pair wildcard names in a URI with their values in BSParams; both must name
        /// the same parameters.
        /// </summary>
        private static BSParams User(BSAuthentication a_auth) => new BSParams(BSParamName.userid, a_auth);
        private static BSParams UserCall(BSAuthentication a_auth, string a_callId) => new BSParams(BSParamName.userid, a_auth, BSParamName.callid, a_callId);
        private static string UserUri(string a_rest) => $"user/{BSParamName.userid.ToWildcard()}/{a_rest}";
        /// <summary>
        /// CallUri("hold") gives "user/{userid wildcard}/calls/{callid wildcard}/hold", and
        /// CallUri() stops after the call id with no trailing slash.
        /// </summary>
        private static string CallUri(string a_rest = null) => UserUri($"calls/{BSParamName.callid.ToWildcard()}" + (a_rest == null ? string.Empty : "/" + a_rest));

        private async Task<(bool, BSOperation)> SendAsync(BSAuthentication a_auth, BSMethod a_method, string a_uri, BSParams a_params)
        {
            // The operation is returned as well, so a caller can read its response code and reason
            // after a failure.
            var op = new BSOperationEmpty(this, a_method, GetActionUri(a_uri), a_params);
            var ok = await ExecuteAsync(a_auth, op).ConfigureAwait(false);
            return (ok, op);
        }

        private async Task<(bool, BSOperation)> SendAsync<TRequest>(BSAuthentication a_auth, BSMethod a_method, string a_uri, BSParams a_params, TRequest a_request) where TRequest : class
        {
            var op = new BSOperationSet<TRequest>(this, a_method, GetActionUri(a_uri), a_params, a_request);
            var ok = await ExecuteAsync(a_auth, op).ConfigureAwait(false);
            return (ok, op);
        }

        private async Task<(TResponse, BSOperation)> QueryAsync<TResponse>(BSAuthentication a_auth, BSMethod a_method, string a_uri, BSParams a_params) where TResponse : class
        {
            var op = new BSOperationGet<TResponse>(this, a_method, GetActionUri(a_uri), a_params);
            var ok = await ExecuteAsync(a_auth, op).ConfigureAwait(false);
            // A response is returned only when the operation succeeded; the operation is returned
            // either way.
            return (ok ? op.Response : null, op);
        }

        public Task<(BS.CallStartInfo call, BSOperation op)> MakeCallAsync(BSAuthentication a_auth, string a_address)
            => QueryAsync<BS.CallStartInfo>(a_auth, BSMethod.POST, UserUri("calls/new?" + BSParamName.address.ToWildcardQuery()), new BSParams(BSParamName.userid, a_auth, BSParamName.address, a_address));

        /// <summary>Takes over the alerting call of another user; the new call is returned as a BS.Call.</summary>
        public async Task<(BS.Call call, BSOperation op)> DirectedPickupCallAsync(BSAuthentication a_auth, string a_address)
        {
            var (info, op) = await QueryAsync<BS.CallStartInfo>(a_auth, BSMethod.POST, UserUri("calls/directedpickup?" + BSParamName.address.ToWildcardQuery()), new BSParams(BSParamName.userid, a_auth, BSParamName.address, a_address)).ConfigureAwait(false);
            // Only callId and extTrackingId are set on the new call; its other fields stay empty.
            return (info == null ? null : new BS.Call { callId = info.callId, extTrackingId = info.externalTrackingId }, op);
        }

        public Task<(bool isOk, BSOperation op)> AnswerCallAsync(BSAuthentication a_auth, string a_callId)
            => SendAsync(a_auth, BSMethod.PUT, CallUri("talk"), UserCall(a_auth, a_callId));

        /// <summary>Releases a call; a_reject declines an alerting call (with a reason such as "Busy").</summary>
        public Task<(bool isOk, BSOperation op)> DropCallAsync(BSAuthentication a_auth, string a_callId, bool a_reject = false, string a_reason = null)
        {
            // A plain release is a DELETE on the call; a decline adds decline=true and, when a
            // reason is given, declineReason.
            if (!a_reject)
                return SendAsync(a_auth, BSMethod.DELETE, CallUri(), UserCall(a_auth, a_callId));
            var p = UserCall(a_auth, a_callId);
            p.AddOrReplace(BSParamName.decline, "true");
            // With a reason "Busy" the query holds both the decline and the declineReason
            // wildcards, joined by "&".
            var uri = CallUri() + "?" + BSParamName.decline.ToWildcardQuery();
            if (!string.IsNullOrEmpty(a_reason))
            {
                p.AddOrReplace(BSParamName.declineReason, a_reason);
                uri += "&" + BSParamName.declineReason.ToWildcardQuery();
            }
            return SendAsync(a_auth, BSMethod.DELETE, uri, p);
        }

        public Task<(bool isOk, BSOperation op)> DialDigitsAsync(BSAuthentication a_auth, string a_callId, string a_digits)
        {
            var p = UserCall(a_auth, a_callId);
            // The digits go into the query through the playdtmf wildcard.
            p.AddOrReplace(BSParamName.playdtmf, a_digits);
            return SendAsync(a_auth, BSMethod.PUT, CallUri("transmitdtmf?" + BSParamName.playdtmf.ToWildcardQuery()), p);
        }

        public Task<(bool isOk, BSOperation op)> HoldCallAsync(BSAuthentication a_auth, string a_callId)
            => SendAsync(a_auth, BSMethod.PUT, CallUri("hold"), UserCall(a_auth, a_callId));

        public Task<(bool isOk, BSOperation op)> UnholdCallAsync(BSAuthentication a_auth, string a_callId)
            => SendAsync(a_auth, BSMethod.PUT, CallUri("talk"), UserCall(a_auth, a_callId));

        public Task<(bool isOk, BSOperation op)> ReconnectCallAsync(BSAuthentication a_auth, string a_callId)
            => SendAsync(a_auth, BSMethod.PUT, CallUri("reconnect"), UserCall(a_auth, a_callId));

        private Task<(bool isOk, BSOperation op)> TransferAsync(BSAuthentication a_auth, string a_kind, string a_callId, string a_address)
        {
            var p = UserCall(a_auth, a_callId);
            // Only null leaves the address out; an empty string still adds the address query.
            if (a_address == null)
                return SendAsync(a_auth, BSMethod.PUT, CallUri(a_kind), p);
            p.AddOrReplace(BSParamName.address, a_address);
            return SendAsync(a_auth, BSMethod.PUT, CallUri(a_kind + "?" + BSParamName.address.ToWildcardQuery()), p);
        }

        public Task<(bool isOk, BSOperation op)> BlindTransferAsync(BSAuthentication a_auth, string a_callId, string a_address)
            => TransferAsync(a_auth, "blindtransfer", a_callId, a_address);

        public Task<(bool isOk, BSOperation op)> MuteTransferAsync(BSAuthentication a_auth, string a_callId, string a_address)
            => TransferAsync(a_auth, "mutetransfer", a_callId, a_address);

        public Task<(bool isOk, BSOperation op)> VoiceMailTransferAsync(BSAuthentication a_auth, string a_callId, string a_address)
            => TransferAsync(a_auth, "vmtransfer", a_callId, a_address);

        /// <summary>Connects the two calls and leaves them (transfer after consultation).</summary>
        public Task<(bool isOk, BSOperation op)> ConsultionTransferAsync(BSAuthentication a_auth, string a_callId1, string a_callId2)
            => SendAsync(a_auth, BSMethod.PUT, UserUri($"calls/{BSParamName.callid1.ToWildcard()}/consulttransfer/{BSParamName.callid2.ToWildcard()}"),
                new BSParams(BSParamName.userid, a_auth, BSParamName.callid1, a_callId1, BSParamName.callid2, a_callId2));

        /// <summary>
        /// Builds the conference body with state Active and one participant per call id, in the
        /// given order.
        /// </summary>
        private static BS.Conference Participants(params string[] a_callIds) => new BS.Conference
        {
            state = BS.ConferenceState.Active,
            conferenceParticipantList = a_callIds.Select(x => new BS.ConferenceParticipant { callId = x }).ToArray(),
        };

        public Task<(bool isOk, BSOperation op)> ConsultionConferenceAsync(BSAuthentication a_auth, string a_callId1, string a_callId2)
            => SendAsync(a_auth, BSMethod.POST, UserUri("calls/conference"), User(a_auth), Participants(a_callId1, a_callId2));

        public Task<(bool isOk, BSOperation op)> ConferenceAddCallAsync(BSAuthentication a_auth, string a_callId)
            => SendAsync(a_auth, BSMethod.PUT, UserUri("calls/conference"), User(a_auth), Participants(a_callId));

        public Task<(bool isOk, BSOperation op)> HoldConferenceAsync(BSAuthentication a_auth)
            => SendAsync(a_auth, BSMethod.PUT, UserUri("calls/conference/hold"), User(a_auth));

        public Task<(bool isOk, BSOperation op)> UnholdConferenceAsync(BSAuthentication a_auth)
            => SendAsync(a_auth, BSMethod.PUT, UserUri("calls/conference/talk"), User(a_auth));

        public Task<(bool isOk, BSOperation op)> DropConferenceAsync(BSAuthentication a_auth)
            => SendAsync(a_auth, BSMethod.DELETE, UserUri("calls/conference"), User(a_auth));

        public Task<(bool success, BSOperation op)> SetDoNotDisturbAsync(BSAuthentication a_auth, bool a_active)
            => SendAsync(a_auth, BSMethod.PUT, UserUri("services/donotdisturb"), User(a_auth), new BS.DoNotDisturbInfo { active = a_active, activeSpecified = true });

        public Task<(bool success, BSOperation op)> SetCallForwardingAlwaysAsync(BSAuthentication a_auth, bool a_active, string a_number = null)
            => SendAsync(a_auth, BSMethod.PUT, UserUri("services/callforwardingalways"), User(a_auth), new BS.CallForwardingAlwaysInfo
            {
                active = a_active,
                activeSpecified = true,
                forwardToPhoneNumber = string.IsNullOrEmpty(a_number) ? null : new BS.Address { Value = a_number },
            });

        public Task<(BS.VoiceMessaging vm, BSOperation op)> GetVoiceMessagingAsync(BSAuthentication a_auth)
            => QueryAsync<BS.VoiceMessaging>(a_auth, BSMethod.GET, UserUri("services/voicemessaging"), User(a_auth));

        /// <summary>Turns "always redirect to voice mail" on or off, keeping the other settings of a_current.</summary>
        public Task<(bool success, BSOperation op)> SetVoiceMailForwardingAsync(BSAuthentication a_auth, bool a_enable, BS.VoiceMessaging a_current)
        {
            // A given a_current is changed in place, so the caller's object afterwards shows the
            // new redirect setting.
            var vm = a_current ?? new BS.VoiceMessaging();
            vm.alwaysRedirectToVoiceMail = a_enable;
            vm.alwaysRedirectToVoiceMailSpecified = true;
            return SendAsync(a_auth, BSMethod.PUT, UserUri("services/voicemessaging"), User(a_auth), vm);
        }

        public Task<(BS.Services ret, BSOperation soap)> GetUserServicesAsync(BSAuthentication a_auth)
            => QueryAsync<BS.Services>(a_auth, BSMethod.GET, UserUri("services"), User(a_auth));

        /// <summary>Looks a number up in the enterprise directory, as the given (enterprise) user.</summary>
        public Task<(BS.Enterprise, BSOperation)> GetEnterprisUsersAsync(string a_enterpriseUserName, string a_number)
            => QueryAsync<BS.Enterprise>(null, BSMethod.GET,
                UserUri($"directories/enterprise?{BSParamName.number.ToWildcardQuery()}&{BSParamName.results.ToWildcardQuery()}"),
                new BSParams(BSParamName.userid, a_enterpriseUserName, BSParamName.number, a_number, BSParamName.results, PagingMaxCount));
        #endregion
    }
}
