/*
 * Tests the tile stage that renders a shapefile or a georeferenced image into the tiles table of a
 * password-opened SQLite soly file. The rendering tests go through RenderTiles, which configures
 * the conversion, creates and opens out.soly and runs WriteImagesTableByProcess. ReadTiles then
 * reopens the file and returns each tile key with its encoding, read by Format. ExpectedTiles
 * builds the reference set on the geographic grid. The other tests call the range splitting,
 * bitmap encoding and batch writing helpers directly.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using DotSpatial.Data;
using Xunit;
using ZalvaTia.DataProcess.Conversions;

namespace ZalvaTia.Tests
{
    public class TileStageTests
    {
        /// <summary>
        /// Used for every CreateSoly and OpenSoly call and passed to the render, so each of them
        /// opens the file with a key that has non-ASCII characters and a space.
        /// </summary>
        private const string Password = "测试 key";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test calls NewFolder once; the
        /// directory listings below depend on that.
        /// </summary>
        private readonly string _folder = TestData.NewFolder();

        [Fact]
        public void WriteImagesTableByProcess_ShapefileTilesComeFromTheWorkersOneAfterAnother()
        {
            string path = TestData.WriteShapefile(_folder, "地块", FeatureType.Polygon, new[] { TestData.Square(116, 39, 1) }, TestData.Wgs84Wkt);

            List<int> progress = RenderTiles(LayerConversion.OpenFile(path), 8, 10, false);

            List<int[]> tiles = ReadTiles(Path.Combine(_folder, "out.soly"), out List<string> formats);
            // Worked from ExpectedTiles for 116..117 by 39..40: 2×2 tiles at level 8, 3×2 at level
            // 9 and 4×4 at level 10 give 4 + 6 + 16 = 26.
            Assert.Equal(26, tiles.Count);
            Assert.Equal(ExpectedTiles(116, 39, 117, 40, 8, 10), tiles.Select(t => string.Join(",", t)).OrderBy(t => t));
            Assert.Contains("PNG", formats);
            Assert.Equal(100, progress.Max());
            // The ordinal sort makes the order independent of culture. The listing shows that the
            // worker run leaves no extra files beside the output and the shapefile parts.
            Assert.Equal(new[] { "out.soly", "地块.cpg", "地块.dbf", "地块.prj", "地块.shp", "地块.shx" }, Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void WriteImagesTableByProcess_ImageTilesComeFromParallelWorkersInFastMode()
        {
            // 200×100 pixels at 0.01 degrees from the corner 116,40 span 116..118 by 39..40, the
            // extent passed to ExpectedTiles below.
            string path = TestData.WriteImage(_folder, "影像.jpg", 200, 100, Color.SeaGreen, 116.0, 40.0, 0.01);

            List<int> progress = RenderTiles(LayerConversion.OpenFile(path), 9, 10, true);

            List<int[]> tiles = ReadTiles(Path.Combine(_folder, "out.soly"), out List<string> formats);
            Assert.Equal(ExpectedTiles(116, 39, 118, 40, 9, 10), tiles.Select(t => string.Join(",", t)).OrderBy(t => t));
            // Both encodings must appear among the tiles, and no third one.
            Assert.Equal(new[] { "JPEG", "PNG" }, formats.Distinct().OrderBy(f => f));
            Assert.Equal(100, progress.Max());
            Assert.False(File.Exists(Path.Combine(_folder, "tmp.cfg")));
        }

        [Fact]
        public void WriteImagesTableByProcess_CancelledRunStopsTheWorkersAndMergesNothing()
        {
            // 1024 tiles a row at level 12: a worker writes its first thousand tiles before its
            // first progress line, which cancels the run.
            string path = TestData.WriteImage(_folder, "影像.jpg", 900, 8, Color.SeaGreen, 0.0, 40.0, 0.1);

            // The serial and the parallel path must both honour the token.
            foreach (bool fastMode in new[] { false, true })
            {
                RenderTiles(LayerConversion.OpenFile(path), 12, 12, fastMode, new CancellationTokenSource());

                // Tiles rendered before the cancel must not reach out.soly.
                Assert.Empty(ReadTiles(Path.Combine(_folder, "out.soly"), out List<string> formats));
                Assert.Equal(new[] { "out.soly", "影像.jgw", "影像.jpg" }, Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
                // Deleting the file lets the second pass start from a new CreateSoly, and its
                // listing shows only what that pass left.
                File.Delete(Path.Combine(_folder, "out.soly"));
            }
        }

        [Fact]
        public void AllotTaskLevelRange_RangesCoverEachTileOfTheLevelsOnce()
        {
            Extent extent = new Extent(100.3, 20.1, 121.7, 41.9);

            // Each range starts at MinLevel, MinLevelRow, MinLevelCol and ends at MaxLevel,
            // MaxLevelRow, MaxLevelCol. The loop below expands those bounds into tiles.
            List<LevelRange> ranges = LayerConversion.AllotTaskLevelRange(true, 6378137, extent, 3, 7);

            List<string> covered = new List<string>();
            foreach (LevelRange range in ranges)
            {
                // The walk of WriteTilesToSoly: whole rows of the extent, narrowed at the first
                // and the last tile of the range.
                for (int level = range.MinLevel; level <= range.MaxLevel; level++)
                {
                    LayerConversion.GetExtentBound(true, 6378137, level, extent, out int colStart, out int colEnd, out int rowStart, out int rowEnd);
                    int firstRow = level == range.MinLevel ? range.MinLevelRow : rowStart;
                    int lastRow = level == range.MaxLevel ? range.MaxLevelRow : rowEnd;
                    for (int row = firstRow; row <= lastRow; row++)
                    {
                        int firstCol = level == range.MinLevel && row == range.MinLevelRow ? range.MinLevelCol : colStart;
                        int lastCol = level == range.MaxLevel && row == range.MaxLevelRow ? range.MaxLevelCol : colEnd;
                        for (int col = firstCol; col <= lastCol; col++)
                        {
                            covered.Add(level + "," + col + "," + row);
                        }
                    }
                }
            }
            // The comparison is on a list, not a set. A tile covered by two ranges would appear
            // twice and fail the test, and so would a tile that no range covers.
            Assert.Equal(ExpectedTiles(100.3, 20.1, 121.7, 41.9, 3, 7), covered.OrderBy(t => t));
            // At least one range and no more ranges than processors.
            Assert.InRange(ranges.Count, 1, Environment.ProcessorCount);
        }

        [Fact]
        public void BitmapToBuffer_EncodesByTransparencyAndNodata()
        {
            using (Bitmap transparent = new Bitmap(256, 256, PixelFormat.Format32bppArgb))
            using (Bitmap opaque = Filled(Color.Red, 256))
            using (Bitmap fewTransparent = Filled(Color.Red, 256))
            using (Bitmap blackEdge = Filled(Color.Red, 128))
            using (Bitmap noAlpha = new Bitmap(256, 256, PixelFormat.Format24bppRgb))
            {
                // A new 32bpp bitmap is all zero bytes, so it is fully transparent, and such a
                // tile encodes to null.
                Assert.Null(LayerConversion.BitmapToBuffer(transparent));
                Assert.Equal("JPEG", Format(LayerConversion.BitmapToBuffer(opaque)));
                // One transparent pixel still gives JPEG with the default arguments. With -1 and
                // true, the same bitmap comes out as PNG.
                fewTransparent.SetPixel(0, 0, Color.Transparent);
                Assert.Equal("JPEG", Format(LayerConversion.BitmapToBuffer(fewTransparent)));
                Assert.Equal("PNG", Format(LayerConversion.BitmapToBuffer(fewTransparent, -1, true)));
                Assert.Equal("JPEG", Format(LayerConversion.BitmapToBuffer(blackEdge)));
                // With 0 passed, the black lower half decodes as transparent and the red upper
                // half stays opaque. Pixel 200,200 lies in the black rows 128..255 and pixel 10,10
                // in the red rows.
                using (Bitmap tile = new Bitmap(new MemoryStream(LayerConversion.BitmapToBuffer(blackEdge, 0))))
                {
                    Assert.Equal(0, tile.GetPixel(200, 200).A);
                    Assert.Equal(255, tile.GetPixel(10, 10).A);
                }
                // A 24bpp bitmap has no alpha channel and encodes as JPEG with the default
                // arguments.
                Assert.Equal("JPEG", Format(LayerConversion.BitmapToBuffer(noAlpha)));
            }
        }

        [Fact]
        public void WriteTiles_KeepsNothingOfACancelledBatch()
        {
            string solyPath = Path.Combine(_folder, "tiles.soly");
            LayerConversion.CreateSoly(solyPath, Password);
            // Three level-1 tiles in row 0, columns 0..2, each with one byte of data.
            List<TileInfo> tiles = Enumerable.Range(0, 3).Select(i => new TileInfo { GUID = Guid.NewGuid().ToString(), zoom_level = 1, column = i, row = 0, imgByte = new byte[] { 1 } }).ToList();
            CancellationTokenSource cancelled = new CancellationTokenSource();
            // The token is already cancelled before the first WriteTiles call.
            cancelled.Cancel();

            using (SQLiteConnection conn = LayerConversion.OpenSoly(solyPath, Password))
            {
                LayerConversion.WriteTiles(conn, tiles, cancelled);
                // This call has no token, so its single tile is written.
                LayerConversion.WriteTiles(conn, tiles.Take(1).ToList());
                using (SQLiteCommand command = new SQLiteCommand("SELECT count(*) FROM tiles", conn))
                {
                    // Only the tile from the second call is counted, so the cancelled batch left
                    // no rows. count(*) comes back as a long.
                    Assert.Equal(1L, command.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Runs the tile stage into out.soly; with a cancellation source, cancels at the first progress report.
        /// </summary>
        private List<int> RenderTiles(ILayerConversion conversion, int minLevel, int maxLevel, bool fastMode, CancellationTokenSource cancel = null)
        {
            string solyPath = Path.Combine(_folder, "out.soly");
            conversion.Config.OutPath = solyPath;
            conversion.Config.MinLevel = minLevel;
            conversion.Config.MaxLevel = maxLevel;
            conversion.Config.UseFastMode = fastMode;
            // Only feature and image conversions are handled. Any other type fails the cast.
            Extent extent = conversion is FeatureConversion feature ? feature.Layer.Extent : ((ImageConversion)conversion).Layer.Extent;
            List<int> progress = new List<int>();
            LayerConversion.CreateSoly(solyPath, Password);
            // The callback records each reported value. When a source is given, it cancels on the
            // first report.
            using (SQLiteConnection conn = LayerConversion.OpenSoly(solyPath, Password))
            {
                ((LayerConversion)conversion).WriteImagesTableByProcess(conn, solyPath, Password, extent, (text, value, max) => { progress.Add(value); cancel?.Cancel(); }, cancel);
            }
            return progress;
        }

        /// <summary>
        /// Returns level, column and row for each tile in reading order, with the formats list in
        /// the same order.
        /// </summary>
        private static List<int[]> ReadTiles(string solyPath, out List<string> formats)
        {
            List<int[]> tiles = new List<int[]>();
            formats = new List<string>();
            using (SQLiteConnection conn = LayerConversion.OpenSoly(solyPath, Password))
            using (SQLiteCommand command = new SQLiteCommand("SELECT zoom_level, tile_column, tile_row, tile_data FROM tiles", conn))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    tiles.Add(new[] { reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2) });
                    formats.Add(Format((byte[])reader[3]));
                }
            }
            return tiles;
        }

        /// <summary>
        /// Every tile of the geographic grid that the extent touches, as "level,col,row".
        /// </summary>
        private static List<string> ExpectedTiles(double minX, double minY, double maxX, double maxY, int minLevel, int maxLevel)
        {
            List<string> tiles = new List<string>();
            for (int level = minLevel; level <= maxLevel; level++)
            {
                // Tile width in degrees. At level 8 it is 360 / 256 = 1.40625.
                double width = 360 / Math.Pow(2, level);
                // Columns count eastwards from -180. For minX 116 at level 8, floor(296 / 1.40625)
                // = 210.
                for (int col = (int)Math.Floor((minX + 180) / width); col <= (int)Math.Floor((maxX + 180) / width); col++)
                {
                    // Rows count southwards from 90. For maxY 40 at level 8, floor(50 / 1.40625) =
                    // 35.
                    for (int row = (int)Math.Floor((90 - maxY) / width); row <= (int)Math.Floor((90 - minY) / width); row++)
                    {
                        tiles.Add(level + "," + col + "," + row);
                    }
                }
            }
            return tiles.OrderBy(t => t).ToList();
        }

        private static string Format(byte[] data)
        {
            // 0x89 begins the PNG signature, and FF D8 is the JPEG start-of-image marker.
            return data[0] == 0x89 ? "PNG" : data[0] == 0xFF && data[1] == 0xD8 ? "JPEG" : "other";
        }

        /// <summary>
        /// A 32bpp tile painted with the colour from the top down to the given row, black below.
        /// </summary>
        private static Bitmap Filled(Color color, int rows)
        {
            Bitmap bitmap = new Bitmap(256, 256, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // Clears to black and then paints the colour over rows 0 to rows - 1; with 128,
                // that is the top half.
                graphics.Clear(Color.Black);
                graphics.FillRectangle(new SolidBrush(color), 0, 0, 256, rows);
            }
            return bitmap;
        }
    }
}
