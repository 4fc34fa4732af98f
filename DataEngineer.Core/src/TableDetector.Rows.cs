using System.Text.RegularExpressions;
using System.Drawing;

namespace DataEngineer.Core;

/// <summary>
/// Detects print-style tables from positioned words using table x-gaps and gridline segments.
/// </summary>
public static partial class TableDetector
{
    /// <summary>Left indent step (in steps) for label text, derived from its x offset.</summary>
    static int IndentFor(TableGrid grid, List<TextToken> words, PdfRect box, List<double> rowLabelXs)
    {
        // With no label x positions there is no offset to measure, so the label is not indented.
        if (rowLabelXs.Count == 0) return 0;
        double baseX = rowLabelXs.Min();
        double lineX = grid.Bounds.X; // table's left border
        // The row height is never below 8, and 10 stands in for the word height when there are no
        // words, so the division above never divides by zero.
        double rowH = Math.Max(8, (words.Count == 0 ? 10 : words.Average(w => w.Bounds.Height)) * 1.1);
        // Each indent step is one row height, so the indent reads as label offset from the left
        // border over row height, kept to 0–6. Example: label 72, border 50, average word height
        // 10 gives a row height of 11 and an indent of round(22 / 11) = 2.
        return Math.Clamp((int)Math.Round((baseX - lineX) / rowH), 0, 6);
    }

    /// <summary>True for light fills that should be printed, false for near-white (page background).</summary>
    public static bool IsLightFill(int argb)
    {
        System.Drawing.Color c = System.Drawing.Color.FromArgb(argb);
        // Weighted luminance on a 0–255 scale; green counts most. A fill needs at least 168 to
        // count as light.
        double lum = 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B;
        // A light fill that is also near-white is treated as page background and is not printed.
        return lum >= 168 && !IsNearWhite(argb);
    }
    public static bool IsNearWhite(int argb)
    {
        System.Drawing.Color c = System.Drawing.Color.FromArgb(argb);
        // All three channels must be above 242; a single darker channel makes the color a real
        // tint.
        return c.R > 242 && c.G > 242 && c.B > 242;
    }
    /// <summary>True when a page's darkest border color is near-neutral dark — i.e. the table
    /// is drawn BLACK and should render black even when a palette template is loaded.</summary>
    public static bool IsNearBlack(int argb)
    {
        System.Drawing.Color c = System.Drawing.Color.FromArgb(argb);
        // All three channels must be below 48, so a dark but clearly coloured border does not
        // count as black.
        return c.R < 48 && c.G < 48 && c.B < 48;
    }

    private static double OverlapArea(PdfRect a, PdfRect b)
    {
        double ox = Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X));
        double oy = Math.Max(0, Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y));
        return ox * oy;
    }

    /// <summary>
    /// Split a table's words into physical rows by their vertical position.
    /// </summary>
    internal static List<List<TextToken>> GroupWordRows(List<TextToken> words)
    {
        // An empty word list returns no rows, because the mean height in GroupRows needs at least
        // one word.
        if (words.Count == 0) return new List<List<TextToken>>();

        // Group by text rows (one row per PDF text line).
        return GroupRows(words);
    }

    private static List<List<TextToken>> GroupRows(List<TextToken> words)
    {
        double medH = words.Average(w => w.Bounds.Height);
        // Words at a different y are different rows — only keep genuine same-line jitter.
        double rowTol = Math.Max(2.4, medH * 0.62);
        var clusters = new List<List<TextToken>>();
        // Words are taken highest centre first. Each word joins the first cluster whose centre is
        // within tolerance, not the nearest one, so the order in which clusters are created
        // decides ties.
        foreach (var w in words.OrderByDescending(t => t.Bounds.Y + t.Bounds.Height / 2))
        {
            double mid = w.Bounds.Y + w.Bounds.Height / 2;
            var hit = clusters.FirstOrDefault(r => Math.Abs(RowMid(r) - mid) <= rowTol);
            if (hit == null) { hit = new List<TextToken>(); clusters.Add(hit); }
            hit.Add(w);
        }
        return clusters;
    }

    /// <summary>Overlap-based line grouping for side-card labels. Two words belong to
    /// the same row only when their boxes overlap substantially and their centers are close,
    /// so a 9px label and its 5px value next to it never collapse onto one merged line.
    /// Among matching rows the one with the nearest center wins.</summary>
    private static List<List<TextToken>> GroupRowsByOverlap(List<TextToken> words)
    {
        var rows = new List<List<TextToken>>();
        foreach (var w in words.OrderByDescending(t => t.Bounds.Y + t.Bounds.Height / 2))
        {
            // Heights below 2 are raised to 2, so near-zero glyph boxes can still overlap a row.
            double wy = w.Bounds.Y, wh = Math.Max(2, w.Bounds.Height);
            double wmid = wy + wh / 2;
            List<TextToken> assigned = null;
            double bestDist = double.MaxValue;
            foreach (var row in rows)
            {
                // Overlap and centre distance are measured only against the first word of each
                // row, so a row's vertical position is fixed by the word that started it.
                var r0 = row[0];
                double ry = r0.Bounds.Y, rh = Math.Max(2, r0.Bounds.Height);
                double ov = Math.Min(ry + rh, wy + wh) - Math.Max(ry, wy);
                if (ov < Math.Min(wh, rh) * 0.4) continue; // need real vertical overlap
                if (Math.Abs(wmid - (ry + rh / 2)) > Math.Max(wh, rh) * 0.7) continue; // same line
                // A word that would sit on top of a word already in the row starts a new row, even
                // at the same height. This keeps stacked or overprinted text apart.
                if (row.Any(t => XOverlap(t.Bounds, w.Bounds) > Math.Min(t.Bounds.Width, w.Bounds.Width) * 0.35)) continue; // would overlap horizontally
                double dist = Math.Abs(wmid - (ry + rh / 2));
                // Among all rows that qualify, the one with the closest centre gets the word.
                if (dist < bestDist) { bestDist = dist; assigned = row; }
            }
            if (assigned == null) { assigned = new List<TextToken>(); rows.Add(assigned); }
            assigned.Add(w);
        }
        return rows;
    }

    private static double XOverlap(PdfRect a, PdfRect b)
        => Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X));

    /// <summary>Data tables justify short columns (e.g. "1 2 3"), inflating word gaps inside
    /// cells. Estimate the real inter-word space as the 75th percentile of small positive
    /// within-row gaps, then join only gaps that look like intra-phrase spacing. Column gutters
    /// are wide and stay above this threshold, so they keep splitting. Clamp so a table of
    /// barely-touching words doesn't collapse.</summary>
    private static double JoinThreshold(List<List<TextToken>> rows, double charW)
    {
        var gaps = new List<double>();
        foreach (var row in rows)
        {
            var ordered = row.OrderBy(w => w.Bounds.X).ToList();
            for (int k = 1; k < ordered.Count; k++)
            {
                double gap = ordered[k].Bounds.X - (ordered[k - 1].Bounds.X + ordered[k - 1].Bounds.Width);
                // Only gaps between 0.15 and 4.5 character widths are sampled. Wider gaps are
                // column gutters and would push the estimate up.
                if (gap > 0.15 && gap < charW * 4.5) gaps.Add(gap); // include tiny original gaps so CID-collapsed lines still get a join estimate
            }
        }
        // With no sampled gaps, the threshold falls back to 3.2 character widths, kept between 8
        // and 22. Example: charW 5 gives 16.
        if (gaps.Count == 0) return Math.Clamp(charW * 3.2, 8, 22);
        gaps.Sort();
        // The 75th-percentile gap is scaled by 2.2 and is never below 2.6 character widths. The
        // result is kept between 6 and the larger of 10 and 4 character widths. Example: 8 gaps
        // pick index 6; a gap of 2 with charW 5 gives max(4.4, 13) = 13, within [6, 20].
        return Math.Clamp(Math.Max(gaps[(int)(gaps.Count * 0.75)] * 2.2, charW * 2.6), 6, Math.Max(10, charW * 4.0));
    }

    /// <summary>Exact-grid paths (detail tables) keep a much tighter join so wide column gutters split.</summary>
    private static List<Cell> MergeRowForExact(List<TextToken> row, double charW)
    {
        // The default tight join is 1.35 character widths, kept between 2.2 and 8. Example: charW
        // 4 gives 5.4.
        double mg = Math.Clamp(charW * 1.35, 2.2, 8.0);

        var ordered = row.OrderBy(w => w.Bounds.X).ToList();
        // Rows with one or two words give too few gaps to estimate spacing, so they use the tight
        // join.
        if (ordered.Count < 3) return MergeRow(row, mg, charW);

        var gaps = new List<double>();
        for (int k = 1; k < ordered.Count; k++)
        {
            double g = ordered[k].Bounds.X - (ordered[k - 1].Bounds.X + ordered[k - 1].Bounds.Width);
            if (g > 0.2) gaps.Add(g);
        }

        if (gaps.Count == 0) return MergeRow(row, mg, charW);

        // When every gap is wide, keep the tight join so each word stays its own column.
        if (ordered.Count >= 4 && gaps!.Min() > charW * 2.2)
            return MergeRow(row, mg, charW);

        // Only gaps up to six character widths count as intra-phrase spacing.
        var narrow = gaps.Where(g => g <= charW * 6.0).ToList();
        if (narrow.Count == 0) return MergeRow(row, mg, charW);

        narrow.Sort();
        // Example: narrow gaps {1, 2, 2, 3, 9} pick index 3, which is 3.
        double wordGap = narrow[(int)(narrow.Count * 0.6)]; // 60th pct, not median; word gaps dominate
        // The smallest gap more than twice the word gap is treated as the narrowest real column
        // gutter. When no such gap exists, MaxValue leaves the join uncapped by it.
        double largestSeparatedGap = gaps.Where(g => g > wordGap * 2.0).DefaultIfEmpty(double.MaxValue).Min();
        // The join is 1.75 word gaps, but no more than half the narrowest gutter, kept between 3.2
        // and 13. Example: word gap 2 and gutter 12 give min(3.5, 6) = 3.5.
        double mw = Math.Clamp(Math.Min(wordGap * 1.75, largestSeparatedGap * 0.50), 3.2, 13);
        return MergeRow(row, mw, charW);
    }
    private static List<Cell> MergeRow(List<TextToken> row, double joinGap, double charW)
    {
        var ordered = row.OrderBy(w => w.Bounds.X).ToList();
        double textJoin = TextJoinGap(ordered, joinGap, charW);
        var cells = new List<Cell>();
        foreach (var w in ordered)
        {
            if (cells.Count > 0)
            {
                var last = cells[cells.Count - 1];
                double gap = w.Bounds.X - (last.X + last.Width);
                // Next to a number or a zero placeholder, only the narrower value join applies.
                // Prose on its own uses the looser text join.
                bool valueBoundary = LooksValue(last.Text) || LooksValue(w.Text) || ExcelValue.IsZeroPlaceholder(last.Text);
                // Even within the join distance, MustSplit pairs such as two numbers are never
                // fused.
                if (gap <= (valueBoundary ? joinGap : textJoin) && !MustSplit(last.Text, w.Text))
                {
                    // The merged cell takes the word's extent, so the next gap is measured from
                    // the grown cell's right edge.
                    cells[cells.Count - 1] = last.Append(w); continue;
                }
            }
            cells.Add(Cell.From(w));
        }
        return cells;
    }

    /// <summary>
    /// ESRS rendering maps one word to one Excel cell and fonts do not justify words consistently.
    /// Detect the true within-line word gap and keep only narrow evidence inside a phrase joined.
    /// Numeric boundaries are excluded so "1 414" still splits into two value columns.
    /// </summary>
    private static double TextJoinGap(List<TextToken> ordered, double joinGap, double charW)
    {
        var gaps = new List<double>();
        for (int i = 1; i < ordered.Count; i++)
        {
            // Gaps touching a value are ignored, so spacing inside numbers never raises the text
            // join.
            if (LooksValue(ordered[i - 1].Text) || LooksValue(ordered[i].Text)) continue;
            double gap = ordered[i].Bounds.X - (ordered[i - 1].Bounds.X + ordered[i - 1].Bounds.Width);
            if (gap > 0.2 && gap < joinGap * 1.4) gaps.Add(gap);
        }

        if (gaps.Count < 2) return joinGap; // too little intra/inter-word evidence
        // The text join is 2.5 times the smallest word gap, at least 1.15 character widths, and
        // never wider than joinGap. Example: min gap 1.5, charW 4, joinGap 8 gives clamp(max(3.75,
        // 4.6), 3, 8) = 4.6.
        return Math.Clamp(Math.Max(gaps.Min() * 2.5, charW * 1.15), 3, joinGap);
    }

    private static void RepairDetailHeaderPhrases(string[] row)
    {
        int estimate = IndexOf(row, @"maddi|duran\s*varl[ıi]k|de[gğ]erleme");
        int cumulative = IndexOf(row, @"tan[ıi]mlanm[ıi][sş]|fayda\s*plan|kazan[cç]lar");
        // Both header columns must be found and must be different cells, or nothing is moved.
        if (estimate < 0 || cumulative < 0 || estimate == cumulative) return;

        string estimateText = row[estimate] ?? "";
        string cumulativeText = row[cumulative] ?? "";
        // The phrase "Yeniden Ölçüm" is moved only when it sits in the estimate header and not
        // already in the cumulative one. Running this a second time therefore changes nothing.
        if (!Regex.IsMatch(estimateText.Replace('\n', ' '), @"yeniden\s+ölçüm", RegexOptions.IgnoreCase)) return;
        if (Regex.IsMatch(cumulativeText.Replace('\n', ' '), @"yeniden\s+ölçüm", RegexOptions.IgnoreCase)) return;

        row[estimate] = CollapseHeaderLines(Regex.Replace(estimateText, @"Yeniden\s+Ölçüm", "", RegexOptions.IgnoreCase));
        // When the cumulative header has a "Kazanç" word, the phrase goes on its own line right
        // before it. Otherwise it is appended as a new line.
        if (Regex.IsMatch(cumulativeText, @"kazan[cç]", RegexOptions.IgnoreCase))
            row[cumulative] = CollapseHeaderLines(Regex.Replace(cumulativeText, @"(\n)?(?=Kazan[cç])", "\nYeniden Ölçüm\n", RegexOptions.IgnoreCase));
        else
            row[cumulative] = CollapseHeaderLines(JoinCell(cumulativeText, "Yeniden Ölçüm", "\n"));
    }

    private static string CollapseHeaderLines(string text)
    {
        var lines = Regex.Split(text ?? "", @"[\n]+")
            .Select(v => Regex.Replace(v, @"\s+", " ").Trim())
            .Where(v => v.Length > 0);
        return string.Join("\n", lines);
    }

    private static bool MustSplit(string left, string right)
    {
        // Two different value columns (453 178, 34% 12%) must stay in separate Excel cells.
        if (LooksValue(left) && (LooksValue(right) || LooksDipnot(right) || LooksDate(right) || IsYearHeader(right) || ExcelValue.IsZeroPlaceholder(right) || right.TrimStart().StartsWith('('))) return true;
        // A zero placeholder next to a number or another placeholder marks two separate value
        // columns.
        if (ExcelValue.IsZeroPlaceholder(left) && (LooksValue(right) || ExcelValue.IsZeroPlaceholder(right))) return true;
        if (LooksDipnot(left) && (LooksValue(right) || LooksDipnot(right) || IsYearHeader(right) || LooksDate(right) || ExcelValue.IsZeroPlaceholder(right) || right.Any(char.IsLetter))) return true;
        // A cell carrying a dipnot REFERENCE ("123, 124") separates from the word that
        // follows it ("Değerlemede"), and a reference never opens the cell that holds a word
        // — otherwise the Fay paragraph's note numbers fuse onto its prose header.
        if (LooksDipnot(right) && left.Any(char.IsLetter)) return true;
        if (LooksDate(left) && (LooksDate(right) || LooksValue(right) || LooksDipnot(right) || IsYearHeader(right))) return true;
        if (IsYearHeader(left) && (IsYearHeader(right) || LooksDate(right) || LooksValue(right) || LooksDipnot(right))) return true;
        // Dipnot and Tarih are different toolbar fields; keeping them in separate columns lets
        // the mapper place them adjacently and hold their cells at NORMAL width.
        if (LooksLikeNoteHeader(left) && (LooksDate(right) || LooksValue(right) || IsYearHeader(right) || LooksDipnot(right) || (!LooksLikeNoteHeader(right) && right.Any(char.IsLetter)))) return true;
        // Prose followed by a note header splits, so the note header opens its own column.
        if (LooksLikeNoteHeader(right) && !LooksLikeNoteHeader(left) && left.Any(char.IsLetter)) return true;
        if (LooksPeriodHeader(left) && (LooksPeriodHeader(right) || LooksValue(right) || LooksDipnot(right))) return true;
        if (LooksPeriodHeader(right) && left.Any(char.IsLetter) && !LooksPeriodHeader(left)) return true;
        return false;
    }
    private static bool LooksLikeNoteHeader(string text)
    {
        return Regex.IsMatch(text.Trim(),
            @"dipnot|referans",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
    private static bool IsYearHeader(string text)
    {
        return Regex.IsMatch(text.Trim(), @"^(denetimden|ge[cç]mi[sş])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Vertical divider positions: gaps between word extents that recur in most
    /// rows strongly imply a table gutter even when Word/low-quality PDFs omit vector
    /// rulings. Returns split x positions sorted ascending.</summary>
    private static List<double> FindSplits(List<List<Cell>> rows, double left, double right, double minGutter)
    {
        double width = right - left;
        if (width < 8) return new List<double>();

        // sample-and-rank: bin counts of "row words covering this column" with a step
        // of at least 0.9 pt and an eighth of the minimum gutter, so a gutter spans several bins.
        double step = Math.Max(0.9, minGutter / 8);
        // There are never fewer than 10 bins, so even a narrow table gets several samples.
        int nBins = Math.Max(10, (int)Math.Ceiling(width / step));
        var counts = new int[nBins];
        foreach (var row in rows)
        {
            var hit = new bool[nBins];
            foreach (var c in row)
            {
                int a = (int)Math.Floor((c.X - left) / step);
                int b = (int)Math.Ceiling((c.X + c.Width - left) / step);
                a = Math.Clamp(a, 0, nBins - 1);
                // End bins are clamped to at least start + 1, so every cell marks at least one
                // bin, even a zero-width one at the right edge.
                b = Math.Clamp(b, a + 1, nBins);
                for (int k = a; k < b; k++) hit[k] = true;
            }
            for (int k = 0; k < nBins; k++) if (hit[k]) counts[k]++;
        }
        // A bin counts as empty when at most 18% of rows cover it, rounded down. Example: 10 rows
        // allow 1 stray row to cross a gutter; under 6 rows allow none.
        int empty = Math.Max(0, (int)Math.Floor(rows.Count * 0.18));
        var splits = new List<double>();
        int i = 0;
        while (i < nBins)
        {
            if (counts[i] > empty) { i++; continue; }
            int start = i;
            while (i < nBins && counts[i] <= empty) i++;
            // The inner loop has already moved i past the empty run, so skipping a short run still
            // makes progress.
            if ((i - start) * step < minGutter) continue;
            // The split sits at the midpoint of the empty run of bins.
            double split = left + (start + i) * 0.5 * step;
            // Runs that touch the table's left or right edge are margins, not gutters, so they are
            // dropped.
            if (split <= left + minGutter * 0.5 || split >= right - minGutter * 0.5) continue;
            splits.Add(split);
        }
        return splits;
    }

    /// <summary>Spread the numeric columns evenly between the first numeric column's start
    /// and the table's right edge, so every value column gets the same width; the column
    /// just before them is made to end where they begin.</summary>
    private static List<Band> EqualizeValueColumns(List<Band> bands, double right)
    {
        var val = Enumerable.Range(0, bands.Count).Where(i => bands[i].Numeric).ToList();
        if (val.Count < 2) return bands;
        var first = bands[val[0]];
        // Example: first value column at 300, right edge 500, 4 value columns gives widths of 50.
        // The last column ends exactly at the right edge.
        double start = first.Start, each = (right - start) / val.Count;
        // Columns narrower than 8 would be unusable, so in that case the original bands are kept.
        if (each < 8) return bands;
        var outBands = bands.ToList();
        for (int k = 0; k < val.Count; k++)
        {
            int b = val[k];
            double s = start + k * each, e = k == val.Count - 1 ? right : start + (k + 1) * each;
            var band = outBands[b]; band.Start = s; band.End = e; band.Numeric = true; outBands[b] = band;
        }
        if (val[0] > 0)
        {
            var left = outBands[val[0] - 1]; left.End = outBands[val[0]].Start; outBands[val[0] - 1] = left;
        }
        return outBands;
    }

    private static int BandOf(double x, List<Band> bands)
    {
        // Bands must be in ascending order. An x past every band's end falls into the last band.
        for (int i = 0; i < bands.Count; i++) if (x < bands[i].End) return i;
        return bands.Count - 1;
    }

    private static List<Band> MergeTinyBands(List<Band> bands, double charW)
    {
        var order = new List<Band>();
        foreach (var b in bands)
        {
            // Narrow text bands under 3.2 character widths fold into the band before them. The
            // first band and numeric bands are never folded.
            if (order.Count > 0 && b.End - b.Start < charW * 3.2 && !b.Numeric)
            {
                var prev = order[order.Count - 1]; var m = prev; m.End = b.End; m.Numeric = prev.Numeric || b.Numeric;
                order[order.Count - 1] = m; continue;
            }
            order.Add(b);
        }
        return order;
    }

    /// <summary>A real table cell always contains at least one word. Gridlines that cross raw
    /// graphics (chart brackets, column borders) synthesise bands no glyph occupies; keeping
    /// them as columns pads the grid with dead columns. Drop dead columns and re-map the
    /// surviving cells — the grid must occupy only columns that hold text.</summary>
    private static List<Band> DropEmptyColumns(TableGrid grid, List<Band> bands)
    {
        if (grid.Rows.Count == 0) return bands;
        int w = grid.Rows.Max(r => r.Length);
        var keep = new List<int>();
        for (int c = 0; c < w; c++)
            if (grid.Rows.Any(r => c < r.Length && !string.IsNullOrWhiteSpace(r[c]))) keep.Add(c);
        // Nothing was dead, or every column was — never legitimately all dead for text grids.
        if (keep.Count == 0 || keep.Count == w) return bands;
        for (int r = 0; r < grid.Rows.Count; r++)
        {
            var row = grid.Rows[r];
            var mapped = new string[keep.Count];
            for (int i = 0; i < keep.Count; i++) mapped[i] = keep[i] < row.Length ? row[keep[i]] : "";
            grid.Rows[r] = mapped;
        }
        // A kept column index beyond the band list reuses the last band.
        return keep.Select(c => c < bands.Count ? bands[c] : bands[bands.Count - 1]).ToList();
    }

    /// <summary>Some tables hold rows with fewer cells than others (header rows with fewer
    /// cells, data rows with more). Pad every row to the widest row's cell count.</summary>
    private static void PadRows(TableGrid grid)
    {
        if (grid.Rows.Count == 0) return;
        int w = grid.Rows.Max(r => r.Length);
        for (int i = 0; i < grid.Rows.Count; i++)
        {
            if (grid.Rows[i].Length == w) continue;
            var padded = new string[w];
            Array.Copy(grid.Rows[i], padded, grid.Rows[i].Length);
            for (int k = grid.Rows[i].Length; k < w; k++) padded[k] = "";
            grid.Rows[i] = padded;
        }
    }

    /// <summary>Collapse the text of each title row into one cell.</summary>
    private static void CollapseTitleRows(TableGrid grid)
    {
        for (int r = 0; r < grid.Rows.Count; r++)
        {
            if (r >= grid.RowStyles.Count || grid.RowStyles[r].Kind != TableRowKind.Title) continue;
            var row = grid.Rows[r];
            // Concatenate every distinct non-empty cell so caption text split across columns
            // combines into one.
            var parts = row.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList();
            // Title rows with no text stay as they are.
            if (parts.Count == 0) continue;
            string joined = string.Join(" ", parts);
            // Keep the first non-empty cell at index 0; blank out the rest to avoid repetition.
            for (int i = 0; i < row.Length; i++) row[i] = i == 0 ? joined : "";
        }
    }

    /// <summary>A header cell enclosed in its neighbour (e.g. "δ" inside "Movements in ...
    /// (δ=Movement)") typically appears as a full-width nested table from word grouping.
    /// Merge such contained cells back into one header and widen its style.</summary>
    private static void AbsorbHeaderFragments(TableGrid grid)
    {
        for (int r = 0; r < grid.Rows.Count; r++)
        {
            if (r >= grid.RowStyles.Count || grid.RowStyles[r].Kind != TableRowKind.Header) continue;
            var row = grid.Rows[r];
            for (int c = 0; c < row.Length - 1; c++)
            {
                var left = row[c]?.Trim() ?? ""; var right = row[c + 1]?.Trim() ?? "";
                if (left.Length == 0 || right.Length == 0) continue;
                // Only a short left cell of at most 18 characters, inside a longer right
                // neighbour, is absorbed.
                if (left.Length > 18 || right.Length <= left.Length) continue;
                // Only merge when the shorter text is fully contained in the longer.
                bool contained = right.StartsWith(left, StringComparison.OrdinalIgnoreCase)
                              || right.Contains(left, StringComparison.OrdinalIgnoreCase);
                if (!contained) continue;
                row[c + 1] = JoinCell(left, right, " ");
                row[c] = ""; // absorbed into the wider neighbour
                if (r < grid.CellBounds.Count && c + 1 < grid.CellBounds[r].Length)
                {
                    grid.CellBounds[r][c + 1] = grid.CellBounds[r][c].Union(grid.CellBounds[r][c + 1]);
                    // The emptied cell keeps a 1 by 1 box at the merged cell's origin, so later
                    // steps still find a rectangle there.
                    grid.CellBounds[r][c] = new PdfRect { X = grid.CellBounds[r][c + 1].X, Y = grid.CellBounds[r][c + 1].Y, Width = 1, Height = 1 };
                }
                if (r < grid.CellStyles.Count && c + 1 < grid.CellStyles[r].Length)
                    grid.CellStyles[r][c + 1].ColSpan = Math.Max(grid.CellStyles[r][c + 1].ColSpan, 1);
            }
        }
    }

    /// <summary>A full-width caption line is often emitted as fragmentary cells. Turn that row
    /// into one source-style merged caption cell, independent of customer ESRS names.</summary>
    private static void ApplyTitleSpans(TableGrid grid)
    {
        // With fewer than two columns there is nothing to span.
        int width = grid.Rows.Count == 0 ? 0 : grid.Rows.Max(r => r.Length);
        if (width < 2) return;
        EnsureCellStyles(grid);
        for (int r = 0; r < grid.RowStyles.Count && r < grid.CellStyles.Count; r++)
        {
            if (grid.RowStyles[r].Kind != TableRowKind.Title || grid.CellStyles[r].Length == 0) continue;
            var row = grid.Rows[r];
            var parts = row.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
            string joined = string.Join(" ", parts);
            bool solitary = row.Skip(1).All(string.IsNullOrWhiteSpace);
            if (!solitary && !LooksCaptionText(joined)) continue;
            // If the first cell is blank, the joined text moves there. Otherwise a caption row's
            // full joined text replaces it.
            if (parts.Count >= 1 && string.IsNullOrWhiteSpace(row[0])) row[0] = joined;
            else if (parts.Count > 1 && LooksCaptionText(joined)) row[0] = joined;
            if (solitary || LooksCaptionText(joined))
            {
                for (int c = 1; c < row.Length; c++) row[c] = "";
                grid.CellStyles[r][0].ColSpan = width;
            }
            grid.CellStyles[r][0].Bold = true;
        }
    }

    /// <summary>Inserts the caption lines found above the table as bold full-width title rows,
    /// skipping captions already present in the table's first rows.</summary>
    public static void PrependCaptions(TableGrid grid, IReadOnlyList<TextToken> pageWords, PdfRect table)
    {
        var captions = FindCaptionLines(pageWords, table);
        if (captions.Count == 0) return;
        int width = Math.Max(1, grid.Rows.Count == 0 ? 1 : grid.Rows.Max(r => r.Length));
        int insertAt = 0;
        foreach (var line in captions)
        {
            // Only the first 8 rows' first cells are checked for an existing caption, ignoring
            // case.
            bool already = grid.Rows.Take(8).Any(r => r.Length > 0 && string.Equals((r[0] ?? "").Trim(), line.Text, StringComparison.OrdinalIgnoreCase));
            if (already) continue;
            var row = new string[width]; row[0] = line.Text;
            // insertAt advances after each insert, so captions keep their top-to-bottom order
            // above the table.
            grid.Rows.Insert(insertAt, row);
            grid.RowStyles.Insert(insertAt, new TableRowStyle { Kind = TableRowKind.Title });
            var styles = new TableCellStyle[width];
            for (int c = 0; c < width; c++) styles[c] = new TableCellStyle();
            styles[0].ColSpan = width; styles[0].Bold = true;
            grid.CellStyles.Insert(insertAt, styles);
            var bounds = new PdfRect[width];
            for (int c = 0; c < width; c++) bounds[c] = line.Bbox;
            grid.CellBounds.Insert(insertAt, bounds);
            // Each inserted caption counts as a header row, so data rows begin after the captions.
            grid.HeaderRowCount++;
            insertAt++;
        }
    }
}
