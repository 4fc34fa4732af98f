/*
 * Answers product questions by ranking guide chunks from LearnKnowledge with a TF-IDF style score
 * over lowercase tokens. It then sends the best chunks, the recent chat and a bilingual system
 * prompt to AiEngine.AskCloudAsync. Retrieve rebuilds document frequencies over every chunk on
 * each call. AskAsync formats the hits as source context. If the cloud reply is blank, the raw
 * chunk texts are returned instead, along with the source titles.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

public static class LearnRag
{
    /// <summary>
    /// Splits on runs of characters that are neither letters nor digits, so Turkish letters stay
    /// inside tokens.
    /// </summary>
    private static readonly Regex TokenSplit = new("[^\\p{L}\\p{N}]+", RegexOptions.Compiled);

    public static IReadOnlyList<(LearnChunk Chunk, double Score)> Retrieve(string query, int k = 6)
    {
        var qTokens = Tokens(query);
        // A query with no token of two or more characters returns up to three leading chunks at
        // score 0.01. This early return skips the 0.15 filter below.
        if (qTokens.Count == 0)
            return LearnKnowledge.Chunks.Take(Math.Min(k, 3)).Select(c => (c, 0.01)).ToList();

        // df counts how many chunks contain each token at least once.
        var df = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var c in LearnKnowledge.Chunks)
            foreach (var t in Tokens(c.SearchBlob).Distinct(StringComparer.Ordinal))
                df[t] = df.GetValueOrDefault(t) + 1;

        var n = Math.Max(1, LearnKnowledge.Chunks.Count);
        var scored = new List<(LearnChunk Chunk, double Score)>();
        foreach (var chunk in LearnKnowledge.Chunks)
        {
            var cTokens = Tokens(chunk.SearchBlob);
            var tf = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var t in cTokens)
                tf[t] = tf.GetValueOrDefault(t) + 1;

            double s = 0;
            // Query tokens are not deduplicated, so a word repeated in the query adds its score
            // again.
            foreach (var qt in qTokens)
            {
                if (!tf.TryGetValue(qt, out var freq)) continue;
                // Smoothed IDF: with 10 chunks and a token found in 2, idf = ln(11/3) + 1 ≈ 2.30.
                // A token found in every chunk still scores ln(1) + 1 = 1.
                var idf = Math.Log((n + 1.0) / (1 + df.GetValueOrDefault(qt))) + 1;
                // Sublinear term frequency: freq 1 gives 1, and freq 3 gives 1 + ln 3 ≈ 2.10.
                s += (1 + Math.Log(freq)) * idf;
            }

            var blob = chunk.SearchBlob;
            // Adds a bonus of 4 when the whole trimmed, lowercased query of four or more
            // characters appears in the blob. The ordinal match only hits where the blob holds the
            // same lowercase text.
            if (query.Trim().ToLowerInvariant().Length >= 4
                && blob.Contains(query.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                s += 4;

            scored.Add((chunk, s));
        }

        var top = scored.OrderByDescending(x => x.Score).Take(k).ToList();
        var filtered = top.Where(x => x.Score > 0.15).ToList();
        // If every top hit is at 0.15 or below, the single best chunk is still returned, so
        // callers get context whenever any chunk exists.
        return filtered.Count > 0 ? filtered : top.Take(1).ToList();
    }

    public static async Task<LearnAnswer> AskAsync(
        string question,
        IReadOnlyList<(string Role, string Text)> history,
        CancellationToken ct = default)
    {
        var hits = Retrieve(question, 6);
        // Distinct titles, kept in score order.
        var sources = hits.Select(h => h.Chunk.Title).Distinct().ToList();

        var ctx = new StringBuilder();
        foreach (var (chunk, score) in hits)
        {
            ctx.Append("[");
            ctx.Append(chunk.Title);
            ctx.Append(" | ");
            // Invariant culture keeps a dot as the decimal mark under any UI culture.
            ctx.Append(score.ToString("0.0", CultureInfo.InvariantCulture));
            ctx.AppendLine("]");
            ctx.AppendLine(chunk.Text);
            ctx.AppendLine();
        }

        var hist = new StringBuilder();
        // Only the last six history entries go into the prompt.
        foreach (var (role, msg) in history.TakeLast(6))
        {
            hist.Append(role);
            hist.Append(": ");
            hist.AppendLine(msg);
        }

        var system = UiLang.T(
            "Sen Data Engineer ürün asistanısın. Selam, nasılsın, teşekkür ve benzeri günlük sorulara kısa ve doğal yanıt ver. KAYNAK bunu yasaklasa bile günlük soruya 'Kılavuzda bu yok' deme. Ürün adımlarını yalnızca verilen KAYNAK kılavuz maddelerine dayanarak anlat. Hangi şerit düğmesine basılacağını söyle. Kaynakta olmayan menü adımı uydurma; o zaman 'Kılavuzda bu yok' de. Belge tutarı veya müşteri verisi uydurma. Gizli bilgi verme. Yanıt dilini kullanıcının isteğine göre seç: 'İngilizce yanıt ver' veya 'in English' derse İngilizce yaz, 'Türkçe yap' derse Türkçe yaz. Yalnızca dil değiştirmesini istediyse önceki yanıtı o dilde yeniden yaz.",
            "You are the Data Engineer product assistant. Answer greetings and small talk such as how are you or thanks with a short natural reply. Do not say those are missing from the guide. Explain product steps only from the provided SOURCE guide items. Name the ribbon button to click. If a menu step is not in the source, say it is not in the guide. Do not invent document amounts, customer data, or secrets. Follow the user's language: if they ask for Turkish, answer in Turkish; if they ask for English, answer in English. If they only ask to switch language, rewrite the previous answer in that language.");

        var user = UiLang.T("Soru: ", "Question: ")
                   + question
                   + (hist.Length > 0
                       ? UiLang.T("\n\nÖnceki sohbet:\n", "\n\nEarlier chat:\n") + hist
                       : "");

        var text = await AiEngine.AskCloudAsync(user, ctx.ToString(), system, ct);
        // A blank reply falls back to the joined chunk titles and texts. The "no match" message
        // appears only when there are no hits or they hold only whitespace.
        if (string.IsNullOrWhiteSpace(text))
        {
            var chunkText = string.Join("\n\n", hits.Select(h => h.Chunk.Title + "\n" + h.Chunk.Text));
            return new LearnAnswer
            {
                Text = string.IsNullOrWhiteSpace(chunkText)
                    ? UiLang.T("Kılavuzda eşleşen madde bulunamadı.", "No matching guide item was found.")
                    : chunkText,
                Sources = sources
            };
        }

        return new LearnAnswer { Text = text.Trim(), Sources = sources };
    }

    private static List<string> Tokens(string text)
    {
        // A null text gives no tokens.
        var lower = (text ?? "").ToLowerInvariant();
        var parts = TokenSplit.Split(lower);
        var list = new List<string>();
        foreach (var p in parts)
        {
            // çok kısa kökleri atla; TR ozel harfler korunur
            if (p.Length < 2) continue;
            list.Add(p);
            // basit stem: uzun sözcükten son harfi kes
            if (p.Length > 5) list.Add(p[..^1]);
        }
        return list;
    }
}
