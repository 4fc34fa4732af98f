/*
 * Reads a worksheet's used range into a text grid for LedgerSheet, and writes invoice-match
 * results back onto the sheet one row at a time. Write finds the target sheet and turns off
 * events, screen updating and automatic calculation. It then makes sure a reference column exists
 * and, for each fill, writes the mapped field values, the TL and difference formulas, the result
 * text and the reference label. It then either records snip links to the invoice's page regions in
 * the session or removes them. The session is saved once after all rows, and the Excel settings
 * are restored in a finally block. WriteManualReference uses the same reference-column path for
 * one selected cell.
 */
using System.Globalization;
using DataEngineer.Core;

namespace DataEngineer.ExcelAddIn;

/// <summary>Reads and writes the invoice-matching worksheet in Excel.</summary>
internal static class ExcelLedgerWriter
{
    /// <summary>
    /// The active sheet is always read here, because no name is passed and the active-sheet
    /// fallback is on; headerExcelRow is passed unchanged to LedgerSheet.FromGrid.
    /// </summary>
    public static LedgerSheet? ReadSheet(int? headerExcelRow = null)
        => ReadNamedSheet(null, headerExcelRow, allowActiveFallback: true);

    /// <summary>
    /// A named sheet that cannot be found gives null rather than the active sheet, but a blank name
    /// still reads the active sheet (see the check below).
    /// </summary>
    public static LedgerSheet? ReadNamedSheet(string? sheetName, int? headerExcelRow = null)
        => ReadNamedSheet(sheetName, headerExcelRow, allowActiveFallback: false);

    private static LedgerSheet? ReadNamedSheet(string? sheetName, int? headerExcelRow, bool allowActiveFallback)
    {
        var app = ExcelBridge.App;
        Microsoft.Office.Interop.Excel.Worksheet? sheet = null;
        if (!string.IsNullOrWhiteSpace(sheetName))
            sheet = ExcelBridge.FindWorksheet(sheetName, null);
        // The active sheet is used when fallback is allowed or when no name was given, so a failed
        // named lookup from the public ReadNamedSheet ends in the null return below.
        if (sheet == null && (allowActiveFallback || string.IsNullOrWhiteSpace(sheetName)))
        {
            try { sheet = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet; } catch { /* ignore */ }
        }

        if (sheet == null) return null;

        Microsoft.Office.Interop.Excel.Range used;
        // Any exception while reading UsedRange yields null, the same result as a missing sheet,
        // so callers must handle null.
        try { used = sheet.UsedRange; }
        catch { return null; }

        // These record where the used range begins, so grid index 0 maps back to real Excel
        // coordinates; a used range starting at C5 gives startRow 5 and startCol 3.
        var startRow = used.Row;
        var startCol = used.Column;
        var value = used.Value2;
        var grid = new List<List<string>>();
        // Value2 returns a 1-based two-dimensional array for a multi-cell range and a single
        // scalar for a one-cell range, which is why both shapes are handled and the loops start at
        // 1.
        var raw = value as object[,];
        if (raw != null)
        {
            for (var r = 1; r <= raw.GetLength(0); r++)
            {
                var line = new List<string>();
                for (var c = 1; c <= raw.GetLength(1); c++) line.Add(CellText(raw[r, c]));
                grid.Add(line);
            }
        }
        else if (value != null)
        {
            grid.Add(new List<string> { CellText(value) });
        }

        // An empty used range (Value2 null) produces no grid rows, and then null is returned
        // instead of an empty LedgerSheet.
        return grid.Count == 0 ? null : LedgerSheet.FromGrid(grid, startRow, startCol, headerExcelRow);
    }

    /// <summary>
    /// Throws InvalidOperationException only when no worksheet can be found; failures inside one
    /// row are caught so the other rows are still written.
    /// </summary>
    public static void Write(
        LedgerSheet sheet,
        InvoiceMatchPlan plan,
        IReadOnlyList<InvoiceFill> fills,
        WorkbookSession session,
        string? targetSheetName = null)
    {
        var app = ExcelBridge.App;
        Microsoft.Office.Interop.Excel.Workbook? wb = null;
        // The workbook recorded in the session is tried first and the active workbook second. The
        // named sheet is looked up in that workbook, then across all workbooks (null), and the
        // active sheet is used only when no name was given.
        try { wb = ExcelBridge.FindWorkbookById(session.State.WorkbookId); } catch { /* ignore */ }
        try { wb ??= app.ActiveWorkbook; } catch { /* ignore */ }
        var excel = ExcelBridge.FindWorksheet(targetSheetName, wb);
        if (excel == null && !string.IsNullOrWhiteSpace(targetSheetName))
            excel = ExcelBridge.FindWorksheet(targetSheetName, null);
        if (excel == null && string.IsNullOrWhiteSpace(targetSheetName))
        {
            try { excel = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet; } catch { /* ignore */ }
        }

        if (excel == null)
            throw new InvalidOperationException(UiLang.T(
                "Seçilen sayfa bulunamadı: " + targetSheetName,
                "The selected sheet was not found: " + targetSheetName));

        // tüm işlem sonunda geri alınacak Excel durumu
        var oldEvents = true;
        var oldScreen = true;
        var oldCalc = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationAutomatic;
        // Each setting is saved and changed in its own try, so one failure does not stop the
        // others; if reading a setting fails, the defaults above are what the finally block
        // restores.
        try { oldEvents = app.EnableEvents; app.EnableEvents = false; } catch { /* ignore */ }
        try { oldScreen = app.ScreenUpdating; app.ScreenUpdating = false; } catch { /* ignore */ }
        try
        {
            oldCalc = app.Calculation;
            app.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;
        }
        catch { /* ignore */ }

        try
        {
            // Snip reveal is suppressed before any cell or link changes, and again for a shorter
            // span in the finally block after the writes.
            AddInRuntime.SuppressSnipReveal(TimeSpan.FromSeconds(5));
            // This must run before the row loop. It may add a Reference map to plan.Maps and a new
            // column to sheet.Columns, which plan.ColumnOf, WriteReference and LinkCells then rely
            // on.
            var refCol = EnsureReferenceColumn(excel, sheet, plan);
            LedgerRefCodes.Assign(fills, plan.ReferenceCode, plan.ReferenceStart);
            // When SearchAllFolders is false, unmatched fills must not overwrite rows that already
            // show a match. The dictionary keyed by Excel row lets HasPriorMatch find the
            // originally read LedgerRow; if two rows share a number, the later one wins.
            var skipUnmatched = !plan.SearchAllFolders;
            Dictionary<int, LedgerRow>? rowsByExcel = null;
            if (skipUnmatched)
            {
                rowsByExcel = new Dictionary<int, LedgerRow>(sheet.Rows.Count);
                foreach (var r in sheet.Rows) rowsByExcel[r.ExcelRow] = r;
            }

            // Tüm hücreleri ve köprüleri oluştur — snip kayıtları yalnızca
            // bir faturayla gerçekten eşleşen satırlar için üretilir.
            foreach (var f in fills)
            {
                try
                {
                    // For example, a fill with no document for row 12, where row 12 already holds
                    // an invoice number, is skipped as a whole: its cells, formulas and links stay
                    // as they were.
                    if (skipUnmatched && IsUnmatchedFill(f) && HasPriorMatch(rowsByExcel!, plan, f.ExcelRow))
                        continue;

                    // When a Result column is mapped, only the Result field may write into it;
                    // other maps that point at the same column are skipped.
                    var resultCol = plan.ColumnOf("Result");
                    foreach (var map in plan.Maps)
                    {
                        if (map.ExcelColumn < 0) continue;
                        // Sonuç sütununa yalnızca Result alanı yazılır.
                        if (resultCol >= 0 && map.ExcelColumn == resultCol && map.FieldId != "Result") continue;
                        // AmountTl and Difference are formula cells written by WriteFormulas, and
                        // Reference is styled by WriteReference, so writing them as plain values
                        // here would be overwritten or would conflict.
                        switch (map.FieldId)
                        {
                            case "AmountTl":
                            case "Difference":
                            case "Reference":
                                continue;
                            case "Result":
                                WriteResult(excel, f.ExcelRow, sheet.StartCol, map.ExcelColumn, f.Result);
                                break;
                            case "Amount":
                                WriteAmount(excel, f.ExcelRow, sheet.StartCol, map.ExcelColumn,
                                    InvoiceFields.Number(f, "Amount"));
                                break;
                            case "Rate":
                                WriteAmount(excel, f.ExcelRow, sheet.StartCol, map.ExcelColumn,
                                    InvoiceFields.Number(f, "Rate"), ExcelValue.RateFormat);
                                break;
                            // A blank invoice number clears the cell explicitly; the default
                            // branch leaves a cell unchanged when its text is blank.
                            case "InvoiceNo" when string.IsNullOrWhiteSpace(f.InvoiceNo):
                                WriteText(excel, f.ExcelRow, sheet.StartCol, map.ExcelColumn,
                                    "", clearIfEmpty: true);
                                break;
                            default:
                                WriteText(excel, f.ExcelRow, sheet.StartCol, map.ExcelColumn,
                                    InvoiceFields.Text(f, map.FieldId));
                                break;
                        }
                    }

                    // TL/Fark/Sonuç en sonda
                    WriteFormulas(excel, sheet, plan, f);
                    // The result cell is written again after the formulas so the result text is
                    // the last value written in this row; when Result is also in the maps, it is
                    // written twice and this write wins.
                    if (resultCol >= 0)
                        WriteResult(excel, f.ExcelRow, sheet.StartCol, resultCol, f.Result);

                    WriteReference(excel, f, sheet.StartCol, refCol);

                    // Rows with no document, or whose result is the missing-match text, get their
                    // snips and reference cell cleared; every other row gets fresh links to the
                    // invoice's regions.
                    if (f.Document == null
                        || string.Equals(f.Result, UiText.MatchMissing, StringComparison.OrdinalIgnoreCase))
                        ClearRowLinks(excel, sheet, plan, f, session);
                    else
                        LinkCells(excel, sheet, plan, f, session);
                }
                catch
                {
                    /* bir satırın hatası diğerlerini engellemesin */
                }
            }

            // The session is saved once after all rows instead of once per row; a save failure is
            // swallowed, and the cell values already written stay on the sheet.
            try
            {
                session.Save();
            }
            catch
            {
                /* ignore */
            }

            // Refresh errors are ignored so an unavailable preview cannot fail the write.
            try { ViewerHost.Viewer?.RefreshLedgerStamp(); } catch { /* preview not open */ }
        }
        finally
        {
            // The order of restores does not depend on the earlier steps: each one has its own
            // try, so a failed calculation restore still brings back screen updating and events.
            AddInRuntime.SuppressSnipReveal(TimeSpan.FromSeconds(3));
            try { app.Calculation = oldCalc; } catch { /* ignore */ }
            try { app.ScreenUpdating = oldScreen; } catch { /* ignore */ }
            try { app.EnableEvents = oldEvents; } catch { /* ignore */ }
        }
    }

    /// <summary>TL / Fark Excel formülleri.</summary>
    private static void WriteFormulas(
        Microsoft.Office.Interop.Excel.Worksheet sheet,
        LedgerSheet ledger,
        InvoiceMatchPlan plan,
        InvoiceFill fill)
    {
        // Addr returns an empty string for an unmapped column, and the length checks below use
        // that to skip formulas with a missing input. StartCol plus the index gives the Excel
        // column, so StartCol 2 and index 3 give column 5.
        var row = fill.ExcelRow;
        string Addr(int col) => col >= 0
            ? CellRef.ColumnName(ledger.StartCol + col) + row
            : "";

        var amCol = plan.ColumnOf("Amount");
        var rateCol = plan.ColumnOf("Rate");
        var tlCol = plan.ColumnOf("AmountTl");
        var diffCol = plan.ColumnOf("Difference");
        var resultCol = plan.ColumnOf("Result");

        var amAddr = Addr(amCol);
        var rateAddr = Addr(rateCol);

        // LedgerAmountColumn is the ledger's own amount; the difference formula compares it with
        // the computed TL value.
        var ledgerAmAddr = Addr(plan.LedgerAmountColumn);
        var tlAddr = Addr(tlCol);

        // TL: kur sütunu varsa Tutar × Kur (kur boşsa boş), yoksa doğrudan Tutar
        if (tlCol >= 0 && amAddr.Length > 0 && tlCol != resultCol)
        {
            // With Amount in E10 and Rate in F10 this gives =IF(F10="","",E10*F10); without a Rate
            // column it gives =E10. The check tlCol != resultCol keeps the formula out of the
            // result column.
            var tlFormula = rateAddr.Length > 0
                ? $"=IF({rateAddr}=\"\",\"\",{amAddr}*{rateAddr})"
                : "=" + amAddr;
            WriteFormula(sheet, row, ledger.StartCol, tlCol,
                tlFormula, ExcelValue.AmountFormat);
        }

        // Fark: mutlak değerler arasındaki fark 0,51'in altındaysa 0, değilse TL - kayıt.
        if (diffCol >= 0 && tlAddr.Length > 0 && ledgerAmAddr.Length > 0 && diffCol != resultCol)
            WriteFormula(sheet, row, ledger.StartCol, diffCol,
                $"=IF(OR({tlAddr}=\"\",{ledgerAmAddr}=\"\"),\"\",IF(ABS(ABS({tlAddr})-ABS({ledgerAmAddr}))<0.51,0,{tlAddr}-{ledgerAmAddr}))",
                ExcelValue.AmountFormat);
    }

    /// <summary>Sonuç hücresini düz metin olarak yazar.</summary>
    private static void WriteResult(
        Microsoft.Office.Interop.Excel.Worksheet sheet,
        int row,
        int startCol,
        int col,
        string result)
    {
        if (col < 0) return;
        // The text is sanitized first, so a bare number is never written into the result column.
        var text = SanitizeResultText(result);
        try
        {
            // The formula is cleared and the text format "@" is set before the value, so Excel
            // keeps the status string as text; fill, font colour and bold are reset so earlier
            // styling does not remain.
            dynamic cell = sheet.Cells[row, startCol + col];
            cell.Formula = "";
            cell.NumberFormat = "@";
            cell.Value2 = text;
            cell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignLeft;
            cell.Interior.ColorIndex = 0;
            cell.Font.ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic;
            cell.Font.Bold = false;
        }
        catch
        {
            // If any styling step throws, the same sanitized text is written through SafeSet
            // without styling.
            dynamic cell = sheet.Cells[row, startCol + col];
            ExcelBridge.SafeSet(cell, text);
        }
    }

    /// <summary>Sayı olarak okunan sonuç metni boşaltılır; durum metinleri olduğu gibi kalır.</summary>
    private static string SanitizeResultText(string? result)
    {
        // Null and whitespace become an empty string. Known status texts, including both "Kur yok"
        // and "No rate" prefixes, are kept in either language.
        var r = (result ?? "").Trim();
        if (r.Length == 0) return "";
        if (UiText.IsMatchOk(r) || UiText.IsMatchClosest(r) || UiText.IsMatchMissing(r)
            || r.Equals(UiText.MatchNoRate, StringComparison.OrdinalIgnoreCase)
            || r.StartsWith("Kur yok", StringComparison.OrdinalIgnoreCase)
            || r.StartsWith("No rate", StringComparison.OrdinalIgnoreCase))
            return r;
        // Any other text that InvoiceAnalyzer.TryParseAmount accepts as an amount is dropped, so a
        // number in the result field becomes an empty cell; free text that does not parse is kept.
        if (InvoiceAnalyzer.TryParseAmount(r, out _))
            return "";
        return r;
    }

    /// <summary>Returns the ledger column index (0-based into Columns) that holds references.</summary>
    private static int EnsureReferenceColumn(
        Microsoft.Office.Interop.Excel.Worksheet excel,
        LedgerSheet sheet,
        InvoiceMatchPlan plan)
    {
        // There are three steps: an existing Reference map wins; otherwise a header containing
        // "referans" or "reference" after normalization is adopted; otherwise a new column is
        // appended. Each step ends by leaving plan.Maps pointing at the column, so a second call
        // returns at this line.
        var existing = plan.ColumnOf("Reference");
        if (existing >= 0) return existing;

        for (var i = 0; i < sheet.Columns.Count; i++)
        {
            var h = LedgerColumns.Normalize(sheet.Columns[i].Header);
            if (h.Contains("referans") || h.Contains("reference"))
            {
                SetReferenceMap(plan, i, sheet.Columns[i].Header);
                return i;
            }
        }

        // The new column sits just after the last ledger column: StartCol 1 with 8 columns gives
        // Excel column 9 and ledger index 8.
        var excelCol = sheet.StartCol + sheet.Columns.Count;
        var header = UiText.InvoiceTitle("Reference");
        try
        {
            dynamic hcell = excel.Cells[sheet.HeaderExcelRow, excelCol];
            hcell.Value2 = header;
            hcell.Font.Bold = true;
            // A failure writing the header cell is ignored, but the column is still added to the
            // ledger model and the plan, so later writes use it anyway.
            excel.Columns[excelCol, Type.Missing].ColumnWidth = 18;
        }
        catch { /* ignore */ }

        var idx = sheet.Columns.Count;
        sheet.Columns.Add(new ExcelColumnInfo
        {
            Index = idx,
            Header = header,
            Letter = CellRef.ColumnName(excelCol)
        });
        SetReferenceMap(plan, idx, header);
        return idx;
    }

    private static void SetReferenceMap(InvoiceMatchPlan plan, int col, string header)
    {
        // Only the first Reference map is updated; when none exists, one is added with its
        // localized note.
        var m = plan.Maps.FirstOrDefault(x => x.FieldId == "Reference");
        if (m == null)
        {
            plan.Maps.Add(new InvoiceFieldMap
            {
                FieldId = "Reference",
                ExcelColumn = col,
                ExcelHeader = header,
                Note = UiLang.T("Faturayı aç butonu", "Open invoice button")
            });
        }
        else
        {
            m.ExcelColumn = col;
            m.ExcelHeader = header;
        }
    }

    /// <summary>Referans sütunundaki köprüleri kaldırıp metni düz olarak bırakır.</summary>
    private static void StripBrokenReferenceHyperlinks(
        Microsoft.Office.Interop.Excel.Worksheet sheet,
        LedgerSheet ledger,
        int referenceCol)
    {
        if (referenceCol < 0) return;
        try
        {
            var col = ledger.StartCol + referenceCol;
            var firstRow = ledger.HeaderExcelRow + 1;
            var usedEnd = sheet.UsedRange?.Row + (sheet.UsedRange?.Rows.Count ?? 1) - 1;
            var lastRow = Math.Max(firstRow, usedEnd ?? ledger.HeaderExcelRow + 1);
            lastRow = Math.Min(lastRow, ledger.HeaderExcelRow + 5000);
            for (var row = ledger.HeaderExcelRow + 1; row <= lastRow; row++)
            {
                try
                {
                    var cell = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[row, col];
                    if (cell.Hyperlinks.Count <= 0) continue;
                    var raw = Convert.ToString(cell.Value2) ?? "";
                    cell.Hyperlinks.Delete();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        cell.NumberFormat = "@";
                        cell.Value2 = raw;
                        cell.Font.ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic;
                        cell.Font.Bold = false;
                        cell.Font.Underline = Microsoft.Office.Interop.Excel.XlUnderlineStyle.xlUnderlineStyleNone;
                    }
                }
                catch { /* ignore */ }
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>Fatura numarası; yoksa referans etiketi.</summary>
    private static string InvoicePageLabel(InvoiceFill fill)
    {
        // This gives the text stored on Reference snips: the invoice number when present,
        // otherwise the trimmed reference label, or an empty string when both are blank.
        var inv = (fill.InvoiceNo ?? "").Trim();
        if (inv.Length > 0) return inv;
        return (fill.ReferenceLabel ?? "").Trim();
    }

    private static void WriteReference(
        Microsoft.Office.Interop.Excel.Worksheet sheet,
        InvoiceFill fill,
        int startCol,
        int col)
    {
        // Fills without a document leave the reference cell untouched here; clearing it is left to
        // ClearRowLinks.
        if (col < 0 || fill.Document == null) return;
        var cell = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[fill.ExcelRow, startCol + col];
        // A blank ReferenceLabel falls back to the localized "Open invoice" text, so a matched row
        // never gets an empty reference cell.
        var label = string.IsNullOrWhiteSpace(fill.ReferenceLabel)
            ? UiLang.T("Faturayı aç", "Open invoice")
            : fill.ReferenceLabel;
        StyleReferenceCell(cell, label);
    }

    /// <summary>Kullanıcı seçimi sırasında manuel referans kodu yaz.</summary>
    public static void WriteManualReference(
        WorkbookSession session,
        ImportedDocument doc,
        string code,
        Microsoft.Office.Interop.Excel.Window window)
    {
        // The code is written into the row of the window's writable cell, on that cell's
        // worksheet.
        Microsoft.Office.Interop.Excel.Range range = ExcelBridge.WritableCell(window);
        Microsoft.Office.Interop.Excel.Worksheet sheet = range.Worksheet;
        var row = range.Row;

        // The header row comes from the stored plan when it is positive, or otherwise from
        // ReadSheet's detection. When no sheet can be read, a minimal ledger assumes the header is
        // one row above the selection, but never above row 1.
        var ledger = ReadSheet(session.State.InvoiceMatchPlan?.HeaderExcelRow > 0
            ? session.State.InvoiceMatchPlan.HeaderExcelRow
            : null)
            ?? new LedgerSheet { StartCol = 1, HeaderExcelRow = Math.Max(1, row - 1), UsedStartRow = 1 };
        // A plan is built only when the session has none, and it is stored back so later calls
        // reuse the same plan, including any Reference map that EnsureReferenceColumn adds.
        var plan = session.State.InvoiceMatchPlan
                   ?? InvoiceMatchPlan.Build(ledger, null);
        session.State.InvoiceMatchPlan = plan;

        var refCol = EnsureReferenceColumn(sheet, ledger, plan);
        var col = ledger.StartCol + refCol;
        StyleReferenceCell((Microsoft.Office.Interop.Excel.Range)sheet.Cells[row, col], code);
        var address = CellRef.ToAddress(col, row);
        // The same fixed rectangle on page 1 is used both as the snip's bounds and as its one
        // table-cell link.
        var visualBounds = new PdfRect { X = 420, Y = 820, Width = 150, Height = 22 };

        try
        {
            // Earlier snips on this sheet and cell are removed when they have no extra JSON or are
            // Reference links, so repeated manual codes leave one reference snip while other field
            // links stay; any exception stops the removal silently.
            session.State.Snips.RemoveAll(s =>
                string.Equals(s.Sheet, sheet.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.CellAddress, address, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(s.ExtraJson)
                    || JsonStore.Deserialize<SnipLinkExtra>(s.ExtraJson)?.FieldId == "Reference"));
        }
        catch { /* ignore */ }

        session.AddSnip(new SnipRecord
        {
            Kind = SnipKind.Table,
            Sheet = sheet.Name,
            CellAddress = address,
            EndCellAddress = address,
            DocumentId = doc.Id,
            Page = 1,
            Bounds = visualBounds,
            ExtractedText = code,
            Status = "",
            ExtraJson = JsonStore.Serialize(new SnipLinkExtra
            {
                FieldId = "Reference",
                Cells = new List<TableCellLink>
                {
                    new() { Address = address, Page = 1, Bounds = visualBounds }
                }
            })
        }, true);
    }

    private static void StyleReferenceCell(Microsoft.Office.Interop.Excel.Range cell, string label)
    {
        // The hyperlink and formula are removed in separate tries before the label is written, so
        // a failure on one does not stop the cell from becoming plain text.
        try { cell.Hyperlinks.Delete(); } catch { /* ignore */ }
        try { cell.Formula = ""; } catch { /* ignore */ }
        try
        {
            // The text format is set before the value so a code that looks numeric stays as typed.
            cell.NumberFormat = "@";
            cell.Value2 = label;
            cell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
            cell.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
            cell.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
            cell.Font.ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic;
            cell.Font.Bold = false;
            cell.Font.Underline = Microsoft.Office.Interop.Excel.XlUnderlineStyle.xlUnderlineStyleNone;
            try { cell.Borders.LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone; } catch { /* ignore */ }
        }
        catch
        {
            ExcelBridge.SafeSet(cell, label);
        }
    }

    private static void ClearResult(
        Microsoft.Office.Interop.Excel.Worksheet sheet,
        int row,
        int startCol,
        int col)
    {
        if (col < 0) return;
        try
        {
            dynamic cell = sheet.Cells[row, startCol + col];
            cell.Formula = "";
            cell.Value2 = "";
            cell.Interior.ColorIndex = 0;
        }
        catch { /* ignore */ }
    }

    private static void WriteFormula(
        Microsoft.Office.Interop.Excel.Worksheet sheet,
        int row,
        int startCol,
        int col,
        string formula,
        string? format)
    {
        if (col < 0) return;
        // Formulas are built with English function names and comma separators, which is what
        // Formula expects.
        dynamic cell = sheet.Cells[row, startCol + col];
        try
        {
            // If setting the format, the formula or the alignment throws, FormulaLocal is tried
            // with the same string; a failure there is ignored and the cell may keep its old
            // content.
            cell.NumberFormat = format;
            cell.Formula = formula;
            cell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;
        }
        catch
        {
            // older/locale-specific Excel COM
            try { cell.FormulaLocal = formula; } catch { /* ignore */ }
        }
    }

    private static void ClearRowLinks(
        Microsoft.Office.Interop.Excel.Worksheet excel,
        LedgerSheet sheet,
        InvoiceMatchPlan plan,
        InvoiceFill fill,
        WorkbookSession session)
    {
        // The same four fields are handled as in LinkCells. Snips are removed and snip styling is
        // cleared on every mapped cell, but only the Reference cell also loses its hyperlink and
        // value, so invoice number, date and amount values written earlier remain.
        foreach (var field in new[] { "InvoiceNo", "Date", "Amount", "Reference" })
        {
            var col = plan.ColumnOf(field);
            if (col < 0) continue;
            var address = CellRef.ToAddress(sheet.StartCol + col, fill.ExcelRow);
            try { session.DeleteSnipsAt(excel.Name, address, false); } catch { /* ignore */ }
            try
            {
                dynamic cell = excel.Cells[fill.ExcelRow, sheet.StartCol + col];
                if (field == "Reference")
                {
                    try { cell.Hyperlinks.Delete(); } catch { /* ignore */ }
                    try { cell.Value2 = null; } catch { /* ignore */ }
                }
                ExcelBridge.ClearSnipStyle(cell);
            }
            catch { /* ignore */ }
        }
    }

    private static void LinkCells(
        Microsoft.Office.Interop.Excel.Worksheet excel,
        LedgerSheet sheet,
        InvoiceMatchPlan plan,
        InvoiceFill fill,
        WorkbookSession session)
    {
        if (fill.Document == null) return;

        // Existing snips on the four linked cells are deleted first, so running the match again
        // replaces links instead of adding to them.
        foreach (var field in new[] { "InvoiceNo", "Date", "Amount", "Reference" })
        {
            var col = plan.ColumnOf(field);
            if (col < 0) continue;
            try { session.DeleteSnipsAt(excel.Name, CellRef.ToAddress(sheet.StartCol + col, fill.ExcelRow), false); }
            catch { /* ignore */ }
        }

        var invoiceRegions = ExcelLedgerWriter.RegionsOf(fill.InvoiceNoBounds, fill.InvoiceNoPage);
        var dateRegions = ExcelLedgerWriter.RegionsOf(fill.DateBounds, fill.DatePage);

        // Line items take priority over the invoice total. A line whose box is under 2 in width or
        // height is dropped, and a line with page 0 or below is kept as page 0 so that the filter
        // below removes it.
        var amountRegions = new List<(int Page, PdfRect Bounds)>();
        if (fill.Lines.Count > 0)
        {
            foreach (var l in fill.Lines)
                if (l.Bounds is { Width: >= 2, Height: >= 2 })
                    amountRegions.Add((l.Page > 0 ? l.Page : 0, l.Bounds));
        }
        else
        {
            amountRegions.AddRange(ExcelLedgerWriter.RegionsOf(fill.AmountBounds, fill.AmountPage));
        }

        // Only regions with a positive page are kept. In practice this removes only amount lines,
        // because RegionsOf with bounds already maps page 0 or below to page 1.
        invoiceRegions = ExcelLedgerWriter.RegionsOf(invoiceRegions);
        dateRegions = ExcelLedgerWriter.RegionsOf(dateRegions);
        amountRegions = ExcelLedgerWriter.RegionsOf(amountRegions);

        // The reference cell links to the amount regions first, then the invoice number regions,
        // then the date regions; when all three are empty, no reference snip is made below.
        var refRegions = amountRegions.Count > 0 ? amountRegions
            : invoiceRegions.Count > 0 ? invoiceRegions
            : dateRegions;

        // --- Fatura No / Fatura Tarihi / Tutar
        LinkField("InvoiceNo", invoiceRegions, excel, sheet, plan, fill, session);
        LinkField("Date", dateRegions, excel, sheet, plan, fill, session);
        LinkField("Amount", amountRegions, excel, sheet, plan, fill, session);

        // --- Referans hücresi = fatura
        var refPage = fill.InvoiceNoPage > 0 ? fill.InvoiceNoPage
            : refRegions.Count > 0 ? refRegions[0].Page : 1;
        // Referans kodu varsa sayfada yerleştirildiği kutuya bağlanır.
        var refLabel = (fill.ReferenceLabel ?? "").Trim();
        // With a reference label, the link points to the box that LedgerRefCodes.Place returns for
        // that label on refPage, not to detected regions, and the method ends there.
        if (refLabel.Length > 0)
        {
            var placed = LedgerRefCodes.Place(595, 842, refLabel, null, 0);
            LinkField("Reference", new List<(int Page, PdfRect Bounds)> { (refPage, placed) },
                excel, sheet, plan, fill, session);
            return;
        }

        // Without a label, only the first fallback region is linked; an empty list makes LinkField
        // return without adding a snip.
        LinkField("Reference", refRegions.Take(1).ToList(), excel, sheet, plan, fill, session);
    }

    /// <summary>
    /// Any one of the three conditions marks the fill as unmatched; for example, a found document
    /// with a blank invoice number still counts as unmatched.
    /// </summary>
    private static bool IsUnmatchedFill(InvoiceFill fill)
        => fill.Document == null
           || UiText.IsMatchMissing(fill.Result)
           || string.IsNullOrWhiteSpace(fill.InvoiceNo);

    /// <summary>Önceki bir eşleşme bu satırda duruyor mu?</summary>
    private static bool HasPriorMatch(
        Dictionary<int, LedgerRow> rowsByExcel,
        InvoiceMatchPlan plan,
        int excelRow)
    {
        // The checks read the row as it was when the sheet was read, not after this write. A
        // filled invoice number or reference cell counts as a prior match; after that, only a
        // result that is OK, closest or no-rate counts. A blank or missing-match result returns
        // false, so the fill overwrites the row.
        if (!rowsByExcel.TryGetValue(excelRow, out var row)) return false;
        var invCol = plan.ColumnOf("InvoiceNo");
        if (invCol >= 0 && !string.IsNullOrWhiteSpace(row.Cell(invCol))) return true;
        var refCol = plan.ColumnOf("Reference");
        if (refCol >= 0 && !string.IsNullOrWhiteSpace(row.Cell(refCol))) return true;
        var resultCol = plan.ColumnOf("Result");
        if (resultCol < 0) return false;
        var result = row.Cell(resultCol);
        if (string.IsNullOrWhiteSpace(result) || UiText.IsMatchMissing(result)) return false;
        return UiText.IsMatchOk(result)
               || UiText.IsMatchClosest(result)
               || UiText.IsMatchNoRate(result);
    }

    /// <summary>Metin hücresi yazar. clearIfEmpty=true ise boş değerde hücreyi temizler.</summary>
    private static void WriteText(
        Microsoft.Office.Interop.Excel.Worksheet sheet,
        int row,
        int startCol,
        int col,
        string value,
        bool clearIfEmpty = false)
    {
        if (col < 0) return;
        // Blank text with clearIfEmpty false leaves the cell unchanged, so ordinary field writes
        // never erase existing data.
        if (string.IsNullOrWhiteSpace(value))
        {
            if (!clearIfEmpty) return;
            try
            {
                dynamic cell = sheet.Cells[row, startCol + col];
                cell.Formula = "";
                cell.Value2 = "";
            }
            catch { /* ignore */ }
            return;
        }
        // SafeSet writes the text only when the value is not blank.
        ExcelBridge.SafeSet(sheet.Cells[row, startCol + col], value);
    }

    /// <summary>Tutar hücresini sayı biçimiyle yazar.</summary>
    private static void WriteAmount(
        Microsoft.Office.Interop.Excel.Worksheet sheet,
        int row,
        int startCol,
        int col,
        decimal? value,
        string? format = null)
    {
        if (col < 0) return;
        dynamic cell = sheet.Cells[row, startCol + col];
        // A null amount removes both the formula and the old value, so a stale number does not
        // stay beside new match data.
        if (value == null)
        {
            try
            {
                // Değer yoksa formül ve eski değer temizlenir.
                cell.Formula = "";
                cell.Value2 = "";
            }
            catch { /* ignore */ }
            return;
        }

        var fmt = format ?? ExcelValue.AmountFormat;
        try
        {
            cell.NumberFormat = fmt;
            cell.Value2 = (double)value.Value;
            cell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;
        }
        catch
        {
            // If the numeric write fails, the number is written as Turkish-formatted text: N4 for
            // the rate format, N2 otherwise, so 1234.5 becomes "1.234,50".
            var tr = new CultureInfo("tr-TR");
            ExcelBridge.SafeSet(
                cell,
                format == ExcelValue.RateFormat
                    ? value.Value.ToString("N4", tr)
                    : value.Value.ToString("N2", tr));
        }
    }

    private static string Get(List<string> row, int col)
        => col < 0 || col >= row.Count ? "" : row[col];

    private static string CellText(object? value)
    {
        if (value == null) return "";
        // Dates become dd.MM.yyyy under the tr-TR culture, the same text form used for other
        // non-numeric values.
        if (value is DateTime date)
            return date.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"));
        // Numbers use the invariant culture, so 1234.5 becomes "1234.5" with a dot whatever the
        // machine's locale is; LedgerSheet.FromGrid receives this form.
        if (value is double d)
            return d.ToString("G", CultureInfo.InvariantCulture);
        if (value is float f)
            return f.ToString("G", CultureInfo.InvariantCulture);
        if (value is decimal m)
            return m.ToString("G", CultureInfo.InvariantCulture);
        // Any other value, such as a string or a boolean, is converted with the tr-TR culture, and
        // null from the conversion becomes an empty string.
        return Convert.ToString(value, CultureInfo.GetCultureInfo("tr-TR")) ?? "";
    }

    /// <summary>
    /// A missing box, or one under 2 units in width or height, yields no region; a usable box with
    /// page 0 or below is placed on page 1.
    /// </summary>
    private static List<(int Page, PdfRect Bounds)> RegionsOf(PdfRect? bounds, int page)
    {
        // Boyutsuz bölge = tespit yok.
        if (bounds is not { Width: >= 2, Height: >= 2 }) return new();
        var p = page > 0 ? page : 1;
        return new() { (p, bounds) };
    }

    /// <summary>
    /// Regions with page 0 or below are dropped, and the order of the rest is kept.
    /// </summary>
    private static List<(int Page, PdfRect Bounds)> RegionsOf(IReadOnlyList<(int Page, PdfRect Bounds)> regions)
        => regions.Where(r => r.Page > 0).ToList();

    private static void LinkField(
        string fieldId,
        IReadOnlyList<(int Page, PdfRect Bounds)> regions,
        Microsoft.Office.Interop.Excel.Worksheet excel,
        LedgerSheet sheet,
        InvoiceMatchPlan plan,
        InvoiceFill fill,
        WorkbookSession session)
    {
        // No snip is made when the field has no mapped column or when no region was found; the
        // address is worked out before the region check.
        var col = plan.ColumnOf(fieldId);
        if (col < 0 && fieldId != "Reference") return;
        if (fieldId == "Reference") col = plan.ColumnOf("Reference");
        if (col < 0) return;

        var address = CellRef.ToAddress(sheet.StartCol + col, fill.ExcelRow);
        if (regions.Count == 0) return;

        // Each region becomes one table-cell link, and all of them point to the same ledger cell.
        var tableCells = regions
            .Select(r => new TableCellLink { Address = address, Page = r.Page, Bounds = r.Bounds })
            .ToList();
        // The snip's page is the first region's page, or page 1 when it is not positive. Reference
        // snips use the invoice number's page instead whenever that page is known.
        var page = tableCells[0].Page > 0 ? tableCells[0].Page : 1;
        if (fieldId == "Reference" && fill.InvoiceNoPage > 0)
            page = fill.InvoiceNoPage;
        // The snip bounds combine every region with PdfRect.Union, while each region keeps its own
        // page and box in the Cells list of the extra JSON.
        var bounds = tableCells.Select(c => c.Bounds).Aggregate((a, b) => a.Union(b));

        // Document is not null here, because LinkCells, the only caller, returns early for fills
        // without a document. Amount snips read "3 kalem" for three line items, or "Fatura
        // toplamı" when there are none.
        session.AddSnip(new SnipRecord
        {
            Kind = SnipKind.Table,
            Sheet = excel.Name,
            CellAddress = address,
            EndCellAddress = address,
            DocumentId = fill.Document!.Id,
            Page = page,
            Bounds = bounds,
            ExtractedText = fieldId == "Amount"
                ? fill.LineCount > 0
                    ? $"{fill.LineCount} kalem"
                    : "Fatura toplamı"
                : fieldId == "Reference"
                    ? InvoicePageLabel(fill)
                    : InvoiceFields.Text(fill, fieldId),
            Status = fill.Result,
            ExtraJson = JsonStore.Serialize(new SnipLinkExtra
            {
                FieldId = fieldId,
                Cells = tableCells
            })
        }, false);
    }
}
