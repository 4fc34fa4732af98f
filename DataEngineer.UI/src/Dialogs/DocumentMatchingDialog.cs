/*
 * Matches the given Excel rows against the session's analyzed documents and lists each hit, with
 * its row, key, document, matched field and score. The matching runs once when the form is shown
 * and again on each button press. Every run replaces Hits, which the caller reads after OK.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

public sealed class DocumentMatchingDialog : Form
{
    public List<MatchHit> Hits { get; private set; } = [];

    public DocumentMatchingDialog(WorkbookSession session, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        Text = "Document Matching";
        Width = 780;
        Height = 520;
        Theme.StyleForm(this);
        Theme.EnableCustomHeader(this);
        var note = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(12, 10, 12, 0), Text = "Excel satırları fatura no, tarih, tutar ve firma adına göre yüklenen belgelerle eşleştirilir." };
        var grid = Theme.Grid();
        grid.Columns.Add("row", "Satır");
        grid.Columns.Add("key", "Anahtar");
        grid.Columns.Add("doc", "Belge");
        grid.Columns.Add("on", "Alan");
        grid.Columns.Add("score", "Skor");
        var run = Theme.PrimaryButton("Eşleştir", 120);
        run.Click += (_, _) =>
        {
            var profiles = session.AnalyzeAll(null, default, true);
            // Each run discards the previous Hits and rebuilds the grid from the new list, so the
            // grid and Hits always show the same run.
            Hits = MatchingEngine.MatchRows(rows, profiles, 0);
            grid.Rows.Clear();
            foreach (var h in Hits)
                grid.Rows.Add(h.ExcelRow + 1, h.ExcelKey, h.DocumentName, h.MatchedOn, h.Score);
        };
        var go = Theme.PrimaryButton("Excel'e yaz", 120);
        go.Click += (_, _) => DialogResult = DialogResult.OK;
        var cancel = Theme.GhostButton("Kapat", 120);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };
        // With right-to-left flow, the first control added is rightmost: Kapat, then Excel'e yaz,
        // then Eşleştir.
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(go);
        bottom.Controls.Add(run);
        Controls.Add(grid);
        Controls.Add(bottom);
        Controls.Add(note);
        // Matching runs once when the dialog opens, so results are visible before any click.
        // PerformClick does nothing while the form is still hidden, hence Shown.
        Shown += (_, _) => run.PerformClick();
    }
}
