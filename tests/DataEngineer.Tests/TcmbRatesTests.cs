using System.Diagnostics;
using System.Net.Sockets;
using DataEngineer.Core;
using Xunit;

namespace DataEngineer.Tests;

/// <summary>Starts the TCMB stand-in (stubs/tcmb) on a free loopback port and points TcmbRates at it.</summary>
public sealed class TcmbServer : IDisposable
{
    private readonly Process _server;

    public TcmbServer()
    {
        // FreePort only reports a port that was free a moment ago; the stub then binds it.
        var port = TestUi.FreePort();

        _server = Process.Start(new ProcessStartInfo("python3", $"server.py {port}")
        {
            WorkingDirectory = TestUi.StubDir("tcmb"),
            UseShellExecute = false
        })!;
        // This tries to connect every 100 ms, up to 100 times (about 10 s), and stops at the first
        // success. If every try fails, the constructor carries on and the tests fail on their
        // lookups.
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Environment.SetEnvironmentVariable("DE_TCMB_BASE_URL", $"http://127.0.0.1:{port}");
    }

    public void Dispose()
    {
        // The variable is cleared before the process is stopped, so nothing later reaches a dead
        // port.
        Environment.SetEnvironmentVariable("DE_TCMB_BASE_URL", null);
        if (!_server.HasExited)
            _server.Kill();
        _server.Dispose();
    }
}

public class TcmbRatesTests : IClassFixture<TcmbServer>
{
    /// <summary>One word per token, laid out left to right on a line as a PDF text layer gives them.</summary>
    private static IEnumerable<TextToken> Line(double y, params (double X, string Text)[] cells)
    {
        // Each cell is split into words. A word is 4 units wide per character, and the next word
        // starts one character further on. For example, "Fatura No:" at 40 gives "Fatura" at x 40
        // (width 24) and "No:" at x 68 (width 12).
        foreach (var (x0, text) in cells)
        {
            // X restarts at each cell's own start, so columns line up with their headers whatever
            // the word lengths.
            var x = x0;
            foreach (var word in text.Split(' '))
            {
                yield return new TextToken { Page = 1, Text = word, Bounds = new PdfRect { X = x, Y = y, Width = word.Length * 4.0, Height = 8 } };
                x += (word.Length + 1) * 4.0;
            }
        }
    }

    [Fact]
    public void UsdInvoiceTakesBuyingRateOfDayBeforeInvoiceDate()
    {
        var tokens = new List<TextToken>();
        tokens.AddRange(Line(800, (40, "ACME Software Ltd."), (420, "e-FATURA")));
        tokens.AddRange(Line(760, (40, "Fatura No:"), (130, "ABC2025000000123")));
        tokens.AddRange(Line(745, (40, "Fatura Tarihi:"), (130, "14.01.2025")));
        tokens.AddRange(Line(700, (40, "Sıra No"), (80, "Mal Hizmet"), (200, "Miktar"), (250, "Birim Fiyat"), (390, "KDV Oranı"), (440, "KDV Tutarı"), (490, "Mal Hizmet Tutarı")));
        tokens.AddRange(Line(685, (40, "1"), (80, "Yazılım lisansı"), (200, "1 Adet"), (250, "1.000,00 USD"), (390, "%20"), (440, "200,00 USD"), (500, "1.000,00 USD")));
        tokens.AddRange(Line(640, (300, "Mal Hizmet Toplam Tutarı"), (500, "1.000,00 USD")));
        tokens.AddRange(Line(625, (300, "Hesaplanan KDV(%20)"), (500, "200,00 USD")));
        tokens.AddRange(Line(610, (300, "Vergiler Dahil Toplam Tutar"), (500, "1.200,00 USD")));
        tokens.AddRange(Line(595, (300, "Ödenecek Tutar"), (500, "1.200,00 USD")));
        var doc = new ImportedDocument { FileName = "ABC2025000000123.pdf", FullPath = "/tmp/ABC2025000000123.pdf", PageCount = 1, IsSearchable = true };
        var profile = new DocumentProfile
        {
            IsInvoice = true, Tokens = tokens, FullText = string.Join(" ", tokens.Select(t => t.Text)),
            InvoiceNumber = "ABC2025000000123", Date = "14.01.2025", Amount = "1.200,00", Currency = "USD", Vendor = "ACME Software Ltd."
        };
        // The net 1.000,00 USD, booked at the stand-in's buying rate of 13.01.2025 (35.4103).
        var row = new LedgerRow { ExcelRow = 2, Description = "ABC2025000000123 yazılım lisansı", LedgerAmount = 35410.30m };

        // Assert.Single requires exactly one fill for the one ledger row and one document.
        var fill = Assert.Single(InvoiceLedgerEngine.Fill(new[] { row }, new[] { (doc, profile) }, new InvoiceMatchPlan()));

        Assert.Equal("USD", fill.Currency);
        Assert.Equal(35.4103m, fill.Rate);
        Assert.False(fill.UsedSellingRate);
        // The invoice amount is the net 1.000,00, not the 1.200,00 payable. So 1000 × 35.4103 =
        // 35410.30, which equals the ledger amount and gives a match.
        Assert.Equal(1000m, fill.InvoiceAmount);
        Assert.Equal(35410.30m, fill.InvoiceAmountTl);
    }

    [Fact]
    public void DayWithoutFileTakesLastEarlierDay()
    {
        // Sunday 12.01.2025 and Saturday have no file: Friday 10.01.2025's rates are used.
        Assert.Equal(35.3651m, TcmbRates.Buying("USD", new DateTime(2025, 1, 12)));
        // The lower-case currency code is accepted, and the selling rate uses the same earlier-day
        // fallback as the buying rate.
        Assert.Equal(36.5006m, TcmbRates.Selling("eur", new DateTime(2025, 1, 12)));
        // Before the first file in reach there is no rate at all.
        Assert.Null(TcmbRates.Buying("USD", new DateTime(2024, 12, 20)));
    }
}
