/*
 * Picks which parsed invoice lines add up to a target TL amount, and chooses labelled total rows
 * from PDF-derived lines. TryLineCombinationOnPool builds pools with different measures, trims
 * each with SelectComboLines, and asks BestCombination for a subset within tolerance. It returns
 * the first exact pick, or else the nearest one. The remaining helpers sort lines by currency,
 * flag exchange-rate and withholding rows, read Turkish-formatted money, and rank labelled totals
 * so one total row can be preferred.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace DataEngineer.Core;

/// <summary>Structured invoice lines from PDF geometry (word bounds + columns).</summary>
public static partial class InvoiceLines
{
    /// <summary>
    /// Returns null when no pool yields a combination. With exactOnly set it also returns null
    /// unless some pool produces an exact pick, because bestNear is only filled when exactOnly is
    /// false.
    /// </summary>
    private static InvoiceAmountPick? TryLineCombinationOnPool(
        IReadOnlyList<InvoiceLine> lines,
        decimal factor,
        decimal target,
        decimal tol,
        string docCur,
        bool exactOnly)
    {
        // Each pool is (gross, grand): gross measures lines with LineGrossTl instead of the unit
        // value, and grand restricts the pool to foreign statement-side lines measured in the
        // grand-total form. The grand pools are added only when a real conversion factor is present.
        var pools = new List<(bool gross, bool grand)> { (false, false), (true, false) };
        if (factor > 1.001m)
        {
            pools.Add((false, true));
            pools.Add((true, true));
        }

        InvoiceAmountPick? bestNear = null;
        var bestDist = decimal.MaxValue;

        foreach (var (gross, grand) in pools)
        {
            var pool = grand
                ? lines.Where(l => IsForeignStatementSide(l.Description)).ToList()
                : lines.ToList();
            if (pool.Count == 0)
                continue;

            Func<InvoiceLine, decimal> measure = grand
                ? (gross ? l => LineGrandGrossTl(l, factor) : l => LineGrandUnitTl(l, factor))
                : gross
                    ? l => LineGrossTl(l, factor)
                    : l => LineUnitToTl(l, factor);

            decimal poolTarget;
            decimal poolTol;
            if (grand)
            {
                // A grand pool whose plain sum already sits within max(0.51, 2% of target) of the
                // target is skipped. For a target of 10,000 that band is 200.
                var poolSum = Sum(pool);
                var safetyMax = Math.Max(0.51m, Math.Abs(target) * 0.02m);
                if (Math.Abs(poolSum - target) <= safetyMax)
                    continue;
                if (pool.Any(l => LineLooksLikeUsdUnitFragmentPrice(l.Raw) && l.Amount >= 100m))
                    continue;
                // grand pools are matched in document currency, so the TL target is divided back by
                // the factor. With target 52,320.40 and factor 52.3204 the pool target is
                // 1,000.00.
                poolTarget = Math.Round(target / factor, 2, MidpointRounding.AwayFromZero);
                // Tolerance is measured in document currency here. In exact mode it is a flat
                // 0.51; otherwise it widens to 1.5% of the pool target, so a 1,000.00 pool target
                // allows 15.00.
                poolTol = exactOnly
                    ? 0.51m
                    : Math.Max(0.51m, poolTarget * 0.015m);
            }
            else
            {
                poolTarget = target;
                // With a real factor the tolerance is at least 0.51, because rounding after
                // conversion can shift the sum. With factor 1 the caller's tol is used unchanged,
                // for example tol 0.10 stays 0.10.
                poolTol = Math.Max(tol, factor > 1.001m ? 0.51m : tol);
            }

            var candidates = SelectComboLines(pool, measure, poolTarget);
            var (picked, subtotalMatch) = BestCombination(candidates, measure, poolTarget, poolTol);
            if (picked.Count == 0)
                continue;

            var combo = gross
                ? picked.Sum(l => LineGrossTl(l, factor))
                : Sum(picked);
            // comboTl is always in the plain TL form, even for grand pools. Both the exactness
            // test and the distance on the next lines are therefore measured against the original
            // TL target.
            var comboTl = picked.Sum(l => gross ? LineGrossTl(l, factor) : LineUnitToTl(l, factor));

            // The first exact hit wins and ends the search. Pool order therefore sets priority:
            // unit before gross, and the plain pool before grand.
            var nearCap = subtotalMatch
                || NearLedger(comboTl, target, factor);
            var candidate = new InvoiceAmountPick
            {
                Amount = combo,
                AmountTl = comboTl,
                Lines = picked,
                UsedTotal = false,
                Exact = nearCap,
                FocusBounds = Union(picked),
                FocusPage = picked[0].Page > 0 ? picked[0].Page : 1,
            };
            var d = Math.Abs(comboTl - target);
            if (nearCap)
                return candidate;
            // A strict less-than keeps the earlier pool on a tie, so equal distances favour unit
            // over gross and plain over grand.
            if (!exactOnly && d < bestDist)
            {
                bestDist = d;
                bestNear = candidate;
            }
        }

        // For a foreign-currency document with a conversion factor, lines in the document's own
        // currency are combined at their raw amounts against the target, with a fixed 0.51
        // tolerance.
        if (IsForeign(docCur) && factor > 1.001m)
        {
            var foreignPool = lines.Where(l => IsLineForeign(l, docCur)).ToList();
            if (foreignPool.Count > 0)
            {
                var (picked, subtotalMatch) = BestCombination(
                    SelectComboLines(foreignPool, LineUnitForeign, target),
                    LineUnitForeign,
                    target,
                    0.51m);
                if (picked.Count > 0)
                {
                    var sum = Sum(picked);
                    var picksSum = picked.Sum(l => LineUnitForeign(l, docCur));
                    if (subtotalMatch || Math.Abs(sum - target) <= 0.51m)
                        return new InvoiceAmountPick
                        {
                            Amount = sum,
                            AmountTl = picksSum,
                            Lines = picked,
                            UsedTotal = false,
                            Exact = true,
                            FocusBounds = Union(picked),
                            FocusPage = picked[0].Page > 0 ? picked[0].Page : 1,
                        };
                    // This near pick competes with the pool picks through the same bestDist, so it
                    // replaces them only when its raw-amount distance is smaller.
                    if (!exactOnly && Math.Abs(sum - target) < bestDist)
                    {
                        bestDist = Math.Abs(sum - target);
                        bestNear = new InvoiceAmountPick
                        {
                            Amount = sum,
                            AmountTl = picksSum,
                            Lines = picked,
                            UsedTotal = false,
                            Exact = false,
                            FocusBounds = Union(picked),
                            FocusPage = picked[0].Page > 0 ? picked[0].Page : 1,
                        };
                    }
                }
            }
        }

        if (IsForeign(docCur))
        {
            // A line is kept when its currency matches the document's and its one-line selection
            // is not empty, which needs a factor-scaled value above 0.49. The Sum of that
            // selection must also reach 2% of the target; for a target of 10,000 that is 200.
            var foreignTlPool = lines.Where(l =>
                    LineCurrencyMatchesDoc(l.Raw, l.Currency, docCur)
                    && Sum(SelectComboLines(new[] { l }, x => LineUnitTl(x, factor), target)) >= target * 0.02m)
                .ToList();
            if (foreignTlPool.Count > 0)
            {
                var (picked, subtotalMatch) = BestCombination(
                    SelectComboLines(foreignTlPool, LineUnitTl, target),
                    LineUnitTl,
                    target,
                    0.51m);
                if (picked.Count > 0)
                {
                    var sum = Sum(picked);
                    // NearLedger is called with factor 1 because these sums are already treated as
                    // TL.
                    if (subtotalMatch || NearLedger(sum, target, 1m))
                        return new InvoiceAmountPick
                        {
                            Amount = sum,
                            AmountTl = sum,
                            Lines = picked,
                            UsedTotal = false,
                            Exact = true,
                            FocusBounds = Union(picked),
                            FocusPage = picked[0].Page > 0 ? picked[0].Page : 1,
                        };
                    if (!exactOnly && Math.Abs(sum - target) < bestDist)
                        bestNear = new InvoiceAmountPick
                        {
                            Amount = sum,
                            AmountTl = sum,
                            Lines = picked,
                            UsedTotal = false,
                            Exact = false,
                            FocusBounds = Union(picked),
                            FocusPage = picked[0].Page > 0 ? picked[0].Page : 1,
                        };
                }
            }
        }

        // This is the nearest non-exact candidate over all stages, or null.
        return bestNear;
    }

    /// <summary>
    /// Lines written or labelled in TL keep their amount; every other line takes the rate factor.
    /// </summary>
    private static decimal LineFactor(InvoiceLine line, decimal factor)
    {
        var cur = NormCurrency(line.Currency);
        // The operators group as TRY/TL currency OR (TL-labelled description AND a currency that
        // is not foreign). A TL label therefore cannot override an explicit foreign currency.
        bool tl = cur is "TRY" or "TL" || IsTlLabeled(line.Description) && !IsForeign(cur);
        return tl ? 1m : factor;
    }

    private static decimal LineUnitToTl(InvoiceLine line, decimal factor) =>
        ToTl(line.Amount, LineFactor(line, factor));

    private static decimal LineGrossTl(InvoiceLine line, decimal factor) =>
        ToTl(line.Gross, LineFactor(line, factor));

    /// <summary>
    /// The grand-total form measures a line in the document currency: TL lines are divided back
    /// by the factor, foreign lines keep their amount.
    /// </summary>
    private static decimal LineGrandUnitTl(InvoiceLine line, decimal factor) =>
        LineFactor(line, factor) == 1m && factor > 1.001m
            ? Math.Round(line.Amount / factor, 2, MidpointRounding.AwayFromZero)
            : line.Amount;

    /// <summary>
    /// This applies the same grand-total rule to Gross. With a factor at or below 1.001 both forms
    /// return the raw value.
    /// </summary>
    private static decimal LineGrandGrossTl(InvoiceLine line, decimal factor) =>
        LineFactor(line, factor) == 1m && factor > 1.001m
            ? Math.Round(line.Gross / factor, 2, MidpointRounding.AwayFromZero)
            : line.Gross;

    /// <summary>A statement row on the foreign side names a foreign currency or "döviz".</summary>
    private static bool IsForeignStatementSide(string description)
    {
        // "doviz" is a substring test anywhere in the normalized text, while the currency codes
        // must stand as whole words.
        var n = LedgerColumns.Normalize(description);
        return n.Contains("doviz") || Regex.IsMatch(n, @"\b(eur|euro|usd|gbp|chf)\b");
    }

    /// <summary>A "$" or "USD" amount text, as unit prices on USD fragments are written.</summary>
    private static bool LineLooksLikeUsdUnitFragmentPrice(string raw) =>
        !string.IsNullOrEmpty(raw) && (raw.Contains('$') || Regex.IsMatch(raw, @"\bUSD\b", RegexOptions.IgnoreCase));

    /// <summary>
    /// This one-argument overload serves as the measure for BestCombination. The two-argument
    /// overload below gives 0 for lines that are not in the document's currency.
    /// </summary>
    private static decimal LineUnitForeign(InvoiceLine line) => line.Amount;

    private static decimal LineUnitForeign(InvoiceLine line, string docCur) =>
        IsLineForeign(line, docCur) ? line.Amount : 0m;

    private static decimal LineUnitTl(InvoiceLine line) => line.Amount;

    /// <summary>
    /// The factor is applied to every line, with no TL-label exemption. LineUnitToTl differs
    /// because it goes through LineFactor.
    /// </summary>
    private static decimal LineUnitTl(InvoiceLine line, decimal factor) => ToTl(line.Amount, factor);

    /// <summary>
    /// The line's currency, or with none the currency code in its raw text, equals the document's.
    /// </summary>
    private static bool LineCurrencyMatchesDoc(string raw, string currency, string docCur)
    {
        var doc = NormCurrency(docCur);
        var cur = NormCurrency(currency);
        // An explicit line currency decides alone. Only a blank one falls back to searching the
        // raw text for the document code, and a blank document code never matches.
        if (cur.Length > 0) return cur == doc;
        return doc.Length > 0 && (raw ?? "").IndexOf(doc, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsLineForeign(InvoiceLine line, string docCur)
    {
        // A TL label vetoes first. An explicit foreign currency must then equal the document's.
        // TRY/TL is never foreign. A blank currency counts only for a foreign document, and any
        // other code is rejected.
        if (IsTlLabeled(line.Description))
            return false;
        var lineCur = NormCurrency(line.Currency);
        var docNorm = NormCurrency(docCur);
        if (IsForeign(lineCur))
            return lineCur == docNorm;
        if (lineCur is "TRY" or "TL")
            return false;
        return IsForeign(docNorm) && lineCur.Length == 0;
    }

    private static bool IsRateOrConversionNoise(string norm)
    {
        if (string.IsNullOrWhiteSpace(norm))
            return false;
        // "1 EUR = 52,3204 TL"
        if (Regex.IsMatch(norm, @"\b1\s*(eur|usd|gbp|chf)\s*=") || Regex.IsMatch(norm, @"\b(eur|usd|gbp|chf)\s*=\s*\d") || Regex.IsMatch(norm, @"=\s*\d+[.,]\d+\s*(tl|try)\b"))
            return true;
        // Any row mentioning "kur" together with a currency, "=", "doviz", "tl" or "try" is
        // treated as a rate row.
        if (norm.Contains("kur")
            && (norm.Contains("eur") || norm.Contains("usd") || norm.Contains("gbp") || norm.Contains("=")
                || norm.Contains("doviz") || norm.Contains("tl") || norm.Contains("try")))
            return true;
        if (norm.Contains("exchange rate") || norm.Contains("mnb") || norm.Contains("doviz kur") || norm.Contains("fx rate")
            || norm.Contains("amounts in gbp") || norm.Contains("amounts in usd") || norm.Contains("amounts in chf")
            || norm.Contains("converted"))
            return true;
        // These "gross amount" / "uross amount" rows are matched literally on the normalized text.
        if ((norm.Contains("gross amount") && (norm.Contains("huf") || norm.Contains("gbp")))
            || (norm.Contains("uross amount") && norm.Contains("huf")))
            return true;
        // "Amount 814,680 HUF (€1,951.19)" — EU conversion, not TL labels.
        if (norm.Contains("amount") && norm.Contains("huf") && !norm.Contains("total"))
            return true;
        // Text that matches none of the patterns is not noise.
        return false;
    }

    private static bool KeepsTotalDespiteRateLabel(string norm)
    {
        if (string.IsNullOrWhiteSpace(norm))
            return false;
        // These labels are checked before the noise test in IsMoneyNearRateLabel, so a row
        // carrying both a total label and rate wording is kept.
        return (norm.Contains("mal") && norm.Contains("hizmet") && norm.Contains("toplam"))
            || (norm.Contains("urun") && norm.Contains("hizmet") && norm.Contains("toplam"))
            || IsKdvsizMatrahLabel(norm)
            || norm.Contains("odenecek")
            || IsPlainToplamTutarLabel(norm)
            || norm.Contains("vergiler dahil");
    }

    private static bool LooksTrLineMoney(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return false;
        // One trailing currency code or symbol is stripped. The rest must be comma-decimal with
        // optional dot or space thousands groups, so "1.234,56" and "12,34" pass but "1234.56"
        // fails.
        t = Regex.Replace(t, @"\s*(TL|TRY|USD|EUR|GBP|CHF|€|\$|£)\s*$", "", RegexOptions.IgnoreCase).Trim();
        return Regex.IsMatch(t, @"^\d{1,3}([.\s]\d{3})+,\d{2}$")
            || Regex.IsMatch(t, @"^\d+,\d{2}$");
    }

    /// <summary>
    /// For a foreign currency, raw text like "12,500" is read with the comma as a decimal point,
    /// giving 12.5 instead of 12,500.
    /// </summary>
    private static decimal RefineForeignUnitPrice(string raw, decimal value, string cur)
    {
        if (!IsForeign(NormCurrency(cur)))
            return value;
        var t = (raw ?? "").Trim();
        t = Regex.Replace(t, @"\s*(TL|TRY|USD|EUR|GBP|CHF|€|\$|£)\s*$", "", RegexOptions.IgnoreCase).Trim();
        if (!Regex.IsMatch(t, @"^\d{1,3},\d{3}$"))
            return value;
        // "1,000"-style texts keep the parsed value, since an exact ",000" is taken as thousands.
        if (t.EndsWith(",000", StringComparison.Ordinal))
            return value;
        if (!decimal.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            return value;
        // Results below 0.5 keep the original value, so "0,250" is not turned into 0.25.
        if (parsed < 0.5m || parsed >= 1000m)
            return value;
        return parsed;
    }

    private static bool IsMoneyNearRateLabel(IReadOnlyList<TextToken> pageWords, TextToken money)
    {
        // Page 0 is treated as page 1 for both the money token and the words, so untagged pages
        // compare equal.
        var pg = money.Page == 0 ? 1 : money.Page;
        var midY = money.Bounds.Y + money.Bounds.Height / 2;
        // The row text is built from words whose vertical centre lies within 45 units of the
        // money's centre and whose left edge is at most 80 units right of the money's left edge.
        // The money text itself is included.
        var rowText = string.Join(" ", pageWords
            .Where(w => (w.Page == 0 ? 1 : w.Page) == pg)
            .Where(w => Math.Abs(w.Bounds.Y + w.Bounds.Height / 2 - midY) < 45)
            .Where(w => w.Bounds.X <= money.Bounds.X + 80)
            .Select(w => LedgerColumns.Normalize(w.Text)));
        // Total labels are checked before the noise tests, so they win.
        if (KeepsTotalDespiteRateLabel(rowText))
            return false;
        if (IsRateOrConversionNoise(rowText))
            return true;
        if (Regex.IsMatch(rowText, @"\b1\s*(eur|usd|gbp|chf)\s*=") ||
            (rowText.Contains("=") && Regex.IsMatch(rowText, @"\b(eur|usd|gbp|chf)\b") && Regex.IsMatch(rowText, @"\b(tl|try)\b")))
            return true;
        // The bare "1" test matches any digit 1 in the row, including one inside the amounts.
        return rowText.Contains("kur") && (rowText.Contains("mnb") || rowText.Contains("exchange") || rowText.Contains("1"));
    }

    /// <summary>
    /// Among the three labelled lines, the one whose TL value lies closest to the target is chosen.
    /// Ties keep the earlier argument, goods before docTotal before bareTotal.
    /// </summary>
    private static InvoiceAmountPick? ClosestLabeled(
        InvoiceLine? goods,
        InvoiceLine? docTotal,
        InvoiceLine? bareTotal,
        decimal factor,
        decimal target,
        decimal tol)
    {
        InvoiceLine? best = null;
        var bestDiff = decimal.MaxValue;
        foreach (var line in new[] { goods, docTotal, bareTotal })
        {
            if (line == null)
                continue;
            var l = ToTl(line.Amount, factor);
            var diff = Math.Abs(l - target);
            if (diff < bestDiff)
            {
                bestDiff = diff;
                best = line;
            }
        }

        // When all three are null, an empty pick is returned rather than null.
        if (best == null)
            return new InvoiceAmountPick();

        // The pick carries no lines, and it is marked exact only when the closest distance is
        // within tol.
        return Pick(best.Amount, factor, new List<InvoiceLine>(), true, exact: bestDiff <= tol, best.Bounds, best.Page);
    }

    private static List<InvoiceLine> SelectComboLines(
        IReadOnlyList<InvoiceLine> lines,
        Func<InvoiceLine, decimal> toTl,
        decimal targetTl)
    {
        // Values of 0.49 or less are dropped, which removes zero, negative and sub-cent lines
        // before combination.
        var scored = lines
            .Select(l => (line: l, v: toTl(l)))
            .Where(x => x.v > 0.49m)
            .ToList();
        // A fit may exceed the target by up to 0.51, so rounding overshoot is allowed. Fits are
        // kept largest first.
        var fits = scored
            .Where(x => x.v <= targetTl + 0.51m)
            .OrderByDescending(x => x.v)
            .ToList();
        if (fits.Count == 0)
            return scored.OrderByDescending(x => x.v).Take(ComboCap).Select(x => x.line).ToList();
        if (fits.Count <= ComboCap)
            return fits.Select(x => x.line).ToList();

        // Keep large fits + smallest tail fits (extras lines matter for subtotal match).
        var picked = new List<(InvoiceLine line, decimal v)>();
        // A big fit is at least 8% of the target; for a target of 1,000 that means 80 or more.
        var bigFits = fits
            .Where(x => x.v >= targetTl * 0.08m)
            .ToList();
        if (bigFits.Count == 0)
            return fits.Take(ComboCap).Select(x => x.line).ToList();

        // Reserve up to 4 slots for small fits (drink/extras line vs overlap with large row).
        foreach (var x in bigFits)
        {
            // Capping big fits at 28 leaves room for small fits whenever ComboCap exceeds 28.
            if (picked.Count >= 28)
                break;
            picked.Add(x);
        }

        // Small fits are added smallest first, so cheap extra lines get a slot before the cap is
        // reached.
        foreach (var x in fits.Where(x => x.v < targetTl * 0.08m).OrderBy(x => x.v))
        {
            if (picked.Count >= ComboCap)
                break;
            // A line object already taken is skipped, compared by reference, not by value.
            if (picked.Any(p => ReferenceEquals(p.line, x.line)))
                continue;
            picked.Add(x);
        }

        // Remaining slots are filled from all fits, largest first. This catches big fits beyond
        // the 28 when too few small ones exist.
        foreach (var x in fits)
        {
            if (picked.Count >= ComboCap)
                break;
            if (!picked.Any(p => ReferenceEquals(p.line, x.line)))
                picked.Add(x);
        }

        return picked.Select(x => x.line).ToList();
    }

    private static InvoiceLine? DocumentTotal(IReadOnlyList<InvoiceLine> totals)
    {
        // The outer loop runs over labels, so label order sets priority over line order. This
        // first pass rejects tax-inclusive, payable and collected rows.
        foreach (var key in PlainTotalLabels)
        {
            var hit = totals.FirstOrDefault(t =>
            {
                var norm = LedgerColumns.Normalize(t.Description);
                if (IsGoodsDescription(norm) || IsRegistrationTotal(norm))
                    return false;
                if (norm.Contains("vergiler dahil") || norm.Contains("odenecek") || norm.Contains("tahsil"))
                    return false;
                return norm.Contains(key);
            });
            if (hit != null)
                return hit;
        }

        // The second pass uses the other label list and no longer excludes tax-inclusive, payable
        // or collected rows.
        foreach (var key in DocumentTotalLabels)
        {
            var hit = totals.FirstOrDefault(t =>
            {
                var norm = LedgerColumns.Normalize(t.Description);
                if (IsGoodsDescription(norm) || IsRegistrationTotal(norm))
                    return false;
                return norm.Contains(key);
            });
            if (hit != null)
                return hit;
        }

        // Null means no total row carried any known label.
        return null;
    }

    private static bool IsRegistrationTotal(string norm) =>
        norm.Contains("kayit")
        || (norm.Contains("fatura") && norm.Contains("kayit"))
        || norm.Contains("tl karsilik")
        || norm.Contains("try karsilik")
        || norm.Contains("yevmiye");

    private static bool IsWithholdingNoise(string norm)
    {
        if (string.IsNullOrWhiteSpace(norm))
            return false;
        // Host ledger amounts sometimes print as "Stopajlar (Brut Ucret)" — keep brut.
        if (norm.Contains("brut"))
            return false;
        return norm.Contains("stopaj")
               || norm.Contains("tevkifat")
               || norm.Contains("net alinan")
               || norm.Contains("net tahsil")
               || norm.Contains("net ucret")
               || norm.Contains("tahsil edilen kdv")
               || (norm.Contains("gv") && norm.Contains("stopaj"));
    }

    private static InvoiceLine? PreferLedgerExactTotal(IReadOnlyList<InvoiceLine> totals, decimal target, string docCur)
    {
        var candidates = totals
            .Where(t => !IsWithholdingNoise(LedgerColumns.Normalize(t.Description)))
            .Where(t => !IsRateOrConversionNoise(LedgerColumns.Normalize(t.Description)))
            .ToList();
        if (candidates.Count == 0)
            return null;
        // For a foreign document, TRY/TL and TL-labelled rows are dropped. The document currency,
        // any other foreign currency and a blank currency are all kept.
        if (IsForeign(docCur))
        {
            candidates = candidates.Where(t =>
            {
                var a = NormCurrency(t.Currency);
                if (a is "TRY" or "TL")
                    return false;
                if (IsTlLabeled(t.Description))
                    return false;
                return a == NormCurrency(docCur) || IsForeign(a) || a.Length == 0;
            }).Where(t => Near(Math.Abs(t.Amount), target, 0.05m)).ToList();
            if (candidates.Count == 0)
                return null;
        }
        else
        {
            candidates = candidates.Where(t => Near(Math.Abs(t.Amount), target, 0.05m)).ToList();
            if (candidates.Count == 0)
                return null;
        }

        // A higher rank is preferred. A row with "vergiler dahil" or "odenecek" is ranked 25 even
        // when it also says "toplam", because that check comes first.
        static int Rank(InvoiceLine t)
        {
            var n = LedgerColumns.Normalize(t.Description);
            if (BrutUcretLabels.Any(n.Contains)
                || n.Contains("brut"))
                return 100;
            if (IsGoodsDescription(n))
                return 90;
            if (IsPlainToplamTutarLabel(n))
                return 70;
            if (IsKdvsizMatrahLabel(n))
                return 55;
            if (n.Contains("vergiler dahil") || n.Contains("odenecek"))
                return 25;
            if (n.Contains("toplam") || n.Contains("total"))
                return 40;
            return 10;
        }

        // PickAmountForDocCurrency is consulted first. For a foreign document nothing else is
        // tried after it.
        var pick = PickAmountForDocCurrency(candidates, totals, docCur);
        if (pick != null)
            return pick;
        if (IsForeign(docCur))
            return null;
        // For TL documents the highest-ranked row wins, and ties go to the larger amount; for
        // example, a "brut" row beats a plain "toplam tutar" row.
        return candidates.OrderByDescending(Rank).ThenByDescending(t => t.Amount).FirstOrDefault();
    }
}
