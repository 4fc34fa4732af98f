/*
 * Links spreadsheet rows to imported documents by fuzzy text similarity, and fills form templates
 * from document profiles. MatchRows compares every non-blank cell of a row against six profile
 * values and the file name of every document, and keeps the single best-scoring pair per row.
 * ExtractForms builds one case-insensitive dictionary per document. ResolveField fills each
 * template field in order: the field's own regex over the full text, then a fixed name-to-profile
 * mapping, then a label search in GuessByName. Both paths are stateless and read only their
 * arguments.
 */
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

public static class MatchingEngine
{
    public static List<MatchHit> MatchRows(
        IReadOnlyList<IReadOnlyList<string>> excelRows,
        IReadOnlyList<(ImportedDocument Doc, DocumentProfile Profile)> documents,
        int keyColumnIndex = 0)
    {
        var hits = new List<MatchHit>();
        for (int r = 0; r < excelRows.Count; r++)
        {
            var row = excelRows[r];
            // ElementAtOrDefault yields null when the row is shorter than keyColumnIndex, so a
            // missing key becomes "" and the whole row is skipped. The key only labels the hit;
            // every non-blank cell takes part in the comparison.
            string key = row.ElementAtOrDefault(keyColumnIndex)?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(key)) continue;

            MatchHit? best = null;
            foreach (var (doc, profile) in documents)
            {
                foreach (var cell in row.Where(c => !string.IsNullOrWhiteSpace(c)))
                {
                    var candidates = new (string Key, string? Value)[]
                    {
                        ("Fatura No", profile.InvoiceNumber),
                        ("Tutar", profile.Amount),
                        ("Tarih", profile.Date),
                        ("Firma", profile.Vendor),
                        ("Vergi No", profile.TaxId),
                        ("Dosya", Path.GetFileNameWithoutExtension(doc.FileName))
                    };
                    foreach (var (name, value) in candidates)
                    {
                        if (string.IsNullOrWhiteSpace(value)) continue;
                        int score = Score(cell, value);
                        // The strict greater-than keeps the earliest candidate on ties: first
                        // document, then first cell, then the order of the candidates array.
                        if (best == null || score > best.Score)
                            best = new MatchHit
                            {
                                ExcelRow = r,
                                ExcelKey = key,
                                DocumentId = doc.Id,
                                DocumentName = doc.FileName,
                                Score = score,
                                MatchedOn = name
                            };
                    }
                }
            }
            // Rows whose best score is below 72 produce no hit, so the result can be shorter than
            // excelRows. ExcelRow keeps the zero-based source index.
            if (best != null && best.Score >= 72)
                hits.Add(best);
        }
        return hits;
    }

    public static List<Dictionary<string, string>> ExtractForms(
        IReadOnlyList<(ImportedDocument Doc, DocumentProfile Profile)> documents,
        FormTemplate template)
    {
        var results = new List<Dictionary<string, string>>();
        foreach (var (doc, profile) in documents)
        {
            // The case-insensitive comparer means a template field named "belge" in any casing
            // overwrites the file-name column.
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Belge"] = doc.FileName };
            foreach (var field in template.Fields)
                row[field.Name] = ResolveField(field, profile, doc);
            results.Add(row);
        }
        return results;
    }

    private static string ResolveField(FormFieldMap field, DocumentProfile profile, ImportedDocument doc)
    {
        if (!string.IsNullOrWhiteSpace(field.Regex) && !string.IsNullOrWhiteSpace(profile.FullText))
        {
            var m = Regex.Match(profile.FullText, field.Regex, RegexOptions.IgnoreCase);
            // When the pattern has capture groups, group 1 is returned, otherwise the whole match.
            // A group 1 that did not take part gives "".
            if (m.Success)
                return m.Groups.Count > 1 ? m.Groups[1].Value.Trim() : m.Value.Trim();
        }
        // Field names are lower-cased invariantly before the switch. Currency falls back to the
        // document's CurrencyHint, and any unlisted name is searched for as a label in the full
        // text.
        return field.Name.ToLowerInvariant() switch
        {
            "fatura no" or "invoice" or "belge no" => profile.InvoiceNumber ?? "",
            "tarih" or "date" => profile.Date ?? "",
            "tutar" or "amount" or "toplam" => profile.Amount ?? "",
            "firma" or "unvan" or "vendor" => profile.Vendor ?? "",
            "vergi no" or "vkn" or "tax" => profile.TaxId ?? "",
            "currency" or "para birimi" => profile.Currency ?? doc.CurrencyHint ?? "",
            _ => profile.FullText is null ? "" : GuessByName(field.Name, profile.FullText)
        };
    }

    private static string GuessByName(string name, string fullText)
    {
        // The label is escaped literally, then optional spaces, an optional colon or dash, and 3
        // to 80 non-newline characters are captured. For example, "Ref No: AB-77" with name "Ref
        // No" returns "AB-77".
        var pattern = Regex.Escape(name) + @"\s*[:\-]?\s*(.{3,80})";
        var m = Regex.Match(fullText, pattern, RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    private static int Score(string a, string b)
    {
        // Trimmed, case-insensitive equality short-circuits to the maximum score of 100.
        if (string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase)) return 100;
        // Takes the highest of plain, partial and token-set ratios, so a cell containing the value
        // as a substring can score high; partial and token-set only count when the cell is not
        // shorter than the value.
        int contained = a.Trim().Length >= b.Trim().Length
            ? Math.Max(FuzzySharp.Fuzz.PartialRatio(a, b), FuzzySharp.Fuzz.TokenSetRatio(a, b))
            : 0;
        return Math.Max(FuzzySharp.Fuzz.Ratio(a, b), contained);
    }
}
