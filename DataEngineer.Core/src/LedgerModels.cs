/*
 * Holds ledger rows, invoice amounts read from PDF pages, and the detection of a ledger sheet's
 * heading row. LedgerColumns.Detect passes each top row's cells through Normalize, maps each
 * heading to its column, and resolves every field through FindContains, Find, Prefer, FindAmount
 * and FindTradeDate. Column indexes stay -1 when a heading is absent, and LedgerRow.Cell turns
 * such an index into an empty string. InvoiceLine, InvoiceAmountPick and AmountFieldPeek carry
 * amounts with their page, bounds and the field they came from.
 */
namespace DataEngineer.Core;

public sealed class LedgerRow
{
    public int ExcelRow { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Cell returns "" for every column until Cells is set.
    /// </summary>
    public IReadOnlyList<string> Cells { get; init; } = Array.Empty<string>();
    public decimal? LedgerAmount { get; init; }
    public string Description { get; init; } = "";

    /// <summary>A column outside the row's own read is simply empty — never the last cell.</summary>
    public string Cell(int col) =>
        col >= 0 && col < Cells.Count ? Cells[col] : "";
}

public sealed class LedgerColumns
{
    public int HeaderRow { get; init; }
    /// <summary>
    /// Every column index uses -1 for a heading that was not found.
    /// </summary>
    public int Description { get; init; } = -1;
    public int LedgerAmount { get; init; } = -1;

    public int InvoiceNo { get; init; } = -1;
    public int InvoiceDate { get; init; } = -1;
    public int TradeDate { get; init; } = -1;
    public int InvoiceAmount { get; init; } = -1;
    public int Currency { get; init; } = -1;
    public int Rate { get; init; } = -1;
    public int InvoiceAmountTl { get; init; } = -1;
    public int Difference { get; init; } = -1;
    public int Result { get; init; } = -1;
    public int Reference { get; init; } = -1;

    /// <summary>
    /// Detect always sets this to 0.
    /// </summary>
    public int StartCol { get; init; }

    /// <summary>
    /// Turkish text is normalised so the İ/I/ı spellings of one heading compare equal;
    /// line breaks and repeated spaces collapse to single spaces.
    /// </summary>
    public static string Normalize(string? text)
    {
        // Turkish letters are replaced before lowering, so "Kayıt\nAçıklama" becomes
        // "Kayit\nAciklama", then "kayit\naciklama", then "kayit aciklama".
        var result = (text ?? "").Trim()
            .Replace("İ", "i").Replace("I", "i").Replace("ı", "i")
            .Replace("Ş", "s").Replace("ş", "s")
            .Replace("Ğ", "g").Replace("ğ", "g")
            .Replace("Ü", "u").Replace("ü", "u")
            .Replace("Ö", "o").Replace("ö", "o")
            .Replace("Ç", "c").Replace("ç", "c")
            .ToLowerInvariant()
            .Replace("\n", " ").Replace("\r", " ");
        // Repeats because a single Replace pass turns three spaces into two.
        while (result.Contains("  "))
            result = result.Replace("  ", " ");
        return result;
    }

    /// <summary>
    /// Finds the mapping table anywhere in the first rows — never a fixed position.
    /// </summary>
    public static LedgerColumns? Detect(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // Only the first eight rows are tried, and the first row that qualifies wins.
        for (var r = 0; r < Math.Min(8, rows.Count); r++)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var c = 0; c < rows[r].Count; c++)
            {
                var h = Normalize(rows[r][c]);
                // Empty headings are skipped, and a repeated heading keeps its leftmost column.
                if (h.Length > 0 && !map.ContainsKey(h)) map[h] = c;
            }
            // Description takes a "kayit aciklama" column if one exists, otherwise any "aciklama"
            // heading without "sonuc". Rate takes a heading containing "kuru", otherwise one equal
            // to or starting with "kur".
            var d = new LedgerColumns
            {
                HeaderRow = r, StartCol = 0,
                Description = FindContains(map, "aciklama", exclude: "sonuc") is >= 0 and var a
                    ? (Prefer(map, "kayit aciklama") is >= 0 and var ka ? ka : a) : -1,
                LedgerAmount = FindContains(map, "muavin tutar"),
                InvoiceNo = FindContains(map, "fatura no"),
                InvoiceDate = FindContains(map, "fatura tarih"),
                TradeDate = FindTradeDate(map),
                InvoiceAmount = FindAmount(map, tl: false),
                Currency = FindContains(map, "para birimi"),
                Rate = FindContains(map, "kuru") is >= 0 and var k ? k : Find(map, "kur"),
                InvoiceAmountTl = FindAmount(map, tl: true),
                Difference = Find(map, "fark (tl)", "fark"),
                Result = FindContains(map, "sonuc"),
                Reference = Find(map, "referans"),
            };
            // A row counts as the header only with a description column plus at least one of
            // invoice number, invoice amount or ledger amount.
            if (d.Description >= 0 && (d.InvoiceNo >= 0 || d.InvoiceAmount >= 0 || d.LedgerAmount >= 0))
                return d;
        }
        return null;
    }

    /// <summary>The first row within the top rows that carries a description heading.</summary>
    public static int? FindDescriptionRow(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // The first pass returns a row with a "kayit"/"aciklama" heading. Only if none exists in
        // the first ten rows does the second pass accept any plain "aciklama" heading. Cells
        // containing "sonuc" never count.
        for (var r = 0; r < Math.Min(10, rows.Count); r++)
            for (var c = 0; c < rows[r].Count; c++)
            {
                var h = Normalize(rows[r][c]);
                if (h.Contains("sonuc")) continue;
                if (h.Contains("kayit aciklama") || (h.Contains("kayit") && h.Contains("aciklama")))
                    return r;
            }
        for (var r = 0; r < Math.Min(10, rows.Count); r++)
            if (rows[r].Any(cell => { var h = Normalize(cell); return h.Contains("aciklama") && !h.Contains("sonuc"); }))
                return r;
        return null;
    }

    static int FindAmount(Dictionary<string, int> map, bool tl)
    {
        // Returns the first "fatura tutar" heading in map order whose TL marking matches tl. For
        // example, "Fatura Tutarı (TL)" normalises to "fatura tutari (tl)" and is picked only when
        // tl is true.
        foreach (var (h, col) in map)
            if (h.Contains("fatura tutar")
                && (h.Contains("karsil") || h.Contains("tl")) == tl)
                return col;
        return -1;
    }

    /// <summary>First name that exists, in the given order.</summary>
    static int Prefer(Dictionary<string, int> map, params string[] names)
    {
        foreach (var name in names)
            if (FindContains(map, name) is >= 0 and var col) return col;
        return -1;
    }

    /// <summary>"İşlem Tarihi" — but not a "Kur İşlem Tarihi" column.</summary>
    static int FindTradeDate(Dictionary<string, int> map)
    {
        foreach (var (h, col) in map)
            if (h.Contains("islem") && h.Contains("tarih") && !h.Contains("kur")) return col;
        return -1;
    }

    static int FindContains(Dictionary<string, int> map, string needle, string? exclude = null)
    {
        // Needles are normalised the same way as map keys, so callers may pass either spelling.
        var n = Normalize(needle);
        var ex = exclude is null ? null : Normalize(exclude);
        foreach (var (h, col) in map)
            if ((ex is null || !h.Contains(ex, StringComparison.Ordinal))
                && h.Contains(n, StringComparison.Ordinal))
                return col;
        return -1;
    }

    static int Find(Dictionary<string, int> map, params string[] names)
    {
        foreach (var name in names)
        {
            var key = Normalize(name);
            // An exact heading match is tried before any prefix match, and earlier names take
            // priority over later ones.
            if (map.TryGetValue(key, out var col)) return col;
            foreach (var (h, c) in map)
                if (h == key || h.StartsWith(key, StringComparison.Ordinal)) return c;
        }
        return -1;
    }
}

public sealed class InvoiceLine
{
    public string Description { get; init; } = "";
    public decimal Amount { get; init; }
    public string Currency { get; init; } = "";
    public decimal Vat { get; init; }
    public bool IsTotal { get; init; }
    public bool IsMalHizmetAmount { get; init; }
    public bool IsUnitPrice { get; init; }

    /// <summary>
    /// For example, Amount 100 with Vat 20 gives Gross 120.
    /// </summary>
    public decimal Gross => Amount + Vat;

    public int Page { get; init; } = 1;
    /// <summary>
    /// Page defaults to 1 and Bounds to an empty rectangle when the line's position is not set.
    /// </summary>
    public PdfRect Bounds { get; init; } = new();
    /// <summary>The amount as its token read, currency marks included.</summary>
    public string Raw { get; init; } = "";
}

public sealed class InvoiceAmountPick
{
    public decimal Amount { get; init; }
    public decimal AmountTl { get; init; }
    public bool UsedTotal { get; init; }
    public bool Exact { get; init; }
    public bool FailedMatch { get; init; }
    public bool NoTotals { get; init; }
    public bool NotVerified { get; init; }
    public int FocusPage { get; init; } = 1;
    /// <summary>
    /// Stays null unless a region is assigned, while FocusPage defaults to 1.
    /// </summary>
    public PdfRect? FocusBounds { get; init; }
    public List<InvoiceLine> Lines { get; init; } = new();

    /// <summary>Which field the number came from.</summary>
    public AmountPriorityKind? UsedKind { get; init; }
}

public sealed class AmountFieldPeek
{
    public AmountPriorityKind Kind { get; init; }
    public string Title { get; init; } = "";
    public bool Found { get; init; }
    /// <summary>
    /// Amount may be null even when a field exists, so Found and Amount are read separately.
    /// </summary>
    public decimal? Amount { get; init; }
    public string Currency { get; init; } = "";
}
