/*
 * Picks a converter for a source file and provides the shared steps for packing map tiles into a
 * password-protected SQLite package. OpenFile uses the file extension, and for shapefiles the
 * header's geometry type, to return an opened point, line, polygon, image or drawing converter, or
 * null. CreateSoly lays down the package schema. AllotTaskLevelRange and AllocTasks split the tile
 * grid of a level range into runs of roughly equal size per processor, using the same grid origin
 * and tile width helpers. WriteImagesTableByProcess hands each run to a separate worker executable
 * that writes its own package, follows the workers' progress from standard output, and merges each
 * package into the main connection through AppendTmpSolyData. GetPassWords derives a package
 * password from the file type, the m_dog key and the file name.
 */
using DotSpatial.Controls;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Symbology;
using Lorvatra;
using Lorvatra.Safety;
using Lorvatra.Soly;
using ZalvaTia.DataProcess.Configs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using SuperDog;
using ZalvaTia.Login;

namespace ZalvaTia.DataProcess.Conversions
{
    /// <summary>
    /// 图形转换基类
    /// </summary>
    public abstract class LayerConversion : Conversion, ILayerConversion
    {

        /// <summary>
        /// Shared by every call to GetPassWords: one Dog instance for the feature given by
        /// SafeNetCode.FeatureID, through which GetPassWords logs in on each call.
        /// </summary>
        public static Dog m_dog = new Dog(new DogFeature(SafeNetCode.FeatureID));
        /// <summary>
        /// Hides the base Config with a typed view. The getter casts with as, so it yields null
        /// whenever the stored config does not implement ILayerConfig, and the setter writes the
        /// same base slot.
        /// </summary>
        public new ILayerConfig Config
        {
            get { return base.Config as ILayerConfig; }
            set { base.Config = value; }
        }

        /// <summary>
        /// 打开图形，根据类型返回对应转换对象
        /// </summary>
        /// <![CDATA[
        /// ILayerConversion _conversion = LayerConversion.OpenFile(fileName);
        /// string file = @"e:\test.soly";
        /// _conversion.Config.LayerPath = file;
        /// _conversion.ReportProgressHandler = ReportProgress;
        /// _conversion.Do();
        ///]]>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static ILayerConversion OpenFile(string fileName)
        {
            // Passes null as the progress handler, so the chosen converter's Open receives no
            // handler.
            return LayerConversion.OpenFile(fileName, null);
        }

        /// <summary>
        /// 打开图形，根据类型返回对应转换对象
        /// </summary>
        /// <![CDATA[
        /// ILayerConversion _conversion = LayerConversion.OpenFile(fileName,SourceProgress);
        /// string file = @"e:\test.soly";
        /// _conversion.Config.LayerPath = file;
        /// _conversion.Do();
        ///]]>
        /// <param name="fileName"></param>
        /// <param name="progressHandler">进度处理模块</param>
        /// <returns></returns>
        public static ILayerConversion OpenFile(string fileName, IProgressHandler progressHandler)
        {
            //推导文件类型，获取对应的图形处理对象
            ILayerConversion _conversion = null;
            // A missing file, an unrecognised extension, a shapefile geometry not listed below, or
            // a converter whose Open returns false all fall through to a null result.
            if (System.IO.File.Exists(fileName))
            {
                // The extension is lowercased before matching, so TEST.SHP is handled like
                // test.shp.
                switch (Path.GetExtension(fileName).ToLower())
                {
                    case ".shp":
                        // Only the header is read here, to learn the geometry type before a
                        // converter is chosen. The Z and M variants go to the same converter as
                        // their plain type.
                        ShapefileHeader _header = new ShapefileHeader();
                        _header.Open(fileName);
                        switch (_header.ShapeType)
                        {
                            case ShapeType.NullShape:
                            case ShapeType.MultiPatch:
                                throw new NotImplementedException(string.Format("不支持{0}的类型：{1}", fileName, _header.ShapeType));
                            case ShapeType.Point:
                            case ShapeType.MultiPoint:
                            case ShapeType.PointZ:
                            case ShapeType.MultiPointZ:
                            case ShapeType.PointM:
                            case ShapeType.MultiPointM:
                                PointConversion _pointConversion = new PointConversion();
                                if (_pointConversion.Open(fileName, progressHandler))
                                {
                                    _conversion = _pointConversion;
                                }
                                break;
                            case ShapeType.PolyLine:
                            case ShapeType.PolyLineM:
                            case ShapeType.PolyLineZ:
                                LineConversion _lineConversion = new LineConversion();
                                if (_lineConversion.Open(fileName, progressHandler))
                                {
                                    _conversion = _lineConversion;
                                }
                                break;
                            case ShapeType.Polygon:
                            case ShapeType.PolygonM:
                            case ShapeType.PolygonZ:
                                PolygonConversion _polygonConversion = new PolygonConversion();
                                if (_polygonConversion.Open(fileName, progressHandler))
                                {
                                    _conversion = _polygonConversion;
                                }
                                break;
                        }
                        // Runs when the opened converter is a FeatureConversion. The checks read
                        // the opened layer's attribute columns and reject the file, listing the
                        // offending names in quotes, joined by a full-width comma.
                        if (_conversion is FeatureConversion)
                        {
                            // With Multiline set, ^ also matches just after a newline, so a name
                            // such as "a\n1b" fails this first check rather than the newline check
                            // below. "1st_name" fails because it starts with a digit, while
                            // "name1" passes.
                            Regex regex = new Regex(@"^\d+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
                            string[] colNames = ((IFeatureLayer)((FeatureConversion)_conversion).Layer).DataSet.GetColumns().Where(f => regex.IsMatch(f.ColumnName.ToString())).Select(f => "\"" + f.ColumnName.ToString() + "\"").ToArray();
                            string names = string.Join("，", colNames);
                            if (colNames.Count() > 0)
                            {
                                throw new NotImplementedException(string.Format("列名不能以数字开头：[{0}]，请删除或修改后再创建", names));
                            }

                            // Names with an embedded line feed are rejected. This runs after the
                            // leading-digit test, so a name that breaks both rules is reported by
                            // the first check.
                            colNames = ((IFeatureLayer)((FeatureConversion)_conversion).Layer).DataSet.GetColumns().Where(f => f.ColumnName.ToString().Contains("\n")).Select(f => "\"" + f.ColumnName.ToString() + "\"").ToArray();
                            names = string.Join("，", colNames);
                            if (colNames.Count() > 0)
                            {
                                throw new NotImplementedException(string.Format("列名存在换行符\n：[{0}]，请删除或修改后再创建", names));
                            }
                        }
                        break;
                    case ".img":
                    case ".tif":
                    case ".jpg":
                        // .img, .tif and .jpg all go to the raster converter. Other raster
                        // extensions are not matched and give null.
                        ImageConversion _ImageConversion = new ImageConversion();
                        if (_ImageConversion.Open(fileName, progressHandler))
                        {
                            _conversion = _ImageConversion;
                        }
                        break;
                    case ".dwg":
                        DwgConversion _DwgConversion = new DwgConversion();
                        if (_DwgConversion.Open(fileName, progressHandler))
                        {
                            _conversion = _DwgConversion;
                        }
                        break;
                }
            }
            return _conversion;
        }

        /// <summary>
        /// Highest total progress reported by DoCreateTilesProcess so far. A new total is reported
        /// only when it beats this value, so the shown progress never moves backwards while several
        /// workers report at once.
        /// </summary>
        private double peakProgress = 4;
        /// <summary>
        /// Percentage reserved before the tile workers start. The workers share the remaining 100
        /// minus this value, which is 96 here, through Config.increment.
        /// </summary>
        private int baseProgress = 4;


        /// <summary>
        /// 创建soly
        /// </summary>
        /// <param name="solyPath"></param>
        /// <param name="passWords"></param>
        public static void CreateSoly(string solyPath, string passWords, IFeatureConfig _config = null)
        {
            // Creates an empty database file at solyPath and keys it when a password is given. It
            // then builds the tile, metadata, geometry, attribute, card and picture schema inside
            // one transaction.
            SQLiteConnection.CreateFile(solyPath);
            string connStr = "Data Source=" + solyPath + " ";
            using (SQLiteConnection conn = new SQLiteConnection(connStr))
            {
                conn.Open();
                if (!string.IsNullOrEmpty(passWords))
                {
                    // Setting the key right after opening, before any table exists, means every
                    // page written below is encrypted with it.
                    conn.ChangePassword(passWords);

                }
                using (SQLiteCommand comm = new SQLiteCommand(conn))
                {
                    comm.CommandText = "PRAGMA cache_size =8000;PRAGMA journal_mode =OFF;PRAGMA synchronous = OFF";
                    comm.ExecuteNonQuery();
                    using (SQLiteTransaction tran = conn.BeginTransaction())
                    {
                        StringBuilder _StringBuilder = new StringBuilder();
                        // images stores each picture once under its tile_id, and map places tile
                        // ids on the zoom/column/row grid. Because images.tile_id has a unique
                        // index and map.tile_id a non-unique one, several grid cells can point at
                        // one stored picture.
                        _StringBuilder.Append("CREATE TABLE images(tile_data BLOB,tile_id TEXT);");
                        _StringBuilder.Append("CREATE TABLE map(zoom_level INTEGER,tile_column INTEGER,tile_row INTEGER,tile_id TEXT);");
                        _StringBuilder.Append("CREATE TABLE metadata(name TEXT,value TEXT);");
                        _StringBuilder.Append("CREATE TABLE geometry(sp_id INTEGER,shape BLOB,xmin DOUBLE,ymin DOUBLE,zmin DOUBLE,xmax DOUBLE,ymax DOUBLE,zmax DOUBLE);");
                        // With an FTS config, the attribute table and its unique sp_id index are
                        // both left out. A null config counts as non-FTS.
                        if (_config == null || !_config.IsFTS)
                        {
                            _StringBuilder.Append("CREATE TABLE attribute(sp_id INTEGER,dtTime TEXT,dtPic TEXT,dtDoc TEXT,dtMark TEXT,dtVersion TEXT,dtAuthor TEXT);");
                        }
                        _StringBuilder.Append("CREATE TABLE attributeplus(dtColor TEXT,dtDepth DOUBLE,dtFlag INTEGER,dtTime TEXT);");
                        _StringBuilder.Append("CREATE TABLE card(sp_id INTEGER,name TEXT,image BLOB,frame TEXT,parent INTEGER);");
                        _StringBuilder.Append("CREATE TABLE picture (pic_id TEXT NOT NULL,pic_value BLOB,pic_x REAL,pic_y REAL,pic_z REAL,pic_angle REAL, PRIMARY KEY(pic_id)); ");

                        comm.CommandText = _StringBuilder.ToString();
                        comm.ExecuteNonQuery();

                        _StringBuilder = new StringBuilder();
                        // The tiles view joins map to images on tile_id, giving one row per grid
                        // cell together with its picture data.
                        _StringBuilder.Append("CREATE VIEW tiles AS SELECT map.zoom_level AS zoom_level, map.tile_column AS tile_column, map.tile_row AS tile_row, images.tile_data AS tile_data\r\n                        FROM map JOIN images ON images.tile_id = map.tile_id;");
                        if (_config == null || !_config.IsFTS)
                        {
                            _StringBuilder.Append("CREATE UNIQUE INDEX attribute_id ON attribute (sp_id);");
                        }
                        _StringBuilder.Append("CREATE UNIQUE INDEX images_id ON images (tile_id);");
                        _StringBuilder.Append("CREATE UNIQUE INDEX map_index ON map (zoom_level, tile_column, tile_row);");
                        _StringBuilder.Append("CREATE INDEX map_id ON map (tile_id);");
                        _StringBuilder.Append("CREATE UNIQUE INDEX name ON metadata (name);");
                        _StringBuilder.Append("CREATE UNIQUE INDEX geometry_id ON geometry (sp_id);");
                        _StringBuilder.Append("CREATE INDEX geometry_extent ON geometry (xmin,ymin,xmax,ymax);");

                        comm.CommandText = _StringBuilder.ToString();
                        comm.ExecuteNonQuery();
                        // All tables, the view and the indexes are committed together. An
                        // exception before this point disposes the transaction uncommitted, which
                        // rolls it back.
                        tran.Commit();
                    }
                }
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// 创建soly fts文件
        /// </summary>
        /// <param name="solyPath"></param>
        /// <param name="passWords"></param>
        public static void CreateSolyFTS(string solyPath, string passWords)
        {

            // Builds exactly the schema CreateSoly builds with an FTS config: the same tables,
            // view and indexes, without the attribute table and its index.
            SQLiteConnection.CreateFile(solyPath);
            string connStr = "Data Source=" + solyPath + " ";

            using (SQLiteConnection conn = new SQLiteConnection(connStr))
            {
                conn.Open();
                if (!string.IsNullOrEmpty(passWords))
                {
                    conn.ChangePassword(passWords);
                }
                using (SQLiteCommand comm = new SQLiteCommand(conn))
                {
                    comm.CommandText = "PRAGMA cache_size =8000;PRAGMA journal_mode =OFF;PRAGMA synchronous = OFF";
                    comm.ExecuteNonQuery();

                    using (SQLiteTransaction tran = conn.BeginTransaction())
                    {
                        StringBuilder _StringBuilder = new StringBuilder();
                        _StringBuilder.Append("CREATE TABLE images(tile_data BLOB,tile_id TEXT);");
                        _StringBuilder.Append("CREATE TABLE map(zoom_level INTEGER,tile_column INTEGER,tile_row INTEGER,tile_id TEXT);");
                        _StringBuilder.Append("CREATE TABLE metadata(name TEXT,value TEXT);");
                        _StringBuilder.Append("CREATE TABLE geometry(sp_id INTEGER,shape BLOB,xmin DOUBLE,ymin DOUBLE,zmin DOUBLE,xmax DOUBLE,ymax DOUBLE,zmax DOUBLE);");
                        _StringBuilder.Append("CREATE TABLE attributeplus(dtColor TEXT,dtDepth DOUBLE,dtFlag INTEGER,dtTime TEXT);");
                        _StringBuilder.Append("CREATE TABLE card(sp_id INTEGER,name TEXT,image BLOB,frame TEXT,parent INTEGER);");
                        _StringBuilder.Append("CREATE TABLE picture (pic_id TEXT NOT NULL,pic_value BLOB,pic_x REAL,pic_y REAL,pic_z REAL,pic_angle REAL, PRIMARY KEY(pic_id)); ");

                        comm.CommandText = _StringBuilder.ToString();
                        comm.ExecuteNonQuery();

                        _StringBuilder = new StringBuilder();
                        _StringBuilder.Append("CREATE VIEW tiles AS SELECT map.zoom_level AS zoom_level, map.tile_column AS tile_column, map.tile_row AS tile_row, images.tile_data AS tile_data\r\n                        FROM map JOIN images ON images.tile_id = map.tile_id;");

                        _StringBuilder.Append("CREATE UNIQUE INDEX images_id ON images (tile_id);");
                        _StringBuilder.Append("CREATE UNIQUE INDEX map_index ON map (zoom_level, tile_column, tile_row);");
                        _StringBuilder.Append("CREATE INDEX map_id ON map (tile_id);");
                        _StringBuilder.Append("CREATE UNIQUE INDEX name ON metadata (name);");
                        _StringBuilder.Append("CREATE UNIQUE INDEX geometry_id ON geometry (sp_id);");
                        _StringBuilder.Append("CREATE INDEX geometry_extent ON geometry (xmin,ymin,xmax,ymax);");

                        comm.CommandText = _StringBuilder.ToString();
                        comm.ExecuteNonQuery();
                        tran.Commit();
                    }
                }
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// 获取缩放系数
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        protected double GetScaleFactor(int level, double semimajor)
        {
            double _DpiScale = 0.0;
            double _screenDpi = 96.0;
            // Reads the horizontal DPI of the screen device context, replacing the default of 96,
            // so the result depends on the display the process runs on.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                _screenDpi = g.DpiX;
            }

            // Ground size of one pixel at this level, for 256-pixel tiles spanning the equator's
            // circumference. With semimajor 6378137 this is about 156543.03 metres at level 0, and
            // it halves with each level.
            double resolution = 2 * Math.PI * semimajor / (256.0 * Math.Pow(2.0, level));
            // Multiplying by pixels per inch and dividing by 0.0254 metres per inch gives the
            // scale denominator: at level 0, 156543.03 × 96 / 0.0254 ≈ 591,658,700.
            _DpiScale = resolution * _screenDpi / 0.0254;
            return _DpiScale;
        }

        protected void DeleteSolyAndTmpFiles(string solyPath)
        {
            // Deletes every file in the package's folder whose name begins with the package file
            // name. That covers the package itself and worker packages such as out.soly_0 and
            // out.soly_1, and also any other file sharing that prefix, such as out.soly.bak.
            string solyFileName = Path.GetFileName(solyPath);
            string[] files = Directory.GetFiles(Path.GetDirectoryName(solyPath));
            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                if (fileName.StartsWith(solyFileName))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// 将bitmap转换为buffer
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        public static byte[] BitmapToBuffer(Bitmap bmp, int nodata = -1,bool isShp = false)
        {

            // Encodes a tile as image bytes, choosing PNG or JPEG by transparency. It returns null
            // for pixel formats other than 32bpp ARGB and 24bpp RGB, and for a 32bpp tile that
            // turns out fully transparent.
            byte[] imgByte = null;
            switch (bmp.PixelFormat)
            {
                case PixelFormat.Format32bppArgb:
                    Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                    // Locked for read-write because the loop below edits pixels in place. After
                    // this call the caller's bitmap itself carries the new transparency and the
                    // white fill.
                    BitmapData bitmapData = bmp.LockBits(rect, ImageLockMode.ReadWrite, bmp.PixelFormat);
                    int bytesPerPixel = 4; // 根据你的图像格式调整字节数
                    // Extra bytes at the end of each scan line. They are added after every row so
                    // that ptr lands on the first pixel of the next row.
                    int rowPadding = bitmapData.Stride - (bmp.Width * bytesPerPixel);
                    unsafe
                    {
                        // In 32bpp ARGB memory each pixel is laid out as B, G, R, A, so ptr[3] is
                        // the alpha byte and ptr[0] to ptr[2] are the colour channels.
                        byte* ptr = (byte*)bitmapData.Scan0;
                        int transparentCount = 0;
                        bool isRgbShp = false;
                        // The walk covers a fixed 256 × 256 pixels, taking the tile size as given
                        // rather than reading bmp.Width and bmp.Height; the 65536 tested below
                        // equals 256 × 256.
                        for (int i = 0; i < 256; i++)
                        {
                            for (int j = 0; j < 256; j++)
                            {
                                // Tested before any alpha edit below, so isRgbShp reflects only
                                // the source alpha. Any originally semi-transparent pixel forces
                                // PNG for a shapefile tile.
                                if (isShp && ptr[3] < 255)
                                {
                                    isRgbShp = true;
                                }
                                // A nodata of -2 treats pure black, pure white and the 254 grey as
                                // no-data. For example, a pixel (254, 254, 254, 255) gets alpha 0.
                                if (nodata == -2)
                                {
                                    if (ptr[0] == 0 && ptr[1] == 0 && ptr[2] == 0 ||
                                        ptr[0] == 255 && ptr[1] == 255 && ptr[2] == 255 ||
                                        ptr[0] == 254 && ptr[1] == 254 && ptr[2] == 254)
                                    {
                                        ptr[3] = 0;
                                    }
                                }
                                // A byte never equals a negative int, so the default -1 and the -2
                                // mode never match here. A nodata of 0 turns pure black pixels
                                // transparent.
                                if (ptr[0] == nodata && ptr[1] == nodata && ptr[2] == nodata)
                                {
                                    ptr[3] = 0;
                                }
                                // Every fully transparent pixel, whether from the source or set
                                // above, has its colour forced to white, so it appears white if
                                // the tile is written as JPEG.
                                if (ptr[3] == 0)
                                {
                                    ptr[0] = 255;
                                    ptr[1] = 255;
                                    ptr[2] = 255;
                                    transparentCount++;
                                }

                                ptr += bytesPerPixel;

                            }
                            ptr += rowPadding;//挪动指针
                        }
                        bmp.UnlockBits(bitmapData);
                        using (MemoryStream m_stream = new MemoryStream())
                        {
                            int transparentLimit = 256;
                            // All 65536 pixels transparent means an empty tile, so null is
                            // returned. The bits are already unlocked, so the bitmap stays usable.
                            if (transparentCount == 65536) {
                                return imgByte; 
                            }
                            // More than 256 transparent pixels out of 65536 keeps alpha by writing
                            // PNG. With 256 or fewer, and no partial source alpha on a shapefile
                            // tile, the tile goes to JPEG, where those pixels show as white.
                            if (transparentCount > transparentLimit | isRgbShp) 
                            {
                                bmp.Save(m_stream, ImageFormat.Png);
                            }
                            else
                            {
                                bmp.Save(m_stream, ImageFormat.Jpeg);
                            }

                            // Copies the whole stream into an array of exact size. Resetting
                            // Position to 0 is needed because Save leaves the position at the end.
                            imgByte = new byte[m_stream.Length];
                            m_stream.Position = 0;
                            m_stream.Read(imgByte, 0, (int)m_stream.Length);
                            m_stream.Close();
                        }
                    }

                    break;
                // 24bpp has no alpha channel, so the tile is always written as JPEG without a
                // pixel pass.
                case PixelFormat.Format24bppRgb:
                        using (MemoryStream m_stream = new MemoryStream())
                        {
                            bmp.Save(m_stream, ImageFormat.Jpeg);

                            imgByte = new byte[m_stream.Length];
                            m_stream.Position = 0;
                            m_stream.Read(imgByte, 0, (int)m_stream.Length);
                            m_stream.Close();
                        }
                    break;
            }

            return imgByte;
        }

        /// <summary>
        /// 从指定左下右上方位获取索引行列范围
        /// </summary>
        /// <param name="semimajor">半长轴</param>
        /// <param name="level"></param>
        /// <param name="minX">最小X</param>
        /// <param name="minY">最小Y</param>
        /// <param name="maxX">最大X</param>
        /// <param name="maxY">最大Y</param>
        /// <param name="rowStart"></param>
        /// <param name="rowEnd"></param>
        /// <param name="colStart"></param>
        /// <param name="colEnd"></param>
        public static void GetExtentBound(bool isLatLon, double semimajor, int level, Extent extent, out int colStart, out int colEnd, out int rowStart, out int rowEnd)
        {
            // Delegates with the extent's corners, so both overloads give identical bounds.
            GetExtentBound(isLatLon, semimajor, level, extent.MinX, extent.MinY, extent.MaxX, extent.MaxY, out colStart, out colEnd, out rowStart, out rowEnd);

        }

        /// <summary>
        /// 从指定左下右上方位获取索引行列范围
        /// </summary>
        /// <param name="semimajor">半长轴</param>
        /// <param name="level"></param>
        /// <param name="minX">最小X</param>
        /// <param name="minY">最小Y</param>
        /// <param name="maxX">最大X</param>
        /// <param name="maxY">最大Y</param>
        /// <param name="rowStart"></param>
        /// <param name="rowEnd"></param>
        /// <param name="colStart"></param>
        /// <param name="colEnd"></param>
        public static void GetExtentBound(bool isLatLon, double semimajor, int level, double minX, double minY, double maxX, double maxY, out int colStart, out int colEnd, out int rowStart, out int rowEnd)
        {
            // Converts an extent into inclusive tile column and row ranges for one level. The
            // grid's origin is its top-left corner, and rows count downward from it.
            double tileWidth = 0.0;
            double startX = 0.0;
            double startY = 0.0;
            if (isLatLon)
            {
                tileWidth = LayerConversion.GetGeographicTileWidth(level);
                GetGeographicStartPositon(out startX, out startY);
            }
            else
            {
                tileWidth = LayerConversion.GetProjectionTileWidth(level, semimajor);
                GetProjectionStartPositon(out startX, out startY);
            }

            // Rows grow southward from startY, so maxY gives the first row and minY the last. For
            // lat/lon at level 1 (width 180, origin -180, 90), an extent from (-10, -5) to (10, 5)
            // gives rows 0..0 and columns floor(170/180) = 0 to floor(190/180) = 1, which is two
            // tiles.
            rowStart = (int)Math.Floor((startY - maxY) / tileWidth);
            rowEnd = (int)Math.Floor((startY - minY) / tileWidth); ;
            colStart = (int)Math.Floor((minX - startX) / tileWidth);
            colEnd = (int)Math.Floor((maxX - startX) / tileWidth);
        }

        /// <summary>
        /// 获取切片总数量
        /// </summary>
        /// <param name="extent"></param>
        /// <param name="minLevel"></param>
        /// <param name="maxLevel"></param>
        /// <returns></returns>
        protected static int GetTilesCount(bool isLatLon, double semimajor, Extent extent, int minLevel, int maxLevel)
        {
            // Counts tiles by visiting every cell of each level's inclusive grid range, so each
            // level adds (rowEnd − rowStart + 1) × (colEnd − colStart + 1). The example extent in
            // GetExtentBound counts 2 at level 1, and an inverted range adds nothing.
            int count = 0;
            for (int level = minLevel; level <= maxLevel; level++)
            {
                int colStart, colEnd, rowStart, rowEnd;
                LayerConversion.GetExtentBound(isLatLon, semimajor, level, extent, out colStart, out colEnd, out rowStart, out rowEnd);
                for (int i = rowStart; i <= rowEnd; i++)
                {
                    for (int j = colStart; j <= colEnd; j++)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// 获取切片总数量
        /// </summary>
        /// <param name="extent"></param>
        /// <param name="minLevel"></param>
        /// <param name="maxLevel"></param>
        /// <returns></returns>
        protected int GetTilesCount(Extent extent, int minLevel, int maxLevel)
        {
            // Works from the extent's size alone: for each level it multiplies ceil(extent height
            // / tile width) by ceil(extent width / tile width). Where the extent sits on the grid
            // is ignored, so the result can differ from the static overload; the 20 × 10 degree
            // extent above gives 1 × 1 = 1 here against 2 there.
            int count = 0;
            double startX = 0.0, startY = 0.0;
            GetStartPosition(out startX, out startY);
            for (int i = minLevel; i <= maxLevel; i++)
            {
                double tileWidth = this.GetTileWidth(i);
                int rowCount = (int)Math.Ceiling((extent.MaxY - extent.MinY) / tileWidth);
                int colCount = (int)Math.Ceiling((extent.MaxX - extent.MinX) / tileWidth);
                count += rowCount * colCount;
            }
            return count;
        }

        /// <summary>
        /// 获取切片总数量
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="minLevel"></param>
        /// <param name="maxLevel"></param>
        /// <returns></returns>
        protected int GetTilesCount(IDataSet dataset, int minLevel, int maxLevel)
        {
            // Counts on the dataset's extent, using the same size-based rule as the Extent
            // overload.
            int count = this.GetTilesCount(dataset.Extent, minLevel, maxLevel);
            return count;
        }

        /// <summary>
        /// 获取xy坐标起始坐标
        /// </summary>
        /// <param name="originX"></param>
        /// <param name="originY"></param>
        public void GetStartPosition(out double originX, out double originY)
        {
            // Grid origin by the configured unit: degrees start at (-180, 90) and metres at (0,
            // 10000000). Any other unit falls back to (0, 0).
            switch (Config.Projection.Unit)
            {
                case Units.DecimalDegrees:
                    originX = -180;
                    originY = 90;
                    break;
                case Units.Meters:
                    originX = 0;
                    originY = 10000000;
                    break;
                default:
                    originX = 0;
                    originY = 0;
                    break;
            }
        }

        /// <summary>
        /// Top-left corner of the geographic grid, fixed regardless of Config. It matches the
        /// degree branch of GetStartPosition.
        /// </summary>
        public static void GetGeographicStartPositon(out double originX, out double originY)
        {
            originX = -180;
            originY = 90;
        }

        /// <summary>
        /// Projected grid origin used by the static helpers. It matches the metre branch of
        /// GetStartPosition.
        /// </summary>
        public static void GetProjectionStartPositon(out double originX, out double originY)
        {
            originX = 0;
            originY = 10000000;
        }

        /// <summary>
        /// Picks the tile width for the configured unit. Units other than degrees and metres leave
        /// it at 0.
        /// </summary>
        public double GetTileWidth(int level)
        {
            double tileWidth = 0.0;
            switch (Config.Projection.Unit)
            {
                case Units.DecimalDegrees:
                    tileWidth = GetGeographicTileWidth(level);
                    break;
                case Units.Meters:
                    var semimajor = Config.Projection.Semimajor;
                    tileWidth = GetProjectionTileWidth(level, semimajor);
                    break;
            }
            return tileWidth;
        }

        /// <summary>
        /// The full 360 degrees split into 2^level tiles: level 0 is 360 and level 2 is 90.
        /// </summary>
        public static double GetGeographicTileWidth(int level)
        {
            return 360 / Math.Pow(2.0, level);
        }

        /// <summary>
        /// The circumference 2π × semimajor split into 2^level tiles. With 6378137, level 0 is
        /// about 40,075,016.7 metres and level 1 about 20,037,508.3.
        /// </summary>
        public static double GetProjectionTileWidth(int level, double semimajor)
        {
            return 2 * Math.PI * semimajor / Math.Pow(2.0, level);
        }

        /// <summary>
        /// 分配到其他进程进行切片处理的层级范围
        /// </summary>
        /// <returns></returns>
        public static List<LevelRange> AllotTaskLevelRange(bool isLatLon,double semimajor,Extent extent, int minLevel, int maxLevel)
        {
            // Splits the tiles of all levels into runs of consecutive tiles in level, row, column
            // order, about one run per processor. Each LevelRange keeps the level, row and column
            // of its first and last tile, and WriteImagesTableByProcess gives each range to one
            // worker.
            List<LevelRange> levelTasks = new List<LevelRange>();
            int processorCount = Environment.ProcessorCount;
            double startX = 0.0, startY = 0.0;
            if (isLatLon)
            {
                GetGeographicStartPositon(out startX, out startY);
            }
            else
            {
                GetProjectionStartPositon(out startX, out startY);
            }

            int tilesCount = GetTilesCount(isLatLon, semimajor, extent, minLevel, maxLevel);

            // The run length is the integer share plus one, so there are never more runs than
            // processors. For example, 10 tiles on 4 processors gives 10/4 = 2.5, truncated to 2,
            // plus 1 = 3, which yields runs of 3, 3, 3 and 1. Zero tiles gives no runs.
            int singleTasksCount = (int)((double)tilesCount / processorCount) + 1;

            int innnerCount = 0;
            LevelRange levelTask = null;
            for (int i = minLevel; i <= maxLevel; i++)
            {
                int colStart, colEnd, rowStart, rowEnd;
                GetExtentBound(isLatLon, semimajor, i, extent, out colStart, out colEnd, out rowStart, out rowEnd);
                // When an open run crosses into a new level or row, its end is moved there first.
                // MaxLevelCol follows each tile, so when a run closes its Max fields point at its
                // last tile.
                if (levelTask != null)
                {
                    levelTask.MaxLevel = i;
                }
                for (int j = rowStart; j <= rowEnd; j++)
                {
                    if (levelTask != null)
                    {
                        levelTask.MaxLevelRow = j;
                    }
                    for (int k = colStart; k <= colEnd; k++)
                    {
                        if (levelTask == null)
                        {
                            levelTask = new LevelRange()
                            {
                                MinLevel = i,
                                MaxLevel = i,
                                MinLevelRow = j,
                                MinLevelCol = k,
                                MaxLevelRow = j,
                                MaxLevelCol = k
                            };
                            levelTasks.Add(levelTask);
                        }
                        else
                        {
                            levelTask.MaxLevelCol = k;
                        }
                        innnerCount++;
                        // The run closes at exactly singleTasksCount tiles, so the next tile
                        // starts a new LevelRange, even in the middle of a row.
                        if (innnerCount == singleTasksCount)
                        {
                            innnerCount = 0;
                            levelTask = null;
                        }
                    }
                }
            }
            return levelTasks;
        }

        /// <summary>
        /// 根据余数法均分切片任务
        /// </summary>
        /// <param name="extent"></param>
        /// <param name="minLevel"></param>
        /// <param name="maxLevel"></param>
        /// <returns></returns>
        protected List<List<TaskArgs>> AllocTasks(Extent extent, int minLevel, int maxLevel)
        {
            // Splits tiles into about one list per processor. Each inner list holds TaskArgs
            // blocks for consecutive levels. A new list starts after every singleTasksCount tiles,
            // and each new level adds its block to the last list.
            List<List<TaskArgs>> tasks = new List<List<TaskArgs>>();

            int processorCount = Environment.ProcessorCount;

            double startX = 0.0, startY = 0.0;
            GetStartPosition(out startX, out startY);
            int tilesCount = this.GetTilesCount(extent, minLevel, maxLevel);
            int singleTasksCount = tilesCount / processorCount + 1;
            int innnerCount = 0;
            int totalCount = 0;
            for (int i = minLevel; i <= maxLevel; i++)
            {
                double tileWidth = this.GetTileWidth(i);
                int rowStart = (int)Math.Floor((startY - extent.MaxY) / tileWidth);
                int rowEnd = (int)Math.Floor((startY - extent.MinY) / tileWidth);
                int colStart = (int)Math.Floor((extent.MinX - startX) / tileWidth);
                int colEnd = (int)Math.Floor((extent.MaxX - startX) / tileWidth);
                // Each level opens with a one-tile block at its first cell. RowEnd and ColEnd then
                // move to every tile visited, so they end at the last row and at the last column
                // reached in it.
                TaskArgs taskArgs = new TaskArgs()
                {
                    Level = i,
                    ColStart = colStart,
                    RowStart = rowStart,
                    ColEnd = colStart,
                    RowEnd = rowStart
                };
                if (tasks.Count == 0)
                {
                    List<TaskArgs> taskArgsList = new List<TaskArgs>();
                    taskArgsList.Add(taskArgs);
                    tasks.Add(taskArgsList);
                }
                else
                {
                    tasks[tasks.Count - 1].Add(taskArgs);
                }
                for (var j = rowStart; j <= rowEnd; j++)
                {
                    taskArgs.RowEnd = j;
                    for (var k = colStart; k <= colEnd; k++)
                    {
                        taskArgs.ColEnd = k;
                        innnerCount++;
                        totalCount++;
                        // When a list fills and counted tiles remain, the next block starts in a
                        // new list at the following column of the same row.
                        if (innnerCount == singleTasksCount)
                        {
                            innnerCount = 0;
                            if (totalCount < tilesCount)
                            {
                                taskArgs = new TaskArgs()
                                {
                                    Level = i,
                                    ColStart = k + 1,
                                    RowStart = j,
                                    ColEnd = k + 1,
                                    RowEnd = j
                                };
                                List<TaskArgs> taskArgsList = new List<TaskArgs>();
                                taskArgsList.Add(taskArgs);
                                tasks.Add(taskArgsList);
                            }
                        }
                    }
                }
            }
            return tasks;
        }




        /// <summary>
        /// 写切片
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tiles"></param>
        public static void WriteTiles(SQLiteConnection conn, List<TileInfo> tiles, CancellationTokenSource cancellationTokenSource = null)
        {
            // Inserts each tile with one two-statement command: the picture goes into images and
            // its grid position into map, linked by the same tile_id. The parameters are created
            // once and only their values change per tile.
            using (var cmd = new SQLiteCommand(conn))
            {
                using (var trans = conn.BeginTransaction())
                {
                    var sb = new StringBuilder();
                    sb.Append("INSERT INTO images VALUES(@tile_data,@tile_id);");
                    sb.Append("INSERT INTO map VALUES(@zoom_level,@tile_column,@tile_row,@tile_id)");
                    cmd.CommandText = sb.ToString();

                    var fmt_data = cmd.Parameters.Add("tile_data", DbType.Binary);
                    var fmt_id = cmd.Parameters.Add("tile_id", DbType.String);
                    var fmt_zoom = cmd.Parameters.Add("zoom_level", DbType.Int32);
                    var fmt_column = cmd.Parameters.Add("tile_column", DbType.Int32);
                    var fmt_row = cmd.Parameters.Add("tile_row", DbType.Int32);

                    foreach (var tileInfo in tiles)
                    {
                        // Stops at the first tile after a cancellation request. The commit below
                        // is then skipped, so disposing the transaction rolls back every row
                        // written in this call.
                        if (cancellationTokenSource?.IsCancellationRequested == true)
                        {
                            break;
                        }
                        fmt_data.Value = tileInfo.imgByte;
                        fmt_id.Value = tileInfo.GUID;
                        fmt_zoom.Value = tileInfo.zoom_level;
                        fmt_column.Value = tileInfo.column;
                        fmt_row.Value = tileInfo.row;
                        cmd.ExecuteNonQuery();
                    }
                    if (cancellationTokenSource?.IsCancellationRequested != true)
                    {
                        trans.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// 向soly添加tmpsoly的切片数据
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tmpSolyPath"></param>
        protected void AppendTmpSolyData(SQLiteConnection conn, string tmpSolyPath, string passWords)
        {
            // A missing worker package is skipped without error, so there is nothing to merge.
            if (!File.Exists(tmpSolyPath))
            {
                return;
            }
            using (var comm = new SQLiteCommand(conn))
            {
                // Attaches the worker package under the alias db2 with its own key, so INSERT ...
                // SELECT can read its tables through the main connection.
                comm.CommandText = "ATTACH DATABASE @tmpSolyPath as db2  key @passWords";
                comm.Parameters.AddWithValue("@tmpSolyPath", tmpSolyPath);
                comm.Parameters.AddWithValue("@passWords", passWords ?? string.Empty);
                comm.ExecuteNonQuery();
                comm.Parameters.Clear();

                // Copies rows by position with SELECT *, which matches because both files come
                // from CreateSoly with the same column order. A tile_id or grid cell already
                // present in the main tables trips the unique index and throws.
                comm.CommandText = "INSERT INTO images SELECT * FROM db2.images;INSERT INTO map SELECT * FROM db2.map";
                comm.ExecuteNonQuery();

                // Detaching releases the worker file so the caller can delete it afterwards.
                comm.CommandText = "DETACH DATABASE db2";
                comm.ExecuteNonQuery();
                comm.Dispose();
            }
        }

        protected static string GetGUID()
        {
            // A fresh GUID string, giving each tile a unique tile_id across all workers.
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// 获取切片分辨率
        /// </summary>
        /// <param name="minLevel"></param>
        /// <param name="maxLevel"></param>
        /// <param name="projectionInfo"></param>
        /// <returns></returns>
        protected string GetGroundResolutions(int minLevel, int maxLevel, ZalvaTia.DataProcess.Configs.ProjectionClass projectionInfo)
        {
            // Builds a JSON array with one [level, resolution, scale] entry per level from
            // minLevel to maxLevel, using the screen DPI. The array is empty when minLevel is
            // greater than maxLevel.
            double screenDpi = 96.0;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                screenDpi = g.DpiX;
            }

            var resolutions = new List<List<object>>();
            for (int i = minLevel; i <= maxLevel; i++)
            {
                var cell = new List<object>();
                double resolution = 0.0;
                double scale = 0.0;
                switch (projectionInfo.Unit)
                {
                    case Units.DecimalDegrees:
                        // Degrees per pixel for 256-pixel tiles: level 0 gives 360 / 256 =
                        // 1.40625.
                        resolution = 360 / (256.0 * Math.Pow(2.0, i));
                        scale = resolution * screenDpi / 2.2817208216987997E-07;
                        break;
                    // The metre branch uses the same resolution and scale formula as
                    // GetScaleFactor. Units other than degrees and metres leave both values at 0.
                    case Units.Meters:
                        var semimajor = projectionInfo.Semimajor;
                        resolution = 2 * Math.PI * semimajor / (256.0 * Math.Pow(2.0, i));
                        scale = resolution * screenDpi / 0.0254;
                        break;
                }
                cell.Add(i);
                cell.Add(resolution);
                cell.Add(scale);
                resolutions.Add(cell);
            }
            JavaScriptSerializer js = new JavaScriptSerializer();
            return js.Serialize(resolutions);
        }

        /// <summary>
        /// Produces the same JSON as the overload above, but chooses the branch by IsLatLon and
        /// takes the radius from the datum's spheroid instead of a configured semimajor.
        /// </summary>
        protected string GetGroundResolutions(int minLevel, int maxLevel, ProjectionInfo projectionInfo)
        {
            double screenDpi = 96.0;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                screenDpi = g.DpiX;
            }

            var resolutions = new List<List<object>>();
            for (int i = minLevel; i <= maxLevel; i++)
            {
                var cell = new List<object>();
                double resolution = 0.0;
                double scale = 0.0;
                if (projectionInfo.IsLatLon)
                {
                    resolution = 360 / (256.0 * Math.Pow(2.0, i));
                    scale = resolution * screenDpi / 2.2817208216987997E-07;
                }
                else
                {
                    var semimajor = projectionInfo.GeographicInfo.Datum.Spheroid.EquatorialRadius;
                    resolution = 2 * Math.PI * semimajor / (256.0 * Math.Pow(2.0, i));
                    scale = resolution * screenDpi / 0.0254;
                }
                cell.Add(i);
                cell.Add(resolution);
                cell.Add(scale);
                resolutions.Add(cell);
            }
            JavaScriptSerializer js = new JavaScriptSerializer();
            return js.Serialize(resolutions);
        }

        /// <summary>
        /// 加锁
        /// </summary>
        /// <param name="solyPath"></param>
        /// <returns></returns>
        public static SQLiteConnection OpenSoly(string solyPath, string passWords)
        {
            string connStr = "Data Source=" + solyPath;
            SQLiteConnection conn = new SQLiteConnection(connStr);
            // The key is set before Open so the encrypted file can be read from the first query.
            conn.SetPassword(passWords);
            conn.Open();


            using (var comm = new SQLiteCommand(conn))
            {
                comm.CommandText = "PRAGMA cache_size =8000;PRAGMA journal_mode =OFF;PRAGMA synchronous = OFF";
                comm.ExecuteNonQuery();
            }
            return conn;
        }

        public virtual bool Open(string fileName, IProgressHandler progressHandler)
        {
            // The base implementation rejects every file. OpenFile calls this on the concrete
            // converters and treats false as a failed open.
            throw new NotSupportedException();
        }

        public void DoCreateTilesProcess(string exePath, string args, SQLiteConnection conn, string tmpSolyPath, string passWords, ConcurrentDictionary<string, double> progressDic, ConcurrentDictionary<string, Process> processesDic, ReportProgressHandler reportProgressHandler = null, CancellationTokenSource cancellationTokenSource = null)
        {
            // Resets the shared peak to the base share before this worker starts. All worker
            // threads share one peakProgress and one progressDic.
            peakProgress = baseProgress;
            var m_Process = new Process();
            m_Process.StartInfo.FileName = exePath;
            m_Process.StartInfo.Arguments = args;
            // Standard output is redirected because it carries the worker's progress lines, and
            // that redirection requires UseShellExecute to be false.
            m_Process.StartInfo.UseShellExecute = false;
            m_Process.StartInfo.CreateNoWindow = true;
            m_Process.StartInfo.RedirectStandardOutput = true;
            m_Process.Start();
            // Registered under its package path so that cancellation can kill it and
            // WriteImagesTableByProcess can dispose it. If the path already has an entry, that
            // entry is kept.
            processesDic.AddOrUpdate(tmpSolyPath, m_Process, (key, value) =>
            {
                return value;
            });

            string line = string.Empty;
            double totalProgress = 0.0;
            string progressKey = string.Empty;
            string progressValue = string.Empty;

            // Takes the worker number from the package name: out.soly_2 has the extension .soly_2,
            // and the part after '_' is 2.
            string workerIndex = Path.GetExtension(tmpSolyPath).Split('_')[1];
            // Loops until the worker closes its output, which keeps this thread, and the merge
            // that follows, waiting until the worker has finished writing.
            while (!m_Process.StandardOutput.EndOfStream)
            {
                if (cancellationTokenSource?.IsCancellationRequested == true)
                {
                    // Cancellation kills every worker stored so far, not just this one, so a
                    // single check stops the whole run. Each thread then reads its own worker's
                    // output to the end, and the processes are released once all threads are done.
                    foreach (var child in processesDic)
                    {
                        if (!child.Value.HasExited)
                        {

                            child.Value.Kill();
                        }
                    }
                    return;
                }
                line = m_Process.StandardOutput.ReadLine();
                Console.WriteLine(workerIndex + "：" + line);

                // Only lines containing ",increment" carry progress. Their first comma field,
                // prefixed with the worker number, names the entry, and the second field is parsed
                // as that entry's current amount, replacing any earlier one.
                if (line.Contains(",increment"))
                {
                    progressKey = workerIndex + "_" + line.Split(',')[0];
                    progressValue = line.Split(',')[1];
                    if (progressDic.ContainsKey(progressKey))
                    {
                        progressDic[progressKey] = double.Parse(progressValue);

                    }
                    else
                    {
                        progressDic.AddOrUpdate(progressKey, double.Parse(progressValue), (key, value) =>
                        {
                            return value;
                        });
                    }
                    // The total is the base share plus every entry from every worker; for example,
                    // base 4 plus entries of 24 and 12 gives 40.
                    totalProgress = 0;
                    totalProgress += baseProgress;
                    foreach (var workerProgress in progressDic.Values)
                    {
                        totalProgress += workerProgress;
                    }
                    // The compare and the update of peakProgress are locked together, so two
                    // threads cannot both report and the reported value only rises.
                    lock (progressDic)
                    {
                        if (totalProgress > peakProgress)
                        {
                            peakProgress = totalProgress;
                            reportProgressHandler?.Invoke("写入图形信息", (int)Math.Floor(peakProgress), 100);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Replaces spaces with _space so a path passes through the comma-joined worker arguments
        /// as a single command-line token; "my map.shp" becomes "my_spacemap.shp".
        /// TmpStringToFileName reverses this.
        /// </summary>
        public static string FileNameToTmpString(string filePath)
        {
            return filePath.Replace(" ", "_space");
        }

        /// <summary>
        /// Inverse of FileNameToTmpString: each _space becomes a space again.
        /// </summary>
        public static string TmpStringToFileName(string tmpString)
        {
            return tmpString.Replace("_space", " ");
        }

        /// <summary>
        /// Splits the level range into runs and starts one worker executable per run, each writing
        /// its own package named solyPath_index. Each finished package is merged into mainConn and
        /// then deleted.
        /// </summary>
        public void WriteImagesTableByProcess(SQLiteConnection mainConn, string solyPath, string passWords, Extent extent, ReportProgressHandler reportProgressHandler = null, CancellationTokenSource cancellationTokenSource = null)
        {
            object lockObj = new object();
            Dictionary<string, string> argsParms = new Dictionary<string, string>();

            // Lat/lon mode means the configured unit is decimal degrees. This flag and semimajor
            // feed both the split and the worker arguments.
            var isLatLon = Config.Projection.Unit == Units.DecimalDegrees;

            var semimajor = Config.Projection.Semimajor;
            var levelRanges = AllotTaskLevelRange(isLatLon, semimajor, extent, Config.MinLevel, Config.MaxLevel);


            // Workers get the configuration from tmp.cfg beside the output. It is saved after
            // increment is set, so each run's share is in the file, and it is deleted once every
            // worker has finished.
            string configFilePath = Path.Combine(Path.GetDirectoryName(Config.OutPath), "tmp.cfg");
            // Each run gets an equal share of the non-base percentage: with a base of 4 and 4
            // runs, (100 − 4) / 4 = 24.
            Config.increment = (double)(100 - baseProgress) / levelRanges.Count;
            Config.SaveAs(configFilePath);
            foreach (var levelRange in levelRanges)
            {
                var index = levelRanges.IndexOf(levelRange);
                var targetSolyPath = string.Format("{0}_{1}", solyPath, index);
                // Each worker gets a fresh, empty package with the full schema. CreateSoly is
                // called here without a config, so the attribute table is always included.
                CreateSoly(targetSolyPath, passWords);

                // The arguments form one comma-joined string in a fixed order: layer, config,
                // output, password, min and max level, first column and row, last column and row,
                // lat/lon flag, and semimajor.
                var argParms = new StringBuilder();

                var layerPath = FileNameToTmpString(Config.LayerPath);
                argParms.Append(layerPath + ",");

                var configPath = FileNameToTmpString(configFilePath);
                argParms.Append(configPath + ",");

                var outPath = FileNameToTmpString(targetSolyPath);
                argParms.Append(outPath + ",");

                argParms.Append(FileNameToTmpString(passWords) + ",");
                argParms.Append(levelRange.MinLevel + ",");
                argParms.Append(levelRange.MaxLevel + ",");
                argParms.Append(levelRange.MinLevelCol + ",");
                argParms.Append(levelRange.MinLevelRow + ",");
                argParms.Append(levelRange.MaxLevelCol + ",");
                argParms.Append(levelRange.MaxLevelRow + ",");
                argParms.Append(isLatLon.ToString() + ",");
                argParms.Append(semimajor);

                // Keyed by package path, which DoCreateTilesProcess and the merge both use to find
                // the worker and its package.
                argsParms.Add(targetSolyPath, argParms.ToString());
            }

            ConcurrentDictionary<string, double> progressDic = new ConcurrentDictionary<string, double>();
            ConcurrentDictionary<string, Process> processesDic = new ConcurrentDictionary<string, Process>();

            // Runs one worker to the end, then merges its package. Without cancellation, the
            // package is deleted after merging.
            var action = new Action<KeyValuePair<string, string>>(item =>
            {
                if (cancellationTokenSource?.IsCancellationRequested != true)
                {
                    // The worker executable is looked up in the application's base directory.
                    string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalvaTia.DataProcess.Conversions.TileCreator.exe");
                    string tmpSolyPath = item.Key;

                    
                    DoCreateTilesProcess(filePath, item.Value, mainConn, tmpSolyPath, passWords, progressDic, processesDic, reportProgressHandler, cancellationTokenSource);


                    // All merges share one connection and the fixed alias db2, so only one attach,
                    // copy and detach may run at a time. The package of a cancelled run is not
                    // merged.
                    lock (lockObj)
                    {
                        if (cancellationTokenSource?.IsCancellationRequested != true)
                        {
                            AppendTmpSolyData(mainConn, tmpSolyPath, passWords);
                        }
                        //添加切片文件，生成solu文件后，将切片文件删除
                        File.Delete(tmpSolyPath);
                    }
                }
                else
                {
                    // A worker that a cancellation keeps from starting leaves no package behind.
                    File.Delete(item.Key);
                }

            });
            // Without fast mode the workers run one after another. Fast mode runs up to one worker
            // per processor at once, matching the processor-based split.
            if (!Config.UseFastMode)
            {
                foreach (var child in argsParms)
                {
                    action(child);
                }
            }
            else
            {
                Parallel.ForEach(argsParms, new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount }, item => action(item));
            }
            // Processes are disposed only after every worker thread has returned, so no thread
            // still reading a worker's output finds it disposed.
            foreach (var child in processesDic.Values)
            {
                child.Dispose();
            }

            File.Delete(configFilePath);
            reportProgressHandler?.Invoke("写入图形信息", baseProgress, 100);
        }
        /// <summary>
        /// Returns the package password according to the exact, case-sensitive extension: .db and
        /// .socg use fixed strings, .soly is built from the m_dog key or fetched online, and any
        /// other extension, including .SOLY, throws.
        /// </summary>
        public static string GetPassWords(string filePath)
        {
            string passWords = null;

            string guideName = Path.GetFileNameWithoutExtension(filePath);

            switch (Path.GetExtension(filePath))
            {
                case ".db":
                    passWords = "<db-password>";
                    break;
                case ".soly":
                    // Login is attempted on every call. AlreadyLoggedIn counts as success because
                    // m_dog is shared.
                    var dogStatus = m_dog.Login(SafeNetCode.Code);
                    if (dogStatus == DogStatus.StatusOk || dogStatus == DogStatus.AlreadyLoggedIn)
                    {
                        byte[] bt_organization = null;
                        byte[] bt_password = null;
                        string organizationString = "";
                        string passwordString = "";
                        DogFile dogFile_organization = null;
                        DogFile dogFile_password = null;
                        if (filePath.EndsWith(".spdm"))
                        {
                            bt_organization = new byte[12];
                            bt_password = new byte[8];
                            dogFile_organization = m_dog.GetFile(3562);
                            dogFile_password = m_dog.GetFile(2985);

                            dogFile_organization.Read(bt_organization, 0, 12);
                            dogFile_password.Read(bt_password, 0, 8);
                        }
                        else if (filePath.EndsWith(".spda") || filePath.EndsWith(".soly"))
                        {

                            bt_organization = new byte[8];
                            bt_password = new byte[16];

                            // For a .soly path, this branch reads 8 organization bytes and 16
                            // password bytes from two files on the key.
                            dogFile_organization = m_dog.GetFile(2246);
                            dogFile_password = m_dog.GetFile(1332);
                            dogFile_organization.Read(bt_organization, 0, 8);
                            dogFile_password.Read(bt_password, 0, 16);
                        }

                        // Bytes are decoded with the system's default code page, and every zero
                        // byte is removed so that padding does not enter the password.
                        organizationString = Encoding.Default.GetString(bt_organization).Replace("\0", "");
                        passwordString = Encoding.Default.GetString(bt_password).Replace("\0", "");
                        // When either value from the key is empty, the online password is used if
                        // the machine is connected and the login has not expired; offline, this
                        // throws.
                        if (organizationString == "" || passwordString == "")
                        {
                            if (IpHelper.IsConnectInternet())
                            {
                                //否则获取公共密码
                                if (!LoginHelper.LoginHasExpired())
                                {
                                    passWords = SolyManagement.GetPassWords(filePath);
                                }
                            }
                            else
                            {
                                throw new Exception("未检测到掌图软件狗，请插入后重试！");
                            }
                        }

                        m_dog.Decrypt(ref organizationString);
                        m_dog.Decrypt(ref passwordString);

                        // The password is the decrypted organization string, then the file name
                        // without its extension, then the decrypted password string; for map1.soly
                        // the middle part is "map1".
                        passWords = organizationString + guideName + passwordString;
                    }
                    else
                    {
                        // Without a working key: online with an unexpired login, the password is
                        // fetched from SolyManagement; online with an expired login, the result
                        // stays null; offline, this throws.
                        if (IpHelper.IsConnectInternet())
                        {
                            //否则获取公共密码
                            if (!LoginHelper.LoginHasExpired())
                            {
                                passWords = SolyManagement.GetPassWords(filePath);
                            }
                        }
                        else
                        {
                            throw new Exception("未检测到掌图软件狗，请插入后重试！");
                        }
                    }
                    break;
                case ".socg":
                    passWords = "<socg-password>";
                    break;
                default:
                    throw new Exception("请选择其他文件");

            }
            return passWords;
        }
    }
}
