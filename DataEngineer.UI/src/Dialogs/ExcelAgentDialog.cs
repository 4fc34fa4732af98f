/*
 * Collects a free-text instruction and turns it into a list of step strings, then closes with OK.
 * The caller reads Instruction and Steps afterward. If the dialog is cancelled, both keep their
 * empty defaults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

public sealed class ExcelAgentDialog : Form
{
    public List<string> Steps { get; private set; } = [];
    public string Instruction { get; private set; } = "";

    public ExcelAgentDialog()
    {
        Text = "Excel Agents — AI Copilot";
        Width = 640;
        Height = 380;
        Theme.StyleForm(this);
        Theme.EnableCustomHeader(this);
        var note = new Label { Left = 20, Top = 16, Width = 580, Height = 36, Text = "Doğal dilde denetim adımlarını yazın. Data Engineer bunları Excel içinde sırayla çalıştırır." };
        var box = new TextBox { Multiline = true, Left = 20, Top = 56, Width = 580, Height = 160, PlaceholderText = "Örn. Tüm faturaları eşleştir, tutarları doğrula ve farkları işaretle" };
        var run = Theme.PrimaryButton("Çalıştır", 120);
        run.Location = new System.Drawing.Point(350, 290);
        // Both properties are set before DialogResult. Setting DialogResult closes the modal form,
        // so the values are ready when ShowDialog returns.
        run.Click += (_, _) =>
        {
            Instruction = box.Text;
            Steps = AiEngine.SuggestAgentSteps(box.Text).ToList();
            DialogResult = DialogResult.OK;
        };
        var cancel = Theme.GhostButton("İptal", 120);
        cancel.Location = new System.Drawing.Point(480, 290);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        // Every control uses a fixed position with no anchoring, so the buttons do not move if the
        // form is resized.
        Controls.AddRange(new Control[] { note, box, run, cancel });
    }
}
