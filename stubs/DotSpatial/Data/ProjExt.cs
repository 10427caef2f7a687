// Stand-in for DotSpatial (DotSpatial.Data.ProjExt), written for this project.
using System.Drawing;
using DotSpatial.Controls;
using NetTopologySuite.Geometries;

namespace DotSpatial.Data
{
    public static class ProjExt
    {
        public static Rectangle ProjToPixel(this MapArgs args, Extent env)
        {
            PointF tl = args.ToPixel(env.MinX, env.MaxY);
            PointF br = args.ToPixel(env.MaxX, env.MinY);
            int x = ToInt(tl.X), y = ToInt(tl.Y);
            return new Rectangle(x, y, ToInt(br.X) - x, ToInt(br.Y) - y);
        }

        private static int ToInt(float v) =>
            float.IsNaN(v) ? 0 : (int)System.Math.Round(System.Math.Max(-1e9, System.Math.Min(1e9, v)));

        public static PointF ProjToPixel(this MapArgs args, Coordinate c) => args.ToPixel(c.X, c.Y);
    }
}
