// Stand-in for the maker's package readers (Lorvatra.Soly), written for this project from its
// callers. A package is an encrypted SQLite file; its key comes from the package-key service,
// which refuses here, so opening an existing package stops at SolyManagement.GetPassWords before
// the file is touched.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using DotSpatial.Data;
using Lorvatra.Safety;
using Lorvatra.Soly.DotSpatialHelper;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Lorvatra.Soly
{
    /// <summary>An opened package: its connection, keyed with the package's password.</summary>
    public class BaseSoly : IDisposable
    {
        private readonly string _password;

        public BaseSoly(string path)
        {
            _password = SolyManagement.GetPassWords(path);
            Connection = new SQLiteConnection("Data Source=" + path);
        }

        public SQLiteConnection Connection { get; }

        /// <summary>The package's type, from its metadata "type".</summary>
        public static SolyType GetSolyType(string path)
        {
            using (BaseSoly soly = new BaseSoly(path))
            {
                return (SolyType)Enum.Parse(typeof(SolyType), soly.GetMetadata("type"), true);
            }
        }

        /// <summary>Opens the connection with the package's password (it is needed at every opening).</summary>
        public void OpenConnection()
        {
            Connection.SetPassword(_password);
            Connection.Open();
        }

        public void CloseConnection()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }

        protected string GetMetadata(string name)
        {
            return Use(command =>
            {
                command.CommandText = "SELECT value FROM metadata WHERE name=@name";
                command.Parameters.AddWithValue("@name", name);
                return command.ExecuteScalar()?.ToString();
            });
        }

        /// <summary>Runs the work on a command, opening the connection for it when it is closed.</summary>
        protected T Use<T>(Func<SQLiteCommand, T> work)
        {
            bool wasOpen = Connection.State == ConnectionState.Open;
            if (!wasOpen)
            {
                OpenConnection();
            }
            try
            {
                using (SQLiteCommand command = Connection.CreateCommand())
                {
                    return work(command);
                }
            }
            finally
            {
                if (!wasOpen)
                {
                    Connection.Close();
                }
            }
        }
    }

    public class SolyMetadataInfo
    {
        public bool IsEditable { get; set; }
    }

    /// <summary>
    /// A vector package: features are the rows of "geometry" (shape as Esri JSON text or WKB)
    /// joined by sp_id to their row of "attribute".
    /// </summary>
    public class VectorSoly : BaseSoly
    {
        public VectorSoly(string path) : base(path)
        {
            MetadataInfo = new SolyMetadataInfo { IsEditable = GetMetadata("editable") == "1" };
        }

        public SolyMetadataInfo MetadataInfo { get; }

        public FeatureType GetFeatureType()
        {
            switch (GetMetadata("shapetype"))
            {
                case "point": return FeatureType.Point;
                case "polyline": return FeatureType.Line;
                case "polygon": return FeatureType.Polygon;
                default: return FeatureType.Unspecified;
            }
        }

        public int GetCount()
        {
            return Use(command =>
            {
                command.CommandText = "SELECT COUNT(*) FROM geometry";
                return Convert.ToInt32(command.ExecuteScalar());
            });
        }

        /// <summary>count features from the start-th, in sp_id order; each DataRow holds the attribute row.</summary>
        public IList<IFeature> GetFeatures(int start, int count)
        {
            return Use(command =>
            {
                command.CommandText = "SELECT attribute.*, geometry.shape AS sp_shape FROM geometry JOIN attribute ON attribute.sp_id = geometry.sp_id ORDER BY geometry.sp_id LIMIT @count OFFSET @start";
                command.Parameters.AddWithValue("@count", count);
                command.Parameters.AddWithValue("@start", start);
                DataTable table = new DataTable();
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
                List<IFeature> features = table.Rows.Cast<DataRow>()
                    .Select(row => (IFeature)new Feature(ToGeometry(row["sp_shape"]), row, Convert.ToInt32(row["sp_id"])))
                    .ToList();
                table.Columns.Remove("sp_shape");
                return features;
            });
        }

        /// <summary>Replaces the feature's shape, in the form it is stored in, and its bounding box.</summary>
        public void EditeGeometry(int oid, Geometry geometry)
        {
            Use(command =>
            {
                command.CommandText = "UPDATE geometry SET shape = CASE WHEN CAST(substr(shape, 1, 1) AS TEXT) = '{' THEN @json ELSE @wkb END, xmin=@xmin, ymin=@ymin, xmax=@xmax, ymax=@ymax WHERE sp_id=@sp_id";
                command.Parameters.AddWithValue("@json", geometry.GeometryToJsonStr());
                command.Parameters.AddWithValue("@wkb", new WKBWriter().Write(geometry));
                command.Parameters.AddWithValue("@xmin", geometry.EnvelopeInternal.MinX);
                command.Parameters.AddWithValue("@ymin", geometry.EnvelopeInternal.MinY);
                command.Parameters.AddWithValue("@xmax", geometry.EnvelopeInternal.MaxX);
                command.Parameters.AddWithValue("@ymax", geometry.EnvelopeInternal.MaxY);
                command.Parameters.AddWithValue("@sp_id", oid);
                return command.ExecuteNonQuery();
            });
        }

        /// <summary>WKB starts with its byte-order byte (0 or 1), Esri JSON with '{'.</summary>
        private static Geometry ToGeometry(object shape)
        {
            byte[] bytes = shape as byte[] ?? Encoding.UTF8.GetBytes(shape.ToString());
            if (bytes.Length > 0 && bytes[0] == (byte)'{')
            {
                var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
                bytes = new SShape(json).toBytes();
            }
            return new WKBReader().Read(bytes);
        }
    }

    /// <summary>A geometry row's id and its shape bytes.</summary>
    public class GeometryShape
    {
        public int Sp_Id { get; set; }

        public byte[] Shape { get; set; }
    }

    /// <summary>One entry of the metadata "fields" JSON, with the keys FieldPropertyClass.GetFieldsString writes.</summary>
    public class MetadataField
    {
        public string name { get; set; }
        public int editable { get; set; }
        public string type { get; set; }
        public double width { get; set; }
        public object values { get; set; }
        public object domain { get; set; }
        public string caption { get; set; }
        public string pluglayer { get; set; }
        public string plugfield { get; set; }
        public string plugwhere { get; set; }
        public string analysis { get; set; }
    }
}
