/*
 * Hosts a document in a continuous page view and turns regions the user draws on it into snips,
 * table drafts or detected tables, which reach the host through the SnipCommitted event. The
 * attached session supplies the document list, shown both in the file combo and in a folder tree.
 * Selecting in either one opens a document, and the _opening flag keeps these selection events
 * from reopening while the code itself sets the selection. The Mode setter routes each drawn
 * region and clears state that belongs to other modes. Table drafts and scan detections are kept
 * here and also mirrored in the page view, and after the view normalises or edits them they are
 * copied back.
 */
using System.Drawing.Drawing2D;
using DataEngineer.Core;

namespace DataEngineer.UI.Controls;

public sealed class DocumentViewerControl : UserControl, IDocumentViewerControl
{
    /// <summary>
    /// Raised for text, sum-check, validation and exception snips, text tables, image crops, table
    /// drafts and bulk scan exports. The table, image and bulk paths check for a missing subscriber
    /// first and show a status message instead of sending.
    /// </summary>
    public event EventHandler<SnipCommittedEventArgs>? SnipCommitted;
    /// <summary>
    /// Raised at the end of a full load, even when the file failed to open. It is not raised on the
    /// same-document path that only moves to another page or focus box.
    /// </summary>
    public event EventHandler<ImportedDocument>? DocumentChanged;
    /// <summary>
    /// Raised from the more menu, and only while a document is active.
    /// </summary>
    public event EventHandler? ManualReferenceRequested;
    /// <summary>
    /// Raised on every Mode assignment, including one that sets the current value again.
    /// </summary>
    public event EventHandler? ModeChanged;

    private readonly Panel _chrome = new();
    private readonly Panel _toolbar = new();
    private readonly Panel _searchHost = new();
    private readonly PaneTextBox _search = new();
    private readonly PictureBox _searchIcon = new();
    private readonly PictureBox _brand = new();
    private readonly ComboBox _files = new();
    private readonly ComboBox _selection = new();
    private readonly Button _zoomOut = new();
    private readonly Label _zoomPct = new();
    private readonly Button _zoomIn = new();
    private readonly Button _zoomReset = new();
    private readonly Button _rotateLeft = new();
    private readonly Button _rotateRight = new();
    private readonly Button _menu = new();
    /// <summary>
    /// The page view holds the detections, highlights, search hits and the drawn copy of the table
    /// guides. Several fields below mirror its state and must be kept in step with it.
    /// </summary>
    private readonly ContinuousPdfView _pages = new();

    private readonly Panel _welcome = new();
    private readonly PictureBox _welcomeLogo = new();
    private readonly Label _welcomeBrand = new();
    private readonly Label _welcomeTag = new();
    private readonly Label _welcomeHint = new();
    private readonly Button _welcomeDocs = new();

    private readonly Label _status = new();
    private readonly Panel _tableBar = new();
    private readonly FlowLayoutPanel _tableButtons = new();
    private readonly FlowLayoutPanel _scanButtons = new();
    private readonly Panel _docsHeader = new();
    private readonly Panel _docsSearchBox = new();
    private readonly Label _tableHint = new();
    private readonly Button _tableAi = new();
    private readonly Button _tableMerge = new();
    private readonly Button _tableDelete = new();
    private readonly Button _tableCommit = new();
    private readonly Button _tableClear = new();
    private readonly Panel _scanBar = new();
    private readonly Button _scanExport = new();
    private readonly Button _scanSelectAll = new();
    private readonly Button _scanRemove = new();
    private readonly Button _scanRemoveAll = new();
    private readonly ProgressBar _scanProgress = new();
    private readonly Label _scanHint = new();

    private readonly SplitContainer _body = new();
    private readonly Panel _docsPane = new();
    private readonly TreeView _docsTree = new();
    private readonly Panel _docsSearchHost = new();
    private readonly PaneTextBox _docsSearch = new();
    private readonly Button _docsToggle = new();
    private readonly Button _docsClose = new();
    private readonly Button _docsCollapse = new();
    private readonly Button _docsExpand = new();
    private readonly Label _docsTitle = new();
    /// <summary>
    /// Remembers whether the user wants the documents pane open. The pane is still forced closed
    /// while there are no documents, and RebuildDocsTree reopens it once documents appear.
    /// </summary>
    private bool _docsOpen;
    /// <summary>
    /// True while SyncSelectionCombo sets the combo index, so the combo's change handler does not
    /// write Mode back into the setter.
    /// </summary>
    private bool _syncingMode;
    /// <summary>
    /// Each keystroke restarts one of these timers, and its Tick stops it before the work runs, so
    /// a burst of typing runs one search: 350 ms for the page search and 180 ms for the tree
    /// filter.
    /// </summary>
    private readonly System.Windows.Forms.Timer _searchDebounce = new() { Interval = 350 };
    private readonly System.Windows.Forms.Timer _docsSearchDebounce = new() { Interval = 180 };

    /// <summary>
    /// The draft table frame. Null means there is no draft, and most table commands then return
    /// early or clear themselves.
    /// </summary>
    private PdfRect? _tableRegion;
    /// <summary>
    /// The page the draft belongs to. ClearTableDraft does not reset it, so CommitTableDraft can
    /// still read it after clearing.
    /// </summary>
    private int _tablePage = 1;
    /// <summary>
    /// Local copies of the column and row guides. They are rebuilt from the view after every
    /// normalisation, merge or delete, so both copies stay equal.
    /// </summary>
    private readonly List<PdfRect> _tableColumns = new();
    private readonly List<PdfRect> _tableRows = new();
    private WorkbookSession? _session;
    /// <summary>
    /// The loaded document service, owned by this control. It is disposed whenever it is replaced,
    /// on the welcome screen and in Dispose.
    /// </summary>
    private PdfDocumentService? _pdf;
    private int _pageNumber = 1;
    private float _zoom = 1f;
    private SnipMode _mode = SnipMode.None;
    /// <summary>
    /// Re-entrancy guard. While it is set, the file combo and tree selection handlers do nothing
    /// and a non-forced OpenDocument returns at once.
    /// </summary>
    private bool _opening;
    /// <summary>
    /// True only inside ScanTables. It blocks a second scan and keeps every scan bar button
    /// disabled.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Incremented for each AI layout request. A late answer whose number no longer matches is
    /// dropped.
    /// </summary>
    private int _aiLayoutSeq;

    public DocumentViewerControl()
    {
        Dock = DockStyle.Fill;
        Font = Theme.Ui;
        BuildChrome();
        // Unsubscribed in Dispose, so the theme handler does not outlive the control.
        Theme.Changed += OnThemeChanged;
        ApplySkin();
        _pages.RegionSelected += OnRegionSelected;
        // Dragging guides inside the view changes the view's lists, so they are copied back here
        // before merge, delete and commit read the local copies.
        _pages.TableGuidesChanged += (_, _) => {
            _tableColumns.Clear(); _tableColumns.AddRange(_pages.TableColumns);
            _tableRows.Clear(); _tableRows.AddRange(_pages.TableRows);
            _tableRegion = _pages.TableRegion;
            UpdateTableHint();
        };
        _pages.DetectedTableClicked += OnDetectedTableClicked;
        _pages.DetectedTableResized += OnDetectedTableResized;
        // Zoom changed inside the view, for example by the mouse, is stored so that the next
        // ChangeZoom step starts from the visible zoom.
        _pages.ZoomChanged += (_, z) => { _zoom = z; UpdateZoomStatus(); };
        // The status line is only rewritten when a document is loaded. Without one it keeps the
        // welcome or error text.
        _pages.VisiblePageChanged += (_, p) => { _pageNumber = p; if (_pdf is not null) UpdateZoomStatus(); };
        // Stopping the timer first makes each debounce burst run once.
        _searchDebounce.Tick += (_, _) => {
            _searchDebounce.Stop();
            RunSearch();
        };
        _docsSearchDebounce.Tick += (_, _) => {
            _docsSearchDebounce.Stop();
            RebuildDocsTree();
        };
        Log("viewer created");
    }

    /// <summary>
    /// Setting the mode also resets state that belongs to other modes. The table draft survives
    /// only in the two table modes, and detections survive only in TableScan.
    /// </summary>
    public SnipMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            // The view learns the new mode before any draft or detection state is cleared, so its
            // repaint already matches the mode.
            _pages.Mode = value;
            // For example, switching from Table to Text drops the guide draft and any detections.
            // Switching from Table to TableScan keeps the draft and also keeps the detections.
            if (value != SnipMode.Table && value != SnipMode.TableScan)
                ClearTableDraft();
            if (value != SnipMode.TableScan)
                ClearDetectedTables();
            // This runs under _syncingMode, so setting the combo index does not call back into
            // this setter.
            SyncSelectionCombo();
            UpdateZoomStatus();
            // Only TextTable and Image get a mode hint. Every other mode keeps the file, page and
            // zoom line that UpdateZoomStatus has just written.
            if (value == SnipMode.TextTable)
                _status.Text = UiLang.T(
                    "Metin tablo: tabloyu çerçeveleyin. Sütun çizmeden Excel'e gider.",
                    "Text table: draw around the table. It goes to Excel without drawing columns.");
            else if (value == SnipMode.Image)
                _status.Text = UiLang.T(
                    "Resim: alanı çerçeveleyin. Excel'e resim olarak yapıştırılır.",
                    "Image: draw a box. The crop is pasted into Excel as a picture.");
            ModeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Covers both table modes. Enter commits a draft in either mode, and a region drawn in either
    /// mode while detections exist becomes a detection.
    /// </summary>
    private bool IsTableDraw => Mode is SnipMode.Table or SnipMode.TableScan;

    public bool HasDetections => _pages.DetectedTables.Count > 0;

    public ImportedDocument? ActiveDocument { get; private set; }

    /// <summary>
    /// Setting the value repaints the highlights at once, so the new focused snip is outlined
    /// without waiting for another change.
    /// </summary>
    public SnipRecord? FocusedSnip
    {
        get => _pages.FocusedSnip;
        set { _pages.FocusedSnip = value; _pages.RefreshHighlights(); }
    }

    public void Bind(WorkbookSession session) => AttachSession(session);

    /// <summary>
    /// A new session rebuilds the file list. Reattaching the same session keeps the current view
    /// when a document is open or the control has focus. In every other case, with no active
    /// document, the welcome screen is shown.
    /// </summary>
    public void AttachSession(WorkbookSession session)
    {
        var sameSession = ReferenceEquals(_session, session);
        // Example: same session, no document, control not focused gives false, and ActiveDocument
        // is null, so ShowWelcome runs. A different session with a document still open keeps
        // showing that document.
        var keepOpenDoc = sameSession && (ActiveDocument is not null || ContainsFocus);
        _session = session;
        if (!sameSession) RefreshDocumentList();
        if (keepOpenDoc) return;
        if (ActiveDocument is null)
            ShowWelcome();
    }

    /// <summary>Yeni dosya açılışı — önceki belgeyi kapatıp karşılama ekranına dön.</summary>
    public void PrepareFreshOpen()
    {
        // ShowWelcome disposes the loaded service and clears drafts and detections; the documents
        // pane is then closed.
        ShowWelcome();
        ShowDocumentsPanel(false);
    }

    public void RefreshDocumentList()
    {
        if (_session is null) return;
        // The previous flag value is restored rather than false, so a refresh that runs during an
        // open keeps blocking selection events until the open ends.
        var was = _opening;
        _opening = true;
        try { RefreshDocumentListCore(); }
        finally { _opening = was; }
    }

    private void RefreshDocumentListCore() => ReloadFiles();

    /// <summary>
    /// Public opens are not forced. They are ignored while another open or a list refresh holds
    /// _opening.
    /// </summary>
    public void OpenDocument(ImportedDocument document, int page = 1, PdfRect? focus = null)
        => OpenDocument(document, page, focus, force: false);

    public void OpenImported(ImportedDocument document)
    {
        // The flag is cleared first, so this import-time open goes through even when a stale
        // _opening value was left set.
        _opening = false;
        OpenDocument(document, 1, null, force: true);
    }

    public void SetStatus(string text)
    {
        if (IsDisposed) return;
        // Status can be set from worker threads. The text is marshalled with BeginInvoke and
        // IsDisposed is checked again inside, because the control may be disposed before the
        // queued delegate runs.
        if (InvokeRequired)
        {
            // Failures to queue, such as a control whose handle is gone, are ignored and the
            // status is simply not updated.
            try { BeginInvoke(() => { if (!IsDisposed) _status.Text = text; }); }
            catch { }
            return;
        }
        _status.Text = text;
    }

    /// <summary>
    /// There are two paths. When the same document id is already loaded from the same resolved
    /// file, only the page, focus box and highlights change. Any other case disposes the old
    /// service, loads the new file and renders it from scratch.
    /// </summary>
    private void OpenDocument(ImportedDocument document, int page, PdfRect? focus, bool force)
    {
        if (_opening && !force) return;
        HideWelcome();
        var path = ResolvePath(document);
        // Drafts, detections and the source box are kept only when reopening the same document
        // with a focus box. Switching documents, or opening without a focus box, clears them.
        if (ActiveDocument?.Id != document.Id || focus is null)
            ClearPdfSelection();
        // Paths are compared without regard to case, so the same file reached through differently
        // cased paths still takes the fast path.
        if (ActiveDocument?.Id == document.Id && _pdf is not null &&
            path is not null && string.Equals(_pdf.FilePath, path, StringComparison.OrdinalIgnoreCase))
        {
            ActiveDocument = document;
            _pages.LedgerStamp = LedgerRefCodes.ReadStamp(document);
            // Math.Max keeps the upper bound at least 1, so Clamp never gets a maximum below its
            // minimum. Example: page 0 becomes 1, and page 40 in a 12-page file becomes 12.
            _pageNumber = Math.Clamp(page, 1, Math.Max(1, _pdf.PageCount));
            if (focus is not null) _pages.SetSource(_pageNumber, focus);
            else { _pages.ClearSource(); _pages.ScrollToPage(_pageNumber); }
            if (_session is not null)
                SetHighlights(_session.State.Snips.Where(s => s.DocumentId == document.Id));
            _pages.Invalidate(true);
            return;
        }

        // _opening stays set through the load, so SelectFileCombo and the tree selection made
        // below do not start a second open.
        _opening = true;
        try
        {
            ActiveDocument = document;
            _pages.LedgerStamp = LedgerRefCodes.ReadStamp(document);
            _pages.ClearSource();
            _pages.Highlights.Clear();
            _pages.RefreshHighlights();
            Log("open " + (path ?? "(yok)") + " page=" + page);
            // The old service is disposed before the new one is built. If the constructor throws,
            // _pdf is null, the error goes to the status line, and RenderCurrent below shows the
            // not-found state.
            _pdf?.Dispose();
            try
            {
                _pdf = path is null ? null : new PdfDocumentService(path);
            }
            catch (Exception ex)
            {
                _pdf = null;
                Log("pdf open failed: " + ex.Message);
                _status.Text = UiLang.T("Belge açılamadı: ", "Could not open the document: ") + ex.Message;
            }
            // The resolved path is written back, so a file found by name in its folder takes the
            // direct path next time. PageCount is taken from the real file.
            if (path is not null) document.FullPath = path;
            if (_pdf is not null) document.PageCount = _pdf.PageCount;
            _pageNumber = Math.Clamp(page, 1, Math.Max(1, _pdf?.PageCount ?? 1));
            // Detections belong to the previous document and are dropped before rendering.
            _pages.DetectedTables.Clear();
            UpdateScanHint();
            SelectFileCombo(document);
            RenderCurrent();
            if (focus is not null) _pages.SetSource(_pageNumber, focus);
            DocumentChanged?.Invoke(this, document);
        }
        finally { _opening = false; }
    }

    /// <summary>
    /// Both page commands move by one page through ChangePage, which clamps to the document and
    /// scrolls the view.
    /// </summary>
    public void NextPage() => ChangePage(1);

    public void PrevPage() => ChangePage(-1);

    public void ShowSnip(SnipRecord snip)
    {
        // Without a session there is no way to look up the snip's document, so nothing happens.
        if (_session is null) return;
        try
        {
            // Falls back to the active document when the session has no document with the snip's
            // id.
            var doc = _session.GetDocument(snip.DocumentId) ?? ActiveDocument;
            if (doc is null) return;
            var regions = RegionsOf(snip);
            // A snip with linked cells uses its first cell for the page and box, and otherwise
            // uses its own page and bounds.
            var page = regions.Count > 0 ? regions[0].Page : snip.Page;
            var box = regions.Count > 0 ? regions[0].Rect : snip.Bounds;
            page = SkipAccountingSlipPage(doc, page);
            // Every region page is remapped past accounting slip pages independently, so cells of
            // one snip can land on different pages.
            regions = regions
                .Select(r => (Page: SkipAccountingSlipPage(doc, r.Page), r.Rect))
                .Where(r => r.Page > 0)
                .ToList();
            // After remapping, the first region decides the page and focus box. A snip with no
            // usable regions gets an empty box, which the open below turns into "no focus".
            if (regions.Count > 0) { page = regions[0].Page; box = regions[0].Rect; }
            else box = new PdfRect();
            // A focus box narrower than 2 units is passed as null, which makes the open clear the
            // selection and just scroll to the page.
            OpenDocument(doc, page, box.Width >= 2 ? box : null, force: true);
            _pages.FocusedSnip = snip;
            // Only this snip's regions stay highlighted. The other snips of the document are
            // cleared from the view here.
            _pages.Highlights.Clear();
            if (regions.Count > 0) _pages.SetSources(regions);
            else if (box.Width >= 2 && box.Height >= 2) _pages.SetSource(page, box);
            else _pages.ClearSource();
            _pages.RefreshHighlights();
            // Several regions are all brought into view. A failure there is ignored, because the
            // document is already open.
            if (regions.Count > 1)
            {
                try { _pages.RevealAllSources(); } catch { }
            }
            Log("ShowSnip ok " + (doc.FileName ?? doc.Id) + " p" + page + " regions=" + regions.Count);
        }
        catch (Exception ex)
        {
            Log("ShowSnip fail " + ex.Message);
            try { SetStatus(UiLang.T("Belge açılamadı: ", "Could not open document: ") + ex.Message); } catch { }
        }
    }

    /// <summary>Muhasebe fişi sayfalarını atlayıp fatura gövdesinin bulunduğu sayfayı döndürür.</summary>
    private int SkipAccountingSlipPage(ImportedDocument doc, int page)
    {
        // Scans forward from the requested page and returns the first page whose text is a foreign
        // invoice or a travel ticket, or is not an accounting slip. A page whose words cannot be
        // read is returned as it is. If every page to the end is a slip, the result is
        // min(pageCount, max(page, 2)); for example, page 1 of a 3-page file of slips gives 2.
        if (page <= 0) page = 1;
        try
        {
            var path = ResolvePath(doc);
            if (path is null || !File.Exists(path)) return page;
            // The loaded service is reused when it is the same file. Any other file is opened
            // temporarily and disposed in the finally block.
            var fromCache = _pdf is not null && string.Equals(_pdf.FilePath, path, StringComparison.OrdinalIgnoreCase);
            var pdf = fromCache ? _pdf! : new PdfDocumentService(path);
            try
            {
                var pageCount = Math.Max(1, pdf.PageCount);
                page = Math.Clamp(page, 1, pageCount);
                for (var p = page; p <= pageCount; p++)
                {
                    List<TextToken> words;
                    try { words = pdf.ExtractStyledWords(p, logDiagnostics: false); }
                    catch { return p; }
                    var body = string.Join(" ", words.Select(t => t.Text));
                    if (InvoiceAnalyzer.HasForeignInvoiceBody(body) || InvoiceAnalyzer.HasTravelTicketBody(body))
                        return p;
                    if (!InvoiceAnalyzer.IsAccountingSlip(body, doc.FileName))
                        return p;
                }
                return Math.Min(pageCount, Math.Max(page, 2));
            }
            finally
            {
                if (!fromCache) pdf.Dispose();
            }
        }
        catch { return page; }
    }

    /// <summary>
    /// Builds the highlight regions of a snip from the cells stored in its extra JSON. Cells under
    /// 2×2 units are skipped, and a cell page of 0 or less uses the snip's page. Invalid JSON is
    /// ignored. When no cell is usable, the snip's own bounds are used if they are at least 2×2,
    /// and otherwise the list is empty.
    /// </summary>
    private static List<(int Page, PdfRect Rect)> RegionsOf(SnipRecord snip)
    {
        var list = new List<(int, PdfRect)>();
        if (!string.IsNullOrWhiteSpace(snip.ExtraJson))
        {
            try
            {
                var link = JsonStore.Deserialize<SnipLinkExtra>(snip.ExtraJson);
                if (link?.Cells is { Count: > 0 } cells)
                {
                    foreach (var cell in cells)
                    {
                        if (cell.Bounds.Width < 2 || cell.Bounds.Height < 2) continue;
                        list.Add((cell.Page > 0 ? cell.Page : snip.Page, cell.Bounds));
                    }
                }
            }
            catch { }
        }
        if (list.Count == 0 && snip.Bounds.Width >= 2 && snip.Bounds.Height >= 2)
            list.Add((snip.Page, snip.Bounds));
        return list;
    }

    public void ScanOpenDocument() => ScanTables();

    /// <summary>
    /// Drops the table draft, all detections and the source highlight. Saved snip highlights are
    /// left in place.
    /// </summary>
    public void ClearPdfSelection()
    {
        ClearTableDraft();
        ClearDetectedTables();
        _pages.ClearSource();
    }

    public void ClearSourceHighlight() => _pages.ClearSource();

    public void ClearDetectedTables()
    {
        // The early return avoids a repaint and a scan-bar update when nothing was detected.
        if (_pages.DetectedTables.Count == 0) return;
        _pages.DetectedTables.Clear();
        _pages.RefreshHighlights();
        UpdateScanHint();
    }

    public void SetHighlights(IEnumerable<SnipRecord> snips)
    {
        // The list is replaced, not extended, so calling this again with another set shows only
        // that set.
        _pages.Highlights.Clear();
        _pages.Highlights.AddRange(snips);
        _pages.RefreshHighlights();
    }

    /// <summary>
    /// Builds every child control once from the constructor: the toolbar, status strip, table and
    /// scan bars, the page view with its welcome overlay, and the documents pane.
    /// </summary>
    private void BuildChrome()
    {
        // Tek satır üst chrome (doc viewer gibi).
        _chrome.Dock = DockStyle.Top;
        // The strip is 34 pixels high, which fits the 24-pixel controls LayoutToolbar places at y
        // = 4.
        _chrome.Height = 34;

        _toolbar.Dock = DockStyle.Fill;
        // Draws a one-pixel bottom border in the theme's border colour.
        _toolbar.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, _toolbar.Height - 1, _toolbar.Width, _toolbar.Height - 1);
        };

        StyleGlyph(_menu, HeaderGlyphs.Chevron(), UiText.Viewer.Menu);
        _menu.Click += OnMoreMenu;
        StyleCombo(_files, 180);

        StyleCombo(_selection, 150);
        // The item order is the contract for the index switches below and in SyncSelectionCombo:
        // index 0 is no selection and indices 1 to 7 are the snip modes. Inserting an item means
        // updating both switches.
        _selection.Items.AddRange(new object[]
        {
            UiText.Viewer.NoSelection,
            UiText.RibbonLabel("btnTextSnip"),
            UiText.RibbonLabel("btnTableSnip"),
            UiText.RibbonLabel("btnTextTable"),
            UiText.RibbonLabel("btnImageSnip"),
            "Exception",
            UiText.RibbonLabel("btnSumCheck"),
            "Validation"
        });
        _selection.SelectedIndex = 0;
        // The file combo opens the chosen document, except while code is setting the selection.
        _files.SelectedIndexChanged += (_, _) =>
        {
            if (_opening) return;
            if (_files.SelectedItem is FileChoice choice) OpenDocument(choice.Document);
        };
        _selection.SelectedIndexChanged += (_, _) =>
        {
            if (_syncingMode) return;
            // Any index outside 1 to 7, including -1, selects None.
            Mode = _selection.SelectedIndex switch
            {
                1 => SnipMode.Text,
                2 => SnipMode.Table,
                3 => SnipMode.TextTable,
                4 => SnipMode.Image,
                5 => SnipMode.Exception,
                6 => SnipMode.SumCheck,
                7 => SnipMode.Validation,
                _ => SnipMode.None
            };
        };

        StyleGlyph(_zoomOut, HeaderGlyphs.ZoomOut(), UiText.Viewer.ZoomOut);
        StyleGlyph(_zoomIn, HeaderGlyphs.ZoomIn(), UiText.Viewer.ZoomIn);
        StyleZoomReset();
        StyleGlyph(_rotateLeft, HeaderGlyphs.RotateLeft(), UiLang.T("Sola döndür", "Rotate left"));
        StyleGlyph(_rotateRight, HeaderGlyphs.RotateRight(), UiLang.T("Sağa döndür", "Rotate right"));
        StyleZoomPct();
        UpdateZoomPctLabel();
        // Each click changes the zoom by 0.15, and SetZoom clamps the result. For example, from
        // 1.0, ten clicks on zoom-in stop at 2.5.
        _zoomOut.Click += (_, _) => ChangeZoom(-0.15f);
        _zoomIn.Click += (_, _) => ChangeZoom(0.15f);
        _zoomReset.Click += (_, _) => SetZoom(1f);
        _zoomPct.Click += (_, _) => SetZoom(1f);
        _rotateLeft.Click += (_, _) => _pages.Rotate(-90);
        _rotateRight.Click += (_, _) => _pages.Rotate(90);

        StyleGlyph(_docsToggle, HeaderGlyphs.Files(), UiText.Viewer.DocsPanel);
        // A collapsed pane means the user wants it open, so the collapsed flag is passed as the
        // open argument.
        _docsToggle.Click += (_, _) => ShowDocumentsPanel(_body.Panel2Collapsed);

        // Arama, footer şeridi gibi kenarlık + ikon ile göm.
        _searchHost.BorderStyle = BorderStyle.FixedSingle;
        _search.BorderStyle = BorderStyle.None;
        _search.Font = Theme.Ui;
        _search.Location = new Point(6, 4);
        // Restarting the timer on each change delays the search until typing pauses.
        _search.TextChanged += (_, _) =>
        {
            _searchDebounce.Stop();
            _searchDebounce.Start();
        };
        _search.KeyDown += OnSearchKeyDown;
        // The cue banner needs a native handle. It is applied on HandleCreated, which also fires
        // when the handle is recreated.
        _search.HandleCreated += (_, _) => CueBanner.Set(_search, "Ara");
        _searchHost.Click += (_, _) => _search.Focus();
        _searchIcon.SizeMode = PictureBoxSizeMode.CenterImage;
        _searchIcon.Image = HeaderGlyphs.Search();
        _searchIcon.Cursor = Cursors.Hand;
        // The first click searches and each later click moves to the next hit.
        _searchIcon.Click += (_, _) =>
        {
            if (_pages.SearchHits.Count == 0) RunSearch();
            else MoveHit(1);
        };
        _searchHost.Controls.Add(_search);
        _searchHost.Controls.Add(_searchIcon);

        _brand.SizeMode = PictureBoxSizeMode.Zoom;
        _brand.BackColor = Color.Transparent;
        // These children are not docked. LayoutToolbar places them by hand on every resize.
        _toolbar.Controls.AddRange(new Control[]
        {
            _brand, _files, _zoomPct, _zoomOut, _zoomIn, _zoomReset, _rotateLeft, _rotateRight,
            _selection, _searchHost, _docsToggle, _menu
        });
        _toolbar.Resize += (_, _) => LayoutToolbar();
        _chrome.Controls.Add(_toolbar);

        // Footer şeridi: dosya · zoom · %
        _status.Dock = DockStyle.Bottom;
        _status.Height = 20;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.Padding = new Padding(8, 0, 0, 0);
        _status.Text = UiText.Viewer.ShortcutHint;

        // The table bar stays hidden until SyncTableDraft finds a draft region.
        _tableBar.Dock = DockStyle.Top;
        _tableBar.Height = 30;
        _tableBar.Visible = false;
        _tableButtons.Dock = DockStyle.Fill;
        _tableButtons.FlowDirection = FlowDirection.LeftToRight;
        _tableButtons.WrapContents = false;
        _tableButtons.Padding = new Padding(4, 3, 4, 0);
        _tableAi.Text = UiText.Viewer.AiEdit;
        _tableMerge.Text = UiText.Viewer.Merge;
        _tableDelete.Text = UiText.Delete;
        _tableCommit.Text = UiText.Viewer.SendToExcel;
        _tableClear.Text = UiText.Viewer.Clear;
        _tableHint.AutoSize = true;
        _tableHint.Margin = new Padding(8, 5, 0, 0);
        _tableHint.ForeColor = Theme.TealDark;
        // All five draft buttons get the same flat style and grow to fit their text.
        foreach (var btn in new[] { _tableAi, _tableMerge, _tableDelete, _tableCommit, _tableClear })
        {
            btn.Height = 22;
            btn.AutoSize = true;
            btn.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            btn.FlatStyle = FlatStyle.Flat;
            btn.Font = Theme.Ui;
            btn.Margin = new Padding(0, 0, 6, 0);
            btn.Cursor = Cursors.Hand;
            Theme.BindFlatButtonColors(btn, accent: false);
        }
        _tableAi.Click += OnAiMenu;
        _tableMerge.Click += (_, _) => MergeSelectedGuide();
        _tableDelete.Click += (_, _) => RemoveSelectedGuide();
        _tableCommit.Click += (_, _) => CommitTableDraft();
        _tableClear.Click += (_, _) => ClearTableDraft();
        _tableButtons.Controls.AddRange(new Control[] { _tableAi, _tableMerge, _tableDelete, _tableCommit, _tableClear, _tableHint });
        _tableBar.Controls.Add(_tableButtons);

        // The scan bar starts hidden with all of its buttons disabled, and UpdateScanHint turns
        // them on from the detection counts.
        _scanBar.Dock = DockStyle.Top;
        _scanBar.Height = 38;
        _scanBar.Visible = false;
        _scanButtons.Dock = DockStyle.Fill;
        _scanButtons.FlowDirection = FlowDirection.LeftToRight;
        _scanButtons.WrapContents = false;
        _scanButtons.Padding = new Padding(4, 3, 4, 0);
        _scanExport.Text = UiText.Viewer.ExportSelected;
        _scanSelectAll.Text = UiText.Viewer.SelectAll;
        _scanRemove.Text = UiText.Viewer.RemoveSelected;
        _scanRemoveAll.Text = UiText.Viewer.RemoveAll;
        _scanHint.AutoSize = true;
        _scanHint.Margin = new Padding(8, 5, 0, 0);
        _scanHint.ForeColor = Theme.TealDark;
        foreach (var btn in new[] { _scanExport, _scanSelectAll, _scanRemove, _scanRemoveAll })
        {
            btn.Height = 22;
            btn.AutoSize = true;
            btn.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            btn.FlatStyle = FlatStyle.Flat;
            btn.Font = Theme.Ui;
            btn.Margin = new Padding(0, 0, 6, 0);
            btn.Cursor = Cursors.Hand;
            btn.FlatAppearance.BorderSize = 0;
            btn.Enabled = false;
        }
        // Export is the one accent button, marking it as the main action of the bar.
        Theme.BindFlatButtonColors(_scanExport, accent: true);
        Theme.BindFlatButtonColors(_scanSelectAll, accent: false);
        Theme.BindFlatButtonColors(_scanRemove, accent: false);
        Theme.BindFlatButtonColors(_scanRemoveAll, accent: false);
        _scanExport.Click += (_, _) => ExportAllDetected();
        _scanSelectAll.Click += (_, _) => SelectAllDetections();
        _scanRemove.Click += (_, _) => RemoveSelectedDetections();
        _scanRemoveAll.Click += (_, _) => RemoveAllDetections();
        // The thin progress bar is shown only while ScanTables runs.
        _scanProgress.Height = 6;
        _scanProgress.Width = 120;
        _scanProgress.Margin = new Padding(4, 8, 8, 0);
        _scanProgress.Style = ProgressBarStyle.Continuous;
        _scanProgress.Visible = false;
        _scanButtons.Controls.AddRange(new Control[]
        {
            _scanExport, _scanSelectAll, _scanRemove, _scanRemoveAll, _scanProgress, _scanHint
        });
        _scanBar.Controls.Add(_scanButtons);

        _pages.Dock = DockStyle.Fill;

        BuildWelcome();

        // Sol PDF · sağ belge listesi (sürüklenebilir ayraç)
        _body.Dock = DockStyle.Fill;
        // With Panel2 fixed, resizing the control changes only the page view's width. Minimum
        // sizes of 0 allow the documents pane to collapse fully.
        _body.SplitterWidth = 6;
        _body.FixedPanel = FixedPanel.Panel2;
        _body.Panel1MinSize = 0;
        _body.Panel2MinSize = 0;
        // The page view and the welcome panel both fill Panel1, and visibility plus BringToFront
        // decide which one shows.
        _body.Panel1.Controls.Add(_pages);
        _body.Panel1.Controls.Add(_welcome);
        BuildDocsPane();
        _body.Panel2.Controls.Add(_docsPane);
        _body.Resize += (_, _) => SizeDocsSplitter();

        // Docked children are laid out from the last added to the first, so the chrome added last
        // takes the top edge, the scan bar and table bar stack under it, the status label takes
        // the bottom, and the body fills what remains.
        Controls.Add(_body);
        Controls.Add(_status);
        Controls.Add(_tableBar);
        Controls.Add(_scanBar);
        Controls.Add(_chrome);

        // Initial state: laid-out toolbar, hidden scan bar, closed documents pane and the welcome
        // screen.
        LayoutToolbar();
        UpdateScanHint();
        ShowDocumentsPanel(_docsOpen);
        ShowWelcome();
    }

    private void BuildWelcome()
    {
        // The welcome panel is an overlay over the page view, and its children are positioned by
        // LayoutWelcome rather than docked.
        _welcome.Dock = DockStyle.Fill;
        _welcome.Padding = new Padding(28, 36, 28, 28);
        _welcome.Paint += PaintWelcome;

        _welcomeLogo.SizeMode = PictureBoxSizeMode.Zoom;
        _welcomeLogo.Size = new Size(88, 88);
        _welcomeLogo.BackColor = Color.Transparent;

        _welcomeBrand.Text = "Data Engineer";
        _welcomeBrand.AutoSize = true;
        _welcomeBrand.Font = new Font("Segoe UI Semibold", 22f, FontStyle.Bold);
        _welcomeBrand.BackColor = Color.Transparent;

        _welcomeTag.Text = UiText.Viewer.WelcomeTag;
        _welcomeTag.AutoSize = true;
        _welcomeTag.Font = Theme.UiBold;
        _welcomeTag.BackColor = Color.Transparent;

        _welcomeHint.Text = UiText.Viewer.WelcomeHint;
        _welcomeHint.AutoSize = false;
        _welcomeHint.Font = Theme.Ui;
        _welcomeHint.BackColor = Color.Transparent;

        _welcomeDocs.Text = UiText.Viewer.WelcomeOpenDocs;
        _welcomeDocs.AutoSize = false;
        _welcomeDocs.Size = new Size(160, 34);
        _welcomeDocs.FlatStyle = FlatStyle.Flat;
        _welcomeDocs.FlatAppearance.BorderSize = 0;
        _welcomeDocs.Cursor = Cursors.Hand;
        _welcomeDocs.Font = Theme.UiBold;
        Theme.BindFlatButtonColors(_welcomeDocs, accent: true);
        _welcomeDocs.Click += (_, _) => ShowDocumentsPanel(true);

        _welcome.Controls.AddRange(new Control[]
        {
            _welcomeLogo, _welcomeBrand, _welcomeTag, _welcomeHint, _welcomeDocs
        });
        // The layout is recomputed on every resize so the content stays centred.
        _welcome.Resize += (_, _) => LayoutWelcome();
        LayoutWelcome();
    }

    private void LayoutWelcome()
    {
        // Below 40 pixels in either direction the layout is skipped, leaving the last positions.
        if (_welcome.ClientSize.Width < 40 || _welcome.ClientSize.Height < 40) return;
        var cx = _welcome.ClientSize.Width / 2;
        // The block starts a third of the way into the spare height, with at least 28 pixels of
        // margin. Example: height 700 gives (700 − 280) / 3 = 140, and height 300 gives 28.
        var top = Math.Max(28, (_welcome.ClientSize.Height - 280) / 3);
        _welcomeLogo.Location = new Point(cx - _welcomeLogo.Width / 2, top);
        _welcomeBrand.Location = new Point(cx - _welcomeBrand.PreferredWidth / 2, _welcomeLogo.Bottom + 18);
        _welcomeTag.Location = new Point(cx - _welcomeTag.PreferredWidth / 2, _welcomeBrand.Bottom + 6);
        // The hint width follows the panel minus 56, kept between 200 and 360. Example: a width of
        // 300 gives 244.
        var hintW = Math.Min(360, Math.Max(200, _welcome.ClientSize.Width - 56));
        _welcomeHint.SetBounds(cx - hintW / 2, _welcomeTag.Bottom + 18, hintW, 64);
        _welcomeDocs.Location = new Point(cx - _welcomeDocs.Width / 2, _welcomeHint.Bottom + 22);
    }

    /// <summary>
    /// Paints a diagonal canvas-to-teal wash, then a 280-pixel radial glow that fades from teal to
    /// transparent. The glow is shifted upward and kept inside the panel by the Max(0) clamps.
    /// </summary>
    private void PaintWelcome(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = _welcome.ClientRectangle;
        using (var wash = new LinearGradientBrush(r, Theme.Canvas, Theme.TealSoft, LinearGradientMode.ForwardDiagonal))
            g.FillRectangle(wash, r);
        var glow = new Rectangle(Math.Max(0, r.Width / 2 - 140), Math.Max(0, r.Height / 2 - 160), 280, 280);
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(glow);
            using var glowBrush = new PathGradientBrush(path);
            // The glow is fainter in the dark theme, alpha 55 against 70 in the light theme.
            glowBrush.CenterColor = Color.FromArgb(Theme.Dark ? 55 : 70, Theme.Teal);
            glowBrush.SurroundColors = new[] { Color.FromArgb(0, Theme.Teal) };
            g.FillEllipse(glowBrush, glow);
        }
    }

    /// <summary>
    /// Returns to the empty state: no active document, no loaded service, no drafts or detections,
    /// and both bars hidden. This is the one place the welcome overlay is shown again after a
    /// document was opened.
    /// </summary>
    private void ShowWelcome()
    {
        if (IsDisposed) return;
        ActiveDocument = null;
        _pdf?.Dispose();
        _pdf = null;
        _pages.ClearDocument();
        _scanBar.Visible = false;
        _tableBar.Visible = false;
        ClearTableDraft();
        ClearDetectedTables();
        _welcome.Visible = true;
        _welcome.BringToFront();
        LayoutWelcome();
        ApplyWelcomeSkin();
        _status.Text = UiText.Viewer.WelcomeStatus;
        // With no item selected, the combo and tree handlers find no document and open nothing.
        // Any exception from clearing the selection is ignored.
        try { _files.SelectedIndex = -1; } catch { }
        try { _docsTree.SelectedNode = null; } catch { }
    }

    private void HideWelcome()
    {
        // The early return avoids reordering the page view when the overlay is already hidden.
        if (!_welcome.Visible) return;
        _welcome.Visible = false;
        _pages.BringToFront();
    }

    private void ApplyWelcomeSkin()
    {
        _welcome.BackColor = Theme.Canvas;
        _welcomeBrand.ForeColor = Theme.Text;
        _welcomeTag.ForeColor = Theme.TealDark;
        _welcomeHint.ForeColor = Theme.Muted;
        // The old logo is disposed only when the theme returns a different bitmap, so a cached
        // instance that is still in use is never disposed.
        var old = _welcomeLogo.Image;
        var logo = Theme.LogoBitmap(96);
        if (!ReferenceEquals(old, logo)) old?.Dispose();
        _welcomeLogo.Image = logo;
        Theme.BindFlatButtonColors(_welcomeDocs, accent: true);
        _welcome.Invalidate();
    }

    /// <summary>
    /// The theme event may be raised on another thread, so restyling is posted to the UI thread.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(ApplySkin));
            return;
        }
        ApplySkin();
    }

    /// <summary>
    /// Reapplies every theme colour and rebuilds the glyph images. StyleGlyph disposes the images
    /// it replaces, so this can run on every theme change without piling up bitmaps.
    /// </summary>
    private void ApplySkin()
    {
        BackColor = Theme.Canvas;
        ForeColor = Theme.Text;
        _chrome.BackColor = Theme.Surface;
        _toolbar.BackColor = Theme.Bar;
        _toolbar.Invalidate();
        _searchHost.BackColor = Theme.Input;
        _search.BackColor = Theme.Input;
        _search.ForeColor = Theme.Text;
        _searchIcon.BackColor = Theme.Input;
        _status.BackColor = Theme.Surface;
        _status.ForeColor = Theme.Muted;
        _tableBar.BackColor = Theme.TealSoft;
        _tableButtons.BackColor = Theme.TealSoft;
        _tableHint.ForeColor = Theme.TealDark;
        foreach (var btn in new[] { _tableAi, _tableMerge, _tableDelete, _tableCommit, _tableClear })
            Theme.BindFlatButtonColors(btn);

        _scanBar.BackColor = Theme.TealSoft;
        _scanButtons.BackColor = Theme.TealSoft;
        _scanHint.ForeColor = Theme.TealDark;
        Theme.BindFlatButtonColors(_scanExport, accent: true);
        Theme.BindFlatButtonColors(_scanSelectAll);
        Theme.BindFlatButtonColors(_scanRemove);
        Theme.BindFlatButtonColors(_scanRemoveAll);

        _docsPane.BackColor = Theme.Surface;
        _docsHeader.BackColor = Theme.Header;
        _docsHeader.Invalidate();
        _docsTitle.ForeColor = Theme.TealDark;
        _docsTitle.BackColor = Theme.Header;
        _docsSearchHost.BackColor = Theme.Surface;
        _docsSearchHost.Invalidate();
        _docsSearchBox.BackColor = Theme.Input;
        _docsSearch.BackColor = Theme.Input;
        _docsSearch.ForeColor = Theme.Text;
        _docsTree.BackColor = Theme.Surface;
        _docsTree.ForeColor = Theme.Text;
        _docsTree.LineColor = Theme.Border;
        FileTypeIcons.ApplyTheme();
        _docsTree.ImageList = FileTypeIcons.Shared;
        _docsTree.Invalidate();
        _body.BackColor = Theme.Canvas;
        _body.Panel1.BackColor = Theme.Canvas;
        _body.Panel2.BackColor = Theme.Surface;

        // The current widths are passed back, so restyling does not undo the toolbar layout.
        StyleCombo(_files, _files.Width);
        StyleCombo(_selection, _selection.Width);
        StyleGlyph(_menu, HeaderGlyphs.Chevron(), UiText.Viewer.Menu);
        StyleGlyph(_zoomOut, HeaderGlyphs.ZoomOut(), UiText.Viewer.ZoomOut);
        StyleGlyph(_zoomIn, HeaderGlyphs.ZoomIn(), UiText.Viewer.ZoomIn);
        StyleZoomReset();
        StyleZoomPct();
        StyleGlyph(_rotateLeft, HeaderGlyphs.RotateLeft(), UiLang.T("Sola döndür", "Rotate left"));
        StyleGlyph(_rotateRight, HeaderGlyphs.RotateRight(), UiLang.T("Sağa döndür", "Rotate right"));
        StyleGlyph(_docsToggle, HeaderGlyphs.Files(), UiText.Viewer.DocsPanel);
        UpdateZoomPctLabel();
        StyleGlyph(_docsCollapse, HeaderGlyphs.CollapseAll(), UiText.Viewer.CollapseAll);
        StyleGlyph(_docsExpand, HeaderGlyphs.ExpandAll(), UiText.Viewer.ExpandAll);
        StyleGlyph(_docsClose, HeaderGlyphs.Close(), UiText.Close);
        _searchIcon.Image = HeaderGlyphs.Search();
        // The same dispose-if-replaced rule as the welcome logo applies to the toolbar brand
        // image.
        var oldLogo = _brand.Image;
        var brandLogo = Theme.LogoBitmap(48);
        if (!ReferenceEquals(oldLogo, brandLogo)) oldLogo?.Dispose();
        _brand.Image = brandLogo;
        ApplyWelcomeSkin();
        _pages.ApplySkin();
        Invalidate(true);
    }

    /// <summary>
    /// The pane only opens with a session that has at least one document. The request is still
    /// stored in _docsOpen, so RebuildDocsTree can honour it later.
    /// </summary>
    public void ShowDocumentsPanel(bool open = true)
    {
        _docsOpen = open;
        if (_session is null || _session.State.Documents.Count == 0)
            _body.Panel2Collapsed = true;
        else
            _body.Panel2Collapsed = !open;
        SizeDocsSplitter();
    }

    private void BuildDocsPane()
    {
        _docsPane.Dock = DockStyle.Fill;
        _docsHeader.Dock = DockStyle.Top;
        _docsHeader.Height = 32;
        // The header and search strip each draw their own bottom border line.
        _docsHeader.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, _docsHeader.Height - 1, _docsHeader.Width, _docsHeader.Height - 1);
        };
        _docsTitle.Text = UiText.Viewer.Files;
        _docsTitle.Font = Theme.UiBold;
        _docsTitle.AutoSize = false;
        // This first placement is provisional. LayoutDocsHeader resizes the title on every header
        // resize.
        _docsTitle.SetBounds(10, 6, 80, 20);
        StyleGlyph(_docsCollapse, HeaderGlyphs.CollapseAll(), UiText.Viewer.CollapseAll);
        StyleGlyph(_docsExpand, HeaderGlyphs.ExpandAll(), UiText.Viewer.ExpandAll);
        StyleGlyph(_docsClose, HeaderGlyphs.Close(), UiText.Close);
        _docsCollapse.Click += (_, _) => SetDocsExpanded(false);
        _docsExpand.Click += (_, _) => SetDocsExpanded(true);
        _docsClose.Click += (_, _) => ShowDocumentsPanel(false);
        _docsHeader.Resize += (_, _) => LayoutDocsHeader(_docsHeader);
        _docsHeader.Controls.Add(_docsTitle);
        _docsHeader.Controls.Add(_docsCollapse);
        _docsHeader.Controls.Add(_docsExpand);
        _docsHeader.Controls.Add(_docsClose);
        LayoutDocsHeader(_docsHeader);

        // Arama kutusu: üstten başlık stripinin altına (tam dikey merkezde değil).
        _docsSearchHost.Dock = DockStyle.Top;
        _docsSearchHost.Height = 30;
        _docsSearchHost.Padding = new Padding(8, 4, 8, 4);
        _docsSearchHost.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, _docsSearchHost.Height - 1, _docsSearchHost.Width, _docsSearchHost.Height - 1);
        };
        _docsSearchBox.Dock = DockStyle.Fill;
        _docsSearchBox.BorderStyle = BorderStyle.FixedSingle;
        _docsSearchBox.Padding = new Padding(6, 4, 6, 3);
        _docsSearch.BorderStyle = BorderStyle.None;
        _docsSearch.Font = Theme.Ui;
        _docsSearch.Dock = DockStyle.Fill;
        // Typing in the file filter restarts the shorter 180 ms debounce.
        _docsSearch.TextChanged += (_, _) =>
        {
            _docsSearchDebounce.Stop();
            _docsSearchDebounce.Start();
        };
        _docsSearch.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Escape) return;
            _docsSearchDebounce.Stop();
            _docsSearch.Clear();
            // Temizleme TextChanged ile debounce'u yeniden başlatır; ağacı hemen doldurup zamanlayıcıyı durdur.
            RebuildDocsTree();
            _docsSearchDebounce.Stop();
            // Suppressing the key stops Escape from also reaching other handlers after the filter
            // was cleared.
            e.SuppressKeyPress = true;
        };
        _docsSearchBox.Click += (_, _) => _docsSearch.Focus();
        _docsSearchHost.Click += (_, _) => _docsSearch.Focus();
        _docsSearch.HandleCreated += (_, _) => CueBanner.Set(_docsSearch, UiText.Viewer.SearchFiles);
        _docsSearchBox.Controls.Add(_docsSearch);
        _docsSearchHost.Controls.Add(_docsSearchBox);

        _docsTree.Dock = DockStyle.Fill;
        _docsTree.BorderStyle = BorderStyle.None;
        // Full-row selection and the 30-pixel item height give each file a wide click target, with
        // no tree lines.
        _docsTree.FullRowSelect = true;
        _docsTree.HideSelection = false;
        _docsTree.ShowLines = false;
        _docsTree.ShowPlusMinus = true;
        _docsTree.ItemHeight = 30;
        _docsTree.Indent = 14;
        _docsTree.Font = new Font("Segoe UI", 8f);
        _docsTree.ImageList = FileTypeIcons.Shared;
        // Selecting a file node opens it; group nodes hold a folder string and are ignored.
        _docsTree.AfterSelect += OnDocsTreeSelect;
        var treeMenu = new ContextMenuStrip();
        treeMenu.Items.Add(UiText.Viewer.CollapseAll, null, (_, _) => SetDocsExpanded(false));
        treeMenu.Items.Add(UiText.Viewer.ExpandAll, null, (_, _) => SetDocsExpanded(true));
        _docsTree.ContextMenuStrip = treeMenu;

        // The tree is added first so it fills the space left by the header and search strip, which
        // dock above it.
        _docsPane.Controls.Add(_docsTree);
        _docsPane.Controls.Add(_docsSearchHost);
        _docsPane.Controls.Add(_docsHeader);
    }

    /// <summary>
    /// The three 24-pixel buttons sit at 28, 52 and 76 pixels from the right edge, and the title
    /// takes the rest, never less than 40 pixels.
    /// </summary>
    private void LayoutDocsHeader(Control header)
    {
        _docsClose.SetBounds(header.Width - 28, 4, 24, 24);
        _docsExpand.SetBounds(header.Width - 52, 4, 24, 24);
        _docsCollapse.SetBounds(header.Width - 76, 4, 24, 24);
        _docsTitle.SetBounds(10, 6, Math.Max(40, header.Width - 86), 20);
    }

    /// <summary>
    /// Only the top-level folder nodes are expanded or collapsed. BeginUpdate keeps the tree from
    /// redrawing after each node.
    /// </summary>
    private void SetDocsExpanded(bool expand)
    {
        _docsTree.BeginUpdate();
        foreach (TreeNode node in _docsTree.Nodes)
        {
            if (expand) node.Expand();
            else node.Collapse();
        }
        _docsTree.EndUpdate();
    }

    /// <summary>Belgeler paneli toolbar boyutunda kalsın; PDF görüntüleme önce gelsin.</summary>
    private void SizeDocsSplitter()
    {
        // Nothing is sized while the pane is collapsed or the body is under 240 pixels wide.
        if (_body.Panel2Collapsed || _body.Width < 240) return;
        var docsW = 220;
        // The pane width is 220 clamped to between 160 and a third of the body. Example: a body of
        // 600 gives 200 and a splitter distance of 600 − 6 − 200 = 394; a body of 900 gives 220
        // and 674.
        var desired = Math.Clamp(docsW, 160, Math.Max(160, _body.Width / 3));
        var distance = _body.Width - _body.SplitterWidth - desired;
        Theme.TrySetSplitter(_body, distance);
    }

    /// <summary>
    /// Groups documents by folder, with blank folders under the general folder name, sorts folders
    /// and files without regard to case, and applies the filter text. The title shows the count,
    /// and the focus and caret of the filter box are restored when the user is typing.
    /// </summary>
    private void RebuildDocsTree()
    {
        if (_session is null) return;
        // Focus and caret are read before the nodes are cleared, so typing can continue where it
        // was after the rebuild.
        var searching = _docsSearch.Focused;
        var caret = _docsSearch.SelectionStart;
        var selId = ActiveDocument?.Id;
        var query = (_docsSearch.Text ?? "").Trim();
        var filtering = query.Length > 0;
        _docsTree.BeginUpdate();
        _docsTree.Nodes.Clear();
        var shown = 0;
        foreach (var group in _session.State.Documents
                     .GroupBy(d => string.IsNullOrWhiteSpace(d.Folder) ? UiText.GeneralFolder : d.Folder)
                     .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var docs = group.Where(d => !filtering || FileMatches(d, query, group.Key))
                .OrderBy(d => d.FileName, StringComparer.OrdinalIgnoreCase).ToList();
            // Folders with no matching file are left out, so the tree shows only folders that have
            // hits.
            if (docs.Count == 0) continue;
            shown += docs.Count;
            // The folder node's Tag is the folder string, and file nodes carry the document
            // itself, which OnDocsTreeSelect checks for.
            var node = new TreeNode(group.Key + "  (" + docs.Count + ")")
            {
                Tag = group.Key,
                NodeFont = Theme.UiBold,
                ImageIndex = 0,
                SelectedImageIndex = 0
            };
            foreach (var doc in docs)
            {
                var icon = FileTypeIcons.ForFile(doc.FileName);
                node.Nodes.Add(new TreeNode(doc.FileName) { Tag = doc, ImageIndex = icon, SelectedImageIndex = icon });
            }
            _docsTree.Nodes.Add(node);
            // While filtering, every shown folder is expanded so its matches are visible.
            if (filtering) node.Expand();
        }
        _docsTree.EndUpdate();
        var total = _session.State.Documents.Count;
        // Example: 3 matches out of 10 documents gives a title ending in (3/10).
        _docsTitle.Text = filtering
            ? UiText.Viewer.Files + " (" + shown + "/" + total + ")"
            : UiText.Viewer.Files + " (" + total + ")";
        // While the user types, the active file is not reselected, because selecting a node would
        // take focus from the filter box.
        if (selId is not null && !searching) SelectDocsNodeById(selId);
        // An open request shows the pane once documents exist, and an empty session always
        // collapses it.
        if (_docsOpen && total > 0) _body.Panel2Collapsed = false;
        else if (total == 0) _body.Panel2Collapsed = true;
        if (!searching) SizeDocsSplitter();
        if (searching)
        {
            _docsSearch.Focus();
            _docsSearch.SelectionStart = Math.Min(caret, _docsSearch.TextLength);
            _docsSearch.SelectionLength = 0;
        }
    }

    /// <summary>
    /// A query that matches the folder name keeps every file in that folder.
    /// </summary>
    private static bool FileMatches(ImportedDocument doc, string query, string folder)
        => (doc.FileName ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
           || folder.Contains(query, StringComparison.OrdinalIgnoreCase);

    private void OnDocsTreeSelect(object? sender, TreeViewEventArgs e)
    {
        // Ignored while code is changing the selection, so only user clicks open documents.
        if (_opening) return;
        if (e.Node?.Tag is ImportedDocument doc) OpenDocument(doc);
    }

    private void SelectDocsNode(ImportedDocument document) => SelectDocsNodeById(document.Id);

    /// <summary>
    /// Searches only the two levels the tree has, folder and file. The selection is made under
    /// _opening so it does not open the document again, and the previous flag value is restored
    /// afterwards.
    /// </summary>
    private void SelectDocsNodeById(string id)
    {
        foreach (TreeNode group in _docsTree.Nodes)
        {
            foreach (TreeNode node in group.Nodes)
            {
                if (node.Tag is ImportedDocument doc && doc.Id == id)
                {
                    var was = _opening;
                    _opening = true;
                    try { _docsTree.SelectedNode = node; }
                    finally { _opening = was; }
                    // The folder is expanded and scrolled to, so the active file is visible even
                    // when its group was collapsed.
                    node.Parent?.Expand();
                    node.EnsureVisible();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Places the toolbar controls left to right, each 24 pixels high at y = 4 with a 4-pixel gap.
    /// The file combo and the search box share the width the fixed controls leave. Example at a
    /// width of 1000: selW is 144 + 180 = 324, fileW is 1000 − 36 − 564 = 400, the selection combo
    /// ends at x = 810, and the search box gets 1000 − 810 − 68 = 122.
    /// </summary>
    private void LayoutToolbar()
    {
        var x = 6;
        void Place(Control c, int width)
        {
            c.SetBounds(x, 4, width, 24);
            x += width + 4;
        }

        Place(_brand, 24);
        // selW only affects how much room the file combo leaves. The selection combo itself is
        // placed at 132 pixels.
        var selW = 144 + Math.Clamp(_toolbar.ClientSize.Width / 4, 120, 180);
        var fixedRight = 220 + 8 + selW + 12;
        var fileW = Math.Max(80, _toolbar.ClientSize.Width - 8 - 4 - 24 - fixedRight);
        Place(_files, fileW);
        x += 4;

        Place(_zoomPct, 42);
        Place(_zoomOut, 26);
        Place(_zoomIn, 26);
        Place(_zoomReset, 54);
        x += 4;
        Place(_rotateLeft, 26);
        Place(_rotateRight, 26);
        x += 4;
        Place(_selection, 132);

        // Arama — kalan genişliği dikey seçiciler gibi sarılmış kutu doldursun.
        var searchW = Math.Max(90, _toolbar.ClientSize.Width - x - 26 - 4 - 26 - 12);
        Place(_searchHost, searchW);

        Place(_docsToggle, 26);
        Place(_menu, 26);

        // The borderless text box leaves 28 pixels on the right for the search icon.
        _search.Width = Math.Max(60, _searchHost.ClientSize.Width - 28);
        _search.Height = 16;
        _searchIcon.SetBounds(_searchHost.ClientSize.Width - 22, 1, 20, 20);
    }

    private static void StyleCombo(ComboBox box, int width)
    {
        // DropDownList lets the user only pick existing items, so the index switches see known
        // values or -1.
        box.DropDownStyle = ComboBoxStyle.DropDownList;
        box.Width = width;
        box.FlatStyle = FlatStyle.Flat;
        box.BackColor = Theme.Input;
        box.ForeColor = Theme.Text;
        box.Font = Theme.Ui;
    }

    /// <summary>
    /// Styles a 24-pixel borderless icon button. The previous image is disposed only when a
    /// different image replaces it.
    /// </summary>
    private static void StyleGlyph(Button button, Image image, string tip)
    {
        button.Size = new Size(24, 24);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Theme.Hover;
        button.BackColor = Color.Transparent;
        button.ForeColor = Theme.Text;
        button.Text = "";
        var old = button.Image;
        button.Image = image;
        if (!ReferenceEquals(old, image))
            old?.Dispose();
        button.Cursor = Cursors.Hand;
        // A tooltip is created on each call, so restyling adds another one for the same button.
        new ToolTip().SetToolTip(button, tip);
    }

    /// <summary>
    /// The zoom label uses the blue accent and doubles as a reset-to-100% button.
    /// </summary>
    private void StyleZoomPct()
    {
        _zoomPct.AutoSize = false;
        _zoomPct.TextAlign = ContentAlignment.MiddleCenter;
        _zoomPct.Font = new Font("Segoe UI Semibold", 9f);
        _zoomPct.Cursor = Cursors.Hand;
        _zoomPct.ForeColor = ZoomAccent;
        _zoomPct.BackColor = Color.Transparent;
        new ToolTip().SetToolTip(_zoomPct, UiLang.T("Yakınlaştırma — tıkla: 100%", "Zoom — click: 100%"));
    }

    /// <summary>
    /// The reset button is text-only, and clearing Image removes any glyph from an earlier styling.
    /// </summary>
    private void StyleZoomReset()
    {
        _zoomReset.FlatStyle = FlatStyle.Flat;
        _zoomReset.FlatAppearance.BorderSize = 1;
        _zoomReset.FlatAppearance.BorderColor = ZoomAccent;
        _zoomReset.FlatAppearance.MouseOverBackColor = Theme.Hover;
        _zoomReset.BackColor = Color.Transparent;
        _zoomReset.ForeColor = ZoomAccent;
        _zoomReset.Font = new Font("Segoe UI Semibold", 8f);
        _zoomReset.Text = UiLang.T("Sıfırla", "Reset");
        _zoomReset.Image = null;
        _zoomReset.TextImageRelation = TextImageRelation.Overlay;
        _zoomReset.Cursor = Cursors.Hand;
        _zoomReset.Padding = Padding.Empty;
        new ToolTip().SetToolTip(_zoomReset, UiLang.T("Yakınlaştırmayı sıfırla (100%)", "Reset zoom (100%)"));
    }

    private static Color ZoomAccent => Theme.Dark
        ? Color.FromArgb(138, 180, 248)   // açık mavi
        : Color.FromArgb(26, 115, 232);   // Material mavi

    /// <summary>
    /// Maps Mode back to a combo index, the inverse of the combo handler. Modes with no combo item,
    /// such as TableScan, show index 0.
    /// </summary>
    private void SyncSelectionCombo()
    {
        _syncingMode = true;
        try
        {
            _selection.SelectedIndex = Mode switch
            {
                SnipMode.Text => 1,
                SnipMode.Table => 2,
                SnipMode.TextTable => 3,
                SnipMode.Image => 4,
                SnipMode.Exception => 5,
                SnipMode.SumCheck => 6,
                SnipMode.Validation => 7,
                _ => 0
            };
        }
        finally { _syncingMode = false; }
    }

    private void ChangePage(int delta)
    {
        if (_pdf is null) return;
        // The page is clamped into the document's range and the view scrolls to it. Page changes
        // also arrive back through VisiblePageChanged.
        _pageNumber = Math.Clamp(_pageNumber + delta, 1, _pdf.PageCount);
        _pages.ScrollToPage(_pageNumber);
    }

    private void ChangeZoom(float delta) => SetZoom(_zoom + delta);

    private void SetZoom(float zoom)
    {
        // The zoom is clamped to 50–250%. Example: 2.4 + 0.15 becomes 2.5, and 0.6 − 0.15 becomes
        // 0.5.
        _zoom = Math.Clamp(zoom, 0.5f, 2.5f);
        _pages.Zoom = _zoom;
        UpdateZoomPctLabel();
        UpdateZoomStatus();
    }

    private void UpdateZoomPctLabel()
        => _zoomPct.Text = $"{Math.Round(_zoom * 100)}%";

    /// <summary>
    /// Builds the footer from the file name, current page and total, zoom percent and mode, for
    /// example "report.pdf  ·  3 / 12  ·  %115  ·  Table". With no file path it shows the shortcut
    /// hint instead.
    /// </summary>
    private void UpdateZoomStatus()
    {
        var name = Path.GetFileName(ActiveDocument?.FullPath);
        var page = _pdf is null ? "" : $"  ·  {_pageNumber} / {_pdf.PageCount}";
        var mode = _mode == SnipMode.None ? "" : "  ·  " + _mode;
        _status.Text = string.IsNullOrEmpty(name)
            ? "Ctrl+F ara  ·  Ctrl++ / Ctrl+− yakınlaştır"
            : $"{name}{page}  ·  %{Math.Round(_zoom * 100)}{mode}";
    }

    /// <summary>
    /// The checks run in a fixed order: zoom keys, search, hit moves, deletion of selected
    /// detections, Enter to commit a draft, deletion of a selected guide, and Escape to drop the
    /// draft. Returning false lets the base class handle the key.
    /// </summary>
    public bool HandleShortcut(Keys keyData)
    {
        if (IsEditingText())
        {
            // TextBox içindeyken yalnız Ctrl+F odaklanır; Backspace metin içinde kalmalı.
            if (keyData == (Keys.Control | Keys.F)) { _search.Focus(); _search.SelectAll(); return true; }
            return false;
        }
        if (keyData == (Keys.Control | Keys.Oemplus) || keyData == (Keys.Control | Keys.Add)) { ChangeZoom(0.15f); return true; }
        if (keyData == (Keys.Control | Keys.OemMinus) || keyData == (Keys.Control | Keys.Subtract)) { ChangeZoom(-0.15f); return true; }
        if (keyData == (Keys.Control | Keys.D0) || keyData == (Keys.Control | Keys.NumPad0)) { SetZoom(1f); return true; }
        if (keyData == (Keys.Control | Keys.F)) { _search.Focus(); _search.SelectAll(); return true; }
        if (keyData == Keys.F3 || keyData == (Keys.Control | Keys.G)) { MoveHit(1); return true; }
        if (keyData == (Keys.Shift | Keys.F3)) { MoveHit(-1); return true; }
        // Selected detections take priority, so Delete with both a detection selected and a draft
        // open removes the detection.
        if (keyData is Keys.Delete or Keys.Back)
        {
            if (_pages.DetectedTables.Any(t => t.Selected)) { RemoveSelectedDetections(); return true; }
        }
        if (keyData == Keys.Enter && _tableRegion is not null && IsTableDraw)
        {
            CommitTableDraft();
            return true;
        }
        // Guide deletion is limited to Table mode, and it runs only when no detection was
        // selected.
        if ((keyData == Keys.Back || keyData == Keys.Delete) && _tableRegion is not null && Mode == SnipMode.Table)
        {
            RemoveSelectedGuide();
            return true;
        }
        if (keyData == Keys.Escape && _tableRegion is not null)
        {
            ClearTableDraft();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Follows nested containers down to the focused leaf, so a text box inside a panel still
    /// counts as editing.
    /// </summary>
    private bool IsEditingText()
    {
        var ctl = ActiveControl;
        while (ctl is ContainerControl cc && cc.ActiveControl is not null) ctl = cc.ActiveControl;
        return ctl is TextBoxBase or ComboBox;
    }

    /// <summary>
    /// Shortcuts are tried before the normal key handling, so they work wherever focus is inside
    /// the control.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        => HandleShortcut(keyData) || base.ProcessCmdKey(ref msg, keyData);

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter cancels the pending debounce and acts at once. Shift+Enter moves back, and plain
        // Enter searches first when there are no hits.
        if (e.KeyCode == Keys.Enter)
        {
            _searchDebounce.Stop();
            if (e.Shift) MoveHit(-1);
            else if (_pages.SearchHits.Count == 0) RunSearch();
            else MoveHit(1);
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Escape)
        {
            // Clearing the box and searching again removes the hits, then focus returns to the
            // pages.
            _search.Clear();
            RunSearch();
            _pages.Focus();
            e.SuppressKeyPress = true;
        }
    }

    private void RunSearch()
    {
        // With no document or an empty query the hits are cleared. Only the empty-query case
        // rewrites the status line.
        if (_pdf is null)
        {
            _pages.SetSearchHits(Array.Empty<TextToken>(), 0);
            return;
        }
        var query = _search.Text.Trim();
        if (query.Length == 0)
        {
            _pages.SetSearchHits(Array.Empty<TextToken>(), 0);
            UpdateZoomStatus();
            return;
        }
        try
        {
            // Tüm belgede ara; görüntüleyici o sayfaya kayacak.
            var hits = _pdf.Find(query);
            // The hits cover the whole document and start at index 0, so the view shows the first
            // match.
            _pages.SetSearchHits(hits, 0);
            _status.Text = hits.Count == 0 ? "Sonuç yok" : $"{hits.Count} sonuç  ·  Enter sonraki  ·  Shift+Enter önceki";
        }
        catch (Exception ex)
        {
            _status.Text = "Arama hatası: " + ex.Message;
        }
    }

    private void MoveHit(int delta)
    {
        // With no hits, a move runs the search instead.
        if (_pages.SearchHits.Count == 0)
        {
            RunSearch();
            return;
        }
        // Moves wrap at both ends. With 5 hits, moving forward from the last goes to index 0 and
        // moving back from 0 goes to index 4. The status shows the position counted from 1.
        var next = _pages.ActiveHit + delta;
        if (next < 0) next = _pages.SearchHits.Count - 1;
        if (next >= _pages.SearchHits.Count) next = 0;
        _pages.RevealHit(next);
        _status.Text = $"{next + 1}/{_pages.SearchHits.Count} sonuç";
    }

    private void RenderCurrent()
    {
        // With no service the view is emptied and the scan bar hidden; the status says the
        // document was not found.
        if (_pdf is null)
        {
            _status.Text = UiLang.T("Belge bulunamadı.", "Document not found.");
            _pages.ClearDocument();
            _scanBar.Visible = false;
            Log("render skipped: pdf null");
            return;
        }
        UpdateScanHint();
        try
        {
            _status.Text = "Belge açılıyor...";
            // Refresh paints the loading message before the synchronous bind blocks the UI thread.
            _status.Refresh();
            _pages.Zoom = _zoom;
            _pages.Bind(_pdf, _pageNumber);
            // Only snips of the active document are highlighted.
            if (_session is not null && ActiveDocument is not null)
                SetHighlights(_session.State.Snips.Where(s => s.DocumentId == ActiveDocument.Id));
            // A query still in the box is run again against the new document.
            if (!string.IsNullOrWhiteSpace(_search.Text)) RunSearch();
            UpdateZoomStatus();
            Log($"continuous {_pdf.PageCount} pages, start p{_pageNumber}");
        }
        catch (Exception ex)
        {
            _status.Text = "Sayfa açılamadı: " + ex.Message;
            Log("render error: " + ex);
        }
    }

    /// <summary>
    /// Refills the file combo with the snip count of each document, rebuilds the tree, and
    /// reselects the active document. This runs under _opening from RefreshDocumentList, so these
    /// selections do not open anything.
    /// </summary>
    private void ReloadFiles()
    {
        if (_session is null) return;
        var selectedId = ActiveDocument?.Id;
        _files.BeginUpdate();
        _files.Items.Clear();
        foreach (var doc in _session.State.Documents)
        {
            // The count is recomputed per document over all snips, so a large session scans the
            // snip list once per file.
            var count = _session.State.Snips.Count(s => s.DocumentId == doc.Id);
            _files.Items.Add(new FileChoice(doc, count));
        }
        _files.EndUpdate();
        RebuildDocsTree();
        if (selectedId is not null)
        {
            for (var i = 0; i < _files.Items.Count; i++)
            {
                if (_files.Items[i] is FileChoice choice && choice.Document.Id == selectedId)
                {
                    _files.SelectedIndex = i;
                    SelectDocsNode(choice.Document);
                    return;
                }
            }
        }
        // With no active document, the last document is selected, which shows it in the combo
        // without opening it.
        if (_files.Items.Count > 0 && _files.SelectedIndex < 0)
            _files.SelectedIndex = _files.Items.Count - 1;
        if (_files.SelectedItem is FileChoice sel) SelectDocsNode(sel.Document);
    }

    private void SelectFileCombo(ImportedDocument document)
    {
        for (var i = 0; i < _files.Items.Count; i++)
        {
            // Keeps the combo and the tree pointing at the same document; a document missing from
            // the combo leaves both unchanged.
            if (_files.Items[i] is FileChoice choice && choice.Document.Id == document.Id)
            { _files.SelectedIndex = i; SelectDocsNode(document); return; }
        }
    }

    /// <summary>
    /// Uses the stored path when the file exists. Otherwise it looks in the same folder for a file
    /// with the same name, ignoring case. A missing folder or no match returns null.
    /// </summary>
    private static string? ResolvePath(ImportedDocument document)
    {
        if (File.Exists(document.FullPath)) return document.FullPath;
        var dir = Path.GetDirectoryName(document.FullPath);
        if (dir is null || !Directory.Exists(dir)) return null;
        return Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileName(f), document.FileName, StringComparison.OrdinalIgnoreCase));
    }

    private void OnMoreMenu(object? sender, EventArgs e)
    {
        // A new menu is built on each click, and the reference item needs an active document.
        var menu = new ContextMenuStrip();
        menu.Items.Add(UiText.Viewer.AssignReference, null, (_, _) =>
        {
            if (ActiveDocument is null) { SetStatus(UiText.Viewer.OpenPdfFirst); return; }
            ManualReferenceRequested?.Invoke(this, EventArgs.Empty);
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(UiText.Viewer.OpenInWindows, null, (_, _) =>
        {
            var path = ActiveDocument is null ? null : ResolvePath(ActiveDocument);
            // Opens the file in its default application through the shell; nothing happens when
            // the path cannot be resolved.
            if (path is not null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        });
        menu.Show(_menu, new Point(0, _menu.Height));
    }

    /// <summary>
    /// Rereads the ledger stamp of the active document, or clears it, and repaints the pages.
    /// </summary>
    public void RefreshLedgerStamp()
    {
        if (ActiveDocument is null)
        {
            _pages.LedgerStamp = null;
            _pages.Invalidate();
            return;
        }
        _pages.LedgerStamp = LedgerRefCodes.ReadStamp(ActiveDocument);
        _pages.Invalidate();
    }

    private void OnRegionSelected(object? sender, PageRegionEventArgs e)
    {
        var rect = e.Bounds;
        // The page is recorded before any check, so the status page follows the last drawn region
        // even when nothing is captured.
        _pageNumber = e.Page;
        if (ActiveDocument is null || _pdf is null || Mode == SnipMode.None) return;
        var text = "";
        TableGrid? table = null;
        SumCheckResult? sum = null;
        var status = "";

        // Detection routing comes first. In Table mode with detections present, a drawn box
        // becomes a detection, not a guide.
        if (Mode == SnipMode.TableScan || (_pages.DetectedTables.Count > 0 && IsTableDraw))
        {
            AddManualDetection(e.Page, rect);
            return;
        }

        if (Mode == SnipMode.Table)
        {
            CaptureTableGuide(e.Page, rect);
            return;
        }

        if (Mode == SnipMode.TextTable)
        {
            CommitTextTable(e.Page, rect);
            return;
        }

        if (Mode == SnipMode.Image)
        {
            CommitImageSnip(e.Page, rect);
            return;
        }

        try
        {
            SetStatus("Metin okunuyor...");
            // Text is read from the rendered page, so pages that only exist as images can still
            // yield text.
            text = _pdf.ExtractInRect(_pageNumber, rect, _pages.GetRenderedPage(_pageNumber));
            Log($"text snip p{_pageNumber} '{(text.Length > 80 ? text[..80] + "…" : text)}'");
            if (string.IsNullOrWhiteSpace(text))
            {
                // The OCR hint is shown only for image or Word sources while OCR is unavailable.
                // Every other empty result asks for a larger area.
                var needsOcr = DocumentFormats.IsImage(ActiveDocument.FullPath) || DocumentFormats.IsWord(ActiveDocument.FullPath);
                SetStatus(!OcrService.IsAvailable && needsOcr
                    ? UiLang.T("Seçimde metin yok. Windows OCR dil paketini ekleyin.", "No readable text. Add a Windows OCR language pack.")
                    : UiLang.T("Seçimde okunabilir metin yok. Alanı büyütün.", "No readable text in the selection. Make the area larger."));
            }
        }
        catch (Exception ex)
        {
            text = "";
            Log("text snip fail " + ex);
            SetStatus("Metin okunamadı: " + ex.Message);
        }

        // Sum check replaces the text with the evaluation detail and sets status to OK or DIFF.
        if (Mode == SnipMode.SumCheck)
        {
            sum = NumberParser.EvaluateSelection(text);
            status = sum.IsMatch ? "OK" : UiLang.T("FARK", "DIFF");
            text = sum.Detail;
        }
        else if (Mode == SnipMode.Validation)
        {
            // Validation guesses a rule from the text itself, and the detail replaces the text
            // only when nothing was read.
            var rule = ValidationEngine.GuessRule(text);
            var (ok, detail) = ValidationEngine.Validate(text, rule);
            status = ok ? "OK" : "HATA";
            if (string.IsNullOrWhiteSpace(text)) text = detail;
        }
        else if (Mode == SnipMode.Exception)
        {
            status = "İSTİSNA";
        }

        try
        {
            // The snip is sent even when the text is empty, and the subscriber decides what to
            // keep. Subscriber exceptions are caught and shown in the status line.
            SnipCommitted?.Invoke(this, new SnipCommittedEventArgs
            {
                Mode = Mode,
                Document = ActiveDocument,
                Page = _pageNumber,
                Bounds = rect,
                Text = text ?? "",
                Table = table,
                Sum = sum,
                Status = status
            });
        }
        catch (Exception ex)
        {
            SetStatus("Excel'e aktarılamadı: " + ex.Message);
        }
    }

    private void CaptureTableGuide(int page, PdfRect rect)
    {
        // The first stroke, or any stroke on another page, starts a new draft region and drops all
        // guides.
        if (_tableRegion is null || page != _tablePage)
        {
            _tableRegion = rect;
            _tablePage = page;
            _tableColumns.Clear();
            _tableRows.Clear();
            SyncTableDraft();
            _status.Text = "Aktarım alanı seçildi. Sütun/satır çizin veya Excel'e aktar'a basın.";
            return;
        }

        var region = _tableRegion;
        // vertical is true when the stroke is at least 0.85 times as tall as it is wide. Such
        // strokes become columns, and the others become rows.
        var vertical = rect.Height >= rect.Width * 0.85;

        // İnce dikey çizgi: sütunu o noktadan böl.
        if (vertical
            && rect.Width < 14
            && _tableColumns.Count > 0)
        {
            SplitColumnAt(rect.X + rect.Width / 2);
            SyncTableDraft();
            return;
        }

        // İnce yatay çizgi: satırı o noktadan böl.
        if (!vertical
            && rect.Height < 14
            && _tableRows.Count > 0)
        {
            SplitRowAt(rect.Y + rect.Height / 2);
            SyncTableDraft();
            return;
        }

        if (vertical)
        {
            // The stroke is clipped to the region's width. Example: region X = 100, width 300 and
            // stroke X = 80, width 50 give a guide from 100 to 130, width 30, which is kept
            // because it is over 6.
            var guide = new PdfRect
            {
                X = Math.Max(region.X, rect.X),
                Y = region.Y,
                Width = Math.Min(region.X + region.Width, rect.X + rect.Width) -
                        Math.Max(region.X, rect.X),
                Height = region.Height
            };
            if (guide.Width > 6) _tableColumns.Add(guide);
        }
        else
        {
            // Rows are clipped the same way against the region's height and kept when over 4 units
            // tall. A stroke outside the region gives a negative height and is dropped.
            var guide = new PdfRect
            {
                X = region.X,
                Y = Math.Max(region.Y, rect.Y),
                Width = region.Width,
                Height = Math.Min(region.Y + region.Height, rect.Y + rect.Height) -
                         Math.Max(region.Y, rect.Y)
            };
            if (guide.Height > 4) _tableRows.Add(guide);
        }

        SyncTableDraft();
    }

    /// <summary>
    /// Sends the draft to the view in order, columns by X and rows by falling centre Y, lets the
    /// view normalise them, then copies the normalised lists back. After this the local copies and
    /// the view agree.
    /// </summary>
    private void SyncTableDraft()
    {
        _pages.TableDraftPage = _tablePage;
        _pages.TableRegion = _tableRegion;
        _pages.TableColumns.Clear();
        _pages.TableColumns.AddRange(_tableColumns.OrderBy(c => c.X));
        _pages.TableRows.Clear();
        _pages.TableRows.AddRange(_tableRows.OrderByDescending(r => r.Y + r.Height / 2));
        _pages.NormalizeTableGuides();
        _tableColumns.Clear();
        _tableColumns.AddRange(_pages.TableColumns);
        _tableRows.Clear();
        _tableRows.AddRange(_pages.TableRows);
        _pages.RefreshHighlights();
        // The table bar is visible exactly while a draft region exists.
        _tableBar.Visible = _tableRegion is not null;
        _tableAi.Enabled = true;
        UpdateTableHint();
    }

    /// <summary>
    /// Clicking toggles inclusion in export and switches to TableScan mode, which also drops
    /// any guide draft.
    /// </summary>
    private void OnDetectedTableClicked(object? sender, DetectedTable hit)
    {
        hit.Selected = !hit.Selected;
        Mode = SnipMode.TableScan;
        ClearTableDraft();
        // Reordering happens before the index is read, so the number in the status follows reading
        // order.
        ReorderDetectedTables();
        var index = _pages.DetectedTables.IndexOf(hit) + 1;
        var selectedCount = _pages.DetectedTables.Count(t => t.Selected);
        _status.Text = hit.Selected
            ? $"Tablo {index} seçildi  ·  {selectedCount} tablo aktarıma dahil"
            : $"Tablo {index} çıkarıldı  ·  {selectedCount} tablo aktarıma dahil";
        _pages.ScrollToPage(hit.Page);
        _pages.RefreshHighlights();
        UpdateScanHint();
    }

    /// <summary>
    /// A resized detection has its grid read again from its new bounds and is reordered by its new
    /// position.
    /// </summary>
    private void OnDetectedTableResized(object? sender, DetectedTable hit)
    {
        RefreshDetectionContent(hit);
        ReorderDetectedTables();
        var index = _pages.DetectedTables.IndexOf(hit) + 1;
        _status.Text = $"Tablo {index} boyutu güncellendi.";
    }

    /// <summary>
    /// The grid is read again inside the new bounds. An empty result or a failure keeps the
    /// previous grid, and the table is marked selected either way.
    /// </summary>
    private void RefreshDetectionContent(DetectedTable hit)
    {
        if (_pdf is null) return;
        try
        {
            var rendered = _pages.GetRenderedPage(hit.Page);
            var grid = _pdf.ExtractTableExact(hit.Page, hit.Bounds, rendered);
            // Degenerate grid bounds are replaced by the detection's own box.
            if (grid.Bounds.Width < 2 || grid.Bounds.Height < 2) grid.Bounds = hit.Bounds;
            hit.Grid = grid.Rows.Count > 0 ? grid : hit.Grid;
        }
        catch { }
        hit.Selected = true;
        _pages.RefreshHighlights();
        UpdateScanHint();
    }

    /// <summary>Alan çiz ile aynı hat hesabı — önizleme ve Excel aynı sütunları kullanır.</summary>
    private void AddManualDetection(int page, PdfRect rect)
    {
        // Boxes under 12 units in either direction are ignored. A failed extraction still adds an
        // empty grid, so the box appears and can be resized.
        if (_pdf is null || rect.Width < 12 || rect.Height < 12) return;
        TableGrid grid;
        try
        {
            var rendered = _pages.GetRenderedPage(page);
            grid = _pdf.ExtractTableExact(page, rect, rendered);
            TableDetector.EnsureStylesForExport(grid);
        }
        catch
        {
            grid = new TableGrid { Page = page, Bounds = rect };
        }
        if (grid.Bounds.Width < 2 || grid.Bounds.Height < 2) grid.Bounds = rect;

        // A box that mostly overlaps an earlier detection on the same page replaces that
        // detection's frame and grid instead of adding a duplicate.
        var existing = _pages.DetectedTables.LastOrDefault(t =>
            t.Page == page && MostlyOverlaps(t.Bounds, rect));
        if (existing is not null)
        {
            existing.Bounds = rect;
            existing.Grid = grid;
            existing.Selected = true;
            _status.Text = "Tablo çerçevesi düzeltildi.";
        }
        else
        {
            // Manual tables get a score of 100 and start selected, unlike scanned ones.
            _pages.DetectedTables.Add(new DetectedTable
            {
                Page = page,
                Bounds = rect,
                Grid = grid,
                Selected = true,
                Score = 100
            });
            _status.Text = "Tablo elle eklendi.";
        }
        Mode = SnipMode.TableScan;
        ClearTableDraft();
        ReorderDetectedTables();
        // The table is found again after reordering to report its number in reading order.
        var index = _pages.DetectedTables.FindIndex(t => t.Page == page && MostlyOverlaps(t.Bounds, rect)) + 1;
        if (index > 0) _status.Text = $"Tablo {index} eklendi / güncellendi (okuma sırasına göre).";
        _pages.ScrollToPage(page);
        _pages.RefreshHighlights();
        UpdateScanHint();
    }

    private void ReorderDetectedTables()
    {
        // With fewer than two detections there is nothing to order.
        if (_pages.DetectedTables.Count < 2) return;
        TableScanner.ReorderInPlace(_pages.DetectedTables);
        _pages.RefreshHighlights();
    }

    private void SelectAllDetections()
    {
        if (_pages.DetectedTables.Count == 0) return;
        foreach (var t in _pages.DetectedTables) t.Selected = true;
        _pages.RefreshHighlights();
        UpdateScanHint();
        _status.Text = UiLang.T($"{_pages.DetectedTables.Count} tablonun tümü seçildi.",
                                $"All {_pages.DetectedTables.Count} tables selected.");
    }

    /// <summary>Yalnızca seçili tabloları çalışma alanından kaldırır.</summary>
    private void RemoveSelectedDetections()
    {
        // The list is copied first because detections are removed from the view's list inside the
        // loop.
        var selected = _pages.DetectedTables.Where(t => t.Selected).ToList();
        if (selected.Count == 0)
        {
            _status.Text = UiLang.T(
                "Kaldırmak için önce tablo seçin (tıklayın).",
                "Click tables to select them first.");
            return;
        }
        foreach (var t in selected)
            _pages.DetectedTables.Remove(t);
        ReorderDetectedTables();
        _pages.RefreshHighlights();
        UpdateScanHint();
        _status.Text = UiLang.T($"{selected.Count} seçili tablo kaldırıldı.",
                                $"{selected.Count} selected table(s) removed.");
    }

    /// <summary>Taramada bulunan tüm tablo çerçevelerini kaldırır.</summary>
    private void RemoveAllDetections()
    {
        var total = _pages.DetectedTables.Count;
        if (total == 0) return;
        _pages.DetectedTables.Clear();
        _pages.RefreshHighlights();
        UpdateScanHint();
        _status.Text = UiLang.T($"{total} tablo temizlendi.",
                                $"{total} table(s) cleared.");
    }

    /// <summary>
    /// Two boxes count as the same table when their intersection covers at least 45% of the smaller
    /// one. Example: 100×100 at (0,0) and 50×100 at (70,0) share 30×100 = 3000 of 5000, which is
    /// 0.6, so true. Boxes of area 1 or less never match.
    /// </summary>
    private static bool MostlyOverlaps(PdfRect a, PdfRect b)
    {
        var left = Math.Max(a.X, b.X);
        var bottom = Math.Max(a.Y, b.Y);
        var right = Math.Min(a.X + a.Width, b.X + b.Width);
        var top = Math.Min(a.Y + a.Height, b.Y + b.Height);
        if (right <= left || top <= bottom) return false;
        var inter = (right - left) * (top - bottom);
        var min = Math.Min(a.Width * a.Height, b.Width * b.Height);
        return min > 1 && inter / min >= 0.45;
    }

    /// <summary>
    /// The bar shows while a document is loaded and a scan is running or detections exist. Every
    /// button stays disabled during a scan, and Select all needs at least one unselected table.
    /// </summary>
    private void UpdateScanHint()
    {
        var count = _pages.DetectedTables.Count;
        var selected = _pages.DetectedTables.Count(t => t.Selected);
        _scanBar.Visible = _pdf is not null && (_scanning || count > 0);
        _scanExport.Enabled = selected > 0 && !_scanning;
        _scanSelectAll.Enabled = count > 0 && selected < count && !_scanning;
        _scanRemove.Enabled = selected > 0 && !_scanning;
        _scanRemoveAll.Enabled = count > 0 && !_scanning;
        if (!_scanning)
            _scanProgress.Visible = false;
        _scanHint.Text = _scanning
            ? UiLang.T($"Taranıyor…  {count} tablo bulundu", $"Scanning…  {count} tables found")
            : count == 0
                ? ""
                : UiLang.T(
                    $"{count} bulundu  ·  {selected} seçili  ·  tıkla seç → aktar / kaldır",
                    $"{count} found  ·  {selected} selected  ·  click to select → export / remove");
    }

    /// <summary>
    /// Scans each page on the UI thread and pumps messages between pages, so tables appear as they
    /// are found. The loop ends early if another document replaced the one being scanned.
    /// </summary>
    private void ScanTables()
    {
        if (_pdf is null)
        {
            _status.Text = UiText.Viewer.OpenPdfFirst;
            return;
        }
        if (_scanning) return;

        _scanning = true;
        _scanExport.Enabled = false;
        _scanSelectAll.Enabled = false;
        _scanRemove.Enabled = false;
        _scanRemoveAll.Enabled = false;
        ClearTableDraft();
        _pages.DetectedTables.Clear();
        _pages.RefreshHighlights();
        Mode = SnipMode.TableScan;
        _tableRegion = null;
        _pages.TableRegion = null;
        HideWelcome();
        UpdateScanHint();
        _scanProgress.Visible = true;
        _scanProgress.Minimum = 0;
        // The maximum is at least 1, so the progress bar accepts a document that reports 0 pages.
        _scanProgress.Maximum = Math.Max(1, _pdf.PageCount);
        _scanProgress.Value = 0;
        UseWaitCursor = true;
        try
        {
            var found = 0;
            var scanPdf = _pdf;
            // Each pass checks that the loaded service is still the one being scanned.
            for (var page = 1; ReferenceEquals(_pdf, scanPdf) && page <= scanPdf.PageCount; page++)
            {
                _status.Text = UiLang.T($"Tablolar taranıyor ({page}/{_pdf.PageCount})…",
                                        $"Scanning tables ({page}/{_pdf.PageCount})…");
                _scanProgress.Value = page;
                _scanHint.Text = _status.Text;
                _status.Refresh();
                _scanBar.Refresh();
                // DoEvents lets the user act mid-scan, including opening another file. That is why
                // the same reference check follows at once, and its return still runs the finally
                // block.
                Application.DoEvents();
                if (!ReferenceEquals(_pdf, scanPdf)) return;
                List<DetectedTable> pageTables;
                // A page that fails to scan counts as having no tables, and the scan moves on.
                try { pageTables = TableScanner.FindOnPage(_pdf, page); }
                catch { pageTables = new List<DetectedTable>(); }

                if (pageTables.Count > 0)
                {
                    // Scanned tables start unselected; the user clicks the ones to export.
                    foreach (var t in pageTables) t.Selected = false;
                    _pages.DetectedTables.AddRange(pageTables);
                    TableScanner.ReorderInPlace(_pages.DetectedTables);
                    found += pageTables.Count;
                    _pages.ScrollToPage(page);
                    _pages.RefreshHighlights();
                    UpdateScanHint();
                    _scanProgress.Visible = true;
                    _scanProgress.Value = page;
                    _status.Text = UiLang.T($"Sayfa {page}: +{pageTables.Count} tablo  ·  toplam {found}",
                                            $"Page {page}: +{pageTables.Count} tables  ·  total {found}");
                    Application.DoEvents();
                    // A short pause after each page with tables lets the new frames paint before
                    // the next page.
                    System.Threading.Thread.Sleep(80);
                }
            }

            _pages.RefreshHighlights();
            UpdateScanHint();

            if (!ReferenceEquals(_pdf, scanPdf)) return;
            if (found == 0)
            {
                _status.Text = "Tablo bulunamadı. Elle çerçeve çizin.";
                Log("scan found 0 tables");
            }
            else
            {
                // The view goes to the first table in reading order.
                _pages.ScrollToPage(_pages.DetectedTables[0].Page);
                _status.Text = UiLang.T(
                    $"{found} tablo bulundu. Aktarmak veya kaldırmak istediğinizi tıklayarak seçin.",
                    $"{found} tables found. Click to select which to export or remove.");
                Log("scan found " + found + " tables");
            }
        }
        catch (Exception ex)
        {
            _status.Text = "Tarama çalışmadı: " + ex.Message;
            Log("scan fail " + ex);
        }
        finally
        {
            _scanning = false;
            UseWaitCursor = false;
            _scanProgress.Visible = false;
            UpdateScanHint();
        }
    }

    private void ExportAllDetected()
    {
        // Exports only selected detections. Each one is read again at export time, and all of them
        // go out in one bulk event.
        if (ActiveDocument is null || _pdf is null || _pages.DetectedTables.Count == 0) return;
        if (SnipCommitted is null) { _status.Text = "Excel bağlantısı yok. Görüntüleyiciyi kapatıp açın."; return; }

        // Sadece seçili (aktarıma dahil) tablolar.
        var selected = _pages.DetectedTables.Where(t => t.Selected).ToList();
        var items = new List<TableExportItem>();
        foreach (var hit in selected)
        {
            var rendered = _pages.GetRenderedPage(hit.Page);
            var grid = BuildExactExportTable(hit, rendered);
            // Tables with no rows are skipped silently. If all are empty, the status says there is
            // nothing to send.
            if (grid.Rows.Count == 0) continue;
            items.Add(new TableExportItem
            {
                Page = hit.Page,
                Bounds = hit.Bounds,
                Table = grid,
                Text = string.Join(" | ", grid.Rows.Select(r => string.Join(" ; ", r)))
            });
        }
        if (items.Count == 0) { _status.Text = "Aktarılacak tablo metni yok."; return; }

        _status.Text = $"{items.Count} tablo Excel'e aktarılıyor...";
        Log($"bulk export {items.Count} tables");
        UseWaitCursor = true;
        try
        {
            ClearTableDraft();
            _pages.ClearSource();
            // Tüm tablolar tek seferde gider.
            SnipCommitted.Invoke(this, new SnipCommittedEventArgs
            {
                Mode = SnipMode.TableScan,
                Document = ActiveDocument,
                Page = items[0].Page,
                Bounds = items[0].Bounds,
                Text = items[0].Text,
                Table = items[0].Table,
                Bulk = items
            });
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Reads the table again inside the detection's bounds. A failure or an empty result falls back
    /// to the stored grid. Page and bounds are stamped on the result, which is written back to the
    /// detection, and colours are sampled when the page is rendered.
    /// </summary>
    private TableGrid BuildExactExportTable(DetectedTable hit, RenderedPage? rendered)
    {
        TableGrid grid;
        try { grid = _pdf!.ExtractTableExact(hit.Page, hit.Bounds, rendered); }
        catch { grid = hit.Grid; }

        if (grid.Rows.Count == 0 && hit.Grid.Rows.Count > 0)
            grid = hit.Grid;

        grid.Page = hit.Page;
        grid.Bounds = hit.Bounds;
        hit.Grid = grid;
        if (rendered is not null)
        {
            try { PdfColorSampler.ApplyFromPage(grid, rendered); }
            catch { }
        }
        TableDetector.EnsureStylesForExport(grid);
        return grid;
    }

    /// <summary>
    /// Counts cells that are not blank across all rows; a null or empty grid gives 0.
    /// </summary>
    private static int FilledCells(TableGrid? grid)
    {
        if (grid is null || grid.Rows.Count == 0) return 0;
        return grid.Rows.Sum(r => r.Count(v => !string.IsNullOrWhiteSpace(v)));
    }

    private void UpdateTableHint()
    {
        if (_tableRegion is null)
        {
            _tableHint.Text = "";
            return;
        }
        // The hint follows the edit mode and current selection. With no mode it invites the AI
        // edit.
        _tableHint.Text = _pages.EditMode switch
        {
            TableEditMode.Columns => _pages.SelectedColumn >= 0
                ? "Sütun " + ExcelColumnLetter(_pages.SelectedColumn) + "  ·  kenarı sürükleyin"
                : $"{_tableColumns.Count} sütun  ·  A B C başlığını tıklayın",
            TableEditMode.Rows => _pages.SelectedRow >= 0
                ? $"Satır {_pages.SelectedRow + 1}  ·  kenarı sürükleyin"
                : $"{_tableRows.Count} satır  ·  satır numarasını tıklayın",
            TableEditMode.Cells => _pages.SelectedCells.Count > 0
                ? $"{_tableColumns.Count}×{_tableRows.Count}  ·  {_pages.SelectedCells.Count} hücre seçili  ·  Birleştir"
                : $"{_tableColumns.Count}×{_tableRows.Count} hücre  ·  sürükleyerek seçin",
            _ => "AI düzenle: satır, sütun veya hücre"
        };
        // Delete needs a selected column, row or cell. Merge needs a column or row with a
        // neighbour to the right or below, or at least two cells.
        _tableDelete.Enabled = _pages.SelectedColumn >= 0 || _pages.SelectedRow >= 0 ||
                               _pages.SelectedCells.Count > 0;
        _tableMerge.Enabled = (_pages.SelectedColumn >= 0 && _pages.SelectedColumn + 1 < _tableColumns.Count) ||
                              (_pages.SelectedRow >= 0 && _pages.SelectedRow + 1 < _tableRows.Count) ||
                              _pages.SelectedCells.Count >= 2;
    }

    /// <summary>
    /// Converts a zero-based index to spreadsheet-style letters with base 26 and no zero digit.
    /// Example: 0 is A, 25 is Z, 26 is AA and 27 is AB.
    /// </summary>
    private static string ExcelColumnLetter(int index)
    {
        var n = index + 1;
        var s = "";
        for (; n > 0; n /= 26)
        {
            n--;
            s = (char)('A' + n % 26) + s;
        }
        return s;
    }

    private void RemoveSelectedGuide()
    {
        // A merged cell is split first. Only when nothing is split does it try a column and then a
        // row.
        if (_pages.SelectedCells.Count > 0 && _pages.SplitSelectedCell())
        {
            UpdateTableHint();
            _status.Text = "Hücre birleşmesi kaldırıldı.";
            return;
        }
        var removedCol = _pages.RemoveSelectedColumn();
        // A row is removed only when no column was.
        var removedRow = !removedCol && _pages.RemoveSelectedRow();
        if (!removedCol && !removedRow)
        {
            _status.Text = "Silmek için bir sütun, satır veya birleşik hücreye tıklayın.";
            return;
        }

        _tableColumns.Clear();
        _tableColumns.AddRange(_pages.TableColumns);
        _tableRows.Clear();
        _tableRows.AddRange(_pages.TableRows);
        UpdateTableHint();
        _status.Text = removedCol
            ? $"{_tableColumns.Count} sütun kaldı."
            : $"{_tableRows.Count} satır kaldı.";
    }

    private void MergeSelectedGuide()
    {
        // The view merges with the neighbour to the right or below. The lists are copied back only
        // on success.
        if (!_pages.MergeSelected())
        {
            _status.Text = "Birleştirmek için sütun, satır veya hücre seçin (sağdaki / alttaki ile birleşir).";
            return;
        }

        _tableColumns.Clear();
        _tableColumns.AddRange(_pages.TableColumns);
        _tableRows.Clear();
        _tableRows.AddRange(_pages.TableRows);
        UpdateTableHint();
        _status.Text = "Birleştirildi. Kenarları sürükleyerek ince ayar yapın.";
    }

    /// <summary>
    /// Splits the leftmost column the point falls inside, at least 8 units from either edge. The
    /// target is shortened in place and a new column added for the right part. Example: a column at
    /// X = 100 with width 60, split at 130, becomes two columns 30 wide, while a split at 105 does
    /// nothing.
    /// </summary>
    private void SplitColumnAt(double x)
    {
        var target = _tableColumns
            .OrderBy(c => c.X)
            .FirstOrDefault(c => x > c.X + 8 && x < c.X + c.Width - 8);
        if (target is null) return;
        var right = target.X + target.Width;
        target.Width = x - target.X;
        _tableColumns.Add(new PdfRect { X = x, Y = target.Y, Width = right - x, Height = target.Height });
        // The new column is selected by finding its X in sorted order within 0.01.
        _pages.SelectedColumn = _tableColumns.OrderBy(c => c.X).ToList()
            .FindIndex(c => Math.Abs(c.X - x) < 0.01);
    }

    /// <summary>
    /// Rows follow the same rule with a 6-unit margin. The lower part keeps the target and the new
    /// row takes the part above the split point.
    /// </summary>
    private void SplitRowAt(double y)
    {
        var target = _tableRows
            .OrderByDescending(r => r.Y + r.Height / 2)
            .FirstOrDefault(r => y > r.Y + 6 && y < r.Y + r.Height - 6);
        if (target is null) return;
        var top = target.Y + target.Height;
        target.Height = y - target.Y;
        _tableRows.Add(new PdfRect { X = target.X, Y = y, Width = target.Width, Height = top - y });
        _pages.SelectedRow = _tableRows.OrderByDescending(r => r.Y + r.Height / 2).ToList()
            .FindIndex(r => Math.Abs(r.Y - y) < 0.01);
    }

    /// <summary>
    /// Clears both copies of the draft, the merges, the cell selection, the edit mode and the
    /// source box, then hides the table bar. _tablePage is left as it was.
    /// </summary>
    private void ClearTableDraft()
    {
        _tableRegion = null;
        _tableColumns.Clear();
        _tableRows.Clear();
        _pages.TableRegion = null;
        _pages.TableDraftPage = 0;
        _pages.TableColumns.Clear();
        _pages.TableRows.Clear();
        _pages.TableMerges.Clear();
        _pages.ClearCellSelection();
        _pages.EditMode = TableEditMode.None;
        _pages.ClearSource();
        _pages.RefreshHighlights();
        _tableBar.Visible = false;
    }

    private void OnAiMenu(object? sender, EventArgs e)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(UiText.Viewer.EditRows, null, (_, _) => BeginTableEdit(TableEditMode.Rows));
        menu.Items.Add(UiText.Viewer.EditCols, null, (_, _) => BeginTableEdit(TableEditMode.Columns));
        menu.Items.Add(UiText.Viewer.EditCells, null, (_, _) => BeginTableEdit(TableEditMode.Cells));
        // Reanalyse appears only once some grid exists, and without an edit mode it works on
        // cells.
        if (_tableColumns.Count >= 2 || _tableRows.Count >= 2)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(UiText.Viewer.Reanalyze, null, (_, _) =>
                SuggestLayoutWithAi(_pages.EditMode == TableEditMode.None ? TableEditMode.Cells : _pages.EditMode));
        }
        menu.Show(_tableAi, new Point(0, _tableAi.Height));
    }

    private void BeginTableEdit(TableEditMode mode)
    {
        // With at least two columns and two rows only the edit mode changes. A thinner grid is
        // rebuilt from the words first.
        if (_tableRegion is null) return;
        _pages.EditMode = mode;
        if (_tableColumns.Count >= 2 && _tableRows.Count >= 2)
        {
            SyncTableDraft();
            _status.Text = mode switch
            {
                TableEditMode.Columns => $"{_tableColumns.Count} sütun. Başlığı tıklayın veya kenarı sürükleyin.",
                TableEditMode.Rows => $"{_tableRows.Count} satır. Numarayı tıklayın veya kenarı sürükleyin.",
                TableEditMode.Cells => $"{_tableColumns.Count}×{_tableRows.Count} hücre. Sürükleyerek seçin, Birleştir.",
                _ => "Izgara hazır"
            };
            return;
        }
        SuggestLayoutWithAi(mode);
    }

    /// <summary>
    /// Applies a layout inferred from the words at once. When AI help is set up, it also asks for a
    /// layout in the background and may replace the local one later.
    /// </summary>
    private void SuggestLayoutWithAi(TableEditMode mode)
    {
        if (_pdf is null || _tableRegion is null) return;
        var region = _tableRegion;
        var page = _tablePage;
        // Region and page are captured, so the background request works on the draft as it was
        // when asked.
        var words = _pdf.WordsInRect(page, region, _pages.GetRenderedPage(page));
        var local = TableDetector.InferLayout(words, region);
        ApplyLayout(local, mode switch
        {
            TableEditMode.Columns => "Sütunlar hazır",
            TableEditMode.Rows => "Satırlar hazır",
            TableEditMode.Cells => "Hücreler hazır",
            _ => "Izgara hazır"
        }, mode);

        if (!AiTableAssist.IsConfigured)
        {
            _status.Text += mode == TableEditMode.Cells
                ? "  ·  Hücreleri sürükleyerek toplu seçin, Birleştir'e basın."
                : "  ·  Kenarları sürükleyin.";
            return;
        }

        // The sequence number is taken before the task starts; it is what the continuation
        // compares against.
        var seq = ++_aiLayoutSeq;
        _status.Text = mode switch
        {
            TableEditMode.Columns => $"Sütunlar ({_tableColumns.Count})  ·  AI inceliyor...",
            TableEditMode.Rows => $"Satırlar ({_tableRows.Count})  ·  AI inceliyor...",
            _ => $"Hücreler ({_tableColumns.Count}×{_tableRows.Count})  ·  AI inceliyor..."
        };
        Task.Run(() => AiTableAssist.SuggestLayout(region, words)).ContinueWith(task =>
        {
            // The result is posted back to the UI thread. It is applied only when this is still
            // the latest request and a draft still exists.
            if (IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                if (seq != _aiLayoutSeq || _tableRegion is null) return;
                // A failed or faulted request leaves the local layout in place.
                var ai = task.IsCompletedSuccessfully ? task.Result : null;
                if (ai is null || (ai.Columns.Count < 2 && ai.Rows.Count < 2))
                    return;
                // AI columns win when there are at least two. AI rows win when there are at least
                // two and they reach 65% of the local count. Example: 10 local rows and 6 AI rows
                // keep the local rows, while 7 AI rows replace them.
                var cols = ai.Columns.Count >= 2 ? ai.Columns : local.Columns;
                var rows = ai.Rows.Count >= 2 && (local.Rows.Count < 2 || ai.Rows.Count >= local.Rows.Count * 0.65)
                    ? ai.Rows
                    : local.Rows;
                // With no AI merges, merges are inferred from the words for the chosen grid.
                var merges = ai.Merges.Count > 0 ? ai.Merges : TableDetector.InferCellMerges(words, cols, rows);
                ApplyLayout(new TableLayoutSuggestion { Columns = cols, Rows = rows, Merges = merges }, "AI düzenledi", mode);
            }));
        });
    }

    /// <summary>
    /// Columns or rows are replaced only by two or more guides. Merges are always replaced, and
    /// cleared when the layout has none. Guides are snapped to the region, and the selection is
    /// reset.
    /// </summary>
    private void ApplyLayout(TableLayoutSuggestion layout, string status, TableEditMode? mode = null)
    {
        if (layout.Columns.Count >= 2)
        {
            _tableColumns.Clear();
            _tableColumns.AddRange(layout.Columns);
        }

        if (layout.Rows.Count >= 2)
        {
            _tableRows.Clear();
            _tableRows.AddRange(layout.Rows);
        }

        _pages.TableMerges.Clear();
        if (layout.Merges.Count > 0)
            _pages.TableMerges.AddRange(layout.Merges);
        if (_tableRegion is not null)
            TableDetector.SnapGuides(_tableRegion, _tableColumns, _tableRows);

        if (mode.HasValue) _pages.EditMode = mode.Value;
        SyncTableDraft();
        _pages.ClearCellSelection();
        _pages.SelectedColumn = -1;
        _pages.SelectedRow = -1;
        _status.Text = _pages.EditMode switch
        {
            TableEditMode.Columns => $"{status}: {_tableColumns.Count} sütun. Kenarı sürükleyin.",
            TableEditMode.Rows => $"{status}: {_tableRows.Count} satır. Kenarı sürükleyin.",
            TableEditMode.Cells => $"{status}: {_tableColumns.Count}×{_tableRows.Count} hücre. Sürükleyerek seçin, Birleştir.",
            _ => status
        };
    }

    private void CommitTextTable(int page, PdfRect rect)
    {
        // The text-table path commits at once, with no guide draft. Boxes under 12 units are
        // refused with a hint.
        if (ActiveDocument is null || _pdf is null) return;
        if (rect.Width < 12 || rect.Height < 12)
        {
            _status.Text = UiLang.T("Alan çok küçük. Tabloyu daha geniş çerçeveleyin.",
                                    "Area is too small. Draw a larger box around the table.");
            return;
        }
        TableGrid table;
        try
        {
            SetStatus(UiLang.T("Metin tablo okunuyor...", "Reading text table..."));
            var rendered = _pages.GetRenderedPage(page);
            table = _pdf.ExtractTextTable(page, rect, rendered);
        }
        catch (Exception ex)
        {
            Log("text table fail " + ex);
            _status.Text = UiLang.T("Tablo alınamadı. Alanı büyütün.",
                                    "Could not read the table. Make the area larger.");
            return;
        }
        if (table.Rows.Count == 0)
        {
            _status.Text = UiLang.T("Seçimde tablo metni yok.", "No table text in the selection.");
            return;
        }
        if (SnipCommitted is null)
        {
            _status.Text = UiLang.T("Excel bağlantısı yok. Görüntüleyiciyi kapatıp açın.",
                                    "No Excel link. Close and reopen the viewer.");
            return;
        }
        // Cells are joined with " ; " and rows with " | ". For example, rows a,b and c,d give "a ;
        // b | c ; d".
        var tableText = string.Join(" | ", table.Rows.Select(r => string.Join(" ; ", r)));
        Log($"text-table rows={table.Rows.Count} cols={table.Rows.Max(r => r.Length)}");
        _status.Text = UiLang.T("Excel'e aktarılıyor...", "Sending to Excel...");
        SnipCommitted.Invoke(this, new SnipCommittedEventArgs
        {
            Mode = SnipMode.TextTable,
            Document = ActiveDocument,
            Page = page,
            Bounds = rect,
            Text = tableText,
            Table = table
        });
    }

    private void CommitImageSnip(int page, PdfRect rect)
    {
        if (ActiveDocument is null || _pdf is null) return;
        // Image crops have a smaller 8-unit minimum. An empty PNG counts as no image in the
        // selection.
        if (rect.Width < 8 || rect.Height < 8)
        {
            _status.Text = UiLang.T("Alan çok küçük. Resmi daha geniş çerçeveleyin.",
                                    "Area is too small. Draw a larger box around the image.");
            return;
        }
        byte[] png;
        try
        {
            SetStatus(UiLang.T("Resim kırpılıyor...", "Cropping image..."));
            var rendered = _pages.GetRenderedPage(page);
            png = _pdf.CropPng(page, rect, rendered);
        }
        catch (Exception ex)
        {
            Log("image snip fail " + ex);
            _status.Text = UiLang.T("Resim alınamadı.", "Could not capture the image.");
            return;
        }
        if (png == null || png.Length == 0)
        {
            _status.Text = UiLang.T("Seçimde resim yok. Alanı büyütün.",
                                    "No image in the selection. Make the area larger.");
            return;
        }
        if (SnipCommitted is null)
        {
            _status.Text = UiLang.T("Excel bağlantısı yok. Görüntüleyiciyi kapatıp açın.",
                                    "No Excel link. Close and reopen the viewer.");
            return;
        }
        Log($"image snip p{page} {png.Length}b");
        _status.Text = UiLang.T("Excel'e aktarılıyor...", "Sending to Excel...");
        SnipCommitted.Invoke(this, new SnipCommittedEventArgs
        {
            Mode = SnipMode.Image,
            Document = ActiveDocument,
            Page = page,
            Bounds = rect,
            Text = UiLang.T("Resim", "Image"),
            ImagePng = png
        });
    }

    /// <summary>
    /// Reads the drafted table using the guides: columns only when there are at least two, rows
    /// when there is at least one, plus any merges. Unless keepDraft is set, the draft is cleared
    /// before the event is raised.
    /// </summary>
    private void CommitTableDraft(bool keepDraft = false)
    {
        if (ActiveDocument is null || _pdf is null || _tableRegion is null)
        {
            Log($"commit skip doc={ActiveDocument is not null} pdf={_pdf is not null} region={_tableRegion is not null}");
            return;
        }
        // The region is captured because ClearTableDraft below sets _tableRegion to null.
        var region = _tableRegion;
        var rendered = _pages.GetRenderedPage(_tablePage);
        TableGrid table;
        string tableText;
        try
        {
            table = _pdf.ExtractTableExact(
                _tablePage,
                region,
                rendered,
                _tableColumns.Count >= 2 ? _tableColumns : null,
                _tableRows.Count >= 1 ? _tableRows : null,
                _pages.TableMerges);
            Log($"commit exact {table.Rows.Count}x{(table.Rows.Count == 0 ? 0 : table.Rows.Max(r => r.Length))} guides={_tableColumns.Count}x{_tableRows.Count}");
            TableDetector.EnsureStylesForExport(table);
        }
        catch (Exception ex)
        {
            Log("commit fail " + ex);
            _status.Text = "Tablo alınamadı. Alanı biraz büyütüp yeniden seçin.";
            return;
        }

        if (table.Rows.Count == 0)
        {
            _status.Text = "Seçimde tablo metni yok.";
            Log("commit empty table");
            return;
        }

        if (SnipCommitted is null)
        {
            _status.Text = "Excel bağlantısı yok. Görüntüleyiciyi kapatıp açın.";
            Log("commit: SnipCommitted is null");
            return;
        }

        // Colours are sampled from the rendered page after extraction, and a failure just leaves
        // the table unstyled.
        if (rendered is not null)
        {
            try { PdfColorSampler.ApplyFromPage(table, rendered); }
            catch { }
        }
        tableText = string.Join(" | ", table.Rows.Select(r => string.Join(" ; ", r)));
        Log($"commit table rows={table.Rows.Count} cols={table.Rows.Max(r => r.Length)}");
        try
        {
            // Logs the first-column labels of up to eight rows; a failure here does not stop the
            // commit.
            var labels = string.Join(" / ", table.Rows.Where(r => r.Length > 0 && !string.IsNullOrWhiteSpace(r[0]))
                .Take(8).Select(r => r[0].Replace('\n', ' ')));
            Log("commit labels " + labels);
        }
        catch { }
        _status.Text = "Excel'e aktarılıyor...";

        if (!keepDraft)
        {
            ClearTableDraft();
            _pages.ClearSource();
        }
        SnipCommitted.Invoke(this, new SnipCommittedEventArgs
        {
            Mode = SnipMode.Table,
            Document = ActiveDocument,
            Page = _tablePage,
            Bounds = region,
            Text = tableText,
            Table = table
        });
    }

    /// <summary>
    /// Appends a timestamped line to viewer.log under the logs folder; any failure to write is
    /// ignored.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            AppPaths.EnsureCreated();
            File.AppendAllText(Path.Combine(AppPaths.LogsRoot, "viewer.log"), DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine);
        }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaching from the theme event first keeps a late theme change from touching a
            // disposed control.
            Theme.Changed -= OnThemeChanged;
            _searchDebounce.Stop();
            _searchDebounce.Dispose();
            _docsSearchDebounce.Stop();
            _docsSearchDebounce.Dispose();
            _pdf?.Dispose();
            _welcomeLogo.Image?.Dispose();
            _pages.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>Marks the viewer for hosts; it declares no members.</summary>
public interface IDocumentViewerControl
{
}
