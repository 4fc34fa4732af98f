// Plays Excel for the Data Engineer add-in: creates the Excel stand-in with a workbook (a CSV file
// named on the command line, else an empty book), loads the add-in assembly by path, calls
// AutoOpen on its IExcelAddIn classes and shows the active sheet as an editable grid, the command
// bars the add-in built as a toolbar, its [ExcelCommand] shortcuts and its task panes docked at the
// right. A command name on the command line runs once the add-in is open (as Application.Run).
// Usage: ExcelHost.exe [--addin path\to\DataEngineer.ExcelAddIn.dll] [book.csv] [CmdName]
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost;

/// <summary>
/// Entry point: reads the arguments, creates the Excel application with one workbook and runs
/// HostForm on this thread until it closes.
/// </summary>
static class Program
{
    /// <summary>
    /// Excel's COM objects and WinForms both need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Arguments are read in order: --addin takes the next one as the path, a .csv name is the
        // workbook, anything else is the command, and a later argument of the same kind replaces
        // an earlier one. E.g. "book.csv Foo --addin x.dll" gives csv book.csv, command Foo and
        // add-in x.dll.
        string? csv = null, command = null;
        // From examples/ExcelHost/bin/Debug/net48 to the add-in's build output.
        var addin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../DataEngineer.ExcelAddIn/bin/Debug/net48/DataEngineer.ExcelAddIn.dll");
        for (int i = 0; i < args.Length; i++)
        {
            // When --addin is the last argument the bounds check fails and "--addin" itself ends
            // up as the command.
            if (args[i] == "--addin" && i + 1 < args.Length) addin = args[++i];
            else if (args[i].EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) csv = args[i];
            else command = args[i];
        }
        // A relative --addin path is resolved against the current directory.
        addin = Path.GetFullPath(addin);
        if (!File.Exists(addin))
        {
            Console.Error.WriteLine("Add-in not found: " + addin + " (give it with --addin <path>)");
            // Exit code 2, and no window is opened.
            return 2;
        }
        Application.EnableVisualStyles();
        var excel = new Excel.Application();
        // Opening or adding the book makes it the active one that Sync reads.
        if (csv != null) excel.Workbooks.Open(csv); else excel.Workbooks.Add();
        Application.Run(new HostForm(excel, addin, command));
        return 0;
    }
}

/// <summary>
/// The main window: mirrors the active sheet in a virtual grid, turns command bars into toolbar
/// buttons and popup menus, docks task panes at the right, and runs [ExcelCommand] methods by name
/// or shortcut.
/// </summary>
sealed class HostForm : Form
{
    readonly Excel.Application _excel;
    readonly string _addinPath;
    readonly string? _startCommand;
    /// <summary>
    /// Case-insensitive, so "importdata" and "ImportData" find the same method, as Application.Run
    /// does.
    /// </summary>
    readonly Dictionary<string, MethodInfo> _commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled from each command's ShortCut text; ProcessCmdKey looks keys up here.
    /// </summary>
    readonly Dictionary<Keys, string> _shortcuts = new();
    readonly List<IExcelAddIn> _addins = new();
    /// <summary>
    /// Each task pane and the panel showing it; an entry is removed once its pane is Deleted.
    /// </summary>
    readonly Dictionary<CustomTaskPane, Panel> _panes = new();
    readonly ToolStrip _toolbar = new() { GripStyle = ToolStripGripStyle.Hidden };
    readonly ToolStripDropDownButton _sheets = new();
    readonly ToolStripStatusLabel _cell = new(), _keys = new() { Spring = true, TextAlign = ContentAlignment.MiddleRight };
    /// <summary>
    /// In virtual mode the grid stores no values: each cell's text is requested from Excel through
    /// CellValueNeeded and edits go back through CellValuePushed.
    /// </summary>
    readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        RowHeadersWidth = 56, SelectionMode = DataGridViewSelectionMode.CellSelect
    };
    readonly Panel _work = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Polls the workbook through Sync every 300 ms.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 300 };
    Font? _bold;
    Excel.Worksheet? _shown;
    /// <summary>
    /// Fingerprints of the last built toolbar and sheet list; each is rebuilt only when its
    /// fingerprint changes.
    /// </summary>
    string _barsShown = "", _sheetsShown = "";
    /// <summary>
    /// True while Sync moves the grid's current cell, so PushSelection does not write that move
    /// back to Excel.
    /// </summary>
    bool _syncing;

    public HostForm(Excel.Application excel, string addinPath, string? startCommand)
    {
        _excel = excel;
        _addinPath = addinPath;
        _startCommand = startCommand;
        Text = "Excel host";
        Size = new Size(1400, 900);
        _work.Controls.Add(_grid);
        var status = new StatusStrip();
        status.Items.AddRange(new ToolStripItem[] { _sheets, _cell, _keys });
        Controls.AddRange(new Control[] { _work, _toolbar, status });

        _grid.CellValueNeeded += (_, e) => e.Value = CellAt(e.RowIndex, e.ColumnIndex)?.Text;
        // The edited value is written as a string through Value2; a null value becomes "".
        _grid.CellValuePushed += (_, e) => { if (CellAt(e.RowIndex, e.ColumnIndex) is { } cell) cell.Value2 = Convert.ToString(e.Value) ?? ""; };
        _grid.CellFormatting += (_, e) => Format(e);
        _grid.CellToolTipTextNeeded += (_, e) => e.ToolTipText = CellAt(e.RowIndex, e.ColumnIndex)?.Comment?.Text() ?? "";
        // Excel is not Ready while a cell is being edited.
        _grid.CellBeginEdit += (_, _) => _excel.Ready = false;
        // ProcessCmdKey checks Ready, so shortcuts do not fire while a cell is being edited.
        _grid.CellEndEdit += (_, _) => _excel.Ready = true;
        _grid.SelectionChanged += (_, _) => PushSelection();
        // The add-in is opened on Load, before the window is first shown.
        Load += (_, _) => OpenAddIn();
        // BeginInvoke posts the start command, so it runs after the Shown handler returns and the
        // window is on screen.
        Shown += (_, _) => { if (_startCommand != null) BeginInvoke(new Action(() => Run(_startCommand))); };
        FormClosed += (_, _) => CloseAddIn();
        Resize += (_, _) => FitPanes();
        _timer.Tick += (_, _) => Sync();
    }

    void OpenAddIn()
    {
        // The form's handle becomes the Hwnd of Excel and of each of its windows.
        _excel.Hwnd = Handle.ToInt32();
        foreach (var window in _excel.Windows) window.Hwnd = _excel.Hwnd;
        ExcelDnaUtil.Application = _excel;
        // Excel-DNA's macro work is posted to the UI thread's synchronization context, the one
        // Load runs on.
        ExcelAsyncUtil.MacroContext = SynchronizationContext.Current;
        // These subscriptions come before AutoOpen, so panes and popups made during AutoOpen are
        // caught too.
        CustomTaskPaneFactory.PaneCreated += DockPane;
        _excel.CommandBars.PopupShown += ShowPopup;
        FitPanes();

        // The add-in's own references (core, UI, packages) sit next to it.
        var dir = Path.GetDirectoryName(_addinPath)!;
        // Dependencies are looked up by simple name in the add-in's folder: a request for
        // "DataEngineer.Core, Version=…" loads dir\DataEngineer.Core.dll, and null is returned
        // when that file is absent.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            var path = Path.Combine(dir, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        var types = Assembly.LoadFrom(_addinPath).GetTypes();
        var shortcutTexts = new List<string>();
        foreach (var method in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
        {
            // Only public static methods with [ExcelCommand] count; of two with the same name the
            // later one wins.
            if (method.GetCustomAttribute<ExcelCommandAttribute>() is not { } command) continue;
            _commands[method.Name] = method;
            if (ShortcutKeys(command.ShortCut) is not { } keys) continue;
            _shortcuts[keys] = method.Name;
            // The shortcut is shown in readable form: "^+X" becomes "Ctrl+Shift+X: " followed by
            // the method name.
            shortcutTexts.Add(string.Concat(command.ShortCut!.Select(ch => ch switch { '^' => "Ctrl+", '+' => "Shift+", '%' => "Alt+", _ => ch.ToString() })) + ": " + method.Name);
        }
        _keys.Text = string.Join("   ", shortcutTexts);
        // Every concrete IExcelAddIn is created, non-public constructors allowed; a failing
        // AutoOpen is logged and the remaining add-ins still open.
        foreach (var type in types.Where(t => typeof(IExcelAddIn).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
        {
            var addin = (IExcelAddIn)Activator.CreateInstance(type, nonPublic: true)!;
            _addins.Add(addin);
            try { addin.AutoOpen(); }
            catch (Exception ex) { Console.Error.WriteLine("AutoOpen " + type.Name + ": " + ex); }
        }
        // The form is synced once at once, then on each timer tick.
        Sync();
        _timer.Start();
    }

    void CloseAddIn()
    {
        // The timer stops first, so no Sync runs while or after the add-ins close.
        _timer.Stop();
        foreach (var addin in _addins)
        {
            try { addin.AutoClose(); }
            catch (Exception ex) { Console.Error.WriteLine("AutoClose: " + ex); }
        }
    }

    /// <summary>Runs an [ExcelCommand] by its method name, as Excel's Application.Run does.</summary>
    void Run(string name)
    {
        // An unknown name shows a message and runs nothing.
        if (!_commands.TryGetValue(name, out var method))
        {
            MessageBox.Show(this, "The macro '" + name + "' is not available.", Text);
            return;
        }
        // Commands are invoked with no arguments; an exception thrown inside one arrives wrapped
        // in TargetInvocationException, whose inner exception is logged and shown.
        try { method.Invoke(null, null); }
        catch (TargetInvocationException ex)
        {
            Console.Error.WriteLine(name + ": " + ex.InnerException);
            MessageBox.Show(this, ex.InnerException?.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Runs after failed commands too, so any change shows without waiting for the timer.
        Sync();
    }

    /// <summary>"^+X" (Excel-DNA: ^ Ctrl, + Shift, % Alt) as WinForms keys.</summary>
    static Keys? ShortcutKeys(string? text)
    {
        // E.g. "^+X": the loop takes ^ as Control and + as Shift and stops at "X", giving Keys.X |
        // Control | Shift. The last character is never read as a modifier, braces are stripped
        // ("^{F5}" gives F5 with Control), and an unknown key name gives null, which leaves the
        // command runnable by name only.
        if (string.IsNullOrEmpty(text)) return null;
        Keys modifiers = Keys.None;
        int i = 0;
        for (; i < text!.Length - 1 && "^+%".IndexOf(text[i]) >= 0; i++)
            modifiers |= text[i] == '^' ? Keys.Control : text[i] == '+' ? Keys.Shift : Keys.Alt;
        return Enum.TryParse<Keys>(text.Substring(i).Trim('{', '}'), true, out var key) ? key | modifiers : null;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Only while Excel is Ready, not during a cell edit; returning true keeps the key from
        // reaching the grid.
        if (_excel.Ready && _shortcuts.TryGetValue(keyData, out var name))
        {
            Run(name);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>The worksheet menu bar and the toolbars (not popups) as the form's toolbar.</summary>
    void BuildToolbar()
    {
        // Bars at positions 0 to 4 are kept; popups are shown by ShowPopup instead.
        var bars = _excel.CommandBars.Where(b => b.Name == "Worksheet Menu Bar" || b.Position < 5).ToList();
        // Captions and actions as a fingerprint, so the 300 ms timer recreates the buttons only
        // when one of them changes.
        var shape = string.Join("|", bars.SelectMany(b => b.Controls.Select(c => c.Caption + "/" + c.OnAction)));
        if (shape == _barsShown) return;
        _barsShown = shape;
        _toolbar.Items.Clear();
        foreach (var control in bars.SelectMany(b => b.Controls))
        {
            var action = control.OnAction;
            // The & accelerator marks are dropped: "&Import" shows as "Import".
            var button = new ToolStripButton(control.Caption.Replace("&", "")) { ToolTipText = action };
            button.Click += (_, _) => Run(action);
            _toolbar.Items.Add(button);
        }
    }

    void ShowPopup(CommandBar bar)
    {
        // A new menu for each popup, shown at the mouse position.
        var menu = new ContextMenuStrip();
        foreach (var control in bar.Controls)
        {
            var action = control.OnAction;
            menu.Items.Add(control.Caption.Replace("&", ""), null, (_, _) => Run(action));
        }
        menu.Show(Cursor.Position);
    }

    void DockPane(CustomTaskPane pane)
    {
        var content = (Control)pane.ContentControl;
        content.Dock = DockStyle.Fill;
        // Starts hidden; SyncPane sets its real width and visibility.
        var panel = new Panel { Dock = DockStyle.Right, Width = pane.Width, Visible = false };
        panel.Controls.Add(content);
        panel.Controls.Add(new Label { Text = pane.Title, Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft });
        _work.Controls.Add(panel);
        _panes[pane] = panel;
        // Every change of the pane re-syncs its panel.
        pane.Changed += SyncPane;
        SyncPane(pane);
    }

    void SyncPane(CustomTaskPane pane)
    {
        if (!_panes.TryGetValue(pane, out var panel)) return;
        if (pane.Deleted)
        {
            _panes.Remove(pane);
            // Clearing first detaches the add-in's content and label, so disposing the panel does
            // not dispose them.
            panel.Controls.Clear();
            _work.Controls.Remove(panel);
            panel.Dispose();
            return;
        }
        panel.Width = pane.Width;
        // Shown only when the pane is visible and either has no window or belongs to the active
        // window.
        panel.Visible = pane.Visible && (pane.Window is null || pane.Window == _excel.ActiveWindow);
    }

    /// <summary>A pane may take at most half of the window, as wide as the sheet.</summary>
    void FitPanes()
    {
        // Half the client width with a floor of 200: 1384 pixels allow 692, 300 pixels still allow
        // 200.
        CustomTaskPaneFactory.MaxWidth = Math.Max(200, ClientSize.Width / 2);
        // A copy is walked because a width change can raise Changed, and SyncPane may remove a
        // deleted pane from the dictionary.
        foreach (var pane in _panes.Keys.ToList())
            if (pane.Width > CustomTaskPaneFactory.MaxWidth) pane.Width = CustomTaskPaneFactory.MaxWidth;
    }

    /// <summary>
    /// Grid indices are 0-based and Excel's 1-based; negative indices are header cells and give
    /// null, as does having no sheet shown.
    /// </summary>
    Excel.Range? CellAt(int row, int col) => row < 0 || col < 0 ? null : _shown?.Cells[row + 1, col + 1];

    void Format(DataGridViewCellFormattingEventArgs e)
    {
        if (CellAt(e.RowIndex, e.ColumnIndex) is not { } cell) return;
        // One bold font is created on first use and reused for every bold cell.
        if (cell.Font.Bold is true) e.CellStyle.Font = _bold ??= new Font(_grid.Font, FontStyle.Bold);
        // A colour of 0 (black) keeps the grid default; others are OLE values converted with
        // FromOle, e.g. 255 gives red.
        if (Convert.ToInt32(cell.Font.Color) is var ink and not 0) e.CellStyle.ForeColor = ColorTranslator.FromOle(ink);
        // White (0xFFFFFF) keeps the grid's background.
        if (Convert.ToInt32(cell.Interior.Color) is var fill and not 0xFFFFFF) e.CellStyle.BackColor = ColorTranslator.FromOle(fill);
        // General alignment puts numbers right, text left.
        var align = Convert.ToInt32(cell.HorizontalAlignment);
        // E.g. a general-aligned cell holding the double 3.5 goes right, one holding text goes
        // left; explicit centre and right alignments are kept as they are.
        e.CellStyle.Alignment = align == (int)Excel.XlHAlign.xlHAlignCenter ? DataGridViewContentAlignment.MiddleCenter
            : align == (int)Excel.XlHAlign.xlHAlignRight || align == 1 && cell.Value2 is double ? DataGridViewContentAlignment.MiddleRight
            : DataGridViewContentAlignment.MiddleLeft;
    }

    /// <summary>The grid's selection becomes the sheet's selection; its current cell the active cell.</summary>
    void PushSelection()
    {
        // Skipped while Sync moves the current cell, when no sheet is shown, or when there is no
        // current cell.
        if (_syncing || _shown is null || _grid.CurrentCell is null) return;
        // The current cell is usually among the selected cells too, so a single-cell selection
        // counts 2 and more than 2 means a multi-cell selection. E.g. B2:C3 gives 5, and the range
        // from Cells[2,2] to Cells[3,3] is selected.
        var cells = _grid.SelectedCells.Cast<DataGridViewCell>().Append(_grid.CurrentCell).ToList();
        try
        {
            _shown.Cells[_grid.CurrentCell.RowIndex + 1, _grid.CurrentCell.ColumnIndex + 1].Select();
            if (cells.Count > 2)
                _shown.Range[_shown.Cells[cells.Min(c => c.RowIndex) + 1, cells.Min(c => c.ColumnIndex) + 1],
                    _shown.Cells[cells.Max(c => c.RowIndex) + 1, cells.Max(c => c.ColumnIndex) + 1]].Select();
        }
        catch (Exception ex) { Console.Error.WriteLine("select: " + ex.Message); }
        // Address without $ signs, e.g. "B2".
        _cell.Text = _excel.ActiveCell?.get_Address(false, false);
    }

    /// <summary>Brings the form in line with the workbook: toolbar, sheet, grid size, active
    /// cell, pane widths. Runs after each command and on a timer (the add-in also writes from its
    /// task panes).</summary>
    void Sync()
    {
        BuildToolbar();
        // During an edit only the toolbar is refreshed, so rows and the current cell do not change
        // under the editor.
        if (_grid.IsCurrentCellInEditMode) return;
        _syncing = true;
        try
        {
            var book = _excel.ActiveWorkbook;
            _shown = _excel.ActiveSheet as Excel.Worksheet;
            Text = "Excel host - " + book?.Name;
            // The sheet names joined by newlines serve as the list's fingerprint.
            var names = book is null ? "" : string.Join("\n", book.Worksheets.Select(s => s.Name));
            if (names != _sheetsShown)
            {
                _sheetsShown = names;
                _sheets.DropDownItems.Clear();
                foreach (var sheet in book?.Worksheets ?? Enumerable.Empty<Excel.Worksheet>())
                    _sheets.DropDownItems.Add(sheet.Name, null, (_, _) => { sheet.Activate(); Sync(); });
            }
            _sheets.Text = _shown?.Name ?? "";
            if (_shown is null) return;

            var used = _shown.UsedRange;
            // Room beyond the used range with a 100 by 26 minimum: A1:D10 gives max(100, 1+10+20)
            // = 100 rows and max(26, 1+40/10+5) = 26 columns, a used range of 200 rows from row 1
            // gives 221. The grid only ever grows.
            int rows = Math.Max(100, used.Row + used.Rows.Count + 20), cols = Math.Max(26, used.Column + used.Cells.Count / used.Rows.Count + 5);
            while (_grid.ColumnCount < cols)
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = _shown.Cells[1, _grid.ColumnCount + 1].get_Address(false, false).TrimEnd('1'), SortMode = DataGridViewColumnSortMode.NotSortable });
            if (_grid.RowCount < rows)
            {
                int from = _grid.RowCount;
                _grid.RowCount = rows;
                // Only new rows get their 1-based number as header.
                for (int r = from; r < rows; r++) _grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
            }
            var active = _excel.ActiveCell;
            // The current cell moves only when the active cell lies inside the grid and differs
            // from it; with _syncing set, PushSelection ignores the move.
            if (active != null && active.Row <= _grid.RowCount && active.Column <= _grid.ColumnCount
                && (_grid.CurrentCell?.RowIndex != active.Row - 1 || _grid.CurrentCell?.ColumnIndex != active.Column - 1))
                _grid.CurrentCell = _grid[active.Column - 1, active.Row - 1];
            _cell.Text = active?.get_Address(false, false);
            foreach (var pane in _panes.Keys.ToList()) SyncPane(pane);
            // Repainting makes the virtual grid ask Excel again for every visible cell.
            _grid.Invalidate();
        }
        finally { _syncing = false; }
    }
}
