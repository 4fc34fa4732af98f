/*
 * Sends scheduled mails in the background, whether or not the settings tab is open. A background
 * thread wakes about every 15 seconds, reads all saved MailSettings and, every two minutes, logs
 * why each scheduled item is or is not ready. It passes each due item to Run, which holds a
 * session-wide named mutex per item id, so two Excel processes cannot send the same item. Run then
 * re-reads the store to confirm the item is still due and sends through MailSender.SendNow. A
 * failed item is held back for two minutes in RetryAfter before it is tried again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DataEngineer.Core;

namespace DataEngineer.ExcelAddIn;

/// <summary>Ayarlar sekmesine dokunulmadan saat gelince mail atan süreç (sekme açılmak zorunda değil).</summary>
internal static class MailJob
{
    /// <summary>
    /// The one worker thread; Start replaces it after Stop has signalled the old one and waited for
    /// it briefly.
    /// </summary>
    private static Thread? _thread;
    /// <summary>
    /// Volatile so the loop thread sees a stop set from another thread; it is checked between
    /// ticks, once a second while sleeping, and before each due item.
    /// </summary>
    private static volatile bool _stop;
    /// <summary>
    /// Earliest retry time per item id after a failed Run; ids compare case-insensitively and an
    /// entry is removed once the item is sent.
    /// </summary>
    private static readonly Dictionary<string, DateTime> RetryAfter = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first tick write the status lines at once.
    /// </summary>
    private static DateTime _lastStatus = DateTime.MinValue;

    public static void Start()
    {
        // A live thread with no pending stop is kept; otherwise Stop runs first so a previous
        // thread is signalled before a new loop begins.
        if (_thread is { IsAlive: true } && !_stop) return;
        Stop();
        _stop = false;
        _thread = new Thread(Loop) { IsBackground = true, Name = "DataEngineer-MailJob" };
        _thread.Start();
        Log("started");
    }

    /// <summary>Update sonrası geç yüklenen eklenti sürecini de tamir eder.</summary>
    public static void EnsureRunning()
    {
        try
        {
            if (_thread is { IsAlive: true } && !_stop) return;
            Start();
        }
        catch (Exception ex) { Log("ensure " + ex.Message); }
    }

    public static void Stop()
    {
        _stop = true;
        // Waits at most 1.5 s; the loop sleeps in 1-second slices, so an idle thread notices the
        // flag within about a second.
        try { _thread?.Join(1500); }
        catch { /* ignore */ }
        _thread = null;
    }

    private static void Loop()
    {
        while (!_stop)
        {
            try { Tick(); }
            catch (Exception ex) { Log("tick " + ex); }
            // Fifteen 1-second sleeps give a tick roughly every 15 s while letting Stop take
            // effect quickly.
            for (var i = 0; i < 15 && !_stop; i++) Thread.Sleep(1000);
        }
    }

    private static void Tick()
    {
        // While the license is not usable, ticks do nothing and log nothing.
        if (!LicenseService.IsUsable) return;
        List<MailSettings> all;
        // If the store cannot be read, the error is logged and the tick is skipped; the next try
        // comes about 15 s later.
        try { all = MailStore.All(); }
        catch (Exception ex) { Log("due " + ex.Message); return; }

        // Status is logged at most every two minutes: a status written at 10:00:00 is next written
        // on the first tick after 10:02:00.
        if (_lastStatus.AddMinutes(2) < DateTime.Now)
        {
            _lastStatus = DateTime.Now;
            foreach (var c in all)
            {
                if (!c.Scheduled) continue;
                var why = c.WhyNotDue(DateTime.Now);
                Log(c.Name + " " + MailSettings.NormalizeTime(c.Time) + (why == null ? " HAZIR" : " bekliyor: " + why));
            }
        }

        foreach (var item in all.Where(c => c.DueNow(DateTime.Now)))
        {
            if (_stop) return;
            // An item that failed recently is skipped until its retry time has passed.
            if (RetryAfter.TryGetValue(item.Id, out var retryAt) && retryAt > DateTime.Now) continue;
            Log(item.Name + " saat geldi, gönderiliyor");
            Run(item);
        }
    }

    /// <summary>Aynı anda tek Excel/SMTP işi — çift gönderimi engeller.</summary>
    internal static void Run(MailSettings item)
    {
        // The Local\ prefix scopes the mutex to the Windows session. SafeId keeps only letters and
        // digits, so the name is always valid.
        var lockName = @"Local\DataEngineer.Mail." + SafeId(item.Id);
        using var mutex = new Mutex(false, lockName);
        var owns = false;
        try
        {
            // Waits up to 3 s. An abandoned mutex, left by a holder that ended without releasing
            // it, still grants ownership.
            try { owns = mutex.WaitOne(TimeSpan.FromSeconds(3)); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns)
            {
                Log("skip " + item.Name + " — başka Excel gönderiyor");
                return;
            }

            // The store is re-read under the lock because another process may have just sent this
            // item; in that case DueNow is false and the send is skipped.
            var fresh = MailStore.All().FirstOrDefault(c => string.Equals(c.Id, item.Id, StringComparison.OrdinalIgnoreCase));
            if (fresh == null || !fresh.DueNow(DateTime.Now))
            {
                Log("skip " + item.Name + " — kilit sonrası: " + (fresh?.WhyNotDue(DateTime.Now) ?? "kayıt yok"));
                return;
            }
            // The repaired path is written back to the store so later runs start from it.
            var fixedPath = MailSettings.FindReadableExcel(fresh.ExcelPath);
            if (fixedPath != null && !string.Equals(fixedPath, fresh.ExcelPath, StringComparison.OrdinalIgnoreCase))
            {
                Log("excel yolu bulundu: " + fixedPath);
                fresh.ExcelPath = fixedPath;
                try { fresh.Save(); } catch { /* ignore */ }
            }
            Log("send " + fresh.Name + " " + fresh.Time + " " + (fixedPath ?? fresh.ExcelPath));
            // excelComOk is false because this is not Excel's thread, so non-xlsx lists are read
            // through Excel's macro queue. markSchedule makes SendAll record the send time.
            var msg = MailSender.SendNow(fresh, s => Log(fresh.Name + " " + s), excelComOk: false, markSchedule: true);
            Log("done " + fresh.Name + " " + OneLine(msg));
            RetryAfter.Remove(fresh.Id);
        }
        catch (Exception ex)
        {
            Log("fail " + item.Name + " " + ex.Message);
            // Any exception, including SendNow's checks, blocks this item for two minutes.
            RetryAfter[item.Id] = DateTime.Now.AddMinutes(2);
        }
        finally
        {
            // Released only when owned; the using declaration disposes the handle afterwards.
            try { if (owns) mutex.ReleaseMutex(); }
            catch { /* ignore */ }
        }
    }

    private static string SafeId(string id)
    {
        var chars = (id ?? "").Where(char.IsLetterOrDigit).ToArray();
        // An id with no letters or digits maps to "k", so all such ids share one lock. For
        // example, "a-1/b" gives "a1b".
        if (chars.Length == 0) return "k";
        return new string(chars);
    }

    /// <summary>
    /// Turns a multi-line send summary into a single log line.
    /// </summary>
    private static string OneLine(string text) =>
        (text ?? "").Replace("\r", " ").Replace("\n", " ");

    private static void Log(string message)
    {
        try
        {
            // All logging errors are swallowed, so a log failure never stops the loop or a send.
            AppPaths.EnsureCreated();
            File.AppendAllText(Path.Combine(AppPaths.LogsRoot, "mail-job.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
        catch { /* ignore */ }
    }
}
