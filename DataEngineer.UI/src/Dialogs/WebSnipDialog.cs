/*
 * Downloads a web page, strips it to plain text for a preview, and on confirmation hands the
 * caller the URL, the preview text and a timestamp. Fetching and sending are independent steps.
 * Send copies whatever the preview holds, whether that is page text, an error message or nothing.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DataEngineer.UI.Dialogs;

public sealed class WebSnipDialog : Form
{
    public string Url { get; private set; } = "";
    public string CapturedText { get; private set; } = "";
    /// <summary>
    /// This holds the construction time until send overwrites it with the moment of confirmation.
    /// </summary>
    public DateTime Stamp { get; private set; } = DateTime.Now;

    public WebSnipDialog()
    {
        Text = "WebSnip";
        Width = 720;
        Height = 520;
        Theme.StyleForm(this);
        Theme.EnableCustomHeader(this);
        var url = new TextBox { Left = 20, Top = 20, Width = 520, PlaceholderText = "https://" };
        var fetch = Theme.PrimaryButton("Yükle", 80);
        fetch.Location = new System.Drawing.Point(550, 16);
        var preview = new TextBox { Left = 20, Top = 64, Width = 660, Height = 340, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true };
        fetch.Click += async (_, _) =>
        {
            try
            {
                // A new client is created for each click and disposed when the handler ends.
                using var client = new HttpClient();
                client.DefaultRequestHeaders.UserAgent.ParseAdd("DataEngineer/1.0");
                // A malformed or relative address, a failing status code or a network error throws
                // here. The catch below shows the message in the preview.
                var html = await client.GetStringAsync(url.Text).ConfigureAwait(true);
                // Each tag becomes a space so words on either side don't merge. Only the tags are
                // removed, so text inside script or style blocks stays.
                var text = Regex.Replace(html, "<[^>]+>", " ");
                // Entities are decoded after tags are removed, so an encoded &lt;b&gt; turns into
                // visible text instead of being stripped as a tag.
                text = System.Net.WebUtility.HtmlDecode(text);
                // Null separators split on any whitespace, and empty pieces are dropped. Only the
                // first 400 words are kept, joined by single spaces; for example, "  a\n\nb "
                // becomes "a b".
                preview.Text = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(400));
            }
            catch (Exception ex)
            {
                preview.Text = "Sayfa alınamadı: " + ex.Message;
            }
        };
        var send = Theme.PrimaryButton("Hücreye aktar", 140);
        send.Location = new System.Drawing.Point(400, 430);
        send.Click += (_, _) =>
        {
            // The stored URL is trimmed, while the fetch above used the untrimmed text.
            Url = url.Text.Trim();
            CapturedText = preview.Text;
            Stamp = DateTime.Now;
            DialogResult = DialogResult.OK;
        };
        var cancel = Theme.GhostButton("İptal", 120);
        cancel.Location = new System.Drawing.Point(550, 430);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { url, fetch, preview, send, cancel });
    }
}
