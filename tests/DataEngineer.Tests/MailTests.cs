using System.Diagnostics;
using System.IO.Compression;
using DataEngineer.Core;
using DataEngineer.ExcelAddIn;
using Xunit;

namespace DataEngineer.Tests;

/// <summary>
/// Starts the SMTP stand-in (stubs/smtp, its CA installed by make-ca.sh) on a free loopback port
/// with a fresh mail folder, and points the saved mail account at it; the account and mail-list
/// files in use before are put back afterwards.
/// </summary>
public sealed class SmtpStandIn : IDisposable
{
    /// <summary>
    /// Its standard output is redirected, because the constructor reads the bound port from it.
    /// </summary>
    private readonly Process _server;
    /// <summary>
    /// These are the two files moved to ".testbak" on start and restored in Dispose.
    /// </summary>
    private readonly string[] _files = { MailAccount.FilePath, MailStore.FilePath };
    /// <summary>
    /// This is a unique temp folder per fixture (GUID in "N" form). The server writes one .eml file
    /// per received message into it, and Dispose deletes it.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "de-smtp-" + Guid.NewGuid().ToString("N"));
    public int Port { get; }

    public SmtpStandIn()
    {
        var stub = TestUi.StubDir("smtp");
        // Checking for the certificate here makes a missing CA fail with a clear message instead
        // of a server that dies without saying why.
        if (!File.Exists(Path.Combine(stub, "certs", "server.crt")))
            throw new InvalidOperationException("run stubs/smtp/make-ca.sh first");
        // Port 0 lets the OS pick a free port. The user and password given here must match the
        // account saved below, or sends would be refused. The folder is quoted so paths with
        // spaces survive.
        _server = Process.Start(new ProcessStartInfo("python3", $"server.py --port 0 --folder \"{Folder}\" --user me@example.test --password secret")
        {
            WorkingDirectory = stub,
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // First line: "listening 127.0.0.1 <port>".
        Port = int.Parse(_server.StandardOutput.ReadLine()!.Split(' ')[2]);

        // The old files are moved aside before the test account is saved, so Dispose can put them
        // back.
        foreach (var f in _files)
            if (File.Exists(f)) File.Move(f, f + ".testbak");
        new MailAccount { From = "me@example.test", Password = "secret", Smtp = "localhost", Port = Port }.Save();
    }

    /// <summary>Waits until <paramref name="count"/> messages have arrived and parses them in arrival order.</summary>
    public List<MimeKit.MimeMessage> Received(int count)
    {
        // This polls every 100 ms for at most 300 rounds (about 30 s). On timeout it returns
        // whatever has arrived, so the caller's count or Last() check is what fails. Received(0)
        // returns at once.
        for (var i = 0; i < 300 && Directory.GetFiles(Folder, "*.eml").Length < count; i++) Thread.Sleep(100);
        // Files are sorted by their numeric name, so "10.eml" comes after "9.eml", where plain
        // string order would put it first.
        return Directory.GetFiles(Folder, "*.eml")
            .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
            .Select(f => MimeKit.MimeMessage.Load(f)).ToList();
    }

    public void Dispose()
    {
        // Kill is called only if the process is still running, because killing an exited process
        // would throw.
        if (!_server.HasExited) _server.Kill();
        _server.Dispose();
        // The test's own file is deleted first. When there was no backup, that leaves the original
        // "no file" state.
        foreach (var f in _files)
        {
            File.Delete(f);
            if (File.Exists(f + ".testbak")) File.Move(f + ".testbak", f);
        }
        // A failure to remove the mail folder is ignored, so it cannot hide a test result.
        try { Directory.Delete(Folder, true); } catch { /* ignore */ }
    }
}

/// <summary>
/// All tests here share one SmtpStandIn through IClassFixture. That is why each test takes a
/// "before" count and skips older messages.
/// </summary>
public class MailTests : IClassFixture<SmtpStandIn>
{
    private readonly SmtpStandIn _smtp;

    public MailTests(SmtpStandIn smtp) => _smtp = smtp;

    /// <summary>
    /// The result is assigned before Set(), so it can be read after Wait even when the callback
    /// runs on another thread. No answer within 30 s fails the test.
    /// </summary>
    private static string Wait(Action<Action<string>> start)
    {
        string? result = null;
        using var done = new ManualResetEventSlim();
        start(m => { result = m; done.Set(); });
        Assert.True(done.Wait(30000), "no answer from the send");
        return result!;
    }

    /// <summary>An .xlsx with one sheet of inline-string cells, the way Excel lays out a workbook.</summary>
    private static string Xlsx(params string[][] rows)
    {
        const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var path = Path.Combine(Path.GetTempPath(), "de-mail-" + Guid.NewGuid().ToString("N") + ".xlsx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry's writer is disposed before the next CreateEntry call, because a ZipArchive
        // in Create mode allows only one open entry at a time.
        void Part(string name, string xml)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(xml);
        }
        Part("xl/workbook.xml", $"<workbook xmlns=\"{ns}\"><sheets><sheet name=\"Liste\" sheetId=\"1\"/></sheets></workbook>");
        // Cell references are built as the letter 'A' plus the column index and the row index plus
        // 1. For example, row index 1 and column 2 give "C2", which limits a row to 26 columns.
        // Values are escaped, so "&" is stored as "&amp;".
        var data = string.Concat(rows.Select((r, i) => $"<row r=\"{i + 1}\">" + string.Concat(r.Select((v, c) =>
            $"<c r=\"{(char)('A' + c)}{i + 1}\" t=\"inlineStr\"><is><t>{System.Security.SecurityElement.Escape(v)}</t></is></c>")) + "</row>"));
        Part("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{ns}\"><sheetData>{data}</sheetData></worksheet>");
        return path;
    }

    [Fact]
    public void FeedbackArrivesWithItsSubjectAndBody()
    {
        var before = _smtp.Received(0).Count;
        // The result text is checked in either language, since the message depends on the UI
        // language.
        var msg = Wait(done => MailSender.BeginFeedback("Görüş: tablo", "Ad: Ali\nMesaj gövdesi", done));

        var mail = _smtp.Received(before + 1).Last();
        Assert.True(msg.Contains("gönderildi") || msg.Contains("was sent"), msg);
        Assert.Equal("Görüş: tablo", mail.Subject);
        Assert.Contains("Mesaj gövdesi", mail.TextBody);
        Assert.Equal("me@example.test", mail.From.Mailboxes.Single().Address);
        // The recipient is not the account's own address, so the feedback address comes from
        // MailSender rather than the saved account.
        Assert.Equal("feedback@support.example", mail.To.Mailboxes.Single().Address);
    }

    /// <summary>
    /// The third data row has no mail address, so only two messages are expected. Time "00:00"
    /// makes the list due at any hour until it has been sent today.
    /// </summary>
    [Fact]
    public void ScheduledListSendsOneFilledMailPerRowAndIsMarkedSent()
    {
        var before = _smtp.Received(0).Count;
        var list = new MailSettings
        {
            Name = "Aylık",
            ExcelPath = Xlsx(new[] { "Ad", "Soyad", "Mail", "CC" }, new[] { "Ali", "Kaya", "ali@example.test", "mud@example.test" },
                             new[] { "Ayşe", "Demir", "ayse@example.test", "" }, new[] { "Boş", "Satır", "", "" }),
            Subject = "Ekstre {Ad}",
            Body = "Sayın {Ad} {Soyad},\nekstreniz ektedir.",
            Time = "00:00",
            Scheduled = true,
        };
        // The fixture moved the real list file aside, so after this save MailStore.All() holds
        // only this list and Single() works.
        list.Save();

        try
        {
            // The job's send of a due list, behind its licence check.
            MailJob.Run(MailStore.All().Single(c => c.DueNow(DateTime.Now)));
            // Skip(before) drops the messages left by earlier tests in the shared folder.
            var mails = _smtp.Received(before + 2).Skip(before).ToList();
            Assert.Equal(new[] { "ali@example.test", "ayse@example.test" }, mails.Select(m => m.To.Mailboxes.Single().Address));
            Assert.Equal("Ekstre Ali", mails[0].Subject);
            Assert.Contains("Sayın Ayşe Demir,", mails[1].TextBody);
            Assert.Equal("mud@example.test", mails[0].Cc.Mailboxes.Single().Address);
            // After a run the list is no longer due, so the send was recorded in the saved list.
            Assert.False(MailStore.All().Single().DueNow(DateTime.Now));
        }
        finally { File.Delete(list.ExcelPath); }
    }

    [Fact]
    public void ListWithoutRecipientsOrAccountSaysWhy()
    {
        // This header has no mail column, so the send finds no recipients.
        var path = Xlsx(new[] { "Ad", "Telefon" }, new[] { "Ali", "555" });
        var noPeople = Wait(done => MailSender.BeginSend(new MailSettings { Name = "x", ExcelPath = path }, done));
        Assert.True(noPeople.Contains("Alıcı bulunamadı") || noPeople.Contains("No recipients found"), noPeople);

        // The real test account is kept and replaced by an empty one to provoke the "no settings"
        // answer. The finally block saves it back.
        var saved = MailAccount.Load();
        new MailAccount().Save();
        try
        {
            var noAccount = Wait(done => MailSender.BeginFeedback("s", "b", done));
            Assert.True(noAccount.Contains("Mail ayarı") || noAccount.Contains("Mail settings"), noAccount);
        }
        finally { saved.Save(); File.Delete(path); }
    }

    [Fact]
    public void ScheduleIsDueOncePerDayAfterItsTime()
    {
        // "9.30" is read as 9:30. At 9:00 WhyNotDue gives a reason, and at 10:00 the list is due.
        // Once LastSent is 10:00 the list stays not due at 23:00, and it is due again at 9:30 the
        // next day. "25:00" is never due.
        var day = new DateTime(2024, 5, 2);
        var s = new MailSettings { Time = "9.30", Scheduled = true };
        Assert.NotNull(s.WhyNotDue(day.AddHours(9)));
        Assert.True(s.DueNow(day.AddHours(10)));
        s.LastSent = day.AddHours(10);
        Assert.False(s.DueNow(day.AddHours(23)));
        Assert.True(s.DueNow(day.AddDays(1).AddHours(9.5)));
        s.Time = "25:00";
        Assert.False(s.DueNow(day.AddDays(1).AddHours(12)));
    }
}
