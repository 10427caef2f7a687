/*
 * Turns a DWG drawing into a tiled package. Open must run first, because ConvertToSoly reads the
 * extent and thumbnail from Database and the metadata from Config.Projection. ConvertToSoly builds
 * a temporary package, writes its metadata and hands tile rendering to WriteImagesTableByProcess.
 * That step runs tile workers, which call the static WriteTilesToSoly for one range of tiles each.
 * The worker shares no objects with this instance: it reads the drawing again from layerPath and
 * the settings from the saved config file.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using DotSpatial.Data;
using Lorvatra;
using Lorvatra.Soly;
using Teigha.DatabaseServices;
using ZalvaTia.DataProcess.Configs;

namespace ZalvaTia.DataProcess.Conversions
{
    /// <summary>
    /// DWG转换
    /// </summary>
    public class DwgConversion : LayerConversion, IDwgConversion
    {
        /// <summary>
        /// Hides the base Config with a typed view; the getter returns null if the base holds a
        /// config that is not an IDwgConfig.
        /// </summary>
        public new IDwgConfig Config { get => base.Config as IDwgConfig; set => base.Config = value; }

        public Database Database { get; set; }

        public DwgConversion()
        {
            Config = new DwgConfig();
            FileType = FileType.Dwg;
        }

        /// <summary>
        /// Reads the drawing into Database; false when the file does not exist.
        /// </summary>
        public override bool Open(string fileName, IProgressHandler progressHandler)
        {
            // The path is recorded even when the file is missing and false is returned.
            Config.LayerPath = fileName;
            if (!File.Exists(fileName))
            {
                return false;
            }
            Database = ReadDatabase(fileName);
            Config.Projection = Config.GetProjection(fileName);
            return true;
        }

        public override void ConvertToSoly(string solyPath, int minLevel, int maxLevel, ReportProgressHandler reportProgressHandler = null, CancellationTokenSource cancellationTokenSource = null, ILayerConversion conversion = null)
        {
            reportProgressHandler?.Invoke("创建文件", 0, 100);
            // As for images: the package is built in a ".tpd" file, keyed by the target path, and
            // moved into place only when the run was not cancelled.
            string tmpSoly = $"{solyPath}.tpd";
            // Old files are removed first, because File.Move below throws when the target already
            // exists.
            DeleteSolyAndTmpFiles(solyPath);
            string passWords = Lorvatra.Safety.SolyManagement.GetPassWords(solyPath);
            CreateSoly(tmpSoly, passWords);
            reportProgressHandler?.Invoke("创建文件", 1, 100);
            // The extent comes from the drawing read by Open; calling this before Open fails on a
            // null Database.
            Extent extent = GetExtent(Database);
            using (SQLiteConnection conn = OpenSoly(tmpSoly, passWords))
            {
                // Cancellation is checked before the metadata and again before the tiles, so a
                // cancelled run skips the remaining steps but still reaches the cleanup below.
                if (cancellationTokenSource?.IsCancellationRequested != true)
                {
                    reportProgressHandler?.Invoke("写入元数据", 2, 100);
                    WriteMetadataTable(extent, conn, minLevel, maxLevel);
                    reportProgressHandler?.Invoke("写入元数据", 3, 100);
                    if (cancellationTokenSource?.IsCancellationRequested != true)
                    {
                        WriteImagesTableByProcess(conn, tmpSoly, passWords, extent, reportProgressHandler, cancellationTokenSource);
                    }
                }
                // The connection is closed before the temporary file is moved or deleted.
                conn.Close();
            }
            // 100 is reported even for a cancelled run, so the progress bar always ends full.
            reportProgressHandler?.Invoke("创建完毕", 100, 100);
            if (cancellationTokenSource?.IsCancellationRequested != true)
            {
                File.Move(tmpSoly, solyPath);
            }
            else
            {
                File.Delete(tmpSoly);
            }
        }

        /// <summary>
        /// The tile worker's part for a drawing: renders the tiles from (minLevel, minLevelRow,
        /// minLevelCol) to (maxLevel, maxLevelRow, maxLevelCol) into an existing package, walking
        /// the rows as ImageConversion.WriteTilesToSoly does.
        /// </summary>
        public static void WriteTilesToSoly(string layerPath, string configPath, string solyPath, string passWords, int minLevel, int minLevelCol, int minLevelRow, int maxLevel, int maxLevelCol, int maxLevelRow, bool isLatLon, double semimajor, CancellationTokenSource cancellationTokenSource = null)
        {
            DwgConfig dwgConfig = new DwgConfig();
            // A new config is filled from the file the parent saved; only the levels, fast mode
            // and increment come back, and only increment is used here.
            dwgConfig.Open(configPath);
            using (Database database = ReadDatabase(layerPath))
            using (SQLiteConnection conn = OpenSoly(solyPath, passWords))
            {
                List<TileInfo> tileInfos = new List<TileInfo>();
                Rectangle rect = new Rectangle(0, 0, 256, 256);
                Extent extent = GetExtent(database);
                // Splits this worker's share of progress evenly over its levels; for example, an
                // increment of 0.25 over levels 10 to 18 (9 levels) gives about 0.0278 per level.
                double increment = dwgConfig.increment / (maxLevel - minLevel + 1);
                // Cancellation is checked between levels and between rows, not between tiles of a
                // row.
                for (int level = minLevel; level <= maxLevel && cancellationTokenSource?.IsCancellationRequested != true; level++)
                {
                    double tileWidth = isLatLon ? GetGeographicTileWidth(level) : GetProjectionTileWidth(level, semimajor);
                    double xStart, yStart;
                    if (isLatLon)
                    {
                        GetGeographicStartPositon(out xStart, out yStart);
                    }
                    else
                    {
                        GetProjectionStartPositon(out xStart, out yStart);
                    }
                    GetExtentBound(isLatLon, semimajor, level, extent, out int minCol, out int maxCol, out int minRow, out int maxRow);
                    // Only the first level starts at the given row and only the last level stops
                    // at the given row; levels in between are rendered whole. For example, a range
                    // from (12, row 5, col 7) to (14, row 3, col 2) covers level 12 from row 5
                    // down, all of level 13, and level 14 up to row 3.
                    int firstRow = level == minLevel ? minLevelRow : minRow;
                    int lastRow = level == maxLevel ? maxLevelRow : maxRow;
                    for (int row = firstRow; row <= lastRow && cancellationTokenSource?.IsCancellationRequested != true; row++)
                    {
                        double levelProgress = lastRow == firstRow ? increment : (row - firstRow) * 1.0 / (lastRow - firstRow) * increment;
                        if (levelProgress > 1)
                        {
                            System.Console.WriteLine($"{level},{levelProgress},increment");
                        }
                        // In the same way, only the first row of the first level starts at
                        // minLevelCol and only the last row of the last level stops at
                        // maxLevelCol; every other row spans minCol to maxCol.
                        int firstCol = level == minLevel && row == minLevelRow ? minLevelCol : minCol;
                        int lastCol = level == maxLevel && row == maxLevelRow ? maxLevelCol : maxCol;
                        for (int col = firstCol; col <= lastCol; col++)
                        {
                            TileInfo tileInfo = new TileInfo { GUID = GetGUID(), zoom_level = level, row = row, column = col };
                            // A 32-bit ARGB bitmap starts fully transparent, so any area the
                            // drawing does not cover stays transparent in the tile.
                            using (Bitmap bitmap = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppArgb))
                            {
                                using (Graphics graphics = Graphics.FromImage(bitmap))
                                {
                                    // Rows count downward from yStart and columns rightward from
                                    // xStart. Tile (row, col) spans x from xStart + col·w to
                                    // xStart + (col + 1)·w and y from yStart − (row + 1)·w to
                                    // yStart − row·w, so row 0 is the top row.
                                    database.Draw(graphics, rect, xStart + col * tileWidth, yStart - (row + 1) * tileWidth, xStart + (col + 1) * tileWidth, yStart - row * tileWidth);
                                }
                                tileInfo.imgByte = BitmapToBuffer(bitmap, -1, true);
                            }
                            // Tiles for which BitmapToBuffer returns null are not stored.
                            if (tileInfo.imgByte != null)
                            {
                                tileInfos.Add(tileInfo);
                            }
                            // Tiles are written in batches of 1000, so memory stays bounded
                            // however large the range is.
                            if (tileInfos.Count == 1000)
                            {
                                WriteTiles(conn, tileInfos, cancellationTokenSource);
                                tileInfos.Clear();
                            }
                        }
                    }
                }
                // The last partial batch is written only if the run was not cancelled.
                if (cancellationTokenSource?.IsCancellationRequested != true && tileInfos.Count > 0)
                {
                    WriteTiles(conn, tileInfos, cancellationTokenSource);
                }
                conn.Close();
            }
        }

        private static Database ReadDatabase(string fileName)
        {
            // Reads the file into a fresh database object. FileShare.Read lets other readers open
            // the same drawing at the same time, and the password argument is left empty.
            Database database = new Database(false, true);
            database.ReadDwgFile(fileName, FileShare.Read, true, string.Empty);
            return database;
        }

        private static Extent GetExtent(Database database)
        {
            // The extent is taken from the drawing's stored Extmin and Extmax corners, not
            // measured from its entities.
            return new Extent(database.Extmin.X, database.Extmin.Y, database.Extmax.X, database.Extmax.Y);
        }

        /// <summary>
        /// The metadata of ImageConversion's package, typed DWG, with the drawing as thumbnail.
        /// </summary>
        private void WriteMetadataTable(Extent extent, SQLiteConnection conn, int minLevel, int maxLevel)
        {
            ProjectionClass projection = Config.Projection;
            GetStartPosition(out double originx, out double originy);
            byte[] thumbnail;
            // The thumbnail is 512 by 512 on a white background, with the whole drawing extent
            // fitted into it.
            using (Bitmap bmp = new Bitmap(512, 512, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    Database.Draw(g, new Rectangle(0, 0, 512, 512), extent.MinX, extent.MinY, extent.MaxX, extent.MaxY);
                }
                thumbnail = BitmapToBuffer(bmp, -1);
            }
            Dictionary<string, object> metadata = new Dictionary<string, object>
            {
                { "attribution", string.Empty }, { "url", string.Empty }, { "description", string.Empty }, { "version", "1.0" }, { "service", string.Empty },
                { "format", "png" }, { "tilesize", "256 * 256" }, { "dpi", "96" }, { "minlevel", minLevel }, { "maxlevel", maxLevel },
                { "minscale", $"1:{GetScaleFactor(minLevel, projection.Semimajor)}" }, { "maxscale", $"1:{GetScaleFactor(maxLevel, projection.Semimajor)}" },
                { "lods", GetGroundResolutions(minLevel, maxLevel, projection) }, { "wkt", projection.Wkt }, { "wkid", string.Empty },
                { "units", projection.Unit.ToString() }, { "projectname", projection.Projectname }, { "projecttype", projection.ProjectType },
                { "ta", projection.Semimajor }, { "tb", projection.Semiminor }, { "tf", projection.Flattening }, { "falseeasting", projection.FalseEasting },
                { "falsenorthing", projection.FalseNorthing }, { "centralmeridian", projection.CentralMeridian }, { "latitudeoforigin", projection.LatitudeOfOrigin },
                { "name", Path.GetFileNameWithoutExtension(Config.LayerPath) }, { "type", SolyType.DWG.ToString() }, { "shapetype", string.Empty },
                { "originx", originx }, { "originy", originy }, { "xmin", extent.MinX }, { "xmax", extent.MaxX }, { "ymin", extent.MinY }, { "ymax", extent.MaxY },
                { "zmin", 0 }, { "zmax", 0 }, { "editable", string.Empty }, { "isanalysis", string.Empty }, { "fields", string.Empty }, { "renderer", string.Empty },
                { "rendererfield", "[]" }, { "thumbnail", thumbnail }, { "righttype", string.Empty }
            };
            // All rows go in one transaction, so the metadata table gets either every key or none.
            using (SQLiteTransaction transaction = conn.BeginTransaction())
            using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO metadata VALUES(@name,@value);", conn))
            {
                foreach (KeyValuePair<string, object> item in metadata)
                {
                    cmd.Parameters.AddWithValue("name", item.Key);
                    cmd.Parameters.AddWithValue("value", item.Value);
                    cmd.ExecuteNonQuery();
                    // AddWithValue appends new parameters each time, so they are cleared after
                    // every row to keep the command at exactly two.
                    cmd.Parameters.Clear();
                }
                transaction.Commit();
            }
        }
    }
}
