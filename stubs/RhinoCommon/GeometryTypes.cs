// Stand-in for RhinoCommon (the API of Rhino 8): the geometry objects the plug-in calls. Meshes and
// breps are planar polygons (points plus faces of point indices), curves and hatches are polylines,
// text measures itself from its height and length. Written from the plug-in's calls only.
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract class GeometryBase : IDisposable
{
    internal List<Point3d> Pts = new();
    internal List<int[]> Faces = new();

    internal abstract ObjectType Kind { get; }

    internal virtual IEnumerable<Point3d> BoxPoints() => Pts;

    internal virtual void Apply(Transform xform)
    {
        for (var index = 0; index < Pts.Count; index++)
            Pts[index] = xform.Apply(Pts[index]);
    }

    public GeometryBase Duplicate()
    {
        var copy = (GeometryBase)MemberwiseClone();
        copy.Pts = new List<Point3d>(Pts);
        copy.Faces = new List<int[]>(Faces);
        return copy;
    }

    public bool Transform(Transform xform)
    {
        Apply(xform);
        return true;
    }

    public BoundingBox GetBoundingBox(bool accurate) => new(BoxPoints());

    public void Dispose()
    {
    }
}

/// <summary>A polyline through its points; closed when the last point repeats the first.</summary>
public class Curve : GeometryBase
{
    internal Curve(IEnumerable<Point3d> points) => Pts.AddRange(points);

    internal override ObjectType Kind => ObjectType.Curve;
}

public sealed class Mesh : GeometryBase
{
    internal override ObjectType Kind => ObjectType.Mesh;
}

/// <summary>Planar faces, each a polygon of corner points; a one-face brep is a planar surface.</summary>
public class Brep : GeometryBase
{
    internal override ObjectType Kind => ObjectType.Brep;
}

public sealed class Extrusion : Brep
{
    private Extrusion()
    {
    }

    internal override ObjectType Kind => ObjectType.Extrusion;

    public Brep? ToBrep()
    {
        var brep = new Brep();
        brep.Pts.AddRange(Pts);
        brep.Faces.AddRange(Faces);
        return brep;
    }
}

public enum TextJustification
{
    BottomLeft,
    MiddleLeft,
    MiddleCenter,
    MiddleRight
}

public sealed class TextEntity : GeometryBase
{
    /// <summary>Average glyph advance as a share of the text height, and line pitch in text heights.</summary>
    private const double CharacterWidth = 0.6;
    private const double LinePitch = 1.6;

    public Plane Plane { get; set; } = Plane.WorldXY;
    public string PlainText { get; set; } = "";
    public double TextHeight { get; set; } = 1.0;
    public TextJustification Justification { get; set; }

    internal override ObjectType Kind => ObjectType.Annotation;

    internal override IEnumerable<Point3d> BoxPoints()
    {
        var lines = PlainText.Split('\n');
        var width = lines.Max(line => line.TrimEnd('\r').Length) * TextHeight * CharacterWidth;
        var height = TextHeight * (1 + (lines.Length - 1) * LinePitch);
        var left = Justification switch
        {
            TextJustification.MiddleCenter => -width / 2,
            TextJustification.MiddleRight => -width,
            _ => 0
        };
        var bottom = Justification == TextJustification.BottomLeft ? 0 : -height / 2;
        var plane = Plane;
        return new[] { (left, bottom), (left + width, bottom), (left + width, bottom + height), (left, bottom + height) }
            .Select(corner => plane.PointAt(corner.Item1, corner.Item2));
    }

    internal override void Apply(Transform xform)
    {
        var y = xform.Apply(Plane.YAxis);
        TextHeight *= y.Length;
        Plane = new Plane(xform.Apply(Plane.Origin), xform.Apply(Plane.XAxis).Unit, y.Unit);
    }
}

public sealed class Hatch : GeometryBase
{
    internal Hatch(IEnumerable<Point3d> boundary, int patternIndex)
    {
        Pts.AddRange(boundary);
        PatternIndex = patternIndex;
    }

    internal int PatternIndex { get; }

    internal override ObjectType Kind => ObjectType.Hatch;

    /// <summary>One hatch per closed curve; open curves give none.</summary>
    public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance) =>
        curves.Where(curve => curve.Pts.Count >= 4 && (curve.Pts[0] - curve.Pts[curve.Pts.Count - 1]).Length <= tolerance)
            .Select(curve => new Hatch(curve.Pts, hatchPatternIndex))
            .ToArray();
}

/// <summary>The geometry of an instance object: its definition placed by a transform.</summary>
public sealed class InstanceReferenceGeometry : GeometryBase
{
    internal InstanceReferenceGeometry(InstanceDefinition definition, Transform xform)
    {
        Definition = definition;
        Xform = xform;
    }

    internal InstanceDefinition Definition { get; }
    internal Transform Xform { get; private set; }

    internal override ObjectType Kind => ObjectType.InstanceReference;

    internal override IEnumerable<Point3d> BoxPoints() => Definition.Objects
        .Select(obj => obj.Geometry.GetBoundingBox(true))
        .Where(box => box.IsValid)
        .SelectMany(box => box.GetCorners())
        .Select(point => Xform.Apply(point));

    internal override void Apply(Transform xform) => Xform = xform * Xform;
}

/// <summary>A detail's rectangle on its page (two corners) and the viewport it shows.</summary>
public sealed class DetailView : GeometryBase
{
    internal DetailView(RhinoViewport viewport, Point3d corner0, Point3d corner1)
    {
        Viewport = viewport;
        Pts.AddRange(new[] { corner0, corner1 });
    }

    internal RhinoViewport Viewport { get; }
    public bool IsProjectionLocked { get; set; }

    /// <summary>Page length over the model length it shows, both in the same unit.</summary>
    public double PageToModelRatio { get; internal set; } = 1;

    internal override ObjectType Kind => ObjectType.Detail;

    public bool SetScale(double modelLength, UnitSystem modelUnits, double pageLength, UnitSystem pageUnits)
    {
        PageToModelRatio = pageLength * RhinoMath.UnitScale(pageUnits, modelUnits) / modelLength;
        return true;
    }
}

public sealed class AreaMassProperties : IDisposable
{
    private AreaMassProperties(double area, Point3d centroid)
    {
        Area = area;
        Centroid = centroid;
    }

    public double Area { get; }
    public Point3d Centroid { get; }

    /// <summary>
    /// Sums the planar faces of meshes and breps (other geometry adds nothing). Each face is split into a
    /// fan of triangles whose signed areas, taken along the face normal, also weight the centroid, so
    /// non-convex faces come out right. Null when there is no area.
    /// </summary>
    public static AreaMassProperties? Compute(IEnumerable<GeometryBase> geometry, bool area, bool firstMoments, bool secondMoments, bool productMoments)
    {
        double total = 0, x = 0, y = 0, z = 0;
        foreach (var item in geometry)
        {
            foreach (var face in item.Faces)
            {
                var p = face.Select(index => item.Pts[index]).ToArray();
                var normal = new Vector3d();
                for (var i = 1; i + 1 < p.Length; i++)
                {
                    var cross = Vector3d.Cross(p[i] - p[0], p[i + 1] - p[0]);
                    normal = new Vector3d(normal.X + cross.X, normal.Y + cross.Y, normal.Z + cross.Z);
                }
                if (normal.Length == 0)
                    continue;

                for (var i = 1; i + 1 < p.Length; i++)
                {
                    var signed = Vector3d.Dot(Vector3d.Cross(p[i] - p[0], p[i + 1] - p[0]), normal.Unit) / 2;
                    total += signed;
                    x += signed * (p[0].X + p[i].X + p[i + 1].X) / 3;
                    y += signed * (p[0].Y + p[i].Y + p[i + 1].Y) / 3;
                    z += signed * (p[0].Z + p[i].Z + p[i + 1].Z) / 3;
                }
            }
        }

        return total > 0 ? new AreaMassProperties(total, new Point3d(x / total, y / total, z / total)) : null;
    }

    public void Dispose()
    {
    }
}
