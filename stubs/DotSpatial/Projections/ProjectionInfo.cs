// Stand-in for DotSpatial (DotSpatial.Projections.ProjectionInfo), written for this project.
using System;

namespace DotSpatial.Projections
{
    [Serializable]
    public class ProjectionInfo
    {
        public bool IsLatLon { get; set; }
        public GeographicInfo GeographicInfo { get; set; } = new GeographicInfo();
    }

    [Serializable]
    public class GeographicInfo
    {
        public Datum Datum { get; set; } = new Datum();
    }

    [Serializable]
    public class Datum
    {
        public Spheroid Spheroid { get; set; } = new Spheroid();
    }

    [Serializable]
    public class Spheroid
    {
        public double EquatorialRadius { get; set; } = 6378137.0; // WGS 84
    }
}
