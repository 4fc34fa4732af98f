/*
 * Finds printed invoice totals by position. For each page it merges split amount tokens and finds
 * short label spans that read as total phrases. It then pairs each label with money tokens on its
 * row or within 52 units vertically, and emits one total InvoiceLine per kept amount. The label
 * spans and the money list must both come from the same per-page `ordered` list, because
 * `CurrencyNear` indexes into it and the rate and line-item checks scan it.
 */
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

/// <summary>
/// Marks printed totals (e.g. TOPLAM TUTAR) so export can emit multiple invoice lines.
/// </summary>
public static partial class InvoiceLines
{
    /// <summary>Spatial totals: label span above the money box/cell (left→right, e.g. TRY then EUR in one row).</summary>
    private static List<InvoiceLine> ExtractTotalsSpatial(IReadOnlyList<TextToken> tokens, string preferCurrency)
    {
        // Blank tokens are dropped first; fewer than four remaining tokens yields an empty list.
        var words = tokens.Where(t => !string.IsNullOrWhiteSpace(t.Text)).ToList();
        if (words.Count < 4)
            return new List<InvoiceLine>();

        var result = new List<InvoiceLine>();

        // Page 0 is folded into page 1. `FindLabelSpans` and `MoneysNearLabel` use the same
        // mapping, so their page comparisons agree.
        foreach (var pg in words.GroupBy(t => t.Page == 0 ? 1 : t.Page))
        {
            // Merging runs on tokens sorted by ascending Y then X, and the result is re-sorted by
            // descending Y then X. Label windows and the money index `i` both refer to that second
            // order.
            var mergedWords = MergeSplitAmountTokens(pg.OrderBy(w => w.Bounds.Y).ThenBy(w => w.Bounds.X).ToList());
            var ordered = mergedWords.OrderByDescending(w => w.Bounds.Y).ThenBy(w => w.Bounds.X).ToList();
            var pageNo = pg.Key;
            var labels = FindLabelSpans(ordered);
            var money = ordered
                .Select((t, i) =>
                {
                    if (!TryReadMoneyToken(t, out var value, out var cur))
                        return default((TextToken T, decimal V, string C)?);
                    // A money token printed without a currency takes one from its neighbours in
                    // `ordered`, found by its index.
                    if (cur.Length == 0)
                        cur = CurrencyNear(ordered, i);
                    return ((TextToken T, decimal V, string C)?)(t, value, cur);
                })
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .ToList();

            foreach (var lab in labels)
            {
                if (IsGoodsColumnHeader(lab.NormLabel))
                    continue;
                if (IsRateOrConversionNoise(lab.NormLabel) && !KeepsTotalDespiteRateLabel(lab.NormLabel))
                    continue;
                var preferNorm = NormCurrency(preferCurrency);
                var nums = MoneysNearLabel(lab, money);
                if (nums.Count == 0)
                    continue;

                foreach (var hit in nums)
                {
                    // Skip rate numbers on rows like "1 EUR_Dönüşüm 1 = 19,5616 TL"
                    if (IsMoneyNearRateLabel(ordered, hit.Token))
                        continue;
                    // Skip goods/tax column numbers that share the same row altitude as a footer total label
                    // (printer dots " .... " between description and amount).
                    if (IsFooterAmountLabel(lab.NormLabel) && MoneyLooksLikeLineItem(hit.Token, ordered))
                        continue;
                    // Currency is resolved in order: the token's own code, then the label text,
                    // then a suffix on the raw token. A TL-marked label then overrides any code
                    // found so far.
                    var cur = NormCurrency(hit.Cur);
                    if (cur.Length == 0)
                        cur = InferCurrencyFromDescription(lab.NormLabel);
                    if (cur.Length == 0)
                        cur = InferCurrencyFromTokenText(hit.Token.Text);
                    if (IsTlLabeled(lab.Label) || IsTlLabeled(lab.NormLabel))
                        cur = "TRY";
                    // Stamp block alone "2.967,50" is ambiguous — but dual-column EUR tables often emit TRY first,
                    // the foreign amount to the right. Keep both lines.
                    if (cur.Length == 0 && IsForeign(preferNorm) && nums.Count >= 2 && LooksDualColumnMoney(nums))
                    {
                        var largest = nums.Max(x => Math.Abs(x.Value));
                        cur = Math.Abs(hit.Value) >= largest * 0.95m ? "TRY" : preferNorm;
                    }
                    // With no other clue, a foreign preferred currency wins; otherwise the line
                    // defaults to TRY.
                    if (cur.Length == 0)
                        cur = IsForeign(preferNorm) ? preferNorm : "TRY";

                    // Amounts are stored as absolute values, so a printed negative total becomes
                    // positive.
                    var amt = Math.Abs(hit.Value);
                    result.Add(new InvoiceLine
                    {
                        Amount = amt,
                        Description = lab.Label,
                        Currency = cur,
                        Page = pageNo,
                        Bounds = PadAmount(hit.Token.Bounds),
                        Raw = hit.Token.Text,
                        IsTotal = true,
                    });
                }
            }
        }

        return result;
    }

    private static List<(string Label, string NormLabel, double Y, double Right, double Left, int Page)> FindLabelSpans(
        List<TextToken> ordered)
    {
        var spans = new List<(string Label, string NormLabel, double Y, double Right, double Left, int Page)>();
        for (var i = 0; i < ordered.Count; i++)
        {
            // Tries windows of 1 to 8 consecutive tokens starting at `i`. A window is rejected if
            // it is wider than 280 units, if its token centres differ vertically by more than 14,
            // or if any token looks like money or a value containing a digit.
            for (var len = 1; len <= 8 && i + len <= ordered.Count; len++)
            {
                var win = ordered.Skip(i).Take(len).ToList();
                var width = win.Max(t => t.Bounds.X + t.Bounds.Width) - win.Min(t => t.Bounds.X);
                if (width > 280)
                    continue;
                var ys = win.Select(t => t.Bounds.Y + t.Bounds.Height / 2).ToList();
                if (ys.Max() - ys.Min() > 14)
                    continue;
                if (win.Any(t => LooksInvoiceMoney(t.Text) || (TableDetector.LooksValue(t.Text) && t.Text.Any(char.IsDigit))))
                    continue;

                var joined = string.Join(" ", win.Select(t => t.Text.Trim()));
                var norm = NormalizeTotalOcr(LedgerColumns.Normalize(joined));
                // A window is kept when its normalized text is a primary total, a grand-total row,
                // or contains any label from `TotalPhrases`. Goods headers and rate or conversion
                // text are still excluded.
                if (!IsPrimaryTotalLabel(norm)
                    && !IsGrandTotalRow(norm)
                    && !TotalPhrases.Any(p => p.Labels.Any(n => norm.Contains(n))))
                    continue;
                if (IsGoodsColumnHeader(norm) || IsRateOrConversionNoise(norm))
                    continue;

                // Y is the average token centre; Right and Left are the window's outer edges.
                // `MoneysNearLabel` measures its distances from these values.
                spans.Add((joined, norm, ys.Average(), win.Max(t => t.Bounds.X + t.Bounds.Width),
                    win.Min(t => t.Bounds.X), win[0].Page == 0 ? 1 : win[0].Page));
            }
        }

        // Overlapping windows on one page and one rounded row collapse when their normalized
        // labels share the first 24 characters. The longest raw label survives.
        return spans
            .GroupBy(s => (s.Page, round: Math.Round(s.Y, 0), key: s.NormLabel.Length > 24 ? s.NormLabel[..24] : s.NormLabel))
            .Select(g => g.OrderByDescending(s => s.Label.Length).First())
            .ToList();
    }

    /// <summary>
    /// Returns the best-ranked amount from `MoneysNearLabel`, or null when nothing qualifies.
    /// </summary>
    private static (TextToken Token, decimal Value, string Cur)? NearestMoneyRight(
        (string Label, string NormLabel, double Y, double Right, double Left, int Page) label,
        List<(TextToken T, decimal V, string C)> money)
    {
        var ranked = MoneysNearLabel(label, money);
        if (ranked.Count == 0)
            return null;
        return ranked[0];
    }

    private static List<(TextToken Token, decimal Value, string Cur)> MoneysNearLabel(
        (string Label, string NormLabel, double Y, double Right, double Left, int Page) label,
        List<(TextToken T, decimal V, string C)> money)
    {
        var candidates = new List<((TextToken T, decimal V, string C) M, double Score)>();

        foreach (var m in money)
        {
            var mp = m.T.Page == 0 ? 1 : m.T.Page;
            if (mp != label.Page)
                continue;
            // Distances are measured from the label's centre Y and its right edge. A token whose
            // centre is more than 2 units below the label's Y in this coordinate sense is scored
            // as "below".
            var dy = m.T.Bounds.Y + m.T.Bounds.Height / 2 - label.Y;
            var absDy = Math.Abs(dy);
            if (absDy > 52)
                continue;
            var dx = m.T.Bounds.X - label.Right;
            var below = dy < -2;
            if (dx < -40 && !below)
                continue;

            // Same-row tokens are scored mostly on vertical offset, with a 30 penalty when they
            // start left of the label's right edge. Below tokens get a 20 bonus and are measured
            // against the label's left edge. Example: a token 1 unit off and 100 to the right
            // scores 4 + 5 = 9.
            var score = below
                ? absDy * 2 + Math.Abs(m.T.Bounds.X - label.Left) * 0.08 - 20
                : absDy * 4 + Math.Max(0, dx) * 0.05 + (dx < 0 ? 30 : 0);

            candidates.Add((m, score));
        }

        if (candidates.Count == 0)
            return new();

        // Default: the nearest amounts per total label.
        // TRY | … | EUR row: when the same row holds a clear TL/foreign amount pair, emit both lines.
        var sameTotalRow = candidates
            .Where(c => Math.Abs(c.M.T.Bounds.Y + c.M.T.Bounds.Height / 2 - label.Y) < 22
                        && c.M.T.Bounds.X + c.M.T.Bounds.Width >= label.Left - 10)
            .OrderBy(c => c.M.T.Bounds.X)
            .Select(c => c.M)
            .ToList();
        if (LooksDualColumnMoney(sameTotalRow))
            return DedupMoneyByAmount(sameTotalRow);

        // Otherwise only candidates scoring within 22 of the best are kept. Example: with a best
        // score of 9, anything up to 31 survives.
        var bestScore = candidates.Min(c => c.Score);
        // Keep only the nearest money candidates (tight band).
        var near = candidates
            .Where(c => c.Score <= bestScore + 22)
            .OrderBy(c => c.Score)
            .ThenBy(c => c.M.T.Bounds.X)
            .Select(c => c.M)
            .ToList();
        if (near.Count > 1)
        {
            // When several survive, they are narrowed to those within 20 units vertically of the
            // best one, so amounts from another row drop out.
            var y0 = near[0].T.Bounds.Y + near[0].T.Bounds.Height / 2;
            near = near.Where(m => Math.Abs(m.T.Bounds.Y + m.T.Bounds.Height / 2 - y0) < 20).ToList();
        }
        return DedupMoneyByAmount(near);
    }

    /// <summary>TL then foreign on the same footer row.</summary>
    private static bool LooksDualColumnMoney(IReadOnlyList<(TextToken T, decimal V, string C)> money)
    {
        if (money.Count < 2)
            return false;
        // The smallest absolute amount must be at least 1 and the largest at least 2.5 times it.
        // Once that holds, both later returns give true, so the currency pair is not required.
        // Example: 135 with 2967.50 qualifies, but 100 with 200 does not.
        var abs = money.OrderBy(m => Math.Abs(m.V)).ToList();
        var lo = Math.Abs(abs[0].V);
        var hi = Math.Abs(abs[^1].V);
        if (lo < 1m || hi < lo * 2.5m)
            return false;
        var curs = money.Select(m => NormCurrency(m.C)).Where(c => c.Length > 0).Distinct().ToList();
        if (curs.Count >= 2 && curs.Any(c => c is "TRY" or "TL") && curs.Any(IsForeign))
            return true;
        return hi >= lo * 2.5m;
    }

    private static List<(TextToken T, decimal V, string C)> DedupMoneyByAmount(
        List<(TextToken T, decimal V, string C)> money)
    {
        var unique = new List<(TextToken T, decimal V, string C)>();
        // Walks the amounts from left to right and drops any amount `Near` (tolerance 0.05) to one
        // already kept with the same normalized currency. The leftmost copy is the one that
        // survives.
        foreach (var m in money.OrderBy(x => x.T.Bounds.X))
        {
            if (unique.Any(x => Near(Math.Abs(x.V), Math.Abs(m.V), 0.05m) && NormCurrency(x.C) == NormCurrency(m.C)))
                continue;
            unique.Add(m);
        }
        return unique;
    }

    private static string InferCurrencyFromTokenText(string? text)
    {
        // Null becomes empty, and only a trailing code or symbol counts, checked
        // case-insensitively and in TRY, EUR, USD, GBP order. For example, "1.250,00 TL" gives
        // TRY, and no match returns an empty string.
        var t = (text ?? "").Trim();
        if (Regex.IsMatch(t, @"(TRY|TL)\s*$", RegexOptions.IgnoreCase))
            return "TRY";
        if (Regex.IsMatch(t, @"(EUR|€)\s*$", RegexOptions.IgnoreCase))
            return "EUR";
        if (Regex.IsMatch(t, @"(USD|\$)\s*$", RegexOptions.IgnoreCase))
            return "USD";
        if (Regex.IsMatch(t, @"(GBP|£)\s*$", RegexOptions.IgnoreCase))
            return "GBP";
        return "";
    }
}
