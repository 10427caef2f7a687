// Stand-in for DotSpatial's GDAL raster reading (DotSpatial.Data.GdalExtension), written for this project.
// No GDAL here: rasters that System.Drawing can read, placed by their world file.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DotSpatial.Data.GdalExtension
{
    public class GdalImageProvider
    {
        // Returns a GdalImage, or null when System.Drawing cannot read the file (.img and the like).
        public IImageData Open(string fileName)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("File not found.", fileName);
            byte[] bytes = File.ReadAllBytes(fileName);
            Bitmap bitmap;
            try
            {
                using (var stream = new MemoryStream(bytes))
                using (var image = Image.FromStream(stream))
                {
                    bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(bitmap))
                        g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                }
            }
            catch (Exception)
            {
                return null; // not a format System.Drawing reads
            }
            return new GdalImage(fileName, bitmap, ReadWorldFile(fileName, bitmap.Width, bitmap.Height));
        }

        // World file: A, D, B, E, C, F; C/F are the centre of the upper-left pixel.
        private static Extent ReadWorldFile(string fileName, int width, int height)
        {
            string ext = Path.GetExtension(fileName);
            string bare = ext.TrimStart('.');
            var candidates = new[] { bare.Length >= 2 ? "." + bare[0] + bare[bare.Length - 1] + "w" : null, ext + "w", ".wld" }
                .Where(c => c != null)
                .SelectMany(c => new[] { c.ToLowerInvariant(), c.ToUpperInvariant() })
                .Select(c => Path.ChangeExtension(fileName, c));
            string world = candidates.FirstOrDefault(File.Exists);
            if (world != null)
            {
                var v = File.ReadAllLines(world).Select(l => l.Trim()).Where(l => l.Length > 0)
                    .Select(l => double.Parse(l, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                if (v.Length >= 6)
                {
                    // Only A, E, C and F are used here, so a world file's rotation terms B and D
                    // are dropped, whereas GDAL's geotransform keeps them for rotated rasters.
                    double a = v[0], e = v[3], c = v[4], f = v[5];
                    double x0 = c - a / 2, y0 = f - e / 2, x1 = x0 + a * width, y1 = y0 + e * height;
                    return new Extent(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
                }
            }
            return new Extent(0, 0, width, height);
        }
    }

    public class GdalImage : IImageData
    {
        private Bitmap _bitmap;
        private readonly object _lock = new object();

        internal GdalImage(string fileName, Bitmap bitmap, Extent extent)
        {
            Filename = fileName; _bitmap = bitmap; Extent = extent;
        }

        public Extent Extent { get; }
        public string Filename { get; }

        // A new 32bpp ARGB bitmap of the window's size showing the part of the image inside envelope.
        public Bitmap GetBitmap(Extent envelope, Rectangle window)
        {
            var result = new Bitmap(Math.Max(1, window.Width), Math.Max(1, window.Height), PixelFormat.Format32bppArgb);
            Extent img = Extent;
            double ew = envelope.MaxX - envelope.MinX, eh = envelope.MaxY - envelope.MinY;
            double minX = Math.Max(envelope.MinX, img.MinX), maxX = Math.Min(envelope.MaxX, img.MaxX);
            double minY = Math.Max(envelope.MinY, img.MinY), maxY = Math.Min(envelope.MaxY, img.MaxY);
            if (_bitmap == null || ew <= 0 || eh <= 0 || minX >= maxX || minY >= maxY) return result;

            lock (_lock)
            {
                double sx = _bitmap.Width / (img.MaxX - img.MinX), sy = _bitmap.Height / (img.MaxY - img.MinY);
                var src = new RectangleF((float)((minX - img.MinX) * sx), (float)((img.MaxY - maxY) * sy),
                    (float)((maxX - minX) * sx), (float)((maxY - minY) * sy));
                var dst = RectangleF.FromLTRB(
                    (float)((minX - envelope.MinX) / ew * result.Width), (float)((envelope.MaxY - maxY) / eh * result.Height),
                    (float)((maxX - envelope.MinX) / ew * result.Width), (float)((envelope.MaxY - minY) / eh * result.Height));
                using (var g = Graphics.FromImage(result))
                using (var attributes = new ImageAttributes())
                {
                    attributes.SetWrapMode(WrapMode.TileFlipXY);
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(_bitmap, new[] { dst.Location, new PointF(dst.Right, dst.Top), new PointF(dst.Left, dst.Bottom) },
                        src, GraphicsUnit.Pixel, attributes);
                }
            }
            return result;
        }

        public void Close()
        {
            lock (_lock) { _bitmap?.Dispose(); _bitmap = null; }
        }

        public void Dispose() => Close();
    }
}
