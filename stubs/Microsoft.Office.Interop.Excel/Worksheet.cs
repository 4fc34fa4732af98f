// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): a worksheet held in memory
// (cells, merges, column widths and row heights, shapes) and its sheet tab.
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel;

public sealed class Worksheet
{
    internal const int MaxRows = 1048576, MaxColumns = 16384;
    // Excel's defaults for Calibri 11: 8.43 characters (64 px) wide, 15 points high.
    const double DefaultWidth = 8.43, DefaultHeight = 15;

    readonly Dictionary<long, Cell> _cells = new();
    readonly Dictionary<int, double> _widths = new(), _heights = new();
    internal readonly List<(int R1, int C1, int R2, int C2)> Merges = new();
    string _name;

    internal Worksheet(Workbook book, string name)
    {
        Book = book;
        _name = name;
        Shapes = new Shapes();
    }

    internal Workbook Book { get; }
    public object Parent => Book;
    public Tab Tab { get; } = new();
    public Shapes Shapes { get; }

    /// <summary>At most 31 characters, none of : \ / ? * [ ], unique in the workbook.</summary>
    public string Name
    {
        get => _name;
        set
        {
            if (string.IsNullOrEmpty(value) || value.Length > 31 || value.IndexOfAny(":\\/?*[]".ToCharArray()) >= 0)
                throw new COMException("Invalid sheet name: " + value);
            if (Book.Worksheets.Any(s => s != this && string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("That sheet name is already taken: " + value);
            _name = value;
        }
    }

    public Range Cells => new(this, 1, 1, MaxRows, MaxColumns, RangeKind.Cells);
    public Range Rows => new(this, 1, 1, MaxRows, MaxColumns, RangeKind.Rows);
    public Range Columns => new(this, 1, 1, MaxRows, MaxColumns, RangeKind.Columns);

    /// <summary>ws.Range["A1"], ws.Range["A1:C3"], ws.Range[cell1, cell2].</summary>
    public RangeIndexer Range => new(this);

    /// <summary>The smallest block holding every cell with a value, formula, format or comment;
    /// A1 on an empty sheet.</summary>
    public Range UsedRange
    {
        get
        {
            int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
            foreach (var pair in _cells)
            {
                if (!pair.Value.Used) continue;
                int r = (int)(pair.Key >> 16), c = (int)(pair.Key & 0xFFFF);
                r1 = Math.Min(r1, r); c1 = Math.Min(c1, c); r2 = Math.Max(r2, r); c2 = Math.Max(c2, c);
            }
            return r2 == 0 ? Cells[1, 1] : new Range(this, r1, c1, r2, c2, RangeKind.Cells);
        }
    }

    /// <summary>Shows this sheet in its workbook's window and makes that window active.</summary>
    public void Activate()
    {
        var window = Book.App.ActiveWindow is { } w && w.Book == Book ? w : Book.Windows.First();
        window.Show(this);
        window.Activate();
    }

    internal Cell? Peek(int row, int col) => _cells.TryGetValue(Key(row, col), out var cell) ? cell : null;

    internal Cell At(int row, int col)
    {
        var key = Key(row, col);
        if (!_cells.TryGetValue(key, out var cell)) _cells[key] = cell = new Cell();
        return cell;
    }

    static long Key(int row, int col) => ((long)row << 16) | (uint)col;

    internal double WidthOf(int col) => _widths.TryGetValue(col, out var w) ? w : DefaultWidth;
    internal void SetWidth(int col, double chars) => _widths[col] = Math.Max(0, Math.Min(255, chars));
    internal double HeightOf(int row) => _heights.TryGetValue(row, out var h) ? h : DefaultHeight;
    internal void SetHeight(int row, double points) => _heights[row] = Math.Max(0, Math.Min(409, points));

    /// <summary>Points from the sheet's left edge to the column: widths in characters are
    /// 7 px per character plus 5 px padding, 0.75 point per pixel.</summary>
    internal double LeftOf(int col)
    {
        double px = 0;
        for (int c = 1; c < col; c++)
        {
            var w = WidthOf(c);
            px += w < 1 ? w * 12 : w * 7 + 5;
        }
        return px * 0.75;
    }

    internal double TopOf(int row)
    {
        double pt = 0;
        for (int r = 1; r < row; r++) pt += HeightOf(r);
        return pt;
    }

    internal (int R1, int C1, int R2, int C2)? MergeAt(int row, int col)
    {
        foreach (var m in Merges)
            if (row >= m.R1 && row <= m.R2 && col >= m.C1 && col <= m.C2) return m;
        return null;
    }
}

public sealed class RangeIndexer
{
    readonly Worksheet _sheet;
    internal RangeIndexer(Worksheet sheet) => _sheet = sheet;

    /// <summary>The block spanning both corners; each is a Range or an A1 address.</summary>
    public Range this[object Cell1, object? Cell2 = null]
    {
        get
        {
            var a = ToRange(Cell1);
            if (Cell2 is null || Cell2 is System.Reflection.Missing) return a;
            var b = ToRange(Cell2);
            return new Range(_sheet, Math.Min(a.Row, b.Row), Math.Min(a.Column, b.Column),
                Math.Max(a.LastRow, b.LastRow), Math.Max(a.LastColumn, b.LastColumn), RangeKind.Cells);
        }
    }

    Range ToRange(object cell) => cell switch
    {
        Range r when r.Worksheet == _sheet => r,
        Range => throw new COMException("The cells belong to another sheet."),
        string address => Address.Parse(_sheet, address),
        _ => throw new COMException("Not a cell reference: " + cell)
    };
}

public sealed class Tab
{
    /// <summary>The tab colour (BGR); false when the tab has none.</summary>
    public object Color { get; set; } = false;
}

public sealed class Shapes : IEnumerable<Shape>
{
    readonly List<Shape> _shapes = new();
    int _next = 1;

    /// <summary>Inserts the picture file at the given place and size (points). The picture is kept
    /// in the workbook, so the file may be deleted afterwards.</summary>
    public Shape AddPicture(string Filename, MsoTriState LinkToFile, MsoTriState SaveWithDocument,
        float Left, float Top, float Width, float Height)
    {
        if (LinkToFile == MsoTriState.msoFalse && SaveWithDocument == MsoTriState.msoFalse)
            throw new COMException("A picture must be linked or saved with the document.");
        var shape = new Shape(this, "Picture " + _next++, File.ReadAllBytes(Filename));
        _shapes.Add(shape);
        return shape;
    }

    internal void Remove(Shape shape) => _shapes.Remove(shape);

    public IEnumerator<Shape> GetEnumerator() => _shapes.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Shape
{
    readonly Shapes _owner;

    internal Shape(Shapes owner, string name, byte[] picture)
    {
        _owner = owner;
        Name = name;
        Picture = picture;
    }

    public string Name { get; set; }
    public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoTrue;
    internal byte[] Picture { get; }

    public void Delete() => _owner.Remove(this);
}
