/*
 * Answers questions over imported documents by taking a profile field or a best-matching text
 * window from each document, scoring it by overlap with the question's terms, and ranking the
 * results. It also offers a rough arithmetic check on table rows, a keyword-to-step router, and an
 * optional chat-completions call that returns null when the service settings are incomplete.
 * DocuMine drives ExtractiveAnswer, which falls back to FindSentence or FindBestWindow. Tokenize
 * and ScoreOverlap are used both to rank windows and to give the final confidence. Every member is
 * static, and nothing is shared beyond the service settings that are read.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DataEngineer.Core;

public static class AiEngine
{
    /// <summary>
    /// Returns an empty list for a blank question or no documents; a document whose snippet comes
    /// back blank is skipped, so the result can be shorter than the input.
    /// </summary>
    public static List<ExtractionAnswer> DocuMine(string question, IReadOnlyList<(ImportedDocument Document, DocumentProfile Profile)> documents)
    {
        var answers = new List<ExtractionAnswer>();
        if (string.IsNullOrWhiteSpace(question) || documents.Count == 0) return answers;
        var terms = Tokenize(question);
        foreach (var item in documents)
        {
            var text = item.Profile.FullText ?? "";
            var snippet = ExtractiveAnswer(question, text, item.Profile);
            if (string.IsNullOrWhiteSpace(snippet)) continue;
            // Page and bounds come from the first profile token whose text appears inside the
            // snippet; with no such token the page defaults to 1 and the bounds stay null.
            var token = item.Profile.Tokens.FirstOrDefault(t => snippet.Contains(t.Text, StringComparison.OrdinalIgnoreCase));
            // Confidence is the share of distinct question terms found in the snippet, e.g. 2 of 4
            // terms gives 0.5; a profile field such as an invoice number often shares no terms and
            // scores 0, yet it is still returned.
            answers.Add(new ExtractionAnswer
            {
                Question = question,
                Answer = snippet,
                DocumentId = item.Document.Id,
                DocumentName = item.Document.FileName,
                Page = token?.Page ?? 1,
                Bounds = token?.Bounds,
                Confidence = ScoreOverlap(terms, snippet)
            });
        }
        // LINQ ordering is stable, so answers with equal confidence keep their document order.
        return answers.OrderByDescending(a => a.Confidence).ToList();
    }

    /// <summary>
    /// Flattens every amount from every cell of the current rows in order, treats the last one as
    /// the stated total and compares it with the sum of the rest within a tolerance of 1; e.g. 100,
    /// 250, 350 is consistent, while 100, 250, 360 reports a 350.00 vs 360.00 difference.
    /// </summary>
    public static List<string> RunFinancialChecks(IReadOnlyList<string[]> current, IReadOnlyList<string[]> prior)
    {
        var lines = new List<string>();
        var amounts = current.SelectMany(r => r.SelectMany(NumberParser.ExtractAmounts)).ToList();
        if (amounts.Count >= 2)
        {
            var total = amounts[^1];
            var sum = amounts.Take(amounts.Count - 1).Sum();
            lines.Add(Math.Abs(sum - total) < 1 ? "Dipnot / satır toplamı matematiksel olarak tutarlı." : $"Matematiksel fark: ara toplam {sum:N2}, son rakam {total:N2}.");
        }
        // The year-over-year change compares the sum of all current amounts, the total included,
        // with the sum of all prior amounts; e.g. before 200 and now 250 gives 25.0%, and a prior
        // sum of 0 gives a fixed 100.
        if (prior is { Count: > 0 })
        {
            var old = prior.SelectMany(r => r.SelectMany(NumberParser.ExtractAmounts)).ToList();
            if (amounts.Count > 0 && old.Count > 0)
            {
                var now = amounts.Sum();
                var before = old.Sum();
                var delta = before == 0 ? 100m : (now - before) / before * 100m;
                lines.Add($"Önceki yıla göre toplam değişim: {delta:N1}%.");
            }
        }
        // A single fallback line is returned when no check could be computed, so the list is never
        // empty.
        if (lines.Count == 0) lines.Add("Kontrol için yeterli sayısal satır bulunamadı.");
        return lines;
    }

    public static async Task<string?> AskCloudAsync(string prompt, string context, CancellationToken ct = default) =>
        await AskCloudAsync(prompt, context, system: null, ct);

    /// <summary>
    /// Returns null when the service is disabled or the key or endpoint is blank; a non-success
    /// status returns a message carrying the raw response body instead of throwing.
    /// </summary>
    public static async Task<string?> AskCloudAsync(string prompt, string context, string? system, CancellationToken ct)
    {
        if (!ServiceSecrets.OpenAiEnabled || string.IsNullOrWhiteSpace(ServiceSecrets.OpenAiApiKey) ||
            string.IsNullOrWhiteSpace(ServiceSecrets.OpenAiEndpoint))
            return null;
        // A new client is created for each call, with a 45-second timeout.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ServiceSecrets.OpenAiApiKey);
        // With no system text given, the default is chosen through UiLang.T from a Turkish and an
        // English wording.
        var sysPrompt = string.IsNullOrWhiteSpace(system)
            ? UiLang.T("Sen Data Engineer denetim asistanısın. Kısa, kaynaklı ve Türkçe yanıt ver.", "You are the Data Engineer review assistant. Answer briefly, with sources, in English.")
            : system;
        // Trailing slashes are trimmed and the completions path is appended unless already
        // present, so a base URL ending in "/v1/" becomes ".../v1/chat/completions" and a full URL
        // is kept as is.
        var endpoint = ServiceSecrets.OpenAiEndpoint.Trim().TrimEnd('/');
        if (!endpoint.Contains("/chat/completions", StringComparison.OrdinalIgnoreCase))
            endpoint += "/chat/completions";
        // The model falls back to a default name when none is set; the context is appended after
        // the prompt under a source label.
        var body = JsonSerializer.Serialize(new
        {
            model = string.IsNullOrWhiteSpace(ServiceSecrets.OpenAiModel) ? "gpt-4o-mini" : ServiceSecrets.OpenAiModel,
            temperature = 0.2,
            messages = new[]
            {
                new { role = "system", content = sysPrompt },
                new { role = "user", content = prompt + "\n\nKAYNAK:\n" + context }
            }
        });
        using var response = await http.PostAsync(
            endpoint,
            new StringContent(body, Encoding.UTF8, "application/json"),
            ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) return "AI yanıtı alınamadı: " + raw;
        using var doc = JsonDocument.Parse(raw);
        // Only the first choice's message content is read.
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
    }

    /// <summary>
    /// Lazily yields step names, in a fixed order, for each keyword found as a substring of the
    /// lowercased instruction, so several can match; "documine" is added unless the matching, form
    /// or reconciliation words appear. For example, "validate the sum" yields validation,
    /// sum-check, documine.
    /// </summary>
    public static IEnumerable<string> SuggestAgentSteps(string instruction)
    {
        var text = (instruction ?? "").ToLowerInvariant();
        if (text.Contains("eşleştir") || text.Contains("match")) yield return "document-matching";
        if (text.Contains("form") || text.Contains("çek") || text.Contains("extract")) yield return "form-extraction";
        if (text.Contains("mutabakat") || text.Contains("reconcil")) yield return "reconciliation";
        if (text.Contains("doğrula") || text.Contains("valid")) yield return "validation";
        if (text.Contains("toplam") || text.Contains("sum")) yield return "sum-check";
        if (text.Contains("ocr")) yield return "ocr";
        if (text.Contains("dipnot") || text.Contains("finansal") || text.Contains("fsp")) yield return "fsp";
        if (!text.Contains("eşleştir") && !text.Contains("form") && !text.Contains("mutabakat")) yield return "documine";
    }

    /// <summary>
    /// The first matching keyword group wins, in the order invoice, date, amount, tax, company;
    /// each uses its profile field, or else the first sentence containing a hint word, and any
    /// other question falls through to the best overlapping window.
    /// </summary>
    static string ExtractiveAnswer(string question, string text, DocumentProfile profile)
    {
        var q = question.ToLowerInvariant();
        if (q.Contains("fatura") || q.Contains("invoice")) return profile.InvoiceNumber ?? FindSentence(text, "fatura");
        if (q.Contains("tarih") || q.Contains("date")) return profile.Date ?? FindSentence(text, "tarih");
        if (q.Contains("tutar") || q.Contains("amount") || q.Contains("toplam")) return profile.Amount ?? FindSentence(text, "tutar");
        if (q.Contains("vergi") || q.Contains("vkn") || q.Contains("tax")) return profile.TaxId ?? FindSentence(text, "vergi");
        if (q.Contains("firma") || q.Contains("unvan") || q.Contains("şirket")) return profile.Vendor ?? FindSentence(text, "a.ş");
        var terms = Tokenize(question);
        return FindBestWindow(text, terms);
    }

    /// <summary>
    /// Splits after '.', '!' or a newline followed by whitespace and returns the first trimmed
    /// piece containing the hint; with no match it returns an empty string, which makes DocuMine
    /// skip the document.
    /// </summary>
    static string FindSentence(string text, string hint) =>
        System.Text.RegularExpressions.Regex.Split(text, @"(?<=[\.!\n])\s+")
            .FirstOrDefault(p => p.Contains(hint, StringComparison.OrdinalIgnoreCase))?.Trim() ?? "";

    /// <summary>
    /// Scores 28-word windows starting every 6 words, so neighbouring windows overlap by 22 words
    /// and the first highest-scoring one wins; e.g. 40 words give starts 0, 6 … 36, the last ones
    /// shorter. With no term hit, the first 24 words are returned.
    /// </summary>
    static string FindBestWindow(string text, List<string> terms)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string best = "";
        double bestScore = 0;
        for (var i = 0; i < words.Length; i += 6)
        {
            var window = string.Join(" ", words.Skip(i).Take(28));
            var score = ScoreOverlap(terms, window);
            if (score > bestScore)
            {
                bestScore = score;
                best = window;
            }
        }
        return bestScore > 0 ? best : string.Join(" ", words.Take(24));
    }

    /// <summary>
    /// Yields distinct lowercased runs of at least three letters or digits, so "VKN no 123" gives
    /// "vkn" and "123" and drops "no".
    /// </summary>
    static List<string> Tokenize(string text) =>
        System.Text.RegularExpressions.Regex.Matches((text ?? "").ToLowerInvariant(), @"[\p{L}\p{N}]{3,}")
            .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value)
            .Distinct()
            .ToList();

    /// <summary>
    /// Returns a fraction from 0 to 1 using substring containment, so "fatura" also counts inside
    /// "faturası"; a question made only of short words gives no terms and therefore 0.
    /// </summary>
    static double ScoreOverlap(List<string> terms, string snippet)
    {
        if (terms.Count == 0 || string.IsNullOrWhiteSpace(snippet)) return 0;
        var lower = snippet.ToLowerInvariant();
        return terms.Count(t => lower.Contains(t)) / (double)terms.Count;
    }
}
