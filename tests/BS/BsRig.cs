/*
 * Builds a fixture that starts the XsiServer on a free port, points a BroadsoftPbx at it through
 * its properties, starts the pbx and opens one line per user, so tests can then poll for call
 * states and async results. Every TelEventArgs the pbx raises goes into a private list under a
 * lock, and Events hands out copies of that list. All the wait helpers go through WaitFor, which
 * fails the test on timeout. Dispose stops and disposes the pbx before the server, and the server
 * is disposed even if that throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BroadWorksStandIn;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using Xunit;

namespace Tests.BS
{
    /// <summary>
    /// A BroadWorks stand-in on 127.0.0.1 (free port) and a BroadsoftPbx joined to it as the host does:
    /// properties set, started, lines alice/bob/carol added and opened. Records every event.
    /// </summary>
    internal sealed class BsRig : IDisposable
    {
        public readonly XsiServer Server;
        public readonly BroadsoftPbx Pbx;
        /// <summary>
        /// Written by the OnTelEvent handler and read through Events, and both lock on the list
        /// itself.
        /// </summary>
        private readonly List<TelEventArgs> m_events = new List<TelEventArgs>();

        static BsRig()
        {
            // The plug-in blocks pool threads while it waits (as on a server); let the pool grow at once.
            ThreadPool.GetMinThreads(out var workers, out var io);
            // Only raises the minimum, so a pool already set above 32 keeps its own values; the
            // static constructor runs once, before the first rig is built.
            ThreadPool.SetMinThreads(Math.Max(workers, 32), Math.Max(io, 32));
        }

        public BsRig(bool a_start = true, string a_password = "secret", Action<XsiServer> a_setup = null, params string[] a_lines)
        {
            // Port 0 lets the server take any free port, and Server.Port then reports the one
            // taken, which is copied into BSConnectionPort below.
            Server = new XsiServer(0);
            // Runs before Start, so a test can change the server before any client connects.
            a_setup?.Invoke(Server);
            Server.Start();
            Pbx = new BroadsoftPbx();
            Pbx.OnTelEvent += (s, e) => { lock (m_events) m_events.Add(e); };
            Pbx.Properties["BSConnectionHost"].Value = "127.0.0.1";
            Pbx.Properties["BSConnectionPort"].Value = Server.Port;
            Pbx.Properties["BSAuthenticationName"].Value = "admin@example.com";
            Pbx.Properties["BSAuthenticationPwd"].Value = a_password;
            Pbx.Properties["BSEnterpriseUserName"].Value = "admin@example.com";
            Pbx.Properties["ConnectionTimeout"].Value = 10000;
            // Logging is turned on only when BS_TEST_LOG names a file; otherwise the pbx keeps its
            // default log settings.
            if (Environment.GetEnvironmentVariable("BS_TEST_LOG") is string log)
            {
                Pbx.Properties["LogFile"].Value = log;
                Pbx.Properties["LogLevel"].Value = 4;
                Pbx.Properties["LogMode2"].Value = 1;
            }
            // With a_start false the pbx is configured but not started and has no lines, so Alice,
            // Bob and Carol have nothing to index.
            if (!a_start)
                return;
            Pbx.Start();
            // When no line names are passed, the three default users are opened in this order,
            // which is the order Alice, Bob and Carol index.
            foreach (var user in a_lines.Length > 0 ? a_lines : new[] { "alice@example.com", "bob@example.com", "carol@example.com" })
            {
                var line = Pbx.AddLine(user);
                line.Properties[Prop.BSUserId].Value = user;
                // The line address is the number the server holds for that user, which is the
                // number Connect dials.
                line.Properties[Prop.LineAddress].Value = Server.User(user).Number;
                line.Open(false);
            }
            // The wait for every line to be Inservice happens only when no setup action was
            // passed; with one, the test decides what to wait for.
            if (a_setup == null)
                WaitFor(() => Pbx.Lines.Snapshot.All(l => l.SimpleState == Line.LineState.Inservice), "lines in service");
        }

        public Line Alice => Pbx.Lines[0];
        public Line Bob => Pbx.Lines[1];
        public Line Carol => Pbx.Lines[2];

        public List<TelEventArgs> Events { get { lock (m_events) return m_events.ToList(); } }

        /// <summary>
        /// Polls every 20 ms and, once more than a_ms milliseconds pass with the condition still
        /// false, fails the test with the description; the default of 10000 ms allows about 500
        /// polls.
        /// </summary>
        public static void WaitFor(Func<bool> a_condition, string a_what, int a_ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!a_condition())
            {
                if (sw.ElapsedMilliseconds > a_ms)
                    Assert.True(false, "timed out waiting for " + a_what);
                Thread.Sleep(20);
            }
        }

        public ICall Call(Line a_line, Func<ICall, bool> a_match = null)
            => a_line.SnapshotCalls.FirstOrDefault(c => a_match == null || a_match(c));

        public ICall WaitCall(Line a_line, enumCallStates a_state, Func<ICall, bool> a_match = null)
        {
            ICall call = null;
            // The lambda both tests for a match and captures it, so the call returned is the one
            // found on the last poll.
            WaitFor(() => (call = Call(a_line, c => c.State == a_state && (a_match == null || a_match(c)))) != null, $"a {a_state} call on {a_line.LineName}");
            return call;
        }

        public void WaitNoCalls(Line a_line) => WaitFor(() => a_line.CountCalls == 0, "no calls on " + a_line.LineName);

        /// <summary>Waits for the plug-in's answer to an async request: Success, or an error event (asserted false).</summary>
        public void WaitSuccess(string a_async)
        {
            WaitFor(() => Events.Any(e => e.Async == a_async), "the result of " + a_async);
            // Only the first event with this async tag counts: it must be Success, and any other
            // kind fails the test with the event's text.
            var e1 = Events.First(e => e.Async == a_async);
            Assert.True(e1.Kind == TelEventKind.Success, e1.ToString());
        }

        /// <summary>alice calls bob, bob answers: returns (alice's call, bob's call), both connected.</summary>
        public (ICall a, ICall b) Connect(Line a_from, Line a_to)
        {
            // Dials the number the server holds for the callee's line name, so line names must be
            // server user ids.
            a_from.MakeCall(Server.User(a_to.LineName).Number, Guid.NewGuid(), "mk");
            var incoming = WaitCallCreated(a_to);
            incoming.Answer("ans");
            // The caller's call is picked by partner number, so another connected call on the same
            // line is not taken by mistake.
            return (WaitCall(a_from, enumCallStates.Connected, c => c.GetNumber(enumCallNumbers.Partner) == Server.User(a_to.LineName).Number),
                    WaitCall(a_to, enumCallStates.Connected));
        }

        public ICall WaitCallCreated(Line a_line)
        {
            ICall call = null;
            // Any call in a state other than Idle or Connected counts as newly created.
            WaitFor(() => (call = Call(a_line, c => c.State != enumCallStates.Idle && c.State != enumCallStates.Connected)) != null, "a new call on " + a_line.LineName);
            return call;
        }

        public void Dispose()
        {
            try { Pbx.Stop(); Pbx.Dispose(); }
            finally { Server.Dispose(); }
        }
    }
}
