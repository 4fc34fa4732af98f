using DataEngineer.Core;

namespace DataEngineer.UI.Controls;

/// <summary>
/// The documents tree's icons, drawn in code: index 0 is the folder, then one page icon per file
/// kind, told apart by the colour of its band.
/// </summary>
internal static class FileTypeIcons
{
    private const int Folder = 0, Pdf = 1, Word = 2, Picture = 3, Text = 4, Other = 5;

    public static ImageList Shared { get; } = new() { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };

    static FileTypeIcons() => ApplyTheme();

    /// <summary>Redraws every icon in the current scheme; the list instance stays the same.</summary>
    public static void ApplyTheme()
    {
        Shared.Images.Clear();
        Shared.Images.Add(DrawFolder());
        Shared.Images.Add(DrawPage(Color.FromArgb(211, 47, 47)));
        Shared.Images.Add(DrawPage(Color.FromArgb(25, 118, 210)));
        Shared.Images.Add(DrawPage(Color.FromArgb(56, 142, 60)));
        Shared.Images.Add(DrawPage(Theme.Muted));
        Shared.Images.Add(DrawPage(Theme.Border));
    }

    public static int ForFile(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return Other;
        if (DocumentFormats.IsPdf(fileName)) return Pdf;
        if (DocumentFormats.IsWord(fileName)) return Word;
        if (DocumentFormats.IsImage(fileName)) return Picture;
        if (DocumentFormats.IsText(fileName)) return Text;
        return Other;
    }

    private static Image DrawFolder() => HeaderGlyphs.Canvas(g =>
    {
        using var fill = new SolidBrush(Theme.Teal);
        g.FillRectangle(fill, 1, 3, 6, 3);
        g.FillRectangle(fill, 1, 5, 14, 9);
    });

    /// <summary>A white sheet with a dog-ear and a coloured band across its lower half.</summary>
    private static Image DrawPage(Color band) => HeaderGlyphs.Canvas(g =>
    {
        using var paper = new SolidBrush(Theme.Page);
        using var edge = new Pen(Theme.Icon);
        using var mark = new SolidBrush(band);
        var outline = new[] { new Point(3, 1), new Point(10, 1), new Point(13, 4), new Point(13, 14), new Point(3, 14) };
        g.FillPolygon(paper, outline);
        g.FillRectangle(mark, 2, 8, 10, 4);
        g.DrawPolygon(edge, outline);
        g.DrawLines(edge, new[] { new Point(10, 1), new Point(10, 4), new Point(13, 4) });
    });
}
