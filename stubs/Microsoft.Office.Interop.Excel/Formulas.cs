// Stand-in for Excel's calculation: formulas are evaluated when their value is read. Covered:
// numbers, "text", TRUE/FALSE, A1 references on the same sheet, + - * / & = <> < > <= >=,
// parentheses and the functions IF, AND, OR, ABS. Anything else gives #NAME?.
using System.Globalization;

namespace Microsoft.Office.Interop.Excel;

static class Formulas
{
    [ThreadStatic] static HashSet<Cell>? _evaluating;

    /// <summary>A cell's value as Value2 gives it: errors as their Int32 code, an empty
    /// formula result as 0.</summary>
    public static object? ValueOf(Worksheet sheet, Cell? cell)
    {
        var v = Raw(sheet, cell);
        return v is CellError e ? e.Code : v ?? (cell?.Formula != null ? 0d : null);
    }

    /// <summary>The stored or calculated value; null for an empty cell.</summary>
    public static object? Raw(Worksheet sheet, Cell? cell)
    {
        if (cell?.Formula is null) return cell?.Value;
        var evaluating = _evaluating ??= new HashSet<Cell>();
        // A circular reference reads as 0, as Excel shows it.
        if (!evaluating.Add(cell)) return 0d;
        try
        {
            var parser = new Parser(sheet, cell.Formula.Substring(1));
            var v = parser.Comparison();
            // A formula that cannot be parsed to its end, or that throws FormatException, gives
            // #NAME? here only when it is read, unlike Excel, which refuses such a formula when it
            // is entered.
            return parser.AtEnd ? v : CellError.Name;
        }
        catch (FormatException) { return CellError.Name; }
        finally { evaluating.Remove(cell); }
    }

    public static string Constant(object? value) => value switch
    {
        null => "",
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        bool b => b ? "TRUE" : "FALSE",
        CellError e => e.Text,
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
    };

    /// <summary>Shows a value with a number format: General, @, numeric masks such as
    /// "#,##0.00;(#,##0.00);0" or "0.00%", and day/month/year masks such as "dd.mm.yyyy".</summary>
    public static string Display(object? value, string format)
    {
        if (value is not double d) return Constant(value);
        var culture = CultureInfo.CurrentCulture;
        if (format is "General" or "@") return d.ToString("G10", culture);
        try
        {
            var lower = format.ToLowerInvariant();
            // Only masks containing y or d are shown as dates, and every m in them becomes a
            // month; other masks, time masks such as "hh:mm" among them, go through .NET numeric
            // formatting here, unlike Excel, which shows them as times.
            return lower.Contains('y') || lower.Contains('d')
                ? DateTime.FromOADate(d).ToString(lower.Replace('m', 'M'), culture)
                : d.ToString(format, culture);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return d.ToString("G10", culture); }
    }

    sealed class Parser
    {
        readonly Worksheet _sheet;
        readonly string _s;
        int _i;

        public Parser(Worksheet sheet, string text) { _sheet = sheet; _s = text; }

        public bool AtEnd { get { Skip(); return _i >= _s.Length; } }

        public object? Comparison()
        {
            var left = Concat();
            while (true)
            {
                Skip();
                var op = new[] { "<=", ">=", "<>", "=", "<", ">" }.FirstOrDefault(o => string.CompareOrdinal(_s, _i, o, 0, o.Length) == 0);
                if (op is null) return left;
                _i += op.Length;
                left = Compare(left, Concat(), op);
            }
        }

        object? Concat()
        {
            var left = Sum();
            while (Eat('&'))
            {
                var right = Sum();
                left = left is CellError ? left : right is CellError ? right : Text(left) + Text(right);
            }
            return left;
        }

        object? Sum()
        {
            var left = Product();
            while (true)
            {
                if (Eat('+')) left = Math2(left, Product(), (a, b) => a + b);
                else if (Eat('-')) left = Math2(left, Product(), (a, b) => a - b);
                else return left;
            }
        }

        object? Product()
        {
            var left = Unary();
            while (true)
            {
                if (Eat('*')) left = Math2(left, Unary(), (a, b) => a * b);
                else if (Eat('/')) left = Math2(left, Unary(), (a, b) => b == 0 ? double.NaN : a / b);
                else return left;
            }
        }

        object? Unary()
        {
            if (Eat('-')) return Math2(0d, Unary(), (a, b) => a - b);
            if (Eat('+')) return Unary();
            return Primary();
        }

        object? Primary()
        {
            Skip();
            if (_i >= _s.Length) throw new FormatException();
            char ch = _s[_i];
            if (Eat('('))
            {
                var v = Comparison();
                return Eat(')') ? v : throw new FormatException();
            }
            if (ch == '"')
            {
                var sb = new System.Text.StringBuilder();
                for (_i++; ; _i++)
                {
                    if (_i >= _s.Length) throw new FormatException();
                    if (_s[_i] != '"') sb.Append(_s[_i]);
                    else if (_i + 1 < _s.Length && _s[_i + 1] == '"') { sb.Append('"'); _i++; }
                    else { _i++; return sb.ToString(); }
                }
            }
            // Only digits and dots are read as a number, so exponent forms such as 1E3 leave text
            // unread and the formula gives #NAME?, while Excel reads them as numbers.
            if (char.IsDigit(ch) || ch == '.')
            {
                int start = _i;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
                return double.Parse(_s.Substring(start, _i - start), CultureInfo.InvariantCulture);
            }
            if (char.IsLetter(ch) || ch == '$')
            {
                int start = _i;
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '$' || _s[_i] == '.')) _i++;
                var name = _s.Substring(start, _i - start);
                if (Eat('(')) return Call(name.ToUpperInvariant());
                if (name.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
                if (name.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
                try
                {
                    var (row, col) = Address.Cell(name, name);
                    return Raw(_sheet, _sheet.Peek(row, col));
                }
                catch (System.Runtime.InteropServices.COMException) { return CellError.Name; }
            }
            throw new FormatException();
        }

        object? Call(string name)
        {
            var args = new List<object?>();
            if (!Eat(')'))
            {
                do args.Add(Comparison()); while (Eat(','));
                if (!Eat(')')) throw new FormatException();
            }
            switch (name)
            {
                case "IF" when args.Count is 2 or 3:
                    var test = Truth(args[0]);
                    return test is CellError ? test : (bool)test! ? args[1] : args.Count == 3 ? args[2] : false;
                case "AND" or "OR" when args.Count > 0:
                    var truths = args.Select(Truth).ToList();
                    if (truths.OfType<CellError>().FirstOrDefault() is { } error) return error;
                    return name == "AND" ? truths.All(t => (bool)t!) : truths.Any(t => (bool)t!);
                case "ABS" when args.Count == 1:
                    return Math2(args[0], 0d, (a, _) => Math.Abs(a));
                default:
                    return CellError.Name;
            }
        }

        static object? Truth(object? v) => v switch
        {
            CellError or bool => v,
            null => false,
            double d => d != 0,
            string s when s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) => true,
            string s when s.Equals("FALSE", StringComparison.OrdinalIgnoreCase) => false,
            _ => CellError.Value
        };

        static object? Number(object? v) => v switch
        {
            null => 0d,
            double or CellError => v,
            bool b => b ? 1d : 0d,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var d) => d,
            _ => CellError.Value
        };

        static object? Math2(object? a, object? b, Func<double, double, double> op)
        {
            var x = Number(a);
            var y = Number(b);
            if (x is CellError) return x;
            if (y is CellError) return y;
            var r = op((double)x!, (double)y!);
            return double.IsNaN(r) ? CellError.Div0 : r;
        }

        static string Text(object? v) => v switch
        {
            null => "",
            double d => d.ToString("G15", CultureInfo.CurrentCulture),
            bool b => b ? "TRUE" : "FALSE",
            _ => Convert.ToString(v, CultureInfo.CurrentCulture) ?? ""
        };

        /// <summary>Numbers sort before text, text before TRUE/FALSE; an empty cell counts as 0,
        /// "" or FALSE to match the other side; text compares without case.</summary>
        static object Compare(object? a, object? b, string op)
        {
            if (a is CellError) return a;
            if (b is CellError) return b;
            a ??= b is string ? "" : b is bool ? false : 0d;
            b ??= a is string ? "" : a is bool ? false : 0d;
            static int Rank(object v) => v is double ? 0 : v is string ? 1 : 2;
            int cmp = Rank(a) != Rank(b) ? Rank(a).CompareTo(Rank(b))
                : a is string sa ? string.Compare(sa, (string)b, StringComparison.OrdinalIgnoreCase)
                : a is double da ? da.CompareTo((double)b) : ((bool)a).CompareTo((bool)b);
            return op switch
            {
                "=" => cmp == 0, "<>" => cmp != 0, "<" => cmp < 0, ">" => cmp > 0, "<=" => cmp <= 0, _ => cmp >= 0
            };
        }

        bool Eat(char ch)
        {
            Skip();
            if (_i < _s.Length && _s[_i] == ch) { _i++; return true; }
            return false;
        }

        void Skip() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
    }
}
