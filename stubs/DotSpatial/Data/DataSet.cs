// Stand-in for DotSpatial (DotSpatial.Data data-set interfaces), written for this project.
using System;
using System.Data;

namespace DotSpatial.Data
{
    /// <summary>
    /// Empty here, while DotSpatial's IProgressHandler declares members for reporting progress.
    /// </summary>
    public interface IProgressHandler { }

    public interface IDataSet : IDisposable
    {
        Extent Extent { get; }
        string Filename { get; }
    }

    public interface IAttributeSource
    {
        DataColumn[] GetColumns();
    }

    public interface IImageData : IDataSet { }

    public abstract class DataSet : IDataSet
    {
        public string Filename { get; set; }
        public virtual Extent Extent { get; protected set; } = new Extent();
        public virtual void Dispose() { }
    }
}
