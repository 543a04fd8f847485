// Stand-in for Microsoft SQL Server, which can't be installed here. A small SQL engine that speaks
// TDS 7.4 on 127.0.0.1 well enough for System.Data.SqlClient (also Mono's managed one): SQL logins,
// batches, sp_executesql with parameters. It runs a T-SQL subset (SqlParser.cs) on databases of tables
// kept in files under the data folder (Storage.cs), and BACKUP DATABASE / RESTORE with progress in
// sys.dm_exec_requests, KILL, ALTER DATABASE ... SET SINGLE_USER/MULTI_USER (BackupRestore.cs).
//
// Disk paths in statements may be Windows paths: C:\x\y is taken as <data>/C/x/y, \\host\share\x as
// <data>/unc/host/share/x, a relative path as <data>/path, backslashes becoming '/'; Unix absolute paths
// are used as given (with any backslash as part of a name). SERVERPROPERTY('InstanceDefaultDataPath') is the data folder.
//
// Usage: SqlServerStandIn.exe --port 14330 --data /tmp/sqldata --user atlas:secret [--user sa:pw]
//        [--step-ms 20] [--sql "statements"]
//   --step-ms  pause after each 1 % of a backup or restore (so a backup can be watched and killed)
//   --sql      runs the statements first (as a session in master) and prints their rows; without
//              --port the program then exits, so it also serves to seed and look at the data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        internal const string Version = "15.0.2000.5";

        public static int Main(string[] args)
        {
            int? port = null;
            string data = "sqldata";
            var users = new Dictionary<string, string>();
            var sql = new List<string>();
            int stepMs = 20;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--step-ms": stepMs = int.Parse(args[i + 1]); break;
                    case "--sql": sql.Add(args[i + 1]); break;
                    case "--user":
                        {
                            int c = args[i + 1].IndexOf(':');
                            users[args[i + 1].Substring(0, c)] = args[i + 1].Substring(c + 1);
                            break;
                        }
                    default:
                        Console.Error.WriteLine("usage: SqlServerStandIn.exe --port N --data DIR --user name:password [--step-ms N] [--sql statements]");
                        return 2;
                }
            }
            var server = StartEngine(data, port ?? -1, users, stepMs, out int actual);
            foreach (var s in sql)
                if (!RunLocal(server, s)) return 1;
            if (!port.HasValue) return 0;
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + actual + ", data in " + server.Catalog.DataDir);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Starts a stand-in (port 0: a free port; -1: no listener). Returns the server; Stop() ends it.</summary>
        public static object Start(string dataDir, int port, IDictionary<string, string> users, int stepMs, out int actualPort)
            => StartEngine(dataDir, port, users, stepMs, out actualPort);

        private static Engine StartEngine(string dataDir, int port, IDictionary<string, string> users, int stepMs, out int actualPort)
        {
            var engine = new Engine(dataDir) { StepMs = stepMs };
            foreach (var u in users) engine.Users[u.Key] = u.Value;
            actualPort = -1;
            if (port >= 0)
            {
                engine.Server = new TdsServer(engine);
                engine.Server.Start(port);
                actualPort = engine.Server.Port;
            }
            return engine;
        }

        public static void Stop(object server) => ((Engine)server).Server?.Stop();

        private static bool RunLocal(Engine engine, string sql)
        {
            var s = engine.NewSession();
            s.Login = "local";
            s.Database = s.LoginDatabase = "master";
            var printer = new Printer();
            try
            {
                engine.Execute(s, sql, null, printer, null);
                return true;
            }
            catch (SqlError e)
            {
                for (var x = e; x != null; x = x.Then) Console.Error.WriteLine("Msg " + x.Number + ", Level " + x.Class + ": " + x.Message);
                return false;
            }
            finally
            {
                engine.EndSession(s);
            }
        }

        private class Printer : IResponse
        {
            public void Rows(ResultSet rs)
            {
                Console.WriteLine(string.Join("\t", rs.Names));
                foreach (var r in rs.Rows) Console.WriteLine(string.Join("\t", r.Select(v => v == null ? "NULL" : Values.ConvertTo(v, typeof(string)))));
            }

            public void Done(ushort curCmd, int? count, bool more)
            {
                if (count.HasValue) Console.WriteLine("(" + count + " rows affected)");
            }

            public void Info(int number, string message) => Console.WriteLine(message);
            public void Flush() { }
            public void DatabaseChanged(string from, string to) { }
        }
    }
}
