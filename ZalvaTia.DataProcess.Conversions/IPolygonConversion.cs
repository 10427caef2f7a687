/*
 * Polygon-feature conversion narrows Config to IPolygonConfig and Layer to IMapPolygonLayer;
 * implementers still supply each hidden base member.
 */
using DotSpatial.Controls;
using ZalvaTia.DataProcess.Configs;

namespace ZalvaTia.DataProcess.Conversions
{
    public interface IPolygonConversion : IFeatureConversion, ILayerConversion, IConversion
    {
        new IPolygonConfig Config { get; set; }

        new IMapPolygonLayer Layer { get; set; }
    }
}
