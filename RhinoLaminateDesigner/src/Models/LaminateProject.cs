/*
 * Serialisable data model for laminate projects: a project holds moulded parts, and each part
 * holds coverage zones, ordered laminate layers, custom columns and manual mass additions.
 * Material definitions and formula constants sit alongside them. Layers refer to zones by Guid
 * through CoverageZoneIds and ZonePlyCounts, so a layer adds plies only to the zones it lists.
 * Process strings go through LaminateProcess, so that vacuum spellings pick the vacuum-side
 * material values, then the hand values, then zero. Properties marked JsonIgnore are either
 * derived or not persisted, so System.Text.Json does not write them.
 */
using System.Text.Json.Serialization;

namespace RhinoLaminateDesigner.Models;

public sealed class MaterialDefinition
{
    /// <summary>
    /// Inverse rule of mixtures by weight: one over the sum of each component's mass fraction
    /// divided by its density. Filler percent is clamped to 0..100, and a non-positive density
    /// returns 0 rather than dividing by zero. Example: 28.6% filler at 250 with resin at 1100
    /// gives 1/(0.286/250 + 0.714/1100) = 1/(0.001144 + 0.000649) ≈ 558 kg/m3.
    /// </summary>
    public static double FairingMixtureDensity(double fillerPercent, double fillerDensity, double resinDensity)
    {
        var fillerFraction = Math.Clamp(fillerPercent, 0, 100) / 100;
        if (fillerDensity <= 0 || resinDensity <= 0) return 0;
        return 1 / (fillerFraction / fillerDensity + (1 - fillerFraction) / resinDensity);
    }

    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "Other";
    public double FairingFillerWeightPercent { get; set; } = 28.6;
    public double FairingFillerParticleDensityKgPerM3 { get; set; } = 250;
    public bool FairingSiteMixed { get; set; }
    public double? FairingDensityOverrideKgPerM3 { get; set; }
    public double? DryWeightGsm { get; set; }
    public string? DryWeightGsmFormula { get; set; }
    public double? CoreDensityKgPerM3 { get; set; }
    public string DefaultAngle { get; set; } = "-";
    public string Architecture { get; set; } = "Other";
    public string CoreConfiguration { get; set; } = "-";
    public double DefaultWasteMarginPercent { get; set; }
    public double? FibreDensityKgPerM3 { get; set; }
    public double? ResinDensityKgPerM3 { get; set; }
    /// <summary>
    /// Most measured and derived values come as a nullable hand and vacuum pair, where null means
    /// not entered; the accessor methods below fall back across each pair.
    /// </summary>
    public double? HandVoidVolumePercent { get; set; }
    public double? VacuumVoidVolumePercent { get; set; }
    public double? HandMeasuredCuredPlyThicknessMm { get; set; }
    public double? VacuumMeasuredCuredPlyThicknessMm { get; set; }
    public double? HandFibreWeightFractionOverridePercent { get; set; }
    public double? VacuumFibreWeightFractionOverridePercent { get; set; }
    public double? HandResinFractionPercent { get; set; }
    public string? HandResinFractionPercentFormula { get; set; }
    public double? VacuumResinFractionPercent { get; set; }
    public string? VacuumResinFractionPercentFormula { get; set; }
    public double? HandWettedMassKgPerM2 { get; set; }
    public double? VacuumWettedMassKgPerM2 { get; set; }
    public double? HandResinMassKgPerM2 { get; set; }
    public string? HandResinMassKgPerM2Formula { get; set; }
    public double? VacuumResinMassKgPerM2 { get; set; }
    public double? HandThicknessMm { get; set; }
    public string? HandThicknessMmFormula { get; set; }
    public double? VacuumThicknessMm { get; set; }

    /// <summary>
    /// For non-fairing materials a vacuum process takes the vacuum value first and then the hand
    /// value, while any other process takes hand first and then vacuum. A Fairing type always takes
    /// hand first. If both are null the result is 0. The "Fairing" comparison is case-sensitive.
    /// </summary>
    public double WettedMassKgPerM2(string process) => Type != "Fairing"
        ? LaminateProcess.IsVacuum(process) ? VacuumWettedMassKgPerM2 ?? HandWettedMassKgPerM2 ?? 0
        : HandWettedMassKgPerM2 ?? VacuumWettedMassKgPerM2 ?? 0
        : HandWettedMassKgPerM2 ?? VacuumWettedMassKgPerM2 ?? 0;

    /// <summary>
    /// Same fallback order and Fairing rule as WettedMassKgPerM2, applied to the resin mass pair.
    /// </summary>
    public double ResinMassKgPerM2(string process) => Type != "Fairing"
        ? LaminateProcess.IsVacuum(process) ? VacuumResinMassKgPerM2 ?? HandResinMassKgPerM2 ?? 0
        : HandResinMassKgPerM2 ?? VacuumResinMassKgPerM2 ?? 0
        : HandResinMassKgPerM2 ?? VacuumResinMassKgPerM2 ?? 0;

    /// <summary>
    /// Same fallback order and Fairing rule as WettedMassKgPerM2, applied to the cured thickness
    /// pair.
    /// </summary>
    public double ThicknessMm(string process) => Type != "Fairing"
        ? LaminateProcess.IsVacuum(process) ? VacuumThicknessMm ?? HandThicknessMm ?? 0
        : HandThicknessMm ?? VacuumThicknessMm ?? 0
        : HandThicknessMm ?? VacuumThicknessMm ?? 0;
}

/// <summary>
/// Project-wide constants: thickness constants per process, fibre fractions per fibre, process and
/// cloth or CSM, component densities, and a void percentage per process.
/// </summary>
public sealed class MaterialFormulaSettings
{
    public double HandGlassThicknessConstant { get; set; } = 0.39;
    public double HandResinThicknessConstant { get; set; } = 0.909;
    public double VacuumGlassThicknessConstant { get; set; } = 0.36;
    public double VacuumResinThicknessConstant { get; set; } = 0.909;
    public double EGlassHandClothFibreFractionPercent { get; set; } = 40;
    public double EGlassHandCsmFibreFractionPercent { get; set; } = 30;
    public double EGlassVacuumClothFibreFractionPercent { get; set; } = 50;
    public double EGlassVacuumCsmFibreFractionPercent { get; set; } = 45;
    public double CarbonHandClothFibreFractionPercent { get; set; } = 45;
    public double CarbonVacuumClothFibreFractionPercent { get; set; } = 50;
    public double AramidHandClothFibreFractionPercent { get; set; } = 45;
    public double AramidVacuumClothFibreFractionPercent { get; set; } = 50;
    public double EGlassDensityKgPerM3 { get; set; } = 2560;
    public double CarbonDensityKgPerM3 { get; set; } = 1780;
    public double AramidDensityKgPerM3 { get; set; } = 1440;
    public double DefaultCuredResinDensityKgPerM3 { get; set; } = 1100;
    public double GelcoatDensityKgPerM3 { get; set; } = 1200;
    public double PaintDensityKgPerM3 { get; set; } = 1100;
    public double FairingDensityKgPerM3 { get; set; } = 600;
    public double HandVoidVolumePercent { get; set; } = 3;
    public double VacuumVoidVolumePercent { get; set; } = 1;
}

public sealed class PluginOptions
{
    public List<TitleBlockDefinition> TitleBlocks { get; set; } = new();
}

public sealed class TitleBlockDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
}

public static class LaminateProcess
{
    public const string Hand = "Hand";
    public const string Vacuum = "Vacuum";

    /// <summary>
    /// Any string that IsVacuum rejects, including an empty one, becomes Hand.
    /// </summary>
    public static string Normalize(string process)
        => IsVacuum(process) ? Vacuum : Hand;

    /// <summary>
    /// Matching is exact apart from case, so surrounding spaces defeat it. The misspelling "Vaccum"
    /// and two longer labels also count as vacuum. A null process throws, because Equals is called
    /// on it.
    /// </summary>
    public static bool IsVacuum(string process)
        => process.Equals(Vacuum, StringComparison.OrdinalIgnoreCase) ||
           process.Equals("Vaccum", StringComparison.OrdinalIgnoreCase) ||
           process.Equals("Vacuum Laminated", StringComparison.OrdinalIgnoreCase) ||
           process.Equals("Vacuum Consolidated", StringComparison.OrdinalIgnoreCase);
}

public sealed class LaminateProject
{
    /// <summary>
    /// A case-insensitive linear scan that does not depend on the dictionary's own comparer, which
    /// a deserialised replacement dictionary may not carry. When no key matches, FirstOrDefault
    /// yields the default pair, so the margin is 0.
    /// </summary>
    public double WasteMarginPercent(string materialName)
        => MaterialWasteMarginsPercent
            .FirstOrDefault(pair => pair.Key.Equals(materialName, StringComparison.OrdinalIgnoreCase))
            .Value;

    public string VesselName { get; set; } = "Untitled vessel";
    public List<MouldedPart> Parts { get; set; } = new();
    public Dictionary<string, double> MaterialWasteMarginsPercent { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class MouldedPart
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New moulded part";
    public string ResinSystem { get; set; } = "RESIN - EPOXY, AMBIENT CURE, VACUUM CONSOLIDATED";
    public List<CoverageZone> Zones { get; set; } = new();
    public List<LaminateLayer> Layers { get; set; } = new();
    public List<CustomLaminateColumn> CustomColumns { get; set; } = new();
    public List<ManualAddition> ManualAdditions { get; set; } = new();
    public Guid RhinoLayerId { get; set; }
    public bool ShowFibreWeightFraction { get; set; }
    public bool ShowFibreVolumeFraction { get; set; }
}

public sealed class CustomLaminateColumn
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Notes";
}

public sealed class CoverageZone
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ParentZoneId { get; set; }
    public bool IsGroup { get; set; }
    public string Name { get; set; } = "New zone";
    public Guid RhinoLayerId { get; set; }
    public int? ColorArgb { get; set; }
    /// <summary>
    /// Not serialised, so the edit flag resets on each load.
    /// </summary>
    [JsonIgnore] public bool IsColorEdited { get; set; }
    public double AreaM2 { get; set; }
    public bool ExcludeFromMouldedSurfaceArea { get; set; }
    public bool MirrorGeometry { get; set; }
    /// <summary>
    /// A mirrored zone stands for two symmetric copies, so its area is doubled and its transverse
    /// CG is taken as 0.
    /// </summary>
    [JsonIgnore] public double EffectiveAreaM2 => AreaM2 * (MirrorGeometry ? 2 : 1);
    [JsonIgnore] public double EffectiveCgYmm => MirrorGeometry ? 0 : CgYmm;
    public bool IsManualAreaOverride { get; set; }
    public bool? IsManualCgXOverride { get; set; }
    public bool? IsManualCgYOverride { get; set; }
    public bool? IsManualCgZOverride { get; set; }
    public double CgXmm { get; set; }
    public double CgYmm { get; set; }
    public double CgZmm { get; set; }
}

public sealed class LaminateLayer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Sequence { get; set; }
    public string Order { get; set; } = "Fibre - Eglass";
    public string Process { get; set; } = "Vacuum";
    public int PlyCount { get; set; } = 1;
    public Dictionary<Guid, int> ZonePlyCounts { get; set; } = new();

    /// <summary>
    /// Zones missing from CoverageZoneIds get 0 plies, and ZonePlyCounts entries for them are
    /// ignored. A covered zone uses its own entry or else PlyCount, floored at 1. Example: PlyCount
    /// 3 with no entry gives 3, while an entry of 0 or -2 gives 1.
    /// </summary>
    public int PlyCountFor(Guid zoneId)
        => CoverageZoneIds.Contains(zoneId)
            ? Math.Max(1, ZonePlyCounts.TryGetValue(zoneId, out var plyCount) ? plyCount : PlyCount)
            : 0;

    public string MaterialName { get; set; } = string.Empty;
    public string Angle { get; set; } = string.Empty;
    public Dictionary<Guid, string> CustomValues { get; set; } = new();
    public double OverlapPercent { get; set; }
    /// <summary>
    /// A negative overlap counts as 0. For example, 15% gives 1.15 and -5% gives 1.
    /// </summary>
    [JsonIgnore] public double OverlapFactor => 1 + Math.Max(0, OverlapPercent) / 100d;
    public string ResinSystem { get; set; } = string.Empty;
    public string LocationNotes { get; set; } = "AS SHOWN";
    public List<Guid> CoverageZoneIds { get; set; } = new();
}

public sealed class ManualAddition
{
    public string Description { get; set; } = "Manual addition";
    public double MassKg { get; set; }
    public double CgXmm { get; set; }
    public double CgYmm { get; set; }
    public double CgZmm { get; set; }
}

/// <summary>
/// One line of a mass summary: mass per unit area, area, resulting mass and CG, with a flag for a
/// manually overridden area.
/// </summary>
public sealed record SummaryRow(
    string PartName,
    string Item,
    double MassPerUnitKgPerM2,
    double AreaM2,
    double MassKg,
    double CgXmm,
    double CgYmm,
    double CgZmm,
    bool ManualAreaOverride);
