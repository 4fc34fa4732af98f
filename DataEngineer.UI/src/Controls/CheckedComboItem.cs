/*
 * Holds one checklist entry for a combo list; its text shows an optional count.
 */
namespace DataEngineer.UI.Controls;

public sealed class CheckedComboItem
{
    public string Key { get; init; } = "";
    public string Display { get; init; } = "";
    public bool IsAll { get; init; }
    public int Count { get; init; }

    public override string ToString()
    {
        // The all entry, or a count of zero or less, shows bare text; "Orders" with Count 5 shows
        // "Orders  (5)".
        return IsAll || Count <= 0 ? Display : $"{Display}  ({Count})";
    }
}
