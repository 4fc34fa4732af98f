/*
 * Takes a free-text question, extracts answers from every document the session analyzes, and lists
 * them; the caller reads Answers after OK. Each press of the analyze button re-analyzes the
 * documents and runs the local extraction. It then sends the question plus all document texts to
 * the cloud call and puts any non-blank reply first. Answers stays empty until a run finishes, and
 * the OK button does not require a run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

public sealed class DocuMineDialog : Form
{
    /// <summary>
    /// This list is replaced on every run. It holds the local answers, plus the cloud answer at
    /// index 0 when one came back.
    /// </summary>
    public List<ExtractionAnswer> Answers { get; private set; } = [];

    public DocuMineDialog(WorkbookSession session)
    {
        Text = "DocuMine — AI Extractions";
        Width = 780;
        Height = 540;
        Theme.StyleForm(this);
        Theme.EnableCustomHeader(this);

        var box = new TextBox { Dock = DockStyle.Top, Height = 32, PlaceholderText = "Örn. Fatura tutarını ve vade tarihini çıkar" };
        var note = new Label { Dock = DockStyle.Top, Height = 36, Padding = new Padding(8, 8, 8, 0), Text = "Serbest metinli belgelerden sorunuza göre veri çıkarır. API anahtarı yoksa yerel çıkarım kullanılır." };
        var grid = Theme.Grid();
        grid.Columns.Add("q", "Soru");
        grid.Columns.Add("a", "Yanıt");
        grid.Columns.Add("d", "Belge");
        grid.Columns.Add("c", "Güven");
        var run = Theme.PrimaryButton("Analiz et", 120);
        // The grid changes only after the awaited cloud call returns. ConfigureAwait(true) resumes
        // on the UI thread, so touching grid.Rows afterward is valid.
        run.Click += async (_, _) =>
        {
            var profiles = session.AnalyzeAll(null, default, true);
            Answers = AiEngine.DocuMine(box.Text, profiles);
            // Each document adds one line, "FileName: FullText". Passing CancellationToken.None
            // means closing the dialog does not stop a request that is in flight.
            var cloud = await AiEngine.AskCloudAsync(box.Text, string.Join("\n", profiles.Select(d => d.Item1.FileName + ": " + d.Item2.FullText)), CancellationToken.None).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(cloud))
                Answers.Insert(0, new ExtractionAnswer { Question = box.Text, Answer = cloud, DocumentName = "AI", Confidence = 1 });
            grid.Rows.Clear();
            foreach (var a in Answers)
                grid.Rows.Add(a.Question, a.Answer, a.DocumentName, a.Confidence.ToString("P0"));
        };
        var go = Theme.PrimaryButton("Excel'e yaz", 120);
        go.Click += (_, _) => DialogResult = DialogResult.OK;
        var cancel = Theme.GhostButton("Kapat", 120);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        // With right-to-left flow, the first control added sits at the right edge, so the order
        // runs Kapat, Excel'e yaz, Analiz et from right to left.
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(go);
        bottom.Controls.Add(run);
        // Docking is laid out from the last-added control backward. The note therefore takes the
        // top strip, the text box sits below it, and the bottom panel claims the lower edge.
        Controls.Add(grid);
        Controls.Add(bottom);
        Controls.Add(box);
        Controls.Add(note);
    }
}
