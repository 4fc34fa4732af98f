/*
 * Derives every application folder from one root under LocalAppData and creates those folders on
 * demand. EnsureCreated first copies files from two older application folders into the root, once
 * per process. It then creates the root and its four subfolders. AppLog calls it before each file
 * write, so calls are frequent and must be cheap after the first. The properties are recomputed on
 * each access.
 */
namespace DataEngineer.Core;

public static class AppPaths
{
    // Belgeler ve Masaüstü dışında, LocalAppData altında; OneDrive/iCloud klasör yönlendirmesine takılmaz.
    // Ayarlar, şablonlar, günlükler ve örnekler bu kökten türetilir.
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataEngineer");
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string DocumentsRoot => Path.Combine(Root, "Documents");
    public static string TemplatesRoot => Path.Combine(Root, "Templates");
    public static string LogsRoot => Path.Combine(Root, "Logs");
    public static string SamplesRoot => Path.Combine(Root, "Samples");

    /// <summary>
    /// Set before any copying starts, so a failed copy is not retried until the process restarts.
    /// </summary>
    private static bool _legacyCopied;
    public static void EnsureCreated()
    {
        CopyLegacyAppData();
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(DocumentsRoot);
        Directory.CreateDirectory(TemplatesRoot);
        Directory.CreateDirectory(LogsRoot);
        Directory.CreateDirectory(SamplesRoot);
    }

    private static void CopyLegacyAppData()
    {
        if (_legacyCopied) return; _legacyCopied = true;
        var target = Root;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var old in new[] { "ProofLink", "AuditScan" })
        {
            var source = Path.Combine(local, old);
            try
            {
                // A missing old folder is skipped, as is one that resolves to the current root,
                // since copying into itself would repeat files.
                if (!Directory.Exists(source) || string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var file in Directory.EnumerateFiles(source, "*.*", SearchOption.AllDirectories))
                {
                    // .xll files, gonderici.txt and anything under a top-level runtime folder are
                    // left behind; both separator styles are checked for runtime.
                    if (Path.GetExtension(file).Equals(".xll", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(Path.GetFileName(file), "gonderici.txt", StringComparison.OrdinalIgnoreCase)) continue;
                    var rel = Path.GetRelativePath(source, file);
                    if (rel.StartsWith("runtime" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || rel.StartsWith("runtime" + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    var dest = Path.Combine(target, rel);
                    // Files already in the new root are never overwritten, so newer data wins over
                    // legacy copies.
                    if (File.Exists(dest)) continue;
                    // Recreates the relative subfolder layout, e.g. Templates\a.json lands at
                    // Root\Templates\a.json.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(file, dest, false);
                }
            }
            catch { } // Eski uygulama verisi best-effort kopyalanır; hata başlatmayı durdurmaz.
        }
    }

    /// <summary>
    /// Workbook folders come from SharedWork, not from Root.
    /// </summary>
    public static string WorkbookFolder(string workbookId) => SharedWork.WorkbookDir(workbookId);
}
