// Stand-in for AutoCAD's drawing entities (acdbmgd.dll, and MPolygon from AcMPolygonMGD.dll): each
// keeps its own geometry and curves compute their points from it; only what Elnetia calls.
// Curves lie in the XY plane (normal along Z), as in a plan drawing.
using System.Collections;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class Entity : DBObject
{
}

public abstract class Curve : Entity
{
    /// <summary>
    /// Line, Polyline and Polyline3d keep these zeros and throw below, whereas AutoCAD
    /// parameterises a line by distance from 0 to its length and a polyline by vertex index up to
    /// its segment count.
    /// </summary>
    public virtual double StartParam => 0;
    public virtual double EndParam => 0;
    /// <summary>
    /// Only Line fills these; on other curves they hold only what was assigned, where AutoCAD
    /// derives them from the geometry.
    /// </summary>
    public virtual Point3d StartPoint { get; set; }
    public virtual Point3d EndPoint { get; set; }

    public virtual Point3d GetPointAtParameter(double value) =>
        throw new NotSupportedException($"{GetType().Name}: no parameterisation in the AutoCAD stand-in");
}

public sealed class DBPoint(Point3d position) : Entity
{
    public Point3d Position { get; set; } = position;
}

public sealed class Line(Point3d pointer1, Point3d pointer2) : Curve
{
    public override Point3d StartPoint { get; set; } = pointer1;
    public override Point3d EndPoint { get; set; } = pointer2;
}

public sealed class Polyline : Curve
{
    private readonly List<Point2d> _vertices = [];

    public bool Closed { get; set; }
    public int NumberOfVertices => _vertices.Count;

    /// <summary>
    /// Bulge and widths are dropped, so every segment is straight here, whereas AutoCAD keeps each
    /// bulge and draws an arc segment where it is nonzero.
    /// </summary>
    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
        _vertices.Insert(index, pt);

    public Point2d GetPoint2dAt(int value) => _vertices[value];
}

public sealed class PolylineVertex3d(Point3d position) : Entity
{
    public Point3d Position { get; set; } = position;
}

/// <summary>Keeps the ids of its vertices, which live in the database beside it.</summary>
public sealed class Polyline3d : Curve, IEnumerable
{
    private readonly List<ObjectId> _vertexIds = [];

    public bool Closed { get; set; }

    public ObjectId AppendVertex(PolylineVertex3d vertexToAppend)
    {
        var id = Database!.Add(vertexToAppend);
        _vertexIds.Add(id);
        return id;
    }

    public IEnumerator GetEnumerator() => _vertexIds.GetEnumerator();
}

public sealed class Circle(Point3d center, Vector3d normal, double radius) : Curve
{
    public Point3d Center { get; set; } = center;
    public double Radius { get; set; } = radius;
    public override double EndParam => 2 * Math.PI;

    public override Point3d GetPointAtParameter(double value) =>
        new(Center.X + Radius * Math.Cos(value), Center.Y + Radius * Math.Sin(value), Center.Z);
}

/// <summary>Parameters are the angles, counter-clockwise from the start angle to the end angle.</summary>
public sealed class Arc(Point3d center, double radius, double startAngle, double endAngle) : Curve
{
    public Point3d Center { get; set; } = center;
    public double Radius { get; set; } = radius;
    public double StartAngle { get; set; } = startAngle;
    public double EndAngle { get; set; } = endAngle;
    public override double StartParam => StartAngle;
    public override double EndParam => EndAngle > StartAngle ? EndAngle : EndAngle + 2 * Math.PI;

    public override Point3d GetPointAtParameter(double value) =>
        new(Center.X + Radius * Math.Cos(value), Center.Y + Radius * Math.Sin(value), Center.Z);
}

/// <summary>Point at parameter t: Center + cos(t)·MajorAxis + sin(t)·MinorAxis.</summary>
public sealed class Ellipse(
    Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
    : Curve
{
    public Point3d Center { get; } = center;
    public Vector3d MajorAxis { get; } = majorAxis;
    public Vector3d MinorAxis => radiusRatio * unitNormal.CrossProduct(MajorAxis);
    public override double StartParam => ParamAt(startAngle);
    public override double EndParam => ParamAt(endAngle) > StartParam ? ParamAt(endAngle) : ParamAt(endAngle) + 2 * Math.PI;

    // The angle seen from the centre, turned into the ellipse's own parameter.
    private double ParamAt(double angle) => Math.Atan2(Math.Sin(angle), radiusRatio * Math.Cos(angle));

    public override Point3d GetPointAtParameter(double value) =>
        Center + (Math.Cos(value) * MajorAxis + Math.Sin(value) * MinorAxis);
}

/// <summary>A NURBS curve, evaluated by de Boor's algorithm in homogeneous coordinates.</summary>
public sealed class Spline(
    int degree, bool rational, bool closed, bool periodic, Point3dCollection controlPoints,
    DoubleCollection knots, DoubleCollection weights, double controlPointTolerance, double knotTolerance)
    : Curve
{
    public override double StartParam => knots[degree];
    public override double EndParam => knots[controlPoints.Count];

    public override Point3d GetPointAtParameter(double value)
    {
        int span = degree;
        while (span < controlPoints.Count - 1 && value >= knots[span + 1]) span++;

        var d = new double[degree + 1][];
        for (int j = 0; j <= degree; j++)
        {
            var p = controlPoints[span - degree + j];
            double w = rational ? weights[span - degree + j] : 1;
            d[j] = [p.X * w, p.Y * w, p.Z * w, w];
        }

        for (int r = 1; r <= degree; r++)
            for (int j = degree; j >= r; j--)
            {
                int i = span - degree + j;
                double a = (value - knots[i]) / (knots[i + degree + 1 - r] - knots[i]);
                for (int k = 0; k < 4; k++) d[j][k] = (1 - a) * d[j - 1][k] + a * d[j][k];
            }

        var h = d[degree];
        return new Point3d(h[0] / h[3], h[1] / h[3], h[2] / h[3]);
    }
}

public sealed class DBText : Entity
{
    public Point3d Position { get; set; }
    public string TextString { get; set; } = "";
}

public sealed class MText : Entity
{
    public Point3d Location { get; set; }
    public string Contents { get; set; } = "";
}

public sealed class BlockReference(Point3d position, ObjectId blockTableRecord) : Entity
{
    public Point3d Position { get; set; } = position;
    public ObjectId BlockTableRecord { get; } = blockTableRecord;
    public string Name => ((SymbolTableRecord)BlockTableRecord.Database!.Get(BlockTableRecord)).Name;
}

public sealed class BulgeVertex(Point2d vertex, double bulge)
{
    public Point2d Vertex { get; set; } = vertex;
    public double Bulge { get; set; } = bulge;
}

public sealed class MPolygonLoop : List<BulgeVertex>
{
}

public enum LoopDirection
{
    Exterior = 0,
    Interior = 1,
    Orphaned = 2,
}

/// <summary>A loop is Interior when it lies inside an odd number of the other loops.</summary>
public sealed class MPolygon : Entity
{
    private readonly List<MPolygonLoop> _loops = [];

    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public double Elevation { get; set; }
    public int NumMPolygonLoops => _loops.Count;

    public void AppendMPolygonLoop(MPolygonLoop loop, bool excludeCrossing, double tolerance) => _loops.Add(loop);

    public MPolygonLoop GetMPolygonLoopAt(int loopIndex) => _loops[loopIndex];

    public LoopDirection GetLoopDirection(int loopIndex)
    {
        var p = _loops[loopIndex][0].Vertex;
        int around = _loops.Where((loop, i) => i != loopIndex && Contains(loop, p)).Count();
        return around % 2 == 0 ? LoopDirection.Exterior : LoopDirection.Interior;
    }

    private static bool Contains(MPolygonLoop loop, Point2d p)
    {
        bool inside = false;
        for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
        {
            Point2d a = loop[i].Vertex, b = loop[j].Vertex;
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }
}
