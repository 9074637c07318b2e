// Stand-in for what net48 lacks and Polyfill 11.4.5 doesn't give: double.IsFinite (.NET Core 2.1+).
namespace System;

internal static class DoubleCompat
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }
}
