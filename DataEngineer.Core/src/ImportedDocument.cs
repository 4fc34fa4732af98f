/*
 * Holds the record of one imported document: a generated Id, file name, full path, folder, page
 * count, a searchable flag and two optional text fields.
 */
namespace DataEngineer.Core;

/// <summary>Kitaba içe aktarılmış bir belge (library.json, WorkbookState.Documents).</summary>
public sealed class ImportedDocument
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" form (32 hex digits, no hyphens); the public
    /// setter lets a loaded value replace it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string Folder { get; set; } = "";
    public int PageCount { get; set; }
    public bool IsSearchable { get; set; }
    public string? LedgerStamp { get; set; }
    public string? CurrencyHint { get; set; }
}
