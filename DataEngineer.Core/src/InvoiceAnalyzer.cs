using System.Globalization;
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

/// <summary>Belgenin kelimelerinden fatura okur.</summary>
public static class InvoiceAnalyzer
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const RegexOptions Opt = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    private static readonly Regex CurrencyMark = new(
        @"^(?:TL|TRY|YTL|USD|EUR|GBP|CHF|₺|\$|€|£)\s*|\s*(?:TL|TRY|YTL|USD|EUR|GBP|CHF|₺|\$|€|£)$", Opt | RegexOptions.IgnoreCase);

    // Date forms, matched on LedgerColumns.Normalize'd text (lower case, Turkish letters folded).
    private const string NumericDate = @"(\d{1,2})\s*[./-]\s*(\d{1,2})\s*[./-]\s*(\d{4}|\d{2})";
    private const string IsoDate = @"(\d{4})[./-](\d{1,2})[./-](\d{1,2})";
    private const string DayMonthName = @"(\d{1,2})[ ./-]*([a-z]{3,9})\.?[ ./,-]*(\d{4})";
    private const string MonthNameDay = @"\b([a-z]{3,9})\.? (\d{1,2})(?:st|nd|rd|th)?,? (\d{4})";
    private static readonly Regex DateScan = new(
        $@"(?<![\d.,])(?:{NumericDate}(?!\d)|{IsoDate}(?!\d)|{DayMonthName}|{MonthNameDay})", Opt);
    private static readonly string[] Months = { "oca jan", "sub feb", "mar", "nis apr", "may", "haz jun", "tem jul", "agu aug", "eyl sep", "eki oct", "kas nov", "ara dec" };

    private static readonly Regex IssueDateLabel = new(@"(?:fatura|duzenlenme|duzenleme|belge|invoice|issue) ?(?:tarihi|date)|date of issue", Opt);
    private static readonly Regex AnyDateLabel = new(@"\b(?:tarih|tarihi|date)\b", Opt);
    private static readonly Regex OtherDateLabel = new(@"vade|son odeme|\bdue\b|irsaliye|siparis|\border\b|delivery|teslim|sevk", Opt);

    private static readonly Regex NumberLabel = new(
        @"\b(?:fatura|belge|invoice|bill)\s*(?:no|nr|num(?:aras[ıi]|ber)?|#)\s*\.?\s*[:#]?\s*([A-Z0-9][A-Z0-9\-/]{2,31})",
        Opt | RegexOptions.IgnoreCase);
    /// <summary>GİB number: three-character series, year, nine-digit serial (ABC2024000000001).</summary>
    private static readonly Regex GibNumber = new(@"\b([A-ZÇĞİÖŞÜ0-9]{3}20\d{2}\d{9})\b", Opt);
    private static readonly Regex TaxIdLabel = new(
        @"\b(?:vkn|tckn|v\.k\.n|vergi (?:kimlik )?(?:no|numarasi)|t\.?c\.? kimlik no|tax (?:id|no|number)|vat (?:id|no|number))\b[^0-9]{0,30}?(\d{10,11})(?!\d)", Opt);
    private static readonly Regex CompanyMark = new(@"(?<![a-z])(?:a\.s\.?|ltd|sti|limited|anonim|sirketi|inc|llc|gmbh|corp|plc)(?![a-z])", Opt);
    private static readonly Regex PayableLabel = new(@"odenecek|amount due|total due|balance due|payable", Opt);
    private static readonly Regex GrandLabel = new(@"vergiler dahil|genel toplam|grand total|invoice total|total amount|toplam tutar", Opt);

    private static readonly Regex InvoiceMark = new(@"\b(?:e-?arsiv|e-?fatura|ettn|fatura (?:no|numarasi|tarihi|tipi)|invoice)\b", Opt);
    private static readonly Regex ForeignInvoice = new(@"\b(?:invoice|rechnung|facture)\b", Opt);
    private static readonly Regex ForeignTotal = new(@"\b(?:total|amount due|balance due|subtotal|betrag|summe|montant)\b", Opt);
    private static readonly Regex TicketMark = new(@"\b(?:e-?ticket|electronic ticket|ticket (?:no|number)|e-?bilet|bilet no|pnr|booking reference)\b", Opt);
    private static readonly Regex TripMark = new(@"\b(?:passenger|yolcu|flight|ucus|sefer|departure|kalkis)\b", Opt);
    private static readonly Regex SuffixedForeign = new(
        @"(?<![\d.,])\d+(?:[.,\s]\d{3})*[.,]\d{2}\s?(?:USD|EUR|GBP|CHF)\b(?!\s*=)", Opt | RegexOptions.IgnoreCase);

    private static readonly Regex SlipTitle = new(@"\b(?:mahsup|tediye|tahsil|muhasebe|yevmiye) fis|\bjournal voucher\b", Opt);
    private static readonly Regex SlipAccount = new(@"\bhesap (?:kodu|adi|no)\b", Opt);
    private static readonly Regex SlipName = new(@"\b(?:fis|fisi|mahsup|tediye|yevmiye|muhasebe|slip|voucher)\b", Opt);
    /// <summary>Marks only an invoice carries; a slip that books an invoice still lacks them.</summary>
    private static readonly Regex SlipInvoiceMark = new(@"\bettn\b|odenecek tutar|vergiler dahil", Opt);

    private static readonly Regex RateEquals = new(@"(?<![\d.,])1(?:[.,]0{1,4})? ?(?:usd|eur|gbp|chf) ?= ?(\d{1,3}[.,]\d{2,6})", Opt);
    private static readonly Regex RateLabel = new(
        @"\b(?:doviz kuru|kur|kuru|exchange rate|fx rate|currency rate|(?:usd|eur|gbp|chf) (?:kuru|rate))\s*[:=]?\s*(?:\(?(?:usd|eur|gbp|chf|tl|try)\)?\s*[:=]?\s*)?(\d{1,3}[.,]\d{2,6})(?![\d.,]*\d)", Opt);

    /// <summary>
    /// Turkish and English money forms: "1.234,56", "1,234.56", "1 234,56", "1.234.56", "₺1.234,56",
    /// "1.234,56 TL". Brackets and a leading or trailing minus make the value negative. A single
    /// separator before exactly three digits groups thousands ("1.500" is 1500), as in ledgers.
    /// </summary>
    public static bool TryParseAmount(string? text, out decimal value)
    {
        value = 0;
        var t = Clean(text);
        var negative = false;
        // Brackets, a sign and a currency mark can wrap one another: "(1.234,56 TL)", "-$12.50".
        for (var pass = 0; pass < 3 && t.Length > 1; pass++)
        {
            t = CurrencyMark.Replace(t, "").Trim();
            if (t.Length > 1 && t[0] == '(' && t[^1] == ')') { negative = true; t = t[1..^1].Trim(); }
            else if (t.Length > 1 && t[0] is '-' or '−') { negative = true; t = t[1..].Trim(); }
            else if (t.Length > 1 && t[^1] == '-') { negative = true; t = t[..^1].Trim(); }
            else if (t.Length > 1 && t[0] == '+') t = t[1..].Trim();
        }

        if (Regex.IsMatch(t, @"^\d{1,3}(?: \d{3})+(?:[.,]\d+)?$"))
            t = t.Replace(" ", "");
        var canon = Canonical(t, rate: false);
        if (canon is null || !decimal.TryParse(canon, NumberStyles.AllowDecimalPoint, Inv, out value))
            return false;
        if (negative) value = -value;
        return true;
    }

    /// <summary>
    /// A printed rate: "32,5432", "32.5432", "1 USD = 32,5432 TL". A single separator is always the
    /// decimal mark, so "34.123" is 34,123.
    /// </summary>
    public static bool TryParseFxRate(string? text, out decimal value)
    {
        value = 0;
        var t = Clean(text);
        var eq = t.LastIndexOf('=');
        if (eq >= 0) t = t[(eq + 1)..];
        var m = Regex.Match(t, @"\d[\d.,]*\d|\d");
        var canon = m.Success ? Canonical(m.Value, rate: true) : null;
        return canon != null && decimal.TryParse(canon, NumberStyles.AllowDecimalPoint, Inv, out value);
    }

    /// <summary>
    /// A whole cell holding a date: 15.01.2024, 15/01/24, 15-01-2024 (day first; 03/15/2024 reads
    /// month first because 15 is no month), 2024-01-15, "15 Ocak 2024", "15 Jan 2024", "January 15,
    /// 2024". A trailing time is ignored.
    /// </summary>
    public static DateTime? TryParseDate(string? text)
    {
        var t = Regex.Replace(LedgerColumns.Normalize(text), @"(?:\s+|t)\d{1,2}:\d{2}(?::\d{2}(?:\.\d+)?)?(?:\s*[ap]m)?$", "").Trim();
        Match m;
        if ((m = Regex.Match(t, $"^{NumericDate}$")).Success)
        {
            int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value), y = Year(m.Groups[3].Value);
            return b > 12 ? Make(y, a, b) : Make(y, b, a);
        }
        if ((m = Regex.Match(t, $"^{IsoDate}$")).Success)
            return Make(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        if ((m = Regex.Match(t, $"^{DayMonthName}$")).Success && MonthOf(m.Groups[2].Value) is { } mo)
            return Make(int.Parse(m.Groups[3].Value), mo, int.Parse(m.Groups[1].Value));
        if ((m = Regex.Match(t, $"^{MonthNameDay}$")).Success && MonthOf(m.Groups[1].Value) is { } mo2)
            return Make(int.Parse(m.Groups[3].Value), mo2, int.Parse(m.Groups[2].Value));
        return null;
    }

    /// <summary>A ledger date cell: an Excel serial (45306 is 15.01.2024) or date text.</summary>
    public static DateTime? TryParseExcelDate(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        if (Regex.IsMatch(t, @"^\d+(?:[.,]\d+)?$"))
        {
            var serial = double.Parse(t.Replace(',', '.'), Inv);
            return serial is >= 1 and < 2958466 ? DateTime.FromOADate(serial).Date : null;
        }
        return TryParseDate(t);
    }

    /// <summary>
    /// Reads the invoice pages (slip pages left out): number after its label (or a GİB number),
    /// issue date, seller, VKN/TCKN, the total InvoiceLines finds (Ödenecek Tutar first), its
    /// currency and a printed rate.
    /// </summary>
    public static DocumentProfile FromTokens(List<TextToken> tokens, string? fullText, string? fileName = null)
    {
        tokens ??= new List<TextToken>();
        var text = string.IsNullOrWhiteSpace(fullText) ? string.Join(" ", tokens.Select(t => t.Text)) : fullText!;
        var slip = IsPureAccountingSlip(text, fileName, tokens);
        var page = PreferInvoicePageTokens(tokens);
        if (page.Count == 0) page = tokens;
        var rows = RowsOf(page);
        var lines = rows.Count > 0 ? rows.Select(r => r.Text).ToList() : text.Split('\n').ToList();
        var pageText = string.Join("\n", lines);
        var docCur = page.Count > 0 ? Cur(InvoiceLines.DocumentCurrency(page)) : "";
        var number = LabelledNumber(lines) ?? (GibNumber.Match(pageText) is { Success: true } g ? g.Groups[1].Value : null);
        var total = TotalOf(page, docCur);
        var currency = total?.Currency is { Length: > 0 } code ? Cur(code) : docCur;
        return new DocumentProfile
        {
            Tokens = tokens,
            FullText = fullText ?? text,
            IsInvoice = !slip && (IsLikelyInvoice(text, fileName) || HasForeignInvoiceBody(text) || HasTravelTicketBody(text)
                                  || number != null && total != null),
            InvoiceNumber = number,
            Date = DateOfLines(lines),
            Vendor = VendorOf(rows),
            TaxId = TaxIdLabel.Match(LedgerColumns.Normalize(pageText)) is { Success: true } tax ? tax.Groups[1].Value : null,
            Amount = total?.Amount.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")),
            Currency = currency.Length > 0 ? currency : null,
            FxRate = PickPrintedRatePublic(pageText, page),
        };
    }

    public static bool IsLikelyInvoice(string fullText, string? fileName)
    {
        var n = LedgerColumns.Normalize(fullText);
        return InvoiceMark.IsMatch(n)
               || n.Contains("fatura") && Regex.IsMatch(n, @"\b(?:toplam|kdv|odenecek)\b")
               || Regex.IsMatch(LedgerColumns.Normalize(Path.GetFileName(fileName ?? "")), "fatura|invoice|e-?arsiv");
    }

    /// <summary>True when every page is an accounting slip (muhasebe fişi) and none an invoice.</summary>
    public static bool IsPureAccountingSlip(string? fullText, string? fileName, IReadOnlyList<TextToken> tokens) =>
        tokens is { Count: > 0 }
            ? tokens.GroupBy(PageOf).All(g => !IsInvoicePage(PageBody(g), fileName ?? ""))
            : !IsInvoicePage(fullText ?? "", fileName ?? "");

    /// <summary>One page of a muhasebe fişi (mahsup/tediye/tahsil fişi, borç/alacak over account codes).</summary>
    public static bool IsAccountingSlip(string body, string fileName)
    {
        var n = LedgerColumns.Normalize(body);
        if (SlipInvoiceMark.IsMatch(n)) return false;
        var name = LedgerColumns.Normalize(Path.GetFileNameWithoutExtension(fileName ?? ""));
        return SlipTitle.IsMatch(n)
               || n.Contains("borc") && n.Contains("alacak") && (SlipAccount.IsMatch(n) || SlipName.IsMatch(name));
    }

    /// <summary>The tokens of the invoice pages (slip pages left out); empty when no page is an invoice.</summary>
    public static List<TextToken> PreferInvoicePageTokens(IReadOnlyList<TextToken> tokens)
    {
        var keep = new HashSet<int>(tokens.GroupBy(PageOf).Where(g => IsInvoicePage(PageBody(g), "")).Select(g => g.Key));
        return tokens.Where(t => keep.Contains(PageOf(t))).ToList();
    }

    public static bool HasForeignInvoiceBody(string text)
    {
        var n = LedgerColumns.Normalize(text);
        return ForeignInvoice.IsMatch(n) && ForeignTotal.IsMatch(n);
    }

    public static bool HasTravelTicketBody(string text)
    {
        var n = LedgerColumns.Normalize(text);
        return TicketMark.IsMatch(n) && TripMark.IsMatch(n);
    }

    /// <summary>An amount written with a foreign code after it ("1.250,00 EUR"); "1 USD = 32,50" is a rate.</summary>
    public static bool HasCodeSuffixedForeignAmount(string? text) => SuffixedForeign.IsMatch(text ?? "");

    /// <summary>A file holding several invoices (each page labelled with its own number) becomes one pair per invoice.</summary>
    public static IReadOnlyList<(ImportedDocument Doc, DocumentProfile Profile)> ExpandBundledInvoices(IReadOnlyList<(ImportedDocument Doc, DocumentProfile Profile)> docs)
    {
        var result = new List<(ImportedDocument Doc, DocumentProfile Profile)>();
        foreach (var (doc, profile) in docs)
        {
            var parts = InvoicesOf(profile.Tokens ?? new List<TextToken>());
            if (parts.Count < 2)
            {
                result.Add((doc, profile));
                continue;
            }
            foreach (var part in parts)
            {
                var one = FromTokens(part.Tokens, null, doc.FileName);
                one.InvoiceNumber = part.Number;
                one.UsedOcr = profile.UsedOcr;
                one.UsedCloud = profile.UsedCloud;
                result.Add((doc, one));
            }
        }
        return result;
    }

    public static string? PickPrintedRatePublic(string? fullText, IReadOnlyList<TextToken> tokens) =>
        RateMatches(fullText, tokens).Select(m => m.Groups[1].Value).FirstOrDefault(s => TryParseFxRate(s, out var v) && v > 0);

    /// <summary>Every printed rate: "1 USD = 32,5432" forms first, then values after a rate label (Döviz Kuru, Exchange Rate).</summary>
    public static IEnumerable<decimal> PrintedRateCandidates(string? fullText, IReadOnlyList<TextToken> tokens) =>
        RateMatches(fullText, tokens)
            .Select(m => TryParseFxRate(m.Groups[1].Value, out var v) ? v : 0m)
            .Where(v => v > 0)
            .Distinct()
            .ToList();

    /// <summary>The pages of the invoice with this number; empty when no invoice in the file carries it.</summary>
    public static List<TextToken> TokensOfInvoice(List<TextToken> tokens, string invoiceNo)
    {
        var parts = InvoicesOf(tokens);
        var want = InvoiceKeys.Compact(invoiceNo);
        var hit = parts.FirstOrDefault(p => want.Length > 0 && InvoiceKeys.Compact(p.Number) == want);
        if (hit.Tokens is null)
            hit = parts.FirstOrDefault(p => InvoiceKeys.Same(p.Number, invoiceNo));
        return hit.Tokens ?? new List<TextToken>();
    }

    /// <summary>
    /// The date printed nearest the invoice number (same row, or a row within 60 pt on its page):
    /// e-Arşiv forms put «Fatura Tarihi» just under «Fatura No». Due and delivery dates are passed over.
    /// </summary>
    public static string? PickDateTiedToInvoiceNo(List<TextToken> tokens, string invoiceNo)
    {
        var want = InvoiceKeys.Compact(invoiceNo);
        if (want.Length < 4 || tokens is not { Count: > 0 }) return null;
        var rows = RowsOf(tokens);
        DateTime? best = null;
        var bestScore = double.MinValue;
        foreach (var anchor in rows.Where(r => InvoiceKeys.Compact(r.Text).Contains(want)))
        foreach (var row in rows.Where(r => r.Page == anchor.Page && Math.Abs(r.Y - anchor.Y) <= 60))
        {
            var n = LedgerColumns.Normalize(row.Text);
            if (RowDate(n) is not { } d) continue;
            var score = -Math.Abs(row.Y - anchor.Y) + (AnyDateLabel.IsMatch(n) ? 40 : 0) - (OtherDateLabel.IsMatch(n) ? 100 : 0);
            if (score <= bestScore) continue;
            bestScore = score;
            best = d;
        }
        return best?.ToString("dd.MM.yyyy", Inv);
    }

    public static string? PickInvoiceDatePublic(string? fullText, List<TextToken> tokens) =>
        DateOfLines(tokens is { Count: > 0 } ? RowsOf(tokens).Select(r => r.Text) : (fullText ?? "").Split('\n'));

    // ---- helpers ----

    private sealed record Row(int Page, double Y, List<TextToken> Tokens)
    {
        public string Text => string.Join(" ", Tokens.Select(t => t.Text));
    }

    private static int PageOf(TextToken t) => t.Page <= 0 ? 1 : t.Page;

    private static double Mid(TextToken t) => t.Bounds.Y + t.Bounds.Height / 2;

    /// <summary>Words whose middles lie within 4 pt (or half their height) share a row; rows run top-down.</summary>
    private static List<Row> RowsOf(IEnumerable<TextToken> tokens)
    {
        var rows = new List<Row>();
        foreach (var t in tokens.Where(t => !string.IsNullOrWhiteSpace(t.Text)).OrderBy(PageOf).ThenByDescending(Mid).ThenBy(t => t.Bounds.X))
        {
            var last = rows.Count > 0 ? rows[^1] : null;
            if (last != null && last.Page == PageOf(t) && Math.Abs(last.Y - Mid(t)) <= Math.Max(4, t.Bounds.Height / 2))
                last.Tokens.Add(t);
            else
                rows.Add(new Row(PageOf(t), Mid(t), new List<TextToken> { t }));
        }
        foreach (var r in rows)
            r.Tokens.Sort((a, b) => a.Bounds.X.CompareTo(b.Bounds.X));
        return rows;
    }

    private static string PageBody(IEnumerable<TextToken> page) => string.Join(" ", RowsOf(page).Select(r => r.Text));

    private static bool IsInvoicePage(string body, string fileName) =>
        HasForeignInvoiceBody(body) || HasTravelTicketBody(body) || !IsAccountingSlip(body, fileName);

    /// <summary>
    /// Splits a file into invoices: an invoice page whose labelled number differs from the current
    /// one starts the next invoice; slip pages and pages without a number stay with the current one.
    /// </summary>
    private static List<(string? Number, List<TextToken> Tokens)> InvoicesOf(IReadOnlyList<TextToken> tokens)
    {
        var parts = new List<(string? Number, List<TextToken> Tokens)>();
        foreach (var page in tokens.GroupBy(PageOf).OrderBy(g => g.Key))
        {
            var rows = RowsOf(page);
            var number = IsInvoicePage(string.Join(" ", rows.Select(r => r.Text)), "")
                ? LabelledNumber(rows.Select(r => r.Text))
                : null;
            if (parts.Count == 0 || number != null && parts[^1].Number != null
                && InvoiceKeys.Compact(number) != InvoiceKeys.Compact(parts[^1].Number))
            {
                parts.Add((number, page.ToList()));
                continue;
            }
            parts[^1].Tokens.AddRange(page);
            if (parts[^1].Number is null)
                parts[^1] = (number, parts[^1].Tokens);
        }
        return parts;
    }

    /// <summary>The value after «Fatura No», «Belge No», «Invoice No/Number/#» on the same row.</summary>
    private static string? LabelledNumber(IEnumerable<string> lines) =>
        lines.SelectMany(l => NumberLabel.Matches(l).Cast<Match>())
            .Select(m => m.Groups[1].Value.TrimEnd('-', '/'))
            .FirstOrDefault(v => v.Any(char.IsDigit));

    /// <summary>
    /// Payable total first (Ödenecek Tutar, Amount Due), then the grand total, then any; a total in
    /// the page's foreign currency before others, then the largest.
    /// </summary>
    private static InvoiceLine? TotalOf(IReadOnlyList<TextToken> tokens, string currency)
    {
        if (tokens.Count == 0) return null;
        return InvoiceLines.ExtractTotals(tokens, currency.Length > 0 ? currency : null)
            .Where(t => t.Amount > 0)
            .OrderBy(t => PayableLabel.IsMatch(LedgerColumns.Normalize(t.Description)) ? 0 : GrandLabel.IsMatch(LedgerColumns.Normalize(t.Description)) ? 1 : 2)
            .ThenByDescending(t => currency is not ("" or "TRY") && Cur(t.Currency) == currency)
            .ThenByDescending(t => t.Amount)
            .FirstOrDefault();
    }

    private static string Cur(string code) => code.ToUpperInvariant() is "TL" or "YTL" ? "TRY" : code.ToUpperInvariant();

    /// <summary>The seller: the first company-looking row (A.Ş., Ltd. Şti., Inc, GmbH) above the buyer block («Sayın», «Bill To»).</summary>
    private static string? VendorOf(List<Row> rows)
    {
        foreach (var row in rows)
        {
            var n = LedgerColumns.Normalize(row.Text);
            if (n.StartsWith("sayin") || n.Contains("bill to") || n.StartsWith("alici")) break;
            if (!CompanyMark.IsMatch(n)) continue;
            // A row may hold several blocks side by side; the block with the company mark is the name.
            var block = new List<TextToken>();
            foreach (var t in row.Tokens)
            {
                if (block.Count > 0 && t.Bounds.X - (block[^1].Bounds.X + block[^1].Bounds.Width) > 24)
                {
                    if (CompanyMark.IsMatch(LedgerColumns.Normalize(string.Join(" ", block.Select(b => b.Text))))) break;
                    block.Clear();
                }
                block.Add(t);
            }
            return string.Join(" ", block.Select(b => b.Text)).Trim();
        }
        return null;
    }

    /// <summary>Issue-date labels win over a bare «Tarih»/«Date», which wins over an unlabelled date; due and delivery rows are skipped.</summary>
    private static string? DateOfLines(IEnumerable<string> lines)
    {
        var bestRank = 3;
        DateTime? best = null;
        foreach (var n in lines.Select(LedgerColumns.Normalize))
        {
            var rank = IssueDateLabel.IsMatch(n) ? 0 : OtherDateLabel.IsMatch(n) ? 3 : AnyDateLabel.IsMatch(n) ? 1 : 2;
            if (rank >= bestRank || RowDate(n) is not { } d) continue;
            bestRank = rank;
            best = d;
        }
        return best?.ToString("dd.MM.yyyy", Inv);
    }

    /// <summary>The date after an issue-date label on the row, else the row's first date.</summary>
    private static DateTime? RowDate(string norm)
    {
        var label = IssueDateLabel.Match(norm);
        return FirstDate(label.Success ? norm[(label.Index + label.Length)..] : norm);
    }

    private static DateTime? FirstDate(string norm) =>
        DateScan.Matches(norm).Cast<Match>().Select(m => TryParseDate(m.Value)).FirstOrDefault(d => d != null);

    private static IEnumerable<Match> RateMatches(string? fullText, IReadOnlyList<TextToken> tokens)
    {
        var n = LedgerColumns.Normalize(string.IsNullOrWhiteSpace(fullText) ? string.Join(" ", tokens.Select(t => t.Text)) : fullText);
        return RateEquals.Matches(n).Cast<Match>().Concat(RateLabel.Matches(n).Cast<Match>());
    }

    private static string Clean(string? text) =>
        (text ?? "").Replace('\u00A0', ' ').Replace('\u202F', ' ').Replace('\u2009', ' ').Trim();

    /// <summary>Digits and separators to an invariant number; null when the grouping is not a number's.</summary>
    private static string? Canonical(string t, bool rate)
    {
        if (!Regex.IsMatch(t, @"^\d(?:[\d.,]*\d)?$")) return null;
        int lastDot = t.LastIndexOf('.'), lastComma = t.LastIndexOf(',');
        if (lastDot >= 0 && lastComma >= 0)
        {
            // Both marks: the last one is the decimal mark, the other groups thousands.
            var dec = Math.Max(lastDot, lastComma);
            var group = dec == lastDot ? ',' : '.';
            var frac = t[(dec + 1)..];
            return Grouped(t[..dec], group) && frac.All(char.IsDigit) ? t[..dec].Replace(group.ToString(), "") + "." + frac : null;
        }
        var sep = lastDot >= 0 ? '.' : lastComma >= 0 ? ',' : '\0';
        if (sep == '\0') return t;
        var parts = t.Split(sep);
        if (parts.Length == 2)
            return !rate && parts[1].Length == 3 && parts[0].Length <= 3 && parts[0] != "0"
                ? parts[0] + parts[1]
                : parts[0] + "." + parts[1];
        // Several of one mark: all group thousands ("1.234.567"), or the last one is the decimal
        // mark before two digits ("1.234.56").
        if (Grouped(t, sep)) return t.Replace(sep.ToString(), "");
        var last = t.LastIndexOf(sep);
        return t.Length - last - 1 <= 2 && Grouped(t[..last], sep)
            ? t[..last].Replace(sep.ToString(), "") + "." + t[(last + 1)..]
            : null;
    }

    private static bool Grouped(string s, char group) =>
        Regex.IsMatch(s, @"^\d{1,3}(?:" + Regex.Escape(group.ToString()) + @"\d{3})*$");

    /// <summary>Two-digit years below 70 are 20xx.</summary>
    private static int Year(string y)
    {
        var v = int.Parse(y);
        return y.Length == 4 ? v : v < 70 ? 2000 + v : 1900 + v;
    }

    private static int? MonthOf(string word)
    {
        if (word.Length < 3) return null;
        var i = Array.FindIndex(Months, m => m.Split(' ').Contains(word[..3]));
        return i < 0 ? null : i + 1;
    }

    private static DateTime? Make(int year, int month, int day) =>
        year is >= 1900 and <= 2100 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
            ? new DateTime(year, month, day)
            : null;
}
