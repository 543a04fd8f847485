/*
 * Test helpers that run the SIP back-to-back user agent against sipp processes on 127.0.0.1.
 * SippPeer starts sipp on a free port with a scenario file found above the test binaries, gathers
 * its output and checks its exit code. ServerFixture makes and starts a SipServer that points at a
 * given remote port, and deletes it when disposed. Events lets a test block on other threads'
 * B2BuaEventArgs, taking each matching event only once. SipB2BuaLogging sets up logging before the
 * first server is made.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CALBEREL.Atlas.SipB2Bua;
using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.SipB2Bua.Server;
using Xunit;

namespace Tests.SipB2Bua
{
    /// <summary>Debian's sipp running one scenario of this folder on 127.0.0.1 for one call.</summary>
    internal sealed class SippPeer : IDisposable
    {
        private readonly Process m_process;
        /// <summary>
        /// Both redirected streams are read from the moment of start, so a full pipe can never
        /// stall sipp.
        /// </summary>
        private readonly Task<string> m_output;
        public int Port { get; }

        public SippPeer(string a_scenario, bool a_tcp, int a_serverPort = 0, string a_service = null, int a_calls = 1, string a_more = null)
        {
            Port = FreePort();
            var target = a_serverPort > 0 ? $"127.0.0.1:{a_serverPort} " : "";
            var service = a_service != null ? $"-s {a_service} " : "";
            // -m ends sipp after a_calls calls, -t t1/u1 picks one TCP or UDP socket, and
            // -timeout_error makes the 20 s timeout give a nonzero exit.
            var info = new ProcessStartInfo("sipp",
                $"{target}{service}-sf \"{Scenario(a_scenario)}\" -i 127.0.0.1 -p {Port} -m {a_calls} -t {(a_tcp ? "t1" : "u1")} -nostdin -timeout 20s -timeout_error -max_socket 10 {a_more}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            m_process = Process.Start(info);
            // Joins standard output, then standard error, with a newline so AssertSucceeded can
            // search them line by line.
            m_output = Task.WhenAll(m_process.StandardOutput.ReadToEndAsync(), m_process.StandardError.ReadToEndAsync()).ContinueWith(t => string.Join("\n", t.Result));
            // Gives sipp a moment to open its socket before the caller uses Port.
            System.Threading.Thread.Sleep(300);
        }

        /// <summary>Waits for sipp's end and asserts its one call succeeded.</summary>
        public void AssertSucceeded(int a_timeoutSeconds = 15)
        {
            Assert.True(m_process.WaitForExit(a_timeoutSeconds * 1000), "sipp did not end");
            var output = m_output.Result;
            // The message carries the last line holding "Failed call" or "rror" (matching "Error"
            // and "error"), or nothing if no line does.
            Assert.True(m_process.ExitCode == 0, $"sipp exit {m_process.ExitCode}: {output.Split('\n').LastOrDefault(l => l.Contains("Failed call") || l.Contains("rror")) }");
        }

        public void Dispose()
        {
            // InvalidOperationException covers a process that ends between the HasExited check and
            // Kill.
            try { if (!m_process.HasExited) { m_process.Kill(); m_process.WaitForExit(2000); } } catch (InvalidOperationException) { }
            m_process.Dispose();
        }

        internal static string Scenario(string a_name)
        {
            // Walks from the base directory up to the root, trying a "SipB2Bua" subfolder at each
            // level, so the scenario is found however deep the output folder lies.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var path = Path.Combine(dir.FullName, "SipB2Bua", a_name);
                if (File.Exists(path)) { return path; }
            }
            throw new FileNotFoundException(a_name);
        }

        /// <summary>A port free for both UDP and TCP on 127.0.0.1.</summary>
        internal static int FreePort()
        {
            // The OS picks a TCP port, then a UDP bind on the same number tests it; on
            // SocketException the loop tries a new port.
            while (true)
            {
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
                try
                {
                    // The finally stops the listener even on this return, so both sockets are
                    // released before the port goes back.
                    using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port))) { return port; }
                }
                catch (SocketException) { }
                finally { tcp.Stop(); }
            }
        }
    }

    /// <summary>Collects events; WaitFor takes the first one that matches, in whatever order they came.</summary>
    internal sealed class Events
    {
        private readonly System.Collections.Generic.List<B2BuaEventArgs> m_events = new System.Collections.Generic.List<B2BuaEventArgs>();

        public void Add(B2BuaEventArgs a_args)
        {
            // PulseAll wakes every waiter, since each one may be waiting for a different type or
            // match.
            lock (m_events) { m_events.Add(a_args); System.Threading.Monitor.PulseAll(m_events); }
        }

        public T WaitFor<T>(Func<T, bool> a_match = null, int a_timeoutMs = 8000) where T : B2BuaEventArgs
        {
            var end = DateTime.UtcNow.AddMilliseconds(a_timeoutMs);
            lock (m_events)
            {
                while (true)
                {
                    // The earliest-added match wins and is removed, so a second WaitFor gets the
                    // next such event.
                    var found = m_events.OfType<T>().FirstOrDefault(e => a_match == null || a_match(e));
                    if (found != null) { m_events.Remove(found); return found; }
                    // The time left is worked out again on each wake, so pulses that bring no
                    // match never lengthen the total wait.
                    var left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) { throw new TimeoutException($"no {typeof(T).Name} within {a_timeoutMs} ms"); }
                    System.Threading.Monitor.Wait(m_events, left);
                }
            }
        }

        public B2BuaEventArgs WaitFor(EnumEventArgsType a_type, int a_timeoutMs = 8000) => WaitFor<B2BuaEventArgs>(e => e.Type == a_type, a_timeoutMs);

        /// <summary>True if any event comes (or came) within the time.</summary>
        public bool Any(int a_timeoutMs)
        {
            // The event found is removed, so Any consumes it.
            try { WaitFor<B2BuaEventArgs>(null, a_timeoutMs); return true; }
            catch (TimeoutException) { return false; }
        }
    }

    /// <summary>A started SipServer on a free port of 127.0.0.1, stopped and deleted at the end.</summary>
    internal sealed class ServerFixture : IDisposable
    {
        public SipServer Server { get; }
        public int Port { get; }
        public string Name { get; } = "test-" + Guid.NewGuid().ToString("N");

        public ServerFixture(bool a_tcp, int a_remotePort, string a_domain = null)
        {
            // Reading Once runs the static initializer, and with it the logging setup, before the
            // server is generated.
            if (SipB2BuaLogging.Once) { }
            Port = SippPeer.FreePort();
            Assert.True(CALBEREL.Atlas.SipB2Bua.SipB2Bua.Instance.TryGenerateSipServer(Name, new IPEndPoint(IPAddress.Loopback, Port),
                new IPEndPoint(IPAddress.Loopback, a_remotePort), a_domain, 20, 20000, a_tcp ? EnumSipProtocol.TCP : EnumSipProtocol.UDP, out var server, out var msg), msg);
            Server = server;
            Assert.True(Server.TryStart(out msg), msg);
        }

        public void Dispose()
        {
            // The wait is bounded to 10 s and its result is not checked.
            CALBEREL.Atlas.SipB2Bua.SipB2Bua.Instance.DeleteSipServer(a => { }, Name).Wait(10000);
        }
    }

    internal static class SipB2BuaLogging
    {
        /// <summary>Logging must be set up before the first server is made.</summary>
        internal static readonly bool Once = Init();

        private static bool Init()
        {
            CALBEREL.Atlas.SipB2Bua.SipB2Bua.Instance.ReInitializeLogging(null, 6);
            return true;
        }
    }
}

namespace Tests.SipB2Bua
{
    /// <summary>
    /// The SIP tests run one after the other: Mono (6.8) has crashed (SIGSEGV while loading
    /// assemblies) when several of them started at once.
    /// </summary>
    [Xunit.CollectionDefinition("SipB2Bua")]
    public class SipB2BuaCollection { }
}
