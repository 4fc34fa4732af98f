/*
 * Classifies normalized invoice row text as grand-total, header or product rows, and prunes
 * extracted invoice lines of trailing totals, VAT shadow rows and duplicates. IsGrandTotalRow
 * first repairs OCR misreads through NormalizeTotalOcr, then runs its checks in a fixed order, so
 * an early rejection wins over any later match. The list filters compare InvoiceLine amounts
 * through Near with fixed or proportional tolerances, and use page numbers and bounds to decide
 * which rows sit together. ShortDescriptionKey and AddTotalFromAmount are small helpers for keying
 * descriptions and collecting distinct positive totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

public static partial class InvoiceLines
{
    private static bool IsGrandTotalRow(string norm)
    {
        if (string.IsNullOrWhiteSpace(norm))
        {
            return false;
        }

        // Every later check, including the SkipTotalLabels lambda, sees the repaired text, so
        // "totz" is tested as "total".
        norm = NormalizeTotalOcr(norm);

        // Headers like "Miktar birim fiyat KDV oranı" are not totals (KDV oranı contains "oranı").
        if (norm.Contains("miktar") && (norm.Contains("fiyat") || norm.Contains("birim")) &&
            (norm.Contains("kdv") || norm.Contains("oran")) &&
            !norm.Contains("odenecek") && !norm.Contains("vergiler dahil"))
        {
            return false;
        }

        // Single product rows often contain "çay" + TRY + money — not "Toplam TRY …".
        if (LooksProductDataRow(norm) && !LooksOcrTotalLabel(norm))
        {
            return false;
        }

        // A primary label is exempt from SkipTotalLabels, and it is also the final answer when no
        // later rule accepts the row.
        bool primary = IsPrimaryTotalLabel(norm);
        if (!primary && SkipTotalLabels.Any(l => norm.Contains(l)))
        {
            return false;
        }

        if (norm.Contains("kdv matrah") && !IsKdvsizMatrahLabel(norm))
        {
            return false;
        }

        if (IsKdvsizMatrahLabel(norm))
        {
            return true;
        }

        if (IsGoodsColumnHeader(norm))
        {
            return false;
        }

        if (LooksOcrTotalLabel(norm))
        {
            return true;
        }

        // Bare "toplam" is left out of this substring test so that it only counts when it is the
        // whole label, as the exact match further down requires.
        if (GrandTotalLabels.Any(l => l != "toplam" && norm.Contains(l)))
        {
            return true;
        }

        // The 48-character limit keeps component labels from accepting long descriptive rows that
        // merely mention them.
        if (ComponentTotalLabels.Any(l => norm.Contains(l)) && norm.Length < 48)
        {
            return true;
        }

        if (norm.Contains("mal") && norm.Contains("hizmet") && norm.Contains("toplam") ||
            norm.Contains("urun") && norm.Contains("hizmet") && norm.Contains("toplam"))
        {
            return true;
        }

        if (Regex.IsMatch(norm, @"^(genel\s*)?toplam(\s*tutar)?$") || norm is "total" or "toplam")
        {
            return true;
        }

        // Do NOT treat bare "offer total" as document total.
        if (norm.Contains("total item net") || (norm.Contains("total") && (norm.Contains("net value") || norm.Contains("net vaiue"))))
        {
            return true;
        }

        if (Regex.IsMatch(norm, @"^(grand\s*)?total(\s|:|$)") ||
            Regex.IsMatch(norm, @"^(grand\s*)?total(\s+(due|amount|payable|incl|excl|eur|usd|gbp|chf|try|tl)\b)"))
        {
            return true;
        }

        if (Regex.IsMatch(norm, @"^(grand\s*)?total(\s*(due|amount|payable|incl|excl))?$") ||
            norm is "amount due" or "balance due" or "total due" or "invoice total" or
                "gesamtsumme" or "rechnungsbetrag" or "montant total")
        {
            return true;
        }

        // Reached only when no rule matched; a row that passed the primary test is still a total,
        // anything else is not.
        return primary;
    }

    /// <summary>Fix common OCR misreads on invoice total labels (totz→total, etc.).</summary>
    private static string NormalizeTotalOcr(string norm)
    {
        if (string.IsNullOrWhiteSpace(norm))
        {
            return norm;
        }

        // Brackets become spaces first so "total[:]" reads as "total", and the final pass
        // collapses the extra whitespace.
        return Regex.Replace(
            Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(
                                Regex.Replace(
                                    norm.Replace("[:]", " ").Replace("[", " ").Replace("]", " "),
                                    @"\btotz\b", "total"),
                                @"\btotai\b", "total"),
                            @"\btota1\b", "total"),
                        @"\btotat\b", "total"),
                    @"\btotl\b", "total"),
                @"\btotai:\b", "total"),
            @"\s+", " ").Trim();
    }

    private static bool LooksOcrTotalLabel(string norm)
    {
        string n = NormalizeTotalOcr(norm);
        // Both words may appear anywhere, so "total item net value" and similar merged labels
        // qualify.
        if (n.Contains("item") && n.Contains("net"))
        {
            return true;
        }

        // "Total TRY …" column header on a dissected line.
        if (Regex.IsMatch(n, @"^(grand\s+)?total(\s|:|$)"))
        {
            return true;
        }

        if (n is "total" or "total:" or "toplam" or "toplam:")
        {
            return true;
        }

        // Merged block: "Total 7.487,47 TRY 7.243,45 TRY" or "Total 17.120 TRY 17.120,00"
        if (Regex.IsMatch(n, @"^(grand\s+)?total(\s+\d+[.,]\d{3}([.,]\d{2})?|\s+\d+([.,]\d{2})?)+"))
        {
            return true;
        }

        return false;
    }

    private static bool LooksProductDataRow(string norm)
    {
        if (string.IsNullOrWhiteSpace(norm))
        {
            return false;
        }

        // A number followed by a unit, e.g. "12 adet" or "3,5 kg", marks a quantity column, which
        // a totals row lacks.
        if (Regex.IsMatch(norm, @"\b\d+([.,]\d+)?\s*(adet|ad\.|kg|lt|ton|m2|m3|paket|kutu|saat|gun|pcs?|ea|box|pack|hrs?|hours?|mt)\b"))
        {
            return true;
        }

        // The surrounding spaces require these words mid-line, so a row that starts with a column
        // word is not matched here.
        if (norm.Contains(" birim fiyat") || norm.Contains(" miktar ") || norm.Contains(" quantity ") ||
            norm.Contains(" unit price"))
        {
            return true;
        }

        // Long rows naming a service are treated as products unless they also carry a payable or
        // grand-total word.
        if (norm.Length > 55 && (norm.Contains("bedeli") || norm.Contains("hizmet")) &&
            !norm.Contains("toplam") && !norm.Contains("odenecek") && !norm.Contains("vergiler dahil"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the withholding exclusion applies only to the
    /// plain toplam-tutar check, not to the other labels.
    /// </summary>
    private static bool IsPrimaryTotalLabel(string norm) =>
        norm.Contains("mal") && norm.Contains("hizmet") && norm.Contains("toplam") ||
        norm.Contains("urun") && norm.Contains("hizmet") && norm.Contains("toplam") ||
        norm.Contains("brut ucret") || norm.Contains("brut tutar") ||
        IsKdvsizMatrahLabel(norm) ||
        norm.Contains("odenecek") || norm.Contains("vergiler dahil") || norm.Contains("genel toplam") ||
        IsPlainToplamTutarLabel(norm) && !IsWithholdingNoise(norm);

    /// <summary>
    /// Counts distinct HeaderLabels entries present, so one label repeated twice does not make a
    /// header.
    /// </summary>
    private static bool IsHeaderRow(string norm) =>
        HeaderLabels.Count(h => norm.Contains(h)) >= 2;

    private static List<InvoiceLine> DropTotals(List<InvoiceLine> lines)
    {
        // With fewer than two lines there is no item set to compare against, so the same list is
        // returned.
        if (lines.Count < 2)
        {
            return lines;
        }

        List<InvoiceLine> items = lines.Take(lines.Count - 1).ToList();
        decimal itemSum = items.Sum(l => l.Amount);
        decimal gross = lines[^1].Amount;
        // The last line is dropped as a total when the others add up to it, e.g. 100.00 + 50.02 =
        // 150.02 against a last line of 150.00 differs by 0.02, within 0.05.
        return Near(itemSum, gross, 0.05m) ? items : lines;
    }

    private static List<InvoiceLine> DropVatShadows(List<InvoiceLine> lines) =>
        lines.Where(line =>
        {
            string norm = LedgerColumns.Normalize(line.Description);
            // A line that carries its own VAT is never a shadow.
            if (line.Vat > 0m)
            {
                return true;
            }

            // Keep HR polni/stopaj, SL davčna/povračilo, HU elvonás — not KDV shadows.
            if (IsWithholdingNoise(norm) || norm.Contains("stopaj") || norm.Contains("tevkifat"))
            {
                return true;
            }

            return !lines.Any(other =>
            {
                if (ReferenceEquals(other, line))
                {
                    return false;
                }

                if (IsWithholdingNoise(LedgerColumns.Normalize(other.Description)))
                {
                    return false;
                }

                // Page 0 is read as page 1 so unpaged lines compare with first-page lines.
                int page = line.Page == 0 ? 1 : line.Page;
                int otherPage = other.Page == 0 ? 1 : other.Page;
                if (page != otherPage)
                {
                    return false;
                }

                double rowDelta = Math.Abs(
                    line.Bounds.Y + line.Bounds.Height / 2d -
                    (other.Bounds.Y + other.Bounds.Height / 2d));
                // Rows whose vertical centers differ by more than 18 units are on different visual
                // rows.
                if (rowDelta > 18)
                {
                    return false;
                }

                // Same visual row only: HR 662.86 × 20% = DV 132.57 beside 550 row.
                return VatRates.Any(rate => Near(other.Amount * rate, line.Amount,
                    Math.Max(0.05m, other.Amount * 0.004m)));
            });
        }).ToList();

    private static List<InvoiceLine> Dedup(List<InvoiceLine> lines)
    {
        List<InvoiceLine> result = [];
        // The output follows this order (highest Y first, then page), not the input order, and the
        // first line of each matching group is kept.
        foreach (InvoiceLine line in lines.OrderByDescending(l => l.Bounds.Y).ThenBy(l => l.Page))
        {
            bool dup = result.Any(x => Near(x.Amount, line.Amount, 0.05m) && Overlap(x.Bounds, line.Bounds) && x.Page == line.Page);
            if (!dup)
            {
                result.Add(line);
            }
        }

        return result;
    }

    private static bool Overlap(PdfRect a, PdfRect b) =>
        a.Intersects(b) && Math.Abs(a.Y - b.Y) < Math.Max(a.Height, b.Height);

    private static bool Near(decimal a, decimal b, decimal tol) => Math.Abs(a - b) <= tol;

    private static void AddTotalFromAmount(decimal? v, List<decimal> list)
    {
        // Null, zero, negative and near-zero amounts up to 0.001 are ignored.
        if (!v.HasValue || v.Value <= 0.001m)
        {
            return;
        }

        // Values within 0.000001 of one already collected count as duplicates, so the list holds
        // each total once.
        if (list.Any(x => Math.Abs(x - v.Value) < 0.000001m))
        {
            return;
        }

        list.Add(v.Value);
    }

    internal static bool IsGoodsServiceLine(InvoiceLine t)
    {
        string d = LedgerColumns.Normalize(t.Description);
        return d.Contains("mal") && d.Contains("hizmet") || d.Contains("urun") && d.Contains("hizmet");
    }

    internal static decimal LineAmount(InvoiceLine l) => l.Amount;

    internal static decimal ItemAmount(InvoiceLine l) => l.Amount;

    internal static string ShortDescriptionKey(string desc)
    {
        string n = LedgerColumns.Normalize(desc);
        // Currency codes are removed so "500 TL" and "500 EUR" descriptions share a key.
        n = Regex.Replace(n, @"\b(tl|try|eur|usd|gbp|chf)\b", " ");
        n = Regex.Replace(n, @"\s+", " ").Trim();
        // Keys are capped at 36 characters, so descriptions differing only after that point share
        // a key.
        return n.Length <= 36 ? n : n[..36];
    }
}
