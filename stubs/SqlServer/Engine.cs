// Stand-in for SQL Server: parses a batch of T-SQL and carries it out on the in-memory databases.
// It understands what the settings program and its migrations send: CREATE/ALTER/DROP of tables,
// columns, indexes, constraints and procedures (a batch that starts with CREATE PROCEDURE stores the
// procedure by name and does not run its body), INSERT, DELETE, SELECT from one table or catalog
// view, IF [NOT] EXISTS and other guards, BEGIN/END, USE, and CREATE DATABASE/LOGIN/TYPE for its
// seed script. Any other statement is accepted and changes nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServer
{
    public class ResultSet
    {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
    }

    public class Session
    {
        public Database Database;
        public string Login;
    }

    public class Context
    {
        public Server Server;
        public Session Session;
        public Dictionary<string, object> Parameters;
        /// <summary>Each statement's outcome in order: a ResultSet, or the row count of an INSERT or DELETE.</summary>
        public List<object> Results;

        public Scope Scope(Dictionary<string, object> row = null, Database database = null) =>
            new Scope { Row = row, Parameters = Parameters, Database = database ?? Session.Database, Server = Server };
    }

    public class Server
    {
        public readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly object Sync = new object();

        /// <summary>Runs one batch. The outcomes of the statements that ran are added to results;
        /// the error that stopped the batch, if any, is returned.</summary>
        public SqlError Execute(Session session, string sql, Dictionary<string, object> parameters, List<object> results)
        {
            lock (Sync)
            {
                try
                {
                    var statements = new Parser(sql).Batch();
                    var context = new Context { Server = this, Session = session, Parameters = parameters, Results = results };
                    // Any SqlError here ends the whole batch, and statements that already ran keep
                    // their changes. In SQL Server, many run-time errors, such as a PRIMARY KEY
                    // violation, end only the failing statement and the batch goes on.
                    foreach (var statement in statements)
                        statement(context);
                    return null;
                }
                catch (SqlError error)
                {
                    return error;
                }
            }
        }

        public Database Database(string name)
        {
            if (!Databases.TryGetValue(name, out var database))
                throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            return database;
        }
    }

    public class Select
    {
        public List<(Expr Expr, string Alias)> Items = new List<(Expr, string)>();
        public bool Star;
        public string[] Source;
        public Condition Where;
        public List<(string Name, bool Descending)> OrderBy = new List<(string, bool)>();

        public ResultSet Run(Scope scope)
        {
            var (columns, rows) = Parser.Rows(scope, Source);
            var database = scope.Database;
            if (Source.Length == 3)
                database = scope.Server.Database(Source[0]);
            var matching = rows.Where(r => Where == null || Where.Eval(Row(scope, r, database)) == true).ToList();
            foreach (var (name, descending) in Enumerable.Reverse(OrderBy))
            {
                var sorted = matching.OrderBy(r => r.TryGetValue(name, out var v) ? v : throw new SqlError(207, $"Invalid column name '{name}'."),
                    Comparer<object>.Create((a, b) => a == null ? (b == null ? 0 : -1) : b == null ? 1 : Values.Compare(a, b).Value)).ToList();
                if (descending)
                    sorted.Reverse();
                matching = sorted;
            }

            var result = new ResultSet();
            if (Star)
            {
                result.Columns = columns;
                result.Rows = matching.Select(r => columns.Select(c => r[c.Name]).ToArray()).ToList();
            }
            else if (Items.Any(i => i.Expr is Count))
            {
                result.Columns = Items.Select(i => new Column { Name = i.Alias ?? "", Type = "int" }).ToList();
                result.Rows.Add(Items.Select(i => (object)matching.Count(r => ((Count)i.Expr).Operand == null || ((Count)i.Expr).Operand.Eval(Row(scope, r, database)) != null)).ToArray());
            }
            else
            {
                result.Columns = Items.Select(i => new Column
                {
                    Name = i.Alias ?? (i.Expr as ColumnRef)?.Name ?? "",
                    Type = i.Expr is ColumnRef c ? columns.FirstOrDefault(x => Names.Same(x.Name, c.Name))?.Type ?? "nvarchar"
                        : (i.Expr as Literal)?.Value is int ? "int" : "nvarchar"
                }).ToList();
                result.Rows = matching.Select(r => Items.Select(i => i.Expr.Eval(Row(scope, r, database))).ToArray()).ToList();
            }
            return result;
        }

        private static Scope Row(Scope scope, Dictionary<string, object> row, Database database) =>
            new Scope { Row = row, Parameters = scope.Parameters, Database = database, Server = scope.Server };
    }

    public class Parser
    {
        private static readonly string[] StatementStarts = { "IF", "BEGIN", "END", "ELSE", "CREATE", "ALTER", "DROP", "INSERT", "DELETE", "SELECT",
            "USE", "SET", "EXEC", "EXECUTE", "PRINT", "DECLARE", "UPDATE", "WITH", "GRANT", "TRUNCATE", "RETURN", "MERGE", "COMMIT", "ROLLBACK" };
        private static readonly string[] BuiltInTypes = { "int", "bigint", "smallint", "tinyint", "bit", "decimal", "numeric", "money", "smallmoney",
            "float", "real", "date", "time", "datetime", "datetime2", "smalldatetime", "datetimeoffset", "char", "varchar", "text", "nchar", "nvarchar",
            "ntext", "binary", "varbinary", "image", "uniqueidentifier", "xml", "sysname", "rowversion", "timestamp", "sql_variant" };

        private readonly string _sql;
        private readonly List<Token> _tokens;
        private int _at;

        public Parser(string sql)
        {
            _sql = sql;
            _tokens = Lexer.Tokens(sql);
        }

        private Token Next => _tokens[_at];
        private Token Peek(int ahead) => _tokens[Math.Min(_at + ahead, _tokens.Count - 1)];
        private Token Take() => _tokens[_at < _tokens.Count - 1 ? _at++ : _at];

        private bool Accept(string word)
        {
            if (!Next.Is(word)) return false;
            _at++;
            return true;
        }

        private bool AcceptSymbol(string symbol)
        {
            if (!Next.IsSymbol(symbol)) return false;
            _at++;
            return true;
        }

        private void Expect(string word)
        {
            if (!Accept(word)) throw Syntax();
        }

        private void ExpectSymbol(string symbol)
        {
            if (!AcceptSymbol(symbol)) throw Syntax();
        }

        private SqlError Syntax() => new SqlError(102, Next.Kind == TokenKind.End ? "Incorrect syntax near the end of the batch." : $"Incorrect syntax near '{Next.Text}'.");

        private string Identifier()
        {
            if (Next.Kind != TokenKind.Word && Next.Kind != TokenKind.Name) throw Syntax();
            return Take().Text;
        }

        /// <summary>A name of up to three parts: [database.][schema.]object.</summary>
        private string[] MultipartName()
        {
            var parts = new List<string> { Identifier() };
            while (AcceptSymbol("."))
                parts.Add(Next.IsSymbol(".") ? "" : Identifier());
            return parts.ToArray();
        }

        public List<Action<Context>> Batch()
        {
            var statements = new List<Action<Context>>();
            if (Next.Is("CREATE") && (Peek(1).Is("PROCEDURE") || Peek(1).Is("PROC")))
            {
                statements.Add(CreateProcedure());
                return statements;
            }
            while (true)
            {
                while (AcceptSymbol(";")) { }
                if (Next.Kind == TokenKind.End)
                    return statements;
                statements.Add(Statement());
            }
        }

        private Action<Context> Statement()
        {
            while (AcceptSymbol(";")) { }
            var token = Next;
            if (token.IsSymbol("(") && Peek(1).Is("SELECT"))
            {
                Take();
                var inner = SelectStatement();
                ExpectSymbol(")");
                return inner;
            }
            if (token.Kind != TokenKind.Word)
                throw Syntax();
            switch (token.Text.ToUpperInvariant())
            {
                case "IF": return If();
                case "BEGIN":
                    Take();
                    var block = new List<Action<Context>>();
                    while (!Accept("END"))
                    {
                        if (Next.Kind == TokenKind.End) throw Syntax();
                        block.Add(Statement());
                        while (AcceptSymbol(";")) { }
                    }
                    return context => block.ForEach(s => s(context));
                case "SELECT": return SelectStatement();
                case "INSERT": return Insert();
                case "DELETE": return Delete();
                case "USE":
                {
                    Take();
                    var name = Identifier();
                    return context => context.Session.Database = context.Server.Database(name);
                }
                case "CREATE":
                {
                    var what = Peek(1);
                    if (what.Is("TABLE")) return CreateTable();
                    // CREATE UNIQUE INDEX does not match here and falls to SkipUnknown. No index
                    // is created and later inserts are not checked for duplicates, whereas SQL
                    // Server builds the index and enforces it.
                    if (what.Is("INDEX") || what.Is("CLUSTERED") || what.Is("NONCLUSTERED")) return CreateIndex();
                    if (what.Is("TYPE")) return CreateType();
                    if (what.Is("DATABASE")) return CreateDatabase();
                    if (what.Is("LOGIN")) return CreateLogin();
                    // CREATE VIEW, FUNCTION or TRIGGER fails here even as the first statement of a
                    // batch, because Batch only special-cases procedures. SQL Server creates the
                    // object in that position.
                    if (what.Is("PROCEDURE") || what.Is("PROC") || what.Is("VIEW") || what.Is("FUNCTION") || what.Is("TRIGGER"))
                        throw new SqlError(111, $"'CREATE {what.Text.ToUpperInvariant()}' must be the first statement in a query batch.");
                    return SkipUnknown();
                }
                case "ALTER":
                    return Peek(1).Is("TABLE") ? AlterTable() : SkipUnknown();
                case "DROP":
                {
                    var what = Peek(1);
                    if (what.Is("TABLE")) return Drop("table");
                    if (what.Is("PROCEDURE") || what.Is("PROC")) return Drop("procedure");
                    if (what.Is("INDEX")) return DropIndex();
                    return SkipUnknown();
                }
                case "WITH": return With();
                case "END":
                case "ELSE":
                    throw Syntax();
                default: return SkipUnknown();
            }
        }

        /// <summary>A statement this stand-in does not carry out: accepted, it changes nothing.</summary>
        private Action<Context> SkipUnknown()
        {
            Take();
            int depth = 0;
            while (Next.Kind != TokenKind.End)
            {
                if (depth == 0 && (Next.IsSymbol(";") || (Next.Kind == TokenKind.Word && StatementStarts.Any(Next.Is))))
                    break;
                if (Next.IsSymbol("(")) depth++;
                if (Next.IsSymbol(")")) { if (depth == 0) break; depth--; }
                Take();
            }
            return context => { };
        }

        /// <summary>A statement with common table expressions: accepted, it changes nothing.</summary>
        private Action<Context> With()
        {
            Take();
            do
            {
                Identifier();
                if (Next.IsSymbol("(")) SkipParenthesized();
                Expect("AS");
                SkipParenthesized();
            } while (AcceptSymbol(","));
            return SkipUnknown();
        }

        private void SkipParenthesized()
        {
            ExpectSymbol("(");
            int depth = 1;
            while (depth > 0)
            {
                if (Next.Kind == TokenKind.End) throw Syntax();
                var token = Take();
                if (token.IsSymbol("(")) depth++;
                if (token.IsSymbol(")")) depth--;
            }
        }

        private Action<Context> If()
        {
            Take();
            var condition = Condition();
            var then = Statement();
            while (AcceptSymbol(";")) { }
            var otherwise = Accept("ELSE") ? Statement() : null;
            return context =>
            {
                if (condition.Eval(context.Scope()) == true)
                    then(context);
                else
                    otherwise?.Invoke(context);
            };
        }

        #region Conditions and values

        private Condition Condition()
        {
            var left = AndCondition();
            while (Accept("OR"))
                left = new Logical { And = false, Left = left, Right = AndCondition() };
            return left;
        }

        private Condition AndCondition()
        {
            var left = NotCondition();
            while (Accept("AND"))
                left = new Logical { And = true, Left = left, Right = NotCondition() };
            return left;
        }

        private Condition NotCondition()
        {
            if (Accept("NOT"))
                return new Not { Operand = NotCondition() };
            if (Accept("EXISTS"))
            {
                ExpectSymbol("(");
                var query = Select();
                ExpectSymbol(")");
                return new Exists { Query = query };
            }
            if (Next.IsSymbol("(") && !Peek(1).Is("SELECT"))
            {
                Take();
                var inner = Condition();
                ExpectSymbol(")");
                return inner;
            }
            var left = Value();
            if (Accept("IS"))
            {
                var not = Accept("NOT");
                Expect("NULL");
                return new IsNull { Operand = left, Not = not };
            }
            var op = Next;
            if (op.Kind != TokenKind.Symbol || !new[] { "=", "<>", "!=", "<", ">", "<=", ">=", "!<", "!>" }.Contains(op.Text))
                throw Syntax();
            Take();
            return new Comparison { Operator = op.Text, Left = left, Right = Value() };
        }

        private Expr Value()
        {
            var token = Next;
            if (AcceptSymbol("-"))
                return new Negate { Operand = Value() };
            if (AcceptSymbol("("))
            {
                var inner = Value();
                ExpectSymbol(")");
                return inner;
            }
            switch (token.Kind)
            {
                case TokenKind.Number:
                    Take();
                    return new Literal { Value = token.Text.Contains(".") ? (object)decimal.Parse(token.Text, CultureInfo.InvariantCulture) : int.Parse(token.Text, CultureInfo.InvariantCulture) };
                case TokenKind.String:
                    Take();
                    return new Literal { Value = token.Text };
                case TokenKind.Variable:
                    Take();
                    return new Parameter { Name = token.Text };
                case TokenKind.Word:
                case TokenKind.Name:
                    if (token.Is("NULL")) { Take(); return new Literal { Value = null }; }
                    if (token.Kind == TokenKind.Word && Peek(1).IsSymbol("("))
                    {
                        Take();
                        Take();
                        if (token.Is("COUNT"))
                        {
                            var count = new Count { Operand = AcceptSymbol("*") ? null : Value() };
                            ExpectSymbol(")");
                            return count;
                        }
                        var arguments = new List<Expr>();
                        if (!Next.IsSymbol(")"))
                        {
                            arguments.Add(Value());
                            while (AcceptSymbol(",")) arguments.Add(Value());
                        }
                        ExpectSymbol(")");
                        return new Function { Name = token.Text, Arguments = arguments };
                    }
                    return new ColumnRef { Name = MultipartName().Last() };
            }
            throw Syntax();
        }

        #endregion

        #region Queries and rows

        private Action<Context> SelectStatement()
        {
            var select = Select();
            return context => context.Results.Add(select.Run(context.Scope()));
        }

        private Select Select()
        {
            Expect("SELECT");
            var select = new Select();
            if (AcceptSymbol("*"))
            {
                select.Star = true;
            }
            else
            {
                do
                {
                    var expr = Value();
                    string alias = null;
                    if (Accept("AS") || Next.Kind == TokenKind.Name || (Next.Kind == TokenKind.Word && !Next.Is("FROM") && !Next.Is("WHERE") && !Next.Is("ORDER") && !StatementStarts.Any(Next.Is)))
                        alias = Identifier();
                    select.Items.Add((expr, alias));
                } while (AcceptSymbol(","));
            }
            // FROM is required here, so a SELECT without FROM, such as SELECT 1, is a syntax error
            // in this stub. SQL Server runs it and returns one row.
            Expect("FROM");
            select.Source = MultipartName();
            if (Next.Kind == TokenKind.Name || (Next.Kind == TokenKind.Word && !Next.Is("WHERE") && !Next.Is("ORDER") && !StatementStarts.Any(Next.Is)))
            {
                Accept("AS");
                Identifier();
            }
            if (Accept("WHERE"))
                select.Where = Condition();
            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    var name = MultipartName().Last();
                    var descending = Accept("DESC");
                    if (!descending) Accept("ASC");
                    select.OrderBy.Add((name, descending));
                } while (AcceptSymbol(","));
            }
            return select;
        }

        /// <summary>The columns and rows of a user table or catalog view.</summary>
        public static (List<Column>, List<Dictionary<string, object>>) Rows(Scope scope, string[] name)
        {
            var database = name.Length == 3 ? scope.Server.Database(name[0]) : scope.Database;
            var schema = name.Length >= 2 ? name[name.Length - 2] : null;
            var view = database.CatalogView(string.IsNullOrEmpty(schema) ? null : schema, name.Last());
            if (view != null)
                return (view.Columns, view.Rows);
            var table = Table(database, name);
            return (table.Columns, table.Rows);
        }

        private static Table Table(Database database, string[] name)
        {
            // Tables are looked up by the last name part only, so a schema other than dbo names
            // the same table. SQL Server keeps tables of different schemas apart.
            if (!database.Tables.TryGetValue(name.Last(), out var table))
                throw new SqlError(208, $"Invalid object name '{string.Join(".", name)}'.");
            return table;
        }

        private static Database DatabaseOf(Context context, string[] name) =>
            name.Length == 3 ? context.Server.Database(name[0]) : context.Session.Database;

        private Action<Context> Insert()
        {
            Take();
            Accept("INTO");
            var name = MultipartName();
            var columns = new List<string>();
            if (AcceptSymbol("("))
            {
                do columns.Add(Identifier()); while (AcceptSymbol(","));
                ExpectSymbol(")");
            }
            // Only a VALUES list is accepted. INSERT ... SELECT and INSERT ... DEFAULT VALUES,
            // which SQL Server supports, are syntax errors here.
            Expect("VALUES");
            var rows = new List<List<Expr>>();
            do
            {
                ExpectSymbol("(");
                var values = new List<Expr> { Value() };
                while (AcceptSymbol(",")) values.Add(Value());
                ExpectSymbol(")");
                rows.Add(values);
            } while (AcceptSymbol(","));

            return context =>
            {
                var database = DatabaseOf(context, name);
                var table = Table(database, name);
                var targets = columns.Count > 0 ? columns.Select(c => table.Find(c) ?? throw new SqlError(207, $"Invalid column name '{c}'.")).ToList()
                    : table.Columns.Where(c => !c.Identity && !Names.Same(c.Type, "rowversion")).ToList();
                var added = new List<Dictionary<string, object>>();
                foreach (var values in rows)
                {
                    if (values.Count != targets.Count)
                        throw new SqlError(213, "Column name or number of supplied values does not match table definition.");
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var column in table.Columns)
                    {
                        var index = targets.IndexOf(column);
                        object value = index >= 0 ? values[index].Eval(context.Scope(null, database))
                            : column.Identity ? table.NextIdentity++
                            : column.Default?.Eval(context.Scope(null, database));
                        value = Values.ToType(value, column);
                        if (value == null && !column.Nullable && !Names.Same(column.Type, "rowversion"))
                            throw new SqlError(515, $"Cannot insert the value NULL into column '{column.Name}', table '{database.Name}.dbo.{table.Name}'; column does not allow nulls. INSERT fails.");
                        row[column.Name] = value;
                    }
                    CheckPrimaryKey(database, table, table.Rows.Concat(added), row);
                    added.Add(row);
                }
                table.Rows.AddRange(added);
                context.Results.Add(added.Count);
            };
        }

        private static void CheckPrimaryKey(Database database, Table table, IEnumerable<Dictionary<string, object>> rows, Dictionary<string, object> row)
        {
            var key = database.Indexes.FirstOrDefault(i => i.Table == table && i.PrimaryKey);
            if (key == null)
                return;
            if (rows.Any(r => key.Columns.All(c => Values.Compare(r[c], row[c]) == 0)))
                throw new SqlError(2627, $"Violation of PRIMARY KEY constraint '{key.Name}'. Cannot insert duplicate key in object 'dbo.{table.Name}'. The duplicate key value is ({string.Join(", ", key.Columns.Select(c => row[c]))}).");
        }

        private Action<Context> Delete()
        {
            Take();
            Accept("FROM");
            var name = MultipartName();
            var where = Accept("WHERE") ? Condition() : null;
            return context =>
            {
                var database = DatabaseOf(context, name);
                var table = Table(database, name);
                var removed = table.Rows.RemoveAll(r => where == null || where.Eval(context.Scope(r, database)) == true);
                context.Results.Add(removed);
            };
        }

        #endregion

        #region Tables, columns, indexes and constraints

        private Action<Context> CreateTable()
        {
            Take();
            Take();
            var name = MultipartName();
            ExpectSymbol("(");
            var columns = new List<Column>();
            var keys = new List<KeyDefinition>();
            while (!AcceptSymbol(")"))
            {
                // Only PRIMARY KEY constraints are read, here and after a column. A CONSTRAINT
                // name followed by UNIQUE, FOREIGN KEY or CHECK gives a syntax error, where SQL
                // Server creates the constraint.
                if (Next.Is("CONSTRAINT") || Next.Is("PRIMARY"))
                    keys.Add(Key(null));
                else
                    columns.Add(ColumnDefinition(keys));
                if (!AcceptSymbol(",") && !Next.IsSymbol(")"))
                    throw Syntax();
            }
            return context =>
            {
                var database = DatabaseOf(context, name);
                if (database.NameTaken(name.Last()))
                    throw new SqlError(2714, $"There is already an object named '{name.Last()}' in the database.");
                var table = new Table { Name = name.Last(), ObjectId = database.NewObjectId() };
                database.Tables[table.Name] = table;
                foreach (var column in columns)
                    AddColumn(database, table, column.Clone());
                foreach (var key in keys)
                    AddKey(database, table, key);
            };
        }

        private class KeyDefinition
        {
            public string Name;
            public bool Clustered = true;
            public List<string> Columns = new List<string>();
        }

        /// <summary>[CONSTRAINT name] PRIMARY KEY [CLUSTERED|NONCLUSTERED] (columns).</summary>
        private KeyDefinition Key(string column)
        {
            var key = new KeyDefinition();
            if (Accept("CONSTRAINT"))
                key.Name = Identifier();
            Expect("PRIMARY");
            Expect("KEY");
            if (Accept("NONCLUSTERED")) key.Clustered = false;
            else Accept("CLUSTERED");
            if (Next.IsSymbol("("))
            {
                Take();
                do
                {
                    var name = Identifier();
                    if (!Accept("ASC")) Accept("DESC");
                    key.Columns.Add(name);
                } while (AcceptSymbol(","));
                ExpectSymbol(")");
            }
            else if (column != null)
            {
                key.Columns.Add(column);
            }
            return key;
        }

        private Column ColumnDefinition(List<KeyDefinition> keys)
        {
            var column = new Column { Name = Identifier() };
            (column.Type, column.Length) = DataType();
            while (true)
            {
                if (Accept("NULL")) column.Nullable = true;
                else if (Accept("NOT")) { Expect("NULL"); column.Nullable = false; }
                else if (Next.Is("DEFAULT") || (Next.Is("CONSTRAINT") && Peek(2).Is("DEFAULT")))
                {
                    if (Accept("CONSTRAINT")) column.DefaultName = Identifier();
                    Expect("DEFAULT");
                    int start = Next.Position;
                    column.Default = Value();
                    column.DefaultText = "(" + _sql.Substring(start, Next.Position - start).Trim() + ")";
                }
                else if (Accept("IDENTITY"))
                {
                    column.Identity = true;
                    column.Nullable = false;
                    // The seed and increment of IDENTITY(seed, increment) are skipped. Values come
                    // from table.NextIdentity and step by one, whereas SQL Server starts at the
                    // seed and steps by the increment.
                    if (Next.IsSymbol("(")) SkipParenthesized();
                }
                else if (Next.Is("PRIMARY") || Next.Is("CONSTRAINT"))
                {
                    keys.Add(Key(column.Name));
                    column.Nullable = false;
                }
                else break;
            }
            return column;
        }

        private (string, int?) DataType()
        {
            var type = Identifier();
            int? length = null;
            if (AcceptSymbol("("))
            {
                if (Accept("MAX")) length = -1;
                else length = int.Parse(Take().Text, CultureInfo.InvariantCulture);
                if (AcceptSymbol(",")) Take();
                ExpectSymbol(")");
                if (!type.ToLowerInvariant().Contains("char") && !type.ToLowerInvariant().Contains("binary"))
                    length = null;
            }
            return (type.ToLowerInvariant(), length);
        }

        private static void AddColumn(Database database, Table table, Column column)
        {
            if (table.Find(column.Name) != null)
                throw new SqlError(2705, $"Column names in each table must be unique. Column name '{column.Name}' in table '{table.Name}' is specified more than once.");
            column.ColumnId = table.NextColumnId++;
            table.Columns.Add(column);
            if (column.Default != null)
            {
                var name = column.DefaultName ?? $"DF__{Shorten(table.Name, 9)}__{Shorten(column.Name, 5)}__{database.NewObjectId():X8}";
                database.Objects.Add(new DbObject { Name = name, Type = "D", ObjectId = database.NewObjectId(), ParentObjectId = table.ObjectId, ParentColumnId = column.ColumnId, Definition = column.DefaultText });
            }
            foreach (var row in table.Rows)
                row[column.Name] = column.Identity ? table.NextIdentity++ : Values.ToType(column.Default?.Eval(new Scope { Database = database }), column);
        }

        private static string Shorten(string text, int length) => text.Length > length ? text.Substring(0, length) : text;

        private static void AddKey(Database database, Table table, KeyDefinition key)
        {
            if (key.Clustered && database.Indexes.Any(i => i.Table == table && i.Clustered))
                throw new SqlError(1902, $"Cannot create more than one clustered index on table 'dbo.{table.Name}'. Drop the existing clustered index '{database.Indexes.First(i => i.Table == table && i.Clustered).Name}' before creating another.");
            var name = key.Name ?? $"PK__{Shorten(table.Name, 8)}__{database.NewObjectId():X16}";
            if (database.NameTaken(name))
                throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
            database.Objects.Add(new DbObject { Name = name, Type = "PK", ObjectId = database.NewObjectId(), ParentObjectId = table.ObjectId });
            // Existing rows are not checked when a key is added, so duplicate or NULL key values
            // remain. SQL Server refuses to create the primary key over such rows.
            database.Indexes.Add(new Index { Name = name, Table = table, Columns = key.Columns, Clustered = key.Clustered, PrimaryKey = true });
        }

        private Action<Context> AlterTable()
        {
            Take();
            Take();
            var name = MultipartName();
            Action<Context, Database, Table> change;
            if (Accept("ADD"))
            {
                if (Next.Is("CONSTRAINT") || Next.Is("PRIMARY"))
                {
                    var key = Key(null);
                    change = (context, database, table) => AddKey(database, table, key);
                }
                else
                {
                    var columns = new List<Column>();
                    var keys = new List<KeyDefinition>();
                    do columns.Add(ColumnDefinition(keys)); while (AcceptSymbol(","));
                    change = (context, database, table) =>
                    {
                        foreach (var column in columns) AddColumn(database, table, column.Clone());
                        foreach (var key in keys) AddKey(database, table, key);
                    };
                }
            }
            else if (Accept("DROP"))
            {
                if (Accept("CONSTRAINT"))
                {
                    var constraint = Identifier();
                    change = (context, database, table) =>
                    {
                        var found = database.Objects.FirstOrDefault(o => Names.Same(o.Name, constraint) && o.ParentObjectId == table.ObjectId && (o.Type == "D" || o.Type == "PK"))
                            ?? throw new SqlError(3728, $"'{constraint}' is not a constraint.");
                        database.Objects.Remove(found);
                        database.Indexes.RemoveAll(i => i.Table == table && Names.Same(i.Name, constraint));
                    };
                }
                else
                {
                    Expect("COLUMN");
                    var dropped = new List<string>();
                    do dropped.Add(Identifier()); while (AcceptSymbol(","));
                    change = (context, database, table) =>
                    {
                        foreach (var columnName in dropped)
                        {
                            var column = table.Find(columnName)
                                ?? throw new SqlError(4924, $"ALTER TABLE DROP COLUMN failed because column '{columnName}' does not exist in table '{table.Name}'.");
                            var dependent = database.Objects.Where(o => o.ParentObjectId == table.ObjectId && o.ParentColumnId == column.ColumnId).Select(o => o.Name)
                                .Concat(database.Indexes.Where(i => i.Table == table && i.Columns.Any(c => Names.Same(c, column.Name))).Select(i => i.Name)).FirstOrDefault();
                            if (dependent != null)
                                throw new SqlError(5074, $"The object '{dependent}' is dependent on column '{column.Name}'.");
                            table.Columns.Remove(column);
                            foreach (var row in table.Rows) row.Remove(column.Name);
                        }
                    };
                }
            }
            else if (Accept("ALTER"))
            {
                Expect("COLUMN");
                var columnName = Identifier();
                var (type, length) = DataType();
                bool? nullable = null;
                if (Accept("NULL")) nullable = true;
                else if (Accept("NOT")) { Expect("NULL"); nullable = false; }
                change = (context, database, table) =>
                {
                    var column = table.Find(columnName) ?? throw new SqlError(4924, $"ALTER TABLE ALTER COLUMN failed because column '{columnName}' does not exist in table '{table.Name}'.");
                    // Existing row values are neither converted nor checked, so NOT NULL is set
                    // even over NULLs. SQL Server converts the data and fails the change when it
                    // does not fit.
                    column.Type = type;
                    column.Length = length;
                    column.Nullable = nullable ?? true;
                };
            }
            else
            {
                SkipUnknown();
                change = (context, database, table) => { };
            }
            return context =>
            {
                var database = DatabaseOf(context, name);
                if (!database.Tables.TryGetValue(name.Last(), out var table))
                    throw new SqlError(4902, $"Cannot find the object \"{string.Join(".", name)}\" because it does not exist or you do not have permissions.");
                change(context, database, table);
            };
        }

        private Action<Context> Drop(string kind)
        {
            Take();
            Take();
            var names = new List<string[]>();
            do names.Add(MultipartName()); while (AcceptSymbol(","));
            return context =>
            {
                foreach (var name in names)
                {
                    var database = DatabaseOf(context, name);
                    if (kind == "table" && database.Tables.TryGetValue(name.Last(), out var table))
                        database.DropTable(table);
                    else if (kind == "procedure" && database.Object(name.Last(), "P") is DbObject procedure)
                        database.Objects.Remove(procedure);
                    else
                        throw new SqlError(3701, $"Cannot drop the {kind} '{string.Join(".", name)}', because it does not exist or you do not have permission.");
                }
            };
        }

        private Action<Context> CreateIndex()
        {
            Take();
            var clustered = Accept("CLUSTERED");
            if (!clustered) Accept("NONCLUSTERED");
            Expect("INDEX");
            var indexName = Identifier();
            Expect("ON");
            var name = MultipartName();
            ExpectSymbol("(");
            var columns = new List<string>();
            do
            {
                columns.Add(Identifier());
                if (!Accept("ASC")) Accept("DESC");
            } while (AcceptSymbol(","));
            ExpectSymbol(")");
            if (Accept("INCLUDE")) SkipParenthesized();
            return context =>
            {
                var database = DatabaseOf(context, name);
                var table = Table(database, name);
                foreach (var column in columns.Where(c => table.Find(c) == null))
                    throw new SqlError(1911, $"Column name '{column}' does not exist in the target table or view.");
                if (database.Indexes.Any(i => i.Table == table && Names.Same(i.Name, indexName)))
                    throw new SqlError(1913, $"The operation failed because an index or statistics with name '{indexName}' already exists on table 'dbo.{table.Name}'.");
                if (clustered && database.Indexes.FirstOrDefault(i => i.Table == table && i.Clustered) is Index existing)
                    throw new SqlError(1902, $"Cannot create more than one clustered index on table 'dbo.{table.Name}'. Drop the existing clustered index '{existing.Name}' before creating another.");
                database.Indexes.Add(new Index { Name = indexName, Table = table, Columns = columns, Clustered = clustered });
            };
        }

        private Action<Context> DropIndex()
        {
            Take();
            Take();
            var indexName = Identifier();
            Expect("ON");
            var name = MultipartName();
            return context =>
            {
                var database = DatabaseOf(context, name);
                var table = database.Tables.TryGetValue(name.Last(), out var t) ? t : null;
                var index = database.Indexes.FirstOrDefault(i => i.Table == table && Names.Same(i.Name, indexName) && !i.PrimaryKey)
                    ?? throw new SqlError(3701, $"Cannot drop the index '{string.Join(".", name)}.{indexName}', because it does not exist or you do not have permission.");
                database.Indexes.Remove(index);
            };
        }

        #endregion

        #region Procedures, types, databases and logins

        /// <summary>CREATE PROCEDURE: stored by name with its text; its body is not run. The types of
        /// its parameters must exist.</summary>
        private Action<Context> CreateProcedure()
        {
            Take();
            Take();
            var name = MultipartName();
            var types = new List<string>();
            // Only the header is read, to collect parameter types. The body is stored unparsed, so
            // a body with a syntax error is accepted here, while SQL Server rejects that CREATE
            // PROCEDURE.
            while (Next.Kind != TokenKind.End && !Next.Is("AS"))
            {
                if (Take().Kind == TokenKind.Variable)
                {
                    Accept("AS");
                    types.Add(Identifier());
                }
            }
            return context =>
            {
                var database = DatabaseOf(context, name);
                foreach (var type in types.Where(t => !BuiltInTypes.Contains(t.ToLowerInvariant()) && !database.Types.ContainsKey(t)))
                    throw new SqlError(2715, $"Column, parameter, or variable #{types.IndexOf(type) + 1}: Cannot find data type {type}.");
                if (database.NameTaken(name.Last()))
                    throw new SqlError(2714, $"There is already an object named '{name.Last()}' in the database.");
                database.Objects.Add(new DbObject { Name = name.Last(), Type = "P", ObjectId = database.NewObjectId(), Definition = _sql.Trim() });
            };
        }

        private Action<Context> CreateType()
        {
            Take();
            Take();
            var name = MultipartName().Last();
            Expect("FROM");
            var (type, length) = DataType();
            while (Accept("NOT") || Accept("NULL")) { }
            // An existing type of the same name is silently replaced. SQL Server raises an error
            // that the type already exists.
            return context => context.Session.Database.Types[name] = length == null ? type : $"{type}({length})";
        }

        private Action<Context> CreateDatabase()
        {
            Take();
            Take();
            var name = Identifier();
            return context =>
            {
                if (context.Server.Databases.ContainsKey(name))
                    throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
                context.Server.Databases[name] = new Database { Name = name };
            };
        }

        /// <summary>CREATE LOGIN name WITH PASSWORD = 'password': a login for SQL Server Authentication.</summary>
        private Action<Context> CreateLogin()
        {
            Take();
            Take();
            var name = Identifier();
            Expect("WITH");
            Expect("PASSWORD");
            ExpectSymbol("=");
            var password = Take().Text;
            // An existing login of the same name silently gets the new password, where SQL Server
            // raises an error that the principal already exists.
            return context => context.Server.Logins[name] = password;
        }

        #endregion
    }
}
