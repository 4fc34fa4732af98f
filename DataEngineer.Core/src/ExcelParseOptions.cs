/*
 * Named presets of ExcelParseOptions tell Parse which kinds of value a column may hold. For
 * example, Header accepts dates only, AmountColumn accepts amounts, percents and integers but not
 * dates, and TextOnly returns every non-blank value as text.
 */
namespace DataEngineer.Core;

/// <summary>Какие виды значений разрешено распознавать при разборе ячейки.</summary>
public sealed class ExcelParseOptions
{
    /// <summary>
    /// When set, Parse returns any non-blank value as text. Only blank input and, with AllowAmount,
    /// the unselected mark are handled before this check.
    /// </summary>
    public bool ForceText { get; init; }
    public bool AllowAmount { get; init; }
    public bool AllowDate { get; init; }
    public bool AllowPercent { get; init; }
    public bool AllowPlainInteger { get; init; }
    /// <summary>
    /// Only takes effect together with AllowAmount: a dash placeholder then stays as its trimmed
    /// original text instead of becoming zero. None of the presets here set it.
    /// </summary>
    public bool KeepDash { get; init; }

    public static ExcelParseOptions TextOnly { get; } = new() { ForceText = true };

    public static ExcelParseOptions Default { get; } = new() { AllowAmount = true, AllowDate = true, AllowPercent = true, AllowPlainInteger = true };

    public static ExcelParseOptions Header { get; } = new() { AllowDate = true };

    public static ExcelParseOptions AmountColumn { get; } = new() { AllowAmount = true, AllowPercent = true, AllowPlainInteger = true };

    public static ExcelParseOptions NoteColumn { get; } = new() { AllowPlainInteger = true };
}
