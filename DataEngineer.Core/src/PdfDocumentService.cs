/*
 * Opens one document, which may be a PDF, a Word file converted to PDF, an image or plain text,
 * and serves page rendering, word extraction, search, region text and table extraction over it.
 * The constructor picks the kind and loads the matching backing store: a PdfPig document, decoded
 * image frames, or text pages. Page sizes in points are kept in 1-based arrays that the Windows
 * renderer can refresh. Nearly every public method builds on ExtractStyledWords. That method
 * caches the first non-empty word list per page and chooses between PdfPig words, grouped letters
 * and OCR of a render. Table methods combine those words with rules and fills read from PdfPig
 * paths, or lines found in a render, before handing them to TableDetector. Most failures become
 * empty results, with notes written through Log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using PdfPig = UglyToad.PdfPig;

namespace DataEngineer.Core;

/// <summary>
/// Holds the PdfPig document and the decoded image bitmaps, so instances must be disposed. Dispose
/// also asks WindowsPdfRenderer to release the path it rendered from.
/// </summary>
public sealed class PdfDocumentService : IDisposable
{
    /// <summary>
    /// Shared by the first open attempt in the constructor and by HasSelectableText. Lenient
    /// parsing and skipping missing fonts let damaged files still open. Path clipping is turned
    /// off.
    /// </summary>
    private static readonly ParsingOptions PigOptions = new()
    {
        UseLenientParsing = true,
        SkipMissingFonts = true,
        ClipPaths = false,
    };

    /// <summary>
    /// This is the file actually read. For Word input it is the PDF returned by
    /// WordPdfConverter.EnsurePdf, while SourcePath keeps the full path of the original file.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Null for images and text files, and also when both PDF open attempts fail. Every
    /// PdfPig-based helper checks for null or goes through GetPigPage.
    /// </summary>
    private readonly PdfPig.PdfDocument? _pig;
    /// <summary>
    /// The size arrays are indexed by 1-based page number and have length PageCount + 1, so slot 0
    /// is never used.
    /// </summary>
    private readonly double[] _pageWidthPts;
    private readonly double[] _pageHeightPts;
    private readonly bool[] _pageSizeReady;
    private readonly List<Bitmap>? _images;
    private readonly TextDocumentPages? _textDoc;
    private readonly bool _fromWord;
    private readonly bool _isImage;
    private readonly bool _isText;
    /// <summary>
    /// GetPage calls on the shared PdfPig document are serialised on this object.
    /// </summary>
    private readonly object _pigLock = new();

    /// <summary>
    /// At least 1 for images and PDFs, even when nothing could be loaded. For text files the count
    /// comes from TextDocumentPages.
    /// </summary>
    public int PageCount { get; }
    public string FilePath => _path;
    public string SourcePath { get; }

    /// <summary>Image, Word or plain text: word OCR preferred over vector glyph grouping.</summary>
    public bool PrefersTextLayout => _fromWord || _isImage || _isText;

    /// <summary>
    /// The order of steps matters here. SourcePath is taken from the caller's path before path is
    /// replaced by the converted PDF, while the image and text checks run on the replaced path.
    /// </summary>
    public PdfDocumentService(string path)
    {
        _fromWord = DocumentFormats.IsWord(path);
        SourcePath = Path.GetFullPath(path);
        if (_fromWord)
            path = WordPdfConverter.EnsurePdf(path);

        _path = path;
        _isImage = DocumentFormats.IsImage(path);
        _isText = DocumentFormats.IsText(path);
        if (_isImage)
        {
            // An image that cannot be decoded is rethrown with a localized message, unlike a PDF
            // that fails to open, which still yields a one-page service.
            try
            {
                _images = LoadImages(path);
            }
            catch (Exception ex)
            {
                Log("image open failed: " + path + " " + ex.Message);
                throw new InvalidOperationException(
                    UiLang.T("Görsel açılamadı: ", "Could not open the image: ") + Path.GetFileName(path) + "\n" + ex.Message,
                    ex);
            }
            PageCount = Math.Max(1, _images.Count);
        }
        else if (_isText)
        {
            _textDoc = new TextDocumentPages(path);
            PageCount = _textDoc.PageCount;
        }
        else
        {
            // The first attempt uses the lenient PigOptions and the second uses the library
            // defaults. If both fail, _pig stays null and PageCount is 1, so rendering relies on
            // the Windows renderer and words come only from OCR.
            try
            {
                _pig = PdfPig.PdfDocument.Open(path, PigOptions);
                PageCount = Math.Max(1, _pig.NumberOfPages);
            }
            catch
            {
                try
                {
                    _pig = PdfPig.PdfDocument.Open(path, null);
                    PageCount = Math.Max(1, _pig.NumberOfPages);
                }
                catch
                {
                    PageCount = 1;
                }
            }
        }

        // The arrays get one extra slot so a page number can index them directly.
        _pageWidthPts = new double[PageCount + 1];
        _pageHeightPts = new double[PageCount + 1];
        _pageSizeReady = new bool[PageCount + 1];
        // Must run after PageCount is set, because it fills slots 1 to PageCount.
        InitPageSizes();
    }

    public double GetPageWidth(int page) => SizeOf(page).Width;

    public double GetPageHeight(int page) => SizeOf(page).Height;

    /// <summary>
    /// Text pages and images get final sizes now. PDF pages get a 595 by 842 point placeholder,
    /// which PullWindowsSizes overwrites later once the renderer reports real sizes.
    /// </summary>
    private void InitPageSizes()
    {
        for (int i = 1; i <= PageCount; i++)
        {
            if (_isText)
            {
                _pageWidthPts[i] = 595;
                _pageHeightPts[i] = 842;
                _pageSizeReady[i] = true;
                continue;
            }

            if (_isImage && _images is { Count: > 0 })
            {
                var img = _images[Math.Clamp(i - 1, 0, _images.Count - 1)];
                // Image pixels are taken as 96 per inch and converted to 72 points per inch. For
                // example, a 1920 by 1080 pixel image becomes a 1440 by 810 point page.
                _pageWidthPts[i] = img.Width * 72.0 / 96.0;
                _pageHeightPts[i] = img.Height * 72.0 / 96.0;
                _pageSizeReady[i] = true;
                continue;
            }

            _pageWidthPts[i] = 595;
            _pageHeightPts[i] = 842;
        }
    }

    /// <summary>
    /// Page numbers out of range are clamped rather than rejected: page 0 becomes 1, and page 9 of
    /// a 5-page file becomes 5. Because PullWindowsSizes runs on every call, the returned size can
    /// change after a first render fills the arrays.
    /// </summary>
    private (double Width, double Height) SizeOf(int page)
    {
        page = Math.Clamp(page, 1, Math.Max(1, PageCount));
        PullWindowsSizes();
        return (_pageWidthPts[page], _pageHeightPts[page]);
    }

    private void PullWindowsSizes()
    {
        if (_isImage || _isText)
            return;
        // TryCopySizes receives the arrays themselves. When it returns false they keep whatever
        // they held, which may be the placeholder size.
        if (!WindowsPdfRenderer.TryCopySizes(_path, _pageWidthPts, _pageHeightPts))
            return;
        for (int p = 1; p <= PageCount && p < _pageWidthPts.Length; p++)
        {
            // A page counts as ready only when both sides are above 10 points.
            if (_pageWidthPts[p] > 10 && _pageHeightPts[p] > 10)
                _pageSizeReady[p] = true;
        }
    }

    private void RememberSize(int page, double width, double height)
    {
        if (page < 1 || page >= _pageWidthPts.Length) return;
        if (width < 10 || height < 10) return;
        _pageWidthPts[page] = width;
        _pageHeightPts[page] = height;
        _pageSizeReady[page] = true;
    }

    /// <summary>
    /// Returns null for a missing document, a page out of range, or any PdfPig exception. Callers
    /// treat null as having no vector content.
    /// </summary>
    private PdfPig.Content.Page? GetPigPage(int pageNumber)
    {
        if (_pig is null || pageNumber < 1 || pageNumber > _pig.NumberOfPages)
            return null;
        lock (_pigLock)
        {
            try
            {
                return _pig.GetPage(pageNumber);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Out-of-range page numbers are clamped. Text and image pages use their own rasterisers. PDFs
    /// go through the Windows renderer, after which sizes are re-read because the render may have
    /// supplied them. The returned RenderedPage holds the bitmap and is disposed by callers, as
    /// CropPng and OcrImagePage do.
    /// </summary>
    public RenderedPage Render(int pageNumber, int maxWidth = 1400)
    {
        pageNumber = Math.Clamp(pageNumber, 1, Math.Max(1, PageCount));
        var (ptsW, ptsH) = SizeOf(pageNumber);

        if (_isText && _textDoc is not null)
            return new RenderedPage(_textDoc.Render(pageNumber, maxWidth), ptsW, ptsH, pageNumber);

        // An image document whose frame list is empty falls through to the PDF path below.
        if (_isImage)
        {
            if (_images is { Count: > 0 })
                return new RenderedPage(
                    ScaleImage(_images[Math.Clamp(pageNumber - 1, 0, _images.Count - 1)], maxWidth),
                    ptsW,
                    ptsH,
                    pageNumber);
        }

        // After rendering, the sizes are pulled again and re-read, so ptsW and ptsH reflect what
        // the renderer reported rather than the placeholder.
        Bitmap? bmp = RenderWithWindowsPdf(_path, pageNumber, maxWidth);
        PullWindowsSizes();
        (ptsW, ptsH) = SizeOf(pageNumber);

        // A null bitmap, or one whose sampled pixels are nearly black, is replaced by a drawn
        // page. That drawn page carries the file name and any text that can be read without OCR.
        if (bmp is null || IsMostlyBlack(bmp))
        {
            if (bmp is not null)
            {
                Log($"Windows PDF siyah (p{pageNumber} {bmp.Width}x{bmp.Height}), yedek sayfa");
                bmp.Dispose();
            }
            bmp = DrawFallbackPage(pageNumber, ptsW, ptsH);
        }

        return new RenderedPage(bmp, ptsW, ptsH, pageNumber);
    }

    /// <summary>Word tokens (text layer or OCR), cached per page for ROI and find.</summary>
    public List<TextToken> ExtractWords(int pageNumber) =>
        ExtractStyledWords(pageNumber, allowOcr: true);

    /// <summary>Searches words across all pages. Case-insensitive. Returns bounds in PDF points.</summary>
    public IReadOnlyList<TextToken> Find(string query)
    {
        // Each page's words come from ExtractStyledWords with OCR allowed, so searching a scanned
        // file can OCR every page. A page that throws is skipped. A word containing the query
        // counts as a hit on its own, and then the phrase check for that word is skipped.
        var hits = new List<TextToken>();
        if (string.IsNullOrWhiteSpace(query)) return hits;
        var q = query.Trim();

        for (int p = 1; p <= PageCount; p++)
        {
            List<TextToken> words;
            try { words = ExtractStyledWords(p); }
            catch { continue; }

            for (int i = 0; i < words.Count; i++)
            {
                if (words[i].Text.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    hits.Add(words[i]);
                    continue;
                }

                // multi-word phrase over the following words
                if (q.Contains(' '))
                {
                    var window = words[i].Text;
                    // Bounds use PdfPig's convention of Y measured up from the page bottom.
                    // Because of that, bottom takes the minimum and top takes the maximum.
                    double left = words[i].Bounds.X;
                    double right = words[i].Bounds.X + words[i].Bounds.Width;
                    double bottom = words[i].Bounds.Y;
                    double top = words[i].Bounds.Y + words[i].Bounds.Height;
                    for (int j = i + 1; j < Math.Min(words.Count, i + 12); j++)
                    {
                        window += " " + words[j].Text;
                        left = Math.Min(left, words[j].Bounds.X);
                        right = Math.Max(right, words[j].Bounds.X + words[j].Bounds.Width);
                        bottom = Math.Min(bottom, words[j].Bounds.Y);
                        top = Math.Max(top, words[j].Bounds.Y + words[j].Bounds.Height);
                        if (window.Contains(q, StringComparison.OrdinalIgnoreCase))
                        {
                            hits.Add(new TextToken
                            {
                                Text = window,
                                Page = p,
                                Bounds = new PdfRect { X = left, Y = bottom, Width = right - left, Height = top - bottom },
                            });
                            break;
                        }
                    }
                }
            }
        }

        return hits;
    }

    /// <summary>
    /// Converts a PdfPig word into a token. Y is the bottom edge of the bounding box, which matches
    /// the convention used by every other token producer here.
    /// </summary>
    private static TextToken ToToken(UglyToad.PdfPig.Content.Word word, int page) => new()
    {
        Text = word.Text,
        Page = page,
        Bounds = new PdfRect
        {
            X = word.BoundingBox.Left,
            Y = word.BoundingBox.Bottom,
            Width = word.BoundingBox.Width,
            Height = word.BoundingBox.Height,
        },
    };

    /// <summary>
    /// Words are joined with single spaces, so line breaks are lost. OCR may run here because
    /// ExtractWords allows it.
    /// </summary>
    public string ExtractPageText(int pageNumber)
    {
        var tokens = ExtractWords(pageNumber);
        return string.Join(" ", tokens.Select(t => t.Text));
    }

    /// <summary>Full text for the whole file.</summary>
    public string ExtractAllText()
    {
        // Text files return their stored full text. Image pages are OCRed one by one through the
        // word cache. PDFs use PdfPig's own page text rather than the word cache, and a page that
        // throws contributes an empty string. If no PDF could be opened, the result is empty.
        if (_textDoc is not null)
            return _textDoc.FullText;

        if (_isImage)
        {
            var parts = new List<string>();
            for (int p = 1; p <= PageCount; p++)
                parts.Add(ExtractPageText(p));
            return string.Join(Environment.NewLine, parts);
        }
        if (_pig is not null)
        {
            try
            {
                // Select is lazy, so the per-page text is actually read inside string.Join, which
                // is still inside the try.
                var parts = _pig.GetPages().Select(p =>
                {
                    try { return p.Text; }
                    catch { return ""; }
                });
                return string.Join(Environment.NewLine, parts);
            }
            catch { }
        }

        return "";
    }

    /// <summary>Words + statement extraction over the selected pages. Call from background thread.</summary>
    public DocumentProfile Analyze(
        IProgress<string>? progress = null,
        CancellationToken cancel = default,
        bool allowOcr = true,
        int ocrMaxWidth = 0,
        bool allPages = false)
    {
        // The cache is cleared so every page is read again with this call's allowOcr setting,
        // which also drops words that other callers had cached. A positive ocrMaxWidth replaces
        // the OCR render width only for the duration of this call, and the finally block restores
        // it.
        _wordCache.Clear();
        var prevOcr = _ocrRenderWidth;
        if (ocrMaxWidth > 0)
            _ocrRenderWidth = ocrMaxWidth;
        try
        {
            var all = new List<TextToken>();
            foreach (var p in AnalyzePages(PageCount, allowOcr, allPages))
            {
                // Cancellation is checked between pages, and OperationCanceledException thrown
                // during a page is rethrown. Any other page failure is skipped silently.
                cancel.ThrowIfCancellationRequested();
                progress?.Report(UiLang.T($"Sayfa {p} okunuyor…", $"Reading page {p}…"));
                try
                {
                    all.AddRange(ExtractStyledWords(p, allowOcr));
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }

            var text = string.Join(" ", all.Select(t => t.Text));
            // The analyzer receives the tokens, their text joined with spaces, and the file name
            // of the read path. For Word input, that file name is the converted PDF's.
            return InvoiceAnalyzer.FromTokens(all, text, Path.GetFileName(_path));
        }
        finally
        {
            _ocrRenderWidth = prevOcr;
        }
    }

    /// <summary>Pages to read for invoice detection (speed-capped).</summary>
    private static IEnumerable<int> AnalyzePages(int pageCount, bool allowOcr, bool allPages)
    {
        // With allPages set, every page is read. With OCR on, up to 4 pages are all read; larger
        // files read the first two and last two, so 9 pages give 1, 2, 8, 9. Without OCR, up to 10
        // pages are all read, and larger files read 1, 2 and the last eight. For 30 pages that is
        // 1, 2 and 23 to 30. For 11 pages it is 1, 2 and 4 to 11, leaving page 3 out.
        if (pageCount <= 0)
            yield break;

        if (allPages)
        {
            for (int p = 1; p <= pageCount; p++)
                yield return p;
            yield break;
        }

        if (allowOcr)
        {
            if (pageCount <= 4)
            {
                for (int p = 1; p <= pageCount; p++)
                    yield return p;
                yield break;
            }
            yield return 1;
            yield return 2;
            if (pageCount - 1 > 2)
                yield return pageCount - 1;
            yield return pageCount;
            yield break;
        }

        if (pageCount <= 10)
        {
            for (int p = 1; p <= pageCount; p++)
                yield return p;
            yield break;
        }
        yield return 1;
        yield return 2;
        for (int p = pageCount - 7; p <= pageCount; p++)
        {
            if (p <= 2) continue;
            yield return p;
        }
    }

    /// <summary>
    /// Each fallback runs only when the previous one found nothing. The order is: words in the rect
    /// as given, then the rect rescaled to PdfPig page size, then words remapped onto the page,
    /// then the rect padded 18 points on every side, and finally OCR of the rendered region at zoom
    /// 3. Any exception yields an empty string.
    /// </summary>
    public string ExtractInRect(int pageNumber, PdfRect rect, RenderedPage? rendered = null)
    {
        try
        {
            var token = WordsInRect(pageNumber, rect);
            if (token.Count == 0)
                token = WordsInRect(pageNumber, ScaleToPig(pageNumber, rect, rendered));
            if (token.Count == 0)
                token = WordsFittedToPage(pageNumber, rect);
            if (token.Count == 0)
            {
                var padded = new PdfRect
                {
                    X = rect.X - 18,
                    Y = rect.Y - 18,
                    Width = rect.Width + 36,
                    Height = rect.Height + 36,
                };
                token = WordsInRect(pageNumber, padded);
            }
            if (token.Count == 0 && rendered is not null)
                token = OcrTokens(rendered, rect, pageNumber, 3);
            // Sorting by Y descending reads top to bottom, because Y grows upward, and then left
            // to right within equal Y.
            return string.Join(" ",
                token
                .Where(w => !string.IsNullOrWhiteSpace(w.Text))
                .OrderByDescending(w => w.Bounds.Y)
                .ThenBy(w => w.Bounds.X)
                .Select(w => w.Text.Trim()))
                .Trim();
        }
        catch { return ""; }
    }

    /// <summary>Converts a viewer rectangle (rendered page points) into PdfPig page points.</summary>
    private PdfRect ScaleToPig(int pageNumber, PdfRect rect, RenderedPage? rendered)
    {
        // The rect comes back unchanged when there is no render, the page lies outside the arrays,
        // the stored size is under 10 points, or the widths differ by under 2 points. Otherwise
        // both axes are scaled by their own ratio: with a render 612 points wide and a stored
        // width of 595, X is multiplied by about 0.972.
        if (rendered is null || pageNumber >= _pageWidthPts.Length)
            return rect;
        double pigW = _pageWidthPts[pageNumber];
        double pigH = _pageHeightPts[pageNumber];
        if (pigW < 10 || pigH < 10)
            return rect;
        if (Math.Abs(rendered.PageWidthPts - pigW) < 2)
            return rect;
        return new PdfRect
        {
            X = rect.X * pigW / rendered.PageWidthPts,
            Y = rect.Y * pigH / rendered.PageHeightPts,
            Width = rect.Width * pigW / rendered.PageWidthPts,
            Height = rect.Height * pigH / rendered.PageHeightPts,
        };
    }

    /// <summary>When text coordinates do not line up with the selection, scale from the PDF's real page size.</summary>
    private List<TextToken> WordsFittedToPage(int pageNumber, PdfRect rect)
    {
        // This handles words whose coordinates sit far outside the page box. It needs at least 6
        // words with fewer than 6 of them touching the page, and a text extent at least 1.8 times
        // the page in one axis. It then maps that extent onto the page. For example, text spanning
        // 5950 by 8420 on a 595 by 842 page scales by 0.1 on both axes, so a word at offset (1000,
        // 2000) from the extent's corner lands at (100, 200).
        List<TextToken> words;
        try { words = ExtractStyledWords(pageNumber, allowOcr: false); }
        catch { return new List<TextToken>(); }
        if (words.Count < 6 || pageNumber >= _pageWidthPts.Length)
            return new List<TextToken>();

        double pageW = _pageWidthPts[pageNumber];
        double pageH = _pageHeightPts[pageNumber];
        if (pageW < 10 || pageH < 10)
            return new List<TextToken>();

        var pageBox = new PdfRect { X = 0, Y = 0, Width = pageW, Height = pageH };
        int onPage = words.Count(t => t.Bounds.Intersects(pageBox));
        if (onPage >= 6)
            return new List<TextToken>();

        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (var t in words)
        {
            // Zero-size boxes are left out of the extent, though they are still remapped below.
            if (t.Bounds.Width <= 0 || t.Bounds.Height <= 0) continue;
            minX = Math.Min(minX, t.Bounds.X);
            minY = Math.Min(minY, t.Bounds.Y);
            maxX = Math.Max(maxX, t.Bounds.X + t.Bounds.Width);
            maxY = Math.Max(maxY, t.Bounds.Y + t.Bounds.Height);
        }

        double textW = maxX - minX;
        double textH = maxY - minY;
        if (textW < 20 || textH < 20)
            return new List<TextToken>();

        // Only remap when clearly offset; overlap of 0–6 words is random noise
        if (textW < pageW * 1.8 && textH < pageH * 1.8)
            return new List<TextToken>();

        double sx = pageW / textW;
        double sy = pageH / textH;
        // The two scales must agree within 35 percent of the larger one. Scales of 0.1 and 0.07
        // differ by 0.3 and pass, while 0.1 and 0.06 differ by 0.4 and are rejected.
        if (Math.Abs(sx - sy) / Math.Max(sx, sy) > 0.35)
            return new List<TextToken>();

        var result = new List<TextToken>();
        foreach (var t in words)
        {
            var box = new PdfRect
            {
                X = (t.Bounds.X - minX) * sx,
                Y = (t.Bounds.Y - minY) * sy,
                Width = Math.Max(1, t.Bounds.Width * sx),
                Height = Math.Max(1, t.Bounds.Height * sy),
            };
            if (box.Intersects(rect))
                result.Add(new TextToken
                {
                    Text = t.Text,
                    Page = t.Page,
                    Bounds = box,
                    ForeArgb = t.ForeArgb,
                    Bold = t.Bold,
                });
        }

        return result;
    }
    /// <summary>
    /// Guides count as present with at least 2 column rects or 1 row rect. Without guides, on a
    /// PDF, the selected words grow to whole text rows plus recovered footnote numbers, and the
    /// table bounds grow to cover them. Two grids, with statement layout on and off, are built from
    /// the same input and one is chosen. Any exception returns an empty grid carrying the page and
    /// rect.
    /// </summary>
    public TableGrid ExtractTable(
        int pageNumber,
        PdfRect rect,
        IReadOnlyList<PdfRect>? columns = null,
        IReadOnlyList<PdfRect>? rows = null,
        RenderedPage? rendered = null)
    {
        try
        {
            bool spatialGuide = (columns is { Count: >= 2 } || rows is { Count: >= 1 });
            var inRect = WordsInRect(pageNumber, rect, rendered);
            if (!PrefersTextLayout && !spatialGuide)
            {
                inRect = ExpandToFullRows(pageNumber, rect, inRect);
                // Keep statement footnote column (1, 2, …) past the editable grid.
                inRect = SupplementNoteTokens(pageNumber, rect, inRect, rendered);
            }

            var tableBounds = PrefersTextLayout || spatialGuide ? rect : BoundsOf(inRect, rect);
            // Rules and fills come only from PdfPig pages, so image, text and unopened files build
            // their grids without them.
            var page = GetPigPage(pageNumber);
            var rules = page is not null ? ExtractRules(page, tableBounds) : new List<PdfRule>();
            var fills = page is not null ? ExtractFills(page, tableBounds) : new List<PdfFill>();

            // Column wins only after measuring: rows may differ because the viewer merges lines.
            var statementGrid = TableDetector.Build(inRect, pageNumber, tableBounds, rules, columns, rows, fills, statementLayout: true, polish: true);
            var textGrid = TableDetector.Build(inRect, pageNumber, tableBounds, rules, columns, rows, fills, statementLayout: false, polish: true);
            var grid = spatialGuide
                ? PreferGuidedGrid(statementGrid, textGrid, columns?.Count ?? 0)
                : BetterGrid(statementGrid, textGrid, PrefersTextLayout);

            // Captions are added only in the unguided PDF case, using all words on the page. A
            // failure there keeps the grid as it is.
            if (!PrefersTextLayout && !spatialGuide)
            {
                try
                {
                    var all = ExtractStyledWords(pageNumber);
                    TableDetector.PrependCaptions(grid, all, rect);
                }
                catch { }
            }

            return grid;
        }
        catch
        {
            return new TableGrid { Page = pageNumber, Bounds = rect };
        }
    }

    /// <summary>
    /// Without at least two column guides, AzureDocIntel is tried first. Any grid it returns with
    /// rows is used as is, with only its styles, page and bounds set here. Column guides given
    /// without row guides skip that step and are not passed to the lattice or spatial builders
    /// below.
    /// </summary>
    public TableGrid ExtractTableExact(
        int pageNumber,
        PdfRect rect,
        RenderedPage? rendered = null,
        IReadOnlyList<PdfRect>? columns = null,
        IReadOnlyList<PdfRect>? rows = null,
        IReadOnlyList<TableCellMerge>? merges = null)
    {
        try
        {
            if (columns is null || columns.Count < 2)
            {
                var azure = AzureDocIntel.TryTable(_path, pageNumber, rect);
                if (azure is { Rows.Count: > 0 })
                {
                    TableDetector.EnsureStylesForExport(azure);
                    azure.Page = pageNumber;
                    azure.Bounds = rect;
                    return azure;
                }
            }

            // Expand only slightly: large pads merge note columns (1,2…) into the amount grid.
            double pad = Math.Max(10, Math.Min(18, rect.Height * 0.04));
            var slice = new PdfRect
            {
                X = rect.X - pad,
                Y = rect.Y - pad,
                Width = rect.Width + pad * 2,
                Height = rect.Height + pad * 2,
            };
            var inRectWords = WordsInRect(pageNumber, slice, rendered, strict: false)
                .Where(w => TableDetector.TouchesSelection(w, rect, pad))
                .ToList();
            // If the padded slice plus the TouchesSelection filter leaves nothing, the plain rect
            // is tried before giving up with an empty grid.
            if (inRectWords.Count == 0)
                inRectWords = WordsInRect(pageNumber, rect, rendered, strict: false);

            if (inRectWords.Count == 0)
                return new TableGrid { Page = pageNumber, Bounds = rect };

            var rules = GetRules(pageNumber, rect).ToList();
            if (columns is { Count: >= 2 } && rows is { Count: >= 1 })
            {
                var guidedSpatial = TableDetector.BuildSpatial(inRectWords, pageNumber, rect, rules,
                    GetFills(pageNumber, rect), columns, rows, merges);
                TableDetector.EnsureStylesForExport(guidedSpatial);
                guidedSpatial.Page = pageNumber;
                guidedSpatial.Bounds = rect;
                return guidedSpatial;
            }

            // A lattice is built from vector rules first. If it is missing or fails
            // LatticeLooksComplete and a render is available, lines found in the raster are added
            // and the lattice is rebuilt. That rebuilt lattice replaces the first one when there
            // was none or when it has more columns.
            var lattice = TableDetector.TryBuildLattice(inRectWords, pageNumber, rect, rules, GetFills(pageNumber, rect));
            if (lattice is null || !LatticeLooksComplete(lattice))
            {
                var latticeRules = rules;
                if (rendered is not null)
                {
                    try { latticeRules = rules.Concat(DetectRasterRules(rendered, rect)).ToList(); }
                    catch { }
                }
                var rastered = TableDetector.TryBuildLattice(inRectWords, pageNumber, rect, latticeRules, GetFills(pageNumber, rect));
                if (rastered is not null && LatticeLooksComplete(rastered))
                {
                    if (lattice is null || ColumnCount(rastered) > ColumnCount(lattice))
                        lattice = rastered;
                }
            }

            // When no complete lattice exists, an unguided spatial grid is built from the same
            // words, rules and fills.
            var spatial = lattice is not null && LatticeLooksComplete(lattice)
                ? lattice
                : TableDetector.BuildSpatial(inRectWords, pageNumber, rect, rules,
                    GetFills(pageNumber, rect), null, null, null);

            TableDetector.EnsureStylesForExport(spatial);
            spatial.Page = pageNumber;
            spatial.Bounds = rect;
            return spatial;
        }
        catch
        {
            // This recovery path repeats the simplest route, using words in the exact rect and an
            // unguided spatial build. If that throws too, an empty grid is returned.
            try
            {
                var words = WordsInRect(pageNumber, rect, rendered, strict: false);
                if (words.Count == 0)
                    return new TableGrid { Page = pageNumber, Bounds = rect };
                var fallback = TableDetector.BuildSpatial(words, pageNumber, rect, GetRules(pageNumber, rect),
                    GetFills(pageNumber, rect), null, null, null);
                TableDetector.EnsureStylesForExport(fallback);
                fallback.Page = pageNumber;
                fallback.Bounds = rect;
                return fallback;
            }
            catch
            {
                return new TableGrid { Page = pageNumber, Bounds = rect };
            }
        }
    }

    /// <summary>Prefer statement lattice (with payables): lattice for 1b, stream otherwise.</summary>
    private static TableGrid PreferExactGrid(TableGrid statement, TableGrid text)
    {
        if (text.Rows.Count == 0)
            return statement;
        if (statement.Rows.Count == 0)
            return text;

        if (TableDetector.LooksLikeStatement(statement) || TableDetector.LooksLikeStatement(text))
            return statement.Rows.Count > 0 ? statement : text;

        int textCols = ColumnCount(text);
        int stCols = ColumnCount(statement);
        if (textCols < 2 && stCols >= 2)
            return statement;
        if (stCols < 2 && textCols >= 2)
            return text;
        return GridFillScore(statement) >= GridFillScore(text) ? statement : text;
    }

    private static double GridFillScore(TableGrid grid)
    {
        if (grid.Rows.Count == 0)
            return 0;
        var avgFill = grid.Rows.Average(r => r.Count(v => !string.IsNullOrWhiteSpace(v)));
        var junk = grid.Rows.Count(r => r.Length > 1 && r.Skip(1).All(string.IsNullOrWhiteSpace));
        return avgFill * 8 - junk;
    }

    /// <summary>Reading-order grid; the viewer approximates columns with hidden spaces.</summary>
    public TableGrid ExtractTextTable(int pageNumber, PdfRect rect, RenderedPage? rendered = null)
    {
        try
        {
            var words = WordsInRect(pageNumber, rect, rendered, strict: true);
            if (words.Count == 0)
                return new TableGrid { Page = pageNumber, Bounds = rect };

            return TableDetector.BuildFromLayout(words, pageNumber, rect);
        }
        catch
        {
            return new TableGrid { Page = pageNumber, Bounds = rect };
        }
    }

    /// <summary>PNG of region; uses existing sheet when given.</summary>
    public byte[]? CropPng(int pageNumber, PdfRect rect, RenderedPage? rendered = null)
    {
        RenderedPage? created = null;
        try
        {
            if (rendered is null)
            {
                rendered = Render(pageNumber, 2000);
                created = rendered;
            }
            using var bmp = Crop(rendered, rect);
            if (bmp is null) return null;
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
        catch { return null; }
        finally
        {
            created?.Dispose();
        }
    }

    /// <summary>
    /// Rows can be ragged, so the widest row defines the column count. An empty grid counts as 0.
    /// </summary>
    private static int ColumnCount(TableGrid grid) =>
        grid.Rows.Count == 0 ? 0 : grid.Rows.Max(r => r.Length);

    /// <summary>Words whose box intersects the rect.</summary>
    public List<TextToken> WordsInRect(int pageNumber, PdfRect rect, RenderedPage? rendered = null) =>
        WordsInRect(pageNumber, rect, rendered, strict: false);

    /// <summary>strict=true: word must be at least half inside (for screen-driven table detect).</summary>
    public List<TextToken> WordsInRect(int pageNumber, PdfRect rect, RenderedPage? rendered, bool strict)
    {
        // Page words are tried first. OCR of the rendered region runs only when they yield nothing
        // and a render was passed, and the strict filter applies to the OCR words too.
        List<TextToken> words;
        try
        {
            words = ExtractStyledWords(pageNumber)
                .Where(t => strict ? MostlyInsideRect(t.Bounds, rect) : t.Bounds.Intersects(rect))
                .ToList();
        }
        catch
        {
            words = new List<TextToken>();
        }

        if (words.Count == 0 && rendered is not null)
        {
            words = OcrTokens(rendered, rect, pageNumber)
                .Where(t => !strict || MostlyInsideRect(t.Bounds, rect))
                .ToList();
        }

        return words;
    }

    /// <summary>
    /// A box counts as mostly inside when its centre lies in the rect or at least half its area
    /// overlaps. A 10 by 10 box at the origin against a rect starting at X 6 has its centre at (5,
    /// 5) outside and overlaps 4 by 10, which is 40 percent, so it fails. The area floor of 1 keeps
    /// zero-size boxes from dividing by zero.
    /// </summary>
    private static bool MostlyInsideRect(PdfRect box, PdfRect rect)
    {
        double cx = box.X + box.Width / 2;
        double cy = box.Y + box.Height / 2;
        if (rect.ContainsPoint(cx, cy))
            return true;
        double ix = Math.Max(0, Math.Min(box.X + box.Width, rect.X + rect.Width) - Math.Max(box.X, rect.X));
        double iy = Math.Max(0, Math.Min(box.Y + box.Height, rect.Y + rect.Height) - Math.Max(box.Y, rect.Y));
        double area = Math.Max(1, box.Width * box.Height);
        return (ix * iy) / area >= 0.5;
    }

    /// <summary>
    /// A lattice is accepted only with at least 2 rows and 2 columns, an average of at least 1.15
    /// filled cells per row, and no cell spanning 4 or more lines. For example, rows with 1, 1 and
    /// 2 filled cells average 1.33 and pass, while six rows of 1 and one row of 2 average 1.14 and
    /// fail.
    /// </summary>
    private static bool LatticeLooksComplete(TableGrid grid)
    {
        if (grid.Rows.Count < 2)
            return false;
        if (ColumnCount(grid) < 2)
            return false;
        double notEmpty = grid.Rows.Average(r => r.Count(v => !string.IsNullOrWhiteSpace(v)));
        if (notEmpty < 1.15)
            return false;
        if (grid.Rows.Any(r => r.Any(c => (c ?? "").Split('\n').Length >= 4)))
            return false;
        return true;
    }

    /// <summary>Thin raster lines drawn as images (common in very old PDFs).</summary>
    public static List<PdfRule> DetectRasterRules(RenderedPage page, PdfRect rect)
    {
        var result = new List<PdfRule>();
        var r = page.PdfToImage(rect);
        int x0 = Math.Clamp((int)Math.Floor(r.X), 0, page.Image.Width - 1);
        int y0 = Math.Clamp((int)Math.Floor(r.Y), 0, page.Image.Height - 1);
        int x1 = Math.Clamp((int)Math.Ceiling(r.Right), 1, page.Image.Width);
        int y1 = Math.Clamp((int)Math.Ceiling(r.Bottom), 1, page.Image.Height);
        int w = Math.Max(8, x1 - x0);
        int h = Math.Max(8, y1 - y0);
        if (w < 24 || h < 24)
            return result;

        // The region is cloned to 24-bit RGB so LongestDarkRun can read three bytes per pixel at a
        // fixed layout.
        using var crop = page.Image.Clone(new System.Drawing.Rectangle(x0, y0, w, h), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var data = crop.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        try
        {
            int stride = data.Stride;
            var buffer = new byte[Math.Abs(stride) * h];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);

            var rowDark = new float[h];
            for (int y = 0; y < h; y++)
                rowDark[y] = LongestDarkRun(buffer, stride, w, h, horizontal: true, index: y) / (float)w;

            var colDark = new float[w];
            for (int x = 0; x < w; x++)
                colDark[x] = LongestDarkRun(buffer, stride, w, h, horizontal: false, index: x) / (float)h;

            foreach (int y in ClusterDark(rowDark, 0.45f, maxRun: 4))
            {
                var at = page.ImageToPdf(new System.Drawing.Point(x0 + w / 2, y0 + y));
                result.Add(new PdfRule { X1 = rect.X, Y1 = at.Y, X2 = rect.X + rect.Width, Y2 = at.Y });
            }
            foreach (int x in ClusterDark(colDark, 0.35f, maxRun: 4))
            {
                var at = page.ImageToPdf(new System.Drawing.Point(x0 + x, y0 + h / 2));
                result.Add(new PdfRule { X1 = at.X, Y1 = rect.Y, X2 = at.X, Y2 = rect.Y + rect.Height });
            }
        }
        finally
        {
            crop.UnlockBits(data);
        }
        return result;
    }

    /// <summary>
    /// In a 24-bit GDI+ bitmap the bytes are stored blue, green, red. Luma uses the Rec. 601
    /// weights, and a pixel counts as dark below 176. The run resets at the first light pixel, so
    /// the result is the longest unbroken dark stretch.
    /// </summary>
    private static int LongestDarkRun(byte[] buf, int stride, int w, int h, bool horizontal, int index)
    {
        int span = horizontal ? w : h;
        int best = 0, run = 0;
        for (int i = 0; i < span; i++)
        {
            int x = horizontal ? i : index;
            int y = horizontal ? index : i;
            if ((uint)x >= (uint)w || (uint)y >= (uint)h) break;
            int o = y * stride + x * 3;
            byte b = buf[o], g = buf[o + 1], r = buf[o + 2];
            double luma = (r * 299 + g * 587 + b * 114) / 1000.0;
            if (luma < 176)
            {
                run++;
                if (run > best) best = run;
            }
            else run = 0;
        }
        return best;
    }

    /// <summary>
    /// Each stretch of consecutive values at or above min yields one position, the peak among its
    /// first maxRun + 1 entries, and the rest of the stretch is skipped. For example, with min 0.45
    /// the series 0.1, 0.5, 0.9, 0.6, 0.2 yields index 2. A thick band of 20 dark rows yields one
    /// rule located within its first five rows.
    /// </summary>
    private static System.Collections.Generic.List<int> ClusterDark(float[] series, float min, int maxRun)
    {
        var clusters = new System.Collections.Generic.List<int>();
        for (int i = 0; i < series.Length;)
        {
            if (series[i] < min)
            {
                i++;
                continue;
            }
            int start = i, peak = i;
            float peakV = series[i];
            while (i < series.Length && series[i] >= min && i - start <= maxRun)
            {
                if (series[i] > peakV)
                {
                    peakV = series[i];
                    peak = i;
                }
                i++;
            }
            clusters.Add(peak);
            while (i < series.Length && series[i] >= min) i++;
        }
        return clusters;
    }

    /// <summary>
    /// With no bounds, the whole page is used, with each side at least 1 point. A missing page or
    /// any exception gives an empty array.
    /// </summary>
    public IReadOnlyList<PdfRule> GetRules(int pageNumber, PdfRect? bounds = null)
    {
        try
        {
            var page = GetPigPage(pageNumber);
            if (page is null)
                return Array.Empty<PdfRule>();
            var area = bounds ?? new PdfRect { X = 0, Y = 0, Width = Math.Max(1, page.Width), Height = Math.Max(1, page.Height) };
            return ExtractRules(page, area);
        }
        catch
        {
            return Array.Empty<PdfRule>();
        }
    }

    /// <summary>
    /// Works the same way as GetRules, but for filled shapes.
    /// </summary>
    public IReadOnlyList<PdfFill> GetFills(int pageNumber, PdfRect? bounds = null)
    {
        try
        {
            var page = GetPigPage(pageNumber);
            if (page is null)
                return Array.Empty<PdfFill>();
            var area = bounds ?? new PdfRect { X = 0, Y = 0, Width = Math.Max(1, page.Width), Height = Math.Max(1, page.Height) };
            return ExtractFills(page, area);
        }
        catch
        {
            return Array.Empty<PdfFill>();
        }
    }

    /// <summary>Include full text lines that cross the ROI so tall screen boxes capture
    /// the payables column and bottom totals.</summary>
    private List<TextToken> ExpandToFullRows(int pageNumber, PdfRect rect, List<TextToken> inRect)
    {
        if (inRect.Count == 0)
            return inRect;
        double rowMinY = inRect.Min(w => w.Bounds.Y) - 4;
        double rowMaxY = inRect.Max(w => w.Bounds.Y + w.Bounds.Height) + 4;
        try
        {
            return ExtractStyledWords(pageNumber)
                .Where(w => !string.IsNullOrWhiteSpace(w.Text))
                .Where(w =>
                {
                    double cy = w.Bounds.Y + w.Bounds.Height / 2;
                    return cy >= rowMinY && cy <= rowMaxY
                        && w.Bounds.X < rect.X + rect.Width + 48
                        && w.Bounds.X + w.Bounds.Width > rect.X - 48;
                })
                .ToList();
        }
        catch
        {
            return inRect;
        }
    }

    /// <summary>Adds tiny footnote refs (1, 2, …) just right of the value grid.</summary>
    private List<TextToken> SupplementNoteTokens(
        int pageNumber,
        PdfRect rect,
        List<TextToken> words,
        RenderedPage? rendered)
    {
        if (words.Count == 0)
            return words;
        if (words.Count(w => TableDetector.LooksDipnot(w.Text)) >= 3)
            return words;
        if (!words.Any(w => IsNoteHeader(w.Text)))
            return words;

        RenderedPage? ownedRender = null;
        try
        {
            if (rendered is null)
            {
                rendered = Render(pageNumber, 1400);
                ownedRender = rendered;
            }
            var strip = NoteStrip(words, rect);
            if (strip.Width < 8 || strip.Height < 8)
                return words;

            var recovered = KeepNoteTokens(RecoverCidNotes(pageNumber, strip, rendered), strip, words);
            if (recovered.Count < 3)
            {
                foreach (var t in KeepNoteTokens(OcrNoteStrip(rendered, strip, pageNumber), strip, words))
                {
                    if (!recovered.Any(r => SameNote(r, t)))
                        recovered.Add(t);
                }
            }

            if (recovered.Count == 0)
                return words;

            words.AddRange(recovered);
            return words;
        }
        catch
        {
            return words;
        }
        finally
        {
            ownedRender?.Dispose();
        }
    }

    /// <summary>
    /// The strip runs from 48 points left of the leftmost note header to just past the first value
    /// column at least 18 points to its right, kept inside the rect. Headers at X 300 and values at
    /// X 340 and 420 give left 252 and right 344. Strips narrower than 28 are widened to 40.
    /// Vertically the strip runs from the rect bottom to 10 points above the highest header.
    /// </summary>
    private static PdfRect NoteStrip(List<TextToken> words, PdfRect rect)
    {
        var headers = words.Where(w => IsNoteHeader(w.Text)).ToList();
        var values = words.Where(w => TableDetector.LooksValue(w.Text) && !ExcelValue.IsZeroPlaceholder(w.Text)).ToList();
        double noteLeft = headers.Count > 0
            ? headers.Min(w => w.Bounds.X)
            : rect.X + rect.Width * 0.45;

        // First amount column right of Dipnot anchors the refs (2024/2023 wide gap).
        double valueEdge = values
            .Where(w => w.Bounds.X >= noteLeft + 18)
            .Select(w => w.Bounds.X)
            .DefaultIfEmpty(rect.X + rect.Width)
            .Min();

        double left = Math.Max(rect.X, noteLeft - 48);
        double right = Math.Min(rect.X + rect.Width, valueEdge + 4);
        if (right - left < 28)
            right = Math.Min(rect.X + rect.Width, left + 40);

        double maxY = headers.Count > 0
            ? headers.Max(w => w.Bounds.Y + w.Bounds.Height)
            : rect.Y + rect.Height;
        double bottom = rect.Y;
        double top = Math.Min(rect.Y + rect.Height, maxY + 10);
        return new PdfRect { X = left, Y = bottom, Width = Math.Max(16, right - left), Height = Math.Max(12, top - bottom) };
    }

    /// <summary>
    /// The strip is OCRed in overlapping bands 150 points tall that advance by 134, at zoom 4. A
    /// strip from Y 100 to 500 gives bands starting at 100, 234 and 368, the last one 132 tall.
    /// Tokens found twice in overlaps are dropped by SameNote.
    /// </summary>
    private static List<TextToken> OcrNoteStrip(RenderedPage rendered, PdfRect strip, int page)
    {
        var tokens = new List<TextToken>();
        const double band = 150;
        const double step = band - 16;
        for (double y = strip.Y; y < strip.Y + strip.Height - 4; y += step)
        {
            double h = Math.Min(band, strip.Y + strip.Height - y);
            if (h < 12) break;
            var slice = new PdfRect { X = strip.X, Y = y, Width = strip.Width, Height = h };
            foreach (var t in OcrTokens(rendered, slice, page, 4))
            {
                if (string.IsNullOrWhiteSpace(t.Text)) continue;
                if (tokens.Any(x => SameNote(x, t))) continue;
                tokens.Add(t);
            }
        }
        return tokens;
    }

    /// <summary>
    /// Two notes are the same when their trimmed text matches ignoring case and their centres lie
    /// less than 6 points apart, which the code compares as a squared distance below 36.
    /// </summary>
    private static bool SameNote(TextToken a, TextToken b)
    {
        if (!string.Equals(a.Text.Trim(), b.Text.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        double dx = (a.Bounds.X + a.Bounds.Width / 2) - (b.Bounds.X + b.Bounds.Width / 2);
        double dy = (a.Bounds.Y + a.Bounds.Height / 2) - (b.Bounds.Y + b.Bounds.Height / 2);
        return dx * dx + dy * dy < 36;
    }

    /// <summary>
    /// A candidate is rejected if its centre lies in any existing word, or if it intersects a word
    /// that is not itself footnote-like. Footnote-like words may touch it without blocking it.
    /// </summary>
    private static bool OverlapsAny(TextToken token, List<TextToken> words)
    {
        double tcx = token.Bounds.X + token.Bounds.Width / 2;
        double tcy = token.Bounds.Y + token.Bounds.Height / 2;
        foreach (var w in words)
        {
            if (w.Bounds.ContainsPoint(tcx, tcy)
                || (token.Bounds.Intersects(w.Bounds) && !TableDetector.LooksDipnot(w.Text)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only trimmed texts of 5 to 22 characters are tested against the pattern, which matches the
    /// whole word or the prefix written in the regex.
    /// </summary>
    private static bool IsNoteHeader(string text)
    {
        var t = text.Trim();
        if (t.Length < 5 || t.Length > 22) return false;
        return System.Text.RegularExpressions.Regex.IsMatch(
            t, "^dipnot$|^referans", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Returns the union of the fallback rect and the words' extent with a 2-point margin, each
    /// side at least 8 points. With no words, the fallback is returned.
    /// </summary>
    private static PdfRect BoundsOf(List<TextToken> words, PdfRect fallback)
    {
        if (words.Count == 0)
            return fallback;
        double left = Math.Min(fallback.X, words.Min(w => w.Bounds.X) - 2);
        double bottom = Math.Min(fallback.Y, words.Min(w => w.Bounds.Y) - 2);
        double right = Math.Max(fallback.X + fallback.Width, words.Max(w => w.Bounds.X + w.Bounds.Width) + 2);
        double top = Math.Max(fallback.Y + fallback.Height, words.Max(w => w.Bounds.Y + w.Bounds.Height) + 2);
        return new PdfRect { X = left, Y = bottom, Width = Math.Max(8, right - left), Height = Math.Max(8, top - bottom) };
    }

    /// <summary>
    /// An empty grid loses to the other one. When preferText is set and the second grid has at
    /// least as many columns and at least 2, it wins unless the first scores more than 4 points
    /// higher. Otherwise the second grid wins when it has more columns, at least 2, and at least
    /// half the first's rows, with a minimum of 2. Failing that, the higher Score wins, and ties go
    /// to the first.
    /// </summary>
    private static TableGrid BetterGrid(TableGrid first, TableGrid second, bool preferText)
    {
        if (first.Rows.Count == 0)
            return second;
        if (second.Rows.Count == 0)
            return first;

        int firstCols = ColumnCount(first);
        int secondCols = ColumnCount(second);
        if (preferText && secondCols >= firstCols && secondCols >= 2)
            return TableDetector.Score(second) + 4 < TableDetector.Score(first) ? first : second;
        if (secondCols > firstCols && secondCols >= 2 && second.Rows.Count >= Math.Max(2, first.Rows.Count / 2))
            return second;
        return TableDetector.Score(first) < TableDetector.Score(second) ? second : first;
    }

    /// <summary>
    /// With at least 2 guide columns, the grid whose column count is closer to the guide count
    /// wins. For example, with 4 guides, grids of 4 and 6 columns pick the 4. On an equal
    /// difference, the grid with more rows wins, and equal rows keep the statement grid.
    /// </summary>
    private static TableGrid PreferGuidedGrid(TableGrid statement, TableGrid text, int guideCols)
    {
        if (statement.Rows.Count == 0)
            return text;
        if (text.Rows.Count == 0)
            return statement;
        if (guideCols < 2)
            return BetterGrid(statement, text, false);

        int statementDiff = Math.Abs(ColumnCount(statement) - guideCols);
        int textDiff = Math.Abs(ColumnCount(text) - guideCols);
        if (statementDiff != textDiff)
            return statementDiff < textDiff ? statement : text;
        return statement.Rows.Count < text.Rows.Count ? text : statement;
    }

    /// <summary>
    /// Empty results are not cached, so a page that yielded nothing is read again on the next call.
    /// </summary>
    public List<TextToken> ExtractStyledWords(int pageNumber, bool allowOcr = true, bool logDiagnostics = true)
    {
        if (_wordCache.TryGetValue(pageNumber, out var cached))
            return cached;
        // The allowOcr flag only affects the first successful read: a cached OCR result is
        // returned even when a later caller passes allowOcr: false.
        // logDiagnostics: false (a quick probe of many pages) keeps this read's notes out of
        // render.log.
        var wasQuiet = _quietLog;
        // _quietLog is per thread, so quieting one read does not silence logging on other threads.
        // The previous value is restored in finally even if the read throws.
        _quietLog = wasQuiet || !logDiagnostics;
        List<TextToken> words;
        try { words = TryExtractWords(pageNumber, allowOcr); }
        finally { _quietLog = wasQuiet; }
        if (words.Count > 0)
            _wordCache[pageNumber] = words;
        return words;
    }

    /// <summary>
    /// Text files and images have one source each, with images needing OCR. For PDFs, PdfPig words
    /// come first, then letters grouped here, then OCR of a render. Without OCR, or when OCR finds
    /// nothing, the larger of the two vector lists is returned, and ties go to grouped letters.
    /// </summary>
    private List<TextToken> TryExtractWords(int pageNumber, bool allowOcr = true)
    {
        if (_isText && _textDoc is not null)
            return _textDoc.Tokens(pageNumber);

        if (_isImage)
            return allowOcr ? OcrImagePage(pageNumber) : new List<TextToken>();

        var page = GetPigPage(pageNumber);
        if (page is null)
            return allowOcr ? OcrImagePage(pageNumber) : new List<TextToken>();

        var words = TryGetWords(page, pageNumber);
        if (LooksSearchable(words))
            return words;

        var grouped = TryGroupLetters(page, pageNumber);
        if (LooksSearchable(grouped))
            return grouped;

        if (!allowOcr)
            return grouped.Count < words.Count ? words : grouped;

        var ocr = OcrImagePage(pageNumber);
        if (ocr.Count > 0)
            return ocr;

        return grouped.Count < words.Count ? words : grouped;
    }

    /// <summary>
    /// Fewer than 6 tokens fail at once. After that, 8 tokens must contain a letter or digit and
    /// not contain "cid:", so 7 clean words still fail.
    /// </summary>
    private static bool LooksSearchable(List<TextToken> words)
    {
        if (words.Count < 6)
            return false;
        int readable = 0;
        foreach (var word in words)
        {
            var text = word.Text ?? "";
            if (text.Contains("cid:", StringComparison.OrdinalIgnoreCase))
                continue;
            if (text.Any(char.IsLetterOrDigit))
                readable++;
        }
        return readable >= 8;
    }

    /// <summary>
    /// The page is rendered at _ocrRenderWidth, which is 2000 unless Analyze is overriding it, and
    /// OCRed whole at zoom 1. A failure is logged and gives an empty list.
    /// </summary>
    private List<TextToken> OcrImagePage(int pageNumber)
    {
        try
        {
            using var rendered = Render(pageNumber, _ocrRenderWidth);
            var full = new PdfRect { X = 0, Y = 0, Width = rendered.PageWidthPts, Height = rendered.PageHeightPts };
            var tokens = OcrTokens(rendered, full, pageNumber);
            if (tokens.Count == 0)
                Log("OCR empty p" + pageNumber + " " + Path.GetFileName(_path));
            return tokens;
        }
        catch (Exception ex)
        {
            Log("OCR page fail p" + pageNumber + " " + ex.Message);
            return new List<TextToken>();
        }
    }

    /// <summary>
    /// Tokens gathered before an exception mid-enumeration are kept. Styles are applied only when
    /// some words exist.
    /// </summary>
    private static List<TextToken> TryGetWords(UglyToad.PdfPig.Content.Page page, int pageNumber)
    {
        var tokens = new List<TextToken>();
        try
        {
            foreach (var word in page.GetWords())
                tokens.Add(ToToken(word, pageNumber));
        }
        catch { }

        if (tokens.Count > 0)
        {
            try { TryApplyLetterStyle(page, tokens); }
            catch { }
        }
        return tokens;
    }

    /// <summary>
    /// Each token takes the most frequent colour among the letters whose glyph boxes overlap it,
    /// and becomes bold if any of them is bold. Every token scans all letters of the page. A token
    /// with no overlapping letters keeps its default style.
    /// </summary>
    private static void TryApplyLetterStyle(UglyToad.PdfPig.Content.Page page, List<TextToken> tokens)
    {
        List<Letter> letters;
        try
        {
            letters = page.Letters?.ToList() ?? new List<Letter>();
        }
        catch
        {
            return;
        }
        if (letters.Count == 0)
            return;

        foreach (var token in tokens)
        {
            var box = token.Bounds;
            var hit = letters
                .Where(l => l.GlyphRectangle.Left < box.X + box.Width
                    && l.GlyphRectangle.Right > box.X
                    && l.GlyphRectangle.Bottom < box.Y + box.Height
                    && l.GlyphRectangle.Top > box.Y)
                .ToList();
            if (hit.Count == 0)
                continue;
            try
            {
                token.ForeArgb = hit.Select(LetterArgb).GroupBy(v => v).OrderByDescending(g => g.Count()).First().Key;
                token.Bold = hit.Any(IsBoldLetter);
            }
            catch { }
        }
    }

    /// <summary>
    /// The fill colour is preferred over the plain colour, and any failure gives the fixed fallback
    /// colour also used by ToArgb.
    /// </summary>
    private static int LetterArgb(Letter letter)
    {
        try
        {
            return ToArgb(letter.FillColor ?? letter.Color);
        }
        catch
        {
            return unchecked((int)0xFF222222);
        }
    }

    /// <summary>
    /// A font name containing "Bold" counts before the font's own flag. Any exception counts as not
    /// bold.
    /// </summary>
    private static bool IsBoldLetter(Letter letter)
    {
        try
        {
            if (letter.FontName?.Contains("Bold", StringComparison.OrdinalIgnoreCase) ?? false)
                return true;
            return letter.Font?.IsBold ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// After the sort, letters join the current word while they stay on the same line and the gap
    /// stays small. A letter is on the same line when its glyph bottom is within the larger of 2
    /// points and 45 percent of the previous glyph height. The gap must be at most the larger of
    /// 1.2 points and 55 percent of the previous glyph's larger side. For a glyph 6 wide and 10
    /// tall, that is a bottom tolerance of 4.5 and a gap limit of 5.5.
    /// </summary>
    private static List<TextToken> TryGroupLetters(UglyToad.PdfPig.Content.Page page, int pageNumber)
    {
        List<Letter> letters;
        try
        {
            // Sorting top-down by baseline, then left-right, makes consecutive letters in the list
            // neighbours on the page, which the gap test below depends on (glyph bottoms differ
            // within a line: "p" reaches lower than "h").
            letters = (page.Letters ?? Array.Empty<Letter>())
                .Where(l => !string.IsNullOrWhiteSpace(l.Value))
                .OrderByDescending(l => l.StartBaseLine.Y)
                .ThenBy(l => l.GlyphRectangle.Left)
                .ToList();
        }
        catch
        {
            return new List<TextToken>();
        }
        if (letters.Count == 0)
            return new List<TextToken>();

        var tokens = new List<TextToken>();
        var current = new List<Letter>();
        foreach (var letter in letters)
        {
            if (current.Count == 0)
            {
                current.Add(letter);
                continue;
            }

            var prev = current[current.Count - 1];
            bool sameLine = Math.Abs(letter.GlyphRectangle.Bottom - prev.GlyphRectangle.Bottom)
                <= Math.Max(2, prev.GlyphRectangle.Height * 0.45);
            double gap = letter.GlyphRectangle.Left - prev.GlyphRectangle.Right;
            double maxGap = Math.Max(1.2, Math.Max(prev.GlyphRectangle.Width, prev.GlyphRectangle.Height) * 0.55);
            if (sameLine && gap <= maxGap)
            {
                current.Add(letter);
            }
            else
            {
                tokens.Add(FromLetters(current, pageNumber));
                current = new List<Letter> { letter };
            }
        }
        if (current.Count > 0)
            tokens.Add(FromLetters(current, pageNumber));
        return tokens;
    }

    /// <summary>
    /// The word box is the union of its glyph boxes, at least 1 point on each side. Colour and bold
    /// are chosen the same way as in TryApplyLetterStyle.
    /// </summary>
    private static TextToken FromLetters(List<Letter> letters, int page)
    {
        double left = letters.Min(l => l.GlyphRectangle.Left);
        double right = letters.Max(l => l.GlyphRectangle.Right);
        double bottom = letters.Min(l => l.GlyphRectangle.Bottom);
        double top = letters.Max(l => l.GlyphRectangle.Top);
        return new TextToken
        {
            Text = string.Concat(letters.Select(l => l.Value)),
            Page = page,
            Bounds = new PdfRect { X = left, Y = bottom, Width = Math.Max(1, right - left), Height = Math.Max(1, top - bottom) },
            ForeArgb = letters.Select(LetterArgb).GroupBy(v => v).OrderByDescending(g => g.Count()).First().Key,
            Bold = letters.Any(IsBoldLetter),
        };
    }

    /// <summary>
    /// The region is cropped from the render, enlarged by zoom, and OCRed on a copy owned by a
    /// background task, because the crop and enlarged bitmaps are disposed on return. If OCR takes
    /// longer than 8 seconds, an empty list is returned while the task runs on and disposes its
    /// copy.
    /// </summary>
    private static List<TextToken> OcrTokens(RenderedPage rendered, PdfRect rect, int page, int zoom = 1)
    {
        try
        {
            using var crop = Crop(rendered, rect);
            if (crop is null)
                return new List<TextToken>();
            using var enlarged = EnlargeForOcr(crop, zoom);
            var source = enlarged ?? crop;

            List<OcrWord> words;
            try
            {
                var owned = new Bitmap(source);
                var task = Task.Run(async () =>
                {
                    try
                    {
                        return await OcrService.RecognizeAsync(owned, default(CancellationToken));
                    }
                    finally
                    {
                        owned.Dispose();
                    }
                });
                if (!task.Wait(TimeSpan.FromSeconds(8)))
                    return new List<TextToken>();
                words = task.Result;
            }
            catch
            {
                return new List<TextToken>();
            }

            // OCR boxes are in pixels of the enlarged bitmap, so they are scaled back by the rect
            // size over the bitmap size. For example, a 100-point-wide rect cropped to 200 pixels
            // and zoomed 4 times gives 800 pixels, so the scale is 0.125.
            double scaleX = rect.Width / Math.Max(1, source.Width);
            double scaleY = rect.Height / Math.Max(1, source.Height);
            return words.Select(w => new TextToken
            {
                Text = w.Text.Trim().Trim('.', ',', ';', '\u00b7'),
                Page = page,
                Bounds = new PdfRect
                {
                    X = rect.X + w.Bounds.X * scaleX,
                    Y = rect.Y + w.Bounds.Y * scaleY,
                    Width = Math.Max(1, w.Bounds.Width * scaleX),
                    Height = Math.Max(1, w.Bounds.Height * scaleY),
                },
            }).ToList();
        }
        catch (Exception ex)
        {
            Log("OCR crop fail: " + ex.Message);
            return new List<TextToken>();
        }
    }

    /// <summary>
    /// Returns null for zoom 1 or less, meaning the crop is used as it is. Nearest-neighbour
    /// scaling keeps glyph edges hard instead of blurring them.
    /// </summary>
    private static Bitmap? EnlargeForOcr(Bitmap crop, int zoom)
    {
        if (zoom <= 1)
            return null;
        var bmp = new Bitmap(Math.Max(8, crop.Width * zoom), Math.Max(8, crop.Height * zoom), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.DrawImage(crop, 0, 0, bmp.Width, bmp.Height);
        return bmp;
    }

    /// <summary>Digit-only OCR inside the footnote column (widened to the right of Dipnot).</summary>
    private List<TextToken> RecoverCidNotes(int pageNumber, PdfRect strip, RenderedPage rendered)
    {
        var page = GetPigPage(pageNumber);
        if (page is null)
            return new List<TextToken>();

        double y0 = strip.Y;
        double y1 = strip.Y + strip.Height - 8;
        double pageW = 595;
        try { pageW = Math.Max(1, page.Width); } catch { }

        var boxes = new List<PdfRect>();
        try
        {
            foreach (var path in page.Paths)
            {
                var br = path.GetBoundingRectangle();
                if (!br.HasValue) continue;
                var b = br.Value;
                double l = b.Left, bottom = b.Bottom, w = b.Width, h = b.Height;
                // Coordinates beyond twice the page width are divided by 10 on every axis before
                // the checks below.
                if (l > pageW * 2)
                {
                    l /= 10; bottom /= 10; w /= 10; h /= 10;
                }
                if (l < strip.X - 2 || l > strip.X + strip.Width) continue;
                if (bottom < y0 + 20 || bottom > y1 - 4) continue;
                if (w < 1.8 || w > 14) continue;
                if (h < 3 || h > 12) continue;
                // Each box is padded by 2.5 points left and right and 2 points below and above, so
                // neighbouring glyphs of one number overlap when unioned.
                boxes.Add(new PdfRect { X = l - 2.5, Y = bottom - 2, Width = w + 5, Height = h + 4 });
            }
        }
        catch
        {
            return new List<TextToken>();
        }

        if (boxes.Count == 0)
            return new List<TextToken>();

        var result = new List<TextToken>();
        foreach (var row in ClusterNoteRows(boxes))
        {
            var area = row[0];
            for (int j = 1; j < row.Count; j++)
                area = area.Union(row[j]);
            area.X -= 2;
            area.Y -= 1;
            area.Width += 4;
            area.Height += 2;

            var ocr = OcrTokens(rendered, area, pageNumber, zoom: 8);
            var digits = ocr
                .Select(t => t.Text.Trim())
                .Where(t => t.Length > 0 && t.All(c => char.IsDigit(c) || c == ',' || c == '.'))
                .ToList();
            if (digits.Count == 0)
                continue;
            string text = digits.Count == 1 ? digits[0] : string.Concat(digits);
            result.Add(new TextToken { Text = text, Page = pageNumber, Bounds = area });
        }

        return result;
    }

    /// <summary>
    /// Boxes are visited from the top down. Each joins the first row whose first box has a centre
    /// within 4 points vertically, and otherwise starts a new row.
    /// </summary>
    private static List<List<PdfRect>> ClusterNoteRows(List<PdfRect> boxes)
    {
        var rows = new List<List<PdfRect>>();
        foreach (var b in boxes.OrderByDescending(b => b.Y + b.Height / 2))
        {
            double cy = b.Y + b.Height / 2;
            var row = rows.FirstOrDefault(r => Math.Abs(r[0].Y + r[0].Height / 2 - cy) <= 4);
            if (row is null)
                rows.Add(new List<PdfRect> { b });
            else
                row.Add(b);
        }
        return rows;
    }

    /// <summary>Keep the footnote column only; drop amounts and prior-year note refs.</summary>
    private static List<TextToken> KeepNoteTokens(List<TextToken> tokens, PdfRect strip, List<TextToken> words)
    {
        // The Select trims each token's Text in place, so the caller's tokens are changed even
        // when a later filter drops them. Kept tokens must look like footnotes, have their centre
        // in the strip, and not overlap existing words.
        return tokens
            .Select(t =>
            {
                t.Text = t.Text.Trim().Trim('.', ',', ';', '\u00b7');
                return t;
            })
            .Where(t => TableDetector.LooksDipnot(t.Text))
            .Where(t =>
            {
                double cx = t.Bounds.X + t.Bounds.Width / 2;
                double cy = t.Bounds.Y + t.Bounds.Height / 2;
                return strip.ContainsPoint(cx, cy);
            })
            .Where(t => !OverlapsAny(t, words))
            .ToList();
    }

    /// <summary>
    /// The PDF rect is mapped to pixels, rounded and cut to the image. A result under 8 pixels on
    /// either side gives null. The returned bitmap is a new 24-bit copy, so disposing it leaves the
    /// render intact.
    /// </summary>
    private static Bitmap? Crop(RenderedPage page, PdfRect pdf)
    {
        var r = System.Drawing.Rectangle.Round(page.PdfToImage(pdf));
        r.Intersect(new System.Drawing.Rectangle(0, 0, page.Image.Width, page.Image.Height));
        if (r.Width < 8 || r.Height < 8)
            return null;
        var bmp = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.DrawImage(page.Image, new System.Drawing.Rectangle(0, 0, r.Width, r.Height), r, System.Drawing.GraphicsUnit.Pixel);
        return bmp;
    }

    /// <summary>
    /// Only filled, non-clipping paths with a bounding box of at least 6 by 5 points that
    /// intersects the bounds are kept. An exception part way keeps the fills found so far.
    /// </summary>
    private static List<PdfFill> ExtractFills(UglyToad.PdfPig.Content.Page page, PdfRect bounds)
    {
        var fills = new List<PdfFill>();
        try
        {
            foreach (PdfPath path in page.Paths)
            {
                if (path.IsClipping || !path.IsFilled)
                    continue;
                var rect = path.GetBoundingRectangle();
                if (!rect.HasValue) continue;
                var r = rect.Value;
                if (r.Width < 6 || r.Height < 5) continue;
                var box = new PdfRect { X = r.Left, Y = r.Bottom, Width = r.Width, Height = r.Height };
                if (!box.Intersects(bounds))
                    continue;
                fills.Add(new PdfFill { Bounds = box, Argb = ToArgb(path.FillColor) });
            }
        }
        catch { }
        return fills;
    }

    /// <summary>
    /// Colour components from 0 to 1 are scaled to 0 to 255, clamped, and made opaque. A null
    /// colour or any failure gives the fixed fallback value.
    /// </summary>
    private static int ToArgb(UglyToad.PdfPig.Graphics.Colors.IColor? color)
    {
        try
        {
            if (color is null)
                return unchecked((int)0xFF222222);
            var c = color.ToRGBValues();
            int r = (int)Math.Clamp(c.r * 255, 0, 255);
            int g = (int)Math.Clamp(c.g * 255, 0, 255);
            int b = (int)Math.Clamp(c.b * 255, 0, 255);
            return System.Drawing.Color.FromArgb(255, r, g, b).ToArgb();
        }
        catch
        {
            return unchecked((int)0xFF222222);
        }
    }

    /// <summary>
    /// For each non-clipping path, rectangles are read through AddRectRules. Straight line commands
    /// at least 8 long count as well, but only when they are within 2 points of horizontal or
    /// vertical, span at least 8 on the other axis, and touch the bounds. A path that adds nothing
    /// in this way gets its overall bounding box tried as a rectangle.
    /// </summary>
    private static List<PdfRule> ExtractRules(PdfPig.Content.Page page, PdfRect bounds)
    {
        var rules = new List<PdfRule>();
        try
        {
            foreach (PdfPath path in page.Paths)
            {
                if (path.IsClipping) continue;
                int added = 0;
                foreach (PdfSubpath sub in path)
                {
                    if (sub.IsDrawnAsRectangle)
                    {
                        var dr = sub.GetDrawnRectangle();
                        if (dr.HasValue) added += AddRectRules(rules, dr.Value, bounds);
                    }

                    foreach (PdfSubpath.IPathCommand cmd in sub.Commands)
                    {
                        if (cmd is not PdfSubpath.Line line || line.Length < 8)
                            continue;
                        double x1 = line.From.X, y1 = line.From.Y;
                        double x2 = line.To.X, y2 = line.To.Y;
                        double dx = Math.Abs(x2 - x1), dy = Math.Abs(y2 - y1);
                        if (dx < 2 && dy < 2) continue;
                        // Zero-thickness lines get a minimal 0.4-point thickness so the
                        // intersection test can still hit them.
                        var lineBox = new PdfRect { X = Math.Min(x1, x2), Y = Math.Min(y1, y2), Width = Math.Max(dx, 0.4), Height = Math.Max(dy, 0.4) };
                        if (!lineBox.Intersects(bounds)) continue;
                        if (!((dx < 2 && dy >= 8) || (dy < 2 && dx >= 8))) continue;
                        rules.Add(new PdfRule { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 });
                        added++;
                    }
                }

                if (added == 0)
                {
                    var bbox = path.GetBoundingRectangle();
                    if (bbox.HasValue)
                        AddRectRules(rules, bbox.Value, bounds);
                }
            }
        }
        catch { }
        return rules;
    }

    /// <summary>
    /// A rectangle touching the bounds becomes one horizontal centre line when at most 3.8 tall and
    /// at least 12 wide, or one vertical centre line when at most 3.8 wide and at least 12 tall. A
    /// box at least 18 by 7 and no larger than 1.15 times the bounds plus 8 adds its four edges.
    /// For bounds of 400 by 200, that limit is 468 by 238.
    /// </summary>
    private static int AddRectRules(List<PdfRule> rules, PdfRectangle r, PdfRect bounds)
    {
        double left = r.Left, right = r.Right, bottom = r.Bottom, top = r.Top;
        double w = r.Width, h = r.Height;
        bool intersects = new PdfRect { X = left, Y = bottom, Width = w, Height = h }.Intersects(bounds);
        if (!intersects) return 0;

        if (h <= 3.8 && w >= 12)
        {
            double y = (bottom + top) / 2;
            rules.Add(new PdfRule { X1 = left, Y1 = y, X2 = right, Y2 = y });
            return 1;
        }
        if (w <= 3.8 && h >= 12)
        {
            double x = (left + right) / 2;
            rules.Add(new PdfRule { X1 = x, Y1 = bottom, X2 = x, Y2 = top });
            return 1;
        }
        if (w >= 18 && h >= 7 && w <= bounds.Width * 1.15 + 8 && h <= bounds.Height * 1.15 + 8)
        {
            rules.Add(new PdfRule { X1 = left, Y1 = bottom, X2 = left, Y2 = top });
            rules.Add(new PdfRule { X1 = right, Y1 = bottom, X2 = right, Y2 = top });
            rules.Add(new PdfRule { X1 = left, Y1 = bottom, X2 = right, Y2 = bottom });
            rules.Add(new PdfRule { X1 = left, Y1 = top, X2 = right, Y2 = top });
            return 4;
        }
        return 0;
    }

    /// <summary>
    /// Only the first three pages at most are checked, and any non-blank PdfPig text counts as
    /// selectable. Open failures report false.
    /// </summary>
    public static bool HasSelectableText(string path)
    {
        try
        {
            using var doc = PdfPig.PdfDocument.Open(path, PigOptions);
            int n = Math.Min(3, doc.NumberOfPages);
            for (int i = 1; i <= n; i++)
            {
                try
                {
                    var t = doc.GetPage(i).Text;
                    if (!string.IsNullOrWhiteSpace(t))
                        return true;
                }
                catch { }
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing file, an exception, or a null result from the renderer all give null, which Render
    /// turns into a drawn fallback page.
    /// </summary>
    private static Bitmap? RenderWithWindowsPdf(string path, int pageNumber, int maxWidth)
    {
        try
        {
            if (!File.Exists(path))
            {
                Log($"PDF bulunamadı: {path}");
                return null;
            }

            var bmp = WindowsPdfRenderer.Render(path, pageNumber, maxWidth, 45000, false);
            if (bmp is not null)
                Log($"Windows PDF ok: p{pageNumber} {bmp.Width}x{bmp.Height}");
            return bmp;
        }
        catch (Exception ex)
        {
            Log("Windows PDF hata: " + ex);
            return null;
        }
    }

    /// <summary>
    /// Five pixels are sampled, at the centre and the four quarter points. The bitmap counts as
    /// mostly black when their average channel value is below 18.
    /// </summary>
    private static bool IsMostlyBlack(Bitmap bmp)
    {
        var samples = new (int x, int y)[]
        {
            (bmp.Width / 2, bmp.Height / 2),
            (bmp.Width / 4, bmp.Height / 4),
            (bmp.Width * 3 / 4, bmp.Height / 4),
            (bmp.Width / 4, bmp.Height * 3 / 4),
            (bmp.Width * 3 / 4, bmp.Height * 3 / 4),
        };
        long sum = 0;
        foreach (var (x, y) in samples)
        {
            var c = bmp.GetPixel(Math.Clamp(x, 0, bmp.Width - 1), Math.Clamp(y, 0, bmp.Height - 1));
            sum += c.R + c.G + c.B;
        }
        double avg = sum / (double)(samples.Length * 3);
        return avg < 18;
    }

    /// <summary>
    /// Thread-static, so quiet mode set by ExtractStyledWords on one thread only affects that
    /// thread.
    /// </summary>
    [ThreadStatic] private static bool _quietLog;

    /// <summary>
    /// Each message is appended to render.log with the time, and a failure to write is ignored. It
    /// is also sent to AppLog, where a message containing one of the four keywords checked below is
    /// logged as an error and flagged as remote.
    /// </summary>
    private static void Log(string message)
    {
        if (_quietLog) return;
        try
        {
            AppPaths.EnsureCreated();
            File.AppendAllText(Path.Combine(AppPaths.LogsRoot, "render.log"),
                DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine);
        }
        catch { }
        bool error = message.Contains("fail", StringComparison.OrdinalIgnoreCase)
                     || message.Contains("hata", StringComparison.OrdinalIgnoreCase)
                     || message.Contains("empty", StringComparison.OrdinalIgnoreCase)
                     || message.Contains("bulunamadı", StringComparison.OrdinalIgnoreCase);
        AppLog.Write("render", error ? "error" : "info", message, remote: error);
    }

    /// <summary>Loads all pages/frames; never stops at the first frame or failed WIC decode only.</summary>
    private static List<Bitmap> LoadImages(string path)
    {
        // When a signature is found past offset 0, the bytes are first decoded whole. Only if that
        // fails are they trimmed from the signature on. The trimmed bytes are then written back
        // over the file on disk, ignoring write errors. GDI+ is tried first and WIC second, and if
        // both fail their messages are combined into one exception.
        var bytes = File.ReadAllBytes(path);
        int offset = FindImageStart(bytes);
        // A file that already decodes as it is keeps its bytes untouched.
        if (offset > 0)
        {
            try { return LoadImagesGdi(bytes); } catch { }
        }
        var payload = offset > 0 ? bytes.AsSpan(offset).ToArray() : bytes;
        if (offset > 0)
        {
            Log("image preamble skipped " + offset + " bytes: " + path);
            try { File.WriteAllBytes(path, payload); } catch { }
        }

        try
        {
            return LoadImagesGdi(payload);
        }
        catch (Exception gdi)
        {
            Log("GDI image fail: " + gdi.Message);
            try
            {
                // WIC decoding runs on a thread-pool thread and is waited on synchronously.
                return System.Threading.Tasks.Task.Run(() => LoadImagesWic(payload)).GetAwaiter().GetResult();
            }
            catch (Exception wic)
            {
                throw new InvalidOperationException(gdi.Message + " / " + wic.Message, wic);
            }
        }
    }

    /// <summary>Scans for real image signatures (real-world DPS files have garbage header bytes).</summary>
    private static int FindImageStart(byte[] bytes)
    {
        // Only the first 64 KiB or so are scanned, and the first offset matching any marked
        // signature wins. No match, or a match at 0, gives 0. Files shorter than 4 bytes make the
        // limit negative, so the loop never runs.
        int limit = Math.Min(bytes.Length - 4, 65536);
        for (int i = 0; i <= limit; i++)
        {
            if (i + 3 < bytes.Length && bytes[i] == 0x89 && bytes[i + 1] == 0x50 && bytes[i + 2] == 0x4E && bytes[i + 3] == 0x47)
                return i; // PNG
            if (i + 2 < bytes.Length && bytes[i] == 0xFF && bytes[i + 1] == 0xD8 && bytes[i + 2] == 0xFF)
                return i; // JPEG
            if (i + 3 < bytes.Length && bytes[i] == 0x47 && bytes[i + 1] == 0x49 && bytes[i + 2] == 0x46 && bytes[i + 3] == 0x38)
                return i; // GIF
            if (i + 3 < bytes.Length && ((bytes[i] == 0x49 && bytes[i + 1] == 0x49 && bytes[i + 2] == 0x2A && bytes[i + 3] == 0x00)
                || (bytes[i] == 0x4D && bytes[i + 1] == 0x4D && bytes[i + 2] == 0x00 && bytes[i + 3] == 0x2A)))
                return i; // TIFF
            if (i + 11 < bytes.Length && bytes[i] == 0x52 && bytes[i + 1] == 0x49 && bytes[i + 2] == 0x46 && bytes[i + 3] == 0x46
                && bytes[i + 8] == 0x57 && bytes[i + 9] == 0x45 && bytes[i + 10] == 0x42 && bytes[i + 11] == 0x50)
                return i; // WEBP
        }
        return 0;
    }

    private static List<Bitmap> LoadImagesGdi(byte[] bytes)
    {
        var list = new List<Bitmap>();
        using var ms = new MemoryStream(bytes, false);
        // Every frame along the first frame dimension is copied out through Clone32, because the
        // stream and image are disposed on return. If a frame cannot be selected, the frame still
        // active is copied again. A failing frame count falls back to 1.
        using var im = Image.FromStream(ms, useEmbeddedColorManagement: true, validateImageData: false);
        var dim = im.FrameDimensionsList.Length > 0
            ? new System.Drawing.Imaging.FrameDimension(im.FrameDimensionsList[0])
            : System.Drawing.Imaging.FrameDimension.Page;
        int count = 1;
        try { count = Math.Max(1, im.GetFrameCount(dim)); }
        catch { count = 1; }

        for (int i = 0; i < count; i++)
        {
            try { im.SelectActiveFrame(dim, i); } catch { }
            list.Add(Clone32(im));
        }

        return list.Count > 0 ? list : new List<Bitmap> { Clone32(im) };
    }

    /// <summary>
    /// Each frame is decoded to premultiplied BGRA, encoded to PNG in memory and read back through
    /// GDI+. It then goes through Clone32, so the returned bitmaps own their pixels.
    /// </summary>
    private static List<Bitmap> LoadImagesWic(byte[] bytes)
    {
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var wstream = System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(bytes);
        stream.WriteAsync(wstream).AsTask().GetAwaiter().GetResult();
        stream.Seek(0);
        var decoder = Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
        var list = new List<Bitmap>();
        int frameCount = Math.Max(1, (int)decoder.FrameCount);
        for (uint i = 0; i < (uint)frameCount; i++)
        {
            var frame = decoder.GetFrameAsync(i).AsTask().GetAwaiter().GetResult();
            using var sw = frame.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied).AsTask().GetAwaiter().GetResult();
            using var mem = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var enc = Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, mem).AsTask().GetAwaiter().GetResult();
            enc.SetSoftwareBitmap(sw);
            enc.FlushAsync().AsTask().GetAwaiter().GetResult();
            mem.Seek(0);
            var data = new byte[mem.Size];
            var reader = new Windows.Storage.Streams.DataReader(mem);
            reader.LoadAsync((uint)mem.Size).AsTask().GetAwaiter().GetResult();
            reader.ReadBytes(data);
            using var msData = new MemoryStream(data, false);
            using var bmp = Image.FromStream(msData);
            list.Add(Clone32(bmp));
        }
        return list;
    }

    /// <summary>
    /// Draws the source onto an opaque white 32-bit canvas, so transparent areas come out white.
    /// The copy has no tie to the source's stream.
    /// </summary>
    private static Bitmap Clone32(Image source)
    {
        var bmp = new Bitmap(Math.Max(1, source.Width), Math.Max(1, source.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.Clear(System.Drawing.Color.White);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(source, 0, 0, bmp.Width, bmp.Height);
        return bmp;
    }

    // Cached page text for token extraction
    private readonly Dictionary<int, List<TextToken>> _wordCache = new();
    /// <summary>
    /// Width in pixels used when rendering pages for whole-page OCR. Analyze replaces it only while
    /// it runs.
    /// </summary>
    private int _ocrRenderWidth = 2000;

    /// <summary>
    /// The target width is clamped to between 200 and 2800 pixels. A narrower source is copied at
    /// its own size. A wider one is shrunk with its aspect ratio kept, so 4000 by 3000 at maxWidth
    /// 1400 becomes 1400 by 1050.
    /// </summary>
    private static Bitmap ScaleImage(Bitmap source, int maxWidth)
    {
        int target = Math.Clamp(maxWidth, 200, 2800);
        if (source.Width <= target)
            return Clone32(source);
        int height = Math.Max(1, (int)Math.Round(source.Height * (target / (double)source.Width)));
        var bmp = new Bitmap(target, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(source, 0, 0, target, height);
        return bmp;
    }

    /// <summary>
    /// The fallback page is 900 pixels wide, with its height following the page ratio within 600 to
    /// 1600. A 595 by 842 point page gives 1273. It shows the file name, the page number and the
    /// page's non-OCR words, read directly without the cache, or a fixed note when there are none.
    /// </summary>
    private Bitmap DrawFallbackPage(int pageNumber, double ptsW, double ptsH)
    {
        int width = 900;
        int height = (int)Math.Clamp(width * (ptsH / Math.Max(1.0, ptsW)), 600, 1600);
        var bmp = new Bitmap(width, height);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.Clear(System.Drawing.Color.White);
        using var font = new System.Drawing.Font("Segoe UI", 10f);
        using var title = new System.Drawing.Font("Segoe UI Semibold", 12f);
        g.DrawString(Path.GetFileName(_path), title, System.Drawing.Brushes.DimGray, 24f, 20f);
        g.DrawString($"Sayfa {pageNumber}", font, System.Drawing.Brushes.Gray, 24f, 48f);
        try
        {
            var text = string.Join(" ", TryExtractWords(pageNumber, allowOcr: false).Select(t => t.Text));
            if (string.IsNullOrWhiteSpace(text))
                text = "Bu sayfa görsel olarak çizilemedi. OCR ile metne çevirebilirsiniz.";
            g.DrawString(text, font, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(24f, 80f, width - 48, height - 110));
        }
        catch
        {
            g.DrawString("Sayfa görüntülenemedi.", font, System.Drawing.Brushes.Black, 24f, 80f);
        }
        return bmp;
    }

    /// <summary>
    /// Clears the cache, disposes and clears the image bitmaps, and disposes the PdfPig document.
    /// It then releases the renderer's hold on the read path, ignoring errors.
    /// </summary>
    public void Dispose()
    {
        _wordCache.Clear();
        if (_images is not null)
        {
            foreach (var image in _images)
                image.Dispose();
            _images.Clear();
        }
        _pig?.Dispose();
        try { WindowsPdfRenderer.Release(_path); } catch { }
    }
}
