/*
 * Draws a still picture of the app's ribbon above a sample work area for a given LearnArtKind,
 * with the buttons that kind is about drawn in a teal glow. RenderShot creates a bitmap with a
 * dark title strip and a framed panel, then calls Draw inside that panel. Draw can also be used on
 * any Graphics. It picks the glowing buttons and the visible groups from two switches, lays out
 * the ribbon from the static Ribbon table, and paints a scene of pages and sheets below it, chosen
 * by kind. Colors are read from Theme at paint time, so the result follows whatever theme state is
 * set while drawing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using DataEngineer.Core;
using static DataEngineer.Core.UiText;

namespace DataEngineer.UI;

/// <summary>Demo frame: ribbon strip + work area with glow highlights.</summary>
public static class LearnArt
{
    /// <summary>Ribbon groups and their buttons.</summary>
    private static readonly (string id, string[] buttons)[] Ribbon =
    {
        ("grpImport", new[] { "btnImport" }),
        ("grpSnips", new[] { "btnTextSnip", "btnTableSnip", "btnTextTable", "btnImageSnip" }),
        ("grpSum", new[] { "btnSumCheck", "btnFindSums" }),
        ("grpBulk", new[] { "btnMatching", "btnAssignRef", "btnOcr" }),
        ("grpDocs", new[] { "btnViewer" }),
        ("grpInfo", new[] { "btnLearn", "btnAssist" }),
        ("grpSettings", new[] { "btnOrganize", "btnMail" })
    };

    /// <summary>
    /// Returns a new bitmap that the caller owns and must dispose. For an 800×500 shot, the title
    /// bar is 36 high and the framed panel is (18, 48, 764, 434), leaving 18 pixels of margin on
    /// every side. Draw then gets the panel shrunk by 12 on each side: (30, 60, 740, 410).
    /// </summary>
    public static Bitmap RenderShot(LearnArtKind kind, int width, int height)
    {
        // The light palette is forced before any Theme color is read, so every picture looks the
        // same whatever theme the user has chosen; the user's theme is set back before returning.
        var dark = Theme.Dark;
        Theme.SetDark(false);
        var bmp = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // Light grey background; only the margins around the panel stay this color.
        g.Clear(Color.FromArgb(245, 247, 250));
        // thin title bar on top, then ribbon, then workbook
        int titleH = 36;
        var title = new Rectangle(0, 0, width, titleH);
        using (var tb = new SolidBrush(Color.FromArgb(55, 55, 55)))
            g.FillRectangle(tb, title);
        using (var tw = new SolidBrush(Color.White))
        using (var f = new Font("Segoe UI Semibold", 11f))
            g.DrawString("Data Engineer  —  Excel", f, tw, 48, 8);
        // The logo is optional: any exception while getting or drawing it is swallowed, and the
        // frame is drawn without it.
        try { g.DrawImage(Theme.LogoBitmap(28), 10, 4, 28, 28); } catch { }
        // The panel top sits 12 below the title bar and its bottom ends at height − 18.
        var area = new Rectangle(18, titleH + 12, width - 36, height - (titleH + 30));
        using (var back = new SolidBrush(Theme.Surface))
        using (var border = new Pen(Theme.Border))
        {
            g.FillRectangle(back, area);
            g.DrawRectangle(border, area);
        }
        // Inner padding so the ribbon and scene do not touch the panel border.
        area.Inflate(-12, -12);
        Draw(g, area, kind);
        Theme.SetDark(dark);
        return bmp;
    }

    /// <summary>
    /// Paints the ribbon and scene into r using the current Theme as it is; unlike RenderShot, it
    /// does not force the light palette. With r = (30, 60, 740, 410), the ribbon takes Y 60–152 and
    /// the work area starts at 160 with height 470 − 152 − 8 = 310.
    /// </summary>
    public static void Draw(Graphics g, Rectangle r, LearnArtKind kind)
    {
        var hot = HotButtons(kind);
        var focus = FocusGroups(kind);
        int ribbonH = 92;
        // The ribbon shrinks to r's height when r is shorter than 92, and then no work area
        // remains.
        var ribbon = new Rectangle(r.X, r.Y, r.Width, Math.Min(ribbonH, r.Height));
        PaintRibbon(g, ribbon, focus, hot);

        // Clamped at zero so a short r gives an empty rectangle instead of a negative height.
        var work = new Rectangle(r.X, ribbon.Bottom + 8, r.Width, Math.Max(0, r.Bottom - ribbon.Bottom - 8));
        // Work areas 36 pixels high or less show only the ribbon.
        if (work.Height > 36)
            PaintScene(g, work, kind);
    }

    /// <summary>
    /// Buttons to draw with the glow; an id shows up only if it matches an entry in Ribbon.
    /// SourceLink shares the viewer button with Viewer, and Overview and any kind not listed fall
    /// to the learn button.
    /// </summary>
    private static string[] HotButtons(LearnArtKind kind) => kind switch
    {
        LearnArtKind.Import => new[] { "btnImport" },
        LearnArtKind.Viewer => new[] { "btnViewer" },
        LearnArtKind.Text => new[] { "btnTextSnip" },
        LearnArtKind.Table => new[] { "btnTableSnip" },
        LearnArtKind.TextTable => new[] { "btnTextTable" },
        LearnArtKind.Image => new[] { "btnImageSnip" },
        LearnArtKind.Invoice => new[] { "btnMatching" },
        LearnArtKind.Reference => new[] { "btnAssignRef" },
        LearnArtKind.SourceLink => new[] { "btnViewer" },
        LearnArtKind.Ocr => new[] { "btnOcr" },
        LearnArtKind.SumCheck => new[] { "btnSumCheck", "btnFindSums" },
        LearnArtKind.Email => new[] { "btnMail" },
        LearnArtKind.Assist => new[] { "btnAssist" },
        _ => new[] { "btnLearn" }
    };

    /// <summary>
    /// Groups to show in the ribbon. Only these are laid out, so the other groups disappear and a
    /// single focused group starts at the left edge. Overview and unlisted kinds show every group,
    /// which keeps the learn button chosen by HotButtons visible.
    /// </summary>
    private static string[] FocusGroups(LearnArtKind kind) => kind switch
    {
        LearnArtKind.Overview => Ribbon.Select(x => x.id).ToArray(),
        LearnArtKind.Import => new[] { "grpImport" },
        LearnArtKind.Text or LearnArtKind.Table
            or LearnArtKind.TextTable or LearnArtKind.Image
            => new[] { "grpSnips" },
        LearnArtKind.SumCheck => new[] { "grpSum" },
        LearnArtKind.Invoice or LearnArtKind.Reference or LearnArtKind.Ocr => new[] { "grpBulk" },
        LearnArtKind.SourceLink or LearnArtKind.Viewer => new[] { "grpDocs" },
        LearnArtKind.Email => new[] { "grpSettings" },
        LearnArtKind.Assist => new[] { "grpInfo" },
        _ => Ribbon.Select(x => x.id).ToArray()
    };

    private static void PaintRibbon(Graphics g, Rectangle r, string[] groupIds, string[] hot)
    {
        using (var back = new SolidBrush(Theme.Header))
            g.FillRectangle(back, r);
        // Width − 1 and Height − 1 keep the outline inside r, since DrawRectangle covers one pixel
        // past the given size.
        using (var p = new Pen(Theme.Border))
            g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);

        using var brand = new Font("Segoe UI Semibold", 8f);
        using var brush = new SolidBrush(Theme.Teal);
        const string name = "Data Engineer";
        g.DrawString(name, brand, brush, r.X + 8, r.Y + 4);
        // underline for brand
        using (var ul = new Pen(Theme.Teal, 2f))
        {
            // The underline spans the measured brand width and sits at Y + 20, just below the
            // 8-point text.
            float tw = g.MeasureString(name, brand).Width;
            g.DrawLine(ul, r.X + 8, r.Y + 20, r.X + 8 + tw, r.Y + 20);
        }

        // Filters the Ribbon table, so groups keep table order whatever order groupIds lists them
        // in.
        var groups = Ribbon.Where(x => groupIds.Contains(x.id)).ToArray();
        // With no matching group, only the background and brand are drawn.
        if (groups.Length == 0) return;

        // Buttons run left to right in one row starting at Y + 24, below the brand; x carries
        // across groups.
        int x = r.X + 8;
        int top = r.Y + 24;
        int buttonH = 44;
        int sep = 10;
        using var labelF = new Font("Segoe UI", 7f);
        using var btnF = new Font("Segoe UI Semibold", 7.5f);
        using var labelB = new SolidBrush(Theme.Muted);
        using var btnB = new SolidBrush(Theme.Text);
        using var glowB = new SolidBrush(Theme.TealSoft);
        using var glowPen = new Pen(Theme.Teal, 1.6f);
        using var btnPen = new Pen(Theme.Border);

        foreach (var (groupId, buttons) in groups)
        {
            int gStart = x;
            foreach (var id in buttons)
            {
                string text = RibbonLabel(id);
                // Width is the measured label plus 8 pixels of padding on each side, with a
                // minimum of 56: a 70-pixel label gives 86, and a 30-pixel label gives 56.
                int bw = Math.Max(56, (int)g.MeasureString(text, btnF).Width + 16);
                // A button that would cross the right margin ends this group's row. Later groups
                // are still tried and still get their label and separator.
                if (x + bw > r.Right - 8) break;
                var cell = new Rectangle(x, top, bw, buttonH);
                bool isHot = hot.Contains(id);
                if (isHot)
                    g.FillRectangle(glowB, cell);
                g.DrawRectangle(isHot ? glowPen : btnPen, cell);
                // The icon box is 16×16, centered horizontally and 4 below the cell top; the label
                // sits at the cell bottom with 3 pixels spare.
                Glyph(g, new Rectangle(cell.X + (cell.Width - 16) / 2, cell.Y + 4, 16, 16), id, isHot);
                var tw = g.MeasureString(text, btnF);
                // Hot buttons get teal text through the brand brush.
                g.DrawString(text, btnF, isHot ? brush : btnB,
                    cell.X + (cell.Width - tw.Width) / 2,
                    cell.Bottom - tw.Height - 3);
                // A 4-pixel gap follows every button, including the last one in a group.
                x += bw + 4;
            }
            string lbl = RibbonLabel(groupId);
            var lw = g.MeasureString(lbl, labelF);
            // Centers the group label under its buttons, using x − gStart minus the trailing
            // 4-pixel gap. Two 56-wide buttons from gStart 8 end at x = 128, a span of 116, so a
            // 40-wide label starts at 8 + 38 = 46. A label wider than its span starts at gStart.
            g.DrawString(lbl, labelF, labelB,
                gStart + Math.Max(0, (x - gStart - 4 - lw.Width) / 2f),
                r.Bottom - 14);
            // The separator sits in the middle of the 10-pixel gap, at x − 5. It is left out when
            // the next group would start within 12 pixels of the right edge.
            x += sep;
            if (x < r.Right - 12)
                using (var sp = new Pen(Theme.Border))
                    g.DrawLine(sp, x - sep / 2, top + 4, x - sep / 2, r.Bottom - 16);
        }
    }

    /// <summary>
    /// Draws a small line icon for a ribbon button inside the 16×16 box r, teal when hot and in the
    /// icon color otherwise. Matching and reference share one icon, and the two sum buttons share
    /// another; ids not listed get a filled dot.
    /// </summary>
    private static void Glyph(Graphics g, Rectangle r, string id, bool hot)
    {
        using var p = new Pen(hot ? Theme.Teal : Theme.Icon, 1.5f);
        using var b = new SolidBrush(hot ? Theme.Teal : Theme.Icon);
        switch (id)
        {
            case "btnImport":
                g.DrawRectangle(p, r.X + 2, r.Y, 10, 14);
                g.DrawLine(p, r.X + 7, r.Y + 4, r.X + 7, r.Y + 14);
                g.DrawLine(p, r.X + 4, r.Y + 11, r.X + 7, r.Y + 14);
                g.DrawLine(p, r.X + 10, r.Y + 11, r.X + 7, r.Y + 14);
                break;
            case "btnTextSnip":
                g.DrawLine(p, r.X + 3, r.Y + 2, r.X + 13, r.Y + 2);
                g.DrawLine(p, r.X + 8, r.Y + 2, r.X + 8, r.Y + 14);
                break;
            case "btnTableSnip":
                g.DrawRectangle(p, r.X + 1, r.Y + 1, 14, 12);
                g.DrawLine(p, r.X + 8, r.Y + 1, r.X + 8, r.Y + 13);
                g.DrawLine(p, r.X + 1, r.Y + 7, r.X + 15, r.Y + 7);
                break;
            case "btnTextTable":
                g.DrawLine(p, r.X + 2, r.Y + 3, r.X + 7, r.Y + 3);
                g.DrawLine(p, r.X + 9, r.Y + 3, r.X + 14, r.Y + 3);
                g.DrawLine(p, r.X + 2, r.Y + 8, r.X + 7, r.Y + 8);
                g.DrawLine(p, r.X + 9, r.Y + 8, r.X + 14, r.Y + 8);
                break;
            case "btnImageSnip":
                g.DrawRectangle(p, r.X + 1, r.Y + 2, 14, 12);
                g.DrawEllipse(p, r.X + 3, r.Y + 4, 4, 4);
                break;
            case "btnMatching":
            case "btnAssignRef":
                g.DrawEllipse(p, r.X + 1, r.Y + 4, 6, 6);
                g.DrawEllipse(p, r.X + 9, r.Y + 4, 6, 6);
                g.DrawLine(p, r.X + 6, r.Y + 7, r.X + 10, r.Y + 7);
                break;
            case "btnOcr":
                g.DrawRectangle(p, r.X + 1, r.Y + 1, 14, 14);
                // Letters are filled with the brush, while outlines use the pen.
                using (var f6 = new Font("Segoe UI", 6f, FontStyle.Bold))
                    g.DrawString("A", f6, b, r.X + 3, r.Y + 2);
                break;
            case "btnViewer":
                g.DrawEllipse(p, r.X + 1, r.Y + 4, 14, 8);
                g.FillEllipse(b, r.X + 6, r.Y + 6, 4, 4);
                break;
            case "btnLearn":
                g.DrawEllipse(p, r.X + 2, r.Y + 1, 12, 10);
                g.DrawLine(p, r.X + 5, r.Y + 12, r.X + 5, r.Y + 15);
                break;
            case "btnAssist":
                // Eight points alternate between tips and inner corners around the center (8, 8),
                // forming a four-pointed star.
                var star = new[] { new Point(r.X + 8, r.Y + 1), new Point(r.X + 10, r.Y + 6),
                    new Point(r.X + 15, r.Y + 8), new Point(r.X + 10, r.Y + 10),
                    new Point(r.X + 8, r.Y + 15), new Point(r.X + 6, r.Y + 10),
                    new Point(r.X + 1, r.Y + 8), new Point(r.X + 6, r.Y + 6) };
                g.FillPolygon(b, star);
                break;
            case "btnSumCheck":
            case "btnFindSums":
                using (var fs = new Font("Segoe UI", 8f, FontStyle.Bold))
                    g.DrawString("Σ", fs, b, r.X + 2, r.Y);
                break;
            case "btnMail":
                g.DrawRectangle(p, r.X + 1, r.Y + 3, 14, 10);
                g.DrawLines(p, new[] { new Point(r.X + 1, r.Y + 3), new Point(r.X + 8, r.Y + 9), new Point(r.X + 15, r.Y + 3) });
                break;
            case "btnOrganize":
                g.DrawRectangle(p, r.X + 2, r.Y + 4, 12, 10);
                g.DrawRectangle(p, r.X + 4, r.Y + 1, 6, 4);
                break;
            default:
                g.FillEllipse(b, r.X + 4, r.Y + 4, 8, 8);
                break;
        }
    }

    /// <summary>
    /// Chooses the work-area mock-up by kind. The snip kinds get a page with a highlight, Invoice
    /// gets a sheet and page pair with the same label, and SourceLink gets a colored block beside a
    /// page. Every other kind shares the sheet-beside-page layout.
    /// </summary>
    private static void PaintScene(Graphics g, Rectangle r, LearnArtKind kind)
    {
        switch (kind)
        {
            case LearnArtKind.Text:
                Page(g, r);
                // The band starts a fifth of the width in and a third of the height down, spans
                // half the width and is 22 tall. For a 740×310 area that means X + 148, Y + 103,
                // and 370 wide.
                var band = new Rectangle(r.X + r.Width / 5, r.Y + r.Height / 3, r.Width / 2, 22);
                using (var sb = new SolidBrush(Theme.SnipFill))
                using (var sp = new Pen(Theme.SnipBorder, 2f))
                {
                    g.FillRectangle(sb, band);
                    g.DrawRectangle(sp, band);
                }
                break;
            case LearnArtKind.Table:
            case LearnArtKind.TextTable:
                Page(g, r);
                // The grid is inset 16 left and right and 6 top and bottom, then split into three
                // columns and two rows by the lines below.
                var grid = new Rectangle(r.X + 16, r.Y + 6, r.Width - 32, r.Height - 12);
                using (var gf = new SolidBrush(Theme.SnipFill))
                using (var gp = new Pen(Theme.Teal, 1.4f))
                {
                    g.FillRectangle(gf, grid);
                    g.DrawRectangle(gp, grid);
                    g.DrawLine(gp, grid.X + grid.Width / 3, grid.Y, grid.X + grid.Width / 3, grid.Bottom);
                    g.DrawLine(gp, grid.X + 2 * grid.Width / 3, grid.Y, grid.X + 2 * grid.Width / 3, grid.Bottom);
                    g.DrawLine(gp, grid.X, grid.Y + grid.Height / 2, grid.Right, grid.Y + grid.Height / 2);
                }
                break;
            case LearnArtKind.Image:
                Page(g, r);
                using (var frame = new SolidBrush(Theme.TealSoft))
                using (var fp = new Pen(Theme.Teal, 2f))
                    g.DrawRectangle(fp, r.X + r.Width / 4, r.Y + 6, r.Width / 3, r.Height - 12);
                break;
            case LearnArtKind.Invoice:
                // Sheet and page each take 42% of the width at opposite ends, leaving 16% between
                // them. A width of 740 gives 310-wide panels starting at X and X + 430.
                Sheet(g, new Rectangle(r.X, r.Y, (int)(r.Width * 0.42), r.Height));
                Page(g, new Rectangle(r.Right - (int)(r.Width * 0.42), r.Y, (int)(r.Width * 0.42), r.Height));
                using (var mf = new Font("Segoe UI Semibold", 8f))
                using (var tb = new SolidBrush(Theme.Teal))
                {
                    g.DrawString("INV-1042", mf, tb, r.X + 8, r.Y + 8);
                    g.DrawString("INV-1042", mf, tb, r.Right - (int)(r.Width * 0.42) + 8, r.Y + 8);
                }
                break;
            case LearnArtKind.SourceLink:
                // Alpha 120 lets the work background show through the blue block.
                using (var pdf = new SolidBrush(Color.FromArgb(120, 25, 118, 210)))
                    g.FillRectangle(pdf, r.X + 8, r.Y + r.Height / 2 - 10, 64, 22);
                // The page starts 120 pixels in from the left and stops 8 short of the right edge.
                Page(g, new Rectangle(r.X + 120, r.Y, r.Width - 128, r.Height));
                break;
            default:
                // The sheet takes the left 48% and the page the 44% starting at 56%, leaving an 8%
                // gap. A width of 500 gives a 240-wide sheet and a 220-wide page at X + 280.
                Sheet(g, new Rectangle(r.X, r.Y, (int)(r.Width * 0.48), r.Height));
                Page(g, new Rectangle(r.X + (int)(r.Width * 0.56), r.Y, (int)(r.Width * 0.44), r.Height));
                break;
        }
    }

    /// <summary>
    /// Sheet panel: a page-colored rectangle with three faint teal row lines at its quarter
    /// heights.
    /// </summary>
    private static void Sheet(Graphics g, Rectangle r)
    {
        using (var b = new SolidBrush(Theme.Page))
        using (var p = new Pen(Theme.Border))
        {
            g.FillRectangle(b, r);
            g.DrawRectangle(p, r);
            // Alpha 40 keeps the row lines faint; integer math places them at a quarter, half and
            // three quarters of the height, rounded down.
            using (var lp = new Pen(Color.FromArgb(40, Theme.Teal)))
                for (int i = 1; i < 4; i++)
                    g.DrawLine(lp, r.X, r.Y + i * r.Height / 4, r.Right, r.Y + i * r.Height / 4);
        }
    }

    /// <summary>
    /// Plain page panel with a page-color fill and a border, and no inner marks.
    /// </summary>
    private static void Page(Graphics g, Rectangle r)
    {
        using (var b = new SolidBrush(Theme.Page))
        using (var p = new Pen(Theme.Border))
        {
            g.FillRectangle(b, r);
            g.DrawRectangle(p, r);
        }
    }
}
