/*
 * Reads a recipient list from Excel and sends each person a separate plain-text mail over one SMTP
 * connection with MailKit. Rows come straight from an .xlsx file when XlsxTable can read it.
 * Otherwise they come from the open workbook through Excel COM, queued onto Excel's macro thread
 * when the caller is not on it. BeginSend, BeginSendMany and BeginFeedback run on background
 * threads, share the _busy flag, and report text through callbacks. SendNow takes SendLock, so
 * sends from the UI and from the scheduler run one at a time. Explain turns exceptions into
 * user-facing text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataEngineer.Core;
using ExcelDna.Integration;

namespace DataEngineer.ExcelAddIn;

/// <summary>Listeyi okur, her kişiye ayrı mail gönderir (toplu gözükmesin).</summary>
internal static class MailSender
{
    /// <summary>
    /// Serializes SendNow between UI-started threads and the scheduler, which calls SendNow
    /// directly without checking _busy.
    /// </summary>
    private static readonly object SendLock = new();
    private static bool _busy;

    public static void BeginSend(MailSettings settings, Action<string> done, Action<string>? status = null)
    {
        // A request made while busy is not queued; done receives the busy message at once.
        if (_busy)
        {
            Notify(done, UiLang.T("Şu anda başka bir gönderim var. Bitmesini bekleyin.", "Another send is in progress. Please wait."));
            return;
        }
        _busy = true;
        var thread = new Thread(() =>
        {
            string text;
            // markSchedule stays false here, so a manual send does not record a scheduled send.
            try { text = SendNow(settings, status, false); }
            catch (Exception ex) { text = Explain(ex); }
            finally { _busy = false; }
            Notify(done, text);
        }) { IsBackground = true, Name = "DataEngineer-Mail" };
        thread.Start();
    }

    /// <summary>Kilit altında gönderim — dosya yolu onarımı ve isteğe bağlı zamanlama kaydı.</summary>
    public static string SendNow(MailSettings settings, Action<string>? status = null, bool excelComOk = true, bool markSchedule = false)
    {
        lock (SendLock)
        {
            // The same path repair as the scheduler's, so a manual send also saves a corrected
            // path.
            var fixedPath = MailSettings.FindReadableExcel(settings.ExcelPath);
            if (fixedPath != null && !string.Equals(fixedPath, settings.ExcelPath, StringComparison.OrdinalIgnoreCase))
            {
                settings.ExcelPath = fixedPath;
                try { settings.Save(); } catch { /* ignore */ }
            }

            Notify(status, UiLang.T("Liste okunuyor…", "Reading the list…"));
            // Recipients are read before the account is checked, so a missing list is reported
            // ahead of missing credentials.
            var people = ReadPeople(settings, excelComOk);
            var account = MailAccount.Load();
            account.Smtp = MailAccount.NormalizeHost(account.Smtp, account.From);
            if (people.Count == 0)
                throw new InvalidOperationException(UiLang.T("Alıcı bulunamadı. Excel’de Ad / Soyad / Mail / CC başlıkları olmalı ve Mail sütunu dolu olmalı.", "No recipients found. Excel needs Name / Last name / Mail / CC headers and a filled Mail column."));
            if (!account.IsReady)
                throw new InvalidOperationException(UiLang.T("Gönderici mail ve şifre Ayarlar → Mail ayarı ekranına kaydedilmeli.", "Save the sender email and password in Settings → Mail settings."));
            // A non-null hint rejects the password before any connection is made.
            var passHint = MailAccount.GmailPasswordHint(account.From, account.Password);
            if (passHint != null)
                throw new InvalidOperationException(passHint);
            // Status goes through Notify, so a failing status callback cannot abort the send.
            return SendAll(account, settings, people, s => Notify(status, s), markSchedule);
        }
    }

    /// <summary>İletişim sekmesinden geri bildirim — sabit alıcı, şablon yok, meşgul bayrağı paylaşılır.</summary>
    public static void BeginFeedback(string subject, string body, Action<string> done)
    {
        if (_busy)
        {
            Notify(done, UiLang.T("Şu anda başka bir gönderim var. Bitmesini bekleyin.", "Another send is in progress. Please wait."));
            return;
        }
        _busy = true;
        new Thread(() =>
        {
            string text;
            try
            {
                var account = MailAccount.Load();
                account.Smtp = MailAccount.NormalizeHost(account.Smtp, account.From);
                if (!account.IsReady)
                    throw new InvalidOperationException(UiLang.T("Geri bildirim göndermek için Ayarlar → Mail ayarı’ndaki gönderici mail ve uygulama şifresi kaydedilmeli.", "To send feedback, save the sender email and app password in Settings → Mail settings."));
                var passHint = MailAccount.GmailPasswordHint(account.From, account.Password);
                if (passHint != null) throw new InvalidOperationException(passHint);
                // The recipient is the fixed Product.FeedbackTo address, with no template filling.
                SendPlain(account, Product.FeedbackTo, subject, body);
                text = UiLang.T("Geri bildiriminiz gönderildi. Teşekkürler.", "Your feedback was sent. Thank you.");
            }
            catch (Exception ex) { text = Explain(ex); }
            finally { _busy = false; }
            Notify(done, text);
        })
        { IsBackground = true, Name = "DataEngineer-Feedback" }.Start();
    }

    private static void SendPlain(MailAccount account, string to, string subject, string body)
    {
        var host = MailAccount.NormalizeHost(account.Smtp, account.From);
        // Port 465 is replaced by 587, and zero or negative values become 587. For example, 465
        // gives 587 with StartTls.
        var port = account.EffectivePort == 465 ? 587 : account.EffectivePort;
        if (port <= 0) port = 587;
        // An '@' in the host means a mail address was typed into the SMTP field.
        if (string.IsNullOrWhiteSpace(host) || host.Contains('@'))
            throw new InvalidOperationException(UiLang.T("SMTP alanına mail adresi yazılmış. Gmail için smtp.gmail.com ve port 587 yazın.", "An email address was entered in SMTP. For Gmail use smtp.gmail.com and port 587."));

        var message = new MimeKit.MimeMessage();
        message.From.Add(MimeKit.MailboxAddress.Parse(account.From));
        message.To.Add(MimeKit.MailboxAddress.Parse(to));
        message.Subject = subject;
        message.Body = new MimeKit.TextPart("plain") { Text = body };

        // Each client operation times out after 20 s.
        using var client = new MailKit.Net.Smtp.SmtpClient();
        client.Timeout = 20000;
        try
        {
            var secure = port == 465 ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls;
            client.Connect(host, port, secure);
            client.Authenticate(account.From, account.Password);
            client.Send(message);
        }
        finally
        {
            try { if (client.IsConnected) client.Disconnect(true); }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Callback exceptions are swallowed so a failing UI callback does not change the send's
    /// outcome.
    /// </summary>
    private static void Notify(Action<string>? callback, string text)
    {
        try { callback?.Invoke(text); }
        catch { /* ignore */ }
    }

    /// <summary>Birden çok listeyi sırayla gönderir, sonunda notları birleştirir.</summary>
    public static void BeginSendMany(IReadOnlyList<MailSettings> campaigns, Action<string> done)
    {
        // A single campaign is sent directly, so its message comes back without a name prefix.
        if (campaigns.Count == 1)
        {
            BeginSend(campaigns[0], done);
            return;
        }
        var notes = new List<string>();

        // Campaigns run one after another: each done callback starts the next. With messages "3
        // mail sent." and "busy" for A and B, done receives "A: 3 mail sent.\nB: busy". A busy
        // rejection still advances the chain, and an empty list calls done with "".
        void Next(int i)
        {
            if (i >= campaigns.Count)
            {
                done?.Invoke(string.Join("\n", notes.Where(n => n.Length > 0)));
                return;
            }
            BeginSend(campaigns[i], msg =>
            {
                if (!string.IsNullOrWhiteSpace(msg)) notes.Add(campaigns[i].Name + ": " + msg);
                Next(i + 1);
            });
        }

        Next(0);
    }

    private static string SendAll(MailAccount account, MailSettings settings, IReadOnlyList<MailRecipient> people, Action<string> status, bool markSchedule)
    {
        var host = MailAccount.NormalizeHost(account.Smtp, account.From);
        var port = account.EffectivePort == 465 ? 587 : account.EffectivePort; // 465 aşılde zaman aşımı veriyor, 587 (STARTTLS) çalışıyor
        if (port <= 0) port = 587;
        if (string.IsNullOrWhiteSpace(host) ||
            host.Contains('@'))
            throw new InvalidOperationException(UiLang.T("SMTP alanına mail adresi yazılmış. Gmail için smtp.gmail.com ve port 587 yazın.", "An email address was entered in SMTP. For Gmail use smtp.gmail.com and port 587."));
        status(UiLang.T($"Bağlanıyor: {host}:{port}", $"Connecting: {host}:{port}"));

        // One connection serves all recipients. A failure for one recipient is recorded and the
        // loop continues; a connect or authentication failure is rethrown with the Explain text.
        var sent = 0;
        var failures = new List<string>();
        using var client = new MailKit.Net.Smtp.SmtpClient();
        client.Timeout = 20000;
        try
        {
            var secure = port == 465 ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls;
            client.Connect(host, port, secure);
            client.Authenticate(account.From, account.Password);
            for (var i = 0; i < people.Count; i++)
            {
                var person = people[i];
                status($"{i + 1}/{people.Count}  {person.Email}");
                try
                {
                    client.Send(BuildMime(account.From, person, settings));
                    sent++;
                }
                catch (Exception ex) { failures.Add(person.Email + " — " + Explain(ex)); }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(Explain(ex), ex);
        }
        finally
        {
            try { if (client.IsConnected) client.Disconnect(true); }
            catch { /* ignore */ }
        }
        // The schedule is marked only when at least one mail went out.
        if (sent > 0 && markSchedule) settings.MarkSent(DateTime.Now);
        // On success the summary lists up to 5 recipient addresses; otherwise it shows up to 8
        // failure lines. For example, 10 recipients with 2 failures gives "8 mail sent, 2
        // error(s):" followed by two lines.
        var summary = failures.Count == 0
            ? UiLang.T($"{sent} mail gönderildi.\nAlıcı: ", $"{sent} mail sent.\nTo: ") + string.Join(", ", people.Take(5).Select(p => p.Email))
            : UiLang.T($"{sent} mail gitti, {failures.Count} hata:\n", $"{sent} mail sent, {failures.Count} error(s):\n") + string.Join("\n", failures.Take(8));
        try
        {
            // Errors writing mail.log are ignored, so the summary is returned anyway.
            System.IO.File.AppendAllText(System.IO.Path.Combine(AppPaths.LogsRoot, "mail.log"),
                DateTime.Now.ToString("O") + " " + host + ":" + port + " " + summary + Environment.NewLine);
        }
        catch { /* ignore */ }
        return summary;
    }

    private static MimeKit.MimeMessage BuildMime(string from, MailRecipient person, MailSettings settings)
    {
        var message = new MimeKit.MimeMessage();
        message.From.Add(MimeKit.MailboxAddress.Parse(from));
        message.To.Add(MimeKit.MailboxAddress.Parse(person.Email.Trim()));
        foreach (var c in (person.Cc ?? "").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (c.Contains('@')) message.Cc.Add(MimeKit.MailboxAddress.Parse(c.Trim()));
        // Subject and body are filled separately for each person by MailMerge.Fill.
        message.Subject = MailMerge.Fill(settings.Subject, person);
        message.Body = new MimeKit.TextPart("plain") { Text = MailMerge.Fill(settings.Body, person) };
        return message;
    }

    private static string Explain(Exception ex)
    {
        var text = Unwrap(ex);
        // Authentication-style errors (5.7.8, 5.7.9, "Authentication", "Username and Password")
        // are replaced by GmailPasswordHint text when it returns some; otherwise the raw message
        // is kept.
        if (text.Contains("5.7.8", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("5.7.9", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Authentication", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Username and Password", StringComparison.OrdinalIgnoreCase))
            return MailAccount.GmailPasswordHint("a@gmail.com", "x") ?? text;
        return text;
    }

    /// <summary>
    /// Follows InnerException to the innermost one, so a wrapped SMTP error still shows its root
    /// message.
    /// </summary>
    private static string Unwrap(Exception ex)
    {
        var cur = ex;
        while (cur.InnerException != null) cur = cur.InnerException;
        return cur.Message;
    }

    private static List<MailRecipient> ReadPeople(MailSettings settings, bool excelComOk)
    {
        // Readable .xlsx files are parsed from disk without Excel. Other files need COM: called
        // directly on Excel's thread, or queued otherwise.
        var path = MailSettings.FindReadableExcel(settings.ExcelPath) ?? settings.ExcelPath;
        if (XlsxTable.CanRead(path))
            return MailMerge.FromGrid(XlsxTable.Read(path, settings.SheetName));
        if (excelComOk)
            return ReadPeopleFromExcel(settings);
        return ReadPeopleOnExcelThread(settings);
    }

    /// <summary>Zamanlayıcı iş parçacığından .xls okuma — okuma Excel’in makro kuyruğunda yapılır.</summary>
    private static List<MailRecipient> ReadPeopleOnExcelThread(MailSettings settings)
    {
        List<MailRecipient>? people = null;
        Exception? error = null;
        using var done = new ManualResetEventSlim(false);
        try
        {
            // The read runs on Excel's main thread when Excel processes its macro queue; this
            // thread blocks on the event meanwhile.
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try { people = ReadPeopleFromExcel(settings); }
                catch (Exception ex) { error = ex; }
                finally { try { done.Set(); } catch { /* ignore */ } }
            });
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                UiLang.T("Alıcı listesi okunamadı. .xlsx dosyasını kaydedin.\n", "Could not read the recipient list. Save an .xlsx file.\n") + ex.Message, ex);
        }
        // Waits up to 45 s; a busy Excel, such as one showing a modal dialog, leads to this
        // timeout.
        if (!done.Wait(TimeSpan.FromSeconds(45)))
            throw new InvalidOperationException(UiLang.T("Alıcı listesi Excel’den okunamadı (zaman aşımı). Dosyayı .xlsx olarak kaydedin veya Excel’deki açık pencereyi kapatın.", "Timed out reading the recipient list from Excel. Save as .xlsx or close modal Excel dialogs."));
        // An exception from the queued read is rethrown on the calling thread.
        if (error != null) throw error;
        return people ?? new List<MailRecipient>();
    }

    private static List<MailRecipient> ReadPeopleFromExcel(MailSettings settings)
    {
        var app = ExcelBridge.App;
        dynamic wb;
        // The active workbook is used as is; any other path must already be open in Excel.
        if (settings.UsesActiveWorkbook)
        {
            wb = app.ActiveWorkbook ?? throw new InvalidOperationException(UiLang.T("Açık bir Excel kitabı yok. Alıcı dosyasını ayarlardan seçin.", "There is no open Excel workbook. Choose the recipient file in settings."));
        }
        else
        {
            wb = FindOpen(app, settings.ExcelPath)
                 ?? throw new InvalidOperationException(UiLang.T("Bu Excel biçimi açıkken okunur. Dosyayı açın veya xlsx kaydedin:\n", "This Excel format is read while the file is open. Open it or save as xlsx:\n") + settings.ExcelPath);
        }
        dynamic sheet = ResolveSheet(wb, settings.SheetName);
        List<List<string>> grid = ReadSheet(sheet);
        return MailMerge.FromGrid(grid);
    }

    private static dynamic? FindOpen(dynamic app, string path)
    {
        // A workbook whose full path matches is returned at once; otherwise the file-name match
        // found by the loop is returned, or null. Workbooks that throw while being inspected are
        // skipped.
        var full = System.IO.Path.GetFullPath(path);
        dynamic? byName = null;
        foreach (var workbook in app.Workbooks)
        {
            try
            {
                var name = System.IO.Path.GetFileName(full);
                if (!string.IsNullOrWhiteSpace(workbook.FullName) &&
                    string.Equals(System.IO.Path.GetFullPath(workbook.FullName), full, StringComparison.OrdinalIgnoreCase)) return workbook;
                // If no full path matches, the first open workbook with the same file name is
                // accepted, which allows for a moved or remapped path.
                if (byName == null && !string.IsNullOrWhiteSpace(name) && string.Equals(System.IO.Path.GetFileName((string)workbook.FullName), name, StringComparison.OrdinalIgnoreCase)) byName = workbook;
            }
            catch { /* ignore */ }
        }
        return byName;
    }

    private static dynamic ResolveSheet(dynamic wb, string name)
    {
        // A named sheet is matched case-insensitively and a missing one throws. A blank name
        // selects the first worksheet, since COM indexes from 1.
        if (!string.IsNullOrWhiteSpace(name))
        {
            foreach (var item in wb.Worksheets)
                if (string.Equals((string)item.Name, name, StringComparison.OrdinalIgnoreCase)) return item;
            throw new InvalidOperationException(UiLang.T("Sayfa bulunamadı: ", "Sheet not found: ") + name);
        }
        return wb.Worksheets[1];
    }

    private static List<List<string>> ReadSheet(dynamic sheet)
    {
        var rows = new List<List<string>>();
        dynamic used;
        try { used = sheet.UsedRange; }
        catch { return rows; }
        // Value2 is a 1-based 2-D array for a multi-cell range and a single value for one cell.
        // Rows whose cells are all blank are dropped: a 3-row range with an empty middle row gives
        // 2 rows.
        var value = (object?)used.Value2;
        if (value is object?[,] grid)
        {
            for (var r = 1; r <= grid.GetLength(0); r++)
            {
                var row = new List<string>();
                for (var c = 1; c <= grid.GetLength(1); c++)
                    row.Add(Convert.ToString(grid[r, c]) ?? "");
                if (row.Any(v => !string.IsNullOrWhiteSpace(v))) rows.Add(row);
            }
        }
        else if (value != null)
        {
            var row = new List<string>();
            row.Add(Convert.ToString(value) ?? "");
            rows.Add(row);
        }
        return rows;
    }
}
