/*
 * Finds invoice total amounts in OCR token streams and picks the payable, goods or labeled total
 * for a document's currency. ExtractTotalsByPhrase searches the joined, normalized text for each
 * phrase in TotalPhrases and parses the amount that follows. It then ties that amount back to a
 * token by scoring position against the label tokens; LinkNearbyTotalAmount does a similar link
 * row by row. LabeledTotal, PayableTotal and GoodsTotal filter totals by normalized description
 * keys and pass the hits to PickAmountForDocCurrency, which for foreign documents rejects
 * TL-column picks through IsWrongFxPick and falls back to FindFxSibling. TlFactor, ToTl, Tolerance
 * and NearLedger convert amounts to TL and compare them with currency-dependent slack.
 */
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

/// <summary>
/// Ödenecek / Vergiler Dahil / Genel Toplam with fuzz-tolerant OCR amounts.
/// </summary>
public static partial class InvoiceLines
{
    /// <summary>
    /// Find total amounts by phrase on the joined, normalized token stream.
    /// </summary>
    private static List<InvoiceLine> ExtractTotalsByPhrase(IReadOnlyList<TextToken> tokens, string preferCurrency)
    {
        // Tokens are joined with single spaces in their given order, so a phrase whose words sit
        // in separate tokens can still match the flat text.
        string flat = string.Join(" ", tokens.Select(t => t.Text));
        string norm = LedgerColumns.Normalize(flat);
        // A page whose normalized text is shorter than 20 characters yields no totals at all.
        if (norm.Length < 20)
            return [];

        var hits = new List<InvoiceLine>();
        foreach ((string type, string[] phrases) in TotalPhrases)
        {
            foreach (string phrase in phrases)
            {
                // from moves past each match, so every non-overlapping occurrence of the phrase is
                // handled, and occurrence records which one this is so the same occurrence can be
                // found again among the tokens.
                int from = 0;
                int occurrence = 0;
                for (; ; )
                {
                    int pos = norm.IndexOf(phrase, from, StringComparison.Ordinal);
                    if (pos < 0) break;
                    occurrence++;
                    from = pos + phrase.Length;
                    // Only the first 80 characters after the phrase are searched for its amount.
                    string tail = norm[(pos + phrase.Length)..];
                    if (tail.Length > 80) tail = tail[..80];

                    // OCR-split amounts: "1.327,45" as "1.327,45" or "1.327,4 5" / "1.327,4” 5" / "1 .327, 45"
                    string amountChunk = "";
                    // Tries a split amount first: for "1.32 7,45" the groups are "1.32", "7" and
                    // "45", and TryGlueSplitAmount receives "1.32" and "7,45".
                    Match shred = Regex.Match(tail,
                        @"[:\s]*(\d{1,3}[.,]\d{1,2}[oOcC]?)\s+(\d{1,3}),(\d{2})(?:\s*(?:tl|try))?");
                    if (shred.Success && TryGlueSplitAmount(
                            shred.Groups[1].Value, shred.Groups[2].Value + "," + shred.Groups[3].Value,
                            out string glued, out _))
                        amountChunk = glued;
                    else
                    {
                        // The alternatives are tried in order: a grouped amount with comma
                        // decimals ("1.327,45" or "1 327,45"), then any "n,nn", then a dot-grouped
                        // integer such as "1.327". If none of them matches, this occurrence adds
                        // no line.
                        Match m = Regex.Match(tail, @"[:\s]*(\d{1,3}(?:[.\s]\d{3})+,\d{2}|\d+,\d{2}|\d{1,3}(?:\.\d{3})+)(?:\s*(?:tl|try))?");
                        if (!m.Success) continue;
                        amountChunk = m.Groups[1].Value;
                    }

                    if (!InvoiceAnalyzer.TryParseAmount(amountChunk, out decimal parsed)) continue;
                    // Parsed amounts below 0.5 are dropped.
                    if (parsed < 0.5m) continue;

                    // Find the token that holds this number on the page/row
                    TextToken numTok = null;
                    string curSeen = "";
                    // Tokens are merged while sorted by ascending Y and then re-sorted by
                    // descending Y, matching the order of orderedToks. All three lists are rebuilt
                    // for every occurrence.
                    var merged = MergeSplitAmountTokens(tokens.OrderBy(t => t.Page).ThenBy(t => t.Bounds.Y).ThenBy(t => t.Bounds.X).ToList());
                    merged = merged.OrderBy(t => t.Page).ThenByDescending(t => t.Bounds.Y).ThenBy(t => t.Bounds.X).ToList();
                    var orderedToks = tokens.OrderBy(t => t.Page).ThenByDescending(t => t.Bounds.Y).ThenBy(t => t.Bounds.X).ToList();
                    var phraseToks = FindTokensForNeedle(orderedToks, phrase);
                    int skipToks = 0;
                    // To reach occurrence N, the search restarts N−1 times, each time just after
                    // the first token of the previous match. For occurrence 3 that means two
                    // restarts. IndexOf finds the same token objects in orderedToks because the
                    // sublists share them.
                    for (int n = 1; n < occurrence && phraseToks.Count > 0; n++)
                    {
                        skipToks = orderedToks.IndexOf(phraseToks[0], skipToks) + 1;
                        phraseToks = FindTokensForNeedle(orderedToks.Skip(skipToks).ToList(), phrase);
                    }
                    // If the label tokens are not found, phraseRight is 0, labelMidY is NaN (so
                    // later row checks drop out) and labelPage 0 turns off the page filter.
                    double phraseRight = phraseToks.Count > 0
                        ? phraseToks.Max(t => t.Bounds.X + t.Bounds.Width)
                        : 0;
                    double labelMidY = phraseToks.Count > 0
                        ? phraseToks.Average(t => t.Bounds.Y + t.Bounds.Height / 2)
                        : double.NaN;
                    int labelPage = phraseToks.FirstOrDefault()?.Page is int lp && lp > 0 ? lp : 0;

                    var candidates = new List<(TextToken Tok, string Cur, double Score)>();
                    for (int ti = 0; ti < merged.Count; ti++)
                    {
                        TextToken tok = merged[ti];
                        if (!TryReadMoneyToken(tok, out decimal v, out string ct)) continue;
                        // Only tokens whose own value is within 0.02 of the amount parsed from the
                        // text are candidates.
                        if (Math.Abs(v - parsed) > 0.02m) continue;
                        // A token with page 0 counts as page 1 when it is compared with the
                        // label's page.
                        int pg = tok.Page == 0 ? 1 : tok.Page;
                        if (labelPage > 0 && pg != labelPage) continue;
                        double midY = tok.Bounds.Y + tok.Bounds.Height / 2;
                        double dy = double.IsNaN(labelMidY) ? 0 : Math.Abs(midY - labelMidY);
                        double dx = tok.Bounds.X - phraseRight;
                        // Lower is better. For example, dy 2 and dx 100 give 10 + 2 = 12; a token
                        // ending more than 20 units left of the label costs 80; and a centre more
                        // than 5 units past labelMidY adds 40. When labelMidY is NaN, that last
                        // comparison is false.
                        double score = dy * 5
                            + (dx < -20 ? 80 : Math.Max(0, dx) * 0.02)
                            + (midY > labelMidY + 5 ? 40 : 0); // same row beats row above
                        // The currency is taken from the token's own text, and otherwise from
                        // CurrencyNear around its position in merged.
                        candidates.Add((tok, ct.Length > 0 ? ct : CurrencyNear(merged, ti), score));
                    }
                    if (candidates.Count > 0)
                    {
                        // The lowest score wins, and ties go to the token with the smaller Y.
                        var pick = candidates.OrderBy(h => h.Score).ThenBy(h => h.Tok.Bounds.Y).First();
                        numTok = pick.Tok;
                        curSeen = pick.Cur;
                    }

                    // When the chosen token gave no currency, the line is recorded as TRY.
                    if (curSeen.Length == 0 && tail.Contains("tl", StringComparison.OrdinalIgnoreCase))
                        curSeen = "TRY";
                    if (curSeen.Length == 0)
                        curSeen = "TRY";

                    // Each phrase occurrence with a parsable amount adds one line, so the same
                    // amount can appear under several phrases. Without a matched token the line
                    // gets page 1, an empty rectangle and empty Raw text.
                    hits.Add(new InvoiceLine
                    {
                        Amount = Math.Abs(parsed),
                        Description = phrase,
                        Currency = curSeen,
                        Page = numTok?.Page > 0 ? numTok.Page : 1,
                        Bounds = numTok is not null ? PadAmount(numTok.Bounds) : new PdfRect(),
                        Raw = numTok?.Text ?? "",
                        IsTotal = true
                    });
                }
            }
        }

        return hits;
    }

    private static List<TextToken> FindTokensForNeedle(List<TextToken> ordered, string needle)
    {
        // The needle is split into words, and each word must line up with one consecutive token.
        string[] parts = needle.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        if (parts.Length == 0) return [];
        // Only the first match is returned; callers pass a shortened list to reach a later
        // occurrence of the phrase.
        for (int start = 0; start < ordered.Count; start++)
        {
            bool ok = true;
            // Near the end of the list the inner loop stops when tokens run out, so a run that
            // matches only the remaining tokens is accepted and returned shorter than the needle.
            for (int k = 0; k < parts.Length && start + k < ordered.Count; k++)
            {
                string tn = LedgerColumns.Normalize(ordered[start + k].Text);
                string pn = LedgerColumns.Normalize(parts[k]);
                if (tn.Length == 0) { ok = false; break; }
                // Containment works in either direction, so the part "genel" matches the token
                // "genel" and also a clipped token "gen".
                if (!tn.Contains(pn, StringComparison.Ordinal) && !pn.Contains(tn, StringComparison.Ordinal)) { ok = false; break; }
            }
            if (ok) return [.. ordered.Skip(start).Take(parts.Length)];
        }
        return [];
    }

    /// <summary>Money on its own token — not TCKN/tax-no/date (no TL). Rejects decimal-only tokens.</summary>
    private static bool TryReadMoneyToken(TextToken token, out decimal value, out string currency)
    {
        value = 0;
        currency = "";
        string raw = (token.Text ?? "").Trim();
        if (raw.Length == 0) return false;
        // Split OCR: "," / "." / "'06" / bare 2-digit cents — merge passes must run first.
        if (Regex.IsMatch(raw, @"^['`´]?,?\d{1,2}$") || raw is "." or "," or "',06")
            return false;
        // Tokens that begin with a quote or accent mark are never read as money.
        if (raw.StartsWith("'") || raw.StartsWith("`") || raw.StartsWith("´"))
            return false;
        // O, o or C after a digit becomes 0 when only such letters, digits and an optional
        // currency follow to the end: "1.327,4O" becomes "1.327,40".
        raw = Regex.Replace(raw, @"(?<=\d[.,\d]*)[OoC](?=[OoC\d]*(?:\s*(?:TL|TRY|USD|EUR|GBP|CHF|€|\$|£))?$)", "0");
        // The currency is read from the text before the currency markers are stripped below.
        currency = NormCurrencyCode(raw);
        string s = raw.Trim().Trim('(', ')');
        s = Regex.Replace(s, @"\s*(TL|TRY|USD|EUR|GBP|CHF|€|\$|£)\s*$", "", RegexOptions.IgnoreCase).Trim();
        s = Regex.Replace(s, @"^(TL|TRY|USD|EUR|GBP|CHF|€|\$|£)\s*", "", RegexOptions.IgnoreCase).Trim();
        s = s.Replace('\u00A0', ' ').Replace('\u202F', ' ').Trim();
        // If neither the stripped text nor the raw text looks like money, a last attempt drops a
        // trailing TL/TRY/USD/EUR from the raw text, ignoring case.
        if (!LooksInvoiceMoney(s) && !LooksInvoiceMoney(raw))
        {
            string alt = Regex.Replace(raw, @"(?i)(TL|TRY|USD|EUR)$", "");
            if (!LooksInvoiceMoney(alt)) return false;
            s = alt;
        }
        if (!InvoiceAnalyzer.TryParseAmount(s, out value)) return false;
        // The value keeps its sign, but anything with an absolute value below 0.5 is rejected.
        return Math.Abs(value) >= 0.5m;
    }

    private static bool IsGoodsColumnHeader(string norm)
    {
        // Text with total or payable wording is never a header. The text must pair "hizmet" with
        // "mal" or "urun" and contain "tutar", and then needs two HeaderLabels or one of miktar,
        // birim or sira. For example, "mal hizmet tutari miktar" passes.
        if (norm.Contains("toplam")) return false;
        if (norm.Contains("odenecek") || norm.Contains("vergiler dahil")) return false;
        if (!(norm.Contains("mal") && norm.Contains("hizmet")
              || norm.Contains("urun") && norm.Contains("hizmet"))) return false;
        if (!norm.Contains("tutar")) return false;
        int markers = HeaderLabels.Count(h => norm.Contains(h));
        return markers >= 2 || norm.Contains("miktar") || norm.Contains("birim") || norm.Contains("sira");
    }

    /// <summary>Amount for a label = nearest lines ON the same row (not the row below, not column headers).</summary>
    private static InvoiceLine LinkNearbyTotalAmount(
        List<TextToken> labelRow, List<List<TextToken>> rows, int index, string preferCurrency, string norm)
    {
        int page = labelRow.FirstOrDefault()?.Page ?? 1;
        // The label's position is the average vertical centre of its tokens, and its right edge is
        // the largest token right edge.
        double labelY = labelRow.Average(t => t.Bounds.Y + t.Bounds.Height / 2);
        double labelRight = labelRow.Max(t => t.Bounds.X + t.Bounds.Width);
        string wantCur = NormCurrency(preferCurrency);

        TextToken best = null;
        decimal bestVal = 0;
        string bestCur = "";
        double bestScore = double.MaxValue;

        // Keeps the lowest score across every call. Because the comparison is strict, earlier
        // calls win ties: the label row first, then the next two rows, then the row before.
        void consider(List<TextToken> candidateRow)
        {
            foreach ((TextToken t, decimal v, string c) in MoneyTokensWithCurrency(candidateRow))
            {
                // A page of 0 on either side matches any page.
                if (t.Page != 0 && page != 0 && t.Page != page) continue;
                double ty = t.Bounds.Y + t.Bounds.Height / 2;
                double dy = Math.Abs(ty - labelY);
                // Money more than 52 units away vertically is never linked.
                if (dy > 52) continue;
                if (t.Bounds.X + 40 < labelRight && ty >= labelY - 2 && dy > 12)
                    continue; // sub-row / table header noise under this label
                bool nextRow = ty < labelY - 2;
                // For dy 10 and a token starting 50 units left of the label's right edge, the
                // score is 30 + 1 = 31, or 16 when the token counts as nextRow.
                double score = dy * 3 + Math.Max(0, labelRight - t.Bounds.X) * 0.02;
                if (nextRow) score -= 15; // prefer row below the label over column headers above
                if (score >= bestScore) continue;
                bestScore = score;
                best = t;
                bestVal = Math.Abs(v);
                bestCur = NormCurrency(c);
            }
        }

        consider(labelRow);
        // The loop bound keeps index+1 and index+2 inside the row list.
        for (int d = index + 1; d <= Math.Min(index + 2, rows.Count - 1); d++)
            consider(rows[d]);
        if (index > 0)
            consider(rows[index - 1]);

        if (best is null || bestVal < 0.5m) return null;
        // When the money token had no currency, the description is tried next. TRY is used only
        // when the preferred currency is TRY, TL or empty; otherwise the currency stays empty.
        if (bestCur.Length == 0)
            bestCur = InferCurrencyFromDescription(norm);
        if (bestCur.Length == 0 && wantCur is "TRY" or "TL" or "")
            bestCur = "TRY";

        return new InvoiceLine
        {
            Amount = bestVal,
            Description = DescriptionOf(labelRow).Length > 0 ? DescriptionOf(labelRow) : norm,
            Currency = bestCur,
            Page = best.Page == 0 ? 1 : best.Page,
            Bounds = PadAmount(best.Bounds),
            Raw = best.Text,
            IsTotal = true
        };
    }

    public static decimal Sum(IReadOnlyList<InvoiceLine> lines) => lines.Sum(l => l.Amount);

    public static PdfRect Union(IReadOnlyList<InvoiceLine> lines)
    {
        // With no lines the union is an empty rectangle, not null.
        PdfRect acc = null;
        foreach (InvoiceLine line in lines)
            acc = acc is null ? line.Bounds : acc.Union(line.Bounds);
        return acc ?? new PdfRect();
    }

    /// <summary>TL per 1 unit: 1 for TRY; rate for EUR/USD/GBP/CHF; null when TL conversion needs a missing rate.</summary>
    public static decimal? TlFactor(string currency, decimal? rate)
    {
        // Empty, TRY and TL give factor 1. Any other code needs a positive rate: "eur" with rate
        // 35 gives 35, and a rate of 0 or null gives null.
        string code = (currency ?? "").Trim().ToUpperInvariant();
        if (code is "" or "TRY" or "TL") return 1m;
        return rate is > 0 ? rate : null;
    }

    /// <summary>
    /// Rounds half away from zero to cents, so 10.005 becomes 10.01.
    /// </summary>
    private static decimal ToTl(decimal amount, decimal factor)
        => decimal.Round(amount * factor, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A null or 1 factor allows 0.05, and any other factor allows 2.
    /// </summary>
    private static decimal Tolerance(decimal? factor)
        => factor is null or 1 ? 0.05m : 2m; // cross-currency FX noise only

    /// <summary>
    /// Both sides are rounded to cents first, and a gap of 0.02 or less always counts as near.
    /// </summary>
    private static bool NearLedger(decimal amountTl, decimal targetTl, decimal factor)
    {
        decimal a = decimal.Round(amountTl, 2, MidpointRounding.AwayFromZero);
        decimal b = decimal.Round(targetTl, 2, MidpointRounding.AwayFromZero);
        if (Math.Abs(a - b) <= 0.02m) return true;
        // For TL-level factors, 1327.45 against 1328.30 (gap 0.85) passes because the larger value
        // is at least 1000, while 327.45 against 328.30 fails.
        if (factor <= 1.001m)
        {
            decimal gap = Math.Abs(a - b);
            if (gap <= 0.51m) return true; // 0.50 TL cent slip from dropped thousands sep
            // Large drops (1.327,45 -> 327,45): allow when amount is clearly invoice-sized.
            return Math.Max(Math.Abs(a), Math.Abs(b)) >= 1000m && gap <= 1.00m;
        }
        // Foreign amounts get 0.1% of the target with a floor of 1: a target of 5000 allows 5, so
        // 5004 passes.
        decimal relTol = Math.Max(1m, b * 0.001m); // 0.1% FX-rounding on each line
        return Math.Abs(a - b) <= relTol;
    }

    private static InvoiceLine LabeledTotal(IReadOnlyList<InvoiceLine> totals, string docCur, string[] labels, bool requireMalNotUrun)
    {
        // Keys are tried in order and the first key with a pick wins. requireMalNotUrun keeps "mal
        // hizmet" labels and excludes exclusive-of-tax and "urun hizmet" ones; otherwise "mal
        // hizmet" labels without "urun" are excluded.
        foreach (string key in labels)
        {
            var hits = totals.Where(t =>
            {
                string d = LedgerColumns.Normalize(t.Description);
                if (IsRegistrationTotal(d)) return false;
                if (LooksVergiHaricLabel(d) && requireMalNotUrun) return false;
                if (requireMalNotUrun && d.Contains("urun") && d.Contains("hizmet")) return false;
                if (!requireMalNotUrun && d.Contains("mal") && d.Contains("hizmet") && !d.Contains("urun")) return false;
                return d.Contains(key);
            }).ToList();
            var pick = PickAmountForDocCurrency(hits, totals, docCur);
            if (pick is not null) return pick;
            if (IsForeign(docCur) && hits.Count > 0)
            {
                var fx = FindFxSibling(totals, hits, docCur);
                if (fx is not null) return fx;
            }
        }

        // If no key produced a pick, this falls back to any description with the right goods words
        // and "toplam".
        var generic = totals.Where(t =>
        {
            string d = LedgerColumns.Normalize(t.Description);
            if (IsRegistrationTotal(d)) return false;
            return requireMalNotUrun
                ? d.Contains("mal") && d.Contains("hizmet") && d.Contains("toplam")
                    && !LooksVergiHaricLabel(d) && !(d.Contains("urun") && d.Contains("hizmet"))
                : d.Contains("urun") && d.Contains("hizmet") && d.Contains("toplam");
        }).ToList();
        return PickAmountForDocCurrency(generic, totals, docCur);
    }

    private static InvoiceLine PayableTotal(IReadOnlyList<InvoiceLine> totals, string docCur)
    {
        foreach (string key in PayableTotalLabels)
        {
            var hits = totals.Where(t =>
            {
                string d = LedgerColumns.Normalize(t.Description);
                // Goods descriptions and labels inclusive or exclusive of tax are skipped. "toplam
                // tutar" and "genel toplam" also have to pass IsPlainToplamTutarLabel.
                if (IsRegistrationTotal(d) || IsGoodsDescription(d)) return false;
                if (d.Contains("vergiler dahil") || d.Contains("vergi haric") || d.Contains("kdv haric")) return false;
                if (key is "toplam tutar" or "genel toplam" && !IsPlainToplamTutarLabel(d)) return false;
                return d.Contains(key);
            }).ToList();
            var pick = PickAmountForDocCurrency(hits, totals, docCur);
            if (pick is not null) return pick;
            if (IsForeign(docCur) && hits.Count > 0)
            {
                var fx = FindFxSibling(totals, hits, docCur);
                if (fx is not null) return fx;
            }
        }

        // For foreign documents, the last resort is the largest doc-currency line with payable
        // wording in Turkish, English or German.
        if (IsForeign(docCur))
        {
            var grand = totals.Where(t => NormCurrency(t.Currency) == NormCurrency(docCur))
                .Where(t =>
                {
                    string d = LedgerColumns.Normalize(t.Description);
                    return d.Contains("odenecek") || d.Contains("payable")
                        || d.Contains("amount due") || d.Contains("zu zahlen");
                })
                .OrderByDescending(t => t.Amount)
                .FirstOrDefault();
            if (grand is not null) return grand;
        }

        return null;
    }

    private static InvoiceLine GoodsTotal(IReadOnlyList<InvoiceLine> totals, string docCur)
    {
        // Unlike the other selectors, this applies no exclusions to the label hits before picking.
        foreach (string key in GoodsTotalLabels)
        {
            var pick = PickAmountForDocCurrency(
                totals.Where(t => LedgerColumns.Normalize(t.Description).Contains(key)).ToList(),
                totals, docCur);
            if (pick is not null) return pick;
        }

        var generic = totals.Where(t =>
        {
            string d = LedgerColumns.Normalize(t.Description);
            if (!d.Contains("toplam")) return false;
            return (d.Contains("mal") && d.Contains("hizmet"))
                   || (d.Contains("urun") && d.Contains("hizmet"));
        }).ToList();
        return PickAmountForDocCurrency(generic, totals, docCur);
    }

    /// <summary>Foreign doc: matching TRY line (label or document currency) ↔ invoice-currency sibling amount.</summary>
    private static InvoiceLine FindFxSibling(
        IReadOnlyList<InvoiceLine> totals, IReadOnlyList<InvoiceLine> tlHits, string docCur)
    {
        if (tlHits.Count == 0) return null;
        string cur = NormCurrency(docCur);
        // Siblings are searched first on the pages of the TL hits and then on every page. A
        // sibling must be in the document currency, have no TL label, not be one of the hits and
        // exceed 1.
        var pages = tlHits.Select(t => t.Page).Distinct().ToHashSet();
        var siblings = totals
            .Where(t => pages.Contains(t.Page))
            .Where(t => NormCurrency(t.Currency) == cur)
            .Where(t => !IsTlLabeled(t.Description))
            .Where(t => !tlHits.Contains(t))
            .Where(t => t.Amount > 1m)
            .ToList();
        if (siblings.Count == 0)
        {
            siblings = totals
                .Where(t => NormCurrency(t.Currency) == cur)
                .Where(t => !IsTlLabeled(t.Description))
                .Where(t => t.Amount > 1m)
                .ToList();
        }
        if (siblings.Count == 0) return null;
        // Returns the largest sibling below 90% of the largest TL hit, and otherwise the smallest
        // sibling. With a TL hit of 35000 and siblings 1000 and 40000 it returns 1000; with only
        // 40000 it returns 40000.
        decimal tlAmt = tlHits.Max(t => t.Amount);
        var lower = siblings.Where(t => t.Amount < tlAmt * 0.9m).ToList();
        if (lower.Count > 0)
            return lower.OrderByDescending(t => t.Amount).First();
        return siblings.OrderBy(t => t.Amount).FirstOrDefault();
    }

    private static InvoiceLine PickAmountForDocCurrency(
        IReadOnlyList<InvoiceLine> hits, IReadOnlyList<InvoiceLine> allTotals, string docCur)
    {
        if (hits.Count == 0) return null;
        // PreferCurrency's choice is kept unless IsWrongFxPick flags it. Foreign documents then
        // try an FX sibling and then the dual-column pick; others fall back to the largest hit.
        var preferred = PreferCurrency(hits, docCur);
        if (preferred is not null && !IsWrongFxPick(preferred, hits, docCur)) return preferred;

        if (IsForeign(docCur))
        {
            var sib = FindFxSibling(allTotals, hits, docCur);
            if (sib is not null) return sib;
            return PickFxFromDualColumn(hits);
        }

        return preferred
               ?? hits.OrderByDescending(t => t.Amount).FirstOrDefault();
    }

    /// <summary>True when pick is the TL column but doc is foreign and a lower-in-invoice-currency sibling exists.</summary>
    private static bool IsWrongFxPick(InvoiceLine pick, IReadOnlyList<InvoiceLine> hits, string docCur)
    {
        if (!IsForeign(docCur)) return false;
        string pCur = NormCurrency(pick.Currency);
        // A TRY/TL pick on a foreign document is always wrong.
        if (pCur is "TRY" or "TL") return true;
        if (IsTlLabeled(pick.Description) && !IsForeign(NormCurrency(pick.Currency))) return true;
        var others = hits.Where(t => t != pick).ToList();
        if (others.Count == 0) return false;
        // A non-TL pick is also wrong when another hit above 1, in a foreign currency, is under
        // half of it and the pick is at least 2.5 times the smallest other hit. A EUR pick of 3000
        // with another EUR hit of 1000 is flagged.
        if (others.Any(t => t.Amount > 1m
                            && t.Amount < pick.Amount * 0.5m
                            && (NormCurrency(t.Currency) == NormCurrency(docCur)
                                || IsForeign(NormCurrency(t.Currency)))))
            return pick.Amount >= others.Min(t => t.Amount) * 2.5m;
        return false;
    }
}
