// Stand-in for DotSpatial (drawing helpers behind DotSpatial.Controls layers), written for this project.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DotSpatial.Data;
using DotSpatial.Symbology;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using NtsPoint = NetTopologySuite.Geometries.Point;

namespace DotSpatial.Controls
{
    // Spatial index over the positions of a feature set's features; rebuilt when the feature count changes.
    internal sealed class FeatureIndex
    {
        private STRtree<int> _tree;
        private IFeatureSet _set;
        private int _count = -1;

        public List<int> Query(IFeatureSet set, IEnumerable<Extent> regions)
        {
            lock (this)
            {
                if (_tree == null || !ReferenceEquals(_set, set) || _count != set.Features.Count)
                {
                    _tree = new STRtree<int>();
                    _set = set;
                    _count = set.Features.Count;
                    for (int i = 0; i < _count; i++)
                    {
                        Geometry g = set.Features[i].Geometry;
                        if (g != null && !g.IsEmpty) _tree.Insert(g.EnvelopeInternal, i);
                    }
                    _tree.Build();
                }
                var found = new SortedSet<int>();
                foreach (Extent r in regions)
                    if (r != null && !r.IsEmpty())
                        foreach (int i in _tree.Query(r.ToEnvelope())) found.Add(i);
                return found.ToList();
            }
        }
    }

    // Picks a feature's category: the first whose "[FIELD] = 'value'" filter (clauses joined by AND) matches
    // its row, otherwise the first category without a filter.
    internal sealed class CategoryChooser
    {
        private static readonly Regex Clause = new Regex(
            @"^\s*\[([^\]]+)\]\s*=\s*(?:'((?:[^']|'')*)'|""([^""]*)""|(-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?))\s*$");
        private readonly List<KeyValuePair<IFeatureCategory, List<Match>>> _filtered = new List<KeyValuePair<IFeatureCategory, List<Match>>>();
        private readonly IFeatureCategory _default;

        public CategoryChooser(IEnumerable<IFeatureCategory> categories)
        {
            foreach (var c in categories ?? Enumerable.Empty<IFeatureCategory>())
            {
                if (c == null) continue;
                if (string.IsNullOrWhiteSpace(c.FilterExpression)) { if (_default == null) _default = c; continue; }
                var clauses = Regex.Split(c.FilterExpression, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(s => Clause.Match(s)).ToList();
                // A filter made of anything other than [FIELD] = value clauses joined by AND is
                // dropped here, so its category is never chosen. DotSpatial instead evaluates
                // category filters as DataTable expressions, which also allow OR, comparisons and
                // LIKE.
                if (clauses.All(m => m.Success)) _filtered.Add(new KeyValuePair<IFeatureCategory, List<Match>>(c, clauses));
            }
        }

        public IFeatureSymbolizer Choose(IFeature feature)
        {
            DataRow row = feature.DataRow;
            if (row != null)
                foreach (var pair in _filtered)
                    if (pair.Value.All(m => Matches(row, m))) return pair.Key.Symbolizer;
            return _default?.Symbolizer;
        }

        private static bool Matches(DataRow row, Match m)
        {
            string field = m.Groups[1].Value;
            if (!row.Table.Columns.Contains(field)) return false;
            object value = row[field];
            if (m.Groups[4].Success)
            {
                if (value == null || value == DBNull.Value) return false;
                try { return Convert.ToDouble(value, CultureInfo.InvariantCulture) == double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture); }
                catch (Exception) { return false; }
            }
            string expected = m.Groups[2].Success ? m.Groups[2].Value.Replace("''", "'") : m.Groups[3].Value;
            string actual = value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            return actual == expected;
        }
    }

    internal static class Renderer
    {
        private const double Margin = 2000; // pixels kept beyond the image when clipping huge geometries

        public static IEnumerable<Geometry> Parts(Geometry g)
        {
            if (g is GeometryCollection gc)
            {
                for (int i = 0; i < gc.NumGeometries; i++)
                    foreach (var p in Parts(gc.GetGeometryN(i))) yield return p;
            }
            else if (g != null && !g.IsEmpty) yield return g;
        }

        public static void DrawPolygons(MapArgs args, Geometry geometry, IPolygonSymbolizer symbolizer)
        {
            if (symbolizer?.Patterns == null) return;
            Graphics g = args.Device;
            foreach (var polygon in Parts(geometry).OfType<Polygon>())
            {
                using (var path = new GraphicsPath(FillMode.Alternate))
                {
                    AddRing(path, args, polygon.ExteriorRing);
                    foreach (var hole in polygon.InteriorRings) AddRing(path, args, hole);
                    if (path.PointCount == 0) continue;
                    foreach (IPattern pattern in symbolizer.Patterns)
                    {
                        using (Brush brush = CreateBrush(pattern))
                            if (brush != null) g.FillPath(brush, path);
                        foreach (IStroke stroke in pattern.Outline?.Strokes ?? Enumerable.Empty<IStroke>())
                            using (Pen pen = CreatePen(stroke))
                                if (pen != null) g.DrawPath(pen, path);
                    }
                }
            }
        }

        public static void DrawLines(MapArgs args, Geometry geometry, ILineSymbolizer symbolizer)
        {
            if (symbolizer?.Strokes == null) return;
            var pieces = new List<PointF[]>();
            foreach (var line in Parts(geometry).OfType<LineString>())
                pieces.AddRange(ClipLine(ToPixels(args, line.Coordinates), Bounds(args)).Where(p => p.Length >= 2));
            foreach (IStroke stroke in symbolizer.Strokes)
                using (Pen pen = CreatePen(stroke))
                    if (pen != null) foreach (var piece in pieces) args.Device.DrawLines(pen, piece);
        }

        public static void DrawPoints(MapArgs args, Geometry geometry, IPointSymbolizer symbolizer)
        {
            if (symbolizer?.Symbols == null) return;
            RectangleF bounds = Bounds(args);
            foreach (var point in Parts(geometry).OfType<NtsPoint>())
            {
                PointF p = args.ToPixel(point.X, point.Y);
                if (!bounds.Contains(p)) continue;
                foreach (ISymbol symbol in symbolizer.Symbols) DrawSymbol(args.Device, p, symbol);
            }
        }

        private static void DrawSymbol(Graphics g, PointF p, ISymbol symbol)
        {
            float w = (float)(symbol.Size?.Width ?? 4), h = (float)(symbol.Size?.Height ?? 4);
            float x = p.X + (float)(symbol.Offset?.X ?? 0), y = p.Y - (float)(symbol.Offset?.Y ?? 0);
            var box = new RectangleF(x - w / 2, y - h / 2, w, h);
            // Only picture symbols and simple symbols get their own drawing. Any other symbol
            // kind, such as DotSpatial's character symbol, which draws a font glyph, falls through
            // to a filled ellipse in its own color here.
            if (symbol is PictureSymbol picture)
            {
                if (picture.Image != null) g.DrawImage(picture.Image, box);
                return;
            }
            var simple = symbol as SimpleSymbol;
            using (var path = new GraphicsPath())
            {
                switch (simple?.PointShape ?? PointShape.Ellipse)
                {
                    case PointShape.Rectangle: path.AddRectangle(box); break;
                    case PointShape.Triangle:
                        path.AddPolygon(new[] { new PointF(x, box.Top), new PointF(box.Right, box.Bottom), new PointF(box.Left, box.Bottom) });
                        break;
                    case PointShape.Diamond:
                        path.AddPolygon(new[] { new PointF(x, box.Top), new PointF(box.Right, y), new PointF(x, box.Bottom), new PointF(box.Left, y) });
                        break;
                    // Shapes other than rectangle, triangle and diamond become an ellipse here.
                    // DotSpatial draws its hexagon, pentagon and star point shapes as those
                    // shapes.
                    default: path.AddEllipse(box); break;
                }
                if (symbol.Angle != 0)
                    using (var m = new Matrix()) { m.RotateAt(-(float)symbol.Angle, new PointF(x, y)); path.Transform(m); }
                Color color = symbol.GetColor();
                if (color.A > 0) using (var brush = new SolidBrush(color)) g.FillPath(brush, path);
                if (simple != null && simple.UseOutline && simple.OutlineColor.A > 0)
                    using (var pen = new Pen(simple.OutlineColor, (float)simple.OutlineWidth)) g.DrawPath(pen, path);
            }
        }

        private static Brush CreateBrush(IPattern pattern)
        {
            switch (pattern)
            {
                case IHatchPattern hatch: return new HatchBrush(hatch.HatchStyle, hatch.ForeColor, hatch.BackColor);
                case IPicturePattern picture when picture.Picture != null: return new TextureBrush(picture.Picture);
                // A gradient pattern lands here and is filled with a single solid fill color,
                // where DotSpatial paints a gradient.
                default:
                    Color color = pattern.GetFillColor();
                    return color.A > 0 ? new SolidBrush(color) : null;
            }
        }

        private static Pen CreatePen(IStroke stroke)
        {
            Color color = stroke?.GetColor() ?? Color.Empty;
            if (color.A == 0) return null;
            if (!(stroke is ISimpleStroke simple)) return new Pen(color, 1);
            var pen = new Pen(color, (float)Math.Max(0, simple.Width));
            if (simple.DashStyle != DashStyle.Custom) pen.DashStyle = simple.DashStyle;
            return pen;
        }

        private static RectangleF Bounds(MapArgs args)
        {
            RectangleF r = args.ImageRectangle;
            r.Inflate((float)Margin, (float)Margin);
            return r;
        }

        private static List<(double X, double Y)> ToPixels(MapArgs args, Coordinate[] coordinates) =>
            coordinates.Select(c => (args.PixelX(c.X), args.PixelY(c.Y))).ToList();

        private static void AddRing(GraphicsPath path, MapArgs args, LineString ring)
        {
            var pts = ClipRing(ToPixels(args, ring.Coordinates), Bounds(args));
            if (pts.Count >= 3) path.AddPolygon(pts.Select(p => new PointF((float)p.X, (float)p.Y)).ToArray());
        }

        // Sutherland-Hodgman clipping of a ring against the rectangle (only when it reaches outside).
        private static List<(double X, double Y)> ClipRing(List<(double X, double Y)> pts, RectangleF r)
        {
            if (pts.All(p => p.X >= r.Left && p.X <= r.Right && p.Y >= r.Top && p.Y <= r.Bottom)) return pts;
            var edges = new Func<(double X, double Y), double>[] { p => p.X - r.Left, p => r.Right - p.X, p => p.Y - r.Top, p => r.Bottom - p.Y };
            foreach (var inside in edges)
            {
                var output = new List<(double X, double Y)>();
                for (int i = 0; i < pts.Count; i++)
                {
                    var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                    double da = inside(a), db = inside(b);
                    if (da >= 0) output.Add(a);
                    if ((da >= 0) != (db >= 0))
                    {
                        double t = da / (da - db);
                        output.Add((a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y)));
                    }
                }
                pts = output;
                if (pts.Count == 0) break;
            }
            return pts;
        }

        // Liang-Barsky clipping of a polyline into the pieces that fall inside the rectangle.
        private static IEnumerable<PointF[]> ClipLine(List<(double X, double Y)> pts, RectangleF r)
        {
            var current = new List<PointF>();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
                bool visible = true;
                foreach (var (p, q) in new[] { (-dx, a.X - r.Left), (dx, r.Right - a.X), (-dy, a.Y - r.Top), (dy, r.Bottom - a.Y) })
                {
                    if (p == 0) { if (q < 0) { visible = false; break; } continue; }
                    double t = q / p;
                    if (p < 0) { if (t > t1) { visible = false; break; } if (t > t0) t0 = t; }
                    else { if (t < t0) { visible = false; break; } if (t < t1) t1 = t; }
                }
                if (!visible) { if (current.Count > 1) yield return current.ToArray(); current.Clear(); continue; }
                var start = new PointF((float)(a.X + t0 * dx), (float)(a.Y + t0 * dy));
                var end = new PointF((float)(a.X + t1 * dx), (float)(a.Y + t1 * dy));
                if (current.Count == 0 || t0 > 0) { if (current.Count > 1) yield return current.ToArray(); current.Clear(); current.Add(start); }
                current.Add(end);
                if (t1 < 1) { yield return current.ToArray(); current.Clear(); }
            }
            if (current.Count > 1) yield return current.ToArray();
        }
    }
}
