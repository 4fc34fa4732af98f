/*
 * Keeps a fixed, built-in Learn guide for the add-in in Turkish and English, held entirely as
 * string literals with no I/O. Two static read-only lists are built once, when the class is first
 * used, and every later read returns the same instance. Lessons holds thirteen step-by-step
 * lessons, each tied to an art kind. Chunks holds sixteen shorter entries whose space-separated
 * tag words the private helper C splits into arrays. Every entry pairs a Tr field with an En
 * field, so a caller picks a language by reading the matching property. LearnAnswer is a small
 * result shape holding reply text and a list of source strings.
 */
namespace DataEngineer.Core;

/// <summary>Built-in Learn guide. No network, no model.</summary>
public static class LearnKnowledge
{
    /// <summary>
    /// Builds one LearnChunk from positional strings in this order: id, Turkish title, English
    /// title, Turkish text, English text, tags. All six are plain strings, so swapping two of them
    /// still compiles; keep this order when adding entries. Tags are split on single spaces, with
    /// empty pieces dropped, so extra spaces do no harm. For example, "image resim kırp kaşe"
    /// becomes four tags, "a  b" becomes two, and "" gives an empty array. Repeats are not merged:
    /// "import import file pdf word" yields five tags with "import" twice, and "viewer zoom zoom
    /// kaydır panel" keeps both "zoom" entries.
    /// </summary>
    private static LearnChunk C(string id, string titleTr, string titleEn, string tr, string en, string tags) => new()
    {
        Id = id, TitleTr = titleTr, TitleEn = titleEn, TextTr = tr, TextEn = en,
        Tags = tags.Split(' ', StringSplitOptions.RemoveEmptyEntries),
    };

    /// <summary>
    /// Thirteen lessons in the order written. The collection expression runs once inside the static
    /// initializer, so the list is not rebuilt per read. Each lesson sets Id, TitleTr/TitleEn, an
    /// Art kind, StepsTr/StepsEn arrays and BodyTr/BodyEn paragraphs. The Ids here are distinct
    /// lower-case words, and each lesson uses a different Art member, so either one singles out a
    /// lesson. In every lesson the two step arrays have equal length, so step i in Turkish matches
    /// step i in English. The first four lessons and "invoice" have four steps; the rest have
    /// three. When editing, add or remove a step in both arrays together so the pairing holds.
    /// </summary>
    public static IReadOnlyList<LearnLesson> Lessons { get; } =
    [
        new LearnLesson
        {
            // Id is the stable key of a lesson; the titles are display text only and differ by
            // language. Art is chosen to match the topic: Overview for "overview", Import for
            // "import", SourceLink for "source", SumCheck for "sum", and so on. The two languages
            // are free translations rather than word-for-word copies, and English steps are often
            // shorter. A change to one language therefore needs a matching hand-written change in
            // the other. The strings contain typographic apostrophes (’) and arrows (→) as literal
            // characters, so the source must stay in an encoding that keeps them.
            Id = "overview", TitleTr = "Başlarken", TitleEn = "Getting started",
            Art = LearnArtKind.Overview,
            StepsTr = new[] { "Excel şeridinde Data Engineer sekmesini açın. Düğme adları Excel’in diliyle gelir.", "İçe aktar ile PDF, Word veya görsel ekleyin. Görüntüleyici sağda açılır.", "Metin, Tablo veya Resim ile belgeden bir alan seçin; içerik aktif hücreye yazılır.", "O hücreye sonra tıklayınca görüntüleyici aynı yeri çerçeveleyerek gösterir." },
            StepsEn = new[] { "Open the Data Engineer tab. Button names follow Excel’s language.", "Import a PDF, Word file, or image. The viewer opens on the right.", "Use Text, Table, or Image to pick an area; it is written to the active cell.", "Click that cell later and the viewer frames the same place." },
            BodyTr = "Belge Excel’in yanında durur. Aktardığınız hücre kaynağa bağlanır; denetimde “bu rakam belgenin neresinde?” sorusu tek tıkla açılır.",
            BodyEn = "The document stays beside Excel. A transferred cell stays linked to its source, so a review can jump back to the exact place on the page.",
        },
        new LearnLesson
        {
            Id = "import", TitleTr = "Belge içe aktarma", TitleEn = "Import documents",
            Art = LearnArtKind.Import,
            StepsTr = new[] { "İçe aktar’a tıklayın ve PDF, Word (.docx) veya resim seçin.", "Birden fazla dosya seçebilirsiniz; hepsi oturuma eklenir.", "Döküman ayarları ile klasör ve belge listesini düzenleyin.", "Sil, seçili belgeyi oturumdan çıkarır (dosya diskte kalır)." },
            StepsEn = new[] { "Click Import and pick PDF, Word (.docx), or an image.", "You can select several files; all are added to the session.", "Use Document settings to organize folders and the document list.", "Delete removes the selected file from the session (not from disk)." },
            BodyTr = "Taranmış PDF’lerde metin yoksa OCR kullanın. Büyük PDF’ler görüntüleyicide sayfa sayfa yüklenir; ilk açılış biraz sürebilir.",
            BodyEn = "If a scanned PDF has no text, run OCR. Large PDFs load page by page in the viewer; the first open can take a moment.",
        },
        new LearnLesson
        {
            Id = "viewer", TitleTr = "Görüntüleyici", TitleEn = "Viewer",
            Art = LearnArtKind.Viewer,
            StepsTr = new[] { "Görüntüleyici ile paneli açın veya kapatın.", "Tekerlek: kaydırma. Ctrl + tekerlek: yakınlaştır.", "Araç çubuğundan yakınlaştır, 1:1, döndür ve sayfada ara.", "Başka bir PDF açınca önceki seçim kutusu temizlenir." },
            StepsEn = new[] { "Use Viewer to show or hide the pane.", "Wheel scrolls. Ctrl + wheel zooms.", "Toolbar: zoom, 1:1, rotate, and search on the page.", "Opening another PDF clears the previous selection box." },
            BodyTr = "Görüntüleyici Excel’in yanında sabit durur. Yakınlaştırırken bulunduğunuz sayfa korunur. Seçim araçları (Metin, Tablo, Resim) bu panelde çerçeve çizer.",
            BodyEn = "The viewer stays beside Excel. Zoom keeps the current page. Selection tools (Text, Table, Image) draw a frame in this pane.",
        },
        new LearnLesson
        {
            Id = "text", TitleTr = "Metin seçimi", TitleEn = "Text snip",
            Art = LearnArtKind.Text,
            StepsTr = new[] { "Şeritte Metin’e tıklayın.", "Görüntüleyicide aktarılacak yazının etrafını sürükleyerek çerçeveleyin.", "Metin aktif Excel hücresine yazılır ve kaynağa bağlanır.", "Hücreye sonra tıklayınca PDF’de aynı yer işaretlenir." },
            StepsEn = new[] { "Click Text on the ribbon.", "Drag a box around the words in the viewer.", "The text is written to the active Excel cell and linked to the source.", "Later, clicking that cell highlights the same place on the PDF." },
            BodyTr = "Sayılar da metin seçimiyle gelir. Çerçeve yalnızca o alandaki yazıyı alır; komşu satırlar karışmaz.",
            BodyEn = "Numbers come through text snip as well. The frame takes only the words in that box, not neighboring lines.",
        },
        new LearnLesson
        {
            Id = "table", TitleTr = "Tablo aktarma", TitleEn = "Table export",
            Art = LearnArtKind.Table,
            StepsTr = new[] { "Tablo’ya tıklayın ve tabloyu bir kez çerçeveleyin (kenarlıklar dahil).", "Sütunları dikey şeritlerle, satırları yatay şeritlerle işaretleyin.", "Enter veya Excel’e aktar: ızgara Excel’e yazılır; renk ve genişlik gelir." },
            StepsEn = new[] { "Click Table and draw once around the table (including borders).", "Mark columns with vertical bands and rows with horizontal bands.", "Enter or Send to Excel writes the grid; colors and widths come along." },
            BodyTr = "Aktarım yalnızca seçtiğiniz tablo kutusundaki hücreleri alır; yan sayfadaki komşu tablo karışmaz. Ayarlar’da tablo sütun önerisi açıksa AI ızgara önerebilir.",
            BodyEn = "Export takes only cells inside the selected table box; a neighboring table on the page is not mixed in. If table column suggestion is on in Settings, AI can propose a grid.",
        },
        new LearnLesson
        {
            Id = "image", TitleTr = "Resim aktarma", TitleEn = "Image snip",
            Art = LearnArtKind.Image,
            StepsTr = new[] { "Resim’e tıklayın.", "PDF, Word veya görselde kırpılacak alanı çerçeveleyin.", "Kırpılan parça aktif hücrenin yanına resim olarak yapıştırılır." },
            StepsEn = new[] { "Click Image.", "Draw a box on the PDF, Word page, or picture.", "The crop is pasted as a picture next to the active cell." },
            BodyTr = "Kaşe, imza, dipnot şeması gibi görselleri Excel notuna almak için kullanın. Metin aranmaz; yalnızca görüntü kopyalanır.",
            BodyEn = "Use this for stamps, signatures, or footnote charts. Text is not searched; only the picture is copied.",
        },
        new LearnLesson
        {
            Id = "invoice", TitleTr = "Fatura eşleme", TitleEn = "Match invoices",
            Art = LearnArtKind.Invoice,
            StepsTr = new[] { "Excel’de muavin/ekstre satırlarını ve fatura PDF’lerini içe aktarın.", "Fatura eşle’ye tıklayın. Açıklama sütununu ve fatura no alanını eşleyin.", "Başlık satırını seçin; kural varsa kuralı düzenleyin.", "Eşleme tarih, tutar, kur, TL tutar ve farkı yazar; sonuç doğrulandı / doğrulanmadı / bulunamadı olur." },
            StepsEn = new[] { "Import the ledger rows and the invoice PDFs.", "Click Match invoices. Map the description column and invoice-number field.", "Pick the header row; edit matching rules if needed.", "Matching writes date, amount, rate, TRY amount, and difference; results are verified / not verified / not found." },
            BodyTr = "Kayıt açıklamasındaki fatura numarası PDF’deki fatura no ile eşlenir. Kur, işlem tarihi kurudur. Satış kuruyla oturan farklar ayrı işaretlenir. Komşu tabloları karıştırmamak için fatura PDF’sinde doğru tabloyu seçin.",
            BodyEn = "Invoice numbers in the ledger description are matched to PDF invoice numbers. The rate is the trade-date rate. Differences that settle on the selling rate are flagged separately. Select the correct table on the invoice PDF so neighboring tables are not mixed.",
        },
        new LearnLesson
        {
            Id = "reference", TitleTr = "Referans ver", TitleEn = "Assign reference",
            Art = LearnArtKind.Reference,
            StepsTr = new[] { "Excel’de hücreyi seçin. Yazı varsa o yazı PDF’e gider.", "Referans ver’e tıklayın.", "PDF’de bağlanacak yeri sürükleyerek seçin." },
            StepsEn = new[] { "Select the Excel cell. If it has a value, that value goes onto the PDF.", "Click Assign reference.", "Drag the place on the PDF to link." },
            BodyTr = "Elle referans, otomatik eşlemenin yetmediği satırlar içindir. Hücreden kaynağa ile aynı şekilde görüntüleyiciye atlar.",
            BodyEn = "Use a manual reference when automatic matching is not enough. It jumps to the viewer the same way as cell-to-source.",
        },
        new LearnLesson
        {
            Id = "source", TitleTr = "Hücreden kaynağa", TitleEn = "Cell to source",
            Art = LearnArtKind.SourceLink,
            StepsTr = new[] { "Aktarılmış veya eşlenmiş mavi bir hücreye tıklayın.", "Görüntüleyici ilgili belgeyi açar ve konumu renkli çerçeveyle gösterir.", "Başka belgeye geçince eski çerçeve kalkar." },
            StepsEn = new[] { "Click a transferred or matched blue cell.", "The viewer opens that document and frames the location.", "Switching to another document clears the old frame." },
            BodyTr = "Bu bağ, denetimde ‘bu rakam PDF’nin neresinde?’ sorusunu cevaplar. Çalışma kitabını kaydetmek bağlantıların kalıcı olmasına yardım eder.",
            BodyEn = "This link answers ‘where on the PDF is this number?’. Saving the workbook helps keep the links persistent.",
        },
        new LearnLesson
        {
            Id = "ocr", TitleTr = "OCR", TitleEn = "OCR",
            Art = LearnArtKind.Ocr,
            StepsTr = new[] { "Taranmış (yazısı seçilemeyen) PDF’yi içe aktarın veya görüntüleyicide açın.", "OCR’ye tıklayın. Windows OCR paketi gerekir (Türkçe veya İngilizce).", "Sayfalar aranabilir metne dönüşür; metin Excel’e veya belgenin yanına yazılabilir." },
            StepsEn = new[] { "Import or open a scanned PDF whose text cannot be selected.", "Click OCR. A Windows OCR pack is required (Turkish or English).", "Pages become searchable text; the text can be written to Excel or beside the document." },
            BodyTr = "Windows Ayarlar → Saat ve dil → Dil içinden OCR dil paketini ekleyin. OCR yoksa taranmış sayfada Metin seçimi boş döner.",
            BodyEn = "Add an OCR language pack in Windows Settings → Time & language → Language. Without OCR, Text snip on a scanned page returns empty.",
        },
        new LearnLesson
        {
            Id = "sum", TitleTr = "Toplam kontrol", TitleEn = "Sum check",
            Art = LearnArtKind.SumCheck,
            StepsTr = new[] { "Excel’de toplamın yazılacağı hücreyi seçin.", "Denetim grubunda Toplam kontrol’e basın ve PDF’de sayıları çerçeveleyin.", "Seçilen sayıların toplamı o hücreye yazılır. Parçalar hücre yorumunda listelenir." },
            StepsEn = new[] { "Select the Excel cell that should receive the total.", "In Review, turn on Sum check and draw a box around the numbers on the PDF.", "The sum of the selected numbers is written to that cell. The parts are listed in the cell comment." },
            BodyTr = "Seçimin içindeki tutarlar toplanır ve aktif hücreye yazılır. 1.234,56 ile 1,234.56 tek sayı sayılır. Parçalar hücre yorumunda listelenir.",
            BodyEn = "Amounts inside the box are added and written to the active cell. 1.234,56 and 1,234.56 each stay one number. The parts are listed in the cell comment.",
        },
        new LearnLesson
        {
            Id = "exception", TitleTr = "İstisna", TitleEn = "Exception",
            Art = LearnArtKind.Exception,
            StepsTr = new[] { "Denetim grubunda İstisna’ya basın. Kısayol: Ctrl+Shift+X.", "Görüntüleyicide işaretlenecek alanı çerçeveleyin.", "Seçilen yazı hücreye istisna olarak yazılır ve kaynağa bağlanır." },
            StepsEn = new[] { "In Review, click Exception. Shortcut: Ctrl+Shift+X.", "Draw a box around the area in the viewer.", "The text is written to the cell as an exception and linked to the source." },
            BodyTr = "İstisna, kontrol dışı kalan ya da ayrıca bakılması gereken bir alanı işaretler. Hücrede durum İSTİSNA görünür; sonra hücreye tıklayınca belge aynı yeri açar.",
            BodyEn = "Exception marks an area that needs a separate look. The cell is flagged as an exception, and clicking it later opens the same place on the document.",
        },
        new LearnLesson
        {
            Id = "validation", TitleTr = "Doğrulama", TitleEn = "Validation",
            Art = LearnArtKind.Validation,
            StepsTr = new[] { "Doğrulama’ya basın. Kısayol: Ctrl+Shift+Y.", "Kontrol edilecek tarih, tutar veya numarayı çerçeveleyin.", "Değer kurala uyuyorsa sonuç OK, uymuyorsa HATA olarak hücreye yazılır." },
            StepsEn = new[] { "Click Validation. Shortcut: Ctrl+Shift+Y.", "Draw a box around the date, amount, or number to check.", "If the value matches the rule the cell shows OK; otherwise it shows ERROR." },
            BodyTr = "Doğrulama, seçilen yazıyı tarih, tutar veya numara kuralına göre kontrol eder. Sonuç hücreye yazılır ve seçim kaynağa bağlanır.",
            BodyEn = "Validation checks the selected text against a date, amount, or number rule. The result is written to the cell and the selection stays linked to the source.",
        },
    ];

    /// <summary>
    /// Sixteen condensed knowledge entries, built through C in the order written. Most restate a
    /// lesson in shorter form. Three have no lesson of their own: "inv2" for invoice fields and
    /// rules, "ai" for the Assistant, and "set" for Settings. Chunk Ids are distinct from each
    /// other. "ocr" and "sum" also appear as lesson Ids, which is harmless because the two lists
    /// are separate. Tag strings mix Turkish and English words, so both languages' terms land in
    /// one array. The Tr and En texts do not always carry the same facts. For example, the Turkish
    /// "inv" text ends with a note on the trade-date rate that the English text leaves out.
    /// </summary>
    public static IReadOnlyList<LearnChunk> Chunks { get; } =
    [
        C("ov", "Genel bakış", "Overview",
            "Data Engineer Excel eklentisidir. PDF, Word ve görselleri görüntüleyicide açar; metin, tablo ve resmi Excel hücresine aktarır ve kaynağa bağlar. Şerit: İçe aktar, Seçim (Metin, Tablo, Resim), Toplam, Fatura eşle, Referans ver, OCR, Görüntüleyici, Öğren, Asistan, Ayarlar.",
            "Data Engineer is an Excel add-in. It opens PDF, Word, and images in a viewer; sends text, tables, and pictures to Excel cells and links them to the source. Ribbon: Import, Select (Text, Table, Image), Totals, Match invoices, Assign reference, OCR, Viewer, Learn, Assistant, Settings.",
            "ribbon excel eklenti başla"),
        C("imp", "İçe aktarma", "Import",
            "İçe aktar PDF Word docx png jpg seçer. Birden fazla dosya oturuma eklenir. Sil oturumdan çıkarır, diski silmez. Döküman ayarları klasör ve belge listesini düzenler. Taranmış PDF için OCR gerekir.",
            "Import picks PDF, Word docx, png, jpg. Several files join the session. Delete removes from the session, not disk. Document settings organize folders. Scanned PDFs need OCR.",
            "import import file pdf word"),
        C("view", "Görüntüleyici kullanımı", "Viewer usage",
            "Görüntüleyici Excel yanında paneldir. Tekerlek kaydırır, Ctrl+tekerlek zoom. 1:1, döndür, sayfada ara. Başka PDF açılınca eski seçim çerçevesi silinir. Zoom mevcut sayfayı korur. Büyük PDF sayfa sayfa yüklenir.",
            "The viewer is a pane beside Excel. Wheel scrolls, Ctrl+wheel zooms. 1:1, rotate, search. Opening another PDF clears the old selection. Zoom keeps the current page. Large PDFs load page by page.",
            "viewer zoom zoom kaydır panel"),
        C("txt", "Metin seçimi", "Text snip",
            "Metin: görüntüleyicide çerçeve çiz. Yazı veya sayı aktif hücreye yazılır ve PDF konumuna bağlanır. Sadece çerçevenin içindeki kelimeler alınır. Sonra hücreye tıklayınca kaynak işaretlenir.",
            "Text: draw a box in the viewer. Words or numbers go to the active cell and link to the PDF location. Only words inside the box are taken. Clicking the cell later highlights the source.",
            "text snip metin hücre"),
        C("tbl", "Tablo aktarma adımları", "Table export steps",
            "Tablo: önce tablo alanını çerçevele (kenarlıklar dahil). Sonra sütunları dikey, satırları yatay seç. Enter veya Excel'e aktar. PDF renk ve sütun genişliği Excel'e geçer. Aktarım yalnızca seçilen kutu içindeki tabloyudur; yanındaki komşu tablo karışmaz. Tablo ara sayfadaki tabloları listeler.",
            "Table: first frame the table area including borders. Then select columns vertically and rows horizontally. Enter or Send to Excel. PDF colors and widths apply in Excel. Export is only the selected box, not a neighboring table. Search Table lists tables on the page.",
            "table tablo ızgara sütun satır excel aktar"),
        C("img", "Resim seçimi", "Image snip",
            "Resim: PDF Word veya görselde alanı çerçevele. Kırpılan kısım aktif hücrenin yanına resim olarak yapışır. Kaşe imza şema için. Metin çıkarılmaz.",
            "Image: box an area on PDF, Word, or a picture. The crop pastes beside the active cell. For stamps, signatures, charts. Text is not extracted.",
            "image resim kırp kaşe"),
        C("inv", "Fatura eşleme", "Invoice matching",
            "Fatura eşle: muavin açıklamasındaki fatura no ile yüklenen PDF faturaları eşleştirir. Eşleme penceresinde açıklama sütunu, başlık satırı, fatura no alanı ve kurallar seçilir. Excel'e yazar: fatura tarihi, tutar, para birimi, işlem tarihi kuru, TL tutar, fark, sonuç. Sonuçlar: doğrulandı, doğrulandı (satış kuru üzerinden), doğrulanmadı, bulunamadı. Kur işlem tarihi kurudur.",
            "Match invoices: matches invoice numbers in the ledger description to loaded PDF invoices. In the mapping window pick description column, header row, invoice-no field, and rules. Excel gets date, amount, currency, trade-date rate, TRY amount, difference, result. Results: verified, verified via selling rate, not verified, not found.",
            "fatura eşle match invoice muavin kur fark"),
        C("inv2", "Fatura alanları ve kurallar", "Invoice fields and rules",
            "Fatura alanları: Fatura No, Fatura Tarihi, Fatura Tutarı, Para Birimi, İşlem Tarihi Kuru, Fatura Tutarı TL, Fark TL, Sonuç, Referans, Satıcı, VKN. Kurallar penceresinde eşleme kuralları eklenir ve güncellenir. Başlık satırı seçilir; başlık metni kutularda görünür.",
            "Invoice fields: Invoice no, date, amount, currency, trade-date rate, amount TRY, difference, result, reference, vendor, tax ID. The rules window adds and updates match rules. Pick the header row; header text is shown in boxes.",
            "kural header fatura no vkn satıcı"),
        C("ref", "Referans ver", "Assign reference",
            "Referans ver seçili hücreyi PDF’de sürüklediğiniz yere bağlar. Hücrede yazı varsa o yazı oraya çizilir. Başlangıç numarası sorulmaz.",
            "Assign reference links the selected cell to a place you drag on the PDF. If the cell has a value, that value is drawn there. No starting number is asked.",
            "referans assign reference bağ"),
        C("src", "Hücreden kaynağa", "Cell to source",
            "Mavi bağlı hücreye tıklayın. Görüntüleyici belge konumunu renkli çerçeveyle açar. Başka PDF açılınca çerçeve kalkar. Çalışma kitabını kaydetmek bağlantıların durmasına yardım eder. Excel dış bağlantı uyarısı boş veya file: PDF bağlantılarından gelebilir; kayıt sonrası azalır.",
            "Click a blue linked cell. The viewer opens that location with a colored frame. Opening another PDF clears the frame. Saving the workbook helps persist links. Excel unsafe-link warnings can come from empty or file: PDF hyperlinks and often drop after save.",
            "kaynak hücre mavi çerçeve hyperlink"),
        C("ocr", "OCR taranmış PDF", "OCR scanned PDF",
            "OCR taranmış PDF sayfalarını Windows OCR ile aranabilir metne çevirir. Önce belge içe aktarın veya görüntüleyicide açın. Windows OCR paketi Türkçe veya İngilizce gerekir: Ayarlar Saat ve dil Dil. OCR yoksa metin seçimi boş kalır. Sonuç Excel'e veya belgenin yanına yazılabilir.",
            "OCR turns scanned PDF pages into searchable text with Windows OCR. Import or open the document first. A Turkish or English Windows OCR pack is required. Without OCR, text snip is empty. Output can go to Excel or beside the file.",
            "ocr tarama tarama windows"),
        C("sum", "Toplam kontrol", "Sum check",
            "Toplam kontrol PDF’de seçilen sayıları toplar ve toplamı aktif hücreye yazar. 1.234,56 ile 1,234.56 tek sayı sayılır.",
            "Sum check adds the numbers selected on the PDF and writes the total to the active cell. 1.234,56 and 1,234.56 each stay one number.",
            "toplam sum dip toplam mutabakat"),
        C("exc", "İstisna", "Exception",
            "İstisna: Denetim grubunda İstisna veya Ctrl+Shift+X. Görüntüleyicide alanı çerçevele. Yazı hücreye istisna olarak yazılır ve kaynağa bağlanır. Durum İSTİSNA görünür.",
            "Exception: Review group Exception or Ctrl+Shift+X. Draw a box in the viewer. The text is written to the cell as an exception and linked to the source. Status shows EXCEPTION.",
            "istisna exception kısayol"),
        C("val", "Doğrulama", "Validation",
            "Doğrulama: Doğrulama düğmesi veya Ctrl+Shift+Y. Tarih, tutar veya numarayı çerçevele. Kurala uyuyorsa OK, uymuyorsa HATA hücreye yazılır.",
            "Validation: Validation button or Ctrl+Shift+Y. Box a date, amount, or number. OK if it matches the rule, ERROR if it does not.",
            "doğrulama validation kural"),
        C("ai", "Asistan", "Assistant",
            "Şeritte Asistan, Data Engineer menüleri ve adımları hakkında soru yanıtlar. Selam ve nasılsın gibi günlük sorulara da kısa yanıt verir. Menü adımları Öğren kılavuzuna dayanır; kılavuzda olmayan adımı uydurmaz. Belge tutarı için açık PDF’den veri çıkarma ayrı bir yoldur.",
            "Assistant on the ribbon answers questions about Data Engineer menus and steps. It also gives a short reply to greetings and small talk. Menu steps come from the Learn guide; it does not invent a missing step. Extracting amounts from an open PDF is a separate path.",
            "asistan assistant öğren menü şerit"),
        C("set", "Ayarlar", "Settings",
            "Ayarlar: para birimi, AI uç noktası, API anahtarı, model, görüntüleyici genişliği, tablo sütun önerisi. PDF Word tablo okuma yerelde çalışır. Taranmış sayfada metin yoksa Windows OCR.",
            "Settings: currency, AI endpoint, API key, model, viewer width, table column suggestion. PDF/Word/table reading is local. Scanned pages with no text use Windows OCR.",
            "ayarlar settings api model"),
    ];
}

/// <summary>
/// Holds one reply as plain text plus the strings it cites. Both properties are init-only and the
/// class is sealed, so an answer's contents are fixed once its object initializer finishes.
/// </summary>
public sealed class LearnAnswer
{
    /// <summary>
    /// The required modifier makes every object initializer set Text, so an answer cannot be
    /// created without assigning it. An empty string still satisfies the rule.
    /// </summary>
    public required string Text { get; init; }
    /// <summary>
    /// Defaults to the shared zero-length array from Array.Empty. An answer built without sources
    /// therefore exposes an empty list instead of null, and the default costs no new allocation per
    /// instance.
    /// </summary>
    public IReadOnlyList<string> Sources { get; init; } = Array.Empty<string>();
}
