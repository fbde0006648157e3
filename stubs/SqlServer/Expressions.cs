// Stand-in for SQL Server: the values and conditions of the T-SQL it understands, evaluated with
// SQL's three-valued logic (a comparison with NULL is unknown, and unknown counts as false).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServer
{
    /// <summary>What an expression is evaluated against: the current row, the parameters, the database.</summary>
    public class Scope
    {
        public Dictionary<string, object> Row;
        public Dictionary<string, object> Parameters;
        public Database Database;
        public Server Server;
    }

    public abstract class Expr
    {
        public abstract object Eval(Scope scope);
    }

    public class Literal : Expr
    {
        public object Value;
        public override object Eval(Scope scope) => Value;
    }

    public class ColumnRef : Expr
    {
        public string Name;

        public override object Eval(Scope scope)
        {
            if (scope.Row == null || !scope.Row.TryGetValue(Name, out var value))
                throw new SqlError(207, $"Invalid column name '{Name}'.");
            return value;
        }
    }

    public class Parameter : Expr
    {
        public string Name;

        public override object Eval(Scope scope)
        {
            if (scope.Parameters == null || !scope.Parameters.TryGetValue(Name, out var value))
                throw new SqlError(137, $"Must declare the scalar variable \"{Name}\".");
            return value;
        }
    }

    public class Negate : Expr
    {
        public Expr Operand;

        public override object Eval(Scope scope)
        {
            var value = Operand.Eval(scope);
            // Any non-null value comes back as a decimal in this stub, while SQL Server keeps the
            // operand's type, so negating an int gives an int there.
            return value == null ? null : (object)(-Convert.ToDecimal(value, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>COUNT(*) or COUNT(expression): worked out by the SELECT over all its rows.</summary>
    public class Count : Expr
    {
        public Expr Operand;
        public override object Eval(Scope scope) => throw new InvalidOperationException();
    }

    public class Function : Expr
    {
        public string Name;
        public List<Expr> Arguments;

        public override object Eval(Scope scope)
        {
            var args = Arguments.Select(a => a.Eval(scope)).ToList();
            switch (Name.ToUpperInvariant())
            {
                case "GETDATE":
                    return DateTime.Now;
                case "OBJECT_ID":
                    return args[0] == null ? null : scope.Database.ObjectId(args[0].ToString());
                case "COL_LENGTH":
                {
                    var table = args[0] == null ? null : scope.Database.TableById(scope.Database.ObjectId(args[0].ToString()));
                    var column = table?.Find(args[1]?.ToString());
                    return column == null ? null : (object)Values.ByteLength(column);
                }
                case "COLUMNPROPERTY":
                {
                    var table = scope.Database.TableById(args[0] == null ? (int?)null : Convert.ToInt32(args[0]));
                    var column = table?.Find(args[1]?.ToString());
                    return column != null && Names.Same(args[2]?.ToString(), "ColumnId") ? (object)column.ColumnId : null;
                }
            }
            // Only the four functions above are known here; SQL Server has many more built-ins,
            // which this stub rejects with error 195.
            throw new SqlError(195, $"'{Name}' is not a recognized built-in function name.");
        }
    }

    public abstract class Condition
    {
        /// <summary>True, false, or null for unknown.</summary>
        public abstract bool? Eval(Scope scope);
    }

    public class Comparison : Condition
    {
        public string Operator;
        public Expr Left, Right;

        public override bool? Eval(Scope scope)
        {
            var order = Values.Compare(Left.Eval(scope), Right.Eval(scope));
            if (order == null)
                return null;
            switch (Operator)
            {
                case "=": return order == 0;
                case "<>": case "!=": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": case "!>": return order <= 0;
                default: return order >= 0;
            }
        }
    }

    public class IsNull : Condition
    {
        public Expr Operand;
        public bool Not;
        public override bool? Eval(Scope scope) => (Operand.Eval(scope) == null) != Not;
    }

    public class Exists : Condition
    {
        public Select Query;
        public override bool? Eval(Scope scope) => Query.Run(scope).Rows.Count > 0;
    }

    public class Not : Condition
    {
        public Condition Operand;

        public override bool? Eval(Scope scope)
        {
            var value = Operand.Eval(scope);
            return value == null ? null : !value;
        }
    }

    public class Logical : Condition
    {
        public bool And;
        public Condition Left, Right;

        public override bool? Eval(Scope scope)
        {
            var left = Left.Eval(scope);
            if (And && left == false) return false;
            if (!And && left == true) return true;
            var right = Right.Eval(scope);
            if (And) return right == false ? false : (left == true && right == true) ? true : (bool?)null;
            return right == true ? true : (left == false && right == false) ? false : (bool?)null;
        }
    }

    public static class Values
    {
        private static readonly string[] Integers = { "int", "bigint", "smallint", "tinyint" };
        private static readonly string[] Dates = { "datetime", "datetime2", "date", "smalldatetime" };
        private static readonly string[] Decimals = { "decimal", "numeric", "money", "smallmoney", "float", "real" };

        public static bool IsInteger(string type) => Integers.Contains(type.ToLowerInvariant());
        public static bool IsDate(string type) => Dates.Contains(type.ToLowerInvariant());

        /// <summary>The order of two values, or null when either is NULL. Text compares without regard to case.</summary>
        public static int? Compare(object a, object b)
        {
            if (a == null || b == null)
                return null;
            if (IsNumber(a) && IsNumber(b))
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
            if (a is DateTime da && b is DateTime db)
                return da.CompareTo(db);
            if (IsNumber(a) || IsNumber(b))
            {
                var number = IsNumber(a) ? a : b;
                var text = IsNumber(a) ? b : a;
                // Text is parsed as a decimal here, so '1.5' compared with an int succeeds, where
                // SQL Server converts the text to int and fails with error 245.
                if (!decimal.TryParse(text.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                    throw new SqlError(245, $"Conversion failed when converting the varchar value '{text}' to data type int.");
                var order = Convert.ToDecimal(number, CultureInfo.InvariantCulture).CompareTo(parsed);
                return IsNumber(a) ? order : -order;
            }
            // A date against text also lands here as a string comparison, where SQL Server first
            // converts the text to a date.
            return string.Compare(a.ToString().TrimEnd(), b.ToString().TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNumber(object value) => value is int || value is long || value is decimal || value is bool || value is double;

        /// <summary>Converts a value to what a column of the type holds.</summary>
        public static object ToType(object value, Column column)
        {
            if (value == null)
                return null;
            var type = column.Type.ToLowerInvariant();
            try
            {
                if (IsInteger(type))
                    return type == "bigint" ? (object)Convert.ToInt64(value, CultureInfo.InvariantCulture) : Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (type == "bit")
                    return value is string s ? s != "0" && !Names.Same(s, "false") : Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0;
                if (IsDate(type))
                    return value is DateTime ? value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                if (Decimals.Contains(type))
                    return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                throw new SqlError(245, $"Conversion failed when converting the value '{value}' to data type {column.Type}.");
            }
            return value is bool b ? (b ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>COL_LENGTH: the bytes a column takes.</summary>
        public static int ByteLength(Column column)
        {
            var type = column.Type.ToLowerInvariant();
            if (column.Length != null)
                return column.Length == -1 ? -1 : (type.StartsWith("n") ? 2 : 1) * column.Length.Value;
            switch (type)
            {
                case "bigint": case "money": case "datetime": case "float": case "rowversion": case "timestamp": case "datetime2": return 8;
                case "smallint": return 2;
                case "tinyint": case "bit": return 1;
                case "uniqueidentifier": return 16;
                // Every decimal or numeric gives 9 here, where SQL Server gives 5 to 17 by
                // precision.
                case "decimal": case "numeric": return 9;
                default: return 4;
            }
        }
    }
}
