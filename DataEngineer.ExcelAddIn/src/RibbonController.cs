namespace DataEngineer.ExcelAddIn;

/// <summary>
/// The add-in has no ribbon: its menu is the command bar that MenuFace builds, whose buttons hold
/// no state. A change of viewer mode therefore has nothing to refresh.
/// </summary>
internal static class RibbonController
{
    public static void InvalidateRibbon() { }
}
