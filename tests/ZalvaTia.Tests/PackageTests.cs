/*
 * Checks the .soly packages of LayerConversion. CreateSoly and CreateSolyFTS build an encrypted
 * SQLite file with a fixed set of tables and indexes, and OpenSoly opens it only with the key it
 * was made with. ConvertToSoly and GetPassWords for .soly names depend on a key service that
 * refuses here, so the tests assert that they refuse and leave nothing behind. The private write
 * steps are then run through reflection on a package made with Password. Helpers decode the
 * GetFieldsString JSON, call private steps by name, and list schema objects in ordinal order.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using DotSpatial.Data;
using DotSpatial.Symbology;
using NetTopologySuite.Geometries;
using Xunit;
using ZalvaTia.DataProcess.Configs;
using ZalvaTia.DataProcess.Conversions;

namespace ZalvaTia.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// The key of every package these tests create. Schema opens packages with it too, so it
        /// can only list packages made with this key.
        /// </summary>
        private const string Password = "包 key";
        private readonly string _folder = TestData.NewFolder();

        [Fact]
        public void CreateSoly_GivesTheSchemaWithOrWithoutTheAttributeTable()
        {
            string plain = Path.Combine(_folder, "plain.soly");
            string fts = Path.Combine(_folder, "fts.soly");
            string ftsByConfig = Path.Combine(_folder, "fts-config.soly");

            LayerConversion.CreateSoly(plain, Password);
            LayerConversion.CreateSolyFTS(fts, Password);
            // Setting IsFTS on the config given to CreateSoly must produce the same layout as
            // CreateSolyFTS.
            LayerConversion.CreateSoly(ftsByConfig, Password, new PolygonConfig { IsFTS = true });

            // Names that both layouts share. The plain layout adds a table named attribute and an
            // attribute_id index. The full-text layouts list no table or view named attribute and
            // no attribute_id index, but they do have map_index.
            string[] common = { "attributeplus", "card", "geometry", "images", "map", "metadata", "picture", "tiles" };
            // Both sides are sorted ordinally, so the result does not depend on the order the
            // objects were created in.
            Assert.Equal(common.Concat(new[] { "attribute" }).OrderBy(n => n, StringComparer.Ordinal), Schema(plain, "table", "view"));
            Assert.Contains("attribute_id", Schema(plain, "index"));
            foreach (string path in new[] { fts, ftsByConfig })
            {
                Assert.Equal(common, Schema(path, "table", "view"));
                Assert.DoesNotContain("attribute_id", Schema(path, "index"));
                Assert.Contains("map_index", Schema(path, "index"));
            }
        }

        [Fact]
        public void OpenSoly_OpensAnEncryptedPackageOnlyWithItsPassword()
        {
            string path = Path.Combine(_folder, "secret.soly");
            LayerConversion.CreateSoly(path, Password);

            // An unencrypted SQLite file starts with the text "SQLite format 3". The file lacking
            // it shows that it is encrypted, while Schema, using the right key, can still read it.
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 15));
            Assert.NotEmpty(Schema(path, "table"));
            // The using body does nothing with the connection, so OpenSoly with the wrong key must
            // throw the SQLiteException by itself.
            Assert.Throws<SQLiteException>(() =>
            {
                using (SQLiteConnection conn = LayerConversion.OpenSoly(path, "another"))
                {
                }
            });
        }

        [Fact]
        public void GetFieldsString_DescribesTheConfiguredFieldsAndTheirDomains()
        {
            string path = TestData.WriteShapefile(_folder, "地块", FeatureType.Polygon, new[] { TestData.Square(0, 0, 1) }, TestData.Wgs84Wkt);
            PolygonConversion conversion = (PolygonConversion)LayerConversion.OpenFile(path);

            // Read before any domain is added, so it can be compared with the result after the
            // domains below are added.
            List<Dictionary<string, object>> plain = Fields(conversion);
            FieldConfig name = conversion.Config.FieldConfigs.First(f => f.Name == "NAME");
            name.FieldDomains.Add(new FieldDomain { Name = "耕地" });
            name.FieldDomains.Add(new FieldDomain { Name = "林地" });
            FieldConfig code = conversion.Config.FieldConfigs.First(f => f.Name == "CODE");
            // A nested domain, value 1 with child 11, which GetFieldsString must give as a tree
            // rather than as a flat list of values.
            code.FieldDomains.Add(new FieldDomain { Name = "1", Children = { new FieldDomain { Name = "11" } } });
            List<Dictionary<string, object>> withDomains = Fields(conversion);

            // GetFieldsString lists six dt fields before the layer's own columns, so the
            // shapefile's NAME, CODE and AREA are entries 6 to 8.
            Assert.Equal(new[] { "dtTime", "dtPic", "dtDoc", "dtMark", "dtVersion", "dtAuthor", "NAME", "CODE", "AREA" }, plain.Select(f => f["name"]));
            Assert.Equal(new[] { "string", "integer", "double" }, plain.Skip(6).Select(f => f["type"]));
            Assert.Empty((System.Collections.ArrayList)plain[0]["values"]);
            Assert.Empty((Dictionary<string, object>)plain[0]["domain"]);
            Assert.Empty((System.Collections.ArrayList)plain[6]["values"]);
            // Flat domains become the values list of NAME, in the order they were added. CODE,
            // whose domain is nested, keeps an empty values list and gets its tree under domain,
            // keyed by value.
            Assert.Equal(new object[] { "耕地", "林地" }, ((System.Collections.ArrayList)withDomains[6]["values"]).ToArray());
            Assert.Empty((System.Collections.ArrayList)withDomains[7]["values"]);
            Dictionary<string, object> codeDomain = (Dictionary<string, object>)withDomains[7]["domain"];
            Assert.Equal(new[] { "11" }, ((Dictionary<string, object>)codeDomain["1"]).Keys);
        }

        [Fact]
        public void ShapeDrawingOptionsToDictionary_CarriesTheLayersColoursAndWidths()
        {
            string path = TestData.WriteShapefile(_folder, "地块", FeatureType.Polygon, new[] { TestData.Square(0, 0, 1) }, TestData.Wgs84Wkt);
            PolygonConversion conversion = (PolygonConversion)LayerConversion.OpenFile(path);
            // Replaces the layer's scheme with one category: fill (10, 20, 30), outline (40, 50,
            // 60) and outline width 3, so the exported symbol has known numbers.
            conversion.Layer.Symbology.CopyProperties(new PolygonScheme { Categories = new List<IFeatureCategory> { new PolygonCategory { Symbolizer = new PolygonSymbolizer(Color.FromArgb(255, 10, 20, 30), Color.FromArgb(255, 40, 50, 60), 3) } } });

            Dictionary<string, object> symbol = FeatureConversion.ShapeDrawingOptionsToDictionary(FeatureType.Polygon, conversion.Config.Symbolizer);

            // Colours come out as [r, g, b, a], with alpha last.
            Assert.Equal(new[] { 10, 20, 30, 255 }, ToInts(symbol["color"]));
            Dictionary<string, object> outline = (Dictionary<string, object>)symbol["outline"];
            Assert.Equal(new[] { 40, 50, 60, 255 }, ToInts(outline["color"]));
            Assert.Equal(3.0, Convert.ToDouble(outline["width"]));
        }

        [Fact]
        public void ConvertToSoly_StopsAtTheKeyServiceAndLeavesNoPackage()
        {
            // Gives one source of each kind: a line shapefile, a JPEG with a world file, and a
            // .dwg whose content is only a version string.
            string shapefile = TestData.WriteShapefile(_folder, "道路", FeatureType.Line, new[] { TestData.Line(0, 0, 1, 1) }, TestData.Wgs84Wkt);
            string image = TestData.WriteImage(_folder, "影像.jpg", 20, 10, Color.Red, 0, 1, 0.1);
            string drawing = Path.Combine(_folder, "图纸.dwg");
            File.WriteAllText(drawing, "AC1018 drawing");

            foreach (string source in new[] { shapefile, image, drawing })
            {
                ILayerConversion conversion = LayerConversion.OpenFile(source);
                string solyPath = Path.Combine(_folder, Path.GetFileNameWithoutExtension(source) + "@项目.soly");
                // Plants a leftover file named like the package plus _0, so the test also checks
                // that this name does not survive.
                File.WriteAllText(solyPath + "_0", "left by an earlier run");

                // ConvertToSoly must fail with UnauthorizedAccessException when the key service
                // refuses.
                Assert.Throws<UnauthorizedAccessException>(() => conversion.ConvertToSoly(solyPath, 3, 5, null, null, conversion));

                // The *.soly* pattern also matches the planted _0 file, so that file must be gone
                // too.
                Assert.Empty(Directory.GetFiles(_folder, "*.soly*"));
            }
        }

        [Fact]
        public void ConvertToSolySteps_WriteTheLayersRowsBehindTheKeyService()
        {
            // Three points (1,2), (3,4) and (5,8), so the metadata extent is x from 1 to 5 and y
            // from 2 to 8.
            string shapefile = TestData.WriteShapefile(_folder, "井点", FeatureType.Point, new Geometry[] { TestData.Point(1, 2), TestData.Point(3, 4), TestData.Point(5, 8) }, TestData.Wgs84Wkt);

            foreach (bool isFts in new[] { false, true })
            {
                FeatureConversion conversion = (FeatureConversion)LayerConversion.OpenFile(shapefile);
                conversion.Config.IsFTS = isFts;
                string path = Path.Combine(_folder, (isFts ? "fts" : "plain") + "@项目.soly");
                // The steps ConvertToSoly runs once the key service has given the password.
                LayerConversion.CreateSoly(path, Password, conversion.Config);
                using (SQLiteConnection conn = LayerConversion.OpenSoly(path, Password))
                {
                    // The private steps run in this order: metadata first, then geometry,
                    // attribute and picture rows. The full-text run passes the conversion as the
                    // metadata step's last argument, and the plain run passes null.
                    Step(conversion, "WriteMetadataTable", conversion.Layer, conn, 3, 5, isFts ? conversion : null);
                    Step(conversion, "WriteGeometryTable", conversion.Layer.DataSet, conn, null);
                    Step(conversion, "WriteAttributeTable", conversion.Layer.DataSet, conn, null);
                    Step(conversion, "WritePictureTable", conversion.Layer.DataSet, conn, null);

                    // Features are numbered by sp_id from 0, in shapefile order.
                    Assert.Equal(new[] { "0", "1", "2" }, TestData.Rows(conn, "SELECT sp_id FROM geometry ORDER BY sp_id"));
                    // The row values come from TestData: NAME is 名称i and CODE is i + 1.
                    Assert.Equal(new[] { "0 名称0 1", "1 名称1 2", "2 名称2 3" }, TestData.Rows(conn, "SELECT sp_id || ' ' || NAME || ' ' || CODE FROM attribute ORDER BY sp_id"));
                    // Ordered by rowid, the rows give type, then xmin, xmax, ymin and ymax.
                    // Replace drops ".0", so a value like 1.0 compares as 1.
                    Assert.Equal(new[] { "Normal", "1", "5", "2", "8" }, TestData.Rows(conn, "SELECT value FROM metadata WHERE name IN ('type', 'xmin', 'xmax', 'ymin', 'ymax') ORDER BY rowid").Select(v => v.Replace(".0", "")));
                    if (isFts)
                    {
                        // In the full-text layout, attribute supports MATCH, and the quoted phrase
                        // 名称2 finds only the third feature.
                        Assert.Equal(new[] { "2" }, TestData.Rows(conn, "SELECT sp_id FROM attribute WHERE attribute MATCH '\"名称2\"'"));
                    }
                }
            }
        }

        [Fact]
        public void GetPassWords_GivesTheDatabaseKeyAndRefusesPackagesWithoutTheDongle()
        {
            // Only the file name decides the outcome. data.db gives a fixed key, a name with @ and
            // .soly needs the dongle and fails with that message, and any other name is refused.
            // None of these files exist.
            Assert.Equal("<db-password>", LayerConversion.GetPassWords(Path.Combine(_folder, "data.db")));
            Exception soly = Assert.Throws<Exception>(() => LayerConversion.GetPassWords(Path.Combine(_folder, "layer@project.soly")));
            Assert.Equal("未检测到掌图软件狗，请插入后重试！", soly.Message);
            Exception other = Assert.Throws<Exception>(() => LayerConversion.GetPassWords(Path.Combine(_folder, "layer.shp")));
            Assert.Equal("请选择其他文件", other.Message);
            // GetPassWords must not create any file in the folder, whatever the outcome.
            Assert.Empty(Directory.GetFiles(_folder));
        }

        private static List<Dictionary<string, object>> Fields(PolygonConversion conversion)
        {
            // JavaScriptSerializer decodes JSON arrays as ArrayList and JSON objects as
            // Dictionary<string, object>, which is why the tests cast to those types.
            string json = FieldPropertyClass.GetFieldsString(conversion.Layer.DataSet, false, conversion.Config);
            return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(json);
        }

        private static void Step(FeatureConversion conversion, string name, params object[] arguments)
        {
            // Finds a private instance method of FeatureConversion by name. Invoke wraps anything
            // the step throws in a TargetInvocationException.
            typeof(FeatureConversion).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(conversion, arguments);
        }

        private static int[] ToInts(object jsonArray)
        {
            // JSON numbers may decode as int or decimal, so each one goes through Convert.ToInt32.
            return ((System.Collections.IEnumerable)jsonArray).Cast<object>().Select(Convert.ToInt32).ToArray();
        }

        private static List<string> Schema(string path, params string[] types)
        {
            List<string> names = new List<string>();
            using (SQLiteConnection conn = LayerConversion.OpenSoly(path, Password))
            using (SQLiteCommand command = new SQLiteCommand("SELECT type, name FROM sqlite_master", conn))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // sqlite_master lists every kind of schema object, and only the requested
                    // types are kept.
                    if (types.Contains(reader.GetString(0)))
                    {
                        names.Add(reader.GetString(1));
                    }
                }
            }
            // The ordinal sort fixes the order regardless of culture, matching the ordinal sort of
            // the expected lists.
            return names.OrderBy(n => n, StringComparer.Ordinal).ToList();
        }
    }
}
