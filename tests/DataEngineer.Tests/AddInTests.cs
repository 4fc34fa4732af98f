/*
 * Drives the Excel add-in's commands end to end and checks what reaches the cells and which
 * windows open. InExcel builds a fresh workbook on an STA thread and points ExcelDnaUtil at it. It
 * then runs the body and returns one "TypeName: Text" entry for each form that appeared, so a test
 * can assert that exactly one dialog opened, or none. The tests run in the same xUnit collection
 * as UiScreensTests, so they never run in parallel with that collection's tests.
 */
using System.Windows.Forms;
using DataEngineer.Core;
using DataEngineer.ExcelAddIn;
using DataEngineer.UI.Controls;
using DataEngineer.UI.Dialogs;
using ExcelDna.Integration;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using static DataEngineer.Tests.TestUi;

namespace DataEngineer.Tests;

[Collection(nameof(UiScreensTests))]
public class AddInTests
{
    /// <summary>
    /// Runs the body on an STA thread with a fresh stand-in Excel; every window that opens is noted
    /// and closed, so a modal dialog or message box cannot hang the test, and disposed at the end,
    /// so no later test's theme change reaches a dialog of this thread.
    /// </summary>
    private static List<string> InExcel(Action<Excel.Application> body)
    {
        // Gets one "TypeName: Text" entry per window closed; Split(':')[0] later takes the type
        // name back out.
        var opened = new List<string>();
        // Keeps the closed forms themselves so they can be disposed only after the Idle hook is
        // gone.
        var closed = new List<Form>();
        void CloseOpenForms(object? s, EventArgs e)
        {
            // ToList takes a snapshot, because closing a form removes it from
            // Application.OpenForms while the loop is still running.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                opened.Add(form.GetType().Name + ": " + form.Text);
                form.Close();
                closed.Add(form);
            }
        }
        Sta(() =>
        {
            // Idle also fires inside a modal ShowDialog or MessageBox loop, so a dialog is closed
            // as soon as its loop runs out of messages.
            Application.Idle += CloseOpenForms;
            try
            {
                using var excelWindow = new Form();
                // Hwnd comes from a real window's handle, so any code that reads the application's
                // window gets a valid one.
                var app = new Excel.Application { Hwnd = excelWindow.Handle.ToInt32() };
                app.Workbooks.Add();
                // Set before the body runs, so every call made inside the body reaches this
                // application and its new workbook.
                ExcelDnaUtil.Application = app;
                body(app);
            }
            finally
            {
                // Unhooked before disposal so no later Idle event reaches a form being disposed.
                Application.Idle -= CloseOpenForms;
                closed.ForEach(f => f.Dispose());
            }
        });
        return opened;
    }

    [Fact]
    public void UnlicensedCommandOpensOnlyTheLicenceDialog()
    {
        // Precondition: no licence is usable here, so the licence check is what this test
        // exercises.
        Assert.False(LicenseService.IsUsable);
        var opened = InExcel(app =>
        {
            var sheet = (Excel.Worksheet)app.ActiveSheet!;
            sheet.Range["A1"].Value2 = "Kayıt Açıklama";
            // Handle is the licence-gated entry: it opens only LicenseDialog, and matching never
            // writes into B1.
            AddInRuntime.Handle("btnMatching");
            Assert.Null(sheet.Range["B1"].Value2);
        });
        Assert.Equal(nameof(LicenseDialog), Assert.Single(opened).Split(':')[0]);
    }

    [Fact]
    public void MatchCommandWritesTheInvoiceIntoItsLedgerRow()
    {
        // A random nine-digit middle gives each run its own 16-character number, e.g. "ADD" +
        // "123456789" + "0123".
        var invoiceNo = "ADD" + new Random().Next(100000000, 999999999) + "0123";
        var path = Pdf(Path.Combine(Path.GetTempPath(), "addin-" + invoiceNo + ".pdf"),
            "ABC Gida Ltd. Sti.", "VKN: 1234567890", "e-Arsiv Fatura", "Fatura No: " + invoiceNo,
            "Fatura Tarihi: 15-01-2024", "Odenecek Tutar 1.200,00 TL");

        var opened = InExcel(app =>
        {
            var sheet = (Excel.Worksheet)app.ActiveSheet!;
            sheet.Range["A1"].Value2 = "Kayıt Açıklama";
            sheet.Range["B1"].Value2 = "Muavin Tutar";
            sheet.Range["C1"].Value2 = "Fatura No";
            sheet.Range["D1"].Value2 = "Fatura Tarihi";
            sheet.Range["E1"].Value2 = "Fatura Tutarı";
            // The description contains the invoice number and B2 holds the same 1200 the PDF
            // prints, so row 2 is the match.
            sheet.Range["A2"].Value2 = invoiceNo + " gida alisi";
            sheet.Range["B2"].Value2 = 1200.0;
            var session = AddInRuntime.Session!;
            // Imported into the shared session; the finally block removes it so later tests don't
            // match against this invoice.
            var doc = session.ImportFile(path);
            try
            {
                // Run, unlike Handle above, writes the match with no window opening, as the empty
                // list at the end checks.
                AddInRuntime.Run("btnMatching");
                // Value2 of a range is a 1-based object[,]; Skip(2) starts at column C, and the
                // date comes back as dd.MM.yyyy.
                var row = (object[,])sheet.Range["A2", "Z2"].Value2;
                var cells = Enumerable.Range(1, row.GetLength(1)).Select(c => Convert.ToString(row[1, c])).ToList();
                Assert.Equal(new[] { invoiceNo, "15.01.2024", "1200", "Faturayı aç" }, cells.Skip(2).Take(4));
            }
            finally { session.RemoveDocument(doc.Id); }
        });
        File.Delete(path);
        Assert.Empty(opened);
    }

    [Fact]
    public void StartedAddInWritesSnipsAndRevealsTheSourceOfASelectedCell()
    {
        var opened = InExcel(app =>
        {
            var addIn = new AddIn();
            // AutoOpen builds the add-in's menu, which the next line counts as 17 controls.
            addIn.AutoOpen();
            Assert.Equal(17, app.CommandBars["Data Engineer Menu"].Controls.Count);
            var sheet = (Excel.Worksheet)app.ActiveSheet!;
            var session = AddInRuntime.Session!;
            var doc = session.ImportFile(Pdf(Path.Combine(Path.GetTempPath(), "snip-" + Guid.NewGuid().ToString("N") + ".pdf"), "Alpha Beta Gamma"));
            AddInRuntime.Run("btnTextSnip");
            var viewer = ViewerHost.Viewer!;
            Assert.Equal(SnipMode.Text, viewer.Mode);

            // Calling the handler directly stands in for the viewer's event; the text goes to the
            // active cell A1, and the snip is recorded against the sheet and cell.
            AddInRuntime.OnSnipCommitted(viewer, new SnipCommittedEventArgs { Mode = SnipMode.Text, Document = doc, Page = 1, Text = "Alpha Beta" });
            Assert.Equal("Alpha Beta", sheet.Range["A1"].Value2);
            Assert.Equal(doc.Id, session.FindSnip(sheet.Name, "A1")?.DocumentId);

            // A bulk export stacks each table one blank row below the one before.
            sheet.Range["C3"].Select();
            // Two rows of two cells: the first table fills C3:D4, C5 stays blank, and the second
            // fills C6:D7.
            var grid = new TableGrid { Rows = { new[] { "a", "1" }, new[] { "b", "2" } } };
            var item = new TableExportItem { Table = grid };
            AddInRuntime.OnSnipCommitted(viewer, new SnipCommittedEventArgs { Mode = SnipMode.TableScan, Document = doc, Table = grid, Bulk = new[] { item, item } });
            Assert.Equal(new object[] { "a", "b", null!, "a", "b" }, Enumerable.Range(3, 5).Select(r => sheet.Range["C" + r].Value2));

            // Writing a snip holds the reveal off for a while; the test lifts the hold.
            AddInRuntime.SuppressSnipReveal(TimeSpan.Zero);
            // Selecting A1, which holds a snip, makes the snip's document the one the viewer
            // shows.
            viewer.ShowDocumentsPanel();
            sheet.Range["A1"].Select();
            Assert.Equal(doc.Id, viewer.ActiveDocument?.Id);
            // AutoClose runs while the Excel window still exists, before InExcel disposes it.
            addIn.AutoClose();
        });
        Assert.Empty(opened);
    }
}
