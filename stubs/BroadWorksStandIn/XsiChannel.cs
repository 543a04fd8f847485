// Part of the BroadWorks XSI stand-in: one event channel, a held-open chunked HTTP response.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BroadWorksStandIn
{
    /// <summary>
    /// Sends the channel's documents, one per chunk. After an event the next document waits for the event's
    /// response (POST channel/eventresponse), at most AckTimeout, as an XSI server does.
    /// </summary>
    public sealed class XsiChannel
    {
        public static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(5);

        private readonly ConcurrentQueue<(string xml, string eventId)> m_queue = new ConcurrentQueue<(string, string)>();
        private readonly SemaphoreSlim m_signal = new SemaphoreSlim(0);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<int>> m_acks = new ConcurrentDictionary<string, TaskCompletionSource<int>>();
        private volatile bool m_closed;

        public XsiChannel(string a_id, string a_setId, string a_applicationId, int a_expires, string a_firstDocument)
        {
            Id = a_id;
            SetId = a_setId;
            ApplicationId = a_applicationId;
            // Expires is only stored and echoed back. The channel is never closed when that time
            // runs out, whereas a real XSI server ends a channel that is not refreshed before it
            // expires.
            Expires = a_expires;
            Enqueue(a_firstDocument, null);
        }

        public string Id { get; }
        public string SetId { get; }
        public string ApplicationId { get; }
        public int Expires { get; set; }
        public bool IsClosed => m_closed;
        public Action<string> Log { get; set; } = _ => { };

        public void Enqueue(string a_xml, string a_eventId)
        {
            if (m_closed)
                return;
            if (a_eventId != null)
                m_acks[a_eventId] = new TaskCompletionSource<int>();
            m_queue.Enqueue((a_xml, a_eventId));
            m_signal.Release();
        }

        /// <summary>The response to an event; false if the event is not one of this channel's.</summary>
        public bool Acknowledge(string a_eventId, int a_status)
        {
            if (a_eventId == null || !m_acks.TryRemove(a_eventId, out var tcs))
                return false;
            tcs.TrySetResult(a_status);
            return true;
        }

        public void Close()
        {
            m_closed = true;
            m_signal.Release();
        }

        public async Task RunAsync(Stream a_stream, CancellationToken a_stop)
        {
            try
            {
                while (!a_stop.IsCancellationRequested)
                {
                    await m_signal.WaitAsync(a_stop).ConfigureAwait(false);
                    if (!m_queue.TryDequeue(out var item))
                    {
                        if (m_closed)
                            break;
                        continue;
                    }
                    var bytes = Encoding.UTF8.GetBytes(item.xml);
                    var head = Encoding.ASCII.GetBytes(bytes.Length.ToString("X") + "\r\n");
                    await a_stream.WriteAsync(head, 0, head.Length, a_stop).ConfigureAwait(false);
                    await a_stream.WriteAsync(bytes, 0, bytes.Length, a_stop).ConfigureAwait(false);
                    await a_stream.WriteAsync(new byte[] { 13, 10 }, 0, 2, a_stop).ConfigureAwait(false);
                    await a_stream.FlushAsync(a_stop).ConfigureAwait(false);
                    if (item.eventId != null && m_acks.TryGetValue(item.eventId, out var ack))
                    {
                        if (await Task.WhenAny(ack.Task, Task.Delay(AckTimeout, a_stop)).ConfigureAwait(false) != ack.Task)
                        {
                            m_acks.TryRemove(item.eventId, out _);
                            Log($"channel {Id}: no response to event {item.eventId}");
                        }
                    }
                    else
                    {
                        // A document without response (heartbeat) gets a pause, so the next one comes as its own read.
                        await Task.Delay(100, a_stop).ConfigureAwait(false);
                    }
                }
                var end = Encoding.ASCII.GetBytes("0\r\n\r\n");
                await a_stream.WriteAsync(end, 0, end.Length).ConfigureAwait(false);
                await a_stream.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                m_closed = true;
            }
        }
    }
}
