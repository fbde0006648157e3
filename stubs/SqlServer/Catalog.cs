// Stand-in for SQL Server: the in-memory databases, their tables, procedures, indexes and
// constraints, and the catalog views (sys.*, INFORMATION_SCHEMA.*) computed from them. Names are
// compared regardless of letter case, as SQL Server's default collation does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServer
{
    public class SqlError : Exception
    {
        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    public class Column
    {
        public string Name;
        public string Type;
        /// <summary>Declared length of a character type; -1 for max, null when none.</summary>
        public int? Length;
        public bool Nullable = true;
        public bool Identity;
        public int ColumnId;
        public Expr Default;
        /// <summary>The default's text, as INFORMATION_SCHEMA.COLUMNS shows it, and its constraint's name when one was given.</summary>
        public string DefaultText;
        public string DefaultName;

        public Column Clone() => (Column)MemberwiseClone();
    }

    public class Table
    {
        public string Name;
        public int ObjectId;
        public List<Column> Columns = new List<Column>();
        public List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
        public int NextColumnId = 1;
        public long NextIdentity = 1;

        public Column Find(string name) => Columns.FirstOrDefault(c => Names.Same(c.Name, name));
    }

    /// <summary>A procedure, default constraint or key constraint: what sys.objects lists besides tables.</summary>
    public class DbObject
    {
        public string Name;
        public int ObjectId;
        public string Type;
        public int ParentObjectId;
        public int ParentColumnId;
        public string Definition;
    }

    public class Index
    {
        public string Name;
        public Table Table;
        public List<string> Columns;
        public bool Clustered;
        public bool PrimaryKey;
    }

    public class Database
    {
        public string Name;
        public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        public List<DbObject> Objects = new List<DbObject>();
        public List<Index> Indexes = new List<Index>();
        public Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private int _nextObjectId = 100000;

        public int NewObjectId() => ++_nextObjectId;

        public DbObject Object(string name, string type = null) =>
            Objects.FirstOrDefault(o => Names.Same(o.Name, name) && (type == null || o.Type == type));

        public bool NameTaken(string name) => Tables.ContainsKey(name) || Objects.Any(o => Names.Same(o.Name, name));

        /// <summary>OBJECT_ID: the id of a table, procedure or constraint, by a name that may carry a schema.</summary>
        public int? ObjectId(string name)
        {
            name = Names.Last(name);
            if (Tables.TryGetValue(name, out var table))
                return table.ObjectId;
            return Object(name)?.ObjectId;
        }

        public Table TableById(int? id) => Tables.Values.FirstOrDefault(t => t.ObjectId == id);

        public void DropTable(Table table)
        {
            Tables.Remove(table.Name);
            Objects.RemoveAll(o => o.ParentObjectId == table.ObjectId);
            Indexes.RemoveAll(i => i.Table == table);
        }

        /// <summary>The rows of a catalog view, or null when the name is not one.</summary>
        public View CatalogView(string schema, string name)
        {
            var full = (schema ?? "dbo") + "." + name;
            switch (full.ToLowerInvariant())
            {
                case "sys.tables":
                    return new View(new[] { "name:nvarchar", "object_id:int", "type:nvarchar" },
                        Tables.Values.Select(t => Row(t.Name, t.ObjectId, "U")));
                case "sys.objects":
                case "dbo.sysobjects":
                    return new View(new[] { "name:nvarchar", "object_id:int", "id:int", "type:nvarchar", "xtype:nvarchar", "parent_object_id:int" },
                        Tables.Values.Select(t => Row(t.Name, t.ObjectId, t.ObjectId, "U", "U", 0))
                            .Concat(Objects.Select(o => Row(o.Name, o.ObjectId, o.ObjectId, o.Type, o.Type, o.ParentObjectId))));
                case "sys.indexes":
                    return new View(new[] { "object_id:int", "name:nvarchar", "type:int", "is_primary_key:bit" },
                        Indexes.Select(i => Row(i.Table.ObjectId, i.Name, i.Clustered ? 1 : 2, i.PrimaryKey)));
                case "sys.key_constraints":
                    return new View(new[] { "name:nvarchar", "object_id:int", "parent_object_id:int", "type:nvarchar" },
                        Objects.Where(o => o.Type == "PK").Select(o => Row(o.Name, o.ObjectId, o.ParentObjectId, o.Type)));
                case "sys.default_constraints":
                    return new View(new[] { "name:nvarchar", "object_id:int", "parent_object_id:int", "parent_column_id:int", "definition:nvarchar" },
                        Objects.Where(o => o.Type == "D").Select(o => Row(o.Name, o.ObjectId, o.ParentObjectId, o.ParentColumnId, o.Definition)));
                case "information_schema.tables":
                    return new View(new[] { "TABLE_CATALOG:nvarchar", "TABLE_SCHEMA:nvarchar", "TABLE_NAME:nvarchar", "TABLE_TYPE:nvarchar" },
                        Tables.Values.Select(t => Row(Name, "dbo", t.Name, "BASE TABLE")));
                case "information_schema.columns":
                    return new View(new[] { "TABLE_CATALOG:nvarchar", "TABLE_SCHEMA:nvarchar", "TABLE_NAME:nvarchar", "COLUMN_NAME:nvarchar", "ORDINAL_POSITION:int",
                            "COLUMN_DEFAULT:nvarchar", "IS_NULLABLE:nvarchar", "DATA_TYPE:nvarchar", "CHARACTER_MAXIMUM_LENGTH:int" },
                        Tables.Values.SelectMany(t => t.Columns.Select((c, i) => Row(Name, "dbo", t.Name, c.Name, i + 1,
                            c.DefaultText, c.Nullable ? "YES" : "NO", c.Type, c.Length))));
            }
            return null;
        }

        private static object[] Row(params object[] values) => values;

        /// <summary>What a reader sees of this database: tables with columns and row counts, procedures, types.</summary>
        public string Describe()
        {
            var lines = new List<string> { $"Database {Name}" };
            foreach (var table in Tables.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
                lines.Add($"  table {table.Name} ({table.Rows.Count} rows): " + string.Join(", ", table.Columns.Select(c => c.Name + " " + c.Type)));
            foreach (var procedure in Objects.Where(o => o.Type == "P").OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase))
                lines.Add($"  procedure {procedure.Name}");
            foreach (var index in Indexes.OrderBy(i => i.Table.Name + "." + i.Name, StringComparer.OrdinalIgnoreCase))
                lines.Add($"  index {index.Name} on {index.Table.Name}");
            foreach (var type in Types)
                lines.Add($"  type {type.Key} from {type.Value}");
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>Rows of a catalog view: column names with their types, and positional values.</summary>
    public class View
    {
        public View(string[] columns, IEnumerable<object[]> rows)
        {
            Columns = columns.Select(c => c.Split(':')).Select(p => new Column { Name = p[0], Type = p[1] }).ToList();
            Rows = rows.Select(r => Columns.Select((c, i) => new { c.Name, Value = r[i] })
                .ToDictionary(x => x.Name, x => x.Value, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        public List<Column> Columns;
        public List<Dictionary<string, object>> Rows;
    }

    public static class Names
    {
        public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>The object part of a name such as dbo.X or [db].[dbo].[X].</summary>
        public static string Last(string name) => name.Split('.').Last().Trim('[', ']');
    }
}
