/*
 * Defines the fixed material type strings and maps loosely written type text onto them. Normalize
 * canonicalizes input, and the two predicates compare normalized types, so callers can pass raw
 * user or library text.
 */
namespace RhinoLaminateDesigner.Models;

/// <summary>
/// Fixed material types used by the structure builder.
/// </summary>
public static class MaterialTypeCatalog
{
    public const string Csm = "CSM";
    public const string FibreEglass = "Fibre - Eglass";
    public const string FibreCarbon = "Fibre - Carbon";
    public const string FibreAramid = "Fibre - Aramid";
    public const string Core = "Core";
    public const string Gelcoat = "Gelcoat";
    public const string Paint = "Paint";
    public const string Fairing = "Fairing";
    public const string Skincoat = "Skincoat";
    /// <summary>
    /// TieLayer holds the same string as Skincoat, so the two compare equal and Values lists that
    /// string once.
    /// </summary>
    public const string TieLayer = "Skincoat";
    public const string Other = "Other";

    public static readonly string[] Values =
    {
        Csm,
        FibreEglass,
        FibreCarbon,
        FibreAramid,
        Core,
        Gelcoat,
        Paint,
        Fairing,
        Skincoat,
        Other
    };

    /// <summary>
    /// Dashes are unified, then spaces and hyphens are removed and the rest upper-cased before
    /// lookup. For example, " fibre – Carbon " becomes FIBRECARBON and maps to FibreCarbon. Blank
    /// input and unknown aliases both return Other.
    /// </summary>
    public static string Normalize(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return Other;

        var cleaned = type.Trim().Replace('–', '-').Replace('—', '-');
        cleaned = string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var alias = cleaned.Replace(" ", string.Empty).Replace("-", string.Empty).ToUpperInvariant();

        return alias switch
        {
            "CSM" => Csm,
            "FIBRE" => FibreEglass,
            "FIBER" => FibreEglass,
            "FIBREEGLASS" => FibreEglass,
            "FIBEREGLASS" => FibreEglass,
            "FIBRECARBON" => FibreCarbon,
            "FIBERCARBON" => FibreCarbon,
            "FIBREAMID" => FibreAramid,
            "FIBERAMID" => FibreAramid,
            "FIBREARAMID" => FibreAramid,
            "FIBERARAMID" => FibreAramid,
            "ARAMID" => FibreAramid,
            "KEVLAR" => FibreAramid,
            "CORE" => Core,
            "SOLID" => Core,
            "GELCOAT" => Gelcoat,
            "PAINT" => Paint,
            "FAIRING" => Fairing,
            "FAIRINGCOMPOUND" => Fairing,
            "TIELAYER" => Skincoat,
            "TIE" => Skincoat,
            "SKINCOAT" => Skincoat,
            "OTHER" => Other,
            _ => Other
        };
    }

    /// <summary>
    /// CSM counts as fibre. Null or unrecognized text normalizes to Other and returns false.
    /// </summary>
    public static bool IsFibreFamily(string? type)
    {
        var normalized = Normalize(type);
        return normalized is Csm or FibreEglass or FibreCarbon or FibreAramid;
    }

    /// <summary>
    /// Selecting Skincoat, or a tie layer alias, accepts any fibre-family material, so a material
    /// whose own type is Skincoat does not match it. Every other selection needs an exact
    /// normalized match.
    /// </summary>
    public static bool MatchesLayerType(MaterialDefinition material, string selectedType)
    {
        var materialType = Normalize(material.Type);
        var selected = Normalize(selectedType);
        if (selected == Skincoat)
            return materialType is Csm or FibreEglass or FibreCarbon or FibreAramid;

        return materialType == selected;
    }
}
