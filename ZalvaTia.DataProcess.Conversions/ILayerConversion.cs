/*
 * Layer conversion: Config is re-typed as ILayerConfig, and Open takes a file name and a
 * DotSpatial progress handler and returns a bool.
 */
using DotSpatial.Data;
using ZalvaTia.DataProcess.Configs;

namespace ZalvaTia.DataProcess.Conversions
{
    public interface ILayerConversion : IConversion
    {
        new ILayerConfig Config { get; set; }

        bool Open(string fileName, IProgressHandler progressHandler);
    }
}
