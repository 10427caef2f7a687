/*
 * Names the layer kinds, numbered from Point = 0 to Online = 5.
 */
namespace ZalvaTia.Resources
{
    /// <summary>
    /// 图层类型
    /// </summary>
    public enum LayerType
    {
        Point,
        Line,
        Polygon,
        Dwg,
        Image,
        Online
    }
}
