/*
 * Sixteen named kinds, implicitly numbered from zero in declaration order, beginning with
 * Overview.
 */
using System.Drawing;

namespace DataEngineer.Core;

public enum LearnArtKind
{
    Overview,
    Import,
    Viewer,
    Text,
    Table,
    TextTable,
    Image,
    Invoice,
    Reference,
    SourceLink,
    Ocr,
    Exception,
    Validation,
    SumCheck,
    Assist,
    Email
}
