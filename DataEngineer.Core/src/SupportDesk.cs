/*
 * Opens, answers, deletes and lists support tickets through JSON calls to one server, identifying
 * the sender by an email built from the Windows user name and licence company plus the licence key
 * from settings. Post and DeleteAsync return null on success or an error message. Read state is a
 * map from ticket id to UTC ticks of the latest desk activity seen, loaded once into memory and
 * written back to a local file after MarkRead and a successful delete; IsUnread compares that mark
 * with ActivityUtc.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DataEngineer.Core;

/// <summary>
/// Talks to the existing /api/support endpoints only. Tickets are read back by the
/// licence key plus sender email the server already records, so the desk is picked
/// up wherever the same person opens it.
/// </summary>
public static class SupportDesk
{
    /// <summary>
    /// One client shared by every call; a request running past 25 seconds throws out of the calling
    /// method instead of producing an error text.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Case-insensitive so camelCase JSON names bind to these PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Opens a ticket and returns null on success, or a message explaining why not.
    /// </summary>
    public static Task<string?> OpenAsync(string content)
    {
        var (name, email) = Identity();
        var body = new
        {
            name,
            email,
            company = Company(),
            subject = "Data Engineer",
            content,
            licenseKey = Key()
        };
        return Post($"{Base()}/api/support", body);
    }

    public static Task<string?> ReplyAsync(string id, string content)
    {
        var (name, email) = Identity();
        var body = new { name, email, content, licenseKey = Key() };
        return Post($"{Base()}/api/support/{Uri.EscapeDataString(id)}/reply", body);
    }

    public static async Task<string?> DeleteAsync(string id)
    {
        var (_, email) = Identity();
        var url = $"{Base()}/api/support/{Uri.EscapeDataString(id)}?email={Uri.EscapeDataString(email)}&licenseKey={Uri.EscapeDataString(Key())}";
        using var response = await Http.DeleteAsync(url).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            // The read mark of a deleted ticket is dropped so the stored map does not keep growing
            // with gone ids.
            Seen().Remove(id);
            SaveSeen();
            return null;
        }
        return ErrorText(text, response.StatusCode);
    }

    public static bool IsUnread(SupportThread thread)
    {
        // A fresh ticket nobody has commented on is not "unread"; only desk
        // replies count, and only if they arrived after the person last looked.
        if (!thread.Notes.Exists(n => n.FromDesk)) return false;
        // A ticket with desk replies that was never opened here counts as unread.
        if (!Seen().TryGetValue(thread.Id, out var seenUtc)) return true;
        return ActivityUtc(thread) > seenUtc;
    }

    public static void MarkRead(SupportThread thread)
    {
        // Stores the same value IsUnread compares against, so only a later desk reply or a newer
        // UpdatedAt makes the ticket unread again.
        Seen()[thread.Id] = ActivityUtc(thread);
        SaveSeen();
    }

    public static async Task<IReadOnlyList<SupportThread>> LoadAsync()
    {
        var (_, email) = Identity();
        var key = Key();
        if (email.Length == 0 || key.Length == 0) return Array.Empty<SupportThread>();

        var url = $"{Base()}/api/support/mine?email={Uri.EscapeDataString(email)}&licenseKey={Uri.EscapeDataString(key)}";
        using var response = await Http.GetAsync(url).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // A failed status gives an empty list, the same result as having no tickets.
        if (!response.IsSuccessStatusCode) return Array.Empty<SupportThread>();

        var dto = JsonSerializer.Deserialize<MineDto>(text, Json);
        if (dto?.Tickets is null) return Array.Empty<SupportThread>();

        // A missing UpdatedAt falls back to CreatedAt, replies authored by "admin" in any case
        // become desk notes, and tickets without an id are dropped.
        return dto.Tickets.Select(t => new SupportThread
        {
            Id = t.Id ?? "",
            Name = t.Name ?? "",
            Email = t.Email ?? "",
            Company = t.Company ?? "",
            Content = t.Message ?? "",
            Status = t.Status ?? "open",
            CreatedAt = t.CreatedAt,
            UpdatedAt = t.UpdatedAt == default ? t.CreatedAt : t.UpdatedAt,
            Notes = (t.Replies ?? new()).Select(r => new SupportNote
            {
                Author = r.Author ?? "",
                Body = r.Body ?? "",
                CreatedAt = r.CreatedAt,
                FromDesk = string.Equals(r.Author, "admin", StringComparison.OrdinalIgnoreCase)
            }).ToList()
        }).Where(t => t.Id.Length > 0).ToList();
    }

    private static async Task<string?> Post(string url, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // Replaces the header StringContent sets, leaving plain application/json without a charset
        // parameter.
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return response.IsSuccessStatusCode ? null : ErrorText(text, response.StatusCode);
    }

    /// <summary>
    /// Prefers the server's own error field; a body that is not JSON or lacks it yields a localized
    /// message carrying the numeric status, such as 500.
    /// </summary>
    private static string ErrorText(string text, System.Net.HttpStatusCode status)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<ErrDto>(text, Json);
            if (!string.IsNullOrWhiteSpace(dto?.Error)) return dto.Error;
        }
        catch
        {
        }
        return UiLang.T($"Destek kaydı gönderilemedi ({(int)status}).", $"The support note could not be sent ({(int)status}).");
    }

    // Remembered on this computer so an unread ticket is never mistaken for a read one.
    private static string SeenPath => Path.Combine(AppPaths.Root, "support-read.json");

    /// <summary>
    /// A missing or unreadable file gives an empty map, so every ticket with desk replies shows as
    /// unread.
    /// </summary>
    private static Dictionary<string, long> LoadSeen()
    {
        try
        {
            if (!File.Exists(SeenPath)) return new();
            return JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(SeenPath)) ?? new();
        }
        catch
        {
            return new();
        }
    }

    private static void SaveSeen()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(SeenPath, JsonSerializer.Serialize(SeenMarks));
        }
        catch
        {
        }
    }

    // Cached in memory so counting unread tickets never touches the disk.
    private static readonly Dictionary<string, long> SeenMarks = LoadSeen();

    private static Dictionary<string, long> Seen() => SeenMarks;

    // Kind-aware, so a time parsed with DateTimeKind.Local compares against a
    // DateTimeKind.Utc one correctly.
    private static long ActivityUtc(SupportThread thread)
    {
        // Starts from the ticket's UpdatedAt and lets only desk notes push it later. Example:
        // updated 10:00 with a desk note at 11:00 gives 11:00; the person's own notes are ignored.
        var latest = AsUtc(thread.UpdatedAt);
        foreach (var note in thread.Notes)
        {
            if (!note.FromDesk) continue;
            var at = AsUtc(note.CreatedAt);
            if (at > latest) latest = at;
        }
        return latest.Ticks;
    }

    /// <summary>
    /// Local times are converted; Utc and Unspecified values are relabeled as UTC without shifting.
    /// </summary>
    private static DateTime AsUtc(DateTime value) =>
        value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    private static (string name, string email) Identity()
    {
        var name = string.IsNullOrWhiteSpace(Environment.UserName) ? "Kullanıcı" : Environment.UserName.Trim();
        var company = Company();
        var email = $"{Slug(name, "kullanici")}@{Slug(company, "firma")}.excel";
        return (name, email);
    }

    /// <summary>
    /// Keeps letters and digits only, lowercased invariantly; when nothing remains the fallback
    /// word is used.
    /// </summary>
    private static string Slug(string value, string fallback)
    {
        var s = new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return s.Length > 0 ? s : fallback;
    }

    private static string Base() => "https://www.vendor.example".TrimEnd('/');
    private static string Key() => (SettingsService.Current.LicenseKey ?? "").Trim();
    private static string Company() => (SettingsService.Current.LicenseCompany ?? "").Trim();

    private sealed class MineDto
    {
        public List<TicketDto>? Tickets { get; set; }
    }

    private sealed class TicketDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? Company { get; set; }
        public string? Message { get; set; }
        public string? Status { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public List<ReplyDto>? Replies { get; set; }
    }

    private sealed class ReplyDto
    {
        public string? Author { get; set; }
        public string? Body { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    private sealed class ErrDto
    {
        public string? Error { get; set; }
    }
}
