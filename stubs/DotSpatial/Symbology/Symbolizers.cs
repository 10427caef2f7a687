// Stand-in for DotSpatial (DotSpatial.Symbology symbols, strokes, patterns and symbolizers), written for this project.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace DotSpatial.Symbology
{
    public enum SymbolType { Simple, Character, Picture, Custom }
    public enum PointShape { Undefined, Rectangle, Ellipse, Triangle, Diamond, Hexagon, Pentagon, Star }
    public enum StrokeStyle { Catographic, Marker, Simple, Custom }
    public enum PatternType { Simple, Picture, Gradient, Hatch, Marker, Line }

    public interface IFeatureSymbolizer : IDescriptor
    {
        Color GetFillColor();
    }

    // ---- point symbols ----

    public interface ISymbol : IDescriptor
    {
        Color GetColor();
        double Angle { get; set; }
        SymbolType SymbolType { get; }
        Position2D Offset { get; set; }
        Size2D Size { get; set; }
    }

    [Serializable]
    public class SimpleSymbol : ISymbol
    {
        public SimpleSymbol() { }
        public SimpleSymbol(Color color, PointShape shape, double size)
        {
            Color = color; PointShape = shape; Size = new Size2D(size, size);
        }

        public Color Color { get; set; } = Color.FromArgb(255, 0, 0, 255);
        public PointShape PointShape { get; set; } = PointShape.Ellipse;
        public bool UseOutline { get; set; }
        public double OutlineWidth { get; set; } = 1;
        public Color OutlineColor { get; set; } = Color.FromArgb(255, 0, 0, 0);
        public double Angle { get; set; }
        public SymbolType SymbolType => SymbolType.Simple;
        public Position2D Offset { get; set; } = new Position2D();
        public Size2D Size { get; set; } = new Size2D(4, 4);
        public Color GetColor() => Color;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    [Serializable]
    public class PictureSymbol : ISymbol
    {
        public PictureSymbol() { }
        public PictureSymbol(Image image, double size) { Image = image; Size = new Size2D(size, size); }

        public Image Image { get; set; }
        public double Angle { get; set; }
        public SymbolType SymbolType => SymbolType.Picture;
        public Position2D Offset { get; set; } = new Position2D();
        public Size2D Size { get; set; } = new Size2D(16, 16);
        public Color GetColor() => Color.Transparent;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    public interface IPointSymbolizer : IFeatureSymbolizer
    {
        IList<ISymbol> Symbols { get; set; }
    }

    [Serializable]
    public class PointSymbolizer : IPointSymbolizer
    {
        public PointSymbolizer() : this(Color.FromArgb(255, 0, 0, 255), PointShape.Ellipse, 4) { }
        public PointSymbolizer(Color color, PointShape shape, double size)
        {
            Symbols = new List<ISymbol> { new SimpleSymbol(color, shape, size) };
        }

        public IList<ISymbol> Symbols { get; set; }
        public Color GetFillColor() => Symbols?.FirstOrDefault()?.GetColor() ?? Color.Empty;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    // ---- line strokes ----

    public interface IStroke : IDescriptor
    {
        StrokeStyle StrokeStyle { get; }
        Color GetColor();
    }

    public interface ISimpleStroke : IStroke
    {
        DashStyle DashStyle { get; set; }
        double Width { get; set; }
        Color Color { get; set; }
    }

    [Serializable]
    public class SimpleStroke : ISimpleStroke
    {
        public SimpleStroke() { }
        public SimpleStroke(double width, Color color) { Width = width; Color = color; }

        public DashStyle DashStyle { get; set; } = DashStyle.Solid;
        public double Width { get; set; } = 1;
        public Color Color { get; set; } = Color.FromArgb(255, 64, 64, 64);
        public StrokeStyle StrokeStyle => StrokeStyle.Simple;
        public Color GetColor() => Color;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    public interface ILineSymbolizer : IFeatureSymbolizer
    {
        IList<IStroke> Strokes { get; set; }
        double GetWidth();
    }

    [Serializable]
    public class LineSymbolizer : ILineSymbolizer
    {
        public LineSymbolizer() : this(Color.FromArgb(255, 64, 64, 64), 1) { }
        public LineSymbolizer(Color color, double width)
        {
            Strokes = new List<IStroke> { new SimpleStroke(width, color) };
        }

        public IList<IStroke> Strokes { get; set; }
        public Color GetFillColor() => Strokes?.FirstOrDefault()?.GetColor() ?? Color.Empty;
        public double GetWidth() => Strokes?.OfType<ISimpleStroke>().Select(s => s.Width).DefaultIfEmpty(0).Max() ?? 0;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    // ---- polygon patterns ----

    public interface IPattern : IDescriptor
    {
        Color GetFillColor();
        ILineSymbolizer Outline { get; set; }
        PatternType PatternType { get; }
    }

    public interface ISimplePattern : IPattern
    {
        Color FillColor { get; set; }
    }

    public interface IPicturePattern : IPattern
    {
        Image Picture { get; set; }
        double Angle { get; set; }
        Position2D Scale { get; set; }
    }

    public interface IHatchPattern : IPattern
    {
        HatchStyle HatchStyle { get; set; }
        Color ForeColor { get; set; }
        Color BackColor { get; set; }
    }

    public interface IGradientPattern : IPattern
    {
        Color[] Colors { get; set; }
    }

    [Serializable]
    public class SimplePattern : ISimplePattern
    {
        public SimplePattern() { }
        public SimplePattern(Color fillColor) { FillColor = fillColor; }

        public Color FillColor { get; set; } = Color.FromArgb(255, 200, 220, 240);
        public ILineSymbolizer Outline { get; set; } = new LineSymbolizer();
        public PatternType PatternType => PatternType.Simple;
        public Color GetFillColor() => FillColor;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    [Serializable]
    public class PicturePattern : IPicturePattern
    {
        public PicturePattern() { }
        public PicturePattern(Image picture) { Picture = picture; }

        public Image Picture { get; set; }
        public double Angle { get; set; }
        public Position2D Scale { get; set; } = new Position2D(1, 1);
        public ILineSymbolizer Outline { get; set; } = new LineSymbolizer();
        public PatternType PatternType => PatternType.Picture;
        public Color GetFillColor() => Color.Transparent;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    [Serializable]
    public class HatchPattern : IHatchPattern
    {
        public HatchPattern() { }
        public HatchPattern(HatchStyle hatchStyle, Color foreColor, Color backColor)
        {
            HatchStyle = hatchStyle; ForeColor = foreColor; BackColor = backColor;
        }

        public HatchStyle HatchStyle { get; set; } = HatchStyle.Cross;
        public Color ForeColor { get; set; } = Color.FromArgb(255, 0, 0, 0);
        public Color BackColor { get; set; } = Color.FromArgb(0, 255, 255, 255);
        public ILineSymbolizer Outline { get; set; } = new LineSymbolizer();
        public PatternType PatternType => PatternType.Hatch;
        public Color GetFillColor() => ForeColor;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    [Serializable]
    public class GradientPattern : IGradientPattern
    {
        public GradientPattern() { }
        public GradientPattern(Color startColor, Color endColor) { Colors = new[] { startColor, endColor }; }

        public Color[] Colors { get; set; } = { Color.FromArgb(255, 255, 255, 255), Color.FromArgb(255, 128, 128, 128) };
        public ILineSymbolizer Outline { get; set; } = new LineSymbolizer();
        public PatternType PatternType => PatternType.Gradient;
        public Color GetFillColor() => Colors != null && Colors.Length > 0 ? Colors[0] : Color.Empty;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }

    public interface IPolygonSymbolizer : IFeatureSymbolizer
    {
        ILineSymbolizer OutlineSymbolizer { get; set; }
        IList<IPattern> Patterns { get; set; }
    }

    [Serializable]
    public class PolygonSymbolizer : IPolygonSymbolizer
    {
        public PolygonSymbolizer() : this(Color.FromArgb(255, 200, 220, 240)) { }
        public PolygonSymbolizer(Color fillColor) : this(fillColor, Color.FromArgb(255, 64, 64, 64), 1) { }
        public PolygonSymbolizer(Color fillColor, Color outlineColor, double outlineWidth)
        {
            Patterns = new List<IPattern> { new SimplePattern(fillColor) { Outline = new LineSymbolizer(outlineColor, outlineWidth) } };
        }

        public IList<IPattern> Patterns { get; set; }

        // As in DotSpatial: the outline of the first pattern; setting it sets every pattern's outline.
        public ILineSymbolizer OutlineSymbolizer
        {
            get => Patterns?.FirstOrDefault()?.Outline;
            set { if (Patterns != null) foreach (var p in Patterns) p.Outline = value; }
        }

        public Color GetFillColor() => Patterns?.FirstOrDefault()?.GetFillColor() ?? Color.Empty;
        public void CopyProperties(object other) => Descriptors.Copy(this, other);
    }
}
