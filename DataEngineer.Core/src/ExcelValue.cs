/*
 * Turns a raw cell string into a value, kind, number format and alignment for writing to Excel.
 * Parse normalises spaces and trailing commas and, for amounts, may cut noise after a grouped
 * amount. It then tries the kinds allowed by ExcelParseOptions in a fixed order, the first match
 * wins, and anything else falls back to text. The Try helpers only report success and the parsed
 * number or date, while Number and Text build the result. ComValue later turns dates into OLE
 * Automation serial numbers and non-double numbers into double for the COM call.
 */
namespace DataEngineer.Core;

using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
///  Чем ячейка должна быть в Excel.  Порядок: процент, дата, сумма (с разделителями, с запятой-десятичной
///  или крупное целое), маленькое целое; иначе текст.  Текст с буквами в любом случае остаётся текстом.
/// </summary>
public readonly struct ExcelValue
{
    /// <summary>
    /// Value is an empty string with text format "@", so ComValue also yields an empty string.
    /// </summary>
    public static ExcelValue Empty { get; } = new() { Value = "", Kind = ExcelValueKind.Empty, Format = "@", RightAlign = false };

    public object Value { get; init; }
    public ExcelValueKind Kind { get; init; }
    public string Format { get; init; }
    public bool RightAlign { get; init; }

    /// <summary>Приводит к типу, который принимает Excel COM (дата — в серийное число).</summary>
    public object ComValue => Kind switch
    {
        ExcelValueKind.Date when Value is DateTime d => d.ToOADate(),
        ExcelValueKind.Number or ExcelValueKind.Percent when Value is not double => Convert.ToDouble(Value, CultureInfo.InvariantCulture),
        ExcelValueKind.Empty => "",
        _ => Value
    };

    public const string IntegerFormat = "0";
    /// <summary>
    /// Three sections: positives with grouping and two decimals, negatives in parentheses without a
    /// minus sign, and zero shown as a plain 0.
    /// </summary>
    public const string AmountFormat = "#,##0.00;(#,##0.00);0";
    public const string AmountFormatSimple = "#,##0.00;(#,##0.00);0";
    public const string RateFormat = "#,##0.0000";

    private static readonly Regex DateRx = new(@"^(\d{1,2})[./-](\d{1,2})[./-](\d{4})$", RegexOptions.Compiled);
    private static readonly Regex GroupedAmountRx = new(@"^\(?-?\d{1,3}(?:\.\d{3})+(?:,\d{1,2})?\)?$", RegexOptions.Compiled); // 1.234,56 или 1.234 — немецкий формат
    private static readonly Regex DotDecimalGroupedRx = new(@"^\(?-?\d{1,3}(?:\.\d{3})+\.\d{1,2}\)?$", RegexOptions.Compiled); // 1.234.56 — две точки: группы, последняя — десятичный разделитель
    private static readonly Regex DecimalAmountRx = new(@"^\(?-?\d+,\d{1,2}\)?$", RegexOptions.Compiled); // 1234,56 — запятая-десятичная
    /// <summary>
    /// Five to eighteen digits. PlainIntegerRx covers one to four digits, but only when plain
    /// integers are allowed.
    /// </summary>
    private static readonly Regex LongIntegerRx = new(@"^\(?-?\d{5,18}\)?$", RegexOptions.Compiled); // крупные целые без разделителей
    private static readonly Regex PlainIntegerRx = new(@"^\(?-?\d{1,4}\)?$", RegexOptions.Compiled); // маленькие целые — число

    /// <summary>Разбирает значение с настройками по умолчанию; при <paramref name="forceText"/> — всегда как текст.</summary>
    public static ExcelValue Parse(string? text, bool forceText = false) => Parse(text, forceText ? ExcelParseOptions.TextOnly : ExcelParseOptions.Default);

    /// <summary>Разбирает значение согласно <see cref="ExcelParseOptions"/>.</summary>
    public static ExcelValue Parse(string? text, ExcelParseOptions options)
    {
        if (string.IsNullOrWhiteSpace(text)) return Empty;
        string s = Normalize(text);
        // Runs before the letter check, so a comment after a grouped amount, as in "1.234,56 (see
        // note)", is cut off and the amount can still parse.
        if (options.AllowAmount) s = StripAmountNoise(s);
        if (options.AllowAmount && IsUnselectedMark(s)) return Number(0);
        if (options.ForceText || HasLetters(s)) return Text(s);
        // With KeepDash the trimmed original input is returned rather than the normalised s.
        if (options.AllowAmount && IsZeroPlaceholder(s)) return options.KeepDash ? Text(text.Trim()) : Number(0);
        // A trailing % is required, so "12,5%" yields 0.125 shown with format 0.00%.
        if (options.AllowPercent && TryPercent(s, out double pct))
            return new ExcelValue { Value = pct, Kind = ExcelValueKind.Percent, Format = "0.00%", RightAlign = true };
        // Dates are tried before amounts. Value stays a DateTime, and ComValue converts it.
        if (options.AllowDate && TryDate(s, out DateTime d))
            return new ExcelValue { Value = d, Kind = ExcelValueKind.Date, Format = "dd.mm.yyyy", RightAlign = false };
        if (options.AllowAmount && TryAmount(s, options.AllowPlainInteger, out double val, out _))
            return Number(val);
        // Reached only when amounts are off, as with NoteColumn. It accepts one to three digits,
        // so "1234" stays text there.
        if (options.AllowPlainInteger && !options.AllowAmount && TryPlainInteger(s, out double num))
            return new ExcelValue { Value = num, Kind = ExcelValueKind.Number, Format = IntegerFormat, RightAlign = true };
        return Text(s);
    }

    /// <summary>
    /// Whole results get format "0" and others two decimals, so 1234 gets "0" and 1234.5 gets the
    /// amount format.
    /// </summary>
    private static ExcelValue Number(double n) => new() { Value = n, Kind = ExcelValueKind.Number, Format = IsWholeNumber(n) ? IntegerFormat : AmountFormatSimple, RightAlign = true };

    /// <summary>
    /// The 1e-7 tolerance absorbs binary rounding, so 2.00000001 still counts as whole.
    /// </summary>
    private static bool IsWholeNumber(double n) => Math.Abs(n - Math.Round(n, MidpointRounding.AwayFromZero)) < 1e-7;

    private static ExcelValue Text(string s) => new() { Value = s, Kind = ExcelValueKind.Text, Format = "@", RightAlign = false };

    /// <summary>Отделяет сумму с разделителями в начале строки от хвоста: скобки, тире или запятой.</summary>
    private static string StripAmountNoise(string text)
    {
        string t = text.Trim();
        Match m = Regex.Match(t, @"^-?\d{1,3}(?:\.\d{3})+(?:,\d{1,2})?");
        // Without a grouped prefix, or with nothing after it, the input is returned untouched.
        if (!m.Success || m.Length >= t.Length) return text;
        string rest = t[m.Length..].Trim();
        // Only a tail starting with '(' or ',' or made of dashes is dropped, so "1.234 —" becomes
        // "1.234". Any other tail, such as "1.234 abc", keeps the whole string for the letter
        // check.
        if (rest.StartsWith('(') || IsZeroPlaceholder(rest) || rest.StartsWith(',')) return m.Value;
        return text;
    }

    /// <summary>Знак “пусто” из одного-четырёх тире; table markup uses it for zero rows.</summary>
    public static bool IsZeroPlaceholder(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Ordinary, no-break and narrow no-break spaces are removed first, so "- -" counts as two
        // dashes.
        string t = text.Trim().Replace("\u00A0", "").Replace("\u202F", "").Replace(" ", "");
        if (t.Length is < 1 or > 4) return false;
        // Accepts the ASCII hyphen, the minus sign and several Unicode dashes.
        return t.All(c => c is '-' or '‐' or '‑' or '‒' or '–' or '—' or '−');
    }

    /// <summary>Пометка «unselected» рядом со значением; для сумм это означает ноль.</summary>
    public static bool IsUnselectedMark(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Surrounding ':', '.' and ';' and all spaces are ignored, then the word is compared
        // case-insensitively.
        string t = text.Trim().Trim(':', '.', ';').Replace(" ", "");
        return string.Equals(t, "unselected", StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string text)
    {
        string t = text.Replace('\u00A0', ' ').Replace('\u202F', ' ').Trim();
        // Trailing commas are dropped, so "1.234," parses like "1.234".
        return t.TrimEnd(',');
    }

    private static bool HasLetters(string s) => s.Any(char.IsLetter);

    private static bool TryPercent(string text, out double value)
    {
        value = 0;
        string t = text.Trim();
        if (!t.EndsWith('%') || HasLetters(t)) return false;
        string num = t.TrimEnd('%').Trim().Trim('(', ')').Replace(" ", "");
        bool neg = num.StartsWith('-');
        num = num.TrimStart('-');
        // When both separators appear, the dot groups and the comma is the decimal, so "1.234,5%"
        // becomes 1234.5 and then 12.345. Otherwise a comma is the decimal point.
        if (num.Contains(',') && num.Contains('.')) num = num.Replace(".", "").Replace(',', '.');
        else num = num.Replace(',', '.');
        // More than one remaining dot rejects the value.
        if (num.Count(c => c == '.') > 1) return false;
        if (!double.TryParse(num, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double v)) return false;
        value = (neg ? -v : v) / 100.0;
        return true;
    }

    private static bool TryDate(string text, out DateTime date)
    {
        date = default;
        // Day comes first, so "05/03/2024" is 5 March. The constructor still rejects impossible
        // days such as 31.02.2024, which the catch turns into failure.
        Match m = DateRx.Match(text);
        if (!m.Success) return false;
        int day = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int month = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        int year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        if (year is < 1900 or > 2100 || month is < 1 or > 12 || day is < 1 or > 31) return false;
        try { date = new DateTime(year, month, day); return true; } catch { return false; }
    }

    private static bool TryAmount(string text, bool allowPlain, out double value, out bool frac)
    {
        value = 0;
        frac = false;
        string t = text.Replace(" ", "");
        if (t.Length == 0) return false;
        bool grouped = GroupedAmountRx.IsMatch(t); // 1.234,56 — немецкий формат
        bool dotDecimalGrouped = DotDecimalGroupedRx.IsMatch(t); // 1.234.56 — нетривиальный формат
        bool decimalAmt = DecimalAmountRx.IsMatch(t); // 1234,56 — запятая-десятичная без разделителей
        bool largeInt = LongIntegerRx.IsMatch(t); // крупные целые без разделителей
        bool plainInt = allowPlain && PlainIntegerRx.IsMatch(t);
        // Only plainInt depends on allowPlain, so "123" fails here when plain integers are off.
        if (!grouped && !dotDecimalGrouped && !decimalAmt && !largeInt && !plainInt) return false;
        // A value is negative when fully wrapped in parentheses or led by a minus, so "(1.234)"
        // gives -1234.
        bool neg = (t.StartsWith('(') && t.EndsWith(')')) || t.StartsWith('-');
        t = t.Trim('(', ')').TrimStart('-');
        if (dotDecimalGrouped)
        {
            int cut = t.LastIndexOf('.');
            // The last dot becomes the decimal point, so "1.234.56" turns into "1234.56".
            t = t[..cut].Replace(".", "") + "." + t[(cut + 1)..];
            frac = true;
        }
        else
        {
            frac = t.Contains(',');
            // Every dot is a group separator and the comma is the decimal point, so "1.234,56"
            // becomes "1234.56". Parse discards frac.
            t = t.Replace(".", "").Replace(',', '.');
        }
        if (!double.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) return false;
        if (neg) value = -value;
        return true;
    }

    private static bool TryPlainInteger(string text, out double value)
    {
        value = 0;
        string t = text.Replace(" ", "").Trim('(', ')');
        // After spaces and parentheses are removed, only one to three digits qualify, and
        // NumberStyles.None admits no sign.
        if (!Regex.IsMatch(t, @"^\d{1,3}$")) return false;
        return double.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
