using System.IO;
using System.Reflection;
using System.Text.Json;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

public sealed class MaterialLibraryStore
{
    public const string BackupFileExtension = "cwmaterials.json";

    private const string BackupFormat = "BelvaTra.MaterialLibrary";
    private const int BackupVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public string LibraryPath { get; } = Path.Combine(AppStoragePaths.RootFolder, "materials.json");
    public string FormulaSettingsPath { get; } = Path.Combine(AppStoragePaths.RootFolder, "material-formulas.json");

    /// <summary>
    /// Reads the library and returns only cleaned materials. A file holding the JSON literal null
    /// becomes an empty list rather than failing. Formula settings are read on every call, so
    /// derived values always follow the current settings file.
    /// </summary>
    public List<MaterialDefinition> Load()
    {
        EnsureLibraryExists();
        var json = File.ReadAllText(LibraryPath);
        var materials = JsonSerializer.Deserialize<List<MaterialDefinition>>(json, JsonOptions) ?? [];
        var settings = LoadFormulaSettings();
        return CleanMaterials(materials, settings);
    }

    /// <summary>
    /// Each material passes through CleanMaterials, so blank or duplicate names are dropped and
    /// derived fields are recomputed before writing. The caller's objects are changed in place.
    /// Reading the formula settings here can create that file if it is missing.
    /// </summary>
    public void Save(IEnumerable<MaterialDefinition> materials)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LibraryPath)!);
        var settings = LoadFormulaSettings();
        File.WriteAllText(LibraryPath, JsonSerializer.Serialize(CleanMaterials(materials, settings), JsonOptions));
    }

    /// <summary>
    /// When no settings file exists, the resource seed is used, or defaults if the seed is absent.
    /// That result is written out at once so later loads read the same values. Values read from
    /// disk are returned without being written back.
    /// </summary>
    public MaterialFormulaSettings LoadFormulaSettings()
    {
        AppStoragePaths.CopyLegacyFileIfMissing("material-formulas.json");
        if (!File.Exists(FormulaSettingsPath))
        {
            var seed = LoadSeedFormulaSettings() ?? new MaterialFormulaSettings();
            SaveFormulaSettings(seed);
            return seed;
        }

        var json = File.ReadAllText(FormulaSettingsPath);
        var settings = JsonSerializer.Deserialize<MaterialFormulaSettings>(json, JsonOptions) ?? new MaterialFormulaSettings();
        // A stored E-glass density within 0.0001 of 2561 is returned as 2560. This happens on each
        // read and does not change the file.
        if (Math.Abs(settings.EGlassDensityKgPerM3 - 2561.0) < 0.0001)
            settings.EGlassDensityKgPerM3 = 2560.0;
        return settings;
    }

    public void SaveFormulaSettings(MaterialFormulaSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FormulaSettingsPath)!);
        File.WriteAllText(FormulaSettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    /// <summary>
    /// Materials are cleaned against the settings being exported, not the ones on disk, so the
    /// backup is self-consistent. The target file is overwritten. Its folder is not created here.
    /// </summary>
    public void ExportBackup(string path, IEnumerable<MaterialDefinition> materials, MaterialFormulaSettings formulaSettings)
    {
        var backup = new MaterialLibraryBackup
        {
            Format = BackupFormat,
            Version = BackupVersion,
            ExportedUtc = DateTime.UtcNow,
            Materials = CleanMaterials(materials, formulaSettings),
            FormulaSettings = formulaSettings
        };

        File.WriteAllText(path, JsonSerializer.Serialize(backup, JsonOptions));
    }

    /// <summary>
    /// Malformed JSON throws from the deserializer. A JSON null, a wrong format tag, a version
    /// other than 1, or missing parts each throw InvalidDataException. The format tag is compared
    /// case-sensitively.
    /// </summary>
    public MaterialLibraryBackup ReadBackup(string path)
    {
        var backup = JsonSerializer.Deserialize<MaterialLibraryBackup>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException("The selected file does not contain a material library backup.");

        if (!string.Equals(backup.Format, BackupFormat, StringComparison.Ordinal) || backup.Version != BackupVersion)
            throw new InvalidDataException("The selected file is not a supported BelvaTra material library backup.");

        // The class defaults are non-null, but an explicit JSON null replaces them, so both parts
        // are checked.
        if (backup.Materials == null || backup.FormulaSettings == null)
            throw new InvalidDataException("The material library backup is incomplete.");

        if (Math.Abs(backup.FormulaSettings.EGlassDensityKgPerM3 - 2561.0) < 0.0001)
            backup.FormulaSettings.EGlassDensityKgPerM3 = 2560.0;

        // Cleaning here uses the backup's own settings, so the returned materials already reflect
        // them before anything is saved.
        backup.Materials = CleanMaterials(backup.Materials, backup.FormulaSettings);
        return backup;
    }

    /// <summary>
    /// Settings must be written first because Save reloads them from disk to clean the materials.
    /// Reversing the order would recompute the imported materials with the old settings.
    /// </summary>
    public void ImportBackup(MaterialLibraryBackup backup)
    {
        SaveFormulaSettings(backup.FormulaSettings);
        Save(backup.Materials);
    }

    /// <summary>
    /// Runs the legacy copy before the existence check, so any file it places is found by that
    /// check. A resource seed file is copied as is. Its contents are cleaned later by Load.
    /// </summary>
    private void EnsureLibraryExists()
    {
        AppStoragePaths.CopyLegacyFileIfMissing("materials.json");
        if (File.Exists(LibraryPath))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(LibraryPath)!);
        var seedPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "resources", "materials.seed.json");
        if (File.Exists(seedPath))
            File.Copy(seedPath, LibraryPath);
        else
            Save(
            [
                new MaterialDefinition
                {
                    Name = "DBC-400",
                    Type = "Fibre - Eglass",
                    DryWeightGsm = 400,
                    DefaultAngle = "-",
                    HandWettedMassKgPerM2 = 0.8889,
                    VacuumWettedMassKgPerM2 = 0.8,
                    HandResinMassKgPerM2 = 0.4889,
                    VacuumResinMassKgPerM2 = 0.4,
                    HandThicknessMm = 0.6004,
                    VacuumThicknessMm = 0.5076
                }
            ]);
    }

    private static MaterialFormulaSettings? LoadSeedFormulaSettings()
    {
        var seedPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "resources", "material-formulas.seed.json");
        if (!File.Exists(seedPath))
            return null;

        return JsonSerializer.Deserialize<MaterialFormulaSettings>(File.ReadAllText(seedPath), JsonOptions);
    }

    /// <summary>
    /// Each material is normalised and has its formula fields applied before the name check.
    /// Entries that are later dropped are therefore still modified. Names are compared ignoring
    /// case, so the first of "db-400" and "DB-400" is kept. Blank names are skipped.
    /// </summary>
    private static List<MaterialDefinition> CleanMaterials(IEnumerable<MaterialDefinition> materials, MaterialFormulaSettings settings)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var clean = new List<MaterialDefinition>();
        foreach (var material in materials)
        {
            material.Name = material.Name?.Trim() ?? string.Empty;
            material.Type = MaterialTypeCatalog.Normalize(material.Type);
            material.DefaultAngle = MaterialAngleCatalog.Normalize(material.DefaultAngle);
            material.Architecture = ReinforcementArchitectureCatalog.Normalize(material.Architecture);
            material.CoreConfiguration = CoreConfigurationCatalog.Normalize(material.CoreConfiguration);
            ApplyFormulaDrivers(material, settings);
            if (!string.IsNullOrWhiteSpace(material.Name) && seen.Add(material.Name))
                clean.Add(material);
        }

        return clean;
    }

    /// <summary>
    /// Overwrites derived fields according to the normalised type. Coatings, cores and the fibre
    /// family each take their own branch and then return. Any other type only gets the density and
    /// void fields set here.
    /// </summary>
    public static void ApplyFormulaDrivers(MaterialDefinition material, MaterialFormulaSettings settings)
    {
        material.Type = MaterialTypeCatalog.Normalize(material.Type);
        // Only a Core with exactly this name (ignoring case) and no density gets a fixed density.
        // A density that is already set is kept.
        if (material.Type == "Core" && material.CoreDensityKgPerM3 is null &&
            material.Name.Equals("E Plate Solid 38mm", StringComparison.OrdinalIgnoreCase))
            material.CoreDensityKgPerM3 = 1500.0;

        material.FibreDensityKgPerM3 = material.Type switch
        {
            "CSM" => settings.EGlassDensityKgPerM3,
            "Fibre - Eglass" => settings.EGlassDensityKgPerM3,
            "Fibre - Carbon" => settings.CarbonDensityKgPerM3,
            "Fibre - Aramid" => settings.AramidDensityKgPerM3,
            _ => null
        };
        // Resin density and both void percentages are always replaced from settings, so
        // per-material values in these fields do not persist. The coating branch then replaces the
        // resin density again.
        material.ResinDensityKgPerM3 = settings.DefaultCuredResinDensityKgPerM3;
        material.HandVoidVolumePercent = settings.HandVoidVolumePercent;
        material.VacuumVoidVolumePercent = settings.VacuumVoidVolumePercent;

        if (material.Type is "Gelcoat" or "Paint" or "Fairing")
        {
            material.ResinDensityKgPerM3 = material.Type switch
            {
                "Gelcoat" => settings.GelcoatDensityKgPerM3,
                "Paint" => settings.PaintDensityKgPerM3,
                _ => material.FairingDensityOverrideKgPerM3 ?? MaterialDefinition.FairingMixtureDensity(
                    material.FairingFillerWeightPercent,
                    material.FairingFillerParticleDensityKgPerM3,
                    settings.DefaultCuredResinDensityKgPerM3)
            };
            // A missing hand thickness defaults to 0.2 mm. Fairing forces the vacuum thickness to
            // equal the hand thickness. Other coatings keep their own vacuum thickness, falling
            // back to the hand value.
            material.HandThicknessMm ??= 0.2;
            material.VacuumThicknessMm = material.Type == "Fairing"
                ? material.HandThicknessMm
                : material.VacuumThicknessMm ?? material.HandThicknessMm;
            // Thickness in mm times density in kg/m³, divided by 1000, gives kg/m². For example,
            // 0.2 mm at 1200 kg/m³ gives 0.24 kg/m².
            material.HandWettedMassKgPerM2 = material.HandThicknessMm is null || material.ResinDensityKgPerM3 is null
                ? null
                : material.HandThicknessMm.Value * material.ResinDensityKgPerM3.Value / 1000.0;
            material.VacuumWettedMassKgPerM2 = material.VacuumThicknessMm is null || material.ResinDensityKgPerM3 is null
                ? null
                : material.VacuumThicknessMm.Value * material.ResinDensityKgPerM3.Value / 1000.0;
            material.HandResinMassKgPerM2 = material.HandWettedMassKgPerM2;
            material.VacuumResinMassKgPerM2 = material.VacuumWettedMassKgPerM2;
            // Coatings count as all resin. Fairing excludes its filler, so 30 % filler gives 70 %
            // resin. The filler share is clamped to 0–100 before subtracting.
            material.HandResinFractionPercent = material.VacuumResinFractionPercent =
                material.Type == "Fairing" ? 100 - Math.Clamp(material.FairingFillerWeightPercent, 0, 100) : 100;
            if (material.Type == "Fairing")
            {
                material.HandResinMassKgPerM2 = material.HandResinMassKgPerM2 * (material.HandResinFractionPercent / 100.0);
                material.VacuumResinMassKgPerM2 = material.VacuumResinMassKgPerM2 * (material.VacuumResinFractionPercent / 100.0);
            }
            // Coatings have no dry reinforcement, so the dry weight and the two formula fields are
            // cleared.
            material.DryWeightGsm = null;
            material.DryWeightGsmFormula = material.HandThicknessMmFormula = null;
            return;
        }

        if (material.Type == "Core")
        {
            // Both process thicknesses are merged into one, with hand preferred. Missing density
            // is derived from dry weight: g/m² divided by mm gives kg/m³, so 3800 gsm at 38 mm
            // gives 100 kg/m³. Dry weight is then recomputed from that density, so density wins
            // when both are set.
            var thickness = material.HandThicknessMm ?? material.VacuumThicknessMm;
            if (material.CoreDensityKgPerM3 is null && material.DryWeightGsm is { } coreMass && coreMass >= 0 &&
                thickness is > 0)
                material.CoreDensityKgPerM3 = material.DryWeightGsm / thickness;
            if (material.CoreDensityKgPerM3 is >= 0 && thickness is > 0)
                material.DryWeightGsm = material.CoreDensityKgPerM3 * thickness;
            material.DryWeightGsmFormula = null;
            material.HandThicknessMm = material.VacuumThicknessMm = thickness;
            // One resin mass is shared by both processes, taken from hand, then vacuum, then zero.
            // If the dry weight is still null, the wetted masses become null through nullable
            // arithmetic.
            var resin = material.HandResinMassKgPerM2 ?? material.VacuumResinMassKgPerM2 ?? 0;
            material.HandResinMassKgPerM2 = material.VacuumResinMassKgPerM2 = resin;
            material.HandWettedMassKgPerM2 = material.VacuumWettedMassKgPerM2 = material.DryWeightGsm / 1000.0 + resin;
            return;
        }

        if (MaterialTypeCatalog.IsFibreFamily(material.Type))
        {
            // Resin share is 100 minus the fibre share, where an override replaces the default. A
            // 55 % fibre fraction gives 45 % resin.
            material.HandResinFractionPercent = 100.0 -
                (material.HandFibreWeightFractionOverridePercent ?? DefaultFibreFraction(material.Type, settings, false));
            material.VacuumResinFractionPercent = 100.0 -
                (material.VacuumFibreWeightFractionOverridePercent ?? DefaultFibreFraction(material.Type, settings, true));
            // Resin and wetted masses are computed only when a dry weight exists. Wetted mass is
            // the dry weight converted from g/m² to kg/m² plus the resin mass.
            if (material.DryWeightGsm is { } massPerUnitArea)
            {
                material.HandResinMassKgPerM2 =
                    LaminateMaterialCalculator.ResinMassKgPerM2(massPerUnitArea, material.HandResinFractionPercent.Value);
                material.VacuumResinMassKgPerM2 =
                    LaminateMaterialCalculator.ResinMassKgPerM2(massPerUnitArea, material.VacuumResinFractionPercent.Value);
                material.HandWettedMassKgPerM2 = material.DryWeightGsm / 1000.0 + material.HandResinMassKgPerM2;
                material.VacuumWettedMassKgPerM2 = material.DryWeightGsm / 1000.0 + material.VacuumResinMassKgPerM2;
            }

            MigrateFibreCalculation(material);
        }
    }

    /// <summary>
    /// Only CSM, carbon and aramid have their own entries. Every other type, including unknown
    /// ones, uses the E-glass cloth fractions. The vacuum flag picks the vacuum value over the hand
    /// value.
    /// </summary>
    public static double DefaultFibreFraction(string type, MaterialFormulaSettings settings, bool vacuum) =>
        MaterialTypeCatalog.Normalize(type) switch
        {
            "CSM" => vacuum ? settings.EGlassVacuumCsmFibreFractionPercent : settings.EGlassHandCsmFibreFractionPercent,
            "Fibre - Carbon" => vacuum
                ? settings.CarbonVacuumClothFibreFractionPercent
                : settings.CarbonHandClothFibreFractionPercent,
            "Fibre - Aramid" => vacuum
                ? settings.AramidVacuumClothFibreFractionPercent
                : settings.AramidHandClothFibreFractionPercent,
            _ => vacuum ? settings.EGlassVacuumClothFibreFractionPercent : settings.EGlassHandClothFibreFractionPercent
        };

    /// <summary>
    /// Needs fibre density, resin density and void percentages already filled by
    /// ApplyFormulaDrivers, so it must run after that setup. A measured cured ply thickness above
    /// zero takes precedence over the theoretical one. When neither is available, the stored
    /// thickness is left unchanged.
    /// </summary>
    private static void MigrateFibreCalculation(MaterialDefinition material)
    {
        if (!MaterialTypeCatalog.IsFibreFamily(material.Type) || material.DryWeightGsm is null)
            return;

        // Only the catch-all "Other" architecture is replaced; an explicit architecture is kept.
        if (material.Architecture == "Other")
            material.Architecture = InferArchitecture(material.Name, material.Type);

        if (material.HandMeasuredCuredPlyThicknessMm is > 0)
            material.HandThicknessMm = material.HandMeasuredCuredPlyThicknessMm;
        else if (material.HandResinMassKgPerM2 is { } handResin)
            material.HandThicknessMm = LaminateMaterialCalculator.TheoreticalThicknessMm(
                material.DryWeightGsm.Value,
                handResin,
                material.FibreDensityKgPerM3.Value,
                material.ResinDensityKgPerM3.Value,
                material.HandVoidVolumePercent.Value);

        if (material.VacuumMeasuredCuredPlyThicknessMm is > 0)
            material.VacuumThicknessMm = material.VacuumMeasuredCuredPlyThicknessMm;
        else if (material.VacuumResinMassKgPerM2 is { } vacuumResin)
            material.VacuumThicknessMm = LaminateMaterialCalculator.TheoreticalThicknessMm(
                material.DryWeightGsm.Value,
                vacuumResin,
                material.FibreDensityKgPerM3.Value,
                material.ResinDensityKgPerM3.Value,
                material.VacuumVoidVolumePercent.Value);
    }

    /// <summary>
    /// The name is trimmed and upper-cased, then prefixes are tested in order, so the first match
    /// wins. For example, "DBC-400" starts with "DB" and gives Biaxial. A CSM type returns CSM
    /// regardless of its name.
    /// </summary>
    private static string InferArchitecture(string name, string type)
    {
        var n = name.Trim().ToUpperInvariant();
        if (type == "CSM" || n.StartsWith("CSM") || n == "CORTEL") return "CSM";
        if (n.StartsWith("UNI")) return "UD";
        if (n.StartsWith("DB") || n.StartsWith("BI")) return "Biaxial";
        if (n.StartsWith("QE") || n.StartsWith("QC")) return "Quadraxial";
        if (n.StartsWith("WR")) return "Woven cloth";
        return "Other";
    }
}

/// <summary>
/// The shape that is serialised to and read from backup files. Format and Version identify the
/// file, and ReadBackup requires both to match exactly.
/// </summary>
public sealed class MaterialLibraryBackup
{
    public string Format { get; set; } = string.Empty;
    public int Version { get; set; }
    public DateTime ExportedUtc { get; set; }
    public List<MaterialDefinition> Materials { get; set; } = [];
    public MaterialFormulaSettings FormulaSettings { get; set; } = new();
}
