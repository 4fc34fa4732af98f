/*
 * Turns invoice numbers found in free text, file names and purchase-list (Excel) cells into
 * normalized keys, and scores how likely two keys name the same invoice. FromText runs a fixed
 * sequence of regexes over the input. AddWithAliases, TryVendorIdentity and VendorAliases expand
 * each hit into zero-padded variants. ScorePair compares two keys on a 0–100 ladder, and Split and
 * the sequence helpers support it. MatchScore, ResolveDisplayNumber, TextHasAnyKey and
 * FilterByExcelKeys build on ScorePair. The only shared state is the static compiled regexes,
 * which are read-only, so the methods can be called in any order. CheckSavedMatches throws if any
 * of its pinned key comparisons changes outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

/// <summary>
/// Normalized invoice keys for purchase-list matching and file naming.
/// Compact letters+digits only (GİB 16-digit). Separators are ignored; series parts are never split.
/// </summary>
public static class InvoiceKeys
{
    /// <summary>
    /// Matches a 2–5 letter series with up to two trailing digits, then 6–16 digits, with optional
    /// space, dot, dash or slash between them. For example, "ABC 2025000000123" gives series "ABC"
    /// and number "2025000000123".
    /// </summary>
    static readonly Regex SeriesNumber = new(
        @"\b([A-ZÇĞİÖŞÜ]{2,5}\d{0,2})[\s.\-/]*(\d{6,16})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches one letter plus two digits glued to a 20yy year and 6–9 more digits, as in
    /// "I012025000002905".
    /// </summary>
    static readonly Regex SingleLetterSeries = new(
        @"\b([A-ZÇĞİÖŞÜ]\d{2})(20\d{2}\d{6,9})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Unit pre (IO0, 651, 652, GIB) + year + 8–9 digit serial.</summary>
    static readonly Regex GibUnitSerial = new(
        @"\b([A-ZÇĞİÖŞÜ0-9]{3})[\s.\-/]*(20\d{2})[\s.\-/]*(\d{8,9})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>FT-prefixed series, e.g. FT VEN2009000000002.</summary>
    static readonly Regex FtPrefixed = new(
        @"\bFT\.?\s*([A-ZÇĞİÖŞÜ]{2,5}\d{0,2})[\s.\-/]*(\d{6,16})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>SA-2023-27, SA202327.</summary>
    static readonly Regex ShortCommercial = new(
        @"\b([A-ZÇĞİÖŞÜ]{2,5})\s*[-/]?\s*(20\d{2})\s*[-/]?\s*(\d{1,5})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>35/700 style seri+seq.</summary>
    static readonly Regex ShortYySlash = new(
        @"\b(\d{2})\s*[/-]\s*(\d{3,5})\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>700/2025 style seq+year.</summary>
    static readonly Regex ShortSeqYear = new(
        @"\b(\d{3,5})\s*[/-]\s*(20\d{2})\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Anchored form used only by Split on already compacted keys: letters (plus up to two digits),
    /// then a run that starts with "20" and has 12–16 digits in total.
    /// </summary>
    static readonly Regex CompactSeries = new(
        @"^([A-ZÇĞİÖŞÜ]{2,5}\d{0,2})(20\d{10,14})$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Unanchored and used without IgnoreCase because it contains no letters. It finds a 12–16
    /// digit run starting with "20" inside a compact key or raw text.
    /// </summary>
    static readonly Regex YearDigits = new(
        @"20\d{10,14}",
        RegexOptions.Compiled);

    /// <summary>
    /// Cache of the keys one document needs for scoring, filled by TryPrepareMatch, so that many
    /// purchase-list rows can be scored against it through MatchScore(excelText, prep) without
    /// re-parsing.
    /// </summary>
    public sealed class InvoiceMatchPrep
    {
        public ImportedDocument Doc { get; init; } = null!;
        public DocumentProfile Profile { get; init; } = null!;
        /// <summary>
        /// Tokens returned by InvoiceAnalyzer.PreferInvoicePageTokens; TryPrepareMatch returns null
        /// instead of building a prep when this list would be empty.
        /// </summary>
        public List<TextToken> InvoiceTokens { get; init; } = new();
        /// <summary>
        /// Keys parsed from the file name alone; ScoreKeys scores them first, as a separate best
        /// score.
        /// </summary>
        public List<string> FileKeys { get; init; } = new();
        /// <summary>
        /// Union of the invoice-number, file-name and full-text keys, deduplicated
        /// case-insensitively with the first occurrence kept.
        /// </summary>
        public List<string> DocKeys { get; init; } = new();
    }

    /// <summary>
    /// Uppercases with the invariant culture, keeps only letters and digits, and folds 'İ' to 'I'.
    /// "ft ven-2009/000 000 0002" becomes "FTVEN20090000000002". Null, empty or whitespace input
    /// gives "".
    /// </summary>
    public static string Compact(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return new string((value ?? "").ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .Select(c => c == '\u0130' ? 'I' : c)
            .ToArray());
    }

    /// <summary>
    /// Keeps only the digit characters of the input, in order. Null is treated as empty.
    /// </summary>
    public static string Digits(string? value) =>
        new string((value ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Runs the regexes in a fixed order and appends every hit through Add or AddWithAliases, so
    /// the result holds no duplicates and keeps first-seen order. Overlapping regexes can match the
    /// same text more than once; the later copies are dropped by the dedupe.
    /// </summary>
    public static List<string> FromText(string? text)
    {
        var keys = new List<string>();
        var source = text ?? "";
        // Set by any series-style pattern (FT, series+number, single-letter, unit serial, short
        // commercial), but not by the two slash/dash numeric patterns. When it stays false, the
        // bare-digit and whole-text fallbacks at the end run.
        var hadSeries = false;

        foreach (Match m in FtPrefixed.Matches(source))
        {
            AddWithAliases(keys, m.Groups[1].Value + m.Groups[2].Value);
            hadSeries = true;
        }

        foreach (Match m in SeriesNumber.Matches(source))
        {
            // A series captured as "FTVEN" is reduced to "VEN" here, so the key matches the same
            // number written without the FT prefix.
            var series = StripFtSeriesPrefix(m.Groups[1].Value);
            AddWithAliases(keys, series + m.Groups[2].Value);
            hadSeries = true;
        }

        foreach (Match m in SingleLetterSeries.Matches(source))
        {
            AddWithAliases(keys, m.Groups[1].Value + m.Groups[2].Value);
            hadSeries = true;
        }

        foreach (Match m in GibUnitSerial.Matches(source))
        {
            AddWithAliases(keys, m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value);
            hadSeries = true;
        }

        foreach (Match m in ShortCommercial.Matches(source))
        {
            // The year and sequence are expanded into all VendorAliases forms. For "SA-2023-27"
            // this gives SA202327, SA0000000202327 and SA2023000000027.
            var series = m.Groups[1].Value.ToUpperInvariant();
            if (!int.TryParse(m.Groups[2].Value, out var year)) continue;
            if (!int.TryParse(m.Groups[3].Value, out var seq)) continue;
            foreach (var k in VendorAliases(series, year, seq))
                Add(keys, k);
            hadSeries = true;
        }

        foreach (Match m in ShortYySlash.Matches(source))
        {
            if (!int.TryParse(m.Groups[1].Value, out var yy)) continue;
            if (!int.TryParse(m.Groups[2].Value, out var seq)) continue;
            // Only a two-digit year in the range 10–39 is accepted as a year. A sequence in the
            // range 2000–2099 is skipped, because "35/2025" reads as sequence/year and is left to
            // ShortSeqYear.
            if (yy < 10 || yy > 39) continue;
            if (seq <= 0) continue;
            if (seq is >= 2000 and <= 2099) continue;
            Add(keys, $"{yy:00}{seq}");
            Add(keys, $"{yy:00}/{seq}");
        }

        foreach (Match m in ShortSeqYear.Matches(source))
        {
            if (!int.TryParse(m.Groups[1].Value, out var seq)) continue;
            if (!int.TryParse(m.Groups[2].Value, out var year)) continue;
            if (seq <= 0) continue;
            if (year < 2000 || year > 2099) continue;
            Add(keys, $"{seq}{year}");
            Add(keys, $"{seq}/{year}");
            // For "700/2025" this adds the 13-digit form "0000007002025", which TryVendorIdentity
            // can read back as year 2025, sequence 700.
            Add(keys, (seq.ToString() + year.ToString()).PadLeft(13, '0'));
        }

        if (!hadSeries)
        {
            // With no recognized series, any 12–16 digit run starting with "20" is kept as a bare
            // key.
            foreach (Match m in YearDigits.Matches(source))
                Add(keys, m.Value);

            var compact = Compact(source);
            // The whole input, compacted, is also kept as one key when it is 12–28 characters long
            // and contains at least one letter. This covers an invoice number glued to text that
            // none of the patterns split.
            if (compact.Length >= 12 && compact.Length <= 28
                && compact.Any(char.IsLetter))
            {
                AddWithAliases(keys, compact);
                var stripped = StripFtCompactPrefix(compact);
                if (!string.Equals(stripped, compact, StringComparison.OrdinalIgnoreCase))
                    AddWithAliases(keys, stripped);
            }
        }

        return keys;
    }

    public static List<string> FromFileName(string? fileName)
    {
        // Underscores and dashes become spaces, so they act as word boundaries for the \b anchors
        // in the regexes. Extension and directory are removed first.
        var baseName = Path.GetFileNameWithoutExtension(fileName ?? "");
        return FromText(baseName.Replace('_', ' ').Replace('-', ' '));
    }

    /// <summary>One concrete invoice found on the file name, excluding packages like "2026 - 150 - Ceva".</summary>
    public static bool HasMatchableFileKey(string? fileName)
    {
        // Returns true only if some file-name key has a 2–5 character series (after FT removal)
        // and at least six number digits, and the compacted file name itself starts with that
        // series. For "FMT202500000674.pdf", Split gives FMT / 202500000674 and the name starts
        // with FMT, so the result is true. For "2026 - 150 - Ceva.pdf" no key is produced at all,
        // so the result is false.
        foreach (var key in FromFileName(fileName))
        {
            var compact = Compact(key);
            // Keys shorter than ten characters are too short to count as a single concrete invoice
            // number and are skipped.
            if (compact.Length < 10) continue;

            var (seriesPart, seqPart) = Split(compact);
            seriesPart = StripFtSeriesPrefix(seriesPart);
            if (seriesPart.Length is >= 2 and <= 5 && seqPart.Length >= 6)
            {
                var baseName = Compact(Path.GetFileNameWithoutExtension(fileName ?? ""));
                if (baseName.StartsWith(seriesPart, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any positive score counts, including the weak 60 that ScorePair gives for two long bare
    /// digit runs with no series.
    /// </summary>
    public static bool Matches(string excelText, ImportedDocument doc, DocumentProfile profile) =>
        MatchScore(excelText, doc, profile) > 0;

    /// <summary>Results/Excel mühür: compare file key + invoice number; unresolved stubs show the file name instead.</summary>
    public static string ResolveDisplayNumber(
        string? ledgerText,
        ImportedDocument doc,
        DocumentProfile profile)
    {
        // The number the profile reports is preferred when it is a short commercial form and
        // agrees with the ledger or file name. Otherwise the best-scoring long key is shown, then
        // the reported number, then the first file key.
        var invoiceNo = (profile.InvoiceNumber ?? "").Trim();
        var ledgerNums = FromText(ledgerText);
        var fileKeys = FromFileName(doc.FileName);

        // Short commercial numbers (GW20260100) must not collapse into 13-zero series (AVS2025000000002).
        if (invoiceNo.Length > 0 && IsShortCommercialNo(invoiceNo))
        {
            // The label is re-parsed so that its aliases (for example SA2023000000027 for
            // SA-2023-27) can reach the 85 threshold against ledger or file keys.
            var labelKeys = FromText(invoiceNo);
            var labelAgreesWithLedger = ledgerNums.Any(e =>
                labelKeys.Any(l => ScorePair(e, l) >= 85));
            var labelAgreesWithFile = fileKeys.Any(f =>
                labelKeys.Any(l => ScorePair(f, l) >= 85));

            if (labelAgreesWithLedger || labelAgreesWithFile)
                return invoiceNo;
        }

        // Candidates shorter than eight characters are dropped. File keys come first, so on equal
        // scores they win, because the loop below only replaces the best score with a strictly
        // higher one.
        var candidates = fileKeys
            .Concat(string.IsNullOrWhiteSpace(profile.FullText) ? Array.Empty<string>() : FromText(profile.FullText))
            .Concat(string.IsNullOrWhiteSpace(invoiceNo) ? Array.Empty<string>() : FromText(invoiceNo))
            .Where(s => s.Length >= 8)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        string? best = null;
        var bestScore = 0;
        foreach (var ledger in ledgerNums)
        foreach (var candidate in candidates)
        {
            var score = ScorePair(ledger, candidate);
            if (score <= bestScore) continue;
            bestScore = score;
            best = candidate;
        }

        // 85 is the acceptance bar. Only same-identity (86, 92), FT-stripped (96), exact (100),
        // same-series (95, 88) and short bare (90) scores pass it; 82 and 60 do not.
        if (bestScore >= 85 && !string.IsNullOrWhiteSpace(best))
        {
            // Even when a long candidate matched, a short commercial invoice number is shown as
            // written rather than as its padded key.
            if (invoiceNo.Length > 0 && IsShortCommercialNo(invoiceNo))
                return invoiceNo;

            return FormatKey(best);
        }

        if (invoiceNo.Length > 0)
            return invoiceNo;

        return fileKeys.FirstOrDefault() ?? "";
    }

    /// <summary>Short commercial numbers: 700/2025, 35/700, GW20260100, GW2026-0100.</summary>
    public static bool IsShortCommercialNo(string? value)
    {
        // Recognizes short forms in this order: "seq/year", then "yy/seq" with seq outside
        // 2000–2099, then, on the compact form, letters+year+1–5 digits with fewer than 12 digits
        // in total, letters+yy+3–5 digits with 5–8 digits, and 3–5 digits followed by a year.
        // "GW20260100" passes the third check: GW, 2026, 0100, 8 digits.
        var v = (value ?? "").Trim();
        // Anything under five characters, including null and empty, is never treated as a short
        // number.
        if (v.Length < 5) return false;

        if (Regex.IsMatch(v, @"^\d{3,5}\s*[/-]\s*20\d{2}$")) return true;
        if (Regex.IsMatch(v, @"^\d{2}\s*[/-]\s*\d{3,5}$"))
        {
            var m = Regex.Match(v, @"^\d{2}\s*[/-]\s*(\d{3,5})$");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var seq)
                && (seq < 2000 || seq > 2099))
                return true;
        }

        var compact = Compact(value);
        if (compact.Length < 6) return false;

        if (Regex.IsMatch(compact, @"^[A-ZÇĞİÖŞÜ]{2,5}20\d{2}\d{1,5}$", RegexOptions.IgnoreCase)
            && Digits(compact).Length < 12)
            return true;

        if (Regex.IsMatch(compact, @"^[A-ZÇĞİÖŞÜ]{2,5}\d{2}\d{3,5}$", RegexOptions.IgnoreCase)
            && Digits(compact).Length is >= 5 and <= 8)
            return true;

        if (Regex.IsMatch(compact, @"^\d{3,5}20\d{2}$") && compact.Length is >= 7 and <= 9)
            return true;

        return false;
    }

    /// <summary>
    /// Returns series+number only when Split finds a series of at least two characters and a number
    /// of at least ten digits. Any other input comes back as the plain compact string.
    /// </summary>
    static string FormatKey(string compact)
    {
        var c = Compact(compact);
        var (series, seq) = Split(c);
        if (series.Length >= 2 && seq.Length >= 10)
            return series + seq;
        return c;
    }

    /// <summary>
    /// For each purchase-list key, it first tries a scored match against every key parsed from the
    /// text. Failing that, it accepts a literal substring hit of that key's compact form (eight or
    /// more characters) inside the compacted text, which catches numbers glued to neighbouring
    /// words.
    /// </summary>
    public static bool TextHasAnyKey(string? text, IReadOnlyList<string> excelKeys)
    {
        if (excelKeys.Count == 0 || string.IsNullOrWhiteSpace(text)) return false;
        var fromText = FromText(text);
        foreach (var k in excelKeys)
        {
            foreach (var t in fromText)
            {
                if (Same(k, t)) return true;
            }

            var ek = Compact(k);
            if (ek.Length >= 8
                && Compact(text).Contains(ek, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Keys from all texts are merged and deduplicated case-insensitively, keeping first-seen
    /// order. Null entries give no keys.
    /// </summary>
    public static List<string> KeysFromLedgerTexts(IEnumerable<string?> texts)
    {
        var keys = new List<string>();
        foreach (var text in texts)
            keys.AddRange(FromText(text));
        return keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Ticari seri says file belongs to another invoice -> do not treat as matchable.</summary>
    public static bool FileNameMightMatch(IReadOnlyList<string> excelKeys, string? fileName)
    {
        // Every uncertain case returns true, so a document is excluded only when its file name
        // names a concrete invoice and no purchase-list key scores above zero against it.
        if (excelKeys.Count == 0) return true;
        if (!HasMatchableFileKey(fileName)) return true;

        var fileKeys = FromFileName(fileName);
        if (fileKeys.Count == 0) return true;

        foreach (var ek in excelKeys)
        {
            foreach (var fk in fileKeys)
            {
                if (ScorePair(ek, fk) > 0) return true;
            }
        }

        return false;
    }

    public static List<ImportedDocument> FilterByExcelKeys(IEnumerable<ImportedDocument> docs, IReadOnlyList<string> excelKeys)
    {
        // The input is reused as-is when it is already a List. When no keys exist, or when the
        // filter would leave nothing, the full list is returned instead of an empty one.
        var all = docs as List<ImportedDocument> ?? docs.ToList();
        if (excelKeys.Count == 0 || all.Count == 0) return all;

        var byFile = all.Where(d => FileNameMightMatch(excelKeys, d.FileName)).ToList();
        return byFile.Count > 0 ? byFile : all;
    }

    /// <summary>Precomputed file keys for Excel matching.</summary>
    public static InvoiceMatchPrep? TryPrepareMatch(ImportedDocument doc, DocumentProfile profile)
    {
        if (!profile.IsInvoice) return null;
        // Pure accounting slips, and documents whose preferred invoice-page tokens are empty, get
        // no prep. Callers must treat null as "not matchable".
        if (InvoiceAnalyzer.IsPureAccountingSlip(profile.FullText, doc.FileName, profile.Tokens)) return null;
        var invoiceTokens = InvoiceAnalyzer.PreferInvoicePageTokens(profile.Tokens);
        if (invoiceTokens.Count == 0) return null;

        var fileKeys = FromFileName(doc.FileName);

        var combined = new List<string>();
        // The invoice-number keys are added before the file and full-text keys, so Distinct keeps
        // their spelling when the same key appears more than once.
        combined.AddRange(FromText(profile.InvoiceNumber));
        combined.AddRange(fileKeys);
        if (!string.IsNullOrWhiteSpace(profile.FullText))
            combined.AddRange(FromText(profile.FullText));

        var docKeys = combined.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        return new InvoiceMatchPrep
        {
            Doc = doc,
            Profile = profile,
            InvoiceTokens = invoiceTokens,
            FileKeys = fileKeys,
            DocKeys = docKeys
        };
    }

    public static int MatchScore(string excelText, InvoiceMatchPrep prep) =>
        ScoreKeys(excelText, prep.Doc, prep.Profile, prep.FileKeys, prep.DocKeys);

    /// <summary>File key is the primary purchase-list column; invoice number confirms when it is a real series key.</summary>
    public static int MatchScore(string excelText, ImportedDocument doc, DocumentProfile profile)
    {
        // Builds the same key sets as TryPrepareMatch without keeping them, then defers to
        // ScoreKeys. Use the prep overload when one document is scored against many rows.
        if (!profile.IsInvoice) return 0;
        if (InvoiceAnalyzer.IsPureAccountingSlip(profile.FullText, doc.FileName, profile.Tokens)) return 0;

        var fileKeys = FromFileName(doc.FileName);

        var combined = new List<string>();
        var fullText = profile.FullText ?? "";
        combined.AddRange(FromText(profile.InvoiceNumber));
        combined.AddRange(fileKeys);
        if (!string.IsNullOrWhiteSpace(fullText))
            combined.AddRange(FromText(fullText));

        var docKeys = combined.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return ScoreKeys(excelText, doc, profile, fileKeys, docKeys);
    }

    static int ScoreKeys(string excelText, ImportedDocument doc, DocumentProfile profile,
        List<string> fileKeys, List<string> docKeys)
    {
        // Returns zero when the purchase-list text yields no key. Otherwise it takes the best
        // file-name score, applies the invoice-likeness gate, and then lets any document key raise
        // that score.
        var expectedKeys = FromText(excelText);
        if (expectedKeys.Count == 0) return 0;

        var bestFile = 0;
        foreach (var e in expectedKeys)
        {
            foreach (var f in fileKeys)
                bestFile = Math.Max(bestFile, ScorePair(e, f));
        }

        var fullText = profile.FullText ?? "";
        // This gate always passes when profile.IsInvoice is true, which both MatchScore entry
        // points already require. The other checks only matter for callers that bypass them.
        if (!(profile.IsInvoice
              || InvoiceAnalyzer.IsLikelyInvoice(fullText, doc.FileName)
              || InvoiceAnalyzer.HasForeignInvoiceBody(fullText)
              || InvoiceAnalyzer.HasTravelTicketBody(fullText)))
            return 0;

        // With no document keys, only a strong file-name score (85 or more) is kept.
        if (docKeys.Count == 0)
            return bestFile >= 85 ? bestFile : 0;

        var bestDoc = bestFile;
        foreach (var e in expectedKeys)
        {
            foreach (var d in docKeys)
                bestDoc = Math.Max(bestDoc, ScorePair(e, d));
        }

        return bestDoc;
    }

    /// <summary>
    /// Two keys count as the same invoice at any positive score; for example, 60 for two identical
    /// bare digit runs of twelve or more digits.
    /// </summary>
    public static bool Same(string? a, string? b) => ScorePair(a, b) > 0;

    public static void CheckSavedMatches()
    {
        // Throws on the first failing case, with the case name appended to the message. Nothing
        // after it runs.
        void Need(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException("Eşleme koruması bozuldu: " + name);
        }

        // Each line pins one outcome of Same, FromText or HasMatchableFileKey. Examples: identical
        // keys match; 140 and 40 under the same 16-digit series do not; a key missing one padding
        // zero, such as HPR202600000454 against HPR2026000000454, does; and a digit-led series
        // such as 651 never matches a lettered series such as CIS with the same number.
        Need(Same("AVS2026000000140", "AVS2026000000140"), "aynı tam numara");
        Need(!Same("AVS2026000000140", "AVS2026000000040"), "140 ile 40 ayrı fatura");
        Need(!Same("AVS2025000000193", "AVS2025000000200"), "komşu AVS numaraları");
        Need(Same("I01202500002905", "I012025000002905"), "bir sıfır eksik GİB");
        Need(Same("I01202500001927", "I012025000001927"), "bir sıfır eksik I01 1927");
        Need(Same("I03202600000033", "I032026000000033"), "bir sıfır eksik I03");
        Need(Same("HPR202600000454", "HPR2026000000454"), "bir sıfır eksik HPR");
        Need(Same("HPR202500001789", "HPR2025000001789"), "bir sıfır eksik HPR 1789");
        Need(Same("651202600000948", "6512026000000948"), "bir sıfır eksik sayısal seri");
        Need(Same("651202600000947", "6512026000000947"), "bir sıfır eksik 651 947");
        Need(Same("652202600000003", "6522026000000003"), "bir sıfır eksik 652");
        Need(Same("4A4202600000001", "4A42026000000001"), "rakamla başlayan seri");
        Need(!Same("6512026000000140", "6512026000000040"), "sayısal seride 140 ile 40");
        Need(!Same("6512026000000948", "6522026000000948"), "farklı sayısal seri");
        Need(!Same("6512026000000948", "CIS2026000000948"), "sayısal seri harf serisiyle karışmaz");
        Need(FromText("651202600000948 CEVA HAY").Any(k => Same(k, "6512026000000948")), "sayısal seri metinden");
        Need(FromText("HPR202600000454 HIPRA").Any(k => Same(k, "HPR2026000000454")), "HPR metinden duruyor");
        Need(!HasMatchableFileKey("2026 - 150 - Hıpra.pdf"), "yıl hesap firma paketi");
        Need(!HasMatchableFileKey("2026 - 150 - Ceva.pdf"), "kısa firma adı paketi");
        Need(HasMatchableFileKey("FMT202500000674.pdf"), "tek fatura dosya adı");
        Need(HasMatchableFileKey("HPR2026000000454.pdf"), "tam GİB dosya adı");
        Need(Same("SA202327", "SA2023000022327"), "kısa ticari 27 ile 22327");
        Need(!HasMatchableFileKey("2025 - 600 - AVS serisi.pdf"), "seri PDF tek fatura dosyası değil");
    }


    static int ScorePair(string? a, string? b)
    {
        // Keys under six compact characters never score. Checks run from strongest to weakest:
        // exact 100, equal after FT removal 96, same year and compatible sequence 92 or 86, then
        // the Split-based series and number rules.
        var ca = Compact(a);
        var cb = Compact(b);
        if (ca.Length < 6 || cb.Length < 6) return 0;
        if (string.Equals(ca, cb, StringComparison.OrdinalIgnoreCase)) return 100;

        // Vendor prefix (FT…) is not part of the invoice identity.
        var strippedA = StripFtCompactPrefix(ca);
        var strippedB = StripFtCompactPrefix(cb);
        if (!string.Equals(strippedA, ca, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(strippedB, cb, StringComparison.OrdinalIgnoreCase))
        {
            // If either side had an FT prefix, both sides continue in stripped form even when they
            // differ, so later rules compare VEN… with VEN….
            if (string.Equals(strippedA, strippedB, StringComparison.OrdinalIgnoreCase)
                && strippedA.Length >= 6)
                return 96;
            ca = strippedA;
            cb = strippedB;
        }

        // Example: HPR202600000454 and HPR2026000000454 both read as series HPR, year 2026,
        // sequence 454, giving 92. SA202327 and SA2023000022327 read as SA/2023/27 and
        // SA/2023/22327; 22327 ends in 27, so the score is 86.
        if (TryVendorIdentity(ca, out var idA) && TryVendorIdentity(cb, out var idB)
            && idA.year == idB.year && SameVendorSeq(ca, cb, idA.seq, idB.seq))
        {
            // A blank series, which comes from the digit-only identity forms, is accepted against
            // any series here. Two different non-blank series fall through to the Split rules
            // below.
            if (string.IsNullOrWhiteSpace(idA.series) || string.IsNullOrWhiteSpace(idB.series)
                || string.Equals(idA.series, idB.series, StringComparison.OrdinalIgnoreCase))
            {
                if (idA.seq != idB.seq)
                    return 86;
                return 92;
            }
        }

        var (seriesA, numberA) = Split(ca);
        var (seriesB, numberB) = Split(cb);
        seriesA = StripFtSeriesPrefix(seriesA);
        seriesB = StripFtSeriesPrefix(seriesB);

        if (seriesA.Length >= 2 && seriesB.Length >= 2)
        {
            // Two real series that differ score 0, and no later rule can raise that. This keeps
            // 651… and 652… apart.
            if (!string.Equals(seriesA, seriesB, StringComparison.OrdinalIgnoreCase))
                return 0;
            if (numberA.Length >= 6 && numberA == numberB) return 95;
            if (numberA.Length >= 6 && numberB.Length >= 6)
            {
                var longest = numberA.Length >= numberB.Length ? numberA : numberB;
                var shortest = numberA.Length < numberB.Length ? numberA : numberB;
                var pad = longest.Length - shortest.Length;
                // The longer number must start with the whole shorter one and be 1–6 digits
                // longer. For example, "2026000000140" against "202600000014" is one digit longer
                // and scores 88.
                if (pad >= 1 && pad <= 6 && longest.StartsWith(shortest, StringComparison.Ordinal))
                    return 88;
            }

            return 0;
        }

        // Seri olmadan aynı rakam dizisi: kısa no güçlü, uzun no zayıf eşleşme.
        if (seriesA.Length == 0 && seriesB.Length == 0
            && numberA.Length >= 6 && numberA == numberB)
        {
            // A shared bare run under twelve digits is a fairly specific short number (90). Longer
            // bare runs share too much year-and-padding structure, so they score only 60.
            if (numberA.Length < 12) return 90;
            return 60;
        }

        // Excel keeps one leading 0 after series; whole-Y OCR adds more (07201… vs real GİB).
        if (seriesA.Length >= 2 && seriesB.Length == 0
            && numberB.Length >= 6 && numberA.Length >= 6)
        {
            if (numberA == numberB) return 90;
            // The bare number may extend the series side's number by up to six trailing digits and
            // scores 82. That is below the 85 bar used by display and by file-only scoring.
            if (numberB.StartsWith(numberA, StringComparison.Ordinal)
                && numberB.Length - numberA.Length <= 6)
                return 82;
        }

        if (seriesB.Length >= 2 && seriesA.Length == 0
            && numberA.Length >= 6 && numberB.Length >= 6)
        {
            if (numberA == numberB) return 90;
            if (numberA.StartsWith(numberB, StringComparison.Ordinal)
                && numberA.Length - numberB.Length <= 6)
                return 82;
        }

        return 0;
    }

    static string StripFtSeriesPrefix(string series)
    {
        // The leading "FT" is removed only if at least one letter remains after it. "FTVEN"
        // becomes "VEN"; "FT12" and "FT" stay as they are.
        var s = (series ?? "").ToUpperInvariant();
        if (!s.StartsWith("FT", StringComparison.Ordinal) || s.Length < 4) return s;
        if (!s.Substring(2).Any(char.IsLetter)) return s;
        return s.Substring(2);
    }

    /// <summary>Compact "FTVEN2009000000002" -> "VEN2009000000002".</summary>
    static string StripFtCompactPrefix(string compact)
    {
        var c = Compact(compact);
        // The prefix is removed only from keys of ten or more characters whose remainder has both
        // a letter and a digit. "FT2025000001234" is kept whole because its remainder has no
        // letter.
        if (!c.StartsWith("FT", StringComparison.OrdinalIgnoreCase) || c.Length < 10) return c;
        var rest = c.Substring(2);
        if (!rest.Any(char.IsLetter) || !rest.Any(char.IsDigit)) return c;
        return rest;
    }

    /// <summary>
    /// Tries the patterns in a fixed order and stops at the first that succeeds: letters+year+short
    /// seq, letters+yy+seq, digits yy+seq, letters+padded seq+year, padded seq+year, 3-character
    /// unit+year+8–9 digits, and then two Split-based forms. For example, "GW25123" gives GW / 2025
    /// / 123, and "0000007002025" gives blank series / 2025 / 700.
    /// </summary>
    static bool TryVendorIdentity(string compact, out (string series, int year, int seq) id)
    {
        id = default;
        var c = Compact(compact);
        if (c.Length < 6) return false;

        var yearFirst = Regex.Match(c, @"^([A-ZÇĞİÖŞÜ]{2,5})(20\d{2})(\d{1,5})$", RegexOptions.IgnoreCase);
        // The under-12-digits limit keeps full 16-character numbers out of this short form;
        // otherwise SA2023000022327 would read as sequence 22327 here.
        if (yearFirst.Success && Digits(c).Length < 12)
        {
            id = (yearFirst.Groups[1].Value.ToUpperInvariant(),
                int.Parse(yearFirst.Groups[2].Value),
                int.Parse(yearFirst.Groups[3].Value));
            return id.seq > 0;
        }

        var yySeq = Regex.Match(c, @"^([A-ZÇĞİÖŞÜ]{2,5})(\d{2})(\d{3,5})$", RegexOptions.IgnoreCase);
        if (yySeq.Success)
        {
            var digitsOnly = Digits(c);
            if (digitsOnly.Length is >= 5 and <= 8)
            {
                var yy = int.Parse(yySeq.Groups[2].Value);
                var seq = int.Parse(yySeq.Groups[3].Value);
                if (yy is >= 10 and <= 39 && seq > 0)
                {
                    id = (yySeq.Groups[1].Value.ToUpperInvariant(), 2000 + yy, seq);
                    return true;
                }
            }
        }

        var digits = Regex.Match(c, @"^(\d{2})(\d{3,5})$");
        if (digits.Success && c.Length is >= 5 and <= 8)
        {
            var yy = int.Parse(digits.Groups[1].Value);
            var seq = int.Parse(digits.Groups[2].Value);
            // Sequence values 2000–2099 are rejected so that a trailing year is not read as a
            // sequence.
            if (yy is >= 10 and <= 39 && seq > 0 && seq is < 2000 or > 2099)
            {
                id = ("", 2000 + yy, seq);
                return true;
            }
        }

        var paddedYearFirst = Regex.Match(c, @"^([A-ZÇĞİÖŞÜ]{2,5})0*(\d{3,5})(20\d{2})$", RegexOptions.IgnoreCase);
        if (paddedYearFirst.Success)
        {
            id = (paddedYearFirst.Groups[1].Value.ToUpperInvariant(),
                int.Parse(paddedYearFirst.Groups[3].Value),
                int.Parse(paddedYearFirst.Groups[2].Value));
            return id.seq > 0;
        }

        var yearOnlyPadded = Regex.Match(c, @"^0*(\d{3,5})(20\d{2})$");
        if (yearOnlyPadded.Success && c.Length is >= 7 and <= 16)
        {
            id = ("", int.Parse(yearOnlyPadded.Groups[2].Value), int.Parse(yearOnlyPadded.Groups[1].Value));
            return id.seq > 0;
        }

        // GİB standalone: 3 haneli seri + yıl + fatura seq (8-9 hane).
        var gibInvoiceSerial = Regex.Match(c, @"^([A-Z0-9]{3})(20\d{2})(\d{8,9})$", RegexOptions.IgnoreCase);
        if (gibInvoiceSerial.Success && int.TryParse(gibInvoiceSerial.Groups[3].Value, out var gibSeq) && gibSeq > 0)
        {
            id = (gibInvoiceSerial.Groups[1].Value.ToUpperInvariant(),
                int.Parse(gibInvoiceSerial.Groups[2].Value),
                gibSeq);
            return true;
        }

        var (prefix, suffixRaw) = Split(c);
        // Example for the trimmed branch: "AB00202612" splits into AB / "00202612", trims to
        // "202612", and gives year 2026, sequence 12.
        if (prefix.Length < 2 || suffixRaw.Length < 6) return false;

        // Leading zeros before year + short seq: 00202600004 → year 2026, invoice #4.
        var suffix = suffixRaw.TrimStart('0');
        if (suffix.Length == 0) return false;
        var len = suffix.Length;
        if (len is >= 6 and <= 8 && Regex.IsMatch(suffix, @"^20\d{2}\d{1,4}$"))
        {
            var year = int.Parse(suffix.Substring(0, 4));
            var seq = int.Parse(suffix.Substring(4));
            if (seq > 0 && seq < 100000)
            {
                id = (prefix, year, seq);
                return true;
            }
        }

        len = suffixRaw.Length;
        // A 12–13 digit number of the form year + 8–9 digits keeps its zero padding inside the int
        // sequence. SA2023000022327 gives year 2023, sequence 22327.
        if (len is >= 12 and <= 13
            && Regex.IsMatch(suffixRaw, @"^20\d{2}\d{8,9}$"))
        {
            var year = int.Parse(suffixRaw.Substring(0, 4));
            var seq = int.Parse(suffixRaw.Substring(4));
            if (seq > 0)
            {
                id = (prefix, year, seq);
                return true;
            }
        }

        return false;
    }

    static bool SameVendorSeq(string a, string b, int seqA, int seqB)
    {
        // Equal sequences always pass. Two long 16-character numbers with different sequences
        // never pass. Any other pair passes only by the suffix rule in CompatibleSeq.
        if (seqA == seqB) return true;

        // 16'lık GİB seri no: MMM + yıl + sıra (13 hane) — AES20261640 ≠ AES20261040.
        // Yıl+sıra alt dizisi (legacy 9×0 seri) burada kabul edilmez.
        if (IsLongGibSerial(a) && IsLongGibSerial(b))
            return false;

        // Never accept 140 vs 40 — those are separate invoices on purchase lists.
        return CompatibleSeq(seqA, seqB);
    }

    static bool IsLongGibSerial(string? compact)
    {
        // FT is removed first, then one of two checks must hold: a 3-character alphanumeric unit +
        // year + 8–9 digits, or a Split number of 12–13 digits in year + 8–9 digit form.
        // AES2026000001640 passes the first check.
        var c = Compact(StripFtCompactPrefix(compact ?? ""));
        if (Regex.IsMatch(c, @"^[A-Z0-9]{3}20\d{2}\d{8,9}$", RegexOptions.IgnoreCase))
            return true;

        var (p, s) = Split(c);
        return s.Length is >= 12 and <= 13 && Regex.IsMatch(s, @"^20\d{2}\d{8,9}$");
    }

    static bool CompatibleSeq(int a, int b)
    {
        if (a == b) return true;

        // The smaller value must be 10–99999, and its decimal text must be a proper suffix of the
        // larger's. For example, 27 and 22327 pass, while 4 and 14 fail because the smaller value
        // is under 10.
        var longer = Math.Max(a, b);
        var shorter = Math.Min(a, b);
        if (shorter <= 0 || shorter >= 100000) return false;

        if (shorter < 10) return false;

        var ls = longer.ToString();
        var ss = shorter.ToString();
        return ls.EndsWith(ss, StringComparison.Ordinal)
               && ls.Length > ss.Length;
    }

    /// <summary>
    /// Yields three spellings of one series/year/sequence: unpadded, year+sequence left-padded to
    /// 13 digits, and sequence padded to 9 digits after the year. For SA, 2023, 27 these are
    /// SA202327, SA0000000202327 and SA2023000000027.
    /// </summary>
    static IEnumerable<string> VendorAliases(string series, int year, int seq)
    {
        series = series.ToUpperInvariant();
        yield return $"{series}{year}{seq}";
        var core = $"{year}{seq}";
        yield return series + core.PadLeft(13, '0');
        yield return $"{series}{year}{seq.ToString().PadLeft(9, '0')}";
    }

    static void AddWithAliases(List<string> keys, string? value)
    {
        // The compact, FT-stripped form is always added. Aliases are added only for a readable
        // short identity that is not already a long 16-character number and whose sequence is
        // under 100000.
        var c = Compact(value);
        c = StripFtCompactPrefix(c);
        Add(keys, c);
        if (!TryVendorIdentity(c, out var id)) return;
        if (IsLongGibSerial(c)) return;
        if (id.seq >= 100000) return;
        foreach (var alias in VendorAliases(id.series, id.year, id.seq))
            Add(keys, alias);
    }

    static (string series, string number) Split(string compact)
    {
        // Example: FMT202500000674 gives FMT / 202500000674.
        var m = CompactSeries.Match(compact);
        if (m.Success)
            return (m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value);

        // Prefix letters glued to a year-led digit run.
        var embeddedYear = YearDigits.Match(compact);
        // Handles series that start with a digit. "4A4202600000001" fails the anchored pattern,
        // but the year run found at index 3 leaves prefix "4A4", which has a letter, so the result
        // is 4A4 / 202600000001.
        if (embeddedYear.Success && embeddedYear.Index > 0)
        {
            var prefix = compact.Substring(0, embeddedYear.Index);
            if (prefix.Length >= 2 && prefix.Any(char.IsLetter))
                return (prefix.ToUpperInvariant(), embeddedYear.Value);
        }

        if (compact.All(char.IsDigit))
            return ("", compact);

        // As a last resort, letters and digits are pulled apart wherever they occur. A letter run
        // of two or more with five or more digits gives (letters, digits). Otherwise the series is
        // empty and the number is the digits if there are ten or more, else the whole compact
        // string.
        var digits = Digits(compact);
        var letters = new string(compact.Where(char.IsLetter).ToArray());
        if (letters.Length >= 2 && digits.Length >= 10)
            return (letters.ToUpperInvariant(), digits);
        if (letters.Length >= 2 && digits.Length is >= 5 and < 10)
            return (letters.ToUpperInvariant(), digits);
        return ("", digits.Length >= 10 ? digits : compact);
    }

    static void Add(List<string> keys, string value)
    {
        // The stored value is the compact form. Anything under six characters is dropped, and the
        // case-insensitive check keeps one entry per key in first-added order.
        var c = Compact(value);
        if (c.Length < 6) return;
        if (!keys.Contains(c, StringComparer.OrdinalIgnoreCase)) keys.Add(c);
    }
}
