/*
 * Holds the six canonical material angle labels and maps free-form text onto them. Normalize
 * rewrites spelling variants, removes spaces, and checks a fixed table of shorthands before a
 * case-insensitive search of Values.
 */
namespace RhinoLaminateDesigner.Models;

public static class MaterialAngleCatalog
{
    public const string None = "-";
    public const string Zero = "0°";
    public const string Ninety = "90°";
    public const string PlusMinusFortyFive = "±45°";
    public const string ZeroNinety = "0°-90°";
    public const string ZeroNinetyPlusMinusFortyFive = "0°-90°-±45°";

    public static readonly string[] Values =
    {
        None,
        Zero,
        Ninety,
        PlusMinusFortyFive,
        ZeroNinety,
        ZeroNinetyPlusMinusFortyFive
    };

    public static string Normalize(string? angle)
    {
        // Null, empty or whitespace input becomes None, the dash.
        if (string.IsNullOrWhiteSpace(angle))
            return None;

        string normalized = angle.Trim()
            .Replace("deg", "°", StringComparison.OrdinalIgnoreCase)
            .Replace("+/-", "±")
            .Replace("+-", "±")
            .Replace('–', '-')
            .Replace('—', '-');

        // Splitting on spaces and rejoining removes every space, so "0 - 90" becomes "0-90" and
        // then maps to ZeroNinety.
        normalized = string.Join(string.Empty, normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // A bare "45°" also maps to ±45°, so "45 deg" becomes "45°" and then PlusMinusFortyFive.
        // Plain "45" is not in the table and falls through.
        return normalized switch
        {
            "-" => None,
            "0" => Zero,
            "0°" => Zero,
            "90" => Ninety,
            "90°" => Ninety,
            "45°" => PlusMinusFortyFive,
            "+45°" => PlusMinusFortyFive,
            "±45°" => PlusMinusFortyFive,
            "0°-90°" => ZeroNinety,
            "0-90" => ZeroNinety,
            "0-90°" => ZeroNinety,
            "0°-90" => ZeroNinety,
            "0°-90°-±45°" => ZeroNinetyPlusMinusFortyFive,
            "0-90-±45" => ZeroNinetyPlusMinusFortyFive,
            "0°-90°-45°" => ZeroNinetyPlusMinusFortyFive,
            _ => Values.FirstOrDefault(value => value.Equals(normalized, StringComparison.OrdinalIgnoreCase)) ?? angle.Trim()
        };
    }
}
