/*
 * Checks and walks a tree of coverage zones, where each zone may point at a parent zone, and links
 * zones to Rhino layers and the objects on them. Ordered lists zones parent before child and
 * rejects loops or missing parents. Ancestors and Path climb upward to build the name chain used
 * in error messages. Validate checks identities, then runs Ordered, then applies the rule that
 * group zones stay empty. RecognizeEmptyParents turns childless-data parents into groups under the
 * same rule, and an optional document extends both checks to layer geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RhinoLaminateDesigner.Models;
using Rhino;
using Rhino.DocObjects;

namespace RhinoLaminateDesigner.Services;

public static class CoverageZoneHierarchy
{
    /// <summary>
    /// Each root (no parent) is followed by its whole subtree in source order; for A root, B under
    /// A, C root the result is A, B, C.
    /// </summary>
    public static List<CoverageZone> Ordered(IEnumerable<CoverageZone> source)
    {
        var zones = source.ToList();
        var result = new List<CoverageZone>();
        var seen = new HashSet<Guid>();
        void Visit(Guid? parent)
        {
            foreach (var zone in zones.Where(zone => zone.ParentZoneId.HasValue == parent.HasValue &&
                (!parent.HasValue || zone.ParentZoneId.GetValueOrDefault() == parent.GetValueOrDefault())))
            {
                // A zone is reached twice only when two zones share an identity.
                if (!seen.Add(zone.Id)) throw new InvalidOperationException("Coverage hierarchy contains a cycle.");
                result.Add(zone);
                Visit(zone.Id);
            }
        }
        Visit(null);
        // Zones never reached from a root, because their parent is absent or they only point at
        // each other, leave the count short.
        if (result.Count != zones.Count)
            throw new InvalidOperationException("Coverage hierarchy contains a missing parent or cycle.");
        return result;
    }

    /// <summary>
    /// Climbs parent links and inserts each at the front, so the result runs root first and
    /// excludes the zone itself: C under B under A gives [A, B].
    /// </summary>
    public static List<CoverageZone> Ancestors(IReadOnlyList<CoverageZone> zones, CoverageZone zone)
    {
        var result = new List<CoverageZone>();
        var seen = new HashSet<Guid> { zone.Id };
        while (zone.ParentZoneId is { } id)
        {
            zone = zones.FirstOrDefault(item => item.Id == id) ?? throw new InvalidOperationException("Coverage group is missing.");
            if (!seen.Add(zone.Id)) throw new InvalidOperationException("Coverage hierarchy contains a cycle.");
            result.Insert(0, zone);
        }
        return result;
    }

    /// <summary>
    /// Joins ancestor and own names, such as "A / B / C".
    /// </summary>
    public static string Path(IReadOnlyList<CoverageZone> zones, CoverageZone zone) =>
        string.Join(" / ", Ancestors(zones, zone).Select(item => item.Name).Append(zone.Name));

    /// <summary>
    /// Depth-first list of non-deleted layers below the given one, excluding it; each level rescans
    /// every document layer.
    /// </summary>
    public static List<Layer> DescendantLayers(RhinoDoc doc, Layer parent)
    {
        var result = new List<Layer>();
        void Visit(Layer node)
        {
            foreach (var layer in doc.Layers.Where(layer => !layer.IsDeleted && layer.ParentLayerId == node.Id))
            {
                result.Add(layer);
                Visit(layer);
            }
        }
        Visit(parent);
        return result;
    }

    public static void RecognizeEmptyParents(MouldedPart part, RhinoDoc? doc = null)
    {
        // Candidates are non-group zones that already have at least one child.
        var newParents = part.Zones.Where(zone => !zone.IsGroup && part.Zones.Any(child => child.ParentZoneId == zone.Id)).ToList();
        foreach (var zone in newParents)
        {
            var hasData = zone.AreaM2 != 0 || zone.CgXmm != 0 || zone.CgYmm != 0 || zone.CgZmm != 0 || zone.MirrorGeometry ||
                part.Layers.Any(layer => layer.CoverageZoneIds.Contains(zone.Id));
            // Layer geometry is looked up only when the model holds nothing and a document was
            // given.
            if (!hasData && doc != null)
            {
                var layer = CoverageZoneSyncService.FindLayer(doc, zone.RhinoLayerId);
                hasData = layer != null && HasGeometry(doc, layer);
            }
            if (hasData)
                throw new InvalidOperationException(
                    $"Move geometry and laminate assignments from '{Path(part.Zones, zone)}' into subzones, and clear its area, centre of gravity and mirror setting before saving.");
        }
        // Flags are set in a separate pass, so a failure on any candidate leaves every zone
        // unchanged.
        foreach (var zone in newParents) zone.IsGroup = true;
    }

    public static void Validate(MouldedPart part, RhinoDoc? doc = null)
    {
        // Repeated identities are reported first, since the walk below would report them as a
        // cycle.
        if (part.Zones.Select(zone => zone.Id).Distinct().Count() != part.Zones.Count)
            throw new InvalidOperationException("Coverage zone identities must be unique.");
        // Called next so every later parent lookup finds exactly one parent and no walk loops.
        Ordered(part.Zones);
        // Root zones form one sibling set with a null key; names clash ignoring case, so "Hull"
        // and "hull" are rejected together.
        foreach (var siblings in part.Zones.GroupBy(zone => zone.ParentZoneId))
        {
            if (siblings.Any(zone => string.IsNullOrWhiteSpace(zone.Name)) ||
                siblings.Select(zone => zone.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != siblings.Count())
                throw new InvalidOperationException("Coverage zone names must be non-empty and unique within each group.");
        }

        foreach (var zone in part.Zones)
        {
            var isAlreadyParent = part.Zones.Any(item => item.ParentZoneId == zone.Id);
            // Single finds one parent because identities are unique and Ordered proved every
            // parent exists.
            if (zone.ParentZoneId is { } parent && !part.Zones.Single(item => item.Id == parent).IsGroup)
                throw new InvalidOperationException("Subzones must belong to a group.");
            if (isAlreadyParent && !zone.IsGroup)
                throw new InvalidOperationException($"Move the contents of '{Path(part.Zones, zone)}' into subzones before treating it as a group.");
            if (!zone.IsGroup) continue;
            // A group may hold no area, centre of gravity, mirror setting or laminate assignment.
            if (zone.AreaM2 != 0 || zone.MirrorGeometry || zone.CgXmm != 0 || zone.CgYmm != 0 || zone.CgZmm != 0 ||
                part.Layers.Any(layer => layer.CoverageZoneIds.Contains(zone.Id)))
                throw new InvalidOperationException(
                    $"Group '{Path(part.Zones, zone)}' cannot have area, weight, mirror settings or material assignments. Move its contents into subzones.");
            if (doc != null)
            {
                var layer = CoverageZoneSyncService.FindLayer(doc, zone.RhinoLayerId);
                if (layer != null && HasGeometry(doc, layer))
                    throw new InvalidOperationException($"Group layer '{layer.FullPath}' contains geometry. Move it into a subzone before continuing.");
            }
        }

        // A layer with non-deleted sublayers may hold no objects itself, and a non-group zone on
        // it may hold no area or assignments.
        if (doc != null)
        {
            foreach (var zone in part.Zones)
            {
                var layer = CoverageZoneSyncService.FindLayer(doc, zone.RhinoLayerId);
                if (layer == null || !doc.Layers.Any(child => !child.IsDeleted && child.ParentLayerId == layer.Id)) continue;
                if (HasGeometry(doc, layer) || (!zone.IsGroup && (zone.AreaM2 != 0 || part.Layers.Any(ply => ply.CoverageZoneIds.Contains(zone.Id)))))
                    throw new InvalidOperationException($"Layer '{layer.FullPath}' has sublayers and zone contents. Move its geometry and assignments into subzones before continuing.");
            }
        }
    }

    /// <summary>
    /// Looks only at objects on this exact layer, skipping block definition geometry and objects
    /// tagged as the part laminate table.
    /// </summary>
    public static bool HasGeometry(RhinoDoc doc, Layer layer) =>
        doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject).Any(obj =>
            obj.Attributes.LayerIndex == layer.Index && !obj.IsInstanceDefinitionGeometry &&
            obj.Attributes.GetUserString("RhinoLaminateDesigner.ReportType") != "PartLaminateTable");
}
