/*
 * Pairs two key/value lists by a loosened key and labels each pair as matched, different or
 * one-sided, with a numeric difference when both values parse as amounts. Alongside it, a one-page
 * sample invoice PDF is assembled byte by byte, service options are held in static properties
 * filled by Apply, and settings are read lazily from JSON, with older AI fields cleared on that
 * first read.
 */
namespace DataEngineer.Core;

public static class ReconciliationEngine
{
    /// <summary>
    /// Output comes in two passes: one row per left entry in left order, even for repeated keys,
    /// then one row per right entry whose normalized key never appeared on the left. Example: left
    /// "inv-7" and right "INV 7" both normalize to "INV7" and are paired.
    /// </summary>
    public static List<ReconciliationRow> Reconcile(
        IReadOnlyList<(string key, string value)> left,
        IReadOnlyList<(string key, string value)> right)
    {
        var output = new List<ReconciliationRow>();
        // Grouping before ToDictionary keeps the first right value for a repeated normalized key
        // instead of throwing on the duplicate.
        var rightMap = right.GroupBy(x => Normalize(x.key)).ToDictionary(g => g.Key, g => g.First().value);
        var leftKeys = new HashSet<string>();

        foreach (var (key, value) in left)
        {
            var normalized = Normalize(key);
            leftKeys.Add(normalized);
            if (!rightMap.TryGetValue(normalized, out var other))
            {
                output.Add(new ReconciliationRow { Key = key, Left = value, Right = "", Status = "Sağda yok" });
                continue;
            }

            // Status and Difference are decided separately: when the sides parse to 100.004 and
            // 100, status is matched by the 0.01 tolerance yet Difference is still 0.004, left
            // minus right.
            var status = ValuesMatch(value, other) ? "Eşleşti" : "Fark var";
            decimal? difference = null;
            if (InvoiceAnalyzer.TryParseAmount(value, out var a) && InvoiceAnalyzer.TryParseAmount(other, out var b))
            {
                difference = a - b;
            }

            output.Add(new ReconciliationRow { Key = key, Left = value, Right = other, Status = status, Difference = difference });
        }

        foreach (var (key, value) in right)
        {
            var normalized = Normalize(key);
            if (!leftKeys.Contains(normalized))
            {
                output.Add(new ReconciliationRow { Key = key, Left = "", Right = value, Status = "Solda yok" });
            }
        }

        return output;
    }

    /// <summary>
    /// Null becomes empty, and spaces, punctuation and case are dropped, so " ab-12 " gives "AB12";
    /// keys made only of punctuation all collapse to the empty string and pair with each other.
    /// </summary>
    private static string Normalize(string key) =>
        new((key ?? "").Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Three checks in order: trimmed case-insensitive text, then amounts within 0.01, then
    /// FuzzySharp similarity of at least 90 out of 100. When both sides parse as amounts the
    /// numeric answer is final, so 10 and 11 never reach the fuzzy check.
    /// </summary>
    private static bool ValuesMatch(string a, string b)
    {
        if (string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
        if (InvoiceAnalyzer.TryParseAmount(a, out var amountA) &&
            InvoiceAnalyzer.TryParseAmount(b, out var amountB))
        {
            return Math.Abs(amountA - amountB) < 0.01m;
        }

        return FuzzySharp.Fuzz.Ratio(a, b) >= 90;
    }
}

public static class SamplePdfFactory
{
    public static string EnsureSampleInvoice()
    {
        AppPaths.EnsureCreated();
        var path = Path.Combine(AppPaths.SamplesRoot, "DataEngineer-Ornek-Fatura.pdf");
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, BuildInvoicePdf());
        }

        return path;
    }

    /// <summary>
    /// Writes a PDF 1.4 header, five objects (catalog, page tree, page, text content stream,
    /// Helvetica font), then a cross-reference table of each object's byte offset and a trailer
    /// naming object 1 as root.
    /// </summary>
    public static byte[] BuildInvoicePdf()
    {
        const string stream = """
BT
/F1 16 Tf 50 790 Td (DATA ENGINEER ORNEK FATURA) Tj
/F1 10 Tf 0 -24 Td (ORNEK LOJISTIK DEPOLAMA A.S.) Tj
0 -14 Td (Vergi No: 1234567890) Tj
0 -14 Td (Tarih: 22.05.2024) Tj
0 -14 Td (Fatura No: ORN20250000000632) Tj
0 -14 Td (Alici: Kablo Imalat Sanayi A.S.) Tj
0 -28 Td (Aciklama                        Miktar     Birim Fiyat     Tutar) Tj
0 -16 Td (Depolama hizmeti                  1         12.500,00     12.500,00) Tj
0 -16 Td (Ellecleme                         1          1.250,00      1.250,00) Tj
0 -24 Td (Ara Toplam                                        13.750,00) Tj
0 -14 Td (KDV %20                                            2.750,00) Tj
0 -14 Td (Odenecek Tutar                                    16.500,00 TRY) Tj
0 -28 Td (Para Birimi: TRY    IBAN: TR120006200000000000000000) Tj
ET
""";
        // Line endings become LF before measuring, so the /Length written into object 4 equals the
        // stream's byte count whatever endings the source file has.
        var body = System.Text.Encoding.ASCII.GetBytes(stream.Replace("\r\n", "\n", StringComparison.Ordinal));
        var objects = new List<byte[]>
        {
            Obj(1, "<< /Type /Catalog /Pages 2 0 R >>"),
            Obj(2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Obj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>"),
            Obj(4, $"<< /Length {body.Length} >>\nstream\n{System.Text.Encoding.ASCII.GetString(body)}\nendstream"),
            Obj(5, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>")
        };

        using var ms = new MemoryStream();
        void W(string s) { var b = System.Text.Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
        W("%PDF-1.4\n");
        // Slot 0 belongs to the free object 0, so offsets[i] is the byte position of object i.
        var offsets = new List<long> { 0 };
        foreach (var obj in objects)
        {
            offsets.Add(ms.Position);
            ms.Write(obj, 0, obj.Length);
            W("\n");
        }
        var xref = ms.Position;
        W($"xref\n0 {objects.Count + 1}\n");
        W("0000000000 65535 f \n");
        // Each entry is a 10-digit zero-padded offset (9 becomes 0000000009), generation 00000 and
        // n for an object in use.
        for (var i = 1; i < offsets.Count; i++) W($"{offsets[i]:D10} 00000 n \n");
        W($"trailer << /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        return ms.ToArray();
    }

    private static byte[] Obj(int id, string body) =>
        System.Text.Encoding.ASCII.GetBytes($"{id} 0 obj\n{body}\nendobj");
}

public static class ServiceSecrets
{
    /// <summary>
    /// OpenAI counts as enabled only when a non-blank key comes with it. Endpoints lose spaces and
    /// trailing slashes so paths can be appended; a blank model falls back to the default and a
    /// page cap of zero or below becomes 400.
    /// </summary>
    public static void Apply(
        bool openAiEnabled, string openAiEndpoint, string openAiApiKey, string openAiModel,
        bool documentAiEnabled, string documentAiEndpoint, string documentAiKey, int documentAiMonthlyPageCap)
    {
        OpenAiEnabled = openAiEnabled && !string.IsNullOrWhiteSpace(openAiApiKey);
        OpenAiEndpoint = (openAiEndpoint ?? "").Trim().TrimEnd('/');
        OpenAiApiKey = (openAiApiKey ?? "").Trim();
        OpenAiModel = string.IsNullOrWhiteSpace(openAiModel) ? "gpt-4o-mini" : openAiModel.Trim();
        DocumentAiEnabled = documentAiEnabled;
        DocumentAiEndpoint = (documentAiEndpoint ?? "").Trim().TrimEnd('/');
        DocumentAiKey = (documentAiKey ?? "").Trim();
        DocumentAiMonthlyPageCap = documentAiMonthlyPageCap <= 0 ? 400 : documentAiMonthlyPageCap;
    }

    public static bool OpenAiEnabled { get; private set; }
    public static string OpenAiEndpoint { get; private set; } = "";
    public static string OpenAiApiKey { get; private set; } = "";
    public static string OpenAiModel { get; private set; } = "gpt-4o-mini";
    public static bool DocumentAiEnabled { get; private set; }
    public static string DocumentAiEndpoint { get; private set; } = "";
    public static string DocumentAiKey { get; private set; } = "";
    public static int DocumentAiMonthlyPageCap { get; private set; } = 400;
}

public static class SettingsService
{
    private static AppSettings? _current;

    /// <summary>
    /// Loaded on first read and the same instance returned afterwards; Save writes that instance,
    /// so edits must go through Current.
    /// </summary>
    public static AppSettings Current
    {
        get
        {
            if (_current is null)
            {
                AppPaths.EnsureCreated();
                _current = JsonStore.Load(AppPaths.SettingsFile, () => new AppSettings());
                ApplyBuiltInDefaults(_current);
            }

            return _current;
        }
    }

    public static void Save()
    {
        if (_current is null) return;
        JsonStore.Save(AppPaths.SettingsFile, _current);
    }

    // API key, endpoint, model, and service toggles were once fields a
    // person had to fill in; clear anything an older build of the app wrote
    // to the settings file before that knob was removed, so nobody is sent
    // to dig a key out of a file that nothing reads anymore.
    private static void ApplyBuiltInDefaults(AppSettings settings)
    {
        // Checked before clearing so the file is rewritten only when a key or endpoint held text;
        // the model, AiTableAssist and LicenseServerUrl are reset in memory on each load but never
        // trigger a save on their own.
        var hadLegacyAiValue = !string.IsNullOrEmpty(settings.OpenAiApiKey)
            || !string.IsNullOrEmpty(settings.DocumentAiKey)
            || !string.IsNullOrEmpty(settings.OpenAiEndpoint)
            || !string.IsNullOrEmpty(settings.DocumentAiEndpoint);
        settings.OpenAiApiKey = null;
        settings.OpenAiEndpoint = null;
        settings.OpenAiModel = null;
        settings.DocumentAiKey = null;
        settings.DocumentAiEndpoint = null;

        // Switched on at every load so a fresh install still helps read tables.
        settings.AiTableAssist = true;

        // This release has no license server.
        settings.LicenseServerUrl = null;

        if (hadLegacyAiValue)
        {
            JsonStore.Save(AppPaths.SettingsFile, settings);
        }
    }
}
