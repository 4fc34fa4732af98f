/*
 * Shows the session's imported documents as a folder tree and a file grid, and lets the user
 * change the library's save folder and import, delete, export or move documents. Reload rebuilds
 * the tree from _session.State.Documents and selects the node for the requested folder, or the
 * "All" node if none matches. FillFiles then fills the grid with rows whose Tag is the matching
 * ImportedDocument, and SelectAllFiles selects them. Each action reads documents back from those
 * row tags, changes them through the session, and calls Reload so the counts and rows reflect the
 * new state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DataEngineer.Core;

namespace DataEngineer.UI.Dialogs;

/// <summary>
/// The document library in two panes: folders on the left, documents on the right.
/// The save folder can be changed at the top; documents can be imported, deleted,
/// exported or moved to another folder.
/// </summary>
public sealed class OrganizeDialog : Form
{
    /// <summary>
    /// Supplies the document list through State.Documents and performs import, removal and saving;
    /// every list in the dialog is read from it.
    /// </summary>
    private readonly WorkbookSession _session;
    private readonly TreeView _folders;
    private readonly DataGridView _files;
    private readonly TextBox _folderBox;
    private readonly TextBox _pathBox;
    /// <summary>
    /// True only while Reload rebuilds the tree, so AfterSelect events raised by clearing and
    /// reselecting nodes do not refill the grid halfway through.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The Tag of the current tree node: "all" or a folder display name. Null or blank is treated
    /// as all documents by VisibleDocuments and Reload.
    /// </summary>
    private string _selectedFolder;

    public OrganizeDialog(WorkbookSession session)
    {
        _session = session;
        Text = UiText.RibbonLabel("btnOrganize");
        Width = 860;
        Height = 600;
        MinimumSize = new Size(640, 420);
        Theme.StyleForm(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Theme.EnableCustomHeader(this);

        // Docked controls are laid out from the last one added, so adding the hint, then the row,
        // then the label stacks them as label, row, hint from top to bottom.
        var pathBar = new Panel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(12, 10, 12, 8) };
        var pathLabel = new Label
        {
            Text = UiLang.T("Kayıt yolu", "Save folder"), Dock = DockStyle.Top, Height = 20,
            Font = Theme.UiBold, ForeColor = Theme.TealDark,
        };
        var pathHint = new Label
        {
            Text = UiLang.T(
                "İçe aktarılan belgeler bu klasöre kaydedilir ve Excel açılınca otomatik yüklenir.",
                "Imported documents are saved in this folder and load automatically when Excel opens."),
            Dock = DockStyle.Bottom, Height = 22, ForeColor = Theme.Muted,
        };
        var pathRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 36, ColumnCount = 3, RowCount = 1,
            Padding = new Padding(0, 2, 0, 0),
        };
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108f));
        pathRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        // Starts at the current library root; an edited path only takes effect when SavePath runs.
        _pathBox = new TextBox { Dock = DockStyle.Fill, Text = DocumentLibrary.Root };
        var browse = Theme.GhostButton(UiLang.T("Klasör seç", "Choose folder"), 110);
        browse.Dock = DockStyle.Fill;
        browse.Margin = new Padding(8, 0, 0, 0);
        var savePath = Theme.PrimaryButton(UiText.Save, 100);
        savePath.Dock = DockStyle.Fill;
        savePath.Margin = new Padding(8, 0, 0, 0);
        browse.Click += (_, _) => BrowsePath();
        savePath.Click += (_, _) => SavePath();
        pathRow.Controls.Add(_pathBox, 0, 0);
        pathRow.Controls.Add(browse, 1, 0);
        pathRow.Controls.Add(savePath, 2, 0);
        pathBar.Controls.Add(pathHint);
        pathBar.Controls.Add(pathRow);
        pathBar.Controls.Add(pathLabel);

        _folders = new TreeView
        {
            Dock = DockStyle.Fill, HideSelection = false, FullRowSelect = true, ShowLines = true, Font = Theme.Ui,
        };
        // Choosing a folder node filters the grid and selects every row in it, so export, delete
        // and move then act on that whole folder.
        _folders.AfterSelect += (_, e) =>
        {
            if (_loading)
            {
                return;
            }
            // With no node the tag is null, which VisibleDocuments treats as all documents.
            _selectedFolder = e.Node?.Tag as string;
            FillFiles();
            SelectAllFiles();
        };

        _files = Theme.Grid();
        _files.MultiSelect = true;
        _files.Columns.Add("file", UiLang.T("Belge", "Document"));
        _files.Columns.Add("folder", UiLang.T("Klasör", "Folder"));
        _files.Columns.Add("pages", UiLang.T("Sayfa", "Pages"));
        _files.Columns.Add("ocr", UiLang.T("Aranabilir", "Searchable"));
        // Setting Handled stops the grid's own key handling; Delete goes through the same
        // confirmation as the Delete button.
        _files.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                e.Handled = true;
                SelectAllFiles();
            }
            else if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                DeleteSelected();
            }
        };

        var leftPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 12, 4, 8) };
        var rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 12, 12, 8) };
        var foldersLabel = new Label
        {
            Text = UiLang.T("Klasörler", "Folders"), Dock = DockStyle.Top, Height = 22,
            Font = Theme.UiBold, ForeColor = Theme.TealDark,
        };
        var filesLabel = new Label
        {
            Text = UiLang.T("Dosyalar", "Files"), Dock = DockStyle.Top, Height = 22,
            Font = Theme.UiBold, ForeColor = Theme.TealDark,
        };
        leftPanel.Controls.Add(_folders);
        leftPanel.Controls.Add(foldersLabel);
        rightPanel.Controls.Add(_files);
        rightPanel.Controls.Add(filesLabel);

        var split = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(4, 0, 4, 0),
        };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260f));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        split.Controls.Add(leftPanel, 0, 0);
        split.Controls.Add(rightPanel, 1, 0);

        // Holds the target folder name for MoveSelected, which trims it before use.
        _folderBox = new TextBox { Width = 160, Height = 28 };
        var importBtn = Theme.PrimaryButton(UiText.RibbonLabel("btnImport"), 110);
        var selAllBtn = Theme.GhostButton(UiText.Viewer.SelectAll, 110);
        var deleteBtn = Theme.GhostButton(UiText.Delete, 90);
        var exportBtn = Theme.GhostButton(UiText.RibbonLabel("btnExport"), 110);
        var moveBtn = Theme.PrimaryButton(UiLang.T("Klasöre taşı", "Move to folder"), 130);
        importBtn.Click += (_, _) => ImportMore();
        selAllBtn.Click += (_, _) => SelectAllFiles();
        deleteBtn.Click += (_, _) => DeleteSelected();
        exportBtn.Click += (_, _) => ExportSelected();
        moveBtn.Click += (_, _) => MoveSelected();

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(12, 10, 12, 10), WrapContents = false,
        };
        actions.Controls.Add(importBtn);
        actions.Controls.Add(selAllBtn);
        actions.Controls.Add(deleteBtn);
        actions.Controls.Add(exportBtn);
        actions.Controls.Add(new Label
            { Text = UiLang.T("Yeni klasör:", "New folder:"), AutoSize = true, Padding = new Padding(16, 8, 8, 0) });
        actions.Controls.Add(_folderBox);
        actions.Controls.Add(moveBtn);

        // The fill-docked split is added first so the action bar and path bar claim their edges
        // before it takes the remaining space.
        Controls.Add(split);
        Controls.Add(actions);
        Controls.Add(pathBar);
        // The first fill happens when the dialog is shown, starting on the "All" node.
        Shown += (_, _) => Reload("all");
    }

    /// <summary>Let the user pick the folder where imported documents are saved.</summary>
    private void BrowsePath()
    {
        // Falls back to the default root when the typed path is not an existing directory.
        using var dialog = new FolderBrowserDialog
        {
            Description = UiLang.T("Kayıt klasörünü seçin", "Choose the save folder"),
            SelectedPath = Directory.Exists(_pathBox.Text) ? _pathBox.Text : DocumentLibrary.DefaultRoot,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _pathBox.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Stores the path, then reads Root back into the box so it shows the value the library
    /// actually holds, then rescans, rebinds the session state and saves. If any step throws, the
    /// error is shown and steps already done are kept.
    /// </summary>
    private void SavePath()
    {
        try
        {
            DocumentLibrary.WritePath(_pathBox.Text);
            _pathBox.Text = DocumentLibrary.Root;
            DocumentLibrary.Rescan();
            DocumentLibrary.Bind(_session.State);
            _session.Save();
            Reload("all");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, UiLang.T("Yol kaydedilemedi: ", "Could not save the path: ") + ex.Message,
                "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Import the files chosen in the import dialog into the library.</summary>
    private void ImportMore()
    {
        using var dialog = new ImportDocumentsDialog();
        // A cancelled dialog or an empty selection leaves the library untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedFiles.Count == 0)
        {
            return;
        }
        // After each successful import this becomes that document's folder, with blank mapped to
        // the general folder. The dialog therefore reopens on the last file that imported; for
        // example, if the third of three fails, it reopens on the second's folder.
        var lastFolder = _selectedFolder;
        var errors = new List<string>();
        foreach (var item in dialog.SelectedFiles)
        {
            try
            {
                var imported = _session.ImportFile(item.Path, item.Folder, item.Overwrite);
                lastFolder = string.IsNullOrWhiteSpace(imported.Folder)
                    ? UiText.GeneralFolder
                    : imported.Folder;
            }
            catch (Exception ex)
            {
                // One failing file does not stop the rest; each failure is recorded as "name:
                // message".
                errors.Add(Path.GetFileName(item.Path) + ": " + ex.Message);
            }
        }
        Reload(lastFolder);
        if (errors.Count > 0)
        {
            MessageBox.Show(this, UiLang.T("Bazı dosyalar kopyalanamadı:\n", "Some files could not be copied:\n")
                + string.Join("\n", errors), "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Ask the user to confirm before removing the selected documents.</summary>
    private void DeleteSelected()
    {
        // Uses only the selected rows, not DocumentsToActOn, so a folder with nothing selected
        // deletes nothing.
        var targets = SelectedDocuments();
        if (targets.Count == 0)
        {
            MessageBox.Show(this,
                UiLang.T("Silinecek belge seçin.", "Select a document to delete."),
                "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Lists at most eight names; with twelve selected, eight bullets are shown followed by "•
        // …".
        var listing = string.Join("\n", targets.Take(8).Select(d => "• " + d.FileName));
        if (targets.Count > 8)
        {
            listing += "\n• …";
        }
        var prompt = targets.Count == 1
            ? UiLang.T($"'{targets[0].FileName}' silinsin mi?\n\nBu işlem geri alınamaz.",
                $"Delete '{targets[0].FileName}'?\n\nThis cannot be undone.")
            : UiLang.T($"{targets.Count} belge silinsin mi?\n\n{listing}\n\nBu işlem geri alınamaz.",
                $"Delete {targets.Count} documents?\n\n{listing}\n\nThis cannot be undone.");
        // Button2 makes No the default, so pressing Enter cancels the delete.
        var answer = MessageBox.Show(this, prompt, "Data Engineer",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
        {
            return;
        }
        foreach (var target in targets)
        {
            _session.RemoveDocument(target.Id);
        }
        // If the folder is now empty, Reload finds no matching node and falls back to "All".
        Reload(_selectedFolder);
    }

    /// <summary>Select every row and focus the grid so ‘select all’ is clearly visible.</summary>
    private void SelectAllFiles()
    {
        // Returns early on an empty grid, because there is no row to focus.
        if (_files.Rows.Count == 0)
        {
            return;
        }
        _files.ClearSelection();
        foreach (DataGridViewRow row in _files.Rows)
        {
            row.Selected = true;
        }
        try
        {
            // Putting the current cell on the first row lets the grid show focus once it is
            // focused; any exception here is ignored.
            _files.CurrentCell = _files.Rows[0].Cells[0];
        }
        catch
        {
            // No visible cell to focus.
        }
        _files.Focus();
    }

    /// <summary>Copy the selected (or current folder's) documents to a user-chosen folder.</summary>
    private void ExportSelected()
    {
        // Falls back to the whole current folder when no rows are selected.
        var targets = DocumentsToActOn();
        if (targets.Count == 0)
        {
            MessageBox.Show(this,
                UiLang.T("Dışa aktarılacak belge seçin.", "Select a document to export."),
                "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new FolderBrowserDialog
        {
            Description = UiLang.T("Dışa aktarılacak klasör", "Folder to export to"),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        var exported = 0;
        var errors = new List<string>();
        foreach (var doc in targets)
        {
            try
            {
                // A document without a file on disk is listed by name only and is not counted as
                // exported.
                if (string.IsNullOrWhiteSpace(doc.FullPath) || !File.Exists(doc.FullPath))
                {
                    errors.Add(doc.FileName);
                    continue;
                }
                // Keeps folder grouping in the export: a.pdf in folder Reports goes to
                // <chosen>/Reports/a.pdf, and a blank folder uses the general folder name.
                var ownFolder = Path.Combine(dialog.SelectedPath, FolderOf(doc));
                Directory.CreateDirectory(ownFolder);
                var dest = UniqueDest(ownFolder, doc.FileName);
                // UniqueDest has already chosen a free name, so copying without overwrite does not
                // replace an existing file.
                File.Copy(doc.FullPath, dest, overwrite: false);
                exported++;
            }
            catch (Exception ex)
            {
                errors.Add(doc.FileName + ": " + ex.Message);
            }
        }
        var message = exported + UiLang.T(" belge dışa aktarıldı.", " documents exported.");
        if (errors.Count > 0)
        {
            message += "\n" + UiLang.T("Aktarılamayanlar:\n", "Could not export:\n") + string.Join("\n", errors);
        }
        MessageBox.Show(this, message, "Data Engineer", MessageBoxButtons.OK,
            errors.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>Selected rows, or every document in the current folder when none are selected.</summary>
    private List<ImportedDocument> DocumentsToActOn()
    {
        var targets = SelectedDocuments();
        // The fallback applies only to a specific folder node, so an empty selection under "All"
        // yields nothing.
        if (targets.Count == 0 && !string.IsNullOrWhiteSpace(_selectedFolder) && _selectedFolder != "all")
        {
            targets = DocumentsInFolder(_selectedFolder).ToList();
        }
        return targets;
    }

    /// <summary>Pick a copy name that does not already exist in the folder.</summary>
    private static string UniqueDest(string dir, string fileName)
    {
        var candidate = Path.Combine(dir, fileName);
        if (!File.Exists(candidate))
        {
            return candidate;
        }
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var i = 2; i < 1000; i++)
        {
            candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
        return Path.Combine(dir, $"{stem}-{Guid.NewGuid():N}{ext}");
    }

    private void MoveSelected()
    {
        // Both the name check and the selection check must pass before any document changes.
        var folder = _folderBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(folder))
        {
            MessageBox.Show(this, UiLang.T("Yeni klasör adını yazın.", "Enter a new folder name."),
                "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var selected = SelectedDocuments();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, UiLang.T("Taşınacak belge seçin.", "Select a document to move."),
                "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        foreach (var doc in selected)
        {
            // The row Tag is the same instance held in State.Documents, so this changes the
            // session's document, and Save persists it. This method does not touch the files on
            // disk.
            doc.Folder = folder;
        }
        _session.Save();
        // Opens the target folder node, matched case-insensitively.
        Reload(folder);
    }

    private List<ImportedDocument> SelectedDocuments()
    {
        var docs = new List<ImportedDocument>();
        // Only rows tagged with an ImportedDocument count, in the order SelectedRows returns them.
        foreach (DataGridViewRow row in _files.SelectedRows)
        {
            if (row.Tag is ImportedDocument doc)
            {
                docs.Add(doc);
            }
        }
        return docs;
    }

    /// <summary>
    /// Compares with FolderOf, so documents with a blank folder match the general folder name, and
    /// "Reports" matches "reports".
    /// </summary>
    private IEnumerable<ImportedDocument> DocumentsInFolder(string folder) =>
        _session.State.Documents.Where(d =>
            string.Equals(FolderOf(d), folder, StringComparison.OrdinalIgnoreCase));

    private IEnumerable<ImportedDocument> VisibleDocuments()
    {
        if (string.IsNullOrWhiteSpace(_selectedFolder) || _selectedFolder == "all")
        {
            return _session.State.Documents;
        }
        return DocumentsInFolder(_selectedFolder);
    }

    /// <summary>
    /// The single mapping from a blank folder to the general folder name, shared by grouping,
    /// filtering, display and export.
    /// </summary>
    private static string FolderOf(ImportedDocument doc) =>
        string.IsNullOrWhiteSpace(doc.Folder) ? UiText.GeneralFolder : doc.Folder;

    private void Reload(string selectFolder)
    {
        // A null or blank request becomes "all"; the value is corrected further down if no node
        // matches.
        _selectedFolder = string.IsNullOrWhiteSpace(selectFolder) ? "all" : selectFolder;
        _loading = true;
        _folders.BeginUpdate();
        _folders.Nodes.Clear();
        var all = _session.State.Documents;
        // The label includes the count, for example "All  (5)"; matching uses the Tag, never the
        // label.
        var allNode = new TreeNode(UiLang.T("Tümü", "All") + "  (" + all.Count + ")")
        {
            Tag = "all", NodeFont = Theme.UiBold,
        };
        _folders.Nodes.Add(allNode);
        TreeNode selectedNode = allNode;
        // GroupBy uses the default string comparer, so folder names differing only in case become
        // separate nodes, sorted case-insensitively.
        foreach (var group in all.GroupBy(FolderOf).OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            var node = new TreeNode(group.Key + "  (" + group.Count() + ")") { Tag = group.Key };
            allNode.Nodes.Add(node);
            if (string.Equals(group.Key, _selectedFolder, StringComparison.OrdinalIgnoreCase))
            {
                selectedNode = node;
            }
        }
        allNode.Expand();
        _folders.SelectedNode = selectedNode;
        // Re-reads the tag of the node actually selected, so a folder that no longer exists leaves
        // _selectedFolder as "all".
        _selectedFolder = selectedNode.Tag as string;
        _folders.EndUpdate();
        // Cleared only after SelectedNode is set, so that selection's AfterSelect is ignored and
        // the grid is filled once, below.
        _loading = false;
        FillFiles();
        SelectAllFiles();
    }

    private void FillFiles()
    {
        // Rebuilds every row, sorted by folder and then file name, both case-insensitively. Each
        // row's Tag carries its document for the action methods.
        _files.Rows.Clear();
        var docs = VisibleDocuments()
            .OrderBy(d => FolderOf(d), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(d => d.FileName, StringComparer.CurrentCultureIgnoreCase);
        foreach (var doc in docs)
        {
            var rowIndex = _files.Rows.Add(new object[]
            {
                doc.FileName, FolderOf(doc), doc.PageCount, doc.IsSearchable ? UiText.Yes : UiText.No,
            });
            _files.Rows[rowIndex].Tag = doc;
        }
    }
}
