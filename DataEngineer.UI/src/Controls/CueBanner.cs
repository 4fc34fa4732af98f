using System.Runtime.InteropServices;

namespace DataEngineer.UI.Controls;

internal static class CueBanner
{
    private const int EmSetCueBanner = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, int wParam, string lParam);

    public static void Set(TextBox box, string text)
    {
        // Before the handle exists there is no window to send the message to, so the call is
        // skipped and the hint is not applied.
        if (!box.IsHandleCreated) return;
        // Without user32 (Mono) there is no cue banner; the box still works.
        try { SendMessage(box.Handle, EmSetCueBanner, 1, text); }
        catch { }
    }
}
