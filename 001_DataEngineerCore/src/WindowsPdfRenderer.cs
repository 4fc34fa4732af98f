using System.Drawing;

namespace DataEngineer.Core;

public static class WindowsPdfRenderer
{
    public static bool TryCopySizes(string path, double[] widthsPts, double[] heightsPts) => throw new NotImplementedException();
    public static Bitmap? Render(string path, int page, int maxWidth, int timeoutMs, bool rotateToLandscape) => throw new NotImplementedException();
    public static void Release(string path) => throw new NotImplementedException();
}

public static class WordPdfConverter
{
    public static string EnsurePdf(string wordPath) => throw new NotImplementedException();
}
