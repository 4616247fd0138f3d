/*
 * Checks how VectorSync.ToFeature maps entities to GeoJSON features. Points, texts and block
 * references become Points carrying their handle and a label; polylines and lines become
 * LineStrings or Polygons; circles and arcs are tessellated; an MPolygon with a hole becomes a
 * MultiPolygon; and an unsupported entity gives null. Expected positions come from
 * TestSetup.LonLat, so these tests check the mapping rather than the projection.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using static elnetia.Tests.TestSetup;

namespace elnetia.Tests;

public class VectorSyncTests
{
    /// <summary>
    /// Compares [lon, lat] to 9 decimals and ignores any further elements, such as a height.
    /// </summary>
    private static void AssertLonLat(double[] expected, double[] actual)
    {
        Assert.Equal(expected[0], actual[0], 9);
        Assert.Equal(expected[1], actual[1], 9);
    }

    [Fact]
    public void PointLikeEntitiesBecomePointsWithTheirLabel()
    {
        var point = new DBPoint(new Point3d(155000, 463000, 0));
        var text = new DBText { Position = new Point3d(156000, 464000, 0), TextString = "Kerk" };
        var mtext = new MText { Location = new Point3d(157000, 465000, 0), Contents = "Markt" };
        var db = Drawing(point, text, mtext);
        ObjectId treeId;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // The reference below needs the definition's id, and its blockName property is read
            // from this definition's name.
            treeId = blocks.Add(new BlockTableRecord { Name = "Boom" });
            tr.Commit();
        }
        var block = new BlockReference(new Point3d(158000, 466000, 0), treeId);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(block);
            tr.Commit();
        }

        // A null key means only the geometry and handle are checked; a plain point has no label.
        var cases = new (Entity entity, double x, double y, string? key, string? value)[]
        {
            (point, 155000, 463000, null, null), (text, 156000, 464000, "text", "Kerk"),
            (mtext, 157000, 465000, "text", "Markt"), (block, 158000, 466000, "blockName", "Boom"),
        };
        foreach (var (entity, x, y, key, value) in cases)
        {
            var feature = VectorSync.ToFeature(db, entity)!;
            Assert.Equal("Point", feature.geometry!.type);
            AssertLonLat(LonLat(x, y), (double[])feature.geometry.coordinates!);
            Assert.Equal(entity.Handle.ToString(), feature.properties["handle"]);
            if (key is not null) Assert.Equal(value, feature.properties[key]);
        }
    }

    [Fact]
    public void PolylinesAndLinesBecomeLineStringsOrPolygons()
    {
        var open = new Polyline();
        open.AddVertexAt(0, new Point2d(150000, 460000), 0, 0, 0);
        open.AddVertexAt(1, new Point2d(150100, 460000), 0, 0, 0);
        open.AddVertexAt(2, new Point2d(150100, 460100), 0, 0, 0);
        var closed = new Polyline();
        closed.AddVertexAt(0, new Point2d(150000, 460000), 0, 0, 0);
        closed.AddVertexAt(1, new Point2d(150100, 460000), 0, 0, 0);
        closed.AddVertexAt(2, new Point2d(150100, 460100), 0, 0, 0);
        closed.Closed = true;
        var line = new Line(new Point3d(150000, 460000, 0), new Point3d(150500, 460500, 0));
        var pl3d = new Polyline3d();
        var db = Drawing(open, closed, line, pl3d);
        // Vertices are appended only after the 3D polyline is in the database, as AutoCAD
        // requires.
        pl3d.AppendVertex(new PolylineVertex3d(new Point3d(150000, 460000, 5)));
        pl3d.AppendVertex(new PolylineVertex3d(new Point3d(150200, 460300, 7)));

        var openFeature = VectorSync.ToFeature(db, open)!;
        Assert.Equal("LineString", openFeature.geometry!.type);
        var openCoords = (double[][])openFeature.geometry.coordinates!;
        Assert.Equal(3, openCoords.Length);
        // The open polyline keeps its three points without a closing repeat.
        AssertLonLat(LonLat(150100, 460100), openCoords[2]);

        var closedFeature = VectorSync.ToFeature(db, closed)!;
        Assert.Equal("Polygon", closedFeature.geometry!.type);
        // A Polygon's coordinates are rings; three vertices give four positions, because the ring
        // repeats its first point.
        var ring = ((double[][][])closedFeature.geometry.coordinates!).Single();
        Assert.Equal(4, ring.Length);
        Assert.Equal(ring[0], ring[3]);

        var lineCoords = (double[][])VectorSync.ToFeature(db, line)!.geometry!.coordinates!;
        AssertLonLat(LonLat(150000, 460000), lineCoords[0]);
        AssertLonLat(LonLat(150500, 460500), lineCoords[1]);

        var pl3dFeature = VectorSync.ToFeature(db, pl3d)!;
        Assert.Equal("LineString", pl3dFeature.geometry!.type);
        var pl3dCoords = (double[][])pl3dFeature.geometry.coordinates!;
        Assert.Equal(2, pl3dCoords.Length);
        AssertLonLat(LonLat(150200, 460300), pl3dCoords[1]);
    }

    [Fact]
    public void CirclesAndArcsAreTessellated()
    {
        var circle = new Circle(new Point3d(150000, 460000, 0), Vector3d.ZAxis, 100);
        var arc = new Arc(new Point3d(150000, 460000, 0), 100, 0, Math.PI / 2);
        var db = Drawing(circle, arc);

        var circleFeature = VectorSync.ToFeature(db, circle)!;
        Assert.Equal("Polygon", circleFeature.geometry!.type);
        var ring = ((double[][][])circleFeature.geometry.coordinates!).Single();
        // The circle gives 64 segments plus the closing point. Ring[0] is at angle 0 (x + r), and
        // ring[32] is half-way round, at angle π (x − r).
        Assert.Equal(65, ring.Length);
        AssertLonLat(LonLat(150100, 460000), ring[0]);
        AssertLonLat(LonLat(149900, 460000), ring[32]);

        var arcFeature = VectorSync.ToFeature(db, arc)!;
        Assert.Equal("LineString", arcFeature.geometry!.type);
        var arcCoords = (double[][])arcFeature.geometry.coordinates!;
        // The arc runs counterclockwise from angle 0 to π/2, from the east point to the north
        // point.
        AssertLonLat(LonLat(150100, 460000), arcCoords[0]);
        AssertLonLat(LonLat(150000, 460100), arcCoords[^1]);
    }

    [Fact]
    public void MPolygonWithAHoleBecomesAMultiPolygon()
    {
        static MPolygonLoop Square(double x, double y, double size) =>
        [
            new(new Point2d(x, y), 0), new(new Point2d(x + size, y), 0),
            new(new Point2d(x + size, y + size), 0), new(new Point2d(x, y + size), 0),
        ];
        var mpolygon = new MPolygon();
        mpolygon.AppendMPolygonLoop(Square(150000, 460000, 1000), false, 0);
        // A 200-unit square inside the 1000-unit one, which the conversion turns into a hole.
        mpolygon.AppendMPolygonLoop(Square(150400, 460400, 200), false, 0);
        var db = Drawing(mpolygon);

        var feature = VectorSync.ToFeature(db, mpolygon)!;
        Assert.Equal("MultiPolygon", feature.geometry!.type);
        // One polygon with the outer ring first and the hole second. Each ring has four corners
        // plus the closing point, five positions in all, and polygon[0][4] is the outer ring's
        // closing point.
        var polygon = ((double[][][][])feature.geometry.coordinates!).Single();
        Assert.Equal(2, polygon.Length);
        Assert.Equal(5, polygon[1].Length);
        AssertLonLat(LonLat(150400, 460400), polygon[1][0]);
        AssertLonLat(LonLat(150000, 460000), polygon[0][4]);
    }

    [Fact]
    public void UnhandledEntityGivesNull()
    {
        // A vertex on its own, outside a polyline, has no feature.
        var vertex = new PolylineVertex3d(new Point3d(150000, 460000, 0));
        Assert.Null(VectorSync.ToFeature(Drawing(vertex), vertex));
    }
}
