/*
 * Merges one encrypted SQLite project file into another open connection, and clones such files.
 * Each file's key comes from its extension, and for .soly files it comes from a hardware dongle or
 * an online lookup. MergeSoly and MergeSolyFTS follow the same sequence on one command: get the
 * key, attach the source as schema "db", copy rows table by table, then detach. MergeSoly also
 * adds map tiles, blending the images of tiles both files share, and widens the stored extent.
 * MergeSolyFTS instead rebuilds the attribute table as an FTS5 index and may rewrite geometry
 * shapes. The dongle handle given to the constructor serves every key lookup and is released by
 * Dispose.
 */
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using SuperDog;
using Lorvatra.Safety;
using System.Collections.Generic;
using Lorvatra.Soly;
using System.Linq;
using System.Web.Script.Serialization;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using ZalvaTia.Login;
using ZalvaTia.MapSky.Services;
using System;

namespace ZalvaTia.MapSky.Controls
{
    /// <summary>
    /// Holds the dongle handle and a JSON serializer that is built on first use. Every merge and
    /// copy method goes through GetPassWords, so an instance must not be disposed while those calls
    /// are still needed.
    /// </summary>
    public class Function : IDisposable
    {
        /// <summary>
        /// Backing field for the JavaScriptSerializer property; it stays null until the property is
        /// first read.
        /// </summary>
        private JavaScriptSerializer _javaScriptSerializer;
        /// <summary>
        /// 构造属性值JavaScriptSerializer
        /// </summary>
        public JavaScriptSerializer JavaScriptSerializer
        {
            get
            {
                if (_javaScriptSerializer == null)
                {
                    // MaxJsonLength is raised to int.MaxValue so that large 'fields' metadata or
                    // geometry JSON does not exceed the serializer's default length limit.
                    _javaScriptSerializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                }
                return _javaScriptSerializer;
            }
        }
        /// <summary>
        /// Dongle used for .soly keys. Dispose logs it out, disposes it and sets it to null, so
        /// this class owns it once it is passed to the constructor.
        /// </summary>
        private SuperDog.Dog m_dog;
        public Function(SuperDog.Dog _m_dog)
        {
            m_dog = _m_dog;
        }
        /// <summary>
        /// 获取数据的访问密码
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>访问密码</returns>
        public string GetPassWords(string filePath)
        {
            // The result depends only on the extension, compared case-sensitively. ".db" and
            // ".socg" return fixed keys, ".soly" keys are derived, and any other extension,
            // including ".SOLY", throws. A null result is possible for ".soly" when the machine is
            // online and the login has expired; callers that attach a database turn null into an
            // empty key.
            string passwort = null;
            // The file name without its extension becomes the middle of a dongle-derived key, so
            // the same data under another file name needs a different key; CopySoly relies on
            // this.
            string filename = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            switch (extension)
            {
                case ".db":
                    passwort = "DB_PASSWORD_PLACEHOLDER";
                    break;
                case ".soly":
                    // The dongle is logged in again on each .soly lookup. Both StatusOk and
                    // StatusOkAlternative count as a dongle being present.
                    DogStatus dogStatus = m_dog.Login(SafeNetCode.Code);
                    // 判断是否检测到掌图软件狗
                    if (dogStatus == DogStatus.StatusOk || dogStatus == DogStatus.StatusOkAlternative)
                    {
                        byte[] buffer1 = null;
                        byte[] buffer2 = null;
                        string temp1 = "";
                        string temp2 = "";
                        if (filePath.EndsWith(".spdm"))
                        {
                            buffer1 = new byte[12];
                            buffer2 = new byte[8];
                            DogFile file1 = m_dog.GetFile(3562);
                            DogFile file2 = m_dog.GetFile(2985);
                            file1.Read(buffer1, 0, 12);
                            file2.Read(buffer2, 0, 8);
                        }
                        else if (filePath.EndsWith(".spda") || filePath.EndsWith(".soly"))
                        {
                            // Because the extension here is .soly, this is the branch taken: 8 and
                            // 16 bytes are read from two dongle files.
                            buffer1 = new byte[8];
                            buffer2 = new byte[16];
                            DogFile file1 = m_dog.GetFile(2246);
                            DogFile file2 = m_dog.GetFile(1332);
                            file1.Read(buffer1, 0, 8);
                            file2.Read(buffer2, 0, 16);
                        }
                        // The bytes are decoded with the system's default code page and NUL
                        // padding is removed. A dongle file holding fewer characters than the
                        // buffer gives a shorter string, and an unwritten one gives "".
                        temp1 = Encoding.Default.GetString(buffer1).Replace("\0", "");
                        temp2 = Encoding.Default.GetString(buffer2).Replace("\0", "");
                        // An empty half means the dongle holds no key material for this file. If
                        // the machine is online and the login is valid, the key is fetched through
                        // SolyManagement. If it is offline, the method throws. If it is online but
                        // the login has expired, nothing is fetched.
                        if (temp1 == "" || temp2 == "")
                        {
                            if (IpHelper.IsConnectInternet())
                            {
                                if (!LoginHelper.LoginHasExpired())
                                {
                                    passwort = SolyManagement.GetPassWords(filePath);
                                }
                            }
                            else
                            {
                                throw new Exception("未检测到掌图软件狗，请插入后重试！");
                            }
                        }
                        // Each half is decrypted in place by the dongle. The key is then the
                        // decrypted first half, the file name and the decrypted second half; for
                        // file "a.soly" that is temp1 + "a" + temp2.
                        m_dog.Decrypt(ref temp1);
                        m_dog.Decrypt(ref temp2);
                        passwort = temp1 + filename + temp2;
                    }
                    else
                    {
                        // With no dongle, the key comes only from SolyManagement, and only when
                        // the machine is online and the login has not expired. Online with an
                        // expired login, the method returns null rather than throwing.
                        if (IpHelper.IsConnectInternet())
                        {
                            if (!LoginHelper.LoginHasExpired())
                            {
                                passwort = SolyManagement.GetPassWords(filePath);
                            }
                        }
                        else
                        {
                            throw new Exception("未检测到掌图软件狗，请插入后重试！");
                        }
                    }
                    break;
                case ".socg":
                    passwort = "SOCG_PASSWORD_PLACEHOLDER";
                    break;
                default:
                    throw new Exception("请选择其他文件");
            }
            return passwort;
        }
        /// <summary>
        /// 判断数据是否为空
        /// </summary>
        /// <param name="cmd">SQLiteCommand</param>
        /// <returns></returns>
        private bool IsSolyNull(SQLiteCommand cmd)
        {
            // Returns true when the metadata table that the unqualified name resolves to has no
            // rows at all. With "db" attached alongside, that is normally the main database's
            // table. MergeSoly then treats the target as empty and copies every table into it.
            bool returnValue = false;
            cmd.CommandText = "SELECT * FROM metadata";
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                if (!reader.Read())
                {
                    returnValue = true;
                    return returnValue;
                }
            }
            returnValue = false;
            return returnValue;
        }
        /// <summary>
        /// 比较设置的项目名称是否相同
        /// </summary>
        /// <param name="cmd">SQLiteCommand</param>
        /// <param name="attachDatabaseName">附加数据的名称</param>
        /// <returns></returns>
        private bool CompareProjectName(SQLiteCommand cmd, string attachDatabaseName)
        {
            // Returns true only when both schemas hold a row named 'wkt' with identical text. A
            // missing 'wkt' row on either side, or any textual difference, gives false.
            bool returnValue = false;
            cmd.CommandText = string.Format("SELECT a.value AS value1, b.value AS value2 FROM metadata AS a, {0}.metadata AS b WHERE a.name = 'wkt' AND a.name = b.name AND a.value = b.value", attachDatabaseName);
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                if (!reader.Read())
                {
                    returnValue = false;
                    return returnValue;
                }
            }
            returnValue = true;
            return returnValue;
        }
        /// <summary>
        /// 附加数据
        /// </summary>
        /// <param name="cmd">SQLiteCommand</param>
        /// <param name="attachDatabaseName">附加数据的名称</param>
        /// <param name="cancellationTokenSource">取消执行</param>
        private void AppendData(SQLiteCommand cmd, string attachDatabaseName, bool appendAll = false, CancellationTokenSource cancellationTokenSource = null)
        {
            // The smaller list is used when the target already has data. The full list, which adds
            // map, images and metadata, is used for an empty target; otherwise tiles and extent
            // are handled by ApendMapAndImages and UpdateMetadata.
            string[] dbTables = null;
            if (appendAll)
            {
                dbTables = new string[] { "attribute", "attributeplus", "card", "geometry", "images", "map", "metadata" };
            }
            else
            {
                dbTables = new string[] { "attribute", "attributeplus", "card", "geometry" };
            }

            StringBuilder insertSql = new StringBuilder();
            // spIdOffset is computed once, during the attribute pass, and reused for
            // attributeplus, card and geometry, which follow attribute in both lists. Every sp_id
            // copied from the attached file is therefore shifted by the same amount, and rows stay
            // linked across tables.
            int spIdOffset = -1;
            foreach (string tableName in dbTables)
            {
                // Cancellation is checked before each table; tables already inserted stay
                // inserted.
                if (cancellationTokenSource?.IsCancellationRequested == true)
                {
                    break;
                }
                List<string> columnsA = GetColumns(cmd, tableName);
                List<string> columnsB = GetColumns(cmd, string.Format("{0}.{1}", attachDatabaseName, tableName));

                // For tables other than attribute, only columns present in both tables are copied.
                // Intersect with the default comparer matches names case-sensitively.
                IEnumerable<string> columns = columnsB.Intersect(columnsA);
                if (tableName.Equals("attribute"))
                {
                    // Example: if the main maximum sp_id is 41, spIdOffset becomes 42 and an
                    // attached sp_id of 5 is stored as 47.
                    cmd.CommandText = "SELECT max(sp_id) FROM attribute;";
                    object maxSpId = cmd.ExecuteScalar();
                    if (maxSpId != null && maxSpId != System.DBNull.Value)
                    {
                        int.TryParse(maxSpId.ToString(), out spIdOffset);
                    }
                    // An empty main table gives spIdOffset = 0. No shift is applied then, because
                    // the offset is only added when spIdOffset > 0.
                    spIdOffset += 1;
                    // 不相同的列
                    IEnumerable<string> diffColumns = columnsB.Except(columnsA, StringComparer.OrdinalIgnoreCase);
                    // Here names are compared case-insensitively, so a column that differs only in
                    // case is not added again; SQLite treats it as the same column. Each
                    // attached-only column is added to the main table as TEXT so that every
                    // attached column can be inserted.
                    if (diffColumns.Count() > 0)
                    {
                        StringBuilder alterSql = new StringBuilder();
                        foreach (string columnName in diffColumns)
                        {
                            string fieldType = "TEXT";
                            alterSql.AppendFormat("ALTER TABLE 'attribute' ADD {0} {1};", QuoteIdentifier(columnName), fieldType);
                        }
                        cmd.CommandText = alterSql.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    // 需要被合并的列
                    columns = columnsB;
                    //合并metadata填报类赋值
                    cmd.CommandText = "SELECT value FROM metadata WHERE name='fields';";  // 获取被合并项目的所有列
                    // The 'fields' entry in each metadata table is a JSON list of MetadataField.
                    // The lists are merged only when both values are non-empty.
                    object mainFields = cmd.ExecuteScalar();
                    if (mainFields != null && mainFields.ToString() != "")
                    {
                        cmd.CommandText = string.Format("SELECT value FROM {0}.metadata WHERE name='fields';", attachDatabaseName);
                        object attachFields = cmd.ExecuteScalar();
                        if (attachFields != null && attachFields.ToString() != "")
                        {
                            List<MetadataField> mainMetadataFields = JavaScriptSerializer.Deserialize<List<MetadataField>>(mainFields.ToString());
                            List<MetadataField> attachMetadataFields = JavaScriptSerializer.Deserialize<List<MetadataField>>(attachFields.ToString());
                            // Attached fields whose name already appears in the main list are
                            // dropped, so the main definition wins for a shared name. For main
                            // [A,B] and attached [B,C], the stored list becomes [A,B,C].
                            attachMetadataFields = attachMetadataFields.Where(m => !mainMetadataFields.Any(n => n.name == m.name)).ToList();
                            if (attachMetadataFields.Count > 0)
                            {
                                List<MetadataField> mergedMetadataFields = mainMetadataFields.Union(attachMetadataFields).ToList();
                                string value = JavaScriptSerializer.Serialize(mergedMetadataFields);
                                // The JSON is passed as a parameter. The parameters are cleared
                                // afterwards because the same command object is reused for later
                                // statements that take no parameters.
                                cmd.CommandText = "UPDATE metadata set value=@value WHERE name='fields';";
                                cmd.Parameters.AddWithValue("@value", value);
                                cmd.ExecuteNonQuery();
                                cmd.Parameters.Clear();
                            }
                        }
                    }
                }
                // For attribute, columns is the full attached list, and after the ALTER every one
                // of those names exists in main. Other tables copy only the columns they share,
                // and a table with none in common is skipped.
                if (columns.Count() != 0)
                {
                    StringBuilder newcolumns = null;
                    StringBuilder insertColumns = null;
                    string columnName = "";
                    string sp_idReplacePlus = "+" + spIdOffset;
                    foreach (string column in columns)
                    {
                        if (cancellationTokenSource?.IsCancellationRequested == true)
                        {
                            // Cancelling while the column list is being built returns at once, so
                            // neither the current table nor any after it is copied.
                            return;
                        }
                        string quotedName = QuoteIdentifier(column);
                        columnName = quotedName;
                        // Only the column named sp_id, in any case, gets the offset. The SELECT
                        // list holds "sp_id"+spIdOffset while the INSERT list keeps the plain name;
                        // both lists stay aligned by position.
                        if (column.ToLower().Equals("sp_id") && spIdOffset > 0)
                        {
                            columnName = columnName + sp_idReplacePlus;
                        }

                        if (newcolumns == null)
                        {
                            newcolumns = new StringBuilder();
                            newcolumns.Append(columnName);
                            insertColumns = new StringBuilder();
                            insertColumns.Append(quotedName);
                        }
                        else
                        {
                            newcolumns.Append(string.Format(",{0}", columnName));
                            insertColumns.Append(string.Format(",{0}", quotedName));
                        }

                    }

                    insertSql = new StringBuilder();
                    // Produces, for example, INSERT INTO attribute("sp_id","name") SELECT
                    // "sp_id"+42,"name" FROM db.attribute. Rows are appended, and any constraint
                    // violation surfaces as an exception from ExecuteNonQuery.
                    insertSql.Append(string.Format("INSERT INTO {0}({1}) SELECT {3} FROM {2}.{0};",
                        tableName, insertColumns.ToString(), attachDatabaseName, newcolumns.ToString()));
                    cmd.CommandText = insertSql.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// 附加数据(全文索引)
        /// </summary>
        /// <param name="cmd">SQLiteCommand</param>
        /// <param name="attachDatabaseName">附加数据的名称</param>
        /// <param name="cancellationTokenSource">取消执行</param>
        private void AppendDataFTS(SQLiteCommand cmd, string attachDatabaseName, bool appendAll = false, CancellationTokenSource cancellationTokenSource = null)
        {
            // Works like AppendData, but attribute is absent from both lists because MergeSolyFTS
            // rebuilds it afterwards as a full-text table. Columns are only intersected; no ALTER
            // and no 'fields' merge is done here.
            string[] dbTables = null;
            if (appendAll)
            {
                dbTables = new string[] { "attributeplus", "card", "geometry", "images", "map", "metadata" };
            }
            else
            {
                dbTables = new string[] { "attributeplus", "card", "geometry" };
            }

            StringBuilder insertSql = new StringBuilder();
            int spIdOffset = 0;
            foreach (string tableName in dbTables)
            {
                if (cancellationTokenSource?.IsCancellationRequested == true)
                {
                    break;
                }
                List<string> columnsA = GetColumns(cmd, tableName);
                List<string> columnsB = GetColumns(cmd, string.Format("{0}.{1}", attachDatabaseName, tableName));

                IEnumerable<string> columns = columnsB.Intersect(columnsA);
 
                if (columns.Count() != 0)
                {
                    StringBuilder newcolumns = null;
                    StringBuilder insertColumns = null;
                    string columnName = "";
                    string sp_idReplacePlus = "+" + spIdOffset;
                    foreach (string column in columns)
                    {
                        if (cancellationTokenSource?.IsCancellationRequested == true)
                        {
                            return;
                        }
                        string quotedName = QuoteIdentifier(column);
                        columnName = quotedName;
                        if (column.ToLower().Equals("sp_id") && spIdOffset > 1)
                        {
                            columnName = columnName + sp_idReplacePlus;
                        }

                        if (newcolumns == null)
                        {
                            newcolumns = new StringBuilder();
                            newcolumns.Append(columnName);
                            insertColumns = new StringBuilder();
                            insertColumns.Append(quotedName);
                        }
                        else
                        {
                            newcolumns.Append(string.Format(",{0}", columnName));
                            insertColumns.Append(string.Format(",{0}", quotedName));
                        }

                    }

                    insertSql = new StringBuilder();
                    insertSql.Append(string.Format("INSERT INTO {0}({1}) SELECT {3} FROM {2}.{0};",
                        tableName, insertColumns.ToString(), attachDatabaseName, newcolumns.ToString()));
                    cmd.CommandText = insertSql.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 获取两个库相同的属性数据
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static DataSet GetExistData(SQLiteCommand cmd)
        {
            // Returns every pair of attribute rows that share an sp_id across main and the schema
            // attached as "db"; without that attachment the query fails. The single result table
            // holds the columns of both sides.
            DataSet ds = new DataSet();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT * from attribute a INNER JOIN db.attribute a2 on a.sp_id=a2.sp_id;";
            SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
            da.Fill(ds);
            da.Dispose();
            return ds;
        }

        /// <summary>
        /// 获取指定数据表的所有列
        /// </summary>
        /// <param name="cmd">SQLiteCommand</param>
        /// <param name="tableName">数据表名称</param>
        /// <returns></returns>
        public List<string> GetColumns(SQLiteCommand cmd, string tableName)
        {
            List<string> columns = new List<string>();
            // tableName is inserted unquoted, so it may carry a schema prefix such as
            // "db.attribute". Column names come from the shape of the result, so they are returned
            // even when the table has no rows.
            cmd.CommandText = string.Format("SELECT * FROM {0} LIMIT 1", tableName);
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string columnName = reader.GetName(i);
                    columns.Add(columnName);
                }
                reader.Close();
            }
            return columns;
        }
        /// <summary>
        /// 将PNG转成Byte[]
        /// </summary>
        /// <param name="bmp">Bitmap</param>
        /// <returns>Byte[]</returns>
        protected unsafe byte[] PngBitmapToBuffer(Bitmap bmp)
        {
            byte[] bytes = null;
            // Counts pixels whose fourth byte is zero, stepping four bytes per pixel. In the
            // 32-bit ARGB memory layout (B, G, R, A) that fourth byte is the alpha channel.
            // rowPadding skips the extra stride bytes at the end of each row.
            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadWrite, bmp.PixelFormat);
            int rowPadding = bmpData.Stride - bmp.Width * 4;  // 间距=图片实际宽度-位图扫描宽度
            IntPtr scan0 = bmpData.Scan0;
            byte* pixel = (byte*)(void*)scan0;
            int transparentCount = 0;
            for (int h = 0; h < bmp.Height; h++)
            {
                for (int w = 0; w < bmp.Width; w++)
                {
                    if (pixel[3] == 0) transparentCount++;
                    pixel += 4;
                }
                pixel += rowPadding;   //  加上偏移
            }
            bmp.UnlockBits(bmpData);

            using (MemoryStream data = new MemoryStream())
            {
                // If more pixels are fully transparent than one row is wide, the image is kept as
                // PNG to preserve transparency; otherwise it is saved as JPEG. For a 256×256 tile,
                // 300 transparent pixels give PNG and 200 give JPEG.
                if (transparentCount > bmp.Width)
                {
                    bmp.Save(data, ImageFormat.Png);
                }
                else
                {
                    bmp.Save(data, ImageFormat.Jpeg);
                }

                bytes = new byte[data.Length];
                data.Position = 0;
                data.Read(bytes, 0, (int)data.Length);
                data.Close();
            }

            return bytes;
        }
        /// <summary>
        /// 将JPG转成Byte[]
        /// </summary>
        /// <param name="bmp">Bitmap</param>
        /// <returns>Byte[]</returns>
        protected byte[] JpgBitmapToBuffer(Bitmap bmp)
        {
            byte[] bytes = null;
            using (MemoryStream data = new MemoryStream())
            {
                // Always encodes as JPEG, so any alpha channel is lost. CombineImage calls this
                // only for 24-bit images, which have no alpha.
                bmp.Save(data, ImageFormat.Jpeg);
                bytes = new byte[data.Length];
                data.Position = 0;
                data.Read(bytes, 0, (int)data.Length);
                data.Close();
            }
            return bytes;
        }
        /// <summary>
        /// 合成图片
        /// </summary>
        /// <param name="imgBuffer1">图片1</param>
        /// <param name="imgBuffer2">图片2</param>
        /// <returns>合成的图片</returns>
        private byte[] CombineImage(byte[] imgBuffer1, byte[] imgBuffer2)
        {
            // Draws the second image over the first, scaled to the first image's full size.
            // Transparent areas of img2 let img1 show through, and the result keeps img1's
            // dimensions.
            byte[] imgBuffer3 = null;
            using (var ms1 = new MemoryStream(imgBuffer1))
            {
                using (var img1 = (Bitmap)Image.FromStream(ms1))
                {
                    using (var ms2 = new MemoryStream(imgBuffer2))
                    {
                        using (var img2 = (Bitmap)Image.FromStream(ms2))
                        {
                            // Graphics.FromImage throws for indexed pixel formats, so a
                            // palette-based first image makes this method throw.
                            using (var g = Graphics.FromImage(img1))
                            {
                                Rectangle destRect = new Rectangle(0, 0, img1.Width, img1.Height);
                                Rectangle srcRect = new Rectangle(0, 0, img2.Width, img2.Height);
                                g.DrawImage(img2, destRect, srcRect, GraphicsUnit.Pixel);
                                g.Dispose();

                            }
                        }

                        ms2.Close();
                        ms2.Dispose();
                    }
                    // A 24-bit result has no alpha and is stored as JPEG. Any other format goes
                    // through PngBitmapToBuffer, which chooses PNG or JPEG by counting transparent
                    // pixels.
                    if (img1.PixelFormat == PixelFormat.Format24bppRgb)
                    {

                        imgBuffer3 = JpgBitmapToBuffer(img1);
                    }
                    else
                    {
                        imgBuffer3 = PngBitmapToBuffer(img1);
                    }
                    img1.Dispose();
                }
                ms1.Close();
                ms1.Dispose();
            }
            return imgBuffer3;
        }
        /// <summary>
        /// 附加地图和图片数据
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="cmd">SQLiteCommand</param>
        /// <param name="attachDatabaseName">附加数据的名称</param>
        /// <param name="cancellationTokenSource">取消执行</param>
        private void ApendMapAndImages(SQLiteConnection conn, SQLiteCommand cmd, string attachDatabaseName, CancellationTokenSource cancellationTokenSource = null)
        {
            // Copies image rows for positions that exist only in the attached map, once per tile_id
            // even when several positions share it. This must run before map rows are added, or
            // the EXCEPT would find nothing. Columns are taken by position: tile_data, then tile_id.
            string insertSql = string.Format(@"INSERT INTO images SELECT j.tile_data, j.tile_id FROM {0}.images AS j, ( SELECT DISTINCT m.tile_id AS tileid FROM {0}.map AS m, ( SELECT b.zoom_level AS zoomlevel, b.tile_column AS tilecol, b.tile_row AS tilerow FROM {0}.map AS b EXCEPT SELECT map.zoom_level AS zoomlevel, map.tile_column AS tilecol, map.tile_row AS tilerow FROM map ) AS n WHERE m.zoom_level = n.zoomlevel AND m.tile_column = n.tilecol AND m.tile_row = n.tilerow ) AS i WHERE i.tileid = j.tile_id",
            attachDatabaseName);
            cmd.CommandText = insertSql;
            cmd.ExecuteNonQuery();

            // Finds tiles at the same zoom, column and row in both files. Each result pairs the
            // main tile_id and image with the attached image, and the main image is then replaced
            // by the two blended together.
            string queryComonSql = string.Format(@"SELECT m.tile_id AS tileid, m.tile_data AS data1, n.tile_data AS data2 FROM images AS m, {0}.images AS n, ( SELECT a.tile_id AS id1, b.tile_id AS id2 FROM map AS a, {0}.map AS b WHERE a.zoom_level = b.zoom_level AND a.tile_column = b.tile_column AND a.tile_row = b.tile_row ) AS s WHERE m.tile_id = s.id1 AND n.tile_id = s.id2", attachDatabaseName);
            cmd.CommandText = queryComonSql;
            using (SQLiteTransaction trans = conn.BeginTransaction())
            {
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                {
                    string updateSql = "UPDATE images SET tile_data = @data1 WHERE tile_id = @tileid";
                    da.UpdateCommand = new SQLiteCommand(updateSql, conn);
                    da.UpdateCommand.Parameters.Add("@data1", DbType.Object).SourceColumn = "data1";
                    da.UpdateCommand.Parameters.Add("@tileid", DbType.String).SourceColumn = "tileid";
                    // Rows are read in pages of 1000 through Fill(start, max), and the loop stops
                    // when a page comes back short. For example, 2500 matches give pages of 1000,
                    // 1000 and 500.
                    int startRecord = 0;
                    int maxRecord = 1000;
                    int total = 0;
                    do
                    {
                        using (DataSet ds = new DataSet())
                        {
                            using (DataTable tb = new DataTable())
                            {
                                total = da.Fill(startRecord, maxRecord, new DataTable[] { tb });
                                startRecord += total;
                                for (int i = 0; i < tb.Rows.Count; i++)
                                {
                                    // On cancellation the current page is not written back and
                                    // paging stops. Pages already updated are still committed, and
                                    // the map rows below are still inserted.
                                    if (cancellationTokenSource?.IsCancellationRequested == true)
                                    {
                                        break;
                                    }
                                    DataRow dr = tb.Rows[i];
                                    var tileid = dr["tileid"].ToString();
                                    var img1 = (byte[])dr["data1"];
                                    var img2 = (byte[])dr["data2"];
                                    var img = CombineImage(img1, img2);
                                    dr["data1"] = img;
                                }
                                if (cancellationTokenSource?.IsCancellationRequested == true)
                                {
                                    break;
                                }
                                // Update writes each modified row through UpdateCommand, binding
                                // the blended data1 as the new tile_data and tileid as the key.
                                da.Update(tb);
                            }
                        }
                    }
                    while (total != 0 && total >= maxRecord);

                    da.Dispose();
                }
                trans.Commit();
                trans.Dispose();
            }
            // Map rows for attached-only positions keep the attached tile_id. The first insert
            // copied those ids into images, so each new map row has its image.
            string insertSql2 = string.Format(@"INSERT INTO map SELECT m.zoom_level, m.tile_column, m.tile_row, m.tile_id FROM {0}.map AS m, ( SELECT b.zoom_level AS zoomlevel, b.tile_column AS tilecol, b.tile_row AS tilerow FROM {0}.map AS b EXCEPT SELECT a.zoom_level AS zoomlevel, a.tile_column AS tilecol, a.tile_row AS tilerow FROM main.map AS a ) AS n WHERE m.zoom_level = n.zoomlevel AND m.tile_column = n.tilecol AND m.tile_row = n.tilerow",
             attachDatabaseName);
            cmd.CommandText = insertSql2;
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// 更新metadata表的四至坐标信息
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="cmd">SQLiteCommand</param>
        /// <param name="attachDatabaseName">附加数据的名称</param>
        private void UpdateMetadata(SQLiteConnection conn, SQLiteCommand cmd, string attachDatabaseName)
        {
            // Pairs the four extent entries that exist in both metadata tables; an entry missing
            // on either side is left unchanged.
            string querySql = string.Format(@"SELECT a.name AS name, a.value AS value1, b.value AS value2 FROM metadata AS a, {0}.metadata AS b WHERE ( a.name = 'xmin' OR a.name = 'xmax' OR a.name = 'ymin' OR a.name = 'ymax' ) AND a.name = b.name", attachDatabaseName);
            cmd.CommandText = querySql;
            using (SQLiteTransaction trans = conn.BeginTransaction())
            {
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                {
                    string updateSql = "UPDATE metadata SET value = @value WHERE name = @name";
                    da.UpdateCommand = new SQLiteCommand(updateSql, conn, trans);
                    da.UpdateCommand.Parameters.Add("@value", DbType.String).SourceColumn = "value1";
                    da.UpdateCommand.Parameters.Add("@name", DbType.String).SourceColumn = "name";
                    using (DataSet ds = new DataSet())
                    {
                        da.Fill(ds);
                        if (ds.Tables != null && ds.Tables.Count > 0)
                        {
                            using (DataTable tb = ds.Tables[0])
                            {
                                for (int i = 0; i < tb.Rows.Count; i++)
                                {
                                    DataRow dr = tb.Rows[i];
                                    var name = dr["name"].ToString();
                                    var value1 = Convert.ToDouble(dr["value1"]);
                                    var value2 = Convert.ToDouble(dr["value2"]);
                                    // The union of both extents is kept. For xmin of 100 in main
                                    // and 80 in the attached file, 80 is stored; for xmax of 300
                                    // and 350, 350 is stored.
                                    switch (name)
                                    {
                                        case "xmin":
                                            dr["value1"] = Math.Min(value1, value2);
                                            break;
                                        case "xmax":
                                            dr["value1"] = Math.Max(value1, value2);
                                            break;
                                        case "ymin":
                                            dr["value1"] = Math.Min(value1, value2);
                                            break;
                                        case "ymax":
                                            dr["value1"] = Math.Max(value1, value2);
                                            break;
                                    }
                                }
                                da.Update(tb);
                            }
                        }
                    }
                    da.Dispose();
                }
                trans.Commit();
            }
        }
        /// <summary>
        /// 合并soly
        /// </summary>
        /// <param name="conn">在线数据SQLiteConnection</param>
        /// <param name="attachSolyPath">屏显数据SlolyPath</param>
        /// <param name="cancellationTokenSource">取消执行</param>
        public void MergeSoly(SQLiteConnection conn, string attachSolyPath, CancellationTokenSource cancellationTokenSource = null)
        {
            // The order of steps matters. The key must exist before ATTACH, and the emptiness and
            // projection checks need the attachment. DETACH runs only if every step before it
            // succeeds.
            if (!File.Exists(attachSolyPath))
            {
                throw new Exception(string.Format("{0}数据不存在！", attachSolyPath));
            }
            string passwords = GetPassWords(attachSolyPath);
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA cache_size =8000;PRAGMA journal_mode =OFF;PRAGMA synchronous = OFF";
                cmd.ExecuteNonQuery();
                string attachDatabaseName = "db"; //附加数据库名称
                // The path and key are bound as parameters, and a null key becomes an empty
                // string.
                cmd.CommandText = string.Format("ATTACH DATABASE @path as {0} key @key;", attachDatabaseName);
                cmd.Parameters.AddWithValue("@path", attachSolyPath);
                cmd.Parameters.AddWithValue("@key", passwords ?? string.Empty);
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                //判断是否为空数据
                bool isSolyNull = IsSolyNull(cmd);
                //是否为一个项目
                if (!isSolyNull && !CompareProjectName(cmd, attachDatabaseName))
                {
                    throw new Exception(string.Format("{0}的投影信息不同，不能进行合并！", attachSolyPath));
                }
                //附加其他数据
                AppendData(cmd, attachDatabaseName, isSolyNull, cancellationTokenSource);
                if (!isSolyNull)
                {
                    //附加地图瓦片
                    ApendMapAndImages(conn, cmd, attachDatabaseName, cancellationTokenSource);
                    //更新metadata四至坐标
                    UpdateMetadata(conn, cmd, attachDatabaseName);
                }

                // Detaching frees the alias "db" for the next merge on the same connection.
                cmd.CommandText = "DETACH DATABASE db"; //卸载附加的数据库
                cmd.ExecuteNonQuery();

            }
        }
        public void MergeSolyFTS(SQLiteConnection conn, string attachSolyPath, SolyType solyType, CancellationTokenSource cancellationTokenSource = null)
        {
            // The target must not already have an attribute table. One is created below as an FTS5
            // virtual table, and CREATE fails on an existing name.
            string passwords = GetPassWords(attachSolyPath);
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA cache_size =8000;PRAGMA journal_mode =OFF;PRAGMA synchronous = OFF";
                cmd.ExecuteNonQuery();
                string attachDatabaseName = "db"; //附加数据库名称
                cmd.CommandText = string.Format("ATTACH DATABASE @path as {0} key @key;", attachDatabaseName);
                cmd.Parameters.AddWithValue("@path", attachSolyPath);
                cmd.Parameters.AddWithValue("@key", passwords ?? string.Empty);
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();

                //判断是否为空数据
                bool isSolyNull = IsSolyNull(cmd);

                //附加其他数据
                AppendDataFTS(cmd, attachDatabaseName, isSolyNull, cancellationTokenSource);
                // The target's metadata 'type' is rewritten by enum name. Vector and VectorTrace
                // become VectorTraceModify, and Point and VectorTraceModifyFromVector become
                // VectorModify. The other listed types keep their value.
                switch (solyType)
                {
                    case SolyType.Vector:
                    case SolyType.Point:
                    case SolyType.PolyLine:
                    case SolyType.Polygon:
                    case SolyType.VectorTraceModify:
                    case SolyType.VectorModify:
                        if (solyType == SolyType.Vector)
                        {
                            cmd.CommandText = string.Format("UPDATE metadata SET value='{0}' WHERE name='type';", SolyType.VectorTraceModify);
                            cmd.ExecuteNonQuery();
                        }
                        else if (solyType == SolyType.Point)
                        {
                            cmd.CommandText = string.Format("UPDATE metadata SET value='{0}' WHERE name='type';", SolyType.VectorModify);
                            cmd.ExecuteNonQuery();
                        }
                        break;
                    case SolyType.VectorTrace:
                    case SolyType.VectorTraceModifyFromVector:
                        //矢量追踪类型合并后转换为靶区类型数据
                        if (solyType == SolyType.VectorTrace)
                        {
                            cmd.CommandText = string.Format("UPDATE metadata SET value='{0}' WHERE name='type';", SolyType.VectorTraceModify);
                            cmd.ExecuteNonQuery();
                        }
                        else if (solyType == SolyType.VectorTraceModifyFromVector)
                        {
                            cmd.CommandText = string.Format("UPDATE metadata SET value='{0}' WHERE name='type';", SolyType.VectorModify);
                            cmd.ExecuteNonQuery();
                        }
                        //转换为SHC数据，保存为WKB格式
                        List<GeometryShape> geometryShapes = new List<GeometryShape>();
                        // Each geometry shape is read as JSON in the default code page, converted
                        // through SShape.toBytes and written back by sp_id in batches of 2000. For
                        // example, 4500 rows give writes of 2000, 2000 and a final 500. The reader
                        // stays open on the same connection while UpdateWKBData writes.
                        cmd.CommandText = "SELECT shape,sp_id FROM geometry;";
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            string shapeJson = string.Empty;
                            SShape shape = null;
                            while (reader.Read())
                            {
                                shapeJson = Encoding.Default.GetString((byte[])reader[0]);
                                shape = new SShape(JavaScriptSerializer.Deserialize<Dictionary<string, object>>(shapeJson));
                                geometryShapes.Add(
                                    new GeometryShape()
                                    {
                                        Sp_Id = reader.GetInt32(1),
                                        Shape = shape.toBytes()
                                    });
                                if (geometryShapes.Count() == 2000)
                                {
                                    UpdateWKBData(conn, geometryShapes);
                                    geometryShapes.Clear();
                                }
                            }
                            if (geometryShapes.Count() > 0)
                            {
                                UpdateWKBData(conn, geometryShapes);
                                geometryShapes.Clear();
                            }
                        }
                        break;
                }

                //创建全文索引表
                string selectDSql = "SELECT * FROM db.attribute LIMIT 1;";
                cmd.CommandText = selectDSql;
                StringBuilder columnList = new StringBuilder();
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    foreach (DataRow row in reader.GetSchemaTable().Rows)
                    {
                        columnList.Append(string.Format("{0},", QuoteIdentifier(Convert.ToString(row["ColumnName"]))));
                    }
                    reader.Close();
                }
                // The tokenizer named brilazo must be registered on this connection, or the
                // CREATE fails. FTS5 columns carry no types or constraints.
                string createFts = "CREATE VIRTUAL TABLE attribute USING fts5({0},tokenize='brilazo');";
                createFts = string.Format(createFts, columnList.ToString().TrimEnd(','));
                cmd.CommandText = createFts;
                cmd.ExecuteNonQuery();

                //创建附加表数据
                string copyDatas = string.Format("INSERT INTO attribute({0}) SELECT {1} FROM db.attribute;",
                    columnList.ToString().TrimEnd(','), columnList.ToString().TrimEnd(','));
                cmd.CommandText = copyDatas;
                cmd.ExecuteNonQuery();

                cmd.CommandText = "DETACH DATABASE db"; //卸载附加的数据库
                cmd.ExecuteNonQuery();

                //压缩数据
                cmd.CommandText = "VACUUM;";
                cmd.ExecuteNonQuery();
            }
        }
        private static string QuoteIdentifier(string name)
        {
            // Doubles any embedded double quote and wraps the name in double quotes, so a"b
            // becomes "a""b". Names with spaces or reserved words then work as identifiers.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
        private static void UpdateWKBData(SQLiteConnection sQLiteConnection, IList<GeometryShape> geometryShapes)
        {
            // Each batch runs in one transaction on a new command. A failing row rolls back the
            // whole batch, because the transaction is disposed without a commit.
            using (SQLiteCommand cmd = sQLiteConnection.CreateCommand())
            {
                using (SQLiteTransaction transaction = sQLiteConnection.BeginTransaction())
                {
                    foreach (GeometryShape geometryShape in geometryShapes)
                    {
                        // Parameters are cleared and added again for each row because the same
                        // command is reused.
                        cmd.Parameters.Clear();
                        int id = geometryShape.Sp_Id;
                        byte[] shape = geometryShape.Shape;
                        cmd.CommandText = "UPDATE geometry SET shape=@shape WHERE sp_id=@sp_id;";
                        cmd.Parameters.AddWithValue("shape", shape);
                        cmd.Parameters.AddWithValue("sp_id", id);
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }
        /// <summary>
        /// 克隆数据
        /// </summary>
        /// <param name="srcSolyPath">原数据</param>
        /// <param name="destSolyPath">目标数据</param>
        public void CopySoly(string srcSolyPath, string destSolyPath)
        {
            // Both keys are derived from the paths. For .soly the file name is part of the key, so
            // copying a.soly to b.soly needs a rekey from temp1+"a"+temp2 to temp1+"b"+temp2. For
            // .db or .socg the two keys are the same.
            var srcPassword = GetPassWords(srcSolyPath);
            // File.Copy overwrites an existing destination file.
            File.Copy(srcSolyPath, destSolyPath, true);
            var destPassword = GetPassWords(destSolyPath);
            using (var con = new SQLiteConnection(string.Format("Data source = {0}", destSolyPath)))
            {
                // SetPassword before Open makes the connection open the copy with the source key;
                // ChangePassword then rekeys the copy in place.
                con.SetPassword(srcPassword);
                con.Open();
                con.ChangePassword(destPassword);
                con.Close();
            }
        }
        public void Dispose()
        {
            // The null check and reset make a second Dispose call do nothing.
            if (m_dog != null)
            {
                m_dog.Logout();
                m_dog.Dispose();
                m_dog = null;
            }
        }
    }
}
