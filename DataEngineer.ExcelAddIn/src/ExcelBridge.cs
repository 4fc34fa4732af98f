/*
 * Provides the Excel add-in's COM access to Excel: it finds windows, sheets, cells and open
 * workbooks, gives each workbook a lasting id, writes snips (single values, pictures, text blocks,
 * sum checks) and reads the selection back as rows of text. Most COM calls sit in their own
 * try/catch, so a failure usually becomes a default value ("Sheet1", "A1", null, 0, an empty list)
 * instead of an exception. Writes go through WritableCell or StartCell, which use WritableSheet,
 * so the target cell is picked the same way each time and normally avoids viewer sheets. Workbook
 * ids use shared static state: a one-entry cache and the BookIndex path-to-id map, which is saved
 * to a file under AppPaths.Root.
 */
using System.Runtime.InteropServices;
using DataEngineer.Core;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace DataEngineer.ExcelAddIn;

/// <summary>
/// Stateless except for the workbook id cache and BookIndex; every member reaches Excel through
/// App.
/// </summary>
internal static class ExcelBridge
{
    /// <summary>
    /// Casts the ExcelDna application object to the interop type again on each access, so no
    /// Application reference is held here.
    /// </summary>
    public static Excel.Application App => (Excel.Application)ExcelDnaUtil.Application;

    /// <summary>
    /// The window's sheet is used only when it is a worksheet; if the window shows a chart sheet,
    /// the fallback cast of App.ActiveSheet throws and "Sheet1" is returned.
    /// </summary>
    public static string ActiveSheetName(Excel.Window? window = null)
    {
        try
        {
            if (window?.ActiveSheet is Excel.Worksheet sheet) return sheet.Name;
            return ((Excel.Worksheet)App.ActiveSheet).Name;
        }
        catch { return "Sheet1"; }
    }

    /// <summary>Kaynak çalışma kitabındaki sayfayı ada göre bul.</summary>
    public static Excel.Worksheet? FindWorksheet(string sheetName, Excel.Workbook? workbook = null)
    {
        // Null becomes empty, and trimming plus the case-insensitive compare in FindInWorkbook
        // means " data " matches a sheet named "Data".
        var wanted = (sheetName ?? "").Trim();
        if (wanted.Length == 0) return null;
        // A given workbook is the only one searched; there is no fallback to other open books.
        if (workbook != null) return FindInWorkbook(workbook, wanted);

        // Search order is the active workbook first, then every open workbook in Workbooks order,
        // so a sheet name found in the active book wins over the same name elsewhere.
        Excel.Workbook? wb = null;
        try { wb = App.ActiveWorkbook; } catch { }
        if (wb != null)
        {
            var sheet = FindInWorkbook(wb, wanted);
            if (sheet != null) return sheet;
        }
        try
        {
            foreach (Excel.Workbook w in App.Workbooks)
            {
                var sheet = FindInWorkbook(w, wanted);
                if (sheet != null) return sheet;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns the first worksheet whose trimmed name equals sheetName ignoring case; chart sheets
    /// are not in Worksheets and are never returned.
    /// </summary>
    static Excel.Worksheet? FindInWorkbook(Excel.Workbook workbook, string sheetName)
    {
        try
        {
            foreach (Excel.Worksheet ws in workbook.Worksheets)
            {
                // The per-sheet try keeps one unreadable sheet from ending the scan of the others.
                try
                {
                    var name = (ws.Name ?? "").Trim();
                    if (string.Equals(name, sheetName, StringComparison.OrdinalIgnoreCase))
                        return ws;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Null means the active workbook; names are returned untrimmed in Worksheets order, and blank
    /// names are skipped.
    /// </summary>
    public static List<string> WorksheetNames(Excel.Workbook? workbook = null)
    {
        var names = new List<string>();
        try
        {
            workbook ??= App.ActiveWorkbook;
        }
        catch
        {
            workbook = null;
        }

        if (workbook == null) return names;
        try
        {
            foreach (Excel.Worksheet ws in workbook.Worksheets)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(ws.Name)) names.Add(ws.Name);
                }
                catch { }
            }
        }
        catch { }
        return names;
    }

    /// <summary>Snip referansındaki kaynak çalışma kitabı (açık olmalı).</summary>
    public static Excel.Workbook? FindWorkbookById(string workbookId)
    {
        // Each open workbook's id comes from WorkbookId, which may add a DataEngineerId property
        // to books that lack one, write to BookIndex, and leave the id cache holding the last book
        // checked.
        if (string.IsNullOrWhiteSpace(workbookId)) return null;
        try
        {
            foreach (Excel.Workbook wb in App.Workbooks)
            {
                try
                {
                    if (string.Equals(WorkbookId(wb), workbookId, StringComparison.OrdinalIgnoreCase))
                        return wb;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Uses relative A1 style, so the result looks like "B7", not "$B$7".
    /// </summary>
    public static string ActiveAddress(Excel.Window? window = null)
    {
        try
        {
            var wc = window?.ActiveCell;
            if (wc != null)
                return wc.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
            return App.ActiveCell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
        }
        catch { return "A1"; }
    }

    /// <summary>
    /// Unlike ActiveAddress, this has no try/catch, so COM errors reach the caller.
    /// </summary>
    public static Excel.Range ActiveCell(Excel.Window? window = null)
    {
        var wc = window?.ActiveCell;
        if (wc != null) return wc;
        return App.ActiveCell;
    }

    /// <summary>
    /// One-entry cache keyed by the workbook's full name; switching between two books replaces it
    /// each time, so the properties are read again.
    /// </summary>
    static string _idCacheKey = "", _idCache = "";

    /// <summary>
    /// With no workbook open, ActiveWorkbook is null and the result is "unsaved".
    /// </summary>
    public static string WorkbookId() => WorkbookId(App.ActiveWorkbook);

    /// <summary>
    /// Çalışma kitabına kalıcı bir kimlik (özel belge özelliği) verir. Özellik yoksa yol için
    /// hatırlanan kimlik (BookIndex) ya da yeni bir GUID kullanılır; eski ProofLinkId /
    /// AuditScanId değerleri de kabul edilir.
    /// </summary>
    public static string WorkbookId(Excel.Workbook? wb)
    {
        if (wb is null) return "unsaved";
        string fullName;
        // A failure here leaves fullName empty, which turns off both the cache and the BookIndex
        // lookup and save below.
        try { fullName = string.IsNullOrWhiteSpace(wb.FullName) ? wb.Name : wb.FullName; }
        catch { fullName = ""; }
        // Kimlik çalışma kitabı bazında sabit — önbellekten dön.
        if (fullName.Length > 0 && fullName == _idCacheKey && _idCache.Length > 0) return _idCache;
        // Only a saved book is looked up by its path: an unsaved one's window name is reused.
        string? remembered = null;
        // Read before the properties so an id remembered for this path can be reused when the
        // property has been lost.
        try { if (!string.IsNullOrWhiteSpace(wb.Path)) remembered = BookIndex.Find(fullName); } catch { }
        try
        {
            // Late-bound access to the Office DocumentProperties collection.
            dynamic props = wb.CustomDocumentProperties;
            string? existing = null;
            bool ours = false;
            // DataEngineerId wins whatever the order: a legacy name fills existing only while it
            // is still null, and a non-blank DataEngineerId overwrites it. Example:
            // ProofLinkId="a" then DataEngineerId="b" gives "b".
            foreach (dynamic p in props)
            {
                string name = Convert.ToString(p.Name) ?? "";
                if (name.Equals("DataEngineerId", StringComparison.OrdinalIgnoreCase))
                {
                    ours = true;
                    string? value = Convert.ToString(p.Value);
                    if (!string.IsNullOrWhiteSpace(value)) existing = value;
                }
                else if (existing == null && (name.Equals("ProofLinkId", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("AuditScanId", StringComparison.OrdinalIgnoreCase)))
                {
                    existing = Convert.ToString(p.Value);
                }
            }
            if (string.IsNullOrWhiteSpace(existing))
            {
                // The "N" format gives 32 hex digits with no dashes; the property is added as a
                // string property (type 4) that is not linked to content.
                var id = remembered ?? Guid.NewGuid().ToString("N");
                existing = id;
                // If this Add throws, the new id is discarded and the catch below returns the
                // remembered or hash-based value instead.
                props.Add("DataEngineerId", false, 4, id);
            }
            else if (!ours)
            {
                // Copies a legacy id into DataEngineerId; a failure is ignored because the legacy
                // value is still returned.
                try { props.Add("DataEngineerId", false, 4, existing!); } catch { }
            }
            // The path is recorded before caching, so a later property loss can restore the same
            // id through the remembered lookup.
            BookIndex.Remember(fullName, existing!);
            _idCacheKey = fullName; _idCache = existing!;
            return existing!;
        }
        catch
        {
            // Koleksiyon okunamadı — hatırlanan kimlik ya da yoldan türetilen bir değer dön.
            // Hash fallback gives the same text for the same path only within one process, since
            // string hashing is randomized per run. Example: a hash of -1234 becomes "wb-4d2".
            var fallback = string.IsNullOrWhiteSpace(remembered)
                ? "wb-" + Math.Abs(fullName.GetHashCode(StringComparison.OrdinalIgnoreCase)).ToString("x")
                : remembered;
            // The fallback is cached as well, so later calls for this path skip the property read
            // until another workbook is resolved.
            if (fullName.Length > 0) { _idCacheKey = fullName; _idCache = fallback; }
            return fallback;
        }
    }

    /// <summary>Çalışma kitabı yolu → kimlik eşlemesi; AppPaths.Root altındaki dosyada saklanır.</summary>
    static class BookIndex
    {
        /// <summary>
        /// Keys are full paths compared ignoring case, so "C:\A.xlsx" and "c:\a.xlsx" share one
        /// entry.
        /// </summary>
        static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set before reading, so a failed or partial read is never retried during this process.
        /// </summary>
        static bool _loaded;
        /// <summary>
        /// An empty name never matches, which covers WorkbookId's unreadable-name case.
        /// </summary>
        public static string? Find(string fullName)
        {
            Load();
            return fullName.Length > 0 && Map.TryGetValue(fullName, out var id) ? id : null;
        }
        public static void Remember(string fullName, string id)
        {
            // Empty paths and blank ids are not stored.
            if (fullName.Length == 0 || string.IsNullOrWhiteSpace(id)) return;
            Load();
            // An unchanged pair returns without touching the file.
            if (Map.TryGetValue(fullName, out var existing) && existing == id) return;
            Map[fullName] = id;
            try
            {
                var path = Path.Combine(AppPaths.Root, "kitaplar.txt");
                Directory.CreateDirectory(AppPaths.Root);
                // Rewrites the whole file, one line per entry as id, tab, path (for example
                // "3f2a…\tC:\Books\q.xlsx"), which is the layout Load splits.
                File.WriteAllLines(path, Map.Select(p => p.Value + "\t" + p.Key));
            }
            catch { }
        }
        static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                var path = Path.Combine(AppPaths.Root, "kitaplar.txt");
                if (!File.Exists(path)) return;
                foreach (var line in File.ReadAllLines(path))
                {
                    var i = line.IndexOf('\t');
                    // Splits at the first tab; i > 0 skips lines with an empty id, and a later
                    // line for the same path replaces an earlier one.
                    if (i > 0) Map[line[(i + 1)..]] = line[..i];
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// 0 is the "no window" value here, and WindowByHwnd rejects it.
    /// </summary>
    public static int HwndOf(Excel.Window? window)
    {
        if (window is null) return 0;
        try { return window.Hwnd; } catch { return 0; }
    }

    public static int ActiveWindowHwnd()
    {
        try { return HwndOf(App.ActiveWindow); } catch { return 0; }
    }

    public static Excel.Window? ActiveExcelWindow()
    {
        try { return App.ActiveWindow; } catch { return null; }
    }

    /// <summary>
    /// Kopyala/kes işleminde Excel ribbon/pencere API'sini çalıştırmak Excel'i kilitleyebilir.
    /// Bu durumda işi geri çevir.
    /// </summary>
    public static bool CutCopyInProgress()
    {
        // Any mode other than copy or cut, and any read failure, count as no copy or cut in
        // progress.
        try
        {
            var mode = App.CutCopyMode;
            return mode == Excel.XlCutCopyMode.xlCopy || mode == Excel.XlCutCopyMode.xlCut;
        }
        catch { return false; }
    }

    /// <summary>Excel busy/dialog veya aktif kopyalama varken AddIN COM'a dokunmasın.</summary>
    public static bool ShouldLeaveExcelAlone()
    {
        // A Ready value that cannot be read is not treated as busy; the check moves on to copy/cut
        // mode, unlike ExcelIsBusy, which reports busy on a COMException.
        try { if (!App.Ready) return true; } // busy / hücre düzenleniyor vs.
        catch { }
        return CutCopyInProgress();
    }

    public static Excel.Window? WindowFromRibbon(object? context)
    {
        try
        {
            // A ribbon callback's context is used when it is an Excel window; anything else falls
            // back to the active window.
            if (context is Excel.Window window) return window;
        }
        catch { }
        return ActiveExcelWindow();
    }

    /// <summary>
    /// The list is built eagerly, so errors while walking the collections are caught here; each
    /// workbook's Windows collection includes any extra windows opened on the same book.
    /// </summary>
    public static IEnumerable<Excel.Window> AllExcelWindows()
    {
        var windows = new List<Excel.Window>();
        try
        {
            foreach (Excel.Workbook wb in App.Workbooks)
            {
                try
                {
                    foreach (Excel.Window w in wb.Windows) windows.Add(w);
                }
                catch { }
            }
        }
        catch { }
        // App.Windows is used only when walking the workbooks gave nothing.
        if (windows.Count == 0)
        {
            try
            {
                foreach (Excel.Window w in App.Windows) windows.Add(w);
            }
            catch { }
        }
        return windows;
    }

    /// <summary>
    /// Returns the first window whose handle matches; 0 never matches.
    /// </summary>
    public static Excel.Window? WindowByHwnd(int hwnd)
    {
        if (hwnd == 0) return null;
        foreach (Excel.Window win in AllExcelWindows())
        {
            try
            {
                if (win.Hwnd == hwnd) return win;
            }
            catch { }
        }
        return null;
    }

    /// <summary>Tek değerli snip'i yazılabilir hücreye yazar; sayıysa biçim ve hizalama uygulanır.</summary>
    public static TableWriteResult WriteSnipValue(string value, SnipKind kind, string? comment = null,
        Excel.Window? window = null)
    {
        // For a merged cell, the value goes to the merged area's top-left cell.
        Excel.Range cell = WritableCell(window);
        Excel.Worksheet sheet = cell.Worksheet;
        var address = CellRef.ToAddress(cell.Column, cell.Row);
        // These kinds are parsed with TextOnly; other kinds may come back as numbers with a number
        // format and alignment.
        var textOnly = kind is SnipKind.Table or SnipKind.Exception or SnipKind.Text or SnipKind.Identifier;
        var parsed = ExcelValue.Parse(value, textOnly ? ExcelParseOptions.TextOnly : ExcelParseOptions.Default);

        Excel.Application app = App;
        bool prevEvents = true;
        // Events are turned off so writing the cell does not trigger change handlers; the finally
        // restores the earlier setting and does not force true.
        try { prevEvents = app.EnableEvents; app.EnableEvents = false; } catch { }
        try
        {
            try
            {
                // Text and error values go through SafeSet, which sets text format and escapes a
                // leading =, + or @.
                if (parsed.Kind is ExcelValueKind.Text or ExcelValueKind.Error)
                {
                    SafeSet(cell, Convert.ToString(parsed.Value));
                }
                else
                {
                    cell.Value2 = parsed.ComValue;
                    try { cell.NumberFormat = parsed.Format; }
                    catch
                    {
                        // If the parsed format is refused, numbers fall back to the integer or
                        // amount format; other kinds keep whatever format they have.
                        if (parsed.Kind == ExcelValueKind.Number)
                            cell.NumberFormat = parsed.Format == ExcelValue.IntegerFormat ? ExcelValue.IntegerFormat : ExcelValue.AmountFormat;
                    }
                    cell.HorizontalAlignment = parsed.RightAlign ? Excel.XlHAlign.xlHAlignRight : Excel.XlHAlign.xlHAlignLeft;
                }
            }
            catch
            {
                // Any failure in the typed write ends with the value written as text, using the
                // raw input when the parsed value is null.
                SafeSet(cell, Convert.ToString(parsed.Value) ?? value);
            }

            try { StyleSnipCell(cell, kind); } catch { }

            // Sayı biçimi en son yeniden uygulanır
            if (parsed.Kind == ExcelValueKind.Number)
            {
                // After StyleSnipCell, the number format is set again, with the same
                // integer/amount fallback.
                try { cell.NumberFormat = parsed.Format; }
                catch
                {
                    try { cell.NumberFormat = parsed.Format == ExcelValue.IntegerFormat ? ExcelValue.IntegerFormat : ExcelValue.AmountFormat; } catch { }
                }
            }

            // A null or blank comment leaves any existing cell comment untouched; otherwise it is
            // replaced.
            if (!string.IsNullOrWhiteSpace(comment))
            {
                try { cell.ClearComments(); } catch { }
                try { cell.AddComment(comment); } catch { }
            }
            try
            {
                var logPath = Path.Combine(AppPaths.LogsRoot, "viewer.log");
                File.AppendAllText(logPath,
                    $"{DateTime.Now:HH:mm:ss} excel text {kind} '{(value.Length > 40 ? value[..40] + "…" : value)}' at {sheet.Name}!{address}{Environment.NewLine}");
            }
            catch { }
        }
        finally { try { app.EnableEvents = prevEvents; } catch { } }

        // Reports one cell, with a single link at relative position 0,0.
        return new TableWriteResult
        {
            Sheet = sheet.Name,
            StartAddress = address, EndAddress = address,
            StartRow = cell.Row, StartCol = cell.Column,
            EndRow = cell.Row, EndCol = cell.Column,
            Cells = new List<TableCellLink> { new() { Row = 0, Col = 0, Address = address } }
        };
    }

    /// <summary>Birleşik hücrede başlangıcı birleşik alanın ilk hücresine al.</summary>
    internal static Excel.Range WritableCell(Excel.Window? window = null)
    {
        Excel.Range cell = StartCell(window);
        try
        {
            object mc = cell.MergeCells;
            // MergeCells reads as a bool here, and the pattern check also turns down any non-bool
            // result.
            if (mc is bool b && b) cell = (Excel.Range)cell.MergeArea.Cells[1, 1];
        }
        catch { }
        return cell;
    }

    /// <summary>Tablo snip'i: ExcelTableWriter ile yazar.</summary>
    public static TableWriteResult WriteTable(TableGrid table, int? atRow = null, int? atCol = null,
        Excel.Window? window = null)
        => ExcelTableWriter.Write(table, atRow, atCol, window);

    /// <summary>Resim snip'i: PNG'yi geçici dosya üzerinden hücrenin üstüne resim olarak ekler.</summary>
    public static TableWriteResult WritePicture(byte[] png, Excel.Window? window = null)
    {
        Excel.Range cell = WritableCell(window);
        Excel.Worksheet sheet = cell.Worksheet;
        var address = CellRef.ToAddress(cell.Column, cell.Row);
        // AddPicture takes a file path, so the PNG goes to a uniquely named temp file that the
        // finally deletes, even when the insert fails.
        var path = Path.Combine(Path.GetTempPath(), "de-pic-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(path, png);
        try
        {
            float w, h;
            // The using block disposes the Bitmap, which releases the file before Excel opens it.
            using (var bmp = new System.Drawing.Bitmap(path))
            {
                // en fazla ~420x360 pt sınırında ölçekle
                double s = Math.Min(420.0 / Math.Max(1, bmp.Width), 360.0 / Math.Max(1, bmp.Height));
                // Pixel sizes are used as points. Example: 1000×500 gives min(0.42, 0.72) = 0.42,
                // so 420×210; 100×50 gives 4.2, clamped to 2.0, so 200×100. Math.Max guards
                // against a zero dimension.
                s = Math.Clamp(s, 0.08, 2.0);
                w = (float)(bmp.Width * s); h = (float)(bmp.Height * s);
            }
            // LinkToFile false and SaveWithDocument true embed the image, so deleting the temp
            // file does not affect it; the picture is placed at the cell's top-left corner.
            dynamic shape = sheet.Shapes.AddPicture(path, Microsoft.Office.Core.MsoTriState.msoFalse,
                Microsoft.Office.Core.MsoTriState.msoTrue, Convert.ToSingle(cell.Left),
                Convert.ToSingle(cell.Top), w, h);
            try { shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue; } catch { }
            var label = UiLang.T("Resim", "Image");
            // A short label is written into the cell under the picture, so the cell itself holds a
            // value.
            SafeSet(cell, label);
            try { StyleSnipCell(cell, SnipKind.Image); } catch { }
            try
            {
                var logPath = Path.Combine(AppPaths.LogsRoot, "viewer.log");
                File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} excel picture {png.Length}b at {sheet.Name}!{address}{Environment.NewLine}");
            }
            catch { }
        }
        finally { try { File.Delete(path); } catch { } }

        return new TableWriteResult
        {
            Sheet = sheet.Name,
            StartAddress = address, EndAddress = address,
            StartRow = cell.Row, StartCol = cell.Column,
            EndRow = cell.Row, EndCol = cell.Column,
            Cells = new List<TableCellLink> { new() { Row = 0, Col = 0, Address = address } }
        };
    }

    /// <summary>Satırları (varsa başlıkla) aktif hücreden itibaren metin olarak yazar.</summary>
    public static void WriteRows(IReadOnlyList<IReadOnlyList<string>> rows, IReadOnlyList<string>? headers = null)
    {
        // Null rows count as none. The width is the larger of the header count and the longest
        // row; shorter rows and headers are padded with "". Example: 2 headers and rows of 3 and 1
        // cells give a 3×3 block.
        var r = rows ?? Array.Empty<IReadOnlyList<string>>();
        int width = headers?.Count ?? 0;
        int cols = Math.Max(width, r.Count == 0 ? 0 : r.Max(x => x.Count));
        // With no headers and no cells, nothing on the sheet is touched.
        if (cols <= 0) return;
        var data = new object[r.Count + (width > 0 ? 1 : 0), cols];
        int offset = 0;
        if (width > 0)
        {
            for (int c = 0; c < cols; c++) data[0, c] = Sanitize(c < headers!.Count ? headers[c] : "");
            offset = 1;
        }
        for (int i = 0; i < r.Count; i++)
        {
            var row = r[i];
            for (int c = 0; c < cols; c++) data[i + offset, c] = Sanitize(c < row.Count ? row[c] : "");
        }
        // Uses StartCell without a window, so the block starts at the active window's cell.
        WriteBlock(data, SnipKind.Table);

        // Başlık satırı kalın
        if (width > 0)
        {
            try
            {
                Excel.Range start = StartCell();
                Excel.Worksheet ws = start.Worksheet;
                dynamic headerRange = ws.Range[start, ws.Cells[start.Row, start.Column + cols - 1]];
                headerRange.Font.Bold = true;
            }
            catch { }
        }
    }

    static void WriteBlock(object[,] data, SnipKind kind)
    {
        var rows = data.GetLength(0);
        var cols = data.GetLength(1);
        Excel.Range start = StartCell();
        Excel.Worksheet sheet = start.Worksheet;
        // The block's end cell is the start offset by rows-1 and cols-1.
        var end = (Excel.Range)sheet.Cells[start.Row + rows - 1, start.Column + cols - 1];
        Excel.Range range = sheet.Range[start, end];
        try
        {
            // Text format is set before the values so strings such as "0012" are not converted to
            // numbers; Value2 takes the whole 2-D array in one call.
            range.NumberFormat = "@"; // metin
            range.Value2 = data;
        }
        catch (COMException)
        {
            // Toplu yazım reddedilirse hücre hücre yaz
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    var cell = (Excel.Range)sheet.Cells[start.Row + r, start.Column + c];
                    SafeSet(cell, Convert.ToString(data[r, c]));
                }
        }
        try { StyleSnipCell(range, kind); } catch { }
    }

    internal static Excel.Range StartCell(Excel.Window? window = null)
    {
        // The sheet is chosen first, and the selected cell is used only when it is on that sheet.
        Excel.Worksheet sheet = WritableSheet(window);
        try
        {
            // Her pencere kendi seçim hücresinde durmalı: Excel'in App.ActiveCell'i en son
            // seçime gider — paylaşılan kitapta snip hep onun hücresine yazardı.
            Excel.Range? cell = null;
            if (window != null) { try { cell = window.ActiveCell; } catch { } }
            if (cell == null) { try { cell = App.ActiveCell; } catch { } }
            if (cell != null && SameSheet(cell.Worksheet, sheet))
                return (Excel.Range)sheet.Cells[cell.Row, cell.Column];
        }
        catch { }
        return (Excel.Range)sheet.Cells[1, 1];
    }

    /// <summary>Snip'ler hiçbir zaman viewer sayfalarına düşmesin: aktif pencerenin sayfasını
    /// kullan; o bir viewer sayfasıysa, kitaptaki ilk normal sayfaya git.</summary>
    static Excel.Worksheet WritableSheet(Excel.Window? window = null)
    {
        Excel.Worksheet? sheet = null;
        // A chart sheet fails the worksheet cast and falls through to App.ActiveSheet.
        if (window != null) { try { sheet = window.ActiveSheet as Excel.Worksheet; } catch { } }
        if (sheet == null) { try { sheet = App.ActiveSheet as Excel.Worksheet; } catch { } }
        if (sheet != null && !IsViewerSheet(sheet.Name)) return sheet;

        Excel.Workbook? wb = null;
        // A window's Parent is its workbook, so the fallback search stays in the window's book
        // when there is one.
        try { if (window?.Parent is Excel.Workbook parent) wb = parent; } catch { }
        wb ??= App.ActiveWorkbook;
        if (wb is not null)
        {
            foreach (Excel.Worksheet ws in wb.Worksheets)
            {
                if (!IsViewerSheet(ws.Name)) return ws;
            }
        }
        // If every worksheet is a viewer sheet, the viewer sheet found first is returned; it
        // throws only when no worksheet was found at all.
        return sheet ?? throw new InvalidOperationException("Yazılacak sayfa yok.");
    }

    /// <summary>
    /// Matches on sheet name (ignoring case) and workbook id, so calling this can run WorkbookId's
    /// property read and caching; any failure counts as a different sheet.
    /// </summary>
    static bool SameSheet(Excel.Worksheet a, Excel.Worksheet b)
    {
        try
        {
            if (ReferenceEquals(a, b)) return true;
            return string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                   && WorkbookId(a.Parent as Excel.Workbook) == WorkbookId(b.Parent as Excel.Workbook);
        }
        catch { return false; }
    }

    /// <summary>
    /// Exact names only, compared ignoring case.
    /// </summary>
    static bool IsViewerSheet(string name) =>
        name.Equals("ProofLink Viewer", StringComparison.OrdinalIgnoreCase)
        || name.Equals("AuditScan Viewer", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Data Engineer Viewer", StringComparison.OrdinalIgnoreCase)
        || name.Equals("DataEngineer Viewer", StringComparison.OrdinalIgnoreCase);

    internal static void SafeSet(Excel.Range cell, string? value)
    {
        var v = Sanitize(value);
        try
        {
            // Text format goes first so the value is stored as typed text.
            cell.NumberFormat = "@"; // kaynak kayıtları sayıya dönüşmesin
            cell.Value2 = v;
        }
        catch (COMException)
        {
            // If the text-format write is refused, a leading apostrophe makes Excel store the
            // value as text.
            try { cell.Value2 = "'" + v; } catch { }
        }
    }

    /// <summary>
    /// Null and empty both give "".
    /// </summary>
    internal static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // NUL characters are removed, and each CR or LF becomes a space, so "a\r\nb" becomes "a
        // b".
        var v = value.Replace("\0", "").Replace("\r", " ").Replace("\n", " ");
        // Truncated below Excel's 32,767-character cell limit.
        if (v.Length > 32_000) v = v[..32_000];
        // A leading =, + or @ gets an apostrophe so Excel keeps the value as text instead of
        // parsing it as a formula.
        if (v.StartsWith('=') || v.StartsWith('+') || v.StartsWith('@')) v = "'" + v;
        return v;
    }

    /// <summary>Seçili alanı (yoksa kullanılan tüm sayfa) tablo olarak oku; boş satırlar atlanır.</summary>
    public static List<List<string>> ReadUsedTable()
    {
        var result = new List<List<string>>();
        Excel.Range used;
        try
        {
            // A multi-cell selection is read as it is; a single selected cell or no range
            // selection means the active sheet's UsedRange.
            var sel = App.Selection as Excel.Range;
            if (sel != null && sel.Cells.Count > 1)
                used = sel;
            else
                used = ((Excel.Worksheet)App.ActiveSheet).UsedRange;
        }
        catch { return result; }

        object value = used.Value2;
        // A multi-cell Value2 is a 1-based object[,], so the loops run from 1; null cells become
        // "".
        if (value is object[,] arr)
        {
            int rows = arr.GetLength(0), cols = arr.GetLength(1);
            for (int r = 1; r <= rows; r++)
            {
                var row = new List<string>();
                for (int c = 1; c <= cols; c++) row.Add(Convert.ToString(arr[r, c]) ?? "");
                // Rows that are entirely blank are dropped, but blank columns are kept.
                if (row.Any(v => !string.IsNullOrWhiteSpace(v))) result.Add(row);
            }
        }
        else if (value is not null)
        {
            // A single non-empty cell gives one row with one value; an empty single cell gives an
            // empty list.
            result.Add(new List<string> { Convert.ToString(value) ?? "" });
        }
        return result;
    }

    /// <summary>İlk sütun etiket, ikinci değer — tek hücre varsa etiket=değer.</summary>
    public static List<(string Label, string Value)> ReadKeyValuePairs()
        => ReadUsedTable().Select(r => (Label: r.ElementAtOrDefault(0) ?? "",
            Value: r.ElementAtOrDefault(1) ?? r.ElementAtOrDefault(0) ?? "")).ToList();

    /// <summary>Toplam onayı: hesaplanan toplamı aktif hücreye yazar + açıklamasını yorum olarak ekler.</summary>
    public static TableWriteResult ApplySumCheck(SumCheckResult sum, Excel.Window? window, out string status)
    {
        Excel.Range cell = WritableCell(window);
        Excel.Worksheet sheet = cell.Worksheet;
        var address = CellRef.ToAddress(cell.Column, cell.Row);
        // The culture affects only the status text: 1234.5 becomes "1.234,50" in tr-TR and
        // "1,234.50" in en-US.
        var culture = UiLang.IsTurkish ? System.Globalization.CultureInfo.GetCultureInfo("tr-TR")
            : System.Globalization.CultureInfo.GetCultureInfo("en-US");
        var number = sum.Computed.ToString("N2", culture);
        // With no parts, nothing is written; the status is the detail text, and the result still
        // points at the cell.
        if (sum.Parts.Count == 0)
        {
            status = sum.Detail;
            return SnipResult(sheet.Name, address, cell);
        }
        cell.Value2 = (double)sum.Computed;
        try { cell.NumberFormat = ExcelValue.AmountFormat; } catch { }
        try { StyleSnipCell(cell, SnipKind.SumCheck); } catch { }
        TryComment(cell, sum.Detail);
        status = UiLang.T("Toplam yazıldı: ", "Total written: ") + number;
        // The passed result is changed in place: IsMatch is set to true and Stated is cleared.
        sum.IsMatch = true; sum.Stated = null;
        return SnipResult(sheet.Name, address, cell);
    }

    static void TryComment(Excel.Range cell, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        try { cell.ClearComments(); } catch { }
        // Blank text is skipped, any existing comment is replaced, and the text is cut to 240
        // characters.
        try { cell.AddComment(text.Length > 240 ? text[..240] : text); } catch { }
    }

    /// <summary>
    /// Unlike WriteSnipValue's result, the single cell link here keeps default Row and Col values.
    /// </summary>
    static TableWriteResult SnipResult(string sheet, string address, Excel.Range cell) => new()
    {
        Sheet = sheet, StartAddress = address, EndAddress = address,
        StartRow = cell.Row, StartCol = cell.Column, EndRow = cell.Row, EndCol = cell.Column,
        Cells = new List<TableCellLink> { new() { Address = address } }
    };

    /// <summary>Snip görünümü: link silinir, düz yazı; bazı türlerde pastel dolgu.</summary>
    public static void StyleSnipCell(Excel.Range cell, SnipKind kind)
    {
        // Can be applied to a multi-cell range, as WriteBlock does; the font and fill setters are
        // not guarded here, and callers wrap the call in try.
        try { cell.Hyperlinks.Delete(); } catch { }
        cell.Font.ColorIndex = Excel.XlColorIndex.xlColorIndexAutomatic;
        cell.Font.Underline = Excel.XlUnderlineStyle.xlUnderlineStyleNone;
        cell.Font.Bold = false;
        if (kind is SnipKind.Exception or SnipKind.SumCheck or SnipKind.LookupChoices or SnipKind.Image)
        {
            // ColorTranslator.ToOle gives the BGR integer that Interior.Color expects; Image takes
            // the default arm.
            cell.Interior.Color = kind switch
            {
                // RGB → OLE BGR: pastel tonlar
                SnipKind.Exception => System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(255, 235, 238)),
                SnipKind.LookupChoices => System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(232, 245, 233)),
                SnipKind.SumCheck => System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(255, 243, 224)),
                _ => System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(237, 231, 246))
            };
        }
        else
        {
            // All other kinds have their fill removed.
            cell.Interior.ColorIndex = Excel.XlColorIndex.xlColorIndexNone;
        }
    }

    /// <summary>«Düz Metne Çevir» — tipli link bu hücrede gerçekten kaldırılır.</summary>
    public static void ClearSnipStyle(Excel.Range cell)
    {
        // Same reset as the default styling path, plus removing the cell's comments.
        try { cell.Hyperlinks.Delete(); } catch { }
        cell.Font.ColorIndex = Excel.XlColorIndex.xlColorIndexAutomatic;
        cell.Font.Underline = Excel.XlUnderlineStyle.xlUnderlineStyleNone;
        cell.Font.Bold = false;
        cell.Interior.ColorIndex = Excel.XlColorIndex.xlColorIndexNone;
        try { cell.ClearComments(); } catch { }
    }

    /// <summary>Excel dialog / busy / edit mode — polling atlansın.</summary>
    public static bool ExcelIsBusy()
    {
        // Only COMException is turned into busy; other exceptions reach the caller.
        try { return !App.Ready; }
        catch (COMException) { return true; }
    }
}
