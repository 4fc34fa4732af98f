/*
 * Works out which currency a document's amounts are in and shapes money amounts into invoice total
 * lines. DocumentCurrency first looks for a row or band where a TL amount is at least 2.5 times a
 * foreign amount and, failing that, counts currency-tagged amounts per row. PreferMoney narrows a
 * row's amounts to a preferred currency. FromTotalRowAll emits one total line per currency found
 * in a row, and DedupKeepCurrency drops repeats of the same amount, currency, page and position.
 */
namespace DataEngineer.Core;

/// <summary>
/// Genel satır çıkarımı — belgeye özel hack yok, layout + sayısal tutarlılık.
/// </summary>
public static partial class InvoiceLines
{
    /// <summary>
    /// Builds one IsTotal line per currency group in the row, all sharing the row's description; an
    /// empty list means the row had no money tokens.
    /// </summary>
    static List<InvoiceLine> FromTotalRowAll(List<TextToken> row, string preferCurrency)
    {
        var money = MoneyTokensWithCurrency(row);
        if (money.Count == 0) return new List<InvoiceLine>();
        var desc = DescriptionOf(row);
        var results = new List<InvoiceLine>();
        // Amounts are grouped by normalized currency; untagged amounts fall into the "" group
        // unless the description marks them as TL.
        foreach (var grp in money.GroupBy(m =>
        {
            var c = NormCurrency(m.Currency);
            if (c.Length > 0) return c;
            // Satırda para birimi yoksa ama "Tutar/TL" ya da "vergi/KDV hariç" varsa TRY say.
            var d = LedgerColumns.Normalize(desc);
            if (IsTlLabeled(desc) || d.Contains("vergi haric") || d.Contains("kdv haric")) return "TRY";
            return "";
        }))
        {
            // Each group keeps its largest absolute amount, e.g. 100 and 118 EUR yield 118.
            var pick = grp.OrderByDescending(m => Math.Abs(m.Value)).First();
            // An untagged group takes its currency from the description and may still end up "".
            var curKey = string.IsNullOrEmpty(grp.Key) ? InferCurrencyFromDescription(desc) : grp.Key;
            results.Add(new InvoiceLine
            {
                Amount = Math.Abs(pick.Value),
                Description = desc,
                Currency = curKey,
                Page = pick.Token.Page == 0 ? 1 : pick.Token.Page,
                Bounds = PadAmount(pick.Token.Bounds),
                Raw = pick.Token.Text,
                IsTotal = true
            });
        }
        return results;
    }

    static List<InvoiceLine> DedupKeepCurrency(List<InvoiceLine> lines)
    {
        var list = new List<InvoiceLine>();
        // Lines are visited from highest Y, then by page, so the first of any duplicate set
        // visited is the one kept.
        foreach (var line in lines.OrderByDescending(l => l.Bounds.Y).ThenBy(l => l.Page))
        {
            // A line is a duplicate only if an already kept line matches all four tests: Near with
            // a 0.05 tolerance, same normalized currency, overlapping bounds and same page.
            var dup = list.Any(x =>
                Near(x.Amount, line.Amount, 0.05m) &&
                NormCurrency(x.Currency) == NormCurrency(line.Currency) &&
                Overlap(x.Bounds, line.Bounds) && x.Page == line.Page);
            if (!dup) list.Add(line);
        }
        return list;
    }

    static List<(TextToken Token, decimal Value, string Currency)> PreferMoney(
        List<(TextToken Token, decimal Value, string Currency)> money, string prefer)
    {
        // With one amount or no preference there is nothing to choose between, so the input list
        // is returned as is.
        if (money.Count <= 1 || string.IsNullOrWhiteSpace(prefer)) return money;

        if (IsForeign(prefer))
        {
            // The preference is compared directly with normalized currencies, so it must already
            // be in normalized form.
            var pref = money.Where(m => NormCurrency(m.Currency) == prefer).ToList();
            // Yabancı cell-per-line: sembolsüz TL tutar sütununu da dahil et
            // ("User License Fee · 39.711,00 EUR · 0,00 · 39.711,00").
            var sameLine = money.Where(m =>
                NormCurrency(m.Currency).Length == 0 && LooksTrLineMoney(m.Token.Text)).ToList();
            // Untagged TL-looking amounts are added after the preferred ones, and grouping by
            // token keeps each token only once.
            if (pref.Count > 0)
                return sameLine.Count == 0
                    ? pref
                    : pref.Concat(sameLine).GroupBy(m => m.Token).Select(g => g.First()).ToList();
            // Tercih edilen para birimi yoksa EUR/USD/GBP/CHF tutarlarını al.
            var fx = money.Where(m =>
            {
                var nc = NormCurrency(m.Currency);
                return nc == "EUR" || nc == "USD" || nc == "GBP" || nc == "CHF";
            }).ToList();
            if (fx.Count > 0) return fx;

            // Büyük tutar küçüğün 2,5 katından fazlaysa ve KDV ilişkisi yoksa büyük tutarları at.
            if (money.Count >= 2)
            {
                var byVal = money.OrderBy(m => Math.Abs(m.Value)).ToList();
                var small = byVal[0];
                var large = byVal[^1];
                var smallAbs = Math.Abs(small.Value);
                // Example: amounts 100 and 1000 give ratio 10; unless the pair is VAT-tied, every
                // amount above 500 (half the largest) is dropped, leaving 100.
                if (smallAbs > 0.01m && large.Value >= smallAbs * 2.5m)
                {
                    var ratio = large.Value / smallAbs;
                    bool largeIsTRY = NormCurrency(large.Currency) is "TRY" or "TL";
                    // İki sütunda net tutar ile KDV tutarı oranla bağlıysa satır atılmasın.
                    bool vatTied = money.Count == 2 && !largeIsTRY &&
                                   VatRates.Any(r => Near(Math.Abs(large.Value) * r, smallAbs, Math.Max(0.05m, Math.Abs(large.Value) * 0.004m)));
                    // A TRY or TL largest amount is always trimmed; a foreign one is kept when the
                    // ratio exceeds 80.
                    if ((!vatTied && ratio <= 80m) || largeIsTRY)
                        return money.Where(m => Math.Abs(m.Value) <= Math.Abs(large.Value) * 0.5m).ToList();
                }
            }
            return money;
        }

        // A TL preference keeps TRY, TL and untagged amounts, falling back to the full list when
        // none match.
        if (prefer is "TRY" or "TL")
        {
            var tl = money.Where(m => NormCurrency(m.Currency) is "TRY" or "TL" or "").ToList();
            if (tl.Count > 0) return tl;
        }

        return money;
    }

    /// <summary>Dual column rows: a TL amount at least 2.5x a foreign amount on the same row gives the foreign currency.</summary>
    static string InferFxFromDualColumnTotals(IReadOnlyList<TextToken> tokens)
    {
        // Example: a row holding 1.000 EUR and 35.000 TL passes (35.000 ≥ 2.500) and returns EUR;
        // foreign minima under 1 are ignored.
        foreach (var row in RowsOf(tokens))
        {
            var money = MoneyTokensWithCurrency(row);
            if (money.Count < 2) continue;
            var fx = money.Where(m => IsForeign(NormCurrency(m.Currency)) && !IsSymbolPrefixedMoney(m.Token.Text)).ToList();
            var tl = money.Where(m => NormCurrency(m.Currency) is "TRY" or "TL").ToList();
            if (fx.Count == 0 || tl.Count == 0) continue;
            var fxMin = fx.Min(m => Math.Abs(m.Value));
            var tlMax = tl.Max(m => Math.Abs(m.Value));
            if (fxMin < 1m || tlMax < fxMin * 2.5m) continue;
            return NormCurrency(fx[0].Currency);
        }

        // Handles layouts where the amounts do not share a row, scanning each page top to bottom,
        // left to right; page 0 counts as page 1.
        foreach (var page in (tokens ?? Array.Empty<TextToken>()).GroupBy(t => t.Page == 0 ? 1 : t.Page))
        {
            var cells = new List<(double Y, decimal Value, string Currency)>();
            var ordered = page.OrderByDescending(t => t.Bounds.Y).ThenBy(t => t.Bounds.X).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                if (!TryReadMoneyToken(ordered[i], out var value, out var cur) || IsSymbolPrefixedMoney(ordered[i].Text)) continue;
                // An untagged amount borrows a currency found by CurrencyNear around its position
                // in the ordered list.
                if (cur.Length == 0) cur = CurrencyNear(ordered, i);
                var nc = NormCurrency(cur);
                if (nc is not ("TRY" or "TL" or "EUR" or "USD" or "GBP" or "CHF")) continue;
                cells.Add((ordered[i].Bounds.Y + ordered[i].Bounds.Height / 2d, Math.Abs(value), nc));
            }

            // Cells are banded by vertical center divided by 18 and rounded, so centers at 100 and
            // 106 both land in band 6.
            foreach (var band in cells.GroupBy(c => Math.Round(c.Y / 18d)))
            {
                var fx = band.Where(c => IsForeign(c.Currency)).ToList();
                var tl = band.Where(c => c.Currency is "TRY" or "TL").ToList();
                if (fx.Count == 0 || tl.Count == 0) continue;
                var fxMin = fx.Min(c => c.Value);
                var tlMax = tl.Max(c => c.Value);
                if (fxMin >= 1m && tlMax >= fxMin * 2.5m) return fx[0].Currency;
            }
        }
        return "";
    }

    public static string DocumentCurrency(IReadOnlyList<TextToken> tokens) => InferCurrencyFromTokens(tokens);

    /// <summary>
    /// The dual-column result wins; otherwise foreign counts are weighed against TRY, and
    /// symbol-prefixed amounts are only a last resort.
    /// </summary>
    static string InferCurrencyFromTokens(IReadOnlyList<TextToken> tokens)
    {
        var fromDual = InferFxFromDualColumnTotals(tokens);
        if (fromDual.Length > 0) return fromDual;

        var currencyCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var symbolPrefCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in RowsOf(tokens))
        {
            // Grand total rows are left out of the counts.
            if (IsGrandTotalRow(RowNorm(row))) continue;
            foreach (var money in MoneyTokensWithCurrency(row))
            {
                var nc = NormCurrency(money.Currency);
                if (nc is not ("EUR" or "USD" or "GBP" or "CHF" or "TRY")) continue;
                // $, € and £ prefixed amounts are tallied separately and never compete with the
                // main counts.
                if (nc != "TRY" && IsSymbolPrefixedMoney(money.Token.Text))
                {
                    symbolPrefCount[nc] = symbolPrefCount.GetValueOrDefault(nc) + 1;
                    continue;
                }
                currencyCounts[nc] = currencyCounts.GetValueOrDefault(nc) + 1;
            }
        }

        var tlCount = currencyCounts.GetValueOrDefault("TRY");
        var fxTop = currencyCounts.Where(kv => kv.Key is not ("TRY" or "TL"))
            .OrderByDescending(kv => kv.Value).FirstOrDefault();
        // A foreign currency needs at least two amounts and strictly more than TRY; on a tie TRY
        // wins.
        if (!string.IsNullOrEmpty(fxTop.Key) && fxTop.Value >= 2 && fxTop.Value > tlCount) return fxTop.Key;
        if (tlCount > 0) return "TRY";
        if (!string.IsNullOrEmpty(fxTop.Key) && fxTop.Value >= 2) return fxTop.Key;
        var sym = symbolPrefCount.OrderByDescending(kv => kv.Value).FirstOrDefault();
        // Symbol-prefixed amounts also need at least two hits, otherwise the currency is unknown
        // and "" is returned.
        return !string.IsNullOrEmpty(sym.Key) && sym.Value >= 2 ? sym.Key : "";
    }

    static bool IsSymbolPrefixedMoney(string text)
    {
        var t = (text ?? "").TrimStart();
        // Only the first non-space character is checked, so a trailing symbol does not count.
        return t.Length > 0 && t[0] is '$' or '€' or '£';
    }

    static string InferCurrencyFromDescription(string description)
    {
        var n = LedgerColumns.Normalize(description);
        // TL is checked first, so text naming both TL tutar and euro resolves to TRY; "eur" also
        // covers "euro".
        if (IsTlLabeled(description) || (n.Contains("tl") && n.Contains("tutar"))) return "TRY";
        if (n.Contains("eur") || n.Contains("euro")) return "EUR";
        if (n.Contains("usd") || n.Contains("dollar")) return "USD";
        if (n.Contains("gbp") || n.Contains("sterlin")) return "GBP";
        return "";
    }
}
