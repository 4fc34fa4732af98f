// Stand-in for Windows' own runtime (WinRT): Windows.Graphics.Imaging, decoding and encoding
// through System.Drawing (GDI+, libgdiplus under Mono).
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Rgba8 = 30, Bgra8 = 87, Gray8 = 62 }

    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }

    /// <summary>A decoded picture held as a 32-bit GDI+ bitmap.</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(Bitmap bitmap) => Pixels = bitmap;

        internal Bitmap Pixels { get; }

        /// <summary>
        /// Format and alpha are ignored and the copy is always 32-bit ARGB, whereas Windows
        /// converts to the requested pixel format and alpha mode.
        /// </summary>
        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format, BitmapAlphaMode alpha) =>
            new(Copy32(source.Pixels));

        internal static Bitmap Copy32(Image source)
        {
            var bmp = new Bitmap(Math.Max(1, source.Width), Math.Max(1, source.Height), PixelFormat.Format32bppArgb);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            g.DrawImage(source, 0, 0, source.Width, source.Height);
            return bmp;
        }

        public void Dispose() => Pixels.Dispose();
    }

    public sealed class BitmapFrame
    {
        private readonly Image image;
        private readonly int index;

        internal BitmapFrame(Image image, int index) { this.image = image; this.index = index; }

        internal Bitmap Copy()
        {
            lock (image)
            {
                try { image.SelectActiveFrame(FrameDimension.Page, index); } catch { }
                return SoftwareBitmap.Copy32(image);
            }
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync() => GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha) =>
            AsyncInfo.Run(() => new SoftwareBitmap(Copy()));
    }

    public sealed class BitmapDecoder
    {
        private readonly Image image;

        private BitmapDecoder(Image image) => this.image = image;

        public uint FrameCount
        {
            get { try { return (uint)Math.Max(1, image.GetFrameCount(FrameDimension.Page)); } catch { return 1; } }
        }

        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            var copy = new MemoryStream();
            stream.AsStream().CopyTo(copy);
            copy.Position = 0;
            return AsyncInfo.FromResult(new BitmapDecoder(Image.FromStream(copy)));
        }

        public IAsyncOperation<BitmapFrame> GetFrameAsync(uint frameIndex) =>
            AsyncInfo.FromResult(new BitmapFrame(image, (int)frameIndex));

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync() => new BitmapFrame(image, 0).GetSoftwareBitmapAsync();
    }

    public sealed class BitmapEncoder
    {
        public static Guid PngEncoderId { get; } = new("27949969-876a-41d7-9447-568f6a35a4dc");

        private readonly IRandomAccessStream stream;
        private SoftwareBitmap? bitmap;

        private BitmapEncoder(IRandomAccessStream stream) => this.stream = stream;

        /// <summary>
        /// The encoder id is ignored and PNG is always written, unlike Windows, which encodes in
        /// the format the id names.
        /// </summary>
        public static IAsyncOperation<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream) =>
            AsyncInfo.FromResult(new BitmapEncoder(stream));

        public void SetSoftwareBitmap(SoftwareBitmap bitmap) => this.bitmap = bitmap;

        public IAsyncAction FlushAsync()
        {
            bitmap?.Pixels.Save(stream.AsStream(), ImageFormat.Png);
            return AsyncInfo.Done();
        }
    }
}
