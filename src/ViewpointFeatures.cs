/*
 * Plain classes shaped like a GeoJSON Feature and its geometry, with lowercase property names
 * matching GeoJSON members.
 */
using System.Collections.Generic;

namespace elnetia;

public class GeoJsonGeometry
{
    public string type { get; set; } = "";
    public object? coordinates { get; set; }
}

public class GeoJsonFeature
{
    public string type { get; } = "Feature";
    public GeoJsonGeometry? geometry { get; set; }
    public Dictionary<string, object?> properties { get; set; } = new();
}
