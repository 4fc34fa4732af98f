/*
 * A question-and-answer window over the Learn guide: each question is trimmed, echoed into the
 * read-only transcript and passed to LearnRag.AskAsync with the running history, and the answer
 * plus any sources is appended below it. The history belongs to one dialog instance and grows only
 * after an answer arrives, so a failed call leaves it as it was. Ask stays disabled for the length
 * of each call.
 */
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

/// <summary>
/// Questions about the menus, answered by LearnRag from the Learn guide (through the AI service when
/// the licence turns it on, else with the matching guide items themselves).
/// </summary>
public sealed class AssistDialog : Form
{
    private readonly TextBox _chat = new() { Name = "chat", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox _question = new() { Name = "question" };
    private readonly Button _ask = Theme.PrimaryButton(UiLang.T("Sor", "Ask"), 100);
    /// <summary>
    /// Earlier turns as (role, text) pairs, given to every AskAsync call; the current question is
    /// added only after the call returns, so the call sees the history without it.
    /// </summary>
    private readonly List<(string Role, string Text)> _history = new();

    public AssistDialog()
    {
        Text = UiText.AssistTitle;
        Width = 640;
        Height = 540;
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Theme.EnableCustomHeader(this);

        _chat.SetBounds(20, 16, 580, 380);
        _question.SetBounds(20, 412, 470, 28);
        _question.PlaceholderText = UiLang.T("Örn. Tablo Excel’e nasıl aktarılır?", "E.g. How do I send a table to Excel?");
        _ask.Name = "ask";
        _ask.Location = new Point(500, 410);
        _ask.Click += async (_, _) => await Ask();
        // Enter in the question box clicks Ask and runs the same async handler.
        AcceptButton = _ask;
        var close = Theme.GhostButton(UiText.Close, 100);
        close.Location = new Point(500, 450);
        close.Click += (_, _) => Close();
        Controls.AddRange(new Control[] { _chat, _question, _ask, close });
    }

    private async Task Ask()
    {
        var question = _question.Text.Trim();
        if (question.Length == 0)
            return;
        _question.Clear();
        // Disabled until the finally block below, so a second question cannot start while one is
        // pending.
        _ask.Enabled = false;
        Append(UiLang.T("Siz: ", "You: ") + question);
        try
        {
            var answer = await LearnRag.AskAsync(question, _history);
            _history.Add(("user", question));
            _history.Add(("assistant", answer.Text));
            Append(answer.Text);
            if (answer.Sources.Count > 0)
                Append("(" + UiLang.T("Kaynak: ", "Sources: ") + string.Join(", ", answer.Sources) + ")");
        }
        catch (Exception ex)
        {
            // The question stays in the transcript but is not added to the history.
            Append(UiLang.T("Yanıt alınamadı: ", "No answer: ") + ex.Message);
        }
        finally
        {
            _ask.Enabled = true;
        }
    }

    /// <summary>Adds a paragraph; guide texts use bare \n, which a Windows text box needs as \r\n.</summary>
    private void Append(string text)
    {
        // Normalising to \n first keeps existing pairs intact: "a\r\nb\nc" becomes "a\nb\nc" and
        // then "a\r\nb\r\nc", with no \r\r\n.
        var lines = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        // A blank line separates paragraphs; the first one gets no leading break.
        _chat.AppendText((_chat.TextLength > 0 ? "\r\n\r\n" : "") + lines);
    }
}
