// Stand-in for Microsoft SQL Server (see Program.cs): the engine. Runs parsed statements against the
// catalog's databases, keeps the sessions and running requests that sys.dm_exec_requests and KILL
// see, and does backup and restore with progress.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace SqlServerStandIn
{
    internal class Session
    {
        public int Spid;
        public string Login;
        public string Database;
        public string LoginDatabase;
        public string Host, App;
        public DateTime LoginTime = DateTime.Now;
        public bool NoCount;
        public object LastIdentity;
        public int RowCount;
        public volatile bool Killed;
        public volatile Request Current;
        public Action Close;
    }

    internal class Request
    {
        public long Id;
        public Session Session;
        public string Text;
        public string Command = "SELECT";
        public DateTime Start = DateTime.Now;
        public volatile float Percent;
        public long EstimatedMs;
        public volatile bool Cancelled;
        /// <summary>
        /// The sql_handle is just the 8 bytes of the request id, much shorter than the handles SQL
        /// Server gives out.
        /// </summary>
        public byte[] Handle => BitConverter.GetBytes(Id);
    }

    /// <summary>Thrown when a request stops because of KILL or an attention from the client.</summary>
    internal class RequestCancelled : Exception { }

    internal class ResultSet
    {
        public List<string> Names = new List<string>();
        public List<Type> Types = new List<Type>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>What a statement sends back: rows and/or a row count, and the DONE token's command.</summary>
    internal interface IResponse
    {
        void Rows(ResultSet rs);
        void Done(ushort curCmd, int? count, bool more);
        void Info(int number, string message);
        void Flush();
        void DatabaseChanged(string from, string to);
    }

    internal class Binding
    {
        public string Alias;
        public string[] Names;
        public Type[] Types;
        public object[] Values;
    }

    internal class RowCtx
    {
        public List<Binding> B = new List<Binding>();
        public List<RowCtx> Group;

        public RowCtx With(Binding b)
        {
            var c = new RowCtx();
            c.B.AddRange(B);
            c.B.Add(b);
            return c;
        }
    }

    internal partial class Engine
    {
        public readonly Catalog Catalog;
        public readonly Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<Session> Sessions = new List<Session>();
        public readonly List<Request> Requests = new List<Request>();
        /// <summary>
        /// Milliseconds slept after each of the 100 progress steps of a backup or restore; this
        /// value alone sets how long those statements take.
        /// </summary>
        public int StepMs = 20;
        public TdsServer Server;
        public readonly object Lock = new object();
        private int _nextSpid = 51;
        private long _nextRequest = 1;

        public Engine(string dataDir) { Catalog = new Catalog(dataDir); }

        public Session NewSession()
        {
            lock (Lock)
            {
                var used = new HashSet<int>(Sessions.Select(x => x.Spid));
                int spid = 51;
                while (used.Contains(spid)) spid++;
                var s = new Session { Spid = spid };
                Sessions.Add(s);
                return s;
            }
        }

        public void EndSession(Session s)
        {
            lock (Lock) Sessions.Remove(s);
        }

        /// <summary>Checks a login and its database; returns null when accepted, else the error to send.</summary>
        public SqlError Login(Session s, string user, string password, string database)
        {
            lock (Lock)
            {
                if (string.IsNullOrEmpty(user) || !Users.TryGetValue(user, out var pw) || pw != password)
                    return new SqlError(18456, "Login failed for user '" + user + "'.", 14, 1);
                if (string.IsNullOrEmpty(database)) database = "master";
                var db = FindDatabase(database);
                if (db == null)
                    return new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11, 1);
                CheckAccess(s, db);
                s.Login = user;
                s.Database = s.LoginDatabase = db.Name;
                return null;
            }
        }

        private void CheckAccess(Session s, Database db)
        {
            if (db.UserAccess == "SINGLE_USER" && Sessions.Any(o => o != s && !o.Killed && o.Login != null && string.Equals(o.Database, db.Name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(924, "Database '" + db.Name + "' is already open and can only have one user at a time.", 14, 1);
        }

        public Database FindDatabase(string name)
        {
            Catalog.Databases.TryGetValue(name, out var db);
            return db;
        }

        private Database GetDatabase(string name)
        {
            var db = FindDatabase(name);
            if (db == null) throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            return db;
        }

        /// <summary>Runs a batch. Parameters are those of an RPC (sp_executesql), else empty.</summary>
        public void Execute(Session s, string text, Dictionary<string, object> parameters, IResponse resp, Action<Request> started)
        {
            var req = new Request { Session = s, Text = text };
            var stmts = SqlParser.ParseBatch(text);
            lock (Lock)
            {
                req.Id = _nextRequest++;
                if (stmts.Count > 0) req.Command = CommandName(stmts[0]);
                Requests.Add(req);
                s.Current = req;
            }
            started?.Invoke(req);
            try
            {
                if (stmts.Count == 0) resp.Done(0, null, false);
                for (int i = 0; i < stmts.Count; i++)
                {
                    if (req.Cancelled) throw new RequestCancelled();
                    var x = new Exec(this, s, req, parameters ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), resp);
                    x.Run(stmts[i], i < stmts.Count - 1);
                }
            }
            finally
            {
                lock (Lock)
                {
                    Requests.Remove(req);
                    s.Current = null;
                }
            }
        }

        private static string CommandName(Stmt st)
        {
            switch (st)
            {
                case BackupStmt _: return "BACKUP DATABASE";
                case RestoreStmt r: return r.Kind == "DATABASE" ? "RESTORE DATABASE" : "RESTORE HEADERONLY";
                case InsertStmt _: return "INSERT";
                case UpdateStmt _: return "UPDATE";
                case DeleteStmt _: return "DELETE";
                case MergeStmt _: return "MERGE";
                case KillStmt _: return "KILL";
                case AlterDatabaseStmt _: return "ALTER DATABASE";
                // Every statement not listed here shows as SELECT in sys.dm_exec_requests, among
                // them CREATE, DROP, USE, SET and IF. SQL Server names the actual command.
                default: return "SELECT";
            }
        }

        /// <summary>KILL: ends the session's running request and its connection.</summary>
        public void Kill(Session by, int spid)
        {
            Session target;
            lock (Lock)
            {
                if (spid == by.Spid) throw new SqlError(6104, "Cannot use KILL to kill your own process.");
                target = Sessions.FirstOrDefault(x => x.Spid == spid && !x.Killed);
                if (target == null) throw new SqlError(6106, "Process ID " + spid + " is not an active process ID.");
                target.Killed = true;
            }
            var req = target.Current;
            if (req != null) req.Cancelled = true;
            else target.Close?.Invoke();
        }

        /// <summary>The state of one statement's run.</summary>
        private partial class Exec
        {
            private readonly Engine _e;
            private readonly Session _s;
            private readonly Request _req;
            private readonly Dictionary<string, object> _params;
            private readonly IResponse _resp;

            public Exec(Engine e, Session s, Request req, Dictionary<string, object> p, IResponse resp)
            {
                _e = e;
                _s = s;
                _req = req;
                _params = p;
                _resp = resp;
            }

            public void Run(Stmt st, bool more)
            {
                switch (st)
                {
                    case SelectStmt sel:
                        {
                            ResultSet rs;
                            lock (_e.Lock) rs = Select(sel);
                            _s.RowCount = rs.Rows.Count;
                            _resp.Rows(rs);
                            _resp.Done(0xC1, _s.NoCount ? (int?)null : rs.Rows.Count, more);
                            return;
                        }
                    case InsertStmt ins:
                        {
                            int n;
                            lock (_e.Lock) n = Insert(ins);
                            _s.RowCount = n;
                            _resp.Done(0xC3, _s.NoCount ? (int?)null : n, more);
                            return;
                        }
                    case UpdateStmt upd:
                        {
                            int n;
                            lock (_e.Lock) n = Update(upd);
                            _s.RowCount = n;
                            _resp.Done(0xC5, _s.NoCount ? (int?)null : n, more);
                            return;
                        }
                    case MergeStmt merge:
                        {
                            ResultSet rs;
                            lock (_e.Lock) rs = Merge(merge);
                            _s.RowCount = rs.Rows.Count;
                            if (merge.OutputInserted) _resp.Rows(rs);
                            _resp.Done(merge.OutputInserted ? (ushort)0xC1 : (ushort)0xC3, _s.NoCount ? (int?)null : rs.Rows.Count, more);
                            return;
                        }
                    case DeleteStmt del:
                        {
                            int n;
                            lock (_e.Lock) n = Delete(del);
                            _s.RowCount = n;
                            _resp.Done(0xC4, _s.NoCount ? (int?)null : n, more);
                            return;
                        }
                    case BackupStmt b:
                        Backup(b);
                        break;
                    case RestoreStmt r:
                        if (r.Kind == "DATABASE") RestoreDatabase(r);
                        else
                        {
                            _resp.Rows(r.Kind == "FILELISTONLY" ? FileList(r) : HeaderOnly(r));
                            _resp.Done(0xC1, null, more);
                            return;
                        }
                        break;
                    case IfStmt ifs:
                        {
                            bool cond;
                            lock (_e.Lock) cond = True(Eval(ifs.Condition, new RowCtx()));
                            var chosen = cond ? ifs.Then : ifs.Else;
                            if (chosen != null) Run(chosen, more);
                            else _resp.Done(0, null, more);
                            return;
                        }
                    case BlockStmt block:
                        for (int i = 0; i < block.Body.Count; i++) Run(block.Body[i], more || i < block.Body.Count - 1);
                        if (block.Body.Count == 0) _resp.Done(0, null, more);
                        return;
                    case KillStmt k:
                        _e.Kill(_s, Convert.ToInt32(Values.ConvertTo(Eval(k.Spid, new RowCtx()), typeof(int))));
                        break;
                    default:
                        lock (_e.Lock) Other(st);
                        break;
                }
                _resp.Done(0, null, more);
            }

            private void Other(Stmt st)
            {
                switch (st)
                {
                    case UseStmt u:
                        {
                            var db = _e.GetDatabase(u.Name);
                            _e.CheckAccess(_s, db);
                            _resp.DatabaseChanged(_s.Database, db.Name);
                            _s.Database = db.Name;
                            return;
                        }
                    case SetStmt set:
                        if (string.Equals(set.Option, "NOCOUNT", StringComparison.OrdinalIgnoreCase))
                            _s.NoCount = string.Equals(set.Value, "ON", StringComparison.OrdinalIgnoreCase);
                        return;
                    case CreateDatabaseStmt cd:
                        {
                            if (_e.FindDatabase(cd.Name) != null) throw new SqlError(1801, "Database '" + cd.Name + "' already exists. Choose a different database name.");
                            var db = _e.Catalog.Add(cd.Name, Path.Combine(_e.Catalog.DataDir, cd.Name + ".mdf"), Path.Combine(_e.Catalog.DataDir, cd.Name + "_log.ldf"));
                            db.Save();
                            _e.Catalog.SaveCatalog();
                            return;
                        }
                    case DropDatabaseStmt dd:
                        {
                            var db = _e.GetDatabase(dd.Name);
                            if (db.IsMaster || _e.Sessions.Any(x => !x.Killed && string.Equals(x.Database, db.Name, StringComparison.OrdinalIgnoreCase)))
                                throw new SqlError(3702, "Cannot drop database \"" + db.Name + "\" because it is currently in use.");
                            _e.Catalog.Databases.Remove(db.Name);
                            File.Delete(db.DataFile);
                            File.Delete(db.LogFile);
                            _e.Catalog.SaveCatalog();
                            return;
                        }
                    case CreateTableStmt ct:
                        {
                            var db = DbOf(ct.Table);
                            string name = ct.Table[ct.Table.Length - 1];
                            if (db.Tables.ContainsKey(name)) throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
                            var t = new Table { Name = name };
                            foreach (var c in ct.Columns)
                            {
                                t.Columns.Add(new Column { Name = c.Name, Type = c.Type, Nullable = c.Nullable, Identity = c.Identity, PrimaryKey = c.PrimaryKey, Step = c.Step });
                                if (c.Identity) t.NextIdentity = c.Seed;
                            }
                            db.Tables[name] = t;
                            db.Save();
                            return;
                        }
                    case DropTableStmt dt:
                        {
                            var db = DbOf(dt.Table);
                            string name = dt.Table[dt.Table.Length - 1];
                            if (!db.Tables.Remove(name) && !dt.IfExists)
                                throw new SqlError(3701, "Cannot drop the table '" + name + "', because it does not exist or you do not have permission.");
                            db.Save();
                            return;
                        }
                    case TruncateStmt tr:
                        TableOf(tr.Table).Rows.Clear();
                        DbOf(tr.Table).Save();
                        return;
                    case AlterTableStmt at:
                        {
                            var t = TableOf(at.Table);
                            foreach (var c in at.Add)
                            {
                                if (t.IndexOf(c.Name) >= 0) throw new SqlError(2705, "Column names in each table must be unique. Column name '" + c.Name + "' in table '" + t.Name + "' is specified more than once.");
                                // This refuses an identity column on a table that already has
                                // rows, whereas SQL Server numbers the existing rows when an
                                // identity column is added.
                                if ((!c.Nullable || c.Identity) && t.Rows.Count > 0)
                                    throw new SqlError(4901, "ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified, or the column being added is an identity or timestamp column, or alternatively if none of the previous conditions are satisfied the table must be empty to allow addition of this column. Column '" + c.Name + "' cannot be added to non-empty table '" + t.Name + "' because it does not satisfy these conditions.");
                                t.Columns.Add(new Column { Name = c.Name, Type = c.Type, Nullable = c.Nullable, Identity = c.Identity, PrimaryKey = c.PrimaryKey, Step = c.Step });
                                for (int i = 0; i < t.Rows.Count; i++)
                                {
                                    var r = t.Rows[i];
                                    Array.Resize(ref r, t.Columns.Count);
                                    t.Rows[i] = r;
                                }
                            }
                            DbOf(at.Table).Save();
                            return;
                        }
                    case CreateIndexStmt ci:
                        {
                            var t = TableOf(ci.Table);
                            if (t.Indexes.Any(x => string.Equals(x.Name, ci.Name, StringComparison.OrdinalIgnoreCase)))
                                throw new SqlError(1913, "The operation failed because an index or statistics with name '" + ci.Name + "' already exists on table '" + t.Name + "'.");
                            foreach (var c in ci.Columns)
                                if (t.IndexOf(c) < 0) throw new SqlError(1911, "Column name '" + c + "' does not exist in the target table or view.");
                            var ix = new Index { Name = ci.Name, Unique = ci.Unique, Columns = ci.Columns };
                            // An index here only enforces uniqueness when created and on later
                            // writes; no SELECT reads through it.
                            if (ix.Unique)
                                foreach (var row in t.Rows) CheckUnique(t, ix, row, t.Rows);
                            t.Indexes.Add(ix);
                            DbOf(ci.Table).Save();
                            return;
                        }
                    case AlterDatabaseStmt ad:
                        {
                            var db = _e.GetDatabase(ad.Name);
                            var others = _e.Sessions.Where(x => x != _s && !x.Killed && x.Login != null && string.Equals(x.Database, db.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                            if (ad.Access != "MULTI_USER" && others.Count > 0)
                            {
                                if (!ad.RollbackImmediate)
                                    throw new SqlError(5061, "ALTER DATABASE failed because a lock could not be placed on database '" + db.Name + "'. Try again later.");
                                foreach (var o in others)
                                {
                                    o.Killed = true;
                                    if (o.Current != null) o.Current.Cancelled = true;
                                    else o.Close?.Invoke();
                                }
                            }
                            db.UserAccess = ad.Access;
                            db.Save();
                            return;
                        }
                }
                // Any other statement fails with error 102 and no position, whereas SQL Server's
                // message names the token where parsing stopped.
                throw new SqlError(102, "Incorrect syntax.");
            }

            private Database DbOf(string[] name)
            {
                return _e.GetDatabase(name.Length >= 3 ? name[name.Length - 3] : _s.Database);
            }

            private Table TableOf(string[] name)
            {
                var db = DbOf(name);
                string t = name[name.Length - 1];
                if (!db.Tables.TryGetValue(t, out var table)) throw new SqlError(208, "Invalid object name '" + string.Join(".", name) + "'.");
                return table;
            }

            // ---------------- data statements ----------------

            private int Insert(InsertStmt ins)
            {
                var db = DbOf(ins.Table);
                var t = TableOf(ins.Table);
                List<int> cols;
                if (ins.Columns != null)
                {
                    cols = new List<int>();
                    foreach (var c in ins.Columns)
                    {
                        int i = t.IndexOf(c);
                        if (i < 0) throw new SqlError(207, "Invalid column name '" + c + "'.");
                        // Explicit identity values are always refused, because no IDENTITY_INSERT
                        // setting exists anywhere in this engine.
                        if (t.Columns[i].Identity) throw new SqlError(544, "Cannot insert explicit value for identity column in table '" + t.Name + "' when IDENTITY_INSERT is set to OFF.");
                        cols.Add(i);
                    }
                }
                else cols = Enumerable.Range(0, t.Columns.Count).Where(i => !t.Columns[i].Identity).ToList();

                var sources = new List<object[]>();
                if (ins.Select != null) sources.AddRange(Select(ins.Select).Rows);
                else foreach (var r in ins.Values) sources.Add(r.Select(x => Eval(x, new RowCtx())).ToArray());

                var added = new List<object[]>();
                foreach (var src in sources)
                {
                    if (src.Length != cols.Count)
                        throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                    var row = new object[t.Columns.Count];
                    for (int i = 0; i < cols.Count; i++) row[cols[i]] = t.Columns[cols[i]].Type.Convert(src[i]);
                    for (int i = 0; i < t.Columns.Count; i++)
                        if (t.Columns[i].Identity)
                        {
                            row[i] = t.Columns[i].Type.Convert(t.NextIdentity);
                            _s.LastIdentity = t.NextIdentity;
                            t.NextIdentity += t.Columns[i].Step;
                        }
                    Check(t, row, t.Rows.Concat(added));
                    added.Add(row);
                }
                t.Rows.AddRange(added);
                db.Save();
                return added.Count;
            }

            private static void Check(Table t, object[] row, IEnumerable<object[]> others)
            {
                for (int i = 0; i < t.Columns.Count; i++)
                    if (row[i] == null && !t.Columns[i].Nullable)
                        throw new SqlError(515, "Cannot insert the value NULL into column '" + t.Columns[i].Name + "', table '" + t.Name + "'; column does not allow nulls. INSERT fails.");
                var key = Enumerable.Range(0, t.Columns.Count).Where(i => t.Columns[i].PrimaryKey).ToList();
                if (key.Count > 0 && others.Any(o => o != row && key.All(k => Values.Compare(o[k], row[k]) == 0)))
                    throw new SqlError(2627, "Violation of PRIMARY KEY constraint 'PK_" + t.Name + "'. Cannot insert duplicate key in object 'dbo." + t.Name + "'.", 14);
                foreach (var ix in t.Indexes.Where(x => x.Unique)) CheckUnique(t, ix, row, others);
            }

            private static void CheckUnique(Table t, Index ix, object[] row, IEnumerable<object[]> others)
            {
                var cols = ix.Columns.Select(t.IndexOf).ToList();
                if (others.Any(o => o != row && cols.All(k => (o[k] == null && row[k] == null) || (o[k] != null && row[k] != null && Values.Compare(o[k], row[k]) == 0))))
                    throw new SqlError(2601, "Cannot insert duplicate key row in object 'dbo." + t.Name + "' with unique index '" + ix.Name + "'.", 14);
            }

            private Binding TableBinding(Table t, string alias, object[] values)
            {
                return new Binding { Alias = alias ?? t.Name, Names = t.Columns.Select(c => c.Name).ToArray(), Types = t.Columns.Select(c => c.Type.ClrType).ToArray(), Values = values };
            }

            private int Update(UpdateStmt upd)
            {
                var db = DbOf(upd.Table);
                var t = TableOf(upd.Table);
                var sets = upd.Sets.Select(kv =>
                {
                    int i = t.IndexOf(kv.Key);
                    if (i < 0) throw new SqlError(207, "Invalid column name '" + kv.Key + "'.");
                    if (t.Columns[i].Identity) throw new SqlError(8102, "Cannot update identity column '" + kv.Key + "'.");
                    return new KeyValuePair<int, Expr>(i, kv.Value);
                }).ToList();
                var changes = new List<KeyValuePair<object[], object[]>>();
                foreach (var row in t.Rows)
                {
                    var ctx = new RowCtx().With(TableBinding(t, null, row));
                    if (upd.Where != null && !True(Eval(upd.Where, ctx))) continue;
                    var n = (object[])row.Clone();
                    foreach (var kv in sets) n[kv.Key] = t.Columns[kv.Key].Type.Convert(Eval(kv.Value, ctx));
                    changes.Add(new KeyValuePair<object[], object[]>(row, n));
                }
                var after = t.Rows.Select(r => changes.FirstOrDefault(c => c.Key == r).Value ?? r).ToList();
                foreach (var c in changes) Check(t, c.Value, after);
                t.Rows = after;
                db.Save();
                return changes.Count;
            }

            /// <summary>Each source row updates the target rows it matches, or is inserted when it matches none; the rows written.</summary>
            private ResultSet Merge(MergeStmt m)
            {
                var db = DbOf(m.Table);
                var t = TableOf(m.Table);
                var written = new ResultSet { Names = t.Columns.Select(c => c.Name).ToList(), Types = t.Columns.Select(c => c.Type.ClrType).ToList() };
                foreach (var sourceRow in m.Rows)
                {
                    var values = sourceRow.Select(x => Eval(x, new RowCtx())).ToArray();
                    var source = new Binding { Alias = m.SourceAlias, Names = m.SourceColumns.ToArray(), Types = values.Select(v => v?.GetType() ?? typeof(object)).ToArray(), Values = values };
                    var matched = t.Rows.Where(row => True(Eval(m.On, new RowCtx().With(TableBinding(t, m.TargetAlias, row)).With(source)))).ToList();
                    if (matched.Count > 0 && m.Sets != null)
                    {
                        foreach (var row in matched)
                        {
                            var ctx = new RowCtx().With(TableBinding(t, m.TargetAlias, row)).With(source);
                            var n = (object[])row.Clone();
                            foreach (var kv in m.Sets)
                            {
                                int i = t.IndexOf(kv.Key);
                                if (i < 0) throw new SqlError(207, "Invalid column name '" + kv.Key + "'.");
                                n[i] = t.Columns[i].Type.Convert(Eval(kv.Value, ctx));
                            }
                            Check(t, n, t.Rows.Where(r => r != row));
                            t.Rows[t.Rows.IndexOf(row)] = n;
                            written.Rows.Add(n);
                        }
                    }
                    else if (matched.Count == 0 && m.InsertColumns != null)
                    {
                        var ctx = new RowCtx().With(source);
                        var row = new object[t.Columns.Count];
                        for (int i = 0; i < m.InsertColumns.Count; i++)
                        {
                            int c = t.IndexOf(m.InsertColumns[i]);
                            if (c < 0) throw new SqlError(207, "Invalid column name '" + m.InsertColumns[i] + "'.");
                            row[c] = t.Columns[c].Type.Convert(Eval(m.InsertValues[i], ctx));
                        }
                        for (int i = 0; i < t.Columns.Count; i++)
                            if (t.Columns[i].Identity)
                            {
                                row[i] = t.Columns[i].Type.Convert(t.NextIdentity);
                                _s.LastIdentity = t.NextIdentity;
                                t.NextIdentity += t.Columns[i].Step;
                            }
                        Check(t, row, t.Rows);
                        t.Rows.Add(row);
                        written.Rows.Add(row);
                    }
                }
                db.Save();
                return written;
            }

            private int Delete(DeleteStmt del)
            {
                var db = DbOf(del.Table);
                var t = TableOf(del.Table);
                int n = t.Rows.RemoveAll(row => del.Where == null || True(Eval(del.Where, new RowCtx().With(TableBinding(t, null, row)))));
                db.Save();
                return n;
            }

            // ---------------- SELECT ----------------

            private class Source
            {
                public string Alias;
                public string[] Names;
                public Type[] Types;
                public Func<RowCtx, IEnumerable<object[]>> Rows;
            }

            private Source SourceOf(FromItem f)
            {
                if (f.Function != null)
                {
                    var fn = f.Function;
                    // Only this one table-valued function may appear in FROM; any other function
                    // name gives error 208.
                    if (fn.Name.EndsWith("DM_EXEC_SQL_TEXT", StringComparison.OrdinalIgnoreCase))
                        return new Source
                        {
                            Alias = f.Alias ?? "dm_exec_sql_text",
                            Names = new[] { "dbid", "text" },
                            Types = new[] { typeof(short), typeof(string) },
                            Rows = ctx =>
                            {
                                var h = Eval(fn.Args[0], ctx) as byte[];
                                var r = h == null ? null : _e.Requests.FirstOrDefault(x => x.Handle.SequenceEqual(h));
                                return r == null ? new object[0][] : new[] { new object[] { (short)DbId(r.Session.Database), r.Text } };
                            },
                        };
                    throw new SqlError(208, "Invalid object name '" + fn.Name + "'.");
                }
                var n = f.Name;
                string schema = n.Length >= 2 ? n[n.Length - 2] : "dbo";
                string name = n[n.Length - 1];
                if (string.Equals(schema, "sys", StringComparison.OrdinalIgnoreCase))
                {
                    var sys = SystemView(name, n.Length >= 3 ? n[n.Length - 3] : _s.Database);
                    if (sys == null) throw new SqlError(208, "Invalid object name '" + string.Join(".", n) + "'.");
                    sys.Alias = f.Alias ?? name;
                    return sys;
                }
                var t = TableOf(n);
                return new Source { Alias = f.Alias ?? t.Name, Names = t.Columns.Select(c => c.Name).ToArray(), Types = t.Columns.Select(c => c.Type.ClrType).ToArray(), Rows = ctx => t.Rows };
            }

            private int DbId(string name) => _e.FindDatabase(name ?? "master")?.Id ?? 0;

            private static Source View(string[] names, Type[] types, IEnumerable<object[]> rows)
            {
                var list = rows.ToList();
                return new Source { Names = names, Types = types, Rows = ctx => list };
            }

            private Source SystemView(string name, string dbName)
            {
                switch (name.ToLowerInvariant())
                {
                    case "dm_exec_requests":
                        return View(
                            new[] { "session_id", "request_id", "start_time", "status", "command", "sql_handle", "database_id", "percent_complete", "estimated_completion_time", "total_elapsed_time" },
                            new[] { typeof(short), typeof(int), typeof(DateTime), typeof(string), typeof(string), typeof(byte[]), typeof(short), typeof(float), typeof(long), typeof(int) },
                            _e.Requests.Select(r => new object[]
                            {
                                (short)r.Session.Spid, 0, r.Start, r == _req ? "running" : "suspended", r.Command, r.Handle,
                                (short)DbId(r.Session.Database), r.Percent, r.EstimatedMs, (int)(DateTime.Now - r.Start).TotalMilliseconds,
                            }));
                    case "dm_exec_sessions":
                    // sysprocesses returns the same rows and columns as dm_exec_sessions here, so
                    // its id column is session_id. SQL Server's sys.sysprocesses calls that column
                    // spid.
                    case "sysprocesses":
                        return View(
                            new[] { "session_id", "login_time", "host_name", "program_name", "login_name", "status", "database_id" },
                            new[] { typeof(short), typeof(DateTime), typeof(string), typeof(string), typeof(string), typeof(string), typeof(short) },
                            _e.Sessions.Where(x => x.Login != null && !x.Killed).Select(x => new object[]
                            {
                                (short)x.Spid, x.LoginTime, x.Host, x.App, x.Login, x.Current != null ? "running" : "sleeping", (short)DbId(x.Database),
                            }));
                    case "databases":
                        return View(
                            new[] { "name", "database_id", "create_date", "user_access_desc", "state_desc" },
                            new[] { typeof(string), typeof(int), typeof(DateTime), typeof(string), typeof(string) },
                            _e.Catalog.Databases.Values.OrderBy(d => d.Id).Select(d => new object[] { d.Name, d.Id, d.Created, d.UserAccess, "ONLINE" }));
                    case "master_files":
                        return View(
                            new[] { "database_id", "file_id", "type_desc", "name", "physical_name" },
                            new[] { typeof(int), typeof(int), typeof(string), typeof(string), typeof(string) },
                            _e.Catalog.Databases.Values.Where(d => !d.IsMaster).OrderBy(d => d.Id).SelectMany(d => new[]
                            {
                                new object[] { d.Id, 1, "ROWS", d.DataLogical, d.DataFile },
                                new object[] { d.Id, 2, "LOG", d.LogLogical, d.LogFile },
                            }));
                    case "tables":
                        {
                            var db = _e.GetDatabase(dbName);
                            return View(
                                new[] { "name", "object_id", "create_date" },
                                new[] { typeof(string), typeof(int), typeof(DateTime) },
                                db.Tables.Values.Select(t => new object[] { t.Name, ObjectId(t), t.Created }));
                        }
                }
                return null;
            }

            private static int ObjectId(Table t)
            {
                // object_id comes from a hash of the upper-cased name rather than an id the server
                // assigns. So tables with the same name in two databases share one id, and a
                // dropped and recreated table keeps its old id.
                int h = 17;
                foreach (char ch in t.Name.ToUpperInvariant()) h = unchecked(h * 31 + ch);
                return h & 0x7fffffff;
            }

            private static bool HasAggregate(Expr e)
            {
                switch (e)
                {
                    case FuncExpr f: return IsAggregate(f.Name) || f.Args.Any(HasAggregate);
                    case BinaryExpr b: return HasAggregate(b.Left) || HasAggregate(b.Right);
                    case UnaryExpr u: return HasAggregate(u.Operand);
                    case CastExpr c: return HasAggregate(c.Value);
                    case CaseExpr c: return (c.Operand != null && HasAggregate(c.Operand)) || c.Whens.Any(w => HasAggregate(w.Key) || HasAggregate(w.Value)) || (c.Else != null && HasAggregate(c.Else));
                    default: return false;
                }
            }

            private static bool IsAggregate(string name) => name == "COUNT" || name == "SUM" || name == "MIN" || name == "MAX" || name == "AVG" || name == "COUNT_BIG";

            public ResultSet Select(SelectStmt sel)
            {
                // rows of the FROM clause
                var schema = new RowCtx();
                var ctxs = new List<RowCtx> { new RowCtx() };
                foreach (var f in sel.From)
                {
                    var src = SourceOf(f);
                    var nulls = new Binding { Alias = src.Alias, Names = src.Names, Types = src.Types, Values = new object[src.Names.Length] };
                    schema = schema.With(nulls);
                    var next = new List<RowCtx>();
                    foreach (var ctx in ctxs)
                    {
                        bool any = false;
                        foreach (var row in src.Rows(ctx))
                        {
                            var c = ctx.With(new Binding { Alias = src.Alias, Names = src.Names, Types = src.Types, Values = row });
                            if (f.On != null && !True(Eval(f.On, c))) continue;
                            any = true;
                            next.Add(c);
                        }
                        if (!any && f.Join == "LEFT") next.Add(ctx.With(nulls));
                    }
                    ctxs = next;
                }
                if (sel.Where != null) ctxs = ctxs.Where(c => True(Eval(sel.Where, c))).ToList();

                // groups
                bool grouped = sel.GroupBy.Count > 0 || sel.Items.Any(i => i.Expr != null && HasAggregate(i.Expr));
                if (grouped)
                {
                    var groups = new List<RowCtx>();
                    if (sel.GroupBy.Count == 0) groups.Add(new RowCtx { B = (ctxs.FirstOrDefault() ?? schema).B, Group = ctxs });
                    else
                        foreach (var g in ctxs.GroupBy(c => string.Join("\u0001", sel.GroupBy.Select(x => Key(Eval(x, c))))))
                            groups.Add(new RowCtx { B = g.First().B, Group = g.ToList() });
                    ctxs = groups;
                }

                // projection
                var rs = new ResultSet();
                var exprs = new List<Expr>();
                foreach (var item in sel.Items)
                {
                    if (item.Star)
                    {
                        foreach (var b in schema.B)
                        {
                            if (item.StarOf != null && !string.Equals(b.Alias, item.StarOf, StringComparison.OrdinalIgnoreCase)) continue;
                            for (int i = 0; i < b.Names.Length; i++)
                            {
                                rs.Names.Add(b.Names[i]);
                                rs.Types.Add(b.Types[i]);
                                exprs.Add(new ColumnExpr { Qualifier = b.Alias, Name = b.Names[i] });
                            }
                        }
                        continue;
                    }
                    rs.Names.Add(item.Alias ?? (item.Expr as ColumnExpr)?.Name ?? "");
                    rs.Types.Add(StaticType(item.Expr, schema));
                    exprs.Add(item.Expr);
                }
                var outRows = ctxs.Select(c => new KeyValuePair<RowCtx, object[]>(c, exprs.Select(x => Eval(x, c)).ToArray())).ToList();
                if (sel.Distinct)
                    outRows = outRows.GroupBy(r => string.Join("\u0001", r.Value.Select(Key))).Select(g => g.First()).ToList();

                if (sel.OrderBy.Count > 0)
                {
                    var keys = outRows.Select(r => sel.OrderBy.Select(o => OrderKey(o.Key, r, sel, rs)).ToArray()).ToList();
                    var idx = Enumerable.Range(0, outRows.Count).ToList();
                    idx.Sort((a, b) =>
                    {
                        for (int k = 0; k < sel.OrderBy.Count; k++)
                        {
                            object x = keys[a][k], y = keys[b][k];
                            int c = x == null ? (y == null ? 0 : -1) : y == null ? 1 : Values.Compare(x, y);
                            if (c != 0) return sel.OrderBy[k].Value ? -c : c;
                        }
                        return a.CompareTo(b);
                    });
                    outRows = idx.Select(i => outRows[i]).ToList();
                }
                if (sel.Top != null) outRows = outRows.Take(Convert.ToInt32(Eval(sel.Top, new RowCtx()))).ToList();
                rs.Rows = outRows.Select(r => r.Value).ToList();
                for (int i = 0; i < rs.Types.Count; i++)
                    if (rs.Types[i] == null)
                        rs.Types[i] = rs.Rows.Select(r => r[i]).FirstOrDefault(v => v != null)?.GetType() ?? typeof(string);
                for (int i = 0; i < rs.Types.Count; i++)
                    foreach (var r in rs.Rows) r[i] = Values.ConvertTo(r[i], rs.Types[i]);
                return rs;
            }

            private object OrderKey(Expr e, KeyValuePair<RowCtx, object[]> row, SelectStmt sel, ResultSet rs)
            {
                if (e is LiteralExpr l && l.Value is int ordinal) return row.Value[ordinal - 1];
                if (e is ColumnExpr c && c.Qualifier == null)
                {
                    int i = sel.Items.FindIndex(x => string.Equals(x.Alias, c.Name, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0 && !sel.Items.Take(i).Any(x => x.Star)) return row.Value[i];
                }
                return Eval(e, row.Key);
            }

            private static string Key(object v) => v == null ? "\u0000" : v is string s ? s.ToUpperInvariant().TrimEnd(' ') : Values.ConvertTo(v, typeof(string)) as string;

            private Type StaticType(Expr e, RowCtx schema)
            {
                switch (e)
                {
                    case ColumnExpr c:
                        {
                            var r = Resolve(c, schema);
                            return r.Key.Types[r.Value];
                        }
                    case CastExpr cast: return cast.Type.ClrType;
                    case FuncExpr f when f.Name == "COUNT" || f.Name == "@@SPID": return f.Name == "COUNT" ? typeof(int) : typeof(short);
                    case FuncExpr f when f.Name == "COUNT_BIG": return typeof(long);
                    case FuncExpr f when f.Name == "SERVERPROPERTY" || f.Name == "DB_NAME" || f.Name == "@@VERSION" || f.Name == "@@SERVERNAME": return typeof(string);
                    case FuncExpr f when (f.Name == "MIN" || f.Name == "MAX") && f.Args.Count == 1: return StaticType(f.Args[0], schema);
                    case FuncExpr f when f.Name == "GETDATE" || f.Name == "DATEADD": return typeof(DateTime);
                    default: return null;
                }
            }
        }
    }
}
