/*
 * Lists LearnKnowledge.Lessons by title and, on each selection, shows that lesson's title, a
 * picture from LearnArt.RenderShot at the picture box's size, and its numbered steps followed by
 * its body. The list index is used directly as the lesson index, so the list must be filled in the
 * same order as Lessons. Selecting index 0 at the end of the constructor shows the first lesson on
 * opening.
 */
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

/// <summary>The built-in guide: one lesson of LearnKnowledge at a time, with its LearnArt picture.</summary>
public sealed class LearnDialog : Form
{
    private readonly ListBox _lessons = new() { Name = "lessons", IntegralHeight = false };
    private readonly PictureBox _picture = new() { Name = "lessonPicture", SizeMode = PictureBoxSizeMode.Normal };
    private readonly Label _title = new() { Name = "lessonTitle", Font = Theme.Title, ForeColor = Theme.TealDark };
    private readonly TextBox _text = new() { Name = "lessonText", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

    public LearnDialog()
    {
        Text = UiText.LearnTitle;
        Width = 820;
        Height = 600;
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Theme.EnableCustomHeader(this);

        _lessons.SetBounds(20, 16, 200, 480);
        foreach (var lesson in LearnKnowledge.Lessons)
            _lessons.Items.Add(lesson.Title);
        _title.SetBounds(240, 16, 540, 24);
        _picture.SetBounds(240, 44, 540, 300);
        _text.SetBounds(240, 352, 540, 144);
        var close = Theme.GhostButton(UiText.Close, 100);
        close.Location = new Point(680, 508);
        close.Click += (_, _) => Close();

        _lessons.SelectedIndexChanged += (_, _) => ShowLesson(_lessons.SelectedIndex);
        // The picture box holds the last rendered image, which is released together with the form.
        Disposed += (_, _) => _picture.Image?.Dispose();
        Controls.AddRange(new Control[] { _lessons, _title, _picture, _text, close });
        // With no lessons nothing is selected and the right side stays empty.
        if (_lessons.Items.Count > 0)
            _lessons.SelectedIndex = 0;
    }

    private void ShowLesson(int index)
    {
        // SelectedIndex is -1 when the selection is cleared, which this guard skips.
        if (index < 0 || index >= LearnKnowledge.Lessons.Count)
            return;
        var lesson = LearnKnowledge.Lessons[index];
        _title.Text = lesson.Title;
        var old = _picture.Image;
        _picture.Image = LearnArt.RenderShot(lesson.Art, _picture.Width, _picture.Height);
        // The previous image is disposed only after the new one is in place, so each lesson change
        // releases one bitmap.
        old?.Dispose();
        // Numbering starts at 1: steps "Open" and "Save" give "1. Open\r\n2. Save", then a blank
        // line, then the body.
        var steps = lesson.Steps.Select((step, i) => (i + 1) + ". " + step);
        _text.Text = string.Join("\r\n", steps) + "\r\n\r\n" + lesson.Body;
    }
}
