// Stand-in for the shared Office object model (Microsoft.Office.Core) as Excel exposes it: the
// picture tri-state, command bars (menus and toolbars), language settings and document properties.
// The add-in reaches command bars, language settings and document properties late-bound
// (dynamic), so every member here is public.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core;

public enum MsoTriState { msoTrue = -1, msoFalse = 0 }

public sealed class CommandBars : IEnumerable<CommandBar>
{
    readonly List<CommandBar> _bars = new();

    /// <summary>Raised by CommandBar.ShowPopup; the host shows the bar as a menu at the pointer.</summary>
    public event Action<CommandBar>? PopupShown;

    /// <summary>By name (any case) or 1-based position; a missing bar throws.</summary>
    public CommandBar this[object Index] => Index is string name
        ? _bars.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
          ?? throw new ArgumentException("No command bar named " + name)
        : _bars[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

    /// <summary>Position: 0-4 docked / floating toolbar, 5 popup menu, 6 menu bar.</summary>
    public CommandBar Add(object? Name = null, object? Position = null, object? MenuBar = null, object? Temporary = null)
    {
        var name = Name is string s ? s : "Custom " + (_bars.Count + 1);
        if (_bars.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("A command bar named " + name + " already exists.");
        int position = Position is null or System.Reflection.Missing ? 4 : Convert.ToInt32(Position, CultureInfo.InvariantCulture);
        var bar = new CommandBar(this, name, position);
        _bars.Add(bar);
        return bar;
    }

    internal void Popup(CommandBar bar) => PopupShown?.Invoke(bar);

    public IEnumerator<CommandBar> GetEnumerator() => _bars.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class CommandBar
{
    readonly CommandBars _owner;

    internal CommandBar(CommandBars owner, string name, int position)
    {
        _owner = owner;
        Name = name;
        Position = position;
    }

    public string Name { get; }
    public int Position { get; }
    public CommandBarControls Controls { get; } = new();

    /// <summary>Shows a popup bar (position 5) as a menu.</summary>
    public void ShowPopup(object? x = null, object? y = null)
    {
        if (Position != 5) throw new COMException("ShowPopup works only on a popup command bar.");
        _owner.Popup(this);
    }
}

public sealed class CommandBarControls : IEnumerable<CommandBarControl>
{
    readonly List<CommandBarControl> _controls = new();

    public int Count => _controls.Count;

    /// <summary>1-based.</summary>
    public CommandBarControl this[object Index] => _controls[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

    /// <summary>Type 1 is a button; Before is the 1-based place (default: at the end).</summary>
    public CommandBarControl Add(object? Type = null, object? Id = null, object? Parameter = null, object? Before = null, object? Temporary = null)
    {
        var control = new CommandBarControl(this);
        int at = Before is null or System.Reflection.Missing ? _controls.Count : Convert.ToInt32(Before, CultureInfo.InvariantCulture) - 1;
        _controls.Insert(Math.Max(0, Math.Min(at, _controls.Count)), control);
        return control;
    }

    internal void Remove(CommandBarControl control) => _controls.Remove(control);

    public IEnumerator<CommandBarControl> GetEnumerator() => _controls.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class CommandBarControl
{
    readonly CommandBarControls _owner;
    internal CommandBarControl(CommandBarControls owner) => _owner = owner;

    public string Caption { get; set; } = "";
    public string Tag { get; set; } = "";
    /// <summary>The name of the command (macro) the control runs.</summary>
    public string OnAction { get; set; } = "";
    /// <summary>2 caption only, 11 icon above caption.</summary>
    public int Style { get; set; }
    public int FaceId { get; set; }
    public object? Picture { get; set; }
    public object? Mask { get; set; }

    public void Delete() => _owner.Remove(this);
}

public sealed class LanguageSettings
{
    public LanguageIds LanguageID { get; } = new();
}

/// <summary>LanguageID[kind]: Office's install, UI and help languages (kinds 1-5), all the
/// user's UI culture here.</summary>
public sealed class LanguageIds
{
    public int this[object Id] => Convert.ToInt32(Id, CultureInfo.InvariantCulture) is >= 1 and <= 5
        ? CultureInfo.CurrentUICulture.LCID
        : throw new ArgumentOutOfRangeException(nameof(Id));
}

public sealed class DocumentProperties : IEnumerable<DocumentProperty>
{
    readonly List<DocumentProperty> _items = new();

    /// <summary>Adds a custom property; the name must be new (any case).</summary>
    public DocumentProperty Add(object Name, object LinkToContent, object? Type = null, object? Value = null, object? LinkSource = null)
    {
        var name = Convert.ToString(Name, CultureInfo.InvariantCulture) ?? "";
        if (name.Length == 0 || _items.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new COMException("Invalid or existing property name: " + name);
        var property = new DocumentProperty(name, Value);
        _items.Add(property);
        return property;
    }

    public IEnumerator<DocumentProperty> GetEnumerator() => _items.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class DocumentProperty
{
    internal DocumentProperty(string name, object? value) { Name = name; Value = value; }
    public string Name { get; }
    public object? Value { get; set; }
}
