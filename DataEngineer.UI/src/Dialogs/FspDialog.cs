/*
 * Runs the financial checks on the current and prior data once, in the constructor, and lists each
 * resulting note. The caller reads Notes after OK, and no button runs the checks again.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

public sealed class FspDialog : Form
{
    public List<string> Notes { get; }

    public FspDialog(IReadOnlyList<string[]> current, IReadOnlyList<string[]> prior)
    {
        Text = "Financial Statement Procedures";
        Width = 680;
        Height = 420;
        Theme.StyleForm(this);
        Theme.EnableCustomHeader(this);
        // The checks run before any control is built, so a slow or failing check delays or stops
        // construction of the dialog.
        Notes = AiEngine.RunFinancialChecks(current, prior);

        var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.Ui };
        foreach (var n in Notes)
            list.Items.Add(n);

        var ok = Theme.PrimaryButton("Excel'e yaz", 120);
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        var cancel = Theme.GhostButton("Kapat", 120);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12)
        };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(ok);
        // The bottom panel, added last, docks first at the lower edge, and the list fills the
        // remaining space above it.
        Controls.Add(list);
        Controls.Add(bottom);
    }
}
