// Stand-in for DotSpatial (DotSpatial.Data.DataManager), written for this project.
using System.IO;
using DotSpatial.Data.GdalExtension;

namespace DotSpatial.Data
{
    public interface IDataManager
    {
        IDataSet OpenFile(string fileName, bool inRam);
        IDataSet OpenFile(string fileName, bool inRam, IProgressHandler progressHandler, string providerName);
    }

    public class DataManager : IDataManager
    {
        public static IDataManager DefaultDataManager { get; } = new DataManager();

        public IDataSet OpenFile(string fileName, bool inRam) => OpenFile(fileName, inRam, null, "");

        // .shp gives a FeatureSet; rasters System.Drawing can read give a GdalImage; anything else null.
        public IDataSet OpenFile(string fileName, bool inRam, IProgressHandler progressHandler, string providerName)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("File not found.", fileName);
            // inRam, the progress handler and the provider name are all ignored here, unlike
            // DotSpatial, which passes them on to its providers. Only .shp files and these image
            // extensions open; other files give null.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".shp": return FeatureSet.Open(fileName);
                case ".tif": case ".tiff": case ".jpg": case ".jpeg": case ".png": case ".bmp":
                    return new GdalImageProvider().Open(fileName);
                default: return null;
            }
        }
    }
}
