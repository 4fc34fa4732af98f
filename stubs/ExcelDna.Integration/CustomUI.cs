// Stand-in for Excel-DNA's ExcelDna.Integration.CustomUI: custom task panes. The factory creates
// the user control; the host (examples/ExcelHost) docks it and follows Visible / Width through
// the pane's Changed event.
using System.Runtime.InteropServices;

namespace ExcelDna.Integration.CustomUI;

public enum MsoCTPDockPosition
{
    msoCTPDockPositionRight = 2
}

public static class CustomTaskPaneFactory
{
    /// <summary>Widest pane the host window allows; Width requests above it are clamped.</summary>
    public static int MaxWidth { get; set; } = int.MaxValue;

    /// <summary>Raised for each new pane so the host can dock it.</summary>
    public static event Action<CustomTaskPane>? PaneCreated;

    public static CustomTaskPane CreateCustomTaskPane(Type userControlType, string title)
        => CreateCustomTaskPane(userControlType, title, null);

    /// <summary>Creates the control of the given type in a pane for the given Excel window
    /// (null: the active window).</summary>
    public static CustomTaskPane CreateCustomTaskPane(Type userControlType, string title, object? parent)
    {
        if (userControlType is null) throw new ArgumentNullException(nameof(userControlType));
        var pane = new CustomTaskPane(Activator.CreateInstance(userControlType)!, title ?? "", parent);
        PaneCreated?.Invoke(pane);
        return pane;
    }
}

public sealed class CustomTaskPane
{
    object _content;
    bool _visible;
    int _width = 300;
    MsoCTPDockPosition _dock = MsoCTPDockPosition.msoCTPDockPositionRight;

    internal CustomTaskPane(object content, string title, object? window)
    {
        _content = content;
        Title = title;
        Window = window;
    }

    public string Title { get; }

    /// <summary>The Excel window the pane belongs to (null: created for the active window).</summary>
    public object? Window { get; }

    public bool Deleted { get; private set; }

    /// <summary>Raised after Visible, Width, DockPosition change and after Delete.</summary>
    public event Action<CustomTaskPane>? Changed;

    public object ContentControl => Alive()._content;

    public bool Visible
    {
        get => Alive()._visible;
        set { Alive()._visible = value; Changed?.Invoke(this); }
    }

    public MsoCTPDockPosition DockPosition
    {
        get => Alive()._dock;
        set { Alive()._dock = value; Changed?.Invoke(this); }
    }

    public int Width
    {
        get => Alive()._width;
        set { Alive()._width = Math.Max(0, Math.Min(value, CustomTaskPaneFactory.MaxWidth)); Changed?.Invoke(this); }
    }

    public void Delete()
    {
        Alive();
        Deleted = true;
        _visible = false;
        Changed?.Invoke(this);
        (_content as IDisposable)?.Dispose();
    }

    CustomTaskPane Alive() => Deleted ? throw new COMException("This task pane is no longer valid: it was deleted.") : this;
}
