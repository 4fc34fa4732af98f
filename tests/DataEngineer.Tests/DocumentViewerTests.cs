using System.Drawing;
using System.Windows.Forms;
using DataEngineer.Core;
using DataEngineer.UI.Controls;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using static DataEngineer.Tests.TestUi;

namespace DataEngineer.Tests;

/// <summary>Runs the real viewer in a window (under Xvfb) and drives its page view with mouse messages.</summary>
public class DocumentViewerTests
{
    private const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, MK_LBUTTON = 1;

    [Fact]
    public void RegionDrawnInTextModeCommitsTheWordsInsideIt()
    {
        var dir = Path.Combine(Path.GetTempPath(), "de-viewer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var pdfPath = Path.Combine(dir, "words-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var pdfPage = builder.AddPage(PageSize.A4);
        // Enough words for the text layer to be trusted; only the first two are inside the region.
        pdfPage.AddText("Alpha Beta", 14, new PdfPoint(72, 700), font);
        pdfPage.AddText("Delta", 14, new PdfPoint(400, 700), font);
        pdfPage.AddText("Gamma Epsilon Zeta", 14, new PdfPoint(72, 600), font);
        pdfPage.AddText("Theta Iota Kappa", 14, new PdfPoint(72, 500), font);
        File.WriteAllBytes(pdfPath, builder.Build());

        var session = new WorkbookSession("viewer-test-" + Guid.NewGuid().ToString("N"));
        var doc = session.ImportFile(pdfPath);

        var commits = new List<SnipCommittedEventArgs>();
        Sta(() =>
        {
            using var form = new Form { Width = 900, Height = 900 };
            var viewer = new DocumentViewerControl();
            form.Controls.Add(viewer);
            viewer.AttachSession(session);
            viewer.SnipCommitted += (_, e) => commits.Add(e);
            form.Show();
            Application.DoEvents();
            viewer.OpenImported(doc);
            viewer.Mode = SnipMode.Text;
            Application.DoEvents();

            var view = All(viewer).OfType<ContinuousPdfView>().First();
            // Page 1 is fitted to the view's width at zoom 1 and sits 12 px from its top-left
            // corner, so PDF points map to client pixels by one scale.
            var scale = (view.AutoScrollMinSize.Width - 24) / 595.0;
            Point ToClient(double x, double y) => new((int)(12 + x * scale), (int)(12 + (842 - y) * scale));
            // Around "Alpha Beta" (x 72..141, baseline 700, 14 pt), clear of "Delta" at x 400.
            var from = ToClient(60, 725);
            var to = ToClient(200, 690);
            Send(view, WM_LBUTTONDOWN, MK_LBUTTON, from);
            Send(view, WM_MOUSEMOVE, MK_LBUTTON, new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2));
            Send(view, WM_MOUSEMOVE, MK_LBUTTON, to);
            Send(view, WM_LBUTTONUP, 0, to);
            Application.DoEvents();
        });

        var commit = Assert.Single(commits);
        Assert.Equal(SnipMode.Text, commit.Mode);
        Assert.Equal(1, commit.Page);
        Assert.Equal("Alpha Beta", commit.Text);
        Directory.Delete(dir, true);
    }
}
