/*
 * Provides the COM-visible WinForms control that Excel hosts as a custom task pane, filled by one
 * docked document viewer. Once the control's window handle exists, it registers an
 * application-wide message filter. The filter watches left clicks inside the pane and moves
 * keyboard focus to a related TextBox. The control also answers mouse activation itself. It
 * removes the filter again on disposal. The empty COM interface only gives Excel a default
 * interface to bind to.
 */
using System.Windows.Forms;
using DataEngineer.UI;
using DataEngineer.UI.Controls;

namespace DataEngineer.ExcelAddIn;

/// <summary>Excel’in gömdüğü görev bölmesi — içinde tam boyutlu belge gezgini barındırır.</summary>
[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.Guid("A91C3E70-5D24-4B18-9E41-8F2C0A7B16D3")]
[System.Runtime.InteropServices.ProgId("DataEngineer.TaskPaneHost.v16")]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
[System.Runtime.InteropServices.ComDefaultInterface(typeof(ITaskPaneHost))]
public sealed class TaskPaneHost : UserControl, ITaskPaneHost
{
    /// <summary>
    /// Created on the first handle creation; cleared in Dispose once it has been removed from the
    /// application's filter list.
    /// </summary>
    PaneFocusFilter? _filter;

    public DocumentViewerControl Viewer { get; } = new()
    {
        Dock = DockStyle.Fill
    };

    public TaskPaneHost()
    {
        Dock = DockStyle.Fill;
        TabStop = true;
        BackColor = Theme.Canvas;
        Controls.Add(Viewer);
        // Mesaj filtresi handle oluştuktan sonra kurulur
        HandleCreated += (_, _) =>
        {
            // ??= reuses the same filter instance if the handle is created again.
            _filter ??= new PaneFocusFilter(this);
            Application.AddMessageFilter(_filter);
        };
        // Appends a one-line startup entry to viewer.log; any folder or IO failure is swallowed so
        // that logging cannot make pane construction fail.
        try
        {
            DataEngineer.Core.AppPaths.EnsureCreated();
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(DataEngineer.Core.AppPaths.LogsRoot, "viewer.log"),
                DateTime.Now.ToString("HH:mm:ss") + " spacer pane v16" + Environment.NewLine);
        }
        catch { }
    }

    protected override void WndProc(ref System.Windows.Forms.Message m)
    {
        // WM_MOUSEACTIVATE: varsayılan işlemden sonra bölmeyi etkinleştir (MA_ACTIVATE)
        if (m.Msg == 0x0021)
        {
            // Default handling still runs first; only its return value is replaced afterwards.
            base.WndProc(ref m);
            m.Result = (nint)1;
            return;
        }

        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        // Only explicit disposal unregisters the filter, because the application-wide filter list
        // would otherwise keep referencing this control.
        if (disposing && _filter is not null)
        {
            Application.RemoveMessageFilter(_filter);
            _filter = null;
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Bölme içindeki sol tıklamalarda odağı tıklanan denetimin üst zincirindeki TextBox’a
/// (yoksa tıklanan denetimin doğrudan alt TextBox’ına) taşır; fare mesajı yine işlenir.
/// </summary>
internal sealed class PaneFocusFilter : IMessageFilter
{
    const int WmLButtonDown = 0x0201;
    readonly Control _root;

    public PaneFocusFilter(Control root)
    {
        _root = root;
    }

    /// <summary>
    /// Runs for every message the thread's message loop pumps. It reacts only to left-button-down
    /// aimed at a control under _root, and it always returns false.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WmLButtonDown || !_root.IsHandleCreated)
        {
            return false;
        }
        // FromHandle matches a control's own window; FromChildHandle also covers native child
        // windows by resolving them to their owning control.
        var hit = Control.FromHandle(m.HWnd) ?? Control.FromChildHandle(m.HWnd);
        if (hit is null || !BelongsTo(_root, hit))
        {
            return false;
        }
        if (hit is not TextBox)
        {
            hit.GetContainerControl();
        }
        var target = FindTextBox(hit);
        if (target is not null && target.IsHandleCreated && !target.IsDisposed)
        {
            try
            {
                target.Focus();
                // WinForms Focus is followed by the native Win32 SetFocus on the same handle; the
                // returned previous-focus handle is ignored.
                _ = SetFocus(target.Handle);
            }
            catch
            {
            }
        }
        return false;
    }

    /// <summary>
    /// Example: a click inside a TextBox, or inside a child of one, returns that TextBox. A click
    /// on a panel holding a TextBox and a button returns that TextBox. A TextBox nested one level
    /// deeper under the panel is not found.
    /// </summary>
    static TextBox? FindTextBox(Control start)
    {
        for (var c = start; c is not null; c = c.Parent)
        {
            if (c is TextBox owner)
            {
                return owner;
            }
        }
        return start.Controls.OfType<TextBox>().FirstOrDefault();
    }

    /// <summary>
    /// Walks the Parent chain up to the top, so a control under any other top-level parent returns
    /// false.
    /// </summary>
    static bool BelongsTo(Control root, Control hit)
    {
        for (var c = hit; c is not null; c = c.Parent)
        {
            if (ReferenceEquals(c, root))
            {
                return true;
            }
        }
        return false;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern nint SetFocus(nint hWnd);
}

/// <summary>The COM interface that Excel sees on the task pane's control; Excel calls none of its members.</summary>
[System.Runtime.InteropServices.ComVisible(true)]
public interface ITaskPaneHost { }
