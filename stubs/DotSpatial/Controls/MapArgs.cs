// Stand-in for DotSpatial (DotSpatial.Controls.MapArgs), written for this project.
using System.Drawing;
using DotSpatial.Data;

namespace DotSpatial.Controls
{
    public class MapArgs
    {
        public MapArgs(Rectangle bufferRectangle, Extent bufferEnvelope, Graphics g)
        {
            ImageRectangle = bufferRectangle;
            GeographicExtents = bufferEnvelope;
            Device = g;
        }

        public Rectangle ImageRectangle { get; }
        public Extent GeographicExtents { get; }
        public Graphics Device { get; }

        // x maps MinX..MaxX to left..right, y maps MaxY..MinY to top..bottom; a zero-size side is centred.
        internal double PixelX(double x)
        {
            Extent e = GeographicExtents; Rectangle r = ImageRectangle;
            double w = e.MaxX - e.MinX, h = e.MaxY - e.MinY;
            if (w > 0) return r.X + (x - e.MinX) * r.Width / w;
            return r.X + r.Width / 2.0 + (x - e.MinX) * (h > 0 ? r.Height / h : 1);
        }

        internal double PixelY(double y)
        {
            Extent e = GeographicExtents; Rectangle r = ImageRectangle;
            double w = e.MaxX - e.MinX, h = e.MaxY - e.MinY;
            if (h > 0) return r.Y + (e.MaxY - y) * r.Height / h;
            return r.Y + r.Height / 2.0 + (e.MaxY - y) * (w > 0 ? r.Width / w : 1);
        }

        internal PointF ToPixel(double x, double y) => new PointF((float)PixelX(x), (float)PixelY(y));
    }
}
