// Stand-in for the maker's geometry helpers, written for this project: a geometry as Esri JSON
// text (GeometryToJsonStr) and, back from that JSON, as WKB bytes (SShape.toBytes).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Lorvatra.Soly.DotSpatialHelper
{
    public static class GeometryJsonExtensions
    {
        /// <summary>
        /// Esri JSON of the geometry: {"x","y"} for a point, "points" for a multipoint, "paths" for
        /// lines and "rings" for polygons, outer rings clockwise and holes anticlockwise.
        /// </summary>
        public static string GeometryToJsonStr(this Geometry geometry)
        {
            StringBuilder json = new StringBuilder("{");
            switch (geometry)
            {
                case NetTopologySuite.Geometries.Point point:
                    json.Append("\"x\":").Append(Number(point.X)).Append(",\"y\":").Append(Number(point.Y));
                    break;
                case MultiPoint multiPoint:
                    json.Append("\"points\":");
                    AppendPath(json, multiPoint.Coordinates);
                    break;
                case LineString _:
                case MultiLineString _:
                    json.Append("\"paths\":[");
                    json.Append(string.Join(",", Parts(geometry).Select(p => Path(((LineString)p).Coordinates))));
                    json.Append("]");
                    break;
                default:
                    json.Append("\"rings\":[");
                    List<string> rings = new List<string>();
                    foreach (Polygon polygon in Parts(geometry).OfType<Polygon>())
                    {
                        rings.Add(Path(Oriented(polygon.ExteriorRing.Coordinates, false)));
                        rings.AddRange(polygon.InteriorRings.Select(r => Path(Oriented(r.Coordinates, true))));
                    }
                    json.Append(string.Join(",", rings)).Append("]");
                    break;
            }
            return json.Append("}").ToString();
        }

        private static IEnumerable<Geometry> Parts(Geometry geometry)
        {
            return Enumerable.Range(0, geometry.NumGeometries).Select(geometry.GetGeometryN);
        }

        private static Coordinate[] Oriented(Coordinate[] ring, bool counterClockwise)
        {
            return Orientation.IsCCW(ring) == counterClockwise ? ring : ring.Reverse().ToArray();
        }

        private static string Path(Coordinate[] coordinates)
        {
            StringBuilder json = new StringBuilder();
            AppendPath(json, coordinates);
            return json.ToString();
        }

        private static void AppendPath(StringBuilder json, Coordinate[] coordinates)
        {
            json.Append("[").Append(string.Join(",", coordinates.Select(c => "[" + Number(c.X) + "," + Number(c.Y) + "]"))).Append("]");
        }

        private static string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}

namespace Lorvatra.Soly
{
    /// <summary>A geometry read from its Esri JSON dictionary, as JavaScriptSerializer gives it.</summary>
    public class SShape
    {
        private static readonly GeometryFactory Factory = new GeometryFactory();
        private readonly Geometry _geometry;

        public SShape(Dictionary<string, object> esriJsonGeometry)
        {
            if (esriJsonGeometry.ContainsKey("x"))
            {
                _geometry = Factory.CreatePoint(new Coordinate(ToDouble(esriJsonGeometry["x"]), ToDouble(esriJsonGeometry["y"])));
            }
            else if (esriJsonGeometry.ContainsKey("points"))
            {
                _geometry = Factory.CreateMultiPointFromCoords(ToCoordinates(esriJsonGeometry["points"]));
            }
            else if (esriJsonGeometry.ContainsKey("paths"))
            {
                LineString[] lines = ToPaths(esriJsonGeometry["paths"]).Select(Factory.CreateLineString).ToArray();
                _geometry = lines.Length == 1 ? (Geometry)lines[0] : Factory.CreateMultiLineString(lines);
            }
            else
            {
                _geometry = ToPolygons(ToPaths(esriJsonGeometry["rings"]));
            }
        }

        /// <summary>The geometry as WKB.</summary>
        public byte[] toBytes()
        {
            return new WKBWriter().Write(_geometry);
        }

        /// <summary>Each clockwise ring starts a polygon; anticlockwise rings are its holes.</summary>
        private static Geometry ToPolygons(IEnumerable<Coordinate[]> rings)
        {
            List<Polygon> polygons = new List<Polygon>();
            LinearRing shell = null;
            List<LinearRing> holes = new List<LinearRing>();
            foreach (Coordinate[] ring in rings)
            {
                if (shell == null || !Orientation.IsCCW(ring))
                {
                    if (shell != null)
                    {
                        polygons.Add(Factory.CreatePolygon(shell, holes.ToArray()));
                    }
                    shell = Factory.CreateLinearRing(ring);
                    holes.Clear();
                }
                else
                {
                    holes.Add(Factory.CreateLinearRing(ring));
                }
            }
            if (shell != null)
            {
                polygons.Add(Factory.CreatePolygon(shell, holes.ToArray()));
            }
            return polygons.Count == 1 ? (Geometry)polygons[0] : Factory.CreateMultiPolygon(polygons.ToArray());
        }

        private static IEnumerable<Coordinate[]> ToPaths(object paths)
        {
            return ((IEnumerable)paths).Cast<object>().Select(ToCoordinates);
        }

        private static Coordinate[] ToCoordinates(object points)
        {
            return ((IEnumerable)points).Cast<IEnumerable>().Select(p =>
            {
                object[] xy = p.Cast<object>().ToArray();
                return new Coordinate(ToDouble(xy[0]), ToDouble(xy[1]));
            }).ToArray();
        }

        private static double ToDouble(object value)
        {
            return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }
}
