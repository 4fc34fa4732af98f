// Stand-in for Excel-DNA's ExcelDna.Integration: the add-in's start (IExcelAddIn), command marking
// (ExcelCommandAttribute), the Excel object (ExcelDnaUtil.Application) and the macro queue
// (ExcelAsyncUtil.QueueAsMacro). The host program sets Application and MacroContext.
namespace ExcelDna.Integration;

/// <summary>Implemented by the add-in's start; the host calls AutoOpen once the add-in is loaded
/// and AutoClose when Excel closes.</summary>
public interface IExcelAddIn
{
    void AutoOpen();
    void AutoClose();
}

/// <summary>Marks a public static void method as a command the host can run by its name
/// (command-bar OnAction, Application.Run).</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ExcelCommandAttribute : Attribute
{
    /// <summary>Keys in Excel-DNA syntax: ^ Ctrl, + Shift, % Alt, then the key, e.g. "^+X".</summary>
    public string? ShortCut { get; set; }
}

public static class ExcelDnaUtil
{
    /// <summary>The running Excel's Application object; the host sets it before AutoOpen.</summary>
    public static object Application { get; set; } = null!;
}

public delegate void ExcelAction();

public static class ExcelAsyncUtil
{
    static readonly object MacroLock = new();

    /// <summary>Context of the host's UI thread (the thread that owns Excel); set by the host.</summary>
    public static SynchronizationContext? MacroContext { get; set; }

    /// <summary>
    /// Runs the action later on Excel's main thread. Without a host UI thread (tests) the action
    /// runs at once on the caller's thread, one macro at a time.
    /// </summary>
    public static void QueueAsMacro(ExcelAction action)
    {
        if (action is null) throw new ArgumentNullException(nameof(action));
        var context = MacroContext;
        if (context != null)
        {
            context.Post(_ => action(), null);
            return;
        }
        lock (MacroLock) action();
    }
}
