// Stand-in for SQL Server: the data (the catalogue, plus tables made at run time, kept in memory)
// and a small interpreter for the T-SQL the add-in sends: IF (OBJECT_ID/COLUMNPROPERTY ... IS NULL),
// CREATE TABLE, ALTER TABLE ADD, SELECT [DISTINCT] columns FROM t [WHERE], INSERT ... VALUES,
// UPDATE, DELETE, EXEC sp_help_job, and the file and table statistics queries, recognised by the
// system view they read and answered from the catalogue. No joins, ORDER BY, operators or transactions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Expr = System.Func<SqlServerStandIn.Batch, object>;

namespace SqlServerStandIn
{
    internal class TsqlError : Exception
    {
        public readonly int Number;

        public TsqlError(int number, string message) : base(message) => Number = number;
    }

    // Columns ('S' nvarchar, 'B' bit, 'T' tinyint, 'I' int) and rows, or else the rows affected (-1: none).
    internal class Result
    {
        public List<(string Name, char Kind)> Columns = new List<(string, char)>();
        public List<object[]> Rows = new List<object[]>();
        public long Count = -1;
    }

    internal class Column
    {
        public string Name, Type;
        public Expr Default;
    }

    internal class Table
    {
        public string Database, Name;
        public int Id;
        public List<Column> Columns;
        public List<object[]> Rows = new List<object[]>();

        public int Index(string column) => Columns.FindIndex(c => Store.Same(c.Name, column));
    }

    internal class Store
    {
        public readonly JObject Catalogue;
        public readonly List<Table> Tables = new List<Table>();

        public Store(JObject catalogue) => Catalogue = catalogue;

        public string Server => (string)Catalogue["server"];

        public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public JToken Database(string name) => Catalogue["databases"].FirstOrDefault(d => Same((string)d["name"], name));

        // The database's name as the server spells it, or null.
        public string FindDatabase(string name) =>
            (string)Database(name)?["name"] ?? new[] { "master", "msdb", "tempdb" }.FirstOrDefault(s => Same(s, name));
    }

    // Parses a batch into statements, then runs them one by one.
    internal class Batch
    {
        private readonly Store _store;
        private readonly string _host, _database;
        private readonly Dictionary<string, object> _parameters;
        private List<string> _tokens;
        private int _pos;
        private List<string> _columnRefs; // columns named by the statement being parsed
        private Table _table; // the table and row that column references read
        private object[] _row;

        public Batch(Store store, string host, string database, Dictionary<string, object> parameters)
        {
            _store = store;
            _host = host;
            _database = database;
            _parameters = parameters;
        }

        public IEnumerable<Result> Run(string sql)
        {
            // Any batch that mentions sys.database_files or sys.allocation_units is answered from
            // the catalogue without being parsed, whatever else it contains, whereas SQL Server
            // runs the query as written.
            if (sql.IndexOf("sys.database_files", StringComparison.OrdinalIgnoreCase) >= 0)
                return new[] { FileStatistics(sql) };
            if (sql.IndexOf("sys.allocation_units", StringComparison.OrdinalIgnoreCase) >= 0)
                return new[] { TableStatistics() };
            _tokens = Tokenize(sql);
            var statements = new List<Func<Result>>();
            while (_pos < _tokens.Count)
                if (!Accept(";"))
                    statements.Add(Statement());
            return statements.Select(s => s());
        }

        // Words, symbols, [names] without brackets, and 'text' kept with its opening quote only.
        private static List<string> Tokenize(string sql) =>
            Regex.Matches(sql, @"'(?:[^']|'')*'|\[[^\]]*\]|[\w@#]+|\S").Cast<Match>().Select(m =>
                m.Value[0] == '\'' ? m.Value.Substring(0, m.Value.Length - 1).Replace("''", "'")
                : m.Value[0] == '[' ? m.Value.Trim('[', ']') : m.Value).ToList();

        private string Peek => _pos < _tokens.Count ? _tokens[_pos] : "";

        private bool Accept(string word)
        {
            if (!Store.Same(Peek, word))
                return false;
            _pos++;
            return true;
        }

        private void Expect(string word)
        {
            if (!Accept(word))
                throw SyntaxError();
        }

        private TsqlError SyntaxError() =>
            new TsqlError(102, $"Incorrect syntax near '{_tokens[Math.Min(_pos, _tokens.Count - 1)].TrimStart('\'')}'.");

        private string Identifier()
        {
            if (Peek == "" || !(char.IsLetter(Peek[0]) || Peek[0] == '_'))
                throw SyntaxError();
            return _tokens[_pos++];
        }

        private string Name()
        {
            string name = Identifier();
            while (Accept("."))
                name += "." + Identifier();
            return name;
        }

        private List<T> Items<T>(Func<T> item)
        {
            var items = new List<T> { item() };
            while (Accept(","))
                items.Add(item());
            return items;
        }

        private Func<Result> Statement()
        {
            var refs = _columnRefs = new List<string>();
            string name;
            Func<bool> where;
            string keyword = Peek.ToUpperInvariant();
            _pos++;
            switch (keyword)
            {
                case "IF":
                    var condition = Condition();
                    var then = Statement();
                    return () => condition() ? then() : new Result();
                case "CREATE":
                    Expect("TABLE");
                    name = Name();
                    Expect("(");
                    var columns = Items(ColumnDefinition);
                    Expect(")");
                    return () =>
                    {
                        // A second CREATE TABLE with the same name adds another table here, and
                        // Find then returns the first one, whereas SQL Server refuses the
                        // statement with error 2714.
                        _store.Tables.Add(new Table { Database = _database, Name = Key(name), Id = 1000 + _store.Tables.Count, Columns = columns });
                        return new Result();
                    };
                case "ALTER":
                    Expect("TABLE");
                    name = Name();
                    Expect("ADD");
                    var added = Items(ColumnDefinition);
                    return () =>
                    {
                        var table = Use(name, refs);
                        table.Columns.AddRange(added);
                        for (int i = 0; i < table.Rows.Count; i++)
                            table.Rows[i] = table.Rows[i].Concat(new object[added.Count]).ToArray();
                        return new Result();
                    };
                case "SELECT":
                    bool distinct = Accept("DISTINCT");
                    var items = Items(Identifier);
                    refs.AddRange(items);
                    Expect("FROM");
                    name = Name();
                    where = Where();
                    return () =>
                    {
                        var table = Use(name, refs);
                        var indexes = items.Select(table.Index).ToArray();
                        var result = new Result();
                        result.Columns.AddRange(items.Select((c, i) => (c, Kind(table.Columns[indexes[i]].Type))));
                        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var row in table.Rows.Where(r => Matches(r, where)))
                        {
                            var values = indexes.Select(i => row[i]).ToArray();
                            if (!distinct || seen.Add(string.Join("\n", values.Select(v => v == null ? "\0" : Canonical(v)))))
                                result.Rows.Add(values);
                        }
                        return result;
                    };
                case "INSERT":
                    Accept("INTO");
                    name = Name();
                    Expect("(");
                    var targets = Items(Identifier);
                    refs.AddRange(targets);
                    Expect(")");
                    Expect("VALUES");
                    Expect("(");
                    var values = Items(Expression);
                    Expect(")");
                    return () =>
                    {
                        var table = Use(name, refs);
                        var row = _row = new object[table.Columns.Count];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = Coerce(table.Columns[i].Default?.Invoke(this), table.Columns[i].Type);
                        // Values beyond the number of target columns are ignored. Too few values
                        // end in an index exception, which reaches the client as error 50000. SQL
                        // Server rejects any mismatch between the column and value counts.
                        for (int i = 0; i < targets.Count; i++)
                            Set(table, row, targets[i], values[i](this));
                        table.Rows.Add(row);
                        return new Result { Count = 1 };
                    };
                case "UPDATE":
                    name = Name();
                    Expect("SET");
                    var sets = Items(() =>
                    {
                        string column = Identifier();
                        refs.Add(column);
                        Expect("=");
                        return (Column: column, Value: Expression());
                    });
                    where = Where();
                    return () =>
                    {
                        var table = Use(name, refs);
                        var rows = table.Rows.Where(r => Matches(r, where)).ToList();
                        foreach (var row in rows)
                        {
                            _row = row;
                            var news = sets.Select(s => s.Value(this)).ToList(); // all read the old row
                            for (int i = 0; i < sets.Count; i++)
                                Set(table, row, sets[i].Column, news[i]);
                        }
                        return new Result { Count = rows.Count };
                    };
                case "DELETE":
                    Accept("FROM");
                    name = Name();
                    where = Where();
                    return () => new Result { Count = Use(name, refs).Rows.RemoveAll(r => Matches(r, where)) };
                case "EXEC":
                    name = Name();
                    return () => Execute(name);
                default:
                    _pos--;
                    throw SyntaxError();
            }
        }

        // name type [(size)] [NULL | NOT NULL | DEFAULT expression]...
        private Column ColumnDefinition()
        {
            var column = new Column { Name = Identifier(), Type = Identifier() };
            if (Accept("("))
            {
                // The size is skipped unchecked, so text is never truncated or refused for its
                // length as SQL Server would do.
                _pos++;
                Expect(")");
            }
            while (true)
            {
                if (Accept("DEFAULT"))
                    column.Default = Expression();
                else if (!Accept("NOT") && !Accept("NULL"))
                    return column;
            }
        }

        private Func<bool> Where() => Accept("WHERE") ? Condition() : null;

        // Level 0: terms joined by OR; level 1: predicates joined by AND.
        private Func<bool> Condition(int level = 0)
        {
            var condition = level == 0 ? Condition(1) : Predicate();
            while (Accept(level == 0 ? "OR" : "AND"))
            {
                var left = condition;
                var right = level == 0 ? Condition(1) : Predicate();
                condition = level == 0 ? (Func<bool>)(() => left() || right()) : () => left() && right();
            }
            return condition;
        }

        // ( condition ) | expression IS [NOT] NULL | expression = expression
        private Func<bool> Predicate()
        {
            if (Accept("("))
            {
                var inner = Condition();
                Expect(")");
                return inner;
            }
            var left = Expression();
            if (Accept("IS"))
            {
                bool not = Accept("NOT");
                Expect("NULL");
                return () => (left(this) == null) != not;
            }
            Expect("=");
            var right = Expression();
            return () => Equal(left(this), right(this));
        }

        // 'text' | integer | @parameter | NULL | function(arguments) | column
        private Expr Expression()
        {
            string token = Peek;
            if (token.StartsWith("'") || int.TryParse(token, out _))
            {
                _pos++;
                object value = token.StartsWith("'") ? token.Substring(1) : (object)int.Parse(token);
                return b => value;
            }
            if (token.StartsWith("@"))
            {
                _pos++;
                if (!_parameters.TryGetValue(token, out var value))
                    throw new TsqlError(137, $"Must declare the scalar variable \"{token}\".");
                return b => value;
            }
            if (Accept("NULL"))
                return b => null;
            string name = Identifier();
            if (Accept("("))
            {
                var arguments = new List<Expr>();
                if (!Accept(")"))
                {
                    arguments = Items(Expression);
                    Expect(")");
                }
                return Function(name, arguments);
            }
            _columnRefs.Add(name);
            return b => b._row[b._table.Index(name)];
        }

        private Expr Function(string name, List<Expr> a)
        {
            switch (name.ToUpperInvariant())
            {
                case "HOST_NAME": // of the batch that evaluates it: a DEFAULT takes the inserting connection's
                    return b => b._host;
                case "OBJECT_ID":
                    return b => b.Find((string)a[0](b))?.Id;
                case "COLUMNPROPERTY":
                    return b =>
                    {
                        var table = b._store.Tables.Find(t => Equals(t.Id, a[0](b)));
                        int index = table?.Index((string)a[1](b)) ?? -1;
                        return index < 0 || !Store.Same((string)a[2](b), "ColumnId") ? null : (object)(index + 1);
                    };
                default:
                    throw new TsqlError(195, $"'{name}' is not a recognized built-in function name.");
            }
        }

        // Table names ignore [brackets] and a leading dbo.
        private static string Key(string name)
        {
            name = name.Replace("[", "").Replace("]", "");
            return name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : name;
        }

        private Table Find(string name) => _store.Tables.Find(t => Store.Same(t.Database, _database) && Store.Same(t.Name, Key(name)));

        // The table a statement runs on, once it and the columns the statement names are found.
        private Table Use(string name, List<string> columns)
        {
            var table = Find(name) ?? throw new TsqlError(208, $"Invalid object name '{name}'.");
            string missing = columns.FirstOrDefault(c => table.Index(c) < 0);
            if (missing != null)
                throw new TsqlError(207, $"Invalid column name '{missing}'.");
            return _table = table;
        }

        private bool Matches(object[] row, Func<bool> where)
        {
            _row = row;
            return where == null || where();
        }

        private static void Set(Table table, object[] row, string column, object value)
        {
            int i = table.Index(column);
            row[i] = Coerce(value, table.Columns[i].Type);
        }

        private static char Kind(string type) =>
            Store.Same(type, "bit") ? 'B' : Store.Same(type, "tinyint") ? 'T' : Store.Same(type, "int") ? 'I' : 'S';

        // Text compares ignoring case and trailing spaces, as the default collation does; bit as 1/0.
        private static string Canonical(object value) => value is bool b ? (b ? "1" : "0") : Convert.ToString(value).TrimEnd();

        private static bool Equal(object a, object b) => a != null && b != null && Store.Same(Canonical(a), Canonical(b));

        private static object Coerce(object value, string type)
        {
            switch (value == null ? 'N' : Kind(type))
            {
                case 'N': return null;
                case 'S': return value as string ?? Canonical(value);
                case 'B': return Convert.ToBoolean(value);
                default: return Convert.ToInt32(value);
            }
        }

        private Result Execute(string procedure)
        {
            if (!Store.Same(procedure.Split('.').Last(), "sp_help_job"))
                throw new TsqlError(2812, $"Could not find stored procedure '{procedure}'.");
            // Only three of the columns that SQL Server's sp_help_job returns are given, and every
            // job in the catalogue is listed.
            var result = new Result { Columns = { ("name", 'S'), ("enabled", 'T'), ("category", 'S') } };
            foreach (var job in _store.Catalogue["jobs"])
                result.Rows.Add(new object[] { (string)job["name"], (int)job["enabled"], (string)job["category"] });
            return result;
        }

        // sys.database_files: "ROWS: name, size, Free: free" with SQL Server's arithmetic on 8 KB pages.
        // Over 1000 MB a figure takes " GB", divided by 1024 where the query's GB branch says so.
        private Result FileStatistics(string sql)
        {
            var divides = Regex.Matches(sql, @"then concat\((.*?),' GB'\)", RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Value.Contains("/1024")).ToList();
            var result = new Result { Columns = { ("type", 'T'), ("name", 'S'), ("capacity", 'S') } };
            var files = (_store.Database(_database)?["files"] ?? new JArray())
                .Where(f => (int)f["type"] <= 1)
                .OrderByDescending(f => (int)f["type"])
                .ThenBy(f => (string)f["name"], StringComparer.OrdinalIgnoreCase);
            string Capacity(decimal mb, bool divide) => mb <= 1000 ? mb + " MB"
                : (divide ? Math.Round(mb / 1024, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture) : mb.ToString()) + " GB";
            foreach (var file in files)
            {
                int type = (int)file["type"];
                decimal size = Math.Ceiling((long)file["size"] / 128m);
                decimal free = Math.Ceiling((long)file["size"] / 128m - (long)file["used"] / 128m);
                string name = (string)file["name"];
                result.Rows.Add(new object[] { type, name, $"{(type == 0 ? "ROWS" : "LOG ")}: {name}, {Capacity(size, divides[0])}, Free: {Capacity(free, divides[1])}" });
            }
            return result;
        }

        // sys.allocation_units: row count and space of the catalogue table @tablename (schema.name).
        private Result TableStatistics()
        {
            var result = new Result { Columns = { ("RowCount", 'S'), ("TotalSpaceMB", 'S'), ("UsedSpaceMB", 'S') } };
            _parameters.TryGetValue("@tablename", out var wanted);
            foreach (var t in _store.Database(_database)?["tables"] ?? new JArray())
                if (Store.Same(t["schema"] + "." + t["name"], wanted as string))
                    result.Rows.Add(new object[] { $"rowcount: {t["rows"]}", $"TotalSpaceMB: {(long)t["pages"] * 8 / 1024}", $"UsedSpaceMB: {(long)t["used"] * 8 / 1024}" });
            return result;
        }
    }
}
