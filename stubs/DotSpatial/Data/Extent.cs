// Stand-in for DotSpatial (DotSpatial.Data.Extent), written for this project.
using System;
using NetTopologySuite.Geometries;

namespace DotSpatial.Data
{
    [Serializable]
    public class Extent
    {
        public Extent() { MinX = MinY = double.MaxValue; MaxX = MaxY = double.MinValue; }

        public Extent(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
        }

        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }

        public bool IsEmpty() => MinX > MaxX || MinY > MaxY;

        public override string ToString() => $"({MinX}, {MinY}, {MaxX}, {MaxY})";

        internal bool Intersects(Extent other) =>
            other != null && !IsEmpty() && !other.IsEmpty() &&
            MinX <= other.MaxX && other.MinX <= MaxX && MinY <= other.MaxY && other.MinY <= MaxY;

        internal Envelope ToEnvelope() => IsEmpty() ? new Envelope() : new Envelope(MinX, MaxX, MinY, MaxY);

        internal static Extent FromEnvelope(Envelope e) =>
            e == null || e.IsNull ? new Extent() : new Extent(e.MinX, e.MinY, e.MaxX, e.MaxY);
    }
}
