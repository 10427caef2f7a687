// Stand-in for the Teigha DWG library, written for this project. A whole CAD engine is not
// rebuilt: the database reads what it can of a drawing (its version header), holds no entities
// and so draws nothing.
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace Teigha.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }
}

namespace Teigha.DatabaseServices
{
    using Teigha.Geometry;

    public class Database : IDisposable
    {
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
        }

        /// <summary>The version tag the drawing starts with, such as "AC1015".</summary>
        public string OriginalFileVersion { get; private set; }

        public Point3d Extmin { get; private set; }

        public Point3d Extmax { get; private set; }

        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            byte[] header = new byte[6];
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, fileSharing))
            {
                if (stream.Read(header, 0, header.Length) < header.Length)
                {
                    throw new InvalidDataException("Not a drawing file: " + fileName);
                }
            }
            string version = Encoding.ASCII.GetString(header);
            if (!version.StartsWith("AC"))
            {
                throw new InvalidDataException("Not a drawing file: " + fileName);
            }
            OriginalFileVersion = version;
        }

        /// <summary>
        /// Draws the entities inside minX..maxX, minY..maxY into the window; the stand-in holds
        /// none.
        /// </summary>
        public void Draw(Graphics graphics, Rectangle window, double minX, double minY, double maxX, double maxY)
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Teigha.Runtime
{
    /// <summary>Starts and stops the DWG library; the stand-in holds no state.</summary>
    public class Services : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
