// Stand-in for the maker's library (Lorvatra), written for this project from its callers. The
// package-key service belongs to the licence and refuses here: GetPassWords says 未授权 (not
// authorized: no package key).
namespace Lorvatra
{
    /// <summary>Reports a step's description and its progress as value out of maxValue.</summary>
    public delegate void ReportProgressHandler(string description, int value, int maxValue);
}

namespace Lorvatra.Safety
{
    using System;

    /// <summary>
    /// The package-key service. It belongs to the licence and cannot be had here, so it always
    /// refuses.
    /// </summary>
    public static class SolyManagement
    {
        public static string GetPassWords(string filePath)
        {
            throw new UnauthorizedAccessException("未授权：无法获取数据包密钥");
        }
    }
}

namespace Lorvatra.Soly
{
    /// <summary>Kinds of package; the name is written to the package's metadata "type".</summary>
    public enum SolyType
    {
        Normal,
        Panorama,
        NormalByte,
        NormalByteFTS,
        PanoramaByte,
        PanoramaByteFTS,
        Image,
        Vector,
        Point,
        PolyLine,
        Polygon,
        KMLLine,
        KMLPolygon,
        GeoJsonLine,
        GeoJsonPolygon,
        DWG,
        OnLine,
        VectorTrace,
        VectorModify,
        VectorTraceModify,
        VectorTraceModifyFromVector
    }
}
