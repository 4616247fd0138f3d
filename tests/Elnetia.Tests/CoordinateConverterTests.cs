/*
 * Pins CoordinateConverter between RD New and WGS84: the RD origin maps to Amersfoort, and a point
 * converted there and back returns within a metre.
 */
namespace elnetia.Tests;

public class CoordinateConverterTests
{
    [Fact]
    public void RdOriginIsAmersfoort()
    {
        var (lat, lon) = CoordinateConverter.ToWgs84(155000, 463000);
        Assert.Equal(52.1551744, lat, 9);
        Assert.Equal(5.38720621, lon, 9);
    }

    [Fact]
    public void RoundTripComesBackWithinAMetre()
    {
        var (lat, lon) = CoordinateConverter.ToWgs84(121687, 487484); // Amsterdam
        var (x, y) = CoordinateConverter.ToRdNew(lat, lon);
        Assert.InRange(x, 121686, 121688);
        Assert.InRange(y, 487483, 487485);
    }
}
