/*
 * Picks which amount on an invoice's text tokens should equal a ledger figure. Labeled totals and
 * line amounts are extracted, pruned of duplicates and noise, then tried one kind at a time in the
 * order enabled by the shared MatchRulesStore configuration. Resolve returns the first kind that
 * yields a usable pick: total kinds go through LockToField and line kinds through ComboFromPool.
 * ResolveRemaining tries line combinations only, optionally skipping lines already taken, and
 * LedgerSumIsInvoiceTotal chains both to judge a summed ledger. Resolve, TryExtractAmountLines and
 * PeekAmountFields repeat nearly the same currency choice and extract-then-prune sequence, so a
 * change to one usually needs mirroring in the others.
 */
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

/// <summary>Amount picking: user-ordered priority list of labeled totals and line combinations.</summary>
public static partial class InvoiceLines
{
    private static readonly string[] GrandTotalLabels =
    {
        "vergiler dahil toplam tutar",
        "vergiler dahil toplam",
        "dahil toplam tutar",
        "vergiler dahil odenecek tutar"
    };

    /// <summary>
    /// Feeds the "document-total" entry of TotalPhrases.
    /// </summary>
    private static readonly string[] DocumentTotalLabels =
    {
        "vergiler dahil odenecek",
        "vergiler dahil odenecek tutar",
        "genel toplam",
        "genel toplam iskonto sonrasi",
        "nakit toplam",
        "nakit toplam iskonto sonrasi",
        "net tutar",
    };

    /// <summary>Row label exactly <c>Toplam</c> (not <c>Ara Toplam</c>).</summary>
    private static readonly string[] PlainTotalLabels = { "toplam" };

    /// <summary>
    /// FindKindTotal matches these labels for the MalHizmetTutari kind with requireMalNotUrun set;
    /// the entries differ only in how the slash between the two words is written.
    /// </summary>
    private static readonly string[] MalHizmetLabels =
    {
        "mal hizmet toplam tutari",
        "mal hizmet toplam",
        "mal/hizmet toplam tutari",
        "mal/hizmet toplam",
        "mal / hizmet toplam tutari",
        "mal / hizmet toplam"
    };

    private static readonly string[] BrutUcretLabels =
    {
        "brut ucret toplam tutar",
        "brut ucret toplam"
    };

    /// <summary>
    /// FindKindTotal matches these labels for the UrunHizmetTutari kind.
    /// </summary>
    private static readonly string[] UrunHizmetLabels =
    {
        "urun hizmet toplam tutari",
        "urun hizmet toplam"
    };

    /// <summary>«KDV Matrah» / «KDV Matrahi» / «Kdvsiz Matrah» row labels.</summary>
    private static readonly string[] KdvsizMatrahLabels =
    {
        "kdv matrah",
        "kdv matrahi",
        "kdvsiz matrah",
        "kdvsiz matrahi",
    };

    private static readonly string[] GoodsTotalLabels =
    {
        "mal hizmet toplam tutari",
        "mal hizmet toplam",
        "mal/hizmet toplam tutari",
        "mal/hizmet toplam"
    };

    private static readonly string[] PayableTotalLabels =
    {
        "odenecek tutar",
        "odenecek"
    };

    private static readonly string[] ComponentTotalLabels =
    {
        "toplam gnk tutari",
        "toplam gnk",
        "toplam brut ucret",
        "toplam iskonto tutari",
        "toplam iskonto",
        "yolcu kd sigorta ucret toplami",
        "kd sigorta ucret toplami"
    };

    private static readonly string[] SkipTotalLabels =
    {
        "urun hizmet toplam",
        "cari onceki bakiye",
        "cari son bakiye",
        "vergiler dahil genel toplam",
        "ara toplam"
    };

    /// <summary>The column-header row – labels only, not a real total.</summary>
    private static readonly string[] HeaderLabels =
    {
        "kdv orani", "kdv oranÄ±", "iskonto", "tutar", "netice"
    };

    /// <summary>Footer labels that are not totals.</summary>
    private static readonly string[] JunkLabels =
    {
        "total evaluation", "state code"
    };

    /// <summary>
    /// Two alternatives, both needing a 1–2 digit fractional part and no digit just before the
    /// match: grouped thousands ("1.234,56", where groups of three are split by a dot, comma,
    /// whitespace or the extra space character), or up to nine ungrouped digits ("12345,6"). A bare
    /// integer such as "1234" never matches.
    /// </summary>
    private static readonly Regex InvoiceMoney = new(
        @"(?<![\d])(\d{1,3}(?:[.,\s ]\d{3})*[.,′ ]\d{1,2}|\d{1,9}[.,′ ]\d{1,2})",
        RegexOptions.Compiled);

    /// <summary>English final-total labels; TotalPhrases adds "toplam" to them.</summary>
    private static readonly string[] EnglishTotalLabels =
    {
        "grand total", "invoice total", "total amount", "total due", "amount due"
    };

    /// <summary>Configurable final total–like row labels (highest weight).</summary>
    private static readonly (string Tag, string[] Labels)[] TotalPhrases =
    {
        ("toplam", PlainTotalLabels),
        ("document-total", DocumentTotalLabels),
        ("cash-total", new[] { "nakit toplam iskonto sonrasi", "nakit toplam" }),
        ("total", EnglishTotalLabels.Append("toplam").ToArray()),
    };

    /// <summary>VAT rates used to derive the VAT-exclusive amount from a VAT-inclusive one.</summary>
    private static readonly decimal[] VatRates = { 0.01m, 0.08m, 0.09m, 0.10m, 0.16m, 0.17m, 0.18m, 0.19m, 0.20m };

    private const int ComboCap = 32;

    /// <summary>
    /// Resolves the single amount column that must equal the ledger total.
    /// </summary>
    public static InvoiceAmountPick Resolve(
        IReadOnlyList<TextToken> tokens,
        decimal? ledger,
        string? currency,
        decimal? rate,
        decimal? sellingRate = null,
        decimal? invoiceRate = null)
    {
        // The sign of the ledger is ignored, so a ledger of -150 and one of 150 both look for 150;
        // a null or zero ledger fails at once with NoTotals.
        var target = ledger == null ? 0m : Math.Abs(ledger.Value);
        if (target <= 0m)
            return new InvoiceAmountPick { FailedMatch = true, NoTotals = true };

        // Currency order: a foreign currency read from the tokens wins, then a foreign caller
        // hint, then any non-empty hint, then any inferred code, else TRY.
        var inferredCurrency = InferCurrencyFromTokens(tokens);
        var docHint = NormCurrency(currency);
        var docCur = IsForeign(inferredCurrency) ? inferredCurrency
            : IsForeign(docHint) ? docHint
            : docHint.Length > 0 ? docHint
            : inferredCurrency.Length > 0 ? inferredCurrency : "TRY";
        if (docCur.Length == 0) docCur = "TRY";

        // Work only on the invoice page's tokens; if tokens exist but none belong to an invoice
        // page there is nothing to match, while an empty input simply continues with no tokens.
        var invoicePage = InvoiceAnalyzer.PreferInvoicePageTokens(tokens);
        if (tokens.Count > 0 && invoicePage.Count == 0)
            return new InvoiceAmountPick { FailedMatch = true, NoTotals = true };
        if (invoicePage.Count > 0)
            tokens = invoicePage;

        // Rate factors are built once and passed to every combo and lock step below, so all kinds
        // compare against the ledger with the same conversions.
        var rates = BuildRateFactors(docCur, rate, sellingRate, invoiceRate);
        var lines = Extract(tokens, docCur);

        // Totals are cleaned first so the line filters below compare lines against the totals that
        // survive, not against spurious or fragment totals.
        var totals = ExtractTotals(tokens, docCur);
        totals = FilterSpuriousGoodsTotals(totals, lines);

        var keptTotals = DropFragmentTotals(totals, lines);
        // Each pass removes line entries that duplicate or distort a kept total; their order
        // matters because each filter sees the output of the previous one.
        lines = DropOcrTwinsOfTotals(lines, keptTotals);
        lines = DropListPriceWhenTotalExists(lines, keptTotals);
        lines = DropInflatedOcrOfTotals(lines, keptTotals);
        // Withholding rows are dropped from both lines and totals, so no kind below can pick them.
        lines = lines.Where(l => !IsWithholdingNoise(LedgerColumns.Normalize(l.Description))).ToList();
        totals = keptTotals.Where(t => !IsWithholdingNoise(LedgerColumns.Normalize(t.Description))).ToList();

        // The first kind that yields a result wins; later kinds are never tried after a return.
        foreach (var kind in MatchRulesStore.Current.EnabledKinds())
        {
            // Line kinds sum a combination of line amounts; a failed or zero combination falls
            // through to the next enabled kind instead of returning.
            if (kind is AmountPriorityKind.LinesExcludingUnitPrice or AmountPriorityKind.LinesIncludingUnitPrice)
            {
                var comboPool = PoolForKind(kind, lines);
                if (comboPool.Count == 0)
                    continue;

                var combo = ComboFromPool(comboPool, rates, target, docCur, kind);
                if (!combo.FailedMatch && !combo.NoTotals && combo.Amount > 0m)
                    return combo;
                continue;
            }

            // Total kinds look up a labeled row; LedgerColumns-normalized labels decide which row
            // belongs to which kind.
            var totalHit = FindKindTotal(kind, totals, docCur, tokens);
            // Once a mal-hizmet total is found by any route, its LockToField result is returned
            // even if it fails, so later kinds are not tried for this document.
            if (kind == AmountPriorityKind.MalHizmetTutari)
            {
                // Fallbacks in order: alias or goods-plus-freight rows among the totals, then a
                // scan of raw tokens.
                totalHit ??= RecoverMalHizmetTotal(totals, docCur);
                totalHit ??= RecoverMalHizmetFromTokens(tokens, docCur);
                if (totalHit == null)
                    continue;
                // For foreign-currency documents a printed FX amount that explains the TL goods
                // figure replaces the hit; a null result keeps the original hit.
                totalHit = FxThatExplainsTlGoods(totalHit, tokens, docCur) ?? totalHit;
                return LockToField(totalHit, PoolForKind(kind, lines), lines, rates, target, docCur, kind, tokens);
            }

            // When the document has a recoverable mal-hizmet field, the KDV matrah row is not
            // used, even if the mal-hizmet kind is disabled.
            if (kind == AmountPriorityKind.KdvsizMatrah && HasMalHizmetField(totals, tokens, docCur))
                continue;

            // Any other found total is locked and returned, again without trying later kinds.
            if (totalHit != null)
                return LockToField(totalHit, PoolForKind(kind, lines), lines, rates, target, docCur, kind, tokens);
        }

        // With no kind matched, a payable row is locked as a ToplamTutar pick against the
        // non-unit-price pool.
        var payable = PayableOnly(totals, docCur);
        if (payable != null)
            return LockToField(payable, NonUnitComboPool(lines), lines, rates, target, docCur, AmountPriorityKind.ToplamTutar, tokens);

        return new InvoiceAmountPick { FailedMatch = true, NoTotals = true };
    }

    /// <summary>Matches the ledger against line combinations, leaving out lines already taken.</summary>
    public static InvoiceAmountPick ResolveRemaining(
        IReadOnlyList<TextToken> tokens,
        decimal? ledger,
        string? currency,
        decimal? rate,
        decimal? sellingRate,
        decimal? invoiceRate,
        IReadOnlyList<InvoiceLine> exclude)
    {
        // Same sign-ignoring target as Resolve; a null or zero ledger fails with NoTotals.
        var target = ledger == null ? 0m : Math.Abs(ledger.Value);
        if (target <= 0m)
            return new InvoiceAmountPick { FailedMatch = true, NoTotals = true };

        // Fails when tokens exist but no invoice page is found, or when extraction leaves neither
        // lines nor totals.
        if (!TryExtractAmountLines(tokens, currency, out var docCur, out _, out var lines))
            return new InvoiceAmountPick { FailedMatch = true, NoTotals = true };

        // Lines matched by SameProductLine to an excluded line are removed, so a line taken by one
        // ledger entry is not reused for another.
        if (exclude is { Count: > 0 })
            lines = lines.Where(l => !exclude.Any(e => SameProductLine(l, e))).ToList();

        if (lines.Count == 0)
            return new InvoiceAmountPick { FailedMatch = true, NoTotals = true };

        var rates = BuildRateFactors(docCur, rate, sellingRate, invoiceRate);
        foreach (var kind in MatchRulesStore.Current.EnabledKinds())
        {
            // Every other enabled kind, totals included, is tried only as a line combination from
            // its pool; PoolForKind returns an empty pool for kinds it does not know.
            if (kind == AmountPriorityKind.Custom)
                continue;
            var pool = PoolForKind(kind, lines);
            if (pool.Count == 0)
                continue;
            // The first non-failed combination with a positive amount is returned.
            var pick = ComboFromPool(pool, rates, target, docCur, kind);
            if (!pick.FailedMatch && !pick.NoTotals && pick.Amount > 0m)
                return pick;
        }

        return new InvoiceAmountPick { FailedMatch = true, NoTotals = true };
    }

    /// <summary>Whether the picked amount set sums exactly to the ledger (single total vs mal+hizmet).</summary>
    public static bool LedgerSumIsInvoiceTotal(
        IReadOnlyList<TextToken> tokens,
        decimal sumLedgers,
        string? currency,
        decimal? rate,
        decimal? sellingRate = null,
        decimal? invoiceRate = null)
        => LedgerSumIsInvoiceTotal(tokens, sumLedgers, currency, rate, sellingRate, invoiceRate, out _);

    /// <summary>
    /// True only when the summed ledger is matched exactly either by a labeled total or by a
    /// combination of at least two lines that uses up every product line; totalPick always carries
    /// the Resolve result, or a failed pick when the sum is not positive.
    /// </summary>
    public static bool LedgerSumIsInvoiceTotal(
        IReadOnlyList<TextToken> tokens,
        decimal sumLedgers,
        string? currency,
        decimal? rate,
        decimal? sellingRate,
        decimal? invoiceRate,
        out InvoiceAmountPick totalPick)
    {
        totalPick = new InvoiceAmountPick { FailedMatch = true, NoTotals = true };
        if (sumLedgers <= 0m)
            return false;

        var fieldPick = Resolve(tokens, sumLedgers, currency, rate, sellingRate, invoiceRate);
        totalPick = fieldPick;
        if (fieldPick.FailedMatch || fieldPick.Amount <= 0m || fieldPick.NotVerified)
            return false;

        // An exact labeled total settles it without looking at lines.
        if (fieldPick.UsedTotal && fieldPick.Exact)
            return true;

        // A pick that is neither failed nor exact is never accepted as the invoice total.
        if (!fieldPick.Exact)
        {
            return false;
        }

        // Reaching here means Resolve matched exactly through a line combination; the line check
        // is redone over all lines with nothing excluded.
        var linePick = ResolveRemaining(
            tokens,
            sumLedgers,
            currency,
            rate,
            sellingRate,
            invoiceRate,
            Array.Empty<InvoiceLine>());
        // A single line is not taken as the invoice total.
        if (linePick.FailedMatch || !linePick.Exact || linePick.Lines.Count < 2)
            return false;

        // If any product line is left after removing the matched ones, the ledger covers only part
        // of the invoice.
        return !HasRemainingProductLines(tokens, currency, linePick.Lines);
    }

    /// <summary>
    /// Two lines count as the same when page, both flags and description (case-insensitive) agree,
    /// the amounts differ by at most 0.009 and the top-left corners are within 1.5 units on each
    /// axis; for example 100.00 and 100.01 differ by 0.01 and are different lines.
    /// </summary>
    internal static bool SameProductLine(InvoiceLine a, InvoiceLine b)
    {
        if (a.Page != b.Page)
            return false;
        if (Math.Abs(a.Amount - b.Amount) > 0.009m)
            return false;
        if (a.IsMalHizmetAmount != b.IsMalHizmetAmount)
            return false;
        if (a.IsUnitPrice != b.IsUnitPrice)
            return false;
        if (Math.Abs(a.Bounds.X - b.Bounds.X) > 1.5 || Math.Abs(a.Bounds.Y - b.Bounds.Y) > 1.5)
            return false;
        return string.Equals(a.Description, b.Description, StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasRemainingProductLines(
        IReadOnlyList<TextToken> tokens,
        string? currency,
        IReadOnlyList<InvoiceLine> exclude)
    {
        // An extraction failure reports no remaining lines.
        if (!TryExtractAmountLines(tokens, currency, out _, out _, out var lines))
            return false;
        if (exclude is { Count: > 0 })
            lines = lines.Where(l => !exclude.Any(e => SameProductLine(l, e))).ToList();
        // Because NonUnitComboPool falls back to rows with VAT or an amount of at least 50,
        // unit-price rows can still count as remaining when no other rows exist.
        return MalHizmetComboPool(lines).Count > 0 || NonUnitComboPool(lines).Count > 0;
    }

    /// <summary>
    /// Shared preparation for ResolveRemaining and HasRemainingProductLines: same currency choice
    /// and pruning as Resolve, except that totals are not filtered for withholding noise; returns
    /// true when any lines or kept totals survive.
    /// </summary>
    private static bool TryExtractAmountLines(
        IReadOnlyList<TextToken> tokens,
        string? currency,
        out string docCur,
        out IReadOnlyList<TextToken> workTokens,
        out List<InvoiceLine> lines)
    {
        var inferredCurrency = InferCurrencyFromTokens(tokens);
        var docHint = NormCurrency(currency);
        docCur = IsForeign(inferredCurrency) ? inferredCurrency
            : IsForeign(docHint) ? docHint
            : docHint.Length > 0 ? docHint
            : inferredCurrency.Length > 0 ? inferredCurrency : "TRY";
        if (docCur.Length == 0) docCur = "TRY";

        workTokens = InvoiceAnalyzer.PreferInvoicePageTokens(tokens);
        // Tokens exist but none are on an invoice page, so extraction is skipped and the out list
        // is left empty.
        if (tokens.Count > 0 && workTokens.Count == 0)
        {
            lines = new List<InvoiceLine>();
            return false;
        }

        // An empty page selection happens only for empty input, and then the original empty list
        // is kept.
        if (workTokens.Count > 0)
            tokens = workTokens;

        lines = Extract(tokens, docCur);
        var totals = ExtractTotals(tokens, docCur);
        totals = FilterSpuriousGoodsTotals(totals, lines);
        var keptTotals = DropFragmentTotals(totals, lines);
        lines = DropOcrTwinsOfTotals(lines, keptTotals);
        lines = DropListPriceWhenTotalExists(lines, keptTotals);
        lines = DropInflatedOcrOfTotals(lines, keptTotals);
        lines = lines.Where(l => !IsWithholdingNoise(LedgerColumns.Normalize(l.Description))).ToList();
        // Kept totals count toward success even when every line was pruned, so callers must still
        // check the line count themselves.
        return lines.Count > 0 || keptTotals.Count > 0;
    }

    /// <summary>Debug / UI: amounts Resolve would evaluate for each ledger column, without matching.</summary>
    public static IReadOnlyList<AmountFieldPeek> PeekAmountFields(IReadOnlyList<TextToken> tokens, string? currency)
    {
        // Unlike Resolve, an empty page selection falls back to all tokens instead of failing, and
        // the currency is inferred from the selected page only.
        var invoicePage = InvoiceAnalyzer.PreferInvoicePageTokens(tokens);
        if (invoicePage.Count > 0)
            tokens = invoicePage;

        var inferredCurrency = InferCurrencyFromTokens(tokens);
        var docHint = NormCurrency(currency);
        var docCur = IsForeign(inferredCurrency) ? inferredCurrency
            : IsForeign(docHint) ? docHint
            : docHint.Length > 0 ? docHint
            : inferredCurrency.Length > 0 ? inferredCurrency : "TRY";
        if (docCur.Length == 0) docCur = "TRY";

        var lines = Extract(tokens, docCur);
        var totals = ExtractTotals(tokens, docCur);
        totals = FilterSpuriousGoodsTotals(totals, lines);
        var keptTotals = DropFragmentTotals(totals, lines);
        lines = DropOcrTwinsOfTotals(lines, keptTotals);
        lines = DropListPriceWhenTotalExists(lines, keptTotals);
        lines = lines.Where(l => !IsWithholdingNoise(LedgerColumns.Normalize(l.Description))).ToList();
        totals = keptTotals.Where(t => !IsWithholdingNoise(LedgerColumns.Normalize(t.Description))).ToList();

        var peeks = new List<AmountFieldPeek>();
        // Custom and disabled rules are skipped; rules keep their configured order, so the result
        // lines up with the priority list.
        foreach (var rule in MatchRulesStore.Current.AmountOrder.Where(s => s.Enabled && !s.IsCustom))
        {
            decimal? amount = null;
            var found = false;
            // For line kinds the reported amount is the sum of the whole pool, not a combination
            // matched to a ledger.
            if (rule.Kind is AmountPriorityKind.LinesExcludingUnitPrice or AmountPriorityKind.LinesIncludingUnitPrice)
            {
                var pool = PoolForKind(rule.Kind, lines);
                found = pool.Count > 0;
                if (found)
                    amount = pool.Sum(l => l.Amount);
            }
            else
            {
                // Total kinds use the same lookup and mal-hizmet recovery as Resolve, without the
                // FX swap or the lock step.
                var hit = FindKindTotal(rule.Kind, totals, docCur, tokens);
                if (rule.Kind == AmountPriorityKind.MalHizmetTutari)
                {
                    hit ??= RecoverMalHizmetTotal(totals, docCur);
                    hit ??= RecoverMalHizmetFromTokens(tokens, docCur);
                }

                if (hit != null)
                {
                    found = true;
                    amount = hit.Amount;
                }
            }

            peeks.Add(new AmountFieldPeek
            {
                Kind = rule.Kind,
                Title = rule.Title,
                Found = found,
                Amount = amount,
                Currency = docCur,
            });
        }

        return peeks;
    }

    /// <summary>
    /// Maps a kind to its labeled total; for mal-hizmet a gross-fee total, after
    /// RepairBrutUcretIfNetPaired, wins over the mal-hizmet labels. Line kinds and Custom get null.
    /// </summary>
    private static InvoiceLine? FindKindTotal(
        AmountPriorityKind kind,
        IReadOnlyList<InvoiceLine> totals,
        string docCur,
        IReadOnlyList<TextToken> tokens)
        => kind switch
        {
            AmountPriorityKind.MalHizmetTutari =>
                RepairBrutUcretIfNetPaired(FindBrutUcretTotal(totals, docCur), tokens)
                ?? LabeledTotal(totals, docCur, MalHizmetLabels, requireMalNotUrun: true),
            AmountPriorityKind.UrunHizmetTutari =>
                LabeledTotal(totals, docCur, UrunHizmetLabels, requireMalNotUrun: false),
            AmountPriorityKind.ToplamTutar =>
                PlainTotalOnly(totals, docCur),
            AmountPriorityKind.KdvsizMatrah =>
                FindKdvsizMatrahTotal(totals, docCur),
            _ => null,
        };

    /// <summary>
    /// Chooses which lines a kind may combine; every kind except LinesIncludingUnitPrice leaves
    /// unit-price rows out whenever non-unit rows exist.
    /// </summary>
    private static List<InvoiceLine> PoolForKind(AmountPriorityKind kind, IReadOnlyList<InvoiceLine> lines)
        => kind switch
        {
            AmountPriorityKind.MalHizmetTutari => MalHizmetComboPool(lines),
            AmountPriorityKind.UrunHizmetTutari => NonUnitComboPool(lines),
            AmountPriorityKind.ToplamTutar => NonUnitComboPool(lines),
            AmountPriorityKind.KdvsizMatrah => NonUnitComboPool(lines),
            AmountPriorityKind.LinesExcludingUnitPrice => NonUnitComboPool(lines),
            AmountPriorityKind.LinesIncludingUnitPrice => lines.ToList(),
            _ => new List<InvoiceLine>(),
        };

    /// <summary>«Mal Hizmet» rows without footer noise; falls back to the non-unit-price pool.</summary>
    private static List<InvoiceLine> MalHizmetComboPool(IReadOnlyList<InvoiceLine> lines)
    {
        // Only flagged mal-hizmet rows that are not footer noise; with none, the non-unit pool is
        // used instead.
        var mal = lines.Where(l => l.IsMalHizmetAmount && !IsComboNoiseLine(l)).ToList();
        return mal.Count > 0 ? mal : NonUnitComboPool(lines);
    }

    /// <summary>Non-unit-price rows without footer noise; falls back to rows with VAT or an amount of at least 50.</summary>
    private static List<InvoiceLine> NonUnitComboPool(IReadOnlyList<InvoiceLine> lines)
    {
        // Unit-price and footer-noise rows are left out first.
        var sellable = lines.Where(l => !l.IsUnitPrice && !IsComboNoiseLine(l)).ToList();
        if (sellable.Count > 0)
            return sellable;

        // Fallback when every row is a unit price or noise: non-noise rows with VAT or an amount
        // of at least 50 are kept, so a zero-VAT row of 49.99 is dropped while one of 50 stays.
        return lines.Where(l => !IsComboNoiseLine(l)
            && (l.Vat > 0m || l.Amount >= 50m)).ToList();
    }

    /// <summary>Footer / KDV-dahil sum rows that must not drive «Lines excluding/including unit price».</summary>
    private static bool IsComboNoiseLine(InvoiceLine line)
        => IsProductFooterNoise(LedgerColumns.Normalize(line.Description));

    /// <summary>
    /// Takes an already normalized description; rows naming a matrah, a starred total, a total
    /// quantity, a coverage word, or a volume with an asterisk are treated as summary rows, not
    /// products.
    /// </summary>
    private static bool IsProductFooterNoise(string norm)
    {
        // Blank descriptions are not noise, so such lines stay in the pools.
        if (string.IsNullOrWhiteSpace(norm))
            return false;

        if (norm.Contains("kdv matrah"))
            return true;
        if (Regex.IsMatch(norm, @"\*\s*toplam"))
            return true;
        if (norm.Contains("toplam miktar"))
            return true;
        if (norm.Contains("kapsayisi") || norm.Contains("kapsayici"))
            return true;
        return norm.Contains("hacim") && norm.Contains("*");
    }

    /// <summary>
    /// Lock scans in order: labeled mal-hizmet pool first, then «Lines excluding unit price». The second pool is added only when it
    /// is larger than the label pool or includes a row outside that pool.
    /// </summary>
    private static List<IReadOnlyList<InvoiceLine>> ComboPoolsForLock(
        IReadOnlyList<InvoiceLine> pool,
        IReadOnlyList<InvoiceLine> allLines)
    {
        // The given pool is tried first; the non-unit pool of all lines is added second only when
        // it brings something new.
        var pools = new List<IReadOnlyList<InvoiceLine>>();
        if (pool.Count > 0)
            pools.Add(pool);

        var noiseFiltered = NonUnitComboPool(allLines);
        // Added when the first pool is empty, the second is larger, or it holds a line object not
        // found by reference in the first; three identical line objects in both yield a single
        // pool.
        if (noiseFiltered.Count > 0 && (pool.Count == 0 || noiseFiltered.Count > pool.Count
            || noiseFiltered.Any(b => pool.All(p => !ReferenceEquals(p, b)))))
            pools.Add(noiseFiltered);

        return pools.Count > 0 ? pools : new List<IReadOnlyList<InvoiceLine>>();
    }

    /// <summary>Prefer a foreign «Mal Hizmet Toplamı» FX amount when it explains a larger TL goods label.</summary>
    private static InvoiceLine? FxThatExplainsTlGoods(InvoiceLine hit, IReadOnlyList<TextToken> tokens, string docCur)
    {
        // Only foreign-currency documents qualify; page 0 is treated as page 1 for both the hit
        // and the tokens.
        if (!IsForeign(docCur) || tokens == null || tokens.Count == 0)
            return null;

        var page = hit.Page == 0 ? 1 : hit.Page;
        var pageTokens = tokens.Where(t => (t.Page == 0 ? 1 : t.Page) == page).ToList();
        if (pageTokens.Count == 0)
            return null;

        // Without a positive TL goods amount on the hit's page there is nothing to explain.
        var tlGoods = TlGoodsAmount(pageTokens);
        if (tlGoods == null || tlGoods <= 0m)
            return null;

        // Printed exchange rates from the page text, limited to 2–200 and de-duplicated.
        var rates = InvoiceAnalyzer.PrintedRateCandidates(string.Join(" ",
            pageTokens.Select(t => t.Text)), pageTokens)
            .Where(r => r >= 2m && r <= 200m)
            .Distinct()
            .ToList();
        if (rates.Count == 0)
            return null;

        // An FX amount explains the TL goods when, for some rate, its TL value floored to cents is
        // at least 98% of the TL amount or falls short by at most 0.06; for example 1000 × 32.5 =
        // 32500 explains TL goods of 32510, since 32500 ≥ 31859.80.
        bool ExplainsTlGoods(decimal fxAmt) => rates.Any(r =>
        {
            var tl = Math.Floor(fxAmt * r * 100m) / 100m;
            return tl >= tlGoods.Value * 0.98m
                   || (tlGoods.Value - tl) <= 0.06m;
        });

        // A hit that already explains the TL amount is kept, signalled to the caller by null.
        if (ExplainsTlGoods(hit.Amount))
            return null;

        InvoiceLine? best = null;
        // Otherwise scan the page's money tokens that are not in TRY or TL and are either
        // unlabeled or in the document currency.
        foreach (var tok in pageTokens)
        {
            if (!TryReadMoneyToken(tok, out var a, out var c))
                continue;
            var cur = NormCurrency(c);
            if (cur == "TRY" || cur == "TL")
                continue;
            if (cur.Length > 0 && cur != NormCurrency(docCur))
                continue;
            if (!ExplainsTlGoods(a))
                continue;
            // Among explaining amounts the topmost token (smallest Y) wins, and it becomes a
            // synthetic mal-hizmet total row on that page.
            if (best == null || tok.Bounds.Y < best.Bounds.Y)
                best = new InvoiceLine
                {
                    Amount = Math.Abs(a),
                    Description = "Mal Hizmet Toplam Tutarı",
                    Currency = docCur,
                    Page = page,
                    Bounds = tok.Bounds,
                    Raw = tok.Text,
                    IsTotal = true,
                };
        }

        return best;
    }

    /// <summary>Finds the TL «Mal Hizmet Toplam» label row and returns the largest amount to its right on that row.</summary>
    private static decimal? TlGoodsAmount(List<TextToken> pageTokens)
    {
        // Slides windows of 2 to 6 consecutive non-blank tokens, in list order, looking for a
        // label line.
        var ordered = pageTokens.Where(t => !string.IsNullOrWhiteSpace(t.Text)).ToList();
        for (var i = 0; i < ordered.Count; i++)
        for (var n = 2; n <= 6 && i + n <= ordered.Count; n++)
        {
            var cluster = ordered.Skip(i).Take(n).ToList();
            var minY = cluster.Min(t => t.Bounds.Y + t.Bounds.Height / 2);
            var maxY = cluster.Max(t => t.Bounds.Y + t.Bounds.Height / 2);
            // A window whose vertical centers spread more than 18 units spans more than one row
            // and is skipped.
            if (maxY - minY > 18)
                continue;
            var line = LedgerColumns.Normalize(string.Join(" ", cluster.Select(t => t.Text)));
            // The normalized window must mention mal, hizmet and toplam plus "tl" or "try" as
            // substrings.
            if (!line.Contains("mal") || !line.Contains("hizmet") || !line.Contains("toplam")
                || (!line.Contains("tl") && !line.Contains("try")))
                continue;
            var y = cluster.Average(t => t.Bounds.Y + t.Bounds.Height / 2);
            var labelX = cluster.Min(t => t.Bounds.X);
            decimal? best = null;
            foreach (var tok in ordered)
            {
                // Candidates must sit on the label's row (center within 10 units of the window's
                // average) and start at or right of the label's left edge.
                if (cluster.Contains(tok) || Math.Abs(tok.Bounds.Y + tok.Bounds.Height / 2 - y) > 10 || tok.Bounds.X < labelX)
                    continue;
                if (!TryReadMoneyToken(tok, out var amt, out _))
                    continue;
                // Amounts below 1 are ignored; the largest remaining amount on the row is taken.
                if (amt < 1m) continue;
                if (best == null || amt > best) best = Math.Abs(amt);
            }
            // The first window that yields an amount decides the result; later windows are not
            // checked.
            if (best != null) return best;
        }
        return null;
    }

    /// <summary>Recovers the «Mal Hizmet Toplamı» row from alias labels, or from «Mal Bedeli» when freight and insurance explain the payable total.</summary>
    private static InvoiceLine? RecoverMalHizmetTotal(IReadOnlyList<InvoiceLine> totals, string docCur)
    {
        // Since "hizmet" is already required above, the final test only rejects rows that also
        // mention "urun".
        static bool IsMalHizmetAliasTotalRow(InvoiceLine t)
        {
            var desc = LedgerColumns.Normalize(t.Description);
            if (!desc.Contains("mal") || !desc.Contains("hizmet") || !desc.Contains("toplam"))
                return false;
            return !desc.Contains("urun") || !desc.Contains("hizmet");
        }

        var malAliases = totals.Where(IsMalHizmetAliasTotalRow).ToList();
        // Within each group the three pickers are tried in order and the first non-null result
        // wins.
        if (malAliases.Count > 0)
            return PickAmountForDocCurrency(malAliases, totals, docCur)
                ?? FindFxSibling(totals, malAliases, docCur)
                ?? PickFxFromDualColumn(malAliases);

        // Goods-value rows, excluding those that also name insurance or freight.
        var malGoodLabel = totals
            .Where(t =>
            {
                var desc = LedgerColumns.Normalize(t.Description);
                return desc.Contains("mal bedeli") && !desc.Contains("sigorta") && !desc.Contains("navlun");
            })
            .ToList();
        // Only payable / vat-inclusive rows; vat-exclusive labels are skipped.
        var payableRows = totals
            .Where(t =>
            {
                var desc = LedgerColumns.Normalize(t.Description);
                return !LooksVergiHaricLabel(desc) && (desc.Contains("odenecek") || desc.Contains("vergiler dahil"));
            })
            .ToList();

        var payable = PickAmountForDocCurrency(payableRows, totals, docCur)
            ?? FindFxSibling(totals, payableRows, docCur)
            ?? PickFxFromDualColumn(payableRows);

        var goods = PickAmountForDocCurrency(malGoodLabel, totals, docCur)
            ?? FindFxSibling(totals, malGoodLabel, docCur)
            ?? PickFxFromDualColumn(malGoodLabel);

        // When goods fall more than 0.05 short of the payable, freight and insurance rows may
        // account for the difference.
        if (goods != null && payable != null
            && goods.Amount + 0.05m < payable.Amount)
        {
            var add = 0m;
            foreach (var label in new[] { "navlun bedeli", "sigorta bedeli" })
            {
                var rows = totals.Where(t => LedgerColumns.Normalize(t.Description).Contains(label)).ToList();
                var hit = PickAmountForDocCurrency(rows, totals, docCur)
                    ?? FindFxSibling(totals, rows, docCur)
                    ?? PickFxFromDualColumn(rows);
                // A freight or insurance amount within 0.51 of the payable is that payable printed
                // again, so it is not added.
                if (hit != null && Math.Abs(hit.Amount - payable.Amount) > 0.51m)
                    add += hit.Amount;
            }

            // For example goods 1000, freight 150 and insurance 20 reach a payable of 1170, so the
            // payable row is returned as the mal-hizmet total.
            if (Math.Abs(goods.Amount + add - payable.Amount) <= 0.51m)
                return payable;
        }

        // Otherwise the goods row is returned, or null when there is none.
        return goods;
    }

    /// <summary>Whether a «Mal Hizmet Toplamı» amount can be recovered from the totals or the tokens.</summary>
    private static bool HasMalHizmetField(
        IReadOnlyList<InvoiceLine> totals,
        IReadOnlyList<TextToken> tokens,
        string docCur)
        => RecoverMalHizmetTotal(totals, docCur) != null || RecoverMalHizmetFromTokens(tokens, docCur) != null;
}
