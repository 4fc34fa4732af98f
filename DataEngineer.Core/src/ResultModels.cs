/*
 * Mutable data holders with no behaviour: activity rows, extracted answers, reconciliation rows,
 * match hits, form templates and support threads with their notes. String properties start as ""
 * and lists start empty, so a new instance holds nulls only in Bounds, Difference and Regex.
 */
namespace DataEngineer.Core;

/// <summary>Etkinlik dosyasının bir satırı: zaman|kullanıcı|eylem|hedef|sayfa|makine.</summary>
public sealed class ActivityEntry
{
    /// <summary>
    /// One field per part of the activity line, in the order zaman, kullanıcı, eylem, hedef, sayfa,
    /// makine that the summary gives.
    /// </summary>
    public DateTime At { get; set; }
    public string User { get; set; } = "";
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
    public string Sheet { get; set; } = "";
    public string Machine { get; set; } = "";
}

public sealed class ExtractionAnswer
{
    public string Question { get; set; } = "";
    public string Answer { get; set; } = "";
    public string DocumentId { get; set; } = "";
    public string DocumentName { get; set; } = "";
    /// <summary>
    /// Starts at 1 rather than 0, so an answer whose page is never set still points at the first
    /// page.
    /// </summary>
    public int Page { get; set; } = 1;
    /// <summary>
    /// Null when the answer has no box on the page.
    /// </summary>
    public PdfRect? Bounds { get; set; }
    public double Confidence { get; set; }
}

public sealed class ReconciliationRow
{
    public string Key { get; set; } = "";
    public string Left { get; set; } = "";
    public string Right { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Nullable, so a row with no numeric difference is distinct from one whose difference is zero.
    /// </summary>
    public decimal? Difference { get; set; }
}

public sealed class MatchHit
{
    public int ExcelRow { get; set; }
    public string ExcelKey { get; set; } = "";
    public string DocumentId { get; set; } = "";
    public string DocumentName { get; set; } = "";
    /// <summary>0-100.</summary>
    public int Score { get; set; }
    /// <summary>
    /// Holds text that says what the match was made on, next to the 0-100 Score.
    /// </summary>
    public string MatchedOn { get; set; } = "";
}

public sealed class FormTemplate
{
    public string Name { get; set; } = "";
    public List<FormFieldMap> Fields { get; set; } = new();
}

public sealed class FormFieldMap
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Null when the field has no pattern.
    /// </summary>
    public string? Regex { get; set; }
}

public sealed class SupportThread
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Company { get; set; } = "";
    public string Content { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Notes start as an empty list, so adding a note needs no null check.
    /// </summary>
    public List<SupportNote> Notes { get; set; } = new();
}

public sealed class SupportNote
{
    public string Author { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Marks whether the note came from the desk side or from the thread's sender.
    /// </summary>
    public bool FromDesk { get; set; }
}
