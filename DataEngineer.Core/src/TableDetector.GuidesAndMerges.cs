/*
 * Finds period and audit header text in table rows and lays out grouped headers. It also
 * normalises a TableGrid's per-cell styles and rectangles so they line up with its rows. Choose
 * and Score decide between an automatically built grid and a guide-driven one by comparing filled
 * cells, column counts and a finance-style score. InferLayout derives column guides from the auto
 * grid's width shares and row bands from word lines, then passes both through SnapGuides so they
 * tile the region. InferCellMerges then reads column spans off label words that cross column
 * boundaries. DetectColumns places value columns at clusters of right edges of numeric cells, with
 * a label band (and an optional dipnot band) to their left.
 */
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

public static partial class TableDetector
{
    /// <summary>
    /// Returns the indices, in ascending order, of cells that read as a period or a date, with null
    /// cells treated as empty; for ["Label", "2023", "2022"] it returns [1, 2].
    /// </summary>
    private static List<int> YearHeaderColumns(string[] row)
    {
        var cols = new List<int>();
        for (int c = 0; c < row.Length; c++)
        {
            string text = row[c] ?? "";
            if (LooksPeriodHeader(text) || LooksDate(text))
                cols.Add(c);
        }
        return cols;
    }

    private static bool LooksPeriodHeader(string text)
    {
        // Newlines become spaces so a header wrapped inside its cell still matches as one phrase.
        string t = (text ?? "").Replace('\n', ' ').Trim();
        if (t.Length == 0) return false;
        // A cell counts as a period header if it holds a day number followed by a month word, a
        // standalone four-digit year from 1900 to 2099, or "31" followed by the aralik/aralık
        // form.
        return Regex.IsMatch(t, @"\d{1,2}\s+(ocak|subat|mart|nisan|mayis|haziran|temmuz|agustos|eylul|ekim|kasim|aralik)", RegexOptions.IgnoreCase)
            || Regex.IsMatch(t, @"\b(19|20)\d{2}\b")
            || Regex.IsMatch(t, @"31\s*aral[iı]k", RegexOptions.IgnoreCase);
    }

    private static string JoinAuditHeader(string[] row, int start, int end)
    {
        List<string> parts = [];
        // Scanning starts one column before start, so a label sitting just left of the group is
        // included; each cell that is a period, date, dipnot or value is dropped and only label
        // text is joined.
        for (int k = Math.Max(0, start - 1); k <= end && k < row.Length; k++)
        {
            string t = (row[k] ?? "").Trim();
            if (t.Length == 0 || LooksPeriodHeader(t) || LooksDate(t) || LooksDipnot(t) || LooksValue(t)) continue;
            parts.Add(t);
        }

        string combined = string.Join(" ", parts);
        // Yields an empty string unless the joined text matches the audit pattern, so callers can
        // test for "" to reject non-audit groups.
        return !Regex.IsMatch(combined, @"denetim|ba[gğı]ims[iı]z", RegexOptions.IgnoreCase)
            ? ""
            : combined;
    }

    private static void PlaceGroup(string[] row, TableCellStyle[] styles, int start, int span, string text, int line)
    {
        // This guard also keeps row.Length - start at 1 or more, which Math.Clamp needs as its
        // upper bound.
        if (start < 0 || start >= row.Length) return;
        // Span is cut to fit the row: with 5 cells, start 3 and span 4, it becomes 2 and covers
        // columns 3 and 4.
        span = Math.Clamp(span, 1, row.Length - start);
        row[start] = text;
        for (int col = start + 1; col < start + span && col < row.Length; col++)
            row[col] = "";
        // The style array may be shorter than the row, so the span, bottom line and bold flag are
        // set only when a style exists for the start cell.
        if (start < styles.Length)
        {
            styles[start].ColSpan = span;
            styles[start].BorderBottom = line;
            styles[start].Bold = true;
        }
    }

    /// <summary>
    /// Returns the first non-blank cell matching the pattern (case-insensitive, newlines read as
    /// spaces), with whitespace runs collapsed to single spaces; returns null when nothing matches.
    /// </summary>
    private static string FirstMatch(string[] row, string pattern)
    {
        foreach (string cell in row)
        {
            if (string.IsNullOrWhiteSpace(cell)) continue;
            if (Regex.IsMatch(cell.Replace('\n', ' '), pattern, RegexOptions.IgnoreCase))
                return Regex.Replace(cell, @"\s+", " ").Trim();
        }
        return null;
    }

    /// <summary>
    /// Uses the same matching as FirstMatch but returns the column index, or -1 when no cell
    /// matches.
    /// </summary>
    private static int IndexOf(string[] row, string pattern)
    {
        for (int i = 0; i < row.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(row[i])) continue;
            if (Regex.IsMatch(row[i].Replace('\n', ' '), pattern, RegexOptions.IgnoreCase))
                return i;
        }
        return -1;
    }

    private static void ApplyLabelIndents(TableGrid grid)
    {
        // EnsureCellStyles runs first so each row has a style array at least as wide as the widest
        // row before column 0 is written.
        EnsureCellStyles(grid);
        for (int r = 0; r < grid.Rows.Count && r < grid.CellStyles.Count; r++)
        {
            string first = grid.Rows[r].ElementAtOrDefault(0) ?? "";
            // Only a dash, en dash, em dash or bullet followed by whitespace marks a sub-item; a
            // first cell like "-5" gets no indent.
            if (Regex.IsMatch(first.TrimStart(), @"^[-–—•]\s"))
                grid.CellStyles[r][0].Indent = 2;
        }
    }

    /// <summary>
    /// Title rows get one shared rectangle over their ink, and header cells with a column span get
    /// the union of the rectangles they cover.
    /// </summary>
    private static void FitTitleInkBounds(TableGrid grid)
    {
        if (grid.Rows.Count == 0 || grid.CellBounds.Count == 0) return;
        double tableLeft = grid.Bounds.X;

        for (int r = 0; r < grid.Rows.Count && r < grid.CellBounds.Count; r++)
        {
            if (r >= grid.RowStyles.Count || grid.RowStyles[r].Kind != TableRowKind.Title) continue;
            PdfRect[] cells = grid.CellBounds[r];
            PdfRect ink = null;
            foreach (PdfRect b in cells)
            {
                // Cells under 6 wide or 4 high are ignored, as are cells starting within 10 units
                // of the table's left edge that cover at least 55% of its width.
                if (b.Width < 6 || b.Height < 4) continue;
                if (b.X <= tableLeft + 10 && b.Width >= grid.Bounds.Width * 0.55)
                    continue;
                ink = ink == null ? b : ink.Union(b);
            }

            // If the first pass kept nothing, every cell not starting within 10 units of the left
            // edge is unioned, whatever its size.
            if (ink == null && cells.Length > 0)
            {
                foreach (PdfRect b in cells)
                {
                    if (b.X <= tableLeft + 10) continue;
                    ink = ink == null ? b : ink.Union(b);
                }
            }

            if (ink == null) continue;
            // All cells of the title row receive the same union rectangle, so the title renders as
            // one block.
            for (int c = 0; c < cells.Length; c++) cells[c] = ink;
        }

        for (int r = 0; r < grid.Rows.Count && r < grid.CellBounds.Count && r < grid.CellStyles.Count; r++)
        {
            if (r >= grid.RowStyles.Count || grid.RowStyles[r].Kind != TableRowKind.Header) continue;
            TableCellStyle[] styles = grid.CellStyles[r];
            PdfRect[] cells = grid.CellBounds[r];
            for (int c = 0; c < styles.Length; c++)
            {
                // The span is clamped to the cells left in the row: with 5 cells, ColSpan 3 at c =
                // 1 stays 3 and unions cells 1 to 3, and each of those three gets the result.
                int span = Math.Clamp(styles[c].ColSpan, 1, cells.Length - c);
                if (span < 2) continue;
                PdfRect u = cells[c];
                for (int s = 1; s < span && c + s < cells.Length; s++)
                    u = u.Union(cells[c + s]);
                for (int s = 0; s < span && c + s < cells.Length; s++)
                    cells[c + s] = u;
            }
        }
    }

    private static void MarkStatementLines(TableGrid grid)
    {
        for (int r = 0; r < grid.RowStyles.Count && r < grid.Rows.Count; r++)
        {
            string first = grid.Rows[r].ElementAtOrDefault(0) ?? "";
            // Both checks run independently, so one row can get both a thick bottom and a thick
            // top.
            if (Regex.IsMatch(first, @"bakiyesi", RegexOptions.IgnoreCase))
                grid.RowStyles[r].ThickBottom = true;
            if (Regex.IsMatch(first, @"01\s+Ocak", RegexOptions.IgnoreCase))
                grid.RowStyles[r].ThickTop = true;
        }
    }

    /// <summary>
    /// Trims CellStyles and CellBounds to the row count, appends entries for missing rows, and
    /// widens short style arrays to the widest row.
    /// </summary>
    private static void EnsureCellStyles(TableGrid grid)
    {
        int cols = grid.Rows.Max(r => r.Length);
        while (grid.CellStyles.Count > grid.Rows.Count)
            grid.CellStyles.RemoveAt(grid.CellStyles.Count - 1);
        while (grid.CellBounds.Count > grid.Rows.Count)
            grid.CellBounds.RemoveAt(grid.CellBounds.Count - 1);

        while (grid.CellStyles.Count < grid.Rows.Count)
            grid.CellStyles.Add(Enumerable.Range(0, cols).Select(_ => new TableCellStyle()).ToArray());
        while (grid.CellBounds.Count < grid.Rows.Count)
        {
            // New bound rows are stacked below the previous one; with no bounds at all, a row
            // sliced at Bounds.Y with height Bounds.Height / rows (at least 8) serves as the
            // previous row.
            PdfRect[] last = grid.CellBounds.Count > 0
                ? grid.CellBounds[^1]
                : SliceRowBounds(grid, cols, grid.Bounds.Y, Math.Max(8, grid.Bounds.Height / Math.Max(1, grid.Rows.Count)));
            // The new row's Y is the previous row's lowest Y minus its tallest height (at least
            // 8): a previous row at Y 500 with heights of 12 gives Y 488 and height 12.
            double y = last.Length > 0
                ? last.Min(b => b.Y) - Math.Max(8, last.Max(b => b.Height))
                : grid.Bounds.Y;
            double height = last.Length > 0
                ? Math.Max(8, last.Average(b => b.Height))
                : 10;
            grid.CellBounds.Add(SliceRowBounds(grid, cols, y, height));
        }

        for (int r = 0; r < grid.CellStyles.Count; r++)
        {
            // Only short arrays are widened; existing styles keep their positions, and arrays
            // longer than cols are left as they are.
            if (grid.CellStyles[r].Length < cols)
            {
                var widened = new TableCellStyle[cols];
                for (int c = 0; c < cols; c++)
                    widened[c] = c < grid.CellStyles[r].Length ? grid.CellStyles[r][c] : new TableCellStyle();
                grid.CellStyles[r] = widened;
            }
        }
    }

    /// <summary>
    /// Unlike EnsureCellStyles, this resizes each bound row to exactly the widest row's column
    /// count, so longer rows are truncated and missing cells are sliced at the row's lowest Y with
    /// height 10.
    /// </summary>
    private static void SyncCellBoundsWidth(TableGrid grid)
    {
        if (grid.Rows.Count == 0) return;
        int cols = grid.Rows.Max(r => r.Length);
        for (int r = 0; r < grid.CellBounds.Count; r++)
        {
            PdfRect[] cells = grid.CellBounds[r];
            if (cells.Length != cols)
            {
                var widened = new PdfRect[cols];
                for (int c = 0; c < cols; c++)
                    widened[c] = c < cells.Length ? cells[c] : SliceCell(grid, cols, c, cells.Length > 0 ? cells.Min(b => b.Y) : grid.Bounds.Y, 10);
                grid.CellBounds[r] = widened;
            }
        }
    }

    private static PdfRect[] SliceRowBounds(TableGrid grid, int cols, double y, double h)
    {
        var row = new PdfRect[cols];
        for (int c = 0; c < cols; c++)
            row[c] = SliceCell(grid, cols, c, y, h);
        return row;
    }

    private static PdfRect SliceCell(TableGrid grid, int cols, int c, double y, double h)
    {
        // A count of zero or less is raised to 1 so the division cannot be by zero.
        cols = Math.Max(1, cols);
        // Columns split the grid width evenly: with X 100, width 300 and 3 columns, cell 2 starts
        // at 300 and is 100 wide.
        double cellWidth = grid.Bounds.Width / cols;
        return new PdfRect
        {
            X = grid.Bounds.X + c * cellWidth,
            Y = y,
            Width = Math.Max(4, cellWidth),
            Height = Math.Max(6, h)
        };
    }

    /// <summary>
    /// Rules are tried in order, and Score only settles cases the fill and column tests leave open.
    /// </summary>
    public static TableGrid Choose(TableGrid auto, TableGrid guided)
    {
        if (guided == null || guided.Rows.Count == 0) return auto;
        if (auto.Rows.Count == 0) return guided;

        int autoFilled = FilledCells(auto);
        int guidedFilled = FilledCells(guided);
        int autoCols = auto.Rows.Max(r => r.Length);
        int guidedCols = guided.Rows.Max(r => r.Length);

        // With auto at 40 filled cells and 3 columns and guided at 38 and 4, this rule fails, but
        // the next one picks guided because 38 ≥ 40 × 0.55 = 22.
        if (guidedFilled >= autoFilled && guidedCols >= Math.Min(autoCols, 2))
            return guided;
        if (guidedCols > autoCols && guidedFilled >= autoFilled * 0.55)
            return guided;
        if (autoFilled > guidedFilled * 1.35 && autoCols >= guidedCols)
            return auto;
        return Score(guided) >= Score(auto) ? guided : auto;
    }

    private static int FilledCells(TableGrid grid)
    {
        return grid.Rows.Sum(row => row.Count(cell => !string.IsNullOrWhiteSpace(cell)));
    }

    /// <summary>Prefer tables that behave like finance statements: stable columns, useful fill, label first.</summary>
    public static int Score(TableGrid grid)
    {
        if (grid.Rows.Count == 0) return -1000;
        int maxCols = grid.Rows.Max(r => r.Length);
        // The floor of 1 keeps the empty-cell ratio defined for a grid whose rows are all
        // zero-length.
        int totalCols = Math.Max(1, grid.Rows.Sum(r => r.Length));
        int emptyCells = grid.Rows.Sum(r => r.Count(string.IsNullOrWhiteSpace));

        // The base falls with the share of empty cells: 30 empty of 100 gives 24 − 12 = 12.
        int score = 24 - (int)(emptyCells * 42.0 / totalCols);

        int numericCols = grid.NumericColumns.Count(v => v);
        // From 2 to 12 numeric columns earns the most; a single numeric column or more than 12
        // earns less.
        int colBonus = numericCols switch
        {
            <= 0 => 0,
            1 => 5,
            <= 12 => 22,
            _ => 10
        };
        score += colBonus;

        // From 3 to 16 columns earns the most; a single column is penalised hardest.
        int columnBonus = maxCols switch
        {
            <= 0 => -6,
            1 => -16,
            2 => 4,
            >= 3 and <= 16 => 16,
            _ => 4
        };
        score += columnBonus;

        int valueLikeCells = 0;
        int labelDrops = 0;
        for (int r = 0; r < grid.Rows.Count; r++)
        {
            var row = grid.Rows[r];
            for (int c = 0; c < row.Length; c++)
            {
                // A value-like cell adds to the bonus in a numeric column, capped at 22 in total.
                // It costs 4 when it sits in column 0 and column 0 is not numeric;
                // ElementAtOrDefault reads columns past NumericColumns as non-numeric.
                if (!LooksValue(row[c])) continue;
                if (grid.NumericColumns.ElementAtOrDefault(c))
                    valueLikeCells++;
                else if (c == 0)
                    labelDrops++;
            }
        }

        score += Math.Min(22, valueLikeCells);
        score -= labelDrops * 4;
        if (grid.Rows.Count >= 8) score += 6;
        return score;
    }

    public static TableLayoutSuggestion InferLayout(
        List<TextToken> words,
        PdfRect bounds)
    {
        // The automatic grid supplies both the column width shares and a row fallback.
        var auto = Build(words, 1, bounds, null, null, null, null, true, true);
        var columns = new List<PdfRect>();
        double pos = bounds.X;
        foreach (double share in auto.ColumnWidthShare)
        {
            // Each column is the width share times the region width, at least 8, laid left to
            // right: a share of 0.5 over width 400 gives 200.
            double w = Math.Max(8, share * Math.Max(8, bounds.Width));
            columns.Add(new PdfRect { X = pos, Y = bounds.Y, Width = w, Height = bounds.Height });
            pos += w;
        }

        var rows = InferRowBands(words, bounds);
        // With fewer than two word lines, each non-empty cell row of the auto grid becomes one
        // full-width band spanning its cells' vertical extent.
        if (rows.Count < 2)
        {
            var fromAuto = new List<PdfRect>();
            foreach (var row in auto.CellBounds)
            {
                if (row.Length == 0) continue;
                double top = row.Min(c => c.Y);
                double h = Math.Max(6, row.Max(c => c.Y + c.Height) - top);
                fromAuto.Add(new PdfRect { X = bounds.X, Y = top, Width = bounds.Width, Height = h });
            }

            rows = CoverRegion(fromAuto, bounds);
        }

        SnapGuides(bounds, columns, rows);
        var merges = InferCellMerges(words, columns, rows);
        // Fewer than two columns yields an empty column list, while rows and merges are still
        // returned.
        return new TableLayoutSuggestion
        {
            Columns = columns.Count >= 2 ? columns : [],
            Rows = rows,
            Merges = merges
        };
    }

    /// <summary>Turns column and row guides into contiguous bands that cover the whole region.</summary>
    public static void SnapGuides(PdfRect region, List<PdfRect> columns, List<PdfRect> rows)
    {
        // Column left edges are taken in order of their centres, clamped into the region, and kept
        // only if more than 5 units past the last kept edge and more than 5 before the right edge.
        // Region X 0, width 300 and edges 0, 100, 103, 200 give bands 0–100, 100–200, 200–300.
        if (columns.Count > 0)
        {
            var xs = new List<double> { region.X };
            foreach (var col in columns.OrderBy(c => c.X + c.Width / 2))
            {
                double x = Math.Clamp(col.X, region.X, region.X + region.Width);
                if (x > xs[^1] + 5 && x < region.X + region.Width - 5)
                    xs.Add(x);
            }

            xs.Add(region.X + region.Width);
            columns.Clear();
            for (int i = 0; i < xs.Count - 1; i++)
                columns.Add(new PdfRect { X = xs[i], Y = region.Y, Width = xs[i + 1] - xs[i], Height = region.Height });
        }

        // Rows are handled the same way from the top down, using each row's bottom Y as a
        // boundary, so the output runs top to bottom and tiles the region with no gaps.
        if (rows.Count > 0)
        {
            double top = region.Y + region.Height;
            double bottom = region.Y;
            var ys = new List<double> { top };
            foreach (var row in rows.OrderByDescending(r => r.Y + r.Height / 2))
            {
                double y = Math.Clamp(row.Y, bottom, top);
                if (y < ys[^1] - 5 && y > bottom + 5)
                    ys.Add(y);
            }

            ys.Add(bottom);
            rows.Clear();
            for (int i = 0; i < ys.Count - 1; i++)
                rows.Add(new PdfRect { X = region.X, Y = ys[i + 1], Width = region.Width, Height = ys[i] - ys[i + 1] });
        }
    }

    public static List<PdfRect> InferRowBands(IReadOnlyList<TextToken> words, PdfRect bounds)
    {
        // Only non-blank words touching the region take part; with none, the empty result sends
        // InferLayout to its fallback.
        var text = words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Bounds.Intersects(bounds)).ToList();
        if (text.Count == 0) return [];

        var rows = new List<PdfRect>();
        foreach (var line in GroupRows(text))
        {
            // Each grouped line becomes a full-width band over its words' vertical extent, at
            // least 6 high, before CoverRegion closes the gaps.
            double top = line.Min(w => w.Bounds.Y);
            double bottom = line.Max(w => w.Bounds.Y + w.Bounds.Height);
            rows.Add(new PdfRect
            {
                X = bounds.X,
                Y = top,
                Width = bounds.Width,
                Height = Math.Max(6, bottom - top)
            });
        }

        return CoverRegion(rows, bounds);
    }

    public static List<TableCellMerge> InferCellMerges(
        IReadOnlyList<TextToken> words,
        IReadOnlyList<PdfRect> columns,
        IReadOnlyList<PdfRect> rows)
    {
        var merges = new List<TableCellMerge>();
        if (columns.Count < 2 || rows.Count == 0) return merges;

        var cols = columns.OrderBy(c => c.X).ToList();
        // Row indices count from the top band, matching the order SnapGuides and CoverRegion
        // produce.
        var ordered = rows.OrderByDescending(r => r.Y + r.Height / 2).ToList();
        for (int r = 0; r < ordered.Count; r++)
        {
            var band = ordered[r];
            foreach (var w in words)
            {
                if (string.IsNullOrWhiteSpace(w.Text) || LooksValue(w.Text) || LooksDate(w.Text)) continue;
                double cy = w.Bounds.Y + w.Bounds.Height / 2;
                // A word belongs to a band when its vertical centre lies within the band, with 1
                // unit of slack at both edges.
                if (cy < band.Y - 1 || cy > band.Y + band.Height + 1) continue;

                // Edges are inset by 1 so a word that only touches a column boundary is not
                // counted in the neighbouring column.
                int start = ColumnIndex(w.Bounds.X + 1, cols);
                int end = ColumnIndex(w.Bounds.X + w.Bounds.Width - 1, cols);
                if (end <= start) continue;
                int span = end - start + 1;
                // If several words start in the same cell, the widest span is kept.
                var existing = merges.FirstOrDefault(m => m.Row == r && m.Col == start);
                if (existing == null)
                    merges.Add(new TableCellMerge { Row = r, Col = start, ColSpan = span });
                else
                    existing.ColSpan = Math.Max(existing.ColSpan, span);
            }
        }

        return merges;
    }

    public static void ApplyMerges(TableGrid grid, IReadOnlyList<TableCellMerge> merges)
    {
        if (merges.Count == 0 || grid.CellStyles.Count == 0) return;
        foreach (var merge in merges)
        {
            if (merge.Row < 0 || merge.Row >= grid.CellStyles.Count) continue;
            TableCellStyle[] styles = grid.CellStyles[merge.Row];
            if (merge.Col < 0 || merge.Col >= styles.Length) continue;
            // Spans are only ever widened: a smaller merge never shrinks a style, and spans under
            // 1 are read as 1.
            styles[merge.Col].ColSpan = Math.Max(styles[merge.Col].ColSpan, Math.Max(1, merge.ColSpan));
            styles[merge.Col].RowSpan = Math.Max(styles[merge.Col].RowSpan, Math.Max(1, merge.RowSpan));
        }
    }

    private static int ColumnIndex(double x, List<PdfRect> columns)
    {
        // A column containing x wins, the first one when x is on a shared boundary. Otherwise the
        // column with the nearest centre is chosen, and an empty list gives 0.
        for (int i = 0; i < columns.Count; i++)
            if (x >= columns[i].X && x <= columns[i].X + columns[i].Width) return i;

        int best = 0;
        double bestDist = double.MaxValue;
        for (int i = 0; i < columns.Count; i++)
        {
            double dist = Math.Abs(columns[i].X + columns[i].Width / 2 - x);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = i;
            }
        }

        return best;
    }

    private static List<PdfRect> CoverRegion(List<PdfRect> rows, PdfRect bounds)
    {
        if (rows.Count == 0)
            return [new PdfRect { X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = Math.Max(8, bounds.Height) }];

        var ordered = rows.OrderByDescending(r => r.Y + r.Height / 2).ToList();
        double[] top = ordered.Select(r => r.Y + r.Height).ToArray();
        double[] bottom = ordered.Select(r => r.Y).ToArray();
        double boundsTop = bounds.Y + bounds.Height;
        double boundsBottom = bounds.Y;
        // The top band is stretched up to the region top and the bottom band down to the region
        // bottom.
        top[0] = Math.Max(top[0], boundsTop);
        bottom[^1] = Math.Min(bottom[^1], boundsBottom);
        for (int i = 0; i < ordered.Count - 1; i++)
        {
            // Gaps wider than 0.5 are split at their midpoint: a band ending at 500 above one
            // starting at 490 both meet at 495. Overlaps are left untouched.
            if (bottom[i] <= top[i + 1] + 0.5) continue;
            double mid = (bottom[i] + top[i + 1]) / 2;
            bottom[i] = mid;
            top[i + 1] = mid;
        }

        var
        filled = new List<PdfRect>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
        {
            filled.Add(new PdfRect
            {
                X = bounds.X,
                Y = bottom[i],
                Width = bounds.Width,
                Height = Math.Max(6, top[i] - bottom[i])
            });
        }

        return filled;
    }

    /// <summary>
    /// Value columns are anchored on the right edges of value-like cells, since numbers line up on
    /// their right edge.
    /// </summary>
    private static List<Band> DetectColumns(List<List<Cell>> rows, double left, double right, double charW, IReadOnlyList<PdfRule> rules)
    {
        var valueXs = new List<double>();
        var widths = new List<double>();
        foreach (var r in rows)
            foreach (var c in r)
            {
                if (LooksValue(c.Text))
                {
                    valueXs.Add(c.X + c.Width);
                    widths.Add(Math.Max(c.Width, charW * 4));
                }
            }

        var bands = new List<Band>();
        if (valueXs.Count >= 2)
        {
            // The clustering tolerance is the larger of 2.2 character widths and 0.42 of the
            // median value width.
            double tol = Math.Max(charW * 2.2, Percentile(widths, 0.5) * 0.42);
            var rightEdges = Cluster(valueXs, tol);
            if (rightEdges.Count >= 2)
            {
                // minHits grows with the number of values up to 3 (28 values give 2); weak edges
                // are dropped only if at least two stable ones remain.
                int minHits = Math.Max(1, Math.Min(3, valueXs.Count / 14));
                var stable = rightEdges.Where(r => CountNear(valueXs, r, tol) >= minHits).ToList();
                if (stable.Count >= 2) rightEdges = stable;
            }

            var dipnot = FindDipnotBand(rows, rightEdges.Count > 0 ? rightEdges[0] - tol * 2 : right, charW);
            // The label band stops before the first value column by the larger of the
            // 60th-percentile value width and 8 character widths.
            double valuesFirst = rightEdges.Count == 0 ? right : rightEdges[0] - Math.Max(Percentile(widths, 0.6), charW * 8);

            // A dipnot band starting more than 4 character widths from the left edge splits the
            // label area into a label band and a dipnot band.
            if (dipnot is { } d && d.Start > left + charW * 4)
            {
                bands.Add(new Band(left, d.Start, false));
                bands.Add(new Band(d.Start, Math.Min(d.End, valuesFirst), false));
            }
            else
            {
                bands.Add(new Band(left, valuesFirst, false));
            }

            for (int i = 0; i < rightEdges.Count; i++)
            {
                // The first value band cannot start before the previous band ends. Later ones
                // start halfway from the previous right edge, and each ends halfway to the next
                // edge, or at the region's right edge for the last.
                double start = i == 0
                    ? Math.Max(bands[^1].End, rightEdges[i] - Math.Max(Percentile(widths, 0.7), charW * 9))
                    : (rightEdges[i - 1] + rightEdges[i]) / 2;
                double end = i == rightEdges.Count - 1 ? right : (rightEdges[i] + rightEdges[i + 1]) / 2;
                if (end > start + charW)
                    bands.Add(new Band(start, end, true));
            }
        }

        // With fewer than two bands, gutter detection takes over; if that also finds nothing, a
        // single band spans the region.
        if (bands.Count < 2)
            bands = BandsFromGutters(rows, left, right, charW, rules, null);
        if (bands.Count == 0)
            bands.Add(new Band(left, right, false));
        return MergeTinyBands(bands, charW);
    }
}
