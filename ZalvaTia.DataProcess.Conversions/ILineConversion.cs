/*
 * Line-feature conversion narrows Config to ILineConfig and Layer to IMapLineLayer; implementers
 * still supply each hidden base member.
 */
using DotSpatial.Controls;
using ZalvaTia.DataProcess.Configs;

namespace ZalvaTia.DataProcess.Conversions
{
    public interface ILineConversion : IFeatureConversion, ILayerConversion, IConversion
    {
        new ILineConfig Config { get; set; }

        new IMapLineLayer Layer { get; set; }
    }
}
