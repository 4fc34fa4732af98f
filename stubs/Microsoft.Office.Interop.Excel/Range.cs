// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): ranges of cells with values,
// formulas, formats, comments, merges and hyperlinks. Values are entered as Excel enters typed
// text: in a cell not formatted as text, "12" becomes a number and "=..." a formula.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

public enum XlHAlign { xlHAlignCenter = -4108, xlHAlignLeft = -4131, xlHAlignRight = -4152 }
public enum XlVAlign { xlVAlignBottom = -4107, xlVAlignCenter = -4108 }
public enum XlColorIndex { xlColorIndexAutomatic = -4105, xlColorIndexNone = -4142 }
public enum XlUnderlineStyle { xlUnderlineStyleNone = -4142 }
public enum XlBordersIndex { xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9, xlEdgeRight = 10, xlInsideVertical = 11, xlInsideHorizontal = 12 }
public enum XlLineStyle { xlContinuous = 1, xlLineStyleNone = -4142 }
public enum XlBorderWeight { xlThin = 2 }

internal enum RangeKind { Cells, Rows, Columns }

/// <summary>One cell's contents and formats; formats left null read as Excel's defaults.</summary>
internal sealed class Cell
{
    public object? Value;          // double, string, bool or CellError
    public string? Formula;        // "=..." when the cell holds a formula
    public string NumberFormat = "General";
    public object? HAlign, VAlign, WrapText, IndentLevel;
    public object? Bold, Size, FontName, FontColor, Underline, Fill;
    public Dictionary<XlBordersIndex, (object? Style, object? Weight, object? Color)>? Borders;
    public string? Comment, Hyperlink;
    public bool Formatted;

    public bool Used => Value != null || Formula != null || Formatted || Comment != null;
}

/// <summary>An error value (#N/A, #VALUE! ...); Value2 gives it as Excel's Int32 error code.</summary>
internal sealed class CellError
{
    public static readonly CellError Div0 = new(-2146826281, "#DIV/0!"), Value = new(-2146826273, "#VALUE!"),
        Name = new(-2146826259, "#NAME?"), NA = new(-2146826246, "#N/A");
    CellError(int code, string text) { Code = code; Text = text; }
    public int Code { get; }
    public string Text { get; }
}

public sealed class Range
{
    readonly Worksheet _sheet;
    readonly RangeKind _kind;

    internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, RangeKind kind)
    {
        if (r1 < 1 || c1 < 1 || r2 > Worksheet.MaxRows || c2 > Worksheet.MaxColumns || r2 < r1 || c2 < c1)
            throw new COMException($"Cell reference out of the sheet: R{r1}C{c1}:R{r2}C{c2}");
        _sheet = sheet; Row = r1; Column = c1; LastRow = r2; LastColumn = c2; _kind = kind;
    }

    public Worksheet Worksheet => _sheet;
    public int Row { get; }
    public int Column { get; }
    internal int LastRow { get; }
    internal int LastColumn { get; }
    int Height => LastRow - Row + 1;
    int Width => LastColumn - Column + 1;

    /// <summary>Cells, or rows / columns for a Rows / Columns range.</summary>
    public int Count => _kind switch
    {
        RangeKind.Rows => Height,
        RangeKind.Columns => Width,
        _ => checked(Height * Width)
    };

    public Range Cells => new(_sheet, Row, Column, LastRow, LastColumn, RangeKind.Cells);
    public Range Rows => new(_sheet, Row, Column, LastRow, LastColumn, RangeKind.Rows);

    /// <summary>
    /// Relative to the range's first cell, 1-based: [row, column]; with one index the n-th cell
    /// (row by row), or the n-th row / column of a Rows / Columns range. May reach past the range.
    /// </summary>
    public Range this[object RowIndex, object? ColumnIndex = null]
    {
        get
        {
            int i = Convert.ToInt32(RowIndex, CultureInfo.InvariantCulture);
            if (ColumnIndex != null && ColumnIndex is not System.Reflection.Missing)
            {
                int r = Row + i - 1, c = Column + Convert.ToInt32(ColumnIndex, CultureInfo.InvariantCulture) - 1;
                return new Range(_sheet, r, c, r, c, RangeKind.Cells);
            }
            return _kind switch
            {
                RangeKind.Rows => new Range(_sheet, Row + i - 1, Column, Row + i - 1, LastColumn, RangeKind.Rows),
                RangeKind.Columns => new Range(_sheet, Row, Column + i - 1, LastRow, Column + i - 1, RangeKind.Columns),
                _ => _sheet.Cells[Row + (i - 1) / Width, Column + (i - 1) % Width]
            };
        }
    }

    /// <summary>The merged block holding the first cell, or the range itself.</summary>
    public Range MergeArea => _sheet.MergeAt(Row, Column) is { } m
        ? new Range(_sheet, m.R1, m.C1, m.R2, m.C2, RangeKind.Cells)
        : this;

    /// <summary>True when every cell is merged, false when none is, null when mixed.</summary>
    public object? MergeCells
    {
        get
        {
            int merged = Coords().Count(p => _sheet.MergeAt(p.R, p.C) != null);
            return merged == 0 ? false : merged == Count ? true : null;
        }
    }

    public void Merge()
    {
        UnMerge();
        _sheet.Merges.Add((Row, Column, LastRow, LastColumn));
        // Only the top-left value is kept.
        foreach (var (r, c) in Coords())
            if ((r, c) != (Row, Column) && _sheet.Peek(r, c) is { } cell) { cell.Value = null; cell.Formula = null; }
    }

    public void UnMerge() =>
        _sheet.Merges.RemoveAll(m => m.R1 <= LastRow && m.R2 >= Row && m.C1 <= LastColumn && m.C2 >= Column);

    public object Left => _sheet.LeftOf(Column);
    public object Top => _sheet.TopOf(Row);

    /// <summary>Read: the value of one cell (null if empty), or a 1-based [rows, columns] array.
    /// Write: one value for every cell, or a 2-D array laid over the range from its first cell
    /// (cells past the array get #N/A).</summary>
    public object? Value2
    {
        get => Read(cell => Formulas.ValueOf(_sheet, cell));
        set
        {
            if (value is Array { Rank: 2 } array)
            {
                int lr = array.GetLowerBound(0), lc = array.GetLowerBound(1);
                foreach (var (r, c) in Coords())
                {
                    int i = r - Row, j = c - Column;
                    Enter(_sheet.At(r, c), i < array.GetLength(0) && j < array.GetLength(1) ? array.GetValue(lr + i, lc + j) : CellError.NA);
                }
            }
            else foreach (var (r, c) in Coords()) Enter(_sheet.At(r, c), value);
        }
    }

    /// <summary>The formula ("=...") or the constant as text; setting works like typing.</summary>
    public object? Formula
    {
        get => Read(cell => cell?.Formula ?? Formulas.Constant(cell?.Value));
        set => Value2 = value;
    }

    public object? FormulaLocal { get => Formula; set => Formula = value; }

    /// <summary>The text the cell shows: its value formatted with its number format.</summary>
    public string? Text => Height * Width == 1 ? Formulas.Display(Formulas.Raw(_sheet, _sheet.Peek(Row, Column)), (string)NumberFormat!) : null;

    public object? NumberFormat { get => Get(c => c?.NumberFormat ?? "General"); set => Set(c => c.NumberFormat = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "General"); }
    public object? HorizontalAlignment { get => Get(c => c?.HAlign ?? 1); set => Set(c => c.HAlign = value); }
    public object? VerticalAlignment { get => Get(c => c?.VAlign ?? XlVAlign.xlVAlignBottom); set => Set(c => c.VAlign = value); }
    public object? WrapText { get => Get(c => c?.WrapText ?? false); set => Set(c => c.WrapText = value); }
    public object? IndentLevel { get => Get(c => c?.IndentLevel ?? 0); set => Set(c => c.IndentLevel = value); }

    /// <summary>Width in characters of the standard font, when the same for every column.</summary>
    public object? ColumnWidth
    {
        get => Enumerable.Range(Column, Width).Select(_sheet.WidthOf).Distinct().Count() == 1 ? _sheet.WidthOf(Column) : null;
        set { for (int c = Column; c <= LastColumn; c++) _sheet.SetWidth(c, Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
    }

    /// <summary>Height in points, when the same for every row.</summary>
    public object? RowHeight
    {
        get => Enumerable.Range(Row, Height).Select(_sheet.HeightOf).Distinct().Count() == 1 ? _sheet.HeightOf(Row) : null;
        set { for (int r = Row; r <= LastRow; r++) _sheet.SetHeight(r, Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
    }

    public Font Font => new(this);
    public Interior Interior => new(this);
    public Borders Borders => new(this);
    public Hyperlinks Hyperlinks => new(this);

    /// <summary>The first cell's comment, null if it has none.</summary>
    public Comment? Comment => _sheet.Peek(Row, Column)?.Comment is { } text ? new Comment(text) : null;

    /// <summary>Adds a comment to the first cell; fails if it already has one.</summary>
    public Comment AddComment(object? Text = null)
    {
        var cell = _sheet.At(Row, Column);
        if (cell.Comment != null) throw new COMException("The cell already has a comment.");
        cell.Comment = Convert.ToString(Text, CultureInfo.CurrentCulture) ?? "";
        return new Comment(cell.Comment);
    }

    public void ClearComments()
    {
        foreach (var (r, c) in Coords())
            if (_sheet.Peek(r, c) is { } cell) cell.Comment = null;
    }

    /// <summary>"A1" or "A1:C3"; absolute parts get a $ (both by default).</summary>
    public string get_Address(object? RowAbsolute = null, object? ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1)
    {
        bool rowAbs = RowAbsolute is null or System.Reflection.Missing || Convert.ToBoolean(RowAbsolute, CultureInfo.InvariantCulture);
        bool colAbs = ColumnAbsolute is null or System.Reflection.Missing || Convert.ToBoolean(ColumnAbsolute, CultureInfo.InvariantCulture);
        string Col(int c) => (colAbs ? "$" : "") + Address.ColumnName(c);
        string RowText(int r) => (rowAbs ? "$" : "") + r;
        if (Row == 1 && LastRow == Worksheet.MaxRows) return Col(Column) + ":" + Col(LastColumn);
        if (Column == 1 && LastColumn == Worksheet.MaxColumns) return RowText(Row) + ":" + RowText(LastRow);
        var first = Col(Column) + RowText(Row);
        return Height * Width == 1 ? first : first + ":" + Col(LastColumn) + RowText(LastRow);
    }

    /// <summary>Selects the range in the active window; its sheet must be the active one.</summary>
    public void Select()
    {
        var window = _sheet.Book.App.ActiveWindow;
        if (window is null || window.ActiveSheet != _sheet)
            throw new COMException("Select method of Range class failed: the sheet is not active.");
        window.Select(this);
    }

    internal IEnumerable<(int R, int C)> Coords()
    {
        for (int r = Row; r <= LastRow; r++)
            for (int c = Column; c <= LastColumn; c++)
                yield return (r, c);
    }

    object? Read(Func<Cell?, object?> read)
    {
        if (Height * Width == 1) return read(_sheet.Peek(Row, Column));
        var result = Array.CreateInstance(typeof(object), new[] { Height, Width }, new[] { 1, 1 });
        foreach (var (r, c) in Coords()) result.SetValue(read(_sheet.Peek(r, c)), r - Row + 1, c - Column + 1);
        return result;
    }

    /// <summary>The cells' common value of a format, null when they differ.</summary>
    internal object? Get(Func<Cell?, object?> read)
    {
        object? first = null;
        bool any = false;
        foreach (var (r, c) in Coords())
        {
            var v = read(_sheet.Peek(r, c));
            if (!any) { first = v; any = true; }
            else if (!Equals(first, v)) return null;
        }
        return first;
    }

    internal void Set(Action<Cell> write)
    {
        foreach (var (r, c) in Coords())
        {
            var cell = _sheet.At(r, c);
            write(cell);
            cell.Formatted = true;
        }
    }

    /// <summary>Stores a value as Excel stores typed input.</summary>
    static void Enter(Cell cell, object? value)
    {
        cell.Formula = null;
        switch (value)
        {
            case null or System.Reflection.Missing:
            case string { Length: 0 }:
                cell.Value = null; break;
            case string s when s[0] == '\'':
                cell.Value = s.Substring(1); break;
            case string s when cell.NumberFormat == "@":
                cell.Value = s; break;
            case string s when s.Length > 1 && s[0] == '=':
                cell.Formula = s; cell.Value = null; break;
            case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var d):
                cell.Value = d; break;
            case string s when s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase):
                cell.Value = s.Equals("TRUE", StringComparison.OrdinalIgnoreCase); break;
            case string s:
                cell.Value = s; break;
            case bool or CellError:
                cell.Value = value; break;
            case DateTime date:
                cell.Value = date.ToOADate(); break;
            case IConvertible number when number.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.Decimal:
                cell.Value = Convert.ToDouble(number, CultureInfo.InvariantCulture); break;
            default:
                throw new COMException("Excel cannot store a value of type " + value.GetType().Name);
        }
    }
}

public sealed class Font
{
    readonly Range _range;
    internal Font(Range range) => _range = range;

    public object? Bold { get => _range.Get(c => c?.Bold ?? false); set => _range.Set(c => c.Bold = Convert.ToBoolean(value, CultureInfo.InvariantCulture)); }
    public object? Size { get => _range.Get(c => c?.Size ?? 11d); set => _range.Set(c => c.Size = Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
    public object? Name { get => _range.Get(c => c?.FontName ?? "Calibri"); set => _range.Set(c => c.FontName = Convert.ToString(value, CultureInfo.InvariantCulture)); }
    /// <summary>BGR colour; 0 (black) for the automatic colour.</summary>
    public object? Color { get => _range.Get(c => c?.FontColor ?? 0d); set => _range.Set(c => c.FontColor = Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
    public object? Underline { get => _range.Get(c => c?.Underline ?? XlUnderlineStyle.xlUnderlineStyleNone); set => _range.Set(c => c.Underline = value); }

    /// <summary>Only the automatic colour is modelled (palette indexes are not).</summary>
    public object? ColorIndex
    {
        set => _range.Set(c => c.FontColor = Colors.Index(value) is null ? null : throw new NotSupportedException("Palette colours are not modelled."));
    }
}

public sealed class Interior
{
    readonly Range _range;
    internal Interior(Range range) => _range = range;

    /// <summary>BGR fill colour; white (16777215) when the cell has no fill.</summary>
    public object? Color { get => _range.Get(c => c?.Fill ?? 16777215d); set => _range.Set(c => c.Fill = Convert.ToDouble(value, CultureInfo.InvariantCulture)); }

    /// <summary>None (or 0) removes the fill; palette indexes are not modelled.</summary>
    public object? ColorIndex
    {
        set => _range.Set(c => c.Fill = Colors.Index(value) is null ? null : throw new NotSupportedException("Palette colours are not modelled."));
    }
}

static class Colors
{
    /// <summary>Null for the automatic / none / 0 indexes, else the palette index.</summary>
    public static int? Index(object? value)
    {
        int i = Convert.ToInt32(value, CultureInfo.InvariantCulture);
        return i is (int)XlColorIndex.xlColorIndexAutomatic or (int)XlColorIndex.xlColorIndexNone or 0 ? null : i;
    }
}

/// <summary>All borders of a range; Borders[edge] is one edge.</summary>
public sealed class Borders
{
    static readonly XlBordersIndex[] Sides = { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight };
    readonly Range _range;
    internal Borders(Range range) => _range = range;

    public Border this[XlBordersIndex Index] => new(_range, Index);

    /// <summary>Sets the line style of every edge of every cell.</summary>
    public object? LineStyle
    {
        get => _range.Get(c => Sides.Select(s => Border.Of(c, s).Style).Distinct().Count() == 1 ? Border.Of(c, Sides[0]).Style : null);
        set { foreach (var side in Sides) new Border(_range, side, all: true).LineStyle = value; }
    }
}

public sealed class Border
{
    readonly Range _range;
    readonly XlBordersIndex _index;
    readonly bool _all;

    internal Border(Range range, XlBordersIndex index, bool all = false) { _range = range; _index = index; _all = all; }

    public object? LineStyle { get => Get(b => b.Style); set => Set(b => b with { Style = value }); }
    public object? Weight { get => Get(b => b.Weight); set => Set(b => b with { Weight = value }); }
    public object? Color { get => Get(b => b.Color); set => Set(b => b with { Color = value }); }

    internal static (object? Style, object? Weight, object? Color) Of(Cell? cell, XlBordersIndex side) =>
        cell?.Borders != null && cell.Borders.TryGetValue(side, out var b) ? b : (XlLineStyle.xlLineStyleNone, XlBorderWeight.xlThin, 0d);

    // An edge lives on the cells along it: inside lines on the right / bottom side of every cell
    // but the last column / row.
    IEnumerable<(int R, int C, XlBordersIndex Side)> Sides()
    {
        foreach (var (r, c) in _range.Coords())
        {
            if (_all) { yield return (r, c, _index); continue; }
            switch (_index)
            {
                case XlBordersIndex.xlEdgeLeft when c == _range.Column: yield return (r, c, _index); break;
                case XlBordersIndex.xlEdgeTop when r == _range.Row: yield return (r, c, _index); break;
                case XlBordersIndex.xlEdgeBottom when r == _range.LastRow: yield return (r, c, _index); break;
                case XlBordersIndex.xlEdgeRight when c == _range.LastColumn: yield return (r, c, _index); break;
                case XlBordersIndex.xlInsideVertical when c < _range.LastColumn: yield return (r, c, XlBordersIndex.xlEdgeRight); break;
                case XlBordersIndex.xlInsideHorizontal when r < _range.LastRow: yield return (r, c, XlBordersIndex.xlEdgeBottom); break;
            }
        }
    }

    object? Get(Func<(object? Style, object? Weight, object? Color), object?> read)
    {
        var values = Sides().Select(s => read(Of(_range.Worksheet.Peek(s.R, s.C), s.Side))).Distinct().ToList();
        return values.Count == 1 ? values[0] : null;
    }

    void Set(Func<(object? Style, object? Weight, object? Color), (object? Style, object? Weight, object? Color)> write)
    {
        foreach (var (r, c, side) in Sides().ToList())
        {
            var cell = _range.Worksheet.At(r, c);
            var old = Of(cell, side);
            (cell.Borders ??= new())[side] = write(old);
            cell.Formatted = true;
        }
    }
}

public sealed class Hyperlinks
{
    readonly Range _range;
    internal Hyperlinks(Range range) => _range = range;

    public int Count => _range.Coords().Count(p => _range.Worksheet.Peek(p.R, p.C)?.Hyperlink != null);

    public void Add(object Anchor, string Address)
    {
        foreach (var (r, c) in ((Range)Anchor).Coords()) _range.Worksheet.At(r, c).Hyperlink = Address;
    }

    public void Delete()
    {
        foreach (var (r, c) in _range.Coords())
            if (_range.Worksheet.Peek(r, c) is { } cell) cell.Hyperlink = null;
    }
}

public sealed class Comment
{
    readonly string _text;
    internal Comment(string text) => _text = text;
    public string Text() => _text;
}

/// <summary>A1-style addresses.</summary>
static class Address
{
    public static string ColumnName(int col)
    {
        var name = "";
        for (; col > 0; col = (col - 1) / 26) name = (char)('A' + (col - 1) % 26) + name;
        return name;
    }

    /// <summary>"A1", "$B$2" or "A1:C3" on the given sheet.</summary>
    public static Range Parse(Worksheet sheet, string address)
    {
        var parts = address.Split(':');
        if (parts.Length > 2) throw new COMException("Not a cell reference: " + address);
        var a = Cell(parts[0], address);
        var b = parts.Length == 2 ? Cell(parts[1], address) : a;
        return new Range(sheet, Math.Min(a.Row, b.Row), Math.Min(a.Col, b.Col), Math.Max(a.Row, b.Row), Math.Max(a.Col, b.Col), RangeKind.Cells);
    }

    public static (int Row, int Col) Cell(string text, string whole)
    {
        var m = System.Text.RegularExpressions.Regex.Match(text.Trim(), @"^\$?([A-Za-z]{1,3})\$?(\d{1,7})$");
        if (!m.Success) throw new COMException("Not a cell reference: " + whole);
        int col = 0;
        foreach (char ch in m.Groups[1].Value.ToUpperInvariant()) col = col * 26 + (ch - 'A' + 1);
        return (int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), col);
    }
}
