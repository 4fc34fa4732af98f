/*
 * Asks a chat-completions service to propose column bands, row bands and merged cells for a PDF
 * table region from a sample of its word tokens. SuggestLayout builds the prompt, posts it
 * synchronously and parses the model's JSON reply. ReadBands turns columns and rows into
 * rectangles that span the region, TableDetector.SnapGuides adjusts them, and ReadMerges then
 * checks merges against the band counts. A disabled setting, a non-success response or any
 * exception inside the request yields null instead of a layout.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using static DataEngineer.Core.NumberParser;

namespace DataEngineer.Core;

/// <summary>
/// Zero-based top-left cell plus spans of at least 1; ReadMerges only produces entries that cover
/// more than one cell.
/// </summary>
public sealed class TableCellMerge
{
    public int Row { get; set; }
    public int Col { get; set; }
    public int ColSpan { get; set; } = 1;
    public int RowSpan { get; set; } = 1;
}

/// <summary>
/// Columns are ordered left to right, rows top to bottom by descending Y.
/// </summary>
public sealed class TableLayoutSuggestion
{
    public List<PdfRect> Columns { get; init; } = new();
    public List<PdfRect> Rows { get; init; } = new();
    public List<TableCellMerge> Merges { get; init; } = new();
}

/// <summary>Optional OpenAI-powered column, row and merged-cell suggestions for PDF tables.</summary>
public static class AiTableAssist
{
    /// <summary>
    /// Needs the settings flag, the enabled switch and a non-blank key; the endpoint may be blank
    /// because SuggestLayout falls back to a default.
    /// </summary>
    public static bool IsConfigured =>
        SettingsService.Current.AiTableAssist && ServiceSecrets.OpenAiEnabled &&
        !string.IsNullOrWhiteSpace(ServiceSecrets.OpenAiApiKey);

    /// <summary>
    /// Returns the columns only when there are at least two; otherwise null.
    /// </summary>
    public static List<PdfRect>? SuggestColumns(PdfRect region, IReadOnlyList<TextToken> words)
    {
        var layout = SuggestLayout(region, words);
        return layout?.Columns is { Count: >= 2 } ? layout.Columns : null;
    }

    public static TableLayoutSuggestion? SuggestLayout(PdfRect region, IReadOnlyList<TextToken> words)
    {
        if (!IsConfigured) return null;
        try
        {
            // A blank endpoint falls back to the public default, and the completions path is
            // appended the same way as in AiEngine.
            var endpoint = string.IsNullOrWhiteSpace(ServiceSecrets.OpenAiEndpoint)
                ? "https://api.openai.com/v1/chat/completions"
                : ServiceSecrets.OpenAiEndpoint.Trim().TrimEnd('/');
            if (!endpoint.Contains("/chat/completions", StringComparison.OrdinalIgnoreCase))
                endpoint += "/chat/completions";

            // Sends at most 280 words, top to bottom by descending Y since PDF Y grows upward,
            // left to right only among exactly equal Y, with coordinates rounded to one decimal.
            var sample = words.OrderByDescending(w => w.Bounds.Y).ThenBy(w => w.Bounds.X).Take(280)
                .Select(w => new { t = w.Text, x = Math.Round(w.Bounds.X, 1), y = Math.Round(w.Bounds.Y, 1), w = Math.Round(w.Bounds.Width, 1), h = Math.Round(w.Bounds.Height, 1) });
            // With the $$ raw string, single braces stay literal JSON in the example shape, and
            // double braces interpolate the region and the sample.
            var prompt = $$"""
PDF tablo bölgesi: x={{region.X:0.0}} y={{region.Y:0.0}} w={{region.Width:0.0}} h={{region.Height:0.0}}
Kelimeler (PDF noktası, Y yukarı doğru): {{JsonSerializer.Serialize(sample)}}
Sütun, satır ve birleşik hücre ızgarasını öner. Sadece JSON:
{"columns":[{"x":0,"w":0}],"rows":[{"y":0,"h":0}],"merges":[{"r":0,"c":0,"cols":2,"rows":1}]}
Kurallar:
- Sütunlar soldan sağa, satırlar üstten alta (büyük Y üstte).
- Her Excel satırı PDF'deki bir tablo satırıdır. Aynı hücrede alt satıra kayan yazı (unvan, başlık) ayrı satır bandı olmasın; tek satırda kalsın.
- Bölgeyi boşluksuz kapla, örtüşme yok.
- Birden fazla sütunu/satırı kaplayan başlık veya etiket için merges yaz. r/c 0 tabanlı.
- Sayı hücrelerini birleştirme.
""";
            // The request blocks the calling thread through GetResult for up to the 18-second
            // timeout.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(18) };
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ServiceSecrets.OpenAiApiKey);
            var body = JsonSerializer.Serialize(new
            {
                model = string.IsNullOrWhiteSpace(ServiceSecrets.OpenAiModel) ? "gpt-4o-mini" : ServiceSecrets.OpenAiModel,
                temperature = 0.1,
                response_format = new { type = "json_object" },
                messages = new[]
                {
                    new { role = "system", content = "PDF tablolarında sütun, satır ve birleşik hücre sınırlarını bulan bir yardımcısın. Sadece JSON döndür." },
                    new { role = "user", content = prompt }
                }
            });
            using var response = http.PostAsync(endpoint,
                new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode) return null;
            // The reply's content is itself parsed as JSON; invalid JSON throws and is caught,
            // giving null.
            using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var content = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
            if (string.IsNullOrWhiteSpace(content)) return null;
            using var plan = JsonDocument.Parse(content);
            // Columns take the region's full height and rows its full width, so only the position
            // and size along one axis come from the model.
            var cols = ReadBands(plan.RootElement, "columns", "x", "w", region.Y, region.Height);
            var rows = ReadBands(plan.RootElement, "rows", "y", "h", region.X, region.Width);
            TableDetector.SnapGuides(region, cols, rows);
            // Merges are read after snapping and are checked against the band counts at that
            // point.
            var merges = ReadMerges(plan.RootElement, cols.Count, rows.Count);
            // Null only when both counts are under two, so a single column with several rows is
            // still returned.
            if (cols.Count < 2 && rows.Count < 2) return null;
            return new TableLayoutSuggestion { Columns = cols, Rows = rows, Merges = merges };
        }
        catch { return null; }
    }

    /// <summary>
    /// Skips entries missing either key and drops bands narrower than 4 points; e.g.
    /// {"y":700,"h":12} in a region at X 50 and width 400 becomes a rectangle X 50, Y 700, W 400, H
    /// 12.
    /// </summary>
    static List<PdfRect> ReadBands(JsonElement root, string name, string pos, string size, double other, double otherSize)
    {
        if (!root.TryGetProperty(name, out var arrayProp)) return new List<PdfRect>();
        var bands = new List<PdfRect>();
        foreach (var item in arrayProp.EnumerateArray())
        {
            if (!item.TryGetProperty(pos, out var sp) || !item.TryGetProperty(size, out var sw)) continue;
            var start = sp.GetDouble();
            var width = sw.GetDouble();
            if (width < 4) continue;
            bands.Add(name == "columns"
                ? new PdfRect { X = start, Y = other, Width = width, Height = otherSize }
                : new PdfRect { X = other, Y = start, Width = otherSize, Height = width });
        }
        return name == "columns"
            ? bands.OrderBy(c => c.X).ToList()
            : bands.OrderByDescending(r => r.Y).ToList();
    }

    /// <summary>
    /// A missing index becomes -1 and is skipped, as is any start outside the grid; spans are
    /// clamped to the remaining cells, e.g. c=2 with 5 columns asked in a 4-column grid becomes 2,
    /// and merges left covering one cell are dropped.
    /// </summary>
    static List<TableCellMerge> ReadMerges(JsonElement root, int colCount, int rowCount)
    {
        if (!root.TryGetProperty("merges", out var arrayProp) || arrayProp.ValueKind != JsonValueKind.Array)
            return new List<TableCellMerge>();
        var result = new List<TableCellMerge>();
        foreach (var item in arrayProp.EnumerateArray())
        {
            var r = item.TryGetProperty("r", out var rp) ? rp.GetInt32() : -1;
            var c = item.TryGetProperty("c", out var cp) ? cp.GetInt32() : -1;
            var cols = item.TryGetProperty("cols", out var cl) ? cl.GetInt32() : 1;
            var rows = item.TryGetProperty("rows", out var rw) ? rw.GetInt32() : 1;
            if (r < 0 || c < 0 || r >= rowCount || c >= colCount) continue;
            cols = Math.Clamp(cols, 1, Math.Max(1, colCount - c));
            rows = Math.Clamp(rows, 1, Math.Max(1, rowCount - r));
            if (cols <= 1 && rows <= 1) continue;
            result.Add(new TableCellMerge { Row = r, Col = c, ColSpan = cols, RowSpan = rows });
        }
        return result;
    }
}
