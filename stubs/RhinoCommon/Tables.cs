// Stand-in for RhinoCommon (the API of Rhino 8): the document tables the plug-in calls, kept in
// memory. Added geometry and attributes are copied; deleted layers keep their index.
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public enum LayerTableEventType
{
    Added,
    Deleted,
    Modified,
    Current
}

public sealed class LayerTableEventArgs : EventArgs
{
    internal LayerTableEventArgs(RhinoDoc document, LayerTableEventType eventType, Layer newState, Layer? oldState)
    {
        Document = document;
        EventType = eventType;
        NewState = newState;
        OldState = oldState;
    }

    public RhinoDoc Document { get; }
    public LayerTableEventType EventType { get; }
    public Layer NewState { get; }
    public Layer? OldState { get; }
}

public sealed class LayerTable : IEnumerable<Layer>
{
    private readonly RhinoDoc _doc;

    internal LayerTable(RhinoDoc doc) => _doc = doc;

    internal List<Layer> Items { get; } = new();
    public Layer this[int index] => Items[index];
    public int CurrentLayerIndex { get; internal set; }
    public Layer CurrentLayer => Items[CurrentLayerIndex];

    /// <summary>-1 for an invalid name or a name a sibling already has (ignoring case).</summary>
    public int Add(Layer layer) => Add(layer, Guid.Empty);

    internal int Add(Layer layer, Guid id)
    {
        if (!ModelComponent.IsValidComponentName(layer.Name) || HasSibling(layer, null))
            return -1;

        var added = layer.Clone();
        added.Id = id == Guid.Empty || FindId(id) is not null ? Guid.NewGuid() : id;
        added.Index = Items.Count;
        added.IsDeleted = false;
        added.Table = this;
        Items.Add(added);
        Raise(LayerTableEventType.Added, added, null);
        return added.Index;
    }

    /// <summary>
    /// In this stub quiet is ignored here and in Purge and SetCurrentLayerIndex, and a refusal only
    /// returns false. In RhinoCommon, quiet set to false lets a failed change show a message.
    /// </summary>
    public bool Modify(Layer newSettings, int layerIndex, bool quiet)
    {
        var layer = Items[layerIndex];
        if (layer.IsDeleted || !ModelComponent.IsValidComponentName(newSettings.Name) || HasSibling(newSettings, layer))
            return false;

        var old = layer.Clone();
        layer.CopyAttributesFrom(newSettings);
        Raise(LayerTableEventType.Modified, layer, old);
        return true;
    }

    /// <summary>Deletes the layer and every object on it, block geometry included. The current layer cannot go.</summary>
    public bool Purge(int layerIndex, bool quiet)
    {
        var layer = Items[layerIndex];
        if (layer.IsDeleted || layerIndex == CurrentLayerIndex)
            return false;

        _doc.Objects.Items.RemoveAll(obj => obj.Attributes.LayerIndex == layerIndex);
        foreach (var definition in _doc.InstanceDefinitions.Items)
            definition.Objects.RemoveAll(obj => obj.Attributes.LayerIndex == layerIndex);
        layer.IsDeleted = true;
        Raise(LayerTableEventType.Deleted, layer, null);
        return true;
    }

    public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
    {
        if (layerIndex < 0 || layerIndex >= Items.Count || Items[layerIndex].IsDeleted)
            return false;

        CurrentLayerIndex = layerIndex;
        Raise(LayerTableEventType.Current, Items[layerIndex], null);
        return true;
    }

    /// <summary>Deleted layers are found too.</summary>
    public Layer? FindId(Guid layerId) => Items.FirstOrDefault(layer => layer.Id == layerId);

    /// <summary>Index of the live layer with this full path ("Parent::Child"), ignoring case.</summary>
    public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
        Items.FirstOrDefault(layer => !layer.IsDeleted && layer.FullPath.Equals(layerPath, StringComparison.OrdinalIgnoreCase))?.Index
        ?? notFoundReturnValue;

    public IEnumerator<Layer> GetEnumerator() => Items.ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private bool HasSibling(Layer layer, Layer? self) => Items.Any(item =>
        item != self && !item.IsDeleted && item.ParentLayerId == layer.ParentLayerId &&
        item.Name.Equals(layer.Name, StringComparison.OrdinalIgnoreCase));

    private void Raise(LayerTableEventType type, Layer layer, Layer? old) =>
        RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(_doc, type, layer, old));
}

public sealed class ObjectTable
{
    private readonly RhinoDoc _doc;

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    internal List<RhinoObject> Items { get; } = new();

    public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new Curve(new[] { line.From, line.To }), attributes);

    public Guid AddRectangle(Rectangle3d rectangle, ObjectAttributes attributes) => Add(rectangle.ToNurbsCurve(), attributes);

    public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);

    public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => Add(hatch, attributes);

    /// <summary>Guid.Empty when the index names no live block definition.</summary>
    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes) =>
        instanceDefinitionIndex < 0 || instanceDefinitionIndex >= _doc.InstanceDefinitions.Items.Count ||
        _doc.InstanceDefinitions[instanceDefinitionIndex].IsDeleted
            ? Guid.Empty
            : Add(new InstanceReferenceGeometry(_doc.InstanceDefinitions[instanceDefinitionIndex], instanceXform), attributes);

    internal RhinoObject AddObject(GeometryBase geometry, ObjectAttributes attributes)
    {
        var added = RhinoObject.Create(geometry.Duplicate(), attributes.Duplicate(), Guid.NewGuid());
        Items.Add(added);
        return added;
    }

    private Guid Add(GeometryBase geometry, ObjectAttributes attributes) => AddObject(geometry, attributes).Id;

    public bool Delete(RhinoObject obj, bool quiet) => Items.RemoveAll(item => item.Id == obj.Id) > 0;

    public RhinoObject? FindId(Guid id) => Items.FirstOrDefault(item => item.Id == id);

    /// <summary>Transforms the object in place; it keeps its id, which is returned (Guid.Empty when not found).</summary>
    public Guid Transform(Guid objectId, Transform xform, bool quiet)
    {
        var obj = FindId(objectId);
        if (obj is null)
            return Guid.Empty;

        obj.Geometry.Transform(xform);
        return objectId;
    }

    public int Select(IEnumerable<Guid> objectIds, bool select)
    {
        var ids = objectIds.ToHashSet();
        var matched = Items.Where(item => ids.Contains(item.Id)).ToList();
        matched.ForEach(item => item.Selected = select);
        return matched.Count;
    }

    public int UnselectAll() => Select(Items.Where(item => item.Selected).Select(item => item.Id).ToList(), false);

    /// <summary>
    /// In this stub includeLights and includeGrips are ignored and every selected object is
    /// returned, unlike RhinoCommon, which uses them to decide whether lights and grips are
    /// included.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
        Items.Where(item => item.Selected).ToArray();

    /// <summary>A snapshot, so callers may delete while they walk it.</summary>
    public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
        Items.Where(item => (item.ObjectType & typeFilter) != 0).ToArray();
}

public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
{
    internal List<InstanceDefinition> Items { get; } = new();
    public InstanceDefinition this[int index] => Items[index];

    /// <summary>A live definition with this name, ignoring case.</summary>
    public InstanceDefinition? Find(string instanceDefinitionName) =>
        Items.FirstOrDefault(item => !item.IsDeleted && item.Name.Equals(instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

    /// <summary>The geometry is moved so that basePoint becomes the definition's origin. -1 for a taken or invalid name.</summary>
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        if (!ModelComponent.IsValidComponentName(name) || Find(name) is not null)
            return -1;

        var definition = Create(name, description, Guid.NewGuid());
        var toOrigin = Transform.Translation(Point3d.Origin - basePoint);
        definition.Objects = Objects(geometry.Select(item =>
        {
            var copy = item.Duplicate();
            copy.Transform(toOrigin);
            return copy;
        }), attributes);
        return definition.Index;
    }

    public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
    {
        if (idefIndex < 0 || idefIndex >= Items.Count || Items[idefIndex].IsDeleted)
            return false;

        Items[idefIndex].Objects = Objects(newGeometry.Select(item => item.Duplicate()), newAttributes);
        return true;
    }

    internal InstanceDefinition Create(string name, string description, Guid id)
    {
        var definition = new InstanceDefinition(name, description, id == Guid.Empty ? Guid.NewGuid() : id, Items.Count);
        Items.Add(definition);
        return definition;
    }

    public IEnumerator<InstanceDefinition> GetEnumerator() => Items.ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private static List<RhinoObject> Objects(IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes) =>
        geometry.Zip(attributes, (item, attrs) =>
        {
            var obj = RhinoObject.Create(item, attrs.Duplicate(), Guid.NewGuid());
            obj.IsInstanceDefinitionGeometry = true;
            return obj;
        }).ToList();
}

public sealed class HatchPatternTable
{
    /// <summary>
    /// This stub holds only a Solid pattern, so any other name gives null, unlike a Rhino document,
    /// which starts with several default hatch patterns.
    /// </summary>
    private readonly HatchPattern[] _patterns = { new("Solid", 0) };

    public HatchPattern? FindName(string name) =>
        _patterns.FirstOrDefault(pattern => pattern.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The document's user strings.</summary>
public sealed class StringTable
{
    internal Dictionary<string, string> Values { get; } = new();

    public string? GetValue(string key) => Values.TryGetValue(key, out var value) ? value : null;

    /// <summary>Returns the previous value, or null.</summary>
    public string? SetString(string key, string value)
    {
        var previous = GetValue(key);
        Values[key] = value;
        return previous;
    }
}

public sealed class ViewTable
{
    private readonly RhinoDoc _doc;

    internal ViewTable(RhinoDoc doc) => _doc = doc;

    internal List<RhinoPageView> Pages { get; } = new();

    public RhinoPageView[] GetPageViews() => Pages.ToArray();

    public RhinoPageView AddPageView(string title, double pageWidth, double pageHeight)
    {
        var page = new RhinoPageView(_doc, title, pageWidth, pageHeight, Guid.NewGuid());
        Pages.Add(page);
        return page;
    }

    /// <summary>Nothing is drawn.</summary>
    public void Redraw()
    {
    }
}
