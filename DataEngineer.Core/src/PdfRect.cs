/*
 * Holds a rectangle in PDF points with a bottom-left origin and answers overlap, point and
 * bounding-box questions about it.
 */
namespace DataEngineer.Core;

/// <summary>PDF noktası cinsinden dikdörtgen; orijin sol alt (Y alt kenar, Height = üst - alt).</summary>
public sealed class PdfRect
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>
    /// The comparisons are strict, so two rectangles that only share an edge do not intersect.
    /// ContainsPoint, by contrast, counts edge points as inside.
    /// </summary>
    public bool Intersects(PdfRect other) =>
        other is not null
        && X < other.X + other.Width && other.X < X + Width
        && Y < other.Y + other.Height && other.Y < Y + Height;

    public bool ContainsPoint(double x, double y) =>
        x >= X && x <= X + Width && y >= Y && y <= Y + Height;

    /// <summary>İki dikdörtgeni kapsayan yeni sınır kutusu.</summary>
    public PdfRect Union(PdfRect other)
    {
        // A null other gives a copy of this rectangle. Otherwise, for example, (0,0,10,10) with
        // (5,5,10,10) gives X 0, Y 0, Width 15, Height 15.
        if (other is null) return new PdfRect { X = X, Y = Y, Width = Width, Height = Height };
        double left = Math.Min(X, other.X), bottom = Math.Min(Y, other.Y);
        double right = Math.Max(X + Width, other.X + other.Width), top = Math.Max(Y + Height, other.Y + other.Height);
        return new PdfRect { X = left, Y = bottom, Width = right - left, Height = top - bottom };
    }
}
