/*
 * Matches each ledger row to one imported invoice document and fills an InvoiceFill with the
 * invoice number, date, currency, exchange rate, amount, TL amount and the page rectangles of
 * those values. Fill works in two passes. The first pass scores every prepared document against a
 * row's search text, narrows the winner's tokens, and settles the currency and the TcmbRates
 * buying, selling and printed rates into a RowWork. DetectSplitDocuments then finds documents
 * whose total is spread over several ledger rows. The second pass resolves amounts from line
 * items, remaining lines, a ledger share or the profile total, tries the rate cascade, locates
 * bounds and sets the result text. The consumedLines dictionary is shared across rows of one split
 * document and fills in row order.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig.Core;

namespace DataEngineer.Core;

public static class InvoiceLedgerEngine
{
    /// <summary>
    /// Rows whose match cell and description are both blank produce no result at all. Results are
    /// not in row order: rows with no matching document are appended during the first loop, and all
    /// other rows are appended in the second loop.
    /// </summary>
    public static List<InvoiceFill> Fill(
        IReadOnlyList<LedgerRow> rows,
        IReadOnlyList<(ImportedDocument Doc, DocumentProfile Profile)> documents,
        InvoiceMatchPlan plan,
        Action<string>? log = null)
    {
        // Rules are reloaded at the start of every call, so the MatchRulesStore.Current reads
        // below and in the helpers use the rules as they stand when the run starts.
        MatchRulesStore.Reload();
        // The parameter is replaced by the expanded list, so preparation, matching and the count
        // used for the list capacity all work on the expanded documents.
        documents = InvoiceAnalyzer.ExpandBundledInvoices(documents);
        var results = new List<InvoiceFill>();
        var profiled = new List<InvoiceKeys.InvoiceMatchPrep>(documents.Count);
        foreach (var (doc, profile) in documents)
        {
            // A document for which TryPrepareMatch returns null is dropped here and can never be
            // matched by any row.
            var prep = InvoiceKeys.TryPrepareMatch(doc, profile);
            if (prep != null)
                profiled.Add(prep);
        }

        var works = new List<RowWork>();

        foreach (var row in rows)
        {
            // A negative MatchColumn means no match column is configured. In that case, or when
            // the cell is blank, the row description is used as the text that documents are scored
            // against.
            var search = plan.MatchColumn >= 0 ? row.Cell(plan.MatchColumn) : "";
            if (string.IsNullOrWhiteSpace(search))
                search = row.Description;
            if (string.IsNullOrWhiteSpace(search))
                continue;

            // The row's own LedgerAmount is the default. A configured ledger column overrides it
            // only when its cell parses as an amount, so an unparsable cell keeps the default.
            var ledger = row.LedgerAmount;
            if (plan.LedgerAmountColumn >= 0 &&
                InvoiceAnalyzer.TryParseAmount(row.Cell(plan.LedgerAmountColumn), out var ledgerCell))
                ledger = ledgerCell;

            var fill = new InvoiceFill { ExcelRow = row.ExcelRow, Description = search, LedgerAmount = ledger };
            InvoiceKeys.InvoiceMatchPrep? match = null;
            // Only positive scores count. A higher score wins, and on an equal score the candidate
            // whose compacted invoice number is longer wins. With equal lengths the earlier
            // candidate stays. Example: two candidates both score 3, with numbers that compact to
            // 4 and 7 characters; the 7-character one is kept.
            var bestScore = 0;
            foreach (var candidate in profiled)
            {
                var score = InvoiceKeys.MatchScore(search, candidate);
                if (score <= 0)
                    continue;
                if (match is null ||
                    (score >= bestScore &&
                     (score != bestScore ||
                      InvoiceKeys.Compact(candidate.Profile.InvoiceNumber).Length >
                      InvoiceKeys.Compact(match.Profile.InvoiceNumber).Length)))
                {
                    match = candidate;
                    bestScore = score;
                }
            }

            // A candidate that scored but has no invoice tokens is treated like no match. The fill
            // gets no Document and the result MatchMissing.
            if (match is null || match.InvoiceTokens.Count == 0)
            {
                fill.InvoiceNo = "";
                fill.Result = UiText.MatchMissing;
                log?.Invoke($"{row.ExcelRow}: {search} → bulunamadı");
                results.Add(fill);
                continue;
            }

            var profile = match.Profile;
            var workTokens = match.InvoiceTokens;
            // The profile is copied with its tokens and full text replaced by the matched
            // invoice's tokens. A missing FxRate is picked from that token text, and an existing
            // one is kept.
            profile = new DocumentProfile
            {
                IsInvoice = profile.IsInvoice,
                Tokens = workTokens,
                FullText = string.Join(" ", workTokens.Select(t => t.Text)),
                InvoiceNumber = profile.InvoiceNumber,
                TaxId = profile.TaxId,
                Date = profile.Date,
                Amount = profile.Amount,
                Currency = profile.Currency,
                FxRate = string.IsNullOrWhiteSpace(profile.FxRate)
                    ? InvoiceAnalyzer.PickPrintedRatePublic(string.Join(" ", workTokens.Select(t => t.Text)), workTokens)
                    : profile.FxRate,
                Vendor = profile.Vendor
            };

            fill.Document = match.Doc;
            fill.InvoiceNo = InvoiceKeys.ResolveDisplayNumber(search, match.Doc, profile);
            // Tokens are narrowed only when the display number selects a strict, non-empty subset
            // of the tokens. The rebuilt profile drops Amount, so the whole-document amount is not
            // reused for TryMatchProfileAmount or FindAmountToken, and it re-picks FxRate from the
            // narrowed text.
            var numberTokens = InvoiceAnalyzer.TokensOfInvoice(workTokens, fill.InvoiceNo);
            if (numberTokens.Count > 0 && numberTokens.Count < workTokens.Count)
            {
                workTokens = numberTokens;
                var newFull = string.Join(" ", workTokens.Select(t => t.Text));
                profile = new DocumentProfile
                {
                    IsInvoice = profile.IsInvoice,
                    Tokens = workTokens,
                    FullText = newFull,
                    InvoiceNumber = fill.InvoiceNo,
                    TaxId = profile.TaxId,
                    Date = profile.Date,
                    Amount = null,
                    Currency = profile.Currency,
                    FxRate = InvoiceAnalyzer.PickPrintedRatePublic(newFull, workTokens),
                    Vendor = profile.Vendor
                };
            }

            // The date is taken in this order: a date tied to the invoice number in the tokens,
            // then the profile date, then a date picked from the full text. It ends as an empty
            // string when all of these fail.
            fill.InvoiceDate = profile.Date ?? "";
            var tiedDate = InvoiceAnalyzer.PickDateTiedToInvoiceNo(workTokens, fill.InvoiceNo);
            if (!string.IsNullOrWhiteSpace(tiedDate))
                fill.InvoiceDate = tiedDate;
            else if (string.IsNullOrWhiteSpace(fill.InvoiceDate))
                fill.InvoiceDate = InvoiceAnalyzer.PickInvoiceDatePublic(profile.FullText, workTokens) ?? "";
            // Currency rules: if the lines say TRY or TL and the text has no foreign amount with a
            // code suffix, the currency is TRY. Otherwise a foreign line currency wins, then a
            // foreign profile currency, then the profile currency or TRY when the lines give
            // nothing. Example: lines give "TL", the text has a code-suffixed foreign amount, and
            // the profile says "USD"; the result is USD.
            var fromLines = InvoiceLines.DocumentCurrency(workTokens);
            var profileCurrency = NormalizeCurrency(profile.Currency);
            if ((fromLines == "TRY" || fromLines == "TL") &&
                !InvoiceAnalyzer.HasCodeSuffixedForeignAmount(profile.FullText))
            {
                fill.Currency = "TRY";
            }
            else
            {
                fill.Currency = IsForeignCurrency(fromLines) ? fromLines
                    : IsForeignCurrency(profileCurrency) ? profileCurrency
                    : string.IsNullOrWhiteSpace(fromLines) ? (string.IsNullOrWhiteSpace(profileCurrency) ? "TRY" : profileCurrency) : fromLines;
            }
            fill.Vendor = profile.Vendor ?? "";
            fill.TaxId = profile.TaxId ?? "";
            if (string.IsNullOrWhiteSpace(fill.Currency))
                fill.Currency = "TRY";

            DateTime? tradeDay = null;
            // TRY and TL rows get a rate of 1. A foreign row takes its trade day from the
            // trade-date column, falling back to the parsed invoice date, and uses the buying rate
            // of the day before. The rate stays null when no day is known.
            if (fill.Currency is "TRY" or "TL")
            {
                fill.Rate = 1m;
            }
            else
            {
                var excelDate = InvoiceAnalyzer.TryParseExcelDate(
                    plan.TradeDateColumn >= 0 ? row.Cell(plan.TradeDateColumn) : "");
                tradeDay = excelDate ?? InvoiceAnalyzer.TryParseDate(fill.InvoiceDate);
                fill.Rate = tradeDay is { } day ? TcmbRates.Buying(fill.Currency, day.AddDays(-1)) : null;
            }

            // The buying rate is captured here because ApplyRateCascade and PickLedgerShare may
            // later overwrite fill.Rate, and the cascade needs the original value.
            var buyRate = fill.Rate;
            decimal? sellRate = null;
            decimal? printedRate = null;
            // The selling rate is fetched only when the buy-then-sell rule is on and a trade day
            // exists. The printed rate is read for any foreign currency.
            if (IsForeignCurrency(fill.Currency))
            {
                printedRate = InvoicePrintedRate(profile);
                if (MatchRulesStore.Current.UseTcmbBuyThenSell && tradeDay is { } day)
                    sellRate = TcmbRates.Selling(fill.Currency, day.AddDays(-1));
            }

            // Rows are buffered instead of finished here because split detection needs every
            // matched row before any amount can be resolved.
            works.Add(new RowWork
            {
                Row = row,
                Fill = fill,
                Ledger = ledger,
                Match = match,
                Profile = profile,
                WorkTokens = workTokens,
                FromLines = fromLines,
                TradeDay = tradeDay,
                BuyRate = buyRate,
                SellRate = sellRate,
                PrintedRate = printedRate
            });
        }

        var splits = DetectSplitDocuments(works, log);

        // Bölünmüş belgenin toplamı yalnız ilk satırda geçer; diğer satırlar öncekilerin
        // çıktığı kalemlerle eşleştirilirse aynı kalem sayıları ikinci kez kullanılırdı.
        var consumedLines = new Dictionary<string, List<InvoiceLine>>(StringComparer.OrdinalIgnoreCase);

        foreach (var work in works)
        {
            var row = work.Row;
            var fill = work.Fill;
            var ledger = work.Ledger;
            var match = work.Match;
            var profile = work.Profile;
            var workTokens = work.WorkTokens;
            var fromLines = work.FromLines;
            var tradeDay = work.TradeDay;
            var buyRate = work.BuyRate;
            var sellRate = work.SellRate;
            var printedRate = work.PrintedRate;

            // A row counts as part of a split document when its id is in splits. This includes
            // rows of that document whose ledger is zero or null, even though such rows were not
            // part of the ledger sum.
            var splitDocId = SplitDocId(work);
            var isSplitDoc = splitDocId.Length > 0 && splits.ContainsKey(splitDocId);
            var ledgerShareUsed = false;

            InvoiceAmountPick pick;
            if (isSplitDoc)
            {
                // One consumed-line list is kept per split id and shared by all rows of that
                // document. Because rows run in order, earlier rows claim invoice lines before
                // later ones.
                if (!consumedLines.TryGetValue(splitDocId, out var used))
                    consumedLines[splitDocId] = used = new List<InvoiceLine>();

                pick = InvoiceLines.HasRemainingProductLines(workTokens, fill.Currency, used)
                    ? InvoiceLines.ResolveRemaining(workTokens, ledger, fill.Currency, fill.Rate, sellRate, printedRate, used)
                    : new InvoiceAmountPick
                    {
                        FailedMatch = true,
                        NoTotals = true
                    };
                // Lines are recorded as consumed only for an exact, verified, positive pick that
                // has lines. Any weaker pick falls back to a share of the ledger amount measured
                // against the document total (the dip).
                if (!pick.FailedMatch && !pick.NoTotals && pick.Amount > 0 && pick.Lines is { Count: > 0 } && pick.Exact && !pick.NotVerified)
                {
                    used.AddRange(pick.Lines);
                }
                else if (splits.TryGetValue(splitDocId, out var splitInfo))
                {
                    // ledgerShareUsed suppresses the rate cascade below, because PickLedgerShare
                    // has already chosen the rate and its flags.
                    pick = PickLedgerShare(fill, ledger, tradeDay, profile, splitInfo);
                    ledgerShareUsed = !pick.FailedMatch && pick.Amount > 0;
                }
            }
            else
            {
                // Non-split rows resolve against all of the row's work tokens, with no record of
                // lines that other rows have used.
                pick = InvoiceLines.Resolve(workTokens, ledger, fill.Currency, fill.Rate, sellRate, printedRate);
            }

            // Döviz + muavin kırılımı: TCMB'nin satış kuruyla yapılan hesapta toplam
            // muavin ile tam oturmuyorsa girişte yazar alış kurudur; alış, satış,
            // belgedeki sabit kur, fatura TL'si sırasıyla düşür.
            if (!ledgerShareUsed && MatchRulesStore.Current.UseTcmbBuyThenSell &&
                IsForeignCurrency(fill.Currency) && tradeDay.HasValue &&
                pick.Amount > 0 && !pick.FailedMatch && !pick.NoTotals)
            {
                // The cascade runs only for a foreign currency with a known trade day and a usable
                // pick. It may replace fill.Rate and set the selling-rate or invoice-rate flags.
                ApplyRateCascade(fill, pick, ledger, buyRate, tradeDay.Value, profile);
            }

            if (!isSplitDoc)
            {
                // The profile total is a fallback only for non-split rows. A split row must never
                // take the whole document amount.
                if (pick.NoTotals || pick.FailedMatch || pick.Amount <= 0)
                {
                    if (TryMatchProfileAmount(profile, ledger, fill.Currency, fill.Rate, out var pickProfile))
                        pick = pickProfile;
                }
            }

            if (isSplitDoc && (pick.FailedMatch || pick.NoTotals || pick.Amount <= 0))
            {
                // A split row that still has no amount keeps its document, invoice number and
                // date, and is marked not verified. Non-split rows in the same state are cleared
                // below and marked missing.
                fill.InvoiceAmount = null;
                fill.InvoiceAmountTl = null;
                fill.Difference = null;
                fill.Lines = new List<InvoiceLine>();
                fill.LineCount = 0;
                fill.AmountBounds = null;
                fill.Reference = match.Doc.FileName;
                fill.Result = UiText.MatchNotVerified;
                log?.Invoke($"{row.ExcelRow}: {fill.InvoiceNo} → kalem kırılımı eşleşmedi");
                results.Add(fill);
                continue;
            }

            if (pick.FailedMatch || pick.NoTotals || pick.Amount <= 0)
            {
                // For a non-split row, a document with no usable amount counts as no match, so the
                // number, date and document are cleared.
                fill.Document = null;
                fill.InvoiceNo = "";
                fill.InvoiceDate = "";
                fill.InvoiceAmount = null;
                fill.Result = UiText.MatchMissing;
                log?.Invoke($"{row.ExcelRow}: {fill.InvoiceNo} → tutar alanı yok");
                results.Add(fill);
                continue;
            }

            // Line items are kept only when the amount came from lines rather than from a document
            // total.
            fill.Lines = pick.UsedTotal ? new List<InvoiceLine>() : pick.Lines.ToList();
            fill.LineCount = fill.Lines.Count;

            // Each located value falls back to the lowest token page when its rectangle cannot be
            // found.
            fill.InvoiceNoBounds = FindToken(workTokens, fill.InvoiceNo, out var noPage);
            fill.InvoiceNoPage = noPage > 0 ? noPage : FirstTokenPage(workTokens);
            fill.DateBounds = FindDateToken(workTokens, fill.InvoiceDate, out var datePage);
            fill.DatePage = datePage > 0 ? datePage : FirstTokenPage(workTokens);
            var amountPage = 0;
            var amountBounds = pick.Amount > 0
                ? InvoiceLines.BestTotalAmountBounds(workTokens, pick.Amount, out amountPage, pick.UsedKind)
                : null;

            // Amount rectangle precedence: for a total, the best total bounds or else focus bounds
            // at least 2 wide. For line picks, the union of the line rectangles on the first
            // line's page. Otherwise the focus bounds, and last the token matching the profile
            // amount.
            if (pick.UsedTotal)
            {
                fill.Lines = new List<InvoiceLine>();
                fill.LineCount = 0;
                fill.AmountBounds = amountBounds ??
                    (pick.FocusBounds is { Width: >= 2 } ? pick.FocusBounds : null);
                fill.AmountPage = amountPage > 0 ? amountPage : (pick.FocusPage > 0 ? pick.FocusPage : FirstTokenPage(workTokens));
            }
            else if (fill.Lines.Count > 0)
            {
                fill.AmountBounds = InvoiceLines.Union(fill.Lines);
                fill.AmountPage = fill.Lines[0].Page > 0 ? fill.Lines[0].Page : FirstTokenPage(workTokens);
            }
            else if (pick.FocusBounds is { Width: >= 2 } focus)
            {
                fill.AmountBounds = focus;
                fill.AmountPage = pick.FocusPage > 0 ? pick.FocusPage : FirstTokenPage(workTokens);
            }
            else
            {
                fill.AmountBounds = FindAmountToken(workTokens, profile.Amount, out var amountPage2);
                fill.AmountPage = amountPage2 > 0 ? amountPage2 : FirstTokenPage(workTokens);
            }

            fill.Reference = match.Doc.FileName;

            if (pick.NoTotals)
            {
                fill.InvoiceAmount = null;
                fill.InvoiceAmountTl = null;
                fill.Difference = null;
                fill.Lines = new List<InvoiceLine>();
                fill.LineCount = 0;
                fill.AmountBounds = null;
                fill.Result = UiText.MatchNotVerified;
                results.Add(fill);
                continue;
            }

            if (pick.FailedMatch || (ledger is { } ledgerValue && ledgerValue != 0 && pick.Amount <= 0))
            {
                fill.InvoiceAmount = null;
                fill.InvoiceAmountTl = null;
                fill.Difference = null;
                fill.Lines = new List<InvoiceLine>();
                fill.LineCount = 0;
                fill.AmountBounds = null;
                fill.Result = UiText.MatchNotVerified;
                results.Add(fill);
                continue;
            }

            fill.InvoiceAmount = pick.Amount > 0
                ? pick.Amount
                : InvoiceAnalyzer.TryParseAmount(profile.Amount, out var raw) ? Math.Abs(raw) : (decimal?)null;

            if (fill.InvoiceAmount is { } invoiceAmount)
            {
                // The invoice amount takes its sign from the ledger. A negative ledger gives a
                // negative amount, and any other ledger, or none, gives a positive one.
                fill.InvoiceAmount = ledger is { } wantedLedger && wantedLedger < 0
                    ? -Math.Abs(invoiceAmount)
                    : Math.Abs(invoiceAmount);
            }

            var foreign = IsForeignCurrency(fill.Currency);

            if (!foreign && IsForeignCurrency(fromLines))
            {
                fill.Currency = fromLines;
                foreign = true;
                if (fill.Rate is null or <= 0 && tradeDay is { } day)
                    fill.Rate = TcmbRates.Buying(fill.Currency, day.AddDays(-1));
            }

            // TL amount rules: a non-foreign pick whose TL equals its amount within 0.05 is plain
            // TRY with rate 1. A foreign amount that equals the ledger as written, but not after
            // conversion, means the ledger holds foreign units, so the TL amount is the raw
            // amount. Example: 1,000.00 EUR at rate 35 against a ledger of 1,000.40 gives
            // 1,000.00.
            if (!foreign && pick.Amount > 0 &&
                Math.Abs(pick.AmountTl - Math.Abs(pick.Amount)) < 0.05m)
            {
                fill.Currency = "TRY";
                fill.Rate = 1m;
                fill.InvoiceAmountTl = Math.Abs(fill.InvoiceAmount ?? pick.Amount);
            }
            else if (foreign && fill.InvoiceAmount is { } invAmt && ledger is { } ledgerAmt &&
                     RawAmountMatchesLedger(invAmt, ledgerAmt) &&
                     !RateMatchesLedger(invAmt, fill.Currency, fill.Rate, ledgerAmt))
            {
                fill.InvoiceAmountTl = Math.Abs(invAmt);
            }
            else if (foreign && fill.Rate is > 0 && fill.InvoiceAmount is { } foreignAmount)
            {
                // ToTl returns null only when there is no usable rate. The rate is known positive
                // here, so the fallback repeats the same rounding rule.
                fill.InvoiceAmountTl = ToTl(foreignAmount, fill.Currency, fill.Rate)
                                       ?? decimal.Round(Math.Abs(foreignAmount) * fill.Rate.Value, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                // The remaining cases prefer the TL figure computed by the pick and otherwise
                // convert with whatever rate is present. This may yield null.
                fill.InvoiceAmountTl = pick.AmountTl > 0
                    ? pick.AmountTl
                    : ToTl(fill.InvoiceAmount, fill.Currency, fill.Rate);
            }

            if (fill.InvoiceAmountTl is { } invTl && ledger is { } ledT)
            {
                // A gap under half a cent is reported as zero. Otherwise the invoice TL, given the
                // ledger's sign, minus the ledger. Example: invoice TL 1,000.00 and ledger -998.00
                // give -1,000.00 - (-998.00) = -2.00.
                var gap = Math.Abs(Math.Abs(invTl) - Math.Abs(ledT));
                fill.Difference = gap < 0.005m ? 0m : (ledT < 0 ? -Math.Abs(invTl) : Math.Abs(invTl)) - ledT;
            }

            // Any currency other than empty, TRY or TL counts as foreign for ResultOf. Its rule is
            // wider than IsForeignCurrency.
            var usedFx = fill.Currency is not ("" or "TRY" or "TL");
            // The log label comes from the title of the amount priority step the pick used, and is
            // empty when no kind was recorded.
            var pickLabel = pick.UsedKind is { } kind
                ? new AmountPriorityStep { Kind = kind }.TitleTr
                : "";
            fill.Result = ResultOf(fill, pick, usedFx);
            log?.Invoke($"{row.ExcelRow}: {fill.InvoiceNo}  {(ledgerShareUsed ? "muavin kırılımı  " : isSplitDoc ? "kalem kırılımı  " : "")}{(pickLabel.Length > 0 ? pickLabel + "  " : "")}{FormatAmount(fill.InvoiceAmount, fill.Currency)}  {RateLog(fill)}  {fill.Result}");
            results.Add(fill);
        }

        return results;
    }

    /// <summary>
    /// Carries one matched row from the first pass to the second. Profile and WorkTokens may
    /// already be narrowed to one invoice number, and BuyRate keeps the buying rate from before any
    /// later change to Fill.Rate.
    /// </summary>
    private sealed class RowWork
    {
        public required LedgerRow Row { get; init; }
        public required InvoiceFill Fill { get; init; }
        public decimal? Ledger { get; init; }
        public required InvoiceKeys.InvoiceMatchPrep Match { get; init; }
        public required DocumentProfile Profile { get; init; }
        public required List<TextToken> WorkTokens { get; init; }
        public required string FromLines { get; init; }
        public DateTime? TradeDay { get; init; }
        public decimal? BuyRate { get; init; }
        public decimal? SellRate { get; init; }
        public decimal? PrintedRate { get; init; }
    }

    /// <summary>
    /// Dip is the document-total pick that the ledger sum matched. LedgersAreFx is true when that
    /// total equals the ledger sum as written but not after conversion, which means the ledger rows
    /// are in the document's foreign currency.
    /// </summary>
    private sealed class SplitDocInfo
    {
        public required InvoiceAmountPick Dip { get; init; }
        public required bool LedgersAreFx { get; init; }
    }

    /// <summary>
    /// Groups rows by SplitDocId and skips blank ids. A group needs at least two non-zero ledger
    /// rows, and the sum of their absolute values must be accepted as the invoice total using the
    /// first such row's currency and rates. Example: rows of 400, 350 and 250 on one document give
    /// 1,000; if LedgerSumIsInvoiceTotal accepts 1,000, the document is marked split.
    /// </summary>
    private static Dictionary<string, SplitDocInfo> DetectSplitDocuments(List<RowWork> works, Action<string>? log)
    {
        var result = new Dictionary<string, SplitDocInfo>(StringComparer.OrdinalIgnoreCase);
        var groups = works
            .GroupBy(SplitDocId, StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            if (string.IsNullOrWhiteSpace(group.Key))
                continue;

            var withLedger = group
                .Where(w => w.Ledger is { } l && l != 0m)
                .ToList();
            if (withLedger.Count < 2)
                continue;

            // Bölme yalnız muavin satırlarının toplamı belgenin tutarına oturuyorsa devrede
            // kalır; belgenin tutarı muavinle doğrudan oturuyorsa bu belge bölünmemiştir.
            var sum = withLedger.Sum(w => Math.Abs(w.Ledger!.Value));
            var first = withLedger[0];
            if (!InvoiceLines.LedgerSumIsInvoiceTotal(
                    first.WorkTokens,
                    sum,
                    first.Fill.Currency,
                    first.Fill.Rate,
                    first.SellRate,
                    first.PrintedRate,
                    out var dip))
                continue;

            // Both checks compare the same dip amount with the ledger sum; their combination
            // decides whether shares are later divided by a rate.
            var ledgerRate = RateMatchesLedger(dip.Amount, first.Fill.Currency, first.Fill.Rate, sum);
            var ledgerRaw = RawAmountMatchesLedger(dip.Amount, sum);
            result[group.Key] = new SplitDocInfo
            {
                Dip = dip,
                LedgersAreFx = ledgerRaw && !ledgerRate
            };
            log?.Invoke($"kalem kırılımı: {withLedger.Count} satır → {first.Fill.InvoiceNo}");
        }

        return result;
    }

    /// <summary>
    /// Turns one ledger row into its share of a split document's total. Each share comes from the
    /// row's own ledger amount, not from invoice lines, and the pick is reported as a total with no
    /// lines.
    /// </summary>
    private static InvoiceAmountPick PickLedgerShare(
        InvoiceFill fill,
        decimal? ledger,
        DateTime? tradeDay,
        DocumentProfile profile,
        SplitDocInfo split)
    {
        var dip = split.Dip;
        var target = Math.Abs(ledger ?? 0);
        // A row with a zero or missing ledger gets no share.
        if (target <= 0 || dip.Amount <= 0)
            return new InvoiceAmountPick { FailedMatch = true, NoTotals = true };

        decimal share;
        // Shares are converted to foreign units only when the ledger is in TL and the document is
        // foreign with a known rate. Otherwise the share is the ledger amount itself.
        if (!split.LedgersAreFx && IsForeignCurrency(fill.Currency) && fill.Rate is > 0)
        {
            share = default;
            bool hit = false;

            // The first rate that gives a positive rounded share is kept, and it sets the rate and
            // flags on fill. Because fill.Rate is already known to be positive, the later
            // candidates are reached only when that share rounds to zero. Example: a target of
            // 3,500.00 at rate 35 gives a share of 100.00.
            void TryRate(decimal? rate, bool selling, bool invoiceRate)
            {
                if (hit || rate is not { } r || r <= 0)
                    return;
                var foreign = decimal.Round(target / r, 2, MidpointRounding.AwayFromZero);
                if (foreign <= 0)
                    return;
                share = foreign;
                fill.Rate = r;
                fill.UsedSellingRate = selling;
                fill.UsedInvoiceRate = invoiceRate;
                hit = true;
            }

            TryRate(fill.Rate, false, false);
            if (MatchRulesStore.Current.UseTcmbBuyThenSell && tradeDay is { } day)
                TryRate(TcmbRates.Selling(fill.Currency, day.AddDays(-1)), true, false);
            TryRate(InvoicePrintedRate(profile), false, true);
            if (!hit)
                share = target;
        }
        else
        {
            share = target;
        }

        // When the share equals the target as written but not after conversion, the TL value is
        // the target itself. This always applies to the non-converting branch of a foreign
        // document with a rate.
        var tl = ToTl(share, fill.Currency, fill.Rate) ?? target;
        if (IsForeignCurrency(fill.Currency) &&
            fill.Rate is > 0 &&
            RawAmountMatchesLedger(share, target) &&
            !RateMatchesLedger(share, fill.Currency, fill.Rate, target))
        {
            tl = target;
        }

        // The pick counts as exact when its TL is within 0.51 of the ledger or the raw share
        // matches it. The focus bounds and kind are borrowed from the document-total pick.
        var exact = Math.Abs(Math.Abs(tl) - target) < 0.51m || RawAmountMatchesLedger(share, target);
        return new InvoiceAmountPick
        {
            Amount = share,
            AmountTl = decimal.Round(tl, 2, MidpointRounding.AwayFromZero),
            UsedTotal = true,
            Exact = exact,
            NotVerified = !exact,
            Lines = new List<InvoiceLine>(),
            UsedKind = dip.UsedKind,
            FocusBounds = dip.FocusBounds,
            FocusPage = dip.FocusPage
        };
    }

    /// <summary>
    /// The id joins the full path and the compacted number when that number has at least 5
    /// characters. A shorter number yields just the path, so such rows from one file share an id.
    /// With no path the compacted number is used alone, and an empty id is never grouped.
    /// </summary>
    private static string SplitDocId(RowWork work)
    {
        var path = work.Match.Doc.FullPath ?? "";
        var id = InvoiceKeys.Compact(work.Fill.InvoiceNo);
        if (!string.IsNullOrWhiteSpace(path))
            return id.Length >= 5 ? path + "|" + id : path;
        return id.Length > 0 ? id : "";
    }
    private static string FormatAmount(decimal? amount, string currency)
    {
        // A missing amount is shown as a dash. Otherwise Turkish number formatting with two
        // decimals is used, so 1234.5 in EUR prints as "1.234,50 EUR".
        if (amount is not { } v)
            return "—";
        return v.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " " + currency;
    }

    private static string RateLog(InvoiceFill fill)
    {
        if (fill.Rate is not { } rate)
            return "kur yok";
        // The label is chosen in this order: invoice rate, selling rate, the TRY case, and
        // otherwise buying rate. The rate gets four decimals, and the difference is appended only
        // when set.
        var type = fill.UsedInvoiceRate
            ? "fatura kuru"
            : fill.UsedSellingRate
                ? "TCMB satış"
                : fill.Currency is "TRY" or "TL" or ""
                    ? "TRY"
                    : "TCMB alış";
        var rateText = rate.ToString("N4", CultureInfo.GetCultureInfo("tr-TR"));
        var fark = fill.Difference is { } d
            ? " fark " + d.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))
            : "";
        return $"{type} {rateText}{fark}";
    }

    /// <summary>
    /// Muavine oturan kuru sırasıyla arar: TCMB alış, TCMB satış, belgedeki sabit kur.
    /// </summary>
    private static void ApplyRateCascade(
        InvoiceFill fill,
        InvoiceAmountPick pick,
        decimal? ledger,
        decimal? buyRate,
        DateTime tradeDay,
        DocumentProfile profile)
    {
        // Both flags are reset first, so after the call they describe only the rate this cascade
        // chose.
        var amount = pick.Amount;
        fill.UsedSellingRate = false;
        fill.UsedInvoiceRate = false;

        // With no ledger amount, or a zero one, there is nothing to fit, so the buying rate is
        // kept.
        if (ledger is not { } wanted || wanted == 0 || amount <= 0)
        {
            fill.Rate = buyRate;
            return;
        }

        if (RateMatchesLedger(amount, fill.Currency, buyRate, wanted))
        {
            fill.Rate = buyRate;
            return;
        }

        // The selling rate is fetched again here for the day before the trade day; no earlier
        // value is passed in.
        var selling = TcmbRates.Selling(fill.Currency, tradeDay.AddDays(-1));
        if (RateMatchesLedger(amount, fill.Currency, selling, wanted))
        {
            fill.Rate = selling;
            fill.UsedSellingRate = true;
            return;
        }

        if (TryPrintedRate(fill, amount, wanted, profile))
            return;

        // A raw match means the ledger holds foreign units. The buying rate stays as the reported
        // rate, and later code uses the raw amount as the TL figure.
        if (RawAmountMatchesLedger(amount, wanted))
        {
            fill.Rate = buyRate;
            return;
        }

        // When nothing fits, the buying rate is used if positive and otherwise the selling rate,
        // which may be null.
        fill.Rate = buyRate is > 0 ? buyRate : selling;
        fill.UsedSellingRate = false;
        fill.UsedInvoiceRate = false;
    }

    /// <summary>
    /// Belgede yazan kur adaylarından muavine en yakın TL'yi vereni seçer; fark yeterince
    /// küçükse satırın kuru o olur.
    /// </summary>
    private static bool TryPrintedRate(InvoiceFill fill, decimal amount, decimal ledger, DocumentProfile profile)
    {
        // Candidates are de-duplicated after rounding to six decimals. The profile's own printed
        // rate comes first, then every candidate the analyzer finds in the text.
        var seen = new HashSet<decimal>();
        var candidates = new List<decimal>();

        void Push(decimal? rate)
        {
            if (rate is not { } v || v <= 0)
                return;
            var key = decimal.Round(v, 6);
            if (!seen.Add(key))
                return;
            candidates.Add(v);
        }

        Push(InvoicePrintedRate(profile));
        foreach (var candidate in InvoiceAnalyzer.PrintedRateCandidates(profile.FullText, profile.Tokens))
            Push(candidate);
        if (candidates.Count == 0)
            return false;

        // The gap is the absolute difference between the converted amount and the ledger, with
        // signs ignored.
        decimal Gap(decimal rate)
        {
            var got = ToTl(amount, fill.Currency, rate) ??
                      decimal.Round(Math.Abs(amount) * rate, 2, MidpointRounding.AwayFromZero);
            return Math.Abs(Math.Abs(got) - Math.Abs(ledger));
        }

        var current = fill.Rate is > 0 ? Gap(fill.Rate.Value) : decimal.MaxValue;
        var best = default(decimal);
        var bestGap = decimal.MaxValue;
        // A strict comparison keeps the earliest candidate among those with equal gaps.
        foreach (var candidate in candidates)
        {
            var gap = Gap(candidate);
            if (gap < bestGap) { bestGap = gap; best = candidate; }
        }

        // Accepted when the best gap is under 0.51, or when it is within the larger of 0.51 and
        // 0.1% of the ledger and beats the current rate by more than 1. Example: a ledger of
        // 100,000 gives a tolerance of 100; a best gap of 40 against a current gap of 300 is
        // accepted.
        var tolerance = Math.Max(0.51m, Math.Abs(ledger) * 0.001m);
        if (bestGap < 0.51m || (bestGap <= tolerance && bestGap + 1m < current))
        {
            fill.Rate = best;
            fill.UsedInvoiceRate = true;
            fill.UsedSellingRate = false;
            return true;
        }

        return false;
    }

    private static bool RateMatchesLedger(decimal amount, string currency, decimal? rate, decimal ledger)
    {
        // Fails for a missing or non-positive rate. For TRY, TL or an empty currency, ToTl returns
        // the amount unchanged, so the rate does not affect the result. Example: 100 EUR at 34.56
        // gives 3,456.00, which matches a ledger of 3,455.60 because the difference is 0.40.
        if (rate is not > 0)
            return false;
        var tl = ToTl(amount, currency, rate) ??
                 decimal.Round(Math.Abs(amount) * rate.Value, 2, MidpointRounding.AwayFromZero);
        return Math.Abs(Math.Abs(tl) - Math.Abs(ledger)) < 0.51m;
    }

    /// <summary>
    /// Ham belge rakamı muavin tutarla oturuyor mu bakar: 0,51'den küçük fark, ya da
    /// 1.000 ve üstü tutarlarda 1'e kadar fark kabul edilir.
    /// </summary>
    private static bool RawAmountMatchesLedger(decimal amount, decimal ledger)
    {
        // Signs are ignored. Example: 1,200.00 against 1,200.90 matches, since the difference is
        // 0.90 and the larger value is at least 1,000. 999.00 against 999.90 does not match.
        var diff = Math.Abs(Math.Abs(amount) - Math.Abs(ledger));
        if (diff < 0.51m)
            return true;

        return Math.Max(Math.Abs(amount), Math.Abs(ledger)) >= 1000m && diff <= 1m;
    }

    private static bool TryMatchProfileAmount(
        DocumentProfile profile,
        decimal? ledger,
        string? currency,
        decimal? rate,
        out InvoiceAmountPick pick)
    {
        // The out value starts as a failed pick, so callers see failure on every false return.
        pick = new InvoiceAmountPick { FailedMatch = true, NoTotals = true };
        if (ledger is not { } wanted || wanted == 0)
            return false;
        if (!InvoiceAnalyzer.TryParseAmount(profile.Amount, out var raw) || raw <= 0)
            return false;

        var code = NormalizeCurrency(currency);
        // A foreign profile amount is converted when a positive rate exists, and otherwise taken
        // as is. The match passes if either the converted or the raw value is within 0.51 of the
        // ledger.
        var factor = IsForeignCurrency(code) && rate is > 0 ? rate.Value : 1m;
        var asTl = IsForeignCurrency(code) ? Math.Abs(raw) * factor : Math.Abs(raw);
        var target = Math.Abs(wanted);
        if (Math.Abs(asTl - target) > 0.51m && Math.Abs(Math.Abs(raw) - target) > 0.51m)
            return false;

        var amount = Math.Abs(raw);
        // AmountTl takes whichever value is closer to the ledger, and the converted one on a tie.
        // Example: 100 EUR at rate 35 against a ledger of 3,500 gives an AmountTl of 3,500.
        var usedTl = Math.Abs(asTl - target) <= Math.Abs(Math.Abs(raw) - target);
        pick = new InvoiceAmountPick
        {
            Amount = amount,
            AmountTl = usedTl ? asTl : amount,
            UsedTotal = true,
            Exact = true,
            NotVerified = false
        };
        return true;
    }

    private static bool NeedsSellingRate(
        InvoiceAmountPick pick,
        decimal? ledger,
        string? currency,
        decimal? buyRate)
    {
        if (ledger is null or 0 || !IsForeignCurrency(currency))
            return false;
        if (buyRate is not > 0)
            return true;
        if (pick.FailedMatch || pick.NoTotals || pick.Amount <= 0)
            return true;
        if (pick.NotVerified)
            return true;

        var tl = ToTl(pick.Amount, currency, buyRate) ??
                 (pick.AmountTl > 0 ? pick.AmountTl : pick.Amount * buyRate.Value);
        var gap = Math.Abs(Math.Abs(tl) - Math.Abs(ledger.Value));
        return gap >= 0.51m;
    }

    private static bool PreferAlternateRate(
        InvoiceAmountPick buyPick,
        decimal? ledger,
        string? currency,
        decimal? altRate,
        decimal? buyRate)
    {
        if (ledger is null or 0 || altRate is not > 0)
            return false;
        var amount = buyPick.Amount;
        if (amount <= 0)
            return false;

        var wanted = Math.Abs(ledger.Value);
        var altTl = ToTl(amount, currency, altRate) ??
                    decimal.Round(Math.Abs(amount) * altRate.Value, 2, MidpointRounding.AwayFromZero);
        var altGap = Math.Abs(Math.Abs(altTl) - wanted);
        if (altGap >= 0.51m)
            return false;

        if (buyRate is not > 0)
            return true;

        var buyTl = ToTl(amount, currency, buyRate) ??
                    decimal.Round(Math.Abs(amount) * buyRate.Value, 2, MidpointRounding.AwayFromZero);
        var buyGap = Math.Abs(Math.Abs(buyTl) - wanted);
        return buyGap >= 0.51m;
    }

    private static decimal? InvoicePrintedRate(DocumentProfile profile)
    {
        // The profile's FxRate is used first and the rate printed in the text second. Parsed
        // values outside 0.5 to 500 are rejected as rates.
        var raw = profile.FxRate;
        if (string.IsNullOrWhiteSpace(raw))
            raw = InvoiceAnalyzer.PickPrintedRatePublic(profile.FullText, profile.Tokens);
        if (!InvoiceAnalyzer.TryParseFxRate(raw, out var v) || v <= 0)
            return null;
        return v is < 0.5m or > 500m ? null : v;
    }

    private static string ResultOf(InvoiceFill fill, InvoiceAmountPick pick, bool foreign)
    {
        // A foreign row without a rate is reported as "no rate" when it has an amount, and as not
        // verified otherwise.
        if (foreign && fill.Rate is null)
            return fill.InvoiceAmount is not null ? UiText.MatchNoRate : UiText.MatchNotVerified;

        if (fill.InvoiceAmount is null)
            return UiText.MatchNotVerified;

        decimal? diff = null;
        // The comparison uses the TL amount against the ledger when both exist, and otherwise the
        // stored difference. A difference under 0.51, or a raw match with the wider tolerance for
        // amounts of 1,000 or more, counts as aligned.
        if (fill.InvoiceAmountTl is { } invTl && fill.LedgerAmount is { } ledgerAmt)
            diff = Math.Abs(Math.Abs(invTl) - Math.Abs(ledgerAmt));
        else if (fill.Difference is { } stored)
            diff = Math.Abs(stored);

        var aligned = diff is not null && diff.Value < 0.51m;
        if (!aligned && fill.InvoiceAmountTl is { } tlAmt && fill.LedgerAmount is { } ledger)
            aligned = RawAmountMatchesLedger(tlAmt, ledger);

        if (aligned)
        {
            // An aligned row reports the invoice-rate result first, then the selling-rate result,
            // then the plain result with its line count.
            if (fill.UsedInvoiceRate)
                return UiText.MatchOkInvoiceRate(0);
            if (fill.UsedSellingRate)
                return UiText.MatchOkSelling(0);
            return UiText.MatchOk(fill.LineCount);
        }

        return UiText.MatchNotVerified;
    }

    /// <summary>
    /// Page 0 is counted as page 1, and a null or empty list also gives page 1.
    /// </summary>
    private static int FirstTokenPage(IReadOnlyList<TextToken> tokens) =>
        tokens is null || tokens.Count == 0 ? 1 : tokens.Select(t => t.Page == 0 ? 1 : t.Page).DefaultIfEmpty(1).Min();

    private static PdfRect? FindToken(List<TextToken> tokens, string needle, out int page)
    {
        page = 0;
        // Needles under 6 compacted characters are not searched. Tokens are read by page, then
        // from the top of the page down, since larger Y is higher in PDF coordinates, then left to
        // right.
        tokens = InvoiceAnalyzer.PreferInvoicePageTokens(tokens);
        var want = InvoiceKeys.Compact(needle);
        if (want.Length < 6 || tokens.Count == 0)
            return null;

        var ordered = tokens
            .Where(t => !string.IsNullOrWhiteSpace(t.Text))
            .OrderBy(t => t.Page)
            .ThenByDescending(t => t.Bounds.Y)
            .ThenBy(t => t.Bounds.X)
            .ToList();

        TextToken? best = null;
        PdfRect? bestBounds = null;
        var bestScore = double.MinValue;

        // Accepts an exact or fuzzy match, a token text that contains the number, or a fragment of
        // the number at least min(8, number length) long. Scores are 500, 460, 200 or 80, plus the
        // text length, plus 400 for a number label on the same line, minus 250 for item-table
        // words, plus a small bonus for higher positions. Later candidates with an equal score
        // replace earlier ones.
        void Consider(string have, TextToken anchor, PdfRect bounds)
        {
            if (have.Length < 4)
                return;
            var exact = have == want;
            var fuzzy = !exact && have.Length >= 8 && InvoiceKeys.Same(have, want);
            var partialWant = want.Contains(have);
            var partialHave = have.Contains(want);
            if (!exact && !fuzzy && !partialHave)
            {
                if (!partialWant || have.Length < Math.Min(8, want.Length))
                    return;
            }
            if (!exact && !fuzzy && partialWant && have.Length < 6)
                return;

            // The line context gathers every token on the anchor's page whose mid-Y is within 18
            // units, including the anchor.
            var row = "";
            var midY = anchor.Bounds.Y + anchor.Bounds.Height / 2;
            var anchorPage = anchor.Page == 0 ? 1 : anchor.Page;
            foreach (var t in ordered.Where(x =>
                         (x.Page == 0 ? 1 : x.Page) == anchorPage &&
                         Math.Abs(x.Bounds.Y + x.Bounds.Height / 2 - midY) < 18))
                row += " " + t.Text;
            var norm = LedgerColumns.Normalize(row);

            var score = exact ? 500d : fuzzy ? 460d : partialHave ? 200d : 80d;
            score += have.Length;
            if (norm.Contains("belge no") || norm.Contains("fatura no") ||
                norm.Contains("invoice no") || norm.Contains("invoice nr") ||
                norm.Contains("invoice number") || norm.Contains("invoice num") ||
                norm.Contains("e-arsiv no") || norm.Contains("earsiv no") ||
                norm.Contains("document no"))
                score += 400;
            if (norm.Contains("aciklama") || norm.Contains("hizmet") || norm.Contains("malzeme") ||
                norm.Contains("birim") || norm.Contains("miktar"))
                score -= 250;
            score += anchor.Bounds.Y * 0.05;

            if (score < bestScore)
                return;
            bestScore = score;
            best = anchor;
            bestBounds = bounds;
        }

        for (var i = 0; i < ordered.Count; i++)
        {
            var tok = ordered[i];
            Consider(InvoiceKeys.Compact(tok.Text), tok, tok.Bounds);

            // Up to three following tokens are joined to the anchor while they stay on its line
            // (mid-Y within 14) and the horizontal gap stays between -2 and 36 units. This catches
            // numbers split across tokens.
            var joined = InvoiceKeys.Compact(tok.Text);
            var union = tok.Bounds;
            var anchorY = tok.Bounds.Y + tok.Bounds.Height / 2;
            for (var j = i + 1; j < ordered.Count && j <= i + 3; j++)
            {
                var next = ordered[j];
                var nextPage = next.Page == 0 ? 1 : next.Page;
                var tokPage = tok.Page == 0 ? 1 : tok.Page;
                if (nextPage != tokPage || Math.Abs(next.Bounds.Y + next.Bounds.Height / 2 - anchorY) > 14)
                    break;
                var gap = next.Bounds.X - (union.X + union.Width);
                if (gap < -2 || gap > 36)
                    break;
                joined += InvoiceKeys.Compact(next.Text);
                union = union.Union(next.Bounds);
                Consider(joined, tok, union);
            }
        }

        // When no token resembles the number, the search looks for a value printed next to a
        // number label instead.
        if (best is null || bestBounds is null)
            return FindBesideInvoiceLabel(ordered, want, out page);

        page = best.Page > 0 ? best.Page : 1;
        return bestBounds;
    }

    /// <summary>
    /// Numara etiketle aynı parçada değilse «Fatura No» / «Belge No» etiketinin sağındaki
    /// ya da altındaki numarayı arar.
    /// </summary>
    private static PdfRect? FindBesideInvoiceLabel(List<TextToken> ordered, string want, out int page)
    {
        page = 0;
        TextToken? bestValue = null;
        var bestScore = double.MinValue;

        // A label is a token whose normalized text is one of four label forms, or a token that
        // forms one when joined with the first of the next four tokens that lies to its right on
        // the same line or stacked below it.
        for (var i = 0; i < ordered.Count; i++)
        {
            var tok = ordered[i];
            var norm = LedgerColumns.Normalize(tok.Text ?? "");
            TextToken label = tok;
            if (!(norm == "fatura no" || norm == "belge no" ||
                  norm == "invoice no" || norm == "fatura numarasi"))
            {
                TextToken? merged = null;
                for (var j = i + 1; j < ordered.Count && j <= i + 4; j++)
                {
                    var o = ordered[j];
                    var oPage = o.Page == 0 ? 1 : o.Page;
                    var tPage = tok.Page == 0 ? 1 : tok.Page;
                    if (oPage != tPage) 
                        break;
                    var sameRow = Math.Abs(o.Bounds.Y + o.Bounds.Height / 2 -
                                           (tok.Bounds.Y + tok.Bounds.Height / 2)) < 12 &&
                                  o.Bounds.X >= tok.Bounds.X - 2;
                    var stacked = Math.Abs(o.Bounds.X + o.Bounds.Width / 2 -
                                           (tok.Bounds.X + tok.Bounds.Width / 2)) < 14 &&
                                  o.Bounds.Y < tok.Bounds.Y;
                    if (sameRow || stacked)
                    {
                        merged = o;
                        break;
                    }
                }

                if (merged is null)
                    continue;
                norm = LedgerColumns.Normalize(tok.Text + " " + merged.Text);
                label = merged;
            }

            // Trailing colons, dashes and spaces are removed before the label test, so "Fatura
            // No:" still counts as a label.
            norm = norm.TrimEnd(':', '-', ' ');
            if (!(norm == "fatura no" || norm == "belge no" ||
                  norm == "invoice no" || norm == "fatura numarasi"))
                continue;

            var lp = label.Page == 0 ? 1 : label.Page;
            var lRight = label.Bounds.X + label.Bounds.Width;
            var lMidY = label.Bounds.Y + label.Bounds.Height / 2;
            var lMidX = label.Bounds.X + label.Bounds.Width / 2;

            foreach (var cand in ordered)
            {
                if ((cand.Page == 0 ? 1 : cand.Page) != lp)
                    continue;
                if (ReferenceEquals(cand, tok) || ReferenceEquals(cand, label))
                    continue;
                var text = (cand.Text ?? "").Trim();
                if (text.Length < 4 || !text.Any(char.IsDigit))
                    continue;

                var cMidY = cand.Bounds.Y + cand.Bounds.Height / 2;
                var cMidX = cand.Bounds.X + cand.Bounds.Width / 2;
                // A value must have at least 4 characters with a digit, and lie either to the
                // right of the label on its line or below it (mid-X within 18, up to 90 units
                // down). A matching number scores 500 and any other value 40, plus up to 20 for
                // length, minus its distance. A nearby non-matching value can therefore still be
                // returned.
                var rightOfLabel = cand.Bounds.X >= lRight - 4 && Math.Abs(cMidY - lMidY) < 16;
                var belowLabel = cMidY < lMidY - 4 && Math.Abs(cMidX - lMidX) < 18 && lMidY - cMidY < 90;
                if (!rightOfLabel && !belowLabel)
                    continue;

                var digits = InvoiceKeys.Compact(text);
                var fuzzy = digits == want ||
                            (digits.Length >= 8 && InvoiceKeys.Same(digits, want));
                var score = fuzzy ? 500d : 40d;
                score += Math.Min(digits.Length, 20);
                score -= rightOfLabel ? Math.Abs(cand.Bounds.X - lRight) : Math.Abs(lMidY - cMidY);
                if (score <= bestScore)
                    continue;
                bestScore = score;
                bestValue = cand;
            }
        }

        // Rectangles under 2 units in either dimension are rejected.
        if (bestValue is null || bestValue.Bounds.Width < 2 || bestValue.Bounds.Height < 2)
            return null;
        page = bestValue.Page > 0 ? bestValue.Page : 1;
        return bestValue.Bounds;
    }

    private static PdfRect? FindDateToken(List<TextToken> tokens, string? dateRaw, out int page)
    {
        page = 0;
        tokens = InvoiceAnalyzer.PreferInvoicePageTokens(tokens);
        // A date that does not parse gives no rectangle. Token dates are compared by calendar day
        // only.
        var want = InvoiceAnalyzer.TryParseDate(dateRaw);
        if (want is null || tokens.Count == 0)
            return null;

        TextToken? best = null;
        var bestScore = double.MinValue;
        var ordered = tokens
            .Where(t => !string.IsNullOrWhiteSpace(t.Text))
            .OrderBy(t => t.Page)
            .ThenByDescending(t => t.Bounds.Y)
            .ThenBy(t => t.Bounds.X)
            .ToList();

        for (var i = 0; i < ordered.Count; i++)
        {
            var tok = ordered[i];
            DateTime date;
            // A token's whole text is parsed first; the embedded pattern is tried only when that
            // fails.
            if (InvoiceAnalyzer.TryParseDate(tok.Text) is { } wholeCellDate)
                date = wholeCellDate;
            else if (!TryParseDateEmbedded(tok.Text, out date))
                continue;

            if (date.Date != want.Value.Date)
                continue;

            var tokPage = tok.Page == 0 ? 1 : tok.Page;
            var midY = tok.Bounds.Y + tok.Bounds.Height / 2;
            var row = "";
            // The context comes from up to six preceding tokens in reading order, plus the token
            // itself, that share its page and lie within 28 units of its mid-Y.
            for (var j = Math.Max(0, i - 6); j <= i; j++)
            {
                var t = ordered[j];
                var tPage = t.Page == 0 ? 1 : t.Page;
                if (tPage != tokPage || Math.Abs(t.Bounds.Y + t.Bounds.Height / 2 - midY) > 28)
                    continue;
                row += " " + t.Text;
            }

            var norm = LedgerColumns.Normalize(row);
            // Issue-date labels add 300. Time words subtract 200, due or payment words 250, and
            // item-table words 120. Higher positions gain a small bonus, and an equal later score
            // replaces the earlier one.
            var score = 10d;
            if (norm.Contains("duzenlenme") || norm.Contains("duzenleme") ||
                norm.Contains("fatura tarih") || norm.Contains("belge tarih") ||
                norm.Contains("issue date"))
                score += 300;
            if (norm.Contains("zaman") || norm.Contains("saat"))
                score -= 200;
            if (norm.Contains("vade") || norm.Contains("odeme") || norm.Contains("due"))
                score -= 250;
            if (norm.Contains("aciklama") || norm.Contains("hizmet"))
                score -= 120;
            score += tok.Bounds.Y * 0.04;

            if (score < bestScore)
                continue;
            bestScore = score;
            best = tok;
        }

        if (best is null)
            return null;

        page = best.Page > 0 ? best.Page : 1;
        return best.Bounds;
    }

    /// <summary>DD.MM.YYYY içeren betik içi tarih (örn. 17.01.2026) — tam hücre regex’te takılırsa yedek.</summary>
    private static bool TryParseDateEmbedded(string? text, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Matches day, month and year separated by dots, slashes or dashes, with optional spaces
        // and a two- to four-digit year. Only the first match in the text is used.
        var m = Regex.Match(text, @"\b(\d{1,2}\s*[./-]\s*\d{1,2}\s*[./-]\s*\d{2,4})\b");
        if (!m.Success)
            return false;
        // The assignment inside the expression stores the parsed value in the out parameter, and
        // the comparison is then always true, so the result is simply whether parsing succeeded.
        return InvoiceAnalyzer.TryParseDate(m.Groups[1].Value) is { } parsed &&
               (date = parsed) == parsed;
    }

    private static PdfRect? FindAmountToken(List<TextToken> tokens, string? amountRaw, out int page)
    {
        page = 0;
        // Aynı rakam genel kur/döviz ögesinde de bulunabilirdi; önce fatura sayfasındaki
        // toplam sütunu taranır.
        tokens = InvoiceAnalyzer.PreferInvoicePageTokens(tokens);
        // A null profile amount, which is what narrowed profiles carry, returns no rectangle.
        if (string.IsNullOrWhiteSpace(amountRaw) || !InvoiceAnalyzer.TryParseAmount(amountRaw, out var amount) || tokens.Count == 0)
            return null;

        TextToken? best = null;
        var bestScore = double.MinValue;
        var ordered = tokens
            .OrderBy(t => t.Page)
            .ThenByDescending(t => t.Bounds.Y)
            .ThenBy(t => t.Bounds.X)
            .ToList();

        for (var i = 0; i < ordered.Count; i++)
        {
            var tok = ordered[i];
            if (!InvoiceAnalyzer.TryParseAmount(tok.Text, out var value))
                continue;
            // A token matches when its absolute value is within 0.02 of the amount.
            if (Math.Abs(Math.Abs(value) - Math.Abs(amount)) > 0.02m)
                continue;

            // Kalem üzerinde değil toplam sütunu başlıkları: Mal Hizmet / Toplam / KDV
            var contextBack = "";
            // The context is the eight preceding tokens in reading order, whatever their line or
            // page.
            for (var j = Math.Max(0, i - 8); j < i; j++)
                contextBack += " " + ordered[j].Text;
            var normBack = LedgerColumns.Normalize(contextBack);
            var score = 0d;
            // Total headings add 100, 60 or 30 by how specific they are, and unit-price or
            // quantity headings subtract 90. Lower positions gain a small bonus, and an equal
            // later score replaces the earlier one.
            if (normBack.Contains("mal") && normBack.Contains("hizmet") && normBack.Contains("toplam"))
                score += 100;
            else if (normBack.Contains("toplam tutar") || normBack.Contains("genel toplam"))
                score += 60;
            else if (normBack.Contains("toplam"))
                score += 30;
            if (normBack.Contains("birim fiyat") || normBack.Contains("miktar"))
                score -= 90;
            score += (1000 - tok.Bounds.Y) * 0.01;

            if (score < bestScore)
                continue;
            bestScore = score;
            best = tok;
        }

        if (best is null)
            return null;

        page = best.Page > 0 ? best.Page : 1;
        return best.Bounds;
    }

    private static decimal? ToTl(decimal? amount, string? currency, decimal? rate)
    {
        if (amount is null)
            return null;
        // TRY, TL and the empty code return the amount unchanged, sign included. Any other code
        // needs a positive rate and otherwise gives null. Example: 100.25 at 34.5678 is
        // 3,465.42195, which rounds to 3,465.42.
        if (currency is "" or "TRY" or "TL")
        {
            return amount;
        }

        if (rate is > 0)
            return decimal.Round(amount.Value * rate.Value, 2, MidpointRounding.AwayFromZero);
        return null;
    }

    private static bool IsForeignCurrency(string? value)
    {
        // Only these four codes count as foreign here; case and surrounding spaces are ignored.
        // Any other code, including TRY, gives false.
        var code = (value ?? "").Trim().ToUpperInvariant();
        return code is "EUR" or "USD" or "GBP" or "CHF";
    }

    private static string NormalizeCurrency(string? value)
    {
        var raw = (value ?? "").Trim().ToUpperInvariant();
        // TL becomes TRY, and empty or blank input becomes an empty string. Any other value is
        // returned trimmed and upper-cased without checking.
        if (string.IsNullOrEmpty(raw) || raw == "TL")
            return raw == "TL" ? "TRY" : "";
        return raw;
    }
}
