/*
 * Holds the event payloads a snip produces, a picker control for choosing a header row, a text box
 * that takes focus on mouse activation, and a list entry for a file. The header-row picker keeps a
 * private item list in step with an owner-drawn ListBox that sits in a ToolStripDropDown popup.
 * The closed control shows the selected row as a wrapped strip of bordered boxes. Clicking any
 * visible part of it toggles the popup, and a click in the list sets SelectedIndex and closes the
 * popup. Measuring, drawing and the box strip all build their labels through BoxLabels, so a row
 * looks the same in all three places.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using DataEngineer.Core;

namespace DataEngineer.UI.Controls;

/// <summary>
/// Describes one committed snip. Every property is init-only, so a handler sees a fixed snapshot.
/// Bounds and the strings start as empty values rather than null, while the optional results stay
/// null when they are not set.
/// </summary>
public sealed class SnipCommittedEventArgs : EventArgs
{
    public SnipMode Mode { get; init; }
    public ImportedDocument? Document { get; init; }
    public int Page { get; init; }
    public PdfRect Bounds { get; init; } = new();
    public TableGrid? Table { get; init; }
    public string Text { get; init; } = "";
    public byte[]? ImagePng { get; init; }
    public string Status { get; init; } = "";
    public SumCheckResult? Sum { get; init; }
    public IReadOnlyList<TableExportItem>? Bulk { get; init; }
}

/// <summary>
/// One table within a bulk result. Unlike the snip payload, Table defaults to an empty grid instead
/// of null.
/// </summary>
public sealed class TableExportItem
{
    public int Page { get; init; }
    public PdfRect Bounds { get; init; } = new();
    public TableGrid Table { get; init; } = new();
    public string Text { get; init; } = "";
}

public sealed class HeaderRowComboBox : UserControl
{
    private bool _hover;
    /// <summary>
    /// Set between BeginUpdate and EndUpdate. It only blocks SelectedIndexChanged; the display
    /// still refreshes.
    /// </summary>
    private bool _suppress;
    public event EventHandler? SelectedIndexChanged;

    private readonly Panel _display = new();
    private readonly FlowLayoutPanel _chips = new();
    private readonly Label _placeholder = new();
    private readonly Panel _arrow = new();
    private readonly ToolStripDropDown _drop = new();
    private readonly ListBox _list = new();
    /// <summary>
    /// Kept index-for-index with _list.Items by AddItem and ClearItems. The measure and draw
    /// handlers look up rows here by the list's index.
    /// </summary>
    private readonly List<HeaderRowItem> _items = new();
    /// <summary>
    /// -1 means nothing is selected.
    /// </summary>
    private int _selectedIndex = -1;

    public HeaderRowComboBox()
    {
        Height = 56;
        MinimumSize = new Size(160, 34);
        BackColor = Theme.Surface;
        BorderStyle = BorderStyle.FixedSingle;
        Padding = Padding.Empty;
        Cursor = Cursors.Hand;

        _display.Dock = DockStyle.Fill;
        _display.BackColor = Theme.Surface;
        _display.Padding = new Padding(8, 0, 0, 0);
        _display.Cursor = Cursors.Hand;
        _display.Click += (_, _) => ToggleDrop();

        _chips.Dock = DockStyle.Fill;
        _chips.FlowDirection = FlowDirection.LeftToRight;
        _chips.WrapContents = true;
        _chips.AutoScroll = false;
        _chips.BackColor = Theme.Surface;
        _chips.Padding = new Padding(0, 4, 0, 4);
        _chips.Margin = Padding.Empty;
        _chips.Cursor = Cursors.Hand;
        _chips.Click += (_, _) => ToggleDrop();

        _placeholder.Dock = DockStyle.Fill;
        _placeholder.Text = UiLang.T("(başlık satırı seçin)", "(select header row)");
        _placeholder.ForeColor = Theme.Muted;
        _placeholder.Font = Theme.Ui;
        _placeholder.TextAlign = ContentAlignment.MiddleLeft;
        _placeholder.Padding = new Padding(2, 0, 0, 0);
        _placeholder.Cursor = Cursors.Hand;
        _placeholder.Click += (_, _) => ToggleDrop();

        _arrow.Dock = DockStyle.Right;
        _arrow.Width = 30;
        _arrow.BackColor = Theme.Surface;
        _arrow.Cursor = Cursors.Hand;
        _arrow.Paint += ArrowPaint;
        _arrow.Click += (_, _) => ToggleDrop();
        _arrow.MouseEnter += (_, _) => { _hover = true; _arrow.Invalidate(); };
        _arrow.MouseLeave += (_, _) => { _hover = false; _arrow.Invalidate(); };

        _list.BorderStyle = BorderStyle.None;
        _list.Font = Theme.Ui;
        _list.BackColor = Theme.Surface;
        _list.ForeColor = Theme.Text;
        _list.Dock = DockStyle.Fill;
        _list.IntegralHeight = false;
        // Variable owner draw lets each row take the height that MeasureListItem computes, because
        // long header lists wrap onto several lines of boxes.
        _list.DrawMode = DrawMode.OwnerDrawVariable;
        _list.MeasureItem += MeasureListItem;
        _list.DrawItem += DrawListItem;
        // A click with no row under it leaves SelectedIndex at -1, so the handler ignores it and
        // the popup stays open.
        _list.Click += (_, _) =>
        {
            if (_list.SelectedIndex < 0) return;
            SelectedIndex = _list.SelectedIndex;
            _drop.Close();
        };

        var body = new Panel
        {
            BackColor = Theme.Surface,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(2)
        };
        body.Controls.Add(_list);

        // AutoSize is off so the size that SizeDropHost sets on the host is kept.
        var host = new ToolStripControlHost(body)
        {
            AutoSize = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        _drop.Items.Add(host);
        _drop.Padding = Padding.Empty;
        _drop.Margin = Padding.Empty;
        _drop.AutoClose = true;
        // Matches the list highlight to the current selection each time the popup opens. Focusing
        // the list lets the keyboard move through it.
        _drop.Opened += (_, _) =>
        {
            _arrow.Invalidate();
            if (_selectedIndex >= 0 && _selectedIndex < _list.Items.Count)
                _list.SelectedIndex = _selectedIndex;
            _list.Focus();
        };
        _drop.Closed += (_, _) => _arrow.Invalidate();

        _display.Controls.Add(_chips);
        _display.Controls.Add(_placeholder);
        Controls.Add(_display);
        Controls.Add(_arrow);
        _arrow.BringToFront();

        // The popup width follows the control width, so both the popup and the chips are rebuilt
        // on resize.
        Resize += (_, _) =>
        {
            SizeDropHost(host, body);
            RefreshDisplay();
        };
        MouseEnter += (_, _) => { _hover = true; _arrow.Invalidate(); };
        MouseLeave += (_, _) => { _hover = false; _arrow.Invalidate(); };

        RefreshDisplay();
    }

    [Browsable(false)]
    public HeaderRowItem? SelectedItem =>
        _selectedIndex >= 0 && _selectedIndex < _items.Count ? _items[_selectedIndex] : null;

    [Browsable(false)]
    public int SelectedExcelRow => SelectedItem?.ExcelRow ?? -1;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // The value is clamped, not rejected. With 3 items, 7 becomes 2 and -5 becomes -1.
            // With no items the result is always -1.
            var next = _items.Count == 0 ? -1 : Math.Clamp(value, -1, _items.Count - 1);
            if (next == _selectedIndex)
            {
                // Setting the same index still redraws the chips but raises no event.
                RefreshDisplay();
                return;
            }
            _selectedIndex = next;
            RefreshDisplay();
            if (!_suppress) SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void BeginUpdate() => _suppress = true;
    public void EndUpdate()
    {
        _suppress = false;
        RefreshDisplay();
    }

    public void ClearItems()
    {
        _items.Clear();
        _list.Items.Clear();
        _selectedIndex = -1;
        RefreshDisplay();
    }

    /// <summary>
    /// Does not refresh the display. Callers set a selection afterwards, for example through
    /// SelectExcelRow.
    /// </summary>
    public void AddItem(HeaderRowItem item)
    {
        _items.Add(item);
        _list.Items.Add(item);
    }

    public void SelectExcelRow(int excelRow)
    {
        var idx = _items.FindIndex(i => i.ExcelRow == excelRow);
        // An unknown row falls back to the first item, so a non-empty picker never ends up with no
        // selection here.
        if (idx < 0 && _items.Count > 0) idx = 0;
        SelectedIndex = idx;
    }

    private void ToggleDrop()
    {
        if (_drop.Visible) { _drop.Close(); return; }
        // An empty picker never opens. The popup opens just below the control, at its left edge.
        if (_items.Count == 0) return;
        var host = (ToolStripControlHost)_drop.Items[0];
        var body = (Panel)host.Control!;
        SizeDropHost(host, body);
        _drop.Show(this, new Point(0, Height));
    }

    private void SizeDropHost(ToolStripControlHost host, Panel body)
    {
        // The width is at least 360, and the height allows 8 px plus 36 per item, capped at 360
        // and floored at 80. For example, 5 items give 188, 12 items give 360 and 0 items give 80.
        var width = Math.Max(Width, 360);
        var rowsHeight = Math.Min(360, 8 + Math.Max(1, _items.Count) * 36);
        body.Size = new Size(width, Math.Max(80, rowsHeight));
        host.Size = body.Size;
    }

    private void MeasureListItem(object? sender, MeasureItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _items.Count)
        {
            e.ItemHeight = 32;
            return;
        }
        // The wrap width comes from the control's own width (minimum 200), not from the list's
        // width.
        e.ItemHeight = MeasureBoxesHeight(_items[e.Index], Math.Max(200, Width - 16));
    }

    private void DrawListItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _items.Count) return;
        var item = _items[e.Index];
        var selected = (e.State & DrawItemState.Selected) != 0;
        // Odd rows get a stripe colour chosen for the dark or light theme. The selected row
        // overrides the stripe.
        var stripe = e.Index % 2 == 1;
        using (var bg = new SolidBrush(selected ? Theme.TealSoft
                        : stripe ? (Theme.Dark ? Color.FromArgb(48, 58, 58) : Color.FromArgb(238, 243, 243))
                        : Theme.Surface))
            e.Graphics.FillRectangle(bg, e.Bounds);
        DrawBoxes(e.Graphics, item, e.Bounds, selected);
    }

    /// <summary>
    /// Follows the same wrapping rule as DrawBoxes so that the measured height fits the drawn
    /// boxes. The result is 6 px of top padding, plus 22 per wrap, plus one 22-px line, plus 4. A
    /// single line gives 32.
    /// </summary>
    private int MeasureBoxesHeight(HeaderRowItem item, int width)
    {
        const int pad = 6;
        const int gap = 5;
        const int boxH = 22;
        int height = pad, x = 8;
        foreach (var label in BoxLabels(item))
        {
            var w = MeasureBoxWidth(label);
            // A box is never wrapped when it starts a line, so a label wider than the row stays
            // put instead of wrapping forever.
            if (x > 8 && x + w > width - 8)
            {
                x = 8;
                height += boxH;
            }
            x += w + gap;
        }
        return height + boxH + 4;
    }

    private void DrawBoxes(Graphics g, HeaderRowItem item, Rectangle bounds, bool selected)
    {
        const int boxH = 22;
        const int gap = 5;
        int x = bounds.X + 8;
        int y = bounds.Y + 6;
        int max = bounds.Right - 8;
        foreach (var label in BoxLabels(item))
        {
            var w = MeasureBoxWidth(label);
            if (x > bounds.X + 8 && x + w > max)
            {
                x = bounds.X + 8;
                y += boxH;
            }
            PaintBox(g, new Rectangle(x, y, w, boxH - 2), label, selected);
            x += w + gap;
        }
    }

    /// <summary>
    /// The first label is the row number, followed by each header in order.
    /// </summary>
    private static IEnumerable<string> BoxLabels(HeaderRowItem item)
    {
        yield return UiLang.T($"Satır {item.ExcelRow}", $"Row {item.ExcelRow}");
        foreach (var h in item.Headers) yield return Clean(h);
    }

    private void RefreshDisplay()
    {
        _chips.SuspendLayout();
        while (_chips.Controls.Count > 0) _chips.Controls[0].Dispose();
        _chips.Controls.Clear();
        var item = SelectedItem;
        if (item is null)
        {
            ShowChips(false);
            _chips.ResumeLayout();
            return;
        }

        foreach (var label in BoxLabels(item)) AddBox(label);
        ShowChips(true);
        _chips.ResumeLayout();
    }

    private void ShowChips(bool visible)
    {
        _chips.Visible = visible;
        _placeholder.Visible = !visible;
        if (visible) _chips.BringToFront();
        else _placeholder.BringToFront();
    }

    /// <summary>
    /// Line feeds become spaces so that a multi-line header cell fits in one box.
    /// </summary>
    private static string Clean(string text) => text.Replace("\n", " ").Trim();

    private static int MeasureBoxWidth(string text)
    {
        var size = TextRenderer.MeasureText(text, Theme.Ui, new Size(800, 24),
            TextFormatFlags.NoPadding);
        // Adds 16 px to the text width for the 6-px left inset and the border, with a minimum of
        // 28 so that very short labels still read as boxes.
        return Math.Max(28, size.Width + 16);
    }

    private void AddBox(string text)
    {
        var box = new Panel
        {
            Height = 22,
            Width = MeasureBoxWidth(text),
            Margin = new Padding(0, 2, 6, 2),
            Cursor = Cursors.Hand,
            BackColor = Color.Transparent
        };
        box.Paint += (_, e) => PaintBox(e.Graphics,
            new Rectangle(0, 0, box.Width - 1, box.Height - 1), text, false);
        box.Click += (_, _) => ToggleDrop();
        _chips.Controls.Add(box);
    }

    /// <summary>
    /// The selected flag only changes the border colour; the text is always drawn in the dark teal.
    /// </summary>
    private static void PaintBox(Graphics g, Rectangle r, string text, bool selected)
    {
        var fg = selected ? Theme.TealDark : Theme.Teal;
        using (var b = new SolidBrush(Theme.Surface)) g.FillRectangle(b, r);
        using (var p = new Pen(fg)) g.DrawRectangle(p, r);
        TextRenderer.DrawText(g, text, Theme.Ui,
            new Rectangle(r.X + 6, r.Y, r.Width - 10, r.Height), Theme.TealDark,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
    }

    private void ArrowPaint(object? sender, PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The arrow is darker while hovered or while the popup is open, which is why Opened and
        // Closed both invalidate it.
        using var pen = new Pen(_hover || _drop.Visible ? Theme.TealDark : Theme.Muted, 1.8f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // The chevron is centred, one pixel low, and spans 5 px to each side.
        var cx = _arrow.Width / 2f;
        var cy = _arrow.Height / 2f + 1;
        e.Graphics.DrawLines(pen, new[]
        {
            new PointF(cx - 5, cy - 2),
            new PointF(cx, cy + 3),
            new PointF(cx + 5, cy - 2)
        });
    }
}

public sealed class HeaderRowItem
{
    /// <summary>
    /// Shown in the boxes as the first label, "Row N".
    /// </summary>
    public int ExcelRow { get; init; }
    public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Takes keyboard focus whenever it is clicked, through both the WinForms focus path and the native
/// SetFocus call.
/// </summary>
internal sealed class PaneTextBox : TextBox
{
    private const int WmMouseActivate = 0x21;
    private const int MaActivate = 1;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SetFocus(nint hWnd);

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmMouseActivate)
        {
            // The base handler runs first, and its result is then replaced with the activate code,
            // so the click activates the window instead of being ignored.
            base.WndProc(ref m);
            m.Result = (nint)MaActivate;
            KeepFocus();
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        KeepFocus();
        base.OnMouseDown(e);
    }

    private void KeepFocus()
    {
        // Reading Handle on a control without one would create a handle, so the method returns
        // first in that case. Any failure while focusing is swallowed.
        if (!IsHandleCreated || IsDisposed) return;
        try
        {
            if (!Focused) Focus();
            SetFocus(Handle);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Wraps a document with its snip count for display in a list.
/// </summary>
internal sealed class FileChoice(ImportedDocument document, int snips)
{
    public ImportedDocument Document { get; } = document;
    /// <summary>
    /// The text reads "snip" for a count of 1 and "snips" for any other count, including 0.
    /// </summary>
    public override string ToString() => $"{Document.FileName} | {snips} snip{(snips == 1 ? "" : "s")}";
}
