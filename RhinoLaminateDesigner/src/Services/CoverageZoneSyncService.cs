/*
 * Keeps a moulded part's coverage zones and the Rhino layer tree in step. Layers are found by
 * stored id first and by name after that. ReadForEditing rebuilds a part from its layers and
 * carries over the stored zone values. SaveLayers checks every name first, then creates or renames
 * the part layer and each zone layer in hierarchy order, and writes layer ids and colours back
 * onto the zones. Last, it moves table hatches off the layers of removed zones and purges those
 * layers, deepest first. The override helpers decide which manual area and CG values survive a
 * rebuild.
 */
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoLaminateDesigner.Models;
using Layer = Rhino.DocObjects.Layer;

namespace RhinoLaminateDesigner.Services;

public static class CoverageZoneSyncService
{
    /// <summary>
    /// An empty id returns null without scanning the table. Deleted layers are skipped, so the id
    /// of a purged layer never matches.
    /// </summary>
    public static Layer? FindLayer(RhinoDoc doc, Guid id) =>
        id == Guid.Empty ? null : doc.Layers.FirstOrDefault(layer => !layer.IsDeleted && layer.Id == id);

    public static Layer? FindPartLayer(RhinoDoc doc, MouldedPart part)
    {
        // A stored link always wins. If the linked layer is gone, this returns null and does not
        // fall back to matching by name.
        if (part.RhinoLayerId != Guid.Empty) return FindLayer(doc, part.RhinoLayerId);
        // The name match ignores case and skips deleted layers.
        var candidates = doc.Layers.Where(layer => !layer.IsDeleted && layer.Name.Equals(part.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count > 1)
        {
            // Ties among layers with the same name are broken by counting direct child layers
            // named like one of the part's zones. Example: two "Hull" layers, one with children
            // "Deck" and "Keel" that match zones (2) and one with none (0); the first is chosen.
            var ranked = candidates.Select(layer =>
                new
                {
                    Layer = layer,
                    Matches = doc.Layers.Count(child =>
                        !child.IsDeleted && child.ParentLayerId == layer.Id &&
                        part.Zones.Any(zone => zone.Name.Equals(child.Name, StringComparison.OrdinalIgnoreCase)))
                })
                .OrderByDescending(item => item.Matches).ToList();
            // Only the top two ranks are compared. Equal counts, including both zero, leave no way
            // to choose, so the method throws.
            if (ranked[0].Matches == ranked[1].Matches)
                throw new InvalidOperationException($"More than one Rhino layer matches part '{part.Name}'. Give the part layer a unique name before synchronizing.");
            return ranked[0].Layer;
        }
        // With zero or one candidate, this returns that layer or null.
        return candidates.FirstOrDefault();
    }

    /// <summary>
    /// A match on layer id takes priority. The name fallback only considers zones with no link, so
    /// a linked zone is never picked by name. An empty layerId skips the id search entirely.
    /// </summary>
    public static CoverageZone? MatchZone(IEnumerable<CoverageZone> zones, Guid layerId, string name)
        => zones.FirstOrDefault(zone => zone.RhinoLayerId == layerId && layerId != Guid.Empty) ??
           zones.FirstOrDefault(zone => zone.RhinoLayerId == Guid.Empty && zone.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static bool HasManualOverrides(CoverageZone zone)
        => zone.IsManualAreaOverride || KeepCg(zone.IsManualCgXOverride, zone.CgXmm) ||
           KeepCg(zone.IsManualCgYOverride, zone.CgYmm) || KeepCg(zone.IsManualCgZOverride, zone.CgZmm);

    /// <summary>
    /// When the flag is null, a nonzero value counts as a manual override. For example, null with
    /// CgXmm 125 keeps the value, while null with 0 does not.
    /// </summary>
    private static bool KeepCg(bool? flag, double value) => flag ?? value != 0;

    public static void RetainUnlinkedLegacyZones(
        List<CoverageZone> rebuilt,
        IEnumerable<CoverageZone> existing,
        bool keepValues = true)
    {
        // Only zones with no layer link whose Id is not already in rebuilt are carried over, and
        // they are appended after the rebuilt zones.
        foreach (var zone in existing.Where(zone => zone.RhinoLayerId == Guid.Empty &&
                                                    rebuilt.All(current => current.Id != zone.Id)))
        {
            // The JSON round trip creates a new instance, so later changes to the copy don't touch
            // the existing zone. Only members the serializer handles are carried across.
            var copy = JsonSerializer.Deserialize<CoverageZone>(JsonSerializer.Serialize(zone))!;
            if (!keepValues)
            {
                // With keepValues false, the carried zone loses all area and CG values along with
                // their override flags.
                copy.AreaM2 = copy.CgXmm = copy.CgYmm = copy.CgZmm = 0;
                copy.IsManualAreaOverride = false;
                copy.IsManualCgXOverride = copy.IsManualCgYOverride = copy.IsManualCgZOverride = false;
            }
            rebuilt.Add(copy);
        }
    }

    /// <summary>
    /// Settings and override flags are copied unconditionally, including null CG flags. Area is
    /// taken only when it is flagged manual, and each CG axis only when KeepCg holds; otherwise
    /// target keeps its freshly computed value.
    /// </summary>
    public static void PreserveOverrides(CoverageZone target, CoverageZone source)
    {
        target.ExcludeFromMouldedSurfaceArea = source.ExcludeFromMouldedSurfaceArea;
        target.MirrorGeometry = source.MirrorGeometry;
        target.IsManualAreaOverride = source.IsManualAreaOverride;
        if (source.IsManualAreaOverride)
            target.AreaM2 = source.AreaM2;
        target.IsManualCgXOverride = source.IsManualCgXOverride;
        target.IsManualCgYOverride = source.IsManualCgYOverride;
        target.IsManualCgZOverride = source.IsManualCgZOverride;
        if (KeepCg(source.IsManualCgXOverride, source.CgXmm)) target.CgXmm = source.CgXmm;
        if (KeepCg(source.IsManualCgYOverride, source.CgYmm)) target.CgYmm = source.CgYmm;
        if (KeepCg(source.IsManualCgZOverride, source.CgZmm)) target.CgZmm = source.CgZmm;
    }

    public static MouldedPart ReadForEditing(RhinoDoc doc, MouldedPart part)
    {
        var layer = FindPartLayer(doc, part);
        // With no layer to read from, the stored part is returned as is.
        if (layer == null) return part;
        var fresh = new SetupWizardService().BuildPartFromLayer(doc, layer, part, true, true);
        foreach (var zone in fresh.Zones)
        {
            var original = part.Zones.FirstOrDefault(item => item.Id == zone.Id);
            // Zones that are new in the layers (no matching Id) and group zones keep the values
            // computed by the rebuild.
            if (original == null || zone.IsGroup) continue;
            zone.AreaM2 = original.AreaM2; zone.CgXmm = original.CgXmm;
            zone.CgYmm = original.CgYmm; zone.CgZmm = original.CgZmm;
            zone.IsManualCgXOverride = original.IsManualCgXOverride;
            zone.IsManualCgYOverride = original.IsManualCgYOverride;
            zone.IsManualCgZOverride = original.IsManualCgZOverride;
        }
        // Zones are sorted into their stored order, with new zones placed last via int.MaxValue.
        // OrderBy is stable, so new zones keep their rebuild order among themselves before
        // CoverageZoneHierarchy.Ordered runs.
        fresh.Zones = CoverageZoneHierarchy.Ordered(fresh.Zones.OrderBy(zone =>
        {
            var index = part.Zones.FindIndex(item => item.Id == zone.Id);
            return index >= 0 ? index : int.MaxValue;
        }));
        return fresh;
    }

    public static void SaveLayers(RhinoDoc doc, MouldedPart part, MouldedPart? baseline)
    {
        CoverageZoneHierarchy.Validate(part, doc);
        // With a baseline, the lookup uses the baseline's link or name, so a part renamed in this
        // edit still finds its old layer.
        var partLayer = baseline == null ? FindPartLayer(doc, part) : FindPartLayer(doc, baseline);
        var children = partLayer == null ? new List<Layer>() : CoverageZoneHierarchy.DescendantLayers(doc, partLayer);
        // Removed zones are those in the baseline but absent from part. Each is matched among the
        // part layer's descendants by link, or by name for unlinked zones. Zones with no matching
        // layer drop out through OfType.
        var deleted = baseline == null
            ? new List<Layer>()
            : baseline.Zones.Where(zone => part.Zones.All(item => item.Id != zone.Id))
                .Select(zone => children.FirstOrDefault(layer =>
                    zone.RhinoLayerId != Guid.Empty
                        ? layer.Id == zone.RhinoLayerId
                        : layer.Name.Equals(zone.Name, StringComparison.OrdinalIgnoreCase)))
                .OfType<Layer>().ToList();

        // Validate every intended name before changing the document. An unlinked zone may
        // adopt an existing layer with the same name; a linked zone must now own a different
        // name and may not collide with another sibling layer.
        foreach (var zone in CoverageZoneHierarchy.Ordered(part.Zones))
        {
            if (!ModelComponent.IsValidComponentName(zone.Name))
                throw new InvalidOperationException($"'{zone.Name}' is not a valid Rhino layer name.");
            // A subzone's intended parent is its parent zone's layer id. That id is Guid.Empty
            // while the parent has no link yet. Single throws if the parent zone is missing.
            var intendedParent = zone.ParentZoneId is Guid parentId
                ? part.Zones.Single(item => item.Id == parentId).RhinoLayerId
                : partLayer?.Id ?? Guid.Empty;
            // Only linked zones can fail this check. Layers about to be deleted don't count as
            // collisions.
            if (children.FirstOrDefault(layer =>
                    layer.ParentLayerId == intendedParent &&
                    layer.Name.Equals(zone.Name, StringComparison.OrdinalIgnoreCase) &&
                    layer.Id != zone.RhinoLayerId &&
                    !deleted.Contains(layer)) is not null && zone.RhinoLayerId != Guid.Empty)
                throw new InvalidOperationException($"A different Rhino layer named '{zone.Name}' already exists. Refresh the part and resolve the name conflict.");
        }
        if (!ModelComponent.IsValidComponentName(part.Name))
            throw new InvalidOperationException("The part name is not a valid Rhino layer name.");

        if (partLayer == null)
        {
            // With no part layer found, a new top-level layer is created.
            var index = doc.Layers.Add(new Layer { Name = part.Name });
            if (index < 0) throw new InvalidOperationException("Could not create the part layer.");
            partLayer = doc.Layers[index];
        }
        if (partLayer.IsReference) throw new InvalidOperationException("Referenced part layers cannot be edited.");
        // The rename works by copying the attributes into a new Layer and modifying the table
        // entry at the same index. The parent is set again explicitly, and this runs even when the
        // name is unchanged.
        var renamed = new Layer();
        renamed.CopyAttributesFrom(partLayer);
        renamed.Name = part.Name;
        renamed.ParentLayerId = partLayer.ParentLayerId;
        if (!doc.Layers.Modify(renamed, partLayer.Index, true))
            throw new InvalidOperationException("Could not rename the part layer.");
        part.RhinoLayerId = partLayer.Id;

        // A removed group is refused while any remaining zone still names it as parent.
        foreach (var group in (baseline?.Zones.Where(zone => zone.IsGroup &&
                    part.Zones.All(item => item.Id != zone.Id)) ?? Enumerable.Empty<CoverageZone>()))
            if (part.Zones.Any(zone => zone.ParentZoneId == group.Id))
                throw new InvalidOperationException($"Move or delete the subzones in group '{group.Name}' before deleting it.");

        foreach (var zone in CoverageZoneHierarchy.Ordered(part.Zones))
        {
            // This reads the parent zone's RhinoLayerId, which is set further down this loop when
            // the parent was handled earlier.
            var parentLayerId = zone.ParentZoneId is Guid value
                ? part.Zones.Single(item => item.Id == value).RhinoLayerId
                : partLayer.Id;
            // An unlinked zone never adopts the layer of a zone removed in this save, since that
            // layer is purged below; its new layer can't take that name while the old one stands,
            // so such a save is refused.
            var original = children.FirstOrDefault(layer =>
                layer.IsDeleted == false &&
                (zone.RhinoLayerId != Guid.Empty
                    ? layer.Id == zone.RhinoLayerId
                    : layer.ParentLayerId == parentLayerId &&
                      layer.Name.Equals(zone.Name, StringComparison.OrdinalIgnoreCase) &&
                      !deleted.Contains(layer)));
            if (original == null)
            {
                // A new zone layer takes the zone's colour, or white when none is stored.
                var layerIndex = doc.Layers.Add(new Layer
                {
                    Name = zone.Name,
                    ParentLayerId = parentLayerId,
                    Color = zone.ColorArgb.HasValue ? System.Drawing.Color.FromArgb(zone.ColorArgb.Value) : System.Drawing.Color.White
                });
                if (layerIndex < 0) throw new InvalidOperationException($"Could not create zone layer '{zone.Name}'.");
                original = doc.Layers[layerIndex];
            }
            var updated = new Layer();
            updated.CopyAttributesFrom(original);
            updated.Name = zone.Name;
            updated.ParentLayerId = parentLayerId;
            // The layer colour changes only for colours the user edited; otherwise the layer keeps
            // its own.
            if (zone.IsColorEdited && zone.ColorArgb.HasValue)
                updated.Color = System.Drawing.Color.FromArgb(zone.ColorArgb.Value);
            if (!doc.Layers.Modify(updated, original.Index, true))
                throw new InvalidOperationException($"Could not update zone layer '{zone.Name}'.");
            // The link and a colour read from the layer object are written back, so the next save
            // finds the layer by id.
            zone.RhinoLayerId = original.Id;
            zone.ColorArgb = original.Color.ToArgb();
        }

        // Table hatches must leave the doomed layers before those layers are purged.
        ReleaseTableHatchLayers(doc, deleted, partLayer);
        // Layers with deeper paths go first, counted by "::" segments; "Hull::Deck::Port" (3) goes
        // before "Hull::Deck" (2). The IsDeleted check skips any layer already removed.
        foreach (var layer in deleted.OrderByDescending(layer => layer.FullPath.Split("::").Length))
            if (!layer.IsDeleted)
                DeleteTree(doc, layer, partLayer);
        // The hierarchy is validated again, now against the written layers.
        CoverageZoneHierarchy.Validate(part, doc);
    }

    private static void ReleaseTableHatchLayers(RhinoDoc doc, List<Layer> roots, Layer parent)
    {
        if (roots.Count == 0) return;
        var ids = roots.Select(layer => layer.Id).ToHashSet();
        bool changed;
        // The set grows to every descendant, repeating until a pass adds nothing. A grandchild
        // seen before its parent is added on the next pass.
        do
        {
            changed = false;
            foreach (var layer in doc.Layers.Where(layer => !layer.IsDeleted && ids.Contains(layer.ParentLayerId)))
                changed |= ids.Add(layer.Id);
        }
        while (changed);
        // Layer ids are turned into indices, since object attributes refer to a layer by index.
        var indices = doc.Layers.Where(layer => !layer.IsDeleted && ids.Contains(layer.Id))
            .Select(layer => layer.Index).ToHashSet();
        // Only live definitions holding an object on an affected layer are kept.
        var definitions = doc.InstanceDefinitions.Where(item => !item.IsDeleted)
            .Select(definition => new { Definition = definition, Objects = definition.GetObjects() })
            .Where(item => item.Objects.Any(obj => indices.Contains(obj.Attributes.LayerIndex)))
            .ToList();
        // Reject all affected definitions before replacing geometry, so failure is atomic.
        foreach (var item in definitions)
            if (item.Definition.IsReference ||
                item.Objects.Any(obj => indices.Contains(obj.Attributes.LayerIndex) &&
                   (obj.Geometry is not Hatch || obj.Attributes.GetUserString("RhinoLaminateDesigner.ReportType") != "PartLaminateTable")))
                throw new InvalidOperationException(
                    $"A coverage zone layer is used by block '{item.Definition.Name}'. Remove that block's layer references before deleting the zone.");
        foreach (var item in definitions)
        {
            var definition = item.Definition;
            var objects = item.Objects;
            // The geometry and attributes are duplicates, and each is disposed in the finally
            // block whether or not ModifyGeometry succeeds.
            var geometry = objects.Select(obj => obj.Geometry.Duplicate()).ToArray();
            var attributes = objects.Select(obj => obj.Attributes.Duplicate()).ToArray();
            try
            {
                // Only objects on affected layers move to the part layer; the other objects keep
                // their layers.
                foreach (var attr in attributes)
                    if (indices.Contains(attr.LayerIndex))
                        attr.LayerIndex = parent.Index;
                if (!doc.InstanceDefinitions.ModifyGeometry(definition.Index, geometry, attributes))
                    throw new InvalidOperationException(
                        $"Could not release coverage zone colours in table block '{definition.Name}'.");
            }
            finally
            {
                foreach (var copy in geometry) copy.Dispose();
                foreach (var attr in attributes) attr.Dispose();
            }
        }
    }

    private static void DeleteTree(RhinoDoc doc, Layer layer, Layer parent)
    {
        // A referenced layer throws before anything in its branch is removed.
        if (layer.IsReference) throw new InvalidOperationException($"Referenced layer '{layer.Name}' cannot be deleted.");
        // Children are deleted first through recursion, so every layer is removed after its
        // descendants.
        foreach (var child in doc.Layers.Where(item => !item.IsDeleted && item.ParentLayerId == layer.Id).ToList())
            DeleteTree(doc, child, parent);
        // The current layer has to change before it can be purged, so the part layer becomes
        // current.
        if (doc.Layers.CurrentLayer.Id == layer.Id)
            if (!doc.Layers.SetCurrentLayerIndex(parent.Index, true))
                throw new InvalidOperationException("Could not change the current layer before deleting the zone.");
        // Purge removes the layer together with its geometry, as the error message states.
        if (!doc.Layers.Purge(layer.Index, true)) throw new InvalidOperationException($"Rhino could not delete layer '{layer.Name}' and its geometry.");
    }
}
