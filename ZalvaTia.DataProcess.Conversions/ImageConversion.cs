/*
 * Turns a raster image into a tiled SQLite tile package opened with a password, and also exposes
 * the opened image as a map layer. Opening loads the file through a GDAL provider, wraps it in a
 * map image layer and reads its projection into the image config. The NoData code held in that
 * config decides which edge colour is dropped from tiles and from the thumbnail. Conversion
 * creates a temporary file beside the target, writes a key/value metadata table, then fills the
 * tiles, and renames the file only when no cancellation was requested. Tiles are cut on a
 * 256-pixel grid whose origin and width depend on the level, and are written in batches; the
 * parallel path gives each worker its own image handle and temporary database, then merges them
 * under a lock.
 */
using DotSpatial.Controls;
using DotSpatial.Data;
using DotSpatial.Data.GdalExtension;
using DotSpatial.Projections;
using DotSpatial.Symbology;
using ZalvaTia.DataProcess.Configs;
using Lorvatra;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Data.SQLite;
using System.ComponentModel.Design;

using System.Text;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Drawing;
using Lorvatra.Soly;

namespace ZalvaTia.DataProcess.Conversions
{
    public class ImageConversion : LayerConversion, ZalvaTia.DataProcess.Conversions.IImageConversion
    {
        /// <summary>
        /// Backing field for Layer; it is replaced on each successful Open and stays null when no
        /// file was opened.
        /// </summary>
        private DotSpatial.Controls.IMapImageLayer _layer;
        /// <summary>
        /// Setting it raises a property change named "Layer", so listeners see the new layer after
        /// Open replaces it.
        /// </summary>
        public DotSpatial.Controls.IMapImageLayer Layer
        {
            get => _layer;
            set
            {
                _layer = value;
                OnPropertyChanged("Layer");
            }
        }
        /// <summary>
        /// Hides the base Config with the image-specific type. The getter casts the base value with
        /// as, so it yields null whenever the base config is not an IImageConfig, and every Config
        /// use below depends on that cast.
        /// </summary>
        public new ZalvaTia.DataProcess.Configs.IImageConfig Config
        {
            get => base.Config as ZalvaTia.DataProcess.Configs.IImageConfig;
            set => base.Config = value;
        }
        /// <summary>
        /// Shared GDAL provider used by Open, ConvertToSoly and each parallel worker in
        /// WriteImagesTable; it must exist before Open runs, which the constructor ensures.
        /// </summary>
        private GdalImageProvider GdalImageProvider { get; set; }


        #region Nodata
        /// <summary>
        /// Maps between the numeric NoData code in Config and one of the four labels in
        /// NodataValues. The codes -2, 0 and 255 each have their own label, and every other code,
        /// including -1 and a null Config, reads as the default label.
        /// </summary>
        public string NodataValue
        {
            get
            {
                var nodataValue = "保留";
                // Config?.NoData is null when Config is null, and null falls to the default
                // branch, so the getter does not throw for a missing config.
                switch (Config?.NoData)
                {
                    default:
                        nodataValue = "保留";
                        break;
                    case -2:
                        nodataValue = "去白边和黑边";
                        break;
                    case 0:
                        nodataValue = "去黑边";
                        break;
                    case 255:
                        nodataValue = "去白边";
                        break;
                }
                // Returns the matching entry from NodataValues rather than the literal itself, so
                // it yields null if the collection has been replaced by one lacking that label.
                return NodataValues.FirstOrDefault(x => x == nodataValue);
            }
            set
            {
                // With no config the setter does nothing at all, and it does not raise the change
                // notification either.
                if (Config != null)
                {
                    // Any label not listed, including null, stores -1. For example, a code of 10
                    // set directly in Config reads back as the default label, and writing that
                    // label back stores -1, not 10.
                    switch (value)
                    {
                        default:
                            Config.NoData = -1;
                            break;
                        case "去白边和黑边":
                            Config.NoData = -2;
                            break;
                        case "去黑边":
                            Config.NoData = 0;
                            break;
                        case "去白边":
                            Config.NoData = 255;
                            break;

                    }
                    // Raised only after Config has changed, so a listener that reads NodataValue
                    // gets the new label.
                    OnPropertyChanged("NodataValue");
                }
            }
        }
        /// <summary>
        /// Holds the four label choices offered for the NoData setting; the constructor fills it
        /// before Config exists.
        /// </summary>
        private ObservableCollection<string> _nodataValues;
        public ObservableCollection<string> NodataValues
        {
            get => _nodataValues;
            set
            {
                _nodataValues = value;
                OnPropertyChanged("NodataValues");
            }
        }
        #endregion Nodata
        /// <summary>
        /// The empty path makes Open find no file and return false, which leaves Layer null and
        /// only LayerPath set.
        /// </summary>
        public ImageConversion() : this(string.Empty)
        {
        }
        /// <summary>
        /// Order matters here: the labels, the config and the provider are all set before Open,
        /// because Open writes Config.LayerPath and uses GdalImageProvider. Open's result is
        /// ignored, so a missing file yields an object with no layer, while a file that fails to
        /// load throws out of the constructor.
        /// </summary>
        public ImageConversion(string fileName)
        {
            //nodata
            _nodataValues = new ObservableCollection<string>() { "去白边和黑边", "保留", "去黑边", "去白边" };
            Config = new ImageConfig() { LayerPath = fileName };
            FileType = FileType.Image;
            GdalImageProvider = new GdalImageProvider();
            Open(fileName);

        }
        /// <summary>
        /// Returns true only when the file exists and the provider gives back a GdalImage. A
        /// missing file gives false with no exception, while any failure during loading becomes an
        /// exception whose message names the layer and mentions pyramid data, with the inner
        /// message appended. Config.LayerPath is updated first, so it holds the last attempted path
        /// even when nothing opened.
        /// </summary>
        public override bool Open(string fileName, IProgressHandler progressHandler = null)
        {
            bool opened = false;
            Config.LayerPath = fileName;
            string layerName = Path.GetFileNameWithoutExtension(fileName);
            if (File.Exists(fileName))
            {
                try
                {
                    DotSpatial.Data.IImageData imageData = GdalImageProvider.Open(fileName);
                    // A result that is not a GdalImage is turned into an exception here, so it
                    // takes the same wrapped-error path as a load failure.
                    if (imageData is GdalImage gdalImage)
                    {
                        // Layer is replaced before the projection is read, so if GetProjection
                        // throws, Layer already points at the new image even though the call still
                        // ends in the wrapped exception.
                        Layer = new DotSpatial.Controls.MapImageLayer(gdalImage);
                        Config.Projection = Config.GetProjection(fileName);
                        opened = true;
                    }
                    else
                        throw new Exception();
                }
                catch (Exception ex)
                {
                    throw new Exception($"打开失败！请检查图层“{layerName}”是否有金字塔数据。{ex.Message}");
                }
            }

            return opened;
        }
        /// <summary>
        /// Static tile cutter for one contiguous span of the grid. Tiles run in level, row, column
        /// order from (minLevel, minLevelRow, minLevelCol) to (maxLevel, maxLevelRow, maxLevelCol),
        /// and every level in between uses the full row and column range covering the image. The
        /// NoData code comes from the config file at configPath, isLatLon picks the geographic or
        /// projected grid, and semimajor is used only for the projected one.
        /// </summary>
        public static void WriteTilesToSoly(string layerPath,
             string configPath,
             string solyPath,
             string passWords,
             int minLevel,
             int minLevelCol,
             int minLevelRow,
             int maxLevel,
             int maxLevelCol,
             int maxLevelRow,
             bool isLatLon,
             double semimajor,
             CancellationTokenSource cancellationTokenSource = null)
        {
            GdalImageProvider gdalImageProvider = new GdalImageProvider();
            // The image is disposed when the method ends, after the connection, because the
            // connection's using block is nested inside this one.
            using (GdalImage gdalImage = gdalImageProvider.Open(layerPath) as GdalImage)
            {
                var imageConfig = new ImageConfig();
                imageConfig.Open(configPath);
                using (SQLiteConnection conn = OpenSoly(solyPath, passWords))
                {
                    List<TileInfo> tileInfos = new List<TileInfo>();
                    Rectangle rect = new Rectangle(0, 0, 256, 256);
                    // The config's increment is split evenly across the levels; for example, 30
                    // over levels 3 to 5 gives 10 per level.
                    var increment = imageConfig.increment / (maxLevel - minLevel + 1);

                    double minX, maxY, tileWidth;
                    int rowSteps, rowsDone;
                    double levelProgress;
                    for (int level = minLevel; level <= maxLevel; level++)
                    {
                        // Each level has its own tile width and grid origin. In the geographic
                        // case the width depends on the level alone; in the projected case it also
                        // depends on semimajor.
                        tileWidth = 0;
                        var xStart = 0.0;
                        var yStart = 0.0;
                        if (isLatLon)
                        {
                            tileWidth = GetGeographicTileWidth(level);
                            GetGeographicStartPositon(out xStart, out yStart);
                        }
                        else
                        {
                            tileWidth = GetProjectionTileWidth(level, semimajor);
                            GetProjectionStartPositon(out xStart, out yStart);
                        }
                        int minColNumber, maxColNumber, minRowNumber, maxRowNumber;
                        // GetExtentBound gives the row and column range that covers the image
                        // extent at this level; only the first and last levels then narrow that
                        // row range.
                        GetExtentBound(isLatLon, semimajor, level, gdalImage.Extent, out minColNumber, out maxColNumber, out minRowNumber, out maxRowNumber);
                        int firstRow = minRowNumber;
                        int lastRow = maxRowNumber;
                        // When minLevel equals maxLevel, both overrides apply, so the single level
                        // runs from minLevelRow to maxLevelRow.
                        if (level == minLevel)
                        {
                            firstRow = minLevelRow;
                        }
                        if (level == maxLevel)
                        {
                            lastRow = maxLevelRow;
                        }

                        rowSteps = lastRow - firstRow;
                        rowsDone = 0;
                        levelProgress = 0.0;
                        for (int row = firstRow; row <= lastRow; row++)
                        {
                            rowsDone = row - firstRow;
                            if (lastRow == 0 || maxColNumber == 0 || rowSteps == 0)
                            {
                                levelProgress = increment;
                            }
                            else
                            {
                                // Progress within a level is the share of rows done times the
                                // level's share of the budget. For example, with increment 30,
                                // rows 10 to 20 and row 15, the value is 5/10*30 = 15. The guard
                                // above stops a divide by zero when a level has one row (rowSteps
                                // 0); in that case the full share is used at once.
                                levelProgress = (rowsDone * 1.0 / rowSteps * 1.0) * increment;
                            }
                            if (levelProgress > 1)
                            {
                                Console.WriteLine($"{level},{levelProgress},increment");
                            }
                            // A cancellation ends this level's row loop. The level loop keeps
                            // going, but each later level stops at its first row, so no further
                            // tiles are rendered.
                            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                            {
                                break;
                            }
                            // Rows count downward from the origin, so row r spans yStart - r*w
                            // down to yStart - (r+1)*w. For example, with yStart 90 and width 45,
                            // row 1 covers 45 down to 0.
                            maxY = yStart - row * tileWidth;
                            double minY = yStart - (row + 1) * tileWidth;
                            var firstCol = minColNumber;
                            var lastCol = maxColNumber;

                            // Only the first row of the first level starts at minLevelCol, and
                            // only the last row of the last level stops at maxLevelCol; every
                            // other row spans the full column range.
                            if (level == minLevel)
                            {
                                if (row == minLevelRow)
                                {
                                    firstCol = minLevelCol;
                                }
                            }
                            if (level == maxLevel)
                            {
                                if (row == maxLevelRow)
                                {
                                    lastCol = maxLevelCol;
                                }
                            }
                            for (int col = firstCol; col <= lastCol; col++)
                            {
                                if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                                {
                                    break;
                                }
                                // Columns grow eastward from xStart; for example, with xStart -180
                                // and width 45, column 2 covers -90 to -45.
                                minX = xStart + col * tileWidth;
                                double maxX = xStart + (col + 1) * tileWidth;
                                Extent extent = new Extent(minX, minY, maxX, maxY);
                                TileInfo tileInfo = new TileInfo
                                {
                                    GUID = GetGUID(),
                                    zoom_level = level,
                                    row = row,
                                    column = col,
                                };
                                // Each tile is rendered as a 256 by 256 bitmap of its extent and
                                // encoded with the config's NoData code. The bitmap is disposed as
                                // soon as it has been encoded.
                                using (Bitmap originalBitmap = gdalImage.GetBitmap(extent, rect))
                                {
                                    tileInfo.imgByte = BitmapToBuffer(originalBitmap, imageConfig.NoData);
                                }
                                // A tile whose encoded buffer is null is left out and never
                                // written.
                                if (tileInfo.imgByte != null)
                                {
                                    tileInfos.Add(tileInfo);
                                }
                                // Tiles are written in batches of 1000, and the list is cleared
                                // after each write so no tile is written twice.
                                if (tileInfos.Count == 1000)
                                {
                                    WriteTiles(conn, tileInfos, cancellationTokenSource);
                                    tileInfos.Clear();
                                }
                            }
                        }
                    }

                    // The remaining partial batch is written only when no cancellation was
                    // requested. A cancellation therefore drops up to 999 rendered tiles, while
                    // batches written earlier stay in the file.
                    if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
                    {
                        if (tileInfos.Count > 0)
                        {
                            WriteTiles(conn, tileInfos, cancellationTokenSource);
                            tileInfos.Clear();
                        }
                    }
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Builds the package in a temporary file named solyPath plus ".tpd" and renames it to
        /// solyPath at the end, so the target name only appears once the run has finished without
        /// cancellation. Progress reports 0 and 1 for file creation and 2 and 3 around the
        /// metadata. It then passes on whatever WriteImagesTableByProcess reports, and finishes at
        /// 100.
        /// </summary>
        public override void ConvertToSoly(string solyPath, int minLevel, int maxLevel, ReportProgressHandler reportProgressHandler = null, CancellationTokenSource cancellationTokenSource = null, ILayerConversion conversion = null)
        {
            reportProgressHandler?.Invoke("创建文件", 0, 100);
            //创建文件
            string tmpSoly = $"{solyPath}.tpd";
            // Existing output is removed before the temporary file is created, so each run starts
            // from an empty file.
            DeleteSolyAndTmpFiles(solyPath);
            // The password is derived from the final path, and the same password is used to create
            // and to open the temporary file.
            string passWords = Lorvatra.Safety.SolyManagement.GetPassWords(solyPath);
            CreateSoly(tmpSoly, passWords);
            reportProgressHandler?.Invoke("创建文件", 1, 100);
            using (SQLiteConnection conn = OpenSoly(tmpSoly, passWords))
            {
                // A cancellation before the image opens skips both metadata and tiles, leaving an
                // empty temporary file that is deleted below.
                if (cancellationTokenSource?.IsCancellationRequested != true)
                {
                    // The image is reopened from Config.LayerPath rather than taken from Layer, so
                    // conversion works on its own handle, which is disposed when writing ends.
                    using (GdalImage gdalImage = GdalImageProvider.Open(Config.LayerPath) as GdalImage)
                    {
                        reportProgressHandler?.Invoke("写入元数据", 2, 100);
                        // Metadata is written before tiles, and the check below lets a
                        // cancellation during the metadata step skip all tile work.
                        WriteMetadataTable(gdalImage, conn, minLevel, maxLevel);
                        reportProgressHandler?.Invoke("写入元数据", 3, 100);
                        if (cancellationTokenSource?.IsCancellationRequested != true)
                        {
                            WriteImagesTableByProcess(conn, tmpSoly, passWords,gdalImage.Extent, reportProgressHandler, cancellationTokenSource);
                        }
                    }
                }

                // Closing here, before the move or delete below, ensures the database is no longer
                // open when the file is renamed or removed.
                conn.Close();
            }

            // The final 100 report is sent before the cancellation check, so it is also sent on a
            // cancelled run.
            reportProgressHandler?.Invoke("创建完毕", 100, 100);
            if (cancellationTokenSource?.IsCancellationRequested != true)
            {
                // File.Move throws when a file already exists at solyPath.
                File.Move(tmpSoly, solyPath);
            }
            else
            {
                File.Delete(tmpSoly);
            }
        }
        /// <summary>
        /// Parallel tile writer. AllocTasks splits the image's levels into groups of row and column
        /// spans, and each group is rendered by one worker into its own temporary database named
        /// solyPath_index. Finished temporary files are then merged into conn one at a time, and
        /// progress starts at 30 and shares the remaining 70 among the groups.
        /// </summary>
        private void WriteImagesTable(GdalImage gdalImage, string solyPath,string passWords, SQLiteConnection conn,int minLevel, int maxLevel, ReportProgressHandler reportProgressHandler = null, CancellationTokenSource cancellationTokenSource = null)
        {
            int progress = 30;
            var totalTasks = AllocTasks(gdalImage.Extent, minLevel, maxLevel);
            // For example, 7 groups give 10 each. With 8 groups the share is 8.75, which is
            // truncated to 8 when added below, so progress ends at 94 rather than 100.
            var increment = (double)(100 - progress) / totalTasks.Count;
            object lockObj = new object();
            // There is at most one worker per processor. Every worker opens its own image handle
            // and its own connection, so no GDAL image or SQLite connection is used by two
            // threads.
            Parallel.ForEach(totalTasks, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, (tasks) =>
            {
                if (cancellationTokenSource?.IsCancellationRequested != true)
                {
                    // The group's position in totalTasks becomes the suffix of its temporary file
                    // name.
                    var index = totalTasks.IndexOf(tasks);
                    var tmpSolyPath = $"{solyPath}_{index}";
                    CreateSoly(tmpSolyPath, passWords);
                    using (var tmpGdalImage = GdalImageProvider.Open(Config.LayerPath) as GdalImage)
                    {
                        using (SQLiteConnection tmpConn = OpenSoly(tmpSolyPath, passWords))
                        {
                            foreach (var task in tasks)
                            {
                                if (cancellationTokenSource?.IsCancellationRequested == true)
                                {
                                    break;
                                }
                                WriteTilesToTmpSoly(tmpGdalImage, tmpConn, task, cancellationTokenSource);
                            }
                            tmpConn.Close();
                        }
                        tmpGdalImage.Close();
                    }
                    if (cancellationTokenSource?.IsCancellationRequested != true)
                    {
                        // The lock lets only one worker at a time merge into the shared connection
                        // and update progress. The cancellation check is repeated inside because a
                        // cancellation may arrive while a worker waits for the lock.
                        lock (lockObj)
                        {
                            if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
                            {
                                reportProgressHandler?.Invoke("写入图形信息", progress, 100);
                                // Progress is reported at the old value before the merge and at
                                // the new value after it.
                                AppendTmpSolyData(conn, tmpSolyPath, passWords);

                                progress += (int)increment;
                                reportProgressHandler?.Invoke("写入图形信息", progress, 100);
                            }
                        }
                    }
                    // The temporary file is deleted whether or not the group was merged.
                    File.Delete(tmpSolyPath);

                }
            });
        }



        /// <summary>
        /// Renders one TaskArgs span at one level into a temporary connection. Rows run from
        /// RowStart to RowEnd; the first row starts at ColStart, the last row ends at ColEnd, and
        /// rows in between cover every column the image touches. Unlike WriteTilesToSoly, it uses
        /// the instance grid helpers and Config.NoData.
        /// </summary>
        private void WriteTilesToTmpSoly(GdalImage gdalImage, SQLiteConnection conn, TaskArgs taskArgs, CancellationTokenSource cancellationTokenSource)
        {
            double tileWidth = GetTileWidth(taskArgs.Level);
            //原点
            double originX = 0;
            double originY = 0;
            GetStartPosition(out originX, out originY);
            // Column bounds come from flooring the image edges against the grid. For example, with
            // origin x -180, width 45 and image MinX 10, (10 + 180) / 45 = 4.2 gives column 4.
            int minCol = (int)Math.Floor((gdalImage.Extent.MinX - originX) / tileWidth);
            int maxCol = (int)Math.Floor((gdalImage.Extent.MaxX - originX) / tileWidth);
            List<TileInfo> tileInfos = new List<TileInfo>();
            Rectangle rect = new Rectangle(0, 0, 256, 256);

            for (int j = taskArgs.RowStart; j <= taskArgs.RowEnd; j++)
            {
                if (cancellationTokenSource?.IsCancellationRequested == true)
                {
                    break;
                }
                // Rows grow downward from originY, the same layout that WriteTilesToSoly uses.
                double maxY = originY - j * tileWidth;
                double minY = originY - (j + 1) * tileWidth;
                var colStart = minCol;
                if (j == taskArgs.RowStart)
                {
                    colStart = taskArgs.ColStart;
                }
                var colEnd = maxCol;
                if (j == taskArgs.RowEnd)
                {
                    colEnd = taskArgs.ColEnd;
                }
                for (int i = colStart; i <= colEnd; i++)
                {
                    if (cancellationTokenSource?.IsCancellationRequested == true)
                    {
                        break;
                    }
                    double minX = originX + i * tileWidth;
                    double maxX = originX + (i + 1) * tileWidth;
                    Extent extent = new Extent(minX, minY, maxX, maxY);
                    TileInfo tileInfo = new TileInfo
                    {
                        GUID = GetGUID(),
                        zoom_level = taskArgs.Level,
                        row = j,
                        column = i,
                    };
                    using (Bitmap originalBitmap = gdalImage.GetBitmap(extent, rect))
                    {
                        tileInfo.imgByte = BitmapToBuffer(originalBitmap, Config.NoData);
                    }
                    if (tileInfo.imgByte != null)
                    {
                        tileInfos.Add(tileInfo);
                    }
                    // Each worker keeps its own list and writes it in batches of 500, so memory
                    // per worker stays bounded.
                    if (tileInfos.Count == 500)
                    {
                        WriteTiles(conn, tileInfos, cancellationTokenSource);
                        tileInfos.Clear();
                    }
                }
            }

            // On cancellation the last partial batch is skipped; the caller then deletes the
            // temporary file without merging it.
            if (tileInfos.Count > 0)
            {
                if (cancellationTokenSource?.IsCancellationRequested != true)
                {
                    WriteTiles(conn, tileInfos, cancellationTokenSource);
                    tileInfos.Clear();
                }
            }
        }

        /// <summary>
        /// Writes the metadata table as one key/value row per setting, all in a single command
        /// inside one transaction. Either every row is committed or, if the command throws, none
        /// are. Extent, grid origin and projection values come from the image and
        /// Config.Projection, and most descriptive keys are stored as empty strings.
        /// </summary>
        private void WriteMetadataTable(GdalImage gdalImage, SQLiteConnection conn,int minLevel,int maxLevel)
        {
            string name = Path.GetFileNameWithoutExtension(Config.LayerPath);
            string attribution = string.Empty;
            string url = string.Empty;
            string description = string.Empty;
            string version = "1.0";
            string service = string.Empty;
            string format = string.Empty;
            string tilesize = "256 * 256";
            string dpi = "96";
            string minscale = string.Empty;
            string maxscale = string.Empty;
            string lods = string.Empty;
            string wkt = string.Empty;
            string wkid = string.Empty;
            string units = string.Empty;
            string projectName = string.Empty;
            string projectType = string.Empty;
            double ta = 0;
            double tb = 0;
            double tf = 0;
            double falseeasting = 0;
            double falsenorthing = 0;
            double centralmeridian = 0;
            double latitudeoforigin = 0;
            string type = SolyType.Image.ToString();
            string shapetype = string.Empty;
            double originx = 0;
            double originy = 0;
            GetStartPosition(out originx, out originy);
            double xmin = gdalImage.Extent.MinX;
            double ymin = gdalImage.Extent.MinY;
            double zmin = 0;
            double xmax = gdalImage.Extent.MaxX;
            double ymax = gdalImage.Extent.MaxY;
            double zmax = 0;
            string editable = string.Empty;
            string isanalysis = string.Empty;
            string fields = string.Empty;
            string renderer = string.Empty;
            string rendererfield = "[]";

            // Config.Projection must already be set, which Open does; with a null projection the
            // next line throws.
            var projection = Config.Projection;
            var semimajor = projection.Semimajor;
            // Scales are stored as "1:" followed by the factor for the boundary level, computed
            // with the projection's semimajor axis.
            minscale = $"1:{GetScaleFactor(minLevel,semimajor)}";
            maxscale = $"1:{GetScaleFactor(maxLevel, semimajor)}";
            wkt = projection.Wkt;
            units = projection.Unit.ToString();
            projectName = projection.Projectname;
            projectType = projection.ProjectType;
            ta = projection.Semimajor;
            tb = projection.Semiminor;
            tf = projection.Flattening;
            falseeasting = projection.FalseEasting;
            falsenorthing = projection.FalseNorthing;
            centralmeridian = projection.CentralMeridian;
            latitudeoforigin = projection.LatitudeOfOrigin;

            // The lods value is computed by GetGroundResolutions over the level range for this
            // projection.
            lods = GetGroundResolutions(minLevel,maxLevel, projection);


            byte[] thumbnail = null;
            // The thumbnail is a 512 by 512 picture of the whole extent drawn over white. When
            // NoData is 0 or 255, pixels of exactly that grey become transparent and show as
            // white, while -1 and -2 draw the image unchanged.
            using (Bitmap bmp = new Bitmap(512, 512, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    using (var tempBmp = gdalImage.GetBitmap(gdalImage.Extent, new Rectangle(0, 0, 512, 512)))
                    {
                        if(Config.NoData>-1)
                        {
                            tempBmp.MakeTransparent(Color.FromArgb(Config.NoData, Config.NoData, Config.NoData));
                        }
                        g.DrawImage(tempBmp, new Point(0, 0));
                    }
                }
                // It is encoded with code -1, so no colour is removed from the finished thumbnail.
                thumbnail= BitmapToBuffer(bmp,-1);
            }
            string rightType = string.Empty;

            using (SQLiteTransaction transaction = conn.BeginTransaction())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("INSERT INTO metadata VALUES('attribution',@attribution);");
                    sb.Append("INSERT INTO metadata VALUES('url',@url);");
                    sb.Append("INSERT INTO metadata VALUES('description',@description);");
                    sb.Append("INSERT INTO metadata VALUES('version',@version);");
                    sb.Append("INSERT INTO metadata VALUES('service',@service);");
                    cmd.Parameters.AddWithValue("attribution", attribution);
                    cmd.Parameters.AddWithValue("url", url);
                    cmd.Parameters.AddWithValue("description", description);
                    cmd.Parameters.AddWithValue("version", version);
                    cmd.Parameters.AddWithValue("service", service);

                    sb.Append("INSERT INTO metadata VALUES('format',@format);");
                    sb.Append("INSERT INTO metadata VALUES('tilesize',@tilesize);");
                    sb.Append("INSERT INTO metadata VALUES('dpi',@dpi);");
                    sb.Append("INSERT INTO metadata VALUES('minlevel',@minlevel);");
                    sb.Append("INSERT INTO metadata VALUES('maxlevel',@maxlevel);");
                    sb.Append("INSERT INTO metadata VALUES('minscale',@minscale);");
                    sb.Append("INSERT INTO metadata VALUES('maxscale',@maxscale);");
                    sb.Append("INSERT INTO metadata VALUES('lods',@lods);");
                    // The format key is stored as the literal "png".
                    cmd.Parameters.AddWithValue("format", "png");
                    cmd.Parameters.AddWithValue("tilesize", tilesize);
                    cmd.Parameters.AddWithValue("dpi", dpi);
                    cmd.Parameters.AddWithValue("minlevel", minLevel);
                    cmd.Parameters.AddWithValue("maxlevel", maxLevel);
                    cmd.Parameters.AddWithValue("minscale", minscale);
                    cmd.Parameters.AddWithValue("maxscale", maxscale);
                    cmd.Parameters.AddWithValue("lods", lods);

                    sb.Append("INSERT INTO metadata VALUES('wkt',@wkt);");
                    sb.Append("INSERT INTO metadata VALUES('wkid',@wkid);");
                    sb.Append("INSERT INTO metadata VALUES('units',@units);");
                    sb.Append("INSERT INTO metadata VALUES('projectname',@projectname);");
                    sb.Append("INSERT INTO metadata VALUES('projecttype',@projecttype);");
                    cmd.Parameters.AddWithValue("wkt", wkt);
                    cmd.Parameters.AddWithValue("wkid", wkid);
                    cmd.Parameters.AddWithValue("units", units);
                    cmd.Parameters.AddWithValue("projectname", projectName);
                    cmd.Parameters.AddWithValue("projecttype", projectType);

                    sb.Append("INSERT INTO metadata VALUES('ta',@ta);");
                    sb.Append("INSERT INTO metadata VALUES('tb',@tb);");
                    sb.Append("INSERT INTO metadata VALUES('tf',@tf);");
                    sb.Append("INSERT INTO metadata VALUES('falseeasting',@falseeasting);");
                    sb.Append("INSERT INTO metadata VALUES('falsenorthing',@falsenorthing);");
                    sb.Append("INSERT INTO metadata VALUES('centralmeridian',@centralmeridian);");
                    sb.Append("INSERT INTO metadata VALUES('latitudeoforigin',@latitudeoforigin);");
                    cmd.Parameters.AddWithValue("ta", ta);
                    cmd.Parameters.AddWithValue("tb", tb);
                    cmd.Parameters.AddWithValue("tf", tf);
                    cmd.Parameters.AddWithValue("falseeasting", falseeasting);
                    cmd.Parameters.AddWithValue("falsenorthing", falsenorthing);
                    cmd.Parameters.AddWithValue("centralmeridian", centralmeridian);
                    cmd.Parameters.AddWithValue("latitudeoforigin", latitudeoforigin);

                    sb.Append("INSERT INTO metadata VALUES('name',@name);");
                    sb.Append("INSERT INTO metadata VALUES('type',@type);");
                    sb.Append("INSERT INTO metadata VALUES('shapetype',@shapetype);");
                    cmd.Parameters.AddWithValue("name", name);
                    cmd.Parameters.AddWithValue("type", type);
                    cmd.Parameters.AddWithValue("shapetype", shapetype);

                    sb.Append("INSERT INTO metadata VALUES('originx',@originx);");
                    sb.Append("INSERT INTO metadata VALUES('originy',@originy);");
                    sb.Append("INSERT INTO metadata VALUES('xmin',@xmin);");
                    sb.Append("INSERT INTO metadata VALUES('xmax',@xmax);");
                    sb.Append("INSERT INTO metadata VALUES('ymin',@ymin);");
                    sb.Append("INSERT INTO metadata VALUES('ymax',@ymax);");
                    sb.Append("INSERT INTO metadata VALUES('zmin',@zmin);");
                    sb.Append("INSERT INTO metadata VALUES('zmax',@zmax);");
                    cmd.Parameters.AddWithValue("originx", originx);
                    cmd.Parameters.AddWithValue("originy", originy);
                    cmd.Parameters.AddWithValue("xmin", xmin);
                    cmd.Parameters.AddWithValue("xmax", xmax);
                    cmd.Parameters.AddWithValue("ymin", ymin);
                    cmd.Parameters.AddWithValue("ymax", ymax);
                    cmd.Parameters.AddWithValue("zmin", zmin);
                    cmd.Parameters.AddWithValue("zmax", zmax);

                    sb.Append("INSERT INTO metadata VALUES('editable',@editable);");
                    sb.Append("INSERT INTO metadata VALUES('isanalysis',@isanalysis);");
                    sb.Append("INSERT INTO metadata VALUES('fields',@fields);");
                    sb.Append("INSERT INTO metadata VALUES('renderer',@renderer);");
                    sb.Append("INSERT INTO metadata VALUES('rendererfield',@rendererfield);");
                    sb.Append("INSERT INTO metadata VALUES('thumbnail',@thumbnail);");
                    cmd.Parameters.AddWithValue("editable", editable);
                    cmd.Parameters.AddWithValue("isanalysis", isanalysis);
                    cmd.Parameters.AddWithValue("fields", fields);
                    cmd.Parameters.AddWithValue("renderer", renderer);
                    cmd.Parameters.AddWithValue("rendererfield", rendererfield);
                    cmd.Parameters.AddWithValue("thumbnail", thumbnail);

                    sb.Append("INSERT INTO metadata VALUES('righttype',@righttype);");
                    cmd.Parameters.AddWithValue("righttype", rightType);

                    // All statements are joined into one command text and run by a single
                    // ExecuteNonQuery call that binds the shared named parameters.
                    cmd.CommandText = sb.ToString();
                    cmd.ExecuteNonQuery();
                }
                // The commit runs only after the command succeeds. If the command throws, the
                // commit is skipped and disposing the transaction rolls it back.
                transaction.Commit();
            }



        }

    }
}
