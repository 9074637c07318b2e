using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

public static class LaminateCoverageRules
{
    /// <summary>
    /// A laminate layer applies to a zone it covers; groups carry no laminate of their own.
    /// </summary>
    public static bool Applies(
        LaminateLayer layer,
        CoverageZone zone,
        IReadOnlyDictionary<string, MaterialDefinition> materials)
        => !zone.IsGroup && layer.CoverageZoneIds.Contains(zone.Id);
}
