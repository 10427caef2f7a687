/*
 * Image layer conversion: Config is re-typed as IImageConfig, and Layer holds the DotSpatial map
 * image layer.
 */
using DotSpatial.Controls;
using ZalvaTia.DataProcess.Configs;

namespace ZalvaTia.DataProcess.Conversions
{
    /// <summary>
    /// 图片转换
    /// </summary>
    public interface IImageConversion : ILayerConversion, IConversion
    {
        new IImageConfig Config { get; set; }

        IMapImageLayer Layer { get; set; }
    }
}
