/*
 * Converts between the Dutch RD New grid and WGS84 degrees with two independent polynomial
 * approximations, one per direction, sharing no state. Each centres its input on the same
 * reference point, scales it, then sums fixed-coefficient terms, so a round trip returns close to,
 * not exactly, the starting value.
 */
namespace elnetia
{
    /// <summary>
    /// Converteert tussen het Nederlandse coördinatenstelsel (RD New, EPSG:28992) en
    /// WGS84 lat/lon (EPSG:4326), met benaderingsformules.
    /// </summary>
    internal static class CoordinateConverter
    {
        /// <summary>RD New (x, y) naar WGS84 (lat, lon) in graden.</summary>
        public static (double lat, double lon) ToWgs84(double rdX, double rdY)
        {
            // Offsets from the reference point (155000, 463000) are scaled by 1e-5, so dX and dY
            // are in units of 100 km; the reference maps to exactly 52.1551744, 5.38720621 because
            // every term vanishes.
            var dX = (rdX - 155000) * 1e-5;
            var dY = (rdY - 463000) * 1e-5;
            // The bracketed sum is in arc-seconds, hence the division by 3600 to get degrees.
            var lat = 52.1551744
                + (3235.65389 * dY - 32.58297 * dX * dX - 0.2475 * dY * dY - 0.84978 * dX * dX * dY
                   - 0.0655 * dY * dY * dY - 0.01709 * dX * dX * dY * dY - 0.00738 * dX
                   + 0.0053 * dX * dX * dX * dX - 0.00039 * dX * dX * dY * dY * dY
                   + 0.00033 * dX * dX * dX * dX * dY - 0.00012 * dX * dY) / 3600.0;
            var lon = 5.38720621
                + (5260.52916 * dX + 105.94684 * dX * dY + 2.45656 * dX * dY * dY
                   - 0.81885 * dX * dX * dX + 0.05594 * dX * dY * dY * dY - 0.05607 * dX * dX * dX * dY
                   + 0.01199 * dY - 0.00256 * dX * dX * dX * dY * dY + 0.00128 * dX * dY * dY * dY * dY
                   + 0.00022 * dY * dY - 0.00022 * dX * dX + 0.00026 * dX * dX * dX * dX * dX) / 3600.0;
            return (lat, lon);
        }

        /// <summary>WGS84 (lat, lon) in graden naar RD New (x, y).</summary>
        public static (double rdX, double rdY) ToRdNew(double lat, double lon)
        {
            // Degree offsets times 0.36 give units of 10000 arc-seconds (3600/10000); at the
            // reference lat/lon every term is zero, so the result is exactly 155000, 463000.
            var dLat = 0.36 * (lat - 52.1551744);
            var dLon = 0.36 * (lon - 5.38720621);
            var rdX = 155000
                + 190094.945 * dLon
                - 11832.228 * dLat * dLon
                - 114.221 * dLat * dLat * dLon
                - 32.391 * dLon * dLon * dLon
                - 0.705 * dLat
                - 2.34 * dLat * dLat * dLat * dLon
                - 0.608 * dLat * dLon * dLon * dLon
                - 0.008 * dLon * dLon
                + 0.148 * dLat * dLat * dLon * dLon * dLon;
            var rdY = 463000
                + 309056.544 * dLat
                + 3638.893 * dLon * dLon
                + 73.077 * dLat * dLat
                - 157.984 * dLat * dLon * dLon
                + 59.788 * dLat * dLat * dLat
                + 0.433 * dLon
                - 6.439 * dLat * dLat * dLon * dLon
                - 0.032 * dLat * dLon
                + 0.092 * dLon * dLon * dLon * dLon
                - 0.054 * dLat * dLon * dLon * dLon * dLon;
            return (rdX, rdY);
        }
    }
}
