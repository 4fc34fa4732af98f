using System.Globalization;

namespace DataEngineer.Core;

/// <summary>Bir mail listesi (kampanya): Excel’deki alıcılar, şablon ve isteğe bağlı günlük gönderim saati.</summary>
public sealed class MailSettings
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string ExcelPath { get; set; } = "";
    public string SheetName { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>Daily send time as "HH:mm"; loose input is read through NormalizeTime.</summary>
    public string Time { get; set; } = "";
    public bool Scheduled { get; set; }
    /// <summary>Recipients come from the workbook active in Excel instead of ExcelPath.</summary>
    public bool UsesActiveWorkbook { get; set; }
    public DateTime? LastSent { get; set; }

    /// <summary>Null when the campaign should be sent now, else the reason it waits.</summary>
    public string? WhyNotDue(DateTime now)
    {
        if (!Scheduled) return UiLang.T("zamanlama kapalı", "not scheduled");
        var time = NormalizeTime(Time);
        if (time.Length == 0) return UiLang.T("saat geçersiz: ", "invalid time: ") + Time;
        var at = now.Date + TimeSpan.ParseExact(time, @"hh\:mm", CultureInfo.InvariantCulture);
        if (now < at) return UiLang.T("saat henüz gelmedi (", "time not reached yet (") + time + ")";
        // The schedule repeats daily: once sent at or after today's time, it waits for tomorrow.
        if (LastSent is { } sent && sent >= at) return UiLang.T("bugün gönderildi (", "already sent today (") + sent.ToString("HH:mm") + ")";
        return null;
    }

    public bool DueNow(DateTime now) => WhyNotDue(now) == null;

    public void MarkSent(DateTime when)
    {
        LastSent = when;
        Save();
    }

    /// <summary>Adds or replaces this campaign (by Id) in the store file.</summary>
    public void Save() => MailStore.Save(this);

    /// <summary>
    /// The path itself when the file exists; else a file of the same name found next to it (other
    /// Excel extension) or in Desktop / Documents / Downloads; null when nothing is found.
    /// </summary>
    public static string? FindReadableExcel(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            if (File.Exists(path)) return path;
            var stem = Path.GetFileNameWithoutExtension(path);
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var dirs = new[]
            {
                Path.GetDirectoryName(path),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Downloads"),
            };
            foreach (var dir in dirs)
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                foreach (var ext in new[] { Path.GetExtension(path), ".xlsx", ".xlsm", ".xls" })
                {
                    var candidate = Path.Combine(dir, stem + ext);
                    if (File.Exists(candidate)) return candidate;
                }
            }
        }
        catch { /* unreadable locations count as not found */ }
        return null;
    }

    /// <summary>"9", "9.30", "0930", "09:30" → "09:30"; anything else → "".</summary>
    public static string NormalizeTime(string time)
    {
        var t = (time ?? "").Trim().Replace('.', ':').Replace(',', ':');
        int h, m = 0;
        var parts = t.Split(':');
        if (parts.Length == 2)
        {
            if (!int.TryParse(parts[0], out h) || !int.TryParse(parts[1], out m)) return "";
        }
        else if (parts.Length == 1 && t.Length is 3 or 4 && int.TryParse(t, out var hm))
        {
            h = hm / 100;
            m = hm % 100;
        }
        else if (parts.Length != 1 || !int.TryParse(t, out h)) return "";
        return h is >= 0 and < 24 && m is >= 0 and < 60 ? $"{h:00}:{m:00}" : "";
    }
}

/// <summary>Ayarlar → Mail ayarı’nda kaydedilen gönderici hesabı.</summary>
public sealed class MailAccount
{
    public string From { get; set; } = "";
    public string Password { get; set; } = "";
    public string Smtp { get; set; } = "";
    /// <summary>0 means the default submission port.</summary>
    public int Port { get; set; }

    public static string FilePath => Path.Combine(AppPaths.Root, "mail-account.json");

    [System.Text.Json.Serialization.JsonIgnore]
    public int EffectivePort => Port > 0 ? Port : 587;

    /// <summary>A blank Smtp is fine: NormalizeHost derives it from the sender's domain.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsReady => From.Contains('@') && !string.IsNullOrWhiteSpace(Password);

    public static MailAccount Load()
    {
        var a = JsonStore.Load(FilePath, () => new MailAccount());
        // Old or hand-edited files may hold nulls.
        a.From = (a.From ?? "").Trim();
        a.Password ??= "";
        a.Smtp ??= "";
        return a;
    }

    public void Save() => JsonStore.Save(FilePath, this);

    /// <summary>
    /// Trims the SMTP host; a blank host is derived from the sender's domain (smtp.gmail.com,
    /// smtp-mail.outlook.com, else smtp.&lt;domain&gt;). A value holding '@' is left for the caller to
    /// reject.
    /// </summary>
    public static string NormalizeHost(string smtp, string from)
    {
        var host = (smtp ?? "").Trim();
        if (host.StartsWith("smtp://", StringComparison.OrdinalIgnoreCase)) host = host.Substring(7);
        host = host.TrimEnd('/');
        if (host.Length > 0) return host;
        var at = (from ?? "").LastIndexOf('@');
        if (at < 0) return "";
        var domain = from!.Substring(at + 1).Trim().ToLowerInvariant();
        if (domain.Length == 0) return "";
        return domain switch
        {
            "gmail.com" or "googlemail.com" => "smtp.gmail.com",
            "outlook.com" or "hotmail.com" or "live.com" => "smtp-mail.outlook.com",
            _ => "smtp." + domain,
        };
    }

    /// <summary>
    /// For a Gmail sender whose password is not a 16-letter app password, the text that tells how
    /// to make one; null otherwise.
    /// </summary>
    public static string? GmailPasswordHint(string from, string password)
    {
        var f = (from ?? "").Trim();
        if (!f.EndsWith("@gmail.com", StringComparison.OrdinalIgnoreCase) && !f.EndsWith("@googlemail.com", StringComparison.OrdinalIgnoreCase))
            return null;
        var p = (password ?? "").Replace(" ", "");
        if (p.Length == 16 && p.All(char.IsLetter)) return null;
        return UiLang.T(
            "Gmail normal şifreyi kabul etmez. Google Hesabı → Güvenlik → Uygulama şifreleri’nden 16 harfli uygulama şifresi alıp Ayarlar → Mail ayarı’na yazın.",
            "Gmail does not accept your normal password. Create a 16-letter app password in Google Account → Security → App passwords and enter it in Settings → Mail settings.");
    }
}

public sealed class MailRecipient
{
    public string Email { get; set; } = "";
    public string Cc { get; set; } = "";
    /// <summary>Every cell of the recipient's row by header, for {Header} placeholders.</summary>
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public static class MailMerge
{
    private static readonly string[] MailHeaders = { "mail", "e-mail", "email", "e-posta", "eposta" };

    /// <summary>Replaces each {Header} (any column of the list, case-insensitive) with the recipient's value.</summary>
    public static string Fill(string template, MailRecipient person)
    {
        var text = template ?? "";
        foreach (var pair in person.Fields)
            text = text.Replace("{" + pair.Key + "}", pair.Value, StringComparison.OrdinalIgnoreCase);
        return text;
    }

    /// <summary>
    /// The first row holding a mail header is the header row; each later row with an address in the
    /// mail column becomes a recipient. Name / Last name / Mail / CC also answer to their Turkish
    /// and English names in templates.
    /// </summary>
    public static List<MailRecipient> FromGrid(List<List<string>> grid)
    {
        var people = new List<MailRecipient>();
        var head = grid.FindIndex(r => r.Any(c => MailHeaders.Contains(Key(c))));
        if (head < 0) return people;
        var headers = grid[head].Select(c => (c ?? "").Trim()).ToList();
        var mailCol = headers.FindIndex(h => MailHeaders.Contains(Key(h)));
        var ccCol = headers.FindIndex(h => Key(h) == "cc");
        foreach (var row in grid.Skip(head + 1))
        {
            string Cell(int i) => i >= 0 && i < row.Count ? (row[i] ?? "").Trim() : "";
            var email = Cell(mailCol);
            if (!email.Contains('@')) continue;
            var person = new MailRecipient { Email = email, Cc = Cell(ccCol) };
            for (var i = 0; i < headers.Count; i++)
                if (headers[i].Length > 0) person.Fields[headers[i]] = Cell(i);
            // Aliases so a template written in either language fills.
            foreach (var (a, b) in new[] { ("Ad", "Name"), ("Soyad", "Last name"), ("Soyad", "Surname"), ("Mail", "Email") })
            {
                if (person.Fields.TryGetValue(a, out var v) && !person.Fields.ContainsKey(b)) person.Fields[b] = v;
                else if (person.Fields.TryGetValue(b, out v) && !person.Fields.ContainsKey(a)) person.Fields[a] = v;
            }
            people.Add(person);
        }
        return people;
    }

    private static string Key(string cell) => (cell ?? "").Trim().ToLowerInvariant();
}

/// <summary>Kayıtlı mail listeleri; tek JSON dosyası, uygulama klasöründe.</summary>
public static class MailStore
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppPaths.Root, "mail-lists.json");

    public static List<MailSettings> All()
    {
        lock (Gate)
            return JsonStore.Load(FilePath, () => new List<MailSettings>());
    }

    public static void Save(MailSettings settings)
    {
        lock (Gate)
        {
            var all = JsonStore.Load(FilePath, () => new List<MailSettings>());
            var i = all.FindIndex(c => string.Equals(c.Id, settings.Id, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) all[i] = settings;
            else all.Add(settings);
            JsonStore.Save(FilePath, all);
        }
    }
}
