using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace elnetia.Tests;

internal static class TestSetup
{
    // LocalApplicationData is $XDG_DATA_HOME here: the stores and the log write to a temporary folder.
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "elnetia-tests-" + Environment.ProcessId);

    /// <summary>
    /// A module initializer runs before any test code, so the stores see this folder from their
    /// first read.
    /// </summary>
    [ModuleInitializer]
    internal static void PointAppDataAtTemp() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    // A drawing whose model space holds the given entities.
    public static Database Drawing(params Entity[] entities)
    {
        var db = new Database(true, true);
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        foreach (var entity in entities)
        {
            ms.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
        }
        tr.Commit();
        return db;
    }

    public static double[] LonLat(double x, double y)
    {
        var (lat, lon) = CoordinateConverter.ToWgs84(x, y);
        // GeoJSON order: longitude first.
        return [lon, lat];
    }
}
