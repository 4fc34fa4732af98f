/*
 * A modal picker that collects documents to import, each with its own target folder and overwrite
 * flag, in SelectedFiles. Files come in one by one through a file dialog, or from a whole folder
 * tree, where each file's subfolder path is added under the chosen folder name. AddItem drops
 * repeat paths. When OK is pressed, ConfirmOverwrites asks about names that already exist in the
 * library and rebuilds SelectedFiles from the answers. It closes with OK only if at least one file
 * is left.
 */
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

/// <summary>
/// One file to import. Folder is fixed when the file is added, and Overwrite is set only by
/// ConfirmOverwrites.
/// </summary>
public sealed class ImportItem
{
    public string Path { get; init; } = "";
    public string Folder { get; init; } = UiText.GeneralFolder;
    public bool Overwrite { get; init; }
}

public sealed class ImportDocumentsDialog : Form
{
    public List<ImportItem> SelectedFiles { get; } = new();
    /// <summary>
    /// Read from the folder box when OK is pressed; each item still keeps the folder it was added
    /// with.
    /// </summary>
    public string FolderName { get; private set; } = UiText.GeneralFolder;

    public ImportDocumentsDialog()
    {
        Text = UiText.RibbonLabel("btnImport");
        Width = 560;
        Height = 360;
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Kept above other windows and out of the taskbar.
        TopMost = true;
        ShowInTaskbar = false;
        Theme.EnableCustomHeader(this);

        var hint = new Label
        {
            Text = DataEngineer.Core.UiLang.T("PDF, Word, metin veya görselleri seçin. Dosyalar kayıt klasörüne kopyalanır ve sonraki Excel açılışında otomatik yüklenir.", "Choose PDF, Word, text, or image files. They are copied to the save folder and load automatically the next time Excel opens."),
            Left = 20,
            Top = 18,
            Width = 500,
            Height = 40
        };

        var list = new ListBox { Left = 20, Top = 62, Width = 500, Height = 148 };

        var folder = new TextBox { Left = 20, Top = 226, Width = 220, Text = UiText.GeneralFolder };
        var folderLabel = new Label { Text = DataEngineer.Core.UiLang.T("Klasör", "Folder"), Left = 20, Top = 208, AutoSize = true };
        var add = Theme.GhostButton(DataEngineer.Core.UiLang.T("Dosya ekle", "Add files"), 120);
        add.Location = new Point(260, 224);
        var addFolder = Theme.GhostButton(DataEngineer.Core.UiLang.T("Klasör ekle", "Add folder"), 120);
        addFolder.Location = new Point(390, 224);

        var ok = Theme.PrimaryButton(UiText.RibbonLabel("btnImport"), 120);
        ok.Location = new Point(290, 268);
        var cancel = Theme.GhostButton(UiText.Cancel, 120);
        cancel.Location = new Point(420, 268);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;

        ok.Click += (_, _) =>
        {
            // A blank folder box falls back to the general folder, the same rule used when files
            // are added.
            FolderName = string.IsNullOrWhiteSpace(folder.Text) ? UiText.GeneralFolder : folder.Text.Trim();
            if (SelectedFiles.Count == 0)
            {
                MessageBox.Show(this, DataEngineer.Core.UiLang.T("Önce dosya ekleyin.", "Add files first."), "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // On Cancel, or when every file is skipped, the dialog stays open and SelectedFiles is
            // unchanged.
            if (!ConfirmOverwrites())
                return;

            DialogResult = DialogResult.OK;
        };

        add.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog
            {
                Filter = DocumentFormats.OpenFilter,
                Multiselect = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            // The target is read at click time, so changing the box later does not move files
            // already in the list.
            var target = string.IsNullOrWhiteSpace(folder.Text) ? UiText.GeneralFolder : folder.Text.Trim();
            foreach (var path in dialog.FileNames)
                AddItem(list, path, target);
        };

        addFolder.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = DataEngineer.Core.UiLang.T("Fatura klasörünü seçin", "Choose an invoice folder")
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            var root = dialog.SelectedPath;
            // Trailing separators are trimmed first so a path ending in a separator still yields
            // its last folder name; an empty name falls back to the general folder.
            var defaultName = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            folder.Text = string.IsNullOrWhiteSpace(defaultName) ? UiText.GeneralFolder : defaultName;

            // Each pattern is searched through all subfolders. A file matched by more than one
            // pattern is dropped by AddItem's path check.
            foreach (var pattern in DocumentFormats.SearchPatterns())
            {
                foreach (var path in Directory.GetFiles(root, pattern, SearchOption.AllDirectories))
                {
                    var relativeDir = Path.GetRelativePath(root, Path.GetDirectoryName(path)!);
                    // A file in root\Q1\a.pdf, with the box reading Invoices, goes to Invoices\Q1;
                    // files directly in root go to Invoices.
                    var itemFolder = relativeDir is "." or "" ? folder.Text : Path.Combine(folder.Text, relativeDir);
                    AddItem(list, path, itemFolder);
                }
            }
        };

        Controls.AddRange(new Control[]
        {
            hint,
            list,
            folderLabel,
            folder,
            add,
            addFolder,
            ok,
            cancel
        });
    }

    /// <summary>Same filenames must be confirmed once — batch Yes/No shortcuts avoid rapid duplicate prompts.</summary>
    private bool ConfirmOverwrites()
    {
        var kept = new List<ImportItem>();
        var applyOverwriteToRest = false;

        foreach (var item in SelectedFiles)
        {
            // Files with no name clash are kept as they are, without a prompt.
            if (!DocumentLibrary.WouldOverwrite(item.Path, item.Folder))
            {
                kept.Add(item);
                continue;
            }

            var fileName = Path.GetFileName(item.Path);
            DialogResult answer;
            // Once the user has agreed to overwrite all remaining clashes, each later clash is
            // taken as Yes without asking.
            if (applyOverwriteToRest)
            {
                answer = DialogResult.Yes;
            }
            else
            {
                var prompt = DataEngineer.Core.UiLang.T("'" + fileName + "' kayıt klasöründe aynı isimle zaten var.\nÜzerine yazılsın mı?", "'" + fileName + "' already exists in the save folder.\nOverwrite it?");
                answer = MessageBox.Show(this, prompt, "Data Engineer", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            }

            if (answer == DialogResult.Cancel)
                return false;

            if (answer == DialogResult.Yes)
            {
                if (!applyOverwriteToRest)
                {
                    // Scans only the items after the current one, found by reference, so the batch
                    // question appears only if another clash is still ahead.
                    var hasLaterDuplicates = false;
                    var pastCurrent = false;
                    foreach (var other in SelectedFiles)
                    {
                        if (!pastCurrent)
                        {
                            if (ReferenceEquals(other, item))
                                pastCurrent = true;
                            continue;
                        }

                        if (DocumentLibrary.WouldOverwrite(other.Path, other.Folder))
                        {
                            hasLaterDuplicates = true;
                            break;
                        }
                    }

                    if (hasLaterDuplicates)
                    {
                        // Answering No here does not skip later files; each one is then asked
                        // about on its own.
                        applyOverwriteToRest = MessageBox.Show(
                            this,
                            DataEngineer.Core.UiLang.T("Aynı isimdeki diğer dosyaların da üzerine yazılsın mı?", "Overwrite other files with the same names too?"),
                            "Data Engineer",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) == DialogResult.Yes;
                    }
                }

                // A new item is made because the properties are init-only; it keeps path and
                // folder and sets Overwrite.
                kept.Add(new ImportItem { Path = item.Path, Folder = item.Folder, Overwrite = true });
                continue;
            }

            // No → skip this file
        }

        // If the user said No to every clash and nothing else was selected, nothing is left and OK
        // is refused.
        if (kept.Count == 0)
        {
            MessageBox.Show(this, DataEngineer.Core.UiLang.T("İçe aktarılacak dosya kalmadı.", "There are no files left to import."), "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // The list is replaced only after all answers are in, so skipped files drop out and the
        // flagged copies replace the originals.
        SelectedFiles.Clear();
        SelectedFiles.AddRange(kept);
        return true;
    }

    private void AddItem(ListBox list, string path, string folder)
    {
        // Paths are compared without regard to case, so the same file added again keeps its first
        // folder and list entry.
        if (SelectedFiles.Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)))
            return;

        SelectedFiles.Add(new ImportItem { Path = path, Folder = folder });
        list.Items.Add($"{folder}  ·  {Path.GetFileName(path)}");
    }
}
