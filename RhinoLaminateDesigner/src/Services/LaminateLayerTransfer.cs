/*
 * Packages laminate layers, custom columns and the materials those layers use into an indented
 * JSON document, and reads such packages back. Create deep-copies its inputs through a JSON round
 * trip and strips per-layer state, and Serialize writes the result. On import, Parse validates the
 * package and strips the same state again. ResolveMaterials then merges the package's materials
 * into a local list, asking the caller about clashing definitions and renaming layers when an
 * imported copy is kept under a new name.
 */
using System.Text.Json;
using RhinoLaminateDesigner.Models;
using System.IO;

namespace RhinoLaminateDesigner.Services;

public sealed class LaminateLayerTransfer
{
    /// <summary>
    /// Shared by every read and write in this class; case-insensitive property names let Parse
    /// accept packages whose keys differ only in casing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Parse rejects any package whose Format or Version differs from these defaults.
    /// </summary>
    public string Format { get; set; } = "BelvaTra.LaminateLayers";
    public int Version { get; set; } = 1;
    public List<CustomLaminateColumn> CustomColumns { get; set; } = new();
    public List<LaminateLayer> Layers { get; set; } = new();
    public List<MaterialDefinition> Materials { get; set; } = new();

    public static LaminateLayerTransfer Create(
        IEnumerable<LaminateLayer> layers,
        IEnumerable<CustomLaminateColumn> columns,
        IEnumerable<MaterialDefinition> materials)
    {
        var transfer = new LaminateLayerTransfer
        {
            Layers = layers.ToList(),
            CustomColumns = columns.ToList()
        };
        // The JSON round trip yields copies, so the resets below leave the caller's layers and
        // columns untouched.
        transfer = JsonSerializer.Deserialize<LaminateLayerTransfer>(
            JsonSerializer.Serialize(transfer, Options), Options)!;
        // Ids, zone coverage, per-zone ply counts, ply count and resin system are reset, so the
        // package carries none of them.
        foreach (var layer in transfer.Layers)
        {
            layer.Id = Guid.NewGuid();
            layer.CoverageZoneIds.Clear();
            layer.ZonePlyCounts.Clear();
            layer.PlyCount = 1;
            layer.ResinSystem = "";
        }
        // Only materials named by at least one layer, compared ignoring case, are kept, and they
        // are copied the same way.
        transfer.Materials = JsonSerializer.Deserialize<List<MaterialDefinition>>(
            JsonSerializer.Serialize(materials.Where(material => transfer.Layers.Any(layer =>
                layer.MaterialName.Equals(material.Name, StringComparison.OrdinalIgnoreCase))), Options),
            Options)!;
        return transfer;
    }

    /// <summary>
    /// Returns the local list plus any imported materials it needs, or null as soon as
    /// resolveConflict returns null. For a clash, true keeps the local definition and false adds
    /// the imported one under a new name.
    /// </summary>
    public List<MaterialDefinition>? ResolveMaterials(
        IEnumerable<MaterialDefinition> materials,
        Func<string, bool?> resolveConflict)
    {
        var resolvedMaterials = materials.ToList();
        // Names are made distinct ignoring case, so "Carbon" and "carbon" are resolved once.
        foreach (var name in Layers.Select(layer => layer.MaterialName).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            var imported = Materials.FirstOrDefault(material => material.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            var local = resolvedMaterials.FirstOrDefault(material => material.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // If a layer's material is defined neither in the package nor locally, the whole
            // import fails.
            if (imported is null)
            {
                if (local is null)
                    throw new InvalidDataException($"Material '{name}' has no definition in this package or library.");
                continue;
            }
            if (local is null)
            {
                resolvedMaterials.Add(imported);
                continue;
            }
            // Definitions with identical JSON text count as the same material, so no question is
            // asked.
            if (JsonSerializer.Serialize(local) == JsonSerializer.Serialize(imported))
                continue;

            var choice = resolveConflict(name);
            if (choice is null) return null;
            if (choice == false)
            {
                // Picks the first suffix free in the list and in the package, e.g. "Carbon
                // (Imported 1)", then "(Imported 2)" if that is taken.
                int number = 1;
                string newName;
                do
                {
                    newName = $"{name} (Imported {number++})";
                }
                while (resolvedMaterials.Concat(Materials).Any(material =>
                    material.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)));
                // This changes the package's own Materials entry and every layer that used the old
                // name, so those layers point at the added copy.
                imported.Name = newName;
                resolvedMaterials.Add(imported);
                foreach (var layer in Layers.Where(layer =>
                    layer.MaterialName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    layer.MaterialName = newName;
            }
        }
        return resolvedMaterials;
    }

    public string Serialize() => JsonSerializer.Serialize(this, Options);

    public static LaminateLayerTransfer Parse(string json)
    {
        // A JSON literal null yields no object and is reported as an empty package.
        var transfer = JsonSerializer.Deserialize<LaminateLayerTransfer>(json, Options)
            ?? throw new InvalidDataException("Empty laminate layer package.");
        if (transfer.Format != "BelvaTra.LaminateLayers" || transfer.Version != 1 ||
            transfer.Layers is null || transfer.CustomColumns is null || transfer.Materials is null)
            throw new InvalidDataException("Unsupported laminate layer package.");
        // Each column needs a non-empty Id and a name. Ids must be unique, and names must be
        // unique ignoring case, so "Weight" and "weight" together fail.
        if (transfer.CustomColumns.Any(column => column is null || column.Id == Guid.Empty || string.IsNullOrWhiteSpace(column.Name)) ||
            transfer.CustomColumns.Select(column => column.Id).Distinct().Count() != transfer.CustomColumns.Count ||
            transfer.CustomColumns.Select(column => column.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != transfer.CustomColumns.Count)
            throw new InvalidDataException("Invalid custom columns in laminate layer package.");
        // OverlapPercent must be finite and at least zero, so NaN, infinity or -5 are rejected.
        if (transfer.Layers.Any(layer => layer is null || layer.CustomValues is null ||
                !double.IsFinite(layer.OverlapPercent) || layer.OverlapPercent < 0 ||
            string.IsNullOrWhiteSpace(layer.MaterialName)) || transfer.Materials.Any(material => material is null || string.IsNullOrWhiteSpace(material.Name)))
            throw new InvalidDataException("Invalid laminate layers or materials in package.");
        // New collections are assigned rather than cleared because deserialized zone fields may be
        // null. New Ids keep repeated imports of one package distinct.
        foreach (var layer in transfer.Layers)
        {
            layer.Id = Guid.NewGuid();
            layer.CoverageZoneIds = new List<Guid>();
            layer.ZonePlyCounts = new Dictionary<Guid, int>();
            layer.PlyCount = 1;
            layer.ResinSystem = "";
        }
        return transfer;
    }
}
