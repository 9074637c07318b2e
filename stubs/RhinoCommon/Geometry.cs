// Stand-in for RhinoCommon (the API of Rhino 8): the geometry value types the plug-in calls, with
// plain vector maths. Written from the plug-in's calls only.
namespace Rhino.Geometry;

public struct Point2d
{
    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; set; }
    public double Y { get; set; }
}

public struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Point3d Origin => new(0, 0, 0);

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d point, Vector3d vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);

    public void Transform(Transform xform) => this = xform.Apply(this);

    public override string ToString() => $"{X},{Y},{Z}";
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public static Vector3d operator *(Vector3d vector, double factor) => new(vector.X * factor, vector.Y * factor, vector.Z * factor);

    internal Vector3d Unit => this * (1 / Length);
    internal static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    internal static Vector3d Cross(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}

public struct Plane
{
    /// <summary>The X axis is taken perpendicular to the normal: world X for a plane facing world Z.</summary>
    public Plane(Point3d origin, Vector3d normal)
    {
        var z = normal.Unit;
        var x = Vector3d.Cross(Math.Abs(z.Z) < 0.9 ? Vector3d.ZAxis : new Vector3d(0, 1, 0), z).Unit;
        this = new Plane(origin, x, Vector3d.Cross(z, x));
    }

    internal Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
    {
        Origin = origin;
        XAxis = xAxis;
        YAxis = yAxis;
    }

    public static Plane WorldXY => new(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }

    internal Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
}

public struct Line
{
    public Line(Point3d from, Point3d to)
    {
        From = from;
        To = to;
    }

    public Point3d From { get; set; }
    public Point3d To { get; set; }
}

public struct Rectangle3d
{
    private readonly Point3d[] _corners;

    /// <summary>Both corners are projected onto the plane; the rectangle runs along its axes.</summary>
    public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
    {
        double U(Point3d point) => Vector3d.Dot(point - plane.Origin, plane.XAxis);
        double V(Point3d point) => Vector3d.Dot(point - plane.Origin, plane.YAxis);
        _corners = new[]
        {
            plane.PointAt(U(cornerA), V(cornerA)), plane.PointAt(U(cornerB), V(cornerA)),
            plane.PointAt(U(cornerB), V(cornerB)), plane.PointAt(U(cornerA), V(cornerB)),
            plane.PointAt(U(cornerA), V(cornerA))
        };
    }

    /// <summary>A closed curve through the four corners.</summary>
    public Curve ToNurbsCurve() => new(_corners);
}

public struct BoundingBox
{
    internal BoundingBox(IEnumerable<Point3d> points)
    {
        this = Empty;
        foreach (var point in points)
        {
            Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }
    }

    /// <summary>
    /// Empty has infinite corners in this stub, with Min at positive infinity and Max at negative
    /// infinity on every axis, so its Center is NaN and any finite point widens it. RhinoCommon's
    /// Empty instead has Min (1,0,0) and Max (-1,0,0), so reading the corners or Center of an empty
    /// box gives different numbers there.
    /// </summary>
    public static BoundingBox Empty => new()
    {
        Min = new Point3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
        Max = new Point3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity)
    };

    public Point3d Min { get; private set; }
    public Point3d Max { get; private set; }
    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

    public Point3d[] GetCorners()
    {
        var (a, b) = (Min, Max);
        return new[]
        {
            new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
            new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z)
        };
    }

    public void Union(BoundingBox other) => this = new BoundingBox(new[] { Min, Max, other.Min, other.Max });

    public static BoundingBox Union(BoundingBox a, BoundingBox b)
    {
        a.Union(b);
        return a;
    }

    public bool Transform(Transform xform)
    {
        this = new BoundingBox(GetCorners().Select(point => xform.Apply(point)));
        return true;
    }

    public bool Contains(Point3d point) =>
        point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;
}

/// <summary>A 4x4 matrix, row-major; a point is a column vector.</summary>
public struct Transform
{
    private readonly double[] _m;

    internal Transform(double[] values) => _m = values;

    internal double[] Values => _m ?? new double[16];
    public static Transform Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
    public double M03 => Values[3];
    public double M13 => Values[7];
    public double M23 => Values[11];

    public static Transform Translation(double dx, double dy, double dz) =>
        new(new double[] { 1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz, 0, 0, 0, 1 });

    public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

    public static Transform operator *(Transform a, Transform b)
    {
        var (x, y, result) = (a.Values, b.Values, new double[16]);
        for (var row = 0; row < 4; row++)
            for (var column = 0; column < 4; column++)
                for (var k = 0; k < 4; k++)
                    result[row * 4 + column] += x[row * 4 + k] * y[k * 4 + column];
        return new Transform(result);
    }

    internal Point3d Apply(Point3d p)
    {
        var m = Values;
        var w = m[12] * p.X + m[13] * p.Y + m[14] * p.Z + m[15];
        return new Point3d(
            (m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3]) / w,
            (m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7]) / w,
            (m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]) / w);
    }

    internal Vector3d Apply(Vector3d v)
    {
        var m = Values;
        return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z, m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
    }
}
