/*
 * Plain data holder pairing a byte array and string GUID with zoom_level, row and column.
 */
namespace ZalvaTia.DataProcess.Conversions
{
    public class TileInfo
    {
        public byte[] imgByte { get; set; }
        public string GUID { get; set; }
        public int zoom_level { get; set; }
        public int row { get; set; }
        public int column { get; set; }
    }
}
