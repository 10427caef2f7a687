// Stand-in for DotSpatial (DotSpatial.Data.ShapefileHeader), written for this project.
using System;
using System.IO;

namespace DotSpatial.Data
{
    public enum ShapeType
    {
        NullShape = 0, Point = 1, PolyLine = 3, Polygon = 5, MultiPoint = 8,
        PointZ = 11, PolyLineZ = 13, PolygonZ = 15, MultiPointZ = 18,
        PointM = 21, PolyLineM = 23, PolygonM = 25, MultiPointM = 28, MultiPatch = 31
    }

    public class ShapefileHeader
    {
        public ShapeType ShapeType { get; private set; }

        // Reads the shape type (little-endian int at byte 32) from the 100-byte .shp header.
        public void Open(string fileName)
        {
            // DotSpatial's header also reads file length, version and bounding box; this stub
            // keeps only the shape type.
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var header = new byte[100];
                int read = 0, n;
                while (read < header.Length && (n = stream.Read(header, read, header.Length - read)) > 0) read += n;
                if (read < 36) throw new InvalidDataException($"'{fileName}' is not a shapefile: the header is too short.");
                ShapeType = (ShapeType)(header[32] | header[33] << 8 | header[34] << 16 | header[35] << 24);
            }
        }
    }
}
