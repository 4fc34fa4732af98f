/*
 * Reconciles two key/value lists once, when the dialog is built, and shows each result row with
 * its status and difference. Result is that same list, which the caller writes after OK.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

public sealed class ReconciliationDialog : Form
{
    public List<ReconciliationRow> Result { get; private set; } = [];

    public ReconciliationDialog(IReadOnlyList<(string key, string value)> left, IReadOnlyList<(string key, string value)> right)
    {
        Text = "Reconciliation / Mutabakat";
        Width = 820;
        Height = 520;
        Theme.StyleForm(this);
        Theme.EnableCustomHeader(this);
        Result = ReconciliationEngine.Reconcile(left, right);
        var grid = Theme.Grid();
        grid.Columns.Add("key", "Anahtar");
        grid.Columns.Add("left", "Sol");
        grid.Columns.Add("right", "Sağ");
        grid.Columns.Add("status", "Durum");
        grid.Columns.Add("diff", "Fark");
        foreach (var r in Result)
            grid.Rows.Add(r.Key, r.Left, r.Right, r.Status, r.Difference?.ToString("N2") ?? "");
        var ok = Theme.PrimaryButton("Excel'e yaz", 120);
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        var cancel = Theme.GhostButton("Kapat", 120);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };
        // Right-to-left flow puts Kapat at the right edge, with Excel'e yaz to its left.
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(ok);
        Controls.Add(grid);
        Controls.Add(bottom);
    }
}
