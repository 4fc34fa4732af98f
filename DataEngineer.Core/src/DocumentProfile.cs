namespace DataEngineer.Core;

public sealed class DocumentProfile
{
    public string FullText { get; set; } = "";
    public List<TextToken> Tokens { get; set; } = [];
    public string? InvoiceNumber { get; set; }
    public string? InvoiceDate { get; set; }
    public string? TotalLabel { get; set; }
    public string? Total { get; set; }
    public string? VatAmount { get; set; }
    public string? SubtotalAmount { get; set; }
    /// <summary>KDV hariç kalem toplamı (AI — hizmet satırları).</summary>
    public string? MalHizmetTutari { get; set; }
    public string? UrunHizmetTutari { get; set; }
    /// <summary>KDV hariç mal/hizmet matrahı.</summary>
    public string? KdvsizMatrah { get; set; }
    /// <summary>
    /// Set when amounts come from cloud line totals rather than page text.
    /// </summary>
    public bool FromIntelLineTotals { get; set; }
    public string? Amount { get; set; }
    public string? AccountCode { get; set; }
    public string? Description { get; set; }
    public string? Kategori { get; set; }
    public string? Amount2 { get; set; }
    public string? BirimFiyat { get; set; }
    public string? Miktar { get; set; }
    public string? KdvOrani { get; set; }
    /// <summary>
    /// Selects which amount field is preferred as the main amount.
    /// </summary>
    public AmountPriorityKind AmountPriority { get; set; }
    public string? Fis { get; set; }
    public string? Ocr { get; set; }
    public string? Iban { get; set; }
    /// <summary>Fatura son ödeme tarihi.</summary>
    public string? DueDate { get; set; }
    /// <summary>Gelir / gider (sistem sınıflandırması).</summary>
    public string? GelirGider { get; set; }
    /// <summary>Banka hareket dökümü / tahsilat.</summary>
    public bool IsBankStatement { get; set; }
    /// <summary>Muhasebe fişi / çalışma dosyası (fatura değil).</summary>
    public bool IsAccountingSlip { get; set; }
    public bool HasEmbeddedText { get; set; }
    public bool UsedOcr { get; set; }
    /// <summary>Azure Document Intelligence kullanıldı.</summary>
    public bool UsedCloud { get; set; }
    public List<DetectedColumn> DetectedColumns { get; set; } = [];
    /// <summary>Fatura üzerindeki sipariş / irsaliye numaraları (Excel’de ayrı kolon).</summary>
    public List<string> OrderNumbers { get; set; } = [];
    /// <summary>PDF’de sırayla: KDV hariç toplam, KDV ve genel toplam.</summary>
    public List<string> TotalsSequence { get; set; } = [];
}
