/*
 * Reads one worksheet of an .xlsx or .xlsm file straight from its zip package as rows of cell
 * strings, using only ZipArchive and LINQ to XML. Read loads the shared-string table, turns the
 * sheet name into a part path through workbook.xml and its relationships file, then walks each row
 * and places cells by their column reference so gaps become empty strings. Shared-string and
 * inline cells become their text; every other cell returns its stored value text as is.
 */
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;

namespace DataEngineer.Core;

/// <summary>.xlsx sayfa değerlerini OpenXML paketinden okur.</summary>
public static class XlsxTable
{
    /// <summary>
    /// Main spreadsheet namespace for sheet, row and cell elements.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Namespace of the r:id attribute that ties a sheet to its relationship entry.
    /// </summary>
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of the Relationship elements inside the .rels part.
    /// </summary>
    private static readonly XNamespace Pr = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static bool CanRead(string path)
    {
        // The extension is compared exactly, so an upper-case ".XLSX" returns false.
        var ext = Path.GetExtension(path ?? "");
        return File.Exists(path) && (ext == ".xlsx" || ext == ".xlsm");
    }

    public static List<List<string>> Read(string path, string? sheetName)
    {
        // The sharing flags let the file be read while another process has it open for writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false);

        var shared = ReadShared(zip);
        var sheetPath = ResolveSheetPart(zip, sheetName);
        // Also tries backslash separators for packages whose entry names use them.
        var entry = zip.GetEntry(sheetPath) ?? zip.GetEntry(sheetPath.Replace('/', '\\'));
        if (entry == null)
            throw new InvalidOperationException("Excel sayfası okunamadı.");

        using var stream = entry.Open();
        var doc = XDocument.Load(stream);
        var rows = new List<List<string>>();
        var sheetData = doc.Root?.Element(Ns + "sheetData");
        foreach (var rowEl in sheetData?.Elements(Ns + "row") ?? Enumerable.Empty<XElement>())
        {
            var cells = new Dictionary<int, string>();
            var maxCol = 0;
            foreach (var c in rowEl.Elements(Ns + "c"))
            {
                // Cells without a parsable r reference are skipped; columns are treated as
                // 1-based, matching the fill loop below.
                if (!CellRef.TryParse((string?)c.Attribute("r") ?? "", out var col, out _))
                    continue;
                cells[col] = CellText(c, shared);
                if (col > maxCol)
                    maxCol = col;
            }

            if (maxCol == 0)
                continue;

            // Missing columns are padded: values only in A and C give "a", "", "c".
            var row = new List<string>(maxCol);
            for (var col = 1; col <= maxCol; col++)
                row.Add(cells.TryGetValue(col, out var v) ? v : "");

            // All-blank rows are dropped, so positions in the result do not match sheet row
            // numbers.
            if (row.Any(v => !string.IsNullOrWhiteSpace(v)))
                rows.Add(row);
        }

        return rows;
    }

    private static string ResolveSheetPart(ZipArchive zip, string? sheetName)
    {
        var wbDoc = Load(zip, "xl/workbook.xml");
        var relsDoc = Load(zip, "xl/_rels/workbook.xml.rels");
        var sheets = wbDoc.Root?.Element(Ns + "sheets")?.Elements(Ns + "sheet").ToList()
                     ?? new List<XElement>();
        if (sheets.Count == 0)
            throw new InvalidOperationException("Excel’de sayfa yok.");

        XElement sheetEl;
        if (!string.IsNullOrWhiteSpace(sheetName))
        {
            // A named sheet is matched ignoring case and an unknown name throws; with no name, the
            // first listed sheet is used.
            sheetEl = sheets.FirstOrDefault(s =>
                          string.Equals((string?)s.Attribute("name"), sheetName, StringComparison.OrdinalIgnoreCase))
                      ?? throw new InvalidOperationException("Sayfa bulunamadı: " + sheetName);
        }
        else
            sheetEl = sheets[0];

        var rid = (string?)sheetEl.Attribute(R + "id") ?? "";
        var target = relsDoc.Root?
            .Elements(Pr + "Relationship")
            .FirstOrDefault(x => (string?)x.Attribute("Id") == rid)
            ?.Attribute("Target")?.Value;

        // Without a relationship target, the path falls back to the first worksheet part.
        if (string.IsNullOrWhiteSpace(target))
            return "xl/worksheets/sheet1.xml";

        // "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml", and
        // "worksheets/sheet2.xml" gains the "xl/" prefix.
        target = target.Replace('\\', '/').TrimStart('/');
        if (!target.StartsWith("xl/", StringComparison.OrdinalIgnoreCase))
            return "xl/" + target;
        return target;
    }

    private static List<string> ReadShared(ZipArchive zip)
    {
        var list = new List<string>();
        // A workbook without shared strings gives an empty document with no root, hence an empty
        // list.
        var doc = Load(zip, "xl/sharedStrings.xml");
        if (doc.Root == null)
            return list;
        foreach (var si in doc.Root.Elements(Ns + "si"))
        {
            // Rich-text runs in one entry are joined into a single string.
            var parts = si.Descendants(Ns + "t").Select(t => t.Value);
            list.Add(string.Concat(parts));
        }

        return list;
    }

    private static string CellText(XElement cell, IReadOnlyList<string> shared)
    {
        var type = (string?)cell.Attribute("t") ?? "";
        if (type == "inlineStr")
            return string.Concat(cell.Descendants(Ns + "t").Select(t => t.Value));

        var v = cell.Element(Ns + "v")?.Value ?? "";
        // An index that fails to parse or falls out of range returns the raw value text instead of
        // throwing.
        if (type == "s" && int.TryParse(v, out var idx) && idx >= 0 && idx < shared.Count)
            return shared[idx];
        return v;
    }

    private static XDocument Load(ZipArchive zip, string name)
    {
        // A missing part yields an empty document, so callers test Root rather than catching an
        // exception.
        var entry = zip.GetEntry(name) ?? zip.GetEntry(name.Replace('/', '\\'));
        if (entry == null)
            return new XDocument();
        using var s = entry.Open();
        return XDocument.Load(s);
    }
}
