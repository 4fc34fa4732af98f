/*
 * Picks invoice amounts from labelled total lines and positioned text tokens, renders PDF pages
 * through Windows.Data.Pdf, and turns Word files into plain PDFs. The InvoiceLines part matches
 * normalized Turkish and English labels: gross fee, VAT-exclusive base, plain and grand totals,
 * and line-item rows. It chooses among candidate totals by currency, label rank and amount, and
 * Pick wraps the chosen amount with its TL value and a focus box and page. WindowsPdfRenderer
 * keeps one lazily loaded document per full path until Release is called. WordPdfConverter reads
 * paragraphs and table rows, lays them out on A4 pages with PdfPig, and writes the result beside
 * the source file.
 */
using FuzzySharp;
using Microsoft.Win32;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingRectangle = System.Drawing.Rectangle;
using ImagingFormat = System.Drawing.Imaging.ImageFormat;
using PdfDocument = PdfSharpCore.Pdf.PdfDocument;
using PdfPage = PdfSharpCore.Pdf.PdfPage;
using WindowsBitmap = System.Drawing.Bitmap;
using WindowsColor = System.Drawing.Color;
using WindowsFont = System.Drawing.Font;
using WindowsFontStyle = System.Drawing.FontStyle;
using WindowsGraphics = System.Drawing.Graphics;
using WindowsImagingFormat = System.Drawing.Imaging.ImageFormat;

namespace DataEngineer.Core;

public static partial class InvoiceLines
{
    /// <summary>
    /// Keeps the totals whose normalized label reads as a gross fee ("brut" with "ucret", "tutar"
    /// or "bedel", or a BrutUcretLabels entry), after dropping withholding and registration lines.
    /// It returns null when none remain. Otherwise it returns the largest amount whose currency
    /// fits docCur. If no currency fits, PickAmountForDocCurrency chooses from this pool and the
    /// full totals list.
    /// </summary>
    private static InvoiceLine FindBrutUcretTotal(IReadOnlyList<InvoiceLine> totals, string docCur)
    {
        var primary = totals.Where(t =>
            {
                var n = LedgerColumns.Normalize(t.Description);
                if (IsWithholdingNoise(n) || IsRegistrationTotal(n)) return false;
                if (BrutUcretLabels.Any(k => n.Contains(k))) return true;
                return n.Contains("brut") && (n.Contains("ucret") || n.Contains("tutar") || n.Contains("bedel"));
            })
            .ToList();
        if (primary.Count == 0)
        {
            return null;
        }
        // Currency fit: for a foreign-currency document a line is accepted when it has no
        // currency, a foreign one, or the document's own code; otherwise it needs no currency,
        // TRY/TL, or a code IsForeign rejects.
        var sameCurrency = primary.Where(t =>
            {
                var cur = NormCurrency(t.Currency);
                if (IsForeign(docCur))
                {
                    return cur.Length == 0 || IsForeign(cur) || cur == NormCurrency(docCur);
                }
                return cur.Length == 0 || cur is "TRY" or "TL" || !IsForeign(cur);
            })
            .OrderByDescending(t => t.Amount)
            .FirstOrDefault();
        return sameCurrency ?? PickAmountForDocCurrency(primary, totals, docCur);
    }

    /// <summary>
    /// Same label test as the FindBrutUcretTotal filter, but without the withholding and
    /// registration exclusions, so callers must apply those themselves.
    /// </summary>
    private static bool LooksBrutUcretLabel(string norm)
    {
        return BrutUcretLabels.Any(k => norm.Contains(k)) ||
               norm.Contains("brut") && (norm.Contains("ucret") || norm.Contains("tutar") || norm.Contains("bedel"));
    }

    private static bool LooksNetUcretLabel(string norm) =>
        norm.Contains("net ucret") || norm.Contains("net alinan") || norm.Contains("net tahsil");

    /// <summary>
    /// A "net alinan" or "net tahsil" label also counts as a total when it is shorter than 24
    /// characters, so a bare label with no "toplam" word still qualifies.
    /// </summary>
    private static bool LooksNetAlinanToplamLabel(string norm) =>
        (norm.Contains("net alinan") || norm.Contains("net tahsil")) &&
        (norm.Contains("toplam") || norm.Length < 24);

    /// <summary>Brüt ücret, aynı sayfadaki daha büyük bir tutarın %80'ine eşitse (%20 vergi kesintili) o brüt tutarına düzelt.</summary>
    private static InvoiceLine RepairBrutUcretIfNetPaired(
        InvoiceLine brut,
        IReadOnlyList<TextToken> tokens)
    {
        // Amounts under 10, a null line or an empty token list return the input unchanged.
        if (brut == null || brut.Amount < 10 || tokens.Count == 0)
        {
            return brut;
        }

        // Page 0 is treated as page 1 here and for every token, so unpaged tokens compare with
        // page 1.
        var pg = brut.Page == 0 ? 1 : brut.Page;
        var refX = brut.Bounds?.X ?? 0;
        // XDist is the horizontal distance from the gross line's left edge; a gross line without
        // bounds measures from 0.
        var candidates = new List<(decimal Amount, PdfRect Bounds, double XDist)>();
        foreach (var t in tokens)
        {
            if ((t.Page == 0 ? 1 : t.Page) != pg)
            {
                continue;
            }
            if (!TryReadMoneyToken(t, out var amt, out var tokCur))
            {
                continue;
            }
            amt = Math.Abs(amt);
            // Only amounts more than 5% above the current gross are considered, which keeps the
            // gross figure itself and near-duplicates out.
            if (amt <= brut.Amount * 1.05m)
            {
                continue;
            }
            // Worked case: brut 800 and token 1000. 1000 is above 840, and 1000 × 0.8 = 800 falls
            // within max(0.05, 1000 × 0.002 = 2) of 800, so 1000 becomes a candidate.
            if (!Near(brut.Amount, amt * 0.8m, Math.Max(0.05m, amt * 0.002m)))
            {
                continue;
            }
            candidates.Add((amt, PadAmount(t.Bounds), Math.Abs(t.Bounds.X - refX)));
        }

        if (candidates.Count == 0)
        {
            return brut;
        }

        // The token nearest in column wins; when two are equally near, the larger amount wins.
        var best = candidates
            .OrderBy(c => c.XDist)
            .ThenByDescending(c => c.Amount)
            .First();

        // A new line replaces the input. The old description is kept only if it already reads as a
        // gross label, a missing currency defaults to TRY, and the bounds come from the padded
        // token.
        return new InvoiceLine
        {
            Amount = best.Amount,
            Description = LooksBrutUcretLabel(LedgerColumns.Normalize(brut.Description))
                ? brut.Description
                : "Brüt ücret",
            Currency = string.IsNullOrWhiteSpace(brut.Currency) ? "TRY" : brut.Currency,
            Page = pg,
            Bounds = best.Bounds,
            IsTotal = true
        };
    }

    private static InvoiceLine FindKdvsizMatrahTotal(IReadOnlyList<InvoiceLine> totals, string docCur)
    {
        var pool = totals.Where(t =>
            {
                // Apostrophes are stripped so spellings such as "kdv'siz" match the "kdvsiz" tests
                // and the stripped KdvsizMatrahLabels entries.
                var n = LedgerColumns.Normalize(t.Description).Replace("'", "").Replace("'", "");
                if (IsRegistrationTotal(n) || IsWithholdingNoise(n)) return false;
                // A bare "kdv matrah" label is rejected unless it also says "kdvsiz", "kdv siz" or
                // "haric".
                if (n.Contains("kdv matrah") && !n.Contains("kdvsiz") && !n.Contains("kdv siz") && !n.Contains("haric")) return false;
                if (KdvsizMatrahLabels.Any(k => n.Contains(k.Replace("'", "")))) return true;
                // "vergi haric" or "kdv haric" labels pass unless they also say "dahil".
                if (n.Contains("vergi haric") || n.Contains("kdv haric"))
                {
                    return !n.Contains("dahil");
                }
                // The fallback needs a VAT-free word and either "matrah" or "tutar"; && binds
                // tighter than ||, so "vergi" and "haric" count together as one alternative.
                return (n.Contains("kdvsiz") || n.Contains("kdv siz") || n.Contains("vergi") && n.Contains("haric")) &&
                       (n.Contains("matrah") || n.Contains("tutar"));
            })
            .ToList();

        // PickAmountForDocCurrency receives the filtered pool and all totals; an empty pool is
        // handed on as is.
        return PickAmountForDocCurrency(pool, totals, docCur);
    }

    private static bool IsKdvsizMatrahLabel(string norm)
    {
        // A null label is treated as empty, and apostrophes are removed as in
        // FindKdvsizMatrahTotal.
        var n = (norm ?? "").Replace("'", "").Replace("'", "");
        // "dahil" vetoes first, so a label mentioning both included and excluded tax is never a
        // VAT-free base.
        if (n.Contains("dahil"))
        {
            return false;
        }
        if ((n.Contains("kdvsiz") || n.Contains("kdv siz")) && n.Contains("matrah"))
        {
            return true;
        }
        return n.Contains("kdv haric matrah") || n.Contains("vergi haric matrah");
    }

    private static bool LooksVergiHaricLabel(string norm)
    {
        // Normalizes its input itself, unlike the other label helpers, which expect an already
        // normalized string.
        var n = LedgerColumns.Normalize(norm ?? "");
        // Labels with "matrah" are left to IsKdvsizMatrahLabel, which keeps the two tests from
        // overlapping.
        if (n.Contains("dahil") || n.Contains("matrah"))
        {
            return false;
        }
        return n.Contains("vergi haric") || n.Contains("vergiler haric") || n.Contains("kdv haric");
    }

    private static bool LooksLikeEFatura(IReadOnlyList<TextToken> tokens)
    {
        // False for a null or empty token list.
        if (tokens == null || tokens.Count == 0) return false;
        foreach (var t in tokens)
        {
            var n = LedgerColumns.Normalize(t.Text);
            if (n.Contains("e-fatura") || n.Contains("efatura") || n.Contains("ettn"))
            {
                return true;
            }
        }

        // The first 60 tokens are joined with spaces so a mark split across tokens ("e" "fatura")
        // is caught as "e fatura", a form the per-token loop does not test.
        var stackNorm = LedgerColumns.Normalize(string.Join(" ",
            tokens.Take(Math.Min(60, tokens.Count)).Select(t => t.Text)));
        return stackNorm.Contains("e-fatura") || stackNorm.Contains("e fatura") ||
               stackNorm.Contains("efatura");
    }

    /// <summary>Altbilgi blokları: satır tablosu değil.</summary>
    private static bool IsFooterAmountLabel(string norm)
    {
        if (string.IsNullOrWhiteSpace(norm)) return false;
        // "mal", "hizmet" and "toplam" must all appear, because && binds tighter than ||; the same
        // holds for the "urun" group.
        return IsPlainToplamTutarLabel(norm) || IsKdvsizMatrahLabel(norm) ||
               LooksVergiHaricLabel(norm) ||
               norm.Contains("vergiler dahil") || norm.Contains("odenecek") ||
               norm.Contains("mal") && norm.Contains("hizmet") && norm.Contains("toplam") ||
               norm.Contains("urun") && norm.Contains("hizmet") && norm.Contains("toplam") ||
               norm.Contains("kdv matrah");
    }

    private static bool MoneyLooksLikeLineItem(TextToken money, List<TextToken> pageWords)
    {
        // The row is built from words on the same page whose vertical centre lies within 16 units
        // of the money token's centre.
        var pg = money.Page == 0 ? 1 : money.Page;
        var cy = money.Bounds.Y + money.Bounds.Height / 2d;
        var rowNorm = LedgerColumns.Normalize(string.Join(" ",
            pageWords.Where(w => (w.Page == 0 ? 1 : w.Page) == pg)
                .Where(w => Math.Abs(w.Bounds.Y + w.Bounds.Height / 2d - cy) < 16)
                .Select(w => w.Text)));

        // Footer and total labels are checked first, so a row that carries both a total label and
        // a quantity word is not a line item.
        if (IsFooterAmountLabel(rowNorm) || IsPlainToplamTutarLabel(rowNorm) ||
            rowNorm.Contains("vergiler dahil"))
        {
            return false;
        }

        // The last test is ("adet" and not "toplam"), because && binds tighter than ||.
        return IsLineItemAmountRow(rowNorm) || rowNorm.Contains("miktar") || rowNorm.Contains("birim fiyat") ||
               rowNorm.Contains("unit price") || rowNorm.Contains("adet") && !rowNorm.Contains("toplam");
    }

    private static bool IsPlainToplamTutarLabel(string norm)
    {
        var n = norm ?? "";
        // Payable, collected, tax-inclusive and base labels are excluded, so only plain "toplam
        // tutar" or "genel toplam" remains.
        if (n.Contains("vergiler dahil") || n.Contains("odenecek") || n.Contains("tahsil") ||
            n.Contains("matrah") || IsKdvsizMatrahLabel(n) || LooksVergiHaricLabel(n))
        {
            return false;
        }
        return n.Contains("toplam tutar") || n.Contains("genel toplam");
    }

    private static bool IsGoodsDescription(string norm)
    {
        // "toplam" is required in every case, together with one of the goods-and-services
        // phrasings or "net satis".
        return norm.Contains("toplam") &&
               (norm.Contains("mal") && norm.Contains("hizmet") ||
                norm.Contains("urun") && norm.Contains("hizmet") ||
                norm.Contains("goods and services") ||
                norm.Contains("net satis"));
    }

    /// <summary>
    /// Finds a plain total: goods totals, registration and rate or conversion noise are excluded,
    /// and so is any label about tax, base, payable or collected amounts. It returns null when no
    /// line is left.
    /// </summary>
    private static InvoiceLine BareTotal(IReadOnlyList<InvoiceLine> totals, string docCur)
    {
        var pool = totals.Where(t =>
            {
                var desc = NormalizeTotalOcr(LedgerColumns.Normalize(t.Description));
                if (IsGoodsDescription(desc) || IsRegistrationTotal(desc) || IsRateOrConversionNoise(desc)) return false;
                if (desc.Contains("odenecek") || desc.Contains("vergiler dahil") || desc.Contains("tahsil") ||
                    desc.Contains("kdv") || desc.Contains("matrah") || desc.Contains("vergi haric") || desc.Contains("kdv haric")) return false;
                if (desc.Contains("tax base") || desc.Contains("matrah")) return false;
                // The regexes are anchored at the start, so "genel toplam tutar", "toplam", "grand
                // total" and "total" qualify only as leading words of the label.
                return Regex.IsMatch(desc, @"^(genel\s*)?toplam(\s*tutar)?(\b|$)") ||
                       Regex.IsMatch(desc, @"^(grand\s*)?total(\b|$)") ||
                       LooksOcrTotalLabel(desc) ||
                       desc.Contains("total item net") || desc.Contains("total invoice") ||
                       desc.Contains("total") && (desc.Contains("net value") || desc.Contains("net vaiue")) ||
                       desc is "total" or "total:";
            })
            .ToList();

        if (pool.Count == 0)
        {
            return null;
        }

        // Lines with OCR-like total labels are rebuilt as "Total" lines. The amount, page and
        // bounds are kept, and the currency is corrected.
        pool = pool.Select(t =>
        {
            if (!LooksOcrTotalLabel(NormalizeTotalOcr(LedgerColumns.Normalize(t.Description))))
            {
                return t;
            }
            var cur = NormCurrency(t.Currency);
            // Reads as "no currency" or ("TRY/TL" on a foreign-currency document), because &&
            // binds tighter than ||. In either case the document currency is used, unless that
            // normalizes to empty.
            if (cur.Length == 0 || cur is "TRY" or "TL" && IsForeign(docCur))
            {
                cur = NormCurrency(docCur);
            }
            return new InvoiceLine
            {
                Amount = t.Amount,
                Description = "Total",
                Currency = cur.Length > 0 ? cur : t.Currency,
                Page = t.Page,
                Bounds = t.Bounds,
                IsTotal = true
            };
        }).ToList();

        // When PreferCurrency finds a line, only lines within 0.05 of its amount stay in play.
        var preferred = PreferCurrency(pool, docCur);
        if (preferred != null)
        {
            // Ranking: "total invoice"/"invoice total" 4, a bare "total" 3, other labels 2,
            // item-net or net-value labels 1. Ties go to the line in the document currency.
            // Example: "Total invoice" 1180 beats "Total" 1180.
            return pool
                .Where(t => Near(t.Amount, preferred.Amount, 0.05m))
                .OrderByDescending(t =>
                {
                    var d = LedgerColumns.Normalize(t.Description);
                    if (d.Contains("total invoice") || d.Contains("invoice total"))
                    {
                        return 4;
                    }
                    if (d == "total" || d == "total:" || Regex.IsMatch(d, @"^total(\s|:|$)"))
                    {
                        return 3;
                    }
                    if (d.Contains("total item net") || d.Contains("net value") || d.Contains("net vaiue"))
                    {
                        return 1;
                    }
                    return 2;
                })
                .ThenByDescending(t => NormCurrency(t.Currency) == NormCurrency(docCur) ? 1 : 0)
                .First();
        }

        // Without a preferred line, the same label ranking applies across the whole pool, and the
        // larger amount breaks ties.
        return pool
            .OrderByDescending(t =>
            {
                var d = LedgerColumns.Normalize(t.Description);
                if (d.Contains("total invoice") || d.Contains("invoice total"))
                {
                    return 4;
                }
                if (d == "total" || d == "total:" || Regex.IsMatch(d, @"^total(\s|:|$)"))
                {
                    return 3;
                }
                if (d.Contains("total item net") || d.Contains("net value") || d.Contains("net vaiue"))
                {
                    return 1;
                }
                return 2;
            })
            .ThenByDescending(t => t.Amount)
            .FirstOrDefault();
    }

    private static InvoiceAmountPick PreferTotalFocus(
        List<InvoiceLine> picked,
        IReadOnlyList<InvoiceLine> totals,
        decimal fx,
        bool exact,
        bool useGross = false)
    {
        // useGross sums each line's Gross; otherwise the file's Sum helper adds the picked lines.
        var itemsSum = useGross
            ? picked.Sum(l => l.Gross)
            : Sum(picked);
        // A total within 0.02 of the item sum confirms it, and the total wins in PreferOrder
        // order. Example: items 50 and 70 give 120, so a total of 120.01 is chosen.
        var matchingTotal = PreferOrder(totals)
            .FirstOrDefault(t => Near(t.Amount, itemsSum, 0.02m));
        if (matchingTotal != null)
        {
            // A confirmed total is returned with an empty line list, usedTotal set, and the
            // total's own bounds and page as focus.
            return Pick(matchingTotal.Amount, fx, new List<InvoiceLine>(), usedTotal: true,
                exact: exact, matchingTotal.Bounds, matchingTotal.Page, null, null);
        }

        // Without a matching total the item sum stands, focused on the first picked line's page,
        // or page 1 when nothing was picked.
        var focusPage = picked.FirstOrDefault()?.Page ?? 1;
        return Pick(itemsSum, fx, picked, usedTotal: false, exact: exact, null, focusPage, null, null);
    }

    private static InvoiceAmountPick Pick(
        decimal original,
        decimal factor,
        List<InvoiceLine> lines,
        bool usedTotal,
        bool exact,
        PdfRect focus = null,
        int focusPage = 0,
        IReadOnlyList<TextToken> tokens = null,
        AmountPriorityKind? usedKind = null)
    {
        // Page precedence: an explicit focusPage above 0, then the first line with a page above 0,
        // then 1.
        var page = focusPage > 0
            ? focusPage
            : lines.FirstOrDefault(l => l.Page > 0)?.Page ?? 1;
        // An explicit focus box wins over the union of the lines; with no lines and no focus the
        // box stays null.
        var b = focus ?? (lines.Count > 0 ? Union(lines) : null);
        // Only picks that used a total and came with tokens are refined. A box narrower than 1 is
        // ignored, and its page is taken only when it is above 0.
        if (usedTotal && tokens != null && tokens.Count > 0)
        {
            var refined = BestTotalAmountBounds(tokens, original, out var refinedPage, usedKind);
            if (refined != null && refined.Width >= 1)
            {
                b = refined;
                if (refinedPage > 0) page = refinedPage;
            }
        }

        // AmountTl is derived from the original amount and the factor by ToTl, and NotVerified is
        // always the opposite of Exact.
        return new InvoiceAmountPick
        {
            Amount = original,
            AmountTl = ToTl(original, factor),
            Lines = lines,
            UsedTotal = usedTotal,
            Exact = exact,
            NotVerified = !exact,
            FocusBounds = b,
            FocusPage = page,
            UsedKind = usedKind
        };
    }

    /// <summary>Tutar bir mal/hizmet toplamı, KDV'siz matrah veya toplam tutar satırında mı.</summary>
    public static bool LooksLikeGoodsTotalFocus(IReadOnlyList<TextToken> tokens, decimal amount)
    {
        // A non-positive amount or an empty token list gives false.
        if (amount <= 0m || tokens.Count == 0) return false;
        var list = tokens.Where(t => !string.IsNullOrWhiteSpace(t.Text)).ToList();
        foreach (var money in list)
        {
            if (!TryReadMoneyToken(money, out var val, out _)) continue;
            // Signs are ignored on both sides, and a token matches when it lies within 0.05 of the
            // amount.
            if (Math.Abs(Math.Abs(val) - Math.Abs(amount)) > 0.05m) continue;
            var pg = money.Page == 0 ? 1 : money.Page;
            var cy = money.Bounds.Y + money.Bounds.Height / 2d;
            // The row band here is 22 units around the token's centre, wider than the 16 used in
            // MoneyLooksLikeLineItem.
            var rowNorm = LedgerColumns.Normalize(string.Join(" ",
                list.Where(w => (w.Page == 0 ? 1 : w.Page) == pg)
                    .Where(w => Math.Abs(w.Bounds.Y + w.Bounds.Height / 2d - cy) < 22d)
                    .Select(w => w.Text)));
            // The first matching token whose row is a goods total, a VAT-free base, or a plain
            // total without "vergiler dahil" gives true.
            if (rowNorm.Contains("mal") && rowNorm.Contains("hizmet") && rowNorm.Contains("toplam") ||
                rowNorm.Contains("urun") && rowNorm.Contains("hizmet") && rowNorm.Contains("toplam") ||
                IsKdvsizMatrahLabel(rowNorm) || IsPlainToplamTutarLabel(rowNorm) && !rowNorm.Contains("vergiler dahil"))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsLineItemAmountRow(string norm)
    {
        if (string.IsNullOrWhiteSpace(norm)) return false;
        // Total, payable and base labels are rejected first, so a row carrying both kinds of words
        // is not a line item.
        if (IsKdvsizMatrahLabel(norm) || norm.Contains("vergiler dahil") || norm.Contains("odenecek") ||
            IsPlainToplamTutarLabel(norm))
        {
            return false;
        }
        if (norm.Contains("adet") || norm.Contains("miktar") || norm.Contains("birim fiyat") ||
            norm.Contains("quantity") || norm.Contains("unit price"))
        {
            return true;
        }
        // Freight, insurance or transport fee rows ("bedel") count as line items only when they
        // carry no "toplam".
        if ((norm.Contains("navlun") || norm.Contains("sigorta") || norm.Contains("nakliye")) && norm.Contains("bedel") &&
            !norm.Contains("toplam"))
        {
            return true;
        }
        return false;
    }
}

/// <summary>
/// Draws PDF pages through Windows.Data.Pdf. One loaded document is kept per path (a failed load
/// too, so a broken file is not read again on every size request) until Release.
/// </summary>
public static class WindowsPdfRenderer
{
    /// <summary>
    /// The Lazy makes concurrent GetOrAdd calls for one path share a single load. Keys are full
    /// paths compared ordinally, so different relative spellings of one file share an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Windows.Data.Pdf.PdfDocument?>> Documents = new(StringComparer.Ordinal);

    /// <summary>
    /// The async WinRT calls are blocked on. Any exception yields a null that stays cached until
    /// Release.
    /// </summary>
    private static Windows.Data.Pdf.PdfDocument? Load(string path) =>
        Documents.GetOrAdd(Path.GetFullPath(path), full => new Lazy<Windows.Data.Pdf.PdfDocument?>(() =>
        {
            try
            {
                var file = StorageFile.GetFileFromPathAsync(full).AsTask().GetAwaiter().GetResult();
                return Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file).AsTask().GetAwaiter().GetResult();
            }
            catch
            {
                return null;
            }
        })).Value;

    /// <summary>
    /// Writes each page's upright size in points into the arrays (indexed by page number, index 0
    /// unused); false when the file cannot be read.
    /// </summary>
    public static bool TryCopySizes(string path, double[] widthsPts, double[] heightsPts)
    {
        var doc = Load(path);
        if (doc is null) return false;
        // Page numbers start at 1 and index 0 is unused, so one slot of the shorter array is lost.
        // Example: arrays of length 5 and a 10-page file fill pages 1 to 4.
        int count = Math.Min((int)doc.PageCount, Math.Min(widthsPts.Length, heightsPts.Length) - 1);
        for (int p = 1; p <= count; p++)
        {
            // Windows.Data.Pdf numbers pages from 0.
            using var page = doc.GetPage((uint)(p - 1));
            // Windows gives sizes in DIPs, 96 per inch; a point is 1/72 inch.
            widthsPts[p] = page.Size.Width * 72 / 96;
            heightsPts[p] = page.Size.Height * 72 / 96;
        }
        // Also false for a file with no pages or arrays of length 1 or less.
        return count > 0;
    }

    /// <summary>
    /// Draws a page maxWidth pixels wide; null for a page the file does not have or when drawing
    /// takes longer than timeoutMs. The picture is upright as the page is shown (its /Rotate
    /// applied), which is also the frame of PdfPig's words and of TryCopySizes; so a page stored
    /// on its side already comes out landscape and rotateToLandscape asks for nothing more.
    /// </summary>
    public static WindowsBitmap? Render(string path, int page, int maxWidth, int timeoutMs, bool rotateToLandscape)
    {
        // Running the work on a task lets Wait time out. On timeout the task is not cancelled; it
        // keeps running and its bitmap is discarded.
        var work = Task.Run(() =>
        {
            var doc = Load(path);
            // Page numbers start at 1 here; out-of-range pages give null.
            if (doc is null || page < 1 || page > doc.PageCount) return null;
            using var pdfPage = doc.GetPage((uint)(page - 1));
            int width = Math.Max(1, maxWidth);
            // Height keeps the page's aspect ratio, with the width floored at 1 to avoid dividing
            // by zero. Example: width 800 and a 612 × 792 page give 1035.
            int height = Math.Max(1, (int)Math.Round(width * pdfPage.Size.Height / Math.Max(1, pdfPage.Size.Width)));
            using var stream = new InMemoryRandomAccessStream();
            pdfPage.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = (uint)width, DestinationHeight = (uint)height })
                .AsTask().GetAwaiter().GetResult();
            // The render leaves the stream at its end, so it is rewound before GDI+ reads it.
            stream.Seek(0);
            // The copy lets the stream go: a GDI+ image needs its stream for as long as it lives.
            using var image = System.Drawing.Image.FromStream(stream.AsStream());
            return new WindowsBitmap(image);
        });
        // A fault inside the task surfaces from Wait as an AggregateException rather than as null.
        return work.Wait(timeoutMs) ? work.Result : null;
    }

    /// <summary>
    /// The next Load for this path reads the file again, including after a cached failure.
    /// </summary>
    public static void Release(string path) => Documents.TryRemove(Path.GetFullPath(path), out _);
}

/// <summary>
/// Turns a Word file into a PDF beside it ("name.docx.pdf", so no PDF of the user's is
/// overwritten), made again only when the Word file is newer. Paragraphs and table rows are
/// laid out in order on A4 pages, a row's cells side by side in equal columns; pictures and
/// styling are left out. A .docx is read as its XML; a binary .doc through the antiword program
/// where that is installed.
/// </summary>
public static class WordPdfConverter
{
    /// <summary>
    /// A4 in points, with line height and margin also in points.
    /// </summary>
    private const double PageWidth = 595, PageHeight = 842, Margin = 56, FontSize = 11, LineHeight = 14;
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static string EnsurePdf(string wordPath)
    {
        var pdf = wordPath + ".pdf";
        // UTC write times decide freshness; an output at least as new as the source is returned
        // without rebuilding.
        if (File.Exists(pdf) && File.GetLastWriteTimeUtc(pdf) >= File.GetLastWriteTimeUtc(wordPath))
            return pdf;
        // A .doc that is really a zip is a renamed .docx.
        var rows = IsZip(wordPath) ? DocxRows(wordPath) : DocRows(wordPath);
        var font = FindTrueTypeFont();
        byte[] bytes;
        // The retry happens only when a TrueType font was tried; a failure with Helvetica
        // propagates.
        try { bytes = Layout(rows, font); }
        catch when (font is not null)
        {
            // A font PdfPig cannot embed: the built-in Helvetica does instead.
            bytes = Layout(rows, null);
        }
        // A stale earlier output is overwritten.
        File.WriteAllBytes(pdf, bytes);
        return pdf;
    }

    private static bool IsZip(string path)
    {
        using var s = File.OpenRead(path);
        // "PK" is the zip signature. An empty file reads -1 and so goes to antiword.
        return s.ReadByte() == 'P' && s.ReadByte() == 'K';
    }

    /// <summary>Body paragraphs and table rows in document order; each row is a list of cell texts.</summary>
    private static List<List<string>> DocxRows(string path)
    {
        XDocument xml;
        using (var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
        {
            // A package without word/document.xml is rejected with a localized message naming the
            // file.
            var entry = zip.GetEntry("word/document.xml")
                ?? throw new InvalidDataException(UiLang.T("Word belgesinde metin yok: ", "The Word file has no document text: ") + Path.GetFileName(path));
            using var s = entry.Open();
            xml = XDocument.Load(s);
        }
        var rows = new List<List<string>>();
        // Recursion stops at a paragraph or a table row, so paragraphs inside cells are not added
        // again as rows of their own.
        void Walk(XElement e)
        {
            if (e.Name == W + "p")
                rows.Add(new List<string> { ParagraphText(e) });
            else if (e.Name == W + "tr")
                rows.Add(e.Elements(W + "tc").Select(tc => string.Join("\n", tc.Descendants(W + "p").Select(ParagraphText))).ToList());
            else
                foreach (var child in e.Elements()) Walk(child);
        }
        Walk(xml.Root!);
        return rows;
    }

    private static string ParagraphText(XElement p)
    {
        var sb = new System.Text.StringBuilder();
        // Descendants run in document order, so text, tabs and breaks keep their sequence.
        foreach (var e in p.Descendants())
        {
            if (e.Name == W + "t") sb.Append(e.Value);
            else if (e.Name == W + "tab") sb.Append("    ");
            else if (e.Name == W + "br" || e.Name == W + "cr") sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>antiword writes the text of a Word 97-2003 file, one paragraph a line with -w 0.</summary>
    private static List<List<string>> DocRows(string path)
    {
        try
        {
            // The path is quoted for the command line; UTF-8 output is requested and read as
            // UTF-8.
            var info = new System.Diagnostics.ProcessStartInfo("antiword", "-m UTF-8.txt -w 0 \"" + path + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                CreateNoWindow = true,
            };
            using var process = System.Diagnostics.Process.Start(info)!;
            // Standard output is read to its end before waiting for exit.
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit turns antiword's error text into the exception message.
            if (process.ExitCode != 0) throw new InvalidDataException(process.StandardError.ReadToEnd().Trim());
            // Each output line becomes a single-cell row; carriage returns are dropped first.
            return text.Replace("\r", "").Split('\n').Select(l => new List<string> { l }).ToList();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                UiLang.T("Eski Word (.doc) dosyası PDF'e çevrilemedi; .docx olarak kaydedin: ",
                    "The old Word (.doc) file could not be turned into a PDF; save it as .docx: ") + Path.GetFileName(path), ex);
        }
    }

    /// <summary>A TrueType font with Turkish letters (Arial on Windows, DejaVu Sans on Debian), else null.</summary>
    private static byte[]? FindTrueTypeFont()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", "arial.ttf"),
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
        };
        // The first existing path wins, in the listed order.
        var found = candidates.FirstOrDefault(File.Exists);
        return found is null ? null : File.ReadAllBytes(found);
    }

    private static byte[] Layout(List<List<string>> rows, byte[]? trueType)
    {
        var builder = new PdfDocumentBuilder();
        var font = trueType is null ? builder.AddStandard14Font(Standard14Font.Helvetica) : builder.AddTrueTypeFont(trueType);
        var page = builder.AddPage(PageWidth, PageHeight);
        // y is the baseline of the next line, starting one font size below the top margin.
        double y = PageHeight - Margin - FontSize;
        // Rows with no cells are skipped.
        foreach (var row in rows.Where(r => r.Count > 0))
        {
            // Columns share the text width equally. Example: (595 − 2 × 56) / 3 = 161 points per
            // cell, with text wrapped to 155 so columns keep a 6-point gap.
            double cellWidth = (PageWidth - 2 * Margin) / row.Count;
            // Text is folded to ASCII only when Helvetica is used.
            var cells = row.Select(c => Wrap(page, font, trueType is null ? Fold(c) : c, cellWidth - 6)).ToList();
            int lines = Math.Max(1, cells.Max(c => c.Count));
            // Cells are drawn line by line, so a row's cells share baselines. A page break can
            // fall in the middle of a row.
            for (int i = 0; i < lines; i++)
            {
                if (y < Margin)
                {
                    page = builder.AddPage(PageWidth, PageHeight);
                    y = PageHeight - Margin - FontSize;
                }
                for (int c = 0; c < cells.Count; c++)
                    if (i < cells[c].Count && cells[c][i].Length > 0)
                        page.AddText(cells[c][i], FontSize, new PdfPoint(Margin + c * cellWidth, y), font);
                y -= LineHeight;
            }
        }
        return builder.Build();
    }

    /// <summary>Breaks text into lines no wider than width points, at spaces where it can.</summary>
    private static List<string> Wrap(PdfPageBuilder page, PdfDocumentBuilder.AddedFont font, string text, double width)
    {
        // Width is the distance from the first letter's start to the last letter's end on the
        // baseline; empty text measures 0.
        double Measure(string s)
        {
            var letters = page.MeasureText(s, FontSize, new PdfPoint(0, 0), font);
            return letters.Count == 0 ? 0 : letters[letters.Count - 1].EndBaseLine.X - letters[0].StartBaseLine.X;
        }
        var lines = new List<string>();
        foreach (var hard in text.Split('\n'))
        {
            var line = "";
            // Control characters are removed. Repeated spaces give empty words, which keep their
            // spaces in the line.
            foreach (var word in new string(hard.Where(ch => !char.IsControl(ch)).ToArray()).Split(' '))
            {
                var next = line.Length == 0 ? word : line + " " + word;
                // When adding the word would overflow, the current line is emitted and the word
                // starts the next one.
                if (line.Length > 0 && Measure(next) > width)
                {
                    lines.Add(line);
                    next = word;
                }
                // A word wider than the column alone is cut where it stops fitting.
                while (next.Length > 1 && Measure(next) > width)
                {
                    // Shortens the prefix one character at a time until it fits, never below one
                    // character, so the loop always advances.
                    int cut = next.Length - 1;
                    while (cut > 1 && Measure(next.Substring(0, cut)) > width) cut--;
                    lines.Add(next.Substring(0, cut));
                    next = next.Substring(cut);
                }
                line = next;
            }
            // Each hard line adds at least one entry, even when it is empty, so a cell always
            // yields one line or more.
            lines.Add(line.TrimEnd());
        }
        return lines;
    }

    /// <summary>PdfPig's built-in Helvetica writes ASCII only: letters lose their marks ("Şığ" to "Sig"), other signs become '?'.</summary>
    private static string Fold(string text) => new(text.Select(ch =>
        ch < 0x80 ? ch
        : ch == 'ı' ? 'i'
        : ch.ToString().Normalize(System.Text.NormalizationForm.FormD)[0] is var b && b < 0x80 ? b : '?').ToArray());
}
