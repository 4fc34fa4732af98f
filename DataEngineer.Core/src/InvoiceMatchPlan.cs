/*
 * Builds and holds the mapping between a ledger sheet's columns and invoice fields, along with
 * match options such as the target sheet, reference numbering and a folder filter. Build takes a
 * LedgerSheet and an optional saved plan. It re-resolves each saved column against the current
 * headers, first by header text and then by index. When that fails, it falls back to the sheet's
 * detected columns or to keyword matches on normalized headers. Column indexes use -1 for "no
 * column".
 */
namespace DataEngineer.Core;

public sealed class InvoiceMatchPlan
{
    public const string DefaultInstruction =
        "Excel'deki Kayıt Açıklaması alanından fatura numarası okunur.\r\n" +
        "Muavin tutarı TL'dir. Fatura yabancı paradaysa işlem tarihinin bir gün önceki TCMB alış kuru ile TL'ye çevrilir.\r\n" +
        "Alış ile fark varsa aynı günün satış kuru denenir; tutarsa satış kuru kullanılır.\r\n" +
        "Satış da tutmazsa faturadaki kur denenir; o da tutmazsa TCMB satış kuru ile hesaplanır, fark yazılır ve doğrulanmadı yazılır.\r\n" +
        "Kalem / toplam sırası (alan varsa kilit; tutmazsa sonraki alana geçilmez):\r\n" +
        "1) Mal Hizmet Tutarı varsa → yalnız o (tutmazsa mal hizmet kalem kombinasyonu)\r\n" +
        "2) Yoksa → ürün hizmet tutarı\r\n" +
        "3) Yoksa → toplam tutar alanı\r\n" +
        "4) Yoksa → KDV'siz matrah\r\n" +
        "5) Yoksa → birim fiyat hariç kalemler\r\n" +
        "6) O da yoksa → birim fiyat dahil\r\n" +
        "7) Hiçbirinden tutmazsa → doğrulanmadı";

    /// <summary>
    /// A value of -1 means no column is chosen; ColumnOf and Build use the same convention.
    /// </summary>
    public int MatchColumn { get; set; } = -1;
    public int LedgerAmountColumn { get; set; } = -1;
    public int TradeDateColumn { get; set; } = -1;
    public string LedgerAmountHeader { get; set; } = "";
    public string TradeDateHeader { get; set; } = "";

    public string TargetSheet { get; set; } = "";

    public string ReferenceCode { get; set; } = "";
    public int ReferenceStart { get; set; } = 1;

    public int HeaderExcelRow { get; set; }

    /// <summary>Boş = kök klasör + alt klasörler (eski davranış). Dolu = yalnız seçilen klasörler.</summary>
    public List<string> MatchFolders { get; set; } = new();

    public bool SearchAllFolders => MatchFolders.Count == 0;

    public bool IncludesFolder(string folder)
    {
        if (SearchAllFolders)
        {
            return true;
        }

        // Both sides pass through NormalizeFolder, so a null or blank folder compares as
        // UiText.GeneralFolder and surrounding spaces are ignored; case is ignored too.
        var key = NormalizeFolder(folder);
        return MatchFolders.Any(f =>
            string.Equals(NormalizeFolder(f), key, StringComparison.OrdinalIgnoreCase));
    }

    public static string NormalizeFolder(string? folder)
    {
        return string.IsNullOrWhiteSpace(folder)
            ? UiText.GeneralFolder
            : folder.Trim();
    }

    /// <summary>
    /// Returns the column of the first map whose FieldId matches exactly (case-sensitive), or -1
    /// when no map has that FieldId.
    /// </summary>
    public int ColumnOf(string fieldId)
    {
        return Maps.FirstOrDefault(m => m.FieldId == fieldId)?.ExcelColumn ?? -1;
    }

    public string Instruction { get; set; } =
        DefaultInstruction;

    public List<InvoiceFieldMap> Maps { get; set; } = new();

    public static InvoiceMatchPlan Build(LedgerSheet sheet, InvoiceMatchPlan? saved)
    {
        // The match column is never taken from the saved plan and is guessed on every build.
        // "kayit aciklama" is tried first so that specific header wins over any other header that
        // merely contains "aciklama".
        var resultCol = Guess(sheet, "kayit aciklama") ?? Guess(sheet, "aciklama") ?? sheet.Detected?.Description ?? -1;
        var instruction =
            MatchRulesStore.Current.ToInstructionText();

        var plan = new InvoiceMatchPlan
        {
            MatchColumn = resultCol,
            LedgerAmountColumn = saved?.LedgerAmountColumn ?? sheet.Detected?.LedgerAmount ?? -1,
            TradeDateColumn = saved?.TradeDateColumn ?? sheet.Detected?.TradeDate ?? -1,
            HeaderExcelRow = saved?.HeaderExcelRow > 0
                ? saved.HeaderExcelRow
                : sheet.HeaderExcelRow,
            TargetSheet = saved?.TargetSheet?.Trim() ?? "",
            ReferenceCode = saved?.ReferenceCode?.Trim() ?? "",
            ReferenceStart = saved?.ReferenceStart > 0
                ? saved.ReferenceStart
                : 1,
            MatchFolders = saved?.MatchFolders?
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(NormalizeFolder)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>(),
            Instruction = instruction
        };

        // If neither the saved header nor the saved index exists in the current sheet, the keyword
        // guess is tried; failing that, the earlier value is kept as it is.
        plan.LedgerAmountColumn = Resolve(sheet, plan.LedgerAmountColumn, saved?.LedgerAmountHeader)
            ?? Guess(sheet, "muavin tutar") ?? plan.LedgerAmountColumn;
        plan.TradeDateColumn = Resolve(sheet, plan.TradeDateColumn, saved?.TradeDateHeader)
            ?? GuessTradeDate(sheet) ?? plan.TradeDateColumn;
        // The header texts are stored so that the next Build can find these columns again even if
        // their positions change.
        plan.LedgerAmountHeader = HeaderOf(sheet, plan.LedgerAmountColumn) ?? "";
        plan.TradeDateHeader = HeaderOf(sheet, plan.TradeDateColumn) ?? "";

        foreach (var field in InvoiceFields.All)
        {
            var old = saved?.Maps.FirstOrDefault(m => m.FieldId == field.Id);
            var suggested = SuggestFieldColumn(sheet, field.Id);
            // For example, a saved Currency map at column 5 with header "Döviz" moves to column 7
            // if "Döviz" is now there. If that header is gone and no column 5 exists, the
            // suggestion is used instead.
            var col = Resolve(sheet, old?.ExcelColumn ?? suggested, old?.ExcelHeader) ?? suggested;
            plan.Maps.Add(new InvoiceFieldMap
            {
                FieldId = field.Id,
                ExcelColumn = col,
                ExcelHeader = HeaderOf(sheet, col) ?? "",
                Note = string.IsNullOrWhiteSpace(old?.Note) ? field.DefaultNote : old.Note
            });
        }

        // Aynı Excel sütunu hem sonuç hem eşleme alanı olamaz; mükerrer tarafı boşalt.
        var resultExcelCol = plan.Maps.FirstOrDefault(m => m.FieldId == "Result")?.ExcelColumn ?? -1;
        // This only runs when Result is mapped. Reference, Vendor, TaxId, InvoiceNo and Date keep
        // a column they share with Result.
        if (resultExcelCol >= 0)
        {
            foreach (var map in plan.Maps)
            {
                if (map.FieldId == "Result")
                {
                    continue;
                }

                if (map.ExcelColumn == resultExcelCol &&
                    map.FieldId is "Amount" or "AmountTl" or "Difference" or "Rate" or "Currency")
                {
                    map.ExcelColumn = -1;
                    map.ExcelHeader = "";
                }
            }
        }

        return plan;
    }

    private static int SuggestFieldColumn(LedgerSheet sheet, string fieldId)
    {
        var d = sheet.Detected;
        // A detected column always wins over keyword guesses. Amount and AmountTl have no keyword
        // fallback.
        return fieldId switch
        {
            "InvoiceNo" => d?.InvoiceNo ?? Guess(sheet, "fatura no") ?? -1,
            "Date" => d?.InvoiceDate ?? Guess(sheet, "fatura tarih") ?? Guess(sheet, "islem tarih") ?? -1,
            "Amount" => d?.InvoiceAmount ?? -1,
            "Currency" => d?.Currency ?? Guess(sheet, "para birimi") ?? -1,
            "Rate" => d?.Rate ?? Guess(sheet, "kuru", "kur") ?? -1,
            "AmountTl" => d?.InvoiceAmountTl ?? -1,
            "Difference" => d?.Difference ?? Guess(sheet, "fark") ?? -1,
            "Result" => d?.Result ?? Guess(sheet, "sonuc") ?? -1,
            "Reference" => d?.Reference ?? Guess(sheet, "referans") ?? -1,
            "Vendor" => Guess(sheet, "unvan", "satici", "firma") ?? -1,
            "TaxId" => Guess(sheet, "vkn", "vergi") ?? -1,
            _ => -1
        };
    }

    /// <summary>
    /// A header match is checked first, comparing trimmed text without regard to case. Otherwise,
    /// the index is returned only if some column actually has it. Null means neither worked.
    /// </summary>
    private static int? Resolve(LedgerSheet sheet, int index, string? header)
    {
        if (!string.IsNullOrWhiteSpace(header))
        {
            var byHeader = sheet.Columns
                .FirstOrDefault(c => string.Equals(c.Header.Trim(), header.Trim(), StringComparison.OrdinalIgnoreCase));
            if (byHeader != null) return byHeader.Index;
        }

        return index >= 0 && sheet.Columns.Any(c => c.Index == index) ? index : null;
    }

    private static string? HeaderOf(LedgerSheet sheet, int index)
        => sheet.Columns.FirstOrDefault(c => c.Index == index)?.Header;

    /// <summary>
    /// Needles are tried in order and each one scans every column. An earlier needle therefore wins
    /// even when a later needle would match a column further left; for example, "kuru" is tried
    /// across all headers before "kur".
    /// </summary>
    private static int? Guess(LedgerSheet sheet, params string[] needles)
    {
        foreach (var needle in needles)
        {
            var n = LedgerColumns.Normalize(needle);
            foreach (var c in sheet.Columns)
            {
                var h = LedgerColumns.Normalize(c.Header);
                if (n.Contains("aciklama") && h.Contains("sonuc"))
                {
                    continue; // "Kayit Aciklama" arama ipucu "Kayit Sonuc" sütununa yanlış eşleşmesin
                }

                if (h.Contains(n, StringComparison.Ordinal))
                {
                    return c.Index;
                }
            }
        }
        return null;
    }

    private static int? GuessTradeDate(LedgerSheet sheet)
    {
        foreach (var c in sheet.Columns)
        {
            var h = LedgerColumns.Normalize(c.Header);
            // Headers containing "kur" are skipped even when they mention both "islem" and
            // "tarih".
            if (h.Contains("islem") && h.Contains("tarih") && !h.Contains("kur"))
            {
                return c.Index;
            }
        }
        // The fallback is the detected TradeDate when it is zero or more; when nothing was
        // detected, the result is null.
        return sheet.Detected?.TradeDate >= 0 ? sheet.Detected.TradeDate : null;
    }
}
