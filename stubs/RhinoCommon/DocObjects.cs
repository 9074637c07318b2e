// Stand-in for RhinoCommon (the API of Rhino 8): document objects, attributes, layers and block
// definitions as the plug-in calls them. Objects handed out are the document's live objects.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.DocObjects;

[Flags]
public enum ObjectType : uint
{
    /// <summary>
    /// These numbers are not RhinoCommon's (there Curve is 4, Brep 16 and Mesh 32), so stored or
    /// combined flag values differ from Rhino's.
    /// </summary>
    Curve = 1,
    Surface = 2,
    Brep = 4,
    Mesh = 8,
    Annotation = 16,
    InstanceReference = 32,
    Detail = 64,
    Hatch = 128,
    Extrusion = 256,
    AnyObject = uint.MaxValue
}

public enum ActiveSpace
{
    ModelSpace,
    PageSpace
}

public enum ObjectColorSource
{
    ColorFromLayer,
    ColorFromObject
}

public enum ObjectPlotColorSource
{
    PlotColorFromLayer,
    PlotColorFromObject
}

public static class ModelComponent
{
    /// <summary>Not blank, no surrounding spaces, no control characters and no "::" path separator.</summary>
    public static bool IsValidComponentName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name == name.Trim() && !name.Contains("::") && !name.Any(char.IsControl);
}

public sealed class ObjectAttributes : IDisposable
{
    private NameValueCollection _userStrings = new();

    public string Name { get; set; } = "";
    public ActiveSpace Space { get; set; }
    public Guid ViewportId { get; set; }
    public int LayerIndex { get; set; }
    public int DisplayOrder { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
    public ObjectPlotColorSource PlotColorSource { get; set; }
    public Color PlotColor { get; set; } = Color.Black;

    public bool SetUserString(string key, string value)
    {
        // A null value is kept under its key here, whereas RhinoCommon removes the key.
        _userStrings[key] = value;
        return true;
    }

    public string? GetUserString(string key) => _userStrings[key];

    public NameValueCollection GetUserStrings() => new(_userStrings);

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy._userStrings = new NameValueCollection(_userStrings);
        return copy;
    }

    public Color DrawColor(RhinoDoc document) =>
        ColorSource == ObjectColorSource.ColorFromObject ? ObjectColor : document.Layers[LayerIndex].Color;

    /// <summary>A layer has no separate plot colour here, so it plots in its display colour.</summary>
    public Color ComputedPlotColor(RhinoDoc document) =>
        PlotColorSource == ObjectPlotColorSource.PlotColorFromObject ? PlotColor : document.Layers[LayerIndex].Color;

    /// <summary>
    /// This is empty here, whereas RhinoCommon's attributes release their native object on Dispose.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class Layer
{
    private HashSet<Guid> _hiddenIn = new();

    internal LayerTable? Table { get; set; }
    public Guid Id { get; internal set; }
    public int Index { get; internal set; } = -1;
    public string Name { get; set; } = "";
    public Guid ParentLayerId { get; set; }
    public Color Color { get; set; } = Color.Black;
    public bool IsDeleted { get; internal set; }
    /// <summary>
    /// This is always false here, whereas Rhino reports true for reference layers, such as those
    /// from a worksession file.
    /// </summary>
    public bool IsReference => false;

    /// <summary>Names from the top-level layer down, joined by "::".</summary>
    public string FullPath =>
        Table?.FindId(ParentLayerId) is { } parent && parent != this ? parent.FullPath + "::" + Name : Name;

    internal IEnumerable<Guid> HiddenIn => _hiddenIn;

    public void CopyAttributesFrom(Layer otherLayer)
    {
        Name = otherLayer.Name;
        ParentLayerId = otherLayer.ParentLayerId;
        Color = otherLayer.Color;
        _hiddenIn = new HashSet<Guid>(otherLayer._hiddenIn);
    }

    public void SetPerViewportVisible(Guid viewportId, bool visible)
    {
        if (visible)
            _hiddenIn.Remove(viewportId);
        else
            _hiddenIn.Add(viewportId);
    }

    internal Layer Clone()
    {
        var copy = (Layer)MemberwiseClone();
        copy._hiddenIn = new HashSet<Guid>(_hiddenIn);
        return copy;
    }
}

public class RhinoObject
{
    internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes, Guid id)
    {
        Geometry = geometry;
        Attributes = attributes;
        Id = id;
    }

    public Guid Id { get; }
    public ObjectAttributes Attributes { get; }
    public GeometryBase Geometry { get; }
    public ObjectType ObjectType => Geometry.Kind;
    public bool IsInstanceDefinitionGeometry { get; internal set; }
    internal bool Selected { get; set; }

    /// <summary>0 when not selected, 2 when selected (always persistently here).</summary>
    public int IsSelected(bool checkSubObjects) => Selected ? 2 : 0;

    /// <summary>Attributes and geometry are live, so there is nothing left to write back.</summary>
    public bool CommitChanges() => true;

    internal static RhinoObject Create(GeometryBase geometry, ObjectAttributes attributes, Guid id) => geometry switch
    {
        InstanceReferenceGeometry => new InstanceObject(geometry, attributes, id),
        DetailView => new DetailViewObject(geometry, attributes, id),
        _ => new RhinoObject(geometry, attributes, id)
    };
}

public sealed class InstanceObject : RhinoObject
{
    internal InstanceObject(GeometryBase geometry, ObjectAttributes attributes, Guid id)
        : base(geometry, attributes, id)
    {
    }

    public InstanceDefinition InstanceDefinition => ((InstanceReferenceGeometry)Geometry).Definition;
    public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
}

public sealed class DetailViewObject : RhinoObject
{
    internal DetailViewObject(GeometryBase geometry, ObjectAttributes attributes, Guid id)
        : base(geometry, attributes, id)
    {
    }

    public DetailView DetailGeometry => (DetailView)Geometry;
    public RhinoViewport Viewport => DetailGeometry.Viewport;

    /// <summary>
    /// This is always true and does nothing, as the viewport is live here, whereas in Rhino this
    /// call is what applies viewport changes to the detail.
    /// </summary>
    public bool CommitViewportChanges() => true;
}

public sealed class ObjRef
{
    private readonly RhinoObject _object;

    internal ObjRef(RhinoObject rhinoObject) => _object = rhinoObject;

    public RhinoObject? Object() => _object;
}

public sealed class InstanceDefinition
{
    internal InstanceDefinition(string name, string description, Guid id, int index)
    {
        Name = name;
        Description = description;
        Id = id;
        Index = index;
    }

    internal List<RhinoObject> Objects { get; set; } = new();
    internal string Description { get; }
    public Guid Id { get; }
    public int Index { get; }
    public string Name { get; }
    public bool IsDeleted { get; internal set; }
    public bool IsReference => false;

    public RhinoObject[] GetObjects() => Objects.ToArray();
}

public sealed class HatchPattern
{
    internal HatchPattern(string name, int index)
    {
        Name = name;
        Index = index;
    }

    public string Name { get; }
    public int Index { get; }
}
