/*
 * Holds fixed lists of reinforcement architectures and core configurations. Each has a Normalize
 * that returns the list's canonical spelling for a trimmed, case-insensitive match.
 */
using System.Linq;

namespace RhinoLaminateDesigner.Models;

public static class ReinforcementArchitectureCatalog
{
    public const string Csm = "CSM";
    public const string Woven = "Woven cloth";
    public const string Biaxial = "Biaxial";
    public const string Triaxial = "Triaxial";
    public const string Quadraxial = "Quadraxial";
    public const string Unidirectional = "UD";
    public const string Other = "Other";

    public static readonly string[] Values =
    {
        Csm,
        Woven,
        Biaxial,
        Triaxial,
        Quadraxial,
        Unidirectional,
        Other
    };

    /// <summary>
    /// Anything unlisted, including null, becomes Other. For example, " biaxial " returns "Biaxial"
    /// and "Stitched" returns "Other".
    /// </summary>
    public static string Normalize(string? value) => Values.FirstOrDefault(item =>
        item.Equals(value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Other;
}

public static class CoreConfigurationCatalog
{
    public const string NotApplicable = "-";
    public const string Plain = "Plain";
    public const string Perforated = "Perforated";
    public const string Scored = "Scored/contoured";
    public const string ScrimBacked = "Scrim-backed";
    public static readonly string[] Values =
    {
        NotApplicable, Plain, Perforated, Scored, ScrimBacked
    };

    /// <summary>
    /// Unlisted or null input falls back to "-" rather than Other, so "plain" gives "Plain" but
    /// "foam" gives "-".
    /// </summary>
    public static string Normalize(string? value) => Values.FirstOrDefault(item =>
        item.Equals(value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? NotApplicable;
}
