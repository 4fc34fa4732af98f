/*
 * Drives the add-in's WinForms dialogs headlessly and checks what each one shows and returns.
 * UiInvoiceFixture writes one invoice PDF with a random number, imports it into a fresh
 * WorkbookSession under a unique folder and deletes the temp PDF. Dispose removes the imported
 * document by id. Each test runs its UI on an STA thread through Sta and builds a dialog directly.
 * One finds a control by type and filter, and Rows reads a grid as strings. Screens that load
 * asynchronously are pumped until their result appears.
 */
using System.Net;
using System.Text;
using System.Windows.Forms;
using DataEngineer.Core;
using DataEngineer.UI.Controls;
using DataEngineer.UI.Dialogs;
using Xunit;
using static DataEngineer.Tests.TestUi;

namespace DataEngineer.Tests;

/// <summary>
/// One invoice PDF made here, imported into the document library under a folder of its own for
/// the screens that work on the session's documents, and removed again afterwards.
/// </summary>
public sealed class UiInvoiceFixture : IDisposable
{
    /// <summary>Fresh each run, so a copy left in the library by a killed run cannot match first.</summary>
    public static readonly string InvoiceNo = "UIT2024" + new Random().Next(100000000, 999999999);
    /// <summary>
    /// This session is shared by every test in the class, including those that move or read the
    /// fixture document.
    /// </summary>
    public WorkbookSession Session { get; }
    public ImportedDocument Document { get; }
    /// <summary>
    /// A unique folder name lets the tests find exactly this document among others in the library.
    /// </summary>
    public string Folder { get; } = "ui-" + Guid.NewGuid().ToString("N");

    public UiInvoiceFixture()
    {
        // The PDF is made in the temp folder, imported, then deleted, so only the library's entry
        // stays until Dispose.
        var path = Pdf(Path.Combine(Path.GetTempPath(), "ui-fatura-" + Guid.NewGuid().ToString("N") + ".pdf"), InvoiceLines(InvoiceNo));
        Session = new WorkbookSession("ui-test-" + Guid.NewGuid().ToString("N"));
        Document = Session.ImportFile(path, Folder);
        File.Delete(path);
    }

    public void Dispose() => Session.RemoveDocument(Document.Id);
}

/// <summary>
/// The screens and the add-in share the document library, one static catalogue on disk.
/// </summary>
[CollectionDefinition(nameof(UiScreensTests))]
public class UiScreensCollection
{
}

/// <summary>
/// The class uses UiScreensCollection by name, so its tests run in that collection.
/// </summary>
[Collection(nameof(UiScreensTests))]
public class UiScreensTests : IClassFixture<UiInvoiceFixture>
{
    private readonly UiInvoiceFixture _fx;

    public UiScreensTests(UiInvoiceFixture fx) => _fx = fx;

    /// <summary>
    /// A null filter accepts every control of the type. Any count other than one fails with a
    /// message such as "2 Button found".
    /// </summary>
    private static T One<T>(Control root, Func<T, bool>? match = null) where T : Control
    {
        var found = All(root).OfType<T>().Where(c => match?.Invoke(c) ?? true).ToList();
        Assert.True(found.Count == 1, $"{found.Count} {typeof(T).Name} found");
        return found[0];
    }

    /// <summary>
    /// The button text must match exactly, so it changes with the UI language.
    /// </summary>
    private static Button ButtonNamed(Control root, string text) => One<Button>(root, b => b.Text == text);

    /// <summary>
    /// Null cells become "", so rows can be compared with plain string arrays.
    /// </summary>
    private static List<string[]> Rows(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value?.ToString() ?? "").ToArray()).ToList();

    [Fact]
    public void ActivityDialogListsTheNewestEntryFirst()
    {
        Sta(() =>
        {
            // Read as AddInRuntime reads them; the workbook's folder under _calisma exists once written.
            var workbook = "activity-" + Guid.NewGuid().ToString("N");
            // The 20 ms gap gives the two entries different times, so the newest-first order can
            // be checked.
            ActivityLog.Append(workbook, "import", "a.pdf", "S1");
            Thread.Sleep(20);
            ActivityLog.Append(workbook, "snip", "b.pdf", "S2");
            using var form = new ActivityDialog(ActivityLog.ReadShared(workbook));
            form.Show();
            var grid = Rows(One<DataGridView>(form));
            // Skip(2) leaves out the first two columns and compares only action, file and sheet.
            Assert.Equal(new[] { ActivityLog.ActionLabel("snip"), "b.pdf", "S2" }, grid[0].Skip(2));
            Assert.Equal(new[] { ActivityLog.ActionLabel("import"), "a.pdf", "S1" }, grid[1].Skip(2));
            // Dragging the custom header calls user32, which Mono lacks; the screen must survive it.
            Send(Find<Control>(form, "customHeader"), 0x201, 1, new(200, 10));
        });
    }

    [Fact]
    public void ReconciliationDialogReconcilesTwoLists()
    {
        Sta(() =>
        {
            // "inv 1" with "100.00" is expected to pair with "INV-1" with "100,00", despite the
            // different case, separator and decimal mark.
            var left = new[] { ("INV-1", "100,00"), ("INV-2", "50,00") };
            var right = new[] { ("inv 1", "100.00"), ("INV-3", "7,00") };
            using var form = new ReconciliationDialog(left, right);
            form.Show();
            var grid = Rows(One<DataGridView>(form));
            // Rows come out as the match first, then the left-only row, then the right-only row.
            // The right-only row has an empty left amount.
            Assert.Equal(new[] { "INV-1", "100,00", "100.00", "Eşleşti" }, grid[0].Take(4));
            Assert.Equal("Sağda yok", grid[1][3]);
            Assert.Equal(new[] { "INV-3", "", "7,00", "Solda yok" }, grid[2].Take(4));
            ButtonNamed(form, "Excel'e yaz").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
            // Result holds all three rows, not only the matched one.
            Assert.Equal(3, form.Result.Count);
        });
    }

    [Fact]
    public void FspDialogListsTheStatementChecks()
    {
        Sta(() =>
        {
            // The parts 100 + 200 equal the total of 300, which the first check reports as
            // consistent.
            var current = new List<string[]> { new[] { "Satış", "100" }, new[] { "Maliyet", "200" }, new[] { "Toplam", "300" } };
            var prior = new List<string[]> { new[] { "Toplam", "250" } };
            using var form = new FspDialog(current, prior);
            form.Show();
            var items = One<ListBox>(form).Items.Cast<string>().ToList();
            Assert.Equal(2, items.Count);
            Assert.Contains("tutarlı", items[0]);
            Assert.Contains("140", items[1]);
        });
    }

    [Fact]
    public void ExcelAgentDialogTurnsTheInstructionIntoSteps()
    {
        Sta(() =>
        {
            using var form = new ExcelAgentDialog();
            form.Show();
            One<TextBox>(form).Text = "Faturaları eşleştir ve toplam kontrolü yap";
            ButtonNamed(form, "Çalıştır").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
            // The steps come in the order the instruction names them: matching, then the sum
            // check.
            Assert.Equal(new[] { "document-matching", "sum-check" }, form.Steps);
            Assert.StartsWith("Faturaları", form.Instruction);
        });
    }

    [Fact]
    public void WebSnipDialogCapturesAPagesTextFromItsUrl()
    {
        var port = FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // The listener serves exactly one request and then ends. The test waits on it at the end
        // to be sure the page was fetched.
        var serve = Task.Run(() =>
        {
            var ctx = http.GetContext();
            var body = Encoding.UTF8.GetBytes("<html><body><h1>Kurlar</h1><p>USD &amp; EUR</p></body></html>");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        });
        Sta(() =>
        {
            // Shown is needed because the load awaits and has to come back to this thread through
            // the form.
            using var form = Shown(new WebSnipDialog());
            var url = One<TextBox>(form, t => !t.Multiline);
            var preview = One<TextBox>(form, t => t.Multiline);
            // The spaces around the address must be trimmed, as the Url check below shows.
            url.Text = $"  http://127.0.0.1:{port}/kur  ";
            ButtonNamed(form, "Yükle").PerformClick();
            // Loading is asynchronous, so messages are pumped until the preview has text.
            Pump(() => preview.Text.Length > 0);
            ButtonNamed(form, "Hücreye aktar").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal($"http://127.0.0.1:{port}/kur", form.Url);
            // Tags are stripped, "&amp;" is decoded, and the heading and paragraph are joined by
            // one space.
            Assert.Equal("Kurlar USD & EUR", form.CapturedText);
        });
        Assert.True(serve.Wait(5000));
    }

    [Fact]
    public void FeedbackDialogHandsTheMessageToOnSendAndWaitsForTheResult()
    {
        Sta(() =>
        {
            string? subject = null, body = null;
            Action<string>? done = null;
            // OnSend only records its arguments, so the test decides when and with what result the
            // send finishes.
            using var form = new FeedbackDialog { OnSend = (s, b, d) => { subject = s; body = b; done = d; } };
            form.Show();
            var boxes = All(form).OfType<TextBox>().ToList();
            boxes.Single(t => t.Multiline).Text = "  Tablo aktarımı çok iyi.  ";
            // The subject box is found by its default text, then blanked; a blank subject falls
            // back to that default.
            boxes.Single(t => t.Text == UiText.FeedbackSubject).Text = " ";
            var send = ButtonNamed(form, UiText.Send);
            send.PerformClick();
            Assert.Equal(UiText.FeedbackSubject, subject);
            // The message reaches OnSend trimmed and after a line break, behind whatever the
            // dialog puts first.
            Assert.EndsWith(Environment.NewLine + "Tablo aktarımı çok iyi.", body);
            // The button stays disabled until done is called.
            Assert.False(send.Enabled);
            // A blank result restores the button without a message box.
            done!("");
            Assert.True(send.Enabled);
            Assert.Equal(UiText.Send, send.Text);
        });
    }

    [Fact]
    public void ImportDocumentsDialogKeepsEachFileOnceWithItsFolder()
    {
        Sta(() =>
        {
            var a = Path.Combine(Path.GetTempPath(), "ui-import-" + Guid.NewGuid().ToString("N") + ".pdf");
            var b = Path.Combine(Path.GetTempPath(), "ui-import-" + Guid.NewGuid().ToString("N") + ".txt");
            using var form = new ImportDocumentsDialog();
            form.Show();
            var list = One<ListBox>(form);
            // The file pickers are modal; the items they produce go through the dialog's own AddItem.
            var addItem = typeof(ImportDocumentsDialog).GetMethod("AddItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            addItem.Invoke(form, new object[] { list, a, "Bankalar" });
            // The same path in another case is dropped, and the first folder stays.
            addItem.Invoke(form, new object[] { list, a.ToUpperInvariant(), "Diğer" });
            addItem.Invoke(form, new object[] { list, b, "Bankalar" });
            One<TextBox>(form).Text = "  Yeni  ";
            ButtonNamed(form, UiText.RibbonLabel("btnImport")).PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal("Yeni", form.FolderName);
            // The folder name is trimmed. The files keep the order in which they were added.
            Assert.Equal(new[] { (a, "Bankalar"), (b, "Bankalar") }, form.SelectedFiles.Select(i => (i.Path, i.Folder)));
            Assert.Equal(2, list.Items.Count);
        });
    }

    [Fact]
    public void OrganizeDialogMovesTheSelectedFolderToANewOne()
    {
        Sta(() =>
        {
            using var form = new OrganizeDialog(_fx.Session);
            form.Show();
            var tree = One<TreeView>(form);
            // The tree fills asynchronously, so messages are pumped until it has nodes.
            Pump(() => tree.Nodes.Count > 0);
            // Folder nodes sit under the first root and carry the folder name in Tag.
            var node = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => (string)n.Tag == _fx.Folder);
            tree.SelectedNode = node;
            var files = One<DataGridView>(form);
            Assert.Equal(_fx.Document.FileName, Assert.Single(Rows(files))[0]);
            var moved = _fx.Folder + "-b";
            // This text box is picked out by its width of 160. The spaces around the name must be
            // trimmed, as the checks below show.
            One<TextBox>(form, t => t.Width == 160).Text = " " + moved + " ";
            try
            {
                ButtonNamed(form, UiLang.T("Klasöre taşı", "Move to folder")).PerformClick();
                Assert.Equal(moved, _fx.Document.Folder);
                Assert.Equal(moved, (string)tree.SelectedNode.Tag);
            }
            finally
            {
                // The original folder is restored and saved even on failure, because the fixture
                // and other tests expect it.
                _fx.Document.Folder = _fx.Folder;
                _fx.Session.Save();
            }
        });
    }

    [Fact]
    public void DocuMineDialogAnswersAQuestionFromTheDocuments()
    {
        Sta(() =>
        {
            using var form = new DocuMineDialog(_fx.Session);
            form.Show();
            One<TextBox>(form).Text = "Fatura numarası nedir?";
            ButtonNamed(form, "Analiz et").PerformClick();
            // The answers come asynchronously, so messages are pumped until there is at least one.
            Pump(() => form.Answers.Count > 0);
            var answer = form.Answers.Single(a => a.DocumentId == _fx.Document.Id);
            Assert.Equal(UiInvoiceFixture.InvoiceNo, answer.Answer);
            // The grid shows the answer in column 1 and the file name in column 2.
            Assert.Contains(Rows(One<DataGridView>(form)), r => r[1] == UiInvoiceFixture.InvoiceNo && r[2] == _fx.Document.FileName);
        });
    }

    [Fact]
    public void DocumentMatchingDialogMatchesSheetRowsToDocumentsOnOpen()
    {
        Sta(() =>
        {
            // The first row matches nothing. The second row carries the fixture's invoice number.
            var rows = new List<IReadOnlyList<string>> { new[] { "yok-boyle-bir-sey", "1" }, new[] { UiInvoiceFixture.InvoiceNo, "gida" } };
            using var form = new DocumentMatchingDialog(_fx.Session, rows);
            form.Show();
            Pump(() => form.Hits.Count > 0);
            var hit = form.Hits.Single(h => h.DocumentId == _fx.Document.Id);
            // The hit's ExcelRow is the index into rows, 1 here, found on the invoice number with
            // score 100.
            Assert.Equal((1, "Fatura No", 100), (hit.ExcelRow, hit.MatchedOn, hit.Score));
            // The grid shows that row as "2", one more than the hit's ExcelRow.
            Assert.Contains(Rows(One<DataGridView>(form)), r => r[0] == "2" && r[2] == _fx.Document.FileName);
        });
    }

    [Fact]
    public void FormExtractionDialogSavesADefaultTemplateAndExtractsItsFields()
    {
        Sta(() =>
        {
            using var form = new FormExtractionDialog(_fx.Session);
            form.Show();
            // Opening the dialog with no templates stores exactly one template in the session's
            // state.
            Assert.Same(form.Template, Assert.Single(_fx.Session.State.Templates));
            Assert.Equal(6, form.Template.Fields.Count);
            ButtonNamed(form, "Toplu çıkar").PerformClick();
            var row = form.Rows.Single(r => r["Belge"] == _fx.Document.FileName);
            Assert.Equal(UiInvoiceFixture.InvoiceNo, row["Fatura No"]);
            Assert.Equal("1234567890", row["Vergi No"]);
            // Seven columns is one more than the six fields, which matches the extra "Belge" key
            // in each row.
            Assert.Equal(7, One<DataGridView>(form).Columns.Count);
        });
    }

    [Fact]
    public void HeaderRowComboBoxSelectsByExcelRowAndFallsBackToTheFirst()
    {
        Sta(() =>
        {
            using var combo = new HeaderRowComboBox();
            combo.CreateControl();
            var changes = 0;
            combo.SelectedIndexChanged += (_, _) => changes++;
            combo.AddItem(new HeaderRowItem { ExcelRow = 3, Headers = new[] { "Tarih", "Tutar" } });
            combo.AddItem(new HeaderRowItem { ExcelRow = 5, Headers = new[] { "Fatura\nNo" } });
            // Selecting row 5 picks index 1 and raises one change event. Row 42 does not exist, so
            // the selection falls back to index 0, and the count reaches 2.
            combo.SelectExcelRow(5);
            Assert.Equal((1, 5, 1), (combo.SelectedIndex, combo.SelectedExcelRow, changes));
            combo.SelectExcelRow(42);
            Assert.Equal((0, 3, 2), (combo.SelectedIndex, combo.SelectedExcelRow, changes));
            combo.BeginUpdate();
            // Index 99 set inside BeginUpdate and EndUpdate ends on index 1, the last item, and
            // raises no further event.
            combo.SelectedIndex = 99;
            combo.EndUpdate();
            Assert.Equal((1, 2), (combo.SelectedIndex, changes));
            combo.ClearItems();
            // With no items, SelectedExcelRow reports -1.
            Assert.Equal(-1, combo.SelectedExcelRow);
        });
    }

    [Fact]
    public void FeedbackResultsReadAsSentOnlyWhenTheyAre()
    {
        Assert.True(UiText.LooksLikeSent("Geri bildiriminiz gönderildi. Teşekkürler."));
        Assert.True(UiText.LooksLikeSent("Your feedback was sent. Thank you."));
        Assert.False(UiText.LooksLikeSent("Feedback could not be sent: timeout"));
        // A partial success with errors does not count as sent.
        Assert.False(UiText.LooksLikeSent("2 mail sent, 1 error(s):\nx@y"));
        Assert.False(UiText.LooksLikeSent("Şu anda başka bir gönderim var. Bitmesini bekleyin."));
        // The result text is trimmed. Text that is not recognised gets the localized failure
        // prefix and a line break.
        Assert.Equal("Your feedback was sent.", UiText.FeedbackEmailResult.Localized(" Your feedback was sent. "));
        Assert.Equal(UiLang.T("Geri bildirim gönderilemedi:\n", "Feedback could not be sent:\n") + "No such host is known",
            UiText.FeedbackEmailResult.Localized("No such host is known"));
    }
}
