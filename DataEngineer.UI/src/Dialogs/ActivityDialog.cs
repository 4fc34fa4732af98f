/*
 * Shows a read-only list of activity entries in a resizable grid, newest first, with one close
 * button. The constructor builds every control and fills the grid once from the given list, and
 * nothing refreshes it later. Editing is blocked at several points: each column is read-only,
 * cells can only be edited from code, clipboard copy is disabled, and a key override swallows
 * Delete, Ctrl+V and Ctrl+X before they reach the grid.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

public sealed class ActivityDialog : Form
{
    public ActivityDialog(IReadOnlyList<ActivityEntry> rows)
    {
        Text = UiLang.T("Çalışma izleme", "Work tracking");
        Width = 920;
        Height = 520;
        MinimizeBox = false;
        MaximizeBox = true;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        ShowInTaskbar = false;
        Theme.StyleForm(this);
        Theme.EnableCustomHeader(this);

        var note = new Label
        {
            Left = 16,
            Top = 12,
            Width = 700,
            Height = 22,
            ForeColor = Theme.Muted,
            Text = UiLang.T("Kayıtlar otomatik yazılır. Elle ekleme, silme veya düzenleme yok.", "Entries are written automatically. No manual add, delete, or edit.")
        };

        var grid = Theme.Grid();
        grid.AllowUserToResizeRows = false;
        grid.MultiSelect = false;
        // With clipboard copy disabled, Ctrl+C in the grid copies nothing, so entries cannot be
        // taken out through the clipboard.
        grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
        grid.EditMode = DataGridViewEditMode.EditProgrammatically;
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiLang.T("Zaman", "Time"), FillWeight = 18, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiLang.T("Kullanıcı", "User"), FillWeight = 16, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiLang.T("İşlem adı", "Operation"), FillWeight = 18, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiLang.T("İşlenen belge / klasör", "Document / folder"), FillWeight = 28, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiLang.T("Çalışılan sayfa", "Worksheet"), FillWeight = 20, ReadOnly = true });

        // The list is walked in reverse, so its last element becomes the top row. For example,
        // entries [A, B, C] are shown as C, B, A. The explicit Enumerable.Reverse call leaves the
        // caller's list unchanged.
        foreach (var entry in System.Linq.Enumerable.Reverse(rows))
            grid.Rows.Add(
                entry.At.ToString("dd.MM.yyyy HH:mm:ss"),
                entry.User,
                ActivityLog.ActionLabel(entry.Action),
                entry.Target,
                entry.Sheet);

        // The panel is anchored on all four sides, so it stretches with the form while the note
        // above keeps a fixed size.
        var panel = new Panel { Left = 16, Top = 40, Width = 872, Height = 380, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        panel.Controls.Add(grid);

        var ok = Theme.PrimaryButton(UiText.Close, 110);
        // Anchoring right and bottom keeps the button in the lower-right corner on resize. Its
        // right edge, 778 + 110 = 888, lines up with the panel's right edge, 16 + 872.
        ok.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        ok.Left = 778;
        ok.Top = 430;
        ok.Click += (_, _) => Close();

        Controls.Add(note);
        Controls.Add(panel);
        Controls.Add(ok);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks the key as handled, so it never reaches the focused control. Only
        // these exact combinations are caught: Shift+Delete or Ctrl+Shift+V produce a different
        // keyData and fall through to the base handling.
        if (keyData == Keys.Delete || keyData == (Keys.V | Keys.Control) || keyData == (Keys.X | Keys.Control))
            return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
