using System;
using System.Linq;
using DotSpatial.Controls;
using DotSpatial.Symbology;

namespace ZalvaTia.DataProcess.Configs
{
    /// <summary>
    /// Settings of a shapefile conversion. Open loads the saved symbology and label settings into
    /// the Symbology and MapLabelLayer objects assigned before it is called.
    /// </summary>
    [Serializable]
    public class FeatureConfig : LayerConfig, IFeatureConfig
    {
        private IFeatureSymbolizer _symbolizer;

        public bool IsEditable { get; set; }

        public bool IsByte { get; set; }

        public bool IsFTS { get; set; }

        public FieldConfigCollection FieldConfigs { get; set; }

        public IFeatureScheme Symbology { get; set; }

        /// <summary>
        /// The symbolizer set here, else that of the symbology's first category, as a layer gives it.
        /// </summary>
        public IFeatureSymbolizer Symbolizer
        {
            get => _symbolizer ?? Symbology?.GetCategories().FirstOrDefault()?.Symbolizer;
            set => _symbolizer = value;
        }

        public IMapLabelLayer MapLabelLayer { get; set; }

        public override void Open(string path)
        {
            FeatureConfig saved = Open<FeatureConfig>(path);
            if (Symbology == null)
            {
                Symbology = saved.Symbology;
            }
            else
            {
                Symbology.CopyProperties(saved.Symbology);
            }
            if (MapLabelLayer == null)
            {
                MapLabelLayer = saved.MapLabelLayer;
            }
            else
            {
                MapLabelLayer.CopyProperties(saved.MapLabelLayer);
            }
        }
    }

    [Serializable]
    public class PointConfig : FeatureConfig, IPointConfig
    {
    }

    [Serializable]
    public class LineConfig : FeatureConfig, ILineConfig
    {
    }

    [Serializable]
    public class PolygonConfig : FeatureConfig, IPolygonConfig
    {
    }
}
