using Microsoft.Win32;

namespace DataEngineer.Core;

/// <summary>
/// A workbook can be opened from more than one computer. Its AI results, locked
/// cells and audit trail used to live under the person's own profile, so a second
/// machine opened the same file with none of it. They live in a working folder now:
/// inside the document library when there is one, because that is what already has
/// to be shared between computers — keeping a second shared place alive is exactly
/// the mistake this file exists to stop. It moves with the library and follows it
/// automatically.
/// </summary>
public static class SharedWork
{
    /// <summary>
    /// The folder inside the library that holds every workbook's work.
    /// </summary>
    private const string WorkFolder = "_calisma";

    /// <summary>
    /// When true, WorkbookDir stops copying from the per-user legacy folder.
    /// </summary>
    public static bool SkipLegacyCopy { get; set; }

    public static string WorkbookDir(string workbookId)
    {
        var safe = Safe(workbookId);
        // With no library root, Path.Combine gives a relative "_calisma\<id>" path that resolves
        // against the current directory.
        var root = DocumentLibrary.Root ?? "";
        var target = Path.Combine(root, WorkFolder, safe);
        // The network folder is saved. Work is not where the files are; it is the
        // read-through mark beside them. Moving that too means every save sits on
        // the line until the share answers, then has to be put back by hand.
        if (root.StartsWith(@"\\", StringComparison.Ordinal) && !ReachableCached(root))
        {
            target = LegacyDir(safe);
        }

        try
        {
            Directory.CreateDirectory(target);
            // The legacy copy runs only into a folder that has no state.json yet.
            if (!SkipLegacyCopy) CopyMissing(LegacyDir(safe), target);
        }
        catch
        {
            // Still worth handing back the path. The caller only appends, and that
            // fails in a place it already handles rather than here.
        }

        return target;
    }

    /// <summary>
    /// Moves the library root's own work folder and the stamps that point at it
    /// ourselves. The documents are not touched: they are either already here or
    /// still out on the network, and rewriting a path that is about to change gains
    /// nothing while risking far too much.
    /// </summary>
    public static void MoveRoot(string oldRoot, string newRoot)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(oldRoot) || string.IsNullOrWhiteSpace(newRoot)) return;
            var from = Path.GetFullPath(oldRoot);
            var to = Path.GetFullPath(newRoot);
            // SamePlace writes a probe file into the old root, so this check can touch the disk.
            if (SamePlace(from, to)) return;
            // If the new root cannot be reached, nothing is created or copied.
            if (!Reachable(to)) return;

            Directory.CreateDirectory(Path.Combine(to, WorkFolder));

            // Work that was still on the line has to come along, or the next save
            // quietly starts it again somewhere empty and the old progress is lost.
            CopyWork(Path.Combine(from, WorkFolder), Path.Combine(to, WorkFolder), from, to);
            CopyWork(LegacyDocuments(), Path.Combine(to, WorkFolder), from, to);

            // Files are copied only when missing, so the old root's copy wins and the app-root
            // copy only fills a gap.
            CopyFileIfMissing(Path.Combine(from, "library.json"), Path.Combine(to, "library.json"), from, to);
            CopyFileIfMissing(Path.Combine(AppPaths.Root, "library.json"), Path.Combine(to, "library.json"), from, to);
            CopyFileIfMissing(Path.Combine(from, "esleme-kurallari.txt"), Path.Combine(to, "esleme-kurallari.txt"), from, to);
            CopyFileIfMissing(Path.Combine(AppPaths.Root, "esleme-kurallari.txt"), Path.Combine(to, "esleme-kurallari.txt"), from, to);

            // This runs after the copies so that every copied .json, not just state.json, is
            // repointed to the new root.
            StampNetwork(from, to);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rewrites the network paths saved in the library and in every workbook's
    /// stamp. Paths recorded on another computer that opens the same file can
    /// stand still while the library has already moved to a folder that is
    /// reachable from both — which is what kept a second machine editing an
    /// empty library.
    /// </summary>
    public static void StampNetwork(string oldRoot, string newRoot)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(oldRoot) || string.IsNullOrWhiteSpace(newRoot)) return;
            var from = Path.GetFullPath(oldRoot).TrimEnd('\\');
            var to = Path.GetFullPath(newRoot).TrimEnd('\\');
            // Paths that differ only in case or a trailing backslash count as the same, and
            // nothing is rewritten.
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return;

            Retarget(Path.Combine(to, "library.json"), from, to);
            var root = Path.Combine(to, WorkFolder);
            if (!Directory.Exists(root)) return;
            foreach (var file in Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories))
            {
                Retarget(file, from, to);
            }
        }
        catch
        {
        }
    }

    private static string LegacyDocuments() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DataEngineer", "Documents");

    private static string LegacyDir(string workbookId) => Path.Combine(LegacyDocuments(), Safe(workbookId));

    private static string Safe(string workbookId)
    {
        var safe = string.IsNullOrWhiteSpace(workbookId) ? "unsaved" : workbookId.Trim();
        foreach (var ch in Path.GetInvalidFileNameChars()) safe = safe.Replace(ch, '_');
        return safe;
    }

    /// <summary>
    /// This reads and clears the flag, so each denial is reported once.
    /// </summary>
    public static bool TakeWriteDenied()
    {
        if (!_writeDenied) return false;
        _writeDenied = false;
        return true;
    }

    public static void MarkWriteDenied()
    {
        _writeDenied = true;
    }

    /// <summary>
    /// Opens a document through the computer that actually hosts its folder: a
    /// network path to one of this machine's own shares becomes the local folder
    /// behind that share.
    /// </summary>
    public static string PreferHost(string path)
    {
        // Example: if this machine shares D:\Data as "Data", then "\\THISPC\Data\x\a.xlsx" becomes
        // "D:\Data\x\a.xlsx".
        var p = (path ?? "").Trim().Trim('"').TrimEnd('\\');
        if (!p.StartsWith(@"\\", StringComparison.Ordinal) || p.Length < 3)
        {
            // A non-UNC path comes back only unquoted and trimmed. Its trailing backslash is kept.
            return string.IsNullOrWhiteSpace(path) ? "" : path.Trim().Trim('"');
        }

        var afterName = p[2..];
        var slash = afterName.IndexOf('\\');
        var server = slash < 0 ? afterName : afterName[..slash];
        var rest = slash < 0 ? "" : afterName[(slash + 1)..];
        var shareEnd = rest.IndexOf('\\');
        var share = shareEnd < 0 ? rest : rest[..shareEnd];
        var inside = shareEnd < 0 ? "" : rest[(shareEnd + 1)..];
        // UNC paths to other servers, or paths with no share name, come back with quotes and
        // trailing backslash removed.
        if (share.Length == 0 || !IsThisMachine(server)) return p;

        var local = ShareFolder(share);
        if (string.IsNullOrWhiteSpace(local)) return p;
        return inside.Length == 0 ? local : Path.Combine(local, inside);
    }

    private static bool IsThisMachine(string server) =>
        server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
        || server.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || server == "127.0.0.1";

    private static string ShareFolder(string share)
    {
        // Results are cached for the process lifetime, including empty ones, so a share that is
        // missing or unreadable is looked up only once.
        if (SharePaths.TryGetValue(share, out var known)) return known;

        var path = "";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares");
            // Each share is stored in the registry as a multi-string value whose "Path=" line
            // holds the local folder.
            if (key?.GetValue(share) is string[] rows)
            {
                foreach (var row in rows)
                {
                    if (row.StartsWith("Path=", StringComparison.OrdinalIgnoreCase))
                    {
                        path = row[5..];
                        break;
                    }
                }
            }
        }
        catch
        {
            // No share list to read means nothing to redirect with.
            path = "";
        }

        SharePaths[share] = path;
        return path;
    }

    private static string _cachedPath = "";
    private static bool _cachedOk;
    private static DateTime _cachedUntil;
    private static bool _writeDenied;

    /// <summary>
    /// The pill and the save path ask whether the folder is there, and a host that
    /// is merely slow right now must not be enough to put work back on the line
    /// and then have to be moved a second time when it wakes.
    /// </summary>
    public static bool ReachableCached(string path)
    {
        // The cache holds one path only. Asking about a different path replaces the entry.
        var p = (path ?? "").Trim().TrimEnd('\\');
        if (p.Length == 0) return false;
        if (string.Equals(p, _cachedPath, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow < _cachedUntil) return _cachedOk;
        // A probe gets 1.5 s here, against 8 s for the uncached check.
        var ok = Reachable(p, TimeSpan.FromMilliseconds(1500));
        _cachedPath = p;
        _cachedOk = ok;
        // Success is trusted for 20 s and failure for 8 s, so a share that comes back is noticed
        // sooner than one that drops.
        _cachedUntil = DateTime.UtcNow.AddSeconds(ok ? 20 : 8);
        return ok;
    }

    /// <summary>
    /// The share can be down while the computer is still perfectly able to keep the
    /// work that has just been done — so this asks calmly instead of trusting an
    /// exception, and moves nothing that should not.
    /// </summary>
    public static bool Reachable(string path)
    {
        return Reachable(path, TimeSpan.FromSeconds(8));
    }

    /// <summary>
    /// A slow moment on the share must not look the same as it being gone — moving
    /// the whole library back because the directory listing took a few seconds is
    /// how work ended up orphaned on the line. Give it a short, bounded chance, and
    /// give up cleanly when it never comes.
    /// </summary>
    private static bool Reachable(string path, TimeSpan wait)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var probe = Task.Run(() => Directory.Exists(path));
            // On timeout this returns false while the Directory.Exists task keeps running in the
            // background.
            return probe.Wait(wait) && probe.Result;
        }
        catch
        {
            return false;
        }
    }

    private static bool SamePlace(string a, string b)
    {
        if (string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;

        // A mapped drive and a UNC path that are really the same folder must not be
        // treated as two different places, or the library would be copied onto
        // itself and its copies dragged back — which is what stranded work here.
        var probe = ".de-aynimi-" + Guid.NewGuid().ToString("N");
        var first = Path.Combine(a, probe);
        try
        {
            File.WriteAllText(first, "1");
            return File.Exists(Path.Combine(b, probe));
        }
        catch
        {
            return false;
        }
        finally
        {
            try { if (File.Exists(first)) File.Delete(first); } catch { }
            try
            {
                var other = Path.Combine(b, probe);
                if (File.Exists(other)) File.Delete(other);
            }
            catch { }
        }
    }

    private static void CopyWork(string from, string to, string oldRoot, string newRoot)
    {
        if (!Directory.Exists(from)) return;
        foreach (var dir in Directory.EnumerateDirectories(from))
        {
            var target = Path.Combine(to, Path.GetFileName(dir));
            // A workbook folder that already has state.json at the target is skipped entirely, and
            // existing files are never overwritten.
            if (File.Exists(Path.Combine(target, "state.json"))) continue;
            CopyTree(dir, target);

            var state = Path.Combine(target, "state.json");
            if (File.Exists(state)) Retarget(state, oldRoot, newRoot);
        }
    }

    private static void CopyFileIfMissing(string from, string to, string oldRoot, string newRoot)
    {
        try
        {
            if (!File.Exists(from) || File.Exists(to)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, to, overwrite: false);
            if (to.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) Retarget(to, oldRoot, newRoot);
        }
        catch
        {
        }
    }

    private static void CopyTree(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        // Failures are per file, so one locked file does not stop the rest of the copy.
        foreach (var file in Directory.EnumerateFiles(from, "*.*", SearchOption.AllDirectories))
        {
            try
            {
                var rel = Path.GetRelativePath(from, file);
                var target = Path.Combine(to, rel);
                if (File.Exists(target)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: false);
            }
            catch
            {
            }
        }
    }

    private static void CopyMissing(string from, string to)
    {
        // An existing workbook folder is left alone. Copying the whole tree
        // over every time would quietly defeat per-file owners and locks.
        if (!Directory.Exists(from) || File.Exists(Path.Combine(to, "state.json"))) return;
        CopyTree(from, to);
    }

    private static readonly Dictionary<string, string> SharePaths = new(StringComparer.OrdinalIgnoreCase);

    private static void Retarget(string jsonPath, string oldRoot, string newRoot)
    {
        try
        {
            if (!File.Exists(jsonPath)) return;
            var before = File.ReadAllText(jsonPath);
            var after = before.Replace(JsonPath(oldRoot), JsonPath(newRoot), StringComparison.OrdinalIgnoreCase);
            if (!string.Equals(before, after, StringComparison.Ordinal)) File.WriteAllText(jsonPath, after);
        }
        catch
        {
        }
    }

    // Paths inside these files carry backslashes that JSON escapes. Compare the
    // raw form, or the stamps keep pointing at the old library forever.
    private static string JsonPath(string path) => Path.GetFullPath(path).TrimEnd('\\').Replace("\\", "\\\\") + "\\\\";
}
