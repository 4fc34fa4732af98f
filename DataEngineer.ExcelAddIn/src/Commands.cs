/*
 * Turns add-in actions into Excel commands, which Excel-DNA registers through the [ExcelCommand]
 * attribute. Most commands pass a fixed control id to AddInRuntime.Handle, so they all share one
 * dispatch path keyed by that string. Those ids must match what Handle expects. The menu command
 * instead opens a command bar through late-bound COM calls on the Excel application.
 */
using ExcelDna.Integration;

namespace DataEngineer.ExcelAddIn;

public static class Commands
{
    // Excel commands accessible from ribbon and keyboard shortcuts
    // Keyboard shortcuts:
    // Ctrl+Shift+X - Exception console
    // Ctrl+Shift+Y - Validation console

    [ExcelCommand]
    public static void CmdImport()
    {
        // The id string is the only link to the handler, so renaming it here alone breaks the
        // command.
        AddInRuntime.Handle("btnImport");
    }

    [ExcelCommand]
    public static void CmdOrganize()
    {
        AddInRuntime.Handle("btnOrganize");
    }

    [ExcelCommand]
    public static void CmdText()
    {
        AddInRuntime.Handle("btnTextSnip");
    }

    [ExcelCommand]
    public static void CmdSum()
    {
        AddInRuntime.Handle("btnSumCheck");
    }

    [ExcelCommand]
    public static void CmdTable()
    {
        AddInRuntime.Handle("btnTableSnip");
    }

    [ExcelCommand]
    public static void CmdImageSnip()
    {
        AddInRuntime.Handle("btnImageSnip");
    }

    /// <summary>
    /// The ShortCut value uses Excel key notation, where ^ stands for Ctrl and + for Shift.
    /// </summary>
    [ExcelCommand(ShortCut = "^+X")]
    public static void CmdException()
    {
        // Ctrl+Shift+X - Exception console
        AddInRuntime.Handle("btnException");
    }

    [ExcelCommand(ShortCut = "^+Y")]
    public static void CmdValidation()
    {
        // Ctrl+Shift+Y - Validation console
        AddInRuntime.Handle("btnValidation");
    }

    [ExcelCommand]
    public static void CmdMatch()
    {
        AddInRuntime.Handle("btnMatching");
    }

    [ExcelCommand]
    public static void CmdActivity()
    {
        AddInRuntime.Handle("btnActivity");
    }

    [ExcelCommand]
    public static void CmdViewer()
    {
        AddInRuntime.Handle("btnViewer");
    }

    [ExcelCommand]
    public static void CmdOcr()
    {
        AddInRuntime.Handle("btnOcr");
    }

    [ExcelCommand]
    public static void CmdLearn()
    {
        AddInRuntime.Handle("btnLearn");
    }

    [ExcelCommand]
    public static void CmdAssist()
    {
        AddInRuntime.Handle("btnAssist");
    }

    [ExcelCommand]
    public static void CmdFeedback()
    {
        AddInRuntime.Handle("btnFeedback");
    }

    [ExcelCommand]
    public static void CmdLicense()
    {
        AddInRuntime.Handle("btnLicense");
    }

    [ExcelCommand]
    public static void CmdSettings()
    {
        AddInRuntime.Handle("btnSettings");
    }

    [ExcelCommand]
    public static void CmdAddinsMenu()
    {
        // Show the "Data Engineer Menu" command bar
        try
        {
            // With dynamic, members are bound at run time, so a wrong member name becomes an
            // exception that the catch below absorbs rather than a compile error.
            dynamic app = ExcelDnaUtil.Application;
            // The name must match an existing command bar; otherwise the lookup fails and the
            // command ends without showing anything.
            dynamic commandBar = app.CommandBars["Data Engineer Menu"];
            commandBar.ShowPopup();
        }
        catch
        {
            // If it fails, just silently fail
        }
    }
}
