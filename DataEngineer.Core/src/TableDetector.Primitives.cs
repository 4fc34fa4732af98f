/*
 * Supplies the geometry and text helpers used to find tables in PDF text: ruling lines, cells
 * built from merged word tokens, column bands and their assignment, border painting,
 * one-dimensional clustering, and classifiers for amounts, dates and footnote markers.
 * BandsFromGuides builds bands from guide rectangles and flags each one numeric. ColumnOf then
 * uses that flag together with LooksValue, LooksDate and IsYearHeader to send right-aligned values
 * to numeric columns. ApplyRuleBorders edits a grid's cell styles in place. Amount parsing follows
 * the Turkish format, with '.' as the thousands separator and ',' as the decimal mark.
 */
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

public sealed class PdfRule
{
    public double X1 { get; init; }
    public double Y1 { get; init; }
    public double X2 { get; init; }
    public double Y2 { get; init; }
    /// <summary>
    /// A rule is vertical only when its vertical extent is strictly larger than its horizontal one,
    /// so a segment with equal extents counts as horizontal.
    /// </summary>
    public bool Vertical => Math.Abs(X2 - X1) < Math.Abs(Y2 - Y1);
}

public static partial class TableDetector
{
    /// <summary>
    /// Y is the lower edge and Y+Height the upper edge, as Append's min/max shows.
    /// </summary>
    private readonly struct Cell
    {
        public Cell(string text, double x, double y, double width, double height)
        {
            Text = text;
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public string Text { get; }
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }

        public static Cell From(TextToken word)
            => new(word.Text.Trim(), word.Bounds.X, word.Bounds.Y, word.Bounds.Width, word.Bounds.Height);

        /// <summary>
        /// Widens the box to the union with the word, but X is kept from the first word, so words
        /// must be appended left to right. Example: X=10, W=20 plus a word at X=35, W=10 gives
        /// right 45 and width 35.
        /// </summary>
        public Cell Append(TextToken word)
        {
            double right = Math.Max(X + Width, word.Bounds.X + word.Bounds.Width);
            double top = Math.Max(Y + Height, word.Bounds.Y + word.Bounds.Height);
            double bottom = Math.Min(Y, word.Bounds.Y);
            return new Cell(Text + " " + word.Text.Trim(), X, bottom, right - X, top - bottom);
        }
    }

    private record struct Band(double Start, double End, bool Numeric = false);

    /// <summary>
    /// Each guide's band runs from the midpoint of the gap to the previous guide to the midpoint of
    /// the gap to the next one. The first band is stretched to left and the last to right. Example:
    /// guides (X=0,W=50) and (X=60,W=40) with left=5 and right=110 give bands 0–55 and 55–110.
    /// </summary>
    private static List<Band> BandsFromGuides(
        IReadOnlyList<PdfRect> columns,
        double left,
        double right,
        List<List<Cell>> rows,
        double charW)
    {
        var ordered = columns.OrderBy(c => c.X).ToList();
        var result = new List<Band>();
        for (int i = 0; i < ordered.Count; i++)
        {
            double start = i == 0
                ? Math.Min(left, ordered[i].X)
                : (ordered[i - 1].X + ordered[i - 1].Width + ordered[i].X) / 2;
            double end = i == ordered.Count - 1
                ? Math.Max(right, ordered[i].X + ordered[i].Width)
                : (ordered[i].X + ordered[i].Width + ordered[i + 1].X) / 2;
            // Slivers no wider than max(4, charW) are skipped rather than kept as columns.
            if (end <= start + Math.Max(4, charW)) continue;
            result.Add(new Band(start, end, false));
        }

        // Guarantees at least one band, so callers can index bands[0].
        if (result.Count == 0)
            result.Add(new Band(left, right, false));

        // The Numeric flag is set only after the band list is final, because it depends on the
        // rows falling inside each band.
        for (int i = 0; i < result.Count; i++)
            result[i] = result[i] with { Numeric = LooksMostlyNumeric(rows, result[i]) };
        return result;
    }

    private static int ColumnOf(Cell cell, List<Band> bands)
    {
        if (bands.Count == 0) return 0;
        // Values, dates and years are placed by their right edge, since they are right-aligned.
        if (LooksValue(cell.Text) || LooksDate(cell.Text) || IsYearHeader(cell.Text))
        {
            // Sayı/tarih/yıl sağa dayalı olmalıdır. Bir cetvelin ortasındaki
            // yumuşak vertikal ızgara, yılları 2000 ve 2001 diye bölemez.
            double right = cell.X + cell.Width;
            int bestNumeric = 0;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < bands.Count; i++)
            {
                // When any band is numeric, only numeric bands compete for the nearest end.
                if (!bands[i].Numeric && bands.Any(b => b.Numeric)) continue;
                double distance = Math.Abs(bands[i].End - right);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestNumeric = i;
                }
            }

            // The probe sits just inside the text's right edge rather than on it.
            int numericIndex = BandOf(right - 0.2, bands);
            // Keeps the probed band if it is numeric or if no band is numeric. Otherwise the
            // nearest numeric band's end wins.
            return bands[numericIndex].Numeric || !bands.Any(b => b.Numeric)
                ? numericIndex
                : bestNumeric;
        }

        // Çizgili tabloda "2.cü Gösterge" ilk bandın ortasındadır; erken nokta dar
        // sol etiket şeridini numeric sağ bandın üstüne koyar. Sayı/noktalama değilse
        // kelime nerede başlıyorsa orada başlasın; böylece header aynı satırdaki hücrelere
        // dağılır, alttaki değerle birleşmez.
        if (bands.Count > 1 && cell.X >= bands[0].End - 2)
            return BandOf(cell.X + cell.Width / 2, bands);

        // Plain text is probed a little inside its left edge, at min(6, 20% of width). Example:
        // width 40 gives 6, and width 10 gives 2.
        return BandOf(cell.X + Math.Min(6, cell.Width * 0.2), bands);
    }

    /// <summary>
    /// A rule within tolerance of a cell edge sets that border only if it is still unset, so
    /// borders assigned earlier win. Top is compared against Y+Height and bottom against Y.
    /// </summary>
    private static void ApplyRuleBorders(TableGrid grid, IReadOnlyList<PdfRule> rules)
    {
        if (rules is null || rules.Count == 0 || grid.CellBounds.Count == 0) return;
        // Header-stil siyah border'lardan ayırt etmek için koyu mavi (PDF'de
        // ana tablo çizgilerin tonu).
        int blue = Color.FromArgb(47, 84, 150).ToArgb();
        // Both loops are bounded by the bounds and the styles together, so lists of different
        // lengths are never over-indexed.
        for (int r = 0; r < grid.CellBounds.Count && r < grid.CellStyles.Count; r++)
        {
            var rowBounds = grid.CellBounds[r];
            var rowStyles = grid.CellStyles[r];
            for (int c = 0; c < rowBounds.Length && c < rowStyles.Length; c++)
            {
                var cell = rowBounds[c];
                foreach (var rule in rules)
                {
                    if (rule.Vertical)
                    {
                        double ax = (rule.X1 + rule.X2) / 2;
                        if (Math.Abs(ax - cell.X) <= 2.4)
                            rowStyles[c].BorderLeft ??= blue;
                        if (Math.Abs(ax - (cell.X + cell.Width)) <= 2.4)
                            rowStyles[c].BorderRight ??= blue;
                    }
                    else
                    {
                        double ay = (rule.Y1 + rule.Y2) / 2;
                        if (Math.Abs(ay - (cell.Y + cell.Height)) <= 2.6)
                            rowStyles[c].BorderTop ??= blue;
                        if (Math.Abs(ay - cell.Y) <= 2.6)
                            rowStyles[c].BorderBottom ??= blue;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Greedy grouping over the sorted values: a value starts a new group when it is more than tol
    /// away from the current group's running mean. Example: [10,11,13,30] with tol 2 gives 10.5, 13
    /// and 30. Empty input yields an empty list.
    /// </summary>
    private static List<double> Cluster(List<double> values, double tol)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var groups = new List<List<double>>();

        foreach (double v in sorted)
        {
            if (groups.Count == 0 || Math.Abs(v - groups[^1].Average()) > tol)
                groups.Add(new List<double> { v });
            else
                groups[^1].Add(v);
        }

        return groups.Select(g => g.Average()).ToList();
    }

    /// <summary>
    /// The tolerance is inclusive.
    /// </summary>
    private static int CountNear(List<double> values, double center, double tol)
        => values.Count(v => Math.Abs(v - center) <= tol);

    /// <summary>
    /// Nearest-rank lookup with no interpolation: the index is floor(count*p), clamped. Example: 5
    /// values with p=0.5 give index 2. Empty input returns 12.
    /// </summary>
    private static double Percentile(List<double> values, double p)
    {
        if (values.Count == 0) return 12;
        var sorted = values.OrderBy(v => v).ToList();
        int index = Math.Clamp((int)(sorted.Count * p), 0, sorted.Count - 1);
        return sorted[index];
    }

    private static string NormalizeCell(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Collapses every whitespace run into a single space.
        string joined = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (ExcelValue.IsZeroPlaceholder(joined)) return "--";

        // Some source tables place two adjacent numeric values without a visible
        // separator. Keep the numeric prefix instead of making the whole cell
        // invalid for Excel.
        var smashedNumber = Regex.Match(joined, @"^-?\d{1,3}(?:\.\d{3})+(?:,\d{1,2})?");
        if (smashedNumber.Success && smashedNumber.Length < joined.Length)
        {
            string rest = joined[smashedNumber.Length..].Trim();
            if (rest.StartsWith('(') || ExcelValue.IsZeroPlaceholder(rest) || rest.StartsWith(','))
                return smashedNumber.Value;
        }

        return joined;
    }

    /// <summary>
    /// A word belongs to the box if its centre lies inside, or if the overlap covers at least 6% of
    /// the word's area. Example: a 20×10 word overlapping by 4×3=12 gives exactly 0.06.
    /// </summary>
    private static bool MostlyInside(TextToken word, PdfRect bounds)
    {
        // Negative horizontal clip is used to trim guide ink at the left edge.
        // In that mode, the probe point below decides whether the shortened cell
        // still owns the word; intersection ratios would be near zero.
        if (bounds.Width <= 1 || bounds.Height <= 1)
            return bounds.ContainsPoint(word.Bounds.X + word.Bounds.Width / 2, word.Bounds.Y + word.Bounds.Height / 2);
        if (bounds.ContainsPoint(word.Bounds.X + word.Bounds.Width / 2, word.Bounds.Y + word.Bounds.Height / 2))
            return true;

        double overlap = Math.Max(0,
            Math.Min(word.Bounds.X + word.Bounds.Width, bounds.X + bounds.Width)
            - Math.Max(word.Bounds.X, bounds.X));
        double vertical = Math.Max(0,
            Math.Min(word.Bounds.Y + word.Bounds.Height, bounds.Y + bounds.Height)
            - Math.Max(word.Bounds.Y, bounds.Y));
        // The floor of 1 keeps the division finite for zero-size words.
        double wordArea = Math.Max(1, word.Bounds.Width * word.Bounds.Height);
        return overlap > 0 && vertical > 0 && overlap * vertical / wordArea >= 0.06;
    }

    private static bool IsFiller(string text)
    {
        var trimmed = text.Trim();
        if (ExcelValue.IsZeroPlaceholder(trimmed)) return false;
        // Leader runs of five or more dots or dashes count as filler. Zero placeholders are
        // excluded first so they survive as values.
        return trimmed.Length >= 5 && trimmed.All(c => c is '-' or '.' or '_' or '·' or '–' or '—' or '…');
    }

    /// <summary>
    /// The first pattern is unanchored, so a date anywhere in the text matches. The second accepts
    /// only a bare 20xx year.
    /// </summary>
    private static bool LooksDate(string text)
        => Regex.IsMatch(text.Trim(), @"\d{1,2}[./]\d{1,2}[./]\d{2,4}") ||
           Regex.IsMatch(text.Trim(), @"^20\d{2}$");

    /// <summary>
    /// Dipnot numarasi: tek bir kisa (1-2 hane) sayi; "(1)" gibi parantezli
    /// hali degil — parantezli deger negatif miktardir, dipnot degildir.
    /// Deger ve tarih desenleriyle karismasin diye LooksValue ve LooksDate elenir.
    /// </summary>
    public static bool LooksDipnot(string text)
    {
        string t = text.Trim();
        if (t.Length is < 1 or > 4 || t.IndexOfAny(['(', ')']) >= 0) return false;
        if (!Regex.IsMatch(t, @"^\d{1,2}([.,]\d{1,2})?$")) return false;
        return !LooksValue(t) && !LooksDate(t);
    }

    /// <summary>Sayı/para/yüzde mi (fallback sınıflandırıcı)?</summary>
    public static bool LooksValue(string text)
    {
        // Zero placeholders count as values even before the blank check.
        if (ExcelValue.IsZeroPlaceholder(text))
            return true;

        if (string.IsNullOrWhiteSpace(text) || LooksDate(text)) return false;
        // Parentheses and a trailing "TL" are stripped before matching.
        var t = text.Trim().Trim('(', ')');  // muhasebe negatif formatı
        t = Regex.Replace(t, @"\s*TL\s*$", "", RegexOptions.IgnoreCase).Trim();
        // Accepts short numbers with an optional percent sign, such as "45" or "%12,5".
        if (Regex.IsMatch(t, @"^%?\s*\d{1,3}([.,]\d+)?\s*%?$")) return true;
        if (Regex.IsMatch(t, @"^\d+[.,]\d{1,4}$")) return true; // 9,8366;59,4296
        if (!t.Any(char.IsDigit) || t.Any(char.IsLetter)) return false;

        // Tarih değildir; rakam ağırlıklı ve sayı/para karakterleri.
        int digits = t.Count(char.IsDigit);
        // Three or more digits with a separator count as a value. Example: "38.183".
        if (digits >= 3 && (t.Contains('.') || t.Contains(',') || t.Contains(' ')))
            return true;
        // Otherwise only digits and numeric punctuation are allowed, up to 18 characters. Example:
        // "1234".
        return digits >= 3 && t.Length <= 18
               && t.All(c => char.IsDigit(c) || c is ' ' or '.' or ',' or '%' or '-');
    }

    /// <summary>"1.234,56" ve "38.183" biçimlerini sayıya çevirir (TR sayı biçimi).</summary>
    public static bool TryParseAmount(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text) || LooksDate(text)) return false;
        var t = text.Trim().Replace(" ", "");
        // The value is negative only when the text is wrapped in parentheses on both sides.
        bool negative = t.StartsWith('(') && t.EndsWith(')');
        t = t.Trim('(', ')');

        // With both separators, dots are dropped and the comma becomes the decimal point:
        // "1.234,56" becomes 1234.56. A lone comma is a decimal: "9,8" becomes 9.8. A dot followed
        // by exactly three digits is a thousands separator: "38.183" becomes 38183, while "1.5"
        // stays 1.5.
        if (t.Contains(',') && t.Contains('.')) t = t.Replace(".", "").Replace(',', '.');
        else if (t.Contains(',') && !t.Contains('.')) t = t.Replace(',', '.');
        else if (Regex.IsMatch(t, @"\.\d{3}(\.|$)")) t = t.Replace(".", "");

        // NumberStyles.Any with the invariant culture reads the normalized '.'-decimal string.
        if (!double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return false;
        if (negative) value = -value;
        return true;
    }

    /// <summary>
    /// The mean vertical centre of the row's tokens. Average throws on an empty row, so the row
    /// must not be empty.
    /// </summary>
    private static double RowMid(List<TextToken> row) =>
        row.Average(w => w.Bounds.Y + w.Bounds.Height / 2);
}
