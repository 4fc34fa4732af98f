/*
 * Writes a TableGrid of parsed cell text into an Excel worksheet and returns where it landed, plus
 * a link from every grid position back to its PDF bounds. Write turns off screen updating, alerts,
 * events and automatic calculation, then unmerges the target block. WriteValues parses each cell
 * into an ExcelValue, writes the block in one Value2 call and keeps the typed grid that every
 * later format and style pass reads. Style then sets fonts, grid lines, widths, heights, merges
 * and borders, and ApplyDataFormats reapplies number and percent formats last. The saved
 * application settings are restored in a finally block.
 */
using Microsoft.Office.Interop.Excel;
using DataEngineer.Core;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace DataEngineer.ExcelAddIn;

/// <summary>Writes parsed tables into the worksheet at the start cell.</summary>
internal static class ExcelTableWriter
{
    /// <summary>
    /// Returns null for a table with no rows or whose rows are all empty arrays. Otherwise it
    /// writes at atRow/atCol when given, else at the window's start cell. Example: a 3-row table
    /// whose longest row has 4 cells, written from B2, covers B2:E4, so EndRow is 4 and EndCol is
    /// 5.
    /// </summary>
    public static TableWriteResult? Write(TableGrid table, int? atRow = null, int? atCol = null, Window? window = null)
    {
        if (table.Rows.Count == 0) return null;
        // The column count is the longest row's length, so shorter rows are padded with empty text
        // when values are parsed.
        int cols = table.Rows.Max(r => r.Length);
        if (cols <= 0) return null;

        Application app = ExcelBridge.App;
        // These defaults match Excel's usual settings, so the finally block restores sensible
        // values even when reading the current ones throws partway.
        bool oldScreen = true, oldAlerts = true, oldEnable = true;
        var oldCalc = XlCalculation.xlCalculationAutomatic;
        try
        {
            oldScreen = app.ScreenUpdating;
            oldAlerts = app.DisplayAlerts;
            oldEnable = app.EnableEvents;
            oldCalc = app.Calculation;
            app.ScreenUpdating = false;
            app.DisplayAlerts = false;
            app.EnableEvents = false;
            // Manual calculation and disabled events stop each of the many COM writes below from
            // triggering recalculation or workbook event handlers.
            app.Calculation = XlCalculation.xlCalculationManual;
        }
        catch
        {
            // Some hosts do not expose these properties while a dialog is open; writing can still proceed.
        }

        try
        {
            Range start = ExcelBridge.StartCell(window);
            Worksheet sheet = start.Worksheet;
            // Explicit coordinates override the start cell's position, but the worksheet always
            // comes from the start cell.
            int startRow = atRow ?? start.Row;
            int startCol = atCol ?? start.Column;

            // Remove earlier merges in the target area before writing.
            Range first = sheet.Cells[startRow, startCol];
            // The first cell's own merge area is unmerged separately, since it may extend beyond
            // the target block.
            try { first.MergeArea.UnMerge(); } catch { }
            Range last = sheet.Cells[startRow + table.Rows.Count - 1, startCol + cols - 1];
            Range cleanupRange = sheet.Range[first, last];
            try { cleanupRange.UnMerge(); } catch { }

            // typed holds the parsed value of every position, indexed [row, col] from the start
            // cell, and is shared by the value write, the styling and both format passes.
            var typed = new ExcelValue[table.Rows.Count, cols];
            WriteValues(sheet, first, table, cols, typed);
            try
            {
                // %TEMP% varyabilidik (Windows Store Excel) için kullanıcı profilindeki günlük dosyasını da kullan.
                string log = Path.Combine(AppPaths.LogsRoot, "viewer.log");
                // Logging is best-effort; a log write that throws is swallowed and the write
                // continues.
                File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss") +
                    $" excel write {table.Rows.Count}x{cols} at {sheet.Name}!{CellRef.ToAddress(startCol, startRow)}{Environment.NewLine}");
            }
            catch { }
            // Styling and the second format pass each sit in their own catch, so values already
            // written stay even if formatting throws.
            try { Style(cleanupRange, table, cols, typed); } catch { }
            // Second pass: reapply number/percent formats after styling.
            try { ApplyDataFormats(sheet, first, table, typed, cols); } catch { }

            // One link is made for every grid position, including positions covered by a merge,
            // mapping each Excel address to PDF page bounds.
            var cells = new List<TableCellLink>();
            for (int r = 0; r < table.Rows.Count; r++)
                for (int c = 0; c < cols; c++)
                {
                    var pdfCell = ResolveCellBounds(table, r, c, cols);
                    // A cell style's ColSpan widens the link's bounds by uniting the bounds of the
                    // covered neighbours; a missing style or a span below 1 counts as 1.
                    int span = r < table.CellStyles.Count && c < table.CellStyles[r].Length
                        ? Math.Max(1, table.CellStyles[r][c].ColSpan) : 1;
                    if (span > 1 && r < table.CellBounds.Count)
                    {
                        // The union stops at the last recorded bound in the row, so a span
                        // reaching past it keeps only the bounds gathered so far.
                        for (int k = 1; k < span && c + k < table.CellBounds[r].Length; k++)
                            pdfCell = pdfCell.Union(ResolveCellBounds(table, r, c + k, cols));
                    }
                    cells.Add(new TableCellLink
                    {
                        Row = r, Col = c, Page = table.Page,
                        Address = CellRef.ToAddress(startCol + c, startRow + r),
                        Bounds = pdfCell,
                    });
                }
            return new TableWriteResult
            {
                Sheet = sheet.Name,
                StartAddress = CellRef.ToAddress(startCol, startRow),
                EndAddress = CellRef.ToAddress(startCol + cols - 1, startRow + table.Rows.Count - 1),
                StartRow = startRow, StartCol = startCol,
                EndRow = startRow + table.Rows.Count - 1, EndCol = startCol + cols - 1,
                Cells = cells,
            };
        }
        finally
        {
            // Settings are restored in reverse order of suspension, each in its own Try so one
            // failing COM write does not stop the others.
            Try(() => app.Calculation = oldCalc);
            Try(() => app.EnableEvents = oldEnable);
            Try(() => app.DisplayAlerts = oldAlerts);
            Try(() => app.ScreenUpdating = oldScreen);
        }
    }

    /// <summary>PDF bounds of a cell, falling back to an even slice of the table bounds.</summary>
    private static PdfRect ResolveCellBounds(TableGrid table, int r, int c, int cols)
    {
        PdfRect br;
        // Recorded bounds are used when present. The code falls back to an even slice when the
        // entry is missing, when either side is under 2 units, or when the bounds cover nearly the
        // whole table.
        if (r >= table.CellBounds.Count || c >= table.CellBounds[r].Length)
            br = SliceFallback(table, r, c, cols);
        else
            br = table.CellBounds[r][c];
        if (br.Width < 2 || br.Height < 2 || IsFullTableBounds(br, table.Bounds))
            br = SliceFallback(table, r, c, cols);
        return br;
    }

    /// <summary>
    /// Bounds count as full-table when they cover at least 82% of both the table's width and
    /// height. Example: in a 100x50 table a 90x45 cell is rejected, while a 90x20 cell is kept. A
    /// table under 8 units on either side never rejects.
    /// </summary>
    private static bool IsFullTableBounds(PdfRect bounds, PdfRect table)
    {
        // Reject slightly larger collector strips too; they would draw column/row guides across the full PDF.
        if (table.Width < 8 || table.Height < 8) return false;
        return bounds.Width >= table.Width * 0.82 && bounds.Height >= table.Height * 0.82;
    }

    private static PdfRect SliceFallback(TableGrid table, int r, int c, int cols)
    {
        // The table bounds are split into an even grid and slice (r, c) is returned, counting rows
        // down from the top edge because Y grows upward. Example: bounds X=0, Y=0, W=300, H=100
        // with 3 columns and 4 rows give cell (1,2) X=200, Y=100-2*25=50, W=100, H=25. Width and
        // height are floored at 4 and 6.
        cols = Math.Max(1, cols);
        int nRows = Math.Max(1, table.Rows.Count);
        double colW = table.Bounds.Width / cols;
        double rowH = table.Bounds.Height / nRows;
        double top = table.Bounds.Y + table.Bounds.Height;
        return new PdfRect
        {
            X = table.Bounds.X + c * colW,
            Y = top - (r + 1) * rowH,
            Width = Math.Max(4, colW),
            Height = Math.Max(6, rowH),
        };
    }

    private static void WriteValues(Worksheet sheet, Range start, TableGrid table, int cols, ExcelValue[,] typed)
    {
        // Parses every cell into typed and data, writes the block, then runs the first format pass
        // and the text restore. Style, called later by Write, builds on these values.
        int nRows = table.Rows.Count;
        var data = new object?[nRows, cols];
        for (int r = 0; r < nRows; r++)
        {
            // Rows without a style entry are treated as data rows.
            var kind = r < table.RowStyles.Count ? table.RowStyles[r].Kind : TableRowKind.Data;
            var rowCells = table.Rows[r];
            for (int c = 0; c < cols; c++)
            {
                // Missing cells in short rows parse as empty text.
                var text = c < rowCells.Length ? rowCells[c] : "";
                var parseOpts = OptionsFor(table, kind, c);
                var cell = ExcelValue.Parse(text, parseOpts);
                typed[r, c] = cell;
                data[r, c] = cell.ComValue;
            }
        }

        // Array Value2 (tek COM çağrısı; Excel store tipini sütun bazında çıkarır). ExcelValue sınıflandırması zaten bunu doğruluyor.
        Range end = sheet.Cells[start.Row + nRows - 1, start.Column + cols - 1];
        var block = sheet.Range[start, end];
        // If the single block write throws, each row is written on its own, so one bad value loses
        // only its own row.
        try
        {
            block.Value2 = data;
        }
        catch (Exception)
        {
            // Bir hücre özellikle sert → satır bazında yaz, patlaması hepsini silmesin.
            for (int r = 0; r < nRows; r++)
            {
                Range rowStart = sheet.Cells[start.Row + r, start.Column];
                Range rowEnd = sheet.Cells[start.Row + r, start.Column + cols - 1];
                var rowData = new object?[1, cols];
                for (int c = 0; c < cols; c++) rowData[0, c] = data[r, c];
                Try(() => sheet.Range[rowStart, rowEnd].Value2 = rowData);
            }
        }
        // Formats are applied after the values are stored. RestoreTextInNumberColumns must run
        // after ApplyFormats, because the per-cell formats would otherwise replace its text
        // format. It sets the text format before rewriting the value, so that the value is stored
        // as text.
        ApplyFormats(sheet, start, table, typed, cols);
        RestoreTextInNumberColumns(sheet, start, typed, cols);
    }

    private static ExcelParseOptions OptionsFor(TableGrid table, TableRowKind kind, int col)
    {
        // Title rows and the first column always parse as text, and header rows use the header
        // options. Cloud tables keep dashes and skip the note-column check. Any other column
        // detected as a note column uses the NoteColumn options, and the rest accept amounts,
        // percentages and plain integers.
        if (kind == TableRowKind.Title || col == 0) return ExcelParseOptions.TextOnly;
        if (kind == TableRowKind.Header) return ExcelParseOptions.Header;
        // PDF'te sayı gibi görünen ama not/referans sütunu olan değerler
        // (Satılmak Üzere Sınıflandırılan Dipnot 24, 38, 16/22) sayı sayılmaz.
        if (table.FromCloud)
            return new ExcelParseOptions
            {
                AllowAmount = true,
                AllowPercent = true,
                AllowPlainInteger = true,
                KeepDash = true,
            };
        if (IsNoteColumn(table, col)) return ExcelParseOptions.NoteColumn;
        return new ExcelParseOptions
        {
            AllowAmount = true,
            AllowPercent = true,
            AllowPlainInteger = true,
        };
    }

    private static bool IsAmountColumn(TableGrid table, int col)
    {
        // A column is amount-like when flagged in NumericColumns, or when at least a quarter of
        // its non-empty cells look like values or zero placeholders, with at least one such cell.
        // Example: 8 non-empty cells need 2 hits, and 2 non-empty cells need 1.
        if (col < table.NumericColumns.Count && table.NumericColumns[col]) return true;
        int hits = 0, nonEmpty = 0;
        foreach (var row in table.Rows)
        {
            string t = col < row.Length ? row[col] : "";
            if (string.IsNullOrWhiteSpace(t)) continue;
            nonEmpty++;
            if (TableDetector.LooksValue(t) || ExcelValue.IsZeroPlaceholder(t)) hits++;
        }
        return nonEmpty > 0 && hits >= Math.Max(1, nonEmpty * 0.25);
    }

    private static bool IsNoteColumn(TableGrid table, int col)
    {
        // The first column and amount columns are never note columns. Otherwise a column needs at
        // least 3 note-like cells making up 35% of its non-empty cells. Example: 10 non-empty
        // cells need 4 hits, since 3 is below 3.5.
        if (col <= 0 || IsAmountColumn(table, col)) return false;
        int hits = 0, nonEmpty = 0;
        foreach (var row in table.Rows)
        {
            string t = col < row.Length ? row[col] : "";
            if (string.IsNullOrWhiteSpace(t)) continue;
            nonEmpty++;
            if (TableDetector.LooksDipnot(t)) hits++;
        }
        return hits >= 3 && hits >= Math.Max(1, nonEmpty * 0.35);
    }

    private static void ApplyFormats(Worksheet sheet, Range start, TableGrid table, ExcelValue[,] typed, int cols)
    {
        // First sets one format per column from its dominant kind below the header rows. Percent
        // and date columns get fixed formats, number columns are skipped, and any other kind gets
        // the text format. Every non-empty cell then gets its own parsed format, which overrides
        // the column format for that cell.
        int rows = typed.GetLength(0);
        int headerCount = Math.Max(0, table.HeaderRowCount);
        for (int c = 0; c < cols; c++)
        {
            var kind = DominantKind(typed, c, headerCount);
            string? fmt = kind switch
            {
                ExcelValueKind.Percent => "0.00%",
                ExcelValueKind.Date => "dd.mm.yyyy",
                ExcelValueKind.Number => null,
                _ => "@",
            };
            if (fmt != null)
            {
                // Date formats cover the header rows too, while other formats start below them. If
                // the header rows fill the whole table, the range starts at the first row instead.
                int top = kind == ExcelValueKind.Date ? start.Row : start.Row + headerCount;
                if (top > start.Row + rows - 1) top = start.Row;
                Try(() => ApplyNumberFormat(sheet.Range[sheet.Cells[top, start.Column + c], sheet.Cells[start.Row + rows - 1, start.Column + c]], fmt));
            }
        }
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                var cell = typed[r, c];
                if (cell.Kind == ExcelValueKind.Empty) continue;
                Try(() => ApplyNumberFormat(sheet.Cells[start.Row + r, start.Column + c], cell.Format));
            }
    }

    private static void ApplyDataFormats(Worksheet sheet, Range start, TableGrid table, ExcelValue[,] typed, int cols)
    {
        // Reapplies only number and percent formats, skipping header rows, after Style has merged
        // blocks and assigned them their left cell's format.
        int rows = typed.GetLength(0);
        int headerRows = Math.Max(0, table.HeaderRowCount);
        for (int r = headerRows; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                var cell = typed[r, c];
                if (cell.Kind is not (ExcelValueKind.Number or ExcelValueKind.Percent)) continue;
                Try(() => ApplyNumberFormat(sheet.Cells[start.Row + r, start.Column + c], cell.Format));
            }
        }
    }

    /// <summary>In columns that are mostly numbers, the remaining non-typed cells are rewritten as text.</summary>
    private static void RestoreTextInNumberColumns(Worksheet sheet, Range start, ExcelValue[,] typed, int cols)
    {
        // Only columns whose dominant kind is Number, counted over all rows including headers, are
        // touched. In them, every cell that is not a number, date or percent, empty ones included,
        // is set to the text format and written again.
        int rows = typed.GetLength(0);
        for (int c = 0; c < cols; c++)
        {
            var dominant = DominantKind(typed, c, 0);
            // Numbers, dates and percentages keep their typed values.
            if (dominant == ExcelValueKind.Number)
                for (int r = 0; r < rows; r++)
                {
                    var cell = typed[r, c];
                    if (cell.Kind is ExcelValueKind.Number or ExcelValueKind.Date or ExcelValueKind.Percent) continue;
                    var excel = sheet.Cells[start.Row + r, start.Column + c];
                    Try(() =>
                    {
                        excel.NumberFormat = "@";
                        excel.Value2 = cell.ComValue;
                    });
                }
        }
    }

    private static ExcelValueKind DominantKind(ExcelValue[,] typed, int col, int headerRows)
    {
        // Non-empty kinds are counted from headerRows down, and the most frequent kind is
        // returned; an all-empty column returns Text. Example: 3 numbers and 3 texts return
        // Number. A kind outside the four listed is returned only when it alone holds the top
        // count.
        var counts = new Dictionary<ExcelValueKind, int>();
        int rows = typed.GetLength(0), start = Math.Max(0, headerRows);
        for (int r = start; r < rows; r++)
        {
            var k = typed[r, col].Kind;
            if (k == ExcelValueKind.Empty) continue;
            counts[k] = counts.GetValueOrDefault(k) + 1;
        }
        if (counts.Count == 0) return ExcelValueKind.Text;
        // On a tie, numbers win over dates, percentages and text.
        int max = counts.Values.Max();
        foreach (var k in new[] { ExcelValueKind.Number, ExcelValueKind.Date, ExcelValueKind.Percent, ExcelValueKind.Text })
            if (counts.GetValueOrDefault(k) == max) return k;
        return counts.MaxBy(p => p.Value).Key;
    }

    private static void Style(Range range, TableGrid table, int cols, ExcelValue[,] typed)
    {
        // Applies a uniform base look to the whole range, then column widths, then a per-cell
        // pass. A final per-row pass then reapplies wrap, alignment, height and thick row borders
        // over the whole row.
        Worksheet sheet = range.Worksheet;
        int startRow = range.Row, startCol = range.Column;
        int rows = table.Rows.Count;

        // Fast base pass first; merges are applied in the per-cell pass.
        Try(() =>
        {
            range.Font.Name = "Calibri";
            range.Font.Size = 9;
            var ink = ToOle(Color.FromArgb(0x21, 0x25, 0x29).ToArgb());
            range.Font.Color = ink;
            range.Font.Bold = false;
            range.Interior.Color = ToOle(Color.White.ToArgb());
            range.WrapText = false;
            range.VerticalAlignment = XlVAlign.xlVAlignCenter;
            range.Borders.LineStyle = XlLineStyle.xlLineStyleNone;
            ApplyGrid(range);
        });

        for (int c = 0; c < cols; c++)
            Try(() => { sheet.Columns[startCol + c].ColumnWidth = ColumnWidthFor(table, c, cols); });

        // covered marks positions inside a merge that started at an earlier cell, so they are not
        // styled or merged again as start cells.
        var covered = new bool[rows, cols];
        for (int r = 0; r < rows; r++)
        {
            var kind = r < table.RowStyles.Count ? table.RowStyles[r].Kind : TableRowKind.Data;
            var rowStyle = r < table.RowStyles.Count ? table.RowStyles[r] : new TableRowStyle();

            Try(() => sheet.Rows[startRow + r].RowHeight = PdfRowHeight(table, r, kind));
            // Rows without cell styles get only a height here and no per-cell styling.
            if (r >= table.CellStyles.Count) continue;

            for (int c = 0; c < cols && c < table.CellStyles[r].Length; c++)
            {
                if (covered[r, c]) continue;
                var cs = table.CellStyles[r][c];
                // Spans are clamped to the table edge, so a ColSpan of 5 at column 3 of a 6-column
                // table becomes 3.
                int span = Math.Clamp(Math.Max(1, cs.ColSpan), 1, cols - c);
                int rowSpan = Math.Clamp(Math.Max(1, cs.RowSpan), 1, rows - r);
                if (!table.FromCloud && kind == TableRowKind.Title)
                {
                    // A title with only its first cell filled spans the whole table width.
                    bool onlyTitleCell = table.Rows[r].Skip(1).All(string.IsNullOrWhiteSpace);
                    // Example: a non-cloud title row with text only in its first cell spans all
                    // columns from column 0; every other cell uses its own clamped ColSpan.
                    span = c == 0 && onlyTitleCell ? cols : Math.Clamp(Math.Max(1, cs.ColSpan), 1, cols - c);
                }
                else if (!table.FromCloud && kind == TableRowKind.Header)
                {
                    // Left cell plus empty spans makes a wide banner. Non-empty split headers (Satılan) keep their own widths.
                    bool sparseBanner = table.Rows[r].Count(v => !string.IsNullOrWhiteSpace(v)) <= 4;
                    int bannerRun = sparseBanner ? HeaderRun(table, r, c, cols) : 1;
                    // Header rows with at most four filled cells may widen a cell to its banner
                    // run, and the larger of ColSpan and that run wins.
                    span = Math.Clamp(Math.Max(Math.Max(1, cs.ColSpan), bannerRun), 1, cols - c);
                }
                // Non-title spans shrink to 1 when they would cover a number or percent.
                if (kind != TableRowKind.Title) span = SafeMergeSpan(typed, r, c, span);
                Range? cell = null;
                // Excel COM may fail to resolve the range; such a cell is skipped.
                Try(() =>
                {
                    cell = span > 1 || rowSpan > 1
                        ? sheet.Range[sheet.Cells[startRow + r, startCol + c], sheet.Cells[startRow + r + rowSpan - 1, startCol + c + span - 1]]
                        : sheet.Cells[startRow + r, startCol + c];
                });
                if (cell is null) continue;
                // The merged block takes its left cell's format and is centered; every covered
                // position is then marked.
                if (span > 1 || rowSpan > 1)
                {
                    Try(() => cell.Merge());
                    Try(() => cell.NumberFormat = typed[r, c].Format);
                    Try(() => cell.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                    Try(() => cell.VerticalAlignment = XlVAlign.xlVAlignCenter);
                    for (int k = 0; k < rowSpan; k++)
                        for (int j = 0; j < span; j++) covered[r + k, c + j] = true;
                }
                var val = typed[r, c];

                // Explicit style colors override the base white fill and ink color.
                if (cs.BackArgb is int back) Try(() => cell.Interior.Color = ToOle(back));
                if (cs.ForeArgb is int fore) Try(() => cell.Font.Color = ToOle(fore));
                if (cs.Bold || kind is TableRowKind.Header or TableRowKind.Total or TableRowKind.Title)
                    Try(() => cell.Font.Bold = true);

                // Header and title cells are centered and wrapped; dense header rows sit at the bottom.
                if (kind is TableRowKind.Header or TableRowKind.Title)
                {
                    Try(() => cell.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                    int filledInRow = table.Rows[r].Count(v => !string.IsNullOrWhiteSpace(v));
                    Try(() => cell.VerticalAlignment = filledInRow >= 4 ? XlVAlign.xlVAlignBottom : XlVAlign.xlVAlignCenter);
                    Try(() => cell.WrapText = true);
                }
                else if (span == 1 && val.RightAlign)
                    Try(() => cell.HorizontalAlignment = XlHAlign.xlHAlignRight);
                else if (span == 1) Try(() => cell.HorizontalAlignment = XlHAlign.xlHAlignLeft);

                // Indent is clamped to the range 1–6 and only applies to first-column data cells.
                if (c == 0 && kind == TableRowKind.Data && cs.Indent > 0) Try(() => cell.IndentLevel = Math.Clamp(cs.Indent, 1, 6));
                // First-column data cells always wrap; other data and total cells wrap only when
                // they hold a line break or exceed 28 characters.
                if (c == 0 && kind == TableRowKind.Data) Try(() => cell.WrapText = true);
                else if (kind is TableRowKind.Data or TableRowKind.Total)
                {
                    string txt = c < table.Rows[r].Length ? (table.Rows[r][c] ?? "") : "";
                    if (txt.Contains('\n') || txt.Length > 28) Try(() => cell.WrapText = true);
                }

                // An explicit cell border wins; otherwise a thick row edge is drawn on the cell in
                // a fixed accent color.
                int? top = cs.BorderTop ?? (rowStyle.ThickTop ? Color.FromArgb(0x2F, 0x54, 0x96).ToArgb() : null);
                int? bottom = cs.BorderBottom ?? (rowStyle.ThickBottom ? Color.FromArgb(0x2F, 0x54, 0x96).ToArgb() : null);
                ApplyBorder(cell, XlBordersIndex.xlEdgeTop, top);
                ApplyBorder(cell, XlBordersIndex.xlEdgeBottom, bottom);
                ApplyBorder(cell, XlBordersIndex.xlEdgeLeft, cs.BorderLeft);
                ApplyBorder(cell, XlBordersIndex.xlEdgeRight, cs.BorderRight);
            }
        }

        // This pass runs after the merges and resets wrap and alignment for whole rows. Header and
        // title rows are centered and wrapped. Other rows wrap only if some cell has a line break
        // or exceeds 32 characters, which can turn off wrapping set in the per-cell pass.
        for (int r = 0; r < rows; r++)
        {
            var kind = r < table.RowStyles.Count ? table.RowStyles[r].Kind : TableRowKind.Data;
            var rowStyle = r < table.RowStyles.Count ? table.RowStyles[r] : new TableRowStyle();
            var rowRange = sheet.Range[sheet.Cells[startRow + r, startCol], sheet.Cells[startRow + r, startCol + cols - 1]];
            if (kind is TableRowKind.Header or TableRowKind.Title)
            {
                int filled = r < table.Rows.Count ? table.Rows[r].Count(v => !string.IsNullOrWhiteSpace(v)) : 0;
                Try(() => rowRange.WrapText = true);
                Try(() => rowRange.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                Try(() => rowRange.VerticalAlignment = kind == TableRowKind.Header && filled >= 4 ? XlVAlign.xlVAlignBottom : XlVAlign.xlVAlignCenter);
            }
            else
            {
                bool hasWrap = r < table.Rows.Count && table.Rows[r].Any(v => (v ?? "").Contains('\n') || (v ?? "").Length > 32);
                Try(() => rowRange.WrapText = hasWrap);
            }
            Try(() => rowRange.RowHeight = PdfRowHeight(table, r, kind));

            // Thick row edges are redrawn across the whole row in the ink color, replacing the top
            // or bottom edge colors drawn on each cell.
            if (rowStyle.ThickTop) ApplyBorder(rowRange, XlBordersIndex.xlEdgeTop, Color.FromArgb(0x21, 0x25, 0x29).ToArgb());
            if (rowStyle.ThickBottom) ApplyBorder(rowRange, XlBordersIndex.xlEdgeBottom, Color.FromArgb(0x21, 0x25, 0x29).ToArgb());
        }
    }

    private static double ColumnWidthFor(TableGrid table, int col, int cols)
    {
        // The column's width share is scaled to 128 width units, with an even share when absent.
        // First columns and wide text columns then grow to 28–48 from their longest line, amount
        // columns to 13–20, and note-labelled columns are held to 6–10. Example: a share of 0.1
        // gives 12.8; an amount column whose longest entry is 10 characters gets max(12.8,
        // clamp(12.5, 13, 20)) = 13.
        double width = (col < table.ColumnWidthShare.Count ? table.ColumnWidthShare[col] : 1.0 / Math.Max(1, cols)) * 128.0;
        bool amount = IsAmountColumn(table, col);
        int mostText = 0;
        foreach (var row in table.Rows)
        {
            string cell = col < row.Length ? (row[col] ?? "") : "";
            foreach (var part in cell.Split('\n'))
                mostText = Math.Max(mostText, part.Trim().Length);
        }
        // PDF column-slice shares can collapse fixed report columns to one tiny width for every table.
        // Only real headers/notes may use all page width; ordinary numeric data keeps a compact fixed width.
        if (col == 0 || (!amount && mostText >= 18)) width = Math.Max(width, Math.Clamp(mostText * 0.95 + 4, 28, 48));
        else if (amount) width = Math.Max(width, Math.Clamp(mostText * 0.85 + 4, 13, 20));
        else if (IsDipnotColumn(table, col) && !amount) width = Math.Clamp(width, 6, 10);
        return Math.Clamp(width, amount ? 13 : 8, 52);
    }

    private static double PdfRowHeight(TableGrid table, int row, TableRowKind kind)
    {
        // The estimate is text-based and chosen by row kind.
        double best = kind switch
        {
            TableRowKind.Header => HeaderRowHeight(table, row),
            TableRowKind.Title => TitleRowHeight(table, row),
            _ => DataRowHeight(table, row),
        };
        // Rows whose PDF cells are at least 8pt tall grow towards the PDF height, within 14–72pt.
        if (row < table.CellBounds.Count && table.CellBounds[row].Length > 0)
        {
            // Example: a tallest PDF cell of 30 raises the height to at least 28.5, and one of 100
            // is capped at 72.
            double pdfH = table.CellBounds[row].Max(b => b.Height);
            if (pdfH >= 8)
                best = Math.Max(best, Math.Clamp(pdfH * 0.95, 14, 72));
        }
        return best;
    }

    private static double DataRowHeight(TableGrid table, int row)
    {
        // Lines are counted from the first cell, at least 2 if it exceeds 42 characters, and from
        // the cell with the most line breaks. Single-line rows get 16, others 14 plus 12 per line,
        // clamped to 28–48. Example: 3 lines give 50, clamped to 48.
        if (row >= table.Rows.Count) return 16.0;
        string first = table.Rows[row].ElementAtOrDefault(0) ?? "";
        int lines = Math.Max(1, first.Split('\n').Length);
        if (first.Length > 42) lines = Math.Max(lines, 2);
        if (table.Rows[row].Any(v => (v ?? "").Contains('\n')))
            lines = Math.Max(lines, table.Rows[row].Max(v => Math.Max(1, (v ?? "").Split('\n').Length)));
        return lines >= 2 ? Math.Clamp(14 + lines * 12, 28, 48) : 16.0;
    }

    private static bool IsDipnotColumn(TableGrid table, int col)
    {
        if (col <= 0) return false;
        // Only header rows among the first eight rows are checked, matching the header text
        // case-insensitively.
        for (int i = 0; i < Math.Min(8, table.Rows.Count); i++)
        {
            var kind = i < table.RowStyles.Count ? table.RowStyles[i].Kind : TableRowKind.Data;
            if (kind != TableRowKind.Header) continue;
            string t = col < table.Rows[i].Length ? (table.Rows[i][col] ?? "") : "";
            if (Regex.IsMatch(t, "dipnot|referans", RegexOptions.IgnoreCase)) return true;
        }
        return false;
    }

    private static int HeaderRun(TableGrid table, int row, int col, int cols)
    {
        // Counts how far a header label may extend right over empty cells, stopping at the first
        // filled cell, the row end or maxSpan. Example: a 22-character non-group label in column 2
        // of a 10-column row with columns 3–9 empty gets 4, and a 24-character label gets 8.
        if (row >= table.Rows.Count || col >= table.Rows[row].Length) return 1;
        string label = table.Rows[row][col];
        if (string.IsNullOrWhiteSpace(label)) return 1;
        if (table.Rows[row].Count(v => !string.IsNullOrWhiteSpace(v)) >= 4) return 1;
        bool spanning = LooksGroupHeader(label);
        if (!spanning && label.Length < 22) return 1;
        int span = 1;
        // Banner headers must reach every column to the right of the label. Medium labels ("Kamu Ortaklığı")
        // stay capped at 4 to avoid swallowing the next column's own banner.
        int maxSpan = spanning || label.Length >= 24 ? cols - col : label.Length >= 18 ? Math.Min(4, cols - col) : 1;
        for (int k = col + 1; k < cols && k < table.Rows[row].Length && span < maxSpan; k++, span++)
            if (!string.IsNullOrWhiteSpace(table.Rows[row][k])) break;
        return span;
    }

    /// <summary>
    /// Line breaks become spaces so that phrases split across lines still match the
    /// case-insensitive pattern.
    /// </summary>
    private static bool LooksGroupHeader(string text) => Regex.IsMatch(
        (text ?? "").Replace('\n', ' '),
        @"ba[gğı]ims[iı]z\s*denetim|kapsaml[ıi]|birikmi[sş]\s*kar|denetimden\s*ge[cç]mi[sş]|s[ıi]n[ıi]fland[ıi]r|tan[ıi]mlanm[ıi][sş]\s*fayda|nakit\s*ak[ıi][sş]|çevrim\s*fark",
        RegexOptions.IgnoreCase);

    private static double TitleRowHeight(TableGrid table, int row)
    {
        if (row >= table.Rows.Count) return 20.0;
        // Non-empty cells are joined with spaces. Over 70 characters gives 36, over 36 characters
        // or a line break gives 28, and anything else gives 20.
        var text = string.Join(" ", table.Rows[row].Where(v => !string.IsNullOrWhiteSpace(v)));
        if (text.Length > 70) return 36.0;
        if (text.Length > 36 || text.Contains('\n')) return 28.0;
        return 20.0;
    }

    private static int SafeMergeSpan(ExcelValue[,] typed, int row, int col, int span)
    {
        if (span <= 1) return 1;
        int cols = typed.GetLength(1);
        // Example: a span of 3 starting at column 1 is cut to 1 if column 2 or 3 holds a number or
        // percent; positions past the table edge are not checked.
        for (int k = 1; k < span && col + k < cols; k++)
        {
            // Excel MergeCells keeps only the left value/style. Do not hide a number/percent value behind a text banner.
            var kind = typed[row, col + k].Kind;
            if (kind is ExcelValueKind.Number or ExcelValueKind.Percent) return 1;
        }
        return span;
    }

    private static double HeaderRowHeight(TableGrid table, int row)
    {
        if (row >= table.Rows.Count) return 22.0;
        // Uses the most lines in any cell and the longest cell text with breaks removed. Example:
        // 2 lines and 30 characters give 16+22=38, and 4 lines give 14+48=62.
        int lines = table.Rows[row].Max(v => Math.Max(1, (v ?? "").Split('\n').Length));
        int longest = table.Rows[row].Max(v => (v ?? "").Replace("\n", "").Length);
        if (lines >= 4 || longest > 48) return Math.Clamp(14 + lines * 12, 36, 64);
        if (lines >= 2 || longest > 22) return Math.Clamp(16 + lines * 11, 28, 48);
        return 22.0;
    }

    private static void ApplyGrid(Range range)
    {
        // Thin continuous lines in the grid color are drawn on all outer and inner edges, each
        // edge in its own catch so one failing edge does not stop the rest.
        int grid = ColorTranslator.ToOle(Color.FromArgb(0xBD, 0xBD, 0xBD));
        foreach (var b in new[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom,
                                  XlBordersIndex.xlEdgeRight, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical })
            try { var bd = range.Borders[b]; bd.LineStyle = XlLineStyle.xlContinuous; bd.Weight = XlBorderWeight.xlThin; bd.Color = grid; }
            catch { }
    }

    private static void ApplyBorder(Range cell, XlBordersIndex edge, int? argb)
    {
        // A null color leaves the edge untouched.
        if (argb is not int color) return;
        Try(() =>
        {
            var b = cell.Borders[edge];
            b.LineStyle = XlLineStyle.xlContinuous;
            b.Weight = XlBorderWeight.xlThin;
            b.Color = ToOle(color);
        });
    }

    /// <summary>Excel native color: BGR ordering (Windows COM OLE_COLOR), alpha dropped.</summary>
    private static int ToOle(int argb)
    {
        var c = Color.FromArgb(argb);
        // Alpha is forced to 255 before translation, so an ARGB value with any alpha maps to the
        // same RGB color.
        return ColorTranslator.ToOle(Color.FromArgb(255, c.R, c.G, c.B));
    }

    private static void ApplyNumberFormat(Range range, string format)
    {
        try { range.NumberFormat = format; }
        catch
        {
            // One stale Excel grid proxy must not leave the whole writer transaction half-formatted.
            if (format == ExcelValue.AmountFormat) Try(() => { range.NumberFormat = ExcelValue.AmountFormat; });
        }
    }

    private static void Try(Action action)
    {
        // Every exception is swallowed, which makes each COM property write independent of the
        // others.
        try { action(); } catch { /* Excel itself is the validation boundary; fallbacks are not a license to crash. */ }
    }
}
