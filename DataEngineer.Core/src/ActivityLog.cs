/*
 * Keeps a per-workbook activity log as one pipe-separated, escaped line per action in a text file
 * inside the workbook's folder. Append builds the line, lifts the file's attributes and the Users
 * deny rule, writes under an exclusive lock with retries, and re-protects the file in a finally
 * block. Read relaxes protection, parses lines back with the inverse of Escape, then re-protects.
 * ReadShared merges rows from other workbook folders under a shared root and drops duplicates.
 * Protect and ClearDeny must name the same rights set, because removing a rule only undoes those
 * rights.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DataEngineer.Core;

// Çalışma kitabı etkinlik günlüğü; her kitabın klasöründe calisma-izleme.txt.
// Her satır: zaman|kullanıcı|eylem|hedef|sayfa|makine.
// Dosya yazıldıktan/okunduktan sonra kilitlenir (Protect); yazmadan önce
// kilit kaldırılır (PrepareWrite → ClearDeny).
public static class ActivityLog
{
    /// <summary>
    /// Written as the first line of each new file; Read ignores it because it skips every line
    /// starting with '#'.
    /// </summary>
    public const string Marker = "#DE-WT-1";

    /// <summary>
    /// Used only for files under AppPaths.Root; ReadOnly has to be cleared again before each write.
    /// </summary>
    private const FileAttributes ProtectAttrs = FileAttributes.ReadOnly
        | FileAttributes.Hidden
        | FileAttributes.System;

    public static string FileName => "calisma-izleme.txt";

    public static string FilePath(string workbookId) =>
        Path.Combine(AppPaths.WorkbookFolder(workbookId), FileName);

    // Anahtarlar sabit (opened/import/…); gösterim anlık dile göre çözülür.
    public static string ActionLabel(string action) => action switch
    {
        "opened"    => UiLang.T("Çalışma kitabı açıldı", "Workbook opened"),
        "import"    => UiLang.T("İçe aktar", "Import"),
        "snip"      => UiLang.T("Seçim aktarımı", "Selection transfer"),
        "match"     => UiLang.T("Fatura eşle", "Match invoices"),
        "ocr"       => "OCR",
        "reference" => UiLang.T("Referans ver", "Assign reference"),
        "comment"   => UiLang.T("Yorum", "Comment"),
        "organize"  => UiLang.T("Döküman ayarları", "Document settings"),
        _           => action
    };

    public static void Append(string workbookId, string action,
        string? target = null, string? sheet = null)
    {
        // A blank id or action writes nothing and leaves attributes untouched, since this return
        // comes before the try/finally.
        if (string.IsNullOrWhiteSpace(workbookId) || string.IsNullOrWhiteSpace(action)) return;
        AppPaths.EnsureCreated();
        var path = FilePath(workbookId);
        // Free-text fields are escaped so a target such as "a|b" is stored as "a\|b" and Split
        // reads it back as one field. The "o" timestamp carries its offset so Read can restore the
        // instant.
        var line = string.Join("|",
            DateTime.Now.ToString("o"),
            Escape(UserStamp()),
            Escape(action.Trim()),
            Escape((target ?? "").Trim()),
            Escape((sheet ?? "").Trim()),
            Escape(Environment.MachineName ?? ""));
        try
        {
            PrepareWrite(path);
            AppendLine(path, line);
        }
        catch
        {
            // Runs when PrepareWrite fails or all six locked attempts fail. AppendAllText always
            // prepends Marker, so a file may hold several marker lines, which Read skips.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, Marker + Environment.NewLine + line + Environment.NewLine,
                    System.Text.Encoding.UTF8);
            }
            catch { }
        }
        finally { Protect(path); }
    }

    // Paylaşılan _calisma altındaki diğer kitap kimliklerinin satırlarını da
    // ekler; aynı satırlar bir kez alınır, sonuç Read gibi eskiden yeniye sıralanır.
    public static IReadOnlyList<ActivityEntry> ReadShared(string workbookId)
    {
        // Local rows go in first and seed the seen set, so a row from another folder with the same
        // key is dropped.
        var list = Read(workbookId).ToList(); // Read hep yerel yolu gosterir
        var seen = new HashSet<string>(list.Select(Key), StringComparer.Ordinal);
        var host = Path.Combine(DocumentLibrary.Root, "_calisma");
        // For a UNC root, an unreachable share returns only the local rows without enumerating the
        // directory.
        if (host.StartsWith(@"\\", StringComparison.Ordinal) &&
            !SharedWork.ReachableCached(DocumentLibrary.Root))
            return list;
        if (!Directory.Exists(host)) return list;
        try
        {
            foreach (var sub in Directory.EnumerateDirectories(host))
            {
                var id = Path.GetFileName(sub);
                // The current workbook's folder is skipped case-insensitively because its rows are
                // already in the list.
                if (string.Equals(id, workbookId, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var row in Read(id))
                    if (seen.Add(Key(row))) list.Add(row);
            }
        }
        catch { }
        // OrderBy is stable, so rows with equal timestamps keep their insertion order, with local
        // rows first.
        return list.OrderBy(r => r.At).ToList();
    }

    /// <summary>
    /// Time is normalised to UTC so the same instant written with different offsets matches. Sheet
    /// is not part of the key, so rows differing only by sheet count as duplicates.
    /// </summary>
    private static string Key(ActivityEntry row) =>
        row.At.ToUniversalTime().ToString("o") + "|" + row.User + "|" +
        row.Machine + "|" + row.Action + "|" + row.Target;

    public static IReadOnlyList<ActivityEntry> Read(string workbookId)
    {
        var path = FilePath(workbookId);
        if (!File.Exists(path)) return Array.Empty<ActivityEntry>();
        try
        {
            // AllowRead lifts ReadOnly and the deny rule for the read. Protect follows
            // immediately, and again in the catch if anything fails.
            AllowRead(path);
            var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            Protect(path);
            var list = new List<ActivityEntry>();
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                var parts = Split(line);
                // Time, user and action are required; missing trailing fields become "". For
                // example, "t|u|opened" yields an empty Target, Sheet and Machine.
                if (parts.Length < 3) continue;
                // RoundtripKind honours the stored offset, and ToLocalTime converts the instant to
                // this machine's zone.
                if (!DateTime.TryParse(parts[0], null,
                        global::System.Globalization.DateTimeStyles.RoundtripKind, out var at)) continue;
                list.Add(new ActivityEntry
                {
                    At = at.ToLocalTime(),
                    User = parts[1],
                    Action = parts[2],
                    Target = parts.Length > 3 ? parts[3] : "",
                    Sheet = parts.Length > 4 ? parts[4] : "",
                    Machine = parts.Length > 5 ? parts[5] : ""
                });
            }
            return list;
        }
        catch
        {
            try { Protect(path); } catch { }
            return Array.Empty<ActivityEntry>();
        }
    }

    private static string UserStamp()
    {
        var user = Environment.UserName ?? "";
        var domain = Environment.UserDomainName ?? "";
        if (string.IsNullOrWhiteSpace(domain) || string.Equals(domain, user, StringComparison.OrdinalIgnoreCase))
            return user;
        return domain + "\\" + user;
    }

    /// <summary>
    /// Backslashes are doubled first so they cannot be confused with the escapes added afterwards.
    /// CR and LF become spaces so each entry stays on one line.
    /// </summary>
    private static string Escape(string value) =>
        value.Replace("\\", "\\\\").Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// Inverse of Escape: a backslash takes the next character literally, and an unescaped '|' ends
    /// a field. "a\|b|c" gives ["a|b", "c"]. The result always has at least one element.
    /// </summary>
    private static string[] Split(string line)
    {
        var parts = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool esc = false;
        foreach (var ch in line)
        {
            if (esc) { cur.Append(ch); esc = false; continue; }
            if (ch == '\\') { esc = true; continue; }
            if (ch == '|') { parts.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(ch);
        }
        parts.Add(cur.ToString());
        return parts.ToArray();
    }

    /// <summary>
    /// On an existing file, setting Normal removes ReadOnly, and ClearDeny removes the Users deny
    /// rule. Failures here are ignored, so AppendLine's own outcome decides.
    /// </summary>
    private static void PrepareWrite(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path)) return;
        try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
        ClearDeny(path);
    }

    private static void AllowRead(string path)
    {
        // Setting exactly Hidden|System drops ReadOnly while keeping the file hidden.
        try { File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System); } catch { }
        ClearDeny(path);
    }

    private static void AppendLine(string path, string line)
    {
        // Up to six attempts; an IOException on the first five waits 120 ms and retries. On the
        // sixth, the filter is false, so that IOException propagates to Append's catch. Other
        // exception types are not retried.
        for (int i = 0; i < 6; i++)
        {
            try
            {
                // FileShare.None serialises concurrent writers, which is why a held lock surfaces
                // as an IOException to retry.
                using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // A zero length means the file was just created or is empty, so Marker is written
                // before the entry.
                var newFile = stream.Length == 0;
                stream.Position = stream.Length;
                var text = (newFile ? Marker + Environment.NewLine : "") + line + Environment.NewLine;
                var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                return;
            }
            catch (IOException) when (i < 5) { System.Threading.Thread.Sleep(120); }
        }
        throw new IOException("locked");
    }

    // Yerel dosya: ReadOnly|Hidden|System ve Users için Deny kuralı.
    // Diğer yollarda yalnızca Hidden.
    private static void Protect(string path)
    {
        if (!File.Exists(path)) return;
        // The prefix test against AppPaths.Root decides the treatment; other paths only get Hidden
        // and no ACL change.
        bool local = path.StartsWith(AppPaths.Root, StringComparison.OrdinalIgnoreCase);
        var mask = local ? ProtectAttrs : FileAttributes.Hidden;
        try { File.SetAttributes(path, mask); } catch { }
        if (!local) return;
        try
        {
            var fi = new FileInfo(path);
            var acl = fi.GetAccessControl();
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            const FileSystemRights denied = FileSystemRights.CreateFiles | FileSystemRights.Delete |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            // ResetAccessRule replaces a matching Users deny entry rather than adding another on
            // every call.
            acl.ResetAccessRule(new FileSystemAccessRule(users, denied, AccessControlType.Deny));
            fi.SetAccessControl(acl);
        }
        catch { }
    }

    private static void ClearDeny(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            var acl = fi.GetAccessControl();
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            const FileSystemRights denied = FileSystemRights.CreateFiles | FileSystemRights.Delete |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            // Uses the same rights set as Protect so the removal cancels exactly what Protect
            // denied.
            acl.RemoveAccessRule(new FileSystemAccessRule(users, denied, AccessControlType.Deny));
            fi.SetAccessControl(acl);
        }
        catch { }
    }
}
