/*
 * A modal form that collects a name, reply address, subject and message, then hands a built
 * subject and body to the host through OnSend. Send checks the input, assembles the body, disables
 * the send button and passes a completion callback. That callback may run on another thread; it
 * brings the result back to the UI thread and into FinishSend. FinishSend re-enables the button,
 * shows the result and closes the dialog with OK when the result reads as sent.
 */
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

public sealed class FeedbackDialog : Form
{
    private readonly TextBox _name = new();
    private readonly TextBox _email = new();
    private readonly TextBox _subject = new();
    private readonly TextBox _message = new();
    private readonly Button _send = Theme.PrimaryButton(DataEngineer.Core.UiText.Send, 120);
    private readonly Button _close = Theme.GhostButton(DataEngineer.Core.UiText.Close, 100);
    /// <summary>
    /// Takes the subject, the body and a completion callback. Send gives the callback a closure
    /// that ends in FinishSend, where a blank result only re-enables the button.
    /// </summary>
    public Action<string, string, Action<string>>? OnSend { get; set; }

    public FeedbackDialog()
    {
        Text = DataEngineer.Core.UiText.RibbonLabel("btnFeedback");
        Width = 560;
        Height = 520;
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Theme.EnableCustomHeader(this);

        var howto = new Label
        {
            Left = 20,
            Top = 16,
            Width = 500,
            Height = 40,
            ForeColor = Theme.Muted,
            Text = DataEngineer.Core.UiLang.T("Görüş, hata ve önerileriniz ", "Comments, bugs, and suggestions go to ") + "feedback@mail.example"
                + DataEngineer.Core.UiLang.T(" adresine mail olarak gider.", " by email.")
        };

        _name.SetBounds(20, 84, 240, 28);
        _email.SetBounds(280, 84, 240, 28);
        _subject.SetBounds(20, 144, 500, 28);
        // The default subject is also what Send falls back to if the user blanks this box.
        _subject.Text = DataEngineer.Core.UiText.FeedbackSubject;
        _message.SetBounds(20, 204, 500, 200);
        _message.Multiline = true;
        _message.ScrollBars = ScrollBars.Vertical;
        _message.AcceptsReturn = true;

        var account = MailAccount.Load();
        // The stored sender is copied in only when it contains '@', so an unset account leaves the
        // field empty.
        if (account.From.Contains('@'))
            _email.Text = account.From;

        _send.Location = new Point(280, 424);
        _send.Click += (_, _) => Send();
        _close.Location = new Point(410, 424);
        _close.Click += (_, _) => Close();

        // Each caption from L sits 20 px above its box, for example the caption at top 64 over the
        // box at 84.
        Controls.AddRange(new Control[] { howto, L(DataEngineer.Core.UiLang.T("Ad Soyad", "Name"), 64), _name, L(DataEngineer.Core.UiLang.T("E-posta (yanıt için)", "Email (for reply)"), 64, 280), _email, L(DataEngineer.Core.UiLang.T("Konu", "Subject"), 124), _subject, L(DataEngineer.Core.UiLang.T("Mesaj", "Message"), 184), _message, _send, _close });
    }

    private void Send()
    {
        // Trimmed, so a message of only spaces or newlines counts as empty and is refused.
        var message = _message.Text.Trim();
        if (message.Length == 0)
        {
            MessageBox.Show(this, DataEngineer.Core.UiLang.T("Mesaj yazın.", "Please write a message."), "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // With no handler, this returns before the button is disabled, so the dialog stays usable.
        if (OnSend is null)
            return;

        var subject = string.IsNullOrWhiteSpace(_subject.Text) ? DataEngineer.Core.UiText.FeedbackSubject : _subject.Text.Trim();
        // The body holds a header of name, email and a local timestamp to the minute, then a blank
        // line, then the message.
        var body = DataEngineer.Core.UiLang.T("Ad: ", "Name: ") + _name.Text.Trim() + Environment.NewLine
            + DataEngineer.Core.UiLang.T("E-posta: ", "Email: ") + _email.Text.Trim() + Environment.NewLine
            + DataEngineer.Core.UiLang.T("Tarih: ", "Date: ") + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + Environment.NewLine
            + Environment.NewLine + message;

        // Disabled until FinishSend runs, so a second click cannot start another send while one is
        // pending.
        _send.Enabled = false;
        _send.Text = DataEngineer.Core.UiText.Sending;
        OnSend(subject, body, msg =>
        {
            try
            {
                // When called off the UI thread on a live form, the finish step is queued with
                // BeginInvoke; otherwise it runs directly. Any exception here is caught and
                // dropped, so nothing is thrown back into the sender.
                if (!IsDisposed && IsHandleCreated && InvokeRequired)
                    BeginInvoke(() => FinishSend(msg));
                else
                    FinishSend(msg);
            }
            catch
            {
            }
        });
    }

    private void FinishSend(string msg)
    {
        _send.Enabled = true;
        _send.Text = DataEngineer.Core.UiText.Send;
        if (string.IsNullOrWhiteSpace(msg))
            return;

        // The raw result string is passed through the localizer before it is shown.
        MessageBox.Show(this, UiText.FeedbackEmailResult.Localized(msg), "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Only a result that reads as sent clears the message and sets DialogResult to OK, which
        // closes the modal dialog; any other result leaves the text for another try.
        if (UiText.LooksLikeSent(msg))
        {
            _message.Clear();
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// Builds a bold caption label; left defaults to 20 to match the first column of fields.
    /// </summary>
    internal static Label L(string text, int top, int left = 20) => new()
    {
        Text = text,
        Left = left,
        Top = top,
        AutoSize = true,
        Font = Theme.UiBold,
        ForeColor = Theme.TealDark
    };
}
