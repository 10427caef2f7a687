// Stand-in for DotSpatial (DotSpatial.Data feature sets), written for this project.
// Shapefiles are read and written with NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Implementation;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using NtsShapeType = NetTopologySuite.IO.Esri.ShapeType;

namespace DotSpatial.Data
{
    public enum FeatureType { Unspecified, Point, Line, Polygon, MultiPoint }

    public interface IFeature
    {
        int Fid { get; }
        DataRow DataRow { get; set; }
        Geometry Geometry { get; set; }
        FeatureType FeatureType { get; }
    }

    public class Feature : IFeature
    {
        public Feature(Geometry geometry, DataRow dataRow = null, int fid = -1)
        {
            Geometry = geometry; DataRow = dataRow; Fid = fid;
        }

        public int Fid { get; internal set; }
        public DataRow DataRow { get; set; }
        public Geometry Geometry { get; set; }

        public FeatureType FeatureType
        {
            get
            {
                switch (Geometry)
                {
                    case MultiPoint _: return FeatureType.MultiPoint;
                    case NetTopologySuite.Geometries.Point _: return FeatureType.Point;
                    case LineString _:
                    case MultiLineString _: return FeatureType.Line;
                    case Polygon _:
                    case MultiPolygon _: return FeatureType.Polygon;
                    default: return FeatureType.Unspecified;
                }
            }
        }
    }

    public interface IFeatureSet : IDataSet, IAttributeSource
    {
        FeatureType FeatureType { get; set; }
        DataTable DataTable { get; }
        IList<IFeature> Features { get; }
        IEnumerable<IFeature> GetFeatures();
        int GetFeatureCount();
        void SaveAs(string fileName, bool overwrite);
    }

    public class FeatureSet : DataSet, IFeatureSet
    {
        private static readonly GeometryFactory Factory =
            new GeometryFactory(new PrecisionModel(), 0, CoordinateArraySequenceFactory.Instance);

        private Extent _extent;
        private int _extentCount = -1;
        private Encoding _encoding;

        public FeatureSet() : this(FeatureType.Unspecified) { }

        public FeatureSet(FeatureType featureType)
        {
            FeatureType = featureType;
            DataTable = new DataTable();
            Features = new List<IFeature>();
        }

        public FeatureType FeatureType { get; set; }
        public DataTable DataTable { get; }
        public IList<IFeature> Features { get; }

        public IEnumerable<IFeature> GetFeatures() => Features;
        public int GetFeatureCount() => Features.Count;
        public DataColumn[] GetColumns() => DataTable.Columns.Cast<DataColumn>().ToArray();

        // The envelope of all geometries; recomputed when the number of features changes.
        public override Extent Extent
        {
            get
            {
                if (_extent == null || _extentCount != Features.Count)
                {
                    var env = new Envelope();
                    foreach (var f in Features)
                        if (f.Geometry != null && !f.Geometry.IsEmpty) env.ExpandToInclude(f.Geometry.EnvelopeInternal);
                    _extent = Extent.FromEnvelope(env);
                    _extentCount = Features.Count;
                }
                return new Extent(_extent.MinX, _extent.MinY, _extent.MaxX, _extent.MaxY);
            }
        }

        public IFeature AddFeature(Geometry geometry)
        {
            DataRow row = DataTable.NewRow();
            DataTable.Rows.Add(row);
            var feature = new Feature(geometry, row, Features.Count);
            Features.Add(feature);
            _extent = null;
            return feature;
        }

        /// <summary>
        /// Reads only shapefiles, directly through NetTopologySuite, and returns the concrete
        /// FeatureSet. DotSpatial's FeatureSet.Open goes through the default data manager, can open
        /// other vector formats and returns IFeatureSet.
        /// </summary>
        public static FeatureSet Open(string shpPath)
        {
            if (!File.Exists(shpPath)) throw new FileNotFoundException("File not found.", shpPath);
            var header = new ShapefileHeader();
            header.Open(shpPath);
            var fs = new FeatureSet(ToFeatureType(header.ShapeType)) { Filename = shpPath };
            fs._encoding = ReadCpg(shpPath);

            if (!File.Exists(Path.ChangeExtension(shpPath, ".dbf")))
            {
                foreach (var g in Shapefile.ReadAllGeometries(shpPath, new ShapefileReaderOptions { Factory = Factory }))
                    fs.AddFeature(g ?? fs.EmptyGeometry());
                return fs;
            }

            var options = new ShapefileReaderOptions { Factory = Factory, Encoding = fs._encoding };
            using (ShapefileReader reader = Shapefile.OpenRead(shpPath, options))
            {
                if (fs._encoding == null) fs._encoding = reader.Encoding;
                var fields = reader.Fields.ToList();
                foreach (var field in fields)
                    fs.DataTable.Columns.Add(field.Name, ColumnType(field));
                while (reader.Read(out bool deleted))
                {
                    if (deleted) continue;
                    var feature = fs.AddFeature(reader.Geometry ?? fs.EmptyGeometry());
                    for (int i = 0; i < fields.Count; i++)
                        feature.DataRow[i] = ConvertValue(fields[i].Value, fs.DataTable.Columns[i].DataType);
                }
            }
            fs.DataTable.AcceptChanges();
            return fs;
        }

        public void SaveAs(string fileName, bool overwrite)
        {
            if (!overwrite && File.Exists(fileName))
                throw new IOException($"The file '{fileName}' already exists.");
            string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            Encoding encoding = _encoding ?? Encoding.UTF8;
            var columns = DataTable.Columns.Cast<DataColumn>().ToList();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fields = columns.Select(c => CreateField(c, DbfName(c.ColumnName, names), encoding)).ToArray();
            var options = new ShapefileWriterOptions(ToNtsShapeType(), fields) { Encoding = encoding };
            using (ShapefileWriter writer = Shapefile.OpenWrite(fileName, options))
            {
                foreach (var feature in Features)
                {
                    writer.Geometry = feature.Geometry;
                    for (int i = 0; i < columns.Count; i++)
                    {
                        string name = columns[i].ColumnName;
                        object v = feature.DataRow != null && feature.DataRow.Table.Columns.Contains(name) ? feature.DataRow[name] : null;
                        writer.Fields[i].Value = v == null || v == DBNull.Value ? null : ToFieldValue(v, fields[i]);
                    }
                    writer.Write();
                }
            }
            Filename = fileName;
        }

        private Geometry EmptyGeometry()
        {
            switch (FeatureType)
            {
                case FeatureType.Point: return Factory.CreatePoint();
                case FeatureType.MultiPoint: return Factory.CreateMultiPoint();
                case FeatureType.Line: return Factory.CreateMultiLineString();
                case FeatureType.Polygon: return Factory.CreateMultiPolygon();
                default: return Factory.CreateGeometryCollection();
            }
        }

        internal static FeatureType ToFeatureType(ShapeType shapeType)
        {
            switch (shapeType)
            {
                case ShapeType.Point: case ShapeType.PointZ: case ShapeType.PointM: return FeatureType.Point;
                case ShapeType.MultiPoint: case ShapeType.MultiPointZ: case ShapeType.MultiPointM: return FeatureType.MultiPoint;
                case ShapeType.PolyLine: case ShapeType.PolyLineZ: case ShapeType.PolyLineM: return FeatureType.Line;
                case ShapeType.Polygon: case ShapeType.PolygonZ: case ShapeType.PolygonM: return FeatureType.Polygon;
                default: return FeatureType.Unspecified;
            }
        }

        private NtsShapeType ToNtsShapeType()
        {
            FeatureType type = FeatureType;
            if (type == FeatureType.Unspecified)
                type = Features.Select(f => ((Feature)f).FeatureType).FirstOrDefault(t => t != FeatureType.Unspecified);
            switch (type)
            {
                case FeatureType.Point: return NtsShapeType.Point;
                case FeatureType.MultiPoint: return NtsShapeType.MultiPoint;
                case FeatureType.Line: return NtsShapeType.PolyLine;
                case FeatureType.Polygon: return NtsShapeType.Polygon;
                default: throw new InvalidOperationException("The feature type of the feature set is not known.");
            }
        }

        // Reads a .cpg file beside the shapefile ("UTF-8", "GB2312", "936", ...); null when absent or unknown.
        private static Encoding ReadCpg(string shpPath)
        {
            string cpg = Path.ChangeExtension(shpPath, ".cpg");
            if (!File.Exists(cpg)) return null;
            string name = File.ReadAllText(cpg).Trim().Trim('\0');
            if (name.Length == 0) return null;
            try
            {
                if (name.Replace("-", "").Equals("UTF8", StringComparison.OrdinalIgnoreCase)) return new UTF8Encoding(false);
                if (int.TryParse(name, out int codePage)) return Encoding.GetEncoding(codePage);
                if (name.StartsWith("ANSI ", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.Substring(5), out codePage))
                    return Encoding.GetEncoding(codePage);
                return Encoding.GetEncoding(name);
            }
            catch (Exception) { return null; }
        }

        private static Type ColumnType(DbfField field)
        {
            switch (field.FieldType)
            {
                case DbfType.Numeric: return field.NumericScale > 0 ? typeof(double) : typeof(int);
                case DbfType.Float: return typeof(double);
                case DbfType.Date: return typeof(DateTime);
                case DbfType.Logical: return typeof(bool);
                default: return typeof(string);
            }
        }

        private static object ConvertValue(object value, Type type)
        {
            if (value == null) return DBNull.Value;
            try
            {
                return type == typeof(string) ? value.ToString() : Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception) { return DBNull.Value; }
        }

        // dBASE field names hold at most 10 characters: longer ones are cut, and made unique with a number.
        private static string DbfName(string name, HashSet<string> used)
        {
            string result = name.Length > 10 ? name.Substring(0, 10) : name;
            for (int i = 1; !used.Add(result); i++)
                result = (name.Length > 10 - i.ToString().Length ? name.Substring(0, 10 - i.ToString().Length) : name) + i;
            return result;
        }

        private DbfField CreateField(DataColumn column, string name, Encoding encoding)
        {
            Type t = column.DataType;
            if (t == typeof(int) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte) || t == typeof(ushort))
                return new DbfNumericInt32Field(name);
            if (t == typeof(long) || t == typeof(uint) || t == typeof(ulong))
                return new DbfNumericInt64Field(name);
            if (t == typeof(double) || t == typeof(float) || t == typeof(decimal))
                return new DbfNumericDoubleField(name);
            if (t == typeof(DateTime)) return new DbfDateField(name);
            if (t == typeof(bool)) return new DbfLogicalField(name);
            int length = 1;
            foreach (var f in Features)
            {
                object v = f.DataRow != null && f.DataRow.Table.Columns.Contains(column.ColumnName) ? f.DataRow[column.ColumnName] : null;
                if (v != null && v != DBNull.Value) length = Math.Max(length, encoding.GetByteCount(v.ToString()));
            }
            return new DbfCharacterField(name, Math.Min(length, 254));
        }

        private static object ToFieldValue(object v, DbfField field)
        {
            switch (field)
            {
                case DbfNumericInt32Field _: return Convert.ToInt32(v);
                case DbfNumericInt64Field _: return Convert.ToInt64(v);
                case DbfNumericDoubleField _: return Convert.ToDouble(v);
                case DbfDateField _: return Convert.ToDateTime(v);
                case DbfLogicalField _: return Convert.ToBoolean(v);
                default: return v.ToString();
            }
        }
    }
}
