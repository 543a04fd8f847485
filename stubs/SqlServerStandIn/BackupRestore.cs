// Stand-in for Microsoft SQL Server (see Program.cs): BACKUP DATABASE and RESTORE. A backup writes the
// database's data file image to the backup file in 100 steps (StepMs apart); each step sets the
// request's percent_complete and, with STATS = n, sends "n percent processed." as SQL Server does. A KILL
// or an attention stops it between steps and removes what it wrote. RESTORE reads the set back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace SqlServerStandIn
{
    internal partial class Engine
    {
        private partial class Exec
        {
            private string DiskPath(Expr disk) => _e.Catalog.MapPath((string)Values.ConvertTo(Eval(disk, new RowCtx()), typeof(string)));

            private int? IntOption(Dictionary<string, Expr> options, string name, int? dflt)
            {
                if (!options.TryGetValue(name, out var e)) return null;
                return e == null ? dflt : Convert.ToInt32(Eval(e, new RowCtx()));
            }

            /// <summary>Writes data in 100 steps; each step updates the progress and checks for a cancel.</summary>
            private void Progress(Stream output, byte[] data, int? stats)
            {
                var started = DateTime.Now;
                int done = 0;
                for (int pct = 1; pct <= 100; pct++)
                {
                    if (_req.Cancelled) throw new RequestCancelled();
                    int upTo = (int)((long)data.Length * pct / 100);
                    output.Write(data, done, upTo - done);
                    output.Flush();
                    done = upTo;
                    _req.Percent = pct;
                    long elapsed = (long)(DateTime.Now - started).TotalMilliseconds;
                    _req.EstimatedMs = elapsed * (100 - pct) / pct;
                    if (stats.HasValue && stats.Value > 0 && pct % stats.Value == 0)
                    {
                        _resp.Info(3211, pct + " percent processed.");
                        _resp.Flush();
                    }
                    Thread.Sleep(_e.StepMs);
                }
            }

            private static string Rate(int pages, DateTime started)
            {
                double sec = Math.Max((DateTime.Now - started).TotalSeconds, 0.001);
                return string.Format(CultureInfo.InvariantCulture, "{0} pages in {1:0.000} seconds ({2:0.000} MB/sec).", pages, sec, pages * 8192.0 / 1048576.0 / sec);
            }

            private static SqlError Abnormal(SqlError e, string what)
            {
                e.Then = new SqlError(3013, what + " is terminating abnormally.");
                return e;
            }

            private void Backup(BackupStmt b)
            {
                string path = DiskPath(b.Disk);
                BackupSet set;
                lock (_e.Lock)
                {
                    var db = FindDb(b.Database, "BACKUP DATABASE");
                    set = new BackupSet
                    {
                        DatabaseName = db.Name,
                        DataLogical = db.DataLogical ?? db.Name,
                        DataPhysical = db.DataFile ?? Path.Combine(_e.Catalog.DataDir, db.Name + ".mdf"),
                        LogLogical = db.LogLogical ?? db.Name + "_log",
                        LogPhysical = db.LogFile ?? Path.Combine(_e.Catalog.DataDir, db.Name + "_log.ldf"),
                        Started = DateTime.Now,
                        Image = db.Image(),
                    };
                }
                bool init = b.Options.ContainsKey("INIT") || b.Options.ContainsKey("FORMAT");
                int? stats = IntOption(b.Options, "STATS", 10);
                int position = 1;
                if (!init && File.Exists(path))
                {
                    try { position = BackupSet.ReadAll(path).Count + 1; }
                    catch (Exception) { throw Abnormal(new SqlError(3241, "The media family on device '" + path + "' is incorrectly formed. SQL Server cannot process this media family."), "BACKUP DATABASE"); }
                }
                FileStream fs;
                try { fs = new FileStream(path, init ? FileMode.Create : FileMode.Append, FileAccess.Write); }
                catch (Exception e) { throw Abnormal(DeviceError(path, e), "BACKUP DATABASE"); }
                long start = fs.Length;
                bool ok = false;
                try
                {
                    // The file holds this header, the raw image and an 8-byte tick count rather
                    // than the media format SQL Server writes, so SQL Server cannot restore a file
                    // written here.
                    var header = set.Header();
                    fs.Write(header, 0, header.Length);
                    Progress(fs, set.Image, stats);
                    var trailer = BitConverter.GetBytes(DateTime.Now.Ticks);
                    fs.Write(trailer, 0, trailer.Length);
                    ok = true;
                }
                finally
                {
                    if (!ok) fs.SetLength(start);
                    fs.Dispose();
                    if (!ok && start == 0) File.Delete(path);
                }
                int pages = BackupSet.Pages(set.Image.Length);
                _resp.Info(4035, "Processed " + pages + " pages for database '" + set.DatabaseName + "', file '" + set.DataLogical + "' on file " + position + ".");
                // The log file is always reported as 1 page, whatever the database holds, whereas
                // SQL Server reports the log pages it actually read.
                _resp.Info(4035, "Processed 1 pages for database '" + set.DatabaseName + "', file '" + set.LogLogical + "' on file " + position + ".");
                _resp.Info(3014, "BACKUP DATABASE successfully processed " + Rate(pages + 1, set.Started));
            }

            private Database FindDb(string name, string what)
            {
                var db = _e.FindDatabase(name);
                if (db == null) throw Abnormal(new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly."), what);
                return db;
            }

            private static SqlError DeviceError(string path, Exception e)
            {
                int os = e is FileNotFoundException ? 2 : e is DirectoryNotFoundException ? 3 : 5;
                string text = os == 2 ? "The system cannot find the file specified." : os == 3 ? "The system cannot find the path specified." : "Access is denied.";
                return new SqlError(3201, "Cannot open backup device '" + path + "'. Operating system error " + os + "(" + text + ").");
            }

            private BackupSet ReadSet(RestoreStmt r, string what)
            {
                string path = DiskPath(r.Disk);
                List<BackupSet> sets;
                try { sets = BackupSet.ReadAll(path); }
                catch (InvalidDataException) { throw Abnormal(new SqlError(3241, "The media family on device '" + path + "' is incorrectly formed. SQL Server cannot process this media family."), what); }
                catch (EndOfStreamException) { throw Abnormal(new SqlError(3241, "The media family on device '" + path + "' is incorrectly formed. SQL Server cannot process this media family."), what); }
                catch (Exception e) { throw Abnormal(DeviceError(path, e), what); }
                int file = IntOption(r.Options, "FILE", 1) ?? 1;
                if (file < 1 || file > sets.Count) throw Abnormal(new SqlError(3206, "No entry in sysdevices was found for the file number " + file + "."), what);
                return sets[file - 1];
            }

            private ResultSet FileList(RestoreStmt r)
            {
                var set = ReadSet(r, "RESTORE FILELIST");
                var rs = new ResultSet
                {
                    Names = { "LogicalName", "PhysicalName", "Type", "FileGroupName", "Size", "MaxSize", "FileId" },
                    Types = { typeof(string), typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(long) },
                };
                // Only these seven columns come back, whereas SQL Server's RESTORE FILELISTONLY
                // returns many more; the log's size is always given as one page.
                rs.Rows.Add(new object[] { set.DataLogical, set.DataPhysical, "D", "PRIMARY", (decimal)BackupSet.Pages(set.Image.Length) * 8192, 35184372080640m, 1L });
                rs.Rows.Add(new object[] { set.LogLogical, set.LogPhysical, "L", null, 8192m, 2199023255552m, 2L });
                return rs;
            }

            private ResultSet HeaderOnly(RestoreStmt r)
            {
                string path = DiskPath(r.Disk);
                List<BackupSet> sets;
                try { sets = BackupSet.ReadAll(path); }
                catch (Exception e) { throw Abnormal(DeviceError(path, e), "RESTORE HEADERONLY"); }
                // Only five columns come back, whereas SQL Server's RESTORE HEADERONLY returns
                // many more.
                var rs = new ResultSet
                {
                    Names = { "DatabaseName", "Position", "BackupStartDate", "BackupFinishDate", "BackupSize" },
                    Types = { typeof(string), typeof(short), typeof(DateTime), typeof(DateTime), typeof(decimal) },
                };
                for (int i = 0; i < sets.Count; i++)
                    rs.Rows.Add(new object[] { sets[i].DatabaseName, (short)(i + 1), sets[i].Started, sets[i].Finished, (decimal)(BackupSet.Pages(sets[i].Image.Length) + 1) * 8192 });
                return rs;
            }

            private void RestoreDatabase(RestoreStmt r)
            {
                const string what = "RESTORE DATABASE";
                var set = ReadSet(r, what);
                var started = DateTime.Now;
                string name = r.Database;
                string dataPath, logPath;
                lock (_e.Lock)
                {
                    var existing = _e.FindDatabase(name);
                    if (existing != null)
                    {
                        if (string.Equals(_s.Database, existing.Name, StringComparison.OrdinalIgnoreCase))
                            throw Abnormal(new SqlError(3102, "RESTORE cannot process database '" + existing.Name + "' because it is in use by this session. It is recommended that the master database be used when performing this operation."), what);
                        if (existing.IsMaster) throw Abnormal(new SqlError(3108, "To restore the master database, the server must be running in single-user mode."), what);
                        if (_e.Sessions.Any(x => x != _s && !x.Killed && x.Login != null && string.Equals(x.Database, existing.Name, StringComparison.OrdinalIgnoreCase)))
                            throw Abnormal(new SqlError(3101, "Exclusive access could not be obtained because the database is in use."), what);
                        if (!r.Options.ContainsKey("REPLACE") && !string.Equals(existing.Name, set.DatabaseName, StringComparison.OrdinalIgnoreCase))
                            throw Abnormal(new SqlError(3154, "The backup set holds a backup of a database other than the existing '" + existing.Name + "' database."), what);
                    }
                    dataPath = existing?.DataFile ?? set.DataPhysical;
                    logPath = existing?.LogFile ?? set.LogPhysical;
                    foreach (var m in r.Moves)
                    {
                        string logical = (string)Values.ConvertTo(Eval(m.Key, new RowCtx()), typeof(string));
                        string target = DiskPath(m.Value);
                        if (string.Equals(logical, set.DataLogical, StringComparison.OrdinalIgnoreCase)) dataPath = target;
                        else if (string.Equals(logical, set.LogLogical, StringComparison.OrdinalIgnoreCase)) logPath = target;
                        else throw Abnormal(new SqlError(3234, "Logical file '" + logical + "' is not part of database '" + name + "'. Use RESTORE FILELISTONLY to list the logical file names."), what);
                    }
                    var owner = _e.Catalog.Databases.Values.FirstOrDefault(d => d != existing && (string.Equals(d.DataFile, dataPath) || string.Equals(d.LogFile, logPath)));
                    if (owner != null)
                        throw Abnormal(new SqlError(1834, "The file '" + dataPath + "' cannot be overwritten.  It is being used by database '" + owner.Name + "'."), what);
                }
                string tmp = dataPath + ".restoring";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dataPath));
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                        Progress(fs, set.Image, IntOption(r.Options, "STATS", 10));
                }
                catch (RequestCancelled)
                {
                    File.Delete(tmp);
                    throw;
                }
                catch (IOException e)
                {
                    File.Delete(tmp);
                    throw Abnormal(new SqlError(3634, "The operating system returned the error '" + e.Message + "' while attempting 'RestoreContainer::ValidateTargetForCreation' on '" + dataPath + "'."), what);
                }
                lock (_e.Lock)
                {
                    var db = _e.FindDatabase(name);
                    if (db != null)
                    {
                        if (db.DataFile != dataPath) File.Delete(db.DataFile);
                        if (db.LogFile != logPath) File.Delete(db.LogFile);
                    }
                    else db = _e.Catalog.Add(name, dataPath, logPath);
                    db.Load(set.Image);
                    db.DataFile = dataPath;
                    db.LogFile = logPath;
                    db.DataLogical = set.DataLogical;
                    db.LogLogical = set.LogLogical;
                    if (File.Exists(dataPath)) File.Delete(dataPath);
                    File.Move(tmp, dataPath);
                    // The log file gets one line of text instead of a transaction log, so nothing
                    // is replayed from a log during the restore.
                    File.WriteAllText(logPath, "SQLSTANDIN-LDF-1 " + name + "\n");
                    _e.Catalog.SaveCatalog();
                }
                int pages = BackupSet.Pages(set.Image.Length);
                _resp.Info(4035, "Processed " + pages + " pages for database '" + name + "', file '" + set.DataLogical + "' on file 1.");
                _resp.Info(4035, "Processed 1 pages for database '" + name + "', file '" + set.LogLogical + "' on file 1.");
                _resp.Info(3014, "RESTORE DATABASE successfully processed " + Rate(pages + 1, started));
            }
        }
    }
}
