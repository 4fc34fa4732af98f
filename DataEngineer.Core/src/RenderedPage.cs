/*
 * Pairs a page bitmap with the page size in PDF points and converts between image pixels, whose Y
 * grows downward, and PDF coordinates, whose Y grows upward. It owns the bitmap and disposes it.
 */
using System.Drawing;

namespace DataEngineer.Core;

/// <summary>Render edilmiş bir sayfa: görüntü + o sayfanın PDF koordinat boyutu.</summary>
public sealed class RenderedPage : IDisposable
{
    public Bitmap Image { get; }
    public double PageWidthPts { get; }
    public double PageHeightPts { get; }
    /// <summary>1 tabanlı sayfa numarası.</summary>
    public int PageNumber { get; }

    public RenderedPage(Bitmap image, double pageWidthPts, double pageHeightPts, int pageNumber)
    {
        Image = image;
        PageWidthPts = pageWidthPts;
        PageHeightPts = pageHeightPts;
        PageNumber = pageNumber;
    }

    /// <summary>Görüntüdeki bir noktayı PDF koordinatına çevirir (Y eksenini çevirir).</summary>
    public PointF ImageToPdf(Point imagePoint)
    {
        double x = imagePoint.X / (double)Image.Width * PageWidthPts;
        // Y is flipped: pixel y 250 of a 1000 px high image on a 792 pt page gives (1 − 0.25) ×
        // 792 = 594.
        double y = (1 - imagePoint.Y / (double)Image.Height) * PageHeightPts;
        return new PointF((float)x, (float)y);
    }

    /// <summary>Görüntüdeki bir dikdörtgeni PDF koordinatına çevirir.</summary>
    public PdfRect ImageToPdf(Rectangle imageRect)
    {
        var a = ImageToPdf(new Point(imageRect.Left, imageRect.Top));
        var b = ImageToPdf(new Point(imageRect.Right, imageRect.Bottom));
        // The flip swaps which corner is lower, so the minimum on each axis is taken.
        float x = Math.Min(a.X, b.X);
        float y = Math.Min(a.Y, b.Y);
        return new PdfRect { X = x, Y = y, Width = Math.Abs(a.X - b.X), Height = Math.Abs(a.Y - b.Y) };
    }

    public RectangleF PdfToImage(PdfRect pdf)
    {
        float x = (float)(pdf.X / PageWidthPts * Image.Width);
        // The top of the box in the image comes from the PDF top edge, Y + Height.
        float y = (float)((1 - (pdf.Y + pdf.Height) / PageHeightPts) * Image.Height);
        float w = (float)(pdf.Width / PageWidthPts * Image.Width);
        float h = (float)(pdf.Height / PageHeightPts * Image.Height);
        // Width and height are at least 1 px, so tiny boxes stay non-empty.
        return new RectangleF(x, y, Math.Max(1, w), Math.Max(1, h));
    }

    public void Dispose() => Image.Dispose();
}
