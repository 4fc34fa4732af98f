/*
 * Stacks every page of the bound PdfDocumentService in one scrollable column at a shared scale,
 * renders pages as they intersect the viewport into a small cache, and paints them with
 * highlights, search hits, sources, detected tables, the table draft and a ledger stamp. Bind and
 * Relayout build one PageSlot per page, and scrolling updates the visible page that both relayouts
 * and cache eviction rely on. Overlay and guide geometry stays in PDF points and is converted
 * through the page render and a per-page matrix that applies the rotation. A mouse press starts at
 * most one drag (guide edge, cell range, table resize or region snip), and its release raises the
 * matching event.
 */
using System.Drawing.Drawing2D;
using DataEngineer.Core;

namespace DataEngineer.UI.Controls;

/// <summary>
/// The viewer's multi-page surface: every page of the bound document stacked top to bottom, each
/// rendered through PdfDocumentService only once it scrolls into view. Overlays (snips, sources,
/// search hits, detected tables, the table draft and the ledger stamp) are kept in PDF points and
/// mapped through the page's RenderedPage, like PdfCanvas does for one page.
/// </summary>
public sealed class ContinuousPdfView : ScrollableControl
{
    // Pixels around and between pages, and how close the pointer must be to grab an edge.
    private const int Gap = 12;
    /// <summary>
    /// Grip is the pointer tolerance, in unrotated page pixels, for guide edges and detected table
    /// frames.
    /// </summary>
    private const int Grip = 5;
    /// <summary>
    /// Height of the label tags drawn above or beside a region; BeginTableEdit widens its hit area
    /// by this plus Grip so presses on the tags count.
    /// </summary>
    private const int HeaderBand = 16;
    /// <summary>
    /// Renders kept beyond this count are disposed, farthest from the visible page first; the page
    /// just rendered is never among them.
    /// </summary>
    private const int MaxCachedPages = 8;

    /// <summary>
    /// Layout entry for one page built by Relayout; Page is 1-based and Bounds is in content
    /// (unscrolled) coordinates.
    /// </summary>
    private sealed class PageSlot
    {
        public int Page;
        // Unrotated display size in pixels, and the rotated box the page takes in content space.
        public float W;
        public float H;
        public Rectangle Bounds;
    }

    private enum DragKind { Region, TableResize, ColumnEdge, RowEdge, Cells }

    /// <summary>
    /// The single drag in progress, created on mouse down and cleared on mouse up or when Mode
    /// changes; Start and Current are content coordinates.
    /// </summary>
    private sealed class DragState
    {
        public DragKind Kind;
        public PageSlot Slot = null!;
        public Point Start;
        public Point Current;
        public DetectedTable? Table;
        /// <summary>
        /// TableResize computes every move from the bounds at press time, not from the previous
        /// move, so the result depends only on the pointer's position.
        /// </summary>
        public PdfRect Original = new();
        // TableResize: 1 left, 2 right, 4 top, 8 bottom.
        public int Edges;
        // Guide edges moved together; Far is the right edge of a column or the top edge of a row.
        public List<(PdfRect Guide, bool Far)> Guides = new();
        /// <summary>
        /// Cells drag: the cell first pressed; the selection is the rectangle from it to the cell
        /// under the pointer.
        /// </summary>
        public (int Row, int Col) Anchor;
    }

    private PdfDocumentService? _pdf;
    private readonly List<PageSlot> _slots = new();
    /// <summary>Each page's last render and the width it was asked for.</summary>
    private readonly Dictionary<int, (RenderedPage Page, int Width)> _cache = new();
    private float _zoom = 1f;
    /// <summary>
    /// Kept in 0–359 by Rotate, set to 0 by Bind, and applied to every page alike.
    /// </summary>
    private int _rotation;
    /// <summary>
    /// 1-based page holding the viewport's middle, set by AfterScroll; relayouts scroll back to it
    /// and cache eviction measures distance from it.
    /// </summary>
    private int _visiblePage = 1;
    private SnipMode _mode = SnipMode.None;
    private TableEditMode _editMode = TableEditMode.None;
    private List<(int Page, PdfRect Rect)> _sources = new();
    private IReadOnlyList<TextToken> _hits = Array.Empty<TextToken>();
    /// <summary>
    /// Selected draft cells as zero-based indexes into TableRows and TableColumns.
    /// </summary>
    private readonly HashSet<(int Row, int Col)> _cells = new();
    private DragState? _drag;

    public ContinuousPdfView()
    {
        // User painting with double buffering avoids flicker while pages and overlays repaint on
        // every scroll; Selectable, with TabStop, lets the Focus call in OnMouseDown take effect.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable, true);
        AutoScroll = true;
        TabStop = true;
        BackColor = Theme.Canvas;
    }

    public event EventHandler<PageRegionEventArgs>? RegionSelected;
    public event EventHandler? TableGuidesChanged;
    public event EventHandler<DetectedTable>? DetectedTableClicked;
    public event EventHandler<DetectedTable>? DetectedTableResized;
    /// <summary>Raised with the new zoom factor when the user zooms with Ctrl+wheel.</summary>
    public event EventHandler<float>? ZoomChanged;
    /// <summary>Raised with the 1-based page that holds the middle of the viewport.</summary>
    public event EventHandler<int>? VisiblePageChanged;

    /// <summary>Column bands of the table draft in PDF points, left to right.</summary>
    public List<PdfRect> TableColumns { get; } = new();
    /// <summary>Row bands of the table draft in PDF points, top to bottom.</summary>
    public List<PdfRect> TableRows { get; } = new();
    /// <summary>
    /// Merged cells as zero-based row and column starts with spans; ShiftMerges and
    /// NormalizeTableGuides drop merges that no longer fit the guide lists.
    /// </summary>
    public List<TableCellMerge> TableMerges { get; } = new();
    public List<DetectedTable> DetectedTables { get; } = new();
    public List<SnipRecord> Highlights { get; } = new();

    /// <summary>
    /// Outer box of the draft in PDF points; the draft is drawn and editable only on
    /// TableDraftPage, and MoveEdge clamps guide edges into it.
    /// </summary>
    public PdfRect? TableRegion { get; set; }
    public int TableDraftPage { get; set; }
    public SnipRecord? FocusedSnip { get; set; }
    public string? LedgerStamp { get; set; }
    public IReadOnlyList<TextToken> SearchHits => _hits;
    /// <summary>
    /// Index into SearchHits of the hit painted in the stronger colour.
    /// </summary>
    public int ActiveHit { get; private set; }
    /// <summary>
    /// -1 means none; a press in an edit mode sets one and clears the other.
    /// </summary>
    public int SelectedColumn { get; set; } = -1;
    public int SelectedRow { get; set; } = -1;
    public IReadOnlyCollection<(int Row, int Col)> SelectedCells => _cells;

    public SnipMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            // Dropping the drag keeps a half-finished snip from completing under the new mode.
            _drag = null;
            Cursor = value == SnipMode.None ? Cursors.Default : Cursors.Cross;
        }
    }

    public TableEditMode EditMode
    {
        get => _editMode;
        set { _editMode = value; Invalidate(); }
    }

    public float Zoom
    {
        get => _zoom;
        set
        {
            // Limited to 25%–400%; a change under 0.001 is ignored, so setting the same value does
            // not relayout and jump back to the top of the visible page.
            var z = Math.Clamp(value, 0.25f, 4f);
            if (Math.Abs(z - _zoom) < 0.001f) return;
            _zoom = z;
            RelayoutKeepingPage();
        }
    }

    public void Bind(PdfDocumentService pdf, int page)
    {
        // Cache keys are only page numbers, so the previous document's renders are disposed before
        // the new service is bound.
        ClearCache();
        _pdf = pdf;
        // Each newly bound document starts unrotated.
        _rotation = 0;
        _drag = null;
        Relayout();
        ScrollToPage(page);
    }

    /// <summary>
    /// Unbinds and empties the layout, cache, sources, search hits and highlights; detected tables
    /// and the table draft with its guides and merges stay as they are.
    /// </summary>
    public void ClearDocument()
    {
        _pdf = null;
        _drag = null;
        ClearCache();
        _slots.Clear();
        _sources.Clear();
        _hits = Array.Empty<TextToken>();
        ActiveHit = 0;
        Highlights.Clear();
        AutoScrollMinSize = Size.Empty;
        Invalidate();
    }

    /// <summary>
    /// The cached render of a page, rendered now if needed. The view owns it: callers must not
    /// dispose it.
    /// </summary>
    public RenderedPage? GetRenderedPage(int page)
    {
        var slot = SlotOf(page);
        // Null for an unknown page, or when no render exists and a new one fails.
        return slot is null ? null : Rendered(slot);
    }

    public void ApplySkin()
    {
        BackColor = Theme.Canvas;
        Invalidate();
    }

    public void RefreshHighlights() => Invalidate();

    public void ScrollToPage(int page)
    {
        var slot = SlotOf(page);
        if (slot is null) return;
        // AutoScrollPosition reads back negated, so X is negated to keep the horizontal offset;
        // the page's top lands one Gap below the viewport's top.
        AutoScrollPosition = new Point(-AutoScrollPosition.X, Math.Max(0, slot.Bounds.Top - Gap));
        AfterScroll();
    }

    /// <summary>Turns every page by a multiple of 90 degrees (positive is clockwise).</summary>
    public void Rotate(int degrees)
    {
        // The double modulo keeps negative turns in range: from 0, Rotate(-90) gives (-90 % 360 +
        // 360) % 360 = 270.
        _rotation = ((_rotation + degrees) % 360 + 360) % 360;
        RelayoutKeepingPage();
    }

    public void SetSource(int page, PdfRect rect)
    {
        // Replaces every earlier source with this one box and scrolls to it.
        _sources = new List<(int, PdfRect)> { (page, rect) };
        Reveal(page, rect);
    }

    public void SetSources(IReadOnlyList<(int Page, PdfRect Rect)> sources)
    {
        _sources = sources.ToList();
        if (_sources.Count > 0) Reveal(_sources[0].Page, _sources[0].Rect);
        else Invalidate();
    }

    /// <summary>
    /// Scrolls so the box around all sources is in view, or its top part when it is taller than
    /// the viewport.
    /// </summary>
    public void RevealAllSources()
    {
        Rectangle? all = null;
        foreach (var (page, rect) in _sources)
        {
            // Sources on unknown or unrenderable pages are left out of the box; if none remain,
            // nothing scrolls.
            if (ContentRectOf(page, rect) is not { } r) continue;
            all = all is null ? r : Rectangle.Union(all.Value, r);
        }
        if (all is { } box) ScrollIntoView(box);
    }

    public void ClearSource()
    {
        if (_sources.Count == 0) return;
        _sources.Clear();
        Invalidate();
    }

    public void SetSearchHits(IReadOnlyList<TextToken> hits, int active)
    {
        _hits = hits;
        // RevealHit then moves ActiveHit to the clamped index: with 5 hits and active 9, hit 4 is
        // revealed.
        ActiveHit = 0;
        if (hits.Count > 0) RevealHit(Math.Clamp(active, 0, hits.Count - 1));
        else Invalidate();
    }

    public void RevealHit(int index)
    {
        // Out-of-range indexes are ignored and leave ActiveHit as it was.
        if (index < 0 || index >= _hits.Count) return;
        ActiveHit = index;
        Reveal(_hits[index].Page, _hits[index].Bounds);
    }

    /// <summary>
    /// Keeps the draft's guides inside the region, drops slivers under one point, orders columns
    /// left to right and rows top to bottom, and drops merges that no longer fit the grid.
    /// </summary>
    public void NormalizeTableGuides()
    {
        if (TableRegion is { } region)
        {
            foreach (var c in TableColumns)
            {
                // Columns are cut to the region's horizontal span and stretched to its full
                // height; a column wholly outside ends with zero or negative width and is dropped
                // below.
                var left = Math.Max(c.X, region.X);
                var right = Math.Min(c.X + c.Width, region.X + region.Width);
                c.X = left; c.Width = right - left;
                c.Y = region.Y; c.Height = region.Height;
            }
            foreach (var r in TableRows)
            {
                // Y grows upward in PDF points, so a row's bottom is Y and its top is Y + Height;
                // each is clipped to the region's height and stretched to its width.
                var bottom = Math.Max(r.Y, region.Y);
                var top = Math.Min(r.Y + r.Height, region.Y + region.Height);
                r.Y = bottom; r.Height = top - bottom;
                r.X = region.X; r.Width = region.Width;
            }
        }
        var cols = TableColumns.Where(c => c.Width >= 1).OrderBy(c => c.X).ToList();
        // Rows are ordered by centre, highest first, because PDF Y grows upward; index 0 is then
        // the top row on the page.
        var rows = TableRows.Where(r => r.Height >= 1).OrderByDescending(r => r.Y + r.Height / 2).ToList();
        TableColumns.Clear(); TableColumns.AddRange(cols);
        TableRows.Clear(); TableRows.AddRange(rows);
        // A merge stays only while its last row and column exist: with 3 columns, a merge at Col 1
        // with ColSpan 3 reaches column 4 and is dropped.
        TableMerges.RemoveAll(m => m.Row + m.RowSpan > rows.Count || m.Col + m.ColSpan > cols.Count);
        // Selections past the shortened lists are cleared so later indexing stays in range.
        if (SelectedColumn >= cols.Count) SelectedColumn = -1;
        if (SelectedRow >= rows.Count) SelectedRow = -1;
        _cells.RemoveWhere(c => c.Row >= rows.Count || c.Col >= cols.Count);
        Invalidate();
    }

    public void ClearCellSelection()
    {
        _cells.Clear();
        Invalidate();
    }

    /// <summary>Undoes every merge that covers a selected cell. False when none does.</summary>
    public bool SplitSelectedCell()
    {
        // A merge is undone when any selected cell lies inside it, not only its first cell.
        var removed = TableMerges.RemoveAll(m => _cells.Any(c => Covers(m, c.Row, c.Col)));
        if (removed == 0) return false;
        _cells.Clear();
        Invalidate();
        return true;
    }

    /// <summary>Drops the selected column band from the table; its words are no longer read.</summary>
    public bool RemoveSelectedColumn()
    {
        if (SelectedColumn < 0 || SelectedColumn >= TableColumns.Count) return false;
        TableColumns.RemoveAt(SelectedColumn);
        // Merges are re-indexed with the removed index before the selection is reset on the next
        // line.
        ShiftMerges(columns: true, SelectedColumn);
        SelectedColumn = -1;
        Invalidate();
        return true;
    }

    public bool RemoveSelectedRow()
    {
        if (SelectedRow < 0 || SelectedRow >= TableRows.Count) return false;
        TableRows.RemoveAt(SelectedRow);
        ShiftMerges(columns: false, SelectedRow);
        SelectedRow = -1;
        Invalidate();
        return true;
    }

    /// <summary>
    /// Two or more selected cells become one merged cell. Otherwise the selected column is joined
    /// with the one to its right, or the selected row with the one below it.
    /// </summary>
    public bool MergeSelected()
    {
        if (_cells.Count >= 2)
        {
            // The new merge is the bounding box of the selection: cells (0,0) and (2,1) give Row
            // 0, Col 0, RowSpan 3, ColSpan 2, even if cells between them were not selected.
            int r0 = _cells.Min(c => c.Row), r1 = _cells.Max(c => c.Row);
            int c0 = _cells.Min(c => c.Col), c1 = _cells.Max(c => c.Col);
            // Merges overlapping the new one are replaced by it.
            TableMerges.RemoveAll(m => m.Row <= r1 && m.Row + m.RowSpan - 1 >= r0 &&
                                       m.Col <= c1 && m.Col + m.ColSpan - 1 >= c0);
            TableMerges.Add(new TableCellMerge { Row = r0, Col = c0, RowSpan = r1 - r0 + 1, ColSpan = c1 - c0 + 1 });
            _cells.Clear();
            Invalidate();
            return true;
        }
        if (SelectedColumn >= 0 && SelectedColumn + 1 < TableColumns.Count)
        {
            var a = TableColumns[SelectedColumn];
            var b = TableColumns[SelectedColumn + 1];
            // Column a absorbs b: it keeps its left edge and reaches the farther right edge, then
            // b's index is removed from the merges.
            var right = Math.Max(a.X + a.Width, b.X + b.Width);
            a.Width = right - a.X;
            TableColumns.RemoveAt(SelectedColumn + 1);
            ShiftMerges(columns: true, SelectedColumn + 1);
            Invalidate();
            return true;
        }
        if (SelectedRow >= 0 && SelectedRow + 1 < TableRows.Count)
        {
            var a = TableRows[SelectedRow];
            var b = TableRows[SelectedRow + 1];
            // Rows run top to bottom, so b lies below a (smaller Y); a keeps its top edge and its
            // bottom drops to the lower of the two.
            var top = a.Y + a.Height;
            a.Y = Math.Min(a.Y, b.Y);
            a.Height = top - a.Y;
            TableRows.RemoveAt(SelectedRow + 1);
            ShiftMerges(columns: false, SelectedRow + 1);
            Invalidate();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Spans are half-open: a merge at Row 2 with RowSpan 2 covers rows 2 and 3.
    /// </summary>
    private static bool Covers(TableCellMerge m, int row, int col) =>
        row >= m.Row && row < m.Row + m.RowSpan && col >= m.Col && col < m.Col + m.ColSpan;

    /// <summary>
    /// Re-indexes merges after a column (or row) index disappeared: spans over it shrink, later
    /// ones move back by one, and merges left as a single cell are dropped.
    /// </summary>
    private void ShiftMerges(bool columns, int removed)
    {
        foreach (var m in TableMerges)
        {
            var start = columns ? m.Col : m.Row;
            var span = columns ? m.ColSpan : m.RowSpan;
            // For removed column 2: a merge at Col 3 moves to Col 2, one at Col 1 with ColSpan 3
            // shrinks to ColSpan 2, and one at Col 0 with ColSpan 2 is unchanged.
            if (removed < start) start--;
            else if (removed < start + span) span--;
            if (columns) { m.Col = start; m.ColSpan = span; }
            else { m.Row = start; m.RowSpan = span; }
        }
        // A merge reduced to a single cell no longer joins anything, so it is removed along with
        // empty ones.
        TableMerges.RemoveAll(m => m.ColSpan < 1 || m.RowSpan < 1 || (m.ColSpan == 1 && m.RowSpan == 1));
    }

    // ---- layout and rendering ----

    private PageSlot? SlotOf(int page) => _slots.FirstOrDefault(s => s.Page == page);

    /// <summary>
    /// Pages share one scale: the widest page fills the control's width at zoom 1. Rotation by 90
    /// or 270 degrees swaps each page's box.
    /// </summary>
    private void Relayout()
    {
        _slots.Clear();
        if (_pdf is null)
        {
            AutoScrollMinSize = Size.Empty;
            Invalidate();
            return;
        }
        var sizes = new List<(double W, double H)>();
        // Sizes below 1 are raised to 1, so the scale division and the page boxes never work with
        // zero.
        for (var p = 1; p <= _pdf.PageCount; p++)
            sizes.Add((Math.Max(1, _pdf.GetPageWidth(p)), Math.Max(1, _pdf.GetPageHeight(p))));
        var sideways = _rotation % 180 != 0;
        // The widest page is measured along the side that ends up horizontal, its height when
        // turned 90 or 270 degrees.
        var widest = sizes.Max(s => sideways ? s.H : s.W);
        // The scrollbar's width is always reserved so showing it does not change the layout.
        var avail = Math.Max(200, Width - SystemInformation.VerticalScrollBarWidth - 2 * Gap);
        // With a 900 px control, a 17 px scrollbar and the 200 px floor not reached, avail is 900
        // − 17 − 24 = 859; a widest page of 612 then gets a scale of about 1.40 at zoom 1.
        var scale = avail * _zoom / widest;
        var contentW = (int)Math.Ceiling(widest * scale);
        var y = Gap;
        for (var i = 0; i < sizes.Count; i++)
        {
            var w = (float)(sizes[i].W * scale);
            var h = (float)(sizes[i].H * scale);
            // W and H stay unrotated for drawing; only the slot's box is swapped for a sideways
            // rotation.
            var bw = (int)Math.Ceiling(sideways ? h : w);
            var bh = (int)Math.Ceiling(sideways ? w : h);
            // Narrower pages are centred within the widest page's width; each page has one Gap
            // above it.
            _slots.Add(new PageSlot { Page = i + 1, W = w, H = h, Bounds = new Rectangle(Gap + (contentW - bw) / 2, y, bw, bh) });
            y += bh + Gap;
        }
        // The height already includes the Gap after the last page; the width adds the side gaps,
        // so AutoScroll shows bars only when this exceeds the client.
        AutoScrollMinSize = new Size(contentW + 2 * Gap, y);
        Invalidate();
    }

    private void RelayoutKeepingPage()
    {
        // The visible page is read before Relayout moves every slot; scrolling then lands on that
        // page's top, not the former offset within it.
        var page = _visiblePage;
        Relayout();
        ScrollToPage(page);
    }

    /// <summary>
    /// Renders at the page's display width rounded up (at least 800 px, so extraction and OCR
    /// have detail), and again only when zooming in makes the cached image too small. A render
    /// narrower than asked (pictures are not enlarged) is not asked for again at the same width.
    /// </summary>
    private RenderedPage? Rendered(PageSlot slot)
    {
        var cached = _cache.TryGetValue(slot.Page, out var entry) ? entry.Page : null;
        // Requested width is slot.W rounded up to a multiple of 200 and clamped to 800–3000: W
        // 1010 asks 1200, W 500 asks 800, W 3500 asks 3000.
        var width = Math.Clamp((int)Math.Ceiling(slot.W / 200f) * 200, 800, 3000);
        // A cached image is kept when it is within 5% of the display width, or when this width or
        // more was already asked for; with no bound service only the cache can answer.
        if (_pdf is null || (cached is not null && (cached.Image.Width >= slot.W * 0.95f || entry.Width >= width))) return cached;
        RenderedPage fresh;
        try
        {
            fresh = _pdf.Render(slot.Page, width);
        }
        catch
        {
            // A failed render keeps the older image, which may be null, and is tried again on the
            // next call.
            return cached;
        }
        // The old image is disposed only after the new render succeeded.
        cached?.Dispose();
        // Eviction count is cache size minus MaxCachedPages: with 10 entries the 2 other pages
        // farthest from _visiblePage go; ToList lets the loop remove from the dictionary it
        // queried.
        _cache[slot.Page] = (fresh, width);
        // The renders farthest from the visible page go first.
        foreach (var far in _cache.Keys.Where(k => k != slot.Page)
                     .OrderByDescending(k => Math.Abs(k - _visiblePage)).Take(Math.Max(0, _cache.Count - MaxCachedPages)).ToList())
        {
            _cache[far].Page.Dispose();
            _cache.Remove(far);
        }
        return fresh;
    }

    private void ClearCache()
    {
        // Each render belongs to the view, so it is disposed before being forgotten.
        foreach (var (page, _) in _cache.Values) page.Dispose();
        _cache.Clear();
    }

    /// <summary>Maps the page's unrotated pixel space onto the client area.</summary>
    private Matrix PageMatrix(PageSlot slot)
    {
        var off = AutoScrollPosition;
        var m = new Matrix();
        // Points pass through the steps last to first: the page's centre moves to the origin,
        // turns about it, then lands on the slot's centre; adding AutoScrollPosition turns content
        // into client coordinates.
        m.Translate(slot.Bounds.X + off.X + slot.Bounds.Width / 2f, slot.Bounds.Y + off.Y + slot.Bounds.Height / 2f);
        m.Rotate(_rotation);
        m.Translate(-slot.W / 2f, -slot.H / 2f);
        return m;
    }

    private PointF ClientToLocal(PageSlot slot, Point client)
    {
        using var m = PageMatrix(slot);
        // The inverse maps a client point into the page's unrotated pixel space, in which overlays
        // and guides are laid out.
        m.Invert();
        var pts = new[] { new PointF(client.X, client.Y) };
        m.TransformPoints(pts);
        return pts[0];
    }

    private static RectangleF PdfToLocal(PageSlot slot, RenderedPage page, PdfRect pdf)
    {
        // Image pixels are rescaled to the slot's display size, since the render width is rounded
        // to a 200 px step and differs from slot.W.
        var r = page.PdfToImage(pdf);
        float sx = slot.W / page.Image.Width, sy = slot.H / page.Image.Height;
        return new RectangleF(r.X * sx, r.Y * sy, r.Width * sx, r.Height * sy);
    }

    private static PdfRect LocalToPdf(PageSlot slot, RenderedPage page, RectangleF local)
    {
        float sx = slot.W / page.Image.Width, sy = slot.H / page.Image.Height;
        // Local pixels are turned back into whole image pixels before ImageToPdf, so precision is
        // one image pixel.
        return page.ImageToPdf(Rectangle.Round(new RectangleF(local.X / sx, local.Y / sy, local.Width / sx, local.Height / sy)));
    }

    private static PointF LocalToPdf(PageSlot slot, RenderedPage page, PointF local)
    {
        float sx = slot.W / page.Image.Width, sy = slot.H / page.Image.Height;
        return page.ImageToPdf(Point.Round(new PointF(local.X / sx, local.Y / sy)));
    }

    /// <summary>A PDF box on a page as a content-space rectangle (rotation included).</summary>
    private Rectangle? ContentRectOf(int pageNumber, PdfRect rect)
    {
        var slot = SlotOf(pageNumber);
        // The PDF-to-pixel mapping needs a render, so this may render the page; null for an
        // unknown or unrenderable page.
        var page = slot is null ? null : Rendered(slot);
        if (slot is null || page is null) return null;
        var local = PdfToLocal(slot, page, rect);
        using var m = PageMatrix(slot);
        // Two opposite corners are enough: with quarter-turn rotations the transformed box stays
        // axis-aligned, and min and max restore its order.
        var pts = new[] { local.Location, new PointF(local.Right, local.Bottom) };
        m.TransformPoints(pts);
        // Subtracting the scroll offset turns the client coordinates from PageMatrix back into
        // content space.
        var off = AutoScrollPosition;
        return Rectangle.Round(RectangleF.FromLTRB(
            Math.Min(pts[0].X, pts[1].X) - off.X, Math.Min(pts[0].Y, pts[1].Y) - off.Y,
            Math.Max(pts[0].X, pts[1].X) - off.X, Math.Max(pts[0].Y, pts[1].Y) - off.Y));
    }

    private void Reveal(int page, PdfRect rect)
    {
        if (ContentRectOf(page, rect) is { } r) ScrollIntoView(r);
        else ScrollToPage(page);
    }

    /// <summary>Centres the box in the viewport when it fits, else shows its top-left part.</summary>
    private void ScrollIntoView(Rectangle content)
    {
        // A 100 px tall box at content Y 2000 in a 600 px client scrolls to 2000 + 50 − 300 =
        // 1750; a taller box starts one Gap below the top, and negatives clamp to 0.
        var x = content.Width < ClientSize.Width ? content.X + content.Width / 2 - ClientSize.Width / 2 : content.X - Gap;
        var y = content.Height < ClientSize.Height ? content.Y + content.Height / 2 - ClientSize.Height / 2 : content.Y - Gap;
        AutoScrollPosition = new Point(Math.Max(0, x), Math.Max(0, y));
        AfterScroll();
    }

    private void AfterScroll()
    {
        var middle = -AutoScrollPosition.Y + ClientSize.Height / 2;
        // middle is the content Y at the viewport's centre; the first page whose bottom plus Gap
        // lies below it counts, so the gap after a page belongs to it, and past the end the last
        // page is used.
        var slot = _slots.FirstOrDefault(s => s.Bounds.Bottom + Gap > middle) ?? _slots.LastOrDefault();
        if (slot is not null && slot.Page != _visiblePage)
        {
            _visiblePage = slot.Page;
            // Raised only when the page actually changes, not on every scroll step.
            VisiblePageChanged?.Invoke(this, _visiblePage);
        }
        Invalidate();
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        AfterScroll();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A new width changes the shared scale, so pages are laid out again with the visible page
        // kept in view.
        if (_pdf is not null) RelayoutKeepingPage();
    }

    /// <summary>Ctrl+wheel zooms in 10% steps between 50% and 250%; the plain wheel scrolls.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // Wheel zoom stays within 50%–250% before the Zoom setter's 25%–400% clamp;
            // ZoomChanged is raised even when the value stayed the same at a limit.
            Zoom = Math.Clamp(_zoom + (e.Delta > 0 ? 0.1f : -0.1f), 0.5f, 2.5f);
            ZoomChanged?.Invoke(this, _zoom);
            return;
        }
        // One notch of delta 120 scrolls 120 px; the horizontal offset is kept and the top clamps
        // at 0.
        AutoScrollPosition = new Point(-AutoScrollPosition.X, Math.Max(0, -AutoScrollPosition.Y - e.Delta));
        AfterScroll();
    }

    // ---- painting ----

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (_pdf is null) return;
        // view is the visible rectangle in content coordinates; only slots intersecting it are
        // rendered here, which is what makes rendering lazy.
        var view = new Rectangle(-AutoScrollPosition.X, -AutoScrollPosition.Y, ClientSize.Width, ClientSize.Height);
        foreach (var slot in _slots.Where(s => s.Bounds.IntersectsWith(view)).ToList())
        {
            var page = Rendered(slot);
            // The state is saved because each page sets its own transform; the region draft after
            // the loop is drawn without it, in client coordinates.
            var state = g.Save();
            using (var m = PageMatrix(slot)) g.Transform = m;
            var area = new RectangleF(0, 0, slot.W, slot.H);
            // White goes down first, so a page whose render failed still shows as a bordered blank
            // sheet.
            g.FillRectangle(Brushes.White, area);
            if (page is not null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.DrawImage(page.Image, area);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                DrawOverlays(g, slot, page);
            }
            using (var border = new Pen(Theme.Border)) g.DrawRectangle(border, 0, 0, slot.W, slot.H);
            g.Restore(state);
        }

        // The snip rectangle is painted over all pages; Start and Current are mapped back to
        // client coordinates for the current scroll.
        if (_drag is { Kind: DragKind.Region } d)
            PdfCanvas.DrawDraft(g, PdfCanvas.Normalize(ContentToClient(d.Start), ContentToClient(d.Current)));
    }

    private void DrawOverlays(Graphics g, PageSlot slot, RenderedPage page)
    {
        // Paint order sets stacking: highlights, then search hits, sources, detected tables, the
        // draft and finally the stamp on top.
        foreach (var snip in Highlights.Where(s => s.Page == slot.Page))
        {
            var rect = PdfToLocal(slot, page, snip.Bounds);
            using var brush = new SolidBrush(PdfCanvas.FillFor(snip.Kind));
            using var pen = new Pen(PdfCanvas.BorderFor(snip.Kind), snip == FocusedSnip ? 2.5f : 1.2f);
            g.FillRectangle(brush, rect);
            g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }

        for (var i = 0; i < _hits.Count; i++)
        {
            if (_hits[i].Page != slot.Page) continue;
            var rect = PdfToLocal(slot, page, _hits[i].Bounds);
            rect.Inflate(1.5f, 1.5f);
            using var brush = new SolidBrush(i == ActiveHit ? Color.FromArgb(130, 255, 152, 0) : Color.FromArgb(90, 255, 235, 59));
            g.FillRectangle(brush, rect);
        }

        foreach (var (_, rect) in _sources.Where(s => s.Page == slot.Page))
        {
            var r = PdfToLocal(slot, page, rect);
            r.Inflate(2, 2);
            using var brush = new SolidBrush(Color.FromArgb(40, Theme.Teal));
            using var pen = new Pen(Theme.Teal, 2f) { DashStyle = DashStyle.Dash };
            g.FillRectangle(brush, r);
            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }

        for (var i = 0; i < DetectedTables.Count; i++)
        {
            var t = DetectedTables[i];
            if (t.Page != slot.Page) continue;
            var r = PdfToLocal(slot, page, t.Bounds);
            var color = t.Selected ? Theme.Teal : Color.FromArgb(120, 120, 120);
            using var brush = new SolidBrush(Color.FromArgb(t.Selected ? 45 : 20, color));
            using var pen = new Pen(color, t.Selected ? 2f : 1.2f) { DashStyle = t.Selected ? DashStyle.Solid : DashStyle.Dash };
            g.FillRectangle(brush, r);
            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            // Tags show the 1-based index in the whole DetectedTables list, across all pages,
            // drawn above the box's top-left corner.
            DrawTag(g, (i + 1).ToString(), new PointF(r.X, r.Y - HeaderBand), color, true);
        }

        if (TableRegion is { } region && slot.Page == TableDraftPage)
            DrawTableDraft(g, slot, page, region);

        // The stamp is drawn on page 1 only, at the top right of the unrotated page, so it turns
        // with the page.
        if (!string.IsNullOrWhiteSpace(LedgerStamp) && slot.Page == 1)
        {
            using var font = new Font(Theme.UiBold.FontFamily, 10f, FontStyle.Bold);
            var size = g.MeasureString(LedgerStamp, font);
            // The box is the text plus 12 px of padding and ends 12 px short of the page's right
            // edge.
            var box = new RectangleF(slot.W - size.Width - 24, 12, size.Width + 12, size.Height + 6);
            using var fill = new SolidBrush(Color.FromArgb(225, 255, 255, 255));
            using var pen = new Pen(Color.FromArgb(198, 40, 40), 1.6f);
            using var text = new SolidBrush(Color.FromArgb(198, 40, 40));
            g.FillRectangle(fill, box);
            g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
            g.DrawString(LedgerStamp, font, text, box.X + 6, box.Y + 3);
        }
    }

    private void DrawTableDraft(Graphics g, PageSlot slot, RenderedPage page, PdfRect region)
    {
        var reg = PdfToLocal(slot, page, region);
        var cols = TableColumns.Select(c => PdfToLocal(slot, page, c)).ToList();
        var rows = TableRows.Select(r => PdfToLocal(slot, page, r)).ToList();
        using var tint = new SolidBrush(Color.FromArgb(50, Theme.Teal));
        using var strong = new SolidBrush(Color.FromArgb(90, Theme.Teal));
        using var line = new Pen(Color.FromArgb(170, Theme.Teal), 1f);

        // Selection tints run across the whole region along the other axis.
        if (SelectedColumn >= 0 && SelectedColumn < cols.Count)
            g.FillRectangle(tint, cols[SelectedColumn].X, reg.Y, cols[SelectedColumn].Width, reg.Height);
        if (SelectedRow >= 0 && SelectedRow < rows.Count)
            g.FillRectangle(tint, reg.X, rows[SelectedRow].Y, reg.Width, rows[SelectedRow].Height);
        // Each guide draws both edges, so neighbouring guides that share an edge draw it twice,
        // and a gap between guides shows as two lines.
        foreach (var c in cols)
        {
            g.DrawLine(line, c.Left, reg.Top, c.Left, reg.Bottom);
            g.DrawLine(line, c.Right, reg.Top, c.Right, reg.Bottom);
        }
        foreach (var r in rows)
        {
            g.DrawLine(line, reg.Left, r.Top, reg.Right, r.Top);
            g.DrawLine(line, reg.Left, r.Bottom, reg.Right, r.Bottom);
        }
        // The guide lines inside a merged cell are painted over, so it reads as one cell.
        using var wash = new Pen(Color.FromArgb(220, 255, 255, 255), 2f);
        foreach (var m in TableMerges)
        {
            // Merges reaching past the current guide lists are skipped.
            if (CellBox(cols, rows, m.Row, m.Col, m.RowSpan, m.ColSpan) is not { } box) continue;
            // Each inner column boundary is washed at its left edge, and each inner row boundary
            // at its top edge.
            for (var c = m.Col + 1; c < m.Col + m.ColSpan; c++)
                g.DrawLine(wash, cols[c].Left, box.Top + 1, cols[c].Left, box.Bottom - 1);
            for (var r = m.Row + 1; r < m.Row + m.RowSpan; r++)
                g.DrawLine(wash, box.Left + 1, rows[r].Top, box.Right - 1, rows[r].Top);
            g.FillRectangle(tint, box);
            g.DrawRectangle(line, box.X, box.Y, box.Width, box.Height);
        }
        // Each selected cell is drawn on its own with the stronger tint; merged spans are not used
        // here.
        foreach (var (row, col) in _cells)
            if (CellBox(cols, rows, row, col, 1, 1) is { } box) g.FillRectangle(strong, box);

        using var frame = new Pen(Theme.Teal, 1.8f);
        g.DrawRectangle(frame, reg.X, reg.Y, reg.Width, reg.Height);

        // Column tags show CellRef.ColumnName for each 1-based index above the column centre; row
        // tags are 1-based numbers left of the region; the selected one is filled.
        if (EditMode == TableEditMode.Columns)
            for (var i = 0; i < cols.Count; i++)
                DrawTag(g, CellRef.ColumnName(i + 1), new PointF(cols[i].X + cols[i].Width / 2, reg.Y - HeaderBand), Theme.Teal, i == SelectedColumn);
        else if (EditMode == TableEditMode.Rows)
            for (var i = 0; i < rows.Count; i++)
                DrawTag(g, (i + 1).ToString(), new PointF(reg.X - HeaderBand, rows[i].Y + rows[i].Height / 2 - HeaderBand / 2f), Theme.Teal, i == SelectedRow);
    }

    private static RectangleF? CellBox(List<RectangleF> cols, List<RectangleF> rows, int row, int col, int rowSpan, int colSpan)
    {
        // Null when the span reaches past the lists; the box runs from the first column's left and
        // first row's top to the last column's right and last row's bottom.
        if (row < 0 || col < 0 || row + rowSpan > rows.Count || col + colSpan > cols.Count) return null;
        return RectangleF.FromLTRB(cols[col].Left, rows[row].Top, cols[col + colSpan - 1].Right, rows[row + rowSpan - 1].Bottom);
    }

    /// <summary>A small label box; for column letters the point is the box's top centre.</summary>
    private static void DrawTag(Graphics g, string text, PointF at, Color color, bool filled)
    {
        var size = g.MeasureString(text, Theme.Ui);
        var box = new RectangleF(at.X, at.Y, Math.Max(HeaderBand, size.Width + 4), HeaderBand - 2);
        // Only all-letter texts, such as column names, are centred on the point; numeric tags
        // start at it.
        if (text.All(char.IsLetter)) box.X -= box.Width / 2;
        using var fill = new SolidBrush(filled ? color : Color.FromArgb(230, 255, 255, 255));
        using var pen = new Pen(color);
        using var ink = new SolidBrush(filled ? Color.White : color);
        g.FillRectangle(fill, box);
        g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
        g.DrawString(text, Theme.Ui, ink, box.X + (box.Width - size.Width) / 2, box.Y + (box.Height - size.Height) / 2);
    }

    // ---- mouse ----

    private Point ClientToContent(Point p) => new(p.X - AutoScrollPosition.X, p.Y - AutoScrollPosition.Y);

    private Point ContentToClient(Point p) => new(p.X + AutoScrollPosition.X, p.Y + AutoScrollPosition.Y);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken on any button, so the wheel and keys reach this view after a click.
        Focus();
        if (e.Button != MouseButtons.Left || _pdf is null) return;
        var content = ClientToContent(e.Location);
        // Presses in the gaps between pages, or on a page that cannot be rendered, start nothing.
        var slot = _slots.FirstOrDefault(s => s.Bounds.Contains(content));
        var page = slot is null ? null : Rendered(slot);
        if (slot is null || page is null) return;
        var local = ClientToLocal(slot, e.Location);

        // Priority: draft editing first, then a detected table's frame, and only then a region
        // snip, which also needs a Mode.
        _drag = BeginTableEdit(slot, page, local) ?? BeginTableResize(slot, page, local);
        if (_drag is null && Mode != SnipMode.None)
        {
            _drag = new DragState { Kind = DragKind.Region, Slot = slot };
            // Pressing inside a detection remembers it, so a click (no real drag) toggles it.
            _drag.Table = DetectedTables.LastOrDefault(t => t.Page == slot.Page && PdfToLocal(slot, page, t.Bounds).Contains(local));
        }
        if (_drag is null) return;
        // Both points are in content coordinates, so scrolling during a drag does not shift the
        // start.
        _drag.Start = _drag.Current = content;
        // Capture keeps move and up events coming while the pointer is outside the control.
        Capture = true;
        Invalidate();
    }

    /// <summary>
    /// In an edit mode of the table draft: an edge near the pointer starts an edge drag, and a
    /// press on a header tag or inside the region selects that column, row or cell.
    /// </summary>
    private DragState? BeginTableEdit(PageSlot slot, RenderedPage page, PointF local)
    {
        // Nothing when there is no draft, the press is on another page, or no edit mode is on.
        if (TableRegion is not { } region || slot.Page != TableDraftPage || EditMode == TableEditMode.None) return null;
        var reg = PdfToLocal(slot, page, region);
        // The hit area reaches past the region by the tag band plus Grip, so tags and outer edges
        // can be pressed.
        var band = RectangleF.Inflate(reg, HeaderBand + Grip, HeaderBand + Grip);
        if (!band.Contains(local)) return null;
        var cols = TableColumns.Select(c => PdfToLocal(slot, page, c)).ToList();
        var rows = TableRows.Select(r => PdfToLocal(slot, page, r)).ToList();
        var pdf = LocalToPdf(slot, page, local);

        if (EditMode == TableEditMode.Columns)
        {
            // The nearest column edge within Grip wins, and every guide with an edge at that spot
            // is collected, so a shared boundary moves both neighbours.
            var edge = cols.SelectMany(c => new[] { c.Left, c.Right }).Where(x => Math.Abs(x - local.X) <= Grip)
                           .OrderBy(x => Math.Abs(x - local.X)).Cast<float?>().FirstOrDefault();
            if (edge is { } ex)
            {
                var drag = new DragState { Kind = DragKind.ColumnEdge, Slot = slot };
                for (var i = 0; i < cols.Count; i++)
                {
                    if (Math.Abs(cols[i].Left - ex) < 0.5f) drag.Guides.Add((TableColumns[i], false));
                    if (Math.Abs(cols[i].Right - ex) < 0.5f) drag.Guides.Add((TableColumns[i], true));
                }
                return drag;
            }
            // A press away from edges selects the column spanning that PDF X, or -1 when none
            // does, clears the row and cell selection, and starts no drag.
            SelectedColumn = TableColumns.FindIndex(c => pdf.X >= c.X && pdf.X <= c.X + c.Width);
            SelectedRow = -1;
            _cells.Clear();
            TableGuidesChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
            return null;
        }
        if (EditMode == TableEditMode.Rows)
        {
            var edge = rows.SelectMany(r => new[] { r.Top, r.Bottom }).Where(y => Math.Abs(y - local.Y) <= Grip)
                           .OrderBy(y => Math.Abs(y - local.Y)).Cast<float?>().FirstOrDefault();
            if (edge is { } ey)
            {
                var drag = new DragState { Kind = DragKind.RowEdge, Slot = slot };
                // The local top of a row is its PDF top edge (Y + Height), the "far" one.
                for (var i = 0; i < rows.Count; i++)
                {
                    if (Math.Abs(rows[i].Top - ey) < 0.5f) drag.Guides.Add((TableRows[i], true));
                    if (Math.Abs(rows[i].Bottom - ey) < 0.5f) drag.Guides.Add((TableRows[i], false));
                }
                return drag;
            }
            // Same as for columns, by PDF Y; a press away from any row edge starts no drag.
            SelectedRow = TableRows.FindIndex(r => pdf.Y >= r.Y && pdf.Y <= r.Y + r.Height);
            SelectedColumn = -1;
            _cells.Clear();
            TableGuidesChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
            return null;
        }
        // A press in a cell selects only that cell and starts a drag that grows the selection;
        // outside the grid nothing happens.
        if (EditMode == TableEditMode.Cells && CellAt(pdf) is { } cell)
        {
            SelectedColumn = SelectedRow = -1;
            _cells.Clear();
            _cells.Add(cell);
            return new DragState { Kind = DragKind.Cells, Slot = slot, Anchor = cell };
        }
        return null;
    }

    private (int Row, int Col)? CellAt(PointF pdf)
    {
        // Both edges are inclusive, so on a shared edge the first band in list order wins.
        var col = TableColumns.FindIndex(c => pdf.X >= c.X && pdf.X <= c.X + c.Width);
        var row = TableRows.FindIndex(r => pdf.Y >= r.Y && pdf.Y <= r.Y + r.Height);
        return col < 0 || row < 0 ? null : (row, col);
    }

    /// <summary>A press on the frame of a detected table starts resizing it from that edge.</summary>
    private DragState? BeginTableResize(PageSlot slot, RenderedPage page, PointF local)
    {
        // Searched from the end of the list, the one painted last, so the topmost frame wins where
        // frames overlap.
        for (var i = DetectedTables.Count - 1; i >= 0; i--)
        {
            var t = DetectedTables[i];
            if (t.Page != slot.Page) continue;
            var r = PdfToLocal(slot, page, t.Bounds);
            if (!RectangleF.Inflate(r, Grip, Grip).Contains(local)) continue;
            // One bit per nearby side; near a corner two are set, e.g. left and top give 1 | 4 =
            // 5, and both sides follow the pointer.
            var edges = (Math.Abs(local.X - r.Left) <= Grip ? 1 : 0) | (Math.Abs(local.X - r.Right) <= Grip ? 2 : 0) |
                        (Math.Abs(local.Y - r.Top) <= Grip ? 4 : 0) | (Math.Abs(local.Y - r.Bottom) <= Grip ? 8 : 0);
            // A press inside the frame but away from every edge does not resize.
            if (edges == 0) continue;
            return new DragState
            {
                Kind = DragKind.TableResize, Slot = slot, Table = t, Edges = edges,
                Original = new PdfRect { X = t.Bounds.X, Y = t.Bounds.Y, Width = t.Bounds.Width, Height = t.Bounds.Height }
            };
        }
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_drag is not { } d) return;
        var content = ClientToContent(e.Location);
        // The drag stays on the page it started on.
        var b = d.Slot.Bounds;
        d.Current = new Point(Math.Clamp(content.X, b.Left, b.Right), Math.Clamp(content.Y, b.Top, b.Bottom));
        var page = Rendered(d.Slot);
        if (page is null) return;
        // The clamped point goes back through client and page space into PDF points, which every
        // drag kind uses.
        var pdf = LocalToPdf(d.Slot, page, ClientToLocal(d.Slot, ContentToClient(d.Current)));
        switch (d.Kind)
        {
            case DragKind.ColumnEdge:
                foreach (var (guide, far) in d.Guides) MoveEdge(guide, far, pdf.X, horizontal: true);
                break;
            case DragKind.RowEdge:
                foreach (var (guide, far) in d.Guides) MoveEdge(guide, far, pdf.Y, horizontal: false);
                break;
            // The selection is rebuilt as the rectangle between anchor and current cell; outside
            // the grid the last selection stays.
            case DragKind.Cells when CellAt(pdf) is { } cell:
                _cells.Clear();
                for (var r = Math.Min(d.Anchor.Row, cell.Row); r <= Math.Max(d.Anchor.Row, cell.Row); r++)
                    for (var c = Math.Min(d.Anchor.Col, cell.Col); c <= Math.Max(d.Anchor.Col, cell.Col); c++)
                        _cells.Add((r, c));
                break;
            case DragKind.TableResize:
                ResizeTable(d, pdf);
                break;
        }
        Invalidate();
    }

    /// <summary>Moves one edge of a guide in PDF points, keeping it at least 2 points wide.</summary>
    private void MoveEdge(PdfRect guide, bool far, double value, bool horizontal)
    {
        if (TableRegion is { } region)
            value = horizontal ? Math.Clamp(value, region.X, region.X + region.Width) : Math.Clamp(value, region.Y, region.Y + region.Height);
        var start = horizontal ? guide.X : guide.Y;
        var end = start + (horizontal ? guide.Width : guide.Height);
        // A column from 100 to 180 whose far edge is dragged to 90 ends at 102, since an edge
        // never comes within 2 points of the other.
        if (far) end = Math.Max(start + 2, value);
        else start = Math.Min(end - 2, value);
        if (horizontal) { guide.X = start; guide.Width = end - start; }
        else { guide.Y = start; guide.Height = end - start; }
    }

    private static void ResizeTable(DragState d, PointF pdf)
    {
        var o = d.Original;
        double left = o.X, right = o.X + o.Width, bottom = o.Y, top = o.Y + o.Height;
        // Each moved side stays 12 points from the opposite side: with left 50 and right 300,
        // dragging the left edge to 295 stops it at 288.
        if ((d.Edges & 1) != 0) left = Math.Min(pdf.X, right - 12);
        if ((d.Edges & 2) != 0) right = Math.Max(pdf.X, left + 12);
        if ((d.Edges & 4) != 0) top = Math.Max(pdf.Y, bottom + 12);
        if ((d.Edges & 8) != 0) bottom = Math.Min(pdf.Y, top - 12);
        d.Table!.Bounds = new PdfRect { X = left, Y = bottom, Width = right - left, Height = top - bottom };
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var d = _drag;
        // The drag is cleared and capture released before any event, so handlers never see a drag
        // in progress.
        _drag = null;
        Capture = false;
        if (d is null) return;
        Invalidate();
        switch (d.Kind)
        {
            // Guide and cell drags changed the lists while moving; release only reports that
            // through TableGuidesChanged.
            case DragKind.ColumnEdge or DragKind.RowEdge or DragKind.Cells:
                TableGuidesChanged?.Invoke(this, EventArgs.Empty);
                return;
            case DragKind.TableResize:
                DetectedTableResized?.Invoke(this, d.Table!);
                return;
        }

        var page = Rendered(d.Slot);
        if (page is null) return;
        var client = PdfCanvas.Normalize(ContentToClient(d.Start), ContentToClient(d.Current));
        // Drags of 4 pixels or less on either side are clicks, as in PdfCanvas.
        if (client.Width <= 4 || client.Height <= 4)
        {
            // A click inside a detection raises DetectedTableClicked for it; a click elsewhere
            // raises nothing.
            if (d.Table is not null) DetectedTableClicked?.Invoke(this, d.Table);
            return;
        }
        // Both corners are mapped into unrotated page space and reordered, since rotation can swap
        // which corner is top-left.
        var a = ClientToLocal(d.Slot, client.Location);
        var b = ClientToLocal(d.Slot, new Point(client.Right, client.Bottom));
        var local = RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        RegionSelected?.Invoke(this, new PageRegionEventArgs { Page = d.Slot.Page, Bounds = LocalToPdf(d.Slot, page, local) });
    }

    /// <summary>
    /// The cached renders belong to this view and are disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) ClearCache();
        base.Dispose(disposing);
    }
}
