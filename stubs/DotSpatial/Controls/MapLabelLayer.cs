// Stand-in for DotSpatial (DotSpatial.Controls.MapLabelLayer), written for this project.
// Labels are drawn as plain text at a point of each feature.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using DotSpatial.Data;
using DotSpatial.Symbology;
using NetTopologySuite.Geometries;
using NtsPoint = NetTopologySuite.Geometries.Point;

namespace DotSpatial.Controls
{
    public interface IMapLabelLayer : IDescriptor
    {
        ILabelSymbolizer Symbolizer { get; }
        ILabelScheme Symbology { get; set; }
        double MaxVisibilityScaleFactor { get; set; }
        double MinVisibilityScaleFactor { get; set; }
        void CreateLabels();
        bool VisibleAtExtent(Extent extent, Rectangle rect);
        void DrawRegions(MapArgs args, List<Extent> regions, bool? selected);
    }

    [Serializable]
    public class MapLabelLayer : IMapLabelLayer
    {
        private static readonly Regex FieldPattern = new Regex(@"\[([^\]]+)\]");

        [NonSerialized] private IFeatureSet _featureSet;
        [NonSerialized] private string[] _texts;          // label text per feature position
        [NonSerialized] private List<Coordinate>[] _anchors; // label points per feature position
        [NonSerialized] private string _anchorKey;
        [NonSerialized] private List<RectangleF> _drawn;  // labels drawn so far, for collision prevention
        [NonSerialized] private FeatureIndex _index;

        public MapLabelLayer() { }
        public MapLabelLayer(IFeatureSet featureSet) { _featureSet = featureSet; }
        public MapLabelLayer(IFeatureLayer featureLayer) : this(featureLayer?.DataSet) { }

        internal IFeatureSet FeatureSet
        {
            get => _featureSet;
            set { _featureSet = value; _texts = null; _anchors = null; }
        }

        public ILabelScheme Symbology { get; set; } = new LabelScheme();
        public double MaxVisibilityScaleFactor { get; set; }
        public double MinVisibilityScaleFactor { get; set; }

        public ILabelSymbolizer Symbolizer
        {
            get
            {
                if (Symbology == null) Symbology = new LabelScheme();
                if (Symbology.Categories.Count == 0) Symbology.Categories.Add(new LabelCategory());
                ILabelCategory category = Symbology.Categories[0];
                return category.Symbolizer ?? (category.Symbolizer = new LabelSymbolizer());
            }
        }

        // Copies the label scheme and visibility settings; the layer keeps its own feature set.
        public void CopyProperties(object other)
        {
            Descriptors.Copy(this, other);
            _texts = null;
            _anchors = null;
        }

        // Builds each feature's label text from the first category's expression.
        public void CreateLabels()
        {
            _anchors = null;
            if (_featureSet == null) { _texts = null; return; }
            string expression = Symbology?.Categories.FirstOrDefault()?.Expression;
            var features = _featureSet.Features;
            _texts = new string[features.Count];
            if (string.IsNullOrEmpty(expression)) return;
            for (int i = 0; i < features.Count; i++)
            {
                DataRow row = features[i].DataRow;
                _texts[i] = FieldPattern.Replace(expression, m =>
                {
                    string field = m.Groups[1].Value;
                    if (row == null || !row.Table.Columns.Contains(field)) return m.Value;
                    object value = row[field];
                    return value == null || value == DBNull.Value ? "" : value.ToString();
                });
            }
        }

        // Prepares the per-feature labels (texts and spatial index) before drawing.
        public void FillFastLabelDrawnStates()
        {
            if (_texts == null || _featureSet == null || _texts.Length != _featureSet.Features.Count) CreateLabels();
            if (_featureSet != null) (_index ?? (_index = new FeatureIndex())).Query(_featureSet, Enumerable.Empty<Extent>());
        }

        public void ClearAllExistingLabels() => _drawn?.Clear();

        public bool VisibleAtExtent(Extent extent, Rectangle rect) => _featureSet != null && _featureSet.Extent.Intersects(extent);

        /// <summary>
        /// This stub ignores `selected` and labels every feature with the first category's
        /// expression and symbolizer. DotSpatial labels each category's filtered features and uses
        /// the category's selection symbolizer when it draws selected ones.
        /// </summary>
        public void DrawRegions(MapArgs args, List<Extent> regions, bool? selected)
        {
            if (args?.Device == null || _featureSet == null || regions == null) return;
            ILabelCategory category = Symbology?.Categories.FirstOrDefault();
            if (category == null || string.IsNullOrEmpty(category.Expression)) return;
            if (_texts == null || _texts.Length != _featureSet.Features.Count) CreateLabels();
            ILabelSymbolizer symbolizer = category.Symbolizer ?? new LabelSymbolizer();
            if (_drawn == null) _drawn = new List<RectangleF>();
            if (_index == null) _index = new FeatureIndex();
            Graphics g = args.Device;

            using (Font font = CreateFont(symbolizer))
            using (var textBrush = new SolidBrush(symbolizer.FontColor))
            {
                foreach (int i in _index.Query(_featureSet, regions))
                {
                    string text = _texts[i];
                    if (string.IsNullOrEmpty(text)) continue;
                    foreach (Coordinate anchor in Anchors(i, symbolizer))
                    {
                        if (!regions.Any(r => r != null && anchor.X >= r.MinX && anchor.X <= r.MaxX && anchor.Y >= r.MinY && anchor.Y <= r.MaxY))
                            continue;
                        RectangleF box = Place(args.ToPixel(anchor.X, anchor.Y), g.MeasureString(text, font), symbolizer);
                        if (symbolizer.PreventCollisions && _drawn.Any(d => d.IntersectsWith(box))) continue;
                        _drawn.Add(box);
                        DrawLabel(g, text, font, textBrush, box, symbolizer);
                    }
                }
            }
        }

        private static Font CreateFont(ILabelSymbolizer s)
        {
            float size = s.FontSize > 0 ? s.FontSize : 10;
            try
            {
                if (!string.IsNullOrEmpty(s.FontFamily)) return new Font(s.FontFamily, size);
            }
            catch (ArgumentException) { }
            return new Font(System.Drawing.FontFamily.GenericSansSerif, size);
        }

        // The label box relative to the anchor: Orientation says on which side of the point the text sits.
        private static RectangleF Place(PointF p, SizeF size, ILabelSymbolizer s)
        {
            float x = p.X + s.OffsetX, y = p.Y - s.OffsetY;
            string o = s.Orientation.ToString();
            float left = o.EndsWith("Left") ? x - size.Width : o.EndsWith("Right") ? x : x - size.Width / 2;
            float top = o.StartsWith("Top") ? y - size.Height : o.StartsWith("Bottom") ? y : y - size.Height / 2;
            return new RectangleF(left, top, size.Width, size.Height);
        }

        private static void DrawLabel(Graphics g, string text, Font font, Brush brush, RectangleF box, ILabelSymbolizer s)
        {
            if (s.BackColorEnabled && s.BackColor.A > 0)
                using (var back = new SolidBrush(s.BackColor)) g.FillRectangle(back, box);
            if (s.BorderVisible && s.BorderColor.A > 0)
                using (var pen = new Pen(s.BorderColor)) g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
            if (s.HaloEnabled && s.HaloColor.A > 0)
                using (var halo = new SolidBrush(s.HaloColor))
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                            if (dx != 0 || dy != 0) g.DrawString(text, font, halo, box.X + dx, box.Y + dy);
            g.DrawString(text, font, brush, box.X, box.Y);
        }

        // Label points of a feature, cached until the placement settings change.
        private IEnumerable<Coordinate> Anchors(int i, ILabelSymbolizer s)
        {
            string key = $"{s.PartsLabelingMethod}|{s.LabelPlacementMethod}|{s.LineLabelPlacementMethod}";
            if (_anchors == null || _anchors.Length != _featureSet.Features.Count || _anchorKey != key)
            {
                _anchors = new List<Coordinate>[_featureSet.Features.Count];
                _anchorKey = key;
            }
            return _anchors[i] ?? (_anchors[i] = ComputeAnchors(_featureSet.Features[i].Geometry, s));
        }

        private static List<Coordinate> ComputeAnchors(Geometry geometry, ILabelSymbolizer s)
        {
            var parts = Renderer.Parts(geometry).ToList();
            if (parts.Count == 0) return new List<Coordinate>();
            if (s.PartsLabelingMethod != PartLabelingMethod.LabelAllParts)
                parts = new List<Geometry> { parts.OrderByDescending(p => p is Polygon ? p.Area : p.Length).First() };
            return parts.Select(p => Anchor(p, s)).Where(c => c != null).ToList();
        }

        private static Coordinate Anchor(Geometry part, ILabelSymbolizer s)
        {
            try
            {
                switch (part)
                {
                    case NtsPoint point: return point.Coordinate;
                    case LineString line:
                        Coordinate[] c = line.Coordinates;
                        if (c.Length < 2) return c.FirstOrDefault();
                        int k;
                        switch (s.LineLabelPlacementMethod)
                        {
                            case LineLabelPlacementMethod.FirstSegment: k = 0; break;
                            case LineLabelPlacementMethod.LastSegment: k = c.Length - 2; break;
                            case LineLabelPlacementMethod.MiddleSegment: k = (c.Length - 2) / 2; break;
                            default: k = Enumerable.Range(0, c.Length - 1).OrderByDescending(j => c[j].Distance(c[j + 1])).First(); break;
                        }
                        return new Coordinate((c[k].X + c[k + 1].X) / 2, (c[k].Y + c[k + 1].Y) / 2);
                    default:
                        return s.LabelPlacementMethod == LabelPlacementMethod.InteriorPoint
                            ? part.InteriorPoint.Coordinate : part.Centroid.Coordinate;
                }
            }
            catch (Exception)
            {
                return part.EnvelopeInternal.Centre;
            }
        }
    }
}
