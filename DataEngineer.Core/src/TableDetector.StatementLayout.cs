/*
 * Builds table grids from positioned PDF words and ruling lines, then restyles them for
 * statement-style export. Row boundaries come from grouped word rows, with wrapped single-column
 * rows folded into the next multi-column row. Column boundaries come from clustered rule
 * midpoints. FillGuideGrid places words into row-guide and column bands, then runs a fixed chain
 * of merge, cleanup and annotate passes. The export passes rebuild header blocks, row kinds and
 * group headers that span year columns, and they rely on grid.Rows, RowStyles, CellStyles and
 * CellBounds staying index-aligned by row whenever a row is inserted or removed.
 */
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

public static partial class TableDetector
{
    /// <summary>
    /// Returns horizontal boundary positions: the two outer edges of bounds plus one edge per
    /// multi-column row. Consecutive single-column rows collect into a pending block. The boundary
    /// added before the next multi-column row is the smaller of the block's and that row's top Y,
    /// so the block and the row share one band.
    /// </summary>
    private static List<double> InferRowAxes(List<TextToken> words, PdfRect bounds, double charW)
    {
        var rows = GroupRowsByOverlap(words);
        // With zero or one row there is nothing to split, so the grid gets a single band spanning
        // bounds.
        if (rows.Count < 2)
        {
            return [bounds.Y + bounds.Height, bounds.Y];
        }

        var left = bounds.X;
        // Flooring at 1 keeps the percentage thresholds in SingleColumn positive when bounds has
        // zero or negative width.
        var width = Math.Max(1.0, bounds.Width);
        var positions = new List<double> { bounds.Y + bounds.Height, bounds.Y };

        // Null means no pending single-column block; prevTop holds the block's smallest top Y
        // while one is pending.
        double? prevBottom = null;
        var prevTop = 0.0;
        foreach (var row in rows)
        {
            var rowBottom = row.Max(w => w.Bounds.Y + w.Bounds.Height);
            var rowTop = row.Min(w => w.Bounds.Y);
            if (SingleColumn(row, leftX: left, contentWidth: width))
            {
                if (prevBottom is null)
                {
                    prevBottom = rowBottom;
                    prevTop = rowTop;
                }
                else
                {
                    prevBottom = Math.Max(prevBottom.Value, rowBottom);
                    prevTop = Math.Min(prevTop, rowTop);
                }

                continue;
            }

            // Clearing prevBottom ends the pending block, so the next single-column row starts a
            // fresh one.
            positions.Add(prevBottom is null ? rowTop : Math.Min(prevTop, rowTop));
            prevBottom = null;
        }

        // A trailing block with no multi-column row after it still gets its own top boundary.
        if (prevBottom is not null)
        {
            positions.Add(prevTop);
        }

        // Nearby boundaries are averaged within max(3.2, 0.9 × charW). For example, charW 5 gives
        // a tolerance of 4.5, so 100.0 and 103.5 collapse to 101.75.
        return ClusterPositions(positions, Math.Max(3.2, charW * 0.9));
    }

    /// <summary>
    /// A row sits in one column when its words run on with no column-sized gap and cover at most
    /// 60% of the table width from its left edge, as wrapped labels and captions do.
    /// </summary>
    private static bool SingleColumn(List<TextToken> row, double leftX, double contentWidth)
    {
        var sorted = row.OrderBy(w => w.Bounds.X).ToList();
        // The gap threshold is max(12, 4% of width). A width of 500 gives 20, so any gap wider
        // than 20 between neighbouring words counts as a column break.
        double gapLimit = Math.Max(12.0, contentWidth * 0.04);
        for (int i = 1; i < sorted.Count; i++)
        {
            if (sorted[i].Bounds.X - (sorted[i - 1].Bounds.X + sorted[i - 1].Bounds.Width) > gapLimit)
                return false;
        }

        double right = sorted.Max(w => w.Bounds.X + w.Bounds.Width);
        // A lone word always counts as one column. Otherwise the span from min(leftX, first word
        // X) to the rightmost word edge must stay within 60% of the width, which is 300 for a
        // width of 500.
        return sorted.Count == 1 || right - Math.Min(leftX, sorted[0].Bounds.X) <= contentWidth * 0.6;
    }

    /// <summary>
    /// Turns n ordered boundaries into n−1 consecutive spans; fewer than two boundaries give an
    /// empty list. For example, [300, 280, 260] gives (300, 280) and (280, 260).
    /// </summary>
    private static List<(double YTop, double YBottom)> PairRows(List<double> rowYDesc)
    {
        var spans = new List<(double, double)>();
        for (var i = 0; i < rowYDesc.Count - 1; i++)
        {
            spans.Add((rowYDesc[i], rowYDesc[i + 1]));
        }

        return spans;
    }

    /// <summary>
    /// Single-link clustering in ascending order. Each value is compared with the last member of
    /// the current cluster, not the first, so a chain 0, 3, 6 with tol 3.2 becomes one cluster
    /// averaging 3. The output is sorted ascending, and empty input returns empty.
    /// </summary>
    private static List<double> ClusterPositions(List<double> values, double tol)
    {
        if (values.Count == 0)
        {
            return [];
        }

        var sorted = values.OrderBy(v => v).ToList();
        var clusters = new List<List<double>> { new() { sorted[0] } };
        for (var i = 1; i < sorted.Count; i++)
        {
            var current = clusters[^1];
            if (sorted[i] - current[^1] <= tol)
            {
                clusters[^1].Add(sorted[i]);
            }
            else
            {
                clusters.Add([sorted[i]]);
            }
        }

        return clusters.Select(g => g.Average()).ToList();
    }

    private static List<double> StrongAxes(IReadOnlyList<PdfRule> rules, bool vertical, PdfRect bounds, double tol)
    {
        // For vertical axes the range is the X extent of bounds; for horizontal axes it is the Y
        // extent.
        var min = vertical ? bounds.X : bounds.Y;
        var max = vertical ? bounds.X + bounds.Width : bounds.Y + bounds.Height;
        var raw = new List<double> { min, max };
        foreach (var r in rules)
        {
            if (r.Vertical != vertical)
            {
                continue;
            }

            var pos = vertical ? (r.X1 + r.X2) / 2.0 : (r.Y1 + r.Y2) / 2.0;
            // Rules whose midpoint lies up to 2 units outside the range are kept but clamped onto
            // the edge, so they merge with the boundary axis.
            if (pos >= min - 2.0 && pos <= max + 2.0)
            {
                raw.Add(Math.Clamp(pos, min, max));
            }
        }

        var clusters = ClusterPositions(raw, tol);
        var boundLength = Math.Max(1.0, max - min);
        // minInk is min(18, 10% of the span). A span of 100 gives 10, so rule pieces of lengths 6
        // and 5 near one axis total 11 and keep it.
        var minInk = Math.Min(18.0, boundLength * 0.10);
        var strong = new List<double>();
        foreach (var axis in clusters)
        {
            var atBounds = (axis - min) <= tol + 1.0 || max - axis <= tol + 1.0;
            var ink = 0.0;
            // Ink is summed over every rule of this orientation whose midpoint lies within tol +
            // 0.8 of the axis, including rules the range filter above dropped.
            foreach (var r in rules)
            {
                if (r.Vertical != vertical)
                {
                    continue;
                }
                var pos = vertical ? (r.X1 + r.X2) / 2.0 : (r.Y1 + r.Y2) / 2.0;
                if (Math.Abs(pos - axis) <= tol + 0.8)
                {
                    ink += vertical ? Math.Abs(r.Y2 - r.Y1) : Math.Abs(r.X2 - r.X1);
                }
            }

            if (atBounds || ink >= minInk)
            {
                strong.Add(axis);
            }
        }

        // When fewer than two axes qualify as strong, every clustered axis is returned instead, so
        // the result never falls back to a single line.
        return strong.Count < 2 ? clusters : strong;
    }

    /// <summary>
    /// Fills a grid whose columns are bands derived from the column rectangles and whose rows are
    /// the row-guide rectangles, ordered by descending centre Y. Words are assigned to a row band
    /// by centre Y with 0.5 tolerance, so a word centred on a shared edge can land in two bands.
    /// rowKeptCells and rowColSpans stay parallel to grid.Rows, and the cleanup passes remove rows
    /// from both together.
    /// </summary>
    private static TableGrid FillGuideGrid(
        List<TextToken> words,
        int page,
        PdfRect bounds,
        IReadOnlyList<PdfRect> columns,
        IReadOnlyList<PdfRect> rowGuides,
        IReadOnlyList<PdfFill> fills,
        IReadOnlyList<TableCellMerge>? merges)
    {
        var colsSorted = columns.OrderBy(c => c.X).ToList();
        var left = bounds.X;
        var right = bounds.X + Math.Max(1.0, bounds.Width);
        // Median per-character width of the words; Math.Max(1, Length) avoids dividing by zero for
        // empty text.
        var charW = Percentile(words.Select(w => w.Bounds.Width / Math.Max(1, w.Text.Length)).ToList(), 0.5);
        var ys = BandsFromGuides(colsSorted, left, right, [], charW);
        var rowBands = rowGuides
            .OrderByDescending(r => r.Y + r.Height / 2.0)
            .ToList();

        var grid = new TableGrid { Page = page, Bounds = bounds };
        var rowKeptCells = new List<List<Cell>>();
        var rowColSpans = new List<int[]>();

        foreach (var band in rowBands)
        {
            var inBand = words
                .Where(w =>
                {
                    var cy = w.Bounds.Y + w.Bounds.Height / 2.0;
                    return cy >= band.Y - 0.5 && cy <= band.Y + band.Height + 0.5;
                })
                .ToList();
            // Each row has at least one cell, even when no column bands were produced.
            var cells = new string[Math.Max(1, ys.Count)];
            Array.Fill(cells, "");
            var colSpans = new int[cells.Length];
            Array.Fill(colSpans, 1);
            var kept = new List<Cell>();
            var lines = inBand.Count == 0 ? [] : GroupRowsByOverlap(inBand);
            foreach (var line in lines)
            {
                // The separator is chosen once per line: the first line joins its cells with
                // spaces, and later lines within the same band add text with newlines.
                var sep = kept.Count == 0 ? " " : "\n";
                foreach (var cell in MergeRowForExact(line, charW))
                {
                    // The start column is probed min(3, 10% of width) inside the left edge, and
                    // the end column 0.5 inside the right edge. A cell at X 100 with width 40
                    // probes 103 and 139.5.
                    var c0 = BandOf(cell.X + Math.Min(3, cell.Width * 0.1), ys);
                    var c1 = BandOf(cell.X + Math.Max(1, cell.Width) - 0.5, ys);
                    // Cells whose start falls outside the column range are dropped and not
                    // recorded as kept.
                    if (c0 >= 0 && c0 < cells.Length)
                    {
                        cells[c0] = JoinCell(cells[c0], NormalizeCell(cell.Text), sep);
                        // The span covers c0 through c1, at least 1, and keeps the widest seen.
                        // For example, c0 1 and c1 3 give 3.
                        colSpans[c0] = Math.Max(colSpans[c0], Math.Max(1, c1 - c0 + 1));
                        kept.Add(cell);
                    }
                }
            }

            grid.Rows.Add(cells);
            rowKeptCells.Add(kept);
            rowColSpans.Add(colSpans);
        }

        // Pass order matters. Spans and merges apply before header stacking, and Annotate is rerun
        // after each group of passes that change rows, because later passes read the annotations.
        PadRows(grid);
        Annotate(grid, ys);
        ApplyColSpans(grid, rowColSpans);
        // Caller-supplied merges are applied ahead of the ones inferred from word positions.
        var allMerges = new List<TableCellMerge>();
        if (merges is not null && merges.Count > 0)
        {
            allMerges.AddRange(merges);
        }
        allMerges.AddRange(InferCellMerges(words, colsSorted, rowBands));
        ApplyMerges(grid, allMerges);
        ApplyMergeTexts(grid, allMerges);
        CollapseHeaderStacks(grid, rowKeptCells);
        Annotate(grid, ys);
        // 1. Tamamen boş satırları sil.
        DropBlankRows(grid, rowKeptCells);
        // 2. Yalnız etiketli satırları bir önceki veri satırına taşı.
        CollapseWrappedLabels(grid, rowKeptCells);
        // 3. Bölünmüş satırları yeniden birleştir.
        StitchSplitRows(grid, rowKeptCells);
        Annotate(grid, ys);
        FillGeometry(grid, ys, rowKeptCells, rowBands, words, fills);
        DetectMerges(grid, words, ys);
        SpanPhraseCells(grid, rowKeptCells, ys);
        ApplyTitleSpans(grid);
        EnsureCellStyles(grid);
        SyncCellBoundsWidth(grid);
        return grid;
    }

    private static void DropBlankRows(TableGrid grid, List<List<Cell>> keptRows)
    {
        // Iterating from the last row down keeps the indices still to be visited valid after each
        // removal.
        for (var r = grid.Rows.Count - 1; r >= 0; r--)
        {
            if (!grid.Rows[r].Any(v => !string.IsNullOrWhiteSpace(v)))
            {
                RemoveRow(grid, keptRows, r);
            }
        }
    }

    /// <summary>
    /// Counts a word as selected when it is mostly inside rect, or when its centre lies within rect
    /// padded by pad on every side. The intersect check only filters early, so the centre test
    /// decides. With rect X 10, width 100 and pad 2, a centre X of 111 passes and 113 fails.
    /// </summary>
    public static bool TouchesSelection(TextToken word, PdfRect rect, double pad)
    {
        if (MostlyInside(word, rect))
        {
            return true;
        }

        var b = word.Bounds;
        var inflated = new PdfRect
        {
            X = rect.X - pad,
            Y = rect.Y - pad,
            Width = rect.Width + pad * 2,
            Height = rect.Height + pad * 2,
        };
        if (!inflated.Intersects(b) && !inflated.ContainsPoint(b.X + b.Width / 2, b.Y + b.Height / 2))
        {
            return false;
        }

        var rawCx = b.X + b.Width / 2.0;
        var rawCy = b.Y + b.Height / 2.0;
        return rawCx >= rect.X - pad && rawCx <= rect.X + rect.Width + pad &&
               rawCy >= rect.Y - pad && rawCy <= rect.Y + rect.Height + pad;
    }

    /// <summary>
    /// Spans are only ever raised, never lowered. Rows beyond the shorter of the style list and the
    /// span list are left unchanged.
    /// </summary>
    private static void ApplyColSpans(TableGrid grid, List<int[]> colSpans)
    {
        EnsureCellStyles(grid);
        var rows = Math.Min(grid.CellStyles.Count, colSpans.Count);
        for (var r = 0; r < rows; r++)
        {
            var spans = colSpans[r];
            var st = grid.CellStyles[r];
            var cols = Math.Min(st.Length, spans.Length);
            for (var c = 0; c < cols; c++)
            {
                st[c].ColSpan = Math.Max(st[c].ColSpan, Math.Max(1, spans[c]));
            }
        }
    }

    private static void ApplyMergeTexts(TableGrid grid, IReadOnlyList<TableCellMerge> merges)
    {
        // Merges are processed in row then column order. Single-column merges and anchors outside
        // the grid are skipped.
        foreach (var m in merges.OrderBy(m => m.Row).ThenBy(m => m.Col))
        {
            if (m.ColSpan < 2 || m.Row < 0 || m.Row >= grid.Rows.Count)
            {
                continue;
            }

            var row = grid.Rows[m.Row];
            if (m.Col >= row.Length)
            {
                continue;
            }

            // Gathers the trimmed non-blank texts across the span and blanks every covered cell
            // except the anchor. ["Net", "", "kar"] with span 3 becomes "Net kar", "", "". When
            // all covered cells are blank, the anchor stays untouched.
            var parts = new List<string>();
            var end = Math.Min(row.Length, m.Col + Math.Max(1, m.ColSpan));
            for (var c = m.Col; c < end; c++)
            {
                if (!string.IsNullOrWhiteSpace(row[c]))
                {
                    parts.Add(row[c].Trim());
                }
                if (c > m.Col)
                {
                    row[c] = "";
                }
            }

            if (parts.Count > 0)
            {
                row[m.Col] = DedupWords(string.Join(" ", parts));
            }
        }
    }

    public static TableGrid BuildFromLayout(List<TextToken> words, int page, PdfRect bounds)
    {
        return Build(words, page, bounds, null, null, null, null, statementLayout: false, polish: true);
    }

    /// <summary>
    /// Sayfadaki kelimelerden tablo kurar.
    /// </summary>
    public static TableGrid FromWords(IReadOnlyList<TextToken> words, int page, PdfRect bounds)
    {
        // Copies the read-only word list into a List before building, with the same options as
        // BuildFromLayout.
        return Build(words.ToList(), page, bounds, null, null, null, null, statementLayout: false, polish: true);
    }

    public static bool LooksLikeStatement(TableGrid grid)
    {
        if (grid.Rows.Count == 0)
        {
            return false;
        }

        // Only the first 16 rows are scanned, with null rows treated as empty, and the match
        // against the keyword pattern is case-insensitive.
        var text = string.Join(" ", grid.Rows.Take(16).SelectMany(r => r ?? Array.Empty<string>()));
        return Regex.IsMatch(
            text,
            @"dipnot|varl[ıi]klar|y[uü]k[uü]ml[uü]l[uü]k|ba[gğı]ims[iı]z\s*denetim|31\s*aral[ıi]k|finansal\s*durum|konsolide",
            RegexOptions.IgnoreCase);
    }

    public static void EnsureStylesForExport(TableGrid grid)
    {
        if (grid.Rows.Count == 0)
        {
            return;
        }

        PadRows(grid);
        ApplyTitleSpans(grid);
        ApplyLabelIndents(grid);
        EnsureCellStyles(grid);
        SyncCellBoundsWidth(grid);
        // Without stored shares, every column gets an equal share of the widest row; 4 columns
        // give 0.25 each.
        if (grid.ColumnWidthShare.Count == 0)
        {
            var cols = grid.Rows.Max(r => r.Length);
            grid.ColumnWidthShare = Enumerable.Range(0, cols)
                .Select(_ => 1.0 / cols)
                .ToList();
        }
    }

    /// <summary>Export: sütun payları, sayısal hizalama, başlık/bölüm stili.</summary>
    public static void FinalizeExcelLayout(TableGrid grid)
    {
        if (grid.Rows.Count == 0)
        {
            return;
        }

        // Column shares and numeric flags are captured before the passes and restored afterwards
        // only when they were non-empty. This overrides any recomputation RefreshRowKinds made
        // during the passes.
        var prePadColSharePreserved = grid.ColumnWidthShare.ToList();
        var prePadNumericPreserved = grid.NumericColumns.ToList();
        PadRows(grid);
        // CollapseTitleRows runs both before and after ForceHeaderBlock, because that pass
        // rewrites and removes rows in the header area.
        CollapseTitleRows(grid);
        ForceHeaderBlock(grid);
        CollapseTitleRows(grid);
        RefreshRowKinds(grid);
        ApplyTitleSpans(grid);
        ApplyStatementHeaderLayout(grid);
        ApplyAuditPeriodGroupHeader(grid);
        FitTitleInkBounds(grid);
        MarkStatementLines(grid);
        ApplyLabelIndents(grid);
        EnsureCellStyles(grid);
        if (prePadColSharePreserved.Count > 0)
        {
            grid.ColumnWidthShare = prePadColSharePreserved;
        }
        if (prePadNumericPreserved.Count > 0)
        {
            grid.NumericColumns = prePadNumericPreserved;
        }
    }

    /// <summary>
    /// Sayısal sütunları ve başlık/bölüm/veri satır türlerini yeniden belirler.
    /// </summary>
    private static void RefreshRowKinds(TableGrid grid)
    {
        if (grid.Rows.Count == 0)
        {
            return;
        }

        // Numeric flags are rebuilt only when their count differs from the widest row. Column 0 is
        // never numeric. A column is numeric when at least max(1, 28% of its non-empty values)
        // look like amounts or zero placeholders; 10 non-empty values need 3.
        var cols = grid.Rows.Max(r => r.Length);
        if (grid.NumericColumns.Count != cols)
        {
            grid.NumericColumns = new List<bool>(new bool[cols]);
            for (var c = 0; c < cols; c++)
            {
                var vals = grid.Rows
                    .Select(r => c < r.Length ? r[c] : "")
                    .Where(v => v.Length > 0)
                    .ToList();
                var amountLike = vals.Count(v => LooksValue(v) || ExcelValue.IsZeroPlaceholder(v));
                grid.NumericColumns[c] = c > 0 && vals.Count > 0 && amountLike >= Math.Max(1.0, vals.Count * 0.28);
            }
        }

        // Starting above the first amount row, rows are walked upward while they look like column
        // headers. If the first amount row is 5, rows 4 and 3 pass and row 2 fails, then rows 0–2
        // are Title, 3–4 Header, and the rest Section or Data.
        var firstNumeric = FirstAmountRow(grid);
        var headerEnd = firstNumeric;
        for (var r = firstNumeric - 1; r >= 0; r--)
        {
            if (!LooksLikeColumnHeader(grid.Rows[r]))
            {
                break;
            }
            headerEnd = r;
        }

        grid.HeaderRowCount = firstNumeric;
        grid.RowStyles.Clear();
        for (var r = 0; r < grid.Rows.Count; r++)
        {
            var row = grid.Rows[r];
            var kind = r < headerEnd
                ? TableRowKind.Title
                : r < firstNumeric
                    ? TableRowKind.Header
                    : IsSection(row, grid.NumericColumns) ? TableRowKind.Section : TableRowKind.Data;

            var label = row.FirstOrDefault() ?? "";
            // RowStyles is rebuilt from scratch, one entry per row. The thick top goes on the
            // first header row. Thick bottoms go on sections, the last row, the last header row
            // and labels matching the balance pattern.
            grid.RowStyles.Add(new TableRowStyle
            {
                Kind = kind,
                ThickTop = kind == TableRowKind.Header && r == headerEnd,
                ThickBottom = kind == TableRowKind.Section ||
                              r == grid.Rows.Count - 1 ||
                              (kind == TableRowKind.Header && r == firstNumeric - 1) ||
                              Regex.IsMatch(label, @"Aral[ıi]k.*bakiyesi", RegexOptions.IgnoreCase),
            });
        }
    }

    /// <summary>
    /// Returns the first row holding an amount-like value in a numeric column, or Rows.Count when
    /// there is none, which makes every row precede the data.
    /// </summary>
    private static int FirstAmountRow(TableGrid grid)
    {
        for (var r = 0; r < grid.Rows.Count; r++)
        {
            var row = grid.Rows[r];
            for (var c = 0; c < row.Length; c++)
            {
                if (c < grid.NumericColumns.Count && grid.NumericColumns[c] && LooksAmountValue(row[c]))
                {
                    return r;
                }
            }
        }

        return grid.Rows.Count;
    }

    /// <summary>
    /// İlk tutar satırından önceki, başlık yazısı olmayan etiket satırlarını en fazla iki
    /// başlık satırında birleştirir: uzun tek metin satırları ve diğer etiket satırları.
    /// </summary>
    private static void ForceHeaderBlock(TableGrid grid)
    {
        // With the first amount row at 0 or 1, there is no header block to fold.
        var firstNum = FirstAmountRow(grid);
        if (firstNum <= 1)
        {
            return;
        }

        var st = 0;
        // Leading caption rows are skipped and left unchanged.
        while (st < firstNum &&
               LooksCaptionText(string.Join(" ", grid.Rows[st].Where(v => !string.IsNullOrWhiteSpace(v)))))
        {
            st++;
        }

        // Two or fewer remaining header rows are already compact.
        if (firstNum - st <= 2)
        {
            return;
        }

        // En fazla iki dolu hücresi olan ve 14+ karakterlik metin taşıyan satırlar metin satırı sayılır.
        var colN = grid.Rows[st].Length;
        var textRow = new string[colN];
        var otherRow = new string[colN];
        Array.Fill(textRow, "");
        Array.Fill(otherRow, "");
        for (var r = st; r < firstNum; r++)
        {
            var row = grid.Rows[r];
            var nonBlank = row.Count(v => !string.IsNullOrWhiteSpace(v));
            var maxLen = row.Max(v => v?.Length ?? 0);
            // Example: a row with one filled cell holding "Toplam kapsamlı gelir" (21 characters)
            // is a text line, while a row with three short year labels is not.
            var isTextLine = nonBlank <= 2 && maxLen >= 14;
            for (var c = 0; c < row.Length && c < colN; c++)
            {
                if (string.IsNullOrWhiteSpace(row[c]))
                {
                    continue;
                }

                if (isTextLine)
                {
                    textRow[c] = JoinCell(textRow[c], row[c], " ");
                }
                else
                {
                    otherRow[c] = JoinCell(otherRow[c], row[c], "\n");
                }
            }
        }

        // Only grid.Rows changes here. With st 1 and the first amount row at 5, rows 1–4 become
        // textRow at 1 and otherRow at 2, and rows 3–4 are removed. Cells past row st's width are
        // dropped.
        grid.Rows[st] = textRow;
        if (otherRow.Any(v => !string.IsNullOrWhiteSpace(v)))
        {
            if (st + 1 < firstNum)
            {
                grid.Rows[st + 1] = otherRow;
            }
            else
            {
                grid.Rows.Insert(st + 1, otherRow);
                firstNum++;
            }

            for (var r = firstNum - 1; r > st + 1; r--)
            {
                grid.Rows.RemoveAt(r);
            }
        }
        else
        {
            // With no other-row content, every folded row after st is removed, leaving textRow
            // alone.
            for (var r = firstNum - 1; r > st; r--)
            {
                grid.Rows.RemoveAt(r);
            }
        }
    }

    private static void ApplyStatementHeaderLayout(TableGrid grid)
    {
        // Relies on RowStyles kinds set earlier by RefreshRowKinds, read by row index.
        var headerRows = Enumerable.Range(0, grid.RowStyles.Count)
            .Where(i => grid.RowStyles[i].Kind == TableRowKind.Header)
            .ToList();
        if (headerRows.Count == 0)
        {
            return;
        }

        EnsureCellStyles(grid);
        // The packed ARGB value of a near-black colour is used for both the borders and the group
        // header placement.
        var hdr = System.Drawing.Color.FromArgb(33, 37, 41).ToArgb();

        // En alt başlık satırının alt kenarlığı koyu renkte çizilir.
        var bottom = headerRows[^1];
        foreach (var s in grid.CellStyles[bottom])
        {
            s.BorderBottom = hdr;
        }

        if (headerRows.Count < 2)
        {
            return;
        }

        // The second-to-last header row receives the group labels, and the last header row
        // supplies the columns they span.
        var detail = headerRows[^2];
        var baseRow = grid.Rows[detail];
        var subRow = grid.Rows[bottom];
        RepairDetailHeaderPhrases(subRow);
        var firstYear = FirstMatch(baseRow, @"kapsaml[ıi]|s[ıi]n[ıi]fland[ıi]r|giderler");
        var secondYear = FirstMatch(baseRow, @"birikmi[sş]\s*kar");
        if (firstYear is null && secondYear is null)
        {
            return;
        }

        var tangibleCol = IndexOf(subRow, @"maddi|duran\s*varl[ıi]k");
        var definedBenefitCol = IndexOf(subRow, @"tan[ıi]mlanm[ıi][sş]|fayda\s*plan");
        var priorYearCol = IndexOf(subRow, @"ge[cç]mi[sş]\s*y[ıi]l");
        var periodProfitCol = IndexOf(subRow, @"d[öo]nem\s*kar");
        if (firstYear is not null)
        {
            // If no matching subheader column is found, the groups fall back to columns 3 and 6. A
            // span is always at least 2 columns. Example: tangibleCol 3 and definedBenefitCol 5 give a span of 3.
            var start = tangibleCol >= 1 ? tangibleCol : 3;
            var span = definedBenefitCol > start ? definedBenefitCol - start + 1 : 2;
            // The span's upper bound is the columns left after start, but never below 2.
            span = Math.Clamp(span, 2, Math.Max(2, baseRow.Length - start));
            PlaceGroup(baseRow, grid.CellStyles[detail], start, span, firstYear, hdr);
        }
        if (secondYear is not null)
        {
            var start = priorYearCol >= 1 ? priorYearCol : 6;
            var span = periodProfitCol > start ? periodProfitCol - start + 1 : 2;
            span = Math.Clamp(span, 2, Math.Max(2, baseRow.Length - start));
            PlaceGroup(baseRow, grid.CellStyles[detail], start, span, secondYear, hdr);
        }
    }

    /// <summary>
    /// Places one group label over the year columns of the header. If there is only one header row,
    /// a blank header row may first be inserted above it, and the header rows are then re-found
    /// because indices shift.
    /// </summary>
    private static void ApplyAuditPeriodGroupHeader(TableGrid grid)
    {
        if (grid.Rows.Count == 0 || grid.RowStyles.Count == 0)
        {
            return;
        }

        EnsureCellStyles(grid);
        var headerRows = Enumerable.Range(0, grid.RowStyles.Count)
            .Where(i => grid.RowStyles[i].Kind == TableRowKind.Header)
            .ToList();
        if (headerRows.Count == 0)
        {
            return;
        }

        if (headerRows.Count == 1)
        {
            InsertAuditGroupRow(grid, headerRows[0]);
        }

        headerRows = Enumerable.Range(0, grid.RowStyles.Count)
            .Where(i => i < grid.RowStyles.Count && grid.RowStyles[i].Kind == TableRowKind.Header)
            .ToList();
        if (headerRows.Count < 2)
        {
            return;
        }

        var bottom = headerRows[^1];
        var detail = headerRows[^2];
        if (detail >= grid.Rows.Count || bottom >= grid.Rows.Count)
        {
            return;
        }

        var detailRow = grid.Rows[detail];
        var bottomRow = grid.Rows[bottom];
        // Year columns are taken from the bottom header row, then from the detail row, and finally
        // from the last two numeric columns.
        var yearCols = YearHeaderColumns(bottomRow);
        if (yearCols.Count < 2)
        {
            yearCols = YearHeaderColumns(detailRow);
        }

        if (yearCols.Count < 2)
        {
            var amountCols = Enumerable.Range(0, bottomRow.Length)
                .Where(c => c < grid.NumericColumns.Count && grid.NumericColumns[c])
                .ToList();
            if (amountCols.Count >= 2)
            {
                yearCols = amountCols.TakeLast(2).ToList();
            }
        }

        if (yearCols.Count < 2)
        {
            return;
        }

        var leftYear = yearCols[0];
        var rightYear = yearCols[^1];
        // The span runs from the first to the last year column inclusive; columns 4 and 6 give 3.
        var span = rightYear - leftYear + 1;
        if (span < 2 || leftYear >= detailRow.Length)
        {
            return;
        }

        // The label is taken from the detail row, then the bottom row, then the first 12 rows, and
        // finally joined from the detail row text between the year columns.
        var label = FirstMatch(detailRow, @"ba[gğı]ims[iı]z\s*denetim") ??
                    FirstMatch(bottomRow, @"ba[gğı]ims[iı]z\s*denetim") ??
                    FindAuditLabel(grid) ??
                    JoinAuditHeader(detailRow, leftYear, rightYear);
        if (string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        var hdr = System.Drawing.Color.FromArgb(33, 37, 41).ToArgb();
        PlaceGroup(detailRow, grid.CellStyles[detail], leftYear, span, label, hdr);
        // Other copies of the label in the first 12 rows are blanked so the label appears only
        // once, in the group cell.
        ClearAuditLabelElsewhere(grid, detail, leftYear);
        foreach (var s in grid.CellStyles[bottom])
        {
            s.BorderBottom = hdr;
        }
    }

    /// <summary>
    /// Inserts a blank header row at index detail, pushing the existing header down one row, and
    /// keeps Rows, RowStyles, CellStyles and CellBounds aligned. The label is only checked here to
    /// decide whether to insert; the caller places it.
    /// </summary>
    private static void InsertAuditGroupRow(TableGrid grid, int detail)
    {
        if (detail < 0 || detail >= grid.Rows.Count)
        {
            return;
        }

        var row = grid.Rows[detail];
        var yearCols = YearHeaderColumns(row);
        if (yearCols.Count < 2)
        {
            yearCols = Enumerable.Range(0, row.Length)
                .Where(c => c < grid.NumericColumns.Count && grid.NumericColumns[c])
                .ToList();
            if (yearCols.Count >= 2)
            {
                yearCols = yearCols.TakeLast(2).ToList();
            }
        }

        if (yearCols.Count < 2)
        {
            return;
        }

        var label = FirstMatch(row, @"ba[gğı]ims[iı]z\s*denetim") ?? FindAuditLabel(grid);
        if (string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        var cols = row.Length;
        var emptyRow = new string[cols];
        Array.Fill(emptyRow, "");
        var emptyStyles = Enumerable.Range(0, cols).Select(_ => new TableCellStyle()).ToArray();
        // New cell bounds copy the header's bounds shifted by their height, with a height of at
        // least 8. Without a matching bounds row, each cell gets the whole grid bounds.
        var emptyBounds = detail < grid.CellBounds.Count && grid.CellBounds[detail].Length == cols
            ? grid.CellBounds[detail].Select(b => new PdfRect
            {
                X = b.X,
                Y = b.Y + b.Height,
                Width = b.Width,
                Height = Math.Max(8.0, b.Height),
            }).ToArray()
            : Enumerable.Range(0, cols).Select(_ => grid.Bounds).ToArray();

        grid.Rows.Insert(detail, emptyRow);
        grid.RowStyles.Insert(detail, new TableRowStyle { Kind = TableRowKind.Header, ThickTop = true });
        grid.CellStyles.Insert(detail, emptyStyles);
        // Bounds are inserted only when the list reaches this index, so a shorter list is not
        // padded out of place.
        if (detail <= grid.CellBounds.Count)
        {
            grid.CellBounds.Insert(Math.Min(detail, grid.CellBounds.Count), emptyBounds);
        }

        // With detail 2, the new row sits at 2 and the old header at 3, so at least 4 rows are
        // counted as header.
        grid.HeaderRowCount = Math.Max(grid.HeaderRowCount, detail + 2);
    }

    private static string? FindAuditLabel(TableGrid grid)
    {
        // Scans at most the first 12 rows in row-major order and returns the FirstMatch result of
        // the first row that matches.
        var maxRows = Math.Min(12, grid.Rows.Count);
        for (var r = 0; r < maxRows; r++)
        {
            var hit = FirstMatch(grid.Rows[r], @"ba[gğı]ims[iı]z\s*denetim|denetimden\s*ge[cç]mi[sş]");
            if (hit is not null)
            {
                return hit;
            }
        }

        return null;
    }

    private static void ClearAuditLabelElsewhere(TableGrid grid, int keepRow, int keepCol)
    {
        // Every matching cell in the first 12 rows is blanked, except those in keepRow, which is
        // skipped as a whole.
        var maxRows = Math.Min(12, grid.Rows.Count);
        for (var r = 0; r < maxRows; r++)
        {
            if (r == keepRow)
            {
                continue;
            }

            var row = grid.Rows[r];
            for (var c = 0; c < row.Length; c++)
            {
                if (r == keepRow && c == keepCol)
                {
                    continue;
                }

                if (Regex.IsMatch(row[c] ?? "", @"ba[gğı]ims[iı]z\s*denetim", RegexOptions.IgnoreCase))
                {
                    row[c] = "";
                }
            }
        }
    }
}
