/*
 * Chooses which printed amount on an invoice to report and converts it to TL, checking candidates
 * against a ledger target. Candidates come from labelled total lines, from combinations of item
 * lines, or from raw text tokens near a goods-and-services total label. Foreign-currency documents
 * are tried under each rate from a short list of exchange rates. The locking logic tries stages in
 * a fixed order: line combinations that stay below the total, then the total itself, then looser
 * combinations, then an unverified fallback. Each result is wrapped in an InvoiceAmountPick whose
 * Exact and NotVerified flags record how strong the match was.
 */
namespace DataEngineer.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Actions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Writer;

/// <summary>Labeled amounts → picked value (matches defter Borç column), TL-normalized.</summary>
public static partial class InvoiceLines
{
    /// <summary>
    /// Rebuilds a goods-and-services total line from raw tokens when no parsed line carries it. A
    /// window of 2 to 6 consecutive non-blank tokens, in the incoming token order, serves as the
    /// label. Money tokens to its right on the same row feed the currency picker. The first window
    /// that yields a pick wins, and null means no window produced one.
    /// </summary>
    private static InvoiceLine RecoverMalHizmetFromTokens(IReadOnlyList<TextToken> tokens, string docCur)
    {
        if (tokens == null || tokens.Count == 0)
            return null;
        var ordered = tokens.Where(t => !string.IsNullOrWhiteSpace(t.Text)).ToList();
        for (int start = 0; start < ordered.Count; start++)
        {
            // Single-token labels are never tried because n starts at 2, and windows stop at the
            // end of the list.
            for (int n = 2; n <= 6 && start + n <= ordered.Count; n++)
            {
                var slice = ordered.Skip(start).Take(n).ToList();
                double cy = slice.Max(t => t.Bounds.Y + t.Bounds.Height / 2);
                // All tokens in the window must have vertical centers within 18 units of each
                // other, so a label that wraps across distant rows is rejected.
                if (cy - slice.Min(t => t.Bounds.Y + t.Bounds.Height / 2) > 18)
                    continue;
                string lab = LedgerColumns.Normalize(string.Join(" ", slice.Select(t => t.Text)));
                // The window must contain "mal", "hizmet" and "toplam" and must not read as a
                // tax-excluded, "dahil" or "odenecek" label, which keeps payable and tax-inclusive
                // totals out of this path.
                if (LooksVergiHaricLabel(lab) || lab.Contains("dahil") || lab.Contains("odenecek"))
                    continue;
                if (!lab.Contains("mal") || !lab.Contains("hizmet") || !lab.Contains("toplam"))
                    continue;
                if (lab.Contains("urun") && lab.Contains("hizmet") && !lab.Contains("mal"))
                    continue;
                var codeTok = slice[0];
                // A page of 0 is treated as page 1 here and for every candidate token, so unpaged
                // tokens still compare equal.
                int page = codeTok.Page == 0 ? 1 : codeTok.Page;
                double rowY = slice.Average(t => t.Bounds.Y + t.Bounds.Height / 2);
                double labelRight = slice.Max(t => t.Bounds.X + t.Bounds.Width);
                var pool = new List<InvoiceLine>();
                foreach (var t in ordered)
                {
                    int tp = t.Page == 0 ? 1 : t.Page;
                    if (tp != page)
                        continue;
                    double ty = t.Bounds.Y + t.Bounds.Height / 2;
                    if (Math.Abs(ty - rowY) > 22)
                        continue;
                    // A token is kept when its left edge is at least labelRight - 20. With
                    // labelRight 300, a token at X=285 passes (293 ≥ 288), while one at X=270 is
                    // skipped (278 < 288).
                    if (t.Bounds.X + 8 < labelRight - 12)
                        continue;
                    // Amounts below 0.5 in magnitude are dropped as noise, and negative amounts
                    // are stored as their absolute value.
                    if (!TryReadMoneyToken(t, out var a, out var aCur) || Math.Abs(a) < 0.5m)
                        continue;
                    pool.Add(new InvoiceLine
                    {
                        Amount = Math.Abs(a),
                        Description = "Mal Hizmet Toplam Tutarı",
                        Currency = aCur,
                        Page = page,
                        Bounds = PadAmount(t.Bounds),
                        Raw = t.Text,
                        IsTotal = true,
                    });
                }
                // The pool is used as both candidate and context list. If the document-currency
                // pick fails, a value is taken from paired currency columns.
                var pick = PickAmountForDocCurrency(pool, pool, docCur) ?? PickFxFromDualColumn(pool);
                if (pick != null)
                    return pick;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the exchange rates to try, in order. A non-foreign document gets [1]. Otherwise the
    /// buy, sell and invoice rates are tried in that order, and at most two are kept. A null or
    /// ≤1.001 rate is skipped, as is one within 0.05 of a rate already kept. Example: buy 34.10,
    /// sell 34.13, invoice 35.00 gives [34.10, 35.00]. If nothing survives, [1] is returned, so the
    /// list is never empty.
    /// </summary>
    private static List<decimal> BuildRateFactors(string docCur, decimal? buy, decimal? sell, decimal? invoice)
    {
        if (!IsForeign(docCur))
            return new List<decimal> { 1m };
        var list = new List<decimal>();
        void Add(decimal? v)
        {
            decimal d = v ?? 0;
            if (d <= 1.001m)
                return;
            foreach (var ex in list)
                if (Math.Abs(ex - d) <= 0.05m)
                    return;
            if (list.Count < 2)
                list.Add(d);
        }

        Add(buy);
        Add(sell);
        Add(invoice);
        return list.Count > 0 ? list : new List<decimal> { 1m };
    }

    /// <summary>Bedel-ara-toplam / TRY toplam önce kilit eder (rate kadar gidip gelinmesini önlemek için).</summary>
    private static InvoiceAmountPick LockToField(
        InvoiceLine total, IReadOnlyList<InvoiceLine> pool, IReadOnlyList<InvoiceLine> allLines,
        IReadOnlyList<decimal> rateFactors, decimal target, string docCur,
        AmountPriorityKind kind, IReadOnlyList<TextToken> tokens)
    {
        string label = LedgerColumns.Normalize(total.Description);
        // LockToField reads rateFactors[0] without a check, so callers must pass a non-empty list;
        // BuildRateFactors always returns one.
        decimal firstRate = rateFactors[0];
        decimal totalTl = ToTl(total.Amount, AmountToTlFactor(total, firstRate, docCur));

        // Gross-wage totals bypass line combinations entirely: the total is accepted as exact
        // under the first rate that matches the ledger, or else returned unverified.
        if (LooksBrutUcretLabel(label))
        {
            foreach (decimal rate in rateFactors)
            {
                if (TryExactPicks(rate, out _, out decimal brutFactor))
                    return Pick(total.Amount, brutFactor, new List<InvoiceLine>(), true, true,
                        total.Bounds, total.Page, tokens, kind);
            }
            var brutBounds = BestTotalAmountBounds(tokens, total.Amount, out int brutPage, kind) ?? total.Bounds;
            return new InvoiceAmountPick
            {
                Amount = total.Amount, AmountTl = totalTl, UsedTotal = true, Exact = false,
                NotVerified = true, UsedKind = kind,
                FocusBounds = brutBounds, FocusPage = brutPage > 0 ? brutPage : total.Page,
            };
        }

        // Stage 1 accepts only an exact combination whose sum is more than 0.05 below the total
        // and is not a list-price variant of it, so a true subtotal wins over the total.
        var combos = ComboPoolsForLock(pool, allLines);

        foreach (decimal rate in rateFactors)
        {
            decimal tol = Tolerance(IsForeign(docCur) ? rate : 1m);
            foreach (var colPool in combos)
            {
                if (colPool.Count == 0)
                    continue;
                var combo = TryLineCombinationOnPool(colPool, rate, target, tol, docCur, exactOnly: true);
                if (combo != null && combo.Exact && ComboKeepsTotal(combo))
                    return TagKind(combo, kind);
            }
        }

        // Stage 2 runs only after stage 1 found no subtotal. It accepts the total itself if it
        // converts to the ledger target under any rate.
        foreach (decimal rate in rateFactors)
        {
            if (TryExactPicks(rate, out _, out decimal exactFactor))
                return Pick(total.Amount, exactFactor, new List<InvoiceLine>(), true, true,
                    total.Bounds, total.Page, tokens, kind);
        }

        // Stage 3 returns on the first exact combination found. If that sum equals the total
        // within 0.05, or is its list price, the total is reported instead so the focus stays on
        // the total's position.
        foreach (decimal rate in rateFactors)
        {
            decimal tol = Tolerance(IsForeign(docCur) ? rate : 1m);
            foreach (var colPool in combos)
            {
                if (colPool.Count == 0)
                    continue;
                var combo = TryLineCombinationOnPool(colPool, rate, target, tol, docCur, exactOnly: true);
                if (combo == null || !combo.Exact)
                    continue;
                if (Math.Abs(combo.Amount - total.Amount) <= 0.05m
                    || IsListPriceOfTotal(combo.Amount, total.Amount))
                {
                    decimal totalAmtFactor = AmountToTlFactor(total, rate, docCur);
                    return Pick(total.Amount, totalAmtFactor, new List<InvoiceLine>(), true, true,
                        total.Bounds, total.Page, tokens, kind);
                }
                return TagKind(combo, kind);
            }
        }

        // Stage 4 repeats this with approximate combinations. One that is exact or NearLedger is
        // accepted, and the same total-equality rule decides between the total and the lines.
        foreach (decimal rate in rateFactors)
        {
            decimal tol = Tolerance(IsForeign(docCur) ? rate : 1m);
            foreach (var colPool in combos)
            {
                if (colPool.Count == 0)
                    continue;
                var combo = TryLineCombinationOnPool(colPool, rate, target, tol, docCur, exactOnly: false);
                if (combo == null)
                    continue;
                if (combo.Exact || NearLedger(combo.AmountTl, target, rate))
                {
                    if (Math.Abs(combo.Amount - total.Amount) <= 0.05m
                        || IsListPriceOfTotal(combo.Amount, total.Amount))
                    {
                        decimal totalAmtFactor = AmountToTlFactor(total, rate, docCur);
                        return Pick(total.Amount, totalAmtFactor, new List<InvoiceLine>(), true, true,
                            total.Bounds, total.Page, tokens, kind);
                    }
                    return TagKind(combo, kind,
                        exact: combo.Exact || NearLedger(combo.AmountTl, target, rate));
                }
            }
        }

        // No stage matched, so the total is returned with its TL value from the first rate and
        // flagged NotVerified. The highlight moves to the best on-page occurrence of the amount
        // when one is found.
        var localTotal = BestTotalAmountBounds(tokens, total.Amount, out int tp, kind) ?? total.Bounds;
        return new InvoiceAmountPick
        {
            Amount = total.Amount,
            AmountTl = totalTl,
            UsedTotal = true,
            Exact = false,
            NotVerified = true,
            UsedKind = kind,
            FocusBounds = localTotal,
            FocusPage = tp > 0 ? tp : total.Page,
        };

        // A total matches in three ways. Its converted TL value is NearLedger. Or, on a foreign
        // document, the raw amount already equals the target, meaning the ledger holds the foreign
        // figure. Or, when a real rate applied, the TL value is within max(1, 1.5% of target).
        // Example: target 10,000 allows 150, so 10,120 passes.
        bool TryExactPicks(decimal factor, out decimal totalTl, out decimal usedFactor)
        {
            usedFactor = AmountToTlFactor(total, factor, docCur);
            totalTl = ToTl(total.Amount, usedFactor);
            if (NearLedger(totalTl, target, usedFactor))
            {
                return true;
            }

            if (IsForeign(docCur) && NearLedger(total.Amount, target, 1.0m))
            {
                return true;
            }

            if (IsForeign(docCur) && usedFactor > 1.001m)
            {
                decimal tol = Math.Max(1m, Math.Abs(target) * 0.015m);
                if (Math.Abs(totalTl - target) <= tol)
                {
                    return true;
                }
            }

            return false;
        }

        // A combination "keeps" the total only when it is exact, uses at least one line, and sums
        // to more than 0.05 below the total without being the total's list price.
        bool ComboKeepsTotal(InvoiceAmountPick combo) =>
            combo.Exact && combo.Lines.Count >= 1 &&
            combo.Amount + 0.05m < total.Amount &&
            !IsListPriceOfTotal(combo.Amount, total.Amount);
    }

    /// <summary>
    /// All rates are tried for an exact combination before any approximate one, so an exact match
    /// under the second rate beats an approximate one under the first. The approximate pick is
    /// flagged Exact when NearLedger and NotVerified otherwise. With no combination at all,
    /// FailedMatch and NoTotals are set.
    /// </summary>
    private static InvoiceAmountPick ComboFromPool(
        IReadOnlyList<InvoiceLine> pool, IReadOnlyList<decimal> rateFactors, decimal target, string docCur,
        AmountPriorityKind kind)
    {
        foreach (decimal f in rateFactors)
        {
            decimal tol = Tolerance(IsForeign(docCur) ? f : 1m);
            var combo = TryLineCombinationOnPool(pool, f, target, tol, docCur, exactOnly: true);
            if (combo != null && combo.Exact)
                return TagKind(combo, kind);
        }
        foreach (decimal f in rateFactors)
        {
            decimal tol = Tolerance(IsForeign(docCur) ? f : 1m);
            var combo = TryLineCombinationOnPool(pool, f, target, tol, docCur, exactOnly: false);
            if (combo != null)
            {
                bool near = NearLedger(combo.AmountTl, target, f);
                return TagKind(combo, kind,
                    exact: near,
                    notVerified: !near);
            }
        }
        return new InvoiceAmountPick
        {
            FailedMatch = true,
            NoTotals = true,
            UsedKind = kind,
        };
    }

    /// <summary>
    /// Copies a pick into a new instance with UsedKind replaced. Exact and NotVerified change only
    /// when an override is passed, and Lines is shared, not copied.
    /// </summary>
    private static InvoiceAmountPick TagKind(InvoiceAmountPick pick, AmountPriorityKind kind,
        bool? exact = null, bool? notVerified = null)
        => new InvoiceAmountPick
        {
            Amount = pick.Amount,
            AmountTl = pick.AmountTl,
            Lines = pick.Lines,
            UsedTotal = pick.UsedTotal,
            Exact = exact ?? pick.Exact,
            FailedMatch = pick.FailedMatch,
            NoTotals = pick.NoTotals,
            NotVerified = notVerified ?? pick.NotVerified,
            FocusBounds = pick.FocusBounds,
            FocusPage = pick.FocusPage,
            UsedKind = kind,
        };

    /// <summary>
    /// Counts money tokens row by row. EUR, USD, GBP and CHF count as foreign, while TRY, TL and
    /// blank count as local; other codes are ignored. Example: three EUR and two TL tokens give
    /// true, while two EUR and two blank give false, because foreign must be at least 2 and exceed
    /// local.
    /// </summary>
    private static bool HasStrongFxSignal(IReadOnlyList<TextToken> tokens)
    {
        int fxCount = 0;
        int localCount = 0;
        foreach (var row in RowsOf(tokens))
        {
            foreach (var money in MoneyTokensWithCurrency(row))
            {
                string cur = NormCurrency(money.Item3);
                if (cur is "EUR" or "USD" or "GBP" or "CHF")
                    fxCount++;
                else if (cur is "TRY" or "TL" || cur.Length == 0)
                    localCount++;
            }
        }
        return fxCount >= 2 && fxCount > localCount;
    }

    public static bool HasStrongFxOnDocument(IReadOnlyList<TextToken> tokens)
        => HasStrongFxSignal(tokens);

    /// <summary>
    /// Goods-description totals without "toplam" are dropped first. A remaining goods total is then
    /// removed only when an item line has the same amount (within 0.05) and currency class and a
    /// larger goods total exceeds it by more than 0.51. Example: goods totals 1,000 and 1,180 with
    /// a 1,000 item line leave only 1,180.
    /// </summary>
    private static List<InvoiceLine> FilterSpuriousGoodsTotals(
        List<InvoiceLine> totals, IReadOnlyList<InvoiceLine> lines)
    {
        if (totals.Count == 0)
            return totals;
        var cleaned = totals.Where(t =>
            !IsGoodsDescription(t.Description) || LedgerColumns.Normalize(t.Description).Contains("toplam"))
            .ToList();
        if (lines.Count == 0)
            return cleaned;
        return cleaned.Where(t =>
        {
            if (!IsGoodsDescription(t.Description))
                return true;
            bool lineMatches = lines.Any(l =>
                Near(l.Amount, t.Amount, 0.05m) && SameAmountCurrency(l, t));
            if (!lineMatches)
                return true;
            return !cleaned.Any(o =>
                o != t && IsGoodsDescription(o.Description)
                && SameAmountCurrency(o, t) && o.Amount > t.Amount + 0.51m);
        }).ToList();
    }

    /// <summary>
    /// TL status comes from a TRY/TL code or a TL-labelled description. A TL/non-TL mismatch never
    /// matches and two TL amounts always do. Otherwise a blank code on either side matches
    /// anything, and two codes must be equal.
    /// </summary>
    private static bool SameAmountCurrency(InvoiceLine a, InvoiceLine b)
    {
        string ca = NormCurrency(a.Currency);
        string cb = NormCurrency(b.Currency);
        bool ta = ca == "TRY" || ca == "TL" || IsTlLabeled(a.Description);
        bool tb = cb == "TRY" || cb == "TL" || IsTlLabeled(b.Description);
        if (ta != tb)
            return false;
        if (ta)
            return true;
        return ca.Length <= 0 || cb.Length <= 0 || ca == cb;
    }

    /// <summary>
    /// Tries the total under one rate first, then an exact line combination, then an approximate
    /// one. Any combination result sets UsedTotal false. If nothing matches, the total is returned
    /// flagged NotVerified. No priority kind is passed, so these picks carry none.
    /// </summary>
    private static InvoiceAmountPick MatchTotalOrLineCombo(
        InvoiceLine total, IReadOnlyList<InvoiceLine> lines, decimal factor, decimal target,
        decimal tol, string docCur)
    {
        decimal amountFactor = AmountToTlFactor(total, factor, docCur);
        decimal totalTl = ToTl(total.Amount, amountFactor);
        bool totalNear = NearLedger(totalTl, target, amountFactor);
        if (totalNear)
        {
            return Pick(total.Amount, amountFactor, new List<InvoiceLine>(), true, true,
                total.Bounds, total.Page, null);
        }
        var combo = TryLineCombination(lines, factor, target, tol, docCur, exactOnly: true);
        if (combo != null && combo.Exact)
        {
            return Pick(combo.Amount, factor, combo.Lines, false, true, combo.FocusBounds, combo.FocusPage, null);
        }
        var approx = TryLineCombination(lines, factor, target, tol, docCur, exactOnly: false);
        if (approx != null)
        {
            bool near = NearLedger(approx.AmountTl, target, factor);
            return new InvoiceAmountPick
            {
                Amount = approx.Amount,
                AmountTl = approx.AmountTl,
                Lines = approx.Lines,
                UsedTotal = false,
                Exact = near,
                NotVerified = !near,
                FocusBounds = approx.FocusBounds,
                FocusPage = approx.FocusPage,
            };
        }
        return new InvoiceAmountPick
        {
            Amount = total.Amount,
            AmountTl = totalTl,
            Lines = new List<InvoiceLine>(),
            UsedTotal = true,
            Exact = false,
            NotVerified = true,
            FocusBounds = total.Bounds,
            FocusPage = total.Page,
        };
    }

    /// <summary>
    /// The order of these checks decides the factor. A TRY/TL line labelled with one of the listed
    /// words keeps factor 1 even as a total. But any other total on a foreign document with a real
    /// rate is multiplied, even when its own code is TRY. Example: a TRY "genel toplam" on a USD
    /// document at 32.5 returns 32.5, because the total check runs before the plain TRY check.
    /// </summary>
    private static decimal AmountToTlFactor(InvoiceLine line, decimal docFactor, string docCur)
    {
        if (IsTlLabeled(line.Description) && !IsForeign(NormCurrency(line.Currency)))
            return 1m;

        string lineCur = NormCurrency(line.Currency);
        string label = LedgerColumns.Normalize(line.Description);
        // TL / TÜRK LİRASI / ödenecek / karşılık — tutarı aynen al (yabancı belgede kur çarpma).
        if (lineCur == "TRY" || lineCur == "TL")
        {
            if (label.Contains("odenecek") || label.Contains("karsilik") || label.Contains("muavin")
                || label.Contains("kayit"))
                return 1m;
        }
        if (line.IsTotal && IsForeign(docCur) && docFactor > 1.001m)
            return docFactor;
        if (lineCur == "TRY" || lineCur == "TL")
            return 1m;
        if (IsForeign(lineCur) && docFactor > 1.001m)
            return docFactor;
        // A line with no currency code inherits the document's foreign currency and is converted.
        if (lineCur.Length == 0 && IsForeign(docCur) && docFactor > 1.001m)
            return docFactor;
        return 1m;
    }

    /// <summary>
    /// Tries each label in PlainTotalLabels in order and returns the first currency pick. Goods,
    /// registration, payable and tax-related labels are excluded. For "toplam tutar" and "genel
    /// toplam" the label must also pass IsPlainToplamTutarLabel. If no label yields a pick,
    /// BareTotal decides.
    /// </summary>
    private static InvoiceLine PlainTotalOnly(IReadOnlyList<InvoiceLine> totals, string docCur)
    {
        foreach (string key in PlainTotalLabels)
        {
            InvoiceLine pick = PickAmountForDocCurrency(
                totals.Where(t =>
                {
                    string label = LedgerColumns.Normalize(t.Description);
                    if (IsGoodsDescription(label) || IsRegistrationTotal(label))
                        return false;
                    if (label.Contains("vergiler dahil") || label.Contains("odenecek")
                        || label.Contains("tahsil") || label.Contains("kdv") || label.Contains("matrah"))
                        return false;
                    if (!IsPlainToplamTutarLabel(label)
                        && key is "toplam tutar" or "genel toplam")
                        return false;
                    return label.Contains(key);
                }).ToList(),
                totals, docCur);
            if (pick != null)
                return pick;
        }
        return BareTotal(totals, docCur);
    }

    private static InvoiceLine PlainOrDocumentTotal(IReadOnlyList<InvoiceLine> totals, string docCur)
        => PlainTotalOnly(totals, docCur);

    private static InvoiceLine PayableOnly(IReadOnlyList<InvoiceLine> totals, string docCur)
    {
        // Keys run from most to least specific. The shorter "odenecek" would also match the first
        // three, so a fuller label is preferred when several exist.
        string[] keys =
        {
            "odenecek toplam tutar", "odenecek toplam", "odenecek tutar",
            "odenecek", "vergiler dahil", "tahsil edilecek",
            "amount due", "amount payable", "total due", "balance due", "total payable",
            "zu zahlen", "zahlbetrag", "net a payer",
        };
        foreach (string key in keys)
        {
            var matched = totals.Where(t =>
            {
                string label = LedgerColumns.Normalize(t.Description);
                if (IsRegistrationTotal(label) || IsGoodsDescription(label))
                    return false;
                return label.Contains(key);
            }).ToList();
            InvoiceLine pick = PickAmountForDocCurrency(matched, totals, docCur);
            if (pick != null)
                return pick;
            // On a foreign document a payable label found without a usable pick falls back to its
            // sibling total in the foreign currency before the next key is tried.
            if (IsForeign(docCur) && matched.Count > 0)
            {
                InvoiceLine sibling = FindFxSibling(totals, matched, docCur);
                if (sibling != null)
                    return sibling;
            }
        }
        return PayableTotal(totals, docCur);
    }

    private static InvoiceAmountPick TryLineCombination(
        IReadOnlyList<InvoiceLine> lines, decimal factor, decimal target, decimal tol,
        string docCur, bool exactOnly = false)
    {
        if (lines.Count == 0)
            return null;
        // Kinds are visited in the order the rules store enables them. The first kind with a
        // non-empty pool decides the result, even if that result is null, and later kinds are not
        // tried.
        foreach (var kind in MatchRulesStore.Current.EnabledKinds())
        {
            switch (kind)
            {
                case AmountPriorityKind.MalHizmetTutari:
                {
                    var malHizmetPool = MalHizmetComboPool(lines);
                    if (malHizmetPool.Count > 0)
                        return TryLineCombinationOnPool(malHizmetPool, factor, target, tol, docCur, exactOnly);
                    break;
                }
                case AmountPriorityKind.LinesExcludingUnitPrice:
                {
                    var linesExUnit = NonUnitComboPool(lines);
                    if (linesExUnit.Count > 0)
                        return TryLineCombinationOnPool(linesExUnit, factor, target, tol, docCur, exactOnly);
                    break;
                }
                case AmountPriorityKind.LinesIncludingUnitPrice:
                    if (lines.Count > 0)
                        return TryLineCombinationOnPool(lines, factor, target, tol, docCur, exactOnly);
                    break;
            }
        }
        return null;
    }
}
