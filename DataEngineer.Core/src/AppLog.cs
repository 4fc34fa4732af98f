/*
 * Writes log lines to a rotating local file and queues them for batched upload to the license
 * server. Write cleans the message by flattening newlines, stripping secret-like values and full
 * drive paths, and capping it at 300 characters, then appends it to app.log; remote entries are
 * also enqueued. DocAi only enqueues request/response traces and never writes them to the file.
 * One Gate lock guards both the queue and the file. A timer created on the first enqueue calls
 * Flush every 1.5 seconds, and each call posts up to 20 items as JSON.
 */
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace DataEngineer.Core;

public static class AppLog
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly object Gate = new();
    private static readonly Queue<Item> Pending = new();
    private const int MaxQueue = 100;
    private const int Batch = 20;
    private static int _flushing;
    private static Timer? _timer;
    /// <summary>
    /// Replacement keeps only group 1, the keyword, dropping the separator, any scheme word and the
    /// value: "Authorization: Bearer abc123" becomes "Authorization".
    /// </summary>
    private static readonly Regex Secret = new(@"(?i)\b(api[_-]?key|token|password|secret|authorization|ocp-apim-subscription-key)\b\s*[:=]\s*(?:(?:bearer|basic|digest|negotiate|ntlm|sharedkey|sharedaccesssignature|token|apikey)\s+)?\S+", RegexOptions.Compiled);
    /// <summary>
    /// Matches drive-letter paths such as C:\Users\x\a.pdf; Clean swaps each match for its last
    /// segment, here a.pdf.
    /// </summary>
    private static readonly Regex FullPath = new(@"[A-Za-z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*[^\\/:*?""<>|\r\n]+", RegexOptions.Compiled);
    /// <summary>
    /// Fields after Message default to empty or zero, so entries from Write carry only level,
    /// source and message.
    /// </summary>
    private readonly record struct Item(string Level, string Source, string Message, string Model = "", string FileName = "", string Method = "", string Url = "", int Status = 0, string Request = "", string Response = "");

    public static void Info(string source, string message) => Write(source, "info", message, true);
    public static void Error(string source, string message) => Write(source, "error", message, true);
    public static void Local(string source, string message) => Write(source, "info", message, false);

    // Document Intelligence istek/yanıt izi. Dosyanın yalnız adı gönderilir; URL, istek ve yanıt
    // metnindeki anahtar değerleri silinir.
    public static void DocAi(string level, string model, string fileName, string method, string url, int status, string request, string response)
    {
        try
        {
            // Any level other than "error" (case-insensitive), including null, is recorded as
            // info.
            var normalized = string.Equals(level, "error", StringComparison.OrdinalIgnoreCase) ? "error" : "info";
            lock (Gate)
            {
                while (Pending.Count >= MaxQueue) Pending.Dequeue();
                // The summary message is method plus status, e.g. "POST 200"; each field is
                // redacted first and then cut to its own length limit.
                Pending.Enqueue(new Item(normalized, "docai", method + " " + status,
                    Cap(model, 40), Cap(Path.GetFileName(fileName), 120), Cap(method, 8), Cap(Redact(url), 400), status,
                    Cap(Redact(request), 2000), Cap(Redact(response), 16000)));
                // Created once, lazily under the lock; first tick after 1.5 s, then every 1.5 s
                // for the process lifetime.
                _timer ??= new Timer(_ => Flush(), null, 1500, 1500);
            }
        }
        catch { }
    }

    public static void Write(string source, string level, string message, bool remote)
    {
        try
        {
            var text = Clean(message);
            // A message that is empty after cleaning is dropped entirely, both locally and
            // remotely.
            if (text.Length == 0) return;
            var sourceName = CleanSource(source);
            var normalized = string.Equals(level, "error", StringComparison.OrdinalIgnoreCase) ? "error" : "info";
            Append(normalized, sourceName, text);
            // Local-only entries end here after the file write.
            if (!remote) return;
            lock (Gate)
            {
                while (Pending.Count >= MaxQueue) Pending.Dequeue();
                Pending.Enqueue(new Item(normalized, sourceName, text));
                _timer ??= new Timer(_ => Flush(), null, 1500, 1500);
            }
        }
        catch { } // Günlük başlatmayı/motoru asla düşürmez.
    }

    private static void Append(string level, string source, string message)
    {
        try
        {
            AppPaths.EnsureCreated();
            var path = Path.Combine(AppPaths.LogsRoot, "app.log");
            // Shares Gate with the queue, so file appends and enqueues from different threads run
            // one at a time.
            lock (Gate)
            {
                var info = new FileInfo(path);
                // Above about 1 MB the current file becomes app.log.1, replacing the previous one,
                // so at most two log files exist.
                if (info.Exists && info.Length > 1_000_000)
                {
                    var old = path + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + source + " " + message + Environment.NewLine);
            }
        }
        catch { }
    }

    private static void Flush()
    {
        // Overlapping timer ticks return at once while a flush is running; finally always clears
        // the flag.
        if (Interlocked.Exchange(ref _flushing, 1) == 1) return;
        try
        {
            List<Item> batch;
            lock (Gate)
            {
                if (Pending.Count == 0) return;
                batch = new List<Item>(Math.Min(Batch, Pending.Count));
                while (batch.Count < Batch && Pending.Count > 0) batch.Add(Pending.Dequeue());
            }
            var s = SettingsService.Current;
            var site = UpdateChannel.SiteUrl;
            // Without a site URL, or with neither token nor key, the batch already taken from the
            // queue is discarded, not put back.
            if (string.IsNullOrWhiteSpace(site) || (string.IsNullOrWhiteSpace(s.LicenseToken) && string.IsNullOrWhiteSpace(s.LicenseKey))) return;
            using var content = new StringContent(JsonSerializer.Serialize(new
            {
                key = s.LicenseKey,
                deviceId = s.LicenseDeviceId,
                token = s.LicenseToken,
                logs = batch.Select(x => new { level = x.Level, source = x.Source, message = x.Message, model = x.Model, fileName = x.FileName, method = x.Method, url = x.Url, status = x.Status, request = x.Request, response = x.Response })
            }), Encoding.UTF8, "application/json");
            // Blocks the timer thread until the post ends; the response status is not read, so a
            // rejected post also loses its batch.
            using var res = Http.PostAsync(site.TrimEnd('/') + "/api/license/logs", content).GetAwaiter().GetResult();
        }
        catch { }
        finally { Interlocked.Exchange(ref _flushing, 0); }
    }

    private static string Clean(string message)
    {
        // Null becomes empty; CR and LF become spaces so each entry stays on one file line.
        var c = (message ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (c.Length == 0) return "";
        // Anahtar ve dosya yolunun müşteri bilgisayarından çıkmaması en önemli güvenlik kuralı.
        c = Secret.Replace(c, "$1");
        c = FullPath.Replace(c, match => Path.GetFileName(match.Value));
        // The 300-character cap applies after redaction, so removed values don't count toward it.
        return c.Length > 300 ? c[..300] : c;
    }

    private static string CleanSource(string source)
    {
        // Kaynak adı yalnız harf, rakam, '-' ve '_' içerir; müşteri metniyle kategori şişmesin.
        var c = new string((source ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());
        // Example: "doc ai!" becomes "docai"; an empty result falls back to "addin", and longer
        // names are cut to 24 characters.
        return c.Length == 0 ? "addin" : (c.Length > 24 ? c[..24] : c);
    }

    /// <summary>
    /// Unlike Clean, keeps newlines and full paths and does not truncate; it only removes secret
    /// values and NUL characters.
    /// </summary>
    private static string Redact(string value) => Secret.Replace(value ?? "", "$1").Replace("\0", "");
    private static string Cap(string value, int max)
        { var v = value ?? ""; return v.Length > max ? v[..max] : v; }
}
