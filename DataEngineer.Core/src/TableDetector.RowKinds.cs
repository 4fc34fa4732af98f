/*
 * Builds a table grid's columns, row kinds and cell styling from positioned text cells. Columns
 * come either from clustering the left edges of cells or, as a fallback, from vertical rules or
 * gutters, and each column after the first gets a numeric flag. Annotate then sorts rows into
 * header, title, section and data kinds. FillGeometry reads those row kinds to build cell boxes
 * and styles, and DetectMerges needs the CellStyles, CellBounds and RowStyles those two methods
 * leave on the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

public static partial class TableDetector
{
    /// <summary>
    /// Clusters the left edge of every cell into column stops and keeps the stops that enough rows
    /// hit. Each stop becomes a band running from the midpoint with its neighbour on one side to
    /// the midpoint on the other. When fewer than two stops or bands survive, it switches to gutter
    /// detection.
    /// </summary>
    private static List<Band> DetectTextColumns(
        List<List<Cell>> rows, double left, double right, double charW)
    {
        var starts = new List<double>();
        foreach (var r in rows)
            foreach (var c in r)
                starts.Add(c.X);

        if (starts.Count == 0)
            return new List<Band> { new(left, right) };

        // Cell edges within this distance count as one stop, and it is never less than 8. For
        // example, charW 5 gives 11.
        double tol = Math.Max(charW * 2.2, 8);
        var clusters = Cluster(starts, tol).OrderBy(x => x).ToList();

        // A stop must be hit by about a fifth of the rows, and by at least 2 rows once there are 4
        // or more. For example, 10 rows need 2 hits, 20 rows need 4, and 3 rows need only 1.
        int minHits = rows.Count >= 4 ? Math.Max(2, rows.Count / 5) : 1;
        var stops = clusters.Where(c =>
                rows.Count(r => r.Any(cell => Math.Abs(cell.X - c) <= tol)) >= minHits)
            .ToList();
        // If the hit filter leaves fewer than two stops, all clusters are used so the table still
        // splits.
        if (stops.Count < 2)
            stops = clusters;
        // Too many stops usually means ragged text. Re-clustering with a tolerance 1.85 times
        // wider merges them, and this pass skips the hit filter.
        if (stops.Count > 8)
            stops = Cluster(starts, tol * 1.85).OrderBy(x => x).ToList();

        // Stops must lie inside the table span, shifted by 4, and at most 12 are kept.
        stops = stops
            .Where(x => x >= left - 4 && x <= right - 4)
            .Take(12)
            .ToList();
        if (stops.Count < 2)
            return BandsFromGutters(rows, left, right, charW, null,
                Math.Max(charW * 2.4, 7));

        var bands = new List<Band>();
        for (int i = 0; i < stops.Count; i++)
        {
            // For example, stops at 50, 150 and 250 with left 40 and right 300 give the bands
            // 40–100, 100–200 and 200–300.
            double a = i == 0 ? left : (stops[i - 1] + stops[i]) / 2;
            double b = i == stops.Count - 1 ? right : (stops[i] + stops[i + 1]) / 2;
            // Bands 2 units wide or narrower are dropped rather than emitted as empty columns.
            if (b <= a + 2) continue;
            bands.Add(new Band(a, b)
            {
                Numeric = LooksMostlyNumeric(rows, new Band(a, b))
            });
        }

        return bands.Count >= 2
            ? bands
            : BandsFromGutters(rows, left, right, charW, null, Math.Max(charW * 2.4, 7));
    }

    /// <summary>
    /// Splits come from the midpoints of vertical rules, ignoring rules within 6 character widths
    /// of either edge and merging rules within 3 widths of each other. When there are no usable
    /// rules, FindSplits looks for whitespace gaps of at least the gutter width instead.
    /// </summary>
    private static List<Band> BandsFromGutters(
        List<List<Cell>> rows, double left, double right, double charW,
        IReadOnlyList<PdfRule>? rules, double? minGutter = null)
    {
        var splits = new List<double>();
        if (rules is { Count: > 0 })
        {
            foreach (var r in rules.Where(r => r.Vertical))
            {
                double x = (r.X1 + r.X2) / 2;
                if (x > left + charW * 6 && x < right - charW * 6)
                    splits.Add(x);
            }
            splits = Cluster(splits, charW * 3);
        }

        if (splits.Count < 1)
        {
            double gap = minGutter ?? Math.Max(charW * 5.5, 16);
            splits = FindSplits(rows, left, right, gap);
        }

        var bands = new List<Band>();
        double start = left;
        foreach (var s in splits.OrderBy(x => x))
        {
            // A split closer than 4 character widths to the current band start is skipped, so that
            // narrow sliver joins the next band.
            if (s - start < charW * 4) continue;
            bands.Add(new Band(start, s));
            start = s;
        }
        bands.Add(new Band(start, right));
        // Only bands after the first get a Numeric flag, because the first band is treated as the
        // label column. Each band is read, changed and written back so the list holds the updated
        // value.
        if (bands.Count >= 2)
            for (int i = 1; i < bands.Count; i++)
            {
                var band = bands[i];
                band.Numeric = LooksMostlyNumeric(rows, bands[i]);
                bands[i] = band;
            }
        return bands;
    }

    /// <summary>
    /// Finds a narrow band, left of beforeX, that holds note references or a note-column header. It
    /// looks only at cells that end before beforeX and returns null when neither kind of cell is
    /// found often enough.
    /// </summary>
    private static Band? FindDipnotBand(
        List<List<Cell>> rows, double beforeX, double charW)
    {
        var xs = new List<double>();
        var headerXs = new List<double>();
        foreach (var r in rows)
        foreach (var c in r)
        {
            if (c.X + c.Width >= beforeX) continue;
            if (LooksLikeNoteHeader(c.Text))
                headerXs.Add(c.X + c.Width / 2);
            else if (LooksDipnot(c.Text))
                xs.Add(c.X + c.Width / 2);
        }
        if (xs.Count < 3 && headerXs.Count == 0) return null;
        // With two or more note cells, those cells alone choose the position. Otherwise headers
        // and notes are pooled.
        var sample = xs.Count >= 2 ? xs : headerXs.Concat(xs).ToList();
        if (sample.Count == 0) return null;

        // The cluster centre with the most samples within 4 character widths becomes the band's
        // anchor.
        double x = Cluster(sample, charW * 4)
            .OrderByDescending(c => CountNear(sample, c, charW * 4))
            .First();
        // The band extends 5 widths to the left and 6 to the right, widens to cover any headers,
        // and is capped one width before beforeX. For example, x = 200 with charW 5 gives 175–230,
        // and with beforeX 220 the result is 175–215.
        double min = x - charW * 5;
        double max = x + charW * 6;
        if (headerXs.Count > 0)
        {
            min = Math.Min(min, headerXs.Min() - charW * 3);
            max = Math.Max(max, headerXs.Max() + charW * 5);
        }
        return new Band(min, Math.Min(max, beforeX - charW));
    }

    /// <summary>
    /// Sets the width share and numeric flag of each column. It then finds the first row holding an
    /// amount, the run of header rows just above it, and each row's kind and border style.
    /// </summary>
    private static void Annotate(TableGrid grid, List<Band> bands)
    {
        int cols = grid.Rows.Count == 0 ? 0 : grid.Rows.Max(r => r.Length);
        // Widths are floored at 8 and divided by the total of all bands. For example, widths 100,
        // 50 and 4 give 100, 50 and 8, so the shares are about 0.63, 0.32 and 0.05. Columns with
        // no band get 0.12.
        double total = bands.Sum(b => Math.Max(8, b.End - b.Start));
        grid.ColumnWidthShare = bands.Take(cols)
            .Select(b => Math.Max(8, b.End - b.Start) / Math.Max(1, total))
            .ToList();
        while (grid.ColumnWidthShare.Count < cols)
            grid.ColumnWidthShare.Add(0.12);

        grid.NumericColumns = new bool[cols].ToList();
        for (int c = 0; c < cols; c++)
        {
            var vals = grid.Rows
                .Select(r => c < r.Length ? r[c] : "")
                .Where(v => v.Length > 0)
                .ToList();
            // A column counts as numeric when at least 28% of its non-empty values are amounts or
            // zero placeholders. For example, 10 values need 3 amounts.
            int amounts = vals.Count(v =>
                LooksValue(v) || ExcelValue.IsZeroPlaceholder(v));
            // Column A holds labels, never amounts.
            grid.NumericColumns[c] = c > 0
                && vals.Count > 0
                && amounts >= Math.Max(1, vals.Count * 0.28);
        }

        // If no row has an amount in a numeric column, firstData stays at the row count, so every
        // row falls in the header zone.
        int firstData = grid.Rows.Count;
        for (int r = 0; r < grid.Rows.Count; r++)
        {
            var row = grid.Rows[r];
            bool hasAmount = false;
            for (int c = 0; c < row.Length; c++)
            {
                if (!(grid.NumericColumns.ElementAtOrDefault(c)
                      && LooksAmountValue(row[c])))
                    continue;
                hasAmount = true;
            }
            if (hasAmount) { firstData = r; break; }
        }

        // Walking up from the first data row, headerStart stops at the first row that fails the
        // header test. It marks where the thick top border goes.
        int headerStart = firstData;
        for (int r = firstData - 1; r >= 0; r--)
        {
            if (!LooksLikeColumnHeader(grid.Rows[r])) break;
            headerStart = r;
        }

        // This count covers every row above the first data row, including any title rows.
        grid.HeaderRowCount = firstData;
        grid.RowStyles.Clear();
        for (int r = 0; r < grid.Rows.Count; r++)
        {
            var row = grid.Rows[r];
            string joined = string.Join(" ", row.Where(v => !string.IsNullOrWhiteSpace(v)));

            TableRowKind kind;
            // The order of these tests matters. A pre-data row is tested as a header before it is
            // tested as a caption, and section rows are caught before they could count as data. A
            // pre-data row with no amount that matches nothing else becomes a Title.
            if (r < firstData && LooksLikeColumnHeader(row))
                kind = TableRowKind.Header;
            else if (r < firstData && LooksCaptionText(joined))
                kind = TableRowKind.Title;
            else if (IsSection(row, grid.NumericColumns))
                kind = TableRowKind.Section;
            else if (r >= firstData || row.Any(LooksAmountValue))
                kind = TableRowKind.Data;
            else
                kind = TableRowKind.Title;

            grid.RowStyles.Add(new TableRowStyle
            {
                Kind = kind,
                ThickTop = kind == TableRowKind.Header && r == headerStart,
                ThickBottom = kind is TableRowKind.Header or TableRowKind.Section
                              || r == grid.Rows.Count - 1
            });
        }
    }

    /// <summary>
    /// Blank rows pass this test, so they do not stop the upward header walk. Two or more
    /// amount-like cells rule a row out, though date fragments don't count as amounts. Caption text
    /// also rules a row out, while a keyword match rules it in. A row starting past column 0 counts
    /// as a header, and otherwise the row needs at least two cells.
    /// </summary>
    private static bool LooksLikeColumnHeader(string[] row)
    {
        var cells = row.Where(v => v.Length > 0).ToList();
        if (cells.Count == 0) return true;
        if (cells.Count(t => LooksValue(t) && !LooksDateRangeFragment(t)) >= 2)
            return false;
        if (LooksCaptionText(string.Join(" ", cells))) return false;
        if (cells.Any(t => Regex.IsMatch(t,
                @"dipnot|referans|denetimden|ge[cç]mi[sş]|ba[gğı]ims[iı]z",
                RegexOptions.IgnoreCase)))
            return true;
        int first = Array.FindIndex(row, v => v.Length > 0);
        // A single long label of 18 or more characters in the first column reads as a row label,
        // not a header.
        if (cells.Count == 1 && first <= 0 && cells[0].Length >= 18
            && !LooksValue(cells[0]))
            return false;
        if (first > 0) return true;
        return cells.Count >= 2;
    }

    /// <summary>
    /// Matches pieces of a split date range such as "31.12", "31.12." or "31.12-", but not a full
    /// "31.12.2023".
    /// </summary>
    private static bool LooksDateRangeFragment(string text) =>
        Regex.IsMatch(text.Trim(), @"^\d{1,2}[./]\d{1,2}\.?-?$");

    private static bool LooksAmountValue(string text) =>
        LooksValue(text) && !LooksDateRangeFragment(text);

    /// <summary>
    /// A section row has a label in column 0 and at most one other filled cell. A keyword match
    /// decides it at once. Otherwise the label must have no other cells, no digits and at most 40
    /// characters.
    /// </summary>
    private static bool IsSection(string[] row, List<bool> numeric)
    {
        string label = row.ElementAtOrDefault(0) ?? "";
        int nonEmpty = row.Skip(1).Count(v => !string.IsNullOrWhiteSpace(v));
        if (nonEmpty > 1) return false;
        if (LooksValue(label)) return false;
        if (label.Length < 3) return false;
        if (Regex.IsMatch(label, "varl[ıi]klar|kaynaklar|toplam|özkaynak|dönen|duran",
                RegexOptions.IgnoreCase))
            return true;
        return nonEmpty == 0 && !label.Any(char.IsDigit) && label.Length <= 40;
    }

    /// <summary>
    /// A cell belongs to the band when its horizontal midpoint lies within the band, edges
    /// included. At least 40% of those cells must be values, so 5 cells need 2.
    /// </summary>
    private static bool LooksMostlyNumeric(List<List<Cell>> rows, Band band)
    {
        int num = 0, seen = 0;
        foreach (var r in rows)
        foreach (var c in r)
        {
            double m = c.X + c.Width / 2;
            if (m < band.Start || m > band.End) continue;
            seen++;
            if (LooksValue(c.Text)) num++;
        }
        return seen > 0 && num >= seen * 0.4;
    }

    /// <summary>Group words by which ruled row box contains them.</summary>
    private static List<List<TextToken>> GroupByGuides(
        List<TextToken> words, IReadOnlyList<PdfRect> guides)
    {
        // The groups list is parallel to the guides, which are sorted by descending vertical
        // midpoint.
        var groups = guides
            .OrderByDescending(g => g.Y + g.Height / 2)
            .Select(_ => new List<TextToken>())
            .ToList();
        var ordered = guides.OrderByDescending(g => g.Y + g.Height / 2).ToList();
        foreach (var w in words)
        {
            double my = w.Bounds.Y + w.Bounds.Height / 2;
            // A word goes to the first guide in that order whose box contains its midpoint. If no
            // box contains it, the word goes to the guide with the nearest midpoint.
            int gi = 0;
            double best = double.MaxValue;
            for (int i = 0; i < ordered.Count; i++)
            {
                var g = ordered[i];
                if (my >= g.Y && my <= g.Y + g.Height)
                {
                    gi = i;
                    break;
                }
                double d = Math.Abs(my - (g.Y + g.Height / 2));
                if (d < best)
                {
                    best = d;
                    gi = i;
                }
            }
            groups[gi].Add(w);
        }
        return groups;
    }

    /// <summary>Cell bounds and formatting (row heights, indent, highlight).</summary>
    private static void FillGeometry(
        TableGrid grid,
        List<Band> bands,
        List<List<Cell>> rowCells,
        IReadOnlyList<PdfRect>? rowGuides,
        List<TextToken> words,
        IReadOnlyList<PdfFill> fills)
    {
        // Rebuilds CellBounds, CellStyles and RowHeightShare with one entry for each grid row. A
        // grid without columns leaves them untouched.
        int cols = grid.Rows.Count == 0 ? 0 : grid.Rows.Max(r => r.Length);
        if (cols == 0) return;

        var sortedGuides = rowGuides is { Count: > 0 }
            ? rowGuides.OrderByDescending(g => g.Y + g.Height / 2).ToList()
            : null;

        grid.CellBounds.Clear();
        grid.CellStyles.Clear();
        grid.RowHeightShare.Clear();
        var heights = new List<double>();

        for (int r = 0; r < grid.Rows.Count; r++)
        {
            var boxes = new PdfRect[cols];
            var styles = new TableCellStyle[cols];
            var cells = r < rowCells.Count ? rowCells[r] : new List<Cell>();

            double y, h;
            // The row's vertical extent comes from its cells, snapped to the guide whose box
            // contains the midpoint within a margin of 2. A row without cells takes the guide at
            // the same index, and failing that, the grid top with an even share of its height that
            // is at least 10.
            if (cells.Count > 0)
            {
                y = cells.Min(c => c.Y);
                h = Math.Max(8, cells.Max(c => c.Y + c.Height) - y);
                if (sortedGuides is { Count: > 0 })
                {
                    double mid = y + h / 2;
                    var g = sortedGuides
                        .Where(g => mid >= g.Y - 2 && mid <= g.Y + g.Height + 2)
                        .OrderBy(g => Math.Abs(g.Y + g.Height / 2 - mid))
                        .FirstOrDefault();
                    if (g is not null)
                    {
                        y = g.Y;
                        h = Math.Max(8, g.Height);
                    }
                }
            }
            else if (sortedGuides is { Count: > 0 } && r < sortedGuides.Count)
            {
                y = sortedGuides[r].Y;
                h = Math.Max(8, sortedGuides[r].Height);
            }
            else
            {
                y = grid.Bounds.Y;
                h = Math.Max(10, grid.Bounds.Height / Math.Max(1, grid.Rows.Count));
            }

            // Caption bands span the whole table (draw as one cell at column 0).
            if (r < grid.RowStyles.Count
                && grid.RowStyles[r].Kind == TableRowKind.Title
                && cells.Count > 0)
            {
                // A title row gets one full-width box copied into every column. Only column 0
                // carries the real style, with a span over all columns and bold text.
                var box = CellHighlight(
                    cells, new Band(grid.Bounds.X, grid.Bounds.X + grid.Bounds.Width),
                    y, h);
                for (int c = 0; c < cols; c++)
                {
                    boxes[c] = box;
                    styles[c] = c == 0 ? StyleFor(box, words, fills) : new TableCellStyle();
                }
                styles[0].ColSpan = cols;
                styles[0].Bold = true;
                heights.Add(h);
                grid.CellBounds.Add(boxes);
                grid.CellStyles.Add(styles);
                continue;
            }

            heights.Add(h);
            // These are the left edges of cells starting inside the first band. IndentFor uses
            // them to judge the label indent.
            var xs = cells
                .Where(c => c.X < (bands.Count > 0 ? bands[0].End : grid.Bounds.X + grid.Bounds.Width))
                .Select(c => c.X).ToList();

            for (int c = 0; c < cols; c++)
            {
                var band = c < bands.Count
                    ? bands[c]
                    : new Band(grid.Bounds.X, grid.Bounds.X + grid.Bounds.Width);
                var inCol = cells.Where(cell => ColumnOf(cell, bands) == c).ToList();
                PdfRect box = CellHighlight(inCol, band, y, h);
                boxes[c] = box;
                styles[c] = StyleFor(box, words, fills);
                if (c == 0)
                    styles[c].Indent = IndentFor(grid, words, box, xs);
            }
            // A title row reaching here has no cells, and it still spans all columns.
            if (r < grid.RowStyles.Count
                && grid.RowStyles[r].Kind == TableRowKind.Title
                && cols > 1)
            {
                styles[0].ColSpan = cols;
            }
            grid.CellBounds.Add(boxes);
            grid.CellStyles.Add(styles);
        }

        // Heights become shares of their total. For example, 12, 12 and 24 give 0.25, 0.25 and
        // 0.5. The floor of 1 avoids dividing by zero.
        double sum = heights.Sum();
        grid.RowHeightShare = heights.Select(h => h / Math.Max(1, sum)).ToList();
    }

    /// <summary>Highlight from the text in a column only — header gaps stay out.</summary>
    private static PdfRect CellHighlight(
        List<Cell> inCol, Band band, double rowY, double rowH)
    {
        // A column with no text gets the whole band at the row's position, with a minimum size of
        // 4 by 6.
        if (inCol.Count == 0)
            return new PdfRect
            {
                X = band.Start, Y = rowY,
                Width = Math.Max(4, band.End - band.Start),
                Height = Math.Max(6, rowH)
            };

        double minX = inCol.Min(c => c.X);
        double maxX = inCol.Max(c => c.X + c.Width);
        // Use the text extent only — shaded column bands would make every
        // separator look merged.
        double minY = inCol.Min(c => c.Y);
        double maxY = inCol.Max(c => c.Y + c.Height);
        // When there is text, the row position is ignored and the text extent is padded by 1.2
        // horizontally and 0.8 vertically. For example, text from 100 to 140 gives X 98.8 and
        // width 42.4.
        return new PdfRect
        {
            X = minX - 1.2,
            Y = minY - 0.8,
            Width = Math.Max(4, maxX - minX + 2.4),
            Height = Math.Max(6, maxY - minY + 1.6)
        };
    }

    /// <summary>Text colour from the words in the box; background from the fill covering most of it.</summary>
    private static TableCellStyle StyleFor(
        PdfRect box, List<TextToken> words, IReadOnlyList<PdfFill> fills)
    {
        var hitWords = words.Where(w => w.Bounds.Intersects(box)).ToList();
        // The text colour is the one most words in the box share. On a tie, the colour met first
        // wins.
        int? fore = hitWords
            .Where(w => w.ForeArgb.HasValue)
            .GroupBy(w => w.ForeArgb!.Value)
            .OrderByDescending(g => g.Count())
            .Select(g => (int?)g.Key)
            .FirstOrDefault();
        bool bold = hitWords.Any(w => w.Bold);

        int? back = null;
        if (fills is { Count: > 0 })
        {
            PdfFill? best = null;
            double bestOv = 0;
            foreach (var f in fills)
            {
                double ov = OverlapArea(box, f.Bounds);
                // The fill with the largest overlap wins, but only if it covers more than a
                // quarter of the box. For example, a 40×10 box needs an overlap above 100.
                if (ov > bestOv && ov > box.Width * box.Height * 0.25)
                {
                    bestOv = ov;
                    best = f;
                }
            }
            // Near-white paint is page background / card fill, not a report highlight.
            if (best is not null && !IsNearWhite(best.Argb))
                back = best.Argb;
        }

        // Near-black text is left as the default colour.
        if (fore is int f0 && IsNearBlack(f0))
            fore = null;
        // A dark fill with no text colour or near-white text gets white text so it stays readable.
        if (back is int b0 && !IsLightFill(b0) &&
            (fore is null || IsNearWhite(fore.Value)))
            fore = Color.White.ToArgb();

        return new TableCellStyle { ForeArgb = fore, BackArgb = back, Bold = bold };
    }

    /// <summary>
    /// Merge cells under single tokens that span several bands — titles and headers.
    /// </summary>
    private static void DetectMerges(
        TableGrid grid, List<TextToken> words, List<Band> bands)
    {
        // Only header rows, and title rows with two or more filled cells, are merged. Title rows
        // with fewer filled cells already span the whole table from FillGeometry.
        if (bands.Count < 2 || grid.CellStyles.Count == 0) return;

        for (int r = 0; r < grid.CellStyles.Count; r++)
        {
            if (r >= grid.RowStyles.Count) continue;
            var kind = grid.RowStyles[r].Kind;
            if (kind != TableRowKind.Header && kind != TableRowKind.Title) continue;
            if (kind == TableRowKind.Title
                && grid.Rows[r].Count(v => !string.IsNullOrWhiteSpace(v)) <= 1)
                continue;

            int nonEmpty = r < grid.Rows.Count
                ? grid.Rows[r].Count(v => !string.IsNullOrWhiteSpace(v))
                : 0;
            // Header rows with four or more filled cells are left alone, since their cells already
            // separate.
            if (kind == TableRowKind.Header && nonEmpty >= 4)
                continue;

            TableCellStyle[] styles = grid.CellStyles[r];
            var rowBoxes = r < grid.CellBounds.Count ? grid.CellBounds[r] : null;
            if (rowBoxes is not { Length: > 0 }) continue;

            foreach (var w in words)
            {
                // Dates, values and note markers never start a merge.
                if (LooksDate(w.Text) || LooksValue(w.Text)
                    || LooksDipnot(w.Text) || LooksLikeNoteHeader(w.Text))
                    continue;
                double m = w.Bounds.Y + w.Bounds.Height / 2;
                // A word belongs to this row when its vertical midpoint is within 2 of the row's
                // first cell box.
                if (m < rowBoxes[0].Y - 2 || m > rowBoxes[0].Y + rowBoxes[0].Height + 2)
                    continue;

                // The 1-unit inset keeps a word that only touches a band boundary from counting as
                // a span.
                int c0 = BandOf(w.Bounds.X + 1, bands);
                int c1 = BandOf(w.Bounds.X + w.Bounds.Width - 1, bands);
                if (c1 <= c0) continue;

                // The span only grows, so a later, narrower word cannot shrink an earlier merge.
                styles[c0].ColSpan = Math.Max(styles[c0].ColSpan, c1 - c0 + 1);
                if (r < grid.Rows.Count)
                {
                    var rowText = grid.Rows[r];
                    // The word's text moves into the first cell. Covered cells are cleared when
                    // they repeat the text or are blank, and cells holding different text keep it.
                    if (string.IsNullOrWhiteSpace(rowText[c0]))
                        rowText[c0] = w.Text;
                    for (int c = c0 + 1; c <= c1 && c < rowText.Length; c++)
                        if (string.Equals(rowText[c], w.Text, StringComparison.OrdinalIgnoreCase)
                            || string.IsNullOrWhiteSpace(rowText[c]))
                            rowText[c] = "";
                }
            }
        }
    }
}
