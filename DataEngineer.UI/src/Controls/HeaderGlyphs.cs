using System.Drawing.Drawing2D;

namespace DataEngineer.UI.Controls;

/// <summary>
/// Toolbar glyphs drawn in code, 16×16 in the theme's icon colour. Each call returns a new image
/// that the caller owns (StyleGlyph disposes the one it replaces), so a theme flip just asks again.
/// </summary>
internal static class HeaderGlyphs
{
    private const int Size = 16;

    public static Image Chevron() => Draw((g, p) => g.DrawLines(p, new[] { new PointF(4, 6), new PointF(8, 10), new PointF(12, 6) }));

    public static Image Close() => Draw((g, p) =>
    {
        g.DrawLine(p, 4, 4, 12, 12);
        g.DrawLine(p, 12, 4, 4, 12);
    });

    /// <summary>Two stacked chevrons pointing up (collapse) or down (expand).</summary>
    public static Image CollapseAll() => Draw((g, p) =>
    {
        g.DrawLines(p, new[] { new PointF(4, 8), new PointF(8, 4), new PointF(12, 8) });
        g.DrawLines(p, new[] { new PointF(4, 12), new PointF(8, 8), new PointF(12, 12) });
    });

    public static Image ExpandAll() => Draw((g, p) =>
    {
        g.DrawLines(p, new[] { new PointF(4, 4), new PointF(8, 8), new PointF(12, 4) });
        g.DrawLines(p, new[] { new PointF(4, 8), new PointF(8, 12), new PointF(12, 8) });
    });

    /// <summary>Two overlapping sheets: the documents pane.</summary>
    public static Image Files() => Draw((g, p) =>
    {
        g.DrawRectangle(p, 5, 2, 8, 10);
        using var fill = new SolidBrush(Theme.Bar);
        g.FillRectangle(fill, 2, 5, 8, 10);
        g.DrawRectangle(p, 2, 5, 8, 10);
    });

    public static Image RotateLeft() => Rotate(clockwise: false);

    public static Image RotateRight() => Rotate(clockwise: true);

    public static Image Search() => Magnifier(null);

    public static Image ZoomIn() => Magnifier('+');

    public static Image ZoomOut() => Magnifier('-');

    /// <summary>A circle open at the top, with a downward arrow head at the end the arc turns to.</summary>
    private static Image Rotate(bool clockwise) => Draw((g, p) =>
    {
        if (clockwise)
        {
            g.DrawArc(p, 3, 3, 10, 10, 30, 300);
            g.DrawLines(p, new[] { new PointF(10.3f, 4.5f), new PointF(12.3f, 6.8f), new PointF(14.3f, 4.5f) });
        }
        else
        {
            g.DrawArc(p, 3, 3, 10, 10, 150, -300);
            g.DrawLines(p, new[] { new PointF(1.7f, 4.5f), new PointF(3.7f, 6.8f), new PointF(5.7f, 4.5f) });
        }
    });

    private static Image Magnifier(char? sign) => Draw((g, p) =>
    {
        g.DrawEllipse(p, 2, 2, 9, 9);
        g.DrawLine(p, 10, 10, 14, 14);
        if (sign is null) return;
        g.DrawLine(p, 4.5f, 6.5f, 8.5f, 6.5f);
        if (sign == '+') g.DrawLine(p, 6.5f, 4.5f, 6.5f, 8.5f);
    });

    private static Image Draw(Action<Graphics, Pen> paint) => Canvas(g =>
    {
        using var pen = new Pen(Theme.Icon, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        paint(g, pen);
    });

    /// <summary>A transparent, anti-aliased 16 by 16 icon painted by the action.</summary>
    internal static Image Canvas(Action<Graphics> paint)
    {
        var bmp = new Bitmap(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        paint(g);
        return bmp;
    }
}
