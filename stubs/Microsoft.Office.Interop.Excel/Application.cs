// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): the application, its
// workbooks, sheets and windows, held in memory. Which window is active, its sheet and its
// selection are tracked here; the host (examples/ExcelHost) shows the active window.
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel;

public enum XlReferenceStyle { xlA1 = 1 }
public enum XlCutCopyMode { xlCopy = 1, xlCut = 2 }
public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135 }

public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

public sealed class Application
{
    internal Window? ActiveWindowValue;
    int _nextBook = 1;
    internal int NextHwnd = 0x10000;

    public Application()
    {
        Workbooks = new Workbooks(this);
        // Excel's built-in menu bars (position 6: menu bar), which add-ins extend.
        CommandBars.Add("Worksheet Menu Bar", 6, true);
        CommandBars.Add("Chart Menu Bar", 6, true);
    }

    /// <summary>Raised after the selection changes on a sheet (by code or by the user), unless
    /// EnableEvents is off.</summary>
    public event AppEvents_SheetSelectionChangeEventHandler? SheetSelectionChange;

    public Workbooks Workbooks { get; }
    public CommandBars CommandBars { get; } = new();
    public LanguageSettings LanguageSettings { get; } = new();

    public Window? ActiveWindow => ActiveWindowValue;
    public Workbook? ActiveWorkbook => ActiveWindowValue?.Book;
    public object? ActiveSheet => ActiveWindowValue?.ActiveSheet;
    public Range? ActiveCell => ActiveWindowValue?.ActiveCell;
    public object? Selection => ActiveWindowValue?.Selection;
    public Windows Windows => new(Workbooks.SelectMany(b => b.Windows));

    public bool ScreenUpdating { get; set; } = true;
    public bool DisplayAlerts { get; set; } = true;
    public bool EnableEvents { get; set; } = true;
    public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
    public XlCutCopyMode CutCopyMode { get; set; }
    /// <summary>False while Excel is busy, e.g. while the user edits a cell (the host sets it).</summary>
    public bool Ready { get; set; } = true;
    /// <summary>Handle of Excel's main window (the host's form).</summary>
    public int Hwnd { get; set; }

    internal string NextBookName() => "Book" + _nextBook++;

    internal void SelectionChanged(Worksheet sheet, Range target)
    {
        if (EnableEvents) SheetSelectionChange?.Invoke(sheet, target);
    }
}

public sealed class Workbooks : IEnumerable<Workbook>
{
    readonly Application _app;
    readonly List<Workbook> _books = new();

    internal Workbooks(Application app) => _app = app;

    /// <summary>A new, unsaved workbook with one sheet, shown in a new active window.</summary>
    public Workbook Add(object? Template = null)
    {
        var name = _app.NextBookName();
        return Open(new Workbook(_app, name, name));
    }

    /// <summary>Opens a CSV file as Excel does: one sheet named after the file, each field entered
    /// as if typed (numbers become numbers).</summary>
    public Workbook Open(string Filename)
    {
        var full = Path.GetFullPath(Filename);
        if (!string.Equals(Path.GetExtension(full), ".csv", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("The Excel stand-in opens only .csv files: " + full);
        var book = Open(new Workbook(_app, Path.GetFileName(full), full));
        var sheet = (Worksheet)book.Worksheets[1];
        var rows = Csv.Read(File.ReadAllText(full));
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < rows[r].Count; c++)
                if (rows[r][c].Length > 0) sheet.Cells[r + 1, c + 1].Value2 = rows[r][c];
        return book;
    }

    Workbook Open(Workbook book)
    {
        _books.Add(book);
        book.Windows.First().Activate();
        return book;
    }

    public IEnumerator<Workbook> GetEnumerator() => _books.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Workbook
{
    readonly List<Window> _windows = new();

    internal Workbook(Application app, string name, string fullName)
    {
        App = app;
        Name = name;
        FullName = fullName;
        Worksheets = new Sheets(this);
        var sheetName = System.IO.Path.GetFileNameWithoutExtension(name);
        foreach (var bad in "[]:*?/\\") sheetName = sheetName.Replace(bad, '_');
        Worksheets.Create(name == fullName ? "Sheet1" : sheetName.Length > 31 ? sheetName[..31] : sheetName, null);
        _windows.Add(new Window(this));
    }

    internal Application App { get; }
    public string Name { get; }
    /// <summary>The file's full path; for an unsaved book the same as Name.</summary>
    public string FullName { get; }
    /// <summary>The file's folder; empty for an unsaved book.</summary>
    public string Path => FullName == Name ? "" : System.IO.Path.GetDirectoryName(FullName)!;
    public Sheets Worksheets { get; }
    public Windows Windows => new(_windows);
    public object CustomDocumentProperties { get; } = new DocumentProperties();
}

public sealed class Sheets : IEnumerable<Worksheet>
{
    readonly Workbook _book;
    readonly List<Worksheet> _sheets = new();

    internal Sheets(Workbook book) => _book = book;

    public int Count => _sheets.Count;

    /// <summary>By 1-based position or by name (any case).</summary>
    public object this[object Index] => Index switch
    {
        string name => _sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                       ?? throw new COMException("Subscript out of range: no sheet named " + name),
        _ when Convert.ToInt32(Index, CultureInfo.InvariantCulture) is var i && i >= 1 && i <= _sheets.Count => _sheets[i - 1],
        _ => throw new COMException("Subscript out of range: sheet " + Index)
    };

    /// <summary>Adds Count new sheets before or after the given sheet (default: before the
    /// active one); the last one added becomes active and is returned.</summary>
    public object Add(object? Before = null, object? After = null, object? Count = null, object? Type = null)
    {
        var at = After is Worksheet after ? _sheets.IndexOf(after) + 1
            : Before is Worksheet before ? _sheets.IndexOf(before)
            : Math.Max(0, _sheets.IndexOf(_book.App.ActiveSheet as Worksheet));
        int n = Count is null || Count is System.Reflection.Missing ? 1 : Convert.ToInt32(Count, CultureInfo.InvariantCulture);
        Worksheet? added = null;
        for (int i = 0; i < n; i++)
        {
            int k = _sheets.Count + 1;
            while (_sheets.Any(s => string.Equals(s.Name, "Sheet" + k, StringComparison.OrdinalIgnoreCase))) k++;
            added = Create("Sheet" + k, at + i);
        }
        added!.Activate();
        return added;
    }

    internal Worksheet Create(string name, int? at)
    {
        var sheet = new Worksheet(_book, name);
        _sheets.Insert(at ?? _sheets.Count, sheet);
        return sheet;
    }

    public IEnumerator<Worksheet> GetEnumerator() => _sheets.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Window
{
    // Each sheet keeps its own selection and active cell in this window.
    readonly Dictionary<Worksheet, (Range Selection, Range Active)> _selection = new();
    Worksheet _sheet;

    internal Window(Workbook book)
    {
        Book = book;
        _sheet = book.Worksheets.First();
        Hwnd = book.App.NextHwnd++;
    }

    internal Workbook Book { get; }
    public object Parent => Book;
    public object ActiveSheet => _sheet;
    public Range ActiveCell => Current().Active;
    internal Range Selection => Current().Selection;
    /// <summary>The window's handle; the host sets it to the form that shows the window.</summary>
    public int Hwnd { get; set; }

    public void Activate() => Book.App.ActiveWindowValue = this;

    internal void Show(Worksheet sheet) => _sheet = sheet;

    internal void Select(Range range)
    {
        var active = Current().Active;
        // The active cell stays where it is when it lies inside the new selection.
        bool inside = active.Row >= range.Row && active.Row <= range.LastRow
                      && active.Column >= range.Column && active.Column <= range.LastColumn;
        _selection[_sheet] = (range, inside ? active : range.Worksheet.Cells[range.Row, range.Column]);
        Book.App.SelectionChanged(_sheet, range);
    }

    (Range Selection, Range Active) Current()
    {
        if (!_selection.TryGetValue(_sheet, out var s))
            _selection[_sheet] = s = (_sheet.Cells[1, 1], _sheet.Cells[1, 1]);
        return s;
    }
}

public sealed class Windows : IEnumerable<Window>
{
    readonly List<Window> _windows;
    internal Windows(IEnumerable<Window> windows) => _windows = windows.ToList();
    public IEnumerator<Window> GetEnumerator() => _windows.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Reads CSV text: the separator is whichever of , ; or tab the first line uses most;
/// quoted fields may hold separators, doubled quotes and line breaks.</summary>
static class Csv
{
    public static List<List<string>> Read(string text)
    {
        var firstLine = text.Split('\n')[0];
        char sep = new[] { ',', ';', '\t' }.OrderByDescending(c => firstLine.Count(x => x == c)).First();
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch != '"') field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == sep) { row.Add(field.ToString()); field.Clear(); }
            else if (ch == '\n' || ch == '\r')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                rows.Add(row); row = new List<string>();
            }
            else field.Append(ch);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }
}
