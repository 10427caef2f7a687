// Stand-in for DotSpatial (DotSpatial.Symbology label symbolizer and scheme), written for this project.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DotSpatial.Symbology
{
    public enum PartLabelingMethod { LabelLargestPart, LabelAllParts }
    public enum LabelPlacementMethod { Centroid, InteriorPoint }
    public enum LineLabelPlacementMethod { FirstSegment, LastSegment, MiddleSegment, LongestSegment }

    public interface ILabelSymbolizer : IDescriptor
    {
        string FontFamily { get; set; }
        float FontSize { get; set; }
        Color FontColor { get; set; }
        ContentAlignment Orientation { get; set; }
        Color BorderColor { get; set; }
        bool BorderVisible { get; set; }
        bool BackColorEnabled { get; set; }
        Color BackColor { get; set; }
        double Angle { get; set; }
        float OffsetX { get; set; }
        float OffsetY { get; set; }
        bool HaloEnabled { get; set; }
        Color HaloColor { get; set; }
        bool PreventCollisions { get; set; }
        PartLabelingMethod PartsLabelingMethod { get; set; }
        bool UseLineOrientation { get; set; }
        LabelPlacementMethod LabelPlacementMethod { get; set; }
        LineLabelPlacementMethod LineLabelPlacementMethod { get; set; }
    }

    [Serializable]
    public class LabelSymbolizer : ILabelSymbolizer
    {
        public string FontFamily { get; set; } = "Arial";
        public float FontSize { get; set; } = 10;
        public Color FontColor { get; set; } = Color.FromArgb(255, 0, 0, 0);
        public ContentAlignment Orientation { get; set; } = ContentAlignment.MiddleCenter;
        public Color BorderColor { get; set; } = Color.FromArgb(255, 0, 0, 0);
        public bool BorderVisible { get; set; }
        public bool BackColorEnabled { get; set; }
        public Color BackColor { get; set; } = Color.FromArgb(255, 255, 255, 255);
        public double Angle { get; set; }
        public float OffsetX { get; set; }
        public float OffsetY { get; set; }
        public bool HaloEnabled { get; set; }
        public Color HaloColor { get; set; } = Color.FromArgb(255, 255, 255, 255);
        public bool PreventCollisions { get; set; } = true;
        public PartLabelingMethod PartsLabelingMethod { get; set; } = PartLabelingMethod.LabelLargestPart;
        public bool UseLineOrientation { get; set; }
        public LabelPlacementMethod LabelPlacementMethod { get; set; } = LabelPlacementMethod.Centroid;
        public LineLabelPlacementMethod LineLabelPlacementMethod { get; set; } = LineLabelPlacementMethod.LongestSegment;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    public interface ILabelCategory
    {
        // Label text; each "[FIELD]" is replaced by the feature's value.
        string Expression { get; set; }
        ILabelSymbolizer Symbolizer { get; set; }
    }

    [Serializable]
    public class LabelCategory : ILabelCategory
    {
        public string Expression { get; set; }
        public ILabelSymbolizer Symbolizer { get; set; } = new LabelSymbolizer();
    }

    public interface ILabelScheme : IDescriptor
    {
        IList<ILabelCategory> Categories { get; }
    }

    [Serializable]
    public class LabelScheme : ILabelScheme
    {
        public IList<ILabelCategory> Categories { get; set; } = new List<ILabelCategory> { new LabelCategory() };
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }
}
