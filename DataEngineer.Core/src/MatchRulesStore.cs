/*
 * Keeps one process-wide InvoiceMatchRules instance, loaded lazily from a text file and replaced
 * by Save, Load or Reload, with access to the cached instance serialised through Gate. FilePath
 * prefers the file in the document library. It falls back to the application folder when a UNC
 * library root is unreachable or the shared file cannot be set up. Forget clears the cache, so the
 * next read of Current loads from disk again.
 */
namespace DataEngineer.Core;

public static class MatchRulesStore
{
    private static readonly object Gate = new();
    private static InvoiceMatchRules? _current;

    /// <summary>Belge kütüphanesindeki dosya; paylaşıma erişilemezse uygulama klasöründeki dosya kullanılır.</summary>
    public static string FilePath
    {
        get
        {
            var network = Path.Combine(DocumentLibrary.Root, "esleme-kurallari.txt");
            var local = Path.Combine(AppPaths.Root, "esleme-kurallari.txt");

            // Reachability is checked only for UNC roots, meaning those starting with "\\"; local
            // roots go straight to the copy step.
            var onUnc = (DocumentLibrary.Root ?? "").StartsWith("\\\\", StringComparison.Ordinal);
            if (onUnc && !SharedWork.ReachableCached(DocumentLibrary.Root))
                return local;

            try
            {
                // A local file is copied to the library once, when only the local copy exists,
                // without overwriting; if the copy fails, the local file is used when present.
                if (!File.Exists(network) && File.Exists(local))
                {
                    Directory.CreateDirectory(DocumentLibrary.Root);
                    File.Copy(local, network, overwrite: false);
                }
            }
            catch
            {
                if (File.Exists(local)) return local;
            }

            return File.Exists(network) ? network : local;
        }
    }

    public static void Forget()
    {
        lock (Gate)
            _current = null;
    }

    public static InvoiceMatchRules Current
    {
        get
        {
            lock (Gate)
            {
                // Load also takes Gate, and C# lock is reentrant on the same thread, so calling it
                // while holding the lock does not deadlock.
                _current ??= Load();
                return _current;
            }
        }
    }

    public static InvoiceMatchRules Load()
    {
        try
        {
            AppPaths.EnsureCreated();
            if (File.Exists(FilePath))
            {
                var loaded = InvoiceMatchRules.FromTxt(File.ReadAllText(FilePath));
                lock (Gate)
                    _current = loaded;
                return loaded;
            }
        }
        catch
        {
            // varsayılan
        }

        // Defaults are written out so that an editable file exists next time; a write failure is
        // ignored, and the defaults still become current.
        var rules = InvoiceMatchRules.CreateDefault();
        try
        {
            File.WriteAllText(FilePath, rules.ToTxt());
        }
        catch
        {
            // ignore
        }

        lock (Gate)
            _current = rules;
        return rules;
    }

    /// <summary>
    /// Write errors propagate here, and the cache is updated only after a successful write.
    /// </summary>
    public static void Save(InvoiceMatchRules rules)
    {
        AppPaths.EnsureCreated();
        File.WriteAllText(FilePath, rules.ToTxt());
        lock (Gate)
            _current = rules;
    }

    public static void Reload()
    {
        lock (Gate)
            _current = null;
        // Reading Current with the cache cleared forces a fresh Load.
        _ = Current;
    }
}
