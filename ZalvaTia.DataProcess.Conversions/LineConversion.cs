/*
 * Keeps a line feature file, its DotSpatial map layer and a line configuration in step: the
 * configuration records the path, projection, label layer, symbology and field list. It is filled
 * either by Open, which builds a new MapLineLayer from the file and rebuilds the configuration
 * from it, or from an existing layer. Config and Layer are typed views over the objects stored by
 * the base class.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using DotSpatial.Controls;
using DotSpatial.Data;
using DotSpatial.Symbology;
using ZalvaTia.DataProcess.Configs;

namespace ZalvaTia.DataProcess.Conversions
{
    /// <summary>
    /// 线要素转换
    /// </summary>
    public class LineConversion : FeatureConversion, ILineConversion
    {
        /// <summary>
        /// 配置信息
        /// </summary>
        public new ILineConfig Config { get => base.Config as ILineConfig; set => base.Config = value; }
        /// <summary>
        /// 图层
        /// </summary>
        public new IMapLineLayer Layer { get => base.Layer as IMapLineLayer; set => base.Layer = value; }
        /// <summary>
        /// 初始化 <see cref="LineConversion"/> 的新实例。
        /// </summary>
        public LineConversion()
        {
            // Open writes into Config without a null check, so Config has to exist before Open is
            // called.
            Config = new LineConfig();
        }
        /// <summary>
        /// 初始化 <see cref="LineConversion"/> 的新实例。
        /// </summary>
        /// <param name="fileName">文件名</param>
        public LineConversion(string fileName)
        {
            Config = new LineConfig { LayerPath = fileName };
            // The result of Open is ignored, so a missing or unreadable file leaves the instance
            // with only the path and Layer unset.
            Open(fileName, null);
        }
        /// <summary>
        /// 初始化 <see cref="LineConversion"/> 的新实例。
        /// </summary>
        /// <param name="layer">图层</param>
        public LineConversion(IMapLineLayer layer)
        {
            Layer = layer;
            // A null layer gives a null path, and the block below is skipped, leaving default
            // settings.
            Config = new LineConfig { LayerPath = Layer?.DataSet.Filename };
            if (Layer != null)
            {
                Config.Projection = Config.GetProjection(Config.LayerPath);
                if (Layer.LabelLayer == null)
                {
                    Layer.LabelLayer = new MapLabelLayer();
                }
                Layer.ShowLabels = true;
                Config.MapLabelLayer = Layer.LabelLayer;
                // Config now refers to the layer's own label layer and symbology objects, so
                // changes made through either side reach the layer.
                Config.Symbology = Layer.Symbology;
            }
        }
        /// <summary>
        /// 打开文件
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="progressHandler">进度处理器</param>
        public override bool Open(string fileName, IProgressHandler progressHandler)
        {
            bool opened = false;
            Config.LayerPath = fileName;
            if (File.Exists(fileName))
            {
                IFeatureSet featureSet = null;
                try
                {
                    // The as cast gives null for a data set that is not a feature set, which makes
                    // the method return false.
                    featureSet = DataManager.DefaultDataManager.OpenFile(fileName, false, progressHandler, "") as IFeatureSet;
                    // An empty file, such as one just created, marks the configuration editable; a
                    // file with features leaves IsEditable as it was.
                    if (featureSet != null && featureSet.GetFeatureCount() == 0)
                    {
                        Config.IsEditable = true;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"打开失败！{ex.Message}");
                }
                if (featureSet != null)
                {
                    Config.Projection = Config.GetProjection(fileName);
                    Layer = new MapLineLayer(featureSet); 
                    if (Layer != null)
                    {
                        if (Layer.LabelLayer == null)
                        {
                            Layer.LabelLayer = new MapLabelLayer();
                            if (Config.MapLabelLayer != null)
                            {
                                // Label settings kept in Config from an earlier layer are carried
                                // over to the new label layer before the fixed placement settings
                                // below are applied.
                                Layer.LabelLayer.CopyProperties(Config.MapLabelLayer);
                                Layer.LabelLayer.CreateLabels();
                            }
                            // These settings are applied only to a label layer created here:
                            // collisions are avoided, every part of a multi-part line is labeled,
                            // and labels follow the line at its middle segment.
                            Layer.LabelLayer.Symbolizer.PreventCollisions = true;
                            Layer.LabelLayer.Symbolizer.PartsLabelingMethod = PartLabelingMethod.LabelAllParts;
                            Layer.LabelLayer.Symbolizer.UseLineOrientation = true;
                            Layer.LabelLayer.Symbolizer.LabelPlacementMethod = LabelPlacementMethod.InteriorPoint;
                            Layer.LabelLayer.Symbolizer.LineLabelPlacementMethod = LineLabelPlacementMethod.MiddleSegment;
                        }
                        Layer.ShowLabels = true;
                        Config.MapLabelLayer = Layer.LabelLayer;
                        if (Config.Symbology != null)
                        {
                            // Copying before the reassignment below carries the previous symbology
                            // over to the new layer; in the opposite order the new layer's
                            // symbology would be copied onto itself.
                            Layer.Symbology.CopyProperties(Config.Symbology);
                        }
                        Config.Symbology = Layer.Symbology;
                        // The field list is rebuilt from this file's columns on every opening.
                        if (Config.FieldConfigs == null)
                        {
                            Config.FieldConfigs = new FieldConfigCollection();
                        }
                        // Captions edited earlier are lost, since each entry is recreated with its
                        // caption set to the column name.
                        Config.FieldConfigs.Clear();
                        foreach (System.Data.DataColumn column in Layer.DataSet.DataTable.Columns)
                        {
                            // For example, columns NAME (string) and LEN (double) yield two
                            // entries whose Name and Caption are the column name and whose
                            // FieldType is the column's .NET type.
                            FieldConfig fieldConfig = new FieldConfig
                            {
                                Name = column.ColumnName,
                                FieldType = column.DataType,
                                Caption = column.ColumnName 
                            };
                            Config.FieldConfigs.Add(fieldConfig);
                        }
                    }
                    opened = true;
                }
            }
            return opened;
        }
    }
}
