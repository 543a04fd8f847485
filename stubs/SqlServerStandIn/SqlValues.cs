// Stand-in for Microsoft SQL Server (see Program.cs): data types, conversions, comparison and the
// errors the engine raises (numbers and texts as SQL Server uses them).
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;
        public readonly byte State;
        public SqlError Then;   // a second message that follows this one, as SQL Server sends 3013 after a backup error

        public SqlError(int number, string message, byte cls = 16, byte state = 1) : base(message)
        {
            Number = number;
            Class = cls;
            State = state;
        }
    }

    internal class SqlType
    {
        public string Name;
        public int Length;   // -1 = max
        public int Scale;

        private static readonly string[] Names =
        {
            "int", "bigint", "smallint", "tinyint", "bit", "real", "float", "decimal", "numeric", "money", "smallmoney",
            "char", "varchar", "nchar", "nvarchar", "text", "ntext", "sysname", "xml", "datetime", "datetime2", "date",
            "smalldatetime", "datetimeoffset", "uniqueidentifier", "varbinary", "binary", "image", "timestamp", "rowversion",
        };

        public static bool Known(string name) => Array.IndexOf(Names, name) >= 0;

        public override string ToString() => Length == 0 ? Name : Name + "(" + (Length < 0 ? "max" : Length.ToString(CultureInfo.InvariantCulture)) + ")";

        public Type ClrType
        {
            get
            {
                switch (Name)
                {
                    case "int": return typeof(int);
                    case "bigint": return typeof(long);
                    case "smallint": return typeof(short);
                    case "tinyint": return typeof(byte);
                    case "bit": return typeof(bool);
                    case "real": return typeof(float);
                    case "float": return Length > 0 && Length <= 24 ? typeof(float) : typeof(double);
                    case "decimal": case "numeric": case "money": case "smallmoney": return typeof(decimal);
                    // datetimeoffset is held as DateTime here, so the offset is dropped. SQL
                    // Server keeps the offset as part of the value.
                    case "datetime": case "datetime2": case "date": case "smalldatetime": case "datetimeoffset": return typeof(DateTime);
                    case "uniqueidentifier": return typeof(Guid);
                    case "varbinary": case "binary": case "image": case "timestamp": case "rowversion": return typeof(byte[]);
                    default: return typeof(string);
                }
            }
        }

        public object Convert(object v)
        {
            v = Values.ConvertTo(v, ClrType);
            if (v is string s && Length > 0 && s.Length > Length) return s.Substring(0, Length);
            return v;
        }
    }

    internal static class Values
    {
        public static object ConvertTo(object v, Type t)
        {
            if (v == null || v.GetType() == t) return v;
            try
            {
                if (t == typeof(string))
                {
                    switch (v)
                    {
                        // Datetime becomes text in the yyyy-MM-dd HH:mm:ss.fff form here. A plain
                        // CAST in SQL Server uses its default style 0 instead, which puts the
                        // month name first and uses an AM/PM time.
                        case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        case bool b: return b ? "1" : "0";
                        case byte[] bytes: return Encoding.Unicode.GetString(bytes);
                        case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                        case double d2: return d2.ToString("R", CultureInfo.InvariantCulture);
                        case IFormattable fm: return fm.ToString(null, CultureInfo.InvariantCulture);
                        default: return v.ToString();
                    }
                }
                if (t == typeof(Guid)) return v is byte[] g ? new Guid(g) : Guid.Parse(v.ToString());
                if (t == typeof(byte[]))
                {
                    if (v is string s) return Encoding.Unicode.GetBytes(s);
                    if (v is Guid gu) return gu.ToByteArray();
                    throw new InvalidCastException();
                }
                if (t == typeof(DateTime))
                {
                    if (v is string ds) return DateTime.Parse(ds, CultureInfo.InvariantCulture);
                    if (IsNumber(v)) return new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v));
                    throw new InvalidCastException();
                }
                if (t == typeof(bool))
                {
                    if (v is string bs) return bs.Equals("true", StringComparison.OrdinalIgnoreCase) || (!bs.Equals("false", StringComparison.OrdinalIgnoreCase) && decimal.Parse(bs, CultureInfo.InvariantCulture) != 0);
                    return System.Convert.ToDecimal(v) != 0;
                }
                if (v is string ns)
                {
                    ns = ns.Trim();
                    if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte))
                        return System.Convert.ChangeType(long.Parse(ns, NumberStyles.Integer, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
                    return System.Convert.ChangeType(double.Parse(ns, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
                }
                if (v is DateTime dt) v = (dt - new DateTime(1900, 1, 1)).TotalDays;
                if ((t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)) && (v is double || v is float || v is decimal))
                    v = Math.Truncate(System.Convert.ToDecimal(v));
                return System.Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (!(e is SqlError))
            {
                // Every failed conversion becomes error 245 here. SQL Server raises 241 for date
                // or time text it cannot read and 8169 for text that is not a uniqueidentifier,
                // and its 245 message also names the source type, such as "the varchar value".
                throw new SqlError(245, "Conversion failed when converting the value '" + ConvertTo(v, typeof(string)) + "' to data type " + SqlName(t) + ".");
            }
        }

        public static string SqlName(Type t)
        {
            if (t == typeof(int)) return "int";
            if (t == typeof(long)) return "bigint";
            if (t == typeof(short)) return "smallint";
            if (t == typeof(byte)) return "tinyint";
            if (t == typeof(bool)) return "bit";
            if (t == typeof(float)) return "real";
            if (t == typeof(double)) return "float";
            if (t == typeof(decimal)) return "numeric";
            if (t == typeof(DateTime)) return "datetime";
            if (t == typeof(Guid)) return "uniqueidentifier";
            if (t == typeof(byte[])) return "varbinary";
            return "nvarchar";
        }

        public static bool IsNumber(object v) => v is int || v is long || v is short || v is byte || v is float || v is double || v is decimal || v is bool;

        private static int Rank(object v)
        {
            switch (v)
            {
                case bool _: return 0;
                case byte _: return 1;
                case short _: return 2;
                case int _: return 3;
                case long _: return 4;
                case decimal _: return 5;
                case float _: return 6;
                default: return 7;
            }
        }

        public static object Arith(string op, object a, object b)
        {
            if (a == null || b == null) return null;
            if (op == "+" && (a is string || b is string) && !(IsNumber(a) || IsNumber(b))) return (string)ConvertTo(a, typeof(string)) + (string)ConvertTo(b, typeof(string));
            if (op == "+" && a is DateTime da) return da.AddDays(System.Convert.ToDouble(b));
            if (op == "-" && a is DateTime db && IsNumber(b)) return db.AddDays(-System.Convert.ToDouble(b));
            if (a is string) a = ConvertTo(a, IsNumber(b) ? b.GetType() : typeof(int));
            if (b is string) b = ConvertTo(b, a.GetType());
            int rank = Math.Max(Math.Max(Rank(a), Rank(b)), 3);
            try
            {
                switch (rank)
                {
                    case 3:
                        {
                            int x = System.Convert.ToInt32(a), y = System.Convert.ToInt32(b);
                            switch (op)
                            {
                                case "+": return checked(x + y);
                                case "-": return checked(x - y);
                                case "*": return checked(x * y);
                                case "/": return x / y;
                                default: return x % y;
                            }
                        }
                    case 4:
                        {
                            long x = System.Convert.ToInt64(a), y = System.Convert.ToInt64(b);
                            switch (op)
                            {
                                case "+": return checked(x + y);
                                case "-": return checked(x - y);
                                case "*": return checked(x * y);
                                case "/": return x / y;
                                default: return x % y;
                            }
                        }
                    case 5:
                        {
                            decimal x = System.Convert.ToDecimal(a), y = System.Convert.ToDecimal(b);
                            switch (op)
                            {
                                case "+": return x + y;
                                case "-": return x - y;
                                case "*": return x * y;
                                case "/": return x / y;
                                default: return x % y;
                            }
                        }
                    default:
                        {
                            double x = System.Convert.ToDouble(a), y = System.Convert.ToDouble(b);
                            if (op == "/" && y == 0) throw new DivideByZeroException();
                            // The % operator is computed for float and real operands here. SQL
                            // Server rejects modulo on those types as incompatible data types.
                            double r = op == "+" ? x + y : op == "-" ? x - y : op == "*" ? x * y : op == "/" ? x / y : x % y;
                            return rank == 6 ? (object)(float)r : r;
                        }
                }
            }
            catch (DivideByZeroException)
            {
                throw new SqlError(8134, "Divide by zero error encountered.");
            }
            catch (OverflowException)
            {
                throw new SqlError(8115, "Arithmetic overflow error converting expression to data type " + (rank == 3 ? "int" : "bigint") + ".");
            }
        }

        /// <summary>Compares two non-null values; strings without regard to case, as the default collation does.</summary>
        public static int Compare(object a, object b)
        {
            // Case is folded and then the strings are compared ordinally. The default collation
            // orders by linguistic rules instead, so punctuation and accented letters can sort
            // differently from SQL Server.
            if (a is string sa && b is string sb) return string.Compare(sa.TrimEnd(' '), sb.TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
            if (IsNumber(a) || IsNumber(b))
            {
                if (a is string) a = ConvertTo(a, b.GetType());
                if (b is string) b = ConvertTo(b, a.GetType());
                if (a is double || b is double || a is float || b is float) return System.Convert.ToDouble(a).CompareTo(System.Convert.ToDouble(b));
                return System.Convert.ToDecimal(a).CompareTo(System.Convert.ToDecimal(b));
            }
            if (a is DateTime || b is DateTime) return ((DateTime)ConvertTo(a, typeof(DateTime))).CompareTo((DateTime)ConvertTo(b, typeof(DateTime)));
            // Guid.CompareTo orders by the Guid's fields from first to last. SQL Server sorts
            // uniqueidentifier values by their final byte group first, so the order of such rows
            // can differ.
            if (a is Guid || b is Guid) return ((Guid)ConvertTo(a, typeof(Guid))).CompareTo((Guid)ConvertTo(b, typeof(Guid)));
            if (a is byte[] ba && b is byte[] bb)
            {
                for (int i = 0; i < Math.Min(ba.Length, bb.Length); i++)
                    if (ba[i] != bb[i]) return ba[i].CompareTo(bb[i]);
                return ba.Length.CompareTo(bb.Length);
            }
            return string.Compare(ConvertTo(a, typeof(string)) as string, ConvertTo(b, typeof(string)) as string, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Like(string value, string pattern)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[')
                {
                    int e = pattern.IndexOf(']', i + 1);
                    if (e < 0) { sb.Append("\\["); continue; }
                    string set = pattern.Substring(i + 1, e - i - 1);
                    sb.Append('[').Append(set.StartsWith("^") ? "^" + Regex.Escape(set.Substring(1)) : Regex.Escape(set)).Append(']');
                    i = e;
                }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            sb.Append('$');
            return Regex.IsMatch(value, sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
