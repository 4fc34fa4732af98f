using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DataEngineer.Core;

public static partial class TableDetector
{
    /// <summary>Explore extraction: title + wrapped label lines ABOVE the ruling (often outside the boundary bbox).</summary>
    private static List<(string Text, PdfRect Bbox)> FindCaptionLines(
        IReadOnlyList<TextToken> pageWords,
        PdfRect table)
    {
        // The table's top edge is Y + Height. Words are taken from 1pt inside it up to 120pt
        // beyond, and horizontally within 8pt of either table side.
        double top = table.Y + table.Height;
        var band = pageWords
            .Where(w => !string.IsNullOrWhiteSpace(w.Text)
                        && w.Bounds.Y >= top - 1
                        && w.Bounds.Y <= top + 120
                        && w.Bounds.X < table.X + table.Width + 8
                        && w.Bounds.X + w.Bounds.Width > table.X - 8)
            .ToList();
        if (band.Count == 0)
        {
            return new List<(string, PdfRect)>();
        }

        var rows = GroupRows(band)
            .OrderBy(r => r.Min(w => w.Bounds.Y))
            .ToList();

        var kept = new List<(string, PdfRect)>();
        // Caption rows must stack without gaps. Each row may start at most 18pt past the previous
        // kept row's bottom, beginning from the table edge. A larger gap ends the scan.
        double expectBottom = top;
        foreach (var rowTokens in rows)
        {
            // At most six caption lines are kept. Past that the band is more likely body text than
            // a title block.
            if (kept.Count >= 6)
            {
                break;
            }
            double rowTop = rowTokens.Min(w => w.Bounds.Y);
            double rowBottom = rowTokens.Max(w => w.Bounds.Y + w.Bounds.Height);
            if (rowTop > expectBottom + 18)
            {
                break;
            }
            string rowText = string.Join(" ", rowTokens.OrderBy(w => w.Bounds.X).Select(w => w.Text)).Trim();
            rowText = Regex.Replace(rowText, @"\s+", " ");
            // The first row that fails the caption test ends the scan, so unrelated text further
            // out is never taken.
            if (!LooksCaption(rowText, rowTokens))
            {
                break;
            }
            double x0 = rowTokens.Min(w => w.Bounds.X);
            double y0 = rowTokens.Min(w => w.Bounds.Y);
            double x1 = rowTokens.Max(w => w.Bounds.X + w.Bounds.Width);
            double y1 = rowTokens.Max(w => w.Bounds.Y + w.Bounds.Height);
            // Each box is padded by 1.5pt on left and right and 1pt at top and bottom, with a
            // floor of 4 wide by 6 tall. A single 2pt glyph still gets a usable 6pt-high box.
            kept.Add((rowText, new PdfRect
            {
                X = x0 - 1.5,
                Y = y0 - 1,
                Width = Math.Max(4, x1 - x0 + 3),
                Height = Math.Max(6, y1 - y0 + 2)
            }));
            expectBottom = rowBottom;
        }
        // Rows were collected nearest-to-table first. Reversing returns them in the other vertical
        // order.
        kept.Reverse();
        return kept;
    }

    private static bool LooksCaption(string text, List<TextToken> line)
    {
        if (text.Length < 8)
        {
            return false;
        }
        // Parent/sub-company grids have numeric cells: their ABOVE-band headers are real data.
        if (line.Count(w => LooksValue(w.Text)) >= 2)
        {
            return false;
        }
        // These phrases open equity-movement data rows, so they are never taken as captions even
        // when other caption words match.
        if (Regex.IsMatch(text, @"bakiyesi|sermaye artırımı|transferler|kapsamlı gelir", RegexOptions.IgnoreCase))
        {
            return false;
        }
        return LooksCaptionText(text);
    }

    private static bool LooksCaptionText(string text)
    {
        return text.Length >= 8
               && Regex.IsMatch(text, @"şirketi|tablosu|tarihleri|tutarlar|aksi belirtilmedikçe|konsolide|anonim|entegr|itibarıyla|\(\s*tl\s*\)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// A caption/preamble line, not a data row. Matches rows CAPTURED INSIDE the table rect whose tokens
    /// sit above the ruled grid (the in-bbox mirror of <see cref="FindCaptionLines"/>' above-band captions):
    /// e.g. "TFRS 16 Kapsamındaki Haklar ve Yükümlülüklere ..." / "... ilişkin Not Dipnotu (Yazı 12)" above
    /// a supporting-schedule grid. Data rows carry numeric cells; captions carry none. Captions may be
    /// wide preamble paragraphs, so width is not used as a cue.
    /// </summary>
    private static bool IsCaptionLine(List<Cell> cells)
    {
        // A single numeric cell is enough to make the row data. An empty row is never a caption.
        if (cells.Count == 0 || cells.Count(c => LooksValue(c.Text)) > 0)
        {
            return false;
        }
        string text = Regex.Replace(string.Join(" ", cells.Select(c => c.Text)).Trim(), @"\s+", " ");
        return LooksCaptionText(text);
    }

    /// <summary>
    /// A CAPTION (title/subtitle/preamble) rather than a header-ROW <i>fragment</i>: a caption line that
    /// spans at least 45% of the table width, or one made of at most two cells.
    /// </summary>
    private static bool IsFullWidthCaption(List<Cell> cells, double left, double right)
    {
        if (!IsCaptionLine(cells))
        {
            return false;
        }
        double tableWidth = Math.Max(1, right - left);
        double span = cells.Max(c => c.X + c.Width) - cells.Min(c => c.X);
        // Example: with a 400pt table, a span of 180pt or more passes (45% of 400), and so does
        // any line of one or two cells.
        return span >= tableWidth * 0.45 || cells.Count <= 2;
    }

    /// <summary>A stray page-number row mis-detected inside the body, e.g. "12" above a merged-header footnote table.</summary>
    private static bool IsPageNumberRow(List<Cell> cells)
    {
        // Only one cell of 1–3 digits counts, so "12" passes but "1234" or a two-cell row does
        // not.
        return cells.Count == 1 && Regex.IsMatch(cells[0].Text.Trim(), @"^\d{1,3}$");
    }

    /// <summary>
    /// When tokens lack track gaps across a phrase, the band grid misses merged columns in header-like rows.
    /// Use geometry: connected text across several column bands implies a multi-column phrase (footnote tables, long labels).
    /// </summary>
    private static void SpanPhraseCells(
        TableGrid grid,
        List<List<Cell>> keptRows,
        List<Band> bands)
    {
        if (bands.Count < 2)
        {
            return;
        }
        EnsureCellStyles(grid);
        for (int r = 0; r < grid.Rows.Count && r < keptRows.Count && r < grid.CellStyles.Count; r++)
        {
            bool headerLike = r < grid.RowStyles.Count
                              && grid.RowStyles[r].Kind is TableRowKind.Header or TableRowKind.Title;
            if (!headerLike)
            {
                continue;
            }
            foreach (var tok in keptRows[r])
            {
                if (tok.Width < 8 || string.IsNullOrWhiteSpace(tok.Text))
                {
                    continue;
                }
                int from = BandOf(tok.X + 1, bands);
                int to = BandOf(tok.X + tok.Width - 1, bands);
                if (to > from && from < grid.CellStyles[r].Length)
                {
                    grid.CellStyles[r][from].ColSpan = Math.Max(grid.CellStyles[r][from].ColSpan, to - from + 1);
                }
            }
        }
    }

    /// <summary>
    /// A multi-column label rendered as several adjacent tokens (wrapped header phrase or prose) is one
    /// phrase, not several side-by-side column values. Merge touching fragments across the row and park
    /// the joined phrase at its leftmost column instead of the brittle band splitter that mis-places them.
    /// </summary>
    private static void AssembleHeaderPhrases(
        TableGrid grid,
        List<List<Cell>> keptRows,
        List<Band> bands)
    {
        if (bands.Count < 2 || grid.Rows.Count == 0)
        {
            return;
        }
        PadRows(grid);
        double minBand = bands.Min(b => b.End - b.Start);
        // This is the largest gap at which neighbouring fragments still count as touching: 38% of
        // the narrowest band, held between 5 and 14. Example: for a narrowest band of 20pt, 7.6 is
        // used.
        double touch = Math.Clamp(Math.Min(14, minBand * 0.38), 5, 14);

        for (int r = 0; r < grid.Rows.Count && r < grid.RowStyles.Count; r++)
        {
            // Header rows that already hold amounts are skipped, since merging there would fuse
            // separate column values.
            if (grid.RowStyles[r].Kind != TableRowKind.Header || HasAmount(grid.Rows[r]))
            {
                continue;
            }
            if (r >= keptRows.Count || keptRows[r].Count < 2)
            {
                continue;
            }
            var sorted = keptRows[r].OrderBy(c => c.X).ToList();
            var merged = new List<Cell>();
            foreach (var c in sorted)
            {
                if (merged.Count > 0)
                {
                    Cell last = merged[^1];
                    double gap = c.X - (last.X + last.Width);
                    if (gap <= touch && !MustSplit(last.Text, c.Text))
                    {
                        double right = Math.Max(last.X + last.Width, c.X + c.Width);
                        double maxY = Math.Max(last.Y + last.Height, c.Y + c.Height);
                        double minY = Math.Min(last.Y, c.Y);
                        merged[^1] = new Cell(JoinCell(last.Text, c.Text, " "), last.X, minY, right - last.X, maxY - minY);
                        continue;
                    }
                }
                merged.Add(c);
            }
            var cells = new string[grid.Rows[r].Length];
            Array.Fill(cells, "");
            foreach (var m in merged)
            {
                // Each phrase goes to the band under a point just inside its left edge: 20% of its
                // width, at most 6pt. Rounding at a band boundary then does not push it one column
                // left.
                int ci = BandOf(m.X + Math.Min(6, m.Width * 0.2), bands);
                cells[ci] = JoinCell(cells[ci], m.Text, " ");
            }
            // The row is rebuilt from the merged phrases alone, so any old band placement of the
            // fragments is dropped.
            grid.Rows[r] = cells;
            keptRows[r] = merged;
        }
    }

    /// <summary>
    /// Runs of adjacent header rows form one stacked column header.
    /// Two flavours:
    /// (a) "deep" detail headers — rows of several short labels (e.g. company names over amount columns)
    ///     that occupy the same columns. Joined with "\n" so their lines stay apart.
    /// (b) wrapped headers — consecutive header lines without amounts ("Ertelenmiş / Kar/(Zararı)" +
    ///     "1 Ocak - 31 Mart 2021"), joined with " ".
    /// Repeated adjacent words in the joined row are then removed.
    /// </summary>
    private static void CollapseHeaderStacks(TableGrid grid, List<List<Cell>> keptRows)
    {
        if (grid.Rows.Count < 2 || grid.RowStyles.Count != grid.Rows.Count)
        {
            return;
        }
        PadRows(grid);
        int i = 0;
        while (i < grid.Rows.Count)
        {
            if (grid.RowStyles[i].Kind != TableRowKind.Header)
            {
                i++;
                continue;
            }
            bool deep = IsDetailHeaderRow(grid.Rows[i]);
            var run = new List<int> { i };
            int j = i + 1;
            while (j < grid.Rows.Count
                   && j < grid.RowStyles.Count
                   && grid.RowStyles[j].Kind == TableRowKind.Header
                   && IsDetailHeaderRow(grid.Rows[j]) == deep
                   && (deep ? CanStackHeaders(grid.Rows[run[^1]], grid.Rows[j]) : !HasAmount(grid.Rows[j])))
            {
                run.Add(j);
                j++;
            }
            if (run.Count >= 2)
            {
                JoinIndexedRows(grid, keptRows, run, deep ? "\n" : " ");
                DedupHeaderRun(grid, run[0]);
            }
            // The run has been folded into row i, and later rows shifted up, so the next start is
            // the row right after it.
            i++;
        }
    }

    /// <summary>
    /// A "deep" detail header row fills many columns with moderately short labels (company names):
    /// at least max(4, 32% of the columns) are filled and the median label length is at most 18.
    /// </summary>
    private static bool IsDetailHeaderRow(string[] row)
    {
        var cells = row
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Replace("\n", " ").Trim())
            .ToList();
        // Example: 10 columns need max(4, ceil(3.2)) = 4 filled cells. 20 columns need 7.
        int minCells = Math.Max(4, (int)Math.Ceiling(row.Length * 0.32));
        if (cells.Count < minCells)
        {
            return false;
        }
        // Deep header = labels are moderately wide (company names). Multi-line caption/title rows
        // (e.g. inside one large detector bbox) have much longer cells — treat them as wrapped headers.
        int median = cells.Select(v => v.Length).OrderBy(n => n).ToList()[cells.Count / 2];
        return median <= 18;
    }

    private static void DedupHeaderRun(TableGrid grid, int row)
    {
        if (row < 0 || row >= grid.Rows.Count)
        {
            return;
        }
        string[] cells = grid.Rows[row];
        for (int c = 0; c < cells.Length; c++)
        {
            cells[c] = DedupWords(cells[c]);
        }
    }

    /// <summary>Drops a word that repeats the word right before it (case-insensitive).</summary>
    private static string DedupWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text ?? "";
        }
        var words = Regex.Split(text.Trim(), @"[^\S\n]+").Where(p => p.Length > 0).ToList();
        var result = new List<string>();
        foreach (var word in words)
        {
            if (result.Count > 0 && string.Equals(result[^1], word, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            result.Add(word);
        }
        return string.Join(" ", result);
    }

    /// <summary>Two header rows without amounts that mostly occupy the same columns.</summary>
    private static bool CanStackHeaders(string[] upper, string[] lower)
    {
        if (HasAmount(upper) || HasAmount(lower))
        {
            return false;
        }
        var upperCols = OccupiedCols(upper);
        var lowerCols = OccupiedCols(lower);
        if (upperCols.Count == 0 || lowerCols.Count == 0)
        {
            return false;
        }
        bool bothSparse = IsSparseHeader(upper) && IsSparseHeader(lower);
        // Filled-column counts may differ by 1, or by 2 when both rows are sparse. Then at least
        // 65% of the smaller set, or 40% if both are sparse, must be shared. Example: 3 and 4
        // columns need 1.95, so 2 shared.
        if (Math.Abs(upperCols.Count - lowerCols.Count) > (bothSparse ? 2 : 1))
        {
            return false;
        }
        int shared = upperCols.Intersect(lowerCols).Count();
        double ratio = bothSparse ? 0.4 : 0.65;
        return shared >= Math.Min(upperCols.Count, lowerCols.Count) * ratio;
    }

    private static List<int> OccupiedCols(string[] row)
    {
        var cols = new List<int>();
        for (int c = 0; c < row.Length; c++)
        {
            if (!string.IsNullOrWhiteSpace(row[c]))
            {
                cols.Add(c);
            }
        }
        return cols;
    }

    /// <summary>
    /// Self-contained headers can wrap across MANY split parent rows, especially left of a fuzzy detail
    /// header. Resolve must only see this as ONE two-line lane header.
    /// </summary>
    private static void CollapseWrappedHeaders(TableGrid grid, List<List<Cell>> keptRows)
    {
        if (grid.Rows.Count < 2 || grid.RowStyles.Count != grid.Rows.Count)
        {
            return;
        }
        // The span runs from the first header row to the last. Non-header rows between them are
        // still sorted by sparseness and can be joined in.
        int start = grid.RowStyles.FindIndex(s => s.Kind == TableRowKind.Header);
        int end = grid.RowStyles.FindLastIndex(s => s.Kind == TableRowKind.Header);
        if (start < 0 || end < start)
        {
            return;
        }
        var sparse = new List<int>();
        var dense = new List<int>();
        for (int r = start; r <= end; r++)
        {
            if (IsSparseHeader(grid.Rows[r]))
            {
                sparse.Add(r);
            }
            else
            {
                dense.Add(r);
            }
        }
        // Dense rows are joined first with line breaks. Indexes shift after that, so the header
        // span and the sparse rows are found again before the second join.
        JoinIndexedRows(grid, keptRows, dense, "\n");
        start = grid.RowStyles.FindIndex(s => s.Kind == TableRowKind.Header);
        end = grid.RowStyles.FindLastIndex(s => s.Kind == TableRowKind.Header);
        if (start < 0 || end < start)
        {
            return;
        }
        sparse = new List<int>();
        for (int r = start; r <= end; r++)
        {
            if (r < grid.Rows.Count && IsSparseHeader(grid.Rows[r]))
            {
                sparse.Add(r);
            }
        }
        JoinIndexedRows(grid, keptRows, sparse, " ");
    }

    static void JoinIndexedRows(
        TableGrid grid,
        List<List<Cell>> keptRows,
        List<int> indexes,
        string sep)
    {
        if (indexes.Count < 2)
        {
            return;
        }
        // Duplicate or unordered indexes would fold a row twice or let a later removal shift one
        // still pending. Sorting makes indexes[0] the surviving top row.
        indexes = indexes.Distinct().OrderBy(i => i).ToList();
        int keep = indexes[0];
        int cols = grid.Rows[keep].Length;
        for (int k = 1; k < indexes.Count; k++)
        {
            int j = indexes[k];
            if (j <= keep || j >= grid.Rows.Count)
            {
                continue;
            }
            for (int c = 0; c < cols && c < grid.Rows[j].Length; c++)
            {
                grid.Rows[keep][c] = JoinCell(grid.Rows[keep][c], grid.Rows[j][c], sep);
            }
            if (j < keptRows.Count && keep < keptRows.Count)
            {
                keptRows[keep].AddRange(keptRows[j]);
            }
        }
        // Removal runs from the highest index down so each RemoveRow leaves the lower indexes
        // still pending removal valid. Rows are already folded into indexes[0], so only the copies
        // go.
        for (int k = indexes.Count - 1; k >= 1; k--)
        {
            if (indexes[k] > keep && indexes[k] < grid.Rows.Count)
            {
                RemoveRow(grid, keptRows, indexes[k]);
            }
        }
    }

    static bool IsSparseHeader(string[] row)
    {
        int filled = row.Count(v => !string.IsNullOrWhiteSpace(v));
        if (filled == 0)
        {
            return true;
        }
        int maxLen = row.Max(v => v?.Length ?? 0);
        // A row is sparse when few cells are filled (at most max(2, 28% of the columns)) and
        // either one cell is 10+ characters or at most two are filled. Example: 10 columns allow 3
        // filled. An all-empty row counts as sparse.
        int minCells = Math.Max(2, (int)Math.Ceiling(row.Length * 0.28));
        return filled <= minCells && (maxLen >= 10 || filled <= 2);
    }

    /// <summary>
    /// Explore emits wrapped labels or column tails ("İsimden
    /// kaynaklanan") as their own rows. A text-only label row directly above/below a
    /// value row is one wrapped cell — merge to the data row.
    /// </summary>
    private static void CollapseWrappedLabels(
        TableGrid grid,
        List<List<Cell>> keptRows)
    {
        if (grid.Rows.Count < 2 || grid.RowStyles.Count != grid.Rows.Count)
        {
            return;
        }
        // This walks bottom-up because RemoveRow(i) shifts only rows below i. A row that has just
        // absorbed its label can still take another wrapped label from the row above on the next
        // step.
        for (int i = grid.Rows.Count - 2; i >= 0; i--)
        {
            var ka = grid.RowStyles[i].Kind;
            var kb = grid.RowStyles[i + 1].Kind;
            if ((ka != TableRowKind.Data && ka != TableRowKind.Section)
                || (kb != TableRowKind.Data && kb != TableRowKind.Section))
            {
                continue;
            }
            string[] a = grid.Rows[i];
            string[] b = grid.Rows[i + 1];
            if (HasAmount(a) || !HasLabel(a) || !HasAmount(b) || !HasLabel(b))
            {
                continue;
            }
            if (!IsLabelWrap(a[0], b[0]))
            {
                continue;
            }
            // The text-only row a sits above the amount row b, so a's label goes first and a is
            // dropped. b keeps its own amounts and styles.
            b[0] = JoinCell(a[0], b[0], "\n");
            RemoveRow(grid, keptRows, i);
        }
        // Reverse direction: amount row above, caption fragment below.
        for (int i = grid.Rows.Count - 1; i >= 1; i--)
        {
            var k = grid.RowStyles[i].Kind;
            var prev = grid.RowStyles[i - 1].Kind;
            if (k != TableRowKind.Data || prev != TableRowKind.Data)
            {
                continue;
            }
            string[] label = grid.Rows[i];
            string[] data = grid.Rows[i - 1];
            if (HasAmount(label) || !HasLabel(label) || !HasAmount(data))
            {
                continue;
            }
            if (!IsLabelWrap(data[0], label[0]))
            {
                continue;
            }
            data[0] = JoinCell(data[0], label[0], "\n");
            RemoveRow(grid, keptRows, i);
        }
    }

    /// <summary>
    /// Ruling splits whose label and amounts land on neighbouring grid rows of the SAME block.
    /// </summary>
    private static void StitchSplitRows(
        TableGrid grid,
        List<List<Cell>> keptRows)
    {
        if (grid.Rows.Count < 2 || grid.RowStyles.Count != grid.Rows.Count)
        {
            return;
        }
        for (int i = grid.Rows.Count - 2; i >= 0; i--)
        {
            if (i + 1 >= grid.Rows.Count)
            {
                continue;
            }
            var ka = grid.RowStyles[i].Kind;
            var kb = grid.RowStyles[i + 1].Kind;
            if ((ka != TableRowKind.Data && ka != TableRowKind.Section)
                || (kb != TableRowKind.Data && kb != TableRowKind.Section))
            {
                continue;
            }
            string[] a = grid.Rows[i];
            string[] b = grid.Rows[i + 1];
            bool aLabel = HasLabel(a);
            bool bLabel = HasLabel(b);
            bool aAmount = HasAmount(a);
            bool bAmount = HasAmount(b);

            // The label-only row a sits over the amount-only row b. b takes a's label and a goes,
            // so the amounts keep their own row's styles and bounds.
            if (aLabel && !aAmount && bAmount && !bLabel)
            {
                // "Geçmiş Yıllar Zarar(-)" + next row ...
                b[0] = a[0];
                // The loop runs downward from Rows.Count - 2. After this removal, i - 1 pairs with
                // the row just stitched.
                RemoveRow(grid, keptRows, i);
            }
            else if (aAmount && !aLabel && bLabel && !bAmount)
            {
                // ... row + "18 Temettü Dağıtımı Yapılmadığına İlişkin"
                a[0] = b[0];
                RemoveRow(grid, keptRows, i + 1);
            }
        }
    }

    private static bool HasAmount(string[] row)
    {
        // Column 0 is the label and is ignored. Zero placeholders count as amounts.
        return row.Skip(1).Any(v => LooksValue(v) || ExcelValue.IsZeroPlaceholder(v));
    }

    private static bool HasLabel(string[] row)
    {
        return row.Length > 0 && !string.IsNullOrWhiteSpace(row[0]);
    }

    /// <summary>
    /// `first` / `second` are vertically adjacent in the SAME y-block.
    /// Wrapped labels are usually lowercase continuations, bracketed tails or connector/legal-suffix
    /// fragments; new section lines and standalone labels are not wraps.
    /// </summary>
    private static bool IsLabelWrap(string first, string second)
    {
        first = first?.Trim() ?? "";
        second = second?.Trim() ?? "";
        if (first.Length == 0 || second.Length == 0)
        {
            return false;
        }
        if (LooksNewLabel(first) || LooksNewLabel(second))
        {
            return false;
        }
        // A capitalised multi-word second line is its own row, unless the first line ends
        // mid-phrase ("ilişkin", "ve", trailing "/").
        if (LooksStandaloneLabel(second) && !LooksIncompleteLabel(first))
        {
            return false;
        }
        if (second.StartsWith("- ") || second.StartsWith("– ") || second.StartsWith("— "))
        {
            return false;
        }
        if (second.StartsWith('(') || second.StartsWith('['))
        {
            return true;
        }
        if (Regex.IsMatch(second, @"^(ve|ile|Tic\.|San\.|Ltd\.|A\.Ş\.|A\.S\.)", RegexOptions.IgnoreCase))
        {
            return true;
        }
        if (char.IsLower(second[0]))
        {
            return true;
        }
        // A first line ending in a period ends the label. A trailing legal suffix such as "A.Ş."
        // is stripped first, so a company name still allows a wrap.
        string stripped = Regex.Replace(first, @"\s*(A\.Ş\.|A\.S\.|Ltd\.|Inc\.)\s*$", "", RegexOptions.IgnoreCase).Trim();
        if (stripped.EndsWith('.') && stripped.Length == first.Length)
        {
            return false;
        }
        // As a fallback, short lines count as a wrap: first up to 64 chars, second up to 72, and
        // the second must not start with a digit.
        return first.Length <= 64 && second.Length <= 72 && !Regex.IsMatch(second, @"^\d");
    }

    private static bool LooksNewLabel(string text)
    {
        return Regex.IsMatch(
            text,
            @"bakiyesi|^\d{1,2}\s|tarihleri|toplam kapsamlı|^toplam\b|sermaye artırımı|transferler|ödenen temettü",
            RegexOptions.IgnoreCase);
    }

    private static bool LooksIncompleteLabel(string text)
    {
        return Regex.IsMatch(
            text.Trim(),
            @"nedeniyle|ilişkin|ait$|olan$|ve$|ile$|/$",
            RegexOptions.IgnoreCase);
    }

    /// <summary>Multi-word label with at least two capitalised words — a row of its own, not a wrap fragment.</summary>
    private static bool LooksStandaloneLabel(string text)
    {
        var words = Regex.Split(text.Trim(), @"\s+").Where(w => w.Length > 0).ToList();
        if (words.Count < 2)
        {
            return false;
        }
        return words.Count(w => w.Length > 0 && char.IsUpper(w[0])) >= 2;
    }

    private static void JoinRowRange(
        TableGrid grid,
        List<List<Cell>> keptRows,
        int start,
        int end,
        string sep)
    {
        // start..end must be valid row indexes. Rows are removed from the bottom up so the indexes
        // left still point at the rows already merged.
        int cols = grid.Rows[start].Length;
        for (int j = start + 1; j <= end; j++)
        {
            for (int c = 0; c < cols && c < grid.Rows[j].Length; c++)
            {
                grid.Rows[start][c] = JoinCell(grid.Rows[start][c], grid.Rows[j][c], sep);
            }
            if (j < keptRows.Count && start < keptRows.Count)
            {
                keptRows[start].AddRange(keptRows[j]);
            }
        }
        for (int j = end; j > start; j--)
        {
            RemoveRow(grid, keptRows, j);
        }
    }

    /// <summary>Join label fragments once; when one fragment already contains the other, keep the longer.</summary>
    private static string JoinCell(string a, string b, string sep)
    {
        a = (a ?? "").Trim();
        b = (b ?? "").Trim();
        if (a.Length == 0)
        {
            return b;
        }
        if (b.Length == 0)
        {
            return a;
        }
        // Containment is case-insensitive. Example: "Ticaret" + "TİCARET A.Ş." keeps the longer
        // one instead of repeating text.
        if (a.Contains(b, StringComparison.OrdinalIgnoreCase))
        {
            return a;
        }
        if (b.Contains(a, StringComparison.OrdinalIgnoreCase))
        {
            return b;
        }
        return a + sep + b;
    }

    /// <summary>
    /// Fused exports wrap one logical company row across physical grid rows: a label-only row directly
    /// above or below a full data row (dense tables). Merges only the boundary pair, never adjacent data rows.
    /// </summary>
    public static void MergeWrappedExportRows(TableGrid grid)
    {
        if (grid.Rows.Count < 2)
        {
            return;
        }
        PadRows(grid);
        // This is a throwaway list. This public entry has no token rows, so RemoveRow's index
        // checks leave it untouched.
        var removed = new List<List<Cell>>();
        for (int i = grid.Rows.Count - 2; i >= 0; i--)
        {
            if (i + 1 >= grid.Rows.Count)
            {
                continue;
            }
            string[] a = grid.Rows[i];
            string[] b = grid.Rows[i + 1];
            if (SkipWrap(a) || SkipWrap(b))
            {
                continue;
            }
            bool aSparse = IsSparseLabelRow(a);
            bool bRich = IsRichDataRow(b);
            // A label-only row above a row with other cells is taken in when the host has no label
            // or the two labels read as a wrap.
            if (aSparse && bRich && (!HasLabel(b) || IsLabelWrap(a[0], b[0])))
            {
                // Only the host's empty cells are filled from the fragment. Cells the host already
                // has stay as they are.
                AbsorbRow(b, a, true);
                RemoveRow(grid, removed, i);
            }
        }
        for (int i = grid.Rows.Count - 1; i >= 1; i--)
        {
            string[] sparse = grid.Rows[i];
            string[] rich = grid.Rows[i - 1];
            if (SkipWrap(sparse) || SkipWrap(rich))
            {
                continue;
            }
            if (IsSparseLabelRow(sparse) && IsRichDataRow(rich) && IsLabelWrap(rich[0], sparse[0]))
            {
                AbsorbRow(rich, sparse, false);
                RemoveRow(grid, removed, i);
            }
        }
    }

    /// <summary>
    /// Caption, column-header and company-register heading rows (title, share ratio, line of
    /// business) are never merged as wraps.
    /// </summary>
    private static bool SkipWrap(string[] row)
    {
        string joined = string.Join(" ", row.Where(v => !string.IsNullOrWhiteSpace(v)));
        return LooksCaptionText(joined)
               || LooksLikeColumnHeader(row)
               || Regex.IsMatch(joined, @"unvan|ortakl[ıi]k oran|faaliyet konusu|kay[ıi]tl[ıi]\s*oldu[gğ]u", RegexOptions.IgnoreCase);
    }

    /// <summary>Label in column 0 only — typical wrap fragment, not a new company row.</summary>
    private static bool IsSparseLabelRow(string[] row)
    {
        if (!HasLabel(row))
        {
            return false;
        }
        return row.Skip(1).All(string.IsNullOrWhiteSpace);
    }

    /// <summary>Data row with at least one other cell — the "host" gridline block, not another label-only pair.</summary>
    private static bool IsRichDataRow(string[] row)
    {
        return row.Skip(1).Count(v => !string.IsNullOrWhiteSpace(v)) >= 1;
    }

    private static void AbsorbRow(string[] dest, string[] src, bool srcFirst)
    {
        dest[0] = srcFirst
            ? JoinCell(src[0], dest[0], "\n")
            : JoinCell(dest[0], src[0], "\n");
        for (int c = 1; c < dest.Length && c < src.Length; c++)
        {
            if (string.IsNullOrWhiteSpace(dest[c]))
            {
                dest[c] = src[c];
            }
        }
    }

    /// <summary>
    /// Every row list is trimmed only where it reaches the index. This keeps Rows, RowStyles,
    /// CellStyles, CellBounds and keptRows in step even when some are shorter.
    /// </summary>
    private static void RemoveRow(TableGrid grid, List<List<Cell>> keptRows, int index)
    {
        if (index < 0 || index >= grid.Rows.Count)
        {
            return;
        }
        grid.Rows.RemoveAt(index);
        if (index < grid.RowStyles.Count)
        {
            grid.RowStyles.RemoveAt(index);
        }
        if (index < grid.CellStyles.Count)
        {
            grid.CellStyles.RemoveAt(index);
        }
        if (index < grid.CellBounds.Count)
        {
            grid.CellBounds.RemoveAt(index);
        }
        if (index < keptRows.Count)
        {
            keptRows.RemoveAt(index);
        }
    }
}
