// Stand-in for Windows' own runtime (WinRT): Windows.Media.Ocr. Declarations only for now;
// recognition is written in the issue "Document pages".
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        public static IReadOnlyList<Language> AvailableRecognizerLanguages => throw new NotImplementedException();
        public static OcrEngine? TryCreateFromUserProfileLanguages() => throw new NotImplementedException();
        public static OcrEngine? TryCreateFromLanguage(Language language) => throw new NotImplementedException();
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => throw new NotImplementedException();
    }

    public sealed class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; internal set; } = new List<OcrLine>();
    }

    public sealed class OcrLine
    {
        public IReadOnlyList<OcrWord> Words { get; internal set; } = new List<OcrWord>();
    }

    public sealed class OcrWord
    {
        public string Text { get; internal set; } = "";
        public Rect BoundingRect { get; internal set; }
    }
}
