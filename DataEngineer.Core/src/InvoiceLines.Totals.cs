/*
 * Finds where the amount and unit-price columns sit on a page by reading their header tokens,
 * sorts money tokens into those columns by X position, and collects grand-total and tax-summary
 * lines. ExtractTotals gathers total candidates from rows, page layout and phrases, then
 * deduplicates them. It then drops OCR fragments, such as a small number whose integer digits end
 * a much larger total's digits and whose cents match, along with amounts that copy a "1 USD =
 * rate" figure. Finally it relabels currencies when a foreign currency is preferred. Other filters
 * remove item lines that look like scaled, near-equal or doubled copies of labelled totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

/// <summary>
/// Fatura fişindeki gerçek "ürün tablosu" satırlarını ve genel toplam (TOPLAM / Tutar / KDV) alanlarını çıkarır.
/// Amaç: perakende listelerini jenerik "match any number" kurallarla şişirmemek.
/// </summary>
public static partial class InvoiceLines
{
    /// <summary>
    /// Mal/fiyat kolon X aralıkları — bazı faturalarda sadece başlık satırında yer alır, döküm satırları device_* pozisyondan yola çıktığımız matematikle bozuluyordu.
    /// </summary>
    private static (double? Amount, double? UnitPrice) DetectLineAmountColumnsOnPage(IReadOnlyList<TextToken> pageTokensRaw)
    {
        // Both centres stay null until a header qualifies, and neither is overwritten once set, so
        // the first qualifying header in top-down order wins.
        double? amountCx = null;
        double? priceCx = null;
        if (pageTokensRaw.Count == 0)
            return (null, null);

        // Y top-down, aynı satır içinde X sıralı
        var pageTokens = pageTokensRaw
            .OrderByDescending(t => t.Bounds.Y)
            .ThenBy(t => t.Bounds.X)
            .ToList();

        // Y grows upward here, because sorting by descending Y is described as top-down, so yTop
        // is the highest token top and yBot the lowest baseline; span is floored at 40 so the
        // ratio in HeaderBand never divides by a tiny height.
        double yTop = pageTokens.Max(t => t.Bounds.Y + t.Bounds.Height);
        double yBot = pageTokens.Min(t => t.Bounds.Y);
        double span = Math.Max(40, yTop - yBot);

        // True when the token sits in the upper 62% of the text span. Example: yBot=50, span=700,
        // Y=316 gives 266/700=0.38, which passes.
        bool HeaderBand(TextToken t) => (((t.Bounds.Y) - yBot) / span) >= 0.38;

        // Joins every token whose vertical centre lies within 18 units of the hit, normalizes the
        // result, and looks for column-header words, so a lone "tutar" only counts when it shares
        // a row with words like miktar or birim.
        bool NearTableHeader(TextToken hit)
        {
            double cy = hit.Bounds.Y + hit.Bounds.Height / 2;
            string row = LedgerColumns.Normalize(string.Join(" ", pageTokens.Where(t =>
                Math.Abs(t.Bounds.Y + t.Bounds.Height / 2 - cy) < 18).Select(t => t.Text)));
            return row.Contains("aciklama") || row.Contains("miktar") || row.Contains("birim")
                || row.Contains("fiyat") || row.Contains("quantity") || row.Contains("description")
                || row.Contains("kdv");
        }

        // pdf.js: bir satır bazen iki öğe (ör. "Mal hizmet" + "Tutar"); PdfPig tokenları tek lexeme.
        for (int i = 0; i < pageTokens.Count; i++)
        {
            // Tries windows of 1 to 4 consecutive sorted tokens, so a header split across tokens
            // ("Mal hizmet" + "Tutar") is matched as one phrase.
            for (int win = 1; win <= 4 && i + win <= pageTokens.Count; win++)
            {
                var chunk = pageTokens.Skip(i).Take(win).ToList();
                var ys = chunk.Select(t => t.Bounds.Y + t.Bounds.Height / 2).ToList();
                // If the vertical centres in a window spread more than 20 units, the tokens come
                // from different rows and cannot form one header.
                if (ys.Max() - ys.Min() > 20)
                    continue; // biri yuk aşağı / üst satırda ise tek kolon değil

                var row0 = LedgerColumns.Normalize(string.Join(" ", chunk.Select(t => t.Text)));
                // Phrases containing toplam, kdv or haric are rejected because they mark summary
                // labels, not the goods-amount column header.
                if (amountCx is null
                    && (row0.Contains("mal hizmet tutar") || row0.Contains("mal/hizmet tutar")
                        || row0 == "tutar" || row0 == "tutari")
                    && !row0.Contains("toplam") && !row0.Contains("kdv") && !row0.Contains("haric"))
                {
                    // The X anchor is the last token containing "tutar"; if none contains it, the
                    // chunk's last token is used.
                    var last = chunk.LastOrDefault(t => LedgerColumns.Normalize(t.Text).Contains("tutar"))
                               ?? chunk[^1];
                    // A matched phrase wider than 140 units is too broad to be a single column
                    // caption, so it is skipped.
                    double sw = chunk.Max(t => t.Bounds.X + t.Bounds.Width)
                                - chunk.Min(t => t.Bounds.X);
                    if (sw > 140)
                        continue;
                    bool standalone = row0 == "tutar" || row0 == "tutari";
                    // A bare "tutar" needs three extra checks: it must be in the header band,
                    // share a row with header words, and not be the right-hand one of two
                    // side-by-side "tutar" labels.
                    if (standalone && (!HeaderBand(last) || !NearTableHeader(last) || IsRightHandTutari(last, pageTokens)))
                        continue;
                    amountCx = last.Bounds.X + last.Bounds.Width / 2;
                }

                if (priceCx is null
                    && (row0.Contains("birim fiyat") || row0.Contains("unit price")))
                {
                    // Only the first token containing fiyat or price is used; if no single token
                    // holds either word, priceCx stays null for this window.
                    var pr = chunk.FirstOrDefault(t =>
                    {
                        var n = LedgerColumns.Normalize(t.Text);
                        return n.Contains("fiyat") || n.Contains("price");
                    });
                    if (pr is not null)
                        priceCx = pr.Bounds.X + pr.Bounds.Width / 2;
                }
            }
            // Scanning stops once both columns are found; otherwise every start token is tried.
            if (amountCx is not null && priceCx is not null)
                break;
        }

        // Fallback for headers stacked vertically, which no single-row window can catch.
        amountCx ??= DetectStackedHeaderX(pageTokens, blob =>
            blob.Contains("mal") && blob.Contains("tutar")
            && !blob.Contains("toplam") && !blob.Contains("haric") && !blob.Contains("kdv"));
        priceCx ??= DetectStackedHeaderX(pageTokens, blob =>
            (blob.Contains("birim") && blob.Contains("fiyat")) || blob.Contains("unit price"));

        return (amountCx, priceCx);
    }

    /// <summary>
    /// Sağ üst metadata ("TUTAR" / "Ara Toplam") ürün ızgarasındaki başlıkla karışmasın.
    /// </summary>
    private static bool IsRightHandTutari(TextToken hit, IReadOnlyList<TextToken> pageTokens)
    {
        // Returns true when another "tutar"/"tutari" token on the same page ends more than 16
        // units left of the hit and its vertical centre is within 28 units; page 0 is treated as
        // page 1 on both sides.
        double hyc = hit.Bounds.Y + hit.Bounds.Height / 2;
        int p = hit.Page == 0 ? 1 : hit.Page;
        foreach (var o in pageTokens)
        {
            if (ReferenceEquals(o, hit)) continue;
            if ((o.Page == 0 ? 1 : o.Page) != p) continue;
            var n = LedgerColumns.Normalize(o.Text);
            if (n != "tutar" && n != "tutari")
                continue;
            if (o.Bounds.X + o.Bounds.Width >= hit.Bounds.X - 16)
                continue;
            if (Math.Abs(o.Bounds.Y + o.Bounds.Height / 2 - hyc) > 28)
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Birden fazla sütun başlığı üst üste dizilmişse (ör. "Mal hizmet" satırının altında "Tutar"),
    /// 32pt yatay tolerans bunları aynı başlık kümesine toplar; eşleşen kümede "tutar"
    /// (yoksa "fiyat") içeren token'ın X merkezini döner.
    /// </summary>
    private static double? DetectStackedHeaderX(IReadOnlyList<TextToken> pageTokens, Func<string, bool> matchBlob)
    {
        // Greedy clustering: each token joins the first group whose current average X centre is
        // within 32 units, or starts a new group. The groups therefore depend on token order, and
        // callers pass tokens sorted top-down.
        var groups = new List<List<TextToken>>();
        foreach (var t in pageTokens)
        {
            double cx = t.Bounds.X + t.Bounds.Width / 2;
            var g = groups.FirstOrDefault(grp =>
                Math.Abs(grp.Average(x => x.Bounds.X + x.Bounds.Width / 2) - cx) < 32);
            if (g is null) groups.Add(new List<TextToken> { t });
            else g.Add(t);
        }
        foreach (var g in groups)
        {
            // Text is joined top-down, so "Mal hizmet" stacked above "Tutar" reads "mal hizmet
            // tutar" for the predicate.
            string blob = LedgerColumns.Normalize(string.Join(" ", g.OrderByDescending(t => t.Bounds.Y).Select(t => t.Text)));
            if (!matchBlob(blob)) continue;
            // Anchors on a "tutar" token, then a "fiyat" token, then the topmost token; only the
            // first matching group is used.
            var amt = g.FirstOrDefault(t => LedgerColumns.Normalize(t.Text).Contains("tutar"))
                      ?? g.FirstOrDefault(t => LedgerColumns.Normalize(t.Text).Contains("fiyat"))
                      ?? g.OrderByDescending(t => t.Bounds.Y).First();
            return amt.Bounds.X + amt.Bounds.Width / 2;
        }
        return null;
    }

    /// <summary>
    /// Returns 1 for the amount column, 2 for the unit-price column and 0 for neither, using the
    /// column centres from DetectLineAmountColumnsOnPage.
    /// </summary>
    private static int ClassifyMoneyColumn(TextToken token, (double? Amount, double? UnitPrice) cols)
    {
        double cx = token.Bounds.X + token.Bounds.Width / 2;
        if (cols.Amount.HasValue && cols.UnitPrice.HasValue)
        {
            // With both centres known, the nearer one wins if it lies within 90 units. Example:
            // amount=500, price=400, cx=470 gives dT=30, so the result is 1.
            double dT = Math.Abs(cx - cols.Amount.Value);
            double dP = Math.Abs(cx - cols.UnitPrice.Value);
            double amt = cols.Amount.Value;
            double up = cols.UnitPrice.Value;
            if (dT <= dP && dT < 90) return 1;
            if (dP < dT && dP < 90) return 2;
            if (amt > up && cx >= (amt + up) / 2) return 1;
            if (up < amt && cx < (amt + up) / 2) return 2;
        }
        else if (cols.Amount is not null)
        {
            double a = cols.Amount.Value;
            // With only the amount centre known, a token more than 18 units to its left but within
            // 120 is taken as unit price. Example with a=500: cx=420 gives 2, cx=490 gives 1, and
            // cx=610 gives 0.
            if (cx < a - 18 && Math.Abs(cx - a) < 120) return 2;
            if (Math.Abs(cx - a) < 100) return 1;
        }
        else if (cols.UnitPrice is not null)
        {
            double p = cols.UnitPrice.Value;
            // With only the price centre known, anything more than 55 units to its right is left
            // unclassified; tokens within 100 units count as price.
            if (cx > p + 55) return 0;
            if (Math.Abs(cx - p) < 100) return 2;
        }
        return 0;
    }

    /// <summary>
    /// Genel toplam / vergi özet satırlarını alır (KDV dahil, toplam tutar, ödenecek vb.).
    /// </summary>
    public static List<InvoiceLine> ExtractTotals(IReadOnlyList<TextToken> tokens, string? preferCurrency = null)
    {
        // The row pass is the first of three candidate sources; all three are merged before any
        // filtering.
        var rows = RowsOf(tokens);
        var totals = new List<InvoiceLine>();
        for (int r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            string rowText = RowNorm(row);

            if (IsGrandTotalRow(rowText) && !IsGoodsColumnHeader(rowText))
            {
                // Döviz kuru karma geri sayımı toplamla karışmasın.
                if (IsRateOrConversionNoise(rowText) && !KeepsTotalDespiteRateLabel(rowText))
                    continue;
                // Takes every amount from the total row. Only when the row has none does
                // LinkNearbyTotalAmount search the surrounding rows, starting from index r.
                var perRow = FromTotalRowAll(row, preferCurrency);
                if (perRow.Count > 0)
                    totals.AddRange(perRow);
                else
                {
                    var nb = LinkNearbyTotalAmount(row, rows, r, preferCurrency, rowText);
                    if (nb is not null)
                        totals.Add(nb);
                }
            }
        }

        // Spatial and phrase candidates are appended even when the row pass found totals; overlaps
        // between sources are left to DedupKeepCurrency.
        totals.AddRange(ExtractTotalsSpatial(tokens, preferCurrency));
        // Satır odaklı tariye yetmezse ilerideki fiilere (Toplam Tutar, VAT ilişkisi, KDV de vb.) rescue ile yakalama
        totals.AddRange(ExtractTotalsByPhrase(tokens, preferCurrency));
        var deduped = DedupKeepCurrency(totals);

        // Aynı rakamın iki kez KDV aşamasına ait fragmanlar (ör. 134 ile 13424): aynı sonunu paylaşırsa,
        // daha kısa (tam sayı eksiği) olanı alma — gerçek tam sayı varsa. Başlık içinde "13424 183113424"
        deduped = deduped.Where(t => !deduped.Any(o => !ReferenceEquals(o, t) && IsOcrSplitAmountFragment(t.Amount, o.Amount))).ToList();
        // Removes rate twins after fragment filtering. Currency relabelling runs last, so it sees
        // only the surviving totals.
        deduped = DropFxEqualityRateTwins(deduped, tokens);
        return RelabelDualColumnCurrencies(deduped, preferCurrency);
    }

    /// <summary>Kur eşitliği satırındaki kurun toplam sanılan ikizlerini ve kur/dönüşüm gürültüsünü atar.</summary>
    private static List<InvoiceLine> DropFxEqualityRateTwins(
        List<InvoiceLine> totals, IReadOnlyList<TextToken> tokens)
    {
        // When no rate lines exist, only totals whose description reads as rate or conversion
        // noise are removed.
        var rates = DetectFxEqualityRates(tokens);
        if (rates.Count == 0)
            return totals.Where(t => !IsRateOrConversionNoise(LedgerColumns.Normalize(t.Description))).ToList();

        return totals
            .Where(t => !rates.Any(r => IsFxRateTwinAmount(t.Amount, r)))
            .Where(t => !IsRateOrConversionNoise(LedgerColumns.Normalize(t.Description)))
            .ToList();
    }

    /// <summary>"1 USD = 45,91" / "1 EUR = 54,71" satırlarından kur sayıları.</summary>
    private static List<decimal> DetectFxEqualityRates(IReadOnlyList<TextToken> tokens)
    {
        // Searches the whole token text as one normalized string, so a rate split across tokens
        // still matches. The "1" must not follow a digit, and the rate needs 2 to 6 decimals; for
        // example, "1 usd = 45,91" captures "45,91".
        string blob = LedgerColumns.Normalize(string.Join(" ", tokens.Select(t => t.Text)));
        var rates = new List<decimal>();
        foreach (Match m in Regex.Matches(
                     blob,
                     @"(?<!\d)1(?:[.,]\d{1,4})?\s*(eur|usd|gbp|chf)\s*=\s*([0-9]+[.,]\d{2,6})"))
        {
            // Parsed rates of 0.5 or less are ignored.
            if (InvoiceAnalyzer.TryParseFxRate(m.Groups[2].Value, out var r) && r > 0.5m)
                rates.Add(Math.Abs(r));
        }
        return rates;
    }

    /// <summary>
    /// An amount is a rate twin if it equals the rate within max(0.05, 0.1% of the rate), or, for
    /// rates from 1 to 500, equals the rate times 1000 within max(1, rate). Example with rate
    /// 45.91: amounts 45.93 and 45910 both match.
    /// </summary>
    private static bool IsFxRateTwinAmount(decimal amount, decimal rate)
    {
        decimal a = Math.Abs(amount), r = Math.Abs(rate);
        if (r < 0.5m)
            return false;
        decimal tol = Math.Max(0.05m, r * 0.001m);
        if (Near(a, r, tol))
            return true;
        if (r >= 1m && r <= 500m && Near(a, r * 1000m, Math.Max(1m, r)))
            return true;
        return false;
    }

    /// <summary>Mega TRY + USD yan yana: aynı dip çizgide iki tutar, profilde TRY — birini TRY, birini profil dövizi bırak.</summary>
    private static List<InvoiceLine> RelabelDualColumnCurrencies(
        List<InvoiceLine> totals, string? preferCurrency)
    {
        // No change unless the preferred currency counts as foreign and there are at least two
        // totals.
        string prefer = NormCurrency(preferCurrency);
        if (!IsForeign(prefer) || totals.Count < 2)
            return totals;

        var list = totals.ToList();
        // Groups by page and short description key, so only totals with the same kind of label are
        // compared.
        var totalGroups = list
            .GroupBy(t => (t.Page, ShortDescriptionKey(t.Description)))
            .ToList();

        foreach (var grp in totalGroups)
        {
            var ordered = grp.OrderBy(t => t.Amount).ToList();
            if (ordered.Count < 2)
                continue;

            var smaller = ordered[0];
            var larger = ordered[^1];
            // The pair qualifies only when the smaller amount is at least 1 and the larger is at
            // least 2.5 times it. Example: 1000 and 25000 qualify, but 1000 and 2000 do not.
            if (smaller.Amount < 1m || larger.Amount < smaller.Amount * 2.5m)
                continue;

            bool sameLine = Math.Abs(larger.Bounds.Y + larger.Bounds.Height / 2
                - (smaller.Bounds.Y + smaller.Bounds.Height / 2)) < 28;
            bool sameLabel = ShortDescriptionKey(larger.Description) == ShortDescriptionKey(smaller.Description);
            if (!sameLine && !sameLabel)
                continue;

            // On the smaller total's page, entries matching the larger amount and label become
            // TRY. Entries matching the smaller one get the preferred currency only if their
            // currency is empty, TRY, TL or already preferred, so another explicit currency is
            // kept.
            for (int i = 0; i < list.Count; i++)
            {
                var t = list[i];
                if (t.Page != smaller.Page)
                    continue;
                if (Near(t.Amount, larger.Amount, 0.05m) && ShortDescriptionKey(t.Description) == ShortDescriptionKey(larger.Description))
                    list[i] = CloneLine(t, currency: "TRY");
                else if (Near(t.Amount, smaller.Amount, 0.05m) && ShortDescriptionKey(t.Description) == ShortDescriptionKey(smaller.Description))
                {
                    string cur = NormCurrency(t.Currency);
                    if (cur.Length == 0 || cur == "TRY" || cur == "TL" || cur == prefer)
                        list[i] = CloneLine(t, currency: prefer);
                }
            }
        }

        // Second pass across all labels: if the smallest and largest preferred-currency totals
        // differ by 2.5 times and their vertical centres are within 40 units, every
        // preferred-currency entry on that page with the larger amount becomes TRY.
        var foreignTotals = list
            .Where(t => NormCurrency(t.Currency) == prefer)
            .ToList();
        if (foreignTotals.Count >= 2)
        {
            var ordered = foreignTotals.OrderBy(t => t.Amount).ToList();
            var smaller = ordered[0];
            var larger = ordered[^1];
            if (larger.Amount >= smaller.Amount * 2.5m && Math.Abs(larger.Bounds.Y + larger.Bounds.Height / 2
                    - (smaller.Bounds.Y + smaller.Bounds.Height / 2)) < 40)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (Near(list[i].Amount, larger.Amount, 0.05m)
                        && NormCurrency(list[i].Currency) == prefer
                        && list[i].Page == larger.Page)
                        list[i] = CloneLine(list[i], currency: "TRY");
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Builds a new InvoiceLine with all fields copied, so list entries are replaced rather than
    /// changed in place; only currency and description can be overridden.
    /// </summary>
    private static InvoiceLine CloneLine(
        InvoiceLine t, string? currency = null, string? description = null)
        => new()
        {
            Amount = t.Amount,
            Vat = t.Vat,
            Description = description ?? t.Description,
            Currency = currency ?? t.Currency,
            Page = t.Page,
            Bounds = t.Bounds,
            IsTotal = t.IsTotal
        };

    /// <summary>Ara kesilmiş toplam parçaları (6.Fattura örn.: doğru 1678937, diğer 13424 satırı yanlış okuma).</summary>
    private static List<InvoiceLine> DropFragmentTotals(
        List<InvoiceLine> totals, IReadOnlyList<InvoiceLine> lines)
    {
        // Checks run in order: OCR fragments are always dropped, explicit total labels are kept
        // even when small, amounts of 100 or more are kept, and unlabelled amounts are kept.
        if (totals.Count == 0) return totals;
        return totals
            .Where(t =>
            {
                // `false` dönerse bu aday bir OCR parçalama yanılgısı -> güvenilir değil.
                // Örn. "14376" (biçimli "1.437,60"nun OCR leri) muhtemelen gerçek değeden kırpılmış parça.
                if (totals.Any(o => !ReferenceEquals(o, t) && IsOcrSplitAmountFragment(t.Amount, o.Amount)))
                    return false;
                // These labels mark the main invoice total, so a small amount under them is not
                // treated as a fragment.
                string dl = LedgerColumns.Normalize(t.Description);
                if (dl.Contains("toplam tutar") || dl.Contains("total amount") || dl.Contains("genel toplam")
                    || dl.Contains("mal hizmet") || dl.Contains("invoice total") || LooksOcrTotalLabel(dl)
                    || (dl.Contains("toplam") && dl.Contains("tutar")))
                    return true;
                if (t.Amount >= 100) return true;
                if (!dl.Contains("toplam") && !dl.Contains("odenecek") && !dl.Contains("total"))
                    return true;
                // A small amount labelled as a total survives only if no line or other total
                // exceeds max(500, 50 times its value). Example: t=8 gives a threshold of 500, so
                // a 1200 line drops it; t=20 raises the threshold to 1000.
                return !lines.Any(l => l.Amount > Math.Max(500m, t.Amount * 50m))
                    && !totals.Any(o => !ReferenceEquals(o, t) && o.Amount > Math.Max(500m, t.Amount * 50m));
            })
            .ToList();
    }

    /// <summary>
    /// Perakende gönderi: kalem, KDV ve net/brüt tutarı bir satırda; OCR iki(üç) parçalayabilir (örn. 134 + 13424).
    /// </summary>
    private static bool IsOcrSplitAmountFragment(decimal fragment, decimal whole)
    {
        // The whole must exceed 20 times the fragment, the fragment must be at least 0.5, and the
        // cents must match. Example: 24.50 and 13424.50 pass, since "13424" ends with "24".
        decimal f = Math.Abs(fragment), w = Math.Abs(whole);
        if (f < 0.5m || w <= f * 20m)
            return false;
        long fc = ((long)Math.Round(f * 100)) % 100, wc = ((long)Math.Round(w * 100)) % 100;
        if (fc != wc)
            return false;
        long whole_i = (long)Math.Floor(w);
        long frag_i = (long)Math.Floor(f);
        // A fragment below 1, from 0.5 to 0.99, needs only matching cents, because it has no
        // integer digits to compare.
        if (frag_i == 0) return true;
        string ws = whole_i.ToString(CultureInfo.InvariantCulture);
        string fs = frag_i.ToString(CultureInfo.InvariantCulture);
        return ws.EndsWith(fs, StringComparison.Ordinal);
    }

    /// <summary>
    /// OCR'dan geniş TL öncesi + dip toplam 678 (gerçek 6778) — Net Set 17.43490.
    /// Yalnız aynı KDV aşaması gerçek (KDV %20 * tabela) — mağduruyu aşıp yanlışlıkla atmakta.
    /// </summary>
    private static List<InvoiceLine> DropInflatedOcrOfTotals(
        List<InvoiceLine> lines, IReadOnlyList<InvoiceLine> totals)
    {
        // Only totals labelled toplam, total or mal hizmet between 1 and 50000 are used; if none
        // qualify, every line is kept.
        if (lines.Count == 0 || totals.Count == 0) return lines;
        var labeled = totals
            .Where(t => { var d = LedgerColumns.Normalize(t.Description);
                          return d.Contains("toplam") || d.Contains("total") || d.Contains("mal hizmet"); })
            .Select(t => Math.Abs(t.Amount)).Where(a => a >= 1 && a < 50000).Distinct().ToList();
        if (labeled.Count == 0) return lines;
        return lines
            .Where(l =>
            {
                decimal amt = Math.Abs(l.Amount);
                foreach (var tot in labeled)
                {
                    // An exact match to a total skips that total, so a line equal to the total is
                    // never dropped here.
                    if (Math.Abs(amt - tot) <= 0.05m) continue;
                    if (tot >= 1m && Math.Abs(amt / 1000m - tot) <= Math.Max(0.05m, tot * 0.002m)) return false;
                    if (tot >= 1m && Math.Abs(amt / 100m - tot) <= Math.Max(0.05m, tot * 0.002m)) return false;
                }
                return true;
            })
            .ToList();
    }

    /// <summary>
    /// KDV dahil olan XX777 bölük birim fiyatı ile net KDV hariç toplam XX358 aynı geçen; ya
    /// Yalnız o devga yankı (fark < 1/1000 - Türkçe gıda önlemi; çok küçük)
    /// toplamın kendisi DEĞİL ve kendisi başka, belirgin biçimde büyük bir TUTAR değil.
    /// </summary>
    private static List<InvoiceLine> DropOcrTwinsOfTotals(
        List<InvoiceLine> lines, IReadOnlyList<InvoiceLine> totals)
    {
        if (lines.Count == 0 || totals.Count == 0) return lines;
        // Every total of 1 or more counts here, whatever its label.
        var totalAmts = totals.Select(t => Math.Abs(t.Amount)).Where(a => a >= 1).Distinct().ToList();
        if (totalAmts.Count == 0) return lines;
        return lines
            .Where(l =>
            {
                decimal amt = Math.Abs(l.Amount);
                foreach (var tot in totalAmts)
                {
                    decimal delta = Math.Abs(amt - tot);
                    if (delta <= 0.05m) continue;
                    // KDV dahil olan XX777 bölük birim fiyatı ile net KDV hariç toplam XX358 aynı geçen; ya
                    // Yalnız o devga yankı (fark < 1/1000 - Türkçe gıda önlemi; çok küçük)
                    // toplamın kendisi DEĞİL ve kendisi başka, belirgin biçimde büyük bir TUTAR değil.
                    if (tot < 500m && delta <= 12m
                        && delta <= Math.Max(0.05m, tot * 0.004m))
                        return false;
                }
                return true;
            })
            .ToList();
    }

    /// <summary>
    /// Drops item lines that equal twice a labelled total, with "net value" and its OCR spelling
    /// "net vaiue" also counting as labels.
    /// </summary>
    private static List<InvoiceLine> DropListPriceWhenTotalExists(
        List<InvoiceLine> lines,
        IReadOnlyList<InvoiceLine> totals)
    {
        if (lines.Count == 0 || totals.Count == 0)
            return lines;

        var labeled = totals
            .Where(t =>
            {
                var d = LedgerColumns.Normalize(t.Description);
                return d.Contains("total") || d.Contains("toplam") || d.Contains("mal hizmet")
                    || d.Contains("net value") || d.Contains("net vaiue");
            })
            .Select(t => Math.Abs(t.Amount))
            .Where(a => a >= 1)
            .Distinct()
            .ToList();
        if (labeled.Count == 0)
            return lines;

        return lines.Where(l =>
        {
            decimal amt = Math.Abs(l.Amount);
            return !labeled.Any(t => IsListPriceOfTotal(amt, t));
        }).ToList();
    }

    private static bool IsListPriceOfTotal(decimal candidate, decimal total)
    {
        // Amounts below 1 never match. Example: total 49.90 allows a tolerance of max(0.05,
        // 0.0998), so a candidate of 99.80 matches and is dropped by the caller.
        if (candidate < 1 || total < 1)
            return false;
        return Math.Abs(candidate - total * 2m) <= Math.Max(0.05m, total * 0.002m);
    }
}
