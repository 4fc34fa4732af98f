/*
 * Reports a page number and a rectangle on that page to event handlers.
 */
using DataEngineer.Core;

namespace DataEngineer.UI.Controls;

public sealed class PageRegionEventArgs : System.EventArgs
{
    public int Page { get; init; }
    public PdfRect Bounds { get; init; } = new();
}
