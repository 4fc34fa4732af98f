/*
 * Finds table regions on PDF pages from word positions and drawn rules, then hands each region to
 * TableDetector to build a cell grid. FindInDocument calls FindOnPage for each page. FindOnPage
 * groups words into rows and builds candidate token clusters from three sources: runs of value
 * rows with their captions, bands between long horizontal rules, and runs of wide column-aligned
 * rows. The clusters are merged, deduplicated and split at inner titles or rules, widened to a
 * page area, gridded, scored and filtered. Accepted hits are split again at inner titles or rules,
 * deduplicated by overlap and sorted into reading order.
 */
namespace DataEngineer.Core;

using System.Text.RegularExpressions;

/// <summary>
/// LLM'siz tablo bulucu. İki sinyal birleştirilir:
/// 1) Sayı sütunlarının hizalaması. 2) Vektör çizgiler (yatay çizgilerle ayrılan bantlar).
/// </summary>
public static class TableScanner
{
    /// <summary>
    /// Pages are numbered from 1 through PageCount. A page that throws is skipped, so one
    /// unreadable page costs only its own tables. The combined list is sorted once at the end, so
    /// the order does not depend on the order pages finished in.
    /// </summary>
    public static List<DetectedTable> FindInDocument(PdfDocumentService pdf, IProgress<string>? progress = null)
    {
        var all = new List<DetectedTable>();
        for (int p = 1; p <= pdf.PageCount; p++)
        {
            // Progress is reported before each page is scanned, with the message chosen by
            // UiLang.T from a Turkish and an English text.
            progress?.Report(UiLang.T($"Tablolar taranıyor ({p}/{pdf.PageCount})…",
                                      $"Scanning tables ({p}/{pdf.PageCount})…"));
            try { all.AddRange(FindOnPage(pdf, p)); }
            catch { /* sayfa atlanır; tarama durmaz */ }
        }
        return SortReadingOrder(all);
    }

    /// <summary>Tabloları okuma sırası: önce sayfa (artan), sonra Top→Bottom, sonra Left→Right.</summary>
    public static List<DetectedTable> SortReadingOrder(IEnumerable<DetectedTable> hits) =>
        hits.OrderBy(h => h.Page) // 1. sayfa, 2. sayfa, 3. sayfa…
            .ThenByDescending(h => h.Bounds.Y + h.Bounds.Height / 2) // En üst önce (üst = büyük Y)
            .ThenBy(h => h.Bounds.X) // Soldan sağa
            .ToList();

    /// <summary>Aynı tabloları ayırma gibi değişikliklerden sonra sırayı yeniden uygular.</summary>
    public static void ReorderInPlace(IList<DetectedTable> tables)
    {
        // The sorted copy is materialised by ToList before the list is cleared. Without that copy,
        // clearing the source would leave nothing to re-add.
        var ordered = SortReadingOrder(tables);
        tables.Clear();
        foreach (var t in ordered) tables.Add(t);
    }

    /// <summary>
    /// Runs the whole single-page pipeline and returns the hits for that page already deduplicated
    /// and in reading order; an empty list means either no table or a failed word extraction.
    /// </summary>
    public static List<DetectedTable> FindOnPage(PdfDocumentService pdf, int page)
    {
        List<TextToken> words;
        // Whitespace-only tokens are dropped before anything else, so every later count, row and
        // bounding box sees only visible words.
        try { words = pdf.ExtractStyledWords(page, true).Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList(); }
        catch { return []; }
        // Fewer than six words cannot hold the two-row, two-column minimum the later checks
        // require, so the page is skipped early.
        if (words.Count < 6) return [];

        // This counts value-looking words across the whole page. It is used only to gate the
        // alignment-based clusters below.
        int amountCount = words.Count(w => TableDetector.LooksValue(w.Text));
        var rows = TableDetector.GroupWordRows(words);
        if (rows.Count < 2) return [];

        // pageRight and pageTop are the furthest right edge and highest top edge of any word, not
        // the physical page size. They are passed on as the page width and page top for the width
        // and letterhead tests.
        double pageRight = words.Max(w => w.Bounds.X + w.Bounds.Width);
        double pageTop = words.Max(w => w.Bounds.Y + w.Bounds.Height);
        var pageBounds = BoundsOf(words);
        var pageRules = pdf.GetRules(page, pageBounds);

        // Only the value-row clusters go through MergeFragments. Rule-band and aligned clusters
        // are appended afterwards and meet the value-row clusters only in the deduplication and
        // splitting step.
        var candidates = MergeFragments(Cluster(rows, pageRight, pageTop));
        candidates.AddRange(ClusterByRules(rows, pageRules, pageRight));
        // Sayfada en az iki sayı yoksa hizalama kümeleri çok seçenek üretip yanlış hit olur.
        if (amountCount >= 2)
            candidates.AddRange(ClusterAligned(rows, pageRight));
        // DedupClusters drops near-duplicates from the three sources before splitting, and
        // SplitStackedClusters deduplicates again after it.
        candidates = SplitStackedClusters(DedupClusters(candidates), rows, pageRules);

        var hits = new List<DetectedTable>();
        foreach (var c in candidates)
        {
            var rawBox = BoundsOf(c);
            // The raw cluster box is checked first, so tiny clusters never reach the costly area
            // and grid work.
            if (rawBox.Width < 50 || rawBox.Height < 16) continue;

            // TableArea widens the cluster to nearby captions, rules and page words. The size and
            // prose checks are repeated on the widened box because it can differ from the raw one.
            var fallback = TableArea(words, c, pageRules, rows);
            if (fallback.Width < 60 || fallback.Height < 20) continue;
            if (LooksLikeProseBlock(words, fallback)) continue;

            TableGrid grid;
            // A grid-building failure drops only this candidate; the other candidates on the page
            // are still tried.
            try { grid = BuildDetailedGrid(pdf, page, fallback, words); }
            catch { continue; }

            int score = TableDetector.Score(grid);
            if (!Accept(grid, score, pdf.PrefersTextLayout)) continue;

            // SnapBounds may move the box to the grid's cell extent. The size and prose tests run
            // once more so the final box still meets them.
            var box = SnapBounds(grid, fallback, words, rows);
            if (box.Width < 60 || box.Height < 20) continue;
            if (LooksLikeProseBlock(words, box)) continue;
            hits.Add(new DetectedTable { Page = page, Bounds = box, Score = score, Grid = grid });
        }
        // Hits are split at inner titles or rules before deduplication. That way the split halves
        // compete on score with any overlapping hits.
        return Dedup(SplitHitsByRules(hits, pageRules, words, rows, pdf, page));
    }

    /// <summary>
    /// Words are taken by their centre point, with a 2-unit tolerance. If fewer than four qualify,
    /// every word that merely touches the bounds is used instead. The grid is built twice, and the
    /// two calls differ only in the eighth argument. PreferGrid then picks one of the two results.
    /// </summary>
    private static TableGrid BuildDetailedGrid(PdfDocumentService pdf, int page, PdfRect bounds, List<TextToken> pageWords)
    {
        var inner = pageWords.Where(w => MostlyInside(w.Bounds, bounds)).ToList();
        if (inner.Count < 4) inner = pageWords.Where(w => w.Bounds.Intersects(bounds)).ToList();

        var rulesList = pdf.GetRules(page, bounds);
        var fillsList = pdf.GetFills(page, bounds);
        var statement = TableDetector.Build(inner, page, bounds, rulesList, null, null, fillsList, true, true);
        var text = TableDetector.Build(inner, page, bounds, rulesList, null, null, fillsList, false, true);
        return PreferGrid(statement, text, pdf.PrefersTextLayout);
    }

    /// <summary>
    /// Tests only the centre of box. A word whose centre is at X=100 counts as inside bounds that
    /// start at X=101, because of the 2-unit slack on each side.
    /// </summary>
    private static bool MostlyInside(PdfRect box, PdfRect bounds)
    {
        double cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
        return cx >= bounds.X - 2 && cx <= bounds.X + bounds.Width + 2 &&
               cy >= bounds.Y - 2 && cy <= bounds.Y + bounds.Height + 2;
    }

    /// <summary>Rakam satırlarını art arda alan aralık+başlık ile tek blok yapar.</summary>
    private static List<List<TextToken>> Cluster(
        List<List<TextToken>> rows, double pageWidth, double pageTop)
    {
        var clusters = new List<List<TextToken>>();
        int i = 0;
        while (i < rows.Count)
        {
            if (!IsAmountRow(rows[i])) { i++; continue; }

            var block = new List<TextToken>();
            int start = i, j = i + 1;
            int emptyRun = 0;

            while (j < rows.Count)
            {
                // The gap is the previous row's mid minus this row's mid. Larger Y is higher on
                // the page, so a row lying below the previous one gives a positive gap.
                double gap = Mid(rows[j - 1]) - Mid(rows[j]);
                if (gap > 28) break;

                var joined = string.Join(" ", rows[j].Select(w => w.Text));
                if (j > start && (IsNewTableIntro(joined) || LooksLikeTitle(joined) || LooksLikeTableBreak(joined)))
                    break;

                if (IsAmountRow(rows[j])) { emptyRun = 0; j++; continue; }

                // Ara başlık satırı: yazı aralığından belirgin büyük (>22px) boşluk
                // veya ardı ardına 3+ "boş" satır olursa kesilir.
                if (emptyRun < 3 && gap < 22 && IsSectionRow(rows[j], pageWidth, pageTop))
                {
                    emptyRun++;
                    j++;
                    continue;
                }

                break;
            }

            int amountCount = 0;
            for (int k = start; k < j; k++) if (IsAmountRow(rows[k])) amountCount++;

            if (amountCount >= 2)
                clusters.Add(ExpandCaptions(rows, start, j - 1, pageWidth, pageTop));

            // Scanning resumes after the run. Math.Max makes sure i still moves forward by at
            // least one row when the run has length one.
            i = Math.Max(j, start + 1);
        }
        return clusters;
    }

    /// <summary>Yatay çizgiler arasındaki bantlardan tablo kümeleri üretir.</summary>
    private static List<List<TextToken>> ClusterByRules(
        List<List<TextToken>> rows, IReadOnlyList<PdfRule> rules, double pageWidth)
    {
        if (rows.Count < 3 || rules.Count < 2) return [];

        var horizontal = rules
            .Where(r => Math.Abs(r.Y2 - r.Y1) <= 2.5 && Math.Abs(r.X2 - r.X1) >= Math.Max(80, pageWidth * 0.28))
            .Select(r => (r.Y1 + r.Y2) / 2)
            .OrderByDescending(y => y)
            .ToList();
        if (horizontal.Count < 2) return [];

        var bands = new List<(double Top, double Bottom)>();
        for (int i = 0; i < horizontal.Count - 1; i++)
        {
            double top = horizontal[i], bottom = horizontal[i + 1];
            // Rule pairs closer than 28 units, including duplicate rules at the same Y, never form
            // a band.
            if (top - bottom < 28) continue; // hücre alt çizgisi; tablo değil
            bands.Add((top, bottom));
        }

        var result = new List<List<TextToken>>();
        foreach (var (top, bottom) in bands)
        {
            // A row belongs to the band when its mid lies within 2 units of either rule.
            var inBand = rows.Where(r => { var m = Mid(r); return m <= top + 2 && m >= bottom - 2; })
                             .ToList();
            if (inBand.Count < 2) continue;
            if (!inBand.Any(IsAmountRow) && !HasColumnAlignment(inBand)) continue;

            var extra = rows.Where(r =>
            {
                var m = Mid(r);
                if (m <= top + 1 || m > top + 42) return false;
                if (IsAmountRow(r)) return false;
                var t = string.Join(" ", r.Select(w => w.Text)).Trim();
                return LooksLikeTitle(t) || LooksLikeHeader(t) || IsCurrencyNote(t)
                    || IsNewTableIntro(t) || LooksLikeTableBreak(t);
            }).ToList();
            if (extra.Count > 0)
                inBand = extra.Concat(inBand).ToList();

            result.Add(inBand.SelectMany(r => r).ToList());
        }
        return result;
    }

    /// <summary>
    /// Çizgisiz tablolar: aynı X sütunları art arda gelen geniş satırlarda.
    /// </summary>
    private static List<List<TextToken>> ClusterAligned(
        List<List<TextToken>> rows, double pageWidth)
    {
        var result = new List<List<TextToken>>();
        int i = 0;
        while (i < rows.Count)
        {
            if (!IsWideRow(rows[i], pageWidth) || IsProseRow(rows[i])) { i++; continue; }

            int j = i + 1;
            while (j < rows.Count
                   && IsWideRow(rows[j], pageWidth)
                   && !IsProseRow(rows[j]))
            {
                if (Math.Abs(Mid(rows[j - 1]) - Mid(rows[j])) > 24) break;
                var jt = string.Join(" ", rows[j].Select(w => w.Text));
                if (j > i && (LooksLikeTitle(jt) || IsNewTableIntro(jt) || LooksLikeTableBreak(jt))) break;
                j++;
            }

            var run = rows.Skip(i).Take(j - i).ToList();
            if (run.Count >= 3 && HasColumnAlignment(run))
            {
                var withAmount = run.Count(IsAmountRow);
                if (withAmount >= 1)
                    result.Add(run.SelectMany(r => r).ToList());
            }
            i = Math.Max(j, i + 1);
        }
        return result;
    }

    /// <summary>
    /// The left edges of all words are sorted and grouped into column anchors. A new anchor starts
    /// when an X is more than 14 past the current anchor, measured from the anchor and not from the
    /// previous X. A column is strong when at least max(2, rows/2) rows (integer division) have a
    /// word within 12 of its anchor. With 5 rows that threshold is 2, and with 7 rows it is 3. Two
    /// strong columns are needed, and fewer than eight words never qualify.
    /// </summary>
    private static bool HasColumnAlignment(List<List<TextToken>> rows)
    {
        var xs = new List<double>();
        foreach (var row in rows)
            foreach (var w in row)
                if (!string.IsNullOrWhiteSpace(w.Text))
                    xs.Add(w.Bounds.X);
        if (xs.Count < 8) return false;

        xs.Sort();
        var cols = new List<double> { xs[0] };
        foreach (var x in xs)
            if (Math.Abs(x - cols[^1]) > 14) cols.Add(x);
        if (cols.Count < 2) return false;

        int strongCols = 0;
        foreach (var col in cols)
        {
            int hits = rows.Count(r => r.Any(w => Math.Abs(w.Bounds.X - col) < 12));
            if (hits >= Math.Max(2, rows.Count / 2)) strongCols++;
        }
        return strongCols >= 2;
    }

    /// <summary>
    /// Clusters are visited largest box first. A cluster is dropped when more than 72% of the
    /// smaller box lies inside a box already kept. The ratio uses the smaller area, so a small
    /// cluster inside a large one is dropped even when it covers only a small part of it.
    /// </summary>
    private static List<List<TextToken>> DedupClusters(List<List<TextToken>> clusters)
    {
        if (clusters.Count <= 1) return clusters;
        var boxes = clusters.Select(BoundsOf).ToList();
        var kept = new List<List<TextToken>>();
        var keptBoxes = new List<PdfRect>();
        foreach (var (tokens, box) in clusters.Zip(boxes).OrderByDescending(x => x.Second.Width * x.Second.Height))
        {
            if (keptBoxes.Any(k => OverlapRatio(k, box) > 0.72)) continue;
            kept.Add(tokens);
            keptBoxes.Add(box);
        }
        return kept;
    }

    /// <summary>
    /// Aynı tablonun parçalara bölünmüş kümelerini birleştirir; gerçekten ayrı tablolar ayrı kalır.
    /// </summary>
    private static List<List<TextToken>> MergeFragments(List<List<TextToken>> clusters)
    {
        if (clusters.Count < 2) return clusters;

        var boxes = clusters.Select(c => BoundsOf(c.Where(w => TableDetector.LooksValue(w.Text)).DefaultIfEmpty(c[0]).ToList())).ToList();

        var used = new bool[clusters.Count];
        var merged = new List<List<TextToken>>();

        for (int i = 0; i < clusters.Count; i++)
        {
            if (used[i]) continue;
            var acc = clusters[i].ToList();
            var bx = boxes[i];
            var grew = true;
            while (grew)
            {
                grew = false;
                for (int j = 0; j < clusters.Count; j++)
                {
                    if (used[j] || j == i) continue;
                    var box2 = boxes[j];
                    double vg = VerticalGap(bx, box2);
                    if (!SameGrid(bx, box2)) continue;
                    if (vg > 10) continue;                              // büyük dikey boşluk: ayrı tablo/şablon başlığı
                    if (StartsWithNewTable(clusters[j])) continue;      // "Aşağıdaki tablo..." = yeni tablo
                    if (StartsWithCaption(clusters[j])) continue;      // başlıkla başlayan blok ayrı kalır
                    if (HasInternalBreak(acc, clusters[j])) continue;  // aynı blokta yeni tablo girişi/inline başlık
                    if (vg <= 1.5 && LooksLikeSeparateTables(acc, clusters[j])) continue;
                    acc.AddRange(clusters[j]);
                    bx = bx.Union(box2);
                    used[j] = true;
                    grew = true;
                }
            }
            used[i] = true;
            merged.Add(acc);
        }
        return merged;
    }

    /// <summary>
    /// Two boxes count as the same grid when their left edges are within 18 units and their widths
    /// within 40.
    /// </summary>
    private static bool SameGrid(PdfRect a, PdfRect b) =>
        Math.Abs(a.X - b.X) < 18 && Math.Abs(a.Width - b.Width) < 40;

    /// <summary>
    /// Returns the empty space between two boxes on the Y axis, and 0 when they overlap vertically.
    /// A box from Y 100 to 150 and one from 160 to 200 give 10.
    /// </summary>
    private static double VerticalGap(PdfRect a, PdfRect b)
    {
        double ay0 = a.Y, ay1 = a.Y + a.Height;
        double by0 = b.Y, by1 = b.Y + b.Height;
        if (ay1 < by0) return by0 - ay1;
        if (by1 < ay0) return ay0 - by1;
        return 0;
    }

    /// <summary>
    /// Only the first 24 tokens in list order are joined. For clusters built by ExpandCaptions,
    /// those tokens come from the highest rows.
    /// </summary>
    private static bool StartsWithNewTable(List<TextToken> tokens)
    {
        var joined = string.Join(" ", tokens.Take(24).Select(w => w.Text));
        return IsNewTableIntro(joined) || LooksLikeTitle(joined) || LooksLikeTableBreak(joined);
    }

    /// <summary>
    /// Kümenin en üst satırı başlık gibi görünüyorsa true; tablo üstü başlık yanlış birleştirilmesin.
    /// </summary>
    private static bool StartsWithCaption(List<TextToken> tokens)
    {
        if (tokens.Count == 0) return false;
        var topEdge = tokens.Max(t => t.Bounds.Y + t.Bounds.Height);
        var text = string.Join(" ", tokens.Where(t => Math.Abs((t.Bounds.Y + t.Bounds.Height / 2) - (topEdge - 2)) < 10).Select(t => t.Text)).Trim();
        return LooksLikeTitle(text) || LooksLikeHeader(text) || IsNewTableIntro(text) || LooksLikeTableBreak(text);
    }

    private static bool HasInternalBreak(List<TextToken> a, List<TextToken> b) =>
        LooksLikeSeparateTables(a, b);

    /// <summary>Üst blokta tablo + altta bambaşka başlık varsa birleştirme.</summary>
    private static bool LooksLikeSeparateTables(List<TextToken> a, List<TextToken> b)
    {
        int av = a.Count(t => TableDetector.LooksValue(t.Text));
        int bv = b.Count(t => TableDetector.LooksValue(t.Text));
        if (av >= 2 && bv >= 2 && StartsWithCaption(b)) return true;
        if (av >= 2 && bv >= 2 && StartsWithCaption(a)) return true;

        var colA = DominantColumns(a);
        var colB = DominantColumns(b);
        if (colA.Count >= 2 && colB.Count >= 2 &&
            colA.Count(x => colB.Any(y => Math.Abs(x - y) < 10)) <= 1)
            return true;

        return false;
    }

    /// <summary>
    /// The anchors are grouped in 12-unit steps. An anchor is kept only if at least two word left
    /// edges lie within 10 of it, so a single stray word does not count as a column. Fewer than
    /// four words give no columns.
    /// </summary>
    private static List<double> DominantColumns(List<TextToken> tokens)
    {
        var xs = tokens.Where(t => !string.IsNullOrWhiteSpace(t.Text)).Select(t => t.Bounds.X).OrderBy(x => x).ToList();
        if (xs.Count < 4) return [];
        var cols = new List<double> { xs[0] };
        foreach (var x in xs)
            if (Math.Abs(x - cols[^1]) > 12) cols.Add(x);
        return cols
            .Where(c => xs.Count(x => Math.Abs(x - c) < 10) >= 2)
            .ToList();
    }

    /// <summary>Rakam satırlarından yukarıda dönem/başlık satırları varsa bu aşağıda başlayan kümeye dahil eder.</summary>
    private static List<TextToken> ExpandCaptions(
        List<List<TextToken>> rows, int start, int end, double pageWidth, double pageTop)
    {
        int caption = start;
        int added = 0;
        while (caption > 0 && added < 8)
        {
            var row = rows[caption - 1];
            if (IsAmountRow(row)) break;

            // The gap is measured between the candidate row and the row just below it, which was
            // already taken. It is not measured from the first value row.
            double gap = Mid(row) - Mid(rows[caption]);
            if (TokenCount(row) == 0) break;

            var t = string.Join(" ", row.Select(w => w.Text)).Trim();
            // Tablo başlıkları mesafeden bağımsız olarak eklenir.
            if (LooksLikeTitle(t) || IsNewTableIntro(t) || LooksLikeTableBreak(t)) { caption--; added++; continue; }

            // Paragraflar ayrı blokta kalsın
            if (gap > 36 || (IsProse(t) && !LooksLikeHeader(t) && !IsCurrencyNote(t))) break;
            if (IsCurrencyNote(t) || LooksLikeHeader(t))
            {
                caption--;
                added++;
                continue;
            }

            if (IsLetterhead(row, pageWidth, pageTop) && added >= 2) break;
            if (gap > 22 && added >= 3) break;

            caption--;
            added++;
        }

        var header = new List<TextToken>();
        // The rows between caption and end are copied in list order, so the caption tokens come
        // first in the returned list.
        for (int k = caption; k <= end && k < rows.Count; k++)
            header.AddRange(rows[k]);
        return header;
    }

    /// <summary>
    /// The cluster box is widened in three steps. First, title-like rows whose mid lies 2 to 44
    /// units above the top and that are horizontally within 40 units are added. The top moves up
    /// with each one, so the window moves too. Second, the box is stretched to cover horizontal
    /// rules at least half the seed width and within 16 units vertically, but only when two or more
    /// such rules exist. Third, the page words inside the resulting band are collected and padded
    /// by 7 horizontally and 6 vertically.
    /// </summary>
    private static PdfRect TableArea(
        List<TextToken> pageWords, List<TextToken> cluster,
        IReadOnlyList<PdfRule> rules, List<List<TextToken>> rows)
    {
        var seed = BoundsOf(cluster);
        double y0 = seed.Y - 2, y1 = seed.Y + seed.Height + 4;
        double left = seed.X, right = seed.X + seed.Width;

        foreach (var r in rows)
        {
            double m = Mid(r);
            if (m <= y1 + 2 || m > y1 + 44) continue;
            if (IsAmountRow(r)) continue;
            var t = string.Join(" ", r.Select(w => w.Text)).Trim();
            if (!(LooksLikeTitle(t) || LooksLikeHeader(t) || IsCurrencyNote(t) || IsNewTableIntro(t) || LooksLikeTableBreak(t))) continue;
            var b = BoundsOf(r);
            if (b.X + b.Width < left - 40 || b.X > right + 40) continue;
            y1 = Math.Max(y1, b.Y + b.Height + 2);
            left = Math.Min(left, b.X);
            right = Math.Max(right, b.X + b.Width);
        }

        var horizontals = rules
            .Where(r => Math.Abs(r.Y2 - r.Y1) <= 2.5)
            .Select(r => (Y: (r.Y1 + r.Y2) / 2, X0: Math.Min(r.X1, r.X2), X1: Math.Max(r.X1, r.X2)))
            .Where(r => r.X1 - r.X0 >= seed.Width * 0.5)
            .Where(r => r.Y >= y0 - 16 && r.Y <= y1 + 16)
            .ToList();
        if (horizontals.Count >= 2)
        {
            y0 = Math.Min(y0, horizontals.Min(r => r.Y) - 2);
            y1 = Math.Max(y1, horizontals.Max(r => r.Y) + 2);
            left = Math.Min(left, horizontals.Min(r => r.X0));
            right = Math.Max(right, horizontals.Max(r => r.X1));
        }

        var inBand = pageWords.Where(w =>
        {
            double cy = w.Bounds.Y + w.Bounds.Height / 2;
            if (cy < y0 - 1 || cy > y1 + 1) return false;
            if (w.Bounds.X + w.Bounds.Width < left - 36) return false;
            if (w.Bounds.X > right + 28) return false;
            return true;
        }).ToList();

        // When fewer than three page words fall inside the band, the cluster's own tokens set the
        // area instead.
        if (inBand.Count < 3) inBand = cluster.ToList();
        return Pad(BoundsOf(inBand), 7, 6);
    }

    /// <summary>
    /// Starts from the grid's cell extent when it is at least 40 by 18, and otherwise from the
    /// fallback area. Caption rows up to 40 units above the box and within 30 units horizontally
    /// are added. Finally the box shrinks to the words mostly inside it, but only if at least four
    /// such words remain and they still span half the width and 40% of the height.
    /// </summary>
    private static PdfRect SnapBounds(
        TableGrid grid, PdfRect fallback, List<TextToken> words, List<List<TextToken>> rows)
    {
        var box = fallback;
        var fromGrid = FullBounds(grid, fallback);
        if (fromGrid.Width >= 40 && fromGrid.Height >= 18)
            box = fromGrid;

        foreach (var r in rows)
        {
            double m = Mid(r);
            if (m <= box.Y + box.Height + 1 || m > box.Y + box.Height + 40) continue;
            var t = string.Join(" ", r.Select(w => w.Text)).Trim();
            if (!(LooksLikeTitle(t) || LooksLikeHeader(t) || IsNewTableIntro(t) || LooksLikeTableBreak(t))) continue;
            var b = BoundsOf(r);
            if (b.X + b.Width < box.X - 30 || b.X > box.X + box.Width + 30) continue;
            box = box.Union(Pad(b, 4, 3));
        }

        var inside = words.Where(w => MostlyInside(w.Bounds, Pad(box, 5, 4))).ToList();
        if (inside.Count >= 4)
        {
            var tight = BoundsOf(inside);
            if (tight.Width >= box.Width * 0.5 && tight.Height >= box.Height * 0.4)
                box = Pad(tight, 6, 5);
        }

        return box;
    }

    /// <summary>
    /// Takes the union of the grid's cell rectangles and uses only indices present in both Rows and
    /// CellBounds. Cells under 1 unit in either size are skipped, and so are cells covering at
    /// least 92% of the fallback in both directions. With no usable cell, the padded fallback is
    /// returned.
    /// </summary>
    private static PdfRect FullBounds(TableGrid grid, PdfRect fallback)
    {
        var r = fallback;
        bool first = true;
        for (int ri = 0; ri < grid.Rows.Count && ri < grid.CellBounds.Count; ri++)
        {
            for (int ci = 0; ci < grid.Rows[ri].Length && ci < grid.CellBounds[ri].Length; ci++)
            {
                var c = grid.CellBounds[ri][ci];
                if (c.Width < 1 || c.Height < 1) continue;
                if (c.Width >= fallback.Width * 0.92 && c.Height >= fallback.Height * 0.92) continue;
                r = first ? c : r.Union(c);
                first = false;
            }
        }
        if (first) return Pad(fallback, 4, 3);
        return Pad(r, 6, 5);
    }

    /// <summary>
    /// A region with fewer than eight words is never called prose, and neither is one with three or
    /// more value words. With at most one value, it is prose when words average at least 7.5
    /// characters and at least 45% are 12 or more characters long. Otherwise it is judged by its
    /// joined text. For example, 16 five-letter words joined give 95 characters, which IsProse
    /// treats as prose on length alone.
    /// </summary>
    private static bool LooksLikeProseBlock(List<TextToken> words, PdfRect bounds)
    {
        var inside = words.Where(w => MostlyInside(w.Bounds, bounds)).ToList();
        if (inside.Count < 8) return false;

        int numbers = inside.Count(w => TableDetector.LooksValue(w.Text));
        int longWords = inside.Count(w => w.Text.Length >= 12);
        double avgLen = inside.Average(w => w.Text.Length);

        if (numbers >= 3) return false;
        if (avgLen >= 7.5 && longWords >= inside.Count * 0.45 && numbers <= 1) return true;
        return IsProse(string.Join(" ", inside.Take(40).Select(w => w.Text))) && numbers <= 1;
    }

    /// <summary>
    /// X and Y are clamped at 0, but width and height always grow by twice the padding, even when
    /// the origin was clamped.
    /// </summary>
    private static PdfRect Pad(PdfRect r, double x, double y) => new()
    {
        X = Math.Max(0, r.X - x),
        Y = Math.Max(0, r.Y - y),
        Width = r.Width + x * 2,
        Height = r.Height + y * 2
    };

    /// <summary>
    /// An empty grid always loses to a non-empty one. If the text layout is preferred and the text
    /// grid has at least two columns and at most one fewer than the other grid, the text grid wins
    /// unless its score is more than 3 lower. For example, a statement grid with 5 columns and
    /// score 20 against a text grid with 4 columns and score 16 gives 16+3=19&lt;20, so the
    /// statement grid is kept. Otherwise more columns win, then the higher score, and ties go to
    /// the statement grid.
    /// </summary>
    private static TableGrid PreferGrid(TableGrid statement, TableGrid text, bool preferText)
    {
        if (statement.Rows.Count == 0) return text;
        if (text.Rows.Count == 0) return statement;

        int statementCols = statement.Rows.Max(r => r.Length);
        int textCols = text.Rows.Max(r => r.Length);

        if (preferText && textCols >= 2 && textCols >= statementCols - 1)
        {
            if (TableDetector.Score(text) + 3 < TableDetector.Score(statement)) return statement;
            return text;
        }
        if (textCols > statementCols && textCols >= 2) return text;
        if (TableDetector.Score(statement) < TableDetector.Score(text)) return text;
        return statement;
    }

    /// <summary>
    /// A row needs at least three tokens and a span of at least max(120, 42% of page width) from
    /// its leftmost left edge to its rightmost right edge. For a width of 500 that is 210 units.
    /// </summary>
    private static bool IsWideRow(List<TextToken> row, double pageWidth)
    {
        if (row.Count < 3) return false;
        double minX = row.Min(w => w.Bounds.X);
        double maxRight = row.Max(w => w.Bounds.X + w.Bounds.Width);
        return maxRight - minX >= Math.Max(120, pageWidth * 0.42);
    }

    /// <summary>
    /// A row also counts as prose when it has no value words, eight or more tokens and 70 or more
    /// characters, even if IsProse rejects it.
    /// </summary>
    private static bool IsProseRow(List<TextToken> row)
    {
        var text = string.Join(" ", row.Select(w => w.Text)).Trim();
        if (IsProse(text)) return true;

        int numbers = row.Count(w => TableDetector.LooksValue(w.Text));
        return numbers == 0 && row.Count >= 8 && text.Length >= 70;
    }

    /// <summary>
    /// Rejects grids with fewer than two rows or columns. It also rejects grids where at least half
    /// the filled cells are longer than 52 characters and no column is numeric, and two-column
    /// grids with no numeric column, fewer than two value rows and a score under 12. A text layout
    /// then needs only one of three lower score bars. The default path instead applies value-row
    /// limits, caps header rows at max(8, 55% of rows) and sets a score bar by numeric column
    /// count. For 20 rows the header limit is 11.
    /// </summary>
    private static bool Accept(TableGrid grid, int score, bool textLayout)
    {
        if (grid.Rows.Count < 2) return false;
        int maxCols = grid.Rows.Max(r => r.Length);
        if (maxCols < 2) return false;

        int numericCols = grid.NumericColumns.Count(v => v);
        int rowsWithNumbers = grid.Rows.Count(r => r.Any(TableDetector.LooksValue));
        int filled = grid.Rows.Sum(r => r.Count(v => !string.IsNullOrWhiteSpace(v)));
        int longCrossCells = grid.Rows.Sum(r => r.Count(v => (v?.Length ?? 0) > 52));
        if (filled > 0 && longCrossCells >= filled * 0.5 && numericCols < 1)
            return false;

        if (maxCols == 2 && numericCols < 1 && rowsWithNumbers < 2 && score < 12)
            return false;

        if (textLayout)
        {
            // Metin düzeninde hizası zayıf tablolar da daha düşük eşiklerle kabul edilir
            if (maxCols >= 3 && grid.Rows.Count >= 3 && score >= 5 && rowsWithNumbers >= 2) return true;
            if (numericCols >= 1 && rowsWithNumbers >= 2 && score >= 6) return true;
            if (maxCols >= 2 && rowsWithNumbers >= 3 && score >= 7) return true;
            return false;
        }

        if (grid.Rows.Count < 2) return false;
        if (numericCols < 1 && rowsWithNumbers < 3) return false;
        if (rowsWithNumbers < 2) return false;
        if (grid.HeaderRowCount >= Math.Max(8, (int)(grid.Rows.Count * 0.55))) return false;
        // The more numeric columns a grid has, the lower the score it needs: two or more need 6,
        // one needs 8, and none needs 10 plus three value rows and three columns.
        if (numericCols >= 2) return score >= 6;
        if (numericCols >= 1) return score >= 8 && rowsWithNumbers >= 2;
        return score >= 10 && rowsWithNumbers >= 3 && maxCols >= 3;
    }

    /// <summary>
    /// Hits are ranked by score, then row count, then area. A hit is dropped when more than 62% of
    /// the smaller box lies inside a kept hit on the same page. The survivors are returned in
    /// reading order.
    /// </summary>
    private static List<DetectedTable> Dedup(List<DetectedTable> hits)
    {
        var kept = new List<DetectedTable>();
        foreach (var hit in hits
            .OrderByDescending(h => h.Score)
            .ThenByDescending(h => h.Grid.Rows.Count)
            .ThenByDescending(h => h.Bounds.Width * h.Bounds.Height))
        {
            if (kept.Any(k => k.Page == hit.Page && OverlapRatio(k.Bounds, hit.Bounds) > 0.62))
                continue;
            kept.Add(hit);
        }
        return SortReadingOrder(kept);
    }

    /// <summary>
    /// Each cluster is replaced by its split segments when TrySplitCluster returns any. A final
    /// DedupClusters removes segments that overlap other clusters.
    /// </summary>
    private static List<List<TextToken>> SplitStackedClusters(
        List<List<TextToken>> clusters, List<List<TextToken>> rows, IReadOnlyList<PdfRule> rules)
    {
        var result = new List<List<TextToken>>();
        foreach (var cluster in clusters)
        {
            var split = TrySplitCluster(cluster, rows, rules);
            if (split.Count == 0)
                result.Add(cluster);
            else
                result.AddRange(split);
        }
        return DedupClusters(result);
    }

    /// <summary>
    /// Aynı bölgede birleşmiş iki tabloyu (başlık satırı veya yatay çizgiyle) ayırır.
    /// </summary>
    private static List<List<TextToken>> TrySplitCluster(
        List<TextToken> cluster, List<List<TextToken>> rows, IReadOnlyList<PdfRule> rules)
    {
        var box = BoundsOf(cluster);
        if (box.Height < 70) return [];

        var inBand = rows
            .Select((r, i) => (Row: r, Index: i, Mid: Mid(r)))
            .Where(x => x.Mid >= box.Y - 2 && x.Mid <= box.Y + box.Height + 2)
            .Where(x => x.Row.Any(w => cluster.Any(c => ReferenceEquals(c, w) || OverlapRatio(c.Bounds, w.Bounds) > 0.7)))
            .OrderByDescending(x => x.Mid)
            .ToList();
        if (inBand.Count < 6)
        {
            inBand = rows
                .Select((r, i) => (Row: r, Index: i, Mid: Mid(r)))
                .Where(x => x.Mid >= box.Y - 2 && x.Mid <= box.Y + box.Height + 2)
                .Where(x =>
                {
                    var rb = BoundsOf(x.Row);
                    if (rb.X >= box.X + box.Width || rb.X + rb.Width <= box.X) return false;
                    return OverlapRatio(
                        new PdfRect { X = box.X, Y = rb.Y, Width = box.Width, Height = rb.Height }, rb) > 0.15;
                })
                .OrderByDescending(x => x.Mid)
                .ToList();
        }
        if (inBand.Count < 6) return [];

        var boundaryRows = new List<int>();
        // Starting at 2 and stopping two rows before the end keeps a boundary from sitting in the
        // first or last two rows.
        for (int i = 2; i < inBand.Count - 2; i++)
        {
            var text = string.Join(" ", inBand[i].Row.Select(w => w.Text)).Trim();
            if (!(LooksLikeTitle(text) || IsNewTableIntro(text) || LooksLikeTableBreak(text))) continue;

            int before = inBand.Take(i).Count(x => IsAmountRow(x.Row));
            int after = inBand.Skip(i).Count(x => IsAmountRow(x.Row));
            if (before >= 2 && after >= 2)
                boundaryRows.Add(i);
        }

        // A rule Y qualifies when it lies more than 18 units inside the box, top and bottom, and
        // some rule at that Y (within 1.5) spans at least 55% of the box width.
        foreach (var ruleY in rules
            .Where(r => Math.Abs(r.Y2 - r.Y1) <= 2.5)
            .Select(r => (r.Y1 + r.Y2) / 2)
            .Where(y => y > box.Y + 18 && y < box.Y + box.Height - 18)
            .Where(y => rules.Where(r => Math.Abs((r.Y1 + r.Y2) / 2 - y) < 1.5)
                             .Select(r => Math.Abs(r.X2 - r.X1))
                             .DefaultIfEmpty(0).Max() >= box.Width * 0.55)
            .Distinct()
            .OrderByDescending(y => y)
            .ToList())
        {
            int at = -1;
            for (int i = 1; i < inBand.Count - 1; i++)
            {
                // at is the first row at or below the rule whose previous row is at or above it,
                // so the split falls right under the rule.
                if (inBand[i - 1].Mid >= ruleY && inBand[i].Mid <= ruleY)
                {
                    at = i;
                    break;
                }
            }
            if (at < 2 || at > inBand.Count - 3) continue;

            if (inBand.Take(at).Count(x => IsAmountRow(x.Row)) >= 2 &&
                inBand.Skip(at).Count(x => IsAmountRow(x.Row)) >= 2)
            {
                var a = string.Join(" ", inBand[at].Row.Select(w => w.Text));
                var b = at + 1 < inBand.Count ? string.Join(" ", inBand[at + 1].Row.Select(w => w.Text)) : "";
                if (LooksLikeHeader(a) || LooksLikeTitle(a) || LooksLikeHeader(b) || LooksLikeTitle(b) ||
                    IsNewTableIntro(a) || IsNewTableIntro(b))
                    boundaryRows.Add(at);
            }
        }

        boundaryRows = boundaryRows.Distinct().OrderBy(b => b).ToList();
        if (boundaryRows.Count == 0) return [];

        // Boundaries are applied in order. One is used only if at least three rows lie since the
        // last cut, and skipped otherwise. For example, with 12 rows and boundaries 5 and 6, the
        // segments are rows 0 to 4 and rows 5 to 11.
        var segments = new List<List<TextToken>>();
        int start = 0;
        foreach (var boundary in boundaryRows)
        {
            if (boundary - start >= 3)
            {
                segments.Add(inBand.Skip(start).Take(boundary - start).SelectMany(x => x.Row).ToList());
                start = boundary;
            }
        }
        if (inBand.Count - start >= 3)
            segments.Add(inBand.Skip(start).SelectMany(x => x.Row).ToList());
        if (segments.Count < 2) return [];
        // Segments with fewer than four tokens are dropped after the two-segment check. The result
        // can therefore hold a single segment, which then replaces the cluster, or none, which
        // keeps the original cluster.
        return segments.Where(s => s.Count >= 4).ToList();
    }

    private static List<DetectedTable> SplitHitsByRules(
        List<DetectedTable> hits, IReadOnlyList<PdfRule> rules, List<TextToken> words,
        List<List<TextToken>> rows, PdfDocumentService pdf, int page)
    {
        var result = new List<DetectedTable>();
        foreach (var hit in hits)
        {
            var split = TrySplitHit(hit, rules, words, rows, pdf, page);
            if (split.Count == 0)
                result.Add(hit);
            else
                result.AddRange(split);
        }
        return result;
    }

    /// <summary>
    /// Only hits at least 90 tall whose grid has eight or more rows are split. A split line is
    /// first sought at a title, intro or break row inside the box with two or more value words
    /// above and below it. If none is found, the long inner rules are tried top-down, each needing
    /// a header-like row within 20 units above it. The box is then cut in two, and both halves must
    /// be rebuilt and accepted on their own, or the hit stays whole.
    /// </summary>
    private static List<DetectedTable> TrySplitHit(
        DetectedTable hit, IReadOnlyList<PdfRule> rules,
        List<TextToken> words, List<List<TextToken>> rows,
        PdfDocumentService pdf, int page)
    {
        var box = hit.Bounds;
        if (box.Height < 90 || hit.Grid.Rows.Count < 8) return [];

        // Rules must span at least 55% of the hit's width and lie more than 28 units inside its
        // top and bottom. Rules whose Y values round to the same tenth are kept once.
        var horizontals = rules
            .Where(r => Math.Abs(r.Y2 - r.Y1) <= 2.5)
            .Select(r => (Y: (r.Y1 + r.Y2) / 2, X0: Math.Min(r.X1, r.X2), X1: Math.Max(r.X1, r.X2)))
            .Where(r => r.X1 - r.X0 >= box.Width * 0.55)
            .Where(r => r.Y > box.Y + 28 && r.Y < box.Y + box.Height - 28)
            .GroupBy(r => Math.Round(r.Y, 1))
            .Select(g => g.First())
            .OrderByDescending(r => r.Y)
            .ToList();

        var inBandRows = rows
            .Select(r => new { Tokens = r, Mid = Mid(r), Text = string.Join(" ", r.Select(w => w.Text)).Trim() })
            .Where(x => x.Mid > box.Y + 20 && x.Mid < box.Y + box.Height - 20)
            .Where(x => { var r = BoundsOf(x.Tokens); return r.X < box.X + box.Width * 0.85 && r.X + r.Width > box.X + box.Width * 0.15; })
            .ToList();

        double? topY = null;
        foreach (var row in inBandRows)
        {
            if (!LooksLikeTitle(row.Text) && !IsNewTableIntro(row.Text) && !LooksLikeTableBreak(row.Text)) continue;
            int above = words.Count(w => TableDetector.LooksValue(w.Text) && w.Bounds.Y + w.Bounds.Height / 2 > row.Mid && w.Bounds.Y + w.Bounds.Height / 2 < box.Y + box.Height && MostlyInside(w.Bounds, box));
            int below = words.Count(w => TableDetector.LooksValue(w.Text) && w.Bounds.Y + w.Bounds.Height / 2 < row.Mid && w.Bounds.Y + w.Bounds.Height / 2 > box.Y && MostlyInside(w.Bounds, box));
            if (above >= 2 && below >= 2)
            {
                topY = row.Mid;
                break;
            }
        }

        if (topY == null)
        {
            foreach (var rule in horizontals)
            {
                // Up to two rows whose mids lie less than 20 units above the rule are tested,
                // which covers the header row sitting on top of the rule.
                var nearby = inBandRows.Where(r => r.Mid > rule.Y && r.Mid < rule.Y + 20).Take(2).ToList();
                if (nearby.Any(a => LooksLikeHeader(a.Text) || LooksLikeTitle(a.Text) || LooksLikeTableBreak(a.Text)))
                {
                    int above = words.Count(w => TableDetector.LooksValue(w.Text) && w.Bounds.Y + w.Bounds.Height / 2 > rule.Y + 2 && MostlyInside(w.Bounds, box));
                    int below = words.Count(w => TableDetector.LooksValue(w.Text) && w.Bounds.Y + w.Bounds.Height / 2 < rule.Y - 2 && MostlyInside(w.Bounds, box));
                    if (above >= 2 && below >= 2) { topY = rule.Y; break; }
                }
            }
        }

        if (topY == null) return [];

        // The upper half runs from just under the split line to the box top. The lower half runs
        // from the box bottom to just over the line and then takes in the caption rows above it.
        var upper = new PdfRect { X = box.X, Y = topY.Value - 1, Width = box.Width, Height = (box.Y + box.Height) - topY.Value + 1 };
        var lower = new PdfRect { X = box.X, Y = box.Y, Width = box.Width, Height = topY.Value - box.Y + 1 };
        upper = Pad(upper, 0, 2);
        lower = IncludeCaptionsAbove(lower, rows);

        var segments = new List<DetectedTable>();
        foreach (var bounds in new[] { upper, lower })
        {
            if (bounds.Height < 24 || bounds.Width < 60) continue;
            // A failed grid build leaves that half out. The split then has fewer than two segments
            // and is given up.
            try
            {
                var seg = BuildDetailedGrid(pdf, page, bounds, words);
                int sc = TableDetector.Score(seg);
                if (!Accept(seg, sc, pdf.PrefersTextLayout)) continue;
                var refined = SnapBounds(seg, bounds, words, rows);
                segments.Add(new DetectedTable { Page = page, Bounds = refined, Score = sc, Grid = seg });
            }
            catch { }
        }

        if (segments.Count < 2) return [];
        return segments;
    }

    /// <summary>
    /// Grows the box to take in title-like rows whose mid lies 1 to 40 units above its top edge and
    /// that are horizontally within 30 units. Each row is added with 4 by 3 padding.
    /// </summary>
    private static PdfRect IncludeCaptionsAbove(PdfRect box, List<List<TextToken>> rows)
    {
        double topEdge = box.Y + box.Height;
        foreach (var row in rows)
        {
            double m = Mid(row);
            if (m <= topEdge + 1 || m > topEdge + 40) continue;
            var t = string.Join(" ", row.Select(w => w.Text)).Trim();
            if (!(LooksLikeTitle(t) || LooksLikeHeader(t) || IsNewTableIntro(t) || LooksLikeTableBreak(t))) continue;
            var b = BoundsOf(row);
            if (b.X + b.Width < box.X - 30 || b.X > box.X + box.Width + 30) continue;
            box = box.Union(Pad(b, 4, 3));
        }
        return box;
    }

    /// <summary>
    /// Bir satırda iki veya daha fazla değer varsa ya da tek değer solundaki etiketten belirgin
    /// bir aralıkla ayrılmışsa "değer satırı" sayılır.
    /// </summary>
    private static bool IsAmountRow(List<TextToken> row)
    {
        var values = row.Where(w => TableDetector.LooksValue(w.Text)).ToList();
        if (values.Count >= 2) return true;
        if (values.Count != 1 || row.Count < 2) return false;

        var amount = values[0];
        return row.Any(w => !TableDetector.LooksValue(w.Text) &&
                            amount.Bounds.X - (w.Bounds.X + w.Bounds.Width) > 16);
    }

    /// <summary>Ara başlık satırı: kısa, değer satırı olmayan, üst bilgi veya paragraf olmayan satır.</summary>
    private static bool IsSectionRow(List<TextToken> row, double pageWidth, double pageTop)
    {
        if (row.Count == 0 || IsAmountRow(row)) return false;
        if (IsLetterhead(row, pageWidth, pageTop)) return false;
        var text = string.Join(" ", row.Select(w => w.Text)).Trim();
        if (IsNewTableIntro(text) || IsProse(text)) return false;
        return text.Length >= 2 && text.Length <= 100;
    }

    /// <summary>
    /// The match is a plain case-insensitive substring test, with each keyword listed in both its
    /// Turkish-letter and its ASCII spelling. It also matches a note reference such as "Not 12" or
    /// "NOT-3".
    /// </summary>
    private static bool IsNewTableIntro(string text) =>
        text.Contains("aşağıdaki", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("asagidaki", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("gibidir", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("itibariyle", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("itibarıyla", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("gösterilmiştir", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("gosterilmistir", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("özeti", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("ozeti", StringComparison.OrdinalIgnoreCase) ||
        Regex.IsMatch(text, @"NOT\s*-?\s*\d+", RegexOptions.IgnoreCase);

    /// <summary>
    /// Text between 4 and 140 characters is a break when it is a title or intro. It is also a break
    /// when it starts with a table or schedule word, or contains a financial statement word as a
    /// whole word.
    /// </summary>
    private static bool LooksLikeTableBreak(string text)
    {
        var t = text.Trim();
        if (t.Length is < 4 or > 140) return false;
        if (LooksLikeTitle(t) || IsNewTableIntro(t)) return true;
        return Regex.IsMatch(t, @"^(Tablo|TABLE|Çizelge|Schedule)\b", RegexOptions.IgnoreCase) ||
               Regex.IsMatch(t, @"\b(bilanço|gelir tablosu|nakit akış|özkaynak|dipnot)\b", RegexOptions.IgnoreCase);
    }

    /// <summary>Uzun akıcı cümle paragrafı = tablo değil.</summary>
    private static bool IsProse(string text)
    {
        var t = text.Trim();
        if (t.Length >= 90) return true;
        int words = t.Count(c => c == ' ');
        return t.Length >= 55 && words >= 7 && !LooksLikeHeader(t);
    }

    /// <summary>
    /// Text from 3 to 80 characters is a header when it holds a year from 2000 to 2099, a footnote
    /// or reference word, or a day/month pattern such as 31.12. Otherwise it is a header when it
    /// has at most 42 characters and no period.
    /// </summary>
    private static bool LooksLikeHeader(string text)
    {
        var t = text.Trim();
        if (t.Length is < 3 or > 80) return false;
        if (Regex.IsMatch(t, @"20\d{2}|Dipnot|Referans|\d{1,2}[./]\d{1,2}", RegexOptions.IgnoreCase))
            return true;
        return t.Length <= 42 && !t.Contains('.');
    }

    /// <summary>
    /// Text between 6 and 140 characters is a title when it starts with a table word or contains
    /// any of the statement keywords anywhere.
    /// </summary>
    private static bool LooksLikeTitle(string text)
    {
        var t = text.Trim();
        if (t.Length is < 6 or > 140) return false;
        if (Regex.IsMatch(t, @"^(Tablo|TABLE|Çizelge)\s*\d*", RegexOptions.IgnoreCase))
            return true;
        return t.Contains("TABLO", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("TABLE", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("İTİBARIYLA", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("ITIBARIYLA", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("ITIBARIYLE", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("İTİBARİYLE", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("KONSOLİDE", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("KONSOLIDE", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("BİLANÇO", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("BILANCO", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("GELİR TABLOSU", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("GELIR TABLOSU", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("NAKİT AKIŞ", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("NAKIT AKIS", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("ÖZKAYNAK", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("OZKAYNAK", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCurrencyNote(string text) =>
        text.Contains("Tutarlar aksi belirtilmedikçe", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("aksi belirtilmedikçe", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sayfa üst bilgisi: sayfa numarası ya da sayfanın üstüne yakın, rakamsız geniş satır.</summary>
    private static bool IsLetterhead(List<TextToken> row, double pageWidth, double pageTop)
    {
        if (row.Count == 0 || IsAmountRow(row)) return false;
        var text = string.Join(" ", row.Select(w => w.Text)).Trim();
        if (IsCurrencyNote(text)) return false;
        if (text.Length <= 3 && text.All(char.IsDigit)) return true;
        if (Mid(row) < pageTop - 78) return false;

        double minX = row.Min(w => w.Bounds.X);
        double maxRight = row.Max(w => w.Bounds.X + w.Bounds.Width);
        if (pageWidth > 40 && maxRight - minX > pageWidth * 0.72 && text.Length > 24)
            return !text.Any(char.IsDigit);

        return false;
    }

    private static int TokenCount(List<TextToken> row) =>
        row.Count(w => !string.IsNullOrWhiteSpace(w.Text));

    /// <summary>
    /// Enumerable.Average throws on an empty sequence, so this must only get rows that hold at
    /// least one token.
    /// </summary>
    private static double Mid(List<TextToken> row) =>
        row.Average(w => w.Bounds.Y + w.Bounds.Height / 2);

    /// <summary>
    /// An empty list gives a default rectangle. Otherwise X and Y are clamped at 0, and width and
    /// height are at least 8, so a single short word still gives a usable box.
    /// </summary>
    private static PdfRect BoundsOf(List<TextToken> words)
    {
        if (words.Count == 0) return new();
        double x0 = words.Min(w => w.Bounds.X), y0 = words.Min(w => w.Bounds.Y);
        double x1 = words.Max(w => w.Bounds.X + w.Bounds.Width);
        double y1 = words.Max(w => w.Bounds.Y + w.Bounds.Height);
        return new PdfRect { X = Math.Max(0, x0), Y = Math.Max(0, y0), Width = Math.Max(8, x1 - x0), Height = Math.Max(8, y1 - y0) };
    }

    /// <summary>
    /// The intersection is divided by the smaller of the two areas, not by the union. A 50x50 box
    /// lying fully inside a 100x50 box gives 2500/2500 = 1. A zero-area box always gives 0.
    /// </summary>
    private static double OverlapRatio(PdfRect a, PdfRect b)
    {
        double ix = Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X));
        double iy = Math.Max(0, Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y));
        double inter = ix * iy;
        double minArea = Math.Min(a.Width * a.Height, b.Width * b.Height);
        return minArea <= 0 ? 0 : inter / minArea;
    }
}
