/*
 * Caches a document's extracted profile as a JSON file. The file name is derived from the
 * document's path, size, last-write time and a schema string, so a changed or moved file, or a new
 * schema string, misses the cache. TryLoad and TrySave swallow every exception and treat a failure
 * as a miss or a skipped save. IsCompleteForMatch decides whether a profile covers enough pages to
 * be used for matching.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DataEngineer.Core;

/// <summary>Aynı dosya için tam PDF okumayı tekrarlamaz (dosya yolu + boyut + tarih).</summary>
public static class InvoiceProfileCache
{
    /// <summary>Önbellek şeması / tarama sürümü — eşleme değişince artırın.</summary>
    private const string CacheSchemaVersion = "fullscan-all-pages-v271";

    private static string Dir => Path.Combine(AppPaths.Root, "profile-cache");

    public static DocumentProfile? TryLoad(ImportedDocument doc)
    {
        try
        {
            var key = CachePath(doc);
            if (key == null || !File.Exists(key))
                return null;
            return JsonStore.Deserialize<DocumentProfile>(File.ReadAllText(key));
        }
        catch
        {
            return null;
        }
    }

    public static void TrySave(ImportedDocument doc, DocumentProfile profile)
    {
        try
        {
            // Weak results are not cached: a profile with no OCR, fewer than 8 tokens and a blank
            // amount is skipped, for example one with 5 tokens.
            if (!profile.UsedOcr && profile.Tokens.Count < 8 && string.IsNullOrWhiteSpace(profile.Amount))
                return;

            var key = CachePath(doc);
            if (key == null)
                return;
            Directory.CreateDirectory(Dir);
            JsonStore.Save(key, profile);
        }
        catch
        {
            // önbellek isteğe bağlı
        }
    }

    public static bool IsCompleteForMatch(DocumentProfile profile, int pageCount)
    {
        if (profile.Tokens == null || profile.Tokens.Count == 0)
            return false;
        // A document under 4 pages counts as complete as soon as it has any token.
        if (pageCount < 4)
            return true;

        // Tokens with page 0 or below count as page 1, and at least half the pages must have a
        // token: 10 pages need tokens on 5 distinct pages, and 7 pages need 4.
        var pagesDone = profile.Tokens.Select(t => t.Page <= 0 ? 1 : t.Page).Distinct().Count();
        return pagesDone * 2 >= pageCount;
    }

    private static string? CachePath(ImportedDocument doc)
    {
        if (string.IsNullOrWhiteSpace(doc.FullPath) || !File.Exists(doc.FullPath))
            return null;
        var fi = new FileInfo(doc.FullPath);
        if (fi.Length <= 0)
            return null;

        // Changing CacheSchemaVersion changes every key, so older cache files are ignored rather
        // than deleted.
        var keyRaw = $"{CacheSchemaVersion}|{doc.FullPath}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(keyRaw));
        // The file name is the first 40 hex characters (160 bits) of the SHA-256 digest.
        var name = Convert.ToHexString(bytes)[..40];
        return Path.Combine(Dir, name + ".json");
    }
}
