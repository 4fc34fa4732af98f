/*
 * Declares the mutable data classes that pass between extraction, matching, sum checking and
 * workbook persistence. They carry no behaviour beyond default values. SnipRecord ids come from a
 * fresh GUID, and AppSettings seeds its validation rules from DefaultRules. DocumentProfile is
 * what MatchingEngine reads, and SumCheckResult is what NumberParser returns. The table classes
 * describe a grid extracted from a page, its styling, and cell-to-page-rectangle links.
 */
namespace DataEngineer.Core;

public sealed class TextToken
{
    public int Page { get; set; }
    public PdfRect Bounds { get; set; } = new();
    public string Text { get; set; } = "";
    public int? ForeArgb { get; set; }
    public bool Bold { get; set; }
}

public sealed class SnipRecord
{
    /// <summary>
    /// Each new record takes the first 10 hex characters of a new GUID in "N" format.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public SnipKind Kind { get; set; }
    public string Sheet { get; set; } = "";
    public string CellAddress { get; set; } = "";
    public string EndCellAddress { get; set; } = "";
    public string DocumentId { get; set; } = "";
    /// <summary>
    /// Page defaults to 1, as does TableGrid.Page.
    /// </summary>
    public int Page { get; set; } = 1;
    public PdfRect Bounds { get; set; } = new();
    public string ExtractedText { get; set; } = "";
    public string Comment { get; set; } = "";
    public string Status { get; set; } = "";
    public string ExtraJson { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class ValidationRule
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to "text". The built-in rules use "date", "tax", "amount", "invoice" and "iban".
    /// </summary>
    public string Kind { get; set; } = "text";
    public string Pattern { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class WorkbookState
{
    public string WorkbookId { get; set; } = Guid.NewGuid().ToString("N");
    public List<ImportedDocument> Documents { get; set; } = new();
    public List<SnipRecord> Snips { get; set; } = new();
    public List<FormTemplate> Templates { get; set; } = new();
    public bool IncludePdfsInExcel { get; set; } = true;
    /// <summary>
    /// This default is independent of AppSettings.DefaultCurrency; both simply start at "TRY".
    /// </summary>
    public string DefaultCurrency { get; set; } = "TRY";
    public InvoiceMatchPlan? InvoiceMatchPlan { get; set; }
}

public sealed class AppSettings
{
    public string Language { get; set; } = "tr";
    public string DefaultCurrency { get; set; } = "TRY";
    public string? OpenAiEndpoint { get; set; }
    public string? OpenAiApiKey { get; set; }
    public string OpenAiModel { get; set; } = "gpt-4o-mini";
    public bool AiTableAssist { get; set; } = true;
    public string? DocumentAiEndpoint { get; set; }
    public string? DocumentAiKey { get; set; }
    public bool DocumentAiEnabled { get; set; } = true;
    public int DocumentAiMonthlyPageCap { get; set; } = 400;

    public string? LicenseServerUrl { get; set; }
    public string? LicenseKey { get; set; }
    public string? LicenseToken { get; set; }
    public string? LicenseCompany { get; set; }
    public string? LicenseDeviceId { get; set; }
    public int LicenseSeatsUsed { get; set; }
    public int LicenseSeatsMax { get; set; }
    public DateTime? LicenseValidatedAt { get; set; }
    public DateTime? LicenseStartsAt { get; set; }
    public DateTime? LicenseExpiresAt { get; set; }
    public DateTime? LicenseExpiryWarnedAt { get; set; }

    public DateTime? LastUpdateCheckUtc { get; set; }
    public string? LastSeenRemoteVersion { get; set; }
    public string? IgnoredUpdateVersion { get; set; }

    /// <summary>
    /// DefaultRules builds a fresh list on every call, so each settings instance owns its own rule
    /// list.
    /// </summary>
    public List<ValidationRule> Rules { get; set; } = DefaultRules();

    /// <summary>
    /// Only the date pattern lacks anchors, so it matches a date anywhere in the text; the others
    /// must match the whole value. The tax rule accepts exactly 10 or 11 digits. The amount rule
    /// accepts "1.234,56" as "1", then ".234", then ",56". Messages are Turkish only.
    /// </summary>
    public static List<ValidationRule> DefaultRules() => new()
    {
        new() { Name = "Tarih", Kind = "date", Pattern = @"\d{1,2}[./-]\d{1,2}[./-]\d{2,4}", Message = "Geçerli bir tarih değil." },
        new() { Name = "Vergi No / VKN", Kind = "tax", Pattern = @"^\d{10,11}$", Message = "VKN 10, TCKN 11 haneli olmalıdır." },
        new() { Name = "Tutar", Kind = "amount", Pattern = @"^-?(?:[0-9]{1,3}(?:[.\s][0-9]{3})*|[0-9]+)(?:[.,][0-9]{1,2})?$", Message = "Tutar formatı geçersiz." },
        new() { Name = "Fatura No", Kind = "invoice", Pattern = @"^[A-Z0-9\-/]{3,32}$", Message = "Fatura numarası beklenen formatta değil." },
        new() { Name = "IBAN", Kind = "iban", Pattern = @"^[A-Z]{2}\d{2}[A-Z0-9]{10,30}$", Message = "IBAN geçersiz." }
    };
    public int ViewerWidth { get; set; } = 560;
}

public sealed class DocumentProfile
{
    public List<TextToken> Tokens { get; set; } = new();
    public bool IsInvoice { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? Date { get; set; }
    public string? Vendor { get; set; }
    public string? TaxId { get; set; }
    public string? Amount { get; set; }
    public string? Currency { get; set; }
    public string? FxRate { get; set; }
    /// <summary>
    /// ResolveField and GuessByName search this text. When it is null, only the regex-free profile
    /// properties can fill a form field.
    /// </summary>
    public string? FullText { get; set; }
    public bool UsedOcr { get; set; }
    public bool UsedCloud { get; set; }
}

public sealed class TableRowStyle
{
    public TableRowKind Kind { get; set; }
    public bool ThickBottom { get; set; }
    public bool ThickTop { get; set; }
}

public sealed class TableCellStyle
{
    public int? ForeArgb { get; set; }
    public int? BackArgb { get; set; }
    public bool Bold { get; set; }
    public int Indent { get; set; }
    /// <summary>
    /// A span of 1 in both directions means the cell occupies only its own position.
    /// </summary>
    public int ColSpan { get; set; } = 1;
    public int RowSpan { get; set; } = 1;
    public int? BorderTop { get; set; }
    public int? BorderBottom { get; set; }
    public int? BorderLeft { get; set; }
    public int? BorderRight { get; set; }
}

/// <summary>Excel hücresine tıklayınca PDF'de vurgu — hücre başına konum.</summary>
public sealed class TableCellLink
{
    public int Row { get; set; }
    public int Col { get; set; }
    public int Page { get; set; }
    public string Address { get; set; } = "";
    public PdfRect Bounds { get; set; } = new();
}

public sealed class SnipLinkExtra
{
    public string? FieldId { get; set; }
    public List<TableCellLink> Cells { get; set; } = new();
}

/// <summary>Tabloyu Excel'e yazdıktan sonra bölgesel PDF hareketi için konum.</summary>
public sealed class TableWriteResult
{
    public string Sheet { get; init; } = "";
    public int StartRow { get; init; }
    public int StartCol { get; init; }
    public int EndRow { get; init; }
    public int EndCol { get; init; }
    public string StartAddress { get; init; } = "";
    public string EndAddress { get; init; } = "";
    public List<TableCellLink> Cells { get; init; } = new();
}

public sealed class DetectedTable
{
    public int Page { get; init; }
    public int Score { get; init; }
    public bool Selected { get; set; }
    public PdfRect Bounds { get; set; } = new();
    public TableGrid Grid { get; set; } = new();
}

public sealed class TableGrid
{
    public int Page { get; set; } = 1;
    public PdfRect Bounds { get; set; } = new();
    public List<string[]> Rows { get; set; } = new();
    public List<TableRowStyle> RowStyles { get; set; } = new();
    public List<TableCellStyle[]> CellStyles { get; set; } = new();
    public List<PdfRect[]> CellBounds { get; set; } = new();
    public List<double> ColumnWidthShare { get; set; } = new();
    public List<double> RowHeightShare { get; set; } = new();
    /// <summary>
    /// Zero means the grid has no header rows by default.
    /// </summary>
    public int HeaderRowCount { get; set; } = 0;
    public List<bool> NumericColumns { get; set; } = new();
    public int? AccentArgb { get; set; }
    public bool FromCloud { get; set; }
}

public sealed class PdfFill
{
    public PdfRect Bounds { get; set; } = new();
    public int Argb { get; set; }
}

public sealed class SumCheckResult
{
    /// <summary>
    /// Computed stays 0 and Stated null for the empty-selection results. SumAll, and Evaluate
    /// without a stated value, also leave Stated null.
    /// </summary>
    public decimal Computed { get; set; }
    public decimal? Stated { get; set; }
    public bool IsMatch { get; set; }
    public string Detail { get; set; } = "";
    public List<decimal> Parts { get; set; } = new();
}

/// <summary>On-device OCR word box.</summary>
public sealed class OcrWord
{
    public string Text { get; set; } = "";
    public PdfRect Bounds { get; set; } = new();
}
