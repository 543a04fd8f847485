// Stand-in for FreeSWITCH (with the call controller's module), not the real switch: an inbound event-socket server on
// 127.0.0.1 that keeps call legs, bridges, holds, conferences, gateways and lines and answers the client's commands.
using System;
using System.Threading;

namespace FreeSwitchStandIn
{
    public static class Program
    {
        /// <summary>FreeSwitchStandIn [--port 8021] [--password ClueCon] [--module managedcore] [--base-dir DIR] [--no-answer N1,N2]</summary>
        public static int Main(string[] args)
        {
            int port = 8021;
            string password = "ClueCon", module = "managedcore", baseDir = null, noAnswer = "";
            // FreeSWITCH takes its event-socket port and password from event_socket.conf.xml,
            // while this program takes them from command-line options.
            for (int i = 0; i + 1 < args.Length; i += 2)
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--password": password = args[i + 1]; break;
                    case "--module": module = args[i + 1]; break;
                    case "--base-dir": baseDir = args[i + 1]; break;
                    case "--no-answer": noAnswer = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            var server = new EventSocketServer(port, password, module);
            if (baseDir != null)
                server.Switch.GlobalVars["base_dir"] = baseDir;
            server.Switch.NoAnswerNumbers.UnionWith(noAnswer.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            server.Log = Console.WriteLine;
            server.Start();
            Console.WriteLine($"FreeSWITCH stand-in listening on 127.0.0.1:{server.Port}; commands: call <profile> <from> <to>, hangup <uuid>, list, quit");
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 0) continue;
                    if (p[0] == "quit") break;
                    if (p[0] == "call" && p.Length == 4) Console.WriteLine(server.Switch.IncomingCall(p[1], p[2], p[3]));
                    else if (p[0] == "hangup" && p.Length == 2) Console.WriteLine(server.Switch.Execute("uuid_kill " + p[1]));
                    else if (p[0] == "list") Console.WriteLine(server.Switch.Execute("show channels"));
                    else Console.WriteLine(server.Switch.Execute(line));
                }
                done.Set();
            }) { IsBackground = true }.Start();
            done.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
