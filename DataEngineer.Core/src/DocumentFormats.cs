/*
 * Sorts file paths by lowercased extension into PDF, Word, text and image groups, and builds the
 * search patterns and the open-dialog filter from the same extensions. IsSupported also leaves out
 * OCR sidecar files.
 */
namespace DataEngineer.Core;

public static class DocumentFormats
{
    public static readonly string[] All =
        { ".pdf", ".doc", ".docx", ".txt", ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".tif", ".tiff", ".bmp", ".gif", ".webp" };

    public static readonly string[] Images =
        { ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".tif", ".tiff", ".bmp", ".gif", ".webp" };

    public static bool IsPdf(string path) => Ext(path) == ".pdf";

    public static bool IsWord(string path)
    {
        var e = Ext(path);
        return e is ".doc" or ".docx";
    }

    public static bool IsText(string path) => Ext(path) == ".txt";

    /// <summary>
    /// The extension is lowercased before comparing, so "SCAN.JPG" counts as an image.
    /// </summary>
    public static bool IsImage(string path) => Array.Exists(Images, x => x == Ext(path));

    /// <summary>
    /// An OCR sidecar such as "page.ocr.png" has a listed extension but is still reported as
    /// unsupported.
    /// </summary>
    public static bool IsSupported(string path) => Array.Exists(All, x => x == Ext(path)) && !IsOcrSidecar(path);

    public static bool IsOcrSidecar(string path)
    {
        var name = Path.GetFileName(path ?? "");
        // Any name containing ".ocr." counts as a sidecar, not only names ending in ".ocr.txt".
        return name.EndsWith(".ocr.txt", StringComparison.OrdinalIgnoreCase)
            || name.Contains(".ocr.", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSearchable(string path) => IsPdf(path) || IsWord(path) || IsText(path);

    /// <summary>
    /// The dialog filter alternates labels and patterns separated by "|"; labels come from UiLang.T
    /// in Turkish or English.
    /// </summary>
    public static string OpenFilter => UiLang.T(
        "Belgeler", "Documents")
        + "|*.pdf;*.doc;*.docx;*.txt;*.png;*.jpg;*.jpeg;*.jpe;*.jfif;*.tif;*.tiff;*.bmp;*.gif;*.webp|PDF|*.pdf|Word|*.doc;*.docx|" +
        UiLang.T("Metin", "Text") + "|*.txt|" +
        UiLang.T("Görseller", "Images") + "|*.png;*.jpg;*.jpeg;*.jpe;*.jfif;*.tif;*.tiff;*.bmp;*.gif;*.webp";

    /// <summary>
    /// Yields one "*"-prefixed pattern per entry of All, such as "*.pdf".
    /// </summary>
    public static IEnumerable<string> SearchPatterns() => All.Select(ext => "*" + ext);

    private static string Ext(string path) => Path.GetExtension(path ?? "").ToLowerInvariant();
}
