/*
 * Holds the settings shared by every layer conversion and stores them as a whole object through
 * BinaryFormatter. A tile worker restores only the values it needs from the saved file into a
 * fresh config.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace ZalvaTia.DataProcess.Configs
{
    /// <summary>
    /// The settings every layer conversion shares. SaveAs writes the whole config, and Open reads
    /// back what the tile workers need: the levels, fast mode and the progress increment.
    /// </summary>
    [Serializable]
    public abstract class LayerConfig : BaseCopy, ILayerConfig
    {
        public string LayerPath { get; set; }

        public string OutPath { get; set; }

        public int MinLevel { get; set; }

        public int MaxLevel { get; set; }

        public bool UseFastMode { get; set; }

        public double increment { get; set; }

        public ProjectionClass Projection { get; set; }

        public ProjectionClass GetProjection(string fileName)
        {
            return ProjectionClass.FromFile(fileName);
        }

        public void SaveAs(string path)
        {
            // File.Create truncates any existing file at the path, so saving again replaces the
            // earlier config.
            using (FileStream stream = File.Create(path))
            {
                new BinaryFormatter().Serialize(stream, this);
            }
        }

        public virtual void Open(string path)
        {
            Open<LayerConfig>(path);
        }

        /// <summary>
        /// The cast throws when the file holds a config of another type. Only the levels, fast mode
        /// and increment are copied onto this instance; paths and projection keep their current
        /// values, and the caller receives the saved object to take anything else it needs.
        /// </summary>
        protected T Open<T>(string path) where T : LayerConfig
        {
            T saved;
            using (FileStream stream = File.OpenRead(path))
            {
                saved = (T)new BinaryFormatter().Deserialize(stream);
            }
            MinLevel = saved.MinLevel;
            MaxLevel = saved.MaxLevel;
            UseFastMode = saved.UseFastMode;
            increment = saved.increment;
            return saved;
        }
    }

    [Serializable]
    public class ImageConfig : LayerConfig, IImageConfig
    {
        public int NoData { get; set; } = -1;

        public override void Open(string path)
        {
            // NoData is read from the same file after the shared values are copied.
            NoData = Open<ImageConfig>(path).NoData;
        }
    }

    [Serializable]
    public class DwgConfig : LayerConfig, IDwgConfig
    {
    }
}
