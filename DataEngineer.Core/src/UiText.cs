/*
 * Supplies the add-in's user-facing text in Turkish and English as static properties and id
 * lookups. Each passes both forms to UiLang.T on every read, so the text follows whatever language
 * is in effect at that moment. Ribbon ids resolve through three chained switches: RibbonSuper
 * falls back to RibbonTip, RibbonTip falls back to RibbonLabel, and RibbonLabel finally returns
 * the id itself. The invoice-matching result texts are paired with IsMatch* predicates that
 * classify a stored result string written in either language. Feedback sender results are checked
 * by LooksLikeSent and wrapped by FeedbackEmailResult.Localized, and the nested Viewer class holds
 * the document viewer's captions.
 */
namespace DataEngineer.Core;

/// <summary>Tüm UI metinleri (Türkçe / İngilizce).</summary>
public static class UiText
{
    /// <summary>
    /// Argument order is Turkish first and English second everywhere in this class; swapping a pair
    /// would show each language the other's text. Because the members are expression-bodied
    /// properties, nothing is cached and each read calls UiLang.T again.
    /// </summary>
    static string T(string tr, string en) => UiLang.T(tr, en);
    // Ortak
    public static string Save => T("Kaydet", "Save");
    public static string Cancel => T("İptal", "Cancel");
    public static string Close => T("Kapat", "Close");
    public static string Delete => T("Sil", "Delete");
    public static string Send => T("Gönder", "Send");
    /// <summary>
    /// Both forms end in a single ellipsis character rather than three dots.
    /// </summary>
    public static string Sending => T("Gönderiliyor…", "Sending…");
    public static string Browse => T("Gözat", "Browse");
    public static string Yes => T("Evet", "Yes");
    public static string No => T("Hayır", "No");
    /// <summary>
    /// This is localized like any other caption, so the same folder label reads Genel in Turkish
    /// and General in English.
    /// </summary>
    public static string GeneralFolder => T("Genel", "General");

    // Pencere başlıkları
    public static string ViewerPaneTitle => "Data Engineer" + T(" — Belge görüntüleyici", " — Document Viewer");
    /// <summary>
    /// Only the suffix goes through T, so the product name is identical in both languages. Each
    /// suffix carries its own leading space, so concatenating it directly yields, for example,
    /// "Data Engineer Settings".
    /// </summary>
    public static string SettingsTitle => "Data Engineer" + T(" Ayarlar", " Settings");
    public static string LearnTitle => "Data Engineer" + T(" Öğren", " Learn");
    public static string AssistTitle => "Data Engineer" + T(" Asistan", " Assistant");
    public static string FeedbackSubject => "Data Engineer" + T(" geri bildirim", " feedback");

    // Ribbon — etiket / ipucu / süperipucu
    public static string RibbonLabel(string id) => id switch
    {
        "grpImport"   => T("Belgeler", "Documents"),
        "grpDocs"     => T("Belgeler", "Documents"),
        "btnImport"   => T("İçe aktar", "Import"),
        "btnExport"   => T("Dışa aktar", "Export"),
        "btnRemove"   => T("Sil", "Delete"),
        "grpSnips"    => T("Seçim", "Select"),
        "btnTextSnip" => T("Metin", "Text"),
        "btnTableSnip" => T("Tablo", "Table"),
        "btnTextTable" => T("Metin tablo", "Text table"),
        "btnImageSnip" => T("Resim", "Image"),
        "btnException" => T("İstisna", "Exception"),
        "btnValidation" => T("Doğrulama", "Validation"),
        "grpSum"      => T("Denetim", "Review"),
        "btnSumCheck" => T("Toplam kontrol", "Sum Check"),
        "btnFindSums" => T("Tüm toplamlar", "Find all sums"),
        "grpActions"  => T("Yorumlar", "Comments"),
        "btnComment"  => T("Yorum", "Comment"),
        "grpBulk"     => T("Eşleme", "Matching"),
        "btnTableScan" => T("Tablo ara", "Search Table"),
        "btnMatching" => T("Fatura eşle", "Match invoices"),
        "btnAssignRef" => T("Referans ver", "Assign reference"),
        "btnOcr"      => "OCR",
        "btnViewer"   => T("Görüntüleyici", "Viewer"),
        "btnActivity" => T("Çalışma izleme", "Work tracking"),
        "grpInfo"     => T("Yardım", "Help"),
        "btnLearn"    => T("Öğren", "Learn"),
        "btnAssist"   => T("Asistan", "Assistant"),
        "btnFeedback" => T("Geri bildirim", "Feedback"),
        "btnUpdate"   => T("Güncelle", "Update"),
        "grpSettings" => T("Ayarlar", "Settings"),
        "grpAddInMenu" => T("Menü Komutları", "Menu Commands"),
        "mnuAddIn"    => "Data Engineer",
        "btnLicense"  => T("Lisans", "License"),
        "btnSettings" => T("Gelişmiş ayarlar", "Advanced settings"),
        "btnOrganize" => T("Döküman ayarları", "Document settings"),
        _ => id,
    };

    /// <summary>
    /// Ids missing from this switch fall back to their RibbonLabel text. For example, btnExport has
    /// no tip here, so it shows "Export". RibbonSuper falls back to this method the same way, so
    /// grpImport passes through both switches and ends as "Documents". An id unknown to all three
    /// switches comes back unchanged as the id itself.
    /// </summary>
    public static string RibbonTip(string id) => id switch
    {
        "grpDocs"     => T("Belgeleri ekler, düzenler ve görüntüler.", "Adds, organizes, and views documents."),
        "grpSnips"    => T("Belgeden metin, tablo veya resim alır.", "Takes text, a table, or a picture from the document."),
        "grpSum"      => T("Seçimi işaretler, seçilen sayıların toplamını yazar, yorum yazar.",
                             "Marks a selection, writes the sum of the selected numbers, writes a comment."),
        "grpBulk"     => T("Faturayı Excel satırıyla eşler.", "Matches an invoice to an Excel row."),
        "grpInfo"     => T("Kullanım, soru ve geri bildirim.", "Guide, questions, and feedback."),
        "grpSettings" => T("Güncelleme ve lisans.", "Updates and the license."),
        "mnuAddIn"    => T("Data Engineer komutlarını açar.", "Opens the Data Engineer commands."),
        "btnImport"       => T("Belgeleri kayıt klasörüne ekler.", "Adds documents to the save folder."),
        "btnOrganize"     => T("Kayıt klasörünü ve belgeleri yönetir.", "Manages the save folder and the documents."),
        "btnViewer"       => T("Belge görüntüleyiciyi açar veya kapatır.", "Opens or closes the document viewer."),
        "btnActivity"     => T("Kim ne zaman ne yaptı, onu gösterir.", "Shows who did what, and when."),
        "btnTextSnip"     => T("Seçilen metni aktif hücreye yazar.", "Writes the selected text to the active cell."),
        "btnTableSnip"    => T("Seçilen tabloyu Excel’e aktarır.", "Sends the selected table to Excel."),
        "btnImageSnip"    => T("Seçilen alanı resim olarak yapıştırır.", "Pastes the selected area as a picture."),
        "btnException"    => T("Seçimi istisna olarak işaretler.", "Marks the selection as an exception."),
        "btnValidation"   => T("Okunan değeri kurala göre kontrol eder.", "Checks the read value against a rule."),
        "btnSumCheck"     => T("PDF’de seçilen sayıların toplamını aktif hücreye yazar.", "Writes the sum of the numbers selected on the PDF into the active cell."),
        "btnFindSums"     => T("Belgelerdeki tutarları okuyup toplamı kontrol eder.", "Reads amounts in the documents and checks the total."),
        "btnComment"      => T("Aktif hücreye yorum ekler.", "Adds a comment to the active cell."),
        "btnMatching"     => T("Fatura alanlarını Excel sütunlarına aktarır.", "Transfers invoice fields into Excel columns."),
        "btnAssignRef"    => T("Açık PDF’ye defter referansı verir.", "Assigns a ledger reference to the open PDF."),
        "btnOcr"          => T("Belgedeki yazıyı tanır ve kaydeder.", "Recognizes the text in the document and saves it."),
        "btnLearn"        => T("Menülerin ne işe yaradığını gösterir.", "Shows what each menu does."),
        "btnAssist"       => T("Menüler ve adımlar hakkında soru yanıtlar.", "Answers questions about the menus and the steps."),
        "btnFeedback"     => T("Görüş ve hataları geliştiriciye gönderir.", "Sends comments and bugs to the developer."),
        "btnUpdate"       => T("Yeni kurulumu kontrol eder.", "Checks for a new setup."),
        "btnLicense"      => T("Lisans anahtarını girer.", "Enters the license key."),
        _ => RibbonLabel(id),
    };

    /// <summary>F1 açıklamaları — ana menü butonları.</summary>
    public static string RibbonSuper(string id) => id switch
    {
        "btnLicense" => T("Lisans anahtarını girin. Anahtar olmadan Data Engineer kullanılamaz.",
                          "Enter the license key. Data Engineer cannot be used without a key."),
        // — Belgeler —
        "btnImport" => T("PDF, Word, metin ve görselleri kayıt klasörüne ekler. Sonraki Excel açılışında otomatik yüklenir.",
                         "Adds PDFs, Word files, text, and images to the save folder. They load automatically the next time Excel opens."),
        "btnExport" => T("Yüklenen tüm belgeleri seçtiğiniz klasöre kopyalar.",
                         "Copies all loaded documents to the folder you choose."),
        "btnRemove" => T("Görüntüleyicide açık olan belgeyi listeden kaldırır.",
                         "Removes the document that is open in the viewer from the list."),
        // — Seçim —
        "btnTextSnip" => T("PDF’de bir alanı çerçeveleyin. Metin veya sayı aktif hücreye yazılır ve kaynağa bağlanır.",
                           "Draw a box on the PDF. The text or number is written to the active cell and linked to the source."),
        "btnTableSnip" => T("PDF’den tablo alanını çerçeveleyerek Excel’e aktarır.",
                            "Draw a box around a table on the PDF to send it to Excel."),
        "btnTextTable" => T("Tabloyu bir kez çerçeveleyin. Çizgi olmasa da yazı konumundan sütunlar bulunur ve Excel’e gider.",
                            "Draw once around a table. Columns are read from the text layout even without lines, then sent to Excel."),
        "btnImageSnip" => T("Belgede bir alanı çerçeveleyin. Kırpılan görüntü Excel’e resim olarak yapıştırılır.",
                            "Draw a box on the document. The crop is pasted into Excel as a picture."),
        "btnException" => T("Belgede bir alanı çerçeveleyin. Seçim istisna olarak işaretlenir ve hücreye yazılır. Kısayol: Ctrl+Shift+X.",
                            "Draw a box on the document. The selection is marked as an exception and written to the cell. Shortcut: Ctrl+Shift+X."),
        "btnValidation" => T("Belgede bir alanı çerçeveleyin. Okunan değer kurala göre doğrulanır ve sonuç hücreye yazılır. Kısayol: Ctrl+Shift+Y.",
                             "Draw a box on the document. The value is checked against a rule and the result is written to the cell. Shortcut: Ctrl+Shift+Y."),
        // — Yorumlar —
        "btnSumCheck" => T("PDF’de çerçevelediğiniz sayıları toplar ve toplamı aktif hücreye yazar. 1.234,56 ile 1,234.56 tek sayı sayılır.",
                           "Adds the numbers you box on the PDF and writes the total into the active cell. 1.234,56 and 1,234.56 each stay one number."),
        "btnFindSums" => T("Açık belgelerdeki tutarları okur, toplamı kontrol eder ve sonucu Excel’e yazar.",
                           "Reads amounts in open documents, checks the totals, and writes the result to Excel."),
        "btnComment" => T("Aktif hücredeki seçim için açıklama / yorum ekler veya günceller.",
                          "Adds or updates a comment for the selection in the active cell."),
        // — Eşleme —
        "btnTableScan" => T("Bu özellik şimdilik kapalı.", "This feature is currently disabled."),
        "btnMatching" => T("Faturayı tarar, alanları gösterir. Excel sütunlarıyla nasıl eşleneceğini siz yazarsınız; ona göre aktarır.",
                           "Scans the invoice and shows fields. You describe how they map to Excel columns; then it transfers the data."),
        "btnAssignRef" => T("Seçili hücreyi PDF’de seçeceğiniz yere bağlar. Hücrede yazı varsa o yazıyı oraya yazar.",
                            "Links the selected cell to a place you choose on the PDF. If the cell has a value, that value is written there."),
        "btnOcr" => T("Açık belgedeki yazıyı tanır ve metni belgenin yanına kaydeder.",
                      "Recognizes text in the open document and saves it next to the file."),
        // — Yardım / ayarlar —
        "btnViewer"   => T("Sağdaki belge görüntüleyiciyi açar veya kapatır.", "Opens or closes the document viewer on the right."),
        "btnActivity" => T("Kim ne zaman hangi işlemi yaptı. Elle değiştirilemez.",
                           "Who did which operation, when. Cannot be edited by hand."),
        "btnLearn" => T("Şerit menülerini resimlerle gösteren kullanım kılavuzu.", "Illustrated guide that shows the ribbon menus."),
        "btnAssist" => T("Data Engineer menüleri ve adımları hakkında soru yanıtlar.",
                         "Answers questions about Data Engineer menus and steps."),
        "btnFeedback" => T("Görüş, hata ve önerilerinizi geliştiriciye mail olarak gönderir.",
                           "Sends your comments, bugs, and suggestions to the developer by email."),
        "btnUpdate" => T("Sitedeki yeni kurulumu kontrol eder. Varsa indirir; Excel’i kapatınca yükler.",
                         "Checks the site for a new setup. If found it downloads; install runs after you close Excel."),
        "btnOrganize" => T("Kayıt klasörünü seçer; yüklenen belgeleri klasör ve dosya olarak görür, içe aktarır, taşır veya siler. Görüntüleyici açılmaz.",
                           "Chooses the save folder; see loaded documents as folders and files, import, move, or delete them. The viewer does not open."),
        _ => RibbonTip(id),
    };

    // --- Öğren (Learn) ---
    public static string LearnBody => T(
        "Data Engineer — Excel belge denetim eklentisi\n\n" +
        "Metin\nBelgede bir alanı çerçeveleyin. Metin veya sayı aktif hücreye yazılır ve kaynak konuma bağlanır.\n\n" +
        "Tablo\nÖnce aktarılacak tablo alanını çerçeveleyin. Sonra sütunları tek tek dikey,\n" +
        "satırları yatay seçin. PDF'deki renk ve genişlik Excel'e geçer.\n" +
        "Enter veya \"Excel'e aktar\". AI sütun önerisi için Ayarlar'da API anahtarı.\n\n" +
        "Resim\nBelgede (Word, PDF veya görsel) bir alanı çerçeveleyin. Kırpılan kısım\n" +
        "aktif hücrenin yanına resim olarak yapıştırılır.\n\n" +
        "Hücreden kaynağa\nAktarılan Excel hücresine tıklayın. Görüntüleyici PDF'de o bilgiyi işaretler.\n\n" +
        "Toplam kontrol\nPDF’de çerçevelediğiniz sayılar toplanır ve toplam aktif hücreye yazılır.\n\n" +
        "Fatura eşle\nKayıt açıklamasındaki fatura no ile yüklenen PDF faturaları eşleştirir; tarih, tutar, kur ve farkı Excel'e yazar.\n\n" +
        "OCR\nTaranmış PDF sayfalarını Windows OCR ile aranabilir metne çevirir.\n\n" +
        "Hücreden kaynağa\nMavi bağlı bir hücreye tıklayın. Görüntüleyici ilgili belge konumunu renkli çerçeveyle açar.",
        "Data Engineer — Excel document review add-in\n\n" +
        "Text\nDraw a box on the document. The text or number is written to the active cell and linked to the source.\n\n" +
        "Table\nFirst draw the table area to transfer. Then select columns vertically and rows horizontally.\n" +
        "Colors and widths from the PDF are applied in Excel.\n" +
        "Press Enter or \"Send to Excel\". For AI column suggestions, add an API key in Settings.\n\n" +
        "Image\nDraw a box on the document (Word, PDF, or image). The crop is pasted next\nto the active cell as a picture.\n\n" +
        "Cell to source\nClick a transferred Excel cell. The viewer highlights that information on the PDF.\n\n" +
        "Sum Check\nNumbers you box on the PDF are added, and the total is written to the active cell.\n\n" +
        "Match invoices\nMatches invoice numbers in the ledger description with loaded PDF invoices; writes date, amount, rate, and difference to Excel.\n\n" +
        "OCR\nConverts scanned PDF pages to searchable text with Windows OCR.\n\n" +
        "Cell to source\nClick a blue linked cell. The viewer opens the related document location with a colored box.");

    // --- Fatura eşleştirme ---
    public static string InvoiceTitle(string id) => id switch
    {
        "InvoiceNo" => T("Fatura No", "Invoice no"),
        "Date" => T("Fatura Tarihi", "Invoice date"),
        "Amount" => T("Fatura Tutarı", "Invoice amount"),
        "Currency" => T("Para Birimi", "Currency"),
        "Rate" => T("İşlem Tarihi Kuru", "Trade-date rate"),
        "AmountTl" => T("Fatura Tutarı (TL)", "Invoice amount (TRY)"),
        "Difference" => T("Fark (TL)", "Difference (TRY)"),
        "Result" => T("Sonuç / Açıklama", "Result / note"),
        "Reference" => T("Referans", "Reference"),
        "Vendor" => T("Satıcı / Unvan", "Vendor / name"),
        "TaxId" => T("VKN", "Tax ID"),
        _ => id,
    };

    /// <summary>
    /// Begins with two spaces, which separate it from the title it is appended after. InvoiceTitle,
    /// by contrast, returns the id unchanged for any column id it does not list.
    /// </summary>
    public static string InvoiceComputed => T("  (hesaplanır)", "  (calculated)");
    public static string InvoiceSampleCalc => T("hesaplanır", "calculated");
    public static string InvoiceSampleAfter => T("eşlemeden sonra", "after matching");
    /// <summary>
    /// Every success form begins with "doğrulandı" or "verified", the prefixes IsMatchOk tests for.
    /// For example, "verified (via invoice rate)" still counts as a match.
    /// </summary>
    public static string MatchOk(int lines) => T("doğrulandı", "verified");
    public static string MatchOkSelling(int lines = 0) => T("doğrulandı (satış kuru üzerinden)", "verified (via selling rate)");
    public static string MatchOkInvoiceRate(int lines = 0) => T("doğrulandı (fatura kuru üzerinden)", "verified (via invoice rate)");
    /// <summary>
    /// Produces exactly the MatchOkSelling text.
    /// </summary>
    public static string MatchOkSellingRate(decimal rate) => MatchOkSelling();
    /// <summary>
    /// MatchClosest, MatchClosestTotal, MatchNotVerified, MatchNoAmount and MatchDiff all yield the
    /// same "not verified" text. Once written, these outcomes cannot be told apart; IsMatchClosest
    /// accepts all of them alike.
    /// </summary>
    public static string MatchClosest(int lines) => T("doğrulanmadı", "not verified");
    public static string MatchClosestTotal => T("doğrulanmadı", "not verified");
    public static string MatchNotVerified => T("doğrulanmadı", "not verified");
    /// <summary>
    /// MatchMissing and MatchUnmatched share "not found", which IsMatchMissing and IsMatchUnmatched
    /// both accept.
    /// </summary>
    public static string MatchMissing => T("bulunamadı", "not found");
    public static string MatchUnmatched => T("bulunamadı", "not found");
    public static string MatchNoAmount => T("doğrulanmadı", "not verified");
    /// <summary>
    /// This is the only form IsMatchNoRate recognizes, because that check compares the whole string
    /// exactly. "Kur yok " with a trailing space, or "no rate" in lower case, would not be
    /// classified as no-rate.
    /// </summary>
    public static string MatchNoRate => T("Kur yok", "No rate");
    public static string MatchDiff => T("doğrulanmadı", "not verified");

    /// <summary>
    /// Accepts either language regardless of the current UI language, so results written under the
    /// other language still classify. The result must not be null, since StartsWith would throw.
    /// The "Eşleşti" and "Matched" prefixes are case-sensitive, while the "doğrulandı" and
    /// "verified" prefixes ignore case. For example, "Verified (via selling rate)" returns true.
    /// </summary>
    public static bool IsMatchOk(string result) =>
        result.StartsWith("Eşleşti", StringComparison.Ordinal) || result.StartsWith("Matched", StringComparison.Ordinal) ||
        result.StartsWith("doğrulandı", StringComparison.OrdinalIgnoreCase) ||
        result.StartsWith("verified", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// "doğrulanmadı" shares only its first eight letters with "doğrulandı", so a not-verified
    /// result never passes IsMatchOk. Likewise, "not verified" does not start with "verified". The
    /// "fatura" and "invoice" prefixed forms are listed separately because StartsWith would not
    /// find the phrase after that leading word.
    /// </summary>
    public static bool IsMatchClosest(string result) =>
        result.StartsWith("doğrulanmadı", StringComparison.OrdinalIgnoreCase) ||
        result.StartsWith("fatura doğrulanmadı", StringComparison.OrdinalIgnoreCase) ||
        result.StartsWith("not verified", StringComparison.OrdinalIgnoreCase) ||
        result.StartsWith("invoice not verified", StringComparison.OrdinalIgnoreCase) ||
        result.StartsWith("En yakın", StringComparison.Ordinal) || result.StartsWith("Closest", StringComparison.Ordinal);
    /// <summary>
    /// Unlike the two checks above, this matches anywhere in the text and ignores case. For
    /// example, "Invoice 123: NOT FOUND" returns true.
    /// </summary>
    public static bool IsMatchMissing(string result) =>
        result.Contains("bulunamadı", StringComparison.OrdinalIgnoreCase) ||
        result.Contains("not found", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Every result that IsMatchMissing accepts is also accepted here. The case-insensitive
    /// Contains tests already cover the exact "Eşlenmedi" and "Not matched" comparisons, so those
    /// exact comparisons add no further matches.
    /// </summary>
    public static bool IsMatchUnmatched(string result) =>
        IsMatchMissing(result) || result == "Eşlenmedi" || result == "Not matched" ||
        result.Contains("eşlenmedi", StringComparison.OrdinalIgnoreCase) ||
        result.Contains("not matched", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Exact, case-sensitive comparison of the whole string against the two MatchNoRate texts.
    /// </summary>
    public static bool IsMatchNoRate(string result) => result == "Kur yok" || result == "No rate";

    // --- Geri bildirim ---
    public static class FeedbackEmailResult
    {
        /// <summary>
        /// The feedback sender reports either its own text, already in the UI language, or a raw
        /// exception message (often English). Anything that does not read as sent gets a lead line
        /// in the UI language saying the feedback did not go out.
        /// </summary>
        public static string Localized(string result)
        {
            // A null result becomes "", which LooksLikeSent rejects, so the caller receives just
            // the lead line with nothing after it. For example, "SMTP timeout" becomes "Feedback
            // could not be sent:\nSMTP timeout" in English.
            var text = (result ?? "").Trim();
            // A result that reads as sent is returned trimmed but otherwise untouched, in whatever
            // language the sender wrote it.
            return LooksLikeSent(text) ? text : UiText.T("Geri bildirim gönderilemedi:\n", "Feedback could not be sent:\n") + text;
        }
    }

    /// <summary>
    /// True for a sender result that reports a sent mail ("… gönderildi", "… was sent", "2 mail
    /// sent."). Failure texts may name the verb too ("gönderilemedi", "could not be sent", "1 mail
    /// sent, 2 error(s)"), so those are ruled out first.
    /// </summary>
    public static bool LooksLikeSent(string result)
    {
        // Empty or whitespace-only input counts as not sent.
        if (string.IsNullOrWhiteSpace(result)) return false;
        // Failure words win even when a success verb is also present. For example, "1 mail sent, 2
        // error(s)" matches "error" and returns false, and "could not be sent" matches "not be
        // sent". The checks are plain substring tests, so any text containing "hata", "error" or
        // "fail", even inside a longer word, also returns false.
        if (System.Text.RegularExpressions.Regex.IsMatch(result, @"gönderilemedi|gönderilmedi|not\s+(be\s+)?sent|hata|error|fail",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return false;
        // "sent" must stand as a whole word, so "2 mail sent." returns true. The Turkish verb is a
        // plain substring test, so "… gönderildi." returns true as well.
        return result.Contains("gönderildi", StringComparison.OrdinalIgnoreCase)
               || System.Text.RegularExpressions.Regex.IsMatch(result, @"\bsent\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    // --- Viewer ---
    public static class Viewer
    {
        /// <summary>
        /// These are the viewer's captions. Nested types can reach the private T helper, and here
        /// it is called through the UiText qualifier.
        /// </summary>
        public static string Menu => UiText.T("Menü", "Menu");
        public static string NoSelection => UiText.T("Seçim yok", "No selection");
        public static string ReferenceMode => UiText.T("Referans", "Reference");
        /// <summary>
        /// The zoom-out shortcut is written with the Unicode minus sign, not a hyphen, in both
        /// languages and again in ShortcutHint; keep the two consistent when editing.
        /// </summary>
        public static string ZoomOut => UiText.T("Uzaklaştır (Ctrl+−)", "Zoom out (Ctrl+−)");
        public static string ZoomIn => UiText.T("Yakınlaştır (Ctrl++)", "Zoom in (Ctrl++)");
        public static string FitScreen => UiText.T("Ekrana sığdır", "Fit to screen");
        public static string RotateLeft => UiText.T("Sola döndür", "Rotate left");
        public static string RotateRight => UiText.T("Sağa döndür", "Rotate right");
        public static string DocsPanel => UiText.T("Belgeler paneli", "Documents pane");
        /// <summary>
        /// A single line with middle-dot separators. The search and zoom key names are the same in
        /// both languages; only the words change.
        /// </summary>
        public static string ShortcutHint => UiText.T("Ctrl+F ara  ·  Ctrl++ / Ctrl+− yakınlaştır", "Ctrl+F search  ·  Ctrl++ / Ctrl+− zoom");
        public static string AiEdit => UiText.T("AI düzenle", "AI edit");
        public static string Merge => UiText.T("Birleştir", "Merge");
        public static string SendToExcel => UiText.T("Excel'e aktar", "Send to Excel");
        public static string Clear => UiText.T("Temizle", "Clear");
        public static string ExportSelected => UiText.T("Seçilenleri aktar", "Export selected");
        public static string SelectAll => UiText.T("Tümünü seç", "Select all");
        public static string RemoveSelected => UiText.T("Seçilenleri kaldır", "Remove selected");
        public static string RemoveAll => UiText.T("Tümünü kaldır", "Remove all");
        public static string Files => UiText.T("Dosyalar", "Files");
        public static string SearchFiles => UiText.T("Dosya ara", "Search files");
        public static string CollapseAll => UiText.T("Tümünü kapat", "Collapse all");
        public static string ExpandAll => UiText.T("Tümünü aç", "Expand all");
        public static string OpenInWindows => UiText.T("Belgeyi Windows'ta aç", "Open document in Windows");
        public static string AssignReference => UiText.T("Bu hücreye referans ver", "Assign reference to this cell");
        /// <summary>
        /// The English text matches the btnAssignRef entry in RibbonSuper word for word, so any
        /// change should be made in both places.
        /// </summary>
        public static string AssignReferenceHint => UiText.T("Seçili hücreyi PDF’de seçeceğiniz yere bağlar. Hücrede yazı varsa o yazı oraya yazılır.",
                                                             "Links the selected cell to a place you choose on the PDF. If the cell has a value, that value is written there.");
        public static string Scanning => UiText.T("Taranıyor…", "Scanning…");
        public static string OpenPdfFirst => UiText.T("Önce bir belge açın.", "Open a document first.");
        public static string WelcomeTag => UiText.T("Belge görüntüleyici", "Document viewer");
        /// <summary>
        /// The embedded \n puts the hint on two lines in both languages.
        /// </summary>
        public static string WelcomeHint => UiText.T(
            "İçe aktardığınız PDF ve faturaları burada inceleyin.\nExcel hücresine tıklayınca açıkken kaynak alanını gösterir.",
            "Review imported PDFs and invoices here.\nWith the viewer open, clicking an Excel cell highlights its source.");
        public static string WelcomeOpenDocs => UiText.T("Belgeleri aç", "Open documents");
        public static string WelcomeStatus => UiText.T("Belge seçin veya içe aktarın.", "Choose or import a document.");
        public static string EditRows => UiText.T("Satır düzenle", "Edit rows");
        public static string EditCols => UiText.T("Sütun düzenle", "Edit columns");
        public static string EditCells => UiText.T("Hücre düzenle", "Edit cells");
        public static string Reanalyze => UiText.T("Yeniden analiz et", "Analyze again");
    }
}
