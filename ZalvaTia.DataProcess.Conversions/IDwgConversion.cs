/*
 * Extends layer conversion for DWG input, typing Config as IDwgConfig and exposing the Teigha
 * drawing Database.
 */
using ZalvaTia.DataProcess.Configs;
using Teigha.DatabaseServices;

namespace ZalvaTia.DataProcess.Conversions
{
    public interface IDwgConversion : ILayerConversion, IConversion
    {
        new IDwgConfig Config { get; set; }

        Database Database { get; set; }
    }
}
