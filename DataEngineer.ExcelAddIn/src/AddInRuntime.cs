/*
 * Routes menu commands to their actions and keeps one WorkbookSession per workbook id, created on
 * first use. Handle checks the licence and passes each command to Run, which finds the session of
 * the target window and then opens a dialog, fills the ledger, runs OCR or shows the viewer in a
 * snip mode. Viewer events come back through OnSnipCommitted and OnManualReferenceRequested, which
 * write to the viewer's own window and record the links in its session. OnSelectionChange works
 * the other way, showing a cell's source, and stays quiet while _revealHeldUntil lies in the
 * future.
 */
using System.Windows.Forms;
using DataEngineer.Core;
using DataEngineer.UI;
using DataEngineer.UI.Controls;
using DataEngineer.UI.Dialogs;
using Excel = Microsoft.Office.Interop.Excel;

namespace DataEngineer.ExcelAddIn;

/// <summary>
/// Menü komutlarının dağıtıcısı ve çalışma kitabı oturumları: her kitap kendi WorkbookSession'ına
/// sahiptir; viewer'dan gelen seçimler o kitabın hücrelerine yazılır.
/// </summary>
internal static class AddInRuntime
{
    /// <summary>
    /// Ordinal keys, so two workbook ids that differ only in case get separate sessions. A session
    /// is kept once it is made, and later commands reuse its state.
    /// </summary>
    static readonly Dictionary<string, WorkbookSession> Sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// UTC instant before which selection changes reveal nothing. Its default of DateTime.MinValue
    /// means there is no hold.
    /// </summary>
    static DateTime _revealHeldUntil;

    /// <summary>Etkin kitabın oturumu; kitap yoksa null.</summary>
    public static WorkbookSession? Session
    {
        get
        {
            // A COM failure while asking Excel for the active workbook gives null, the same as
            // having no workbook.
            try
            {
                var wb = ExcelBridge.App.ActiveWorkbook;
                return wb is null ? null : SessionFor(wb);
            }
            catch { return null; }
        }
    }

    public static WorkbookSession SessionForWindow(Excel.Window? window)
    {
        Excel.Workbook? wb = null;
        // A window whose Parent is not a workbook, or whose Parent cannot be read, falls back to
        // the active workbook.
        try { wb = window?.Parent as Excel.Workbook; } catch { }
        return SessionFor(wb ?? ExcelBridge.App.ActiveWorkbook);
    }

    static WorkbookSession SessionFor(Excel.Workbook? wb)
    {
        var id = ExcelBridge.WorkbookId(wb);
        // The first lookup of an id creates its session and writes an "opened" activity entry.
        // Later lookups return the same object.
        if (!Sessions.TryGetValue(id, out var session))
        {
            Sessions[id] = session = new WorkbookSession(id);
            ActivityLog.Append(id, "opened", wb?.Name);
        }
        return session;
    }

    /// <summary>
    /// Every command but the licence one needs a usable licence; without it the licence dialog
    /// opens instead and nothing else runs.
    /// </summary>
    public static void Handle(string id)
    {
        // The licence command is exempt from the check, so an unusable licence can still be fixed
        // from the dialog it opens.
        if (id != "btnLicense" && !LicenseService.IsUsable)
        {
            Run("btnLicense");
            return;
        }
        Run(id);
    }

    /// <summary>The commands themselves, behind the licence check of Handle.</summary>
    internal static void Run(string id)
    {
        try
        {
            // The window is read once, before any dialog opens, so every command acts on the
            // window that was active when it was chosen.
            var window = ExcelBridge.ActiveExcelWindow();
            switch (id)
            {
                case "btnLicense": ExcelUi.ShowDialog(new LicenseDialog()); break;
                case "btnSettings":
                    // A changed language shows at once in the menu captions.
                    if (ExcelUi.ShowDialog(new SettingsDialog()) == DialogResult.OK) MenuFace.Apply();
                    break;
                case "btnLearn": ExcelUi.ShowDialog(new LearnDialog()); break;
                case "btnAssist": ExcelUi.ShowDialog(new AssistDialog()); break;
                case "btnFeedback": ExcelUi.ShowDialog(new FeedbackDialog { OnSend = MailSender.BeginFeedback }); break;
                case "btnActivity": ExcelUi.ShowDialog(new ActivityDialog(ActivityLog.ReadShared(ExcelBridge.WorkbookId()))); break;
                case "btnImport": Import(SessionForWindow(window)); break;
                case "btnOrganize":
                    ExcelUi.ShowDialog(new OrganizeDialog(SessionForWindow(window)));
                    // Document lists are refreshed after the dialog closes, so open viewers
                    // reflect what the session now holds.
                    ViewerHost.RefreshDocumentLists();
                    ActivityLog.Append(ExcelBridge.WorkbookId(), "organize");
                    break;
                case "btnViewer": ViewerHost.Toggle(SessionForWindow(window), window); break;
                case "btnMatching": MatchInvoices(SessionForWindow(window)); break;
                // The task is discarded. Failures after its first await are reported in the viewer
                // status by its own catch, not by the catch below.
                case "btnOcr": _ = OcrOpenDocument(SessionForWindow(window), window); break;
                default:
                    // An id that is neither a command above nor a snip mode throws. The exception
                    // is logged and shown as a warning below.
                    var mode = ModeOf(id) ?? throw new ArgumentException("Unknown command: " + id);
                    ViewerHost.Show(SessionForWindow(window), window).Mode = mode;
                    break;
            }
        }
        catch (Exception ex)
        {
            // The log gets the full exception text, while the user sees only its message.
            AppLog.Error("addin", id + " " + ex);
            ExcelUi.Warn(ex.Message);
        }
    }

    static SnipMode? ModeOf(string id) => id switch
    {
        "btnTextSnip" => SnipMode.Text,
        "btnTableSnip" => SnipMode.Table,
        "btnImageSnip" => SnipMode.Image,
        "btnException" => SnipMode.Exception,
        "btnSumCheck" => SnipMode.SumCheck,
        "btnValidation" => SnipMode.Validation,
        _ => null,
    };

    static void Import(WorkbookSession session)
    {
        using var dialog = new ImportDocumentsDialog();
        // Nothing happens on Cancel or when no file was picked.
        if (ExcelUi.ShowDialog(dialog) != DialogResult.OK || dialog.SelectedFiles.Count == 0) return;
        var errors = new List<string>();
        foreach (var item in dialog.SelectedFiles)
        {
            // Each file has its own try, so one failed copy does not stop the rest. Failures are
            // collected and shown together in one warning.
            try
            {
                var doc = session.ImportFile(item.Path, item.Folder, item.Overwrite);
                ActivityLog.Append(session.State.WorkbookId, "import", doc.FileName, ExcelBridge.ActiveSheetName());
            }
            catch (Exception ex) { errors.Add(Path.GetFileName(item.Path) + ": " + ex.Message); }
        }
        // Lists are refreshed even if some files failed, because the files copied before them are
        // already in the session.
        ViewerHost.RefreshDocumentLists();
        if (errors.Count > 0)
            ExcelUi.Warn(UiLang.T("Bazı dosyalar kopyalanamadı:\n", "Some files could not be copied:\n") + string.Join("\n", errors));
    }

    /// <summary>Etkin defter sayfasındaki satırları içe aktarılmış faturalarla eşler ve sonucu yazar.</summary>
    internal static void MatchInvoices(WorkbookSession session)
    {
        var saved = session.State.InvoiceMatchPlan;
        // A header row of 0 or less, or no saved plan at all, counts as not set and is passed on
        // as null.
        int? header = saved?.HeaderExcelRow > 0 ? saved.HeaderExcelRow : null;
        // A sheet named by the saved plan is tried first. When there is no name, or that read
        // gives null, the active sheet is read instead.
        var ledger = (string.IsNullOrWhiteSpace(saved?.TargetSheet) ? null : ExcelLedgerWriter.ReadNamedSheet(saved!.TargetSheet, header))
            ?? ExcelLedgerWriter.ReadSheet(header);
        if (ledger is null)
        {
            ExcelUi.Warn(UiLang.T("Defter sayfasında okunacak satır yok.", "The ledger sheet has no rows to read."));
            return;
        }
        // The plan is rebuilt from the ledger just read and the saved plan, and stored back in the
        // state. Save below then persists it along with the written cells.
        var plan = InvoiceMatchPlan.Build(ledger, saved);
        session.State.InvoiceMatchPlan = plan;
        // Only documents from folders that the plan includes take part in matching.
        var docs = session.AnalyzeAll().Where(d => plan.IncludesFolder(d.Doc.Folder)).ToList();
        var fills = InvoiceLedgerEngine.Fill(ledger.Rows, docs, plan);
        ExcelLedgerWriter.Write(ledger, plan, fills, session, plan.TargetSheet);
        session.Save();
        // Logs matched rows over all rows; for example, 10 rows with 7 documents found gives
        // "7/10".
        ActivityLog.Append(session.State.WorkbookId, "match", $"{fills.Count(f => f.Document is not null)}/{fills.Count}", ExcelBridge.ActiveSheetName());
    }

    /// <summary>Açık belgeyi OCR ile okur; metin belgenin yanına .ocr.txt olarak kaydedilir.</summary>
    internal static async Task OcrOpenDocument(WorkbookSession session, Excel.Window? window)
    {
        // The viewer is opened, or brought up, first, so that the status messages below have
        // somewhere to show.
        var viewer = ViewerHost.Show(session, window);
        var doc = viewer.ActiveDocument;
        if (doc is null)
        {
            viewer.SetStatus(UiText.Viewer.OpenPdfFirst);
            return;
        }
        try
        {
            // OCR progress reports go straight to the viewer status line.
            var text = await OcrService.MakeSearchableTextAsync(doc.FullPath, new Progress<string>(viewer.SetStatus));
            // For example, "invoice.pdf" gives "invoice.ocr.txt" in the same folder. An existing
            // file of that name is overwritten.
            var sidecar = Path.ChangeExtension(doc.FullPath, ".ocr.txt");
            File.WriteAllText(sidecar, text, System.Text.Encoding.UTF8);
            viewer.SetStatus(UiLang.T("OCR metni kaydedildi: ", "OCR text saved: ") + Path.GetFileName(sidecar));
            ActivityLog.Append(session.State.WorkbookId, "ocr", doc.FileName);
        }
        catch (Exception ex)
        {
            viewer.SetStatus(ex.Message);
        }
    }

    /// <summary>Viewer'daki seçimi hedef pencerenin hücresine yazar ve oturuma kaynak bağı olarak kaydeder.</summary>
    public static void OnSnipCommitted(object? sender, SnipCommittedEventArgs e)
    {
        // sender may not be a viewer. Then WindowOf falls back to the active window, and the
        // status update at the end is skipped.
        var viewer = sender as DocumentViewerControl;
        var window = WindowOf(viewer);
        var session = SessionForWindow(window);
        // Writing cells moves the selection, so revealing is held for 2 seconds to keep
        // OnSelectionChange from jumping the viewer to another snip.
        SuppressSnipReveal(TimeSpan.FromSeconds(2));
        // Starts as the event's status. ApplySumCheck may replace it through its out parameter.
        string status = e.Status;
        // TableScan and TextTable are written as tables. Any mode not listed, Text included, is
        // written as text.
        var kind = e.Mode switch
        {
            SnipMode.Exception => SnipKind.Exception,
            SnipMode.Validation => SnipKind.Validation,
            SnipMode.SumCheck => SnipKind.SumCheck,
            SnipMode.Image => SnipKind.Image,
            SnipMode.Table or SnipMode.TableScan or SnipMode.TextTable => SnipKind.Table,
            _ => SnipKind.Text,
        };
        // One entry per block written, so a bulk export yields one SnipRecord for each table.
        var written = new List<(TableWriteResult Result, int Page, PdfRect Bounds, string Text)>();
        // Each branch also needs its payload. For example, a SumCheck with no Sum falls through to
        // the last branch and is written as a value.
        if (kind == SnipKind.SumCheck && e.Sum is not null)
            written.Add((ExcelBridge.ApplySumCheck(e.Sum, window, out status), e.Page, e.Bounds, e.Text));
        else if (kind == SnipKind.Image && e.ImagePng is not null)
            written.Add((ExcelBridge.WritePicture(e.ImagePng, window), e.Page, e.Bounds, e.Text));
        else if (kind == SnipKind.Table && e.Bulk is { Count: > 0 })
        {
            // Each table of a bulk export goes one blank row below the previous one.
            int? row = null, col = null;
            // Example: if the first table, placed where WriteTable chooses, ends on row 10 at
            // column 3, the next starts at row 12, column 3.
            foreach (var item in e.Bulk)
            {
                var result = ExcelBridge.WriteTable(item.Table, row, col, window);
                written.Add((result, item.Page, item.Bounds, item.Text));
                row = result.EndRow + 2;
                col = result.StartCol;
            }
        }
        else if (kind == SnipKind.Table && e.Table is not null)
            written.Add((ExcelBridge.WriteTable(e.Table, null, null, window), e.Page, e.Bounds, e.Text));
        else
            written.Add((ExcelBridge.WriteSnipValue(e.Text, kind, kind == SnipKind.Text ? null : e.Status, window), e.Page, e.Bounds, e.Text));

        foreach (var (result, page, bounds, text) in written)
        {
            // Each record links a cell range to its document, page and box, which is what FindSnip
            // later uses to reveal the source.
            session.AddSnip(new SnipRecord
            {
                Kind = kind,
                Sheet = result.Sheet,
                CellAddress = result.StartAddress,
                EndCellAddress = result.EndAddress,
                DocumentId = e.Document?.Id ?? "",
                Page = page,
                Bounds = bounds,
                ExtractedText = text,
                Status = status,
                ExtraJson = JsonStore.Serialize(new SnipLinkExtra { Cells = result.Cells })
            });
        }
        // written always has an entry here: every branch adds one, and the bulk branch runs only
        // for a non-empty list.
        ActivityLog.Append(session.State.WorkbookId, "snip", e.Document?.FileName, written[0].Result.Sheet);
        // An empty status is replaced by a plain "written" message.
        viewer?.SetStatus(string.IsNullOrWhiteSpace(status) ? UiLang.T("Excel'e yazıldı.", "Written to Excel.") : status);
    }

    /// <summary>The Excel window whose pane holds the viewer; the active window when none does.</summary>
    static Excel.Window? WindowOf(DocumentViewerControl? viewer) =>
        ExcelBridge.WindowByHwnd(ViewerHost.HwndOfViewer(viewer)) ?? ExcelBridge.ActiveExcelWindow();

    /// <summary>
    /// Açık belgeye defter referansı verir: etkin hücredeki yazı, yoksa planın önekinden sıradaki kod.
    /// </summary>
    public static void OnManualReferenceRequested(object? sender, EventArgs e)
    {
        // Without a viewer sender and an open document there is nothing to reference.
        if (sender is not DocumentViewerControl viewer || viewer.ActiveDocument is not { } doc) return;
        var window = WindowOf(viewer);
        if (window is null) return;
        var session = SessionForWindow(window);
        try
        {
            // The active cell's text, trimmed, is used as the code when present.
            var code = Convert.ToString(ExcelBridge.ActiveCell(window).Value2)?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                // An empty cell gets the next code instead. With no saved plan, the prefix is ""
                // and numbering starts at 1.
                var plan = session.State.InvoiceMatchPlan;
                code = LedgerRefCodes.AssignToDocument(doc, plan?.ReferenceCode ?? "", plan?.ReferenceStart ?? 1);
            }
            ExcelLedgerWriter.WriteManualReference(session, doc, code!, window);
            viewer.RefreshLedgerStamp();
            ActivityLog.Append(session.State.WorkbookId, "reference", doc.FileName + " " + code, ExcelBridge.ActiveSheetName(window));
        }
        catch (Exception ex)
        {
            // Failures are shown in the viewer, prefixed by the command's caption, rather than as
            // a dialog.
            viewer.SetStatus(UiText.RibbonSuper("btnAssignRef") + " " + ex.Message);
        }
    }

    /// <summary>Hücreler değişirken belge önizlemesini bir süre bekletir.</summary>
    public static void SuppressSnipReveal(TimeSpan span) => _revealHeldUntil = DateTime.UtcNow + span;

    /// <summary>Seçilen hücrede bir aktarım varsa kaynağını viewer'da gösterir.</summary>
    public static void OnSelectionChange(object sheet, Excel.Range target)
    {
        // These checks sit outside the try and leave early while a write holds reveals or Excel is
        // busy.
        if (DateTime.UtcNow < _revealHeldUntil || ExcelBridge.ExcelIsBusy()) return;
        try
        {
            var window = ExcelBridge.ActiveExcelWindow();
            var session = SessionForWindow(window);
            // The lookup uses the sheet and address of the active window, not the sheet and target
            // the event passed in.
            var snip = session.FindSnip(ExcelBridge.ActiveSheetName(window), ExcelBridge.ActiveAddress(window));
            // The viewer opens only when the cell has a recorded snip, so ordinary selection
            // changes leave it untouched.
            if (snip is not null) ViewerHost.Show(session, window).ShowSnip(snip);
        }
        catch (Exception ex) { AppLog.Local("addin", "reveal " + ex.Message); }
    }
}
