/*
 * Keeps a long-lived HTTP event channel open and turns what arrives on it into channel state
 * changes and raised events. ConnectAsync posts a channel request under m_lockConnect, keeps the
 * response body open as a stream, and starts ReceiveEvents on the thread pool to read it. While
 * connecting, ReceiveEvents decodes the first reply as a channel, which sets ChannelId and the
 * Connected state and starts the Heartbeat and KeepAlive loops; after that, every chunk read goes
 * to RaiseEvent. DisconnectAsync deletes the channel, cancels the request, waits a bounded time
 * for the reader to end, then releases the response, the stream and the token. m_disconnecting
 * tells the reader and both loops that an end of stream or a termination is expected.
 */
namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    using System;
    using System.Diagnostics;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using CALBEREL.Atlas.Telephony.PBX.Extensions;
    using CALBEREL.Atlas.Telephony.PBX.Tasks;
    using CALBEREL.Atlas.Telephony.PBX.Tasks.Extensions;

    internal sealed class BSChannelHttp : BSChannel, IDisposable
    {
        /// <summary>
        /// Carries the streamed channel POST; it is shared and never disposed here, so only this
        /// channel's token is cancelled on disconnect.
        /// </summary>
        private readonly HttpClient m_httpClient;
        /// <summary>
        /// Wraps the second shared client; ExecuteAsync sends operations through it, and it is
        /// connected and disconnected together with the channel.
        /// </summary>
        private readonly BSHandlerHttp m_httpClientAck;
        /// <summary>
        /// Serializes connect and disconnect so that the response, the stream, the token and the
        /// receive task are swapped as one unit.
        /// </summary>
        private readonly TelAsyncLock m_lockConnect = new TelAsyncLock();
        private bool m_disposed;
        private HttpResponseMessage m_response;
        /// <summary>
        /// ReceiveEvents rereads this field on every pass and stops once it is null, so clearing it
        /// in DisconnectAsync ends the read loop.
        /// </summary>
        private System.IO.StreamReader m_responseStream;
        /// <summary>
        /// A new source is created for each connect; DisconnectAsync cancels it and then disposes
        /// it.
        /// </summary>
        private CancellationTokenSource m_cancel;
        private bool m_disconnecting;                               // Expected disconnect
        private bool m_reconnecting;                                // Connect() reconnecting for KeepAlive      
        /// <summary>
        /// Heartbeat and KeepAlive copy this task at start and wait on it, so they wake as soon as
        /// the reader ends.
        /// </summary>
        private Task m_taskReceiveEvents;
        private static readonly TimeSpan EmptyReadDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Size in chars of one read; each non-empty read is turned into one string and handled as
        /// one document, whether a channel reply or an event.
        /// </summary>
        private const int BufferCount = 10000;

        public BSChannelHttp(BSConnection a_connection, 
            HttpClient a_httpClientShared, 
            HttpClient a_httpClientAckShared, 
            ITelTrace a_trace = null) : 
            base(a_connection, a_trace)
        {
            // A null shared client is rejected here rather than failing later, on the first
            // connect.
            this.m_httpClient = a_httpClientShared ?? throw new ArgumentNullException(nameof(a_httpClientShared));
            this.m_httpClientAck = new BSHandlerHttp(a_connection, a_httpClientAckShared, this.Trace);
        }

        /// <summary>
        /// Only the first call does anything; later calls return at once because m_disposed is
        /// already set.
        /// </summary>
        public void Dispose()
        {
            if (!this.m_disposed)
            {
                this.m_disposed = true;
                // m_disposed is already set at this point, so a_checkDisposed must be false or the
                // disconnect would return at once. Wait(50) bounds how long Dispose blocks; a
                // disconnect that takes longer keeps running, and the lock and ack handler are
                // disposed once it ends.
                var disconnect = this.DisconnectAsync(a_checkDisposed: false);
                disconnect.Wait(50);
                disconnect.ContinueWith(_ =>
                {
                    this.m_lockConnect.SafeDispose();
                    this.m_httpClientAck.SafeDispose();
                }, TaskScheduler.Default);
            }
        }

        public override Task ConnectAsync()
        {
            return this.ConnectAsync(a_checkDisconnected: true);
        }

        public override Task DisconnectAsync()
        {
            return this.DisconnectAsync(a_checkDisposed: true);
        }

        /// <summary>
        /// Returns false without sending anything when the channel is not connected.
        /// </summary>
        public override Task<bool> ExecuteAsync(BSOperation a_operation)
        {
            if (!this.VerifyConnected(a_throw: false))
            {
                return Task.FromResult(false);
            }

            return this.m_httpClientAck.ExecuteAsync(a_operation);
        }

        /// <summary>
        /// Exceptions are traced and not rethrown, so the returned task completes either way and
        /// callers must read State to learn the outcome. An ObjectDisposedException thrown below is
        /// also caught and traced.
        /// </summary>
        private async Task ConnectAsync(bool a_checkDisconnected)
        {
            var setFailed = false;
            try
            {
                if (this.m_disposed)
                {
                    throw new ObjectDisposedException(this.GetType().ToString());
                }

                // The public path tears down any existing channel first; ReconnectAsync passes
                // false because it has already disconnected.
                if (a_checkDisconnected)
                {
                    await this.DisconnectAsync().ConfigureAwait(false);
                }

                using (await this.m_lockConnect.LockAsync().ConfigureAwait(false))
                {
                    // The state is checked again inside the lock, since another connect may have
                    // run between the disconnect above and taking the lock.
                    if (a_checkDisconnected && !this.State.IsDisconnected())
                    {
                        throw new InvalidOperationException("Invalid state. Disconnect first.");
                    }

                    await this.m_httpClientAck.ConnectAsync().ConfigureAwait(false);

                    this.SetState(BSConnectionState.Connecting);
                    // From here on, an exception sets Failed; earlier failures, such as the ack
                    // handler not connecting, leave the state as it was.
                    setFailed = true;
                    this.m_disconnecting = false;
                    this.ChannelId = null;

                    // The cast binds to TotalSeconds before the multiply, so a default of 3600 s
                    // would be sent as 360000; ReceiveEvents divides by 100 again when it reads
                    // the reply.
                    var channel = new BS.Channel
                    {
                        expires = (int)ChannelExpiresDefault.TotalSeconds * 100, expiresSpecified = true,
                        priority = 1, prioritySpecified = true,
                        weight = 50, weightSpecified = true,
                        channelSetId = this.ChannelSetId,
                        applicationId = this.Connection.ApplicationId
                    };

                    var uri = this.Connection.GetEventChannelUri("channel");
                    var xml = this.Connection.Coding.Encode(channel, !this.Trace.IsDebugLevel);
                    var request = new HttpRequestMessage(HttpMethod.Post, uri)
                    {
                        Content = new StringContent(xml, Encoding.UTF8, "application/xml")
                    };
                    this.m_cancel = new CancellationTokenSource();
                    // ResponseHeadersRead lets SendAsync complete once the headers arrive, so the
                    // body can be read while it keeps streaming.
                    var task = this.m_httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, this.m_cancel.Token);

                    this.Trace.TRACE_Verbose(() => $"CHN-OUT POST {this.m_httpClient.BaseAddress}{uri} pending: {xml}");

                    // A non-success status traces and sets the state to Failed, with no receive
                    // task started.
                    var response = await task.ConfigureAwait(false);
                    this.m_response = response;
                    if (this.m_response.StatusCode.IsSuccess())
                    {
                        var stream = await this.m_response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                        this.m_responseStream = new System.IO.StreamReader(stream);

                        this.Trace.TRACE_Information(() => "Connect success");

                        // The state stays Connecting here; only ReceiveEvents moves it to
                        // Connected, once the first channel reply has been decoded.
                        this.m_taskReceiveEvents = Task.Run(ReceiveEvents);
                    }
                    else
                    {
                        this.Trace.TRACE_Error(() => $"Connect failed: status={this.m_response.StatusCode}, reason={this.m_response.ReasonPhrase}");
                        this.SetState(BSConnectionState.Failed);
                    }
                }
            }
            catch (Exception e)
            {
                if (setFailed)
                {
                    this.SetState(BSConnectionState.Failed);
                }

                this.Trace.TRACE_Error(() => $"Connect failed: {e}");
            }
        }

        /// <summary>
        /// Dispose passes false so that the teardown still runs after m_disposed has been set.
        /// </summary>
        private async Task DisconnectAsync(bool a_checkDisposed)
        {
            if (this.m_disposed && a_checkDisposed)
            {
                return;
            }

            try
            {
                using (await this.m_lockConnect.LockAsync().ConfigureAwait(false))
                {
                    // Set before anything else, so that the end of stream caused below is taken as
                    // expected by ReceiveEvents, and so that the heartbeat and keep-alive loops
                    // stop.
                    this.m_disconnecting = true;

                    // The channel is deleted only when it is connected; otherwise only the local
                    // request and resources are torn down.
                    if (this.VerifyConnected(a_throw: false))
                    {
                        // A failed delete throws into the catch below, which sets Failed and skips
                        // the rest of the teardown.
                        if (!await this.DeleteAsync().ConfigureAwait(false))
                        {
                            throw new ApplicationException("Deleting channel failed.");
                        }

                        // Receive 'Channel IDLE' heartbeat
                        await Task.WhenAny(this.m_taskReceiveEvents.GetTaskOrCompleted(), Task.Delay(DisconnectTimeout)).ConfigureAwait(false);
                    }

                    // Cancelling the token ends this channel's own request only; the other
                    // requests on the shared client go on.
                    this.m_cancel?.Cancel();

                    // Receive 'Channel 404' heartbeat 
                    await Task.WhenAny(this.m_taskReceiveEvents.GetTaskOrCompleted(), Task.Delay(DisconnectTimeout)).ConfigureAwait(false);

                    // The ack handler is disconnected only after the reader has ended or timed
                    // out.
                    await this.m_httpClientAck.DisconnectAsync().ConfigureAwait(false);

                    this.m_responseStream.SafeDispose();
                    this.m_responseStream = null;
                    this.m_response.SafeDispose();
                    this.m_response = null;
                    this.m_cancel.SafeDispose();
                    this.m_cancel = null;
                    // Clearing the task makes a Heartbeat or KeepAlive that starts later log "Not
                    // started" only when no disconnect is under way.
                    this.m_taskReceiveEvents = null;

                    this.SetState(BSConnectionState.Disconnected);
                    this.Trace.TRACE_Always(() => "Disconnect success");
                }
            }
            catch (Exception e)
            {
                this.SetState(BSConnectionState.Failed);
                this.Trace.TRACE_Error(e);
            }
        }

        /// <summary>
        /// Runs only from Connected and when no disconnect is under way. Every state reported
        /// during the cycle is gathered into finalState, which is applied once at the end.
        /// </summary>
        private async Task ReconnectAsync()
        {
            if (this.State != BSConnectionState.Connected || this.m_disconnecting)
            {
                return;
            }

            var finalState = BSConnectionState.Connecting;

            try
            {
                // The callback records each state it is passed into finalState; the wait loop
                // below polls it for Connected.
                this.m_filerState = state =>
                {
                    finalState = state;
                    return true;
                };

                // Dispose may happen during this await, in which case the reconnect is abandoned.
                await this.DisconnectAsync(a_checkDisposed: true).ConfigureAwait(false);
                if (this.m_disposed)
                {
                    return;
                }

                await Task.Delay(10);
                // Makes ReceiveEvents decode the next chunk as a channel reply even if the state
                // is not Connecting.
                this.m_reconnecting = true;
                await this.ConnectAsync(a_checkDisconnected: false).ConfigureAwait(false);

                // Wait until settled or time-out
                var sw = Stopwatch.StartNew();
                // Polls every 10 ms for at most 2000 ms; if Connected is not recorded in that
                // time, the last recorded state is applied.
                while (sw.ElapsedMilliseconds < 2000)
                {
                    await Task.Delay(10);
                    if (finalState == BSConnectionState.Connected)
                    {
                        break;
                    }
                }

                sw.Stop();

            }
            catch
            {
                // Already Traced
            }
            finally
            {
                this.m_reconnecting = false;
                this.m_filerState = null;
                // Runs after the callback has been cleared, so this call sets the gathered state
                // directly.
                this.SetState(finalState);
            }
        }

        /// <summary>
        /// Called here by Heartbeat and KeepAlive after their retries run out; it is ignored during
        /// an expected disconnect or after dispose, and otherwise sets Failed.
        /// </summary>
        protected override void HandleChannelTerminated(string a_reason)
        {
            if (this.m_disconnecting || this.m_disposed)
            {
                return;
            }

            this.SetState(BSConnectionState.Failed);
            this.Trace.TRACE_Error(() => "Channel terminated unexpected: " + a_reason);
        }

        protected override void HandleHeartBeat()
        {
            base.HandleHeartBeat();
        }

        /// <summary>
        /// Runs on the thread pool until the stream is cleared, the stream ends, or a read throws;
        /// a thrown error sets Failed only when it was not expected.
        /// </summary>
        private async Task ReceiveEvents()
        {
            try
            {
                this.Trace.TRACE_Always(() => "Started");
                var buffer = new char[BufferCount];
                System.IO.StreamReader stream;
                while ((stream = this.m_responseStream) is object)
                {
                    var length = await stream.ReadAsync(buffer, 0, BufferCount).ConfigureAwait(false);
                    // A zero-length read that is not at the end of the stream is traced, and the
                    // reader then waits EmptyReadDelay (2 s) before reading again, instead of
                    // spinning.
                    if (length == 0)
                    {
                        if (stream.EndOfStream)
                        {
                            // An end of stream is normal only during a disconnect; otherwise it
                            // throws and reaches the catch below.
                            if (this.m_disconnecting)
                            {
                                break;
                            }
                            throw new ApplicationException("ResponseStream.EndOfStream.");
                        }

                        this.Trace.TRACE_Warning(() => "ResponseStream received length=0");

                        // Wait so as not to overload
                        await Task.Delay(EmptyReadDelay).ConfigureAwait(false);
                    }
                    else
                    {
                        var xml = new string(buffer, 0, length);
                        // Until Connected, or while reconnecting, a chunk is taken to be the
                        // channel reply carrying ChannelId; after that, chunks are raised as
                        // events.
                        if (this.State.IsConnecting() || this.m_reconnecting)
                        {
                            // Wait for 'ChannelId'
                            var channel = this.Connection.Coding.Decode<BS.Channel>(xml, false);
                            if (channel == null)
                            {
                                // Empty channel
                                this.Trace.TRACE_Warning(() => $"CHN-IN: Unexpected event while connecting: {xml}");
                            }
                            else
                            {
                                if (this.Trace.IsDebugLevel)
                                {
                                    this.Trace.TRACE_Verbose(() => "Channel-IN: " + (this.Connection.Coding.Encode(channel, false, false) ?? xml));
                                }
                                else
                                {
                                    this.Trace.TRACE_Verbose(() => "Channel-IN: " + xml);
                                }

                                this.ChannelId = channel.channelId;
                                this.SetState(BSConnectionState.Connected);

                                // Integer division drops fractions, so 360000 gives 3600 s, and
                                // 150 gives 1 s. Without the field, ChannelExpiresDefault is used.
                                var expires = channel.expiresSpecified ? TimeSpan.FromSeconds(channel.expires / 100) : ChannelExpiresDefault;

                                this.Trace.TRACE_Information(() => $"Channel connected: ChannelId={this.ChannelId}, expires={expires.TotalSeconds} s");

                                // Both are started without being awaited and run alongside this
                                // reader; each ends when the state leaves connected or connecting,
                                // a disconnect starts, or this task completes.
                                this.Heartbeat();
                                this.KeepAlive(expires);
                            }
                        }
                        else
                        {
                            this.RaiseEvent(xml);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // A failure during an expected disconnect, or after the state has already left
                // connected and connecting, is only traced.
                if ((!this.m_disconnecting) && this.State.IsConnectedOrConnecting())
                {
                    // Connection failure
                    this.SetState(BSConnectionState.Failed);
                }

                this.Trace.TRACE_Error(e);
            }

            this.Trace.TRACE_Always(() => "Finished");
        }

        /// <summary>
        /// Started by ReceiveEvents without being awaited, so every exception is caught here,
        /// because none can reach a caller.
        /// </summary>
        private async void Heartbeat()
        {
            try
            {
                var taskReceiveEvents = this.m_taskReceiveEvents;
                if (taskReceiveEvents == null)
                {
                    if (!this.m_disconnecting)
                    {
                        this.Trace.TRACE_Error(() => "Not started: taskReceiveEvents=null");
                    }
                    return;
                }

                // Heartbeat 
                var cycle = TimeSpan.FromSeconds(ChannelEventTimeoutDefault.TotalSeconds * 0.4);

                // The cycle is 40% of ChannelEventTimeoutDefault; for example, 60 s gives 24 s.
                this.Trace.TRACE_Information(() => $"Started with cycle-time {cycle.TotalSeconds} s");

                var failed = 0;
                while ((this.State.IsConnectedOrConnecting()) && (!this.m_disconnecting) && (!taskReceiveEvents?.IsCompleted ?? false))
                {
                    if (!await this.SendHeartbeatAsync().ConfigureAwait(false))
                    {
                        // The counter is reset after a success, so the fourth failure in a row
                        // terminates the channel.
                        if (failed++ < 3)
                        {
                            this.Trace.TRACE_Warning(() => $"Failed retry={failed}");
                            // Waiting on the receive task as well ends the retry delay early if
                            // the stream closes.
                            await Task.WhenAny(Task.Delay(HeartbeatFailedRetry), taskReceiveEvents).ConfigureAwait(false);
                            continue;
                        }

                        this.HandleChannelTerminated("Heartbeat failed");
                        break;
                    }

                    failed = 0;
                    // On success, the next heartbeat comes after a full cycle, or sooner if the
                    // receive task completes.
                    await Task.WhenAny(Task.Delay(cycle), taskReceiveEvents).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                this.Trace.TRACE_Error(e);
            }

            this.Trace.TRACE_Information("Finished");
        }

        /// <summary>
        /// Renews the channel at half of its expiry and adopts the expiry each renewal returns;
        /// exceptions end here, as it is not awaited.
        /// </summary>
        private async void KeepAlive(TimeSpan a_expires)
        {
            try
            {
                var taskReceiveEvents = this.m_taskReceiveEvents;
                if (taskReceiveEvents == null)
                {
                    if (!this.m_disconnecting)
                    {
                        this.Trace.TRACE_Error(() => "Not started: taskReceiveEvents=null");
                    }
                    return;
                }

                // Keep alive 
                var cycle = TimeSpan.FromSeconds(a_expires.TotalSeconds * 0.5);

                this.Trace.TRACE_Information(() => $"Started with cycle-time {cycle.TotalSeconds} s");

                var failed = 0;
                while ((this.State.IsConnectedOrConnecting()) && (!this.m_disconnecting) && (!taskReceiveEvents?.IsCompleted ?? false))
                {
                    // If the receive task finishes before the delay, the loop ends without
                    // renewing.
                    var restart = await Task.WhenAny(Task.Delay(cycle), taskReceiveEvents).ConfigureAwait(false);
                    if (restart == taskReceiveEvents)
                    {
                        break;
                    }

                    // A null result means the update failed; otherwise it holds the new expiry.
                    var expires = await this.UpdateAsync().ConfigureAwait(false);
                    if (expires == null)
                    {
                        // A failed update is retried after KeepAliveFailedRetry and not the full
                        // cycle. As with the heartbeat, the fourth failure in a row terminates the
                        // channel.
                        if (failed++ < 3)
                        {
                            this.Trace.TRACE_Warning(() => $"Failed retry={failed}");
                            // The shorter retry interval stays in force until an update succeeds.
                            cycle = BSChannel.KeepAliveFailedRetry;
                            continue;
                        }

                        this.HandleChannelTerminated("KeepAlive failed");
                        break;
                    }

                    failed = 0;
                    // The next cycle follows the returned expiry; for example, 600 s gives 300 s.
                    cycle = TimeSpan.FromSeconds(expires.Value.TotalSeconds * 0.5);
                    this.Trace.TRACE_Information(() => $"Continue with cycle-time {cycle.TotalSeconds} s");
                }
            }
            catch (Exception e)
            {
                this.Trace.TRACE_Error(e);
            }

            this.Trace.TRACE_Information("Finished");
        }
    }
}
