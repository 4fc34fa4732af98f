/*
 * Builds PDFs, a bitmap, a scanned page, a Word file and a text file at run time and opens each
 * through PdfDocumentService. The tests check page counts and sizes, rendered pixels, and the
 * words read back together with their bounds in points. The PDFs come from PdfPig's
 * PdfDocumentBuilder, the pictures from System.Drawing, and the .docx from a hand-made zip.
 * DarkPixels counts the pixels with brightness under 0.5 inside a rectangle, which is how the
 * tests check where ink landed on a rendered page.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text;
using DataEngineer.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace DataEngineer.Tests;

/// <summary>Documents opened through PdfDocumentService: PDF pages drawn, scanned pages read by OCR, Word and text files.</summary>
public class DocumentPagesTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test writes into its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "de-pages-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void PdfPageIsDrawnAtTheRequestedWidthAndEachPageKeepsItsSize()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A4 is 595 × 842 pt; "FATURA" is 40 pt text whose baseline sits at y 740.
        builder.AddPage(PageSize.A4).AddText("FATURA", 40, new PdfPoint(60, 740), font);
        // The second page is landscape, 842 × 595 pt, to show that page sizes are kept per page.
        builder.AddPage(842, 595).AddText("Ek", 12, new PdfPoint(60, 500), font);
        var path = Path.Combine(_dir, "iki sayfa.pdf");
        File.WriteAllBytes(path, builder.Build());

        using var pdf = new PdfDocumentService(path);
        // The precision argument 1 compares to one decimal place.
        Assert.Equal(842, pdf.GetPageWidth(2), 1);
        Assert.Equal(595, pdf.GetPageHeight(2), 1);
        // Rendering at 600 px wide scales 842 pt of height to 600 × 842 / 595 = 849.07 px, hence
        // 849 below.
        using var page = pdf.Render(1, 600);
        // The drawn-text fallback page is always 900 px wide: 600 px is the PDF's own picture.
        Assert.Equal(600, page.Image.Width);
        Assert.Equal(849, page.Image.Height, 1.0);
        // "FATURA" lies in the top-left corner (x 60..220 pt, y 740..770 pt).
        Assert.True(DarkPixels(page.Image, new Rectangle(60, 60, 120, 30)) > 100);
        Assert.Equal(0, DarkPixels(page.Image, new Rectangle(60, 400, 400, 300)));
    }

    [Fact]
    public void BlackPageWithoutTextIsReplacedByADrawnPage()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // The whole page is filled black and carries no text, which is the case that triggers the
        // drawn fallback.
        page.SetTextAndFillColor(0, 0, 0);
        page.DrawRectangle(new PdfPoint(0, 0), 595, 842, 1, fill: true);
        var path = Path.Combine(_dir, "siyah.pdf");
        File.WriteAllBytes(path, builder.Build());

        using var pdf = new PdfDocumentService(path);
        using var drawn = pdf.Render(1, 600);
        Assert.Equal(900, drawn.Image.Width);
    }

    [Fact]
    public void ImageFileIsOpenedWithoutRewritingIt()
    {
        // A bitmap whose pink pixels (255, 216, 255) hold the bytes that start a JPEG.
        var path = Path.Combine(_dir, "pembe.bmp");
        using (var picture = new Bitmap(40, 20, PixelFormat.Format24bppRgb))
        {
            using (var g = Graphics.FromImage(picture))
                g.Clear(Color.FromArgb(255, 216, 255));
            picture.Save(path, ImageFormat.Bmp);
        }
        // The bytes are compared again after the service is disposed, so any write made while
        // opening would show.
        var before = File.ReadAllBytes(path);

        using (var pdf = new PdfDocumentService(path))
            Assert.Equal(1, pdf.PageCount);
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void SparsePageKeepsItsWordsWhole()
    {
        // Too few words for the word layer to be trusted, so letters are grouped by line.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        // Three words on two lines: Alpha and Beta share the line at y 700, and Delta is alone at
        // y 600.
        page.AddText("Alpha", 12, new PdfPoint(60, 700), font);
        page.AddText("Beta", 12, new PdfPoint(200, 700), font);
        page.AddText("Delta", 12, new PdfPoint(60, 600), font);
        var path = Path.Combine(_dir, "seyrek.pdf");
        File.WriteAllBytes(path, builder.Build());

        using var pdf = new PdfDocumentService(path);
        // allowOcr: false keeps the read to the PDF's own text, so the words come from letter
        // grouping alone.
        Assert.Equal(new[] { "Alpha", "Beta", "Delta" }, pdf.ExtractStyledWords(1, allowOcr: false).Select(w => w.Text));
    }

    [Fact]
    public async Task ScannedPageIsReadByOcrWithWordBoxesInPoints()
    {
        // An A4 scan at 150 dpi (1240 x 1754 px) with one line of text, put into a PDF as a picture.
        using var scan = new Bitmap(1240, 1754);
        using (var g = Graphics.FromImage(scan))
        using (var font = new Font(FontFamily.GenericSansSerif, 48, GraphicsUnit.Pixel))
        {
            g.Clear(Color.White);
            g.DrawString("FATURA TOPLAM 1250", font, Brushes.Black, 120, 200);
        }
        using var png = new MemoryStream();
        scan.Save(png, ImageFormat.Png);
        var builder = new PdfDocumentBuilder();
        // The picture is stretched over the whole page, so each pixel is 595 / 1240 = 0.48 pt.
        builder.AddPage(PageSize.A4).AddPng(png.ToArray(), new PdfRectangle(0, 0, 595, 842));
        var path = Path.Combine(_dir, "tarama.pdf");
        File.WriteAllBytes(path, builder.Build());

        using (var pdf = new PdfDocumentService(path))
        {
            // The page has no text layer, so finding TOPLAM shows the word came from OCR.
            var toplam = Assert.Single(pdf.ExtractWords(1), w => w.Text == "TOPLAM");
            // Pixel (x, y) of the scan is (x * 0.48, 842 - y * 0.48) in points; the line's top is at y 200 px.
            Assert.InRange(toplam.Bounds.X, 100, 300);
            // The line's top at 200 px maps to 842 − 200 × 0.48 = 746 pt, within 700..760.
            Assert.InRange(toplam.Bounds.Y + toplam.Bounds.Height, 700, 760);
        }
        Assert.Contains("FATURA TOPLAM 1250", await OcrService.MakeSearchableTextAsync(path));
    }

    [Fact]
    public void WordFileBecomesAPdfBesideItWithItsWordsAndTableColumns()
    {
        // A minimal document.xml only: one paragraph with a tab between runs, Turkish dotted and
        // dotless I, and a one-row table of two cells.
        const string xml = """
            <w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>
            <w:p><w:r><w:t>Fatura No ABC-123</w:t></w:r><w:r><w:tab/><w:t>Şirket: Işık Ltd İstanbul</w:t></w:r></w:p>
            <w:tbl><w:tr><w:tc><w:p><w:r><w:t>Toplam</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>1.250,00 TL</w:t></w:r></w:p></w:tc></w:tr></w:tbl>
            </w:body></w:document>
            """;
        var path = Path.Combine(_dir, "fatura.docx");
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write(xml);

        using var pdf = new PdfDocumentService(path);
        // The converted PDF is written beside the source, named with ".pdf" appended to the full
        // file name.
        Assert.True(File.Exists(path + ".pdf"));
        Assert.True(pdf.PrefersTextLayout);
        var words = pdf.ExtractWords(1);
        // Words split at spaces and at the tab, and the table cells follow the paragraph in
        // reading order.
        Assert.Equal(new[] { "Fatura", "No", "ABC-123", "Şirket:", "Işık", "Ltd", "İstanbul", "Toplam", "1.250,00", "TL" },
            words.Select(w => w.Text));
        // The table's second cell starts half way across the text width (56 + 483 / 2 pt).
        Assert.Equal(297.5, words.Single(w => w.Text == "1.250,00").Bounds.X, 0.5);
    }

    [Fact]
    public void TextFileIsLaidOutOnA4PagesAndReadInWindowsTurkish()
    {
        // 25 × "uzun" plus 24 spaces is a 124-character first line.
        var lines = new List<string> { string.Join(" ", Enumerable.Repeat("uzun", 25)) };
        lines.AddRange(Enumerable.Range(2, 149).Select(i => $"satır {i}\tödeme {i * 10}"));
        var text = string.Join("\r\n", lines) + "\r\n";
        var path = Path.Combine(_dir, "ekstre.txt");
        // Written in code page 1254, so ş, ı and ö are single bytes that read back right only
        // through that code page.
        File.WriteAllBytes(path, Encoding.GetEncoding(1254).GetBytes(text));

        using var pdf = new PdfDocumentService(path);
        Assert.Equal(text, pdf.ExtractAllText());
        // 124 characters wrap into 2 lines (17 words fill 84 of 85 columns), so 151 lines fill 63 + 63 + 25 lines.
        Assert.Equal(3, pdf.PageCount);
        var first = pdf.ExtractWords(1);
        // Words with Y above 780 pt form the top line: 17 × 4 letters + 16 spaces = 84 columns.
        Assert.Equal(17, first.Count(w => w.Bounds.Y > 780));
        // The right edge stays inside 595 − 40 pt.
        Assert.True(first.Max(w => w.Bounds.X + w.Bounds.Width) <= 555);
        var last = pdf.ExtractWords(3);
        Assert.Equal(new[] { "satır", "126", "ödeme", "1260" }, last.Take(4).Select(w => w.Text));
        // The tab stops at column 16: 40 pt margin + 16 * 6 pt.
        Assert.Equal(136, last[2].Bounds.X, 3);
        using var page = pdf.Render(3, 800);
        // 800 × 842 / 595 = 1132.1 px tall.
        Assert.Equal(1132, page.Image.Height);
        // The 40 pt margin is 40 × 800 / 595 ≈ 54 px, so the first line's ink starts at about (54,
        // 54).
        Assert.True(DarkPixels(page.Image, new Rectangle(54, 54, 120, 16)) > 20);
    }

    private static int DarkPixels(Bitmap image, Rectangle rect)
    {
        int dark = 0;
        for (int x = rect.Left; x < rect.Right; x++)
            for (int y = rect.Top; y < rect.Bottom; y++)
                if (image.GetPixel(x, y).GetBrightness() < 0.5) dark++;
        return dark;
    }
}
