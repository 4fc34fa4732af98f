/*
 * Shows a page decoded from PNG bytes as a WPF Image inside a ScrollViewer, hosted in a WinForms
 * user control, at a clamped zoom. SetPng decodes and freezes the bitmap, then ApplyZoom sizes the
 * image from its pixel dimensions times the zoom; setting Zoom reapplies that sizing to the
 * current image.
 */
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DataEngineer.UI.Controls;

public sealed class WpfPageView : System.Windows.Forms.UserControl
{
    private readonly ElementHost _host = new() { Dock = System.Windows.Forms.DockStyle.Fill };
    private readonly ScrollViewer _scroll = new();
    private readonly System.Windows.Controls.Image _image = new();
    private double _zoom = 1.0;

    public WpfPageView()
    {
        BackColor = System.Drawing.Color.FromArgb(232, 234, 237);
        _image.Stretch = System.Windows.Media.Stretch.Uniform;
        _image.SnapsToDevicePixels = true;
        _scroll.Content = _image;
        _scroll.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
        _scroll.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
        _scroll.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 239, 241));
        _scroll.Padding = new System.Windows.Thickness(8);
        _host.Child = _scroll;
        _host.BackColor = System.Drawing.Color.FromArgb(232, 234, 237);
        Controls.Add(_host);
    }

    public double Zoom
    {
        get => _zoom;
        set
        {
            // Same 0.4 to 3.0 range as PdfCanvas.
            _zoom = Math.Clamp(value, 0.4, 3.0);
            ApplyZoom();
        }
    }

    public void SetPng(byte[] pngBytes)
    {
        // An empty array is ignored and the previous image stays.
        if (pngBytes.Length == 0)
        {
            return;
        }

        var bmp = new BitmapImage();
        using var ms = new MemoryStream(pngBytes, false);
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns; Freeze then makes the bitmap unmodifiable.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        _image.Source = bmp;
        ApplyZoom();
    }

    public void Clear()
    {
        // Width and Height from the last image are left in place.
        _image.Source = null;
    }

    private void ApplyZoom()
    {
        // With no image the zoom is only stored and takes effect on the next SetPng.
        if (_image.Source is not BitmapSource src)
        {
            return;
        }

        // Pixel counts are used as layout units, so a 600-pixel-wide page at zoom 1.5 is 900 units
        // wide whatever the image's DPI; Fill stretches it to exactly that size.
        _image.Width = src.PixelWidth * _zoom;
        _image.Height = src.PixelHeight * _zoom;
        _image.Stretch = System.Windows.Media.Stretch.Fill;
    }
}
