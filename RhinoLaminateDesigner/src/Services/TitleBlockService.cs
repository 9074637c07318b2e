/*
 * Saves chosen geometry to a title block 3dm file and later places that file on a layout page as a
 * block instance anchored near the page's bottom-right corner. Capture merges several views of the
 * current selection, writes only those objects, and then restores the user's prior selection.
 * Placement resolves a block definition per document in the order cache, existing named
 * definition, fresh import. An import is measured, turned into a definition whose base point is
 * the computed anchor, and its loose objects are deleted. After insertion the instance is measured
 * again and nudged if its anchor misses the target.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Runtime.CompilerServices;
using System.Collections.Specialized;
using System.IO;

namespace RhinoLaminateDesigner.Services;

public sealed class TitleBlockService
{
    /// <summary>
    /// Used directly as page coordinates, so on a page 297 wide the target anchor is (283, 14, 0).
    /// </summary>
    private const double TitleBlockRightInsetMm = 14;
    private const double TitleBlockBottomInsetMm = 14;
    /// <summary>
    /// Keyed weakly by document, so a cached entry does not keep a closed document alive; the inner
    /// map goes from title block id to its resolved placement.
    /// </summary>
    private static readonly ConditionalWeakTable<RhinoDoc, Dictionary<Guid, TitleBlockPlacement>> Placements = new();

    /// <summary>
    /// GetMultiple(1, 0) asks for at least one object with no upper limit. Only Cancel aborts; any
    /// other result still saves whatever the merged selection below holds.
    /// </summary>
    public TitleBlockCaptureResult CaptureTitleBlock(RhinoDoc doc, string path)
    {
        using var getter = new GetObject();
        getter.SetCommandPrompt("Select title block geometry to save");
        getter.GeometryFilter = ObjectType.AnyObject;
        getter.GroupSelect = true;
        getter.SubObjectSelect = false;
        getter.EnablePreSelect(allowSelectionPreview: true, allowDeselectionPreview: true);
        getter.EnablePostSelect(true);

        var result = getter.GetMultiple(1, 0);
        if (result == GetResult.Cancel)
        {
            return TitleBlockCaptureResult.Cancelled();
        }

        // Combines picked references, the document's selected objects and a per-object selection
        // check, then keeps the first object per Id so an object reported by several sources is
        // saved once.
        var selectedObjects = getter.Objects()
            .Select(reference => reference.Object())
            .Where(obj => obj is not null)
            .Cast<RhinoObject>()
            .Concat(doc.Objects.GetSelectedObjects(true, true))
            .Concat(doc.Objects.GetObjectList(ObjectType.AnyObject)
                .Where(IsSelected))
            .GroupBy(obj => obj.Id)
            .Select(group => group.First())
            .ToList();
        RhinoApp.WriteLine($"Title block capture found {selectedObjects.Count} selected object(s).");
        if (result != GetResult.Object)
        {
            RhinoApp.WriteLine($"Title block capture returned {result}; using {selectedObjects.Count} currently selected objects.");
        }

        return SaveSelectedObjects(doc, path, selectedObjects);
    }

    /// <summary>
    /// Any exception is logged with its stack trace and swallowed, so a failing title block never
    /// propagates to the caller.
    /// </summary>
    public void PlaceTitleBlockOnPage(RhinoDoc doc, RhinoPageView page, Models.TitleBlockDefinition? titleBlock, PluginOptionsStore store)
    {
        try
        {
            PlaceTitleBlockOnPageCore(doc, page, titleBlock, store);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Unable to place title block \"{titleBlock?.Name ?? "(none)"}\": {ex.Message}");
            RhinoApp.WriteLine(ex.ToString());
        }
    }

    /// <summary>
    /// A null title block, a missing file or an unresolved definition each ends placement quietly,
    /// after logging where a message helps.
    /// </summary>
    private static void PlaceTitleBlockOnPageCore(RhinoDoc doc, RhinoPageView page, Models.TitleBlockDefinition? titleBlock, PluginOptionsStore store)
    {
        if (titleBlock is null)
        {
            return;
        }

        var path = store.TitleBlockPath(titleBlock);
        if (!File.Exists(path))
        {
            RhinoApp.WriteLine($"Title block \"{titleBlock.Name}\" could not be found.");
            return;
        }

        var placement = GetOrCreateTitleBlockDefinition(doc, path, titleBlock);
        if (placement is null)
        {
            return;
        }

        var targetAnchor = new Point3d(
            page.PageWidth - TitleBlockRightInsetMm,
            TitleBlockBottomInsetMm,
            0);
        // Page space tied to the page's main viewport makes the instance appear on this layout
        // only.
        var attributes = new ObjectAttributes
        {
            Name = $"LaminateDesignerTitleBlock_{titleBlock.Name}",
            Space = ActiveSpace.PageSpace,
            ViewportId = page.MainViewport.Id,
            LayerIndex = GeneratedGeometryLayer.GetOrCreateDefault(doc)
        };
        // The definition, and every definition nested in it, is moved to the instance's layer
        // before insertion; a fresh visited set per call stops repeated or cyclic visits.
        SetTitleBlockGeometryLayer(doc, placement.Definition, attributes.LayerIndex, new HashSet<Guid>());
        // User text captured from a single imported instance is copied onto the new instance.
        if (placement.AttributeUserText is not null)
        {
            foreach (var key in placement.AttributeUserText.AllKeys)
            {
                attributes.SetUserString(key, placement.AttributeUserText[key]);
            }
        }

        // placement.Transform runs first and brings the local anchor to the origin; the
        // translation then moves it to the target. With an identity placement the definition's
        // base point lands exactly on (PageWidth - 14, 14).
        var id = doc.Objects.AddInstanceObject(
            placement.Definition.Index,
            Transform.Translation(targetAnchor.X, targetAnchor.Y, targetAnchor.Z) * placement.Transform,
            attributes);
        // An empty id means the instance could not be added, so no correction or redraw follows.
        if (id == Guid.Empty)
        {
            RhinoApp.WriteLine($"Title block \"{titleBlock.Name}\" could not be placed.");
            return;
        }
        // The placed instance is measured again, because the anchor rule can disagree with the
        // base point when the definition contains several instances.
        CorrectTitleBlockAnchor(doc, new[] { id }, targetAnchor);
        doc.Objects.UnselectAll();
        doc.Views.Redraw();
    }

    /// <summary>
    /// A definition name derived from the title block id lets later placements find a definition
    /// built earlier, even when the cache is empty.
    /// </summary>
    private static TitleBlockPlacement? GetOrCreateTitleBlockDefinition(RhinoDoc doc, string path, Models.TitleBlockDefinition titleBlock)
    {
        var placements = Placements.GetOrCreateValue(doc);
        // A cached definition that has since been deleted is ignored and resolved again.
        if (placements.TryGetValue(titleBlock.Id, out var cachedPlacement) && !cachedPlacement.Definition.IsDeleted)
        {
            return cachedPlacement;
        }

        var definitionName = TitleBlockDefinitionName(titleBlock);
        var existingDefinition = doc.InstanceDefinitions.Find(definitionName);
        if (existingDefinition is not null)
        {
            var existingObjects = existingDefinition.GetObjects();
            // A named definition that wraps exactly one instance is unwrapped to that nested
            // definition with its transform and user text; anything else is placed as is with
            // identity.
            var resolvedPlacement = existingObjects.Length == 1 && existingObjects[0] is InstanceObject existingInstance && existingInstance.InstanceDefinition is { } existingNestedDefinition
                ? new TitleBlockPlacement(
                    existingNestedDefinition,
                    existingInstance.InstanceXform,
                    existingInstance.Attributes.GetUserStrings())
                : new TitleBlockPlacement(existingDefinition, Transform.Identity);
            placements[titleBlock.Id] = resolvedPlacement;
            return resolvedPlacement;
        }

        // Ids present before the import are recorded so the imported objects can be told apart
        // afterwards.
        var existingObjectIds = doc.Objects.GetObjectList(ObjectType.AnyObject).Select(obj => obj.Id).ToHashSet();
        var imported = ImportTitleBlockObjects(doc, path, existingObjectIds, titleBlock.Name);
        if (imported.Count == 0)
        {
            RhinoApp.WriteLine($"Title block \"{titleBlock.Name}\" did not import any placeable geometry.");
            return null;
        }

        var bounds = GetBoundingBox(imported);
        // Imported objects with no valid bounds are deleted so nothing is left in the document.
        if (!bounds.IsValid)
        {
            RhinoApp.WriteLine($"Title block \"{titleBlock.Name}\" imported, but its bounds could not be calculated.");
            DeleteObjects(doc, imported);
            return null;
        }

        var localAnchor = GetTitleBlockAnchorPoint(imported, bounds);
        // A single imported instance gets no new definition. Its transform followed by a shift of
        // the anchor to the origin is reused; for an instance translated by (100, 50, 0) the
        // anchor is (100, 50, 0) and the combined transform becomes identity.
        if (imported.Count == 1 && imported[0] is InstanceObject instance && instance.InstanceDefinition is { } nestedDefinition)
        {
            var instancePlacement = new TitleBlockPlacement(
                nestedDefinition,
                Transform.Translation(Point3d.Origin - localAnchor) * instance.InstanceXform,
                instance.Attributes.GetUserStrings());
            DeleteObjects(doc, imported);
            placements[titleBlock.Id] = instancePlacement;
            return instancePlacement;
        }

        // Geometry is duplicated because the imported objects are deleted right after the
        // definition is built.
        var geometries = imported
            .Where(obj => obj.Geometry is not null)
            .Select(obj => obj.Geometry!.Duplicate())
            .ToList();
        var attributes = imported
            .Select(obj =>
            {
                var duplicate = obj.Attributes.Duplicate();
                // Members are forced into model space with no viewport, so page-space settings
                // from the source file do not carry into the definition.
                duplicate.Space = ActiveSpace.ModelSpace;
                duplicate.ViewportId = Guid.Empty;
                return duplicate;
            })
            .ToList();
        // Passing the anchor as base point makes the anchor become the instance's insertion point.
        var definitionIndex = doc.InstanceDefinitions.Add(
            definitionName,
            $"BelvaTra title block: {titleBlock.Name}",
            localAnchor,
            geometries,
            attributes);
        DeleteObjects(doc, imported);
        // A negative index means the definition was not added; the imported objects are already
        // gone, so null is returned with nothing left behind.
        if (definitionIndex < 0)
        {
            RhinoApp.WriteLine($"Title block \"{titleBlock.Name}\" could not be converted to a shared block definition.");
            return null;
        }

        var sharedPlacement = new TitleBlockPlacement(
            doc.InstanceDefinitions[definitionIndex],
            Transform.Identity);
        placements[titleBlock.Id] = sharedPlacement;
        return sharedPlacement;
    }

    /// <summary>
    /// Works depth first: nested definitions are handled before this one, and a definition already
    /// on the layer is left untouched.
    /// </summary>
    private static void SetTitleBlockGeometryLayer(
        RhinoDoc doc,
        InstanceDefinition definition,
        int layerIndex,
        HashSet<Guid> visited)
    {
        if (!visited.Add(definition.Id))
        {
            return;
        }

        var objects = definition.GetObjects();
        foreach (var instance in objects.OfType<InstanceObject>())
        {
            if (instance.InstanceDefinition is { } nestedDefinition)
            {
                SetTitleBlockGeometryLayer(doc, nestedDefinition, layerIndex, visited);
            }
        }

        // Skipping unchanged definitions avoids rewriting the block on every placement.
        if (objects.All(obj => obj.Attributes.LayerIndex == layerIndex))
        {
            return;
        }

        var geometries = objects
            .Select(obj => obj.Geometry.Duplicate())
            .ToList();
        var attributes = objects
            .Select(obj =>
            {
                var duplicate = obj.Attributes.Duplicate();
                duplicate.LayerIndex = layerIndex;
                return duplicate;
            })
            .ToList();
        // A failed rewrite throws, which PlaceTitleBlockOnPage catches and logs; the duplicates
        // are disposed either way.
        try
        {
            if (!doc.InstanceDefinitions.ModifyGeometry(definition.Index, geometries, attributes))
            {
                throw new InvalidOperationException($"Unable to move title block geometry in \"{definition.Name}\" to Default.");
            }
        }
        finally
        {
            foreach (var geometry in geometries)
            {
                geometry.Dispose();
            }

            foreach (var attribute in attributes)
            {
                attribute.Dispose();
            }
        }
    }

    /// <summary>
    /// A failed import yields an empty list, which the caller reports as no placeable geometry.
    /// </summary>
    private static List<RhinoObject> ImportTitleBlockObjects(RhinoDoc doc, string path, ISet<Guid> existingObjectIds, string titleBlockName)
    {
        if (!doc.Import(path))
        {
            RhinoApp.WriteLine($"Title block \"{titleBlockName}\" could not be imported.");
            return new List<RhinoObject>();
        }

        // Only objects that are new since the snapshot and are not members of a block definition
        // count as imported.
        return doc.Objects.GetObjectList(ObjectType.AnyObject)
            .Where(obj => !existingObjectIds.Contains(obj.Id))
            .Where(obj => !obj.IsInstanceDefinitionGeometry)
            .ToList();
    }

    private static void DeleteObjects(RhinoDoc doc, IEnumerable<RhinoObject> objects)
    {
        foreach (var obj in objects)
        {
            doc.Objects.Delete(obj, quiet: true);
        }
    }

    /// <summary>
    /// The correction runs only when the gap exceeds 0.01. For a target of (283, 14) and a measured
    /// anchor of (282.5, 14), every placed object moves by (0.5, 0, 0).
    /// </summary>
    private static void CorrectTitleBlockAnchor(RhinoDoc doc, IReadOnlyCollection<Guid> placedObjectIds, Point3d target)
    {
        var placedObjects = placedObjectIds
            .Select(id => doc.Objects.FindId(id))
            .Where(obj => obj is not null)
            .Cast<RhinoObject>()
            .ToList();
        if (placedObjects.Count == 0)
        {
            return;
        }

        var placedBounds = GetBoundingBox(placedObjects);
        if (!placedBounds.IsValid)
        {
            return;
        }

        var placedAnchor = GetTitleBlockAnchorPoint(placedObjects, placedBounds);
        var correction = target - placedAnchor;
        if (correction.Length <= 0.01)
        {
            return;
        }

        var transform = Transform.Translation(correction);
        foreach (var obj in placedObjects)
        {
            doc.Objects.Transform(obj.Id, transform, quiet: true);
        }
    }

    /// <summary>
    /// With one instance the anchor is its insertion point; with several it takes the largest X and
    /// smallest Y among their insertion points; with none it is the bottom-right corner of the
    /// bounds. Z is always 0.
    /// </summary>
    private static Point3d GetTitleBlockAnchorPoint(IReadOnlyCollection<RhinoObject> objects, BoundingBox bounds)
    {
        var instanceAnchors = objects.OfType<InstanceObject>().Select(GetInstanceAnchorPoint).ToList();
        if (instanceAnchors.Count == 1)
        {
            return instanceAnchors[0];
        }

        if (instanceAnchors.Count > 1)
        {
            return new Point3d(
                instanceAnchors.Max(point => point.X),
                instanceAnchors.Min(point => point.Y),
                0);
        }

        return new Point3d(bounds.Max.X, bounds.Min.Y, 0);
    }

    /// <summary>
    /// Transforming the origin by the instance transform gives the insertion point.
    /// </summary>
    private static Point3d GetInstanceAnchorPoint(InstanceObject instance)
    {
        var point = Point3d.Origin;
        point.Transform(instance.InstanceXform);
        point.Z = 0;
        return point;
    }
    /// <summary>
    /// The writer saves selected objects only, so the selection is swapped for the chosen objects
    /// during the write and the previous selection is put back afterwards.
    /// </summary>
    private static TitleBlockCaptureResult SaveSelectedObjects(RhinoDoc doc, string path, IReadOnlyCollection<RhinoObject> selectedObjects)
    {
        try
        {
            if (selectedObjects.Count == 0)
            {
                return TitleBlockCaptureResult.Failed("No title block geometry was selected.");
            }

            // The path must include a directory part, since the directory name is dereferenced
            // without a check.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            DeleteLegacyManifest(path);

            var selectedIds = selectedObjects.Select(obj => obj.Id).ToList();

            var previouslySelectedIds = doc.Objects.GetSelectedObjects(true, true).Select(obj => obj.Id).ToList();
            doc.Objects.UnselectAll();
            doc.Objects.Select(selectedIds, true);
            // UpdateDocumentPath = false keeps the open document's own path unchanged after the
            // write.
            var options = new FileWriteOptions
            {
                FileVersion = 8,
                SuppressDialogBoxes = true,
                SuppressAllInput = true,
                UpdateDocumentPath = false,
                WriteGeometryOnly = false,
                WriteSelectedObjectsOnly = true,
                WriteUserData = true
            };

            try
            {
                // Success needs both a true return and a file on disk at the path.
                var written = doc.Write3dmFile(path, options) && File.Exists(path);
                doc.Objects.UnselectAll();
                if (previouslySelectedIds.Count > 0)
                {
                    doc.Objects.Select(previouslySelectedIds, true);
                }

                return written
                    ? TitleBlockCaptureResult.Saved(selectedObjects.Count)
                    : TitleBlockCaptureResult.Failed($"Unable to write the title block file:\n{path}");
            }
            finally
            {
                options.Dispose();
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine(ex.ToString());
            return TitleBlockCaptureResult.Failed($"Unable to save the title block file:\n{path}\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Bounds of all objects except block-definition members are joined; invalid boxes are skipped,
    /// and the result stays Empty when none is valid.
    /// </summary>
    private static BoundingBox GetBoundingBox(IEnumerable<RhinoObject> objects)
    {
        var bounds = BoundingBox.Empty;
        foreach (var obj in objects)
        {
            if (obj.IsInstanceDefinitionGeometry)
            {
                continue;
            }

            var objectBounds = GetObjectBoundingBox(obj, Transform.Identity);
            if (!objectBounds.IsValid)
            {
                continue;
            }

            bounds = bounds.IsValid
                ? BoundingBox.Union(bounds, objectBounds)
                : objectBounds;
        }

        return bounds;
    }

    /// <summary>
    /// The given transform is applied to plain geometry, while instances recurse with it so nested
    /// members are measured where they appear.
    /// </summary>
    private static BoundingBox GetObjectBoundingBox(RhinoObject obj, Transform transform)
    {
        if (obj is InstanceObject instance)
        {
            return GetInstanceBoundingBox(instance, transform);
        }

        if (obj.Geometry is null)
        {
            return BoundingBox.Empty;
        }

        var bounds = obj.Geometry.GetBoundingBox(accurate: true);
        if (bounds.IsValid)
        {
            bounds.Transform(transform);
        }

        return bounds;
    }

    private static BoundingBox GetInstanceBoundingBox(InstanceObject instance, Transform parentTransform)
    {
        var bounds = BoundingBox.Empty;
        // The parent transform is applied after the instance's own transform, so transforms
        // compound outward through every nesting level.
        var instanceTransform = parentTransform * instance.InstanceXform;
        foreach (var child in instance.InstanceDefinition?.GetObjects() ?? Array.Empty<RhinoObject>())
        {
            var childBounds = GetObjectBoundingBox(child, instanceTransform);
            if (!childBounds.IsValid)
            {
                continue;
            }

            bounds = bounds.IsValid
                ? BoundingBox.Union(bounds, childBounds)
                : childBounds;
        }

        return bounds;
    }

    private static void DeleteLegacyManifest(string path)
    {
        // A file named "sheet.3dm" has its sibling "sheet.json" removed.
        var manifestPath = Path.ChangeExtension(path, ".json");
        if (File.Exists(manifestPath))
        {
            File.Delete(manifestPath);
        }
    }

    private static bool IsSelected(RhinoObject obj)
    {
        try
        {
            // Selection is checked with and without sub-objects, and an object that throws during
            // the check counts as not selected.
            return obj.IsSelected(false) != 0 || obj.IsSelected(true) != 0;
        }
        catch
        {
            return false;
        }
    }

    private static string TitleBlockDefinitionName(Models.TitleBlockDefinition titleBlock)
    {
        // The id is formatted as 32 hex digits without hyphens, giving a stable name per title
        // block.
        return $"BelvaTra_TitleBlock_{titleBlock.Id:N}";
    }

    /// <summary>
    /// Transform is applied before the page translation; AttributeUserText is set only when an
    /// unwrapped instance supplied user text.
    /// </summary>
    private sealed record TitleBlockPlacement(
        InstanceDefinition Definition,
        Transform Transform,
        NameValueCollection? AttributeUserText = null);
}
