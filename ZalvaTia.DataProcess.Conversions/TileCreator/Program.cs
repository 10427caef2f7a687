using System.IO;

namespace ZalvaTia.DataProcess.Conversions.TileCreator
{
    /// <summary>
    /// The tile worker that LayerConversion.WriteImagesTableByProcess starts for one range of
    /// tiles. Its one argument holds, joined by commas: layer, config, output package and password
    /// (space-encoded), MinLevel, MaxLevel, MinLevelCol, MinLevelRow, MaxLevelCol, MaxLevelRow,
    /// isLatLon and semimajor. Progress goes to standard output as "level,value,increment" lines.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string[] fields = string.Join(" ", args).Split(',');
            string layerPath = LayerConversion.TmpStringToFileName(fields[0]);
            string configPath = LayerConversion.TmpStringToFileName(fields[1]);
            string solyPath = LayerConversion.TmpStringToFileName(fields[2]);
            string passWords = LayerConversion.TmpStringToFileName(fields[3]);
            int minLevel = int.Parse(fields[4]);
            int maxLevel = int.Parse(fields[5]);
            int minLevelCol = int.Parse(fields[6]);
            int minLevelRow = int.Parse(fields[7]);
            int maxLevelCol = int.Parse(fields[8]);
            int maxLevelRow = int.Parse(fields[9]);
            bool isLatLon = bool.Parse(fields[10]);
            double semimajor = double.Parse(fields[11]);
            OSGeo.GDAL.Gdal.AllRegister();
            switch (Path.GetExtension(layerPath).ToLower())
            {
                case ".shp":
                    FeatureConversion.WriteTilesToSoly(layerPath, configPath, solyPath, passWords, minLevel, minLevelCol, minLevelRow, maxLevel, maxLevelCol, maxLevelRow, isLatLon, semimajor);
                    break;
                case ".img":
                case ".tif":
                case ".jpg":
                    ImageConversion.WriteTilesToSoly(layerPath, configPath, solyPath, passWords, minLevel, minLevelCol, minLevelRow, maxLevel, maxLevelCol, maxLevelRow, isLatLon, semimajor);
                    break;
                case ".dwg":
                    DwgConversion.WriteTilesToSoly(layerPath, configPath, solyPath, passWords, minLevel, minLevelCol, minLevelRow, maxLevel, maxLevelCol, maxLevelRow, isLatLon, semimajor);
                    break;
            }
        }
    }
}
