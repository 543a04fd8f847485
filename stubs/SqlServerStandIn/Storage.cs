// Stand-in for Microsoft SQL Server (see Program.cs): databases, tables and rows, and their files.
// A database lives in a data file (<name>.mdf, the stand-in's own binary format: tables, columns,
// rows) and a log file (<name>_log.ldf, a header only). The catalog of databases and their files is
// master.cat in the data folder. A backup file holds one or more backup sets; each set names the
// database, its logical and physical files, and carries the data file's image.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SqlServerStandIn
{
    internal class Column
    {
        public string Name;
        public SqlType Type;
        public bool Nullable = true;
        public bool Identity;
        public bool PrimaryKey;
        public long Step = 1;
    }

    internal class Index
    {
        public string Name;
        public bool Unique;
        public List<string> Columns = new List<string>();
    }

    internal class Table
    {
        public string Name;
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
        public List<Index> Indexes = new List<Index>();
        public long NextIdentity = 1;
        public DateTime Created = DateTime.Now;

        public int IndexOf(string column) => Columns.FindIndex(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
    }

    internal class Database
    {
        public int Id;
        public string Name;
        public string DataFile;
        public string LogFile;
        public string DataLogical, LogLogical;
        public string UserAccess = "MULTI_USER";
        public DateTime Created = DateTime.Now;
        public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        public bool IsMaster => string.Equals(Name, "master", StringComparison.OrdinalIgnoreCase);

        private const string Magic = "SQLSTANDIN-MDF-2";

        public byte[] Image()
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(Name);
                w.Write(UserAccess);
                w.Write(Tables.Count);
                foreach (var t in Tables.Values)
                {
                    w.Write(t.Name);
                    w.Write(t.NextIdentity);
                    w.Write(t.Columns.Count);
                    foreach (var c in t.Columns)
                    {
                        w.Write(c.Name);
                        w.Write(c.Type.Name);
                        w.Write(c.Type.Length);
                        w.Write(c.Type.Scale);
                        w.Write(c.Nullable);
                        w.Write(c.Identity);
                        w.Write(c.PrimaryKey);
                        w.Write(c.Step);
                    }
                    w.Write(t.Indexes.Count);
                    foreach (var ix in t.Indexes)
                    {
                        w.Write(ix.Name);
                        w.Write(ix.Unique);
                        w.Write(string.Join("\t", ix.Columns));
                    }
                    w.Write(t.Rows.Count);
                    foreach (var r in t.Rows)
                        foreach (var v in r)
                            WriteValue(w, v);
                }
            }
            return ms.ToArray();
        }

        /// <summary>Replaces this database's name, options and tables with those in a data file image.</summary>
        public void Load(byte[] image)
        {
            using (var r = new BinaryReader(new MemoryStream(image)))
            {
                if (r.ReadString() != Magic) throw new InvalidDataException("not a data file");
                r.ReadString();
                UserAccess = r.ReadString();
                Tables.Clear();
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    var t = new Table { Name = r.ReadString(), NextIdentity = r.ReadInt64() };
                    int cols = r.ReadInt32();
                    for (int c = 0; c < cols; c++)
                        t.Columns.Add(new Column
                        {
                            Name = r.ReadString(),
                            Type = new SqlType { Name = r.ReadString(), Length = r.ReadInt32(), Scale = r.ReadInt32() },
                            Nullable = r.ReadBoolean(),
                            Identity = r.ReadBoolean(),
                            PrimaryKey = r.ReadBoolean(),
                            Step = r.ReadInt64(),
                        });
                    int indexes = r.ReadInt32();
                    for (int x = 0; x < indexes; x++)
                        t.Indexes.Add(new Index { Name = r.ReadString(), Unique = r.ReadBoolean(), Columns = r.ReadString().Split('\t').ToList() });
                    int rows = r.ReadInt32();
                    for (int k = 0; k < rows; k++)
                    {
                        var row = new object[cols];
                        for (int c = 0; c < cols; c++) row[c] = ReadValue(r);
                        t.Rows.Add(row);
                    }
                    Tables[t.Name] = t;
                }
            }
        }

        public void Save()
        {
            // The master database is never written to disk in this stub and never loaded from one,
            // so it holds no tables from run to run, unlike SQL Server, which keeps master in its
            // own data and log files.
            if (IsMaster) return;
            Directory.CreateDirectory(Path.GetDirectoryName(DataFile));
            File.WriteAllBytes(DataFile, Image());
            if (!File.Exists(LogFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.WriteAllText(LogFile, "SQLSTANDIN-LDF-1 " + Name + "\n");
            }
        }

        private static void WriteValue(BinaryWriter w, object v)
        {
            switch (v)
            {
                case null: w.Write((byte)0); break;
                case int i: w.Write((byte)1); w.Write(i); break;
                case long l: w.Write((byte)2); w.Write(l); break;
                case short s: w.Write((byte)3); w.Write(s); break;
                case byte b: w.Write((byte)4); w.Write(b); break;
                case bool x: w.Write((byte)5); w.Write(x); break;
                case float f: w.Write((byte)6); w.Write(f); break;
                case double d: w.Write((byte)7); w.Write(d); break;
                case decimal m: w.Write((byte)8); w.Write(m); break;
                case string s2: w.Write((byte)9); w.Write(s2); break;
                case DateTime dt: w.Write((byte)10); w.Write(dt.Ticks); break;
                case Guid g: w.Write((byte)11); w.Write(g.ToByteArray()); break;
                case byte[] bytes: w.Write((byte)12); w.Write(bytes.Length); w.Write(bytes); break;
                default: throw new InvalidDataException("value type " + v.GetType());
            }
        }

        private static object ReadValue(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0: return null;
                case 1: return r.ReadInt32();
                case 2: return r.ReadInt64();
                case 3: return r.ReadInt16();
                case 4: return r.ReadByte();
                case 5: return r.ReadBoolean();
                case 6: return r.ReadSingle();
                case 7: return r.ReadDouble();
                case 8: return r.ReadDecimal();
                case 9: return r.ReadString();
                case 10: return new DateTime(r.ReadInt64());
                case 11: return new Guid(r.ReadBytes(16));
                case 12: return r.ReadBytes(r.ReadInt32());
                default: throw new InvalidDataException("bad value tag");
            }
        }
    }

    /// <summary>One backup set of a backup file.</summary>
    internal class BackupSet
    {
        public string DatabaseName;
        public string DataLogical, DataPhysical, LogLogical, LogPhysical;
        public DateTime Started, Finished;
        public byte[] Image;

        public const string Magic = "SQLSTANDIN-BAK-1";

        /// <summary>The set's header, everything but the image; the image follows it as length and bytes.</summary>
        public byte[] Header()
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(DatabaseName);
                w.Write(DataLogical);
                w.Write(DataPhysical);
                w.Write(LogLogical);
                w.Write(LogPhysical);
                w.Write(Started.Ticks);
                w.Write(Image.Length);
            }
            return ms.ToArray();
        }

        public static List<BackupSet> ReadAll(string file)
        {
            var sets = new List<BackupSet>();
            using (var r = new BinaryReader(File.OpenRead(file)))
            {
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    if (r.ReadString() != Magic) throw new InvalidDataException();
                    var s = new BackupSet
                    {
                        DatabaseName = r.ReadString(),
                        DataLogical = r.ReadString(),
                        DataPhysical = r.ReadString(),
                        LogLogical = r.ReadString(),
                        LogPhysical = r.ReadString(),
                        Started = new DateTime(r.ReadInt64()),
                    };
                    int len = r.ReadInt32();
                    s.Image = r.ReadBytes(len);
                    if (s.Image.Length != len) throw new InvalidDataException();
                    s.Finished = new DateTime(r.ReadInt64());
                    sets.Add(s);
                }
            }
            return sets;
        }

        public static int Pages(long bytes) => (int)((bytes + 8191) / 8192);
    }

    /// <summary>The server's databases and their catalog file.</summary>
    internal class Catalog
    {
        public readonly string DataDir;
        public readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        private int _nextId = 5;

        public Catalog(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            // Only master is registered here, unlike SQL Server, which also has the system
            // databases tempdb, model and msdb with ids 2 to 4; the first user id of 5 follows SQL
            // Server's numbering.
            Databases["master"] = new Database { Id = 1, Name = "master" };
            string cat = Path.Combine(DataDir, "master.cat");
            if (File.Exists(cat))
                foreach (var line in File.ReadAllLines(cat))
                {
                    var f = line.Split('\t');
                    if (f.Length < 6) continue;
                    var db = new Database { Id = int.Parse(f[0]), Name = f[1], DataFile = f[2], LogFile = f[3], DataLogical = f[4], LogLogical = f[5] };
                    db.Load(File.ReadAllBytes(db.DataFile));
                    Databases[db.Name] = db;
                    _nextId = Math.Max(_nextId, db.Id + 1);
                }
        }

        public Database Add(string name, string dataFile, string logFile)
        {
            var db = new Database { Id = _nextId++, Name = name, DataFile = dataFile, LogFile = logFile, DataLogical = name, LogLogical = name + "_log" };
            Databases[name] = db;
            return db;
        }

        public void SaveCatalog()
        {
            File.WriteAllLines(Path.Combine(DataDir, "master.cat"),
                Databases.Values.Where(d => !d.IsMaster).Select(d => string.Join("\t", d.Id, d.Name, d.DataFile, d.LogFile, d.DataLogical, d.LogLogical)));
        }

        /// <summary>
        /// Maps a disk path from a statement to a local path: a Windows drive path (C:\x\y) goes to
        /// &lt;data&gt;/C/x/y, a UNC path (\\host\share\x) to &lt;data&gt;/unc/host/share/x, a relative path under
        /// the data folder; backslashes become '/'. Absolute Unix paths stay as they are.
        /// </summary>
        public string MapPath(string p)
        {
            if (p.StartsWith(@"\\", StringComparison.Ordinal)) return Path.Combine(DataDir, "unc", p.Substring(2).Replace('\\', '/'));
            if (p.Length >= 2 && char.IsLetter(p[0]) && p[1] == ':')
                return Path.Combine(DataDir, p.Substring(0, 1).ToUpperInvariant(), p.Substring(2).Replace('\\', '/').TrimStart('/'));
            if (p.StartsWith("/", StringComparison.Ordinal)) return p; // a Unix path names its file as given: '\\' is part of a name there
            p = p.Replace('\\', '/');
            return Path.IsPathRooted(p) ? p : Path.Combine(DataDir, p);
        }
    }
}
