// Stand-in for what net48 lacks and Polyfill 11.4.5 doesn't give:
// string.Replace(string, string, StringComparison) (.NET Core 2.0+).
using System.Text;

namespace System;

internal static class StringCompat
{
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparisonType)
    {
        if (oldValue is null)
            throw new ArgumentNullException(nameof(oldValue));
        if (oldValue.Length == 0)
            throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));

        var result = new StringBuilder(text.Length);
        int start = 0;
        int index;
        while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
        {
            result.Append(text, start, index - start).Append(newValue);
            // This skips oldValue.Length characters, whereas .NET skips the matched length, which
            // culture-aware comparisons can make different.
            start = index + oldValue.Length;
        }

        return start == 0 ? text : result.Append(text, start, text.Length - start).ToString();
    }
}
