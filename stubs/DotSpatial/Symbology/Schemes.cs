// Stand-in for DotSpatial (DotSpatial.Symbology feature categories and schemes), written for this project.
using System;
using System.Collections.Generic;
using System.Drawing;
using DotSpatial.Data;

namespace DotSpatial.Symbology
{
    public interface IFeatureLayer
    {
        IFeatureSet DataSet { get; }
    }

    public interface IFeatureCategory : IDescriptor
    {
        string LegendText { get; set; }
        // "[FIELD] = 'value'" or "[FIELD] = 12"; null or empty matches features no other category takes.
        string FilterExpression { get; set; }
        IFeatureSymbolizer Symbolizer { get; set; }
    }

    [Serializable]
    public class PointCategory : IFeatureCategory
    {
        public PointCategory() : this(new PointSymbolizer()) { }
        public PointCategory(Color color, PointShape shape, double size) : this(new PointSymbolizer(color, shape, size)) { }
        public PointCategory(IPointSymbolizer symbolizer) { Symbolizer = symbolizer; }

        public string LegendText { get; set; }
        public string FilterExpression { get; set; }
        public IFeatureSymbolizer Symbolizer { get; set; }
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    [Serializable]
    public class LineCategory : IFeatureCategory
    {
        public LineCategory() : this(new LineSymbolizer()) { }
        public LineCategory(Color color, double width) : this(new LineSymbolizer(color, width)) { }
        public LineCategory(ILineSymbolizer symbolizer) { Symbolizer = symbolizer; }

        public string LegendText { get; set; }
        public string FilterExpression { get; set; }
        public IFeatureSymbolizer Symbolizer { get; set; }
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    [Serializable]
    public class PolygonCategory : IFeatureCategory
    {
        public PolygonCategory() : this(new PolygonSymbolizer()) { }
        public PolygonCategory(Color fillColor, Color outlineColor, double outlineWidth)
            : this(new PolygonSymbolizer(fillColor, outlineColor, outlineWidth)) { }
        public PolygonCategory(IPolygonSymbolizer symbolizer) { Symbolizer = symbolizer; }

        public string LegendText { get; set; }
        public string FilterExpression { get; set; }
        public IFeatureSymbolizer Symbolizer { get; set; }
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    [Serializable]
    public class FeatureEditorSettings
    {
        public string FieldName { get; set; }
    }

    public interface IFeatureScheme : IDescriptor
    {
        FeatureEditorSettings EditorSettings { get; set; }
        IEnumerable<IFeatureCategory> GetCategories();
    }

    public interface IPointScheme : IFeatureScheme { }
    public interface ILineScheme : IFeatureScheme { }
    public interface IPolygonScheme : IFeatureScheme { }

    [Serializable]
    public class PointScheme : IPointScheme
    {
        public List<IFeatureCategory> Categories { get; set; } = new List<IFeatureCategory> { new PointCategory() };
        public FeatureEditorSettings EditorSettings { get; set; } = new FeatureEditorSettings();
        public IEnumerable<IFeatureCategory> GetCategories() => Categories;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    [Serializable]
    public class LineScheme : ILineScheme
    {
        public List<IFeatureCategory> Categories { get; set; } = new List<IFeatureCategory> { new LineCategory() };
        public FeatureEditorSettings EditorSettings { get; set; } = new FeatureEditorSettings();
        public IEnumerable<IFeatureCategory> GetCategories() => Categories;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    [Serializable]
    public class PolygonScheme : IPolygonScheme
    {
        public List<IFeatureCategory> Categories { get; set; } = new List<IFeatureCategory> { new PolygonCategory() };
        public FeatureEditorSettings EditorSettings { get; set; } = new FeatureEditorSettings();
        public IEnumerable<IFeatureCategory> GetCategories() => Categories;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }
}
