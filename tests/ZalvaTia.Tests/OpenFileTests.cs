/*
 * Checks that LayerConversion.OpenFile picks a conversion type from the file it is given.
 * Shapefiles give a Point, Line or Polygon conversion by shape type, an image with a world file
 * gives ImageConversion, and a drawing gives DwgConversion. A missing file or any other extension
 * gives null. Sources are written by TestData into a fresh temporary folder for each test
 * instance. The assertions pin down what the returned conversion carries: the layer path, the
 * projection read from the .prj, the field configs in column order, and Config members that must
 * be the layer's own objects.
 */
using System.IO;
using System.Linq;
using DotSpatial.Data;
using Xunit;
using ZalvaTia.DataProcess.Configs;
using ZalvaTia.DataProcess.Conversions;

namespace ZalvaTia.Tests
{
    public class OpenFileTests
    {
        private readonly string _folder = TestData.NewFolder();

        [Fact]
        public void OpenFile_ShapefileGivesConversionWithConfigAndLayer()
        {
            // Two squares in UTM zone 50 metres, one of 100 m at easting 500000 and one of 50 m at
            // 500200. The layer extent's MaxX is therefore 500200 + 50 = 500250.
            string path = TestData.WriteShapefile(_folder, "地块", FeatureType.Polygon,
                new[] { TestData.Square(500000, 3000000, 100), TestData.Square(500200, 3000000, 50) }, TestData.Utm50Wkt);

            PolygonConversion conversion = Assert.IsType<PolygonConversion>(LayerConversion.OpenFile(path));

            Assert.Equal(path, conversion.Config.LayerPath);
            Assert.Equal(TestData.Utm50Wkt, conversion.Config.Projection.Wkt);
            // The unit, semimajor axis, central meridian and false easting must all come from the
            // Utm50Wkt text written to the .prj.
            Assert.Equal(Units.Meters, conversion.Config.Projection.Unit);
            Assert.Equal(6378137.0, conversion.Config.Projection.Semimajor);
            Assert.Equal(117.0, conversion.Config.Projection.CentralMeridian);
            Assert.Equal(500000.0, conversion.Config.Projection.FalseEasting);
            Assert.Equal(new[] { "NAME", "CODE", "AREA" }, conversion.Config.FieldConfigs.Select(f => f.Name));
            Assert.Equal(new[] { typeof(string), typeof(int), typeof(double) }, conversion.Config.FieldConfigs.Select(f => f.FieldType));
            // These use Assert.Same rather than Equal: the config must hold the layer's very own
            // label layer, symbology and symbolizer, so a change made through either one is seen
            // by the other.
            Assert.Same(conversion.Layer.LabelLayer, conversion.Config.MapLabelLayer);
            Assert.Same(conversion.Layer.Symbology, conversion.Config.Symbology);
            Assert.Same(conversion.Layer.Symbolizer, conversion.Config.Symbolizer);
            Assert.Equal(2, conversion.Layer.DataSet.GetFeatureCount());
            // TestData names features 名称0, 名称1 and so on, so the second of two features is 名称1.
            Assert.Equal("名称1", conversion.Layer.DataSet.GetFeatures().Last().DataRow["NAME"]);
            Assert.Equal(500250.0, conversion.Layer.Extent.MaxX);
        }

        [Fact]
        public void OpenFile_PicksTheConversionOfTheShapeType()
        {
            string points = TestData.WriteShapefile(_folder, "points", FeatureType.Point, new[] { TestData.Point(116.3, 39.9) }, TestData.Wgs84Wkt);
            string lines = TestData.WriteShapefile(_folder, "lines", FeatureType.Line, new[] { TestData.Line(116.0, 39.0, 117.0, 40.0) }, TestData.Wgs84Wkt);
            string polygons = TestData.WriteShapefile(_folder, "polygons", FeatureType.Polygon, new[] { TestData.Square(116.0, 39.0, 1.0) }, TestData.Wgs84Wkt);

            PointConversion pointConversion = Assert.IsType<PointConversion>(LayerConversion.OpenFile(points));
            LineConversion lineConversion = Assert.IsType<LineConversion>(LayerConversion.OpenFile(lines));

            Assert.Equal(Units.DecimalDegrees, pointConversion.Config.Projection.Unit);
            Assert.NotNull(pointConversion.Layer.LabelLayer);
            Assert.Equal(1, lineConversion.Layer.DataSet.GetFeatureCount());
            Assert.Same(lineConversion.Layer.Symbology, lineConversion.Config.Symbology);
            // The polygon conversion is created only here. Each of the three conversions must open
            // again from its own LayerPath and still list the three columns.
            foreach (FeatureConversion conversion in new FeatureConversion[] { pointConversion, lineConversion, (FeatureConversion)LayerConversion.OpenFile(polygons) })
            {
                Assert.True(conversion.Open(conversion.Config.LayerPath, null));
                Assert.Equal(new[] { "NAME", "CODE", "AREA" }, conversion.Config.FieldConfigs.Select(f => f.Name));
            }
        }

        [Fact]
        public void OpenFile_ImageWithWorldFileGivesImageConversionOverItsExtent()
        {
            // A 200 x 100 image of 0.01-degree pixels with its top left at (116, 40). Its extent
            // runs to 116 + 200 × 0.01 = 118 in X and down to 40 − 100 × 0.01 = 39 in Y.
            string path = TestData.WriteImage(_folder, "影像.tif", 200, 100, System.Drawing.Color.SeaGreen, 116.0, 40.0, 0.01);

            ImageConversion conversion = Assert.IsType<ImageConversion>(LayerConversion.OpenFile(path));

            // Compared to nine decimal places, which allows for floating-point error in an extent
            // computed from the world file's values.
            Assert.Equal(116.0, conversion.Layer.Extent.MinX, 9);
            Assert.Equal(118.0, conversion.Layer.Extent.MaxX, 9);
            Assert.Equal(39.0, conversion.Layer.Extent.MinY, 9);
            Assert.Equal(40.0, conversion.Layer.Extent.MaxY, 9);
            Assert.Equal(Units.DecimalDegrees, conversion.Config.Projection.Unit);
        }

        [Fact]
        public void OpenFile_DrawingGivesDwgConversion()
        {
            string path = Path.Combine(_folder, "图纸.dwg");
            // Only a version header and a few zero bytes are written. OpenFile must still give a
            // DwgConversion whose Database reports AC1015 as its version.
            File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes("AC1015\0\0\0\0\0\0"));

            DwgConversion conversion = Assert.IsType<DwgConversion>(LayerConversion.OpenFile(path));

            Assert.Equal("AC1015", conversion.Database.OriginalFileVersion);
            Assert.Equal(path, conversion.Config.LayerPath);
        }

        [Fact]
        public void OpenFile_MissingFileOrOtherExtensionGivesNull()
        {
            string other = Path.Combine(_folder, "notes.txt");
            File.WriteAllText(other, "text");

            // Neither the missing .shp nor the unknown extension throws; both give null.
            Assert.Null(LayerConversion.OpenFile(Path.Combine(_folder, "missing.shp")));
            Assert.Null(LayerConversion.OpenFile(other));
        }

        [Fact]
        public void OpenFile_ColumnStartingWithDigitIsRefused()
        {
            // The extra text column 1abc begins with a digit.
            string path = TestData.WriteShapefile(_folder, "bad", FeatureType.Point, new[] { TestData.Point(1, 1) }, null, "1abc");

            // OpenFile refuses the file by throwing NotImplementedException, and the message names
            // the offending column in brackets and quotes.
            var error = Assert.Throws<System.NotImplementedException>(() => LayerConversion.OpenFile(path));

            Assert.Equal("列名不能以数字开头：[\"1abc\"]，请删除或修改后再创建", error.Message);
        }
    }
}
