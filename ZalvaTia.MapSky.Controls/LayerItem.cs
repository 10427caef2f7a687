/*
 * Represents a layer file as a tree node whose display text, file statistics and layer
 * classification all come from the node's Name path. The constructor derives Text from the file
 * name. When the file exists and loading is requested, it probes the type through BaseSoly and,
 * for vector types, opens a VectorSoly to read editability and geometry; InitLayerType repeats
 * that probe on demand. Size and the time properties read the file on every get, so a Name change
 * re-announces the other public properties for bindings.
 */
using DotSpatial.Data;
using Lorvatra;
using Lorvatra.Soly;
using Lorvatra.Soly.DotSpatialHelper;
using ZalvaTia.Resources;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZalvaTia.MapSky.Controls
{
    /// <summary>
    /// 图层，支持TreeView节点编辑
    /// </summary>
    public class LayerItem : BaseTreeItem
    {
        /// <summary>
        /// 图层文件的大小
        /// </summary>
        public long Size
        {
            // Reads the file length afresh on every get; a path that doesn't exist yields 0
            // instead of throwing.
            get
            {
                long size = 0;
                if (File.Exists(Name))
                {
                    FileInfo info = new FileInfo(Name);
                    size = info.Length;
                }
                return size;
            }
        }
        /// <summary>
        /// 图层文件的创建时间
        /// </summary>
        public DateTime CreateTime
        {
            // Returns default(DateTime), i.e. DateTime.MinValue, when no file exists at Name, so
            // that value means there was no file to read rather than a real timestamp.
            get
            {
                DateTime createTime = default;
                if (File.Exists(Name))
                {
                    FileInfo info = new FileInfo(Name);
                    createTime = info.CreationTime;
                }
                return createTime;
            }
        }
        /// <summary>
        /// 图层文件的最后修改时间
        /// </summary>
        public DateTime LastWriteTime
        {
            // Uses the same MinValue fallback as CreateTime; otherwise it returns the local
            // last-write time, read on each access.
            get
            {
                DateTime lastWriteTime = default;
                if (File.Exists(Name))
                {
                    FileInfo info = new FileInfo(Name);
                    lastWriteTime = info.LastWriteTime;
                }
                return lastWriteTime;
            }
        }
        private LayerType _layerType;
        /// <summary>
        /// 图层类型
        /// </summary>
        public LayerType LayerType
        {
            get { return _layerType; }
            set
            {
                _layerType = value;
                OnPropertyChanged(nameof(LayerType));
            }
        }


        /// <summary>
        /// Null means editability was never determined, since only the vector branch of
        /// classification assigns it.
        /// </summary>
        private bool? _editable;
        /// <summary>
        /// 属性是否可编辑
        /// </summary>
        public bool? Editable
        {
            get => _editable;
            set
            {
                _editable = value;
                OnPropertyChanged(nameof(Editable));
            }
        }

        /// <summary>
        /// An empty name skips text derivation and classification, leaving only the Name listener
        /// attached.
        /// </summary>
        public LayerItem() : this(string.Empty) { }

        public LayerItem(string fileName, bool isLoadSoly = true) : base(fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                var basename = Path.GetFileNameWithoutExtension(fileName);
                if (basename.Contains('@'))//有分组
                {
                    var nameParts = basename.Split('@');
                    Text = nameParts[0];
                }
                else
                {
                    Text = basename;
                }

                // Both the existence check and isLoadSoly gate the probe; passing false skips
                // classification, which InitLayerType can perform later.
                if (File.Exists(fileName) && isLoadSoly)
                {
                    var type = BaseSoly.GetSolyType(Name);
                    switch (type)
                    {
                        case SolyType.PolyLine:
                        case SolyType.Polygon:
                        case SolyType.KMLLine:
                        case SolyType.KMLPolygon:
                        case SolyType.GeoJsonLine:
                        case SolyType.GeoJsonPolygon:
                            // The VectorSoly is disposed once metadata and feature type are read;
                            // a feature type outside the three mapped ones leaves LayerType
                            // unchanged, at its default on a fresh item.
                            using (var soly = new VectorSoly(Name))
                            {
                                Editable = soly.MetadataInfo.IsEditable;
                                switch (soly.GetFeatureType())
                                {
                                    case FeatureType.Point:
                                        LayerType = LayerType.Point;
                                        break;
                                    case FeatureType.Line:
                                        LayerType = LayerType.Line;
                                        break;
                                    case FeatureType.Polygon:
                                        LayerType = LayerType.Polygon;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            break;
                        case SolyType.DWG:
                            LayerType = LayerType.Dwg;
                            break;
                        case SolyType.Image:
                            LayerType = LayerType.Image;
                            break;
                        case SolyType.OnLine:
                            LayerType = LayerType.Online;
                            break;
                        // Unrecognised types leave both LayerType and Editable untouched.
                        default:
                            break;
                    }
                }
            }
            //监听Name值
            PropertyChanged += LayerItem_PropertyChanged;
        }

        /// <summary>
        /// Repeats the constructor's classification without the isLoadSoly switch. Each assignment
        /// goes through the setters, so listeners are notified. A missing file changes nothing.
        /// </summary>
        public void InitLayerType()
        {
            if (File.Exists(Name))
            {
                var type = BaseSoly.GetSolyType(Name);
                switch (type)
                {
                    case SolyType.PolyLine:
                    case SolyType.Polygon:
                    case SolyType.KMLLine:
                    case SolyType.KMLPolygon:
                    case SolyType.GeoJsonLine:
                    case SolyType.GeoJsonPolygon:
                        using (var soly = new VectorSoly(Name))
                        {
                            Editable = soly.MetadataInfo.IsEditable;
                            switch (soly.GetFeatureType())
                            {
                                case FeatureType.Point:
                                    LayerType = LayerType.Point;
                                    break;
                                case FeatureType.Line:
                                    LayerType = LayerType.Line;
                                    break;
                                case FeatureType.Polygon:
                                    LayerType = LayerType.Polygon;
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    case SolyType.DWG:
                        LayerType = LayerType.Dwg;
                        break;
                    case SolyType.Image:
                        LayerType = LayerType.Image;
                        break;
                    case SolyType.OnLine:
                        LayerType = LayerType.Online;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// The handler is attached at the end of the constructor, so Name notifications raised
        /// while the base constructor runs are not re-broadcast. Size, CreateTime and LastWriteTime
        /// have no backing state and depend on Name, so after a rename every other public instance
        /// property is announced as changed for bindings to re-read.
        /// </summary>
        private void LayerItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Name")
            {
                var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).DistinctNames();
                // Excluding Name keeps the handler from re-raising its own trigger and looping.
                foreach (var property in properties.Where(x => x.Name != "Name"))
                {
                    OnPropertyChanged(property.Name);
                }
            }
        }
    }
}
