/*
 * These models hold the data for matching invoice PDFs against rows of a ledger worksheet.
 * InvoiceFill carries the values read from one PDF for one ledger row, plus the computed TL
 * amount, the difference and the PDF page and bounds of each located field. InvoiceFields turns a
 * field id into a preview value from a document profile (Sample), or into text or a number taken
 * from a fill. LedgerSheet.FromGrid takes a raw cell grid and picks the header row and the
 * description column. It then builds the column list and one LedgerRow per non-blank data row,
 * with the ledger amount parsed where a column was detected.
 */
using DataEngineer.Core;

namespace DataEngineer.Core;

/// <summary>Invoice data entry: chosen PDF vs one ledger row.</summary>
public sealed class InvoiceFill
{
    public int ExcelRow { get; init; }
    public string Description { get; init; } = "";
    public string InvoiceNo { get; set; } = "";
    public string InvoiceDate { get; set; } = "";
    public decimal? InvoiceAmount { get; set; }
    public string Currency { get; set; } = "";
    public decimal? Rate { get; set; }
    /// <summary>Kur olarak TCMB döviz satış (başka hiçbir kur tutmadıysa).</summary>
    public bool UsedSellingRate { get; set; }
    public bool UsedInvoiceRate { get; set; }
    public decimal? InvoiceAmountTl { get; set; }
    public decimal? LedgerAmount { get; set; }
    public decimal? Difference { get; set; }
    public string Result { get; set; } = "";
    public string Reference { get; set; } = "";
    public string ReferenceLabel { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string TaxId { get; set; } = "";
    public int LineCount { get; set; }
    public List<InvoiceLine> Lines { get; set; } = [];
    /// <summary>
    /// Page numbers start at 1, so a field whose page is never set points at the first page of the
    /// PDF.
    /// </summary>
    public int DatePage { get; set; } = 1;
    public int AmountPage { get; set; } = 1;
    public int InvoiceNoPage { get; set; } = 1;
    public PdfRect InvoiceNoBounds { get; set; }
    public PdfRect DateBounds { get; set; }
    public PdfRect AmountBounds { get; set; }
    public ImportedDocument? Document { get; set; }
}

public static class InvoiceFields
{
    public const string InvoiceNo = "InvoiceNo";
    public const string Date = "Date";
    public const string Amount = "Amount";
    public const string Currency = "Currency";
    public const string Rate = "Rate";
    public const string AmountTl = "AmountTl";
    public const string Difference = "Difference";
    public const string Result = "Result";
    public const string Reference = "Reference";
    public const string Vendor = "Vendor";
    public const string TaxId = "TaxId";

    /// <summary>
    /// Computed is true only for AmountTl and Difference, the two fields whose notes describe Excel
    /// formulas rather than values read from the PDF.
    /// </summary>
    public static readonly InvoiceFieldDef[] All =
    [
        new(InvoiceNo, "Fatura No",
            "PDF'deki fatura numarası Excel'deki bu sütuna yazılır.", false),
        new(Date, "Fatura Tarihi",
            "PDF'deki fatura / düzenleme tarihi.", false),
        new(Amount, "Fatura Tutarı",
            "Öncelik sırasındaki ilk bulunan alan. Varsa yalnız o; tutmazsa sonraki alana geçilmez. Tutmazsa o alanın kalem kombinasyonu.", false),
        new(Currency, "Para Birimi",
            "TRY, USD, EUR gibi PDF'den okunan para birimi.", false),
        new(Rate, "İşlem Tarihi Kuru",
            "TCMB alış, tutmazsa satış, o da tutmazsa faturadaki kur; yoksa TCMB satış ile hesaplanır.", false),
        new(AmountTl, "Fatura Tutarı (TL)",
            "Excel formülü: yabancıysa tutar × kur. Muavin TL ile fark bundan alınır.", true),
        new(Difference, "Fark (TL)",
            "Excel formülü: fatura TL − muavin tutarı (işaretli).", true),
        new(Result, "Sonuç / Açıklama", "doğrulandı / doğrulanmadı. Satış veya fatura kuru kullanıldıysa belirtilir.", false),
        new(Reference, "Referans", "Faturayı aç butonu. Tıklayınca eşleşen PDF açılır.", false),
        new(Vendor, "Satıcı / Unvan", "PDF'den okunan firma adı (isteğe bağlı).", false),
        new(TaxId, "VKN", "PDF'deki vergi kimlik no (isteğe bağlı).", false),
    ];

    /// <summary>
    /// These four ids are exactly the ones for which Number can return a value, so callers can use
    /// this to decide between numeric and text cells.
    /// </summary>
    public static bool IsAmount(string id) =>
        id == Amount || id == Rate || id == AmountTl || id == Difference;

    /// <summary>
    /// Builds a preview value from a document profile before any ledger matching. InvoiceNo falls
    /// back to the first key taken from the file name, then to "". Difference and Result exist only
    /// after matching, so they show fixed UI texts.
    /// </summary>
    public static string Sample(DocumentProfile profile, ImportedDocument doc, string id) =>
        id switch
        {
            InvoiceNo => profile.InvoiceNumber
                ?? InvoiceKeys.FromFileName(doc.FileName).FirstOrDefault()
                ?? "",
            Date => profile.Date ?? "",
            Amount => profile.Amount ?? "",
            Currency => profile.Currency ?? "",
            Rate => profile.FxRate ?? "",
            AmountTl => AmountTlSample(profile),
            Difference => UiText.InvoiceSampleCalc,
            Result => UiText.InvoiceSampleAfter,
            Reference => doc.FileName,
            Vendor => profile.Vendor ?? "",
            TaxId => profile.TaxId ?? "",
            _ => ""
        };

    /// <summary>
    /// Numbers use the invariant culture, so 1234.5m becomes "1234.5" whatever the user's locale. A
    /// null number and an unknown id both give "".
    /// </summary>
    public static string Text(InvoiceFill fill, string id) => id switch
    {
        InvoiceNo => fill.InvoiceNo,
        Date => fill.InvoiceDate,
        Currency => fill.Currency,
        Result => fill.Result,
        Reference => fill.Reference,
        Vendor => fill.Vendor,
        TaxId => fill.TaxId,
        Amount => fill.InvoiceAmount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
        Rate => fill.Rate?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
        AmountTl => fill.InvoiceAmountTl?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
        Difference => fill.Difference?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
        _ => ""
    };

    /// <summary>
    /// Text fields return null here, so only the four amount-like fields produce numeric values.
    /// </summary>
    public static decimal? Number(InvoiceFill fill, string id) => id switch
    {
        Amount => fill.InvoiceAmount,
        Rate => fill.Rate,
        AmountTl => fill.InvoiceAmountTl,
        Difference => fill.Difference,
        _ => null
    };

    /// <summary>
    /// Parses the profile values to preview the TL amount. An amount that does not parse gives "".
    /// Currency codes "", TRY and TL (upper-cased first) format the amount itself, e.g. 1234.5
    /// becomes "1.234,50". A foreign currency with a parsed rate above zero multiplies, e.g. 100 ×
    /// 32.5 gives "3.250,00". Otherwise the placeholder text "kur × tutar" is returned.
    /// </summary>
    private static string AmountTlSample(DocumentProfile profile)
    {
        if (!InvoiceAnalyzer.TryParseAmount(profile.Amount, out var amt)) return "";
        var code = (profile.Currency ?? "").ToUpperInvariant();
        if (code is "" or "TRY" or "TL") return amt.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        if (InvoiceAnalyzer.TryParseFxRate(profile.FxRate, out var k) && k > 0)
            return (amt * k).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        return "kur × tutar";
    }
}

public sealed record InvoiceFieldDef(string Id, string Title, string DefaultNote, bool Computed);

/// <summary>One physical column on the ledger sheet (any header text).</summary>
public sealed class ExcelColumnInfo
{
    /// <summary>
    /// An Index of -1 stands for no column, and Display then shows "(aktarma)" instead of a letter.
    /// </summary>
    public int Index { get; init; } = -1;
    public string Header { get; init; } = "";
    public string Letter { get; init; } = "";

    /// <summary>
    /// Gives, for example, "C  —  Tutar", or just "C" when the header cell is blank.
    /// </summary>
    public string Display => Index < 0
        ? "(aktarma)"
        : string.IsNullOrWhiteSpace(Header) ? Letter : $"{Letter}  —  {Header}";

    public override string ToString() => Display;
}

/// <summary>Faithful snapshot of the ledger sheet — each rectangle = one worksheet cell.</summary>
public sealed class LedgerSheet
{
    /// <summary>
    /// StartCol and UsedStartRow are the sheet column and sheet row of grid cell [0][0]. Grid,
    /// Columns and the column indices in Detected are relative to them.
    /// </summary>
    public int StartCol { get; init; } = 1;
    public int UsedStartRow { get; init; } = 1;
    public int HeaderExcelRow { get; init; } = 1;
    public List<List<string>> Grid { get; init; } = [];
    public List<ExcelColumnInfo> Columns { get; init; } = [];
    public List<LedgerRow> Rows { get; init; } = [];

    /// <summary>Auto-detected meaning of each column; the user may change them.</summary>
    public LedgerColumns? Detected { get; init; }

    /// <summary>
    /// Grid row i maps to sheet row usedStartRow + i, and grid column i maps to letter
    /// ColumnName(startCol + i).
    /// </summary>
    public static LedgerSheet FromGrid(
        IReadOnlyList<IReadOnlyList<string>> grid,
        int usedStartRow,
        int startCol,
        int? headerExcelRow = null)
    {
        var list = grid.Select(r => r.ToList()).ToList();
        // An empty grid yields a sheet with no columns, no rows and a null Detected, with the
        // header placed at the first used row.
        if (list.Count == 0) return new LedgerSheet { StartCol = startCol, UsedStartRow = usedStartRow, HeaderExcelRow = usedStartRow, Grid = list };

        var detected = LedgerColumns.Detect(list);
        // Prefer the header row that actually carries the column names; the
        // detected guess is only a fallback.
        int headerIdx;
        // An explicit sheet row is converted to a grid index and clamped. For example, with
        // usedStartRow 3, row 5 gives index 2, and row 1 gives -2, which is clamped to 0. A value
        // of zero or below falls back to detection.
        if (headerExcelRow is { } excelRow && excelRow > 0)
            headerIdx = Math.Clamp(excelRow - usedStartRow, 0, list.Count - 1);
        else
        {
            // The fallback order is: the row holding a description header, then the header row
            // from Detect, then the row with the most non-blank cells.
            var headerIdx2 = LedgerColumns.FindDescriptionRow(list) ?? detected?.HeaderRow ?? DensestHeaderRow(list);
            headerIdx = Math.Clamp(headerIdx2, 0, list.Count - 1);
        }
        var header = list[headerIdx];

        var columns = new List<ExcelColumnInfo>();
        // There is one column per cell of the header row. Data cells beyond the header's length
        // get no ExcelColumnInfo, and line breaks in header text become spaces.
        for (var i = 0; i < header.Count; i++)
            columns.Add(new ExcelColumnInfo
            {
                Index = i,
                Header = header[i].Replace("\n", " ").Trim(),
                Letter = CellRef.ColumnName(startCol + i)
            });

        // Prefer a column literally called "Kayıt Açıklaması" over any other
        // describing column (e.g. "Sonuç / Açıklama") that happens to exist.
        var descriptionCol = columns.FindIndex(c =>
        {
            var h = LedgerColumns.Normalize(c.Header);
            return h.Contains("kayit aciklama") || (h.Contains("kayit") && h.Contains("aciklama"));
        });
        // The second pass accepts any header with "aciklama" but skips those also containing
        // "sonuc", so the result column is not taken as the description.
        if (descriptionCol < 0)
            descriptionCol = columns.FindIndex(c =>
            {
                var h = LedgerColumns.Normalize(c.Header);
                return h.Contains("aciklama") && !h.Contains("sonuc");
            });
        // As a last resort the detected description index is used, or -1 when Detect found
        // nothing.
        if (descriptionCol < 0) descriptionCol = detected?.Description ?? -1;

        var rows = new List<LedgerRow>();
        // Only rows below the chosen header become LedgerRows, and blank rows are skipped, so
        // ExcelRow values can have gaps. For example, usedStartRow 2 and i 4 give row 6.
        for (var i = headerIdx + 1; i < list.Count; i++)
        {
            var cells = list[i];
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            // A row shorter than the description column gets an empty description instead of an
            // index error.
            var desc = descriptionCol >= 0 && descriptionCol < cells.Count ? cells[descriptionCol] : "";
            decimal? amount = null;
            // The amount comes only from the detected ledger amount column. A missing column, a
            // short row or unparseable text leaves it null.
            if (detected != null && detected.LedgerAmount >= 0 && detected.LedgerAmount < cells.Count &&
                InvoiceAnalyzer.TryParseAmount(cells[detected.LedgerAmount], out var am)) amount = am;
            rows.Add(new LedgerRow
            {
                ExcelRow = usedStartRow + i,
                Description = desc,
                LedgerAmount = amount,
                Cells = cells
            });
        }

        return new LedgerSheet
        {
            StartCol = startCol,
            UsedStartRow = usedStartRow,
            HeaderExcelRow = usedStartRow + headerIdx,
            Grid = list,
            Columns = columns,
            Rows = rows,
            Detected = detected == null
                ? null
                : new LedgerColumns
                {
                    HeaderRow = usedStartRow + Math.Max(0, detected.HeaderRow),
                    StartCol = startCol,
                    Description = descriptionCol >= 0 ? descriptionCol : detected.Description,
                    LedgerAmount = detected.LedgerAmount,
                    InvoiceNo = detected.InvoiceNo,
                    InvoiceDate = detected.InvoiceDate,
                    TradeDate = detected.TradeDate,
                    InvoiceAmount = detected.InvoiceAmount,
                    Currency = detected.Currency,
                    Rate = detected.Rate,
                    InvoiceAmountTl = detected.InvoiceAmountTl,
                    Difference = detected.Difference,
                    Result = detected.Result,
                    Reference = detected.Reference
                }
        };
    }

    /// <summary>
    /// Rebuilds the sheet from the stored grid with the header row fixed by the caller. An empty
    /// grid returns this same instance.
    /// </summary>
    public LedgerSheet WithHeaderExcelRow(int headerExcelRow) =>
        Grid.Count == 0 ? this : FromGrid(Grid, UsedStartRow, StartCol, headerExcelRow);

    /// <summary>
    /// Only a strictly larger count replaces the best row, so ties go to the earliest row. If every
    /// row is blank, row 0 is returned.
    /// </summary>
    private static int DensestHeaderRow(List<List<string>> grid)
    {
        var best = 0;
        var bestFill = -1;
        for (var i = 0; i < grid.Count; i++)
        {
            var fill = grid[i].Count(s => !string.IsNullOrWhiteSpace(s));
            if (fill > bestFill) { bestFill = fill; best = i; }
        }
        return best;
    }
}

/// <summary>Maps one invoice field to an Excel column (0-based, -1 = none).</summary>
public sealed class InvoiceFieldMap
{
    public string FieldId { get; set; } = "";
    public int ExcelColumn { get; set; } = -1;
    public string ExcelHeader { get; set; } = "";
    public string Note { get; set; } = "";
}
