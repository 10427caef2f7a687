/*
 * Plain settable record of a minimum and maximum level, each with its own column and row value.
 */
namespace ZalvaTia.DataProcess.Conversions
{
    public class LevelRange
    {
        public int MinLevel { get; set; }
        public int MaxLevel { get; set; }
        public int MinLevelCol { get; set; }
        public int MinLevelRow { get; set; }
        public int MaxLevelCol { get; set; }
        public int MaxLevelRow { get; set; }
    }
}
