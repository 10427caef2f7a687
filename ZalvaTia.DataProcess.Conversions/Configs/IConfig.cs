using DotSpatial.Controls;
using DotSpatial.Symbology;

namespace ZalvaTia.DataProcess.Configs
{
    /// <summary>
    /// 配置信息：saved to a file with SaveAs and read back with Open.
    /// </summary>
    public interface IConfig
    {
        void Open(string path);

        void SaveAs(string path);
    }

    public interface ILayerConfig : IConfig
    {
        /// <summary>
        /// 图层路径
        /// </summary>
        string LayerPath { get; set; }

        /// <summary>
        /// 输出的数据包路径
        /// </summary>
        string OutPath { get; set; }

        int MinLevel { get; set; }

        int MaxLevel { get; set; }

        /// <summary>
        /// 快速模式：tile workers run in parallel.
        /// </summary>
        bool UseFastMode { get; set; }

        /// <summary>
        /// The share of the progress bar one tile worker reports.
        /// </summary>
        double increment { get; set; }

        ProjectionClass Projection { get; set; }

        ProjectionClass GetProjection(string fileName);
    }

    public interface IFeatureConfig : ILayerConfig
    {
        bool IsEditable { get; set; }

        bool IsByte { get; set; }

        bool IsFTS { get; set; }

        FieldConfigCollection FieldConfigs { get; set; }

        IFeatureScheme Symbology { get; set; }

        IFeatureSymbolizer Symbolizer { get; set; }

        IMapLabelLayer MapLabelLayer { get; set; }
    }

    public interface IPointConfig : IFeatureConfig
    {
    }

    public interface ILineConfig : IFeatureConfig
    {
    }

    public interface IPolygonConfig : IFeatureConfig
    {
    }

    public interface IImageConfig : ILayerConfig
    {
        /// <summary>
        /// -1 keeps every pixel, -2 clears black and white edges, 0 clears black, 255 clears white.
        /// </summary>
        int NoData { get; set; }
    }

    public interface IDwgConfig : ILayerConfig
    {
    }
}
