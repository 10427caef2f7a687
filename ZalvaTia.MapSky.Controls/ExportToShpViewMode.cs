/*
 * Exports the layers the user picked in a dialog to shapefiles. The window binds to LayerItems and
 * the four commands. The constructor subscribes to each item's PropertyChanged: IsChecked changes
 * then raise a CheckedLayerItems notification, and IsSelected changes make Confirm's command
 * re-query whether it may run; Close removes those handlers. Confirm creates a timestamped folder
 * under SaveDirectory and opens each selected layer by its Name. For two project names it converts
 * the coordinates of a copy, then saves the layer as .shp and calls SavePicture to extract photos
 * and a CSV through the layer's SQLite connection. Problems are gathered in one StringBuilder and
 * shown in a single message at the end.
 */
using DotSpatial.Data;
using FirstFloor.ModernUI.Windows.Controls;
using Lorvatra;
using Lorvatra.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace ZalvaTia.MapSky.Controls
{
    /// <summary>
    /// 导出为shp窗口的视图模型
    /// </summary>
    public class ExportToShpViewMode : BaseViewModel
    {
        /// <summary>
        /// 图层项集合
        /// </summary>
        private ObservableCollection<LayerItem> _layerItems;

        /// <summary>
        /// 图层项集合
        /// </summary>
        public ObservableCollection<LayerItem> LayerItems
        {
            get { return _layerItems; }
            set
            {
                _layerItems = value;
                OnPropertyChanged("LayerItems");
            }
        }

        /// <summary>
        /// Backing field for SaveDirectory. The constructor sets it to a tmp subfolder named after
        /// the project under the application base directory, and the browse command can replace it.
        /// </summary>
        private string _saveDirectory;

        /// <summary>
        /// 选中的图层项集合
        /// </summary>
        public List<LayerItem> CheckedLayerItems
        {
            get
            {
                // Rebuilt on every read, so each caller gets its own snapshot list.
                // LayerItem_PropertyChanged raises a change notification for this property
                // whenever an item's IsChecked changes, which makes bindings read it again.
                return LayerItems.Where(x => x.IsChecked).ToList();
            }
        }

        /// <summary>
        /// Items with IsSelected set, which are the ones Confirm exports. Like CheckedLayerItems it
        /// is rebuilt on every read, so Confirm's loop walks a fixed list.
        /// </summary>
        public List<LayerItem> SelectedLayerItems
        {
            get { return LayerItems.Where(x => x.IsSelected).ToList(); }
        }

        /// <summary>
        /// 保存的目录
        /// </summary>
        public string SaveDirectory
        {
            get { return _saveDirectory; }
            set
            {
                _saveDirectory = value;
                OnPropertyChanged("SaveDirectory");
            }
        }

        /// <summary>
        /// 全选或全不选图层
        /// </summary>
        public DelegateCommand SelectedAllLayerCmd { get; private set; }

        /// <summary>
        /// 浏览目录命令
        /// </summary>
        public DelegateCommand BrowseSaveDirectoryCmd { get; private set; }

        /// <summary>
        /// 确定保存
        /// </summary>
        public DelegateCommand ConfirmCmd { get; private set; }

        /// <summary>
        /// 取消窗口
        /// </summary>
        public DelegateCommand CancelCmd { get; private set; }

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="layerItems"></param>
        public ExportToShpViewMode(string projectName, IEnumerable<LayerItem> layerItems)
        {
            // The collection is new, but it holds the caller's item objects. The handlers attached
            // below are therefore on shared instances and are removed again in Close.
            _layerItems = new ObservableCollection<LayerItem>(layerItems);
            // Example: a base directory ending in App and a project name P give App\tmp\P. Nothing
            // is created here; Confirm creates a timestamped subfolder beneath it.
            _saveDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp", projectName);

            // These subscriptions drive the CheckedLayerItems notification and the refresh of
            // Confirm's can-execute state.
            foreach (var layerItem in LayerItems)
            {
                layerItem.PropertyChanged += LayerItem_PropertyChanged;
            }

            SelectedAllLayerCmd = new DelegateCommand() { ExecuteCommand = SelectedAllLayer };
            BrowseSaveDirectoryCmd = new DelegateCommand() { ExecuteCommand = BrowseSaveDirectory };
            // Only Confirm has a can-execute rule; it is re-evaluated when an item's IsSelected
            // changes.
            ConfirmCmd = new DelegateCommand() { ExecuteCommand = Confirm, CanExecuteCommand = ConfirmCmdCanExecute };
            CancelCmd = new DelegateCommand() { ExecuteCommand = Cancel };
        }

        /// <summary>
        /// 确定执行命令是否可执行
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private bool ConfirmCmdCanExecute(object arg)
        {
            // Export works on the IsSelected items, which the check boxes and select-all set.
            var selectedCount = LayerItems.Where(x => x.IsSelected).Count();
            return selectedCount > 0;
        }

        /// <summary>
        /// 取消命令
        /// </summary>
        /// <param name="obj"></param>
        private void Cancel(object obj)
        {
            // Owner is assigned by the window after construction. Setting DialogResult closes a
            // window shown as a dialog; without an Owner this command does nothing.
            if (Owner != null)
            {
                Owner.DialogResult = false;
            }
        }

        /// <summary>
        /// 确定命令
        /// </summary>
        /// <param name="obj"></param>
        private void Confirm(object obj)
        {
            // Repeats the can-execute rule, so a direct call with nothing selected shows no
            // message and leaves the dialog open.
            if (SelectedLayerItems.Count > 0)//选中的图层大于0才执行下去
            {
                StringBuilder exceptionMsg = new StringBuilder();

                //检查目录
                DateTime now = DateTime.Now;
                // The folder name is yyyyMMdd, a space, then hour, minute and second, each
                // followed by a Chinese unit character. Runs in different seconds therefore write
                // to different folders.
                string dateTimeStr = now.ToString("yyyyMMdd HH时mm分ss秒");
                string saveDir = Path.Combine(SaveDirectory, dateTimeStr);
                // CreateDirectory also creates SaveDirectory and any missing parents, so the
                // default tmp path need not exist beforehand.
                if (!Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }
                //遍历图层
                FeatureType featureTypeSoly = FeatureType.Point;
                foreach (var layerItem in SelectedLayerItems)
                {
                    // The cast requires every item to be a BaseItem. Text names the output files,
                    // and Name is the path handed to SvDataSet.Open.
                    var baseItem = (BaseItem)layerItem;
                    string text = baseItem.Text;
                    string solyPath = baseItem.Name;
                    // Example: Text Roads gives Roads.shp and Roads.csv in the timestamped folder.
                    // Two layers with the same Text share these paths, and SaveAs replaces the
                    // earlier shapefile.
                    string destFileName = Path.Combine(saveDir, $"{text}.shp");
                    string destFileNameCsv = Path.Combine(saveDir, $"{text}.csv");
                    ISvVectorSet svVectorSet = SvDataSet.Open(solyPath) as ISvVectorSet;
                    featureTypeSoly = svVectorSet.Soly.GetFeatureType();
                    // The Soly type is taken as the rule. If any feature differs, the first such
                    // feature's type is named in the message and the set's FeatureType is set to
                    // the Soly type, so the layer is still exported.
                    if (svVectorSet.Features.Any(f => f.FeatureType != featureTypeSoly))
                    {
                        var feature = svVectorSet.Features.Where(f => f.FeatureType != featureTypeSoly).FirstOrDefault();
                        exceptionMsg.AppendLine($"“{Path.GetFileNameWithoutExtension(solyPath)}”数据异常，原因：{featureTypeSoly} 存在 {feature.FeatureType}  ，");
                        svVectorSet.FeatureType = featureTypeSoly;
                    }
                    if (svVectorSet != null)
                    {
                        // Without a conversion the loaded set itself is exported. The branch below
                        // replaces it with a set opened from a copy, so the edits are made on the
                        // copy rather than on the file at solyPath.
                        ISvVectorSet exportVectorSet = svVectorSet;
                        string tmpSolyPath = null;
                        //转换坐标系
                        if (solyPath.Contains("@"))
                        {
                            string projectName = Path.GetFileNameWithoutExtension(solyPath).Split('@')[1];
                            if (!string.IsNullOrEmpty(projectName))
                            {
                                // Only these two project names trigger the conversion; any other
                                // name exports the coordinates as stored.
                                if (projectName == "谷歌地图" || projectName == "高德地图")
                                {
                                    // The string is joined without a separator, so it depends on
                                    // BaseDirectory ending in one to give the tmp folder beside
                                    // the application.
                                    string tmpDirectory = $"{AppDomain.CurrentDomain.BaseDirectory}tmp";
                                    if (!Directory.Exists(tmpDirectory))
                                    {
                                        Directory.CreateDirectory(tmpDirectory);
                                    }
                                    tmpSolyPath = Path.Combine(tmpDirectory, Path.GetFileName(solyPath));
                                    // Overwrite is allowed, so a copy left from an earlier export
                                    // of the same file is replaced.
                                    File.Copy(solyPath, tmpSolyPath, true);

                                    exportVectorSet = SvDataSet.Open(tmpSolyPath) as ISvVectorSet;
                                    // All features are read in one call from offset 0. Each
                                    // feature's sp_id column supplies the id that EditeGeometry
                                    // uses to write the edited geometry back.
                                    int count = exportVectorSet.Soly.GetCount();
                                    var features = exportVectorSet.Soly.GetFeatures(0, count);
                                    for (int n = 0; n < features.Count; n++)
                                    {
                                        var feature = features[n];
                                        int oid = Convert.ToInt32(feature.DataRow["sp_id"]);
                                        var geometry = feature.Geometry;
                                        // Every part of a multi-part geometry is converted. The
                                        // switch uses the copied set's FeatureType, not the type
                                        // of the individual part.
                                        for (int i = 0; i < geometry.NumGeometries; i++)
                                        {
                                            var geometryN = geometry.GetGeometryN(i);
                                            switch (((IFeatureSet)exportVectorSet).FeatureType)
                                            {
                                                case FeatureType.Unspecified:
                                                    break;
                                                // Points and lines convert every coordinate. Looping
                                                // from the last index down gives the same result as
                                                // a forward loop, because each coordinate is
                                                // converted on its own.
                                                case FeatureType.Point:
                                                case FeatureType.Line:
                                                case FeatureType.MultiPoint:
                                                    for (int j = geometryN.Coordinates.Length - 1; j >= 0; j--)
                                                    {
                                                        var coord = geometryN.Coordinates[j];
                                                        // The coordinate object is changed in place (its X
                                                        // and Y are copied out and set back), which is why the
                                                        // edited geometry can be written back afterwards.
                                                        double x = coord.X, y = coord.Y; gaodetowgs84(ref x, ref y); coord.X = x; coord.Y = y;
                                                    }
                                                    break;
                                                case FeatureType.Polygon:
                                                    // A closed ring repeats its first coordinate at the
                                                    // end. When the first and last match, the loop stops
                                                    // before index 0 and copies the converted last
                                                    // coordinate onto the first. The ring stays closed,
                                                    // and the shared point is not converted twice.
                                                    if (geometryN.Coordinates[0].X == geometryN.Coordinates[geometryN.Coordinates.Length - 1].X &&
                                                    geometryN.Coordinates[0].Y == geometryN.Coordinates[geometryN.Coordinates.Length - 1].Y)
                                                    {
                                                        for (int j = geometryN.Coordinates.Length - 1; j > 0; j--)
                                                        {
                                                            var coord = geometryN.Coordinates[j];
                                                            double x = coord.X, y = coord.Y; gaodetowgs84(ref x, ref y); coord.X = x; coord.Y = y;
                                                            if (j == geometryN.Coordinates.Length - 1 && !geometryN.Coordinates[0].Equals2D(coord))
                                                            {
                                                                geometryN.Coordinates[0].X = coord.X;
                                                                geometryN.Coordinates[0].Y = coord.Y;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An open ring has every coordinate converted, index
                                                        // 0 included.
                                                        for (int j = geometryN.Coordinates.Length - 1; j >= 0; j--)
                                                        {
                                                            var coord = geometryN.Coordinates[j];
                                                            double x = coord.X, y = coord.Y; gaodetowgs84(ref x, ref y); coord.X = x; coord.Y = y;
                                                        }
                                                    }
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        // Writes back the whole geometry, with all its parts
                                        // already edited in place, under the feature's sp_id.
                                        exportVectorSet.Soly.EditeGeometry(oid, geometry);
                                    }
                                }
                            }
                        }

                        // Saves the converted copy or the original set; true lets an existing file
                        // at destFileName be replaced.
                        exportVectorSet.SaveAs(destFileName, true);

                        // Photos are read through the same set's connection. For a converted layer
                        // they come from the temporary copy, which is why the copy is deleted only
                        // after this call.
                        SavePicture(exportVectorSet, saveDir, destFileNameCsv, exceptionMsg);

                        if (!string.IsNullOrEmpty(tmpSolyPath))
                        {
                            File.Delete(tmpSolyPath);
                            // Only converted layers get this file. It replaces any file of that
                            // name and declares the output as WGS-84 geographic coordinates in
                            // degrees.
                            string prjFilePath = Path.ChangeExtension(destFileName, ".prj");//使用prj的名称命名
                                                                                            //写入WGS-84空间参考信息
                            string prjContent = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433],AUTHORITY[\"EPSG\",4326]]";
                            File.WriteAllText(prjFilePath, prjContent);
                        }
                    }

                }

                // An empty message means no layer had mixed geometry types and every photo was saved.
                if (exceptionMsg.Length == 0)
                {
                    exceptionMsg.Append("成功！");
                }
                // Shows either the collected problems or the success text, then closes the dialog
                // with true. An exception from any layer leaves Confirm before this point: files
                // already written stay in the folder and the dialog stays open.
                ModernDialog.ShowMessage(exceptionMsg.ToString(), "导出完毕", MessageBoxButton.OK, Owner);

                if (Owner != null)
                {
                    Owner.DialogResult = true;
                }
            }
        }

        /// <summary>
        /// Writes a .cpg file beside a shapefile naming GB2312 as the text encoding of its
        /// attribute data. An existing file is deleted first, and the new one holds only the
        /// encoding name and a line break.
        /// </summary>
        public void SaveCpg(string shpFilePath)
        {
            // 构造 .cpg 文件路径
            string cpgFilePath = Path.ChangeExtension(shpFilePath, ".cpg");

            // 如果文件已存在则先删除
            if (File.Exists(cpgFilePath))
            {
                File.Delete(cpgFilePath);
            }

            // 创建并写入 .cpg 文件
            using (StreamWriter cpgWriter = File.CreateText(cpgFilePath))
            {
                cpgWriter.WriteLine("GB2312");
            }
        }

        // gcj02转wgs84
        private void gaodetowgs84(ref double lng, ref double lat)
        {
            // Treats the input as projected metres and turns it into degrees with
            // xyWebMercatortoBL. It then subtracts an offset computed by transformlat and
            // transformlng from the inputs shifted by 105 and 35. The step is applied once,
            // without iteration, and the results go back through the ref parameters.
            var x = 0d;
            var y = 0d;
            xyWebMercatortoBL(lng, lat, ref x, ref y);

            lng = x;
            lat = y;
            double zee = 0.00669342162296594323; // 椭球的偏心率
            var dLat = transformlat(lng - 105.0, lat - 35.0);
            var dLon = transformlng(lng - 105.0, lat - 35.0);
            // magic is 1 − zee·sin²(latitude). The two divisions below scale the polynomial
            // offsets into degrees of latitude and longitude at that latitude, using the 6378245.0
            // radius.
            var radLat = lat / 180.0 * Math.PI;
            var magic = Math.Sin(radLat);
            magic = 1 - zee * magic * magic;
            var sqrtMagic = Math.Sqrt(magic);
            dLat = (dLat * 180.0) / ((6378245.0 * (1 - zee)) / (magic * sqrtMagic) * Math.PI);
            dLon = (dLon * 180.0) / (6378245.0 / sqrtMagic * Math.Cos(radLat) * Math.PI);
            lng = lng - dLon;
            lat = lat - dLat;
        }

        //转换XYWebMercator坐标系到WGS84坐标系（纬度和经度）
        private void xyWebMercatortoBL(double X, double Y, ref double lng, ref double lat)
        {
            // Scales X so that ±20037508.3427892 maps to ±180 degrees of longitude. It then
            // applies the inverse Mercator formula to Y: 2·atan(e^(y·π/180)) − π/2, converted from
            // radians to degrees. Example: half of that constant as X gives 90, and Y = 0 gives
            // latitude 0.
            var x = X / 20037508.3427892 * 180;
            var y = Y / 20037508.3427892 * 180;
            y = 57.29577951308232 * (2 * Math.Atan(Math.Exp((y * Math.PI / 180))) - Math.PI / 2);
            // lng is filled with longitude and lat with latitude, the order the caller reads them in.
            lat = y;
            lng = x;
        }

        private double transformlat(double lng, double lat)
        {
            // Latitude part of the offset: a polynomial plus sine terms of the shifted inputs. At
            // shifted inputs (0, 0) every sine and root term is zero, and it returns −100.
            return -100.0 + 2.0 * lng + 3.0 * lat + 0.2 * lat * lat +
                   0.1 * lng * lat + 0.2 * Math.Sqrt(Math.Abs(lng)) +
                   (20.0 * Math.Sin(6.0 * lng * Math.PI) + 20.0 * Math.Sin(2.0 * lng * Math.PI)) * 2.0 / 3.0 +
                   (20.0 * Math.Sin(lat * Math.PI) + 40.0 * Math.Sin(lat / 3.0 * Math.PI)) * 2.0 / 3.0 +
                   (160.0 * Math.Sin(lat / 12.0 * Math.PI) + 320 * Math.Sin(lat * Math.PI / 30.0)) * 2.0 / 3.0;
        }

        private double transformlng(double lng, double lat)
        {
            // Longitude part of the offset, built the same way; at shifted inputs (0, 0) it
            // returns 300.
            return 300.0 + lng + 2.0 * lat + 0.1 * lng * lng + 0.1 * lng * lat + 0.1 * Math.Sqrt(Math.Abs(lng)) +
                   (20.0 * Math.Sin(6.0 * lng * Math.PI) + 20.0 * Math.Sin(2.0 * lng * Math.PI)) * 2.0 / 3.0 +
                   (20.0 * Math.Sin(lng * Math.PI) + 40.0 * Math.Sin(lng / 3.0 * Math.PI)) * 2.0 / 3.0 +
                   (150.0 * Math.Sin(lng / 12.0 * Math.PI) + 300.0 * Math.Sin(lng / 30.0 * Math.PI)) * 2.0 / 3.0;
        }

        /// <summary>
        /// Exports photos stored in the layer's database. It opens the connection only if it was
        /// closed and closes it only in that case, so a connection the caller had open stays open.
        /// When a picture table exists, each matching row is decoded as an image, saved under a
        /// folder named after dtMark and listed in the CSV. Without that table, no CSV is created.
        /// </summary>
        private void SavePicture(ISvVectorSet svVectorSet, string directory , string destFileNameCsv, StringBuilder exceptionMsg)
        {
            bool openState = svVectorSet.Soly.Connection.State == ConnectionState.Open;
            if (!openState)
            {
                svVectorSet.Soly.OpenConnection();
            }
            using (SQLiteCommand command = svVectorSet.Soly.Connection.CreateCommand())
            {
                // sqlite_master lists the schema. A count above zero means the picture table
                // exists; otherwise nothing is written.
                command.CommandText = @"SELECT COUNT(*) as count FROM sqlite_master where type='table' and name='picture'";//判断表是否存在
                bool isExist = false;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read() && Convert.ToInt32(reader["count"]) > 0)
                    {
                        isExist = true;
                    }
                    reader.Close();
                }
                if (isExist)
                {
                    FileStream csvStream = new FileStream(destFileNameCsv, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    StreamWriter csvWriter = new StreamWriter(csvStream, System.Text.Encoding.UTF8);

                    // The LIKE match on '%' || pic_id || '%' links a picture to every attribute
                    // row whose dtPic contains its id. One picture can therefore appear once per
                    // attribute row; DISTINCT removes only rows identical in every selected
                    // column.
                    command.CommandText = "select DISTINCT picture.*,dtTime,dtMark from picture join attribute on attribute.dtPic like  '%' || picture.pic_id || '%'";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows without image data are skipped without a message.
                            if ((reader["pic_value"] != DBNull.Value) && (reader["pic_value"] != null))
                            {
                                string name = reader["pic_id"]?.ToString();
                                string dtMarkName = reader["dtMark"]?.ToString();
                                byte[] bytes = (byte[])reader["pic_value"];
                                if (bytes != null)
                                {
                                    // Failures to decode the bytes or to set file times reach the
                                    // catch below and end the whole export. Only a failed
                                    // Image.Save is reported and skipped.
                                    try
                                    {
                                        using (MemoryStream memoryStream = new MemoryStream(bytes))
                                        {
                                            using (Image image = Image.FromStream(memoryStream))
                                            {
                                                // 指定时间格式
                                                string format = "yyyyMMddHHmmss";
                                                // Falls back to the export time when no part of the
                                                // id parses as a time.
                                                DateTime captureTime = DateTime.Now;

                                                // 使用Split函数分割字符串
                                                string[] parts = name.Split('_');

                                                // 遍历所有分割的部分
                                                foreach (string part in parts)
                                                {
                                                    string input = Path.GetFileNameWithoutExtension(part);

                                                    if (input.Length > 14)
                                                    {
                                                        input = input.Substring(0, 14);
                                                    }

                                                    // 尝试解析日期
                                                    DateTime result;
                                                    bool success = DateTime.TryParseExact(input, format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out result);

                                                    if (success)
                                                    {
                                                        captureTime = result;
                                                        break;
                                                    }
                                                }

                                                // Slashes are removed from the id first. The
                                                // replacements below remove characters Windows
                                                // forbids in file names, or map them to
                                                // similar-looking characters, and dtMark gets the
                                                // same treatment because it becomes a folder name.
                                                if (name.Contains("/"))
                                                {
                                                    name = name.Replace("/", "");
                                                }

                                                if (!string.IsNullOrEmpty(dtMarkName))
                                                {
                                                    dtMarkName = dtMarkName.Replace("\\", "").Replace("/", "").Replace(":", "：").Replace("*", "")
                                                        .Replace("?", "").Replace("\"", "“").Replace("<", "《").Replace(">", "》").Replace("|", "")
                                                        .Replace("\r", "").Replace("\n", "");
                                                }
                                                if (!string.IsNullOrEmpty(name))
                                                {
                                                    name = name.Replace("\\", "").Replace("/", "").Replace(":", "：").Replace("*", "")
                                                        .Replace("?", "").Replace("\"", "“").Replace("<", "《").Replace(">", "》").Replace("|", "")
                                                        .Replace("\r", "").Replace("\n", "");
                                                }

                                                // Each distinct dtMark gets its own subfolder of the
                                                // export folder, created on first use.
                                                string dtMarkDirectory = Path.Combine(directory, dtMarkName);
                                                string filePath = Path.Combine(dtMarkDirectory, name);
                                                if (!Directory.Exists(dtMarkDirectory))
                                                {
                                                    Directory.CreateDirectory(dtMarkDirectory);
                                                }
                                                try
                                                {
                                                    image.Save(filePath);//注意目录格式问题
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A photo that fails to save is reported, skipped and
                                                    // gets no CSV row.
                                                    exceptionMsg.AppendLine($"照片“{name}”保存失败，原因：{ex.Message}，");
                                                    continue;
                                                }

                                                // Creation and last-write times are set to the time
                                                // parsed from the id, or to the export time when
                                                // none was found.
                                                FileInfo fileInfo = new FileInfo(filePath);
                                                fileInfo.CreationTime = captureTime;
                                                fileInfo.LastWriteTime = captureTime;

                                                if (!string.IsNullOrEmpty(name))
                                                {
                                                    var pic_x = reader["pic_x"]?.ToString();
                                                    var pic_y = reader["pic_y"]?.ToString();
                                                    var pic_z = reader["pic_z"]?.ToString();
                                                    var pic_angle = reader["pic_angle"]?.ToString();
                                                    var dtTime = reader["dtTime"]?.ToString();
                                                    // One UTF-8 line per saved photo, with no header
                                                    // row, in this order: name, dtMark, pic_x, pic_y,
                                                    // pic_z, pic_angle, dtTime.
                                                    csvWriter.WriteLine(name + "," + dtMarkName + "," + pic_x + "," + pic_y + "," + pic_z + "," + pic_angle + "," + dtTime);
                                                }

                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // The CSV and a connection opened here are released before
                                        // the error is passed on.
                                        csvWriter.Close();
                                        csvStream.Close();
                                        if (!openState)
                                        {
                                            svVectorSet.Soly.CloseConnection();
                                        }
                                        // throw; keeps the original stack trace. Confirm does not
                                        // catch the exception, so it stops the whole export.
                                        throw;
                                    }
                                }
                            }
                        }
                        reader.Close();
                    }

                    // Closing the writer flushes the buffered CSV lines to the file.
                    csvWriter.Close();
                    csvStream.Close();
                }
            }
            // Restores the connection state found on entry.
            if (!openState)
            {
                svVectorSet.Soly.CloseConnection();
            }
        }
        /// <summary>
        /// Writes the same photos into one folder with no CSV, prefixing each file name with its
        /// dtMark. Every row must carry image data and an id whose last '_' part starts with 17
        /// digits; otherwise the cast or the parsing throws and the exception leaves the method.
        /// </summary>
        private void SavePictureFlat(ISvVectorSet svVectorSet, string directory)
        {
            bool openState = svVectorSet.Soly.Connection.State == ConnectionState.Open;
            if (!openState)
            {
                svVectorSet.Soly.OpenConnection();
            }
            using (SQLiteCommand command = svVectorSet.Soly.Connection.CreateCommand())
            {
                command.CommandText = @"SELECT COUNT(*) as count FROM sqlite_master where type='table' and name='picture'";//判断表是否存在
                bool isExist = false;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read() && Convert.ToInt32(reader["count"]) > 0)
                    {
                        isExist = true;
                    }
                    reader.Close();
                }
                if (isExist)
                {
                    command.CommandText = "select * from picture join attribute on attribute.dtPic like  '%' || picture.pic_id || '%'";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string name = reader["pic_id"]?.ToString();
                            string dtMarkName = reader["dtMark"]?.ToString();

                            byte[] bytes = (byte[])reader["pic_value"];
                            if(bytes != null)
                            {
                                try
                                {
                                    using (MemoryStream memoryStream = new MemoryStream(bytes))
                                    {
                                        using (Image image = Image.FromStream(memoryStream))
                                        {
                                            // Example: an id of the form
                                            // prefix_YYYYMMDDhhmmssfff.jpg gives a 17-digit time
                                            // string. It is read in pieces of 4, 2, 2, 2, 2, 2 and
                                            // 3 digits as year, month, day, hour, minute, second
                                            // and millisecond.
                                            string[] parts = name.Split('_');
                                            string timeStr = Path.GetFileNameWithoutExtension(parts[parts.Length - 1]);
                                            //解析图片的时间
                                            int year = 0;
                                            int month = 0;
                                            int day = 0;
                                            int hour = 0;
                                            int minute = 0;
                                            int second = 0;
                                            int millisecond = 0;
                                            int index = 0;
                                            int len = 4;
                                            year = Convert.ToInt32(timeStr.Substring(index, len));
                                            index += len;
                                            len = 2;
                                            month = Convert.ToInt32(timeStr.Substring(index, len));
                                            index += len;
                                            day = Convert.ToInt32(timeStr.Substring(index, len));
                                            index += len;
                                            hour = Convert.ToInt32(timeStr.Substring(index, len));
                                            index += len;
                                            minute = Convert.ToInt32(timeStr.Substring(index, len));
                                            index += len;
                                            second = Convert.ToInt32(timeStr.Substring(index, len));
                                            index += len;
                                            len = 3;
                                            millisecond = Convert.ToInt32(timeStr.Substring(index, len));
                                            // 使用Date构造函数创建日期对象
                                            DateTime captureTime = new DateTime(year, month, day, hour, minute, second, millisecond);
                                            if (name.Contains("/"))
                                            {
                                                name = name.Replace("/", "");
                                            }
                                            if (dtMarkName.Contains("/"))
                                            {
                                                dtMarkName = dtMarkName.Replace("/", "");
                                            }
                                            // A non-empty dtMark becomes a file name prefix joined
                                            // by '_', not a folder. Here most forbidden characters
                                            // become a full-width question mark instead of being
                                            // removed.
                                            if (!string.IsNullOrEmpty(dtMarkName))
                                            {
                                                dtMarkName = dtMarkName.Replace("\\", "？").Replace("/", "？").Replace(":", "：").Replace("*", "？")
                                                    .Replace("?", "？").Replace("\"", "“").Replace("<", "《").Replace(">", "》").Replace("|", "？");
                                                name = $"{dtMarkName}_{name}";
                                            }
                                            string filePath = Path.Combine(directory, name);
                                            // Creates the target folder if it does not exist yet.
                                            if (!Directory.Exists(directory))
                                            {
                                                Directory.CreateDirectory(directory);
                                            }
                                            image.Save(filePath);//注意目录格式问题

                                            FileInfo fileInfo = new FileInfo(filePath);
                                            fileInfo.CreationTime = captureTime;
                                            fileInfo.LastWriteTime = captureTime;
                                        }
                                    }
                                }
                                catch(Exception)
                                {
                                    throw;
                                }
                            }
                        }
                        reader.Close();
                    }
                }
            }
            if (!openState)
            {
                svVectorSet.Soly.CloseConnection();
            }
        }

        /// <summary>
        /// 浏览目录命令
        /// </summary>
        /// <param name="obj"></param>
        private void BrowseSaveDirectory(object obj)
        {
            // On cancel SaveDirectory keeps its value; a chosen path goes through the setter, so
            // bindings see the change.
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "请选择保存路径",// 设置对话框的描述信息                
                ShowNewFolderButton = true// 是否应该显示新建文件夹按钮
            };

            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // 获取用户选择的路径
                SaveDirectory = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        /// <param name="obj"></param>
        protected override void Close(object obj)
        {
            // Removes the handlers added in the constructor. The items came from the caller, and
            // without this they would keep referencing this view model and calling its handler.
            foreach (var layerItem in LayerItems)
            {
                layerItem.PropertyChanged -= LayerItem_PropertyChanged;
            }

            base.Close(obj);
        }

        /// <summary>
        /// 全选或全不选
        /// </summary>
        /// <param name="obj"></param>
        private void SelectedAllLayer(object obj)
        {
            // The command parameter must be a bool; the cast throws on null or any other type.
            // Despite the command's name, this sets IsSelected, the flag Confirm uses, not
            // IsChecked.
            bool isChecked = (bool)obj;

            foreach (var layerItem in LayerItems)
            {
                // Only changed items are set, so each raises one IsSelected change.
                if (layerItem.IsSelected != isChecked)
                {
                    layerItem.IsSelected = isChecked;
                }
            }
        }

        /// <summary>
        /// 图层项的属性改变事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LayerItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IsChecked changes only notify bindings of CheckedLayerItems. IsSelected changes ask
            // Confirm's command to raise its can-execute change, so ConfirmCmdCanExecute is
            // queried again. Other property changes are ignored.
            switch (e.PropertyName)
            {
                case "IsChecked":
                    OnPropertyChanged("CheckedLayerItems");
                    break;
                case "IsSelected":
                    ConfirmCmd.RaiseCanExecuteChanged();
                    break;
            }
        }
    }
}
