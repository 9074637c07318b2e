// Stand-in for RhinoCommon (the API of Rhino 8): page views, their detail viewports and display
// modes as the plug-in calls them. Nothing is drawn; camera, projection and display mode are kept.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public enum DefinedViewportProjection
{
    Top,
    Front,
    Left
}

public sealed class DisplayModeDescription
{
    /// <summary>
    /// Only these two modes exist in this stub, so any other name, such as Rendered or Ghosted,
    /// gives null here, while Rhino finds each display mode it has installed.
    /// </summary>
    private static readonly DisplayModeDescription[] Modes = { new("Wireframe"), new("Shaded") };

    private DisplayModeDescription(string englishName) => EnglishName = englishName;

    public string EnglishName { get; }

    public static DisplayModeDescription? FindByName(string englishName) =>
        Modes.FirstOrDefault(mode => mode.EnglishName.Equals(englishName, StringComparison.OrdinalIgnoreCase));
}

public sealed class RhinoViewport
{
    internal RhinoViewport(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; }
    internal string Name { get; }
    public Vector3d CameraDirection { get; internal set; } = new(0, 0, -1);
    internal Vector3d CameraUp { get; set; } = new(0, 1, 0);
    public Point3d CameraTarget { get; internal set; }
    public bool IsParallelProjection { get; internal set; } = true;
    public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Wireframe")!;

    /// <summary>Screen right and screen up, in world coordinates.</summary>
    public Vector3d CameraX => Vector3d.Cross(CameraDirection, CameraUp).Unit;
    public Vector3d CameraY => Vector3d.Cross(CameraX, CameraDirection.Unit);

    public bool SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
    {
        CameraTarget = targetLocation;
        return true;
    }

    /// <summary>Up stays world Z unless the camera looks straight along it.</summary>
    public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
    {
        CameraDirection = cameraDirection;
        CameraUp = Math.Abs(cameraDirection.Unit.Z) > 0.999 ? new Vector3d(0, 1, 0) : Vector3d.ZAxis;
    }

    /// <summary>Aims the camera at the box centre.</summary>
    public bool ZoomBoundingBox(BoundingBox box)
    {
        if (!box.IsValid)
            return false;

        // This stub only moves the target to the box centre, whereas Rhino also moves the camera
        // and sets the view extents so the whole box fits in the viewport.
        CameraTarget = box.Center;
        return true;
    }

    public bool ChangeToParallelProjection(bool symmetricFrustum)
    {
        IsParallelProjection = true;
        return true;
    }
}

public sealed class RhinoPageView
{
    private readonly RhinoDoc _doc;

    internal RhinoPageView(RhinoDoc doc, string pageName, double pageWidth, double pageHeight, Guid viewportId)
    {
        _doc = doc;
        PageName = pageName;
        PageWidth = pageWidth;
        PageHeight = pageHeight;
        MainViewport = new RhinoViewport(viewportId, pageName);
    }

    public string PageName { get; }
    public double PageWidth { get; }
    public double PageHeight { get; }
    public RhinoViewport MainViewport { get; }

    /// <summary>The detail objects in this page's space.</summary>
    public DetailViewObject[] GetDetailViews() => _doc.Objects.Items.OfType<DetailViewObject>()
        .Where(detail => detail.Attributes.Space == ActiveSpace.PageSpace && detail.Attributes.ViewportId == MainViewport.Id)
        .ToArray();

    /// <summary>Adds a parallel detail on the current layer, looking down the given projection.</summary>
    public DetailViewObject? AddDetailView(string title, Point2d corner0, Point2d corner1, DefinedViewportProjection initialProjection)
    {
        var viewport = new RhinoViewport(Guid.NewGuid(), title);
        viewport.SetCameraDirection(initialProjection switch
        {
            DefinedViewportProjection.Top => new Vector3d(0, 0, -1),
            DefinedViewportProjection.Front => new Vector3d(0, 1, 0),
            _ => new Vector3d(1, 0, 0)
        }, true);
        var geometry = new DetailView(viewport, new Point3d(corner0.X, corner0.Y, 0), new Point3d(corner1.X, corner1.Y, 0));
        var attributes = new ObjectAttributes
        {
            Space = ActiveSpace.PageSpace,
            ViewportId = MainViewport.Id,
            LayerIndex = _doc.Layers.CurrentLayerIndex
        };
        return (DetailViewObject)_doc.Objects.AddObject(geometry, attributes);
    }
}
