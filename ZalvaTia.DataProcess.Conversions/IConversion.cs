/*
 * Declares the FileType categories and the shared IConversion contract: a file type, a
 * configuration, and a single ConvertToSoly entry point.
 */
using System.Threading;
using DotSpatial.Data;
using Lorvatra;
using ZalvaTia.DataProcess.Configs;

namespace ZalvaTia.DataProcess.Conversions
{
    /// <summary>
    /// Unknown is listed first, so it has the value 0 and is the default for an unset FileType.
    /// </summary>
    public enum FileType
    {
        /// <summary>
        /// 未知
        /// </summary>
        Unknown,

        /// <summary>
        /// 图片
        /// </summary>
        Image,

        /// <summary>
        /// 特征
        /// </summary>
        Feature,

        /// <summary>
        /// Dwg
        /// </summary>
        Dwg
    }

    public interface IConversion
    {
        FileType FileType { get; set; }

        /// <summary>
        /// 配置信息
        /// </summary>
        IConfig Config { get; set; }

        /// <summary>
        /// Progress reporting, cancellation and the layer conversion all default to null, so
        /// callers may pass only the path and level range.
        /// </summary>
        void ConvertToSoly(string solyPath,
                           int minLevel, int maxLevel, ReportProgressHandler reportProgressHandler = null, CancellationTokenSource cancellationTokenSource = null,
                           ILayerConversion conversion = null);
    }
}
