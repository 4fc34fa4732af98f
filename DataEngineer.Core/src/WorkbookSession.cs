/*
 * Keeps one workbook's state (imported documents, cell snips, match plan) loaded from a
 * per-workbook state.json and writes it back, first merging in documents and snips another session
 * wrote to the same file. Two seen-ID sets record which IDs were already taken in, so a merge only
 * adds new items and never revives ones removed here. Snip lookup maps a sheet cell to the snip
 * that covers it, preferring linked table cells, then an exact anchor, then the smallest range,
 * and returns a copy narrowed to that cell. Analysis opens each document's PDF, reuses a cached
 * profile where the flags allow, retries with OCR when the text looks too thin, and may enrich the
 * result through Azure Document Intelligence before caching it.
 */
using System.IO;
using System.Linq;
using Path = System.IO.Path;

namespace DataEngineer.Core;

/// <summary>Workbook session — imported PDFs, snips and Excel model.</summary>
public sealed class WorkbookSession
{
    /// <summary>
    /// Set once in the constructor; ReloadFromCurrentRoot swaps the lists inside this same object,
    /// so holders of State see the new contents.
    /// </summary>
    public WorkbookState State { get; }
    /// <summary>
    /// Recomputed on every Save from the current workbook folder, so a changed root redirects later
    /// writes.
    /// </summary>
    public string StatePath { get; private set; }

    /// <summary>
    /// Raised only after a Save completes; a write stopped by an IO or access error does not raise
    /// it.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Remember only adds to this set, so a snip deleted here keeps its ID and AbsorbOthers will
    /// not bring it back from an older disk copy. Only ReloadFromCurrentRoot clears it.
    /// </summary>
    private readonly HashSet<string> _seenSnips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Same role as _seenSnips, for document IDs.
    /// </summary>
    private readonly HashSet<string> _seenDocs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at DateTime.MinValue, so the first RefreshShared call always runs.
    /// </summary>
    private DateTime _sharedPull;

    public WorkbookSession(string workbookId)
    {
        AppPaths.EnsureCreated();
        StatePath = Path.Combine(AppPaths.WorkbookFolder(workbookId), "state.json");
        // The factory supplies a new state carrying the requested id whenever Load needs a
        // default.
        State = JsonStore.Load(StatePath, () => new WorkbookState { WorkbookId = workbookId });
        // Overwritten so a state file holding a different stored id still reports the id this
        // session was opened with.
        State.WorkbookId = workbookId;
        // Marks the IDs loaded from disk before Bind runs; the second Remember after Bind marks
        // anything Bind added.
        Remember();
        try
        {
            // IO or access errors here mark shared work as write-denied instead of failing
            // construction; other exceptions still propagate.
            DocumentLibrary.Bind(State, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SharedWork.MarkWriteDenied();
        }

        Remember();
    }

    public void RefreshShared(bool includeLibrary = false)
    {
        // Calls within two seconds of the last pass return at once; calls at 0 s, 1.5 s and 2.5 s
        // run only the first and third.
        if (DateTime.UtcNow - _sharedPull < TimeSpan.FromSeconds(2))
            return;
        // Stamped before the work, so a pass that throws still counts against the two-second
        // throttle.
        _sharedPull = DateTime.UtcNow;
        try
        {
            // Order matters: the library absorbs other sessions first, then this state, and Bind
            // runs last so the merged library is reflected in State.
            if (includeLibrary)
                DocumentLibrary.AbsorbOthers();
            AbsorbOthers();
            if (includeLibrary)
                DocumentLibrary.Bind(State, true);
            Remember();
        }
        catch
        {
            /* yarışma — kendi belleğimiz kalır */
        }
    }

    /// <summary>Başka oturum `state.json` dosyasına yazmışsa snip/belgelerini çekip birleştirir.</summary>
    private void AbsorbOthers()
    {
        // Nothing on disk means nothing to merge.
        if (!File.Exists(StatePath))
            return;
        WorkbookState? disk;
        try
        {
            // An unreadable or half-written file is skipped and local state is kept unchanged.
            disk = JsonStore.Deserialize<WorkbookState>(File.ReadAllText(StatePath));
        }
        catch
        {
            return;
        }

        if (disk == null)
            return;

        foreach (var doc in disk.Documents)
        {
            // A document is skipped when its id is blank, already seen, or already present in
            // State ignoring case.
            if (string.IsNullOrWhiteSpace(doc.Id) || _seenDocs.Contains(doc.Id))
                continue;
            if (State.Documents.Any(d => string.Equals(d.Id, doc.Id, StringComparison.OrdinalIgnoreCase)))
                continue;
            State.Documents.Add(doc);
            // Marked seen so a later absorb will not re-add it, even after it is removed here.
            _seenDocs.Add(doc.Id);
        }

        foreach (var snip in disk.Snips)
        {
            // Snips are checked only against the seen set, not against State.Snips.
            if (string.IsNullOrWhiteSpace(snip.Id) || _seenSnips.Contains(snip.Id))
                continue;
            State.Snips.Add(snip);
            _seenSnips.Add(snip.Id);
        }

        // A plan is adopted whole only when none exists locally; otherwise only ReferenceStart
        // moves, and only forward: local 10 and disk 14 gives 14, local 14 and disk 10 stays 14.
        if (State.InvoiceMatchPlan == null && disk.InvoiceMatchPlan != null)
            State.InvoiceMatchPlan = disk.InvoiceMatchPlan;
        else if (State.InvoiceMatchPlan != null && disk.InvoiceMatchPlan != null
                 && disk.InvoiceMatchPlan.ReferenceStart > State.InvoiceMatchPlan.ReferenceStart)
            State.InvoiceMatchPlan.ReferenceStart = disk.InvoiceMatchPlan.ReferenceStart;
    }

    /// <summary>
    /// Adds the current IDs and never removes any, which is what keeps deleted items from being
    /// re-absorbed.
    /// </summary>
    private void Remember()
    {
        foreach (var doc in State.Documents.Where(d => !string.IsNullOrWhiteSpace(d.Id)))
            _seenDocs.Add(doc.Id);
        foreach (var snip in State.Snips.Where(s => !string.IsNullOrWhiteSpace(s.Id)))
            _seenSnips.Add(snip.Id);
    }

    /// <summary>Yönetici kökü / çalışma dosyası değişince listeleri yeniden yükler.</summary>
    public void ReloadFromCurrentRoot()
    {
        // Held for the whole reload; the finally block resets it even if loading or saving throws.
        SharedWork.SkipLegacyCopy = true;
        try
        {
            // Built from the current root, which may differ from StatePath until the assignment
            // below.
            var path = Path.Combine(AppPaths.WorkbookFolder(State.WorkbookId), "state.json");
            if (File.Exists(path))
            {
                var fresh = JsonStore.Load(path, () => new WorkbookState { WorkbookId = State.WorkbookId });
                // Lists are replaced on the existing State object; DefaultCurrency changes only
                // when the file holds a non-blank value.
                State.Documents = fresh.Documents;
                State.Snips = fresh.Snips;
                State.Templates = fresh.Templates;
                State.InvoiceMatchPlan = fresh.InvoiceMatchPlan;
                State.IncludePdfsInExcel = fresh.IncludePdfsInExcel;
                if (!string.IsNullOrWhiteSpace(fresh.DefaultCurrency))
                    State.DefaultCurrency = fresh.DefaultCurrency;
            }
            else
            {
                // Without a file the lists and plan are cleared, but IncludePdfsInExcel and
                // DefaultCurrency keep their previous values.
                State.Documents = [];
                State.Snips = [];
                State.Templates = [];
                State.InvoiceMatchPlan = null;
            }

            StatePath = path;
            // The seen sets belonged to the previous root, so they are rebuilt from the newly
            // loaded lists before Bind and Save run.
            _seenSnips.Clear();
            _seenDocs.Clear();
            Remember();
            DocumentLibrary.Bind(State, false);
            Remember();
            // Writes the reloaded state to the new path at once, after Save's own absorb step.
            Save();
        }
        finally
        {
            SharedWork.SkipLegacyCopy = false;
        }
    }

    public void Save()
    {
        try
        {
            // Recomputed here so a change of root between calls sends the write to the current
            // folder.
            StatePath = Path.Combine(AppPaths.WorkbookFolder(State.WorkbookId), "state.json");
            // Merges other sessions' new items before writing, so saving this state does not drop
            // what they added to the file.
            AbsorbOthers();
            DocumentLibrary.Save();
            JsonStore.Save(StatePath, State);
            // Marks any items just absorbed, so a later absorb does not add them again.
            Remember();
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are swallowed here; other exceptions reach the caller.
            SharedWork.MarkWriteDenied();
        }
    }

    public ImportedDocument ImportFile(string sourcePath, string folder = "Genel", bool overwrite = false)
    {
        var doc = DocumentLibrary.Import(sourcePath, folder, overwrite);
        // The library may return a document this session already holds, so it is added only when
        // its id is not yet present.
        if (!State.Documents.Any(d => d.Id == doc.Id))
            State.Documents.Add(doc);
        Save();
        return doc;
    }

    public void RemoveDocument(string documentId)
    {
        // Removing a document also drops every snip that points at it, so no snip is left
        // referring to a missing document.
        DocumentLibrary.Remove(documentId);
        State.Documents.RemoveAll(d => d.Id == documentId);
        State.Snips.RemoveAll(s => s.DocumentId == documentId);
        Save();
    }

    public SnipRecord AddSnip(SnipRecord snip, bool save = true)
    {
        // Each sheet and normalized anchor holds at most one snip; a snip already anchored there
        // is replaced. Only anchors are compared, not ranges.
        State.Snips.RemoveAll(s =>
            s.Sheet.Equals(snip.Sheet, StringComparison.OrdinalIgnoreCase)
            && CellRef.Norm(s.CellAddress) == CellRef.Norm(snip.CellAddress));
        State.Snips.Add(snip);
        // Passing save as false lets a caller batch several edits and then Save once.
        if (save)
            Save();
        return snip;
    }

    public void DeleteSnipsAt(string sheet, string cell, bool save = true)
        => DeleteSnipsAtMany(sheet, new[] { cell }, save);

    /// <summary>Hücre anahtarlarına dokunan snip’ler (kesin tanımlilik için bellekte).</summary>
    public List<SnipRecord> FindSnipsAtMany(string sheet, IEnumerable<string> cells)
    {
        // Cells are normalized and those that normalize to empty are dropped; if none remain, the
        // result is empty without scanning any snips.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in cells)
        {
            var key = CellRef.Norm(c);
            if (key.Length > 0)
                keys.Add(key);
        }

        if (keys.Count == 0)
            return new List<SnipRecord>();

        // Matching uses the same anchor, linked-cell and range tests as deletion, so this previews
        // exactly what DeleteSnipsAtMany would remove.
        return State.Snips
            .Where(s => SnipTouchesKeys(s, sheet, keys))
            .ToList();
    }

    /// <summary>Çok hücreli tabloyu tek seferde siler.</summary>
    public void DeleteSnipsAtMany(string sheet, IEnumerable<string> cells, bool save = true)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in cells)
        {
            var key = CellRef.Norm(c);
            if (key.Length > 0)
                keys.Add(key);
        }

        // With no usable cell keys nothing is removed and no Save happens.
        if (keys.Count == 0)
            return;

        State.Snips.RemoveAll(s => SnipTouchesKeys(s, sheet, keys));
        if (save)
            Save();
    }

    /// <summary>
    /// Tests in order: wrong sheet, anchor in the keys, any linked table cell in ExtraJson, then
    /// the anchor-to-end range. ExtraJson that fails to parse is ignored and the range test still
    /// runs.
    /// </summary>
    private static bool SnipTouchesKeys(SnipRecord s, string sheet, HashSet<string> keys)
    {
        if (!s.Sheet.Equals(sheet, StringComparison.OrdinalIgnoreCase))
            return false;

        if (keys.Contains(CellRef.Norm(s.CellAddress)))
            return true;

        if (!string.IsNullOrWhiteSpace(s.ExtraJson))
        {
            try
            {
                var extra = JsonStore.Deserialize<SnipLinkExtra>(s.ExtraJson);
                if (extra?.Cells.Any(c => keys.Contains(CellRef.Norm(c.Address))) == true)
                    return true;
            }
            catch
            {
                /* ignore */
            }
        }

        if (string.IsNullOrWhiteSpace(s.EndCellAddress))
            return false;

        foreach (var key in keys)
        {
            // For example a snip from B2 to D5 matches key C3 when CellRef.InRange places it
            // inside that span.
            if (CellRef.InRange(key, s.CellAddress, s.EndCellAddress))
                return true;
        }

        return false;
    }

    public SnipRecord? FindSnip(string sheet, string cell)
    {
        var key = CellRef.Norm(cell);
        // An unparsable cell falls back to column and row 0, so the offset lookup below still
        // runs.
        if (!CellRef.TryParse(cell, out var col, out var row))
        {
            col = 0;
            row = 0;
        }

        // The lowest score wins, and ties go to the smaller range area.
        SnipRecord? best = null;
        TableCellLink? bestLink = null;
        var bestScore = int.MaxValue;
        var bestRangeArea = int.MaxValue;

        foreach (var s in State.Snips.Where(s => s.Sheet.Equals(sheet, StringComparison.OrdinalIgnoreCase)))
        {
            SnipLinkExtra? extra = null;
            if (!string.IsNullOrWhiteSpace(s.ExtraJson))
            {
                try { extra = JsonStore.Deserialize<SnipLinkExtra>(s.ExtraJson); }
                catch { extra = null; }
            }

            // A direct linked-cell hit scores 1, an exact anchor 2 and a containing range 3.
            TableCellLink? hit = extra?.Cells.FirstOrDefault(c => CellRef.Norm(c.Address) == key);
            int score;
            int areaKey;

            if (hit != null)
            {
                score = 1;
                areaKey = 0;
            }
            else if (CellRef.Norm(s.CellAddress) == key)
            {
                score = 2;
                areaKey = 0;
            }
            else if (!string.IsNullOrWhiteSpace(s.EndCellAddress) &&
                     CellRef.InRange(cell, s.CellAddress, s.EndCellAddress))
            {
                score = 3;
                areaKey = int.MaxValue;
                // The area is counted in cells: B2 to D5 gives 3 columns times 4 rows, 12. If
                // either end fails to parse, the area stays int.MaxValue, so any range that parses
                // beats it.
                if (CellRef.TryParse(s.CellAddress, out var tc0, out var tr0) &&
                    CellRef.TryParse(s.EndCellAddress, out var tc1, out var tr1))
                    areaKey = (Math.Abs(tc1 - tc0 + 1)) * (Math.Abs(tr1 - tr0 + 1));

                // Inside a range, the linked cell is found by offset from the anchor: cell C3 in a
                // snip anchored at B2 looks for Row 1 and Col 1.
                if (extra != null && extra.Cells is { Count: > 0 } &&
                    CellRef.TryParse(s.CellAddress, out var cc0, out var rr0))
                {
                    hit = extra.Cells.FirstOrDefault(c =>
                        c.Row == row - rr0 && c.Col == col - cc0);
                }
            }
            else
                continue;

            // The comparison is strict, so on an exact tie the earlier snip in the list is kept.
            if (score < bestScore || (score == bestScore && areaKey < bestRangeArea))
            {
                bestScore = score;
                bestRangeArea = areaKey;
                best = s;
                bestLink = hit;
            }
        }

        // The caller gets a narrowed copy when the cell has a usable box, not the stored record.
        return best == null ? null : FocusLinkedCell(best, cell, bestLink);
    }

    /// <summary>Seçilen hücrenin (veya birleşik tabloda bağlı olduğu hücrenin) bbox’ını döndürür.</summary>
    private static SnipRecord FocusLinkedCell(SnipRecord snip, string cell, TableCellLink? hit = null)
    {
        SnipLinkExtra? extra = null;
        if (!string.IsNullOrWhiteSpace(snip.ExtraJson))
        {
            try { extra = JsonStore.Deserialize<SnipLinkExtra>(snip.ExtraJson); }
            catch { extra = null; }
        }

        var key = CellRef.Norm(cell);
        // Only links for this cell whose box is at least 2 by 2 count; smaller boxes are treated
        // as having no usable area.
        var matches = extra?.Cells
            .Where(c => CellRef.Norm(c.Address) == key && c.Bounds.Width >= 2 && c.Bounds.Height >= 2)
            .ToList();
        matches ??= [];

        // Falls back to the offset match FindSnip found when no address matched.
        if (matches.Count == 0 && hit != null && hit.Bounds is { Width: >= 2, Height: >= 2 })
            matches.Add(hit);
        // With nothing usable, the stored snip is returned unchanged.
        if (matches.Count == 0)
            return snip;

        PdfRect? union = null;
        // Several links for one cell are merged into a single box covering all of them.
        foreach (var c in matches)
            union = union == null ? c.Bounds : union.Union(c.Bounds);
        var bounds = union ?? snip.Bounds;
        // The page comes from the first match, or from the snip when that link has no page.
        var page = matches[0].Page > 0 ? matches[0].Page : snip.Page;

        // The rebuilt links hold only the matched cells, with missing pages and addresses filled
        // from the chosen page and the requested cell.
        var extraJson = JsonStore.Serialize(new SnipLinkExtra
        {
            FieldId = extra?.FieldId,
            Cells = matches.Select(m => new TableCellLink
            {
                Row = m.Row,
                Col = m.Col,
                Page = m.Page > 0 ? m.Page : page,
                Address = string.IsNullOrWhiteSpace(m.Address) ? cell : m.Address,
                Bounds = m.Bounds
            }).ToList()
        });

        // Anchor and end are both the requested cell, so the copy describes one cell; State is not
        // modified.
        return new SnipRecord
        {
            Id = snip.Id,
            Kind = snip.Kind,
            Sheet = snip.Sheet,
            CellAddress = cell,
            EndCellAddress = cell,
            DocumentId = snip.DocumentId,
            Page = page,
            Bounds = bounds,
            ExtractedText = snip.ExtractedText,
            Status = snip.Status,
            ExtraJson = extraJson
        };
    }

    /// <summary>
    /// The session's own list is searched before the shared library.
    /// </summary>
    public ImportedDocument? GetDocument(string id)
        => State.Documents.FirstOrDefault(d => d.Id == id)
           ?? DocumentLibrary.Documents.FirstOrDefault(d => d.Id == id);

    /// <summary>Klasörde kayıtlı belge dosyalarını analiz eder.</summary>
    public List<(ImportedDocument Doc, DocumentProfile Profile)> AnalyzeAll(
        Action<string>? progress = null,
        CancellationToken cancel = default,
        bool allowOcr = true)
    {
        var list = new List<(ImportedDocument, DocumentProfile)>();
        // Iterates over a copy, so changes to State.Documents during analysis do not break the
        // loop.
        var docs = State.Documents.ToList();
        for (var i = 0; i < docs.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var doc = docs[i];
            progress?.Invoke($"{doc.FileName}  ({i + 1}/{docs.Count})");
            // Missing files and OCR sidecars get no entry at all, so the result can be shorter
            // than the document list.
            if (!File.Exists(doc.FullPath) || DocumentFormats.IsOcrSidecar(doc.FullPath))
                continue;
            try
            {
                list.Add(AnalyzeOne(doc, cancel, allowOcr, allowOcrFallback: true));
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole run; any other failure still yields an entry with
                // an empty profile.
                throw;
            }
            catch
            {
                list.Add((doc, new DocumentProfile { FullText = "" }));
            }
        }

        return list;
    }

    /// <summary>
    /// Bir PDF’i aç → analiz → dosyayı bırak (açık dosya engeli olmasın).
    /// <paramref name="allowOcr"/>: create’te OCR kapalı (cid; uzun sürmesin).
    /// <paramref name="forceOcr"/>: belge topla / hücre öner (görsel okuma).
    /// </summary>
    public (ImportedDocument Doc, DocumentProfile Profile) AnalyzeOne(
        ImportedDocument doc,
        CancellationToken cancel = default,
        bool allowOcr = true,
        bool allowOcrFallback = true,
        bool forceOcr = false,
        bool fullScan = false)
    {
        // A missing file, an OCR sidecar, an empty file or one whose size cannot be read each
        // returns an empty profile instead of throwing.
        if (!File.Exists(doc.FullPath) || DocumentFormats.IsOcrSidecar(doc.FullPath))
            return (doc, new DocumentProfile { FullText = "" });
        try
        {
            if (new FileInfo(doc.FullPath).Length <= 0L)
                return (doc, new DocumentProfile { FullText = "" });
        }
        catch
        {
            return (doc, new DocumentProfile { FullText = "" });
        }

        // A full scan reuses the cache only for documents recorded with at least 4 pages whose
        // cached profile is complete for matching and either used OCR or does not need it; a
        // 3-page document is always rescanned.
        if (fullScan && !forceOcr)
        {
            var cached = InvoiceProfileCache.TryLoad(doc);
            if (cached != null && doc.PageCount >= 4
                && (cached.UsedOcr || !NeedsOcrFallback(cached, doc.FileName))
                && InvoiceProfileCache.IsCompleteForMatch(cached, doc.PageCount))
                return (doc, cached);
        }

        // The quick path (OCR off, not forced, not a full scan) reuses a cached profile that used
        // OCR, passes the text check, or may not fall back anyway; otherwise it falls through to
        // fresh analysis.
        if (!allowOcr && !forceOcr && !fullScan)
        {
            var cached = InvoiceProfileCache.TryLoad(doc);
            if (cached != null)
            {
                if (cached.UsedOcr || !NeedsOcrFallback(cached, doc.FileName) || !allowOcrFallback)
                {
                    // A reused profile is still offered to cloud enrichment, and an enriched
                    // result replaces the cache entry.
                    var enrichedCached = AzureDocIntel.TryEnrich(doc.FullPath, cached, doc.PageCount);
                    if (enrichedCached != null)
                    {
                        InvoiceProfileCache.TrySave(doc, enrichedCached);
                        return (doc, enrichedCached);
                    }
                    return (doc, cached);
                }
            }
        }

        try
        {
            cancel.ThrowIfCancellationRequested();
            // The using declaration disposes the PDF before the method returns; PageCount is
            // updated on the shared document object.
            using var pdf = new PdfDocumentService(doc.FullPath);
            doc.PageCount = pdf.PageCount;
            DocumentProfile profile;
            // Full scans use the higher OCR width, 2200 versus 1400.
            var forcedOcrWidth = fullScan ? 2200 : 1400;
            if (forceOcr)
            {
                // Forced OCR reads pages at width 2200 for a full scan and 1400 otherwise.
                profile = pdf.Analyze(null, cancel, true, forcedOcrWidth, fullScan);
                profile.UsedOcr = true;
            }
            else
            {
                // The first pass passes width 0; only when OCR was off and NeedsOcrFallback judges
                // the text weak does a second OCR pass run.
                profile = pdf.Analyze(null, cancel, allowOcr: allowOcr, ocrMaxWidth: 0, allPages: fullScan);
                if (!allowOcr && allowOcrFallback && NeedsOcrFallback(profile, doc.FileName))
                {
                    cancel.ThrowIfCancellationRequested();
                    profile = pdf.Analyze(null, cancel, allowOcr: true, ocrMaxWidth: forcedOcrWidth, allPages: fullScan);
                    profile.UsedOcr = true;
                }
            }

            var enriched = AzureDocIntel.TryEnrich(doc.FullPath, profile, doc.PageCount);
            if (enriched != null)
                profile = enriched;
            // Profiles are cached when OCR was off, forced, part of a full scan, or enriched by
            // the cloud; a plain OCR-allowed run without cloud use is not cached.
            if (!allowOcr || forceOcr || fullScan || profile.UsedCloud)
                InvoiceProfileCache.TrySave(doc, profile);
            return (doc, profile);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; any other failure becomes an empty profile.
            throw;
        }
        catch
        {
            return (doc, new DocumentProfile { FullText = "" });
        }
    }

    /// <summary>Metin yetersiz / fatura kimliği eksik → OCR ile yeniden denenmeli.</summary>
    public static bool NeedsOcrFallback(DocumentProfile profile, string fileName)
    {
        // Rules are checked in order and the first one that decides returns; having no tokens at
        // all always asks for OCR.
        if (profile.Tokens.Count == 0)
            return true;
        if (InvoiceAnalyzer.IsPureAccountingSlip(profile.FullText, fileName, profile.Tokens))
            return true;
        // A file name carrying a matchable invoice key while the profile is not marked as an
        // invoice suggests the text layer missed it.
        if (!profile.IsInvoice && InvoiceKeys.HasMatchableFileKey(fileName))
            return true;
        var looksInvoice = profile.IsInvoice
                           || InvoiceAnalyzer.IsLikelyInvoice(profile.FullText ?? "", fileName)
                           || InvoiceKeys.HasMatchableFileKey(fileName);
        // Tokens containing "cid:" or without any letter or digit are not counted; 10 tokens with
        // 3 "cid:" entries leave 7, below 8, so OCR is requested.
        var meaningful = profile.Tokens.Count(t =>
            !(t.Text ?? "").Contains("cid:", StringComparison.OrdinalIgnoreCase) && (t.Text ?? "").Any(char.IsLetterOrDigit));
        if (meaningful < 8)
            return true;
        // Anything that looks like an invoice but lacks an amount or an invoice number is retried
        // with OCR.
        if (looksInvoice && (string.IsNullOrWhiteSpace(profile.Amount) || string.IsNullOrWhiteSpace(profile.InvoiceNumber)))
            return true;
        // Past these checks, 24 or more tokens plus any invoice signal, or 8 or more tokens on an
        // invoice with an amount, is judged good enough.
        if (profile.Tokens.Count >= 24 && (profile.IsInvoice || !string.IsNullOrWhiteSpace(profile.Amount) || !string.IsNullOrWhiteSpace(profile.InvoiceNumber)))
            return false;
        if (profile.Tokens.Count >= 8 && profile.IsInvoice && !string.IsNullOrWhiteSpace(profile.Amount))
            return false;
        // Otherwise, invoice-looking text or a matchable file key still asks for OCR.
        if (InvoiceAnalyzer.IsLikelyInvoice(profile.FullText ?? "", fileName) || InvoiceKeys.HasMatchableFileKey(fileName))
            return true;
        return profile.Tokens.Count < 8;
    }
}
