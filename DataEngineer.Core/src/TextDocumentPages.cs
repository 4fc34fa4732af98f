using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace DataEngineer.Core;

/// <summary>
/// A plain text file laid out on fixed 595 by 842 pt pages as a fixed-pitch grid, so columns that
/// the file aligns with spaces stay aligned: 10 pt type, 6 pt per character and 12 pt per line
/// inside 40 pt margins give 85 characters and 63 lines a page. Longer lines wrap, at a space
/// where they can; tabs stop every 8 characters.
/// </summary>
public sealed class TextDocumentPages
{
    private const double PageWidth = 595, PageHeight = 842, Margin = 40, CharWidth = 6, LineHeight = 12, FontSize = 10;
    private const int Columns = (int)((PageWidth - 2 * Margin) / CharWidth);
    private const int LinesPerPage = (int)((PageHeight - 2 * Margin) / LineHeight);

    private readonly List<string> _lines = new();

    public TextDocumentPages(string path)
    {
        FullText = ReadText(File.ReadAllBytes(path));
        foreach (var line in FullText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            Wrap(ExpandTabs(line));
        // Blank lines at the end (a closing newline) make no page of their own.
        while (_lines.Count > 0 && _lines[^1].Trim().Length == 0)
            _lines.RemoveAt(_lines.Count - 1);
    }

    public int PageCount => Math.Max(1, (_lines.Count + LinesPerPage - 1) / LinesPerPage);

    public string FullText { get; }

    /// <summary>Draws the page maxWidth pixels wide, each word at its token box.</summary>
    public Bitmap Render(int page, int maxWidth)
    {
        int width = Math.Max(1, maxWidth);
        double scale = width / PageWidth;
        var bmp = new Bitmap(width, Math.Max(1, (int)Math.Round(PageHeight * scale)));
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using var font = new Font(FontFamily.GenericMonospace, (float)(FontSize * scale), GraphicsUnit.Pixel);
        foreach (var t in Tokens(page))
        {
            // PDF Y grows upward: the box top is PageHeight - (Y + Height) from the image top.
            float x = (float)(t.Bounds.X * scale);
            float y = (float)((PageHeight - t.Bounds.Y - t.Bounds.Height) * scale);
            g.DrawString(t.Text, font, Brushes.Black, x, y, StringFormat.GenericTypographic);
        }
        return bmp;
    }

    /// <summary>The page's words with boxes in PDF points (origin bottom-left); none for a page out of range.</summary>
    public List<TextToken> Tokens(int page)
    {
        var tokens = new List<TextToken>();
        if (page < 1) return tokens;
        var lines = _lines.Skip((page - 1) * LinesPerPage).Take(LinesPerPage).ToList();
        for (int row = 0; row < lines.Count; row++)
        {
            // A line's cell is 12 pt high; the 10 pt text box sits 1 pt above its bottom.
            double bottom = PageHeight - Margin - (row + 1) * LineHeight;
            foreach (Match m in Regex.Matches(lines[row], @"\S+"))
                tokens.Add(new TextToken
                {
                    Text = m.Value,
                    Page = page,
                    Bounds = new PdfRect { X = Margin + m.Index * CharWidth, Y = bottom + 1, Width = m.Length * CharWidth, Height = FontSize },
                });
        }
        return tokens;
    }

    /// <summary>UTF-8 (or a file with a byte order mark); text that is not valid UTF-8 is read as Windows Turkish (1254).</summary>
    private static string ReadText(byte[] bytes)
    {
        try
        {
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true);
            return reader.ReadToEnd();
        }
        catch (DecoderFallbackException)
        {
            return Encoding.GetEncoding(1254).GetString(bytes);
        }
    }

    private static string ExpandTabs(string line)
    {
        if (!line.Contains('\t')) return line;
        var sb = new StringBuilder();
        foreach (var ch in line)
        {
            if (ch == '\t') sb.Append(' ', 8 - sb.Length % 8);
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    private void Wrap(string line)
    {
        while (line.Length > Columns)
        {
            int cut = line.LastIndexOf(' ', Columns);
            if (cut <= 0) cut = Columns;
            _lines.Add(line.Substring(0, cut));
            line = line.Substring(cut).TrimStart(' ');
        }
        _lines.Add(line);
    }
}
