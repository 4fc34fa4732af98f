/*
 * Pulls money-like numbers out of free text and checks sums among them. ExtractAmounts finds
 * candidates with the MoneyLike regex, parses each through InvoiceAnalyzer.TryParseAmount, and
 * drops near-zero values and bare years. Evaluate checks caller-supplied parts against an optional
 * stated total, and SumAll simply totals everything found. EvaluateSelection and EvaluateAmounts
 * infer which extracted amount is the total. All display text is built in tr-TR or en-US number
 * format and in the language picked through UiLang.
 */
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

public static class NumberParser
{
    /// <summary>
    /// Alternatives are tried left to right at each position, so grouped forms are tried before the
    /// plain fallback. The forms are: dot or non-breaking-space thousands with comma decimals
    /// (1.234,56), comma thousands with dot decimals (1,234.56), dot thousands with a two-digit dot
    /// decimal, grouped integers, and finally plain digits with one optional separator. Each form
    /// allows a leading sign and parentheses.
    /// </summary>
    private static readonly Regex MoneyLike = new(
        @"[-+]?\(?\d{1,3}(?:[.\u00A0\u202F]\d{3})+,\d+\)?|[-+]?\(?\d{1,3}(?:,\d{3})+\.\d+\)?|[-+]?\(?\d{1,3}(?:\.\d{3})+\.\d{2}(?!\d)\)?|[-+]?\(?\d{1,3}(?:[.\u00A0\u202F]\d{3})+(?!\d)\)?|[-+]?\(?\d{1,3}(?:,\d{3})+(?!\d)\)?|[-+]?\(?\d+(?:[.,]\d+)?\)?",
        RegexOptions.Compiled);

    public static List<decimal> ExtractAmounts(string? text)
    {
        var amounts = new List<decimal>();
        foreach (Match m in MoneyLike.Matches(text ?? ""))
        {
            if (!InvoiceAnalyzer.TryParseAmount(m.Value, out var v)) continue;
            if (Math.Abs(v) < 0.01m) continue;       // skip tiny fragments / dots
            var av = Math.Abs(v);
            // Only separator-free values are treated as years. "2024" and "-2024" are skipped, but
            // "2024,00" or "2.024" are kept.
            if (av >= 1900 && av <= 2100
                && !m.Value.Contains(',')
                && !m.Value.Contains('.'))
                continue;   // plain year (2024), not a money amount
            amounts.Add(v);
        }
        return amounts;
    }

    /// <summary>
    /// Given a set of amounts and an optional stated total,
    /// verify whether the sum matches.
    /// </summary>
    public static SumCheckResult Evaluate(
        IEnumerable<decimal> parts,
        decimal? stated)
    {
        var list = parts.ToList();
        var sum = list.Sum();
        // A missing stated total counts as a match. Otherwise the difference must be under half a
        // cent, so 10.004 against 10.00 matches.
        bool match = !stated.HasValue ||
            Math.Abs(sum - stated.Value) < 0.005m;

        return new SumCheckResult
        {
            Computed = sum,
            Stated = stated,
            IsMatch = match,
            Parts = list,
            Detail = FormatDetail(sum, stated, match)
        };
    }

    /// <summary>
    /// Sums all visible amounts in a block.
    /// </summary>
    public static SumCheckResult SumAll(string text)
    {
        var all = ExtractAmounts(text);
        // The empty result carries Computed 0, no Parts and a null Stated.
        if (all.Count == 0)
            return new SumCheckResult
            {
                Detail = UiLang.T("Seçimde sayı yok.", "No amounts in the selection.")
            };

        var sum = all.Sum();
        string detail = FormatSum(all, sum);
        return new SumCheckResult
        {
            Computed = sum,
            Parts = all,
            Detail = detail
        };
    }

    public static SumCheckResult EvaluateSelection(string text)
        => EvaluateAmounts(ExtractAmounts(text));

    private static string FormatSum(IReadOnlyList<decimal> parts, decimal sum)
    {
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var en = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        var culture = UiLang.IsTurkish ? tr : en;
        // More than eight parts collapse to a count, e.g. "12 amounts = 1,234.00" in English.
        var partStr = parts.Count <= 8
            ? string.Join(" + ", parts.Select(p => p.ToString("N2", culture)))
            : parts.Count + UiLang.T(" sayı", " amounts");
        return $"{partStr} = {sum.ToString("N2", culture)}";
    }

    /// <summary>Shared checksum logic for highlighted or all selected amounts.</summary>
    public static SumCheckResult EvaluateAmounts(IReadOnlyList<decimal> amounts)
    {
        if (amounts.Count == 0)
            return new SumCheckResult
            {
                Detail = UiLang.T("Seçimde para tutarı yok.", "No money amounts in the selection.")
            };

        // A single amount is reported as verified against itself.
        if (amounts.Count == 1)
        {
            var only = amounts[0];
            return new SumCheckResult
            {
                Computed = only,
                Stated = only,
                IsMatch = true,
                Parts = amounts.ToList(),
                Detail = FormatDetail(only, only, true)
            };
        }

        // The three largest absolute values are each tried as the stated total. The first
        // occurrence is removed and the rest must sum to it. Distinct runs after Take, so
        // duplicates among the top three reduce the tries. With [100, 250, 350], removing 350
        // leaves 100 + 250 = 350, which is a match.
        foreach (var stated in amounts.OrderByDescending(Math.Abs).Take(3).Distinct())
        {
            var list = amounts.ToList();
            var idx = list.FindIndex(v => v == stated);
            if (idx < 0) continue;
            list.RemoveAt(idx);
            if (list.Count == 0) continue;
            var sum = list.Sum();
            if (Math.Abs(sum - stated) < 0.005m)
                return new SumCheckResult
                {
                    Computed = sum,
                    Stated = stated,
                    IsMatch = true,
                    Parts = list,
                    Detail = FormatDetail(sum, stated, true)
                };
        }

        // When no candidate balances, the last amount is taken as the stated total. With [10, 20,
        // 40], the parts sum to 30 against 40 and the result is a mismatch.
        var statedFirst = amounts[^1];
        var parts = amounts.Take(amounts.Count - 1).ToList();
        var computed = parts.Sum();
        bool match = Math.Abs(computed - statedFirst) < 0.005m;
        return new SumCheckResult
        {
            Computed = computed,
            Stated = statedFirst,
            IsMatch = match,
            Parts = parts,
            Detail = FormatDetail(computed, statedFirst, match)
        };
    }

    private static string FormatDetail(decimal computed,
        decimal? stated, bool match)
    {
        // The text takes one of three forms: verified computed = stated, mismatch with both
        // values, or a plain total when no stated value exists.
        var culture = System.Globalization.CultureInfo
            .GetCultureInfo("tr-TR");
        var en = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        var c = UiLang.IsTurkish ? culture : en;
        return stated.HasValue
            ? match
                ? UiLang.T("Doğrulandı: ", "Verified: ") + computed.ToString("N2", c) + " = " + stated.Value.ToString("N2", c)
                : UiLang.T("Uyumsuz: hesaplanan ", "Mismatch: calculated ") + computed.ToString("N2", c) +
                  UiLang.T(", belgede ", ", on document ") + stated.Value.ToString("N2", c)
            : UiLang.T("Toplam: ", "Total: ") + computed.ToString("N2", c);
    }
}
