using System.Drawing;

namespace DataEngineer.Core;

public sealed class TextDocumentPages
{
    public TextDocumentPages(string path) => throw new NotImplementedException();
    public int PageCount => throw new NotImplementedException();
    public string FullText => throw new NotImplementedException();
    public Bitmap Render(int page, int maxWidth) => throw new NotImplementedException();
    public List<TextToken> Tokens(int page) => throw new NotImplementedException();
}
