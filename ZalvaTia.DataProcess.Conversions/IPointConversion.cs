/*
 * Point-feature conversion narrows Config to IPointConfig and Layer to IMapPointLayer;
 * implementers still supply each hidden base member.
 */
using DotSpatial.Controls;
using ZalvaTia.DataProcess.Configs;

namespace ZalvaTia.DataProcess.Conversions
{
    public interface IPointConversion : IFeatureConversion, ILayerConversion, IConversion
    {
        new IPointConfig Config { get; set; }

        new IMapPointLayer Layer { get; set; }
    }
}
