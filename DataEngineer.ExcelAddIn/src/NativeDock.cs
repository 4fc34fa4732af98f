/*
 * Removes the caption style bit from the window that hosts the given control, then has Win32
 * redraw that window's frame so no title strip is shown. Every step is skipped quietly when the
 * handle or parent is missing or a call throws.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DataEngineer.ExcelAddIn;

/// <summary>Görev bölmesinin çerçevesindeki başlık şeridini gizler (Win32).</summary>
internal static class NativeDock
{
    const int GwlStyle = -16;
    const int WsCaption = 0x00C00000;
    const uint SwpFrameChanged = 0x0020, SwpNoMove = 0x0002, SwpNoSize = 0x0001, SwpNoZOrder = 0x0004;

    [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr hWnd);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    public static void HideHostCaption(Control host)
    {
        // Without user32 (or a handle) the pane keeps its caption; that is only cosmetic.
        try
        {
            // With no handle yet there is no parent frame to change, so the call does nothing.
            if (!host.IsHandleCreated) return;
            var frame = GetParent(host.Handle);
            if (frame == IntPtr.Zero) return;
            // Reads the current GWL_STYLE bits and writes them back with only the caption bits
            // cleared, keeping every other style.
            SetWindowLong(frame, GwlStyle, GetWindowLong(frame, GwlStyle) & ~WsCaption);
            // The frame-changed flag makes Windows recompute and redraw the non-client area; the
            // other flags keep position, size and z-order, so the zero coordinates are ignored.
            SetWindowPos(frame, IntPtr.Zero, 0, 0, 0, 0, SwpFrameChanged | SwpNoMove | SwpNoSize | SwpNoZOrder);
        }
        catch { }
    }
}
