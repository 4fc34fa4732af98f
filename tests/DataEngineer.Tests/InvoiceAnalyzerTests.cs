/*
 * Checks invoice recognition: profiling a generated PDF and filling its ledger row, telling
 * accounting slips from invoices, and reading a foreign invoice. It also covers splitting a file
 * that holds two invoices, picking the date tied to the invoice number, and parsing amounts,
 * exchange rates and dates. Most tests build TextToken lists with Page, so each word's position is
 * known exactly without a PDF.
 */
using DataEngineer.Core;
using Xunit;

namespace DataEngineer.Tests;

public class InvoiceAnalyzerTests
{
    /// <summary>Lines of words laid top-down on a page, 14 pt apart, words 5 pt per letter.</summary>
    private static List<TextToken> Page(int page, params string[] lines)
    {
        var tokens = new List<TextToken>();
        for (var i = 0; i < lines.Length; i++)
        {
            // Each line starts at x 40 and each word advances by 5 pt per letter plus a 4 pt gap:
            // "Fatura" covers x 40..70, and "No:" starts at 74.
            var x = 40.0;
            foreach (var word in lines[i].Split(' '))
            {
                // Line i sits at Y 800 − 14 × i, so later lines have smaller Y.
                tokens.Add(new TextToken { Page = page, Text = word, Bounds = new PdfRect { X = x, Y = 800 - i * 14, Width = word.Length * 5, Height = 9 } });
                x += word.Length * 5 + 4;
            }
        }
        return tokens;
    }

    private static readonly string[] InvoiceBody = TestUi.InvoiceLines("ABC2024000000123");

    [Fact]
    public void PdfInvoiceIsProfiledAndMatchedToItsLedgerRow()
    {
        var path = TestUi.Pdf(Path.Combine(Path.GetTempPath(), "fatura-" + Guid.NewGuid().ToString("N") + ".pdf"), InvoiceBody);
        try
        {
            DocumentProfile profile;
            using (var pdf = new PdfDocumentService(path))
                profile = pdf.Analyze(allowOcr: false);

            Assert.True(profile.IsInvoice);
            Assert.Equal("ABC2024000000123", profile.InvoiceNumber);
            Assert.Equal("15.01.2024", profile.Date);
            Assert.Equal("ABC Gida Ltd. Sti.", profile.Vendor);
            Assert.Equal("1234567890", profile.TaxId);
            // The amount stays as printed text, and the printed TL is reported as the currency
            // code TRY.
            Assert.Equal("1.200,00", profile.Amount);
            Assert.Equal("TRY", profile.Currency);

            var doc = new ImportedDocument { FileName = Path.GetFileName(path), FullPath = path };
            // The description contains the invoice number, and the amount equals the invoice
            // total.
            var row = new LedgerRow { ExcelRow = 2, Description = "ABC2024000000123 gida alisi", LedgerAmount = 1200m };
            var fill = Assert.Single(InvoiceLedgerEngine.Fill(new[] { row }, new[] { (doc, profile) }, new InvoiceMatchPlan()));
            Assert.Equal("ABC2024000000123", fill.InvoiceNo);
            Assert.Equal("15.01.2024", fill.InvoiceDate);
            Assert.Equal(1200m, fill.InvoiceAmount);
            // fill.Result is the failure message, so a mismatch reason shows when the check fails.
            Assert.True(UiText.IsMatchOk(fill.Result), fill.Result);

            // A credit row takes the invoice with the ledger's sign, so the gap stays small.
            var credit = new LedgerRow { ExcelRow = 3, Description = "ABC2024000000123 iade", LedgerAmount = -1190m };
            var refund = Assert.Single(InvoiceLedgerEngine.Fill(new[] { credit }, new[] { (doc, profile) }, new InvoiceMatchPlan()));
            // The invoice is taken as −1200, and −1200 − (−1190) = −10; an unsigned 1200 would
            // leave a gap of 2390.
            Assert.Equal(-10m, refund.Difference);

            // A saved plan finds its ledger amount and trade date columns by header once they move.
            var saved = InvoiceMatchPlan.Build(LedgerSheet.FromGrid(new[] { new[] { "Kayıt Açıklama", "Muavin Tutar", "İşlem Tarihi" } }, 1, 1), null);
            var moved = InvoiceMatchPlan.Build(LedgerSheet.FromGrid(new[] { new[] { "Kayıt Açıklama", "Not", "Ek", "İşlem Tarihi", "Muavin Tutar" } }, 1, 1), saved);
            // Columns are 0-based: in the saved layout the amount is at 1 and the date at 2, and
            // after the move they are at 4 and 3.
            Assert.Equal((4, 3), (moved.LedgerAmountColumn, moved.TradeDateColumn));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AccountingSlipPagesAreNotTheInvoice()
    {
        // The first page is a slip with account codes and debit and credit columns, placed ahead
        // of the real invoice page.
        var slip = Page(1, "MAHSUP FISI Fis No: 42", "Hesap Kodu Hesap Adi Borc Alacak", "770.01 Genel Giderler 1.000,00", "320.01 ABC Gida 1.000,00");
        var invoice = Page(2, InvoiceBody);

        Assert.True(InvoiceAnalyzer.IsAccountingSlip("Hesap Kodu Borç Alacak 1.000,00", "mahsup.pdf"));
        // The same file name with an invoice body is not a slip, so the file name alone doesn't
        // decide.
        Assert.False(InvoiceAnalyzer.IsAccountingSlip(string.Join(" ", InvoiceBody), "mahsup.pdf"));
        // With a slip page first, only the invoice page's tokens are kept.
        Assert.All(InvoiceAnalyzer.PreferInvoicePageTokens(slip.Concat(invoice).ToList()), t => Assert.Equal(2, t.Page));
        Assert.False(InvoiceAnalyzer.IsPureAccountingSlip(null, "x.pdf", slip.Concat(invoice).ToList()));

        var slipOnly = InvoiceAnalyzer.FromTokens(slip, null, "fis.pdf");
        Assert.True(InvoiceAnalyzer.IsPureAccountingSlip(slipOnly.FullText, "fis.pdf", slip));
        Assert.False(slipOnly.IsInvoice);
        // When every page is a slip, no tokens are kept at all.
        Assert.Empty(InvoiceAnalyzer.PreferInvoicePageTokens(slip));
    }

    [Fact]
    public void ForeignInvoiceKeepsItsCurrencyAndPrintedRate()
    {
        var tokens = Page(1, "Acme Trading Inc.", "INVOICE", "Invoice No: INV-2024-0042", "Invoice Date: March 5, 2024",
            "Exchange Rate: 1 USD = 32,5000 TL", "Subtotal 1,000.00 USD", "Total Due 1,000.00 USD");
        var profile = InvoiceAnalyzer.FromTokens(tokens, null, "inv.pdf");

        Assert.True(profile.IsInvoice);
        Assert.True(InvoiceAnalyzer.HasForeignInvoiceBody(profile.FullText!));
        Assert.Equal("INV-2024-0042", profile.InvoiceNumber);
        // "March 5, 2024" comes back as 05.03.2024, day first.
        Assert.Equal("05.03.2024", profile.Date);
        Assert.Equal("USD", profile.Currency);
        // Amount is text in the printed English form, "1,000.00", and parses to 1000.
        Assert.True(InvoiceAnalyzer.TryParseAmount(profile.Amount, out var amount) && amount == 1000m);
        Assert.True(InvoiceAnalyzer.TryParseFxRate(profile.FxRate, out var rate) && rate == 32.5m);
        Assert.Contains(32.5m, InvoiceAnalyzer.PrintedRateCandidates(profile.FullText, tokens));
        Assert.True(InvoiceAnalyzer.HasCodeSuffixedForeignAmount(profile.FullText));
        // Amounts suffixed only with TL are not foreign amounts, even next to a printed USD rate.
        Assert.False(InvoiceAnalyzer.HasCodeSuffixedForeignAmount("1 USD = 32,50 TL Toplam 1.200,00 TL"));
    }

    [Fact]
    public void TwoInvoicesInOneFileBecomeTwoProfiles()
    {
        var first = Page(1, "e-Arsiv Fatura", "Fatura No: AAA2024000000001", "Fatura Tarihi: 01.02.2024", "Odenecek Tutar 100,00 TL");
        var second = Page(2, "e-Arsiv Fatura", "Fatura No: BBB2024000000002", "Fatura Tarihi: 03.02.2024", "Odenecek Tutar 250,00 TL");
        var all = first.Concat(second).ToList();
        var doc = new ImportedDocument { FileName = "toplu.pdf" };

        // One profile built over both pages is split into one profile per invoice, in page order.
        var split = InvoiceAnalyzer.ExpandBundledInvoices(new[] { (doc, InvoiceAnalyzer.FromTokens(all, null, "toplu.pdf")) });

        Assert.Equal(new[] { "AAA2024000000001", "BBB2024000000002" }, split.Select(p => p.Profile.InvoiceNumber));
        Assert.Equal(new[] { "100,00", "250,00" }, split.Select(p => p.Profile.Amount));
        Assert.Equal(new[] { "01.02.2024", "03.02.2024" }, split.Select(p => p.Profile.Date));
        Assert.All(InvoiceAnalyzer.TokensOfInvoice(all, "BBB2024000000002"), t => Assert.Equal(2, t.Page));
        // An invoice number absent from the tokens yields no tokens.
        Assert.Empty(InvoiceAnalyzer.TokensOfInvoice(all, "CCC2024000000003"));
    }

    [Fact]
    public void DateTiedToInvoiceNumberBeatsOtherDates()
    {
        var tokens = Page(1, "Siparis Tarihi: 01.01.2024", "x", "x", "x", "x", "x",
            "Fatura No: ABC2024000000777", "Fatura Tarihi: 20.02.2024", "Vade Tarihi: 20.03.2024");

        Assert.Equal("20.02.2024", InvoiceAnalyzer.PickDateTiedToInvoiceNo(tokens, "ABC2024000000777"));
        // An invoice number absent from the tokens gives null rather than some other date.
        Assert.Null(InvoiceAnalyzer.PickDateTiedToInvoiceNo(tokens, "XYZ2024000000001"));
        // With no text passed, the date is still picked from the tokens.
        Assert.Equal("20.02.2024", InvoiceAnalyzer.PickInvoiceDatePublic(null, tokens));
    }

    [Theory]
    [InlineData("1.234,56", 1234.56)]      // TR: dot groups, comma decimal
    [InlineData("1,234.56", 1234.56)]      // EN: comma groups, dot decimal
    [InlineData("1.500", 1500)]            // single mark before three digits groups thousands
    [InlineData("12,5", 12.5)]             // single mark otherwise is the decimal
    [InlineData("1.234.56", 1234.56)]      // dots for both
    [InlineData("₺1 234,56 TL", 1234.56)]  // space grouping, currency marks
    [InlineData("(1.234,56)", -1234.56)]   // brackets
    [InlineData("1.234,56-", -1234.56)]    // trailing minus
    [InlineData("-$12.50", -12.5)]
    public void AmountsReadTurkishAndEnglishForms(string text, double expected)
    {
        Assert.True(InvoiceAnalyzer.TryParseAmount(text, out var value));
        // Each expected value converts from double to decimal exactly.
        Assert.Equal((decimal)expected, value);
    }

    [Theory]
    [InlineData("15.01.2024")]
    [InlineData("doğrulandı")]
    [InlineData("")]
    public void NonAmountsAreRefused(string text) => Assert.False(InvoiceAnalyzer.TryParseAmount(text, out _));

    [Fact]
    public void RatesReadEverySingleMarkAsDecimal()
    {
        // Unlike TryParseAmount, which reads "1.500" as 1500, a single dot here is a decimal
        // point: 34.123.
        Assert.True(InvoiceAnalyzer.TryParseFxRate("1 USD = 34.123 TL", out var rate));
        Assert.Equal(34.123m, rate);
        Assert.True(InvoiceAnalyzer.TryParseFxRate("32,5432", out rate));
        Assert.Equal(32.5432m, rate);
        Assert.False(InvoiceAnalyzer.TryParseFxRate("kur yok", out _));
    }

    [Theory]
    [InlineData("15.01.2024")]
    [InlineData("01/15/2024")]            // month first when the day cannot be a month
    [InlineData("2024-01-15T10:30:00")]
    [InlineData("15 Ocak 2024")]
    [InlineData("January 15, 2024")]
    [InlineData("45306")]                 // Excel serial
    public void DatesReadTurkishEnglishAndExcelForms(string text)
    {
        // Excel serial 45306 counts days from 30 December 1899; 45292 is 1 January 2024, plus 14
        // gives 15 January.
        Assert.Equal(new DateTime(2024, 1, 15), InvoiceAnalyzer.TryParseExcelDate(text));
    }

    [Fact]
    public void ImpossibleDatesAreNull()
    {
        // 31 February does not exist, so an impossible calendar date gives null rather than
        // rolling over.
        Assert.Null(InvoiceAnalyzer.TryParseDate("31.02.2024"));
        Assert.Null(InvoiceAnalyzer.TryParseDate("1.234,56"));
        Assert.Null(InvoiceAnalyzer.TryParseExcelDate(""));
    }
}
