/*
 * Finds where a known invoice total sits among positioned PDF text tokens, and turns token rows
 * into invoice line items. BestTotalAmountBounds keeps the merged tokens whose value matches the
 * target amount and collects total-label phrases. It then scores each match by the words on its
 * row and to its left, by nearby currency codes and by alignment with those labels, and returns
 * the padded box of the best match and its page. Extract detects price and amount columns per
 * page, then walks the rows in order. Text-only rows become a pending description for the next
 * priced row, and headers, totals, rate notes and off-currency lines are dropped. The finished
 * list goes through DropTotals, DropVatShadows and Dedup in that order.
 */
using System.Text.RegularExpressions;

namespace DataEngineer.Core;
/// <summary>
/// Fatura üzerindeki *kalem* tablosunu (satır hizmetleri) çıkarır ve sağ alandaki Mal ve Hizmet Toplamı /
/// KDV Dahil / Ödenecek Tutar kutularından fatura toplamının konumunu bulur.
/// </summary>
public static partial class InvoiceLines
{
    /// <summary>
    /// Faturadaki tutar-kutusu etiketlerine göre en uygun tutarı seçer: Mal ve Hizmet Toplama Tutarı,
    /// KDV Dahil Toplam Tutar, Toplam vb. — kalem satırındaki birim fiyat gibi aynı değerdeki başka okumaları
    /// puanla geri plana iter. Birden fazla aday varsa etikete, sütun hizasına ve yanındaki para birimine göre seçer.
    /// </summary>
    public static PdfRect? BestTotalAmountBounds(IReadOnlyList<TextToken> tokens, decimal amount, out int page, AmountPriorityKind? preferKind = null)
    {
        // The page defaults to 1, so both early null returns still hand back a usable page number.
        page = 1;
        // Blank tokens are dropped, and the rest are sorted by page, then Y, then X before
        // merging, so MergeSplitAmountTokens receives them in that order.
        var mergedTokens = MergeSplitAmountTokens(tokens.Where(t => !string.IsNullOrWhiteSpace(t.Text))
            .OrderBy(t => t.Page).ThenBy(t => t.Bounds.Y).ThenBy(t => t.Bounds.X).ToList());
        if (mergedTokens.Count == 0) return null;

        var candidates = new List<TextToken>();
        foreach (var t in mergedTokens)
        {
            // Matching ignores sign and allows 0.005 of drift: for an amount of 1250, both
            // -1250.00 and 1250.004 become candidates.
            if (!TryReadMoneyToken(t, out var n, out _)) continue;
            if (Math.Abs(Math.Abs(n) - Math.Abs(amount)) > 0.005m) continue;
            candidates.Add(t);
        }
        // With no token carrying the amount there is nothing to score, so the method returns null
        // with page still 1.
        if (candidates.Count == 0) return null;

        var labelRows = new List<(double Y, double XMax, double XMin, int Page, int Rank)>();
        // Label search runs over a copy sorted by descending Y, so the windows below are
        // consecutive in that order, not in mergedTokens order.
        var grouped = mergedTokens.OrderBy(t => t.Page).ThenByDescending(t => t.Bounds.Y).ThenBy(t => t.Bounds.X).ToList();

        // Aynı satırda yan yana duran (en çok 6) rakamsız token'lardan oluşan toplam etiketleri.
        for (var i = 0; i < grouped.Count; i++)
        {
            // Each start index tries windows of 1 to 6 tokens, so one label can yield several
            // entries (for example "toplam" and "toplam tutar") with different ranks; the
            // alignment step later keeps only the best bonus.
            for (var len = 1; len <= 6 && i + len <= grouped.Count; len++)
            {
                var chunk = grouped.Skip(i).Take(len).ToList();
                // A window is discarded when its token midlines spread more than 16 units
                // vertically, which keeps labels to a single visual line.
                if (chunk.Max(t => t.Bounds.Y + t.Bounds.Height / 2) - chunk.Min(t => t.Bounds.Y + t.Bounds.Height / 2) > 16) continue;
                // A window containing a money-looking token is a value, not a label.
                if (chunk.Any(t => LooksInvoiceMoney(t.Text))) continue;
                var norm = LedgerColumns.Normalize(string.Join(" ", chunk.Select(t => t.Text)));
                var rank = TotalFocusLabelRank(norm);
                // Düz “Toplam Tutar” etiketinin solunda “Vergiler Dahil” / “Ödenecek” varsa etiket birlikte değerlendirilir.
                if (rank > 0 && IsPlainToplamTutarLabel(norm))
                {
                    // This looks back at most four tokens for one on the same page whose midline
                    // is within 18 of the label. The first such token whose widened phrase
                    // mentions "vergiler dahil" or "odenecek" re-ranks the label: "odenecek toplam
                    // tutar" then falls from the plain-label rank of 50 to 8.
                    for (var bk = Math.Max(0, i - 4); bk < i; bk++)
                    {
                        // Page 0 is treated as page 1 here and in every page comparison below.
                        if ((grouped[bk].Page == 0 ? 1 : grouped[bk].Page) != (chunk[0].Page == 0 ? 1 : chunk[0].Page)) continue;
                        var prevMidY = grouped[bk].Bounds.Y + grouped[bk].Bounds.Height / 2;
                        var labelMidY = chunk[0].Bounds.Y + chunk[0].Bounds.Height / 2;
                        if (Math.Abs(prevMidY - labelMidY) > 18) continue;
                        var wide = LedgerColumns.Normalize(string.Join(" ", grouped.Skip(bk).Take(i + len - bk).Select(t => t.Text)));
                        if (!wide.Contains("vergiler dahil") && !wide.Contains("odenecek")) continue;
                        rank = TotalFocusLabelRank(wide);
                        break;
                    }
                }
                // Labels ranked zero and goods-column headers are not recorded.
                if (rank == 0) continue;
                if (IsGoodsColumnHeader(norm)) continue;
                // Each label keeps its mean midline, right edge, left edge, page and rank for the
                // alignment bonus.
                labelRows.Add((chunk.Average(t => t.Bounds.Y + t.Bounds.Height / 2), chunk.Max(t => t.Bounds.X + t.Bounds.Width),
                    chunk.Min(t => t.Bounds.X), chunk[0].Page == 0 ? 1 : chunk[0].Page, rank));
            }
        }

        // Every candidate gets a finite score, so the first one always beats MinValue and becomes
        // the initial best.
        TextToken? best = null;
        var bestScore = double.MinValue;
        foreach (var candidate in candidates)
        {
            var pg = candidate.Page == 0 ? 1 : candidate.Page;
            var cy = candidate.Bounds.Y + (candidate.Bounds.Height / 2);
            var score = 0.0;
            // The row band is at least 7 units, or 90% of the candidate's height: a 12-unit-high
            // token gives a band of 10.8.
            var yBand = Math.Max(7.0, candidate.Bounds.Height * 0.9);
            // Row words are same-page tokens inside the band, sorted left to right; the candidate
            // itself is included.
            var rowWords = mergedTokens
                .Where(w => (w.Page == 0 ? 1 : w.Page) == pg && Math.Abs(w.Bounds.Y + (w.Bounds.Height / 2) - cy) < yBand)
                .OrderBy(w => w.Bounds.X)
                .ToList();
            var rowNorm = string.Join(" ", rowWords.Select(w => LedgerColumns.Normalize(w.Text)));
            var rowTokens = rowNorm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The left context holds only non-money tokens ending at most 4 units past the
            // candidate's left edge, so it reads as the label in front of the amount.
            var leftCtx = string.Join(" ", rowWords
                .Where(w => w.Bounds.X + w.Bounds.Width <= candidate.Bounds.X + 4)
                .Where(w => !LooksInvoiceMoney(w.Text))
                .Select(w => LedgerColumns.Normalize(w.Text)));

            // Unit-price, quantity or commission wording on the row marks a line-item row and
            // costs 300. The leading space in " qty" and " db" requires a word before them.
            if (rowNorm.Contains("birim") || rowNorm.Contains("unit price") || rowNorm.Contains("unitprice") || rowNorm.Contains("miktar") || rowNorm.Contains("quantity") || rowNorm.Contains(" qty")
                || rowNorm.Contains("commission") || rowNorm.Contains("adet") || rowNorm.Contains(" db"))
                score -= 300;

            // Tek başına “Tutar” / “Amount” etiketi çoğunlukla satır kalemi sütunudur.
            var amountHeaderToken = leftCtx == "tutar" || leftCtx == "tutari" || leftCtx == "amount";
            // The penalty applies only when the whole left context is exactly "tutar", "tutari" or
            // "amount", a bare column header, and the row lacks "vergiler dahil".
            if (amountHeaderToken && !leftCtx.Contains("toplam") && !rowNorm.Contains("vergiler dahil"))
                score -= 420;

            // This wider context uses a band of at least 16 units and is not ordered by X, so it
            // only feeds substring checks.
            var fuzzyNear = mergedTokens.Where(w => (w.Page == 0 ? 1 : w.Page) == pg
                && Math.Abs(w.Bounds.Y + (w.Bounds.Height / 2) - cy) < Math.Max(yBand, 16))
                .Select(w => LedgerColumns.Normalize(w.Text));
            var anyCtx = string.Join(" ", fuzzyNear);
            // A line-item amount row costs 550, unless the same context also looks like a
            // VAT-exclusive base, a plain "toplam tutar" label or a payable amount.
            if (IsLineItemAmountRow(anyCtx) && !IsKdvsizMatrahLabel(anyCtx) && !IsPlainToplamTutarLabel(anyCtx) && !anyCtx.Contains("odenecek"))
                score -= 550;
            // Kalem “Gross Price” / “Net Price” sütunları kutudaki toplamın önüne geçmesin.
            if (rowNorm.Contains("gross price") || rowNorm.Contains("grossprice"))
                score -= 450;
            // Net-price wording costs 400, but "net price" elsewhere on the row is excused when
            // the left label says "total".
            if (leftCtx.Contains("net price") || leftCtx.Contains("gross price") || ((rowNorm.Contains("net price")) && !leftCtx.Contains("total")))
                score -= 400;
            // Tax-base wording costs 200. The item/total chain that follows applies at most one
            // branch: item values lose 600 or 500, while a bare total label gains 400, invoice
            // total 300 and a bare total row 280.
            if (leftCtx.Contains("tax base") || rowNorm.Contains("total tax base"))
                score -= 200;

            // “Item Net Value” / “Item Gross Value” = kalem değeri; düz “Total” / “Toplam” etiketi ise bonus alır.
            if (leftCtx.Contains("item") || leftCtx.Contains("net value") || leftCtx.Contains("net vaiue") || leftCtx.Contains("total item"))
                score -= 600;
            else if (IsBareTotalLeftLabel(leftCtx))
                score += 400;
            else if (leftCtx.Contains("total invoice") || leftCtx.Contains("invoice total"))
                score += 300;
            else if (rowNorm.Contains("total item") || rowNorm.Contains("item net") || rowNorm.Contains("net value") || rowNorm.Contains("net vaiue"))
                score -= 500;
            else if (IsBareTotalFocusRow(rowNorm, rowTokens))
                score += 280;

            // A goods-and-services label on the left is the strongest signal: +900 by default or
            // when ToplamTutar is preferred, +550 for any other preference.
            if ((leftCtx.Contains("mal") && leftCtx.Contains("hizmet")) || (leftCtx.Contains("urun") && leftCtx.Contains("hizmet") && leftCtx.Contains("toplam")))
                score += preferKind is null or AmountPriorityKind.ToplamTutar ? 900 : 550;

            if (IsPlainToplamTutarLabel(leftCtx) || IsPlainToplamTutarLabel(rowNorm))
                score += 350;
            // A VAT-exclusive base label gains 700 only when KdvsizMatrah is preferred, otherwise
            // just 80.
            if (IsKdvsizMatrahLabel(leftCtx) || IsKdvsizMatrahLabel(rowNorm))
                score += preferKind == AmountPriorityKind.KdvsizMatrah ? 700 : 80;
            // Tax-inclusive and payable wording is penalised, so the goods-and-services total
            // outranks "Vergiler Dahil" and "Ödenecek" boxes showing the same figure.
            if (leftCtx.Contains("vergiler dahil") || rowNorm.Contains("vergiler dahil")) score -= 450;
            if (leftCtx.Contains("odenecek") || rowNorm.Contains("odenecek")) score -= 200;
            // Gross-pay labels gain 720, while net-pay and net-received totals lose 900, steering
            // payslip-like documents to the gross figure.
            if (LooksBrutUcretLabel(leftCtx) || LooksBrutUcretLabel(rowNorm))
                score += 720;
            if (LooksNetUcretLabel(leftCtx) || LooksNetUcretLabel(rowNorm) || LooksNetAlinanToplamLabel(leftCtx) || LooksNetAlinanToplamLabel(rowNorm))
                score -= 900;
            // A tax-exclusive label helps (+120) only when the VAT-exclusive base is preferred;
            // otherwise it costs 520.
            if (LooksVergiHaricLabel(leftCtx) || LooksVergiHaricLabel(rowNorm))
                score += preferKind == AmountPriorityKind.KdvsizMatrah ? 120 : -520;
            // This adds 200 for a row carrying the full goods-and-services total wording without a
            // tax qualifier.
            if (rowNorm.Contains("mal") && rowNorm.Contains("hizmet") && rowNorm.Contains("toplam") && !rowNorm.Contains("vergi haric") && !rowNorm.Contains("vergiler dahil"))
                score += 200;
            // A EUR/USD/GBP/CHF code on the same page within 80 units vertically and 55 units of
            // the candidate's left edge adds 120.
            if (mergedTokens.Any(w =>
                {
                    var ok = (w.Page == 0 ? 1 : w.Page) == pg;
                    if (ok)
                    {
                        var cu = NormCurrencyCode(w.Text);
                        ok = cu is "EUR" or "USD" or "GBP" or "CHF";
                    }
                    return ok && Math.Abs(w.Bounds.Y + (w.Bounds.Height / 2) - cy) < 80 && Math.Abs(w.Bounds.X - candidate.Bounds.X) < 55;
                }))
                score += 120;
            // A TRY/TL code within 30 units vertically and 40 units of the candidate's right edge
            // costs 150.
            if (mergedTokens.Any(w =>
                {
                    var tl = (w.Page == 0 ? 1 : w.Page) == pg;
                    if (tl)
                    {
                        var tu = NormCurrencyCode(w.Text);
                        tl = tu is "TRY" or "TL";
                    }
                    return tl
                        && Math.Abs(w.Bounds.Y + (w.Bounds.Height / 2) - cy) < 30
                        && Math.Abs(w.Bounds.X - (candidate.Bounds.X + candidate.Bounds.Width)) < 40;
                }))
                score -= 150;
            // The patterns are case-insensitive, so any candidate text ending in "tl" or "try"
            // loses 200, while one ending in a foreign code or symbol gains 100.
            if (Regex.IsMatch(candidate.Text ?? "", @"(TRY|TL)\s*$", RegexOptions.IgnoreCase))
                score -= 200;
            if (Regex.IsMatch(candidate.Text ?? "", @"(EUR|USD|GBP|CHF|€|\$|£)\s*$", RegexOptions.IgnoreCase))
                score += 100;

            // Sütun farkındalığı: aynı satırda etiketin sağında ya da hemen altında duran tutar, etiketin rank'ına göre bonus alır.
            var alignBonus = 0.0;
            // Only the single best label bonus on the candidate's page counts, and since it starts
            // at 0, negative bonuses never lower the score.
            foreach (var label in labelRows.Where(l => l.Page == pg))
            {
                var dy = Math.Abs(cy - label.Y);
                var dx = candidate.Bounds.X - label.XMin;
                // This is the same-line case: the label is within 18 units vertically and the
                // amount starts no more than 18 units left of the label's right edge. A rank-100
                // label with dy 2 and a 200-unit gap gives 400 − 10 − 6 = 384.
                if (dy <= 18 && candidate.Bounds.X + 8 >= label.XMax - 10)
                {
                    var bonus = label.Rank * 4 - dy * 5 - Math.Max(0, candidate.Bounds.X - label.XMax) * 0.03;
                    alignBonus = Math.Max(alignBonus, bonus);
                }
                else if (dy > 2 && dy < 60 && dx > -40 && dx < 140)
                {
                    // This is the below-the-label case. For rank 100 with dy 20 and dx 10: 500 −
                    // 50 − 0.8 + 50 = 499.2, so a well-ranked label just above can outweigh a
                    // distant same-line label.
                    var bonus = label.Rank * 5 - dy * 2.5 - Math.Abs(dx) * 0.08 + 50;
                    alignBonus = Math.Max(alignBonus, bonus);
                }
            }
            score += alignBonus;

            // A small tie-breaker of 0.02 per unit of Y: a token at Y 700 loses 14 points.
            score -= candidate.Bounds.Y * 0.02;
            // The comparison is strict, so on equal scores the earlier candidate in mergedTokens
            // order wins.
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        best ??= candidates.OrderBy(t => t.Bounds.Y).First();
        // The reported page maps 0 to 1, matching the comparisons above.
        var focusPage = best.Page > 0 ? best.Page : 1;
        page = focusPage;
        var result = PadAmount(best.Bounds);
        var bestCy = best.Bounds.Y + (best.Bounds.Height / 2);
        // The companion currency must be on the same page, within max(8, height) of the amount's
        // midline and start no more than 2 units left of it. The vertically nearest one wins, then
        // the leftmost.
        var companionCurrency = mergedTokens.Where(w => (w.Page == 0 ? 1 : w.Page) == focusPage
            && Math.Abs(w.Bounds.Y + (w.Bounds.Height / 2) - bestCy) < Math.Max(8, best.Bounds.Height)
            && w.Bounds.X >= best.Bounds.X - 2
            && NormCurrencyCode(w.Text) is "EUR" or "USD" or "GBP" or "CHF" or "TRY" or "TL")
            .OrderBy(w => Math.Abs(w.Bounds.Y + (w.Bounds.Height / 2) - bestCy))
            .ThenBy(w => w.Bounds.X)
            .FirstOrDefault();
        // The box is widened to also cover that currency code.
        if (companionCurrency is not null) result = result.Union(PadAmount(companionCurrency.Bounds));
        var maxH = Math.Max(best.Bounds.Height, companionCurrency?.Bounds.Height ?? 0) + 4;
        // If the union grew taller than the taller token plus 6, the height is clamped. With
        // heights 10 and 12, maxH is 16, so a 25-unit-high union is cut to 16, starting 1 unit
        // below the amount's Y.
        if (result.Height > maxH + 2)
            result = new PdfRect { X = result.X, Y = best.Bounds.Y - 1, Width = result.Width, Height = maxH };
        return result;
    }

    /// <summary>“Toplam Tutar / Mal ve Hizmet Toplama Tutarı / Toplam / KDV Dahil Toplam Tutar / Ödenecek Tutar” gibi toplam etiketlerinin öncelik puanı.</summary>
    private static int TotalFocusLabelRank(string norm)
    {
        // Rules are checked in order and the first match wins, so the order sets priorities. For
        // example, "mal ve hizmet toplam" gets 100 even if it also mentions tax-inclusive wording.
        if (string.IsNullOrWhiteSpace(norm)) return 0;
        if (norm.Contains("mal") && norm.Contains("hizmet") && norm.Contains("toplam")) return 100; // “Mal ve Hizmet Toplama Tutarı …”
        if (norm.Contains("urun") && norm.Contains("hizmet") && norm.Contains("toplam")) return 90;
        if (norm.Contains("total invoice") || norm.Contains("invoice total")) return 98;
        if (norm == "total" || norm == "total:" || norm == "toplam" || norm == "toplam:") return 97;
        // Whitespace is optional between words, so "grand total", "grandtotal" and "total amount
        // due" all get 96.
        if (Regex.IsMatch(norm, @"^(grand\s*)?total(\s*(amount|due|payable))?$")) return 96;
        // “Total Item Net Value” = satır kalemlerinin toplamı; yalnızca asıl toplam etiketi yoksa öne çıksın diye düşük rank.
        if (norm.Contains("total item net") || norm.Contains("total item net value") || (norm.Contains("total") && norm.Contains("net value")) || (norm.Contains("total") && norm.Contains("net vaiue"))) return 35;
        // Tax Base / Gross Price / Net Price / Unit Price / Birim Fiyat = satır kalemi sütun etiketleri, fatura toplamı değil.
        if (norm.Contains("tax base") || norm.Contains("gross price") || norm.Contains("net price") || norm.Contains("unit price") || norm.Contains("birim fiyat")) return 0;
        // Tax-inclusive and payable labels return 8 before the VAT-exclusive and plain "toplam
        // tutar" checks run, which is what demotes the widened labels found by the look-back
        // above.
        if (norm.Contains("vergiler dahil") || norm.Contains("odenecek")) return 8;
        if (IsKdvsizMatrahLabel(norm)) return 55;
        // “Vergi Haric Tutar”, “Toplam Vergi Haric” etiketleri
        if (norm.Contains("vergi haric") || norm.Contains("kdv haric")) return 12;
        // A plain "toplam tutar" label gets 50, below bare "total"/"toplam" at 97.
        if (IsPlainToplamTutarLabel(norm)) return 50;
        if (norm.Contains("genel toplam") && !norm.Contains("vergiler dahil")) return 48;
        // "amount due" on its own ranks low, at 15; unmatched text returns 0 and is not a label.
        if (norm.Contains("amount due")) return 15;
        return 0;
    }

    /// <summary>“Total” / “Total:” / “Toplam:” düz toplam satırı; “Total Item Gross Value” gibi satır-alan toplamları sayılmaz.</summary>
    private static bool IsBareTotalFocusRow(string rowCtx, string[] rowWords)
    {
        // Any item, price, gross or tax-base wording anywhere on the row disqualifies it before
        // the total words are checked.
        if (string.IsNullOrWhiteSpace(rowCtx)) return false;
        if (rowCtx.Contains("item") || rowCtx.Contains("net value") || rowCtx.Contains("net vaiue") || rowCtx.Contains("tax base")
            || rowCtx.Contains("gross") || rowCtx.Contains("net price") || rowCtx.Contains("unit price") || rowCtx.Contains("birim"))
            return false;
        var hasTotal = rowWords.Any(w => w == "total" || w == "total:" || w == "toplam" || w == "toplam:");
        var totalInvoice = rowCtx.Contains("total invoice") || rowCtx.Contains("invoice total");
        // The row must contain an exact total word or an invoice-total phrase.
        if (!hasTotal && !totalInvoice) return false;
        // Satırda para, rakam ve toplam sözcükleri dışında en çok bir kelime olabilir.
        var extra = rowWords.Count(w => w is not ("total" or "grand" or "total:" or "toplam" or "amount" or "invoice" or "payable" or "eur" or "usd" or "gbp" or "chf" or "try" or "due" or "tl")
            && !LooksInvoiceMoney(w)
            && !Regex.IsMatch(w, @"^\d"));
        // Words starting with a digit or looking like money don't count as extra words. So "total
        // 1.250,00 eur" qualifies, but "total shipping fee 1.250,00" has two extra words and
        // fails.
        return extra <= 1;
    }

    /// <summary>Tutarın solundaki etiket düz “Total” / “Toplam” / “Grand Total” / “Genel Toplam” mı.</summary>
    private static bool IsBareTotalLeftLabel(string leftLabel)
    {
        // The label is trimmed, then rejected if it mentions item, tax, gross, price or base.
        if (string.IsNullOrWhiteSpace(leftLabel)) return false;
        var t = leftLabel.Trim();
        if (t.Contains("item") || t.Contains("net value") || t.Contains("net vaiue") || t.Contains("tax") || t.Contains("gross") || t.Contains("price") || t.Contains("base")) return false;
        // Only exact bare forms pass: "total", "toplam", optional colons, "grand total" or "genel
        // toplam" with any spacing between the words.
        return t == "total" || t == "total:" || t == "toplam" || t == "toplam:" || Regex.IsMatch(t, @"^(grand\s+)?total$") || Regex.IsMatch(t, @"^(genel\s+)?toplam$");
    }

    public static List<InvoiceLine> Extract(IReadOnlyList<TextToken> tokens, string? preferCurrency = null)
    {
        // Sayfa başına fiyat/tutar sütunları; sütun bulunamayan sayfalar ilk bulunan sütunları kullanır.
        var moneyColumnsByPage = new Dictionary<int, (double? Amount, double? UnitPrice)>();
        (double? Amount, double? UnitPrice) fallbackCols = default;
        // Columns are detected per page. The fallback is the first page, by page number, that has
        // either column, and it is used for pages where detection found nothing.
        foreach (var pg in tokens.GroupBy(t => t.Page == 0 ? 1 : t.Page).OrderBy(x => x.Key))
        {
            var c = DetectLineAmountColumnsOnPage(pg.ToList());
            moneyColumnsByPage[pg.Key] = c;
            if (fallbackCols.Amount is null && fallbackCols.UnitPrice is null
                && (c.UnitPrice is not null || c.Amount is not null))
                fallbackCols = c;
        }
        var result = new List<InvoiceLine>();
        string? pendingDescription = null;
        var pendingPage = 0;
        // Rows are processed in order because descriptions carry forward from text rows to the
        // next priced row.
        foreach (var row in RowsOf(tokens))
        {
            var norm = RowNorm(row);
            // Headers, grand totals and footer noise end any pending description, so it never
            // attaches across them.
            if (IsHeaderRow(norm) || IsGrandTotalRow(norm) || IsProductFooterNoise(norm)) { pendingDescription = null; continue; }
            // ürün verisi olmayan toplam/KDV/kur notu satırları kalem sayılmaz
            if (!LooksProductDataRow(norm) && (SkipTotalLabels.Any(l => norm.Contains(l)) || IsRateOrConversionNoise(norm))) { pendingDescription = null; continue; }
            var rowPage = row.Count > 0 && row[0].Page != 0 ? row[0].Page : 1;
            // A page's own columns are used only if at least one was found there.
            var lineCols = moneyColumnsByPage.TryGetValue(rowPage, out var cols) && (cols.Amount is not null || cols.UnitPrice is not null)
                ? cols : fallbackCols;
            // A row with no product money, or with a quantity/unit line below it, is not emitted;
            // if its text has at least 3 characters and is not junk, it becomes the pending
            // description.
            if (ProductMoneyTokens(row).Count == 0 || QtyUnitOnPageBelow(row, tokens)) // ürün/model + alt satırda "p N Qty <birim>"
            {
                var d = DescriptionOf(row);
                if (d.Length >= 3 && !IsJunk(d)) { pendingDescription = d; pendingPage = rowPage; }
                continue;
            }
            // A product data row's own description replaces any pending one.
            if (LooksProductDataRow(norm))
            {
                var rowDesc = DescriptionOf(row);
                if (rowDesc.Length >= 3 && !IsJunk(rowDesc)) { pendingDescription = rowDesc; pendingPage = rowPage; }
            }
            // A pending description is passed on only when it came from the same page as this row.
            var line = FromProductRow(row, preferCurrency, lineCols, pendingPage == rowPage ? pendingDescription : null);
            // Unit-price lines under 500 are skipped before the pending description is cleared, so
            // that description can still attach to the next row.
            if (line is { IsUnitPrice: true, Amount: < 500m }) continue;
            pendingDescription = null;
            if (line is null) continue;
            // fatura dili (ör. EUR/TRY) dışındaki para iz: bilgi amaçlı — kalem tutarı olmamalı
            var pc = NormCurrency(preferCurrency);
            var lc = NormCurrency(line.Currency);
            // A line is dropped only when both the preferred and the line currency are foreign and
            // they differ.
            if (IsForeign(pc) && IsForeign(lc) && lc != pc) continue;
            // “Oran (Rate) / Kur / Exchange / 1:” dönüşüm notu satırları kalem sayılmaz.
            if (IsRateOrConversionNoise(LedgerColumns.Normalize(line.Description))) continue;
            result.Add(line);
        }
        // Totals are removed first, then VAT shadow lines, then duplicates.
        return Dedup(DropVatShadows(DropTotals(result)));
    }

    /// <summary>Fiyat/Tutar sütunlarının konumu: bu sütunların bulunduğu ilk sayfadan alınır.</summary>
    private static (double? Amount, double? UnitPrice) DetectLineAmountColumns(IReadOnlyList<TextToken> tokens)
    {
        // Pages are tried in page-number order, and the first page where either column is found
        // supplies the result; if none is found, both are null.
        foreach (var pg in tokens.GroupBy(t => t.Page == 0 ? 1 : t.Page).OrderBy(x => x.Key))
        {
            var cols = DetectLineAmountColumnsOnPage(pg.ToList());
            if (cols.UnitPrice is null && cols.Amount is null) continue;
            return cols;
        }
        return default;
    }
}
