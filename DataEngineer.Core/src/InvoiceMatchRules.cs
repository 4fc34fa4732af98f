/*
 * Holds the settings for matching spreadsheet rows to invoices, and converts them to and from an
 * editable line-based text format. ToTxt writes the flags as key=value lines, each amount step as
 * "enabled|Kind|label", and the notes between "Notes<<" and ">>". FromTxt reads that format back
 * on top of the defaults and skips any line it cannot parse. ToInstructionText renders the same
 * settings as numbered Turkish instructions for display. EnabledKinds gives the ordered amount
 * kinds to try, leaving out disabled steps and Custom steps.
 */
using System.Text;

namespace DataEngineer.Core;

/// <summary>Excel satırı ↔ fatura eşlemesinde kullanılan kurallar (düzenlenebilir .txt).</summary>
public sealed class InvoiceMatchRules
{
    public bool UseTcmbBuyThenSell { get; set; } = true;
    public bool NotVerifiedWhenNoMatch { get; set; } = true;
    /// <summary>
    /// The order of this list matters: steps appear in this order in the instruction text and are
    /// returned in it by EnabledKinds.
    /// </summary>
    public List<AmountPriorityStep> AmountOrder { get; set; } = DefaultAmountOrder();
    public string Notes { get; set; } = "";

    /// <summary>
    /// Each call builds a new list of new step objects, so instances created from defaults never
    /// share steps.
    /// </summary>
    public static List<AmountPriorityStep> DefaultAmountOrder() =>
    [
        new() { Kind = AmountPriorityKind.MalHizmetTutari, Enabled = true },
        new() { Kind = AmountPriorityKind.UrunHizmetTutari, Enabled = true },
        new() { Kind = AmountPriorityKind.ToplamTutar, Enabled = true },
        new() { Kind = AmountPriorityKind.KdvsizMatrah, Enabled = true },
        new() { Kind = AmountPriorityKind.LinesExcludingUnitPrice, Enabled = true },
        new() { Kind = AmountPriorityKind.LinesIncludingUnitPrice, Enabled = true }
    ];

    public static InvoiceMatchRules CreateDefault() => new();

    /// <summary>
    /// Custom steps are skipped here even when enabled, although ToInstructionText still lists
    /// them.
    /// </summary>
    public IEnumerable<AmountPriorityKind> EnabledKinds() =>
        AmountOrder.Where(s => s.Enabled && s.Kind != AmountPriorityKind.Custom).Select(s => s.Kind);

    /// <summary>Kullanıcı arayüzünde gösterilen kural metni.</summary>
    public string ToInstructionText()
    {
        var lines = new List<string>
        {
            "Excel'deki Kayıt Açıklaması alanından fatura numarası okunur.",
            "Muavin tutarı TL'dir."
        };

        if (UseTcmbBuyThenSell)
        {
            lines.Add("Fatura yabancı paradaysa işlem tarihinin bir gün önceki TCMB alış kuru ile TL'ye çevrilir.");
            lines.Add("Alış ile fark varsa aynı günün satış kuru denenir; tutarsa satış kuru kullanılır.");
            lines.Add("Satış da tutmazsa faturadaki kur denenir; o da yoksa veya tutmazsa TCMB satış kuru ile hesaplanır, fark yazılır ve doğrulanmadı yazılır.");
        }
        else
        {
            lines.Add("Fatura yabancı paradaysa işlem tarihinin bir gün önceki TCMB alış kuru ile TL'ye çevrilir (satış kuru denenmez).");
        }

        lines.Add("Kalem / toplam sırası (alan varsa kilit; tutmazsa sonraki alana geçilmez):");
        var n = 1;
        // Only enabled steps are numbered, so with the default order and the third step disabled,
        // the remaining five are numbered 1 to 5.
        foreach (var step in AmountOrder.Where(s => s.Enabled))
            lines.Add($"{n++}) {step.TitleTr}");

        if (NotVerifiedWhenNoMatch)
            lines.Add("Hiçbirinden tutmazsa → doğrulanamadı");

        if (!string.IsNullOrWhiteSpace(Notes))
        {
            lines.Add("");
            lines.Add("Not: " + Notes.Trim());
        }

        // Lines are joined with CRLF, with no trailing line break.
        return string.Join("\r\n", lines);
    }

    public string ToTxt()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Data Engineer — fatura eşleme kuralları");
        sb.AppendLine("# Bu dosyayı düzenleyebilir veya Fatura Eşle penceresinden kaydedebilirsiniz.");
        sb.AppendLine($"UseTcmbBuyThenSell={UseTcmbBuyThenSell}");
        sb.AppendLine($"NotVerifiedWhenNoMatch={NotVerifiedWhenNoMatch}");
        sb.AppendLine("AmountOrder=");
        foreach (var step in AmountOrder)
        {
            // An enabled ToplamTutar step with no label is written as "1|ToplamTutar".
            var line = $"{(step.Enabled ? "1" : "0")}|{step.Kind}";
            if (!string.IsNullOrWhiteSpace(step.CustomLabel))
                line += "|" + step.CustomLabel.Replace("\r", " ").Replace("\n", " ").Trim();
            sb.AppendLine(line);
        }

        sb.AppendLine("Notes<<");
        // Line endings inside Notes are normalised to "\n" so the block reads back line by line;
        // FromTxt trims the result, so leading and trailing blank lines are lost.
        sb.AppendLine(Notes?.Replace("\r\n", "\n").Replace('\r', '\n') ?? "");
        sb.AppendLine(">>");
        return sb.ToString();
    }

    public static InvoiceMatchRules FromTxt(string text)
    {
        // Parsing starts from the defaults, so any key missing from the text keeps its default
        // value, and empty or whitespace text returns the defaults unchanged.
        var rules = CreateDefault();
        if (string.IsNullOrWhiteSpace(text))
            return rules;

        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var order = new List<AmountPriorityStep>();
        var inNotes = false;
        var notes = new StringBuilder();

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // Inside the notes block every line is kept as it is, after TrimEnd, until a line that
            // is ">>" once trimmed; key and comment lines are not interpreted there.
            if (inNotes)
            {
                if (line.Trim() == ">>")
                {
                    inNotes = false;
                    continue;
                }

                // The separator goes before every line except the first, so the notes never start
                // with a line break.
                if (notes.Length > 0)
                    notes.AppendLine();
                notes.Append(line);
                continue;
            }

            if (line.StartsWith('#') || string.IsNullOrWhiteSpace(line))
                continue;

            if (line.StartsWith("UseTcmbBuyThenSell=", StringComparison.OrdinalIgnoreCase))
            {
                rules.UseTcmbBuyThenSell = ParseBool(line.Substring("UseTcmbBuyThenSell=".Length));
                continue;
            }

            if (line.StartsWith("NotVerifiedWhenNoMatch=", StringComparison.OrdinalIgnoreCase))
            {
                rules.NotVerifiedWhenNoMatch = ParseBool(line.Substring("NotVerifiedWhenNoMatch=".Length));
                continue;
            }

            // The AmountOrder header is only a marker; step lines are recognised anywhere outside
            // the notes block by containing '|'.
            if (line.Equals("AmountOrder=", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("AmountOrder", StringComparison.OrdinalIgnoreCase))
                continue;

            if (line.StartsWith("Notes<<", StringComparison.OrdinalIgnoreCase))
            {
                inNotes = true;
                continue;
            }

            if (!line.Contains('|'))
                continue;

            // The split is limited to three parts, so a label that itself contains '|' stays whole
            // in parts[2].
            var parts = line.Split('|', 3);
            if (parts.Length < 2)
                continue;

            if (!Enum.TryParse<AmountPriorityKind>(parts[1].Trim(), ignoreCase: true, out var kind))
                continue;

            // A Custom step needs a label: "1|Custom" is dropped, while "1|Custom|Label" is kept.
            if (kind == AmountPriorityKind.Custom && parts.Length < 3)
                continue;

            // Any first field not starting with "0" counts as enabled, so "1", "x" or an empty
            // field all enable the step.
            var enabled = !parts[0].Trim().StartsWith("0", StringComparison.Ordinal);
            var custom = parts.Length > 2 ? parts[2].Trim() : "";
            order.Add(new AmountPriorityStep { Kind = kind, Enabled = enabled, CustomLabel = custom });
        }

        // Kinds absent from the file are appended with their default settings, and repeated kinds
        // are kept. A file listing only "0|ToplamTutar" yields ToplamTutar disabled, followed by
        // the other five default kinds enabled. If no step line parsed, the default order stays.
        if (order.Count > 0)
        {
            foreach (var def in DefaultAmountOrder())
                if (order.All(o => o.Kind != def.Kind))
                    order.Add(def);
            rules.AmountOrder = order;
        }

        rules.Notes = notes.ToString().Trim();
        return rules;
    }

    /// <summary>
    /// Returns true for "true" in any letter case, or for exactly "1", "yes" or "evet" after
    /// trimming; anything else, including "Yes", is false.
    /// </summary>
    private static bool ParseBool(string value) =>
        bool.TryParse(value.Trim(), out var b) && b ||
        value.Trim() is "1" or "yes" or "evet";
}
