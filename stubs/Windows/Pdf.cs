// Stand-in for Windows' own runtime (WinRT): Windows.Data.Pdf and Windows.Storage. Declarations
// only for now; page rendering is written in the issue "Document pages".
namespace Windows.Storage
{
    public sealed class StorageFile { }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument { }
}
