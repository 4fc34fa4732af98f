// Stand-in for Windows' own runtime (WinRT): Windows.Media.Ocr. Recognition is handed to the
// tesseract program (Debian's tesseract-ocr with its tur and eng data), read back as TSV so each
// word keeps its box.
using System.Globalization;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        // Tesseract's language codes, joined with '+' (e.g. "tur+eng").
        private readonly string languages;

        private OcrEngine(string languages) => this.languages = languages;

        public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
            Installed().Select(code => new Language(TagOf(code))).ToList();

        /// <summary>The languages of the user's locale settings (LANGUAGE, then the UI and regional cultures) that have data installed.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            var tags = (Environment.GetEnvironmentVariable("LANGUAGE") ?? "")
                .Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Split('.')[0].Replace('_', '-'))
                .Concat(new[] { CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentCulture.Name });
            var installed = Installed();
            var codes = tags.Select(CodeOf).Where(installed.Contains).Distinct().ToList();
            return codes.Count == 0 ? null : new OcrEngine(string.Join("+", codes));
        }

        public static OcrEngine? TryCreateFromLanguage(Language language)
        {
            var code = CodeOf(language.LanguageTag);
            return Installed().Contains(code) ? new OcrEngine(code) : null;
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => AsyncInfo.Run(() => Recognize(bitmap));

        private OcrResult Recognize(SoftwareBitmap bitmap)
        {
            var png = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                bitmap.Pixels.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                var tsv = Tools.RunText("tesseract", png, "stdout", "-l", languages, "tsv");
                return ParseTsv(tsv);
            }
            finally
            {
                try { File.Delete(png); } catch { }
            }
        }

        /// <summary>
        /// TSV columns: level page block par line word left top width height conf text. Level 5
        /// rows are words; words with the same block, paragraph and line numbers form one line.
        /// </summary>
        private static OcrResult ParseTsv(string tsv)
        {
            var lines = new List<OcrLine>();
            var wordsByLine = new Dictionary<string, List<OcrWord>>();
            foreach (var row in tsv.Split('\n'))
            {
                var c = row.TrimEnd('\r').Split('\t');
                if (c.Length < 12 || c[0] != "5" || string.IsNullOrWhiteSpace(c[11])) continue;
                var key = c[2] + "/" + c[3] + "/" + c[4];
                if (!wordsByLine.TryGetValue(key, out var words))
                {
                    wordsByLine[key] = words = new List<OcrWord>();
                    lines.Add(new OcrLine { Words = words });
                }
                words.Add(new OcrWord
                {
                    Text = c[11].Trim(),
                    BoundingRect = new Rect(Num(c[6]), Num(c[7]), Num(c[8]), Num(c[9])),
                });
            }
            return new OcrResult { Lines = lines };
        }

        private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Installed recognizer data; "osd" (orientation detection) reads no text.</summary>
        private static List<string> Installed()
        {
            try
            {
                // The first line is the heading "List of available languages in ...".
                return Tools.RunText("tesseract", "--list-langs")
                    .Split('\n').Skip(1).Select(l => l.Trim())
                    .Where(l => l.Length > 0 && l != "osd").ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        // BCP-47 tag to tesseract code: tesseract names its data after ISO 639-2 ("tr-TR" -> "tur").
        private static string CodeOf(string tag)
        {
            try { return CultureInfo.GetCultureInfo(tag).ThreeLetterISOLanguageName; }
            catch { return tag; }
        }

        private static string TagOf(string code) =>
            CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .FirstOrDefault(c => c.Name.Length > 0 && c.ThreeLetterISOLanguageName == code)?.Name ?? code;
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
