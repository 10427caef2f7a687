// Stand-in for the maker's data sets (Lorvatra.Data), written for this project from its callers:
// a vector package opened as a DotSpatial feature set, which SaveAs writes as a shapefile.
// Opening asks the package-key service for the password, which refuses here.
using DotSpatial.Data;
using Lorvatra.Soly;

namespace Lorvatra.Data
{
    public interface ISvVectorSet : IFeatureSet
    {
        VectorSoly Soly { get; }
    }

    public static class SvDataSet
    {
        public static IDataSet Open(string path)
        {
            return new SvVectorSet(new VectorSoly(path)) { Filename = path };
        }

        private class SvVectorSet : FeatureSet, ISvVectorSet
        {
            public SvVectorSet(VectorSoly soly) : base(soly.GetFeatureType())
            {
                Soly = soly;
                foreach (IFeature feature in soly.GetFeatures(0, soly.GetCount()))
                {
                    if (DataTable.Columns.Count == 0)
                    {
                        foreach (System.Data.DataColumn column in feature.DataRow.Table.Columns)
                        {
                            DataTable.Columns.Add(column.ColumnName, column.DataType);
                        }
                    }
                    AddFeature(feature.Geometry).DataRow.ItemArray = feature.DataRow.ItemArray;
                }
            }

            public VectorSoly Soly { get; }

            public override void Dispose()
            {
                Soly.Dispose();
            }
        }
    }
}
