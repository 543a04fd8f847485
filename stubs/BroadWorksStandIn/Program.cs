// Stand-in for a BroadWorks XSI server: BroadWorksStandIn <port> [--user id:number:password[:name]]... [--silent "<event package>"]...
// Listens on 127.0.0.1; without --user it has admin@example.com (no number) and alice/bob/carol@example.com
// (1001/1002/1003), all with password "secret".
using System;
using System.Collections.Generic;
using System.Threading;

namespace BroadWorksStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: BroadWorksStandIn <port> [--user id:number:password[:name]]... [--silent \"<event package>\"]...");
                return 2;
            }
            var users = new List<XsiUser>();
            var silent = new List<string>();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--user")
                {
                    var p = args[i + 1].Split(':');
                    users.Add(new XsiUser(p[0], p.Length > 1 ? p[1] : null, p.Length > 2 ? p[2] : string.Empty, p.Length > 3 ? p[3] : null, p.Length > 1 && string.IsNullOrEmpty(p[1])));
                }
                else if (args[i] == "--silent")
                    silent.Add(args[i + 1]);
            }
            using (var server = new XsiServer(port, users.Count > 0 ? users : null) { Log = Console.WriteLine })
            {
                server.SilentPackages.UnionWith(silent);
                server.Start();
                Console.WriteLine($"BroadWorks XSI stand-in on http://127.0.0.1:{server.Port}/com.broadsoft.xsi-actions/v2.0/ (Ctrl+C ends)");
                var done = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
                done.Wait();
            }
            return 0;
        }
    }
}
