/*
 * Reads money amounts from rows of positioned invoice text tokens and picks the amount that serves
 * as a line's net value. RowsOf splits tokens into per-page rows. MoneyTokensWithCurrency sorts a
 * row left to right and glues amounts that were split across two tokens (MergeSplitAmountTokens
 * with TryGlueSplitAmount or TryGlueDroppedDecimal). It then parses each token and takes a
 * currency from the token itself or from a neighbour (CurrencyNear). ProductMoneyTokens drops
 * amounts that sit beside a unit word, and PickLineAmount runs a chain of fallbacks over the
 * remaining values; wherever pages are compared, page 0 counts as page 1.
 */
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

/// <summary>
/// Extracts line items from template-less invoices when the standard table extractor
/// finds only a header (common for drop-in e-fatura PDFs where lines are plain text).
/// </summary>
public static partial class InvoiceLines
{
    /// <summary>
    /// A unit price carries its unit: "12,50/adet", "x 12,50", "@12.50", or a unit word.
    /// </summary>
    private static bool IsUnitPriceToken(string text) =>
        Regex.IsMatch(text ?? "", @"/\s*\p{L}|^\s*[x×@]|\b(adet|birim|unit|each|pcs)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Tries strategies in order. First, from distinct values of at least 1 taken largest first, it
    /// looks for a smaller value that equals net times some entry of VatRates within max(0.06, 2.5%
    /// of net). For a rate of 0.20, net 100 and vat 20 match, with a tolerance of 2.5. The caller
    /// must supply at least one entry, because the final fallback reads desc[0] without a guard.
    /// </summary>
    private static (decimal net, decimal vat, TextToken amount, string currency) PickLineAmount(
        List<(TextToken Token, decimal Value, string Currency)> money,
        bool preferMalHizmetOverUnit = true)
    {
        var desc = money
            .Select(m => m.Value)
            .Distinct()
            .Where(v => v >= 1m)
            .OrderByDescending(v => v)
            .ToList();

        foreach (var net in desc)
        {
            foreach (var vat in desc)
            {
                if (vat >= net)
                    continue;
                if (!VatRates.Any(rate => Math.Abs(vat - net * rate) <= Math.Max(0.06m, net * 0.025m)))
                    continue;
                // Picks the last entry holding the net value; in the left-to-right order
                // MoneyTokensWithCurrency produces, that is the rightmost such token.
                var last = money.Last(m => m.Value == net);
                return (net, vat, last.Token, last.Currency);
            }
        }

        // Retries without unit-price tokens only when filtering removes some but not all of them.
        // The retried list contains no unit-price tokens, so this branch cannot recurse a second
        // time.
        if (preferMalHizmetOverUnit && money.Count >= 2)
        {
            var line = money.Where(m => !IsUnitPriceToken(m.Token.Text)).ToList();
            if (line.Count > 0 && line.Count < money.Count)
                return PickLineAmount(line, preferMalHizmetOverUnit: true);
        }

        // From here on, values below 1 are kept again.
        desc = money.Select(m => m.Value).Distinct().OrderByDescending(v => v).ToList();
        foreach (var large in desc)
        {
            // Looks for a value v above 1 such that large is about twice v, within max(0.06, 2% of
            // v); with 250 and 125 the difference is 0. FirstOrDefault yields 0 when no value
            // matches, and the check below skips that case.
            var half = desc.FirstOrDefault(v => v > 1m && Math.Abs(large - v * 2m) <= Math.Max(0.06m, v * 0.02m));
            if (half <= 0m)
                continue;
            // Reports the half as the net amount but anchors it on the rightmost token that shows
            // the doubled value.
            var line = money.Where(m => m.Value == large).OrderByDescending(m => m.Token.Bounds.X).First();
            return (half, 0m, line.Token, line.Currency);
        }

        if (preferMalHizmetOverUnit && money.Count >= 2)
        {
            // Compares the leftmost amount with the others, scanning from the right. The first
            // candidate of at least 1 that lies more than 2% below the leftmost wins; leftmost 500
            // against 450 gives 500 > 459, so 450 is returned.
            var ordered = money.OrderBy(m => m.Token.Bounds.X).ToList();
            var firstAmt = Math.Abs(ordered[0].Value);
            foreach (var candidate in ordered.Skip(1).OrderByDescending(m => m.Token.Bounds.X))
            {
                var amt = Math.Abs(candidate.Value);
                if (amt < 1m)
                    continue;
                if (firstAmt > amt * 1.02m)
                    return (amt, 0m, candidate.Token, candidate.Currency);
            }
        }

        // Last resort: the smallest value at most 55% of the largest, or the largest itself when no
        // value qualifies (a row with one amount). ThenByDescending has no effect after ordering by
        // the same key.
        var top = desc[0];
        var prefer = desc.Where(v => v <= top * 0.55m).OrderBy(v => v).ThenByDescending(v => v).DefaultIfEmpty(top).First();
        // Anchors the chosen value on its rightmost token; First cannot fail because prefer is
        // taken from the values in money.
        var amount = money.OrderByDescending(m => m.Token.Bounds.X).First(m => m.Value == prefer);
        return (prefer, 0m, amount.Token, amount.Currency);
    }

    /// <summary>
    /// Returns one entry per token that parses as money, in left-to-right order. Merged tokens are
    /// new TextToken instances, not members of row. A missing currency is filled from nearby tokens
    /// before RefineForeignUnitPrice adjusts the value.
    /// </summary>
    private static List<(TextToken Token, decimal Value, string Currency)> MoneyTokensWithCurrency(List<TextToken> row)
    {
        var ordered = MergeSplitAmountTokens(row.OrderBy(w => w.Bounds.X).ToList());
        var tokens = new List<(TextToken, decimal, string)>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var w = ordered[i];
            if (!TryReadMoneyToken(w, out var value, out var currency))
                continue;

            if (currency.Length == 0)
                currency = CurrencyNear(ordered, i);

            value = RefineForeignUnitPrice(w.Text, value, currency);
            tokens.Add((w, value, currency));
        }

        return tokens;
    }

    /// <summary>Money tokens excluding quantity columns (3 Adet, 10 Adet).</summary>
    private static List<(TextToken Token, decimal Value, string Currency)> ProductMoneyTokens(List<TextToken> row)
    {
        var all = MoneyTokensWithCurrency(row);
        if (all.Count == 0)
            return all;

        // Merges the row again so that unit words are searched among the same post-merge tokens
        // the amounts were read from.
        var ordered = MergeSplitAmountTokens(row.OrderBy(w => w.Bounds.X).ToList());
        return all.Where(m => !IsQuantityMoney(m.Token, ordered)).ToList();
    }

    /// <summary>
    /// A unit label («Adet») just above the row's single amount, within its column on the same page.
    /// </summary>
    private static bool QtyUnitOnPageBelow(
        List<TextToken> row,
        IReadOnlyList<TextToken> all)
    {
        // Applies only when the row holds exactly one amount; with zero or several amounts it
        // returns false.
        var moneyTokens = MoneyTokensWithCurrency(row);
        if (moneyTokens.Count != 1)
            return false;
        var money = moneyTokens[0].Token;
        var pg = money.Page == 0 ? 1 : money.Page;
        var moneyCenterY = money.Bounds.Y + money.Bounds.Height / 2;
        // The search column is the amount's own span widened by 8 on each side.
        var tableX = money.Bounds.X - 8;
        var tableRight = money.Bounds.X + money.Bounds.Width + 8;
        foreach (var u in all)
        {
            if ((u.Page == 0 ? 1 : u.Page) != pg)
                continue;
            var norm = LedgerColumns.Normalize(u.Text);
            if (norm is not ("adet" or "ad" or "kg" or "lt" or "m2" or "m3" or "ad." or "ton"))
                continue;
            // A positive gap means the unit's centre has a smaller Y than the amount's. Only
            // centres 3 to 18 units away count: amount centre 100 and unit centre 90 give gap 10,
            // which passes.
            var gap = moneyCenterY - (u.Bounds.Y + u.Bounds.Height / 2);
            if (gap < 3 || gap > 18)
                continue;
            if (u.Bounds.X + u.Bounds.Width < tableX || u.Bounds.X > tableRight)
                continue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Treats an amount as a quantity when a unit word sits in one of two places. The first is on
    /// the same line, starting between 4 before and 40 past the amount's right edge, with centres
    /// within 12. The second is above the amount, its centre 3 to 18 higher, and overlapping the
    /// amount's span widened by 8. Pages are not compared here, so the caller passes tokens of one
    /// row.
    /// </summary>
    private static bool IsQuantityMoney(TextToken token, IReadOnlyList<TextToken> ordered)
    {
        var moneyRight = token.Bounds.X + token.Bounds.Width;
        var moneyCenterY = token.Bounds.Y + token.Bounds.Height / 2;

        foreach (var w in ordered)
        {
            if (ReferenceEquals(w, token))
                continue;

            var norm = LedgerColumns.Normalize(w.Text);
            if (norm is not ("adet" or "kutu" or "saat" or "pack" or "ad" or "kg" or "lt" or "mt" or "m2" or "m3"
                or "pc" or "ea" or "gr" or "ml" or "ad." or "ton" or "gun" or "pcs" or "box" or "paket"))
                continue;

            var unitCenterY = w.Bounds.Y + w.Bounds.Height / 2;

            // Same line (right of amount)
            if (w.Bounds.X >= moneyRight - 4 && w.Bounds.X <= moneyRight + 40
                && Math.Abs(unitCenterY - moneyCenterY) <= 12)
                return true;

            // "Gross worth / Adet / 36.140,51" — quantity unit directly above the amount
            var gap = moneyCenterY - unitCenterY;
            if (gap >= 3 && gap <= 18
                && w.Bounds.X < moneyRight + 8
                && w.Bounds.X + w.Bounds.Width > token.Bounds.X - 8)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Greedy pairing: each token glues with at most one later partner, the first one on the same
    /// page with mid-heights within 14 and a horizontal gap of -2 to 28. A merged token takes the
    /// left token's place in the output. Consumed partners are skipped when the outer loop reaches
    /// them.
    /// </summary>
    private static List<TextToken> MergeSplitAmountTokens(IReadOnlyList<TextToken> ordered)
    {
        if (ordered.Count < 2)
            return ordered.ToList();

        var list = ordered.ToList();
        var consumed = new bool[list.Count];
        var result = new List<TextToken>();

        for (var i = 0; i < list.Count; i++)
        {
            if (consumed[i])
                continue;

            var left = list[i];
            var merged = false;

            for (var j = i + 1; j < list.Count; j++)
            {
                if (consumed[j])
                    continue;

                var right = list[j];
                var leftPage = left.Page == 0 ? 1 : left.Page;
                var rightPage = right.Page == 0 ? 1 : right.Page;
                if (leftPage != rightPage)
                    continue;

                var leftMid = left.Bounds.Y + left.Bounds.Height / 2;
                var rightMid = right.Bounds.Y + right.Bounds.Height / 2;
                if (Math.Abs(leftMid - rightMid) > 14)
                    continue;

                var gap = right.Bounds.X - (left.Bounds.X + left.Bounds.Width);
                if (gap < -2 || gap > 28)
                    continue;

                // The plain split glue is tried first; the dropped-decimal glue is the fallback.
                if (!TryGlueSplitAmount(left.Text, right.Text, out var glued, out var gluedValue)
                    && !TryGlueDroppedDecimal(left, right, list, out glued, out gluedValue))
                    continue;

                TryReadMoneyToken(left, out var leftV, out var _);
                TryReadMoneyToken(right, out var rightV, out var _);
                // Keeps the glue only if the glued value exceeds the larger parsed part by more
                // than 0.05. This stops pairs whose combination is no bigger than one of its
                // halves.
                if (gluedValue <= Math.Max(Math.Abs(leftV), Math.Abs(rightV)) + 0.05m)
                    continue;

                result.Add(new TextToken
                {
                    Text = glued,
                    Page = left.Page,
                    Bounds = left.Bounds.Union(right.Bounds)
                });
                consumed[i] = true;
                consumed[j] = true;
                merged = true;
                break;
            }

            if (!merged)
            {
                result.Add(left);
                consumed[i] = true;
            }
        }

        return result;
    }

    /// <summary>
    /// Glue «618.960» + «35» when a currency code follows the cents cell → 618.960,35.
    /// </summary>
    private static bool TryGlueDroppedDecimal(
        TextToken left,
        TextToken cents,
        List<TextToken> row,
        out string glued,
        out decimal value)
    {
        glued = "";
        value = default;
        // The left part must be a dot-grouped integer such as 618.960, and the cents part exactly
        // two digits.
        var leftText = (left.Text ?? "").Trim();
        var centsText = (cents.Text ?? "").Trim();
        if (!Regex.IsMatch(leftText, @"^\d{1,3}(\.\d{3})+$")
            || !Regex.IsMatch(centsText, @"^\d{2}$"))
            return false;

        var page = cents.Page == 0 ? 1 : cents.Page;
        var cy = cents.Bounds.Y + cents.Bounds.Height / 2;
        var right = cents.Bounds.X + cents.Bounds.Width;
        // Also needs a currency token on the same page, starting within -2 to 22 of the cents'
        // right edge, with centres within 14. Only the six listed codes count.
        var hasCurrency = row.Any(t =>
        {
            if ((t.Page == 0 ? 1 : t.Page) != page)
                return false;
            var code = NormCurrencyCode(t.Text);
            if (code is not ("TRY" or "TL" or "EUR" or "USD" or "GBP" or "CHF"))
                return false;
            var gap = t.Bounds.X - right;
            if (gap < -2 || gap > 22)
                return false;
            return Math.Abs(t.Bounds.Y + t.Bounds.Height / 2 - cy) <= 14;
        });
        if (!hasCurrency)
            return false;

        // Joins the parts with a comma as the decimal separator. The result must also pass
        // LooksInvoiceMoney and parse to at least 1.
        var combined = $"{leftText},{centsText}";
        if (!LooksInvoiceMoney(combined) || !InvoiceAnalyzer.TryParseAmount(combined, out value) || value < 1m)
            return false;

        glued = combined;
        return true;
    }

    private static bool TryGlueSplitAmount(string leftRaw, string rightRaw, out string glued, out decimal value)
    {
        // Removes one trailing currency code or symbol, with surrounding spaces, before the digit
        // patterns are checked.
        string StripCur(string s) => Regex.Replace(
            s.Trim(),
            @"\s*(TL|TRY|USD|EUR|GBP|CHF|€|\$|£)\s*$",
            "",
            RegexOptions.IgnoreCase).Trim();

        glued = "";
        value = 0m;
        var left = FixOcrAmountDigits(StripCur(leftRaw ?? ""));
        var right = FixOcrAmountDigits(StripCur(rightRaw ?? ""));
        if (left.Length == 0 || right.Length == 0)
            return false;

        // The right part must be 1 to 3 digits, a dot or comma, and exactly two decimals, for
        // example 345,67.
        if (!Regex.IsMatch(right, @"^\d{1,3}([.,]\d{2})$"))
            return false;
        // The left part must be 1 to 3 digits, optionally followed by a dot group of up to 3
        // digits and one trailing O, o or C.
        if (!Regex.IsMatch(left, @"^\d{1,3}([.]\d{0,3})?[OoC]?$")
            && !Regex.IsMatch(left, @"^\d{1,3}[.]$")
            && !Regex.IsMatch(left, @"^\d{1,3}[.]\d{1,2}$"))
            return false;

        // A trailing O, o or C counts as 0, and a bare trailing dot gets a 0 appended.
        var leftDigits = Regex.Replace(left, @"[OoC]$", "0");
        if (leftDigits.EndsWith('.'))
            leftDigits += "0";

        string candidate;
        if (leftDigits.Contains('.') && right.Contains(','))
        {
            // «6.380» + «17,78» when Turkish amounts with dot grouping are split in two.
            var sep = right.IndexOf(',');
            var cents = right[(sep + 1)..];
            candidate = $"{leftDigits}{right[..sep]},{cents}";
        }
        else
        {
            // Without the dot-and-comma case the parts are concatenated; 12 and 345,67 become
            // 12345,67.
            candidate = leftDigits + right;
        }

        candidate = FixOcrAmountDigits(candidate);

        // The glued text must pass LooksInvoiceMoney and parse to a value of at least 1, otherwise
        // nothing is glued.
        if (!LooksInvoiceMoney(candidate) || !InvoiceAnalyzer.TryParseAmount(candidate, out value) || value < 1m)
            return false;

        glued = candidate;
        return true;
    }

    /// <summary>
    /// Only fix OCR when it is clearly digits, not letters in names («Ofis Mobilye» → «OfisMobilye»).
    /// </summary>
    private static string FixOcrAmountDigits(string raw)
    {
        // Replaces O, o or C with 0 only when a digit precedes it, directly or through digits and
        // separators, and only O, C, digits or separators follow it to the end. 12,5O becomes
        // 12,50, while Ofis stays unchanged because no digit precedes its O.
        if (string.IsNullOrEmpty(raw))
            return raw;

        // Letter right after a digit, at end-of-string, before punctuation OR before more O/C (repeat).
        return Regex.Replace(
            raw,
            @"(?<=\d[.,\d]*)[OoC](?=[OoC\d.,]*$)",
            "0");
    }

    /// <summary>
    /// Uses the token's own code if it has one. Otherwise it checks up to three neighbours on each
    /// side, in the order +1, -1, +2, -2, +3, -3, and keeps the code whose horizontal centre is
    /// closest. Neighbours must have centres within 18 vertically. Returns an empty string when
    /// none qualifies.
    /// </summary>
    private static string CurrencyNear(List<TextToken> ordered, int index)
    {
        var own = NormCurrencyCode(ordered[index].Text);
        if (own.Length > 0)
            return own;

        var origin = ordered[index].Bounds.X + ordered[index].Bounds.Width / 2;
        var best = "";
        var bestDist = double.MaxValue;

        void Consider(int j)
        {
            if (j < 0 || j >= ordered.Count)
                return;
            var code = NormCurrencyCode(ordered[j].Text);
            if (code.Length == 0)
                return;
            if (IsSymbolPrefixedMoney(ordered[j].Text) && ordered[j].Text.Trim().Length > 1)
                return; // "£205.800,00" is its own amount, not a prefix for ours
            var amountCy = ordered[index].Bounds.Y + ordered[index].Bounds.Height / 2;
            var curCy = ordered[j].Bounds.Y + ordered[j].Bounds.Height / 2;
            if (Math.Abs(amountCy - curCy) > 18)
                return;
            var dist = Math.Abs(ordered[j].Bounds.X + ordered[j].Bounds.Width / 2 - origin);
            // Adds 8 to the distance of a code that starts more than 2 to the left of the amount,
            // so at equal distance a code on the right wins.
            if (ordered[j].Bounds.X + 2 < ordered[index].Bounds.X)
                dist += 8;
            // The strict comparison keeps the first code found on a tie, and the right side is
            // tried first at each step.
            if (dist < bestDist)
            {
                bestDist = dist;
                best = code;
            }
        }

        for (var step = 1; step <= 3; step++)
        {
            Consider(index + step);
            Consider(index - step);
        }

        return best;
    }

    /// <summary>
    /// Checks for a bare code, then a code at the end of the text, then a code at the start. Each
    /// match goes through NormCurrency, and an empty string means no code was found.
    /// </summary>
    private static string NormCurrencyCode(string text)
    {
        var t = (text ?? "").Trim();
        if (Regex.IsMatch(t, @"^(TRY|TL|USD|EUR|GBP|CHF|€|\$|£)$", RegexOptions.IgnoreCase))
            return NormCurrency(t);

        var m = Regex.Match(t, @"(TRY|TL|USD|EUR|GBP|CHF|€|\$|£)\s*$", RegexOptions.IgnoreCase);
        if (m.Success)
            return NormCurrency(m.Groups[1].Value);

        m = Regex.Match(t, @"^(TRY|TL|USD|EUR|GBP|CHF|€|\$|£)\s*", RegexOptions.IgnoreCase);
        if (m.Success)
            return NormCurrency(m.Groups[1].Value);

        return "";
    }

    private static List<(TextToken Token, decimal Value)> MoneyTokens(List<TextToken> row) =>
        MoneyTokensWithCurrency(row).Select(m => (m.Token, m.Value)).ToList();

    /// <summary>
    /// Clamping X or Y at 0 does not shrink Width or Height, so a box at the page edge still grows
    /// by the full 3 wide and 1.6 tall.
    /// </summary>
    private static PdfRect PadAmount(PdfRect box) => new()
    {
        X = Math.Max(0, box.X - 1.5),
        Y = Math.Max(0, box.Y - 0.8),
        Width = box.Width + 3,
        Height = box.Height + 1.6
    };

    /// <summary>
    /// Accepts the text if either of two normalised forms matches InvoiceMoney. The first form
    /// trims parentheses, turns non-breaking and narrow spaces into spaces, fixes OCR zeros, strips
    /// currency prefix and suffix, and removes all whitespace. The second form fixes OCR zeros even
    /// before a trailing currency, strips only the suffix, and removes spaces.
    /// </summary>
    private static bool LooksInvoiceMoney(string text)
    {
        var flat = text.Trim().Trim('(', ')');
        flat = flat.Replace('\u00A0', ' ').Replace('\u202F', ' ');
        flat = Regex.Replace(flat, @"(?<=\d[.,\d]*)[OoC](?=[OoC\d]*$)", "0");
        flat = Regex.Replace(
            flat,
            @"\s*(TL|TRY|USD|EUR|GBP|CHF|€|\$|£)\s*$",
            "",
            RegexOptions.IgnoreCase).Trim();
        flat = Regex.Replace(
            flat,
            @"^(TL|TRY|USD|EUR|GBP|CHF|€|\$|£)\s*",
            "",
            RegexOptions.IgnoreCase).Trim();
        flat = Regex.Replace(flat, @"(?i)(TL|TRY|USD|EUR|GBP|CHF)$", "").Trim();
        flat = Regex.Replace(flat, @"\s+", "");
        var spaced = text.Trim();
        spaced = Regex.Replace(spaced, @"(?<=\d[.,\d]*)[OoC](?=[OoC\d]*(?:\s*(?:TL|TRY|USD|EUR|GBP|CHF|€|\$|£))?$)", "0");
        spaced = Regex.Replace(
            spaced,
            @"\s*(TL|TRY|USD|EUR|GBP|CHF|€|\$|£)\s*$",
            "",
            RegexOptions.IgnoreCase).Trim();
        return InvoiceMoney.IsMatch(flat) || InvoiceMoney.IsMatch(spaced.Replace(" ", ""));
    }

    /// <summary>
    /// Joins, left to right, the tokens that are neither money nor values as judged by
    /// TableDetector.
    /// </summary>
    private static string DescriptionOf(List<TextToken> row) =>
        string.Join(" ", row.OrderBy(w => w.Bounds.X)
                .Where(w => !LooksInvoiceMoney(w.Text) && !TableDetector.LooksValue(w.Text))
                .Select(w => w.Text.Trim()))
            .Trim();

    /// <summary>
    /// A description is junk if its normalised form contains any JunkLabels entry or the whole word
    /// tr followed by two digits. It is also junk if the original text has fewer than three
    /// letters, as in 12 / A.
    /// </summary>
    private static bool IsJunk(string description)
    {
        var norm = LedgerColumns.Normalize(description);
        if (JunkLabels.Any(l => norm.Contains(l)))
            return true;
        if (Regex.IsMatch(norm, @"\btr\d{2}\b"))
            return true;
        return description.Count(char.IsLetter) < 3;
    }

    /// <summary>
    /// Drops blank tokens, and returns no rows when fewer than four remain. Rows are built per page
    /// in ascending page order, so a row never spans two pages.
    /// </summary>
    private static List<List<TextToken>> RowsOf(IReadOnlyList<TextToken> tokens)
    {
        var words = tokens.Where(t => !string.IsNullOrWhiteSpace(t.Text)).ToList();
        if (words.Count < 4)
            return new List<List<TextToken>>();

        var rows = new List<List<TextToken>>();
        foreach (var pageGroup in words.GroupBy(w => w.Page == 0 ? 1 : w.Page).OrderBy(g => g.Key))
        {
            rows.AddRange(TableDetector.GroupWordRows(pageGroup.ToList()));
        }

        return rows;
    }

    /// <summary>
    /// The row's text, joined left to right and normalised, for label matching.
    /// </summary>
    private static string RowNorm(List<TextToken> row) =>
        LedgerColumns.Normalize(string.Join(" ", row.OrderBy(w => w.Bounds.X).Select(w => w.Text)));
}
