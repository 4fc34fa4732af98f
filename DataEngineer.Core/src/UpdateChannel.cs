/*
 * Reports the installed version and chooses the update site address, and UpdateInfo carries the
 * result of a version check. SiteUrl tries a site.url file under AppPaths.Root, then one beside
 * the application, then the DE_SITE_URL variable, then the bundled address. It normalizes each
 * candidate and skips empty or loopback ones. Nothing is cached, so every read of SiteUrl,
 * Configured or IsLocalDev reads those sources again.
 */
using System.IO;

namespace DataEngineer.Core;

public static class UpdateChannel
{
    /// <summary>Kurulu sürüm numarası (güncelleme kanalı için).</summary>
    public static string CurrentVersion
    {
        get
        {
            var v = typeof(Product).Assembly.GetName().Version;
            if (v is null) return "1.0.0";
            var build = v.Build < 0 ? 0 : v.Build;
            return $"{v.Major}.{v.Minor}.{build}";
        }
    }

    /// <summary>Güncelleme sitesinin ana adresi. Yerel (localhost) veya boş adresler atlanır; sonunda paketli adrese düşülür.</summary>
    public static string SiteUrl
    {
        get
        {
            var fromFile = ReadUrlFile(Path.Combine(AppPaths.Root, "site.url"));
            if (Usable(fromFile))
                return fromFile;

            var fromApp = ReadUrlFile(Path.Combine(AppContext.BaseDirectory, "site.url"));
            if (Usable(fromApp))
                return fromApp;

            var fromEnv = Normalize(Environment.GetEnvironmentVariable("DE_SITE_URL"));
            if (Usable(fromEnv))
                return fromEnv;

            var bundled = Normalize("https://www.updates.example");
            if (Usable(bundled))
                return bundled;
            // Reached only when the bundled address was rejected; it is returned even if loopback,
            // or as "" if empty.
            return Normalize("https://www.updates.example") ?? "";
        }
    }

    public static bool Configured => !string.IsNullOrWhiteSpace(SiteUrl);

    /// <summary>
    /// True only through that final fallback, since every earlier source rejects loopback
    /// addresses.
    /// </summary>
    public static bool IsLocalDev => IsLoopback(SiteUrl);

    public static bool IsLoopback(string url)
    {
        var t = Normalize(url);
        if (t is null)
            return false;
        try
        {
            var host = new Uri(t).Host;
            return host == "localhost" || host == "127.0.0.1" || host == "::1";
        }
        catch
        {
            // Text that Uri cannot parse falls back to a case-insensitive substring test.
            return t.Contains("localhost", StringComparison.OrdinalIgnoreCase);
        }
    }

    static string? ReadUrlFile(string path)
    {
        // The whole file is read and trimmed, so it should hold only the address. A missing or
        // unreadable file yields null.
        try { return File.Exists(path) ? Normalize(File.ReadAllText(path)) : null; } catch { return null; }
    }

    static bool Usable(string? url) => !string.IsNullOrWhiteSpace(url) && !IsLoopback(url!);

    static string? Normalize(string? url)
    {
        var t = (url ?? "").Trim().TrimEnd('/');
        return string.IsNullOrWhiteSpace(t) ? null : t;
    }
}

public sealed class UpdateInfo
{
    public bool HasUpdate { get; init; }
    /// <summary>
    /// Has no default, so it stays null unless set, while the other strings default to "".
    /// </summary>
    public string Error { get; init; }
    public string LocalVersion { get; init; } = "";
    public string RemoteVersion { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    public string AddinUrl { get; init; } = "";
}
