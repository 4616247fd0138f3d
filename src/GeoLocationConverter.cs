using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace elnetia;

// Converts drawing points to WGS84 for the viewer. Drawing coordinates are RD New (EPSG:28992).
internal static class GeoLocationConverter
{
    // One conversion context per batch of points from one drawing.
    internal sealed class Context : IDisposable
    {
        private Context()
        {
        }

        public static Context Open(Database db) => new();

        public (double lat, double lon) ToWgs84(Point3d point) => CoordinateConverter.ToWgs84(point.X, point.Y);

        public void Dispose()
        {
        }
    }
}
