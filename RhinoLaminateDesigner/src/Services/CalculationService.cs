using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

public sealed class CalculationService
{
    /// <summary>
    /// Gives one row per non-group zone, followed by one row per manual addition of each part.
    /// </summary>
    public List<SummaryRow> BuildWeightSummary(
        LaminateProject project,
        IEnumerable<MaterialDefinition> materials,
        IEnumerable<Guid>? partFilter = null,
        bool validateHierarchy = true)
    {
        // All selected parts are validated before any row is built, so a failure leaves no partial
        // result.
        if (validateHierarchy)
        {
            foreach (MouldedPart preparedPart in FilterParts(project, partFilter))
                CoverageZoneHierarchy.Validate(preparedPart);
        }

        var materialLookup = BuildMaterialLookup(materials);
        var rows = new List<SummaryRow>();

        foreach (var part in FilterParts(project, partFilter))
        {
            foreach (var zone in part.Zones.Where(zone => !zone.IsGroup))
            {
                // Wetted kg/m2 of every layer that covers the zone. For example, 2 plies × overlap
                // 1.1 × 0.9 kg/m2 gives 1.98 kg/m2.
                double areaMassKgPerM2 = part.Layers
                    .Where(layer => LaminateCoverageRules.Applies(layer, zone, materialLookup))
                    .Sum(layer => LayerWettedMass(layer, zone.Id, materialLookup));

                rows.Add(new SummaryRow(
                    part.Name,
                    CoverageZoneHierarchy.Path(part.Zones, zone),
                    areaMassKgPerM2,
                    zone.EffectiveAreaM2,
                    areaMassKgPerM2 * zone.EffectiveAreaM2,
                    zone.CgXmm,
                    zone.EffectiveCgYmm,
                    zone.CgZmm,
                    zone.IsManualAreaOverride));
            }

            // A manual addition is entered as area mass MassKg over area 1, so its mass equals
            // MassKg. It is always flagged as manual.
            foreach (var addition in part.ManualAdditions)
                rows.Add(new SummaryRow(part.Name, addition.Description, addition.MassKg, 1, addition.MassKg, addition.CgXmm, addition.CgYmm, addition.CgZmm, true));
        }

        return rows;
    }

    public List<QuantitySurveyRow> BuildQuantitySurvey(
        LaminateProject project,
        IEnumerable<MaterialDefinition> materials,
        IEnumerable<Guid>? partFilter = null,
        bool validateHierarchy = true)
    {
        if (validateHierarchy)
        {
            foreach (MouldedPart preparedPart in FilterParts(project, partFilter))
                CoverageZoneHierarchy.Validate(preparedPart);
        }

        var materialLookup = BuildMaterialLookup(materials);
        var materialRows = new Dictionary<string, QuantityAccumulator>(StringComparer.OrdinalIgnoreCase);
        var resins = new Dictionary<string, QuantityAccumulator>(StringComparer.OrdinalIgnoreCase);

        foreach (var part in FilterParts(project, partFilter))
        {
            foreach (var layer in part.Layers)
            {
                // A layer whose material is not in the lookup adds nothing to any quantity.
                if (!materialLookup.TryGetValue(layer.MaterialName, out var material))
                    continue;

                var applicableZones = part.Zones
                    .Where(zone => LaminateCoverageRules.Applies(layer, zone, materialLookup));

                foreach (var zone in applicableZones)
                {
                    // Ply area, not surface area. For example, 3 m2 × 2 plies × overlap 1.05 gives
                    // 6.3 m2.
                    double zoneArea = zone.EffectiveAreaM2 * layer.PlyCountFor(zone.Id) * layer.OverlapFactor;
                    bool isFairing = MaterialTypeCatalog.Normalize(material.Type) == "Fairing";

                    if (!materialRows.TryGetValue(material.Name, out var materialAccumulator))
                    {
                        materialAccumulator = new QuantityAccumulator(material.Name, material.Type);
                        materialRows.Add(material.Name, materialAccumulator);
                    }

                    materialAccumulator.AreaM2 += zoneArea;
                    // Gelcoat, paint and fairing that is not site-mixed count their whole wetted
                    // mass as material and have no resin share. Site-mixed fairing counts wetted
                    // minus resin as filler. Every other material counts dry mass.
                    bool includeFillerInPartWeight =
                        MaterialTypeCatalog.Normalize(material.Type) is "Gelcoat" or "Paint" ||
                        isFairing && !material.FairingSiteMixed;
                    materialAccumulator.MaterialKg += zoneArea *
                        (includeFillerInPartWeight
                            ? material.WettedMassKgPerM2(layer.Process)
                            : isFairing
                                ? material.WettedMassKgPerM2(layer.Process) - material.ResinMassKgPerM2(layer.Process)
                                : MaterialMassKgPerM2(material, layer.Process));

                    double resinKg = includeFillerInPartWeight
                        ? 0
                        : zoneArea * material.ResinMassKgPerM2(layer.Process);
                    // Also keeps a resin row from being created when no resin is needed.
                    if (resinKg <= 0)
                        continue;

                    string resinName = ResinQuantityName(part.ResinSystem);
                    if (!resins.TryGetValue(resinName, out var resinAccumulator))
                    {
                        resinAccumulator = new QuantityAccumulator(resinName, "Resin");
                        resins.Add(resinName, resinAccumulator);
                    }

                    if (isFairing)
                    {
                        string fairingKey = material.Name + " - Filler";
                        var wasteOverride = project.MaterialWasteMarginsPercent
                            .FirstOrDefault(pair => pair.Key.Equals(fairingKey, StringComparison.OrdinalIgnoreCase));
                        double wastePercent = Math.Max(0, wasteOverride.Key is null
                            ? material.DefaultWasteMarginPercent
                            : wasteOverride.Value);
                        resinAccumulator.FairingResinPurchaseKg += resinKg * (1 + wastePercent / 100);
                    }
                    else
                    {
                        resinAccumulator.MaterialKg += resinKg;
                    }
                }
            }
        }

        // Materials come ordered by type and then name, followed by resins by name.
        return materialRows.Values
            .OrderBy(row => row.MaterialType)
            .ThenBy(row => row.Name)
            .Concat(resins.Values.OrderBy(row => row.Name))
            .Select(row =>
            {
                // Relies on instance identity, because every accumulator object belongs to exactly
                // one dictionary.
                bool isResin = resins.Values.Contains(row);
                // Renaming site-mixed fairing to the "- Filler" key lets it share one waste
                // override with its fairing resin.
                string quantityName = !isResin &&
                    materialLookup.TryGetValue(row.Name, out var ledgerMaterial) &&
                    MaterialTypeCatalog.Normalize(ledgerMaterial.Type) == "Fairing" &&
                    ledgerMaterial.FairingSiteMixed
                        ? row.Name + " - Filler"
                        : row.Name;
                // Resin overrides are keyed "Resin:<name>", so they cannot collide with a material
                // of the same name.
                string key = isResin ? "Resin:" + row.Name : quantityName;
                double defaultWaste = !isResin && materialLookup.TryGetValue(row.Name, out var defaultMaterial)
                    ? defaultMaterial.DefaultWasteMarginPercent
                    : 0;
                var wasteOverride = project.MaterialWasteMarginsPercent
                    .FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                // A negative margin is clamped to 0. For example, 10 kg at 15 % becomes 11.5 kg.
                double wastePercent = Math.Max(0, wasteOverride.Key is null ? defaultWaste : wasteOverride.Value);
                double wasteMultiplier = 1 + wastePercent / 100;
                double totalKg = row.MaterialKg * wasteMultiplier + row.FairingResinPurchaseKg;
                return new QuantitySurveyRow(
                    quantityName,
                    row.MaterialType,
                    row.AreaM2 * wasteMultiplier,
                    totalKg,
                    0,
                    totalKg,
                    wastePercent,
                    isResin);
            })
            .ToList();
    }

    private static string ResinQuantityName(string? system)
    {
        // Only the text before the first comma is used. For example, "Resin - epoxy  lam, 2:1"
        // becomes "EPOXY LAM RESIN". Null or blank input becomes "UNSPECIFIED RESIN".
        string[] parts = (system ?? string.Empty).Split(',');
        string normalized = parts[0].Trim().ToUpperInvariant();
        if (normalized.StartsWith("RESIN -", StringComparison.Ordinal))
            normalized = normalized[7..].Trim();
        normalized = string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length == 0)
            return "UNSPECIFIED RESIN";

        return normalized.EndsWith(" RESIN", StringComparison.Ordinal)
            ? normalized
            : normalized + " RESIN";
    }

    /// <summary>
    /// Mass-weighted centre of gravity. For example, 2 kg at X=100 and 1 kg at X=400 give X=200. A
    /// total of zero or less returns all zeros.
    /// </summary>
    public (double TotalMass, double CgX, double CgY, double CgZ) BuildTotals(IEnumerable<SummaryRow> rows)
    {
        var summaryRows = rows.ToList();
        double totalMass = summaryRows.Sum(row => row.MassKg);
        if (totalMass <= 0)
            return (0, 0, 0, 0);

        return (
            totalMass,
            summaryRows.Sum(row => row.MassKg * row.CgXmm) / totalMass,
            summaryRows.Sum(row => row.MassKg * row.CgYmm) / totalMass,
            summaryRows.Sum(row => row.MassKg * row.CgZmm) / totalMass);
    }

    private static double LayerWettedMass(
        LaminateLayer layer,
        Guid zoneId,
        IReadOnlyDictionary<string, MaterialDefinition> materialLookup)
    {
        if (!materialLookup.TryGetValue(layer.MaterialName, out var material))
            return 0;

        return layer.PlyCountFor(zoneId) * layer.OverlapFactor * material.WettedMassKgPerM2(layer.Process);
    }

    private static double MaterialMassKgPerM2(MaterialDefinition material, string process)
    {
        // Grams per m2 become kg/m2, so 300 gsm gives 0.3.
        if (material.DryWeightGsm.HasValue)
            return material.DryWeightGsm.Value / 1000.0;

        double wetted = material.WettedMassKgPerM2(process);
        double resin = material.ResinMassKgPerM2(process);
        // When resin is at or above wetted mass, the whole wetted mass is returned instead of zero
        // or a negative value.
        return wetted > resin ? wetted - resin : wetted;
    }

    private sealed class QuantityAccumulator
    {
        public QuantityAccumulator(string name, string materialType)
        {
            Name = name;
            MaterialType = materialType;
        }

        public string Name { get; }
        public string MaterialType { get; }
        public double AreaM2 { get; set; }
        public double MaterialKg { get; set; }
        public double FairingResinPurchaseKg { get; set; }
    }

    /// <summary>
    /// Names are trimmed and compared without case. The first material wins, and blank names are
    /// dropped.
    /// </summary>
    private static Dictionary<string, MaterialDefinition> BuildMaterialLookup(IEnumerable<MaterialDefinition> materials)
    {
        var lookup = new Dictionary<string, MaterialDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var material in materials)
        {
            string key = material.Name.Trim();
            if (!string.IsNullOrWhiteSpace(key) && !lookup.ContainsKey(key))
                lookup.Add(key, material);
        }

        return lookup;
    }

    /// <summary>
    /// A null filter selects every part. An empty filter selects none, and unknown ids are ignored.
    /// </summary>
    private static IEnumerable<MouldedPart> FilterParts(LaminateProject project, IEnumerable<Guid>? partFilter)
    {
        if (partFilter is null)
            return project.Parts;

        var ids = partFilter.ToHashSet();
        return project.Parts.Where(part => ids.Contains(part.Id));
    }
}
