/*
 * Shows a page image on a dedicated viewer worksheet in the active Excel workbook. Show finds or
 * adds that sheet, writes a title and page caption, and removes earlier page pictures. It then
 * copies the PNG into the app's preview folder and embeds it at a fixed width.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace DataEngineer.ExcelAddIn;

internal static class ExcelPageView
{
    public const string SheetName = "Data Engineer Viewer";

    public static void Show(string pngPath, string title, int page, int pageCount)
    {
        // If the image path is blank or missing, or no workbook is open, the call does nothing.
        if (string.IsNullOrWhiteSpace(pngPath) || !File.Exists(pngPath)) return;
        var app = ExcelBridge.App;
        var wb = app.ActiveWorkbook;
        if (wb is null) return;
        // The caller's setting is saved so the finally block can restore it even when a later step
        // throws.
        var oldScreen = app.ScreenUpdating;
        try
        {
            app.ScreenUpdating = false;
            var sheet = GetOrCreateSheet(wb);
            sheet.Range["A1"].Value2 = title;
            sheet.Range["A1"].Font.Bold = true;
            sheet.Range["A1"].Font.Size = 12;
            sheet.Range["A2"].Value2 = DataEngineer.Core.UiLang.T($"Sayfa {page} / {pageCount}   ·   Önceki / sonraki sayfa için Data Engineer şeridini veya sağ paneli kullanın.",
                                                                  $"Page {page} / {pageCount}   ·   Use the Data Engineer ribbon or the right pane for previous / next page.");
            sheet.Range["A2"].Font.Color = 0x666666;
            sheet.Columns[1].ColumnWidth = 110;
            RemoveOldPictures(sheet);
            var dest = Path.Combine(DataEngineer.Core.AppPaths.Root, "preview", $"excel-page-{page}.png");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(pngPath, dest, overwrite: true);
            // The image is opened only to read its pixel size, and the using releases the file
            // when the method ends.
            using var img = System.Drawing.Image.FromFile(dest);
            float targetWidth = 560f;
            // For example, a 1120 x 1584 image gets scale 0.5 and is placed at 560 x 792, below
            // the two caption rows. Math.Max stops a zero width from dividing by zero.
            float scale = targetWidth / Math.Max(1, img.Width);
            // These arguments embed the copied file in the workbook instead of linking to it.
            var shape = sheet.Shapes.AddPicture(dest, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoTrue, 12f, 48f, img.Width * scale, img.Height * scale);
            shape.Name = "DataEngineerPage";
            shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
            sheet.Activate();
            try { sheet.Range["A1"].Select(); } catch { }
        }
        finally { app.ScreenUpdating = oldScreen; }
    }

    /// <summary>
    /// Reuses the first sheet that matches any accepted viewer name and renames it to SheetName,
    /// ignoring any rename failure. If none matches, it appends a new sheet at the end.
    /// </summary>
    private static Worksheet GetOrCreateSheet(Workbook wb)
    {
        foreach (Worksheet ws in wb.Worksheets)
        {
            if (IsViewerSheet(ws.Name))
            {
                try { if (!string.Equals(ws.Name, SheetName, StringComparison.OrdinalIgnoreCase)) ws.Name = SheetName; } catch { }
                return ws;
            }
        }
        var created = (Worksheet)wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
        try { created.Name = SheetName; } catch { }
        created.Tab.Color = 0x7B7C0E;
        return created;
    }

    private static void RemoveOldPictures(Worksheet sheet)
    {
        var remove = new System.Collections.Generic.List<Excel.Shape>();
        foreach (Excel.Shape shape in sheet.Shapes)
            if (shape.Name.StartsWith("ProofLink", StringComparison.OrdinalIgnoreCase) || shape.Name.StartsWith("AuditScan", StringComparison.OrdinalIgnoreCase) || shape.Name.StartsWith("DataEngineer", StringComparison.OrdinalIgnoreCase)) remove.Add(shape);
        // Matching shapes are collected first and deleted afterwards, so the Shapes collection is
        // not changed while it is being enumerated.
        foreach (var shape in remove) { try { shape.Delete(); } catch { } }
    }

    /// <summary>
    /// The comparison ignores case.
    /// </summary>
    private static bool IsViewerSheet(string name) =>
        name.Equals(SheetName, StringComparison.OrdinalIgnoreCase) ||
        name.Equals("DataEngineer Viewer", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("ProofLink Viewer", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("AuditScan Viewer", StringComparison.OrdinalIgnoreCase);
}
