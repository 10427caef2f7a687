/*
 * Vector-feature layer conversion: Config is re-typed as IFeatureConfig, and Layer holds the
 * DotSpatial map feature layer.
 */
using DotSpatial.Controls;
using ZalvaTia.DataProcess.Configs;

namespace ZalvaTia.DataProcess.Conversions
{
    /// <summary>
    /// 特征转换
    /// </summary>
    public interface IFeatureConversion : ILayerConversion, IConversion
    {
        new IFeatureConfig Config { get; set; }

        IMapFeatureLayer Layer { get; set; }
    }
}
