// Stand-in for Microsoft SQL Server (see Program.cs): tokenizer and parser for the T-SQL subset the
// stand-in runs. Statements: SELECT (TOP, DISTINCT, FROM with joins and CROSS APPLY, WHERE, GROUP BY,
// ORDER BY), INSERT, UPDATE, DELETE, CREATE/DROP TABLE, CREATE/DROP DATABASE, USE, SET, KILL,
// ALTER DATABASE ... SET SINGLE_USER/MULTI_USER, BACKUP DATABASE, RESTORE FILELISTONLY/HEADERONLY/DATABASE.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    internal enum TokKind { Ident, String, Number, Variable, Symbol, End }

    internal class Tok
    {
        public TokKind Kind;
        public string Text;
        public bool Quoted;
        public override string ToString() { return Text; }
    }

    internal static class SqlLexer
    {
        public static List<Tok> Lex(string s)
        {
            var list = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                // A block comment ends at the first closing mark, and an unclosed one runs
                // silently to the end of the text, whereas SQL Server nests block comments and
                // reports error 113 for an unclosed one.
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = e < 0 ? s.Length : e + 2;
                    continue;
                }
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                        if (s[i] == '\'')
                        {
                            if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    list.Add(new Tok { Kind = TokKind.String, Text = sb.ToString() });
                    continue;
                }
                // Double quotes always delimit identifiers, as under QUOTED_IDENTIFIER ON; a SET
                // QUOTED_IDENTIFIER statement does not change how text is split into tokens.
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                        if (s[i] == close)
                        {
                            if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    list.Add(new Tok { Kind = TokKind.Ident, Text = sb.ToString(), Quoted = true });
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int st = i;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < s.Length && (s[i] == 'e' || s[i] == 'E') && i + 1 < s.Length && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+'))
                    {
                        i += 2;
                        while (i < s.Length && char.IsDigit(s[i])) i++;
                    }
                    list.Add(new Tok { Kind = TokKind.Number, Text = s.Substring(st, i - st) });
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    int st = i;
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    string t = s.Substring(st, i - st);
                    list.Add(new Tok { Kind = c == '@' ? TokKind.Variable : TokKind.Ident, Text = t });
                    continue;
                }
                string two = i + 1 < s.Length ? s.Substring(i, 2) : null;
                if (two == "<>" || two == "!=" || two == "<=" || two == ">=")
                {
                    list.Add(new Tok { Kind = TokKind.Symbol, Text = two });
                    i += 2;
                    continue;
                }
                // Other characters, including the bitwise operators &, |, ^ and ~ that SQL Server
                // accepts, raise error 102.
                if ("(),.;*+-/%=<>".IndexOf(c) >= 0)
                {
                    list.Add(new Tok { Kind = TokKind.Symbol, Text = c.ToString() });
                    i++;
                    continue;
                }
                throw new SqlError(102, "Incorrect syntax near '" + c + "'.");
            }
            list.Add(new Tok { Kind = TokKind.End, Text = "" });
            return list;
        }
    }

    // ---- statements ----
    internal abstract class Stmt { }

    internal class SelectItem { public Expr Expr; public string Alias; public string StarOf; public bool Star; }

    internal class FromItem
    {
        public string Join;            // null for the first source, else CROSS, INNER, LEFT, APPLY
        public string[] Name;          // table or view name parts
        public FuncExpr Function;      // table function (CROSS APPLY)
        public string Alias;
        public Expr On;
    }

    internal class SelectStmt : Stmt
    {
        public Expr Top;
        public bool Distinct;
        public List<SelectItem> Items = new List<SelectItem>();
        public List<FromItem> From = new List<FromItem>();
        public Expr Where;
        public List<Expr> GroupBy = new List<Expr>();
        public List<KeyValuePair<Expr, bool>> OrderBy = new List<KeyValuePair<Expr, bool>>();
    }

    internal class InsertStmt : Stmt { public string[] Table; public List<string> Columns; public List<List<Expr>> Values = new List<List<Expr>>(); public SelectStmt Select; }
    internal class UpdateStmt : Stmt { public string[] Table; public List<KeyValuePair<string, Expr>> Sets = new List<KeyValuePair<string, Expr>>(); public Expr Where; }
    internal class DeleteStmt : Stmt { public string[] Table; public Expr Where; }
    /// <summary>MERGE INTO t [AS a] USING (VALUES (...)[, ...]) AS s (cols) ON cond [WHEN MATCHED THEN UPDATE SET ...]
    /// [WHEN NOT MATCHED THEN INSERT (cols) VALUES (...)] [OUTPUT INSERTED.*]</summary>
    internal class MergeStmt : Stmt
    {
        public string[] Table; public string TargetAlias, SourceAlias; public List<List<Expr>> Rows = new List<List<Expr>>(); public List<string> SourceColumns = new List<string>();
        public Expr On; public List<KeyValuePair<string, Expr>> Sets; public List<string> InsertColumns; public List<Expr> InsertValues; public bool OutputInserted;
    }

    internal class ColumnDef { public string Name; public SqlType Type; public bool Nullable = true; public bool Identity; public bool PrimaryKey; public long Seed = 1, Step = 1; }

    internal class CreateTableStmt : Stmt { public string[] Table; public List<ColumnDef> Columns = new List<ColumnDef>(); }
    internal class DropTableStmt : Stmt { public string[] Table; public bool IfExists; }
    internal class CreateDatabaseStmt : Stmt { public string Name; }
    internal class DropDatabaseStmt : Stmt { public string Name; }
    internal class UseStmt : Stmt { public string Name; }
    internal class SetStmt : Stmt { public string Option; public string Value; }
    internal class KillStmt : Stmt { public Expr Spid; }
    internal class IfStmt : Stmt { public Expr Condition; public Stmt Then, Else; }
    internal class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    internal class TruncateStmt : Stmt { public string[] Table; }
    internal class AlterTableStmt : Stmt { public string[] Table; public List<ColumnDef> Add = new List<ColumnDef>(); }
    internal class CreateIndexStmt : Stmt { public string Name; public bool Unique; public string[] Table; public List<string> Columns = new List<string>(); }
    internal class AlterDatabaseStmt : Stmt { public string Name; public string Access; public bool RollbackImmediate; }

    internal class BackupStmt : Stmt { public string Database; public Expr Disk; public Dictionary<string, Expr> Options = new Dictionary<string, Expr>(StringComparer.OrdinalIgnoreCase); }

    internal class RestoreStmt : Stmt
    {
        public string Kind;            // FILELISTONLY, HEADERONLY, DATABASE
        public string Database;
        public Expr Disk;
        public Dictionary<string, Expr> Options = new Dictionary<string, Expr>(StringComparer.OrdinalIgnoreCase);
        public List<KeyValuePair<Expr, Expr>> Moves = new List<KeyValuePair<Expr, Expr>>();
    }

    // ---- expressions ----
    internal abstract class Expr { }
    internal class LiteralExpr : Expr { public object Value; }
    internal class VariableExpr : Expr { public string Name; }
    internal class ColumnExpr : Expr { public string Qualifier; public string Name; }
    internal class UnaryExpr : Expr { public string Op; public Expr Operand; }
    internal class BinaryExpr : Expr { public string Op; public Expr Left, Right; }
    internal class LikeExpr : Expr { public Expr Value, Pattern; public bool Not; }
    internal class IsNullExpr : Expr { public Expr Value; public bool Not; }
    internal class InExpr : Expr { public Expr Value; public List<Expr> List; public bool Not; }
    internal class BetweenExpr : Expr { public Expr Value, Low, High; public bool Not; }
    internal class CastExpr : Expr { public Expr Value; public SqlType Type; }
    internal class CaseExpr : Expr { public Expr Operand; public List<KeyValuePair<Expr, Expr>> Whens = new List<KeyValuePair<Expr, Expr>>(); public Expr Else; }
    internal class SubqueryExpr : Expr { public SelectStmt Select; public bool Exists; }
    internal class FuncExpr : Expr { public string Name; public List<Expr> Args = new List<Expr>(); public bool Star; public bool Distinct; }

    internal class SqlParser
    {
        private readonly List<Tok> _t;
        private int _p;

        public SqlParser(string text) { _t = SqlLexer.Lex(text); }

        public static List<Stmt> ParseBatch(string text)
        {
            var p = new SqlParser(text);
            var list = new List<Stmt>();
            while (true)
            {
                while (p.Accept(";")) { }
                if (p.Peek.Kind == TokKind.End) break;
                list.Add(p.Statement());
            }
            return list;
        }

        private Tok Peek => _t[_p];
        private Tok PeekAt(int n) => _t[Math.Min(_p + n, _t.Count - 1)];
        private Tok Next() => _t[_p++];

        private bool IsWord(Tok t, string w) => t.Kind == TokKind.Ident && !t.Quoted && string.Equals(t.Text, w, StringComparison.OrdinalIgnoreCase);
        private bool IsWord(string w) => IsWord(Peek, w);

        private bool Accept(string w)
        {
            var t = Peek;
            if ((t.Kind == TokKind.Symbol && t.Text == w) || IsWord(t, w)) { _p++; return true; }
            return false;
        }

        private void Expect(string w)
        {
            if (!Accept(w)) throw Syntax();
        }

        private SqlError Syntax()
        {
            var t = Peek;
            return new SqlError(102, t.Kind == TokKind.End ? "Incorrect syntax near the end of the statement." : "Incorrect syntax near '" + t.Text + "'.");
        }

        private string Ident()
        {
            var t = Next();
            if (t.Kind != TokKind.Ident) { _p--; throw Syntax(); }
            return t.Text;
        }

        private string[] MultiName()
        {
            var parts = new List<string> { Ident() };
            while (Peek.Text == "." && Peek.Kind == TokKind.Symbol)
            {
                _p++;
                // An empty middle part, as in db..t, becomes dbo, while SQL Server fills it with
                // the caller's default schema, which need not be dbo.
                if (Peek.Text == "." && Peek.Kind == TokKind.Symbol) { parts.Add("dbo"); continue; }
                parts.Add(Ident());
            }
            return parts.ToArray();
        }

        private Stmt Statement()
        {
            var t = Peek;
            if (IsWord("SELECT")) return Select();
            if (Accept("IF"))
            {
                var s = new IfStmt { Condition = Expression(), Then = Statement() };
                while (Accept(";")) { }
                if (Accept("ELSE")) s.Else = Statement();
                return s;
            }
            if (Accept("BEGIN"))
            {
                var s = new BlockStmt();
                while (true)
                {
                    while (Accept(";")) { }
                    if (Accept("END")) return s;
                    s.Body.Add(Statement());
                }
            }
            if (Accept("TRUNCATE"))
            {
                Expect("TABLE");
                return new TruncateStmt { Table = MultiName() };
            }
            if (Accept("INSERT"))
            {
                Accept("INTO");
                var s = new InsertStmt { Table = MultiName() };
                if (Peek.Text == "(" && !IsWord(PeekAt(1), "SELECT"))
                {
                    Expect("(");
                    s.Columns = new List<string>();
                    do s.Columns.Add(Ident()); while (Accept(","));
                    Expect(")");
                }
                if (Accept("VALUES"))
                {
                    do
                    {
                        Expect("(");
                        var row = new List<Expr>();
                        do row.Add(Expression()); while (Accept(","));
                        Expect(")");
                        s.Values.Add(row);
                    } while (Accept(","));
                }
                else
                {
                    bool paren = Accept("(");
                    s.Select = Select();
                    if (paren) Expect(")");
                }
                return s;
            }
            if (Accept("UPDATE"))
            {
                var s = new UpdateStmt { Table = MultiName() };
                Expect("SET");
                do
                {
                    var name = MultiName();
                    Expect("=");
                    s.Sets.Add(new KeyValuePair<string, Expr>(name[name.Length - 1], Expression()));
                } while (Accept(","));
                if (Accept("WHERE")) s.Where = Expression();
                return s;
            }
            if (Accept("MERGE"))
            {
                Accept("INTO");
                var s = new MergeStmt { Table = MultiName() };
                if (Accept("AS")) s.TargetAlias = Ident();
                Expect("USING");
                Expect("(");
                Expect("VALUES");
                do
                {
                    Expect("(");
                    var row = new List<Expr>();
                    do row.Add(Expression()); while (Accept(","));
                    Expect(")");
                    s.Rows.Add(row);
                } while (Accept(","));
                Expect(")");
                Accept("AS");
                s.SourceAlias = Ident();
                Expect("(");
                do s.SourceColumns.Add(Ident()); while (Accept(","));
                Expect(")");
                Expect("ON");
                s.On = Expression();
                while (Accept("WHEN"))
                {
                    bool notMatched = Accept("NOT");
                    Expect("MATCHED");
                    Expect("THEN");
                    if (!notMatched)
                    {
                        Expect("UPDATE");
                        Expect("SET");
                        s.Sets = new List<KeyValuePair<string, Expr>>();
                        do
                        {
                            var name = MultiName();
                            Expect("=");
                            s.Sets.Add(new KeyValuePair<string, Expr>(name[name.Length - 1], Expression()));
                        } while (Accept(","));
                    }
                    else
                    {
                        Expect("INSERT");
                        Expect("(");
                        s.InsertColumns = new List<string>();
                        do s.InsertColumns.Add(Ident()); while (Accept(","));
                        Expect(")");
                        Expect("VALUES");
                        Expect("(");
                        s.InsertValues = new List<Expr>();
                        do s.InsertValues.Add(Expression()); while (Accept(","));
                        Expect(")");
                    }
                }
                if (Accept("OUTPUT"))
                {
                    Expect("INSERTED");
                    Expect(".");
                    Expect("*");
                    s.OutputInserted = true;
                }
                return s;
            }
            if (Accept("DELETE"))
            {
                Accept("FROM");
                var s = new DeleteStmt { Table = MultiName() };
                if (Accept("WHERE")) s.Where = Expression();
                return s;
            }
            if (Accept("CREATE"))
            {
                if (Accept("DATABASE")) return new CreateDatabaseStmt { Name = Ident() };
                bool unique = Accept("UNIQUE");
                if (!Accept("CLUSTERED")) Accept("NONCLUSTERED");
                if (Accept("INDEX"))
                {
                    var ix = new CreateIndexStmt { Unique = unique, Name = Ident() };
                    Expect("ON");
                    ix.Table = MultiName();
                    Expect("(");
                    do
                    {
                        ix.Columns.Add(Ident());
                        if (!Accept("ASC")) Accept("DESC");
                    } while (Accept(","));
                    Expect(")");
                    return ix;
                }
                Expect("TABLE");
                var s = new CreateTableStmt { Table = MultiName() };
                Expect("(");
                do
                {
                    if (Accept("CONSTRAINT")) Ident();
                    if (Accept("PRIMARY"))
                    {
                        Expect("KEY");
                        if (!Accept("CLUSTERED")) Accept("NONCLUSTERED");
                        Expect("(");
                        do
                        {
                            string col = Ident();
                            if (!Accept("ASC")) Accept("DESC");
                            // A table-level PRIMARY KEY marks only columns defined before it in
                            // the list, and the constraint name read above is dropped; SQL Server
                            // resolves the constraint's columns wherever they are declared, so a
                            // constraint placed ahead of its columns has no effect here.
                            foreach (var c in s.Columns)
                                if (string.Equals(c.Name, col, StringComparison.OrdinalIgnoreCase)) { c.PrimaryKey = true; c.Nullable = false; }
                        } while (Accept(","));
                        Expect(")");
                        continue;
                    }
                    s.Columns.Add(ColumnDefinition());
                } while (Accept(","));
                Expect(")");
                return s;
            }
            if (Accept("DROP"))
            {
                if (Accept("DATABASE")) return new DropDatabaseStmt { Name = Ident() };
                Expect("TABLE");
                var s = new DropTableStmt();
                if (Accept("IF")) { Expect("EXISTS"); s.IfExists = true; }
                s.Table = MultiName();
                return s;
            }
            if (Accept("USE")) return new UseStmt { Name = Ident() };
            if (Accept("SET"))
            {
                // The option must be a plain identifier and exactly one token follows as its
                // value, so SET @v = ... is rejected, and in multi-word settings such as SET
                // TRANSACTION ISOLATION LEVEL the words after the first value fail as a new
                // statement.
                var s = new SetStmt { Option = Ident() };
                var v = Next();
                s.Value = v.Text;
                return s;
            }
            if (Accept("KILL")) return new KillStmt { Spid = Expression() };
            if (Accept("ALTER"))
            {
                if (Accept("TABLE"))
                {
                    var at = new AlterTableStmt { Table = MultiName() };
                    Expect("ADD");
                    do at.Add.Add(ColumnDefinition()); while (Accept(","));
                    return at;
                }
                Expect("DATABASE");
                var s = new AlterDatabaseStmt { Name = Ident() };
                Expect("SET");
                s.Access = Ident().ToUpperInvariant();
                if (s.Access != "SINGLE_USER" && s.Access != "MULTI_USER" && s.Access != "RESTRICTED_USER") { _p--; throw Syntax(); }
                if (Accept("WITH"))
                {
                    if (Accept("ROLLBACK")) { Expect("IMMEDIATE"); s.RollbackImmediate = true; }
                    else Expect("NO_WAIT");
                }
                return s;
            }
            if (Accept("BACKUP"))
            {
                Expect("DATABASE");
                var s = new BackupStmt { Database = Ident() };
                Expect("TO");
                Expect("DISK");
                Expect("=");
                s.Disk = Primary();
                if (Accept("WITH")) Options(s.Options, null);
                return s;
            }
            if (Accept("RESTORE"))
            {
                var s = new RestoreStmt();
                if (Accept("FILELISTONLY")) s.Kind = "FILELISTONLY";
                else if (Accept("HEADERONLY")) s.Kind = "HEADERONLY";
                else
                {
                    Expect("DATABASE");
                    s.Kind = "DATABASE";
                    s.Database = Ident();
                }
                Expect("FROM");
                Expect("DISK");
                Expect("=");
                s.Disk = Primary();
                if (Accept("WITH")) Options(s.Options, s.Moves);
                return s;
            }
            // Statements beginning with any other word, such as DECLARE, EXEC, WHILE or RETURN,
            // raise error 102 here.
            throw Syntax();
        }

        private ColumnDef ColumnDefinition()
        {
            var d = new ColumnDef { Name = Ident(), Type = TypeName() };
            // Column options other than NULL, NOT NULL, PRIMARY KEY and IDENTITY, such as DEFAULT,
            // COLLATE, UNIQUE or CHECK, end the definition, so the caller's expected comma or
            // closing parenthesis fails on them.
            while (true)
            {
                if (Accept("NOT")) { Expect("NULL"); d.Nullable = false; }
                else if (Accept("NULL")) d.Nullable = true;
                else if (Accept("PRIMARY")) { Expect("KEY"); d.PrimaryKey = true; d.Nullable = false; if (!Accept("CLUSTERED")) Accept("NONCLUSTERED"); }
                else if (Accept("IDENTITY"))
                {
                    d.Identity = true;
                    d.Nullable = false;
                    if (Accept("("))
                    {
                        d.Seed = Convert.ToInt64(Literal(Next()));
                        Expect(",");
                        d.Step = Convert.ToInt64(Literal(Next()));
                        Expect(")");
                    }
                }
                else return d;
            }
        }

        private void Options(Dictionary<string, Expr> options, List<KeyValuePair<Expr, Expr>> moves)
        {
            do
            {
                string name = Ident();
                if (moves != null && string.Equals(name, "MOVE", StringComparison.OrdinalIgnoreCase))
                {
                    var from = Primary();
                    Expect("TO");
                    moves.Add(new KeyValuePair<Expr, Expr>(from, Primary()));
                    continue;
                }
                options[name] = Accept("=") ? Primary() : null;
            } while (Accept(","));
        }

        private SqlType TypeName()
        {
            string name = Ident();
            var t = new SqlType { Name = name.ToLowerInvariant() };
            if (Accept("("))
            {
                if (Accept("MAX")) t.Length = -1;
                else
                {
                    t.Length = int.Parse(Next().Text, CultureInfo.InvariantCulture);
                    if (Accept(",")) t.Scale = int.Parse(Next().Text, CultureInfo.InvariantCulture);
                }
                Expect(")");
            }
            if (!SqlType.Known(t.Name)) throw new SqlError(2715, "Column, parameter, or variable: Cannot find data type " + name + ".");
            return t;
        }

        private SelectStmt Select()
        {
            Expect("SELECT");
            var s = new SelectStmt();
            if (Accept("DISTINCT")) s.Distinct = true;
            else Accept("ALL");
            // TOP ... PERCENT and WITH TIES are not read here as SQL Server reads them.
            if (Accept("TOP"))
            {
                bool paren = Accept("(");
                s.Top = paren ? Expression() : Primary();
                if (paren) Expect(")");
            }
            do
            {
                var item = new SelectItem();
                if (Accept("*")) item.Star = true;
                else if (Peek.Kind == TokKind.Ident && PeekAt(1).Text == "." && PeekAt(2).Text == "*" && PeekAt(2).Kind == TokKind.Symbol)
                {
                    item.Star = true;
                    item.StarOf = Next().Text;
                    _p += 2;
                }
                else
                {
                    if (Peek.Kind == TokKind.Ident && PeekAt(1).Text == "=" && PeekAt(1).Kind == TokKind.Symbol && !IsReserved(Peek))
                    {
                        item.Alias = Next().Text;
                        _p++;
                    }
                    item.Expr = Expression();
                    if (Accept("AS")) item.Alias = Peek.Kind == TokKind.String ? Next().Text : Ident();
                    else if ((Peek.Kind == TokKind.Ident && !IsReserved(Peek)) || Peek.Kind == TokKind.String) item.Alias = Next().Text;
                }
                s.Items.Add(item);
            } while (Accept(","));
            if (Accept("FROM"))
            {
                s.From.Add(FromSource(null));
                while (true)
                {
                    if (Accept(",")) s.From.Add(FromSource("CROSS"));
                    else if (Accept("CROSS"))
                    {
                        if (Accept("APPLY")) s.From.Add(FromSource("APPLY"));
                        else { Expect("JOIN"); s.From.Add(FromSource("CROSS")); }
                    }
                    else if (Accept("INNER") || IsWord("JOIN"))
                    {
                        Expect("JOIN");
                        var f = FromSource("INNER");
                        Expect("ON");
                        f.On = Expression();
                        s.From.Add(f);
                    }
                    else if (Accept("LEFT"))
                    {
                        Accept("OUTER");
                        Expect("JOIN");
                        var f = FromSource("LEFT");
                        Expect("ON");
                        f.On = Expression();
                        s.From.Add(f);
                    }
                    else break;
                }
            }
            if (Accept("WHERE")) s.Where = Expression();
            if (Accept("GROUP"))
            {
                Expect("BY");
                do s.GroupBy.Add(Expression()); while (Accept(","));
            }
            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    var e = Expression();
                    bool desc = Accept("DESC");
                    if (!desc) Accept("ASC");
                    s.OrderBy.Add(new KeyValuePair<Expr, bool>(e, desc));
                } while (Accept(","));
            }
            // No HAVING, UNION or OFFSET/FETCH clause is read; the SELECT ends before such a
            // keyword, and the batch parser then fails on it as the start of a statement.
            return s;
        }

        private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FROM", "WHERE", "GROUP", "ORDER", "CROSS", "INNER", "LEFT", "JOIN", "ON", "AS", "AND", "OR", "NOT", "UNION",
            "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "VALUES", "INTO", "BY", "HAVING", "APPLY", "OUTER", "CREATE",
            "DROP", "USE", "KILL", "ALTER", "BACKUP", "RESTORE", "IS", "LIKE", "IN", "BETWEEN", "ASC", "DESC", "WITH",
            "THEN", "WHEN", "ELSE", "END", "CASE", "IF", "BEGIN", "TRUNCATE", "EXISTS",
        };

        private static bool IsReserved(Tok t) => !t.Quoted && Reserved.Contains(t.Text);

        private FromItem FromSource(string join)
        {
            var f = new FromItem { Join = join };
            var name = MultiName();
            if (Peek.Text == "(" && Peek.Kind == TokKind.Symbol)
            {
                f.Function = (FuncExpr)Call(string.Join(".", name));
            }
            else f.Name = name;
            if (Accept("AS")) f.Alias = Ident();
            else if (Peek.Kind == TokKind.Ident && !IsReserved(Peek)) f.Alias = Ident();
            // A single table hint in WITH (...) is consumed and ignored, unlike SQL Server, which
            // applies it; several hints separated by commas are a syntax error here.
            if (Accept("WITH")) { Expect("("); Ident(); Expect(")"); }
            return f;
        }

        public Expr Expression() => Or();

        private Expr Or()
        {
            var l = And();
            while (Accept("OR")) l = new BinaryExpr { Op = "OR", Left = l, Right = And() };
            return l;
        }

        private Expr And()
        {
            var l = Not();
            while (Accept("AND")) l = new BinaryExpr { Op = "AND", Left = l, Right = Not() };
            return l;
        }

        private Expr Not()
        {
            if (Accept("NOT")) return new UnaryExpr { Op = "NOT", Operand = Not() };
            return Predicate();
        }

        private Expr Predicate()
        {
            var l = Additive();
            while (true)
            {
                var t = Peek;
                if (t.Kind == TokKind.Symbol && (t.Text == "=" || t.Text == "<>" || t.Text == "!=" || t.Text == "<" || t.Text == ">" || t.Text == "<=" || t.Text == ">="))
                {
                    _p++;
                    l = new BinaryExpr { Op = t.Text == "!=" ? "<>" : t.Text, Left = l, Right = Additive() };
                    continue;
                }
                bool not = false;
                int save = _p;
                if (Accept("NOT")) not = true;
                // An ESCAPE clause after the pattern is not read.
                if (Accept("LIKE")) { l = new LikeExpr { Value = l, Pattern = Additive(), Not = not }; continue; }
                // The list holds plain expressions only, so IN (SELECT ...) fails because SELECT
                // is reserved to Primary, whereas SQL Server accepts a subquery there.
                if (Accept("IN"))
                {
                    Expect("(");
                    var list = new List<Expr>();
                    do list.Add(Expression()); while (Accept(","));
                    Expect(")");
                    l = new InExpr { Value = l, List = list, Not = not };
                    continue;
                }
                if (Accept("BETWEEN"))
                {
                    var low = Additive();
                    Expect("AND");
                    l = new BetweenExpr { Value = l, Low = low, High = Additive(), Not = not };
                    continue;
                }
                _p = save;
                if (Accept("IS"))
                {
                    bool n = Accept("NOT");
                    Expect("NULL");
                    l = new IsNullExpr { Value = l, Not = n };
                    continue;
                }
                return l;
            }
        }

        private Expr Additive()
        {
            var l = Multiplicative();
            while (Peek.Kind == TokKind.Symbol && (Peek.Text == "+" || Peek.Text == "-"))
                l = new BinaryExpr { Op = Next().Text, Left = l, Right = Multiplicative() };
            return l;
        }

        private Expr Multiplicative()
        {
            var l = Unary();
            while (Peek.Kind == TokKind.Symbol && (Peek.Text == "*" || Peek.Text == "/" || Peek.Text == "%"))
                l = new BinaryExpr { Op = Next().Text, Left = l, Right = Unary() };
            return l;
        }

        private Expr Unary()
        {
            if (Peek.Kind == TokKind.Symbol && Peek.Text == "-") { _p++; return new UnaryExpr { Op = "-", Operand = Unary() }; }
            if (Peek.Kind == TokKind.Symbol && Peek.Text == "+") { _p++; return Unary(); }
            return Primary();
        }

        private static object Literal(Tok t)
        {
            if (t.Kind == TokKind.String) return t.Text;
            if (t.Text.IndexOf('.') >= 0 || t.Text.IndexOfAny(new[] { 'e', 'E' }) >= 0)
            {
                if (t.Text.IndexOfAny(new[] { 'e', 'E' }) >= 0) return double.Parse(t.Text, CultureInfo.InvariantCulture);
                return decimal.Parse(t.Text, CultureInfo.InvariantCulture);
            }
            long v = long.Parse(t.Text, CultureInfo.InvariantCulture);
            // Integer literals beyond the int range become long here, while SQL Server types such
            // a constant as decimal.
            if (v <= int.MaxValue) return (int)v;
            return v;
        }

        private Expr Primary()
        {
            var t = Peek;
            switch (t.Kind)
            {
                case TokKind.String:
                case TokKind.Number:
                    _p++;
                    return new LiteralExpr { Value = Literal(t) };
                case TokKind.Variable:
                    _p++;
                    if (t.Text.StartsWith("@@", StringComparison.Ordinal)) return new FuncExpr { Name = t.Text.ToUpperInvariant() };
                    return new VariableExpr { Name = t.Text };
                case TokKind.Symbol:
                    if (t.Text == "(")
                    {
                        _p++;
                        if (IsWord("SELECT"))
                        {
                            var sub = new SubqueryExpr { Select = Select() };
                            Expect(")");
                            return sub;
                        }
                        var e = Expression();
                        Expect(")");
                        return e;
                    }
                    throw Syntax();
                case TokKind.Ident:
                    if (IsWord("NULL")) { _p++; return new LiteralExpr { Value = null }; }
                    if (IsWord("CASE")) return Case();
                    if (IsWord("EXISTS") && PeekAt(1).Text == "(")
                    {
                        _p += 2;
                        var sub = new SubqueryExpr { Select = Select(), Exists = true };
                        Expect(")");
                        return sub;
                    }
                    if (IsReserved(t)) throw Syntax();
                    var name = MultiName();
                    if (Peek.Kind == TokKind.Symbol && Peek.Text == "(") return Call(string.Join(".", name));
                    if (name.Length == 1) return new ColumnExpr { Name = name[0] };
                    return new ColumnExpr { Qualifier = name[name.Length - 2], Name = name[name.Length - 1] };
            }
            throw Syntax();
        }

        private Expr Case()
        {
            Expect("CASE");
            var c = new CaseExpr();
            if (!IsWord("WHEN")) c.Operand = Expression();
            while (Accept("WHEN"))
            {
                var w = Expression();
                Expect("THEN");
                c.Whens.Add(new KeyValuePair<Expr, Expr>(w, Expression()));
            }
            if (Accept("ELSE")) c.Else = Expression();
            Expect("END");
            return c;
        }

        private Expr Call(string name)
        {
            Expect("(");
            string upper = name.ToUpperInvariant();
            if (upper == "CAST")
            {
                var v = Expression();
                Expect("AS");
                var c = new CastExpr { Value = v, Type = TypeName() };
                Expect(")");
                return c;
            }
            if (upper == "CONVERT")
            {
                var type = TypeName();
                Expect(",");
                var c = new CastExpr { Value = Expression(), Type = type };
                // The style argument is parsed and dropped, so styles that pick a date or number
                // format in SQL Server have no effect here.
                if (Accept(",")) Expression();
                Expect(")");
                return c;
            }
            var f = new FuncExpr { Name = upper };
            if (Accept("*")) f.Star = true;
            else if (!(Peek.Kind == TokKind.Symbol && Peek.Text == ")"))
            {
                if (Accept("DISTINCT")) f.Distinct = true;
                bool datePart = upper == "DATEDIFF" || upper == "DATEADD" || upper == "DATEPART";
                do
                {
                    if (datePart && f.Args.Count == 0) f.Args.Add(new LiteralExpr { Value = Ident().ToLowerInvariant() });
                    else f.Args.Add(Expression());
                } while (Accept(","));
            }
            Expect(")");
            return f;
        }
    }
}
