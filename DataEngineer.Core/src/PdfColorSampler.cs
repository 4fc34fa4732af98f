/*
 * Recovers table cell fill colours from a rendered page raster, then evens out the fills row by
 * row. ApplyFromPage copies the locked pixels to a byte array once. For each cell that has no
 * non-white fill yet, it maps the PDF cell box to image pixels and takes the dominant colour from
 * SampleBackground. Harmonize then either spreads a row's majority fill to every cell or drops
 * dark outlier fills.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DataEngineer.Core;

/// <summary>Render arka plan rengini hucre kutularindan ornekler: tablo dolgu rengini gurultulu raster dan geri kazanir.</summary>
public static class PdfColorSampler
{
    public static void ApplyFromPage(TableGrid table, RenderedPage page)
    {
        if (table.CellBounds.Count == 0 || table.CellStyles.Count == 0) return;
        var bmp = page.Image;
        // The 24-bit layout lets Read index three bytes per pixel, stored blue first.
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            int stride = data.Stride;
            var bytes = new byte[stride * bmp.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            for (int r = 0; r < table.CellBounds.Count && r < table.CellStyles.Count; r++)
            {
                var bounds = table.CellBounds[r];
                var styles = table.CellStyles[r];
                for (int c = 0; c < bounds.Length && c < styles.Length; c++)
                {
                    // Cells that already carry a fill that is not near white are kept as they are.
                    if (styles[c].BackArgb is { } existing && !TableDetector.IsNearWhite(existing))
                        continue;
                    var imgBox = page.PdfToImage(bounds[c]);
                    Color? ink = styles[c].ForeArgb is { } f ? Color.FromArgb(f) : null;
                    var sampled = SampleBackground(bytes, stride, bmp.Width, bmp.Height, imgBox, ink);
                    if (sampled is { } bg)
                    {
                        styles[c].BackArgb = bg.ToArgb();
                        // A dark sampled fill with no text colour, or with near-black text, gets
                        // white text so the text stays readable.
                        if (!TableDetector.IsLightFill(bg.ToArgb()) && (styles[c].ForeArgb is not { } fa || TableDetector.IsNearBlack(fa)))
                            styles[c].ForeArgb = Color.White.ToArgb();
                    }
                }
            }
        }
        finally { bmp.UnlockBits(data); }
        Harmonize(table);
    }

    public static void Harmonize(TableGrid table)
    {
        for (int r = 0; r < table.CellStyles.Count; r++)
        {
            var styles = table.CellStyles[r];
            var argb = styles.Select(s => s.BackArgb).Where(v => v is int).Select(v => v!.Value).ToList();
            if (argb.Count == 0) continue;
            var groups = argb.GroupBy(QuantizeArgb).OrderByDescending(g => g.Count()).ToList();
            var top = groups[0];
            // A row needs at least max(2, 45% of its cells) in the top group; with 10 cells that
            // is 4.5, so 5 matching fills win.
            if (top.Count() < Math.Max(2, styles.Length * 0.45d))
            {
                // Without a majority, only dark fills outside the top group are removed; light
                // fills stay.
                foreach (var s in styles)
                    if (s.BackArgb is { } v && groups[0].Key != QuantizeArgb(v) && !TableDetector.IsLightFill(v))
                        s.BackArgb = null;
            }
            else
            {
                // The winning colour is the first raw value in the top group, and it is also given
                // to cells that had no fill.
                int winner = top.First();
                foreach (var s in styles) s.BackArgb = winner;
            }
        }
    }

    private static Color? SampleBackground(byte[] bytes, int stride, int width, int height, RectangleF box, Color? ink)
    {
        var counts = new Dictionary<int, int>();
        // The box is shrunk by 3 px at the top-left and 4 px at the bottom-right to stay clear of
        // borders. A 100×100 px box spans 93 px and is sampled every 9 px across and 11 px down,
        // which gives 11 by 9 samples.
        int x0 = Math.Clamp((int)box.X + 3, 0, width - 1);
        int y0 = Math.Clamp((int)box.Y + 3, 0, height - 1);
        int x1 = Math.Clamp((int)box.Right - 4, x0, width - 1);
        int y1 = Math.Clamp((int)box.Bottom - 4, y0, height - 1);
        if (x1 - x0 < 4 || y1 - y0 < 3) return null;
        int stepX = Math.Max(1, (x1 - x0) / 10);
        int stepY = Math.Max(1, (y1 - y0) / 8);
        for (int y = y0; y <= y1; y += stepY)
            for (int x = x0; x <= x1; x += stepX)
            {
                var c = Read(bytes, stride, x, y);
                // Pixels within 48 per channel of the text colour, or darker than 0.18 brightness,
                // are skipped so that glyphs and rules do not vote.
                if (ink is { } inkColor && Near(c, inkColor, 48)) continue;
                if (c.GetBrightness() < 0.18f) continue;
                int q = Quantize(c);
                counts[q] = counts.GetValueOrDefault(q) + 1;
            }
        if (counts.Count == 0) return null;
        var top = counts.MaxBy(kv => kv.Value);
        // If the winning colour has fewer than 5 votes, no colour is returned.
        if (top.Value < 5) return null;
        // Quantize drops alpha, so full opacity is put back before the colour is built.
        var color = Color.FromArgb(top.Key | unchecked((int)0xFF000000));
        return TableDetector.IsNearWhite(color.ToArgb()) ? null : color;
    }

    private static Color Read(byte[] bytes, int stride, int x, int y)
    {
        int o = y * stride + x * 3;
        return Color.FromArgb(bytes[o + 2], bytes[o + 1], bytes[o]);
    }

    /// <summary>Kanal basina 5 bit nicemleme: gurultulu pikseller ayni renk kovasinda toplanir.</summary>
    private static int Quantize(Color c) => Color.FromArgb(c.R & 0xF8, c.G & 0xF8, c.B & 0xF8).ToArgb() & 0xFFFFFF;
    private static int QuantizeArgb(int argb) => Quantize(Color.FromArgb(argb));
    private static bool Near(Color a, Color b, int tol) =>
    Math.Abs(a.R - b.R) <= tol && Math.Abs(a.G - b.G) <= tol && Math.Abs(a.B - b.B) <= tol;
}
