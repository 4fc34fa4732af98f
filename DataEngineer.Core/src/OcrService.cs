/*
 * Runs the built-in Windows OCR engine over page bitmaps and returns word boxes in the original
 * image's pixel size, with Y measured up from the bottom. An engine is picked afresh on every call
 * through a chain of fallback languages. Prepare shrinks or copies the bitmap to 24-bit, which is
 * then encoded as PNG and decoded into a WinRT software bitmap for the recognizer.
 * MakeSearchableTextAsync renders each PDF page and passes it through RecognizeAsync.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace DataEngineer.Core;

/// <summary>
/// Windows 10+ yerleşik Windows.Media.Ocr motoru. Sistemde kurulu OCR dil paketlerini kullanır.
/// </summary>
public static class OcrService
{
    /// <summary>
    /// Any exception while building an engine, not just a null result, reports false.
    /// </summary>
    public static bool IsAvailable
    {
        get { try { return Engine() is not null; } catch { return false; } }
    }

    /// <summary>
    /// Diller sırayla denenir (kullanıcı dili → tr-TR → en-US → ilk kurulu dil).
    /// </summary>
    private static OcrEngine? Engine()
    {
        var e = OcrEngine.TryCreateFromUserProfileLanguages()
                ?? OcrEngine.TryCreateFromLanguage(new Language("tr-TR"))
                ?? OcrEngine.TryCreateFromLanguage(new Language("en-US"));
        // Reached only when none of the three preferred languages has an installed recognizer; it
        // falls back to the first installed one, or null when there are none.
        if (e is null)
        {
            var available = OcrEngine.AvailableRecognizerLanguages;
            if (available.Count == 0) return null;
            e = OcrEngine.TryCreateFromLanguage(available[0]);
        }
        return e;
    }

    /// <summary>
    /// Sayfa görüntüsünü tanır; kelime kutuları özgün görüntü boyutuna ölçeklenir ve Y ekseni aşağıdan yukarıya çevrilir.
    /// </summary>
    public static async Task<List<OcrWord>> RecognizeAsync(Bitmap page, CancellationToken ct = default)
    {
        var engine = Engine() ?? throw new InvalidOperationException(UiLang.T(
            "Windows OCR bu bilgisayarda yok. Ayarlar → Saat ve dil → Dil’den Türkçe veya İngilizce OCR paketi ekleyin.",
            "Windows OCR is not available. Add a Turkish or English OCR pack in Settings → Time & language → Language."));
        // The prepared copy is always a new bitmap, so it is disposed here.
        using var prepared = Prepare(page);
        using var stream = new InMemoryRandomAccessStream();
        using (var ms = new MemoryStream())
        {
            prepared.Save(ms, ImageFormat.Png);
            ms.Position = 0;
            await stream.WriteAsync(ms.ToArray().AsBuffer());
        }
        // Writing leaves the stream at its end, so it is rewound before the decoder reads it.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var soft = await decoder.GetSoftwareBitmapAsync();
        // Gives the recognizer one fixed pixel format, whatever format the PNG decoded to.
        using var converted = SoftwareBitmap.Convert(soft, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        // The token only cancels this recognition step, not the encoding before it.
        OcrResult result = await engine.RecognizeAsync(converted).AsTask(ct);

        // These ratios map the prepared image back to the original. For example, a 5200×3900 page
        // prepared at 2600×1950 gives sx = sy = 2. A word with r.Y 100 and height 20 then has its
        // bottom at 240 pixels, so Y = 3900 − 240 = 3660, measured up from the bottom.
        double sx = (double)page.Width / prepared.Width, sy = (double)page.Height / prepared.Height;
        var words = new List<OcrWord>();
        foreach (var line in result.Lines)
            foreach (var w in line.Words)
            {
                var r = w.BoundingRect;
                words.Add(new OcrWord
                {
                    Text = w.Text,
                    Bounds = new PdfRect
                    {
                        X = r.X * sx,
                        Y = (page.Height - (r.Y + r.Height) * sy),
                        Width = r.Width * sx,
                        Height = r.Height * sy,
                    },
                });
            }
        return words;
    }

    /// <summary>Taranmış PDF’in tüm sayfalarını OCR ile okuyup metin üretir; sayfalar boş satırla ayrılır, hiç metin çıkmazsa hata verir.</summary>
    public static async Task<string> MakeSearchableTextAsync(string pdfPath, IProgress<string>? progress = null)
    {
        using var pdf = new PdfDocumentService(pdfPath);
        var pages = new List<string>();
        for (int p = 1; p <= pdf.PageCount; p++)
        {
            progress?.Report(UiLang.T($"OCR sayfa {p}/{pdf.PageCount}", $"OCR page {p}/{pdf.PageCount}"));
            using var rendered = pdf.Render(p, 2000);
            var words = await RecognizeAsync(rendered.Image);
            // Words on a page are joined with single spaces, so line breaks inside a page are not
            // kept.
            pages.Add(string.Join(" ", words.Select(w => w.Text)));
        }
        var text = string.Join(Environment.NewLine + Environment.NewLine, pages).Trim();
        if (text.Length == 0) throw new InvalidOperationException(UiLang.T(
            "Sayfada okunacak yazı bulunamadı.", "No readable text was found on the page."));
        return text;
    }

    /// <summary>Çok büyük sayfalar OCR motorunu boğar; üst sınır uzun kenar 2600px. Sınırın altındaysa 24-bit kopyası alınır.</summary>
    private static Bitmap Prepare(Bitmap page)
    {
        int w = page.Width, h = page.Height;
        if (w <= 0 || h <= 0) throw new InvalidOperationException(UiLang.T("Görüntü boş.", "The image is empty."));
        // Pages within 2600 px on both sides keep their size but still get a fresh 24-bit copy, so
        // the caller can always dispose the result.
        if (w <= 2600 && h <= 2600) return Clone24(page);
        // The long side becomes 2600 px and the short side keeps the ratio, so 3000×2000 gives a
        // scale of 0.867 and a size of 2600×1733.
        double scale = 2600.0 / Math.Max(w, h);
        var nw = Math.Max(1, (int)Math.Round(w * scale));
        var nh = Math.Max(1, (int)Math.Round(h * scale));
        var bmp = new Bitmap(nw, nh, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(page, 0, 0, nw, nh);
        return bmp;
    }

    /// <summary>Gri/indexli PNG/JPEG'leri OCR decoder'ın anlayacağı 24-bit sRGB'ye çevir.</summary>
    private static Bitmap Clone24(Bitmap source)
    {
        var bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        g.DrawImage(source, 0, 0, source.Width, source.Height);
        return bmp;
    }
}
