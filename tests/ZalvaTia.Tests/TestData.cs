/*
 * Builds the input files that the conversion tests read, plus a query helper for packages.
 * NewFolder gives each caller a folder named by a GUID under the temp directory, so tests and runs
 * never share files. All geometries come from one shared GeometryFactory. Shapefiles get fixed
 * columns with predictable values per feature, and images get a matching world file, so tests can
 * work out the expected extents, rows and names from the arguments they pass.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DotSpatial.Data;
using NetTopologySuite.Geometries;

namespace ZalvaTia.Tests
{
    /// <summary>
    /// Writes the sources the tests convert: shapefiles, images with world files and drawings.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// Projection texts written to .prj files: geographic WGS 84 in degrees, and UTM zone 50
        /// north in metres with central meridian 117 and false easting 500000. The tests read these
        /// values back.
        /// </summary>
        public const string Wgs84Wkt = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

        public const string Utm50Wkt = "PROJCS[\"WGS_1984_UTM_Zone_50N\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000.0],PARAMETER[\"False_Northing\",0.0],PARAMETER[\"Central_Meridian\",117.0],PARAMETER[\"Scale_Factor\",0.9996],PARAMETER[\"Latitude_Of_Origin\",0.0],UNIT[\"Meter\",1.0]]";

        /// <summary>
        /// A default factory shared by every geometry built here.
        /// </summary>
        private static readonly GeometryFactory Factory = new GeometryFactory();

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "zalvatia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static Polygon Square(double minX, double minY, double size)
        {
            // A closed ring that starts at (minX, minY), goes up, across and down, and repeats its
            // first point to close. For size 100 the area is 10000.
            return Factory.CreatePolygon(new[]
            {
                new Coordinate(minX, minY), new Coordinate(minX, minY + size), new Coordinate(minX + size, minY + size),
                new Coordinate(minX + size, minY), new Coordinate(minX, minY)
            });
        }

        public static LineString Line(params double[] xy)
        {
            // The values are read as x, y pairs in order, and halving the count drops an odd last
            // value. Line(0, 0, 1, 1) gives two points.
            Coordinate[] coordinates = new Coordinate[xy.Length / 2];
            for (int i = 0; i < coordinates.Length; i++)
            {
                coordinates[i] = new Coordinate(xy[2 * i], xy[2 * i + 1]);
            }
            return Factory.CreateLineString(coordinates);
        }

        public static NetTopologySuite.Geometries.Point Point(double x, double y)
        {
            return Factory.CreatePoint(new Coordinate(x, y));
        }

        /// <summary>
        /// A shapefile with the columns NAME (text), CODE (integer) and AREA (double), plus any
        /// extra text columns, one feature per geometry and a .prj when a WKT is given.
        /// </summary>
        public static string WriteShapefile(string folder, string name, FeatureType featureType, Geometry[] geometries, string wkt, params string[] extraColumns)
        {
            FeatureSet featureSet = new FeatureSet(featureType);
            featureSet.DataTable.Columns.Add("NAME", typeof(string));
            featureSet.DataTable.Columns.Add("CODE", typeof(int));
            featureSet.DataTable.Columns.Add("AREA", typeof(double));
            // The extra columns are text and come after AREA, in the order given.
            foreach (string column in extraColumns)
            {
                featureSet.DataTable.Columns.Add(column, typeof(string));
            }
            for (int i = 0; i < geometries.Length; i++)
            {
                IFeature feature = featureSet.AddFeature(geometries[i]);
                // Feature i gets NAME 名称i, CODE i + 1, and as AREA the geometry's area, which is 0
                // for points and lines.
                feature.DataRow["NAME"] = "名称" + i;
                feature.DataRow["CODE"] = i + 1;
                feature.DataRow["AREA"] = geometries[i].Area;
            }
            string path = Path.Combine(folder, name + ".shp");
            // The second argument lets SaveAs overwrite an existing file of the same name.
            featureSet.SaveAs(path, true);
            // Without a WKT no .prj is written, so the layer has no projection file.
            if (wkt != null)
            {
                File.WriteAllText(Path.ChangeExtension(path, ".prj"), wkt);
            }
            return path;
        }

        /// <summary>
        /// The first column of every row that the query gives, as text.
        /// </summary>
        public static List<string> Rows(SQLiteConnection conn, string sql)
        {
            List<string> rows = new List<string>();
            using (SQLiteCommand command = new SQLiteCommand(sql, conn))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Convert.ToString turns a NULL value (DBNull) into an empty string and a
                    // number into its text, so callers only ever compare strings.
                    rows.Add(Convert.ToString(reader.GetValue(0)));
                }
            }
            return rows;
        }

        /// <summary>
        /// A width x height image of one colour, placed by a world file with square pixels of
        /// pixelSize whose top left corner is at (minX, maxY).
        /// </summary>
        public static string WriteImage(string folder, string fileName, int width, int height, Color color, double minX, double maxY, double pixelSize)
        {
            string path = Path.Combine(folder, fileName);
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(color);
                }
                // The format follows the extension: .tif is saved as TIFF and any other name as
                // JPEG.
                bitmap.Save(path, path.EndsWith(".tif") ? ImageFormat.Tiff : ImageFormat.Jpeg);
            }
            // The world file sits next to the image, with .tfw for TIFF and .jgw otherwise.
            string worldFile = Path.ChangeExtension(path, path.EndsWith(".tif") ? ".tfw" : ".jgw");
            // The six lines are: pixel width, two rotation terms of 0, negative pixel height, then
            // the centre of the top-left pixel, half a pixel in from (minX, maxY). For pixelSize
            // 0.01 and minX 116, the fifth line is 116.005. The "R" format keeps each double
            // exact.
            File.WriteAllLines(worldFile, new[]
            {
                pixelSize.ToString("R"), "0", "0", (-pixelSize).ToString("R"),
                (minX + pixelSize / 2).ToString("R"), (maxY - pixelSize / 2).ToString("R")
            });
            return path;
        }
    }
}
