/*
 * Exercises Entry against the stub AutoCAD classes. Every command name that Viewer.cs sends must
 * be a CommandMethod of Entry; footprints must replace each other and frame the view only on
 * request; a settled camera must pan; zoom steps must count halvings; and the overlay must leave
 * out both the footprint and entities that cannot be converted. Drawings come from
 * TestSetup.Drawing wrapped in stub Documents, and Entry's static state carries over between
 * tests.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace elnetia.Tests;

public class EntryTests
{
    /// <summary>
    /// CallerFilePath fixes this source file's path at compile time, so src is found relative to
    /// the source tree, not the build output.
    /// </summary>
    private static string SourceDir([CallerFilePath] string path = "") =>
        Path.Combine(Path.GetDirectoryName(path)!, "..", "..", "src");

    [Fact]
    public void EveryCommandTheViewerSendsIsACommandOfThePlugIn()
    {
        var commands = typeof(Entry).GetMethods()
            .Select(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName)
            .ToHashSet();
        // Reads only literal, word-character names given as the first argument of
        // SendStringToExecute in Viewer.cs.
        var sent = Regex.Matches(File.ReadAllText(Path.Combine(SourceDir(), "Viewer.cs")),
            @"SendStringToExecute\(""(\w+)").Select(m => m.Groups[1].Value).ToList();

        // Guards against the pattern silently matching nothing, which would make the next
        // assertion pass vacuously.
        Assert.NotEmpty(sent);
        Assert.All(sent, name => Assert.Contains(name, commands));
        Assert.Equal(typeof(Entry), typeof(Entry).Assembly.GetCustomAttribute<CommandClassAttribute>()!.Type);
    }

    private static Polyline[] Polylines(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        return modelSpace.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline>().ToArray();
    }

    /// <summary>
    /// A viewer reply whose footprint is a 0.01-degree square of [lon, lat, 3] corners; corner 2 is
    /// (lon + 0.01, lat + 0.01). The doubled braces produce literal closing braces.
    /// </summary>
    private static string Footprint(double lon, double lat) =>
        "{\"name\":\"plexmap\",\"id\":7,\"method\":\"respond\",\"response\":{\"groundCoordinates\":[" +
        $"[{lon},{lat},3],[{lon + 0.01},{lat},3],[{lon + 0.01},{lat + 0.01},3],[{lon},{lat + 0.01},3]]}}}}";

    [Fact]
    public void FootprintIsOneClosedPolylineInRdAndFramesTheViewOnlyWhenAsked()
    {
        var doc = new Document(TestSetup.Drawing(), "Test.dwg");
        var before = doc.Editor.GetCurrentView();

        Entry.ShowFootprint(doc, Footprint(5.10, 52.00), false);
        Entry.ShowFootprint(doc, Footprint(5.20, 52.10), false);

        // The second call erased the first footprint, so exactly one polyline remains.
        var footprint = Assert.Single(Polylines(doc.Database));
        Assert.True(footprint.Closed);
        Assert.Equal(4, footprint.NumberOfVertices);
        // Corner 2 of the second footprint is at latitude 52.11 and longitude 5.21.
        var (x, y) = CoordinateConverter.ToRdNew(52.11, 5.21);
        Assert.Equal(x, footprint.GetPoint2dAt(2).X, 6);
        Assert.Equal(y, footprint.GetPoint2dAt(2).Y, 6);
        Assert.Equal(before.CenterPoint, doc.Editor.GetCurrentView().CenterPoint);

        Entry.ShowFootprint(doc, Footprint(5.20, 52.10), true);
        var corners = Enumerable.Range(0, 4).Select(Assert.Single(Polylines(doc.Database)).GetPoint2dAt).ToArray();
        double minX = corners.Min(c => c.X), maxX = corners.Max(c => c.X);
        double minY = corners.Min(c => c.Y), maxY = corners.Max(c => c.Y);
        var view = doc.Editor.GetCurrentView();
        Assert.Equal((minX + maxX) / 2, view.CenterPoint.X, 6);
        Assert.Equal((minY + maxY) / 2, view.CenterPoint.Y, 6);
        // For this square and the test drawing's view, the height term of the framing wins, and
        // the width still covers the box.
        Assert.Equal(maxY - minY, view.Height, 6);
        Assert.True(view.Width >= maxX - minX);
    }

    [Fact]
    public void SettledCameraPansTheViewToItsRdPoint()
    {
        var doc = new Document(TestSetup.Drawing(), "Test.dwg");
        var height = doc.Editor.GetCurrentView().Height;
        var t0 = DateTime.UtcNow;

        Entry.FollowCamera(doc, 52.3, 4.9, t0);
        Entry.FollowCamera(doc, 52.3, 4.9, t0.AddSeconds(Entry.FollowSettleSeconds / 2));
        // Half the settle time after the first report, the view has not yet moved from its
        // starting X of 0.
        Assert.Equal(0, doc.Editor.GetCurrentView().CenterPoint.X);

        // Exactly FollowSettleSeconds is enough, because the check is a strict less-than.
        Entry.FollowCamera(doc, 52.3, 4.9, t0.AddSeconds(Entry.FollowSettleSeconds));
        var view = doc.Editor.GetCurrentView();
        var (x, y) = CoordinateConverter.ToRdNew(52.3, 4.9);
        Assert.Equal(x, view.CenterPoint.X, 6);
        Assert.Equal(y, view.CenterPoint.Y, 6);
        Assert.Equal(height, view.Height);
    }

    [Fact]
    public void ZoomStepsFollowHalvingsAndDoublings()
    {
        // 400 → 100 is two halvings, so two steps in; 100 → 200 is one doubling, so one step out.
        Assert.Equal((true, 2), Entry.ZoomSteps(400, 100));
        Assert.Equal((false, 1), Entry.ZoomSteps(100, 200));
    }

    [Fact]
    public void OverlayHasOneFeaturePerConvertedEntityWithoutTheFootprint()
    {
        var point = new DBPoint(new Point3d(155000, 463000, 0));
        var line = new Line(new Point3d(155000, 463000, 0), new Point3d(155100, 463100, 0));
        var circle = new Circle(new Point3d(155000, 463000, 0), Vector3d.ZAxis, 50);
        var vertex = new PolylineVertex3d(new Point3d(155000, 463000, 0));
        var doc = new Document(TestSetup.Drawing(point, line, circle, vertex), "Overlay.dwg");
        Entry.ShowFootprint(doc, Footprint(5.38, 52.15), false);

        var handles = Entry.CollectFeatures(doc.Database).Select(f => f.properties["handle"]).ToArray();

        // The lone vertex converts to nothing and the footprint is excluded, so only the point,
        // line and circle remain, in model-space order.
        Assert.Equal(new Entity[] { point, line, circle }.Select(e => e.Handle.ToString()), handles);
    }
}
