namespace DataEngineer.Core;

/// <summary>
/// Reconstructs tabular structure from positioned words without requiring vector lines.
/// Word boxes are clustered into rows; column bands come from guides, ruling lines or the
/// word gaps. Cells are then merged and wrapped header and label rows collapsed.
/// </summary>
public static partial class TableDetector
{
    public static TableGrid Build(List<TextToken> words, int page, PdfRect bounds, IReadOnlyList<PdfRule>? rules = null, IReadOnlyList<PdfRect>? columns = null, IReadOnlyList<PdfRect>? rowGuides = null, IReadOnlyList<PdfFill>? fills = null, bool statementLayout = true, bool polish = true)
    {
        var grid = new TableGrid { Page = page, Bounds = bounds };
        var inBounds = words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && !IsFiller(w.Text) && MostlyInside(w, bounds)).ToList();
        // A degenerate region of 8 units or less in either direction falls back to every
        // non-filler word on the page.
        if (inBounds.Count == 0 && (bounds.Width <= 8 || bounds.Height <= 8))
            inBounds = words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && !IsFiller(w.Text)).ToList();
        if (inBounds.Count == 0) return grid;

        var rows = rowGuides != null && rowGuides.Count > 0 ? GroupByGuides(inBounds, rowGuides) : GroupRows(inBounds);
        // The median per-character width scales all gap and band thresholds below.
        double charW = Percentile(inBounds.Select(w => w.Bounds.Width / Math.Max(1, w.Text.Length)).ToList(), 0.5);
        double joinGap = JoinThreshold(rows, charW);
        // Outside the statement layout, only tokens that sit close together are joined into one cell.
        if (!statementLayout) joinGap = Math.Clamp(Math.Min(joinGap * 0.52, charW * 1.75), 3.2, 11);

        var mergedRows = rows.Select(row => MergeRow(row, joinGap, charW)).Where(r => r.Count > 0).ToList();
        if (mergedRows.Count == 0) return grid;

        // A region 1 unit wide or less takes its horizontal extent from the words instead.
        double left = bounds.Width > 1 ? bounds.X : inBounds.Min(w => w.Bounds.X);
        double right = bounds.Width > 1 ? bounds.X + bounds.Width : inBounds.Max(w => w.Bounds.X + w.Bounds.Width);

        var dataRows = mergedRows.Where(r => !IsPageNumberRow(r) && !IsCaptionLine(r)).ToList();
        // Page-number and caption rows are excluded from column detection unless they are all
        // there is.
        var columnSource = dataRows.Count > 0 ? dataRows : mergedRows;
        var colX = columns != null && columns.Count >= 2
            ? BandsFromGuides(columns, left, right, columnSource, charW)
            : statementLayout ? DetectColumns(columnSource, left, right, charW, rules) : DetectTextColumns(columnSource, left, right, charW);

        var kept = new List<List<Cell>>();
        foreach (var row in mergedRows)
        {
            if (IsPageNumberRow(row)) continue;
            // Rows always have at least one slot even when no column band was detected.
            var arr = new string[Math.Max(1, colX.Count)];
            Array.Fill(arr, "");
            if (IsCaptionLine(row))
                // One shared caption row under the headers — never smeared across the value columns.
                arr[0] = NormalizeCell(string.Join(" ", row.Select(c => c.Text)));
            else
            {
                var byCol = Enumerable.Range(0, arr.Length).Select(_ => new List<Cell>()).ToArray();
                foreach (var cell in row) byCol[ColumnOf(cell, colX)].Add(cell);
                for (int i = 0; i < arr.Length; i++)
                    arr[i] = NormalizeCell(string.Join(" ", byCol[i].OrderByDescending(c => c.Y + c.Height / 2).ThenBy(c => c.X).Select(c => c.Text)));
            }
            if (arr.Any(v => v.Length > 0))
            {
                grid.Rows.Add(arr);
                kept.Add(row);
            }
        }

        // Empty columns are removed before annotation so band geometry and row arrays stay
        // aligned.
        colX = DropEmptyColumns(grid, colX);
        PadRows(grid);
        Annotate(grid, colX);
        // Explicit guides are counted for either axis, and they skip the layout finalisation
        // below.
        bool explicitColumns = columns != null && columns.Count >= 2 || rowGuides != null && rowGuides.Count >= 1;
        if (statementLayout && polish)
        {
            CollapseTitleRows(grid);
            CollapseWrappedHeaders(grid, kept);
            CollapseWrappedLabels(grid, kept);
            StitchSplitRows(grid, kept);
            Annotate(grid, colX);
            // Title collapsing runs again because the wrap and stitch passes can expose new title
            // rows.
            CollapseTitleRows(grid);
        }
        // Geometry first: the merge work below maps cells by overlap, so it must see the final geometry.
        FillGeometry(grid, colX, kept, rowGuides, inBounds, fills);
        ApplyRuleBorders(grid, rules);
        DetectMerges(grid, inBounds, colX);
        ApplyTitleSpans(grid);
        ApplyAuditPeriodGroupHeader(grid);
        // Without polishing or with explicit guides, the grid still gets padded rows,
        // cell styles and widths.
        if (statementLayout && !explicitColumns && polish)
        {
            AbsorbHeaderFragments(grid);
            ApplyTitleSpans(grid);
            FinalizeExcelLayout(grid);
        }
        else if (grid.Rows.Count > 0)
        {
            PadRows(grid);
            EnsureCellStyles(grid);
            SyncCellBoundsWidth(grid);
        }
        return grid;
    }

    /// <summary>Lattice-first rebuild for wide page bands already claimed by a table.</summary>
    public static TableGrid BuildSpatial(List<TextToken> words, int page, PdfRect bounds, IReadOnlyList<PdfRule>? rules = null, IReadOnlyList<PdfFill>? fills = null, IReadOnlyList<PdfRect>? columns = null, IReadOnlyList<PdfRect>? rowGuides = null, IReadOnlyList<TableCellMerge>? merges = null)
    {
        var grid = new TableGrid { Page = page, Bounds = bounds };
        var inBounds = words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && !IsFiller(w.Text) && MostlyInside(w, bounds)).ToList();
        if (inBounds.Count == 0) return grid;

        if (columns != null && columns.Count >= 2 && rowGuides != null && rowGuides.Count >= 1)
            return FillGuideGrid(inBounds, page, bounds, columns, rowGuides, fills, merges);

        var rows = GroupRowsByOverlap(inBounds);
        double charW = Percentile(inBounds.Select(w => w.Bounds.Width / Math.Max(1, w.Text.Length)).ToList(), 0.5);
        var mergedRows = rows.Select(row => MergeRowForExact(row, charW)).Where(r => r.Count > 0).ToList();
        if (mergedRows.Count == 0) return grid;

        double left = bounds.Width > 1 ? bounds.X : inBounds.Min(w => w.Bounds.X);
        double right = bounds.Width > 1 ? bounds.X + bounds.Width : inBounds.Max(w => w.Bounds.X + w.Bounds.Width);
        // Full-width captions are kept out of column detection but still become rows, with their
        // text in the first column.
        var dataRows = mergedRows.Where(r => !IsPageNumberRow(r) && !IsFullWidthCaption(r, left, right)).ToList();
        var columnSource = dataRows.Count > 0 ? dataRows : mergedRows;
        var colX = columns != null && columns.Count >= 2
            ? BandsFromGuides(columns, left, right, mergedRows, charW)
            : DetectColumns(columnSource, left, right, charW, rules);
        // Fewer than two statement columns falls back to plain text columns.
        if (colX.Count < 2)
            colX = DetectTextColumns(columnSource, left, right, charW);
        // Value columns are equalized only when no column guides confirm them.
        if (columns == null || columns.Count < 2)
            colX = EqualizeValueColumns(colX, right);

        var kept = new List<List<Cell>>();
        foreach (var row in mergedRows)
        {
            if (IsPageNumberRow(row)) continue;
            var arr = new string[Math.Max(1, colX.Count)];
            Array.Fill(arr, "");
            if (IsFullWidthCaption(row, left, right))
                arr[0] = NormalizeCell(string.Join(" ", row.OrderBy(c => c.X).Select(c => c.Text)));
            else
            {
                var byCol = Enumerable.Range(0, arr.Length).Select(_ => new List<Cell>()).ToArray();
                foreach (var cell in row)
                    byCol[BandOf(cell.X + cell.Width * 0.5, colX)].Add(cell);
                for (int i = 0; i < arr.Length; i++)
                    arr[i] = NormalizeCell(string.Join(" ", byCol[i].OrderBy(c => c.X).Select(c => c.Text)));
            }
            if (arr.Any(v => v.Length > 0))
            {
                grid.Rows.Add(arr);
                kept.Add(row);
            }
        }
        if (columns == null || columns.Count < 2)
            colX = DropEmptyColumns(grid, colX);
        PadRows(grid);
        Annotate(grid, colX);
        CollapseHeaderStacks(grid, kept);
        Annotate(grid, colX);
        CollapseWrappedLabels(grid, kept);
        StitchSplitRows(grid, kept);
        Annotate(grid, colX);
        FillGeometry(grid, colX, kept, rowGuides, inBounds, fills);
        ApplyRuleBorders(grid, rules);
        DetectMerges(grid, inBounds, colX);
        SpanPhraseCells(grid, kept, colX);
        if (merges != null && merges.Count > 0)
        {
            // Supplied merges are applied after detected merges and spans, so they take
            // precedence.
            ApplyMerges(grid, merges);
            ApplyMergeTexts(grid, merges);
        }
        ApplyTitleSpans(grid);
        // Padding repeats because merges and spans may have left rows of different lengths.
        PadRows(grid);
        EnsureCellStyles(grid);
        SyncCellBoundsWidth(grid);
        return grid;
    }

    /// <summary>
    /// Lattice path: rebuild a ruled table cell-by-cell from PDF line coordinates (like
    /// pdfplumber), so hugely merged header bands and tables whose word gaps fall below the
    /// text-sweep threshold come out with one row/column per drawn cell. Returns null unless
    /// the page's rules look like a confident ruled table (multiple row gaps, shared columns).
    /// </summary>
    public static TableGrid? TryBuildLattice(List<TextToken> words, int page, PdfRect bounds, IReadOnlyList<PdfRule> rules, IReadOnlyList<PdfFill>? fills = null)
    {
        var inBounds = words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && !IsFiller(w.Text) && MostlyInside(w, bounds)).ToList();
        if (inBounds.Count < 6) return null;
        double charW = Percentile(inBounds.Select(w => w.Bounds.Width / Math.Max(1, w.Text.Length)).ToList(), 0.5);

        // The lattice path needs at least three row axes spanning 24 units or more, else it
        // returns null and the caller falls back to text-based rebuilding.
        var ys = StrongAxes(rules, vertical: false, bounds, tol: 4.2);
        if (ys.Count < 4)
        {
            var inferred = InferRowAxes(inBounds, bounds, charW);
            // Inferred axes replace the drawn ones only when they yield more rows.
            if (inferred.Count > ys.Count) ys = inferred;
        }
        if (ys.Count < 3) return null;
        // Axes are ordered top to bottom because PDF y grows upward.
        ys.Sort(); ys.Reverse();
        if (ys[0] - ys[^1] < 24) return null;

        // One run of tokens per horizontal gap between ruling lines.
        var windowed = new List<List<TextToken>>();
        var mergedRows = new List<List<Cell>>();
        foreach (var (top, bottom) in PairRows(ys))
        {
            // Gaps under 5 units between adjacent axes are double rules, not rows.
            if (top - bottom < 5) continue;
            // A word belongs to a gap by its vertical midpoint with a 0.4 tolerance, so a word on
            // an axis can fall into both neighbouring gaps.
            var wins = inBounds.Where(w => { double m = w.Bounds.Y + w.Bounds.Height / 2; return m >= bottom - 0.4 && m <= top + 0.4; }).ToList();
            if (wins.Count == 0) continue;
            windowed.Add(wins);
            var pieces = GroupRowsByOverlap(wins);
            // Only the largest overlapping run in a gap feeds column detection; the full gap
            // contents are still used for the cell text.
            var longest = pieces.Count == 0 ? wins : pieces.OrderByDescending(v => v.Count).First();
            mergedRows.Add(MergeRowForExact(longest, charW));
        }
        if (windowed.Count < 2) return null;

        var bands = LatticeBands(inBounds, mergedRows, rules, bounds, charW);
        if (bands.Count < 2) return null;

        // One cell per horizontal gap x computed column band; lines stay out of the text.
        var grid = new TableGrid { Page = page, Bounds = bounds };
        var kept = new List<List<Cell>>();
        for (int i = 0; i < windowed.Count; i++)
        {
            var wins = windowed[i];
            var arr = new string[bands.Count];
            Array.Fill(arr, "");
            var slots = new List<Cell>();
            for (int b = 0; b < bands.Count; b++)
            {
                // Every slot spans the full height of the gap's words plus half a unit on each
                // side, so all cells of a row share one vertical extent.
                var rect = new PdfRect { X = bands[b].Start, Y = wins.Min(w => w.Bounds.Y) - 0.5, Width = bands[b].End - bands[b].Start, Height = wins.Max(w => w.Bounds.Y + w.Bounds.Height) - wins.Min(w => w.Bounds.Y) + 1 };
                // The band test is half-open on the right, so a word centred on a shared edge goes
                // to the right-hand band.
                var inside = wins.Where(w => { double mx = w.Bounds.X + w.Bounds.Width / 2; return mx >= bands[b].Start - 0.4 && mx < bands[b].End - 0.05; }).ToList();
                if (inside.Count > 0)
                    // A cell whose words were printed on separate lines keeps each visual line as
                    // its own paragraph — otherwise every wrap boundary silently becomes a space.
                    arr[b] = string.Join("\n", GroupRowsByOverlap(inside).Select(vis => NormalizeCell(string.Join(" ", vis.OrderBy(w => w.Bounds.X).Select(w => w.Text)))));
                slots.Add(new Cell(arr[b], rect.X, rect.Y, rect.Width, rect.Height));
            }
            // The page-number check sees only non-blank slots so that empty bands do not hide a
            // lone page number.
            if (arr.Any(v => v.Length > 0) && !IsPageNumberRow(slots.Where(c => !string.IsNullOrWhiteSpace(c.Text)).ToList()))
            {
                grid.Rows.Add(arr);
                kept.Add(slots);
            }
        }
        // Fewer than two kept rows is not treated as a table.
        if (grid.Rows.Count < 2) return null;

        PadRows(grid);
        Annotate(grid, bands);
        FillGeometry(grid, bands, kept, rowGuides: null, inBounds, fills);
        DetectMerges(grid, inBounds, bands);
        SpanPhraseCells(grid, kept, bands);
        ApplyTitleSpans(grid);
        EnsureCellStyles(grid);
        SyncCellBoundsWidth(grid);
        return grid;
    }

    /// <summary>
    /// Column bands for the lattice path: the candidates from column detection, text columns and
    /// ruling-line / gutter cuts are scored against the typical column count, and the chosen
    /// bands are then split at the drawn vertical rules.
    /// </summary>
    private static List<Band> LatticeBands(List<TextToken> words, List<List<Cell>> densest, IReadOnlyList<PdfRule> rules, PdfRect bounds, double charW)
    {
        double left = bounds.X, right = bounds.X + Math.Max(1, bounds.Width);
        var a = DetectColumns(densest, left, right, charW, rules);
        var b = DetectTextColumns(densest, left, right, charW);
        var c = BandsFromCuts(StrongAxes(rules, vertical: true, bounds, tol: 4.2)
            .Concat(OccupancyValleys(words, bounds, Math.Max(3, densest.Count / 3)))
            .Concat(new[] { left, right }), charW);
        // The same strong vertical rules feed both the cut candidates and the final split, so
        // drawn lines can split a chosen band even when another candidate won.
        return SplitBandsWithRules(PickColumnBands(densest, a, b, c), StrongAxes(rules, vertical: true, bounds, tol: 4.2), charW);
    }

    /// <summary>
    /// Pick the band layout that best matches the page's typical column count: the detectors
    /// otherwise disagree on pages where a label run reads like data, and label-sized bands
    /// over a value page leave whole logical columns holding a single cell.
    /// </summary>
    private static List<Band> PickColumnBands(List<List<Cell>> densest, params List<Band>[] candidates)
    {
        int target = TypicalColumnCount(densest);
        var best = new List<Band>();
        double bestScore = double.NegativeInfinity;
        foreach (var cand in candidates)
        {
            if (cand.Count < 2) continue;
            int n = cand.Count;
            // The score falls 10 per column away from the target; an exact match adds 24 and a
            // count within two of the target adds 16 more.
            double score = 30 - Math.Abs(n - target) * 10;
            if (n == target) score += 24;
            if (n >= 2 && n <= target + 2 && n >= Math.Max(2, target - 2)) score += 16;
            // Four to six bands on a layout of eight or more columns are penalised as under-splits.
            if (target >= 8 && n >= 4 && n <= 6) score -= 40;
            // Candidates with far more bands than the target are penalised, e.g. more than 15.6
            // bands when the target is 8.
            if (n > target * 1.7 + 2) score -= 28;
            // Ties keep the earlier candidate, so the argument order (column detection, text
            // columns, cuts) breaks ties.
            if (score > bestScore) { bestScore = score; best = cand; }
        }
        // When no candidate has two bands, the first one with at least two is tried, otherwise an
        // empty list is returned.
        if (best.Count < 2)
        {
            var fallback = candidates.FirstOrDefault(c => c.Count >= 2);
            return fallback ?? new List<Band>();
        }
        return best;
    }
    private static int TypicalColumnCount(List<List<Cell>> densest)
    {
        var counts = densest
            .Select(r => r.Count(c => !string.IsNullOrWhiteSpace(c.Text)))
            .Where(n => n >= 2)
            .OrderBy(n => n)
            .ToList();
        // With no row holding two or more non-blank cells, the widest row's cell count is used,
        // never below 2.
        if (counts.Count == 0) return Math.Max(2, densest.Select(r => r.Count).DefaultIfEmpty(2).Max());
        // Upper median of the per-row counts, e.g. counts 3,4,6,7 give 6.
        return counts[counts.Count / 2];
    }

    /// <summary>Turns a set of x-coordinates into ascending half-open bands.</summary>
    private static List<Band> BandsFromCuts(IEnumerable<double> cuts, double charW)
    {
        // Cuts within max(6.5, 2 character widths) of each other collapse into one position before
        // bands are formed.
        var xs = ClusterPositions(cuts.ToList(), Math.Max(6.5, charW * 2)).OrderBy(v => v).ToList();
        var bands = new List<Band>();
        for (int i = 0; i < xs.Count - 1; i++)
        {
            // Adjacent cut clusters closer than 12 units produce no band, so the space between
            // them is not covered by any band.
            if (xs[i + 1] - xs[i] < 12) continue;
            bands.Add(new Band(xs[i], xs[i + 1], false));
        }
        return bands;
    }

    /// <summary>
    /// Splits oversized computed bands at drawn ruling positions: their rules are the ground
    /// truth for where one logical column ends and the next begins.
    /// </summary>
    private static List<Band> SplitBandsWithRules(List<Band> bands, List<double> colX, double charW)
    {
        if (bands.Count == 0 || colX.Count == 0) return bands;
        var split = bands.ToList();
        foreach (double cut in colX.OrderBy(v => v))
        {
            for (int i = 0; i < split.Count; i++)
            {
                var b = split[i];
                double wl = cut - b.Start, wr = b.End - cut;
                // A cut splits a band only when both halves are at least max(14, 4 character
                // widths) wide; cuts near an existing edge are ignored.
                if (wl < Math.Max(14, charW * 4) || wr < Math.Max(14, charW * 4)) continue;
                // Each cut splits at most one band; the right half keeps the original Numeric
                // flag.
                split[i] = b with { End = cut };
                split.Insert(i + 1, new Band(cut, b.End, b.Numeric));
                break;
            }
        }
        return split;
    }

    /// <summary>
    /// Page-wide vertical gutters: x-intervals crossed by fewer than <paramref name="minHits"/>
    /// words, which mark where one logical column ends and the next begins when drawn rules are
    /// absent. Midpoints of gutters at least 14 units wide become band cuts.
    /// </summary>
    private static List<double> OccupancyValleys(List<TextToken> words, PdfRect bounds, int minHits)
    {
        double width = Math.Max(1, bounds.Width);
        const int Bins = 96;
        var cnt = new int[Bins];
        foreach (var w in words)
        {
            int lo = (int)Math.Floor((w.Bounds.X - bounds.X) / width * Bins);
            // A word's span is widened outward to whole bins, so a word marks every bin it
            // touches, including partial ones at each end.
            int hi = (int)Math.Ceiling((w.Bounds.X + w.Bounds.Width - bounds.X) / width * Bins);
            // Words hanging past either edge are clamped into the first or last bin, and hi never
            // falls below lo.
            lo = Math.Clamp(lo, 0, Bins - 1); hi = Math.Clamp(hi, lo, Bins - 1);
            for (int i = lo; i <= hi; i++) cnt[i]++;
        }
        int threshold = Math.Max(1, minHits);
        var cuts = new List<double>();
        int idx = 0;
        while (idx < Bins)
        {
            while (idx < Bins && cnt[idx] >= threshold) idx++;
            int start = idx;
            while (idx < Bins && cnt[idx] < threshold) idx++;
            // A run under 14 units is skipped; the outer loop still advances because the inner
            // loops moved idx past both runs.
            if ((idx - start) * width / Bins < 14) continue; // narrow internal gap, not a gutter
            // Gutters touching the first or last four bins are treated as page margins, so no cut
            // lands at the band edges.
            if (start < 4 || idx > Bins - 4) continue;       // page-edge gutters are margins
            // The cut is the gutter's midpoint in page units, e.g. bins 40 to 50 on a 480-wide
            // band starting at 60 give 60 + 45 * 5 = 285.
            cuts.Add(bounds.X + ((start + idx) / 2.0) * width / Bins);
        }
        return cuts;
    }
}
