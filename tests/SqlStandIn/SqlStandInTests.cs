using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests.SqlStandIn
{
    /// <summary>The SQL Server stand-in driven through System.Data.SqlClient with the statements the backup tool sends.</summary>
    public class SqlStandInTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N"));
        private readonly object _server;
        private readonly int _port;

        public SqlStandInTests()
        {
            _server = SqlServerStandIn.Program.Start(Path.Combine(_dir, "data"), 0, new Dictionary<string, string> { { "atlas", "pw" } }, 20, out _port);
            Run("master", "CREATE DATABASE Atlas");
            Run("Atlas", "CREATE TABLE Contacts (id int identity primary key, name nvarchar(50) not null)");
            Run("Atlas", "INSERT INTO Contacts (name) VALUES ('Ann'), ('Bob')");
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            SqlServerStandIn.Program.Stop(_server);
            Directory.Delete(_dir, true);
        }

        private string Cs(string db, string password = "pw") => $"Data Source=127.0.0.1,{_port};Initial Catalog={db};User id=atlas;Password={password};Timeout=10";

        private object Run(string db, string sql)
        {
            using (var c = new SqlConnection(Cs(db)))
            {
                c.Open();
                return new SqlCommand(sql, c).ExecuteScalar();
            }
        }

        [Fact]
        public void BackupThenRestoreBringsBackTheData()
        {
            string file = Path.Combine(_dir, "Atlas");
            var progress = new List<string>();
            using (var c = new SqlConnection(Cs("Atlas")))
            {
                c.Open();
                c.InfoMessage += (s, e) => { foreach (SqlError m in e.Errors) progress.Add(m.Message); };
                new SqlCommand($"backup database Atlas to disk ='{file}' with init, stats=1", c).ExecuteNonQuery();
            }
            Assert.Contains("100 percent processed.", progress);
            Run("Atlas", "DELETE FROM Contacts WHERE name = 'Bob'; INSERT INTO Contacts (name) VALUES ('Eve')");

            // the restore sequence of the tool: single user, file list and data path from master, restore with MOVE, multi user
            Run("Atlas", " ALTER DATABASE [Atlas] SET SINGLE_USER WITH ROLLBACK IMMEDIATE");
            SqlConnection.ClearAllPools();
            string logical = null, logLogical = null, dataDir;
            using (var c = new SqlConnection(Cs("Master")))
            {
                c.Open();
                using (var r = new SqlCommand($"RESTORE FILELISTONLY FROM DISK = N'{file}' ", c).ExecuteReader())
                    while (r.Read())
                        if (r["Type"].ToString() == "D") logical = r["LogicalName"].ToString();
                        else logLogical = r["LogicalName"].ToString();
                dataDir = new SqlCommand("SELECT SERVERPROPERTY('InstanceDefaultDataPath')", c).ExecuteScalar().ToString();
                new SqlCommand($"RESTORE DATABASE[Atlas] FROM DISK = N'{file}' WITH REPLACE, MOVE '{logical}' TO '{Path.Combine(dataDir, "Atlas.mdf")}', MOVE '{logLogical}' TO '{Path.Combine(dataDir, "Atlas_log.ldf")}', stats = 1", c).ExecuteScalar();
            }
            Run("Atlas", " ALTER DATABASE [Atlas] SET MULTI_USER");

            Assert.Equal("Ann,Bob", string.Join(",", Names()));
            Assert.True(File.Exists(Path.Combine(_dir, "data", "Atlas.mdf")));
        }

        private List<string> Names()
        {
            var names = new List<string>();
            using (var c = new SqlConnection(Cs("Atlas")))
            {
                c.Open();
                using (var r = new SqlCommand("SELECT name FROM Contacts ORDER BY id", c).ExecuteReader())
                    while (r.Read()) names.Add(r.GetString(0));
            }
            return names;
        }

        [Fact]
        public void KillFromTheProgressWatcherStopsARunningBackup()
        {
            string file = Path.Combine(_dir, "Atlas");
            var backup = Task.Run(() => Run("Atlas", $"backup database Atlas to disk ='{file}' with init, stats=1"));
            // the tool's progress query, polled from a second connection
            const string watch = @"SELECT command,session_id, s.text, start_time, percent_complete,
                CAST(((DATEDIFF(s,start_time,GetDate()))/3600) as varchar) + ' hour(s), ' + CAST((DATEDIFF(s,start_time,GetDate())%3600)/60 as varchar) + 'min, ' + CAST((DATEDIFF(s,start_time,GetDate())%60) as varchar) + ' sec' as running_time,
                CAST((estimated_completion_time/3600000) as varchar) + ' hour(s), ' + CAST((estimated_completion_time %3600000)/60000 as varchar) + 'min, ' + CAST((estimated_completion_time %60000)/1000 as varchar) + ' sec' as est_time_to_go,
                dateadd(second,estimated_completion_time/1000, getdate()) as est_completion_time
                FROM sys.dm_exec_requests r CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) s
                WHERE s.text LIKE '%backup database Atlas%' AND s.text NOT LIKE '%percent%'";
            int session = 0;
            using (var c = new SqlConnection(Cs("Atlas")))
            {
                c.Open();
                for (int i = 0; i < 50 && session == 0; i++)
                {
                    Thread.Sleep(100);
                    using (var r = new SqlCommand(watch, c).ExecuteReader())
                        while (r.Read())
                            if (r.GetFloat(4) > 0)
                            {
                                Assert.EndsWith(" sec", r.GetString(6));
                                session = r.GetInt16(1);
                            }
                }
            }
            Assert.NotEqual(0, session);
            Run("Atlas", "Kill " + session);

            var e = Assert.ThrowsAny<Exception>(() => backup.GetAwaiter().GetResult());
            Assert.IsAssignableFrom<SqlException>(e is AggregateException a ? a.InnerException : e);
            Assert.False(File.Exists(file));
            Assert.Equal(0, Run("Atlas", "SELECT COUNT(*) FROM sys.dm_exec_requests WHERE command = 'BACKUP DATABASE'"));
        }

        [Fact]
        public void WrongLoginsAreRefused()
        {
            var bad = Assert.Throws<SqlException>(() => new SqlConnection(Cs("Atlas", "wrong")).Open());
            Assert.Equal(18456, bad.Number);
            var noDb = Assert.Throws<SqlException>(() => new SqlConnection(Cs("Nowhere")).Open());
            Assert.Equal(4060, noDb.Number);
        }
    }
}
