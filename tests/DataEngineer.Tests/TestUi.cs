using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace DataEngineer.Tests;

/// <summary>Helpers shared by the tests that drive WinForms screens or need a small PDF.</summary>
internal static class TestUi
{
    /// <summary>Runs the body on an STA thread, as WinForms needs, and rethrows what it threw.</summary>
    internal static void Sta(Action body)
    {
        ExceptionDispatchInfo? error = null;
        var thread = new Thread(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(120)), "UI thread hung");
        error?.Throw();
    }

    /// <summary>
    /// Shows the form and lets its awaits come back to this thread through the form itself. Mono's
    /// WindowsFormsSynchronizationContext posts to one control made by the first UI thread of the
    /// process, which is gone once an earlier test's thread has ended; Mono installs its own again
    /// whenever a control is made, so this comes after the form is built.
    /// </summary>
    internal static T Shown<T>(T form) where T : Form
    {
        form.Show();
        SynchronizationContext.SetSynchronizationContext(new FormContext(form));
        return form;
    }

    private sealed class FormContext(Form form) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => form.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => form.Invoke(d, state);
    }

    /// <summary>Pumps messages until the condition holds (Shown, async handlers) or 15 s have passed.</summary>
    internal static void Pump(Func<bool> until)
    {
        var end = DateTime.UtcNow.AddSeconds(15);
        do
        {
            Application.DoEvents();
            if (until()) return;
            Thread.Sleep(10);
        } while (DateTime.UtcNow < end);
    }

    internal static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    internal static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    /// <summary>Delivers a mouse message through the control's own window procedure.</summary>
    internal static void Send(Control target, int msg, int keys, Point at)
    {
        var m = Message.Create(target.Handle, msg, (IntPtr)keys, (IntPtr)((at.Y << 16) | (at.X & 0xFFFF)));
        target.WindowTarget.OnMessage(ref m);
    }

    /// <summary>Writes a one-page A4 PDF of the lines (10 pt Helvetica, 16 pt apart from y 800 at x 40) and returns its path.</summary>
    internal static string Pdf(string path, params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        for (var i = 0; i < lines.Length; i++)
            page.AddText(lines[i], 10, new PdfPoint(40, 800 - i * 16), font);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>The lines of a one-page e-Arşiv invoice of 1.200,00 TL dated 15-01-2024.</summary>
    internal static string[] InvoiceLines(string invoiceNo) =>
    [
        "ABC Gida Ltd. Sti.", "VKN: 1234567890", "e-Arsiv Fatura", "SAYIN", "XYZ Tekstil A.S.",
        "Fatura No: " + invoiceNo, "Fatura Tarihi: 15-01-2024",
        "Vergiler Dahil Toplam Tutar 1.200,00 TL", "Odenecek Tutar 1.200,00 TL",
    ];

    /// <summary>The folder of a stand-in under stubs/, found above the test build's folder.</summary>
    internal static string StubDir(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", name, "server.py")))
            dir = dir.Parent ?? throw new InvalidOperationException("stubs/" + name + " not found");
        return Path.Combine(dir.FullName, "stubs", name);
    }

    /// <summary>A loopback port that was free a moment ago.</summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
