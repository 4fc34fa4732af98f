/*
 * Pulls the fields of a form template from every analyzed document at once and shows one grid row
 * per result. The constructor uses the session's first template. If there is none, it creates a
 * six-field default, stores it and saves the session, so just opening the dialog can persist
 * state. The run button fills Rows and rebuilds the grid columns from the keys of the first
 * result; the caller reads Template and Rows after OK.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

public sealed class FormExtractionDialog : Form
{
    public FormTemplate Template { get; }
    public List<Dictionary<string, string>> Rows { get; private set; } = [];

    public FormExtractionDialog(WorkbookSession session)
    {
        Text = "Form Extraction";
        Width = 820;
        Height = 560;
        Theme.StyleForm(this);
        Theme.EnableCustomHeader(this);
        // When templates exist, the first one is used exactly as stored, and its fields are not
        // touched.
        Template = session.State.Templates.FirstOrDefault() ?? new FormTemplate { Name = "Fatura" };
        if (session.State.Templates.Count == 0)
        {
            Template.Fields.AddRange(
            [
                new FormFieldMap { Name = "Fatura No" },
                new FormFieldMap { Name = "Tarih" },
                new FormFieldMap { Name = "Firma" },
                new FormFieldMap { Name = "Vergi No" },
                new FormFieldMap { Name = "Tutar" },
                new FormFieldMap { Name = "Para Birimi" }
            ]);
            session.State.Templates.Add(Template);
            // Saving persists the new default template, so the next time the dialog opens it finds
            // a template and skips this block.
            session.Save();
        }

        var grid = Theme.Grid();
        var run = Theme.PrimaryButton("Toplu çıkar", 130);
        run.Click += (_, _) =>
        {
            var profiles = session.AnalyzeAll(null, default, true);
            Rows = MatchingEngine.ExtractForms(profiles, Template);
            // Clearing the columns of a DataGridView also removes its rows. An empty result
            // therefore leaves a blank grid rather than stale data.
            grid.Columns.Clear();
            if (Rows.Count == 0) return;
            // Columns come only from the first dictionary's keys, and each row's values are placed
            // by position. Every dictionary must therefore list its values in the same key order
            // as the first.
            foreach (var col in Rows[0].Keys)
                grid.Columns.Add(col, col);
            foreach (var r in Rows)
                grid.Rows.Add(r.Values.Cast<object>().ToArray());
        };
        var go = Theme.PrimaryButton("Excel'e yaz", 120);
        go.Click += (_, _) => DialogResult = DialogResult.OK;
        var cancel = Theme.GhostButton("Kapat", 120);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(go);
        bottom.Controls.Add(run);
        var note = new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 10, 12, 0), Text = "Sabit formattaki fatura / makbuz / sözleşmelerden alanları aynı anda çeker." };
        Controls.Add(grid);
        Controls.Add(bottom);
        Controls.Add(note);
    }
}
