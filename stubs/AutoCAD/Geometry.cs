// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry (acdbmgd.dll): only what Elnetia calls.
namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d(double x, double y)
{
    public double X { get; } = x;
    public double Y { get; } = y;
}

public readonly struct Point3d(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
}

public readonly struct Vector3d(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;

    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    public static Vector3d operator *(double s, Vector3d v) => new(s * v.X, s * v.Y, s * v.Z);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
}

/// <summary>
/// Here a plain List&lt;Point3d&gt;; AutoCAD's Point3dCollection is its own collection class, not a
/// List.
/// </summary>
public class Point3dCollection : List<Point3d>
{
}

public class DoubleCollection : List<double>
{
}
