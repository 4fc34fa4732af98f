/*
 * Chooses which amount line stands for an invoice total given the document currency, turns one row
 * of text tokens into a product line, and finds a subset of lines whose converted sum matches a
 * target. PreferCurrency narrows the candidates by currency through several fallback groups and
 * ranks the survivors with TotalLabelScore. PickFxFromDualColumn spots a small foreign figure
 * printed beside its much larger lira counterpart. FromProductRow sorts a row's money tokens by
 * column, picks one group and sets the Mal Hizmet and unit-price flags, and
 * PreferMalHizmetWithoutHeader decides from the layout when no amount-column position is known.
 * BestCombination searches in whole cents by meet-in-the-middle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataEngineer.Core;

public static partial class InvoiceLines
{
    /// <summary>
    /// Returns null only for an empty list or, on a foreign-currency document, when every hit is
    /// lira. Each fallback group is tried only after the stricter groups before it are empty.
    /// </summary>
    private static InvoiceLine PreferCurrency(IReadOnlyList<InvoiceLine> hits, string docCur)
    {
        // Ranks by highest label score, then topmost (smallest Y), then largest amount. First
        // throws on an empty sequence, so every call below passes a non-empty list.
        InvoiceLine Best(IEnumerable<InvoiceLine> list) =>
            list.OrderByDescending(t => TotalLabelScore(t.Description))
                .ThenBy(t => t.Bounds.Y)
                .ThenByDescending(t => t.Amount).First();

        if (hits.Count == 0) return null;

        string cur = NormCurrency(docCur);

        if (IsForeign(cur))
        {
            var same = hits.Where(t => NormCurrency(t.Currency) == cur)
                .Where(t => NormCurrency(t.Currency) is not "TRY" and not "TL").ToList();
            if (same.Count > 1)
            {
                var fx = PickFxFromDualColumn(same);
                if (fx != null) return fx;
                // With same-currency amounts 400 and 1,200, 1,200 is at least 400×2.5 = 1,000, so
                // 400 is returned. With 400 and 900 the choice falls through to Best.
                var small = same.OrderBy(t => t.Amount).First();
                if (same.OrderByDescending(t => t.Amount).First().Amount >= small.Amount * 2.5m)
                    return small;
            }
            if (same.Count > 0) return Best(same);

            // Widens the search to any of the four foreign currencies, even one that differs from
            // the document's. The dual-column check is tried on that subset first and then on all
            // hits.
            var fxHits = hits.Where(t =>
            {
                var cur = NormCurrency(t.Currency);
                return cur is "EUR" or "USD" or "GBP" or "CHF";
            }).ToList();
            if (fxHits.Count > 0)
            {
                InvoiceLine bestFx = PickFxFromDualColumn(fxHits) ??
                                 PickFxFromDualColumn(hits);
                if (bestFx != null) return bestFx;
                return Best(fxHits);
            }
            InvoiceLine dualPick = PickFxFromDualColumn(hits);
            if (dualPick != null) return dualPick;
            // A TRY amount on an FX invoice is ambiguous (a shipping fee, a payment
            // fragment) and must not be taken as the total in place of the FX one.
            var blank = hits.Where(t =>
            {
                var hitCur = NormCurrency(t.Currency);
                return hitCur is not "TRY" and not "TL" && !IsTlLabeled(t.Description);
            }).ToList();
            return blank.Count > 0 ? Best(blank) : null;
        }

        // A lira or unrecognised document currency accepts hits tagged lira, hits with no currency
        // (NormCurrency turns null into ""), and hits whose description carries a lira label.
        var tl = hits.Where(t =>
        {
            var cur = NormCurrency(t.Currency);
            return cur is "TRY" or "TL" or "" || IsTlLabeled(t.Description);
        }).ToList();
        if (tl.Count > 0) return Best(tl);

        var lab = hits.Where(t => IsTlLabeled(t.Description)).ToList();
        if (lab.Count > 0) return Best(lab);
        // The last resort ranks every hit, for example when a document in some other currency only
        // has hits tagged with a foreign currency.
        return Best(hits);
    }
    /// <summary>
    /// Needs at least two hits, a smallest absolute amount of at least 1, and a largest of at least
    /// 2.5 times the smallest. The echo test counts any hit that differs from the smallest by more
    /// than 0.05, reaches 95% of the largest, and sits on the same line (vertical centres less than
    /// 24 apart) or has the same normalised description. The largest hit can satisfy this itself.
    /// With exactly two hits an echo is assumed: 1,000 EUR beside 34,000 TRY returns the 1,000 EUR
    /// line.
    /// </summary>
    private static InvoiceLine PickFxFromDualColumn(IReadOnlyList<InvoiceLine> hits)
    {
        if (hits.Count < 2) return null;
        var sorted = hits.OrderBy(t => Math.Abs(t.Amount)).ToList();
        var small = sorted[0];
        var large = sorted[^1];
        if (small.Amount < 1m || large.Amount < small.Amount * 2.5m) return null;
        bool echoed = hits.Where(t => Math.Abs(t.Amount - small.Amount) > 0.05m)
                .Where(t => Math.Abs((t.Bounds.Y + t.Bounds.Height / 2d) - (small.Bounds.Y + small.Bounds.Height / 2d)) < 24d ||
                            LedgerColumns.Normalize(t.Description) == LedgerColumns.Normalize(small.Description))
                .Any(t => t.Amount >= large.Amount * 0.95m);
        if (!echoed && hits.Count == 2) echoed = true;
        if (!echoed) return null;

        string lcur = NormCurrency(large.Currency);
        if (lcur is "TRY" or "TL" || IsTlLabeled(large.Description)) return small;
        string scur = NormCurrency(small.Currency);
        // When the smallest figure is lira, the first non-lira hit in ascending amount order is
        // returned, and the smallest is used only if every hit is lira.
        if (scur is "TRY" or "TL")
            return sorted.FirstOrDefault(t => NormCurrency(t.Currency) is not ("TRY" or "TL")) ?? small;
        return small;
    }

    /// <summary>
    /// Scores add up: a label containing mal, hizmet and toplam earns 100, plus 20 for toplam. A
    /// label with vergiler dahil loses 30 and also gets no toplam bonus. Labels naming birim fiyat
    /// or miktar drop 80, so unit-price and quantity columns lose to real totals.
    /// </summary>
    private static int TotalLabelScore(string description)
    {
        string n = LedgerColumns.Normalize(description);
        int score = 0;
        if (n.Contains("mal") && n.Contains("hizmet") && n.Contains("toplam")) score += 100;
        if (n.Contains("urun") && n.Contains("hizmet") && n.Contains("toplam")) score += 90;
        if (IsPlainToplamTutarLabel(n)) score += 50;
        if (IsKdvsizMatrahLabel(n)) score += 40;
        if (n.Contains("vergiler dahil")) score -= 30;
        if (n.Contains("vergi haric") || n.Contains("kdv haric")) score += 10;
        if (n.Contains("toplam") && !n.Contains("vergiler dahil")) score += 20;
        if (n.Contains("birim fiyat") || n.Contains("miktar")) score -= 80;
        return score;
    }

    private static bool IsForeign(string cur)
    {
        string n = NormCurrency(cur);
        return n is "EUR" or "USD" or "GBP" or "CHF";
    }

    /// <summary>
    /// Matches a parenthesised tl or try, or tl as a standalone word in the middle or at the end of
    /// the normalised description. Several of these patterns overlap.
    /// </summary>
    private static bool IsTlLabeled(string description)
    {
        string n = LedgerColumns.Normalize(description); // ASCII: "tutar (tl)"
        return n.Contains("(tl)") || n.Contains("(try)")
            || n.Contains(" tutar (tl)") || n.Contains(" tutari (tl)")
            || n.EndsWith(" tl") || n.Contains(" tl ")
            || System.Text.RegularExpressions.Regex.IsMatch(n, @"\btl\s*$");
    }

    /// <summary>
    /// Null becomes "". The value is trimmed, upper-cased invariantly, and dotted İ and Ü are
    /// folded to plain letters. Currency symbols map to codes and TL or TRL map to TRY, so " tl "
    /// ends up as "TRY".
    /// </summary>
    private static string NormCurrency(string value)
    {
        string c = (value ?? "").Trim().ToUpperInvariant()
            .Replace("İ", "I").Replace("Ü", "U");
        if (c == "€") return "EUR";
        if (c == "$") return "USD";
        if (c == "£") return "GBP";
        if (c == "TL" || c == "TRL") return "TRY";
        return c;
    }

    /// <summary>
    /// Lines matching a GrandTotalLabels entry come first, in label order and then in input order.
    /// The remaining lines follow by descending amount. Contains stops a line already placed from
    /// being added a second time.
    /// </summary>
    private static List<InvoiceLine> PreferOrder(IReadOnlyList<InvoiceLine> totals)
    {
        var ordered = new List<InvoiceLine>();

        foreach (string label in GrandTotalLabels)
            foreach (InvoiceLine t in totals)
                if (!ordered.Contains(t) &&
                    LedgerColumns.Normalize(t.Description).Contains(label))
                    ordered.Add(t);

        foreach (InvoiceLine t in totals.OrderByDescending(t => t.Amount))
            if (!ordered.Contains(t))
                ordered.Add(t);

        return ordered;
    }

    /// <summary>
    /// Finds a subset of the first ComboCap lines whose converted sum best matches targetTl.
    /// Uses a meet-in-the-middle algorithm: splits the lines into two halves, enumerates all subset sums of each half,
    /// sorts the second half, and binary searches for matches; on equal distance the smaller subset wins.
    /// Returns the selected lines and whether the resulting sum is within tolerance.
    /// </summary>
    private static (List<InvoiceLine> Picked, bool Balances) BestCombination(
        IReadOnlyList<InvoiceLine> lines, Func<InvoiceLine, decimal> toTl,
        decimal targetTl, decimal tol)
    {
        // Lines past ComboCap are ignored. Each value is converted and rounded to whole cents away
        // from zero, so 12.345 becomes 1235, and the search then runs on longs.
        int n = Math.Min(lines.Count, ComboCap);
        var cents = new long[n];
        for (int i = 0; i < n; i++)
            cents[i] = (long)Math.Round(toTl(lines[i]) * 100m,
                MidpointRounding.AwayFromZero);
        long target = (long)Math.Round(targetTl * 100m, MidpointRounding.AwayFromZero);
        long tolC = (long)Math.Round(tol * 100m, MidpointRounding.AwayFromZero);

        // With n = 10, each half has 5 lines and 32 subset sums, instead of the 1,024 subsets a
        // single pass would need.
        int half = n / 2;
        var lo = AllSums(cents, 0, half);
        var hi = AllSums(cents, half, n - half);
        hi.Sort((x, y) => x.Sum.CompareTo(y.Sum));

        long bestDiff = long.MaxValue;
        int bestCount = int.MaxValue, mask1 = 0, mask2 = 0;

        foreach (var (s1, m1) in lo)
        {
            long need = target - s1;
            // Lower-bound binary search: l ends at the first index whose sum is at least need. The
            // nearest sum is therefore at l−1 or l, and l+1 is also checked.
            int l = 0, r = hi.Count - 1;
            while (l <= r)
            {
                int mid = (l + r) / 2;
                if (hi[mid].Sum < need) l = mid + 1; else r = mid - 1;
            }
            for (int j = Math.Max(0, l - 1); j <= Math.Min(hi.Count - 1, l + 1); j++)
            {
                long diff = Math.Abs(s1 + hi[j].Sum - target);
                int cnt = BitCount(m1) + BitCount(hi[j].Mask);
                if (cnt == 0 || diff > bestDiff) continue;
                if (diff < bestDiff || cnt < bestCount)
                {
                    bestDiff = diff; bestCount = cnt; mask1 = m1; mask2 = hi[j].Mask;
                }
            }
        }

        // Only reached when there were no lines to try (n is 0).
        if (mask1 == 0 && mask2 == 0) return (new(), false);

        var picked = new List<InvoiceLine>();
        // Bit i of mask1 selects lines[i]. Bit i of mask2 selects lines[half + i].
        for (int i = 0; i < half; i++)
            if ((mask1 & (1 << i)) != 0) picked.Add(lines[i]);
        for (int i = 0; i < n - half; i++)
            if ((mask2 & (1 << i)) != 0) picked.Add(lines[half + i]);
        // Balances is true when the closest sum lies within the tolerance, compared in cents.
        return (picked, bestDiff <= tolC);
    }

    /// <summary>
    /// Bit i of each mask stands for cents[start + i]. A count of 0 yields the single entry (0, 0).
    /// </summary>
    private static List<(long Sum, int Mask)> AllSums(long[] cents, int start, int count)
    {
        int subsets = 1 << count;
        var sums = new List<(long, int)>(subsets);
        for (int mask = 0; mask < subsets; mask++)
        {
            long s = 0;
            for (int i = 0; i < count; i++)
                if ((mask & (1 << i)) != 0) s += cents[start + i];
            sums.Add((s, mask));
        }
        return sums;
    }

    private static int BitCount(int value)
    {
        int count = 0;
        while (value != 0) { count += value & 1; value >>= 1; }
        return count;
    }

    /// <summary>
    /// Returns null when the row has no money tokens, when no usable description can be found, or
    /// when the net is below 0.5. unitHeader holds every money token, not a single column.
    /// </summary>
    private static InvoiceLine FromProductRow(
        List<TextToken> row,
        string preferCurrency,
        (double? AmountX, double? UnitPriceX) cols = default,
        string fallbackDesc = null)
    {
        var money = ProductMoneyTokens(row);
        if (money.Count == 0) return null;

        var cur = NormCurrency(preferCurrency);
        var amountCol = PreferMoney(money.Where(m => ClassifyMoneyColumn(m.Token, cols) == 1).ToList(), cur);
        var otherCol = PreferMoney(money.Where(m => ClassifyMoneyColumn(m.Token, cols) == 0).ToList(), cur);
        var unitPriceCol = PreferMoney(money.Where(m => ClassifyMoneyColumn(m.Token, cols) == 2).ToList(), cur);
        var unitHeader = PreferMoney(money, cur);

        string desc = DescriptionOf(row);
        string rowText = LedgerColumns.Normalize(string.Join(" ", row.Select(t => t.Text)));
        // A short or junk description is replaced by a trimmed fallback of at least two
        // characters. Failing that, it becomes the placeholder "Kalem" when the row has an
        // amount-column figure or looks like product data. Otherwise the row is dropped.
        if (desc.Length < 2 || IsJunk(desc))
        {
            if (!string.IsNullOrWhiteSpace(fallbackDesc) && fallbackDesc.Trim().Length >= 2)
                desc = fallbackDesc.Trim();
            else if (amountCol.Count > 0 || LooksProductDataRow(rowText))
                desc = "Kalem";
            else
                return null;
        }

        List<(TextToken Token, decimal Value, string Cur)> pick;
        bool isMalHizmet = false;
        bool isUnitPrice = false;

        if (amountCol.Count > 0)
        {
            pick = amountCol;
            isMalHizmet = true;
            // An amount-column pick is replaced by the other column when only the other column looks
            // like a lira line amount. It is also replaced when a much larger figure stands
            // further right.
            if (amountCol.All(m => !LooksTrLineMoney(m.Token.Text)) &&
                otherCol.Any(m => LooksTrLineMoney(m.Token.Text)))
                pick = otherCol;
            else if (LooksUnitBesideLineAmount(amountCol, otherCol))
                pick = otherCol;
            else if (LooksUnitBesideLineAmount(amountCol, unitHeader))
                pick = unitHeader;
        }
        else if (otherCol.Count > 0)
            pick = otherCol;
        else if (unitPriceCol.Count > 0)
        {
            pick = unitPriceCol;
            isUnitPrice = true;
        }
        else
            pick = unitHeader;

        // The flag is inverted: a row read from the unit-price column is parsed in unit mode, and the
        // other rows in line mode.
        var (net, vat, token, curOut) = PickLineAmount(pick, preferMalHizmetOverUnit: !isUnitPrice);
        if (net < 0.5m) return null;

        // A line with no currency on a foreign-currency document takes the document currency,
        // unless its description is lira-labelled.
        if (curOut.Length == 0 && IsForeign(cur) && !IsTlLabeled(desc))
            curOut = cur;

        if (isUnitPrice)
        {
            // A unit-price-column row is recast as a Mal Hizmet amount when it carries VAT, or when its
            // net equals the largest figure and is at least 50.
            if (vat > 0m ||
                (pick.Count >= 2 &&
                 (Near(net, pick.Max(m => Math.Abs(m.Value)), 0.01m) && net >= 50)))
            {
                isMalHizmet = true;
                isUnitPrice = false;
            }
        }

        if (!isMalHizmet && !isUnitPrice)
        {
            // No header cue: let the row's own layout decide which figure is the Mal Hizmet amount.
            var (amountX, _) = cols;
            // With no amount-column position known, the row's own layout decides. Otherwise the
            // picked token's column sets the flags.
            if (!amountX.HasValue && unitHeader.Count >= 2)
            {
                // A non-null result replaces all six values together: amount, VAT, token, currency
                // and both flags.
                var pair = PreferMalHizmetWithoutHeader(unitHeader, net, token);
                if (pair.HasValue)
                {
                    (net, vat, token, curOut,
                        isMalHizmet, isUnitPrice) = pair.Value;
                }
            }
            else
            {
                int column = ClassifyMoneyColumn(token, cols);
                isMalHizmet = column == 1;
                isUnitPrice = column == 2;
            }
        }

        // Page 0 is stored as page 1.
        return new InvoiceLine
        {
            Amount = net,
            Vat = vat,
            Description = desc,
            Currency = curOut,
            Page = token.Page == 0 ? 1 : token.Page,
            Bounds = PadAmount(token.Bounds),
            Raw = token.Text,
            IsTotal = false,
            IsMalHizmetAmount = isMalHizmet,
            IsUnitPrice = isUnitPrice
        };
    }

    private static bool LooksUnitBesideLineAmount(
        List<(TextToken Token, decimal Value, string Cur)> maybeUnit,
        List<(TextToken Token, decimal Value, string Cur)> maybeLine)
    {
        if (maybeUnit.Count == 0 || maybeLine.Count == 0) return false;
        var uMax = maybeUnit.Max(m => Math.Abs(m.Value));
        var lMax = maybeLine.Max(m => Math.Abs(m.Value));
        if (uMax < 0.5m || lMax < uMax * 8m) return false;
        var ratio = lMax / uMax;
        // Ratios of ×12–×80 are ordinary unit→line multipliers; within that band, don't swap.
        if (ratio is >= 12m and <= 80m) return false;
        return maybeLine.Average(m => m.Token.Bounds.X) > maybeUnit.Average(m => m.Token.Bounds.X) + 6d;
    }

    /// <summary>
    /// Returns null when there are fewer than two tokens, or when the PickLineAmount result matches
    /// no token by reference or by value within 0.01.
    /// </summary>
    private static (decimal Net, decimal Vat, TextToken Token, string Cur,
        bool MalHizmet, bool Unit)? PreferMalHizmetWithoutHeader(
        List<(TextToken Token, decimal Value, string Cur)> money,
        decimal currentNet, TextToken currentToken)
    {
        var ordered = money.OrderBy(m => m.Token.Bounds.X).ToList();
        if (ordered.Count < 2) return null;
        var (net, vat, token, cur) = PickLineAmount(money, preferMalHizmetOverUnit: true);
        if (money.FirstOrDefault(m => ReferenceEquals(m.Token, token) ||
                Near(Math.Abs(m.Value), net, 0.01m)).Token == null)
            return null;
        var left = ordered[0];
        // The tail drops figures equal to the leftmost one and figures that equal the leftmost
        // times a VAT rate, within the larger of 0.05 and 0.4%.
        var tail = ordered.Skip(1)
            .Where(m => !Near(Math.Abs(m.Value), Math.Abs(left.Value), 0.05m))
            .Where(m => !VatRates.Any(r => Near(Math.Abs(left.Value) * r,
                Math.Abs(m.Value), Math.Max(0.05m, Math.Abs(left.Value) * 0.004m)))).ToList();
        // Only echoes of the leftmost figure remain, so the picked amount is kept and neither flag
        // is set.
        if (tail.Count == 0)
            return (net, vat, token, cur, false, false);

        // Applies when the leftmost figure exceeds the first tail figure by more than 5% and ends
        // more than 5 units before it.
        if (Math.Abs(left.Value) > Math.Abs(tail[0].Value) * 1.05m &&
            left.Token.Bounds.X + left.Token.Bounds.Width < tail[0].Token.Bounds.X - 5d)
        {
            // The leftmost figure stands clear of smaller ones: take the largest of those
            // that has a VAT partner or is at least 1 as the Mal Hizmet amount.
            var rightmost = tail.OrderByDescending(m => m.Token.Bounds.X).First();
            foreach (var cand in tail.OrderByDescending(m => Math.Abs(m.Value)))
            {
                var vatToken = tail.FirstOrDefault(v => !ReferenceEquals(v.Token, cand.Token) &&
                    VatRates.Any(r => Near(Math.Abs(cand.Value) * r, Math.Abs(v.Value),
                        Math.Max(0.05m, Math.Abs(cand.Value) * 0.004m))));
                if (vatToken.Token != null || Math.Abs(cand.Value) >= 1m)
                    return (Math.Abs(cand.Value), vatToken.Token == null ? 0m : Math.Abs(vatToken.Value),
                        cand.Token, cand.Cur, true, false);
            }
            // Reached only when every tail figure is below 1 and has no VAT partner.
            return (Math.Abs(rightmost.Value), 0m, rightmost.Token, rightmost.Cur, true, false);
        }

        // Otherwise the original pick is kept. It is flagged Mal Hizmet when it is the rightmost
        // tail token or equals that token's value within 0.05, and flagged unit price when it
        // equals the leftmost figure.
        var last = tail[tail.Count - 1];
        return (net, vat, token, cur,
            ReferenceEquals(token, last.Token) ||
            Near(net, Math.Abs(last.Value), 0.05m),
            Near(net, Math.Abs(left.Value), 0.05m));
    }

    /// <summary>First total read from the row.</summary>
    private static InvoiceLine FromTotalRow(List<TextToken> row, string preferCurrency)
        => FromTotalRowAll(row, preferCurrency).FirstOrDefault();
}
