/*
 * Describes a layer's coordinate system by parsing WKT with ProjNet and copying out the unit,
 * projection type, ellipsoid and main projection parameters. FromFile looks for the .prj file
 * beside the layer and falls back to the default WKT when there is none. FromWkt fills either the
 * projected or the geographic branch, then reads the ellipsoid from the geographic system in both
 * cases.
 */
using System;
using System.IO;
using ProjNet.CoordinateSystems;

namespace ZalvaTia.DataProcess.Configs
{
    public enum Units
    {
        DecimalDegrees,
        Meters,
        Feet
    }

    /// <summary>
    /// 投影信息: the coordinate system of a layer, read from the .prj file beside it.
    /// </summary>
    [Serializable]
    public class ProjectionClass
    {
        /// <summary>
        /// WGS 84, taken when the layer has no .prj file.
        /// </summary>
        private const string DefaultWkt = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

        public string Wkt { get; set; }

        public Units Unit { get; set; }

        public string Projectname { get; set; }

        public string ProjectType { get; set; }

        public double Semimajor { get; set; }

        public double Semiminor { get; set; }

        public double Flattening { get; set; }

        public double FalseEasting { get; set; }

        public double FalseNorthing { get; set; }

        public double CentralMeridian { get; set; }

        public double LatitudeOfOrigin { get; set; }

        public static ProjectionClass FromFile(string layerPath)
        {
            // For "C:\data\roads.shp" the file looked for is "C:\data\roads.prj".
            string prjPath = Path.ChangeExtension(layerPath, ".prj");
            return FromWkt(File.Exists(prjPath) ? File.ReadAllText(prjPath).Trim() : DefaultWkt);
        }

        public static ProjectionClass FromWkt(string wkt)
        {
            CoordinateSystem coordinateSystem = new CoordinateSystemFactory().CreateFromWkt(wkt);
            ProjectionClass projection = new ProjectionClass { Wkt = wkt, Projectname = coordinateSystem.Name };
            // For a geographic system this cast supplies the ellipsoid source; a projected system
            // replaces it with its underlying geographic system below.
            GeographicCoordinateSystem geographic = coordinateSystem as GeographicCoordinateSystem;
            if (coordinateSystem is ProjectedCoordinateSystem projected)
            {
                geographic = projected.GeographicCoordinateSystem;
                // Only an exact value of 1.0 metre per unit counts as Meters; any other linear
                // unit is reported as Feet.
                projection.Unit = projected.LinearUnit.MetersPerUnit == 1.0 ? Units.Meters : Units.Feet;
                projection.ProjectType = projected.Projection.ClassName;
                projection.FalseEasting = Parameter(projected, "false_easting");
                projection.FalseNorthing = Parameter(projected, "false_northing");
                projection.CentralMeridian = Parameter(projected, "central_meridian");
                projection.LatitudeOfOrigin = Parameter(projected, "latitude_of_origin");
            }
            else
            {
                projection.Unit = Units.DecimalDegrees;
                projection.ProjectType = "Geographic";
            }
            Ellipsoid ellipsoid = geographic.HorizontalDatum.Ellipsoid;
            projection.Semimajor = ellipsoid.SemiMajorAxis;
            projection.Semiminor = ellipsoid.SemiMinorAxis;
            // Stores the flattening itself, so an inverse flattening of 298.257 gives about
            // 0.003353. An inverse flattening of 0, which marks a sphere, yields 0 instead of a
            // division by zero.
            projection.Flattening = ellipsoid.InverseFlattening == 0 ? 0 : 1 / ellipsoid.InverseFlattening;
            return projection;
        }

        private static double Parameter(ProjectedCoordinateSystem projected, string name)
        {
            // A parameter the projection does not define is recorded as 0.
            return projected.Projection.GetParameter(name)?.Value ?? 0;
        }
    }
}
