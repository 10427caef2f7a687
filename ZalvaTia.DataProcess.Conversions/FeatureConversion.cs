/*
 * Converts a loaded feature layer into a SQLite package file that is opened with a password
 * derived from its path. The package holds a metadata table, geometry rows, attribute rows, photo
 * rows and, for non-editable configs, rendered 256-pixel map tiles. ConvertToSoly runs these
 * stages in a fixed order on one connection to a temporary file, and renames that file to the
 * final path only when no cancellation was requested. WriteMetadataTable also rebuilds the layer's
 * label layer, which the tile stage later draws with. Tiles come either from per-task-list workers
 * that each write a scratch file and merge it under a lock, or from the static WriteTilesToSoly,
 * which reopens the layer and a saved config and renders one contiguous span of tiles.
 * ShapeDrawingOptionsToDictionary and the renderer helpers turn DotSpatial symbology into
 * JSON-ready symbol dictionaries that are stored in metadata.
 */
using DotSpatial.Controls;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Symbology;
using Lorvatra;
using Lorvatra.Safety;
using Lorvatra.Soly;
using Lorvatra.Soly.DotSpatialHelper;
using ZalvaTia.DataProcess.Configs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZalvaTia.DataProcess.Conversions
{
    public abstract class FeatureConversion : LayerConversion, IFeatureConversion
    {
        /// <summary>
        /// Backing field for Layer. ConvertToSoly reads its DataSet and Extent in every stage, so
        /// the layer must be assigned before a conversion starts.
        /// </summary>
        private IMapFeatureLayer _layer;

        /// <summary>
        /// Cache for the 62-symbol table. RandomString builds it on first read and returns the same
        /// string afterwards.
        /// </summary>
        private string _randomString;

        /// <summary>
        /// The setter raises PropertyChanged with "Layer" on every assignment. It does not compare
        /// with the old value, so assigning the same layer again still raises the event.
        /// </summary>
        public IMapFeatureLayer Layer
        {
            get
            {
                return this._layer;
            }
            set
            {
                this._layer = value;
                this.OnPropertyChanged("Layer");
            }
        }

        /// <summary>
        /// Typed view over the base Config that hides the base property. The as-cast yields null
        /// when the base config is not an IFeatureConfig. Every stage here then fails on its first
        /// read of IsEditable, IsByte, Symbology or FieldConfigs, so a feature config has to be
        /// assigned.
        /// </summary>
        public new IFeatureConfig Config
        {
            get
            {
                return base.Config as IFeatureConfig;
            }
            set
            {
                base.Config = value;
            }
        }

        /// <summary>
        /// Shared serializer with MaxJsonLength raised to int.MaxValue. JavaScriptSerializer throws
        /// when a JSON string exceeds its limit, and the geometry JSON of large features can be
        /// long. WriteGeometryTable uses it to parse geometry, and WriteMetadataTable uses it for
        /// the renderer, label and text-symbol JSON.
        /// </summary>
        public JavaScriptSerializer javaScriptSerializer
        {
            get;
            set;
        } = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Tags every feature conversion with FileType.Feature in the base class, so it can be told
        /// apart from other LayerConversion kinds.
        /// </summary>
        public FeatureConversion()
        {
            base.FileType = ZalvaTia.DataProcess.Conversions.FileType.Feature;
        }

        /// <summary>
        /// The package is built at "&lt;solyPath&gt;.tpd" and renamed only at the end, so a
        /// cancelled run leaves nothing under solyPath. Stages run in a fixed order: metadata,
        /// geometry, attributes, photos, then tiles for non-editable configs. Each stage starts
        /// only if cancellation has not been requested, and progress is reported as 0, 1, 2, 3, 4
        /// and finally 100. Photos must follow attributes, because WritePictureTable updates dtPic
        /// on attribute rows matched by dtTime. When conversion is given, its config is the one
        /// WriteMetadataTable loads label settings into.
        /// </summary>
        public override void ConvertToSoly(string solyPath, int minLevel, int maxLevel, ReportProgressHandler reportProgressHandler = null, CancellationTokenSource cancellationTokenSource = null, ILayerConversion conversion = null)
        {
            if (reportProgressHandler != null)
            {
                reportProgressHandler("创建文件", 0, 100);
            }
            string tmpSolyPath = string.Format("{0}.tpd", solyPath);
            this.DeleteSolyAndTmpFiles(solyPath);
            // The password is taken for the final path, not the temporary one. The same password
            // therefore opens the file both before and after the rename below.
            string passWords = SolyManagement.GetPassWords(solyPath);
            // The temporary package is created with this conversion's config. The INSERTs that
            // follow into metadata, geometry and picture need those tables to exist in the new
            // file.
            LayerConversion.CreateSoly(tmpSolyPath, passWords, this.Config);
            using (SQLiteConnection sQLiteConnection = LayerConversion.OpenSoly(tmpSolyPath, passWords))
            {
                if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
                {
                    // Metadata is written first. Besides the metadata rows, this call gives Layer
                    // a freshly built label layer, which the tile stage further down draws with.
                    this.WriteMetadataTable(this.Layer, sQLiteConnection, minLevel, maxLevel, conversion);
                    if (reportProgressHandler != null)
                    {
                        reportProgressHandler("写入元数据", 1, 100);
                    }
                    if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
                    {
                        this.WriteGeometryTable(this.Layer.DataSet, sQLiteConnection, cancellationTokenSource);
                        if (reportProgressHandler != null)
                        {
                            reportProgressHandler("写入几何数据", 2, 100);
                        }
                        if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
                        {
                            this.WriteAttributeTable(this.Layer.DataSet, sQLiteConnection, cancellationTokenSource);
                            if (reportProgressHandler != null)
                            {
                                reportProgressHandler("写入属性信息", 3, 100);
                            }
                            if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
                            {
                                this.WritePictureTable(this.Layer.DataSet, sQLiteConnection, cancellationTokenSource);
                                if (reportProgressHandler != null)
                                {
                                    reportProgressHandler("写入照片信息", 4, 100);
                                }
                                // Tiles are rendered only for non-editable configs. Editable
                                // packages get geometry, attributes and photos but no tile rows
                                // from this method, and their metadata type is one of the Panorama
                                // values.
                                if (!this.Config.IsEditable && (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested))
                                {
                                    this.WriteImagesTableByProcess(sQLiteConnection, tmpSolyPath, passWords, this.Layer.Extent, reportProgressHandler, cancellationTokenSource);
                                }
                            }
                        }
                    }
                }
                // The connection is closed even after a cancellation, so the temporary file is
                // released before it is deleted or moved below.
                sQLiteConnection.Close();
            }
            if (reportProgressHandler != null)
            {
                reportProgressHandler("创建完毕", 100, 100);
            }
            // With no token source, publish is true. The 100% report above is sent even when the
            // run was cancelled. In that case the temporary file is deleted and solyPath is left
            // as DeleteSolyAndTmpFiles left it.
            bool publish = (cancellationTokenSource != null ? !cancellationTokenSource.IsCancellationRequested : true);
            if (!publish)
            {
                File.Delete(tmpSolyPath);
                return;
            }
            // File.Move throws an IOException if a file already exists at solyPath at this moment.
            File.Move(tmpSolyPath, solyPath);
        }

        /// <summary>
        /// Renders the tiles for every task list returned by AllocTasks and merges them into conn.
        /// Progress starts at 30 and each finished list adds (int)(70 / listCount); with 3 lists
        /// the step is 23.33, truncated to 23, so the counter ends at 99. Each list draws into its
        /// own scratch file from its own newly opened feature set and layer. Workers therefore
        /// share no layer object or connection while drawing, and only the merge into conn touches
        /// shared state. fs is read only for its extent.
        /// </summary>
        private void WriteImagesTableByThread(IFeatureSet fs, SQLiteConnection conn, string solyPath, string passWords, int minLevel, int maxLevel, ReportProgressHandler reportProgressHandler = null, CancellationTokenSource cancellationTokenSource = null)
        {
            int progress = 30;
            List<List<TaskArgs>> taskArgsLists = this.AllocTasks(fs.Extent, minLevel, maxLevel);
            double progressStep = (double)(100 - progress) / taskArgsLists.Count;
            object mergeLock = new object();
            Action<List<TaskArgs>> renderTasks = (List<TaskArgs> tasks) => {

                if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
                {
                    // List<T> does not override Equals, so IndexOf matches by reference. Each task
                    // list gets its own position, and that position becomes the suffix of its
                    // scratch file, for example "<solyPath>_3".
                    int listIndex = taskArgsLists.IndexOf(tasks);
                    string tmpSolyPath = string.Format("{0}_{1}", solyPath, listIndex);
                    LayerConversion.CreateSoly(tmpSolyPath, passWords, null);
                    // The feature set is reopened from Config.LayerPath for each list instead of
                    // reusing Layer. The using block disposes it after the scratch connection is
                    // closed.
                    using (IFeatureSet file = DataManager.DefaultDataManager.OpenFile(this.Config.LayerPath, false) as IFeatureSet)
                    {
                        using (SQLiteConnection sQLiteConnection = LayerConversion.OpenSoly(tmpSolyPath, passWords))
                        {
                            IMapFeatureLayer layer = null;
                            // Same feature-type dispatch as in WriteTilesToSoly: MultiPoint and
                            // Point both become a MapPointLayer, Line a MapLineLayer and Polygon a
                            // MapPolygonLayer.
                            FeatureType? featureType = file.FeatureType;
                            if (featureType.HasValue)
                            {
                                switch (featureType.GetValueOrDefault())
                                {
                                    case FeatureType.MultiPoint:
                                    case FeatureType.Point:
                                        {
                                            layer = new MapPointLayer(file);
                                            break;
                                        }
                                    case FeatureType.Line:
                                        {
                                            layer = new MapLineLayer(file);
                                            break;
                                        }
                                    case FeatureType.Polygon:
                                        {
                                            layer = new MapPolygonLayer(file);
                                            break;
                                        }
                                }
                            }
                            // The scratch layer takes the configured symbology and, when a label
                            // layer is configured, a fresh label layer copied from it. Collision
                            // prevention is switched on and labels are created before any tile is
                            // drawn, so each worker's layer draws the same way as the configured
                            // one.
                            layer.Symbology.CopyProperties(this.Config.Symbology);
                            if (this.Config.MapLabelLayer != null)
                            {
                                layer.ShowLabels = true;
                                layer.LabelLayer = new MapLabelLayer(layer.DataSet);
                                layer.LabelLayer.CopyProperties(this.Config.MapLabelLayer);
                                layer.LabelLayer.Symbolizer.PreventCollisions = true;
                                layer.LabelLayer.CreateLabels();
                            }
                            // A cancellation between tasks stops this list early. The partly
                            // filled scratch file is still merged into conn and deleted in the
                            // locked block below.
                            foreach (TaskArgs task in tasks)
                            {
                                if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                                {
                                    break;
                                }
                                this.WriteTilesToDatabase(layer, sQLiteConnection, task, cancellationTokenSource);
                            }
                            // The layer is disposed and the scratch connection closed before
                            // merging. AppendTmpSolyData then reads a file that no other
                            // connection is writing.
                            layer.Dispose();
                            sQLiteConnection.Close();
                        }
                    }
                    // Merging into the shared connection and updating progress are serialised.
                    // Concurrent workers would otherwise write to conn at the same time and race
                    // on the progress counter.
                    lock (mergeLock)
                    {
                        if (reportProgressHandler != null)
                        {
                            reportProgressHandler("写入图形信息", progress, 100);
                        }
                        this.AppendTmpSolyData(conn, tmpSolyPath, passWords);
                        File.Delete(tmpSolyPath);
                        // The step is truncated on each addition, so the reported progress stays
                        // below 100 when 70 is not an exact multiple of the list count.
                        progress = progress + (int)progressStep;
                        if (reportProgressHandler != null)
                        {
                            reportProgressHandler("写入图形信息", progress, 100);
                        }
                    }
                }
            };
            // Fast mode runs the lists in parallel, with at most one worker per processor.
            // Parallel.ForEach returns only when every list has finished, and it rethrows any
            // worker failure as an AggregateException. Without fast mode the lists run one after
            // another on the calling thread.
            if (this.Config.UseFastMode)
            {
                Parallel.ForEach(taskArgsLists, new ParallelOptions()
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                }, (List<TaskArgs> tasks) => renderTasks(tasks));
                return;
            }

            foreach (List<TaskArgs> tasks in taskArgsLists)
            {
                renderTasks(tasks);
            }
        }

        /// <summary>
        /// Renders one contiguous span of tiles into an existing package at solyPath. The span
        /// starts at (minLevel, minLevelRow, minLevelCol) and ends at (maxLevel, maxLevelRow,
        /// maxLevelCol), walking levels, then rows top to bottom, then columns left to right.
        /// Levels and rows between the two ends use the full bounds that GetExtentBound gives for
        /// the layer extent. isLatLon chooses geographic or projected tile widths and origins, and
        /// semimajor feeds the projected width. The method is static and rebuilds the layer and its
        /// symbology from layerPath and configPath. It returns without writing when the file is not
        /// a point, line or polygon feature set.
        /// </summary>
        public static void WriteTilesToSoly(string layerPath, string configPath, string solyPath, string passWords, int minLevel, int minLevelCol, int minLevelRow, int maxLevel, int maxLevelCol, int maxLevelRow, bool isLatLon, double semimajor, CancellationTokenSource cancellationTokenSource = null)
        {
            IMapFeatureLayer mapFeatureLayer = null;
            using (IFeatureSet file = DataManager.DefaultDataManager.OpenFile(layerPath, false) as IFeatureSet)
            {
                if (file != null)
                {
                    FeatureConfig featureConfig = null;
                    FeatureType? featureType = file.FeatureType;
                    if (featureType.HasValue)
                    {
                        switch (featureType.GetValueOrDefault())
                        {
                            case FeatureType.MultiPoint:
                            case FeatureType.Point:
                                {
                                    mapFeatureLayer = new MapPointLayer(file);
                                    featureConfig = new PointConfig();
                                    break;
                                }
                            case FeatureType.Line:
                                {
                                    mapFeatureLayer = new MapLineLayer(file);
                                    featureConfig = new LineConfig();
                                    break;
                                }
                            case FeatureType.Polygon:
                                {
                                    mapFeatureLayer = new MapPolygonLayer(file);
                                    featureConfig = new PolygonConfig();
                                    break;
                                }
                        }
                    }
                    // Reached when the feature type is missing or not one of the three handled
                    // types, including a file that did not open as an IFeatureSet.
                    if (mapFeatureLayer == null)
                    {
                        return;
                    }
                    // A label layer must exist before loading, because the config's MapLabelLayer
                    // is pointed at it and Open fills that object.
                    if (mapFeatureLayer.LabelLayer == null)
                    {
                        mapFeatureLayer.LabelLayer = new MapLabelLayer();
                    }
                    // The config's MapLabelLayer and Symbology refer to the layer's own objects,
                    // so Open(configPath) loads the saved settings into them. CopyProperties then
                    // applies the loaded symbology back onto the layer.
                    featureConfig.MapLabelLayer = mapFeatureLayer.LabelLayer;
                    featureConfig.Symbology = mapFeatureLayer.Symbology;
                    featureConfig.Open(configPath);
                    mapFeatureLayer.Symbology.CopyProperties(featureConfig.Symbology);
                    mapFeatureLayer.ShowLabels = true;
                    // A new MapLabelLayer bound to the layer's data set replaces the one used for
                    // loading, and copies its settings from it. Labels are then created for the
                    // current features with collision prevention on.
                    MapLabelLayer mapLabelLayer = new MapLabelLayer(mapFeatureLayer.DataSet);
                    mapFeatureLayer.LabelLayer = mapLabelLayer;
                    mapFeatureLayer.LabelLayer.CopyProperties(featureConfig.MapLabelLayer);
                    mapFeatureLayer.LabelLayer.Symbolizer.PreventCollisions = true;
                    mapFeatureLayer.LabelLayer.CreateLabels();
                    // Labels are drawn only when the first label category has a non-empty
                    // expression. Without one, tiles are rendered at 256 pixels with no margin.
                    // With labels, a 3×3 canvas is used, as set up below.
                    bool drawLabels = (mapLabelLayer.Symbology.Categories.Count <= 0 ? false : !string.IsNullOrEmpty(mapLabelLayer.Symbology.Categories[0].Expression));
                    if (drawLabels)
                    {
                        mapLabelLayer.FillFastLabelDrawnStates();
                    }
                    // Base font size, captured once. The level loop adds a level-dependent amount
                    // to it before each level.
                    float fontSize = mapFeatureLayer.LabelLayer.Symbolizer.FontSize;
                    double resolution = (mapFeatureLayer.Extent.MaxX - mapFeatureLayer.Extent.MinX) / 1024;
                    DotSpatial.Data.Extent extent = new DotSpatial.Data.Extent(mapFeatureLayer.Extent.MinX, mapFeatureLayer.Extent.MinY, mapFeatureLayer.Extent.MaxX, mapFeatureLayer.Extent.MaxY);
                    using (SQLiteConnection sQLiteConnection = LayerConversion.OpenSoly(solyPath, passWords))
                    {
                        List<TileInfo> tileInfos = new List<TileInfo>();
                        // The default canvas is a single 256-pixel tile. With labels it grows to
                        // 768×768, three tiles by three, so label text from neighbouring tiles can
                        // be drawn around the centre tile.
                        Rectangle rectangle = new Rectangle(0, 0, 256, 256);
                        int width = 256;
                        int height = 256;
                        if (drawLabels)
                        {
                            rectangle = new Rectangle(0, 0, width * 3, height * 3);
                        }
                        // featureConfig.increment is split into one equal share per level in the
                        // span; levels 10 to 14, for example, give five shares.
                        double increment = featureConfig.increment / (maxLevel - minLevel + 1);
                        for (int i = minLevel; i <= maxLevel; i++)
                        {
                            if (drawLabels)
                            {
                                // i / 10 is integer division. The font grows by 0 below level 10,
                                // by 1 at levels 10–19 and by 2 at levels 20–29; a base size of 12
                                // is drawn at 13 on level 15.
                                mapFeatureLayer.LabelLayer.Symbolizer.FontSize = (float)(fontSize + i / 10);
                            }
                            double tileWidth = 0;
                            double originX = 0;
                            double originY = 0;
                            // Projected data uses a tile width derived from the level and
                            // semimajor; lat/lon data uses the geographic width for the level. The
                            // matching origin is read either way.
                            if (!isLatLon)
                            {
                                tileWidth = LayerConversion.GetProjectionTileWidth(i, semimajor);
                                LayerConversion.GetProjectionStartPositon(out originX, out originY);
                            }
                            else
                            {
                                tileWidth = LayerConversion.GetGeographicTileWidth(i);
                                LayerConversion.GetGeographicStartPositon(out originX, out originY);
                            }
                            // Full column and row range that covers the layer extent at level i.
                            // This method narrows it only at the two ends of the span.
                            LayerConversion.GetExtentBound(isLatLon, semimajor, i, extent, out int minCol, out int maxCol, out int minRow, out int maxRow);
                            int rowStart = minRow;
                            int rowEnd = maxRow;
                            // Only the first level starts at minLevelRow and only the last level
                            // stops at maxLevelRow; every level between uses all of its rows. When
                            // minLevel equals maxLevel, both limits apply to the same level.
                            if (i == minLevel)
                            {
                                rowStart = minLevelRow;
                            }
                            if (i == maxLevel)
                            {
                                rowEnd = maxLevelRow;
                            }
                            // For rows 10..20 at row j = 15, the fraction is 5 / 10 = 0.5, giving
                            // levelProgress = 0.5 * increment. A single-row range, or a row or
                            // column bound of 0, uses the full increment instead, which avoids
                            // dividing by zero.
                            int rowNumber = rowEnd - rowStart;
                            int rowsDone = 0;
                            double levelProgress = 0;
                            for (int j = rowStart; j <= rowEnd; j++)
                            {
                                rowsDone = j - rowStart;
                                if (rowEnd == 0 || maxCol == 0 || rowNumber == 0)
                                {
                                    levelProgress = increment;
                                }
                                else
                                {
                                    levelProgress = (rowsDone * 1.0 / rowNumber) * 1.0 * increment;
                                }
                                // Writes the level and the computed share to the console when the
                                // share exceeds 1.0. Nothing else happens in that case.
                                if (levelProgress > 1.0)
                                {
                                    Console.WriteLine(string.Format("{0},{1},increment", i, levelProgress));
                                }
                                // The cancellation check sits at the top of each row, and the
                                // level loop has none. After a cancel, each remaining level's row
                                // loop stops at its first row without drawing.
                                if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                                {
                                    break;
                                }
                                // Rows count downward from originY: row j covers originY − (j+1)·w
                                // up to originY − j·w. With originY 90 and width 10, row 2 spans
                                // 60 to 70.
                                double maxY = originY - j * tileWidth;
                                double minY = originY - (j + 1) * tileWidth;
                                int colStart = minCol;
                                int colEnd = maxCol;
                                // The column start is narrowed only on the very first row of the
                                // span, and the column end only on its very last row. Every other
                                // row, including the rest of the first and last levels, runs over
                                // the full column range.
                                if (i == minLevel && j == minLevelRow)
                                {
                                    colStart = minLevelCol;
                                }
                                if (i == maxLevel && j == maxLevelRow)
                                {
                                    colEnd = maxLevelCol;
                                }
                                for (int k = colStart; k <= colEnd; k++)
                                {
                                    if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                                    {
                                        break;
                                    }
                                    // Columns count rightward from originX. With originX −180 and
                                    // width 10, column 3 spans −150 to −140.
                                    double minX = originX + (k * tileWidth);
                                    double maxX = originX + ((k + 1) * tileWidth);
                                    DotSpatial.Data.Extent envelopeRegion = new DotSpatial.Data.Extent(minX, minY, maxX, maxY);
                                    // The drawn region grows by one tile width on every side,
                                    // giving a 3×3-tile area. That matches the 768-pixel canvas at
                                    // the same scale as a single 256-pixel tile.
                                    if (drawLabels)
                                    {
                                        double margin = maxX - minX;
                                        envelopeRegion = new DotSpatial.Data.Extent(minX - margin, minY - margin, maxX + margin, maxY + margin);
                                    }
                                    TileInfo tileInfo = new TileInfo()
                                    {
                                        GUID = LayerConversion.GetGUID(),
                                        zoom_level = i,
                                        row = j,
                                        column = k
                                    };
                                    using (Bitmap bitmap = new Bitmap(rectangle.Width, rectangle.Height, PixelFormat.Format32bppArgb))
                                    {
                                        using (Graphics graphic = Graphics.FromImage(bitmap))
                                        {
                                            MapArgs mapArg = new MapArgs(rectangle, envelopeRegion, graphic);
                                            // RenderingOrigin is set to the pixel corner of the
                                            // whole layer extent within this tile. GDI+ hatch and
                                            // texture brushes then start from the same map
                                            // position in every tile, so fill patterns meet at
                                            // tile edges.
                                            Rectangle layerRectangle = mapArg.ProjToPixel(mapFeatureLayer.Extent);
                                            graphic.RenderingOrigin = new Point(layerRectangle.X, layerRectangle.Y);
                                            List<DotSpatial.Data.Extent> extents = new List<DotSpatial.Data.Extent>()
                                            {
                                                envelopeRegion
                                            };
                                            mapFeatureLayer.DrawRegions(mapArg, extents, null);

                                            // Label drawing needs labels enabled and the label
                                            // layer visible at this region and canvas size.
                                            // Existing labels are cleared on each tile before the
                                            // label layer draws.
                                            if (drawLabels && mapLabelLayer.VisibleAtExtent(envelopeRegion, rectangle))
                                            {
                                                (mapFeatureLayer.LabelLayer as MapLabelLayer)?.ClearAllExistingLabels();
                                                mapFeatureLayer.LabelLayer.DrawRegions(mapArg, extents, null);
                                            }
                                        }
                                        if (drawLabels)
                                        {
                                            // With labels, only the centre 256×256 of the 3×3
                                            // canvas, at offset (256, 256), is stored. Label text
                                            // placed from features in the eight surrounding tiles
                                            // can therefore still reach into this tile.
                                            using (Bitmap middleTile = bitmap.Clone(new Rectangle(256, 256, width, height), bitmap.PixelFormat))
                                            {
                                                tileInfo.imgByte = LayerConversion.BitmapToBuffer(middleTile, -1, true);
                                            }
                                        }
                                        else
                                        {
                                            tileInfo.imgByte = LayerConversion.BitmapToBuffer(bitmap, -1, true);
                                        }
                                    }
                                    // A null buffer from BitmapToBuffer leaves the tile out of the
                                    // batch, so no row is written for it.
                                    if (tileInfo.imgByte == null)
                                    {
                                        continue;
                                    }

                                    tileInfos.Add(tileInfo);
                                    // Tiles are written in batches of 1000, and the list is
                                    // cleared for reuse after each batch.
                                    if (tileInfos.Count == 1000)
                                    {
                                        LayerConversion.WriteTiles(sQLiteConnection, tileInfos, cancellationTokenSource);
                                        tileInfos.Clear();
                                    }
                                }
                            }
                        }
                        // The final partial batch is flushed only when not cancelled. Batches
                        // written earlier stay in the package.
                        if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
                        {
                            if (tileInfos.Count > 0)
                            {
                                LayerConversion.WriteTiles(sQLiteConnection, tileInfos, cancellationTokenSource);
                                tileInfos.Clear();
                            }
                        }
                        sQLiteConnection.Close();
                    }
                    // Only the layer is disposed here; the feature set is disposed when the
                    // enclosing using block ends.
                    mapFeatureLayer?.Dispose();
                }
            }
        }

        /// <summary>
        /// Renders the tiles of one task at a single level into conn, which is the worker's scratch
        /// connection. Rows run from RowStart to RowEnd. The first row starts at ColStart and the
        /// last ends at ColEnd; rows between cover the full column range of the layer extent. Tile
        /// width and origin come from the instance's GetTileWidth and GetStartPosition. Tiles are
        /// always 256 pixels with no label margin, and they are written in batches of 1000.
        /// </summary>
        private void WriteTilesToDatabase(IMapFeatureLayer layer, SQLiteConnection conn, TaskArgs taskArgs, CancellationTokenSource cancellationTokenSource = null)
        {
            double tileWidth = this.GetTileWidth(taskArgs.Level);
            double originX = 0;
            double originY = 0;
            this.GetStartPosition(out originX, out originY);
            // Column range comes from the layer extent by floor division. With MinX 105, MaxX 118,
            // origin −180 and width 10, the quotients are 28.5 and 29.8, giving columns 28 to 29.
            // Floor rounds negative quotients down, so −0.5 gives −1.
            int minCol = (int)Math.Floor((layer.Extent.MinX - originX) / tileWidth);
            int maxCol = (int)Math.Floor((layer.Extent.MaxX - originX) / tileWidth);
            List<TileInfo> tileInfos = new List<TileInfo>();
            Rectangle rectangle = new Rectangle(0, 0, 256, 256);
            for (int i = taskArgs.RowStart; i <= taskArgs.RowEnd; i++)
            {
                if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                {
                    break;
                }
                double maxY = originY - i * tileWidth;
                double minY = originY - (i + 1) * tileWidth;
                int colStart = minCol;
                // Only the task's first row is narrowed to ColStart, and only its last row to
                // ColEnd. When RowStart equals RowEnd, both apply to the same row.
                if (i == taskArgs.RowStart)
                {
                    colStart = taskArgs.ColStart;
                }
                int colEnd = maxCol;
                if (i == taskArgs.RowEnd)
                {
                    colEnd = taskArgs.ColEnd;
                }
                for (int j = colStart; j <= colEnd; j++)
                {
                    if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }
                    double minX = originX + (j * tileWidth);
                    double maxX = originX + ((j + 1) * tileWidth);
                    DotSpatial.Data.Extent extent = new DotSpatial.Data.Extent(minX, minY, maxX, maxY);
                    TileInfo tileInfo = new TileInfo()
                    {
                        GUID = LayerConversion.GetGUID(),
                        zoom_level = taskArgs.Level,
                        row = i,
                        column = j
                    };
                    using (Bitmap bitmap = new Bitmap(rectangle.Width, rectangle.Height, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics graphic = Graphics.FromImage(bitmap))
                        {
                            MapArgs mapArg = new MapArgs(rectangle, extent, graphic);
                            Rectangle layerRectangle = mapArg.ProjToPixel(layer.Extent);
                            // Same brush-origin alignment as in WriteTilesToSoly, so fill patterns
                            // continue across neighbouring tiles.
                            graphic.RenderingOrigin = new Point(layerRectangle.X, layerRectangle.Y);
                            List<DotSpatial.Data.Extent> extents = new List<DotSpatial.Data.Extent>()
                            {
                                extent
                            };
                            layer.DrawRegions(mapArg, extents, null);
                            IMapLabelLayer labelLayer = layer.LabelLayer;
                            // Labels are drawn only when ShowLabels is set, a label layer exists
                            // and it is visible at this tile's extent. The scratch layer built in
                            // WriteImagesTableByThread has ShowLabels set only when a label layer
                            // was configured.
                            if (layer.ShowLabels && labelLayer != null && labelLayer.VisibleAtExtent(extent, rectangle))
                            {
                                (layer.LabelLayer as MapLabelLayer)?.ClearAllExistingLabels();
                                layer.LabelLayer.DrawRegions(mapArg, extents, null);
                            }
                        }
                        tileInfo.imgByte = LayerConversion.BitmapToBuffer(bitmap, -1, false);
                    }
                    if (tileInfo.imgByte == null)
                    {
                        continue;
                    }

                    tileInfos.Add(tileInfo);
                    if (tileInfos.Count == 1000)
                    {
                        LayerConversion.WriteTiles(conn, tileInfos, cancellationTokenSource);
                        tileInfos.Clear();
                    }
                }
            }
            // Same flush rule as in WriteTilesToSoly: the remainder is written only when not
            // cancelled.
            if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
            {
                if (tileInfos.Count > 0)
                {
                    LayerConversion.WriteTiles(conn, tileInfos, cancellationTokenSource);
                    tileInfos.Clear();
                }
            }
        }

        /// <summary>
        /// Symbol table of 62 characters: digits 0–9, then a–z from codes 97–122, then A–Z from
        /// codes 65–90. Index 0 is '0', 10 is 'a', 36 is 'A' and 61 is 'Z'. GetDestString uses it
        /// as the digits of base 62.
        /// </summary>
        protected string RandomString
        {
            get
            {
                if (this._randomString == null)
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Append("0123456789");
                    for (int i = 97; i <= 122; i++)
                    {
                        stringBuilder.Append((char)i);
                    }
                    for (int j = 65; j <= 90; j++)
                    {
                        stringBuilder.Append((char)j);
                    }
                    this._randomString = stringBuilder.ToString();
                }
                return this._randomString;
            }
        }

        /// <summary>
        /// Writes value in base baseValue using RandomString as the digits, most significant digit
        /// first. The last digit is taken from the remainder, and the quotient is prepended either
        /// as one symbol or recursively when it is baseValue or more. In base 62, 5 gives "5", 63
        /// gives "11", and 3844 (62²) gives "100" through the recursive branch. Zero gives "0". A
        /// negative value yields a negative index and throws, and baseValue above 62 can index past
        /// the table.
        /// </summary>
        private string GetDestString(int value, int baseValue)
        {
            StringBuilder stringBuilder = new StringBuilder();
            int remainder = value % baseValue;
            stringBuilder.Append(this.RandomString[remainder]);
            int quotient = value / baseValue;
            if (quotient > 0)
            {
                if (quotient < baseValue)
                {
                    stringBuilder.Insert(0, this.RandomString[quotient]);
                }
                else
                {
                    stringBuilder.Insert(0, this.GetDestString(quotient, baseValue));
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Builds a generated dtTime value: "D", four random symbols, a five-character base-62
        /// counter, "_", the local time as yyyyMMddHHmmss, then "_001" for points or "_0001"
        /// otherwise. Point values are 29 characters long and others 30. secondIndex is advanced on
        /// each call, so values generated in one attribute write carry different counters.
        /// </summary>
        private string GetDtTimeString(ref int secondIndex, bool isPoint)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("D");
            // A new Random is created on every call, and the four symbols are drawn from all 62
            // entries of RandomString.
            Random random = new Random();
            for (int i = 0; i < 4; i++)
            {
                int symbolIndex = random.Next(0, this.RandomString.Length);
                stringBuilder.Append(this.RandomString[symbolIndex]);
            }
            string destString = this.GetDestString(secondIndex, this.RandomString.Length);
            // PadLeft only pads and never truncates. Counter 0 becomes "00000", 61 becomes "0000Z"
            // and 62 becomes "00010". Values from 62⁵ upward produce more than five characters.
            string paddedIndex = destString.PadLeft(5, '0');
            stringBuilder.Append(paddedIndex);
            secondIndex++;
            DateTime now = DateTime.Now;
            stringBuilder.Append(string.Format("_{0}", now.ToString("yyyyMMddHHmmss")));
            if (isPoint)
            {
                stringBuilder.Append(string.Format("_{0}", "001"));
            }
            else
            {
                stringBuilder.Append(string.Format("_{0}", "0001"));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Builds the attribute schema from the feature set's columns, leaving out numbered dtPic
        /// columns, then inserts one row per feature inside a transaction. There are two schema
        /// paths: an FTS5 virtual table that declares the fixed columns first, or ALTER TABLE
        /// statements that add typed columns to an existing attribute table. The fixed columns are
        /// never added a second time. sp_id holds the feature Fid, the same key WriteGeometryTable
        /// uses, and dtTime is generated when the source lacks it or leaves it empty.
        /// </summary>
        private void WriteAttributeTable(IFeatureSet fs, SQLiteConnection conn, CancellationTokenSource cancellationTokenSource)
        {
            using (SQLiteCommand sQLiteCommand = new SQLiteCommand(conn))
            {
                StringBuilder alterSql = new StringBuilder();
                string[] fixedColumns = new string[] { "sp_id", "dtTime", "dtPic", "dtDoc", "dtMark", "dtVersion", "dtAuthor" };
                // The pattern is unanchored and case-insensitive. Names such as "dtPic1",
                // "DTPIC12", or any name containing such text are dropped from both the schema and
                // the insert.
                Regex regex = new Regex("dtPic\\d+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
                DataColumn[] columns = (from f in fs.GetColumns()
                                        where !regex.IsMatch(f.ColumnName)
                                        select f).ToArray();
                if (this.Config.IsFTS)
                {
                    StringBuilder ftsColumns = new StringBuilder();
                    // FTS5 tables take untyped column names. Each extra name is wrapped in single
                    // quotes with embedded quotes doubled, so O'Neil becomes 'O''Neil'. The
                    // tokenize option is passed to SQLite exactly as written.
                    string createSql = "CREATE VIRTUAL TABLE attribute USING fts5('sp_id','dtTime','dtPic','dtDoc','dtMark','dtVersion','dtAuthor',{0},tokenize='brilazo');";
                    foreach (DataColumn column in columns)
                    {
                        if (!fixedColumns.Contains(column.ColumnName))
                        {
                            ftsColumns.Append(string.Concat("'", column.ColumnName.Replace("'", "''"), "',"));
                        }
                    }
                    createSql = string.Format(createSql, ftsColumns.ToString().TrimEnd(new char[] { ',' }));
                    sQLiteCommand.CommandText = createSql;
                    sQLiteCommand.ExecuteNonQuery();
                }
                else
                {
                    // One ALTER TABLE ... ADD statement per non-fixed column, all sent in a single
                    // command text. This path requires the attribute table to exist already with
                    // the fixed columns.
                    foreach (DataColumn column in columns)
                    {
                        if (fixedColumns.Contains(column.ColumnName))
                        {
                            continue;
                        }
                        // Type mapping keys on the CLR type name: Double becomes REAL and Int32
                        // becomes INTEGER. Every other type, such as Int64, Single or DateTime,
                        // becomes TEXT.
                        string columnType = "TEXT";
                        string typeName = column.DataType.Name;
                        if (typeName != null)
                        {
                            if (typeName == "Double")
                            {
                                columnType = "REAL";
                            }
                            else if (typeName == "Int32")
                            {
                                columnType = "INTEGER";
                            }
                            else if (typeName == "String")
                            {
                                columnType = "TEXT";
                            }
                            else
                            {
                                columnType = "TEXT";
                            }
                        }
                        alterSql.AppendFormat("ALTER TABLE 'attribute' ADD '{0}' {1};", column.ColumnName.Replace("'", "''"), columnType);
                    }
                    sQLiteCommand.CommandText = alterSql.ToString();
                    sQLiteCommand.ExecuteNonQuery();
                }
                // Indexes are created only for the plain table, because SQLite cannot index a
                // virtual table such as an FTS5 table. Only fields with a non-empty AnalysisName
                // get one.
                if (this.Config.FieldConfigs.IsAnalysable && !this.Config.IsFTS)
                {
                    sQLiteCommand.Parameters.Clear();
                    StringBuilder indexSql = new StringBuilder();
                    foreach (FieldConfig fieldConfig in this.Config.FieldConfigs)
                    {
                        if (string.IsNullOrEmpty(fieldConfig.AnalysisName))
                        {
                            continue;
                        }

                        string indexName = string.Format("attribute_{0}", fieldConfig.Name);
                        string fieldName = fieldConfig.Name;
                        // Index and column names go in double quotes with embedded double quotes
                        // doubled. A field named AREA gives CREATE INDEX "attribute_AREA" ON
                        // attribute ("AREA").
                        indexSql.AppendFormat("CREATE INDEX \"{0}\" ON attribute (\"{1}\");", indexName.Replace("\"", "\"\""), fieldName.Replace("\"", "\"\""));
                    }
                    if (!string.IsNullOrEmpty(indexSql.ToString()))
                    {
                        sQLiteCommand.CommandText = indexSql.ToString();
                        sQLiteCommand.ExecuteNonQuery();
                    }
                }
                // One parameterized INSERT is built once and reused for every feature; only the
                // parameter values change per row.
                using (SQLiteTransaction sQLiteTransaction = conn.BeginTransaction())
                {
                    sQLiteCommand.Parameters.Clear();
                    StringBuilder insertSql = new StringBuilder();
                    insertSql.Append("INSERT INTO attribute(sp_id");
                    // Without a source dtTime column, an extra dtTime column and parameter are
                    // added. For source columns NAME and CODE the statement becomes INSERT INTO
                    // attribute(sp_id,dtTime,'NAME','CODE') VALUES(@sp_id,@dtTime,@NAME,@CODE);
                    DataColumn dtTimeColumn = columns.FirstOrDefault((DataColumn x) => x.ColumnName == "dtTime");
                    if (dtTimeColumn == null)
                    {
                        insertSql.Append(",dtTime");
                    }
                    for (int k = 0; k < columns.Length; k++)
                    {
                        DataColumn column = columns[k];
                        insertSql.AppendFormat(",'{0}'", column.ColumnName.Replace("'", "''"));
                    }
                    insertSql.Append(") VALUES(@sp_id");
                    sQLiteCommand.Parameters.Add(new SQLiteParameter("sp_id"));
                    if (dtTimeColumn == null)
                    {
                        insertSql.Append(",@dtTime");
                        sQLiteCommand.Parameters.Add(new SQLiteParameter("dtTime"));
                    }
                    for (int l = 0; l < columns.Length; l++)
                    {
                        DataColumn column = columns[l];
                        insertSql.AppendFormat(",@{0}", column.ColumnName);
                        sQLiteCommand.Parameters.Add(new SQLiteParameter(column.ColumnName));
                    }
                    insertSql.Append(");");
                    sQLiteCommand.CommandText = insertSql.ToString();
                    // secondIndex is shared by every generated dtTime in this write, so each
                    // generated value gets the next counter.
                    int secondIndex = 0;
                    // Decides the suffix of generated dtTime values: "_001" for point and
                    // multipoint layers, "_0001" for lines and polygons.
                    bool isPoint = fs.FeatureType == FeatureType.MultiPoint || fs.FeatureType == FeatureType.Point;
                    foreach (IFeature feature in fs.GetFeatures())
                    {
                        if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }
                        int fid = feature.Fid;
                        sQLiteCommand.Parameters["sp_id"].Value = fid;
                        if (dtTimeColumn == null)
                        {
                            sQLiteCommand.Parameters["dtTime"].Value = this.GetDtTimeString(ref secondIndex, isPoint);
                        }
                        for (int m = 0; m < columns.Length; m++)
                        {
                            DataColumn column = columns[m];
                            // A source column named sp_id is never copied, so the sp_id parameter
                            // keeps the feature's Fid.
                            if (!column.ColumnName.Equals("sp_id"))
                            {
                                sQLiteCommand.Parameters[column.ColumnName].Value = feature.DataRow[column.ColumnName];
                            }
                            // A dtTime value that is null or DBNull also counts as empty here,
                            // because DBNull.ToString() returns an empty string. Such rows get a
                            // generated value in place of the source value.
                            if (column.ColumnName == "dtTime")
                            {
                                string dtTime = sQLiteCommand.Parameters[column.ColumnName].Value?.ToString();
                                if (string.IsNullOrEmpty(dtTime))
                                {
                                    sQLiteCommand.Parameters[column.ColumnName].Value = this.GetDtTimeString(ref secondIndex, isPoint);
                                }
                            }
                        }
                        sQLiteCommand.ExecuteNonQuery();
                    }
                    // The commit happens only when the write was not cancelled. Disposing an
                    // uncommitted SQLiteTransaction rolls it back, so a cancelled write inserts no
                    // attribute rows. The schema statements above ran outside this transaction and
                    // remain.
                    if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
                    {
                        sQLiteTransaction.Commit();
                    }
                }
            }
        }

        private void WritePictureTable(IFeatureSet fs, SQLiteConnection conn, CancellationTokenSource cancellationTokenSource)
        {
            string csvPath = Path.ChangeExtension(((DotSpatial.Data.DataSet)fs).Filename, ".csv");
            if (!File.Exists(csvPath))
            {
                return;
            }

            Dictionary<string, List<string>> picIdsByDtTime = new Dictionary<string, List<string>>();
            using (SQLiteCommand sQLiteCommand = new SQLiteCommand(conn))
            {
                sQLiteCommand.CommandText = "INSERT INTO picture VALUES(@pic_id,@pic_value,@pic_x,@pic_y,@pic_z,@pic_angle);";
                sQLiteCommand.Parameters.Add(new SQLiteParameter("pic_id"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("pic_value"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("pic_x"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("pic_y"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("pic_z"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("pic_angle"));
                using (SQLiteTransaction sQLiteTransaction = conn.BeginTransaction())
                {
                    using (StreamReader streamReader = new StreamReader(csvPath, Encoding.UTF8))
                    {
                        string fileName;
                        string subFolder;
                        string x;
                        string y;
                        string z;
                        string angle;
                        string dtTime;
                        string directoryName = Path.GetDirectoryName(csvPath);
                        string picPath = string.Empty;
                        string line = string.Empty;
                        while (!streamReader.EndOfStream)
                        {
                            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                            {
                                break;
                            }
                            line = streamReader.ReadLine();
                            if (string.IsNullOrEmpty(line))
                            {
                                continue;
                            }

                            // The split is a plain comma split with no quote handling. A field
                            // that contains a comma changes the field count, and the line is
                            // skipped.
                            string[] fields = line.Split(new char[] { ',' });
                            if (fields.Length != 7)
                            {
                                continue;
                            }

                            fileName = fields[0];
                            subFolder = fields[1];
                            x = fields[2];
                            y = fields[3];
                            z = fields[4];
                            angle = fields[5];
                            dtTime = fields[6];
                            // The dtPic list collects every well-formed line, including photos
                            // whose file is missing below.
                            if (!picIdsByDtTime.ContainsKey(dtTime))
                            {
                                picIdsByDtTime.Add(dtTime, new List<string>());
                            }
                            picIdsByDtTime[dtTime].Add(string.Concat("/", fileName));
                            picPath = Path.Combine(directoryName, subFolder, fileName);
                            if (!File.Exists(picPath))
                            {
                                continue;
                            }

                            sQLiteCommand.Parameters["pic_id"].Value = string.Concat("/", fileName);
                            // The bytes come from ReadFileToByte, which returns null when the file
                            // cannot be read.
                            sQLiteCommand.Parameters["pic_value"].Value = this.ReadFileToByte(picPath);
                            sQLiteCommand.Parameters["pic_x"].Value = x;
                            sQLiteCommand.Parameters["pic_y"].Value = y;
                            sQLiteCommand.Parameters["pic_z"].Value = z;
                            sQLiteCommand.Parameters["pic_angle"].Value = angle;
                            sQLiteCommand.ExecuteNonQuery();
                        }
                    }
                    // The commit runs even after a cancellation, so photo rows from lines read
                    // before it are kept.
                    sQLiteTransaction.Commit();
                }
            }
            // One UPDATE per dtTime, each run outside any transaction. dtTime "T1" with a.jpg and
            // b.jpg sets dtPic to "/a.jpg|/b.jpg" on every attribute row whose dtTime is "T1". A
            // key that matches no row changes nothing. These updates also run after a
            // cancellation.
            foreach (KeyValuePair<string, List<string>> entry in picIdsByDtTime)
            {
                using (SQLiteCommand updateCommand = new SQLiteCommand(conn))
                {
                    updateCommand.CommandText = "UPDATE attribute SET dtPic=@dtPic WHERE dtTime=@dtTime;";
                    updateCommand.Parameters.Add(new SQLiteParameter("dtTime"));
                    updateCommand.Parameters.Add(new SQLiteParameter("dtPic"));
                    updateCommand.Parameters["dtTime"].Value = entry.Key;
                    updateCommand.Parameters["dtPic"].Value = string.Join("|", entry.Value);
                    updateCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes one geometry row per feature with a non-empty geometry, keyed by Fid, inside a
        /// transaction. The shape is stored either as GeoJSON-like text or as SShape bytes when
        /// Config.IsByte is set, together with its 2D envelope. Z bounds are always written as 0.
        /// The commit runs even after a cancellation, so rows written before it remain.
        /// </summary>
        private void WriteGeometryTable(IFeatureSet fs, SQLiteConnection conn, CancellationTokenSource cancellationTokenSource)
        {
            using (SQLiteCommand sQLiteCommand = new SQLiteCommand(conn))
            {
                sQLiteCommand.CommandText = "INSERT INTO geometry VALUES(@sp_id,@shape,@xmin,@ymin,@zmin,@xmax,@ymax,@zmax);";
                sQLiteCommand.Parameters.Add(new SQLiteParameter("sp_id"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("shape"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("xmin"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("ymin"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("zmin"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("xmax"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("ymax"));
                sQLiteCommand.Parameters.Add(new SQLiteParameter("zmax"));
                using (SQLiteTransaction sQLiteTransaction = conn.BeginTransaction())
                {
                    // Empty geometries are filtered out, so such features get an attribute row but
                    // no geometry row. The query is deferred and runs as the loop enumerates it.
                    IEnumerable<IFeature> features =
                        from f in fs.GetFeatures()
                        where !f.Geometry.IsEmpty
                        select f;
                    string geometryJson = string.Empty;
                    SShape sShape = null;
                    Dictionary<string, object> geometryDictionary = null;
                    foreach (IFeature feature in features)
                    {
                        if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }
                        geometryJson = feature.Geometry.GeometryToJsonStr();
                        sQLiteCommand.Parameters["sp_id"].Value = feature.Fid;
                        // In byte mode the JSON is parsed into a dictionary, turned into an SShape
                        // and serialized with toBytes. WriteMetadataTable records the same mode
                        // through one of the Byte package types.
                        if (this.Config.IsByte)
                        {
                            geometryDictionary = this.javaScriptSerializer.Deserialize<Dictionary<string, object>>(geometryJson);
                            sShape = new SShape(geometryDictionary);
                            sQLiteCommand.Parameters["shape"].Value = sShape.toBytes();
                        }
                        else
                        {
                            sQLiteCommand.Parameters["shape"].Value = geometryJson;
                        }
                        sQLiteCommand.Parameters["xmin"].Value = feature.Geometry.EnvelopeInternal.MinX;
                        sQLiteCommand.Parameters["ymin"].Value = feature.Geometry.EnvelopeInternal.MinY;
                        sQLiteCommand.Parameters["zmin"].Value = 0;
                        sQLiteCommand.Parameters["xmax"].Value = feature.Geometry.EnvelopeInternal.MaxX;
                        sQLiteCommand.Parameters["ymax"].Value = feature.Geometry.EnvelopeInternal.MaxY;
                        sQLiteCommand.Parameters["zmax"].Value = 0;
                        sQLiteCommand.ExecuteNonQuery();
                        sShape = null;
                        geometryDictionary = null;
                    }
                    sQLiteTransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Gathers package metadata, draws a 512-pixel thumbnail and inserts everything as
        /// key/value rows in one transaction. The values come from the config's projection, the
        /// data set extent and feature type, the field list, renderer JSON built from the
        /// configured symbology, and an optional label renderer. While doing so it replaces the
        /// layer's label layer with one built from the loaded settings. minLevel and maxLevel are
        /// stored as given and also turned into scale strings and the level list.
        /// </summary>
        private void WriteMetadataTable(IMapFeatureLayer layer, SQLiteConnection conn, int minLevel, int maxLevel, ILayerConversion conversion)
        {
            IFeatureSet dataSet = layer.DataSet;
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(this.Config.LayerPath);
            string attribution = string.Empty;
            string url = string.Empty;
            string description = string.Empty;
            string version = "1.0";
            string service = string.Empty;
            string tileSize = "256 * 256";
            string dpi = "96";
            string minScale = string.Empty;
            string maxScale = string.Empty;
            string lods = string.Empty;
            string wkt = string.Empty;
            string wkid = string.Empty;
            string units = string.Empty;
            string projectName = string.Empty;
            string projectType = string.Empty;
            double majorAxis = 0;
            double minorAxis = 0;
            double flattening = 0;
            double falseEasting = 0;
            double falseNorthing = 0;
            double centralMeridian = 0;
            double latitudeOfOrigin = 0;
            // Package type: without byte mode, Normal or Panorama (when editable). With byte mode,
            // IsFTS also counts, giving NormalByte, NormalByteFTS, PanoramaByte or
            // PanoramaByteFTS. An editable, non-FTS byte config gives PanoramaByte, and IsFTS is
            // ignored without byte mode.
            string solyType = (!this.Config.IsEditable ? SolyType.Normal.ToString() : SolyType.Panorama.ToString());
            if (this.Config.IsByte)
            {
                solyType = (!this.Config.IsEditable ? (!this.Config.IsFTS ? SolyType.NormalByte.ToString() : SolyType.NormalByteFTS.ToString()) : (!this.Config.IsFTS ? SolyType.PanoramaByte.ToString() : SolyType.PanoramaByteFTS.ToString()));
            }
            string shapeType = string.Empty;
            double originX = 0;
            double originY = 0;
            this.GetStartPosition(out originX, out originY);
            double resolution = (layer.Extent.MaxX - layer.Extent.MinX) / 1024;
            double xMin = 0;
            double yMin = 0;
            // When the data set extent is empty, the extent is written as (0, 0) to (1, 1).
            double zMin = 0;
            double xMax = 1;
            double yMax = 1;
            double zMax = 0;
            // A non-empty extent overrides the unit default. Z bounds stay 0 either way.
            if (!dataSet.Extent.IsEmpty())
            {
                xMin = dataSet.Extent.MinX;
                yMin = dataSet.Extent.MinY;
                xMax = dataSet.Extent.MaxX;
                yMax = dataSet.Extent.MaxY;
            }
            string editable = string.Empty;
            string isAnalysis = (this.Config.FieldConfigs.IsAnalysable ? "1" : "0");
            string fieldsString = string.Empty;
            string rendererString = string.Empty;
            string renderFieldsString = "[]";
            string labelRendererString = string.Empty;
            ProjectionClass projection = this.Config.Projection;
            double semimajor = projection.Semimajor;
            // Scales are stored as "1:" followed by GetScaleFactor for the level and the
            // projection's semimajor axis.
            minScale = string.Format("1:{0}", this.GetScaleFactor(minLevel, semimajor));
            maxScale = string.Format("1:{0}", this.GetScaleFactor(maxLevel, semimajor));
            wkt = projection.Wkt;
            units = projection.Unit.ToString();
            projectName = projection.Projectname;
            projectType = projection.ProjectType;
            majorAxis = projection.Semimajor;
            minorAxis = projection.Semiminor;
            flattening = projection.Flattening;
            falseEasting = projection.FalseEasting;
            falseNorthing = projection.FalseNorthing;
            centralMeridian = projection.CentralMeridian;
            latitudeOfOrigin = projection.LatitudeOfOrigin;
            lods = this.GetGroundResolutions(minLevel, maxLevel, projection);
            // Only Point, Line and Polygon get a shape type name. MultiPoint or a missing type
            // leaves shapetype as an empty string.
            FeatureType? featureType = dataSet.FeatureType;
            if (featureType.HasValue)
            {
                switch (featureType.GetValueOrDefault())
                {
                    case FeatureType.Point:
                        {
                            shapeType = "point";
                            break;
                        }
                    case FeatureType.Line:
                        {
                            shapeType = "polyline";
                            break;
                        }
                    case FeatureType.Polygon:
                        {
                            shapeType = "polygon";
                            break;
                        }
                }
            }
            editable = (!this.Config.IsEditable ? "0" : "1");
            // The field list comes from FieldPropertyClass, using the editable flag and this
            // config.
            fieldsString = FieldPropertyClass.GetFieldsString(dataSet, this.Config.IsEditable, this.Config);
            int renderFieldIndex = -1;
            // A non-empty render field name gives a one-element JSON list such as ["TYPE"] and a
            // uniqueValue renderer. Otherwise rendererfield stays "[]" and the renderer is simple.
            if (!string.IsNullOrEmpty(this.Config.Symbology.EditorSettings.FieldName))
            {
                renderFieldsString = this.GetRenderFieldsString(this.Config.Symbology.EditorSettings.FieldName);
                DataColumn renderColumn = dataSet.DataTable.Columns[this.Config.Symbology.EditorSettings.FieldName];
                renderFieldIndex = dataSet.DataTable.Columns.IndexOf(renderColumn);
            }
            rendererString = this.GetRendererString(dataSet);
            // The label and symbology settings are loaded into the caller's conversion config (this
            // conversion's own when none is given), and the layer is then given a fresh label
            // layer built from them. The tile stage draws with the labels set up here.
            FeatureConfig featureConfig = (conversion ?? this).Config as FeatureConfig;
            featureConfig.MapLabelLayer = layer.LabelLayer;
            featureConfig.Symbology = layer.Symbology;
            layer.Symbology.CopyProperties(featureConfig.Symbology);
            layer.ShowLabels = true;
            MapLabelLayer mapLabelLayer = new MapLabelLayer(layer.DataSet);
            layer.LabelLayer = mapLabelLayer;
            layer.LabelLayer.CopyProperties(featureConfig.MapLabelLayer);
            layer.LabelLayer.Symbolizer.PreventCollisions = true;
            layer.LabelLayer.CreateLabels();
            // Brackets are stripped from the first label category's expression, so "[NAME]"
            // becomes "NAME". The label is written only when a column with exactly that name
            // exists. An expression mixing text and fields, such as "[A] - [B]", becomes "A - B",
            // fails the column check, and leaves labelfield and labelrenderer empty.
            string expression = mapLabelLayer.Symbology.Categories.FirstOrDefault()?.Expression;
            if (!string.IsNullOrEmpty(expression))
            {
                expression = expression.Replace("[", "").Replace("]", "");
            }
            bool writeLabel = (mapLabelLayer.Symbology.Categories.Count <= 0 ? false : !string.IsNullOrEmpty(expression));
            if (writeLabel)
            {
                writeLabel = dataSet.DataTable.Columns.Contains(expression);
            }
            string labelFieldString = string.Empty;
            if (writeLabel)
            {
                // The renderer JSON is parsed into a new object. The edits below change only that
                // copy, so the stored renderer value keeps its original symbols.
                object renderer = this.javaScriptSerializer.Deserialize<object>(rendererString);
                string vertical = "Middle";
                string horizontal = "Center";
                // Nine ContentAlignment values are mapped to vertical and horizontal words. Any
                // other value keeps Middle and Center.
                switch (layer.LabelLayer.Symbolizer.Orientation)
                {
                    case ContentAlignment.TopLeft:
                        {
                            vertical = "Top";
                            horizontal = "Left";
                            break;
                        }
                    case ContentAlignment.TopCenter:
                        {
                            vertical = "Top";
                            horizontal = "Center";
                            break;
                        }
                    case ContentAlignment.TopRight:
                        {
                            vertical = "Top";
                            horizontal = "Right";
                            break;
                        }
                    case ContentAlignment.MiddleLeft:
                        {
                            vertical = "Middle";
                            horizontal = "Left";
                            break;
                        }
                    case ContentAlignment.MiddleCenter:
                        {
                            vertical = "Middle";
                            horizontal = "Center";
                            break;
                        }
                    case ContentAlignment.MiddleRight:
                        {
                            vertical = "Middle";
                            horizontal = "Right";
                            break;
                        }
                    case ContentAlignment.BottomLeft:
                        {
                            vertical = "Bottom";
                            horizontal = "Left";
                            break;
                        }
                    case ContentAlignment.BottomCenter:
                        {
                            vertical = "Bottom";
                            horizontal = "Center";
                            break;
                        }
                    case ContentAlignment.BottomRight:
                        {
                            vertical = "Bottom";
                            horizontal = "Right";
                            break;
                        }
                }
                Color fontColor = layer.LabelLayer.Symbolizer.FontColor;
                Color borderColor = layer.LabelLayer.Symbolizer.BorderColor;
                int borderVisible = 0;
                if (layer.LabelLayer.Symbolizer.BorderVisible)
                {
                    borderVisible = 1;
                }
                // The background is fully transparent (alpha 0) unless the label symbolizer
                // enables a back colour.
                Color backColor = Color.FromArgb(0, 0, 0, 0);
                if (layer.LabelLayer.Symbolizer.BackColorEnabled)
                {
                    backColor = layer.LabelLayer.Symbolizer.BackColor;
                }
                string labelField = mapLabelLayer.Symbology.Categories[0].Expression.Replace("[", "").Replace("]", "");
                // Colours are written as [R, G, B, A] arrays. The text field is written back in
                // brackets, for example "[NAME]", and the scale range comes from the label layer's
                // visibility factors.
                object textSymbol = new
                {
                    type = "esriTS",
                    color = new int[] { fontColor.R, fontColor.G, fontColor.B, fontColor.A },
                    angle = layer.LabelLayer.Symbolizer.Angle,
                    borderColor = new int[] { borderColor.R, borderColor.G, borderColor.B, borderColor.A },
                    hasBorder = borderVisible,
                    size = layer.LabelLayer.Symbolizer.FontSize,
                    xoffset = layer.LabelLayer.Symbolizer.OffsetX,
                    yoffset = layer.LabelLayer.Symbolizer.OffsetY,
                    verticalAlignment = vertical.ToLower(),
                    horizontalAlignment = horizontal.ToLower(),
                    rightToLeft = 0,
                    backgroundColor = new int[] { backColor.R, backColor.G, backColor.B, backColor.A },
                    text = string.Format("[{0}]", labelField),
                    maxScale = layer.LabelLayer.MaxVisibilityScaleFactor,
                    minScale = layer.LabelLayer.MinVisibilityScaleFactor
                };
                // An anonymous object cannot gain a member, so with a halo enabled it is
                // serialized and read back as a dictionary and strokeColor is added. The
                // dictionary then stands in for the text symbol.
                if (layer.LabelLayer.Symbolizer.HaloEnabled)
                {
                    Color haloColor = layer.LabelLayer.Symbolizer.HaloColor;
                    Dictionary<string, object> textSymbolDictionary = this.javaScriptSerializer.Deserialize<Dictionary<string, object>>(this.javaScriptSerializer.Serialize(textSymbol));
                    textSymbolDictionary.Add("strokeColor", new int[] { haloColor.R, haloColor.G, haloColor.B, haloColor.A });
                    textSymbol = textSymbolDictionary;
                }
                labelFieldString = this.javaScriptSerializer.Serialize(new List<string>()
                {
                    labelField
                });
                // A simple renderer carries "symbol", and a uniqueValue renderer carries
                // "defaultSymbol" plus uniqueValueInfos. GetRendererString always produces one of
                // the two. Every slot receives the same text symbol, so all categories label
                // alike.
                if ((renderer as Dictionary<string, object>).ContainsKey("symbol"))
                {
                    (renderer as Dictionary<string, object>)["symbol"] = textSymbol;
                    labelRendererString = this.javaScriptSerializer.Serialize(renderer);
                }
                else if ((renderer as Dictionary<string, object>).ContainsKey("defaultSymbol"))
                {
                    (renderer as Dictionary<string, object>)["defaultSymbol"] = textSymbol;
                    foreach (object uniqueValueInfo in (IEnumerable)(renderer as Dictionary<string, object>)["uniqueValueInfos"])
                    {
                        (uniqueValueInfo as Dictionary<string, object>)["symbol"] = textSymbol;
                    }
                    labelRendererString = this.javaScriptSerializer.Serialize(renderer);
                }
            }
            byte[] thumbnail = null;
            // The thumbnail is a 512×512 24-bit image on a white background, with the whole layer
            // extent drawn by layer.DrawRegions.
            using (Bitmap bitmap = new Bitmap(512, 512, PixelFormat.Format24bppRgb))
            {
                using (Graphics graphic = Graphics.FromImage(bitmap))
                {
                    graphic.Clear(Color.White);
                    MapArgs mapArg = new MapArgs(new Rectangle(0, 0, 512, 512), layer.Extent, graphic);
                    List<DotSpatial.Data.Extent> extents = new List<DotSpatial.Data.Extent>()
                    {
                        layer.Extent
                    };
                    layer.DrawRegions(mapArg, extents, null);
                }
                thumbnail = LayerConversion.BitmapToBuffer(bitmap, -1, false);
            }
            string rightType = string.Empty;
            // All metadata rows go through one command that holds many INSERT statements, each
            // with its own named parameter, inside a single transaction. attribution, url,
            // description, service, wkid and righttype are stored as empty strings. version is
            // "1.0", format is "png", tilesize is "256 * 256" and dpi is "96". The ta, tb and tf
            // keys hold the semimajor axis, semiminor axis and flattening.
            using (SQLiteTransaction sQLiteTransaction = conn.BeginTransaction())
            {
                using (SQLiteCommand sQLiteCommand = new SQLiteCommand(conn))
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Append("INSERT INTO metadata VALUES('attribution',@attribution);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('url',@url);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('description',@description);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('version',@version);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('service',@service);");
                    sQLiteCommand.Parameters.AddWithValue("attribution", attribution);
                    sQLiteCommand.Parameters.AddWithValue("url", url);
                    sQLiteCommand.Parameters.AddWithValue("description", description);
                    sQLiteCommand.Parameters.AddWithValue("version", version);
                    sQLiteCommand.Parameters.AddWithValue("service", service);
                    stringBuilder.Append("INSERT INTO metadata VALUES('format',@format);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('tilesize',@tilesize);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('dpi',@dpi);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('minlevel',@minlevel);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('maxlevel',@maxlevel);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('minscale',@minscale);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('maxscale',@maxscale);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('lods',@lods);");
                    sQLiteCommand.Parameters.AddWithValue("format", "png");
                    sQLiteCommand.Parameters.AddWithValue("tilesize", tileSize);
                    sQLiteCommand.Parameters.AddWithValue("dpi", dpi);
                    sQLiteCommand.Parameters.AddWithValue("minlevel", minLevel);
                    sQLiteCommand.Parameters.AddWithValue("maxlevel", maxLevel);
                    sQLiteCommand.Parameters.AddWithValue("minscale", minScale);
                    sQLiteCommand.Parameters.AddWithValue("maxscale", maxScale);
                    sQLiteCommand.Parameters.AddWithValue("lods", lods);
                    stringBuilder.Append("INSERT INTO metadata VALUES('wkt',@wkt);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('wkid',@wkid);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('units',@units);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('projectname',@projectname);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('projecttype',@projecttype);");
                    sQLiteCommand.Parameters.AddWithValue("wkt", wkt);
                    sQLiteCommand.Parameters.AddWithValue("wkid", wkid);
                    sQLiteCommand.Parameters.AddWithValue("units", units);
                    sQLiteCommand.Parameters.AddWithValue("projectname", projectName);
                    sQLiteCommand.Parameters.AddWithValue("projecttype", projectType);
                    stringBuilder.Append("INSERT INTO metadata VALUES('ta',@ta);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('tb',@tb);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('tf',@tf);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('falseeasting',@falseeasting);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('falsenorthing',@falsenorthing);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('centralmeridian',@centralmeridian);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('latitudeoforigin',@latitudeoforigin);");
                    sQLiteCommand.Parameters.AddWithValue("ta", majorAxis);
                    sQLiteCommand.Parameters.AddWithValue("tb", minorAxis);
                    sQLiteCommand.Parameters.AddWithValue("tf", flattening);
                    sQLiteCommand.Parameters.AddWithValue("falseeasting", falseEasting);
                    sQLiteCommand.Parameters.AddWithValue("falsenorthing", falseNorthing);
                    sQLiteCommand.Parameters.AddWithValue("centralmeridian", centralMeridian);
                    sQLiteCommand.Parameters.AddWithValue("latitudeoforigin", latitudeOfOrigin);
                    stringBuilder.Append("INSERT INTO metadata VALUES('name',@name);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('type',@type);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('shapetype',@shapetype);");
                    sQLiteCommand.Parameters.AddWithValue("name", fileNameWithoutExtension);
                    sQLiteCommand.Parameters.AddWithValue("type", solyType);
                    sQLiteCommand.Parameters.AddWithValue("shapetype", shapeType);
                    stringBuilder.Append("INSERT INTO metadata VALUES('originx',@originx);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('originy',@originy);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('xmin',@xmin);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('xmax',@xmax);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('ymin',@ymin);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('ymax',@ymax);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('zmin',@zmin);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('zmax',@zmax);");
                    sQLiteCommand.Parameters.AddWithValue("originx", originX);
                    sQLiteCommand.Parameters.AddWithValue("originy", originY);
                    sQLiteCommand.Parameters.AddWithValue("xmin", xMin);
                    sQLiteCommand.Parameters.AddWithValue("xmax", xMax);
                    sQLiteCommand.Parameters.AddWithValue("ymin", yMin);
                    sQLiteCommand.Parameters.AddWithValue("ymax", yMax);
                    sQLiteCommand.Parameters.AddWithValue("zmin", zMin);
                    sQLiteCommand.Parameters.AddWithValue("zmax", zMax);
                    stringBuilder.Append("INSERT INTO metadata VALUES('editable',@editable);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('isanalysis',@isanalysis);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('fields',@fields);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('renderer',@renderer);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('rendererfield',@rendererfield);");
                    stringBuilder.Append("INSERT INTO metadata VALUES('thumbnail',@thumbnail);");
                    sQLiteCommand.Parameters.AddWithValue("editable", editable);
                    sQLiteCommand.Parameters.AddWithValue("isanalysis", isAnalysis);
                    sQLiteCommand.Parameters.AddWithValue("fields", fieldsString);
                    sQLiteCommand.Parameters.AddWithValue("renderer", rendererString);
                    sQLiteCommand.Parameters.AddWithValue("rendererfield", renderFieldsString);
                    sQLiteCommand.Parameters.AddWithValue("thumbnail", thumbnail);
                    stringBuilder.Append("INSERT INTO metadata VALUES('righttype',@righttype);");
                    sQLiteCommand.Parameters.AddWithValue("righttype", rightType);
                    stringBuilder.Append("INSERT INTO metadata VALUES('labelfield',@labelfield);");
                    sQLiteCommand.Parameters.AddWithValue("labelfield", labelFieldString);
                    stringBuilder.Append("INSERT INTO metadata VALUES('labelrenderer',@labelrenderer);");
                    sQLiteCommand.Parameters.AddWithValue("labelrenderer", labelRendererString);
                    sQLiteCommand.CommandText = stringBuilder.ToString();
                    sQLiteCommand.ExecuteNonQuery();
                }
                sQLiteTransaction.Commit();
            }
        }

        /// <summary>
        /// Returns a JSON array holding the field name, so "TYPE" gives ["TYPE"]. A null name gives
        /// "[]", while an empty string is kept and gives [""].
        /// </summary>
        protected string GetRenderFieldsString(string fieldName)
        {
            List<string> fieldNames = new List<string>();
            if (fieldName != null)
            {
                fieldNames.Add(fieldName);
            }
            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
            return javaScriptSerializer.Serialize(fieldNames);
        }

        /// <summary>
        /// Builds renderer JSON from Config.Symbology. Without a render field it is a simple
        /// renderer with one symbol from Config.Symbolizer. With a render field it is a uniqueValue
        /// renderer on that field, with Config.Symbolizer as the default symbol and one entry per
        /// category. Each entry writes the category's legend text, or an empty string, as value,
        /// label and description; the category's filter expression is not written.
        /// </summary>
        protected string GetRendererString(IFeatureSet featureSet)
        {
            JavaScriptSerializer javaScriptSerializer;
            Dictionary<string, object> renderer = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(this.Config.Symbology.EditorSettings.FieldName))
            {
                renderer.Add("symbol", FeatureConversion.ShapeDrawingOptionsToDictionary(featureSet.FeatureType, this.Config.Symbolizer));
                renderer.Add("label", string.Empty);
                renderer.Add("description", string.Empty);
                renderer.Add("type", "simple");
            }
            else
            {
                renderer.Add("defaultLabel", "默认");
                renderer.Add("fieldDelimiter", string.Empty);
                renderer.Add("type", "uniqueValue");
                renderer.Add("field1", this.Config.Symbology.EditorSettings.FieldName);
                renderer.Add("defaultSymbol", FeatureConversion.ShapeDrawingOptionsToDictionary(featureSet.FeatureType, this.Config.Symbolizer));
                List<object> uniqueValueInfos = new List<object>();
                List<IFeatureCategory> categories = this.Config.Symbology.GetCategories().ToList();
                foreach (IFeatureCategory featureCategory in categories)
                {
                    Dictionary<string, object> uniqueValueInfo = new Dictionary<string, object>();
                    string legendText = (featureCategory.LegendText != null ? featureCategory.LegendText : string.Empty);
                    uniqueValueInfo.Add("symbol", FeatureConversion.ShapeDrawingOptionsToDictionary(featureSet.FeatureType, featureCategory.Symbolizer));
                    uniqueValueInfo.Add("value", legendText);
                    uniqueValueInfo.Add("label", legendText);
                    uniqueValueInfo.Add("description", legendText);
                    uniqueValueInfos.Add(uniqueValueInfo);
                }
                renderer.Add("uniqueValueInfos", uniqueValueInfos);
            }
            javaScriptSerializer = new JavaScriptSerializer();
            return javaScriptSerializer.Serialize(renderer);
        }

        /// <summary>
        /// Encodes the image as PNG and returns it in base64; a null image gives null. The stream
        /// is rewound and read in one call, which returns all bytes for a MemoryStream.
        /// </summary>
        public static string PictureToBase64String(Image image)
        {
            string base64String = null;
            if (image != null)
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    image.Save(memoryStream, ImageFormat.Png);
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    int length = (int)memoryStream.Length;
                    byte[] bytes = new byte[length];
                    memoryStream.Read(bytes, 0, length);
                    base64String = Convert.ToBase64String(bytes);
                }
            }
            return base64String;
        }

        /// <summary>
        /// Turns a DotSpatial symbolizer into a JSON-ready dictionary using the literal type codes
        /// shown. Point, Line and Polygon each follow the same shape rule. With no symbol, stroke
        /// or pattern the dictionary stays empty. With one, it is filled in place. With several, it
        /// gets type "esriCS" and a "symbols" list with one entry each. Any other feature type,
        /// MultiPoint included, returns an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> ShapeDrawingOptionsToDictionary(FeatureType featureType, IFeatureSymbolizer symbolizer)
        {
            Dictionary<string, object> symbolDictionary = new Dictionary<string, object>();
            {
                switch (featureType)
                {
                    case FeatureType.Point:
                        {
                            IPointSymbolizer pointSymbolizer = symbolizer as IPointSymbolizer;
                            Action<ISymbol, Dictionary<string, object>> addSymbol = (symbol, dic) =>
                            {
                                Color color = symbol.GetColor();
                                double angle = symbol.Angle;
                                SymbolType symbolType = symbol.SymbolType;
                                // Picture symbols record offset, angle, pixel size and the image
                                // as base64 PNG; a missing image becomes an empty string. Symbol
                                // types other than Picture and Simple add nothing, which leaves
                                // their entry empty.
                                if (symbolType == SymbolType.Picture)
                                {
                                    PictureSymbol pictureSymbol = symbol as PictureSymbol;
                                    dic.Add("yoffset", pictureSymbol.Offset.Y);
                                    dic.Add("xoffset", pictureSymbol.Offset.X);
                                    dic.Add("type", "esriPMS");
                                    dic.Add("color", null);
                                    dic.Add("angle", angle);
                                    dic.Add("width", pictureSymbol.Size.Width);
                                    dic.Add("height", pictureSymbol.Size.Height);
                                    dic.Add("imageData", PictureToBase64String(pictureSymbol.Image) ?? string.Empty);
                                    dic.Add("imageName", null);
                                    dic.Add("contentType", "png");
                                }
                                else if (symbolType == SymbolType.Simple)
                                {
                                    SimpleSymbol simpleSymbol = symbol as SimpleSymbol;
                                    dic.Add("type", "esriSMS");
                                    dic.Add("yoffset", simpleSymbol.Offset.Y);
                                    dic.Add("xoffset", simpleSymbol.Offset.X);
                                    // Ellipse, Diamond, Rectangle and Triangle map to their named
                                    // styles, and every other point shape falls back to a circle.
                                    switch (simpleSymbol.PointShape)
                                    {
                                        case PointShape.Ellipse:
                                            {
                                                dic.Add("style", "esriSMSCircle");
                                                break;
                                            }
                                        case PointShape.Diamond:
                                            {
                                                dic.Add("style", "esriSMSDiamond");
                                                break;
                                            }
                                        case PointShape.Rectangle:
                                            {
                                                dic.Add("style", "esriSMSSquare");
                                                break;
                                            }
                                        case PointShape.Triangle:
                                            {
                                                dic.Add("style", "esriSMSTriangle");
                                                break;
                                            }
                                        default:
                                            {
                                                dic.Add("style", "esriSMSCircle");
                                                break;
                                            }
                                    }
                                    dic.Add("angle", angle);
                                    dic.Add("size", simpleSymbol.Size.Width);
                                    dic.Add("width", simpleSymbol.Size.Width);
                                    dic.Add("height", simpleSymbol.Size.Height);
                                    // The outline colour is always written, but its width is 0
                                    // when UseOutline is off.
                                    Dictionary<string, object> outline = new Dictionary<string, object>()
                        {
                            { "type", "esriSLS" },
                            { "style", "esriSLSSolid" },
                            { "width", (simpleSymbol.UseOutline ? simpleSymbol.OutlineWidth : 0) },
                            { "color", new int[] { simpleSymbol.OutlineColor.R, simpleSymbol.OutlineColor.G, simpleSymbol.OutlineColor.B, simpleSymbol.OutlineColor.A } }
                        };
                                    dic.Add("outline", outline);
                                    dic.Add("color", new int[] { color.R, color.G, color.B, color.A });
                                }
                            };
                            if (pointSymbolizer.Symbols.Count <= 1)
                            {
                                if (pointSymbolizer.Symbols.Count == 1)
                                {
                                    ISymbol symbol = pointSymbolizer.Symbols[0];
                                    addSymbol(symbol, symbolDictionary);
                                }
                            }
                            else
                            {
                                symbolDictionary.Add("type", "esriCS");
                                List<object> symbols = new List<object>();
                                symbolDictionary.Add("symbols", symbols);
                                foreach (ISymbol symbol in pointSymbolizer.Symbols)
                                {
                                    Dictionary<string, object> entry = new Dictionary<string, object>();
                                    addSymbol(symbol, entry);
                                    symbols.Add(entry);
                                }
                            }
                            break;
                        }
                    case FeatureType.Line:
                        {
                            ILineSymbolizer lineSymbolizer = symbolizer as ILineSymbolizer;
                            Action<IStroke, Dictionary<string, object>> addStroke = (stroke, dic) =>
                            {
                                // Only simple strokes are supported. Any other stroke style
                                // throws, which aborts the whole metadata write for that layer.
                                switch (stroke.StrokeStyle)
                                {
                                    case StrokeStyle.Simple:
                                        {
                                            ISimpleStroke simpleStroke = stroke as ISimpleStroke;
                                            Color color = stroke.GetColor();
                                            dic.Add("type", "esriSLS");
                                            // Dash, DashDot, DashDotDot and Dot keep their own
                                            // style names. Solid and Custom both become solid, and
                                            // any other DashStyle adds no style key.
                                            switch (simpleStroke.DashStyle)
                                            {
                                                case DashStyle.Dash:
                                                    {
                                                        dic.Add("style", "esriSLSDash");
                                                        break;
                                                    }
                                                case DashStyle.DashDot:
                                                    {
                                                        dic.Add("style", "esriSLSDashDot");
                                                        break;
                                                    }
                                                case DashStyle.DashDotDot:
                                                    {
                                                        dic.Add("style", "esriSLSDashDotDot");
                                                        break;
                                                    }
                                                case DashStyle.Dot:
                                                    {
                                                        dic.Add("style", "esriSLSDot");
                                                        break;
                                                    }
                                                case DashStyle.Solid:
                                                case DashStyle.Custom:
                                                    {
                                                        dic.Add("style", "esriSLSSolid");
                                                        break;
                                                    }
                                            }
                                            dic.Add("width", simpleStroke.Width);
                                            dic.Add("color", new int[] { color.R, color.G, color.B, color.A });
                                            break;
                                        }
                                    default:
                                        {
                                            throw new Exception("暂不支持简单线以外的线符号");
                                        }
                                }
                            };
                            if (lineSymbolizer.Strokes.Count <= 1)
                            {
                                if (lineSymbolizer.Strokes.Count == 1)
                                {
                                    IStroke stroke = lineSymbolizer.Strokes[0];
                                    addStroke(stroke, symbolDictionary);
                                }
                            }
                            else
                            {
                                symbolDictionary.Add("type", "esriCS");
                                List<object> symbols = new List<object>();
                                symbolDictionary.Add("symbols", symbols);
                                foreach (IStroke stroke in lineSymbolizer.Strokes)
                                {
                                    Dictionary<string, object> entry = new Dictionary<string, object>();
                                    addStroke(stroke, entry);
                                    symbols.Add(entry);
                                }
                            }
                            break;
                        }
                    case FeatureType.Polygon:
                        {
                            IPolygonSymbolizer polygonSymbolizer = symbolizer as IPolygonSymbolizer;
                            Action<IPattern, Dictionary<string, object>> addPattern = (pattern, dic) =>
                            {
                                Color fillColor = pattern.GetFillColor();
                                // The outline colour and width come from the polygon symbolizer's
                                // OutlineSymbolizer. The dash style comes from the first stroke of
                                // this pattern's own outline, and it stays solid when that stroke
                                // is missing or not simple.
                                ILineSymbolizer outlineSymbolizer = polygonSymbolizer.OutlineSymbolizer;
                                Color outlineColor = outlineSymbolizer.GetFillColor();
                                string outlineStyle = "esriSLSSolid";
                                ISimpleStroke simpleStroke = pattern.Outline.Strokes.FirstOrDefault() as
                                ISimpleStroke;
                                if (simpleStroke != null)
                                {
                                    switch (simpleStroke.DashStyle)
                                    {
                                        case DashStyle.Dash:
                                            {
                                                outlineStyle = "esriSLSDash";
                                                break;
                                            }
                                        case DashStyle.DashDot:
                                            {
                                                outlineStyle = "esriSLSDashDot";
                                                break;
                                            }
                                        case DashStyle.DashDotDot:
                                            {
                                                outlineStyle = "esriSLSDashDotDot";
                                                break;
                                            }
                                        case DashStyle.Dot:
                                            {
                                                outlineStyle = "esriSLSDot";
                                                break;
                                            }
                                        case DashStyle.Solid:
                                        case DashStyle.Custom:
                                            {
                                                outlineStyle = "esriSLSSolid";
                                                break;
                                            }
                                    }
                                }
                                PatternType patternType = pattern.PatternType;
                                // Picture patterns become a picture fill with base64 image data,
                                // angle, scale and zero offsets. Simple and gradient patterns both
                                // become a solid fill using GetFillColor, so a gradient is reduced
                                // to one colour. Hatch patterns map six HatchStyle values to named
                                // fills, and any other hatch style stays solid. When the cast to
                                // the expected interface fails, nothing is added.
                                if (patternType != PatternType.Gradient)
                                {
                                    if (patternType == PatternType.Picture)
                                    {
                                        IPicturePattern picturePattern = pattern as IPicturePattern;
                                        if (picturePattern != null)
                                        {
                                            dic.Add("type", "esriPFS");
                                            dic.Add("imageName", null);
                                            string pictureToBase64String = (picturePattern.Picture != null ? FeatureConversion.PictureToBase64String(picturePattern.Picture) : null);
                                            if (pictureToBase64String == null)
                                            {
                                                pictureToBase64String = string.Empty;
                                            }
                                            dic.Add("imageData", pictureToBase64String);
                                            dic.Add("angle", picturePattern.Angle);
                                            dic.Add("xoffset", 0);
                                            dic.Add("yoffset", 0);
                                            dic.Add("xscale", picturePattern.Scale.X);
                                            dic.Add("yscale", picturePattern.Scale.Y);
                                        }
                                    }
                                    else if (patternType == PatternType.Simple)
                                    {
                                        ISimplePattern simplePattern = pattern as ISimplePattern;
                                        if (simplePattern != null)
                                        {
                                            dic.Add("type", "esriSFS");
                                            dic.Add("style", "esriSFSSolid");
                                            Dictionary<string, object> outline = new Dictionary<string, object>()
                            {
                                { "type", "esriSLS" },
                                { "style", outlineStyle },
                                { "width", outlineSymbolizer.GetWidth() },
                                { "color", new int[] { outlineColor.R, outlineColor.G, outlineColor.B, outlineColor.A } }
                            };
                                            dic.Add("outline", outline);
                                            dic.Add("color", new int[] { fillColor.R, fillColor.G, fillColor.B, fillColor.A });
                                        }
                                    }
                                    else if (patternType == PatternType.Hatch)
                                    {
                                        IHatchPattern hatchPattern = pattern as IHatchPattern;
                                        if (hatchPattern != null)
                                        {
                                            dic.Add("type", "esriSFS");
                                            string fillStyle = "esriSFSSolid";
                                            switch (hatchPattern.HatchStyle)
                                            {
                                                case HatchStyle.Cross:
                                                    {
                                                        fillStyle = "esriSFSCross";
                                                        break;
                                                    }
                                                case HatchStyle.DiagonalCross:
                                                    {
                                                        fillStyle = "esriSFSDiagonalCross";
                                                        break;
                                                    }
                                                case HatchStyle.BackwardDiagonal:
                                                    {
                                                        fillStyle = "esriSFSBackwardDiagonal";
                                                        break;
                                                    }
                                                case HatchStyle.ForwardDiagonal:
                                                    {
                                                        fillStyle = "esriSFSForwardDiagonal";
                                                        break;
                                                    }
                                                case HatchStyle.Horizontal:
                                                    {
                                                        fillStyle = "esriSFSHorizontal";
                                                        break;
                                                    }
                                                case HatchStyle.Vertical:
                                                    {
                                                        fillStyle = "esriSFSVertical";
                                                        break;
                                                    }
                                            }
                                            dic.Add("style", fillStyle);
                                            Dictionary<string, object> outline = new Dictionary<string, object>()
                            {
                                { "type", "esriSLS" },
                                { "style", outlineStyle },
                                { "width", outlineSymbolizer.GetWidth() },
                                { "color", new int[] { outlineColor.R, outlineColor.G, outlineColor.B, outlineColor.A } }
                            };
                                            dic.Add("outline", outline);
                                            dic.Add("color", new int[] { fillColor.R, fillColor.G, fillColor.B, fillColor.A });
                                        }
                                    }
                                }
                                else
                                {
                                    IGradientPattern gradientPattern = pattern as IGradientPattern;
                                    if (gradientPattern != null)
                                    {
                                        dic.Add("type", "esriSFS");
                                        dic.Add("style", "esriSFSSolid");
                                        Dictionary<string, object> outline = new Dictionary<string, object>()
                        {
                            { "type", "esriSLS" },
                            { "style", outlineStyle },
                            { "width", outlineSymbolizer.GetWidth() },
                            { "color", new int[] { outlineColor.R, outlineColor.G, outlineColor.B, outlineColor.A } }
                        };
                                        dic.Add("outline", outline);
                                        dic.Add("color", new int[] { fillColor.R, fillColor.G, fillColor.B, fillColor.A });
                                    }
                                }
                            };
                            if (polygonSymbolizer.Patterns.Count <= 1)
                            {
                                if (polygonSymbolizer.Patterns.Count == 1)
                                {
                                    IPattern pattern = polygonSymbolizer.Patterns[0];
                                    addPattern(pattern, symbolDictionary);
                                }
                            }
                            else
                            {
                                symbolDictionary.Add("type", "esriCS");
                                List<object> symbols = new List<object>();
                                symbolDictionary.Add("symbols", symbols);
                                foreach (IPattern pattern in polygonSymbolizer.Patterns)
                                {
                                    Dictionary<string, object> entry = new Dictionary<string, object>();
                                    addPattern(pattern, entry);
                                    symbols.Add(entry);
                                }
                            }
                            break;
                        }
                }
            }
            return symbolDictionary;
        }

        /// <summary>
        /// Reads the whole file into a byte array, which is empty for an empty file, and returns
        /// null on any exception. The streams are closed in the catch block and again in finally;
        /// closing them twice does no harm. The length is cast to int, so the result has to fit in
        /// one array.
        /// </summary>
        public byte[] ReadFileToByte(string fileName)
        {
            FileStream fileStream = null;
            BinaryReader binaryReader = null;
            byte[] bytes = new byte[0];
            try
            {
                fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                binaryReader = new BinaryReader(fileStream);
                binaryReader.BaseStream.Seek(0, SeekOrigin.Begin);
                bytes = binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
                return bytes;
            }
            catch
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
                if (binaryReader != null)
                {
                    binaryReader.Close();
                    binaryReader.Dispose();
                }
                bytes = null;
                return bytes;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
                if (binaryReader != null)
                {
                    binaryReader.Close();
                    binaryReader.Dispose();
                }
            }
        }
    }
}
