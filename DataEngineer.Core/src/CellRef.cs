/*
 * Converts between 1-based column/row numbers and A1-style addresses, and checks whether cells and
 * ranges contain or overlap each other. TryParse is the shared parser: it cleans the text with
 * Norm, reads the letters as a base-26 column with no zero digit and reads the digits as the row.
 * Overlaps splits a comma-separated change address into areas and turns each one into min/max
 * bounds through TryBounds and NormBounds. It compares each area with the target rectangle and
 * stops at the first one that intersects. Whole-column and whole-row areas are stretched to the
 * Excel sheet limits so they can be compared like ordinary rectangles.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

/// <summary>Excel benzeri A1 hücre adresleri.</summary>
public static class CellRef
{
    // Excel kesin sınırları.
    private const int ExcelMaxCol = 16384;     // A .. XFD
    private const int ExcelMaxRow = 1048576;

    /// <summary>
    /// Inputs below 1 are raised to 1, so ToAddress(0, 0) gives "A1".
    /// </summary>
    public static string ToAddress(int col, int row)
    {
        col = Math.Max(1, col);
        row = Math.Max(1, row);
        var letters = "";
        var c = col;
        // Subtracting 1 before the modulo gives base 26 with no zero digit, so 26 becomes "Z"
        // rather than "A" followed by a zero. Example: col 28 gives c=27, 27%26=1 → 'B', c=1; then
        // c=0 → 'A'; the result is "AB".
        while (c > 0)
        {
            c--;
            letters = (char)('A' + c % 26) + letters;
            c /= 26;
        }
        return letters + row;
    }

    public static string ColumnName(int col)
    {
        // Uses row 1 and strips the digits, so ColumnName(28) returns "AB".
        var letters = ToAddress(col, 1);
        letters = Regex.Replace(letters, @"\d+", "");
        return letters;
    }

    public static string Norm(string address)
    {
        // Drops absolute-reference dollar signs and uppercases, so " $b$3" becomes "B3"; null
        // becomes an empty string.
        return (address ?? "").Replace("$", "").Trim().ToUpperInvariant();
    }

    /// <summary>Hücre, start ile end köşelerinin belirlediği tek aralığın içinde mi.</summary>
    public static bool InRange(string cell, string start, string end)
    {
        // The corners may come in either order, because Min/Max make ("C3", "A1") the same box as
        // ("A1", "C3"). Any address that does not parse gives false.
        if (!TryParse(cell, out var c, out var r)) return false;
        if (!TryParse(start, out var x0, out var y0) || !TryParse(end, out var x1, out var y1)) return false;
        return c >= Math.Min(x0, x1) && c <= Math.Max(x0, x1) && r >= Math.Min(y0, y1) && r <= Math.Max(y0, y1);
    }

    /// <summary>Değişiklik adresi (hücre veya A1:B2 aralığı) verilen hücrenin yazıldığı alanla
    /// ÇAKIŞIYOR MU — alanın TAMAMI içinde aranır, yalnız köşesi değil.</summary>
    public static bool Overlaps(string changeAddress, string start, string end)
    {
        // The target area comes from the start/end pair; when end is blank, start is read as a
        // whole area by itself.
        if (!TryBounds(start, end, out var sx0, out var sy0, out var sx1, out var sy1)) return false;
        foreach (var area in Areas(changeAddress))
        {
            // An area that does not parse is skipped instead of failing the whole check, so "A1,
            // junk" can still match on A1.
            if (!TryBounds(area, null, out var cx0, out var cy0, out var cx1, out var cy1)) continue;
            if (BoundsOverlap((sx0, sy0, sx1, sy1), (cx0, cy0, cx1, cy1))) return true;
        }
        return false;
    }

    /// <summary>"A1:B2, C3:D4" gibi çoklu aralığı ayırır; her biri ayrı alan sayılır.</summary>
    private static IEnumerable<string> Areas(string address)
    {
        // A null or blank address yields no areas, so Overlaps returns false.
        if (string.IsNullOrWhiteSpace(address)) yield break;
        foreach (var part in address.Split(','))
        {
            var t = part.Trim();
            if (t.Length > 0) yield return t;
        }
    }

    /// <summary>
    /// "A1:B2", "A:E", "1:20" veya tek "A1" (end verilmezse) — hepsini sınırlara çevirir.
    /// Yalnız sütun ("A:E") ya da yalnız satır ("1:20") aralıkları Excel sınırlarına genişletilir.
    /// </summary>
    private static bool TryBounds(string startOrArea, string? end,
        out int x0, out int y0, out int x1, out int y1)
    {
        // With an end given, both texts must be plain cell addresses. Otherwise the single text is
        // tried as a cell, a column span, a row span and a cell-to-cell span, in that order.
        // Example: "B:D" gives columns 2..4 and rows 1..1048576.
        x0 = y0 = x1 = y1 = 0;
        if (!string.IsNullOrWhiteSpace(end))
        {
            if (!TryParse(startOrArea, out var sc, out var sr)) return false;
            if (!TryParse(end, out var ec, out var er)) return false;
            (x0, y0, x1, y1) = NormBounds(sc, sr, ec, er);
            return true;
        }

        // Norm strips "$" here as well, so "$A:$C" still parses as a column span.
        var area = Norm(startOrArea);
        if (area.Length == 0) return false;
        var colon = area.IndexOf(':');
        if (colon < 0)
        {
            if (!TryParse(area, out var col, out var row)) return false;
            x0 = x1 = col; y0 = y1 = row;
            return true;
        }

        // "A1:E6" fails the column-only test because of its digits and fails the row-only test
        // because of its letters, so it reaches the cell-to-cell case.
        var left = area[..colon];
        var right = area[(colon + 1)..];

        // Yalnız sütun: "A:E" — satır üst/alt Excel sınırı.
        if (TryParseColOnly(left, out var c1) && TryParseColOnly(right, out var c2))
        {
            (x0, y0, x1, y1) = NormBounds(c1, 1, c2, ExcelMaxRow);
            return true;
        }
        // Yalnız satır: "1:20" — sütun sol/sağ Excel sınırı.
        if (TryParseRowOnly(left, out var r1) && TryParseRowOnly(right, out var r2))
        {
            (x0, y0, x1, y1) = NormBounds(1, r1, ExcelMaxCol, r2);
            return true;
        }
        // Hem sütun hem satır her iki uçta: "A1:E6".
        if (TryParse(left, out var sc2, out var sr2) && TryParse(right, out var ec2, out var er2))
        {
            (x0, y0, x1, y1) = NormBounds(sc2, sr2, ec2, er2);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders the corners so that x0&lt;=x1 and y0&lt;=y1; BoundsOverlap depends on this.
    /// </summary>
    private static (int x0, int y0, int x1, int y1) NormBounds(int c1, int r1, int c2, int r2)
        => (Math.Min(c1, c2), Math.Min(r1, r2), Math.Max(c1, c2), Math.Max(r1, r2));

    /// <summary>
    /// The comparisons are inclusive, so ranges that touch count as overlapping: A1:B2 (1,1,2,2)
    /// and B2:C3 (2,2,3,3) share B2.
    /// </summary>
    private static bool BoundsOverlap((int x0, int y0, int x1, int y1) a, (int x0, int y0, int x1, int y1) b)
        => a.x0 <= b.x1 && a.x1 >= b.x0 && a.y0 <= b.y1 && a.y1 >= b.y0;

    private static bool TryParseColOnly(string text, out int col)
    {
        col = 0;
        text = Norm(text);
        if (text.Length == 0) return false;
        foreach (var ch in text)
        {
            if (ch < 'A' || ch > 'Z') return false;
            // Same letter arithmetic as TryParse: "AA" = 1*26 + 1 = 27.
            col = col * 26 + (ch - 'A' + 1);
        }
        return col > 0;
    }

    private static bool TryParseRowOnly(string text, out int row)
    {
        // NumberStyles.None rejects signs, spaces and group separators, so "+5" and "1,000" fail,
        // and 0 fails the positive test.
        return int.TryParse(Norm(text), NumberStyles.None, CultureInfo.InvariantCulture, out row) && row > 0;
    }

    public static bool TryParse(string address, out int col, out int row)
    {
        col = 0;
        row = 0;
        // The whole text must be letters followed by digits, so "1A" and "A1:B2" fail. Row 0
        // ("A0") is accepted here, unlike in TryParseRowOnly.
        var m = Regex.Match(Norm(address), @"^([A-Z]+)(\d+)$");
        if (!m.Success) return false;
        foreach (var ch in m.Groups[1].Value)
            col = col * 26 + (ch - 'A' + 1);
        return int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out row);
    }
}
