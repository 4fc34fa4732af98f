/*
 * Sets a TextBox's left and right text margins in pixels, and sets them again each time its window
 * handle is created, so that a handle created later still gets them.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DataEngineer.UI.Controls;

/// <summary>
/// ממשק מרווחי טקסט של TextBox דרך הודעת Win32.<br/>
/// <see cref="System.Windows.Forms.TextBoxBase"/> אינו חושף מרווחים, ולכן נשלחת ההודעה ישירות דרך SendMessage.<br/><see href="https://learn.microsoft.com/en-us/windows/win32/controls/em-setmargins"/>
/// </summary>
internal static class NativeTextMargins
{
    private const int EmSetMargins = 0x00D3;   // 211
    private const int EcLeftMargin = 0x0001;
    private const int EcRightMargin = 0x0002;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    public static void Apply(TextBox box, int left, int right)
    {
        // The handler is hooked before the handle check so a later handle gets the margins too;
        // each call adds one more handler.
        box.HandleCreated += (_, _) => ApplyInternal(box, left, right);
        if (box.IsHandleCreated)
        {
            ApplyInternal(box, left, right);
        }
    }

    private static void ApplyInternal(TextBox box, int left, int right)
    {
        // Without a handle there is no window to send to.
        if (!box.IsHandleCreated)
        {
            return;
        }

        // Right goes in the high word and left in the low word; left 4, right 8 packs to
        // 0x00080004.
        IntPtr packed = (IntPtr)((right << 16) | (left & 0xffff));
        SendMessage(box.Handle, EmSetMargins, (IntPtr)(EcLeftMargin | EcRightMargin), packed);
    }
}
