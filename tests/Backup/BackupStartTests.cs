/*
 * Runs the backup controller with "/restoreLatest" inside a temporary working directory and checks
 * the log and the XML file it leaves there. The constructor switches the current directory to that
 * folder, Dispose switches it back and deletes it, and ReadLog reads the log found anywhere below
 * it.
 */
using System;
using System.IO;
using System.Linq;
using XPhoneServerBackup.Controller;
using Xunit;

namespace Tests.Backup
{
    /// <summary>
    /// The backup tool keeps its configuration, logs and backups under C:\ProgramData\..., which outside Windows is a
    /// folder below the current directory: each test runs in a fresh folder of its own.
    /// </summary>
    [Collection("BackupTool")]
    public class BackupStartTests : IDisposable
    {
        private readonly string m_previousDirectory = Environment.CurrentDirectory;
        private readonly string m_workDir = Path.Combine(Path.GetTempPath(), "backup-start-" + Guid.NewGuid().ToString("N"));

        public BackupStartTests()
        {
            Directory.CreateDirectory(m_workDir);
            Environment.CurrentDirectory = m_workDir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = m_previousDirectory;
            // An IOException on deletion is ignored, so a file still held open leaves the folder
            // behind without failing the test.
            try { Directory.Delete(m_workDir, true); } catch (IOException) { }
        }

        private string ReadLog()
        {
            // Single throws unless exactly one log whose name has eight characters after the
            // underscore exists.
            var logFile = Directory.GetFiles(m_workDir, "XPhoneServerBackup_????????.log", SearchOption.AllDirectories).Single();
            // FileShare.ReadWrite lets the log be read while a writer may still hold it open.
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void RestoreLatestWithoutBackupsWritesDefaultConfigAndLogsThatNoneWasFound()
        {
            // The constructor alone does the work; the instance is not kept.
            new BackupController(new[] { "/restoreLatest" });

            string log = ReadLog();
            Assert.Contains("Program start", log);
            Assert.Contains("ERR StartRestoreLatestBackup: No backup zip files found", log);
            // Exactly one XML file must exist below the folder.
            Assert.Single(Directory.GetFiles(m_workDir, "*.xml", SearchOption.AllDirectories));
        }
    }
}
