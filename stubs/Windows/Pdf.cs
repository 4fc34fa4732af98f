// Stand-in for Windows' own runtime (WinRT): Windows.Storage.StorageFile and Windows.Data.Pdf.
// Page facts come from Debian's poppler-utils (pdfinfo), pages are drawn by its pdftoppm.
using System.Globalization;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Path { get; }

        /// <summary>
        /// Relative paths are accepted here and made full, while Windows' GetFileFromPathAsync
        /// takes only absolute paths.
        /// </summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) => AsyncInfo.Run(() =>
            File.Exists(path) ? new StorageFile(System.IO.Path.GetFullPath(path)) : throw new FileNotFoundException(path));
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Storage;

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }

    public sealed class PdfDocument
    {
        private readonly string path;
        private readonly List<(double Width, double Height, int Rotate)> pages;

        private PdfDocument(string path, List<(double, double, int)> pages) { this.path = path; this.pages = pages; }

        public uint PageCount => (uint)pages.Count;

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file) =>
            AsyncInfo.Run(() => new PdfDocument(file.Path, ReadPages(file.Path)));

        public PdfPage GetPage(uint pageIndex)
        {
            var (w, h, rotate) = pages[(int)pageIndex];
            return new PdfPage(path, pageIndex, w, h, rotate);
        }

        /// <summary>Each page's crop box (points, as stored) and /Rotate, from "pdfinfo -box" over all pages.</summary>
        private static List<(double, double, int)> ReadPages(string path)
        {
            var info = Tools.RunText("pdfinfo", "-f", "1", "-l", int.MaxValue.ToString(CultureInfo.InvariantCulture), "-box", path);
            var boxes = new SortedDictionary<int, (double, double)>();
            var rotations = new Dictionary<int, int>();
            foreach (Match m in Regex.Matches(info, @"^Page\s+(\d+)\s+CropBox:\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)", RegexOptions.Multiline))
            {
                double N(int g) => double.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
                boxes[int.Parse(m.Groups[1].Value)] = (Math.Abs(N(4) - N(2)), Math.Abs(N(5) - N(3)));
            }
            foreach (Match m in Regex.Matches(info, @"^Page\s+(\d+)\s+rot:\s+(-?\d+)", RegexOptions.Multiline))
                rotations[int.Parse(m.Groups[1].Value)] = ((int.Parse(m.Groups[2].Value) % 360) + 360) % 360;
            return boxes.Select(b => (b.Value.Item1, b.Value.Item2, rotations.TryGetValue(b.Key, out var r) ? r : 0)).ToList();
        }
    }

    public sealed class PdfPage : IDisposable
    {
        private readonly string path;
        private readonly bool sideways;

        internal PdfPage(string path, uint index, double widthPts, double heightPts, int rotate)
        {
            this.path = path;
            Index = index;
            sideways = rotate is 90 or 270;
            // Like Windows: the size is the crop box turned by /Rotate, in DIPs (96 per inch).
            Size = sideways
                ? new Size(heightPts * 96 / 72, widthPts * 96 / 72)
                : new Size(widthPts * 96 / 72, heightPts * 96 / 72);
        }

        public uint Index { get; }
        public Size Size { get; }

        /// <summary>Draws the page upright (turned by /Rotate) as a PNG into the stream.</summary>
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) => AsyncInfo.Run(() =>
        {
            int width = (int)(options.DestinationWidth > 0 ? options.DestinationWidth : Math.Round(Size.Width));
            int height = (int)(options.DestinationHeight > 0 ? options.DestinationHeight : Math.Round(Size.Height));
            // pdftoppm's scale-to sizes are those of the page before /Rotate turns it.
            if (sideways) (width, height) = (height, width);
            var page = (Index + 1).ToString(CultureInfo.InvariantCulture);
            var png = Tools.Run("pdftoppm", new[]
            {
                "-f", page, "-l", page, "-png", "-cropbox",
                "-scale-to-x", Math.Max(1, width).ToString(CultureInfo.InvariantCulture),
                "-scale-to-y", Math.Max(1, height).ToString(CultureInfo.InvariantCulture),
                path,
            });
            outputStream.AsStream().Write(png, 0, png.Length);
        });

        /// <summary>
        /// Nothing is held between renders, so disposing does nothing here.
        /// </summary>
        public void Dispose() { }
    }
}
