/*
 * Supplies two .NET APIs that .NET Framework 4.8 lacks: a string Replace that takes a
 * StringComparison, and a static Array.Fill.
 */
namespace DataEngineer.Core;

/// <summary>.NET'in net48'de olmayan (Polyfill'in de getirmediği) iki API'si.</summary>
internal static class Net48Compat
{
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        // An empty oldValue would match at every index without moving start forward.
        if (string.IsNullOrEmpty(oldValue)) throw new ArgumentException("Empty oldValue.", nameof(oldValue));
        var sb = new System.Text.StringBuilder();
        int start = 0, at;
        while ((at = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            sb.Append(text, start, at - start).Append(newValue);
            start = at + oldValue.Length;
        }
        // start is still 0 only when nothing matched, since any match moves it past a non-empty
        // oldValue. In that case the input string itself is returned.
        return start == 0 ? text : sb.Append(text, start, text.Length - start).ToString();
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }
}
