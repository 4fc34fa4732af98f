/*
 * Shows one rendered page as a zoomable bitmap inside a scrolling panel, paints snip highlights
 * over it, and lets the user drag out a rectangle that is reported in PDF coordinates. SetPage and
 * Zoom both rebuild the scaled bitmap through ApplyImage. Mouse down, move and up on the inner
 * picture box build a draft rectangle in screen pixels, and mouse-up divides it by the zoom before
 * handing it to the page's ImageToPdf. Highlights and FocusedSnip are read on every paint, so
 * changes to them show only after the picture is repainted.
 */
using System.Drawing;
using System.Windows.Forms;
using DataEngineer.Core;

namespace DataEngineer.UI.Controls;

public sealed class PdfCanvas : Panel
{
    /// <summary>
    /// Holds the scaled bitmap and receives all mouse input, so every draft coordinate is relative
    /// to its top-left corner.
    /// </summary>
    private readonly PictureBox _picture = new();
    private RenderedPage? _page;
    private float _zoom = 1.0f;
    /// <summary>
    /// Non-null only between a qualifying mouse-down and the following mouse-up, in picture-box
    /// pixels at the current zoom.
    /// </summary>
    private Rectangle? _draft;
    private Point _start;

    public PdfCanvas()
    {
        DoubleBuffered = true;
        AutoScroll = true;
        BackColor = Color.FromArgb(232, 234, 237);
        Dock = DockStyle.Fill;
        Padding = new Padding(8);

        _picture.SizeMode = PictureBoxSizeMode.Normal;
        _picture.BackColor = Color.White;
        // Sits inside the 8-pixel padding; ApplyImage adds 16 to the scroll size to keep that
        // margin on both sides.
        _picture.Location = new Point(8, 8);
        _picture.Paint += OnPicturePaint;
        _picture.MouseDown += OnPictureMouseDown;
        _picture.MouseMove += OnPictureMouseMove;
        _picture.MouseUp += OnPictureMouseUp;
        Controls.Add(_picture);
    }

    public SnipMode Mode { get; set; }

    public List<SnipRecord> Highlights { get; } = new();

    /// <summary>
    /// Raised on mouse-up only when the dragged region is wider and taller than 4 image pixels.
    /// </summary>
    public event EventHandler<PdfRect>? RegionSelected;

    public float Zoom
    {
        get => _zoom;
        set
        {
            // Out-of-range values are pinned, so 5 becomes 3.0 and 0.1 becomes 0.4; every set
            // rebuilds the bitmap even if the value is unchanged.
            _zoom = Math.Clamp(value, 0.4f, 3.0f);
            ApplyImage();
        }
    }

    public RenderedPage? CurrentPage => _page;

    public SnipRecord? FocusedSnip { get; set; }

    public void SetPage(RenderedPage? page)
    {
        _page = page;
        ApplyImage();
    }

    private void ApplyImage()
    {
        // With no page the box shrinks to a blank 320x200 placeholder and the scroll area is
        // removed.
        if (_page is null)
        {
            _picture.Image = null;
            _picture.Size = new Size(320, 200);
            AutoScrollMinSize = Size.Empty;
            Invalidate();
            return;
        }

        var src = _page.Image;
        // Math.Max keeps at least one pixel at any zoom; an 800x1000 page at zoom 1.5 gives
        // 1200x1500.
        var w = Math.Max(1, (int)(src.Width * _zoom));
        var h = Math.Max(1, (int)(src.Height * _zoom));
        // Draw onto an opaque 24bpp surface over white before scaling.
        using var opaque = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var gOpaque = Graphics.FromImage(opaque))
        {
            gOpaque.Clear(Color.White);
            gOpaque.DrawImage(src, 0, 0, src.Width, src.Height);
        }

        var scaled = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(scaled))
        {
            g.Clear(Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(opaque, new Rectangle(0, 0, w, h));
        }

        // The previous bitmap is disposed only after the new one is assigned, so the picture box
        // never shows a disposed image.
        var old = _picture.Image;
        _picture.Image = scaled;
        _picture.Size = scaled.Size;
        // For a 1200x1500 bitmap this gives 1216x1516, an 8-pixel margin on each side.
        AutoScrollMinSize = new Size(scaled.Width + 16, scaled.Height + 16);
        old?.Dispose();
        Invalidate(true);
    }

    private void OnPictureMouseDown(object? sender, MouseEventArgs e)
    {
        // A drag starts only in a snip mode, with a page loaded, on the left button.
        if (Mode == SnipMode.None || _page is null || e.Button != MouseButtons.Left)
        {
            return;
        }

        _start = e.Location;
        _draft = new Rectangle(e.Location, Size.Empty);
        // Capture keeps move and up events arriving even when the pointer leaves the picture box.
        _picture.Capture = true;
        _picture.Invalidate();
    }

    private void OnPictureMouseMove(object? sender, MouseEventArgs e)
    {
        // The cursor is set on every move, so a mode change shows on the next pointer movement.
        _picture.Cursor = Mode == SnipMode.None ? Cursors.Default : Cursors.Cross;
        if (_draft is null)
        {
            return;
        }

        // Normalizing lets a drag up or to the left still give a positive size.
        _draft = Normalize(_start, e.Location);
        _picture.Invalidate();
    }

    private void OnPictureMouseUp(object? sender, MouseEventArgs e)
    {
        if (_draft is null || _page is null)
        {
            _draft = null;
            _picture.Capture = false;
            return;
        }

        // At zoom 2 a 10x12 draft becomes 5x6 and is reported; an 8x8 draft becomes 4x4 and is
        // dropped.
        var imageRect = ScreenToImage(_draft.Value);
        if (imageRect.Width > 4 && imageRect.Height > 4)
        {
            RegionSelected?.Invoke(this, _page.ImageToPdf(imageRect));
        }

        _draft = null;
        _picture.Capture = false;
        _picture.Invalidate();
    }

    private void OnPicturePaint(object? sender, PaintEventArgs e)
    {
        if (_page is null)
        {
            return;
        }

        var g = e.Graphics;
        g.Clear(Color.White);

        // Falls back to the unscaled page image, stretched to the box size.
        var img = _picture.Image ?? _page.Image;
        g.DrawImage(img, new Rectangle(0, 0, _picture.Width, _picture.Height));
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Only snips on the current page are drawn; bounds go PDF to image coordinates and are
        // then multiplied by the zoom to match the scaled bitmap.
        foreach (var snip in Highlights.Where(s => s.Page == _page.PageNumber))
        {
            var rect = Scale(_page.PdfToImage(snip.Bounds));
            using var brush = new SolidBrush(FillFor(snip.Kind));
            // The focused snip gets a thicker border.
            using var pen = new Pen(BorderFor(snip.Kind), snip == FocusedSnip ? 2.5f : 1.2f);
            g.FillRectangle(brush, rect);
            g.DrawRectangle(pen, Rectangle.Round(rect));
        }

        if (_draft is { } d)
        {
            DrawDraft(g, d);
        }
    }

    /// <summary>The dashed rubber band of a region being drawn; ContinuousPdfView uses it too.</summary>
    internal static void DrawDraft(Graphics g, Rectangle d)
    {
            using var pen = new Pen(Theme.SelectionDash, 1.4f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            using var brush = new SolidBrush(Color.FromArgb(30, 0, 120, 215));
            g.FillRectangle(brush, d);
            g.DrawRectangle(pen, d);
    }

    private RectangleF Scale(RectangleF r) => new(r.X * _zoom, r.Y * _zoom, r.Width * _zoom, r.Height * _zoom);

    private Rectangle ScreenToImage(Rectangle r)
    {
        if (_page is null || _zoom <= 0)
        {
            return r;
        }

        // Casts truncate, so at zoom 1.5 an X of 100 becomes 66.
        return new Rectangle(
            (int)(r.X / _zoom),
            (int)(r.Y / _zoom),
            (int)(r.Width / _zoom),
            (int)(r.Height / _zoom));
    }

    internal static Rectangle Normalize(Point a, Point b)
    {
        // Points (50,40) and (20,70) give a rectangle at (20,40) of size 30x30.
        return new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    }

    /// <summary>
    /// Kinds without their own entry use the general snip colours, here and in BorderFor.
    /// </summary>
    internal static Color FillFor(SnipKind kind) => kind switch
    {
        SnipKind.Exception => Theme.ExceptionFill,
        SnipKind.Validation => Theme.ValidationFill,
        SnipKind.SumCheck => Theme.SumFill,
        _ => Theme.SnipFill
    };

    internal static Color BorderFor(SnipKind kind) => kind switch
    {
        SnipKind.Exception => Color.FromArgb(198, 40, 40),
        SnipKind.Validation => Color.FromArgb(46, 125, 50),
        SnipKind.SumCheck => Color.FromArgb(239, 108, 0),
        _ => Theme.SnipBorder
    };
}
