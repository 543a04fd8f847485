// Stand-in for Microsoft SQL Server (see Program.cs): expression evaluation and the built-in
// functions the engine knows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    internal partial class Engine
    {
        private partial class Exec
        {
            private static bool True(object v) => v is bool b && b;

            /// <summary>
            /// Returns the first binding whose name matches, searching bindings in order, whereas
            /// SQL Server raises error 209 when an unqualified name matches columns of more than
            /// one source.
            /// </summary>
            private static KeyValuePair<Binding, int> Resolve(ColumnExpr c, RowCtx ctx)
            {
                foreach (var b in ctx.B)
                {
                    if (c.Qualifier != null && !string.Equals(b.Alias, c.Qualifier, StringComparison.OrdinalIgnoreCase)) continue;
                    for (int i = 0; i < b.Names.Length; i++)
                        if (string.Equals(b.Names[i], c.Name, StringComparison.OrdinalIgnoreCase)) return new KeyValuePair<Binding, int>(b, i);
                }
                throw new SqlError(207, "Invalid column name '" + c.Name + "'.");
            }

            private object Eval(Expr e, RowCtx ctx)
            {
                switch (e)
                {
                    case LiteralExpr l: return l.Value;
                    case VariableExpr v:
                        if (!_params.TryGetValue(v.Name, out var pv)) throw new SqlError(137, "Must declare the scalar variable \"" + v.Name + "\".", 15);
                        return pv;
                    case ColumnExpr c:
                        {
                            var r = Resolve(c, ctx);
                            return r.Key.Values[r.Value];
                        }
                    case UnaryExpr u:
                        {
                            var x = Eval(u.Operand, ctx);
                            if (u.Op == "NOT") return x == null ? null : (object)!(bool)x;
                            return x == null ? null : Values.Arith("-", 0, x);
                        }
                    case BinaryExpr b:
                        {
                            if (b.Op == "AND" || b.Op == "OR")
                            {
                                var l = Eval(b.Left, ctx) as bool?;
                                if (b.Op == "AND" && l == false) return false;
                                if (b.Op == "OR" && l == true) return true;
                                var r = Eval(b.Right, ctx) as bool?;
                                if (b.Op == "AND") return r == false ? false : (l == null || r == null) ? (object)null : true;
                                return r == true ? true : (l == null || r == null) ? (object)null : false;
                            }
                            var x = Eval(b.Left, ctx);
                            var y = Eval(b.Right, ctx);
                            switch (b.Op)
                            {
                                case "+": case "-": case "*": case "/": case "%": return Values.Arith(b.Op, x, y);
                            }
                            if (x == null || y == null) return null;
                            int cmp = Values.Compare(x, y);
                            switch (b.Op)
                            {
                                case "=": return cmp == 0;
                                case "<>": return cmp != 0;
                                case "<": return cmp < 0;
                                case ">": return cmp > 0;
                                case "<=": return cmp <= 0;
                                default: return cmp >= 0;
                            }
                        }
                    case LikeExpr like:
                        {
                            var x = Eval(like.Value, ctx);
                            var p = Eval(like.Pattern, ctx);
                            if (x == null || p == null) return null;
                            return Values.Like((string)Values.ConvertTo(x, typeof(string)), (string)Values.ConvertTo(p, typeof(string))) != like.Not;
                        }
                    case IsNullExpr isn: return (Eval(isn.Value, ctx) == null) != isn.Not;
                    case InExpr inx:
                        {
                            var x = Eval(inx.Value, ctx);
                            if (x == null) return null;
                            // When no item matches, this gives false (true for NOT IN) even if the
                            // list holds a NULL; SQL Server with ANSI_NULLS on yields unknown
                            // there, so NOT IN over such a list selects no rows.
                            bool found = inx.List.Select(i => Eval(i, ctx)).Any(i => i != null && Values.Compare(x, i) == 0);
                            return found != inx.Not;
                        }
                    case BetweenExpr bt:
                        {
                            var x = Eval(bt.Value, ctx);
                            var lo = Eval(bt.Low, ctx);
                            var hi = Eval(bt.High, ctx);
                            if (x == null || lo == null || hi == null) return null;
                            return (Values.Compare(x, lo) >= 0 && Values.Compare(x, hi) <= 0) != bt.Not;
                        }
                    case CastExpr cast: return cast.Type.Convert(Eval(cast.Value, ctx));
                    case CaseExpr ce:
                        {
                            var op = ce.Operand == null ? null : Eval(ce.Operand, ctx);
                            foreach (var w in ce.Whens)
                            {
                                var wv = Eval(w.Key, ctx);
                                if (ce.Operand == null ? True(wv) : (op != null && wv != null && Values.Compare(op, wv) == 0)) return Eval(w.Value, ctx);
                            }
                            return ce.Else == null ? null : Eval(ce.Else, ctx);
                        }
                    case FuncExpr f: return Call(f, ctx);
                    case SubqueryExpr sub:
                        {
                            var rs = Select(sub.Select);
                            if (sub.Exists) return rs.Rows.Count > 0;
                            if (rs.Rows.Count > 1) throw new SqlError(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.");
                            return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
                        }
                }
                throw new SqlError(102, "Incorrect syntax.");
            }

            private object Call(FuncExpr f, RowCtx ctx)
            {
                if (IsAggregate(f.Name))
                {
                    if (ctx.Group == null) throw new SqlError(147, "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a select list.");
                    if (f.Star) return f.Name == "COUNT_BIG" ? (object)(long)ctx.Group.Count : ctx.Group.Count;
                    var vals = ctx.Group.Select(g => Eval(f.Args[0], g)).Where(v => v != null).ToList();
                    if (f.Distinct) vals = vals.GroupBy(v => Values.ConvertTo(v, typeof(string)) as string, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
                    switch (f.Name)
                    {
                        case "COUNT": return vals.Count;
                        case "COUNT_BIG": return (long)vals.Count;
                        case "MIN": return vals.Count == 0 ? null : vals.Aggregate((a, b) => Values.Compare(a, b) <= 0 ? a : b);
                        case "MAX": return vals.Count == 0 ? null : vals.Aggregate((a, b) => Values.Compare(a, b) >= 0 ? a : b);
                        case "SUM": return vals.Count == 0 ? null : vals.Aggregate((a, b) => Values.Arith("+", a, b));
                        default: return vals.Count == 0 ? null : Values.Arith("/", vals.Aggregate((a, b) => Values.Arith("+", a, b)), vals.Count);
                    }
                }
                var a = f.Args.Select(x => Eval(x, ctx)).ToList();
                switch (f.Name)
                {
                    case "@@SPID": return (short)_s.Spid;
                    case "@@ROWCOUNT": return _s.RowCount;
                    // Both names read the same session value here; in SQL Server, SCOPE_IDENTITY
                    // is limited to the current scope, while @@IDENTITY also sees values from
                    // nested scopes such as triggers.
                    case "@@IDENTITY": case "SCOPE_IDENTITY": return _s.LastIdentity == null ? null : (object)Convert.ToDecimal(_s.LastIdentity);
                    case "@@VERSION": return "Microsoft SQL Server stand-in " + Program.Version;
                    case "@@SERVERNAME": return Environment.MachineName;
                    case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": return DateTime.Now;
                    case "GETUTCDATE": case "SYSUTCDATETIME": return DateTime.UtcNow;
                    case "NEWID": return Guid.NewGuid();
                    case "SUSER_SNAME": case "SUSER_NAME": case "SYSTEM_USER": return _s.Login;
                    case "DB_NAME":
                        {
                            if (a.Count == 0) return _s.Database;
                            int id = Convert.ToInt32(a[0]);
                            return _e.Catalog.Databases.Values.FirstOrDefault(d => d.Id == id)?.Name;
                        }
                    case "DB_ID": return a.Count == 0 ? DbId(_s.Database) : _e.FindDatabase(a[0] as string)?.Id;
                    case "SERVERPROPERTY": return ServerProperty(a[0] as string);
                    case "OBJECT_ID":
                        {
                            // Only tables are looked up: a type argument other than U, or a name
                            // matching no table, gives null, and any schema part is ignored,
                            // whereas SQL Server's OBJECT_ID also finds views, procedures and
                            // other objects.
                            if (a[0] == null || (a.Count > 1 && a[1] != null && !string.Equals(((string)a[1]).Trim(), "U", StringComparison.OrdinalIgnoreCase))) return null;
                            var parts = ((string)a[0]).Split('.').Select(x => x.Trim().Trim('[', ']')).ToArray();
                            var db = _e.FindDatabase(parts.Length >= 3 && parts[parts.Length - 3] != "" ? parts[parts.Length - 3] : _s.Database);
                            return db != null && db.Tables.TryGetValue(parts[parts.Length - 1], out var t) ? (object)ObjectId(t) : null;
                        }
                    case "ISNULL": return a[0] ?? a[1];
                    case "COALESCE": return a.FirstOrDefault(x => x != null);
                    case "NULLIF": return a[0] != null && a[1] != null && Values.Compare(a[0], a[1]) == 0 ? null : a[0];
                }
                if (a.Any(x => x == null)) return null;
                switch (f.Name)
                {
                    case "LEN": return ((string)Values.ConvertTo(a[0], typeof(string))).TrimEnd(' ').Length;
                    case "UPPER": return ((string)a[0]).ToUpperInvariant();
                    case "LOWER": return ((string)a[0]).ToLowerInvariant();
                    case "LTRIM": return ((string)a[0]).TrimStart(' ');
                    case "RTRIM": return ((string)a[0]).TrimEnd(' ');
                    case "ABS": return Values.Compare(a[0], 0) < 0 ? Values.Arith("-", 0, a[0]) : a[0];
                    case "REPLACE": return ((string)Values.ConvertTo(a[0], typeof(string))).Replace((string)a[1], (string)a[2]);
                    case "SUBSTRING":
                        {
                            string s = (string)Values.ConvertTo(a[0], typeof(string));
                            int start = Convert.ToInt32(a[1]) - 1, len = Convert.ToInt32(a[2]);
                            if (start < 0) { len += start; start = 0; }
                            // A negative length argument yields an empty string here, where SQL
                            // Server raises error 537.
                            if (start >= s.Length || len <= 0) return "";
                            return s.Substring(start, Math.Min(len, s.Length - start));
                        }
                    case "CHARINDEX": return ((string)a[1]).IndexOf((string)a[0], StringComparison.OrdinalIgnoreCase) + 1;
                    case "DATEADD":
                        {
                            var d = (DateTime)Values.ConvertTo(a[2], typeof(DateTime));
                            double n = Convert.ToDouble(a[1]);
                            switch (Part((string)a[0]))
                            {
                                case "year": return d.AddYears((int)n);
                                case "month": return d.AddMonths((int)n);
                                case "day": return d.AddDays((int)n);
                                case "hour": return d.AddHours((int)n);
                                case "minute": return d.AddMinutes((int)n);
                                case "second": return d.AddSeconds((int)n);
                                default: return d.AddMilliseconds((int)n);
                            }
                        }
                    case "DATEDIFF":
                        {
                            var x = (DateTime)Values.ConvertTo(a[1], typeof(DateTime));
                            var y = (DateTime)Values.ConvertTo(a[2], typeof(DateTime));
                            // the number of boundaries of the part crossed between the two dates
                            switch (Part((string)a[0]))
                            {
                                case "year": return y.Year - x.Year;
                                case "month": return (y.Year - x.Year) * 12 + y.Month - x.Month;
                                case "day": return (int)(y.Date - x.Date).TotalDays;
                                case "hour": return (int)((y.Ticks / TimeSpan.TicksPerHour) - (x.Ticks / TimeSpan.TicksPerHour));
                                case "minute": return (int)((y.Ticks / TimeSpan.TicksPerMinute) - (x.Ticks / TimeSpan.TicksPerMinute));
                                case "second": return (int)((y.Ticks / TimeSpan.TicksPerSecond) - (x.Ticks / TimeSpan.TicksPerSecond));
                                default: return (int)((y.Ticks / TimeSpan.TicksPerMillisecond) - (x.Ticks / TimeSpan.TicksPerMillisecond));
                            }
                        }
                }
                // Built-ins without a case above end here with error 195, DATEPART among them,
                // though SQL Server provides it.
                throw new SqlError(195, "'" + f.Name + "' is not a recognized built-in function name.", 15);
            }

            /// <summary>
            /// Only these seven parts and their abbreviations are known; others SQL Server accepts,
            /// such as quarter, week or dayofyear, raise error 155 here.
            /// </summary>
            private static string Part(string p)
            {
                switch (p)
                {
                    case "year": case "yy": case "yyyy": return "year";
                    case "month": case "mm": case "m": return "month";
                    case "day": case "dd": case "d": return "day";
                    case "hour": case "hh": return "hour";
                    case "minute": case "mi": case "n": return "minute";
                    case "second": case "ss": case "s": return "second";
                    case "millisecond": case "ms": return "millisecond";
                }
                throw new SqlError(155, "'" + p + "' is not a recognized datediff option.", 15);
            }

            private object ServerProperty(string name)
            {
                switch ((name ?? "").ToLowerInvariant())
                {
                    case "instancedefaultdatapath":
                    case "instancedefaultlogpath":
                        return _e.Catalog.DataDir.TrimEnd('/') + "/";
                    case "productversion": return Program.Version;
                    case "servername": return Environment.MachineName;
                    case "machinename": return Environment.MachineName;
                    case "edition": return "Stand-in Edition";
                    case "engineedition": return 3;
                    case "isintegratedsecurityonly": return 0;
                }
                return null;
            }
        }
    }
}
