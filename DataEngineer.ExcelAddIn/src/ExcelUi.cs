using System.Windows.Forms;

namespace DataEngineer.ExcelAddIn;

internal static class ExcelUi
{
    /// <summary>
    /// Wraps Excel's main window handle as an IWin32Window so WinForms dialogs keep focus
    /// over Excel instead of falling behind it as an orphaned top-level window.
    /// </summary>
    public static IWin32Window Owner()
    {
        try
        {
            // The handle arrives as a number and is widened into an IntPtr for the wrapper.
            return new Win32Window(new System.IntPtr(ExcelBridge.App.Hwnd));
        }
        catch
        {
            // Any failure reading Excel's window handle falls back to a zero handle rather than
            // throwing, so the dialog or message box still opens, just without Excel as its owner.
            return new Win32Window(System.IntPtr.Zero);
        }
    }

    /// <summary>
    /// Shows a dialog window-modally with Excel as its owner, so the user cannot interact
    /// with Excel until the dialog is dismissed.
    /// </summary>
    public static DialogResult ShowDialog(Form form)
    {
        // Centring on the screen rather than on the owner keeps placement the same even when the
        // owner handle is zero.
        form.StartPosition = FormStartPosition.CenterScreen;
        // Hiding the taskbar entry leaves Excel as the only taskbar button while the dialog is
        // open.
        form.ShowInTaskbar = false;
        form.TopMost = false;
        return form.ShowDialog(Owner());
    }

    public static void Warn(string message) => MessageBox.Show(Owner(), message, "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    public static void Info(string message) => MessageBox.Show(Owner(), message, "Data Engineer", MessageBoxButtons.OK, MessageBoxIcon.Information);

    private sealed class Win32Window : IWin32Window
    {
        public Win32Window(System.IntPtr handle) => this.Handle = handle;
        public System.IntPtr Handle { get; }
    }
}
