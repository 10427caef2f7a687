// Stand-in for DotSpatial (DotSpatial.Controls feature layers), written for this project.
// DrawRegions really draws: each feature in its category's symbolizer colour and width, with System.Drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using DotSpatial.Data;
using DotSpatial.Symbology;
using NetTopologySuite.Geometries;

namespace DotSpatial.Controls
{
    public interface IMapFeatureLayer : IFeatureLayer, IDisposable
    {
        IFeatureScheme Symbology { get; set; }
        bool ShowLabels { get; set; }
        IMapLabelLayer LabelLayer { get; set; }
        Extent Extent { get; }
        void DrawRegions(MapArgs args, List<Extent> regions, bool? selected);
    }

    public interface IMapPointLayer : IMapFeatureLayer
    {
        IPointSymbolizer Symbolizer { get; }
    }

    public interface IMapLineLayer : IMapFeatureLayer
    {
        ILineSymbolizer Symbolizer { get; }
    }

    public interface IMapPolygonLayer : IMapFeatureLayer
    {
        IPolygonSymbolizer Symbolizer { get; }
    }

    public abstract class MapFeatureLayer : IMapFeatureLayer
    {
        private IMapLabelLayer _labelLayer;
        private readonly FeatureIndex _index = new FeatureIndex();

        protected MapFeatureLayer(IFeatureSet featureSet, IFeatureScheme symbology)
        {
            DataSet = featureSet;
            Symbology = symbology;
        }

        public IFeatureSet DataSet { get; }
        public IFeatureScheme Symbology { get; set; }
        public bool ShowLabels { get; set; }

        // A label layer made without a feature set labels this layer's features.
        public IMapLabelLayer LabelLayer
        {
            get => _labelLayer;
            set
            {
                _labelLayer = value;
                if (value is MapLabelLayer labels && labels.FeatureSet == null) labels.FeatureSet = DataSet;
            }
        }

        public Extent Extent => DataSet?.Extent ?? new Extent();

        internal IFeatureSymbolizer FirstSymbolizer => Symbology?.GetCategories()?.FirstOrDefault()?.Symbolizer;

        // Draws every feature whose envelope meets a region; `selected` is ignored.
        public void DrawRegions(MapArgs args, List<Extent> regions, bool? selected)
        {
            // DotSpatial's own layer uses this flag to draw only the selected features or only the
            // unselected ones; this stub draws every matching feature either way.
            if (args?.Device == null || DataSet == null || Symbology == null || regions == null) return;
            var chooser = new CategoryChooser(Symbology.GetCategories());
            foreach (int i in _index.Query(DataSet, regions))
            {
                IFeature feature = DataSet.Features[i];
                IFeatureSymbolizer symbolizer = chooser.Choose(feature);
                if (symbolizer != null && feature.Geometry != null) DrawFeature(args, feature.Geometry, symbolizer);
            }
        }

        internal abstract void DrawFeature(MapArgs args, Geometry geometry, IFeatureSymbolizer symbolizer);

        public virtual void Dispose() { }
    }

    public class MapPointLayer : MapFeatureLayer, IMapPointLayer
    {
        public MapPointLayer(IFeatureSet featureSet) : base(featureSet, new PointScheme()) { }
        public IPointSymbolizer Symbolizer => FirstSymbolizer as IPointSymbolizer;
        internal override void DrawFeature(MapArgs args, Geometry geometry, IFeatureSymbolizer symbolizer) =>
            Renderer.DrawPoints(args, geometry, symbolizer as IPointSymbolizer);
    }

    public class MapLineLayer : MapFeatureLayer, IMapLineLayer
    {
        public MapLineLayer(IFeatureSet featureSet) : base(featureSet, new LineScheme()) { }
        public ILineSymbolizer Symbolizer => FirstSymbolizer as ILineSymbolizer;
        internal override void DrawFeature(MapArgs args, Geometry geometry, IFeatureSymbolizer symbolizer) =>
            Renderer.DrawLines(args, geometry, symbolizer as ILineSymbolizer);
    }

    public class MapPolygonLayer : MapFeatureLayer, IMapPolygonLayer
    {
        public MapPolygonLayer(IFeatureSet featureSet) : base(featureSet, new PolygonScheme()) { }
        public IPolygonSymbolizer Symbolizer => FirstSymbolizer as IPolygonSymbolizer;
        internal override void DrawFeature(MapArgs args, Geometry geometry, IFeatureSymbolizer symbolizer) =>
            Renderer.DrawPolygons(args, geometry, symbolizer as IPolygonSymbolizer);
    }

    public interface IMapImageLayer
    {
        Extent Extent { get; }
    }

    /// <summary>
    /// This stub only reports its image's extent and never draws it, unlike DotSpatial's
    /// MapImageLayer, which draws the image on the map.
    /// </summary>
    public class MapImageLayer : IMapImageLayer
    {
        private readonly IImageData _image;
        public MapImageLayer(IImageData image) { _image = image; }
        public Extent Extent => _image?.Extent ?? new Extent();
    }
}
