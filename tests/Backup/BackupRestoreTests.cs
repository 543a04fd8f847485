/*
 * Each test builds a server installation in its own temp folder and points three things at it: the
 * registry, Atlas.xml's connection strings and a folder of service files. It also starts an
 * in-process SQL server holding an Atlas database with two rows. Then it drives the backup tool's
 * controller, model and restore helpers, checking archives, logs, registry values, files, rows and
 * service state. Every registry change is recorded as an undo action, and Dispose replays these in
 * reverse. Connection pools are cleared before each stop of the SQL server. The Collection
 * attribute keeps these tests from running in parallel with the other "BackupTool" classes, which
 * share the fixed archive and log folders.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using XPhoneServerBackup;
using XPhoneServerBackup.Controller;
using XPhoneServerBackup.Model;
using XPhoneServerBackup.View;
using XPhoneServerBackup.contracts;
using Xunit;

namespace Tests.Backup
{
    /// <summary>
    /// Backup, restore, restore-latest and cancel of the backup tool against a server install in a temp folder: its
    /// Atlas.xml names the SQL Server stand-in (started here), the registry (file-backed under Mono) names the install
    /// folder, and the services are files of the service control stand-in.
    /// </summary>
    [Collection("BackupTool")]
    public class BackupRestoreTests : IDisposable
    {
        /// <summary>
        /// Registry key of the number profiles; Profile1's Prefix is set in the constructor,
        /// expected inside Registrykeys.xml and read back by ProfilePrefix.
        /// </summary>
        private const string UmsProfiles = @"SOFTWARE\Wow6432Node\CALBEREL\XPhoneUMS\Local\1.0\NumberProfiles";
        /// <summary>
        /// Fixed folder the tool writes archives to; it lies outside m_workDir, so Dispose never
        /// clears it, and BackupNow finds a new archive by comparing listings taken before and
        /// after.
        /// </summary>
        private const string BackupDir = @"C:\ProgramData\CALBEREL\Backup\Backups";

        /// <summary>
        /// Kept so Dispose can restore the working directory that the constructor switches to
        /// m_workDir.
        /// </summary>
        private readonly string m_previousDirectory = Environment.CurrentDirectory;
        private readonly string m_workDir = Path.Combine(Path.GetTempPath(), "backup-restore-" + Guid.NewGuid().ToString("N"));
        private readonly string m_installDir;
        private readonly string m_servicesDir;
        private readonly List<Action> m_registryUndo = new List<Action>();
        private object m_sqlServer;
        private int m_sqlPort;

        public BackupRestoreTests()
        {
            Directory.CreateDirectory(m_workDir);
            Environment.CurrentDirectory = m_workDir;
            // Stored with a trailing separator, and that exact string becomes the InstallDir
            // registry value.
            m_installDir = Path.Combine(m_workDir, "install") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(m_installDir, "Licenses"));
            File.WriteAllText(Path.Combine(m_installDir, "Licenses", "license.xml"), "license 1");
            File.WriteAllText(Path.Combine(m_installDir, "UserPresence.xml"), "presence 1");
            // the installed server's version, the same in archive and install
            File.Copy(typeof(Uri).Assembly.Location, Path.Combine(m_installDir, "Atlas.dll"));
            m_servicesDir = Path.Combine(m_workDir, "services");
            Directory.CreateDirectory(m_servicesDir);
            // One file per service whose text is its state; the refuse-stop test rewrites it and
            // the restore test expects "Running" again afterwards.
            File.WriteAllText(Path.Combine(m_servicesDir, "AtlasService"), "Running");
            Environment.SetEnvironmentVariable("SERVICE_CONTROL_DIR", m_servicesDir);

            SetRegistryValue(@"Software\CALBEREL\XPhoneServer", "InstallDir", m_installDir);
            SetRegistryValue(UmsProfiles + @"\Profile1", "Prefix", "0049");
            // Points the framework install path at the folder of the running core library.
            SetRegistryValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "InstallPath", Path.GetDirectoryName(typeof(object).Assembly.Location));

            // Zero delay per step; the cancel test restarts the server with 100 ms to make a
            // backup slow.
            StartSqlServer(0);
            WriteAtlasXml("Atlas");
            Sql("master", "CREATE DATABASE Atlas");
            // The identity column fixes the row order that the restore tests compare with ORDER BY
            // id.
            Sql("Atlas", "CREATE TABLE Contacts (id int identity primary key, name nvarchar(50) not null)");
            Sql("Atlas", "INSERT INTO Contacts (name) VALUES ('Ann'), ('Bob')");
        }

        public void Dispose()
        {
            // Pools are cleared first so no pooled connection is left open to a server that is
            // being stopped.
            SqlConnection.ClearAllPools();
            SqlServerStandIn.Program.Stop(m_sqlServer);
            // Reverse order matters: a value restore recorded after a key was created runs before
            // that key's tree is deleted.
            foreach (Action undo in Enumerable.Reverse(m_registryUndo))
                undo();
            Environment.SetEnvironmentVariable("SERVICE_CONTROL_DIR", null);
            Environment.CurrentDirectory = m_previousDirectory;
            // A folder still in use must not fail the test, so IOException is ignored.
            try { Directory.Delete(m_workDir, true); } catch (IOException) { }
        }

        private void SetRegistryValue(string a_key, string a_name, string a_value)
        {
            // remembers the uppermost key this test creates, or the value it replaces, to undo it afterwards
            string[] parts = a_key.Split('\\');
            // Walks the path prefixes from the top; for A\B\C with A present and B missing, it
            // records the deletion of A\B and stops, since everything below is new.
            for (int i = 1; i <= parts.Length; i++)
            {
                string path = string.Join("\\", parts, 0, i);
                using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (existing == null)
                    {
                        // path is declared inside the loop, so each lambda captures its own
                        // prefix.
                        m_registryUndo.Add(() => Registry.LocalMachine.DeleteSubKeyTree(path, false));
                        break;
                    }
                    object previous = existing.GetValue(a_name);
                    // Only when the full key already exists is the old value kept, or its absence,
                    // so the undo can put it back or delete it.
                    if (i == parts.Length)
                        m_registryUndo.Add(() =>
                        {
                            // CreateSubKey opens the key writable, which the undo needs to set or
                            // delete the value.
                            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
                                if (previous == null) key.DeleteValue(a_name, false); else key.SetValue(a_name, previous);
                        });
                }
            }
            // Runs after the undo entries are recorded, so the first write already has its undo.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(a_key))
                key.SetValue(a_name, a_value);
        }

        /// <summary>
        /// Reads the Prefix fresh from the registry, as a restore should have rewritten it.
        /// </summary>
        private static string ProfilePrefix()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UmsProfiles + @"\Profile1"))
                return (string)key.GetValue("Prefix");
        }

        /// <summary>
        /// Restarts the server on the same data folder; port 0 lets it pick a port that lands in
        /// m_sqlPort, so Atlas.xml has to be rewritten afterwards, as the cancel test does.
        /// </summary>
        private void StartSqlServer(int a_stepMs)
        {
            if (m_sqlServer != null)
            {
                SqlConnection.ClearAllPools();
                SqlServerStandIn.Program.Stop(m_sqlServer);
            }
            // Maps the login atlas to the password that Sql() connects with.
            m_sqlServer = SqlServerStandIn.Program.Start(Path.Combine(m_workDir, "sqldata"), 0,
                new Dictionary<string, string> { { "atlas", "ATLAS_DB_PASSWORD_PLACEHOLDER" } }, a_stepMs, out m_sqlPort);
        }

        private void WriteAtlasXml(string a_database)
        {
            // A null name leaves out the Main entry altogether, while any other name becomes
            // Main's catalog; the Stats entry is always written.
            string main = a_database == null ? "" : $"<Main connection=\"Data Source=(local),{m_sqlPort};Initial Catalog={a_database};User id=atlas;Password=x\" />";
            File.WriteAllText(Path.Combine(m_installDir, "Atlas.xml"),
                $"<configuration><Databases>{main}<Stats connection=\"Data Source=(local),{m_sqlPort};Initial Catalog=XPSTATS;User id=atlas;Password=x\" /></Databases></configuration>");
        }

        /// <summary>
        /// Returns column 0 of each row as text; a statement without a result set yields an empty
        /// list.
        /// </summary>
        private List<string> Sql(string a_database, string a_statement)
        {
            var rows = new List<string>();
            using (var connection = new SqlConnection($"Data Source=127.0.0.1,{m_sqlPort};Initial Catalog={a_database};User id=atlas;Password=ATLAS_DB_PASSWORD_PLACEHOLDER"))
            {
                connection.Open();
                using (SqlDataReader reader = new SqlCommand(a_statement, connection).ExecuteReader())
                    while (reader.Read())
                        rows.Add(reader[0].ToString());
            }
            return rows;
        }

        /// <summary>
        /// Sorted by name; an absent folder gives an empty array rather than an exception.
        /// </summary>
        private string[] Archives() => Directory.Exists(BackupDir) ? Directory.GetFiles(BackupDir, "*.zip").OrderBy(f => f).ToArray() : new string[0];

        private string ReadLogs(string a_pattern) =>
            string.Join("\n", Directory.GetFiles(@"C:\ProgramData\CALBEREL\Backup\Log", a_pattern).Select(f =>
            {
                // FileShare.ReadWrite lets a log still held open by the tool be read; all matching
                // logs are joined with newlines.
                using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }));

        /// <summary>
        /// Empty handlers are subscribed before Initialize; a default config named test.log is
        /// written only when ReadConfig reports none.
        /// </summary>
        private static BackupModel NewModel()
        {
            var model = new BackupModel();
            model.OutLog += (x, y) => { };
            model.OutError += x => { };
            model.Initialize();
            if (!model.ReadConfig().hasConfig)
                model.CreateDefaultConfig("test.log");
            return model;
        }

        /// <summary>Runs a job of the tool; a job that waits on a message box fails the test instead of hanging it.</summary>
        private static void RunJob(Action a_job, int a_seconds = 60)
        {
            Assert.True(Task.Run(a_job).Wait(TimeSpan.FromSeconds(a_seconds)), "the job did not end");
        }

        /// <summary>
        /// Single() fails the test unless exactly one new archive appeared.
        /// </summary>
        private string BackupNow()
        {
            string[] before = Archives();
            RunJob(() => new BackupController(new[] { "/backup" }));
            return Archives().Except(before).Single();
        }

        [Fact]
        public void AutomaticBackupZipsDatabaseFilesRegistryAndInfoPrunesOldArchivesAndMailsTheReport()
        {
            BackupModel model = NewModel();
            var config = model.ReadConfig().Config;
            // One archive is to be kept, so the older one made below must be pruned.
            config.NumberOfBackups = "1";
            config.EmailNotification.MailServer = "127.0.0.1";
            config.EmailNotification.SenderMailAddress = "backup@example.org";
            config.EmailNotification.RecipientMailAddress = "admin@example.org";
            model.WriteConfig(config);
            Directory.CreateDirectory(BackupDir);
            string old = Path.Combine(BackupDir, "XPhoneServerBackup_20200101_000000.zip");
            // An empty file whose name sorts before any new archive, to be deleted by pruning.
            File.WriteAllText(old, "");

            string archive;
            string mail;
            // The sink listens on port 25 before the backup runs, so the report mail has somewhere
            // to land.
            using (var smtp = new SmtpSink(25))
            {
                archive = BackupNow();
                Assert.True(smtp.Received.Wait(TimeSpan.FromSeconds(20)));
                mail = smtp.Received.Result;
            }

            string unzipped = Path.Combine(m_workDir, "unzipped");
            var unzip = new RestoreZipFile(archive, unzipped) { OutLog = (x, y) => { }, OutErrorLog = x => { }, OutUpdateProgress = (x, y) => { } };
            unzip.CreateDirectories();
            // Directories come first, then ExtractPortion runs until it returns false.
            while (unzip.ExtractPortion()) { }
            // The Atlas entry is the database backup, carrying the marker the SQL server writes
            // into its backups.
            Assert.Contains("SQLSTANDIN-BAK", File.ReadAllText(Path.Combine(unzipped, "Atlas")));
            Assert.Equal("license 1", File.ReadAllText(Path.Combine(unzipped, "Licenses", "license.xml")));
            Assert.True(File.Exists(Path.Combine(unzipped, "Atlas.xml")));
            Assert.True(File.Exists(Path.Combine(unzipped, "UserPresence.xml")));
            Assert.Contains("0049", File.ReadAllText(Path.Combine(unzipped, "Registrykeys.xml")));
            Assert.Contains("<Status>" + ResX.Cap_Successfull + "</Status>", File.ReadAllText(Path.Combine(unzipped, "ArchiveInfo.xml")));
            Assert.False(File.Exists(old));
            Assert.Contains("To: admin@example.org", mail);
            Assert.Contains("XPhoneServerBackup_BackupJob_", mail);
        }

        [Fact]
        public void RestoreOfAChosenArchiveBringsBackFilesRegistryAndDatabaseAndRestartsTheServer()
        {
            // The ampersand must survive the round trip through the XML registry export.
            SetRegistryValue(UmsProfiles + @"\Profile1", "Name", "Sales & Support");
            string archive = BackupNow();
            File.WriteAllText(Path.Combine(m_installDir, "Licenses", "license.xml"), "license 2");
            SetRegistryValue(UmsProfiles + @"\Profile1", "Prefix", "0041");
            SetRegistryValue(UmsProfiles + @"\Profile1", "Name", "Sales");
            // Changes files, registry and rows after the backup, so the restore must undo each of
            // them.
            Sql("Atlas", "DELETE FROM Contacts WHERE name = 'Bob'; INSERT INTO Contacts (name) VALUES ('Eve')");

            BackupModel model = NewModel();
            RunJob(() => model.StartRestore(Path.GetFileName(archive)));

            Assert.Equal("license 1", File.ReadAllText(Path.Combine(m_installDir, "Licenses", "license.xml")));
            Assert.Equal("0049", ProfilePrefix());
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UmsProfiles + @"\Profile1"))
                Assert.Equal("Sales & Support", key.GetValue("Name"));
            // Exactly the two original rows, in identity order.
            Assert.Equal(new[] { "Ann", "Bob" }, Sql("Atlas", "SELECT name FROM Contacts ORDER BY id"));
            Assert.Equal("Running", File.ReadAllText(Path.Combine(m_servicesDir, "AtlasService")));
        }

        [Fact]
        public void RestoreLatestTakesTheNewestArchive()
        {
            BackupNow();
            File.WriteAllText(Path.Combine(m_installDir, "UserPresence.xml"), "presence 2");
            // Two backups within one second would get the same name.
            System.Threading.Thread.Sleep(1100); // archives are named by the second
            BackupNow();
            File.WriteAllText(Path.Combine(m_installDir, "UserPresence.xml"), "presence 3");

            RunJob(() => new BackupController(new[] { "/restoreLatest" }));

            // The newest archive holds presence 2; presence 3 came after it.
            Assert.Equal("presence 2", File.ReadAllText(Path.Combine(m_installDir, "UserPresence.xml")));
        }

        [Fact]
        public void CancelStopsARunningBackupAndKillsItsSqlSession()
        {
            // 100 ms per step; the comment's 10 s is the full backup the 8 s bound below is
            // measured against.
            StartSqlServer(100); // a backup of 10 s
            WriteAtlasXml("Atlas");
            BackupModel model = NewModel();
            bool canceled = false;
            model.OutUpdateProgress += (a_status, a_step) =>
            {
                // The first status with a percentage cancels; the flag keeps DoCancel to a single
                // call.
                if (!canceled && a_status.Contains("%)"))
                {
                    canceled = true;
                    model.DoCancel();
                }
            };
            var watch = Stopwatch.StartNew();

            RunJob(() => model.StartBackup("comment", enBackupMode.Manual), 30);

            Assert.True(canceled);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8), "the backup ran on: " + watch.Elapsed);
            string log = ReadLogs("XPhoneServerBackup_BackupJob_*.log");
            Assert.Contains("Error while saving Database Atlas", log);
            Assert.Contains(ResX.Err_BackupCanceledByUser, log);
            Assert.Empty(Archives());
            // No BACKUP DATABASE request may be left running on the server after the cancel.
            Assert.Equal(new[] { "0" }, Sql("master", "SELECT COUNT(*) FROM sys.dm_exec_requests WHERE command = 'BACKUP DATABASE'"));
        }

        [Fact]
        public void TheRemoteSqlServerShareTestBacksTheDatabaseUpThroughTheShare()
        {
            File.WriteAllText(Path.Combine(m_installDir, "Atlas.xml"),
                $"<configuration><Databases><Main connection=\"Data Source=127.0.0.1,{m_sqlPort};Initial Catalog=Atlas;User id=atlas;Password=x\" /></Databases></configuration>");
            BackupConfig config = NewModel().ReadConfig().Config;
            Assert.True(config.IsXPCONNECTRemoteDatabase);
            string share = Path.Combine(m_workDir, "share");
            Directory.CreateDirectory(share);

            using (var form = new FormRemoteSQLServer(config))
            using (var answerer = new MessageBoxAnswerer(System.Windows.Forms.DialogResult.OK))
            {
                form.OutLog += (x, y) => { };
                form.OutErrorLog += x => { };
                ((System.Windows.Forms.TextBox)typeof(FormRemoteSQLServer).GetField("tb_RemotePath", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Text = share;
                typeof(FormRemoteSQLServer).GetMethod("btn_Test_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });

                // Exactly one message box is shown, and saving is enabled afterwards.
                Assert.Single(answerer.Texts);
                Assert.True(((System.Windows.Forms.Button)typeof(FormRemoteSQLServer).GetField("btn_SaveAndClose", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Enabled);
            }
            // The tested path is written back to the config as both the remote and the local
            // share.
            Assert.Equal(share, config.SQLBackupShareRemote);
            Assert.Equal(share, config.SQLBackupShareLocal);
        }

        [Theory]
        [InlineData("Missing")]
        [InlineData(null)]
        public void BackupWithoutItsDatabaseFailsAndKeepsNoArchive(string a_database)
        {
            WriteAtlasXml(a_database);

            RunJob(() => new BackupController(new[] { "/backup" }));

            Assert.Empty(Archives());
            Assert.Contains("ATBackup.StartBackup Saving Database failed.", ReadLogs("XPhoneServerBackup_BackupJob_*.log"));
        }

        [Fact]
        public void ConnectionStringWithSpacesAfterItsSeparatorsNamesTheDatabase()
        {
            File.WriteAllText(Path.Combine(m_installDir, "Atlas.xml"),
                $"<configuration><Databases><Main connection=\"Data Source=(local),{m_sqlPort}; Initial Catalog=Atlas; User id=atlas; Password=x\" /></Databases></configuration>");

            // BackupNow's Single() fails unless the spaced connection string still yields an
            // archive.
            BackupNow();
        }

        [Fact]
        public void ArchiveWithAFolderEntryIsUnpackedWhole()
        {
            string zip = Path.Combine(m_workDir, "folders.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // An explicit folder entry ahead of its file; extraction must show no message box
                // and still write the file.
                archive.CreateEntry("Logs/");
                using (var writer = new StreamWriter(archive.CreateEntry("Logs/a.txt").Open()))
                    writer.Write("a");
            }
            string unzipped = Path.Combine(m_workDir, "unzipped");
            var unzip = new RestoreZipFile(zip, unzipped) { OutLog = (x, y) => { }, OutErrorLog = x => { }, OutUpdateProgress = (x, y) => { } };
            using (var answerer = new MessageBoxAnswerer(System.Windows.Forms.DialogResult.OK))
            {
                unzip.CreateDirectories();
                while (unzip.ExtractPortion()) { }
                Assert.Empty(answerer.Texts);
            }
            Assert.Equal("a", File.ReadAllText(Path.Combine(unzipped, "Logs", "a.txt")));
        }

        [Fact]
        public void AServiceThatWillNotStopAbortsTheRestore()
        {
            string archive = BackupNow();
            File.WriteAllText(Path.Combine(m_installDir, "Licenses", "license.xml"), "license 2");
            Sql("Atlas", "DELETE FROM Contacts WHERE name = 'Bob'");
            // The service keeps running when asked to stop, so the restore has to stop before
            // changing anything.
            File.WriteAllText(Path.Combine(m_servicesDir, "AtlasService"), "Running refuses-stop");

            BackupModel model = NewModel();
            RunJob(() => model.StartRestore(Path.GetFileName(archive)));

            Assert.Equal("license 2", File.ReadAllText(Path.Combine(m_installDir, "Licenses", "license.xml")));
            // The row deleted after the backup stays gone, so no database restore ran.
            Assert.Equal(new[] { "Ann" }, Sql("Atlas", "SELECT name FROM Contacts ORDER BY id"));
            Assert.Contains("Stopping XPhone Server Services failed.", ReadLogs("XPhoneServerBackup_RestoreJob_*.log"));
        }
    }
}
