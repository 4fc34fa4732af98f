/*
 * Keeps one in-memory catalog of document records, saved as library.json under a root folder whose
 * path is stored in a one-line path file. Load runs once until Reload: it creates the path file
 * and root when needed, reads the catalog, re-homes or prunes entries and saves, and most public
 * members call it first. Save merges in entries that another writer added to the catalog on disk,
 * skipping any ID seen before, so records dropped here are not pulled back in. Import copies files
 * into folder subdirectories, Adopt and Bind bring a workbook's records in while keeping their
 * IDs, and Rescan adds files placed under the root by hand. AuditScan/ProofLink folder and file
 * names are rewritten to DataEngineer.
 */
namespace DataEngineer.Core;

/// <summary>
/// Root object written to and read from library.json.
/// </summary>
public sealed class DocumentLibraryState
{
    public List<ImportedDocument> Documents { get; set; } = [];
}

/// <summary>Tüm çalışma için TEK belge katalogu.</summary>
public static class DocumentLibrary
{
    /// <summary>
    /// Null until Load runs; Reload clears it to force a fresh read.
    /// </summary>
    private static DocumentLibraryState? _state;
    /// <summary>
    /// Subfolder name whose contents ScanDisk never catalogs.
    /// </summary>
    private const string SharedWorkFolder = "_calisma";

    public static string PathFile => Path.Combine(AppPaths.Root, "fatura-yolu.txt");

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DataEngineer", "Faturalar");

    public static string Root
    {
        get
        {
            var p = ReadPath();
            // Reads the path file on every access, so code that touches Root can also trigger a
            // folder migration in ReadPath.
            return SharedWork.PreferHost(string.IsNullOrWhiteSpace(p) ? DefaultRoot : p);
        }
    }

    /// <summary>Yol dosyasındaki klasörü okur; eski AuditScan/ProofLink klasörlerini DataEngineer'a taşır.</summary>
    public static string ReadPath()
    {
        var raw = ReadPathRaw();
        if (string.IsNullOrWhiteSpace(raw))
            return DefaultRoot;
        // A path is treated as legacy when any segment is AuditScan or ProofLink, ignoring case.
        if (IsLegacyFolder(raw))
        {
            var modern = ModernizePath(raw);
            // Files are copied before the path file is rewritten, so the new folder already holds
            // the old contents. The old folder stays in use until every file has been copied.
            if (!MigrateLegacyFolder(raw, modern))
                return raw;
            // The path file is rewritten only after a fully successful copy; after a partial
            // failure the old path is returned and migration is tried again on the next read.
            WritePathFile(modern);
            return modern;
        }
        return raw;
    }

    private static string ReadPathRaw()
    {
        try
        {
            if (File.Exists(PathFile))
            {
                // Takes the first non-empty line after trimming whitespace and surrounding quotes;
                // read errors are swallowed and give "".
                var line = File.ReadAllLines(PathFile)
                    .Select(l => l.Trim().Trim('"')).FirstOrDefault(l => l.Length > 0);
                if (!string.IsNullOrWhiteSpace(line)) return line;
            }
        }
        catch { }
        return "";
    }

    private static string ModernizePath(string path)
    {
        try
        {
            // Renames each AuditScan or ProofLink segment to DataEngineer and keeps the drive or
            // share root, e.g. "D:\AuditScan\Faturalar" becomes "D:\DataEngineer\Faturalar". A
            // path that is only a root, or any error, gives DefaultRoot.
            var full = Path.GetFullPath(path);
            var pathRoot = Path.GetPathRoot(full) ?? "";
            var rest = full[pathRoot.Length..];
            var parts = rest.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Equals("AuditScan", StringComparison.OrdinalIgnoreCase)
                          || p.Equals("ProofLink", StringComparison.OrdinalIgnoreCase)
                    ? "DataEngineer"
                    : p)
                .ToArray();
            return parts.Length == 0 ? DefaultRoot : Path.GetFullPath(Path.Combine([pathRoot, .. parts]));
        }
        catch
        {
            return DefaultRoot;
        }
    }

    private static bool IsLegacyFolder(string path)
        => path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Any(p => p.Equals("AuditScan", StringComparison.OrdinalIgnoreCase)
                   || p.Equals("ProofLink", StringComparison.OrdinalIgnoreCase));

    /// <summary>False when a file could not be copied.</summary>
    private static bool MigrateLegacyFolder(string from, string to)
    {
        // Copies every file to the same relative path in the new folder and never overwrites one
        // that exists. A missing source folder or identical folders count as success. One failed
        // copy does not stop the loop, but it makes the result false.
        bool copied = true;
        try
        {
            Directory.CreateDirectory(to);
            if (!Directory.Exists(from) || string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (var file in Directory.EnumerateFiles(from, "*.*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(from, file);
                var dest = Path.Combine(to, rel);
                if (!File.Exists(dest))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        File.Copy(file, dest, false);
                    }
                    catch { copied = false; }
                }
            }
        }
        catch { return false; }
        return copied;
    }

    private static void WritePathFile(string path)
    {
        Directory.CreateDirectory(AppPaths.Root);
        // Folders are created only for local paths; share paths starting with \\ are not created
        // here.
        if (!path.StartsWith(@"\\", StringComparison.Ordinal))
            Directory.CreateDirectory(path);
        File.WriteAllText(PathFile, path + Environment.NewLine);
    }

    public static void WritePath(string path)
    {
        // Surrounding quotes and spaces are stripped. Blank input falls back to DefaultRoot;
        // legacy names are renamed but, unlike ReadPath, no files are copied.
        var chosen = (path ?? "").Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(chosen))
            chosen = DefaultRoot;
        else if (IsLegacyFolder(chosen))
            chosen = ModernizePath(chosen);
        WritePathFile(chosen);
        MatchRulesStore.Forget(); // eşleşme kuralları artık başka çalışma klasöründe
        // Reload re-reads the catalog from the newly chosen root.
        Reload();
    }

    public static void Reload()
    {
        _state = null;
        Load();
    }

    public static string CatalogPath
    {
        get
        {
            var catalog = Path.Combine(Root, "library.json");
            // When the root is a share that SharedWork.ReachableCached reports as unreachable, the
            // catalog is read and written under AppPaths.Root instead.
            if ((Root ?? "").StartsWith(@"\\", StringComparison.Ordinal) && !SharedWork.ReachableCached(Root))
                return Path.Combine(AppPaths.Root, "library.json");
            return catalog;
        }
    }

    /// <summary>
    /// Returns the live shared list, not a copy; changes persist only after Save.
    /// </summary>
    public static List<ImportedDocument> Documents { get { Load(); return _state!.Documents; } }

    public static void Load()
    {
        if (_state != null) return;
        AppPaths.EnsureCreated();
        // A missing or blank path file is reset to DefaultRoot before Root is read.
        if (!File.Exists(PathFile) || string.IsNullOrWhiteSpace(ReadPathRaw()))
            WritePathFile(DefaultRoot);
        if (!(Root ?? "").StartsWith(@"\\", StringComparison.Ordinal))
            Directory.CreateDirectory(Root);
        _state = JsonStore.Load(CatalogPath, () => new DocumentLibraryState());
        // Loaded IDs are remembered before DropMissing and Save, so AbsorbOthers inside Save will
        // not re-add records that DropMissing just removed but that are still in the file.
        RememberDocuments(_state.Documents);
        DropMissing();
        Save();
    }

    public static void AbsorbOthers()
    {
        Load();
        DocumentLibraryState? disk;
        try
        {
            // A missing file or a read or parse error leaves the in-memory list unchanged.
            if (!File.Exists(CatalogPath)) return;
            disk = JsonStore.Deserialize<DocumentLibraryState>(File.ReadAllText(CatalogPath));
        }
        catch { return; }
        if (disk == null) return;
        foreach (var doc in disk.Documents)
        {
            // A disk entry is added only if it has an ID never seen in this process and no record
            // in the list has that ID (case-insensitive).
            if (!string.IsNullOrWhiteSpace(doc.Id) && !SeenDocumentIds.Contains(doc.Id)
                && !_state!.Documents.Any(d => string.Equals(d.Id, doc.Id, StringComparison.OrdinalIgnoreCase)))
            {
                _state!.Documents.Add(doc);
                SeenDocumentIds.Add(doc.Id);
            }
        }
    }

    /// <summary>
    /// Grows for the life of the process; Reload does not clear it.
    /// </summary>
    private static readonly HashSet<string> SeenDocumentIds = new(StringComparer.OrdinalIgnoreCase);

    private static void RememberDocuments(IEnumerable<ImportedDocument> documents)
    {
        foreach (var doc in documents)
            if (!string.IsNullOrWhiteSpace(doc.Id))
                SeenDocumentIds.Add(doc.Id);
    }

    public static void Save()
    {
        if (_state == null) return;
        // Merges before writing, so entries another writer added on disk since Load are kept in
        // the written file.
        AbsorbOthers();
        RememberDocuments(_state.Documents);
        JsonStore.Save(CatalogPath, _state);
    }

    public static string DestinationPath(string folder, string fileName)
    {
        Load();
        var dir = FolderDirectory(folder);
        var name = ModernizeFileName(Path.GetFileName(fileName));
        // Example: folder "A/B" and "ProofLink-x.pdf" map to Root\A\B\DataEngineer-x.pdf.
        return Path.GetFullPath(Path.Combine(dir, name));
    }

    /// <summary>True when importing would overwrite a different existing file (same name, different source).</summary>
    public static bool WouldOverwrite(string sourcePath, string folder)
    {
        if (string.IsNullOrWhiteSpace(sourcePath)) return false;
        try
        {
            var dest = DestinationPath(folder, sourcePath);
            // A source that already sits at its own destination is not counted as an overwrite.
            if (string.Equals(Path.GetFullPath(sourcePath), dest, StringComparison.OrdinalIgnoreCase))
                return false;
            return File.Exists(dest);
        }
        catch { return false; }
    }

    public static ImportedDocument Import(string sourcePath, string folder = "Genel", bool overwrite = false)
    {
        Load();
        // An import onto an unreachable share fails early with an IOException instead of trying to
        // copy.
        if ((Root ?? "").StartsWith(@"\\", StringComparison.Ordinal) && !SharedWork.ReachableCached(Root))
            throw new IOException(UiLang.T(
                "Ortak klasör açılmadı. Dosya oraya kopyalanamadı.",
                "The shared folder did not open. The file was not copied there."));
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException(UiLang.T("Dosya bulunamadı.", "File was not found."), sourcePath);

        var cleanFolder = string.IsNullOrWhiteSpace(folder) ? UiText.GeneralFolder : folder.Trim();
        var dir = FolderDirectory(cleanFolder);
        Directory.CreateDirectory(dir);

        var sourceFull = Path.GetFullPath(sourcePath);
        var destFull = Path.GetFullPath(Path.Combine(dir, ModernizeFileName(Path.GetFileName(sourcePath))));
        // The copy is skipped only when the source already sits under the root at exactly the
        // destination path. Otherwise an existing destination throws unless overwrite is set, and
        // Copy replaces it when it is set.
        if (!IsUnderRoot(sourceFull) || !string.Equals(sourceFull, destFull, StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(destFull) && !overwrite)
                throw new IOException(UiLang.T("Aynı isimde dosya zaten var.", "A file with the same name already exists."));
            Copy(sourceFull, destFull);
        }

        // Importing a tracked file again returns its existing record, moved to the new folder if
        // needed, so no duplicate entry is made.
        var existing = FindByPath(destFull);
        if (existing != null)
        {
            if (!string.Equals(existing.Folder, cleanFolder, StringComparison.OrdinalIgnoreCase))
            {
                existing.Folder = cleanFolder;
                Save();
            }
            return existing;
        }

        var doc = new ImportedDocument
        {
            FileName = Path.GetFileName(destFull),
            FullPath = destFull,
            Folder = cleanFolder,
            PageCount = 1,
            IsSearchable = DocumentFormats.IsSearchable(destFull)
        };
        _state!.Documents.Add(doc);
        Save();
        return doc;
    }

    /// <summary>Adopt a workbook document record into the library (its file must exist on disk).</summary>
    public static void Adopt(ImportedDocument doc, bool save = true)
    {
        Load();
        // A record whose file does not exist on disk is ignored without error.
        if (string.IsNullOrWhiteSpace(doc.FullPath) || !File.Exists(doc.FullPath)) return;

        // Lookup tries the stored path first, then its full form.
        var existing = FindByPath(doc.FullPath) ?? FindByPath(Path.GetFullPath(doc.FullPath));
        if (existing != null)
        {
            // The existing record takes the incoming ID. A blank folder or a page count of zero or
            // less leaves its values unchanged.
            KeepId(existing, doc.Id);
            if (!string.IsNullOrWhiteSpace(doc.Folder)) existing.Folder = doc.Folder;
            if (doc.PageCount > 0) existing.PageCount = doc.PageCount;
            if (save) Save();
            return;
        }

        var folder = string.IsNullOrWhiteSpace(doc.Folder) ? UiText.GeneralFolder : doc.Folder;
        if (!IsUnderRoot(doc.FullPath))
        {
            // Dışarıdan kopyala; gelen Id korunsun ki çalışma kitabındaki DocumentId referansları kopmasın.
            try
            {
                // Import saves on its own, whatever the save flag says.
                KeepId(FindByPath(Import(doc.FullPath, folder, overwrite: false).FullPath), doc.Id);
                return;
            }
            catch (IOException)
            {
                // An IOException comes from a name clash or an unreachable share. If a file
                // already sits at the destination but is not cataloged, a record is added with the
                // incoming ID, or a new GUID when that is blank. If it is cataloged, that record
                // takes the incoming ID. Other exceptions drop the document silently.
                var existingPath = DestinationPath(folder, doc.FullPath);
                if (File.Exists(existingPath) && FindByPath(existingPath) == null)
                {
                    _state!.Documents.Add(new ImportedDocument
                    {
                        Id = string.IsNullOrWhiteSpace(doc.Id) ? Guid.NewGuid().ToString("N") : doc.Id,
                        FileName = Path.GetFileName(existingPath),
                        FullPath = existingPath,
                        Folder = folder,
                        PageCount = doc.PageCount > 0 ? doc.PageCount : 1,
                        IsSearchable = DocumentFormats.IsSearchable(existingPath)
                    });
                    if (save) Save();
                }
                else
                {
                    KeepId(FindByPath(existingPath), doc.Id);
                }
                return;
            }
            catch
            {
                return;
            }
        }

        // A file already under the root is adopted as is: the passed object itself is added after
        // its path, name and folder are normalized.
        doc.FullPath = Path.GetFullPath(doc.FullPath);
        doc.FileName = Path.GetFileName(doc.FullPath);
        doc.Folder = folder;
        _state!.Documents.Add(doc);
        if (save) Save();
    }

    public static void Remove(string documentId)
    {
        Load();
        // The file is deleted only when it exists under the root; the record is removed either
        // way.
        var doc = _state!.Documents.FirstOrDefault(d => d.Id == documentId);
        if (doc != null)
            TryDeleteLibraryFile(doc.FullPath);
        // Removes every record carrying this ID, not only the first.
        _state.Documents.RemoveAll(d => d.Id == documentId);
        Save();
    }

    private static void TryDeleteLibraryFile(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !IsUnderRoot(path)) return;
            File.Delete(path);
        }
        catch { }
    }

    /// <summary>Rebuild library from folder (if files were renamed/moved manually).</summary>
    public static void Rescan()
    {
        Load();
        // ScanDisk adds untracked files, DropMissing re-homes or removes records, and
        // ModernizeFileNames renames legacy files on disk; only then is the catalog saved.
        ScanDisk();
        DropMissing();
        ModernizeFileNames();
        Save();
    }

    /// <summary>Bind workbook snip/doc references + adopt workbook-only docs into library.</summary>
    public static void Bind(WorkbookState state, bool copyOutside = true)
    {
        Load();
        DropMissing();
        // Copied first because state.Documents is replaced by the library list below, and
        // RemapSnips still needs the workbook's original entries.
        var previous = state.Documents.ToList();
        foreach (var doc in previous)
        {
            // Dışarıdan kopyalama kapalıyken kök klasör dışındaki belgelere dokunma
            if (!copyOutside && !IsUnderRoot(doc.FullPath ?? "")) continue;
            Adopt(doc, save: false);
        }
        RemapSnips(state, previous);
        // From here the workbook shares the live library list.
        state.Documents = Documents;
        Save();
    }

    private static void KeepId(ImportedDocument? target, string id)
    {
        // A blank ID never overwrites an existing one.
        if (target == null || string.IsNullOrWhiteSpace(id)) return;
        target.Id = id;
    }

    private static void RemapSnips(WorkbookState state, List<ImportedDocument> previous)
    {
        foreach (var snip in state.Snips)
        {
            // Snips that already point at a library ID are left alone. Others are matched by their
            // old document's full path, then by file name alone, where the first name match wins;
            // unmatched snips keep their ID.
            if (Documents.Any(d => d.Id == snip.DocumentId)) continue;
            var old = previous.FirstOrDefault(d => d.Id == snip.DocumentId);
            ImportedDocument? match = null;
            if (old != null && !string.IsNullOrWhiteSpace(old.FullPath))
            {
                match = FindByPath(old.FullPath);
                match ??= Documents.FirstOrDefault(d =>
                    string.Equals(Path.GetFileName(d.FullPath), Path.GetFileName(old.FullPath), StringComparison.OrdinalIgnoreCase));
            }
            if (match != null) snip.DocumentId = match.Id;
        }
    }

    private static readonly string[] Extensions = DocumentFormats.All;

    private static void ScanDisk()
    {
        if (!Directory.Exists(Root)) return;
        foreach (var file in Directory.EnumerateFiles(Root, "*.*", SearchOption.AllDirectories))
        {
            // Both separator forms are checked so files inside any "_calisma" subfolder are
            // skipped.
            if (file.Contains($"{Path.DirectorySeparatorChar}{SharedWorkFolder}{Path.DirectorySeparatorChar}",
                    StringComparison.OrdinalIgnoreCase)) continue;
            if (file.Contains($"{Path.AltDirectorySeparatorChar}{SharedWorkFolder}{Path.AltDirectorySeparatorChar}",
                    StringComparison.OrdinalIgnoreCase)) continue;
            if (!Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
            if (DocumentFormats.IsOcrSidecar(file)) continue;
            var full = Path.GetFullPath(file);
            if (FindByPath(full) != null) continue;
            var rel = Path.GetRelativePath(Root, Path.GetDirectoryName(full)!);
            // The folder is the directory relative to the root, e.g. Root\A\B\x.pdf gives "A\B";
            // files directly in the root go to GeneralFolder.
            var folder = rel == "." || rel == "" ? UiText.GeneralFolder : rel;
            _state!.Documents.Add(new ImportedDocument
            {
                FileName = Path.GetFileName(full),
                FullPath = full,
                Folder = folder,
                PageCount = 1,
                IsSearchable = DocumentFormats.IsSearchable(full)
            });
        }
    }

    private static void DropMissing()
    {
        // A record outside the root is re-pointed to root\Folder\FileName, or to root\FileName,
        // when that file exists. On a share root it is re-pointed to root\Folder\FileName without
        // checking the disk.
        var root = Root ?? "";
        foreach (var doc in _state!.Documents)
        {
            if (!string.IsNullOrWhiteSpace(doc.FullPath) && IsUnderRoot(doc.FullPath)) continue;
            var fn = string.IsNullOrWhiteSpace(doc.FileName) ? Path.GetFileName(doc.FullPath ?? "") : doc.FileName;
            if (string.IsNullOrWhiteSpace(fn)) continue;
            var candidate = Path.Combine(root, fn);
            var inFolder = string.IsNullOrWhiteSpace(doc.Folder)
                ? candidate
                : Path.Combine(root, doc.Folder, fn);
            if (root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(inFolder))
                    doc.FullPath = inFolder;
                else if (!string.IsNullOrWhiteSpace(candidate))
                    doc.FullPath = candidate;
                continue;
            }
            if (File.Exists(inFolder)) doc.FullPath = Path.GetFullPath(inFolder);
            else if (File.Exists(candidate)) doc.FullPath = Path.GetFullPath(candidate);
        }
        // Removes records with a blank path, OCR sidecars, and local paths that are outside the
        // root and do not exist. Records under the root or on a share are kept even if their file
        // is gone.
        _state!.Documents.RemoveAll(d =>
            string.IsNullOrWhiteSpace(d.FullPath)
            || DocumentFormats.IsOcrSidecar(d.FullPath)
            || (!d.FullPath.StartsWith(@"\\", StringComparison.Ordinal)
                && !IsUnderRoot(d.FullPath)
                && !File.Exists(d.FullPath)));
    }

    private static void ModernizeFileNames()
    {
        if (_state == null) return;
        foreach (var doc in _state.Documents)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(doc.FullPath) || !File.Exists(doc.FullPath))
                    continue;
                var oldName = Path.GetFileName(doc.FullPath);
                var newName = ModernizeFileName(oldName);
                if (string.Equals(oldName, newName, StringComparison.Ordinal))
                {
                    doc.FileName = oldName;
                    continue;
                }
                var dest = Path.Combine(Path.GetDirectoryName(doc.FullPath)!, newName);
                // When a file with the new name already exists, the record is pointed at it and
                // nothing is moved. Errors skip only that one document.
                if (!File.Exists(dest))
                    File.Move(doc.FullPath, dest);
                if (File.Exists(dest))
                {
                    doc.FullPath = Path.GetFullPath(dest);
                    doc.FileName = newName;
                }
            }
            catch { }
        }
    }

    private static string ModernizeFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return fileName;
        // The replacement ignores case: "auditscan_1.pdf" becomes "DataEngineer_1.pdf".
        return fileName
            .Replace("ProofLink", "DataEngineer", StringComparison.OrdinalIgnoreCase)
            .Replace("AuditScan", "DataEngineer", StringComparison.OrdinalIgnoreCase);
    }

    private static ImportedDocument? FindByPath(string fullPath)
    {
        return _state?.Documents.FirstOrDefault(d =>
        {
            // Compares each record's resolved path with fullPath ignoring case, so callers must
            // pass a full path; records whose path cannot be resolved never match.
            try { return string.Equals(Path.GetFullPath(d.FullPath), fullPath, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        });
    }

    private static bool IsUnderRoot(string path)
    {
        try
        {
            // The trailing separator stops a sibling such as "...\Faturalar2" from matching the
            // root "...\Faturalar"; the root itself does not count as under the root.
            var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static string FolderDirectory(string folder)
    {
        // Klasör adı "/" veya "\" ile alt klasörlere ayrılır; her parça güvenli bir ada çevrilip
        // kök klasörün altına sırayla eklenir.
        var segments = folder.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => SafeSegment(p.Trim()))
            .Where(p => p.Length > 0)
            .ToArray();
        // A folder with no usable segments, such as "/", maps to GeneralFolder.
        if (segments.Length == 0)
            return Path.Combine(Root, UiText.GeneralFolder);
        return Path.Combine(new[] { Root }.Concat(segments).ToArray());
    }

    private static string SafeSegment(string name)
    {
        // Invalid file-name characters become '_'. Trimming dots and spaces turns ".." into an
        // empty name, which then maps to GeneralFolder.
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
        return string.IsNullOrWhiteSpace(safe) ? UiText.GeneralFolder : safe;
    }

    private static void Copy(string source, string dest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // The source is opened with FileShare.ReadWrite so a file open elsewhere can still be
        // read. FileMode.Create truncates an existing destination, which overwrite imports rely
        // on.
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
    }
}
