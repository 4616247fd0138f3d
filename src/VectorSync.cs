/*
 * Converts AutoCAD drawing entities into GeoJSON features whose coordinates are WGS84
 * longitude/latitude pairs. ToFeature picks a builder by entity type: points, text and block
 * references become Point features, lines and open curves become LineString features, closed
 * polylines and closed tessellated curves become Polygon features, and MPOLYGON entities become
 * MultiPolygon features. Every builder sends each drawing point through the same geolocation
 * context's ToWgs84, swaps its (lat, lon) result into GeoJSON's [lon, lat] order, and stores the
 * entity handle under "handle". Unsupported entities, and builders that hit errors or empty input,
 * yield null.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace elnetia;

internal static class VectorSync
{
    /// <summary>
    /// Number of equal parameter steps per tessellated curve, so each curve yields CurveSegments +
    /// 1 = 65 sample points.
    /// </summary>
    private const int CurveSegments = 64;

    public static GeoJsonFeature? ToFeature(Database db, Entity entity)
    {
        // The context is disposed when this call returns, so converting many entities is cheaper
        // through the overload that takes an already open context.
        using var geo = GeoLocationConverter.Context.Open(db);
        return ToFeature(db, geo, entity);
    }

    public static GeoJsonFeature? ToFeature(Database db, GeoLocationConverter.Context geo, Entity entity)
    {
        switch (entity)
        {
            case DBPoint dbPoint:
                return PointFeature(geo, dbPoint.Position, entity);

            case Polyline pl:
                return PolylineFeature(geo, pl, entity);

            case Polyline3d pl3d:
                return Polyline3dFeature(db, geo, pl3d, entity);

            // Matched by DXF class name and read through dynamic later, so no compile-time
            // MPolygon type is needed; because it comes before the Line and curve cases, an
            // MPOLYGON entity is never handled by them.
            case Entity when TryGetDxfName(entity) == "MPOLYGON":
                return MPolygonFeature(geo, entity);

            case Line line:
                var p1 = geo.ToWgs84(line.StartPoint);
                var p2 = geo.ToWgs84(line.EndPoint);
                return new GeoJsonFeature
                {
                    geometry = new GeoJsonGeometry
                    {
                        type = "LineString",
                        coordinates = new double[][] { [p1.lon, p1.lat], [p2.lon, p2.lat] },
                    },
                    properties =
                    {
                        ["handle"] = entity.Handle.ToString(),
                    },
                };

            // Curve types without vertex lists are sampled by parameter rather than read vertex by
            // vertex.
            case Circle or Arc or Ellipse or Spline:
                return TessellatedCurveFeature((Curve)entity, geo);

            // Single-line text and MText become Point features at their insertion point, with the
            // string stored under "text".
            case DBText text:
                return PointFeature(geo, text.Position, entity, "text", text.TextString);

            case MText mText:
                return PointFeature(geo, mText.Location, entity, "text", mText.Contents);

            // A block reference becomes a Point at its insertion point, with the block name stored
            // under "blockName".
            case BlockReference block:
                return PointFeature(geo, block.Position, entity, "blockName", block.Name);

            default:
                return null;
        }
    }

    private static string? TryGetDxfName(Entity entity)
    {
        try
        {
            // Any failure reading the class is swallowed and returns null, so the MPOLYGON case
            // simply does not match and the switch moves on to the later cases.
            return entity.ObjectId.ObjectClass.DxfName;
        }
        catch
        {
            return null;
        }
    }

    private static GeoJsonFeature PointFeature(
        GeoLocationConverter.Context geo,
        Point3d position,
        Entity entity,
        string? extraKey = null,
        object? extraValue = null)
    {
        var (lat, lon) = geo.ToWgs84(position);
        var feature = new GeoJsonFeature
        {
            geometry = new GeoJsonGeometry
            {
                type = "Point",
                coordinates = new double[] { lon, lat },
            },
            properties =
            {
                ["handle"] = entity.Handle.ToString(),
            },
        };

        // The extra value is stored even when it is null, as long as a key was given.
        if (extraKey is not null)
        {
            feature.properties[extraKey] = extraValue;
        }

        return feature;
    }

    private static GeoJsonFeature PolylineFeature(
        GeoLocationConverter.Context geo,
        Polyline pl,
        Entity entity)
    {
        var coords = new List<double[]>();
        // Only vertex positions are read, with Z forced to 0, so bulged arc segments become
        // straight edges.
        for (var i = 0; i < pl.NumberOfVertices; i++)
        {
            var pt = pl.GetPoint2dAt(i);
            var (lat, lon) = geo.ToWgs84(new Point3d(pt.X, pt.Y, 0));
            coords.Add([lon, lat]);
        }

        return ClosableLineFeature(coords, pl.Closed, entity);
    }

    private static GeoJsonFeature? Polyline3dFeature(
        Database db,
        GeoLocationConverter.Context geo,
        Polyline3d pl3d,
        Entity entity)
    {
        var coords = new List<double[]>();
        // 3D polyline vertices are separate database objects, so they are opened by ObjectId
        // inside a short open-close transaction; anything that is not a PolylineVertex3d is
        // skipped.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in pl3d)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not PolylineVertex3d vertex)
            {
                continue;
            }

            var (lat, lon) = geo.ToWgs84(vertex.Position);
            coords.Add([lon, lat]);
        }

        tr.Commit();
        return ClosableLineFeature(coords, pl3d.Closed, entity);
    }

    private static GeoJsonFeature? MPolygonFeature(GeoLocationConverter.Context geo, Entity entity)
    {
        // dynamic 経由で MPolygon.NumMPolygonLoops / GetMPolygonLoopAt(i) / GetLoopDirection(i) /
        // Normal / Elevation を呼び出す。Loop は BulgeVertex のコレクション。
        try
        {
            dynamic mpoly = entity;
            // Normal and Elevation are only written to the diagnostic log; they do not change the
            // coordinates produced.
            var loopCount = (int)mpoly.NumMPolygonLoops;
            var normal = mpoly.Normal;
            var elevation = (double)mpoly.Elevation;
            DiagLog.Write(
                $"VectorSync: MPolygonFeature handle={entity.Handle} loopCount={loopCount} " +
                $"Normal=({(double)normal.X:F6},{(double)normal.Y:F6},{(double)normal.Z:F6}) Elevation={elevation:F6}");

            var polygons = new List<double[][][]>();
            var currentRing = new List<double[][]>();

            for (var i = 0; i < loopCount; i++)
            {
                // Loops with fewer than three vertices come back null and are skipped before their
                // direction is checked, so they neither add a ring nor start a new polygon.
                var ring = LoopToRing(geo, mpoly.GetMPolygonLoopAt(i));
                if (ring is null)
                {
                    continue;
                }

                bool isExterior = mpoly.GetLoopDirection(i).ToString() == "Exterior";

                // Exterior はリングの区切りとして扱い、次の Exterior が来たら
                // 前のリングを polygon に確定させる。
                // ループの向きは変換せず、元の向きのまま保持する。
                if (isExterior && currentRing.Count > 0)
                {
                    polygons.Add(currentRing.ToArray());
                    currentRing = [];
                }

                currentRing.Add(ring);
            }

            if (currentRing.Count > 0)
            {
                polygons.Add(currentRing.ToArray());
            }

            if (polygons.Count == 0)
            {
                return null;
            }

            return new GeoJsonFeature
            {
                geometry = new GeoJsonGeometry
                {
                    type = "MultiPolygon",
                    coordinates = polygons.ToArray(),
                },
                properties =
                {
                    ["handle"] = entity.Handle.ToString(),
                },
            };
        }
        catch (Exception ex)
        {
            // Any failure through dynamic binding or conversion is logged with the handle, and no
            // feature is produced.
            DiagLog.Write($"VectorSync: MPolygonFeature handle={entity.Handle} EXCEPTION: {ex}");
            return null;
        }
    }

    private static double[][]? LoopToRing(GeoLocationConverter.Context geo, dynamic loop)
    {
        var coords = new List<double[]>();
        var vertices = (System.Collections.IEnumerable)loop;

        foreach (var v in vertices)
        {
            var bulge = (BulgeVertex)v;
            var (lat, lon) = geo.ToWgs84(new Point3d(bulge.Vertex.X, bulge.Vertex.Y, 0));
            coords.Add([lon, lat]);
        }

        // A GeoJSON linear ring needs at least four positions once closed, so three distinct
        // vertices is the minimum accepted.
        if (coords.Count < 3)
        {
            return null;
        }

        // Closes the ring by repeating the first position; bulges are ignored, so arc edges become
        // straight.
        coords.Add(coords[0]);
        return coords.ToArray();
    }

    private static GeoJsonFeature? TessellatedCurveFeature(Curve curve, GeoLocationConverter.Context geo)
    {
        try
        {
            var startParam = curve.StartParam;
            var endParam = curve.EndParam;
            var coords = new List<double[]>();

            for (var i = 0; i <= CurveSegments; i++)
            {
                // Linear interpolation in parameter space; for a circle with parameters 0 to 2π, i
                // = 16 gives π/2, a quarter of the way round.
                var p = startParam + ((endParam - startParam) * i / CurveSegments);
                var pt = curve.GetPointAtParameter(p);
                var (lat, lon) = geo.ToWgs84(pt);
                coords.Add([lon, lat]);
            }

            if (coords.Count < 2)
            {
                return null;
            }

            var dLon = coords[0][0] - coords[^1][0];
            var dLat = coords[0][1] - coords[^1][1];
            // The first and last samples are compared in degrees with a tight tolerance; a full
            // circle or closed spline passes and becomes a Polygon, while an arc fails and stays a
            // LineString.
            var isClosed = Math.Sqrt((dLon * dLon) + (dLat * dLat)) < 1e-9;
            if (isClosed)
            {
                // Replaces the nearly equal last sample with the exact first position, since a
                // closed ring must end where it starts.
                coords[^1] = coords[0];
            }

            var geometry = isClosed
                ? new GeoJsonGeometry
                {
                    type = "Polygon",
                    coordinates = new double[][][] { coords.ToArray() },
                }
                : new GeoJsonGeometry
                {
                    type = "LineString",
                    coordinates = coords.ToArray(),
                };

            return new GeoJsonFeature
            {
                geometry = geometry,
                properties =
                {
                    ["handle"] = curve.Handle.ToString(),
                },
            };
        }
        catch
        {
            return null;
        }
    }

    private static GeoJsonFeature? ClosableLineFeature(
        List<double[]> coords,
        bool closed,
        Entity entity)
    {
        if (coords.Count == 0)
        {
            return null;
        }

        if (closed)
        {
            // Mutates the caller's list; for example, a closed 4-vertex polyline yields a
            // 5-position Polygon ring.
            coords.Add(coords[0]);
            return new GeoJsonFeature
            {
                geometry = new GeoJsonGeometry
                {
                    type = "Polygon",
                    coordinates = new double[][][] { coords.ToArray() },
                },
                properties =
                {
                    ["handle"] = entity.Handle.ToString(),
                },
            };
        }

        return new GeoJsonFeature
        {
            geometry = new GeoJsonGeometry
            {
                type = "LineString",
                coordinates = coords.ToArray(),
            },
            properties =
            {
                ["handle"] = entity.Handle.ToString(),
            },
        };
    }
}
