/*
 * Runs a named business operation, a raw SQL statement or a version query against a SQL Server
 * database, and returns the result as text through a single WCF operation. Requests and replies
 * travel packed. PackerUtil encodes text as code page 1250, optionally zips it, maps it back to
 * text, then UTF-8 encodes and Base64-wraps it; unpacking runs these steps in reverse.
 * MakeOprXmlMethode unpacks the name plain and the data decompressed, opens or reuses a per-thread
 * SqlConnection, dispatches on the name's prefix and packs the reply compressed, except for the
 * alternative version reply and for errors.
 */
using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.IO;
using System.Data;

namespace _mivivia_BusinessServiceLibrary
{
    public class PackerUtil
    {
        /// <summary>
        /// Packs text for transport: for example, uncompressed "AB" becomes the 1250 bytes 0x41
        /// 0x42, then "AB" again, then the UTF-8 bytes 41 42 and finally the Base64 string "QUI=".
        /// </summary>
        public static string SerializeRespond(string respond, bool compress)
        {
            byte[] bytes = ConvertStringToBytes(respond, System.Text.Encoding.GetEncoding(1250));
            
            bytes = compress ? CompressBytesToZip(bytes) : bytes;

            respond = ConvertBytesToString(bytes, System.Text.Encoding.GetEncoding(1250));
            // The Base64 layer wraps the UTF-8 bytes of the intermediate string, so
            // DeserializeRespond must strip it with UTF-8 before returning to code page 1250.
            respond = Convert.ToBase64String(ConvertStringToBytes(respond));
            
            return respond;
        }

        /// <summary>
        /// Undoes SerializeRespond step by step in reverse order; decompress must match the
        /// compress flag the sender used.
        /// </summary>
        public static string DeserializeRespond(string respond, bool decompress)
        {
            respond = ConvertBytesToString(Convert.FromBase64String(respond));

            byte[] bytes = ConvertStringToBytes(respond, System.Text.Encoding.GetEncoding(1250));
            bytes = decompress ? DecompressBytesFromZip(bytes) : bytes;
            respond = ConvertBytesToString(bytes, System.Text.Encoding.GetEncoding(1250));
            return respond;
        }

        public static byte[] ConvertStringToBytes(string input)
        {
            return ConvertStringToBytes(input, System.Text.Encoding.UTF8);
        }

        public static byte[] ConvertStringToBytes(string input, System.Text.Encoding encoding)
        {
            return encoding.GetBytes(input);
        }

        public static string ConvertBytesToString(byte[] bytes)
        {
            return ConvertBytesToString(bytes, System.Text.Encoding.UTF8);
        }

        public static string ConvertBytesToString(byte[] bytes, System.Text.Encoding encoding)
        {
            return encoding.GetString(bytes);
        }
        
        /// <summary>
        /// Builds a zip archive holding one entry named data; DecompressBytesFromZip reads back
        /// only the first entry.
        /// </summary>
        public static byte[] CompressBytesToZip(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream())
            using (ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(ms))
            {
                ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry("data");
                zipStream.PutNextEntry(entry);
                entry.Size = buffer.Length;
                zipStream.Write(buffer, 0, buffer.Length);
                zipStream.CloseEntry();
                // Finish writes the archive's closing records into ms, so ToArray has to run after
                // it and before the streams are disposed.
                zipStream.Finish();

                return ms.ToArray();
            }
        }

        public static byte[] DecompressBytesFromZip(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            using (ICSharpCode.SharpZipLib.Zip.ZipInputStream zis = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(ms))
            using (MemoryStream outMs = new MemoryStream())
            {
                ICSharpCode.SharpZipLib.Zip.ZipEntry ze = zis.GetNextEntry();
                long size = ze.Size;
                // The buffer is sized from the entry's recorded size and reused for each chunk; a
                // Read that returns 0 ends the loop.
                byte[] data = new byte[size];

                while (true)
                {
                    size = zis.Read(data, 0, data.Length);
                    if (size > 0)
                    {
                        outMs.Write(data, 0, (int)size);
                    }
                    else
                    {
                        break;
                    }
                }

                outMs.Close();

                return outMs.ToArray();
            }
        }
    }

    public class MakeOprXml : IMakeOprXml
    {
        private const string cnSetConnectionLanguageStmt = "SET LANGUAGE 'English';";

        private string MakeOpr_GetVersionIdent = "__GETVERSION__";

        public string GetiBusinessVersion()
        {
            // The name is packed uncompressed and the data compressed, to match how
            // MakeOprXmlMethode unpacks them; the __RESPONSE_RESULT__ marker selects the version
            // path that returns the first cell as plain, unpacked text.
            return MakeOprXmlMethode(PackerUtil.SerializeRespond(MakeOpr_GetVersionIdent, false), PackerUtil.SerializeRespond("__RESPONSE_RESULT__", true));
        }

        public string MakeOprXmlMethode(string OperationName, string OperationData)
        {
            string retXML = "";

            try
            {
                Boolean compress = true;

                OperationName = PackerUtil.DeserializeRespond(OperationName, false);
                OperationData = PackerUtil.DeserializeRespond(OperationData, true);

                SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
                // Database settings are loaded on every call, though they are only used when a new
                // connection has to be built.
                TDBCRec dbc = ConfigurationManager.LoadDbcRec(false, true, true);

                // The connection is kept unless it is null, closed or broken; the
                // business-operation path closes it after each call, so the next call on this
                // thread builds and opens a new one.
                if (cn == null || cn.State == ConnectionState.Closed || cn.State == ConnectionState.Broken)
                {
                    cn = new SqlConnection();
                    csb.ApplicationName = ConfigurationEntries.cnServiceName;
                    csb.InitialCatalog = dbc.DataBaseName;
                    csb.DataSource = dbc.ServerName;

                    // default user
                    csb.UserID = !string.IsNullOrEmpty(dbc.UserName) ? dbc.UserName : getDBDefaultUser(dbc.SourceType);

                    // default password
                    csb.Password = csb.UserID != ConfigurationEntries.cnDataBaseTechUser ? (!string.IsNullOrEmpty(dbc.Password) ? dbc.Password : getDBDefaultPassword(dbc.SourceType)) : ConfigurationUtils.GetDataBaseTechPassword();

                    // ConnectTimeout is in seconds, so an unreachable server turns into an [ERROR]
                    // reply after about five seconds.
                    csb.ConnectTimeout = 5;

                    cn.ConnectionString = csb.ConnectionString;
                    cn.Open();
                }
                try
                {
                    // Dispatch by prefix: __SQL__ runs OperationData itself as SQL text, the
                    // version marker runs the version query, and any other name goes to
                    // dbo.sl_BusinessOperation.
                    if (OperationName.StartsWith("__SQL__"))
                    {
                        retXML = InternalMakeOprXmlMethode_SQL(OperationData, cn);
                    }
                    else if (OperationName.StartsWith(MakeOpr_GetVersionIdent))
                    {
                        // With the marker, the first cell of the first row is returned unpacked;
                        // when the version procedure is missing, that cell is SQL NULL, and
                        // DBNull.ToString gives an empty string.
                        Boolean alternativeVersionIdent = OperationData.StartsWith("__RESPONSE_RESULT__");
                        OperationData = GetVersionSQLSTM();
                        if (alternativeVersionIdent)
                        {
                            compress = false;
                            System.Data.DataTable versionTable = InternalMakeOprXmlMethode_SQL_DataTable(OperationData, cn);
                            if (versionTable != null && versionTable.Rows.Count > 0 && versionTable.Rows[0].ItemArray.Length > 0)
                                retXML = versionTable.Rows[0][0].ToString();
                        }
                        else
                            retXML = InternalMakeOprXmlMethode_SQL(OperationData, cn);
                    }
                    else
                    {
                        retXML = InternalMakeOprXmlMethode_BusinessOperation(OperationName, OperationData, cn);
                    }
                }
                finally
                {
                }
                // Successful replies are packed with compression, so the receiver must unpack them
                // with decompression.
                if (compress)
                    retXML = PackerUtil.SerializeRespond(retXML, true);
            }
            catch (Exception ex)
            {
                // Any failure, including a failed connection, comes back as plain text prefixed
                // with [ERROR] instead of being packed.
                retXML = "[ERROR]" + ex.Message;
            }

            return retXML;
        }

        private string getDBDefaultUser(String sourceType)
        {

            // Falls back to the technical user when IsWapro holds for the source type; the
            // technical user's password then comes from ConfigurationUtils rather than from the
            // settings.
            return IsWapro(sourceType) ? ConfigurationEntries.cnDataBaseTechUser : ConfigurationEntries.cnDataBaseTechUserPrivador;
        }

        private bool IsWapro(String sourceType)
        {
            return ConfigurationUtils.IsRalsavel(sourceType);
        }

        private string getDBDefaultPassword(String sourceType)
        {
            return "<default-db-password>";
        }

        /// <summary>
        /// Calls dbo.isl_GetiBusinessVersionClient when it exists; otherwise it yields one row
        /// whose IBUSINESS_CONFIGURATION column is NULL, so the query does not fail on databases
        /// without the procedure.
        /// </summary>
        private string GetVersionSQLSTM()
        {
            string vSQLSTM = @"IF OBJECT_ID('dbo.isl_GetiBusinessVersionClient') IS NOT NULL
    EXEC dbo.isl_GetiBusinessVersionClient;
ELSE
    SELECT NULL AS IBUSINESS_CONFIGURATION;";

            return vSQLSTM;
        }

        // One connection a thread, so that concurrent callers neither replace nor close another's.
        [ThreadStatic]
        static SqlConnection cn = null;

        /// <summary>
        /// Passes name and data as parameters to dbo.sl_BusinessOperation, sending null as an empty
        /// string, and returns the XMLOutput value of the first row.
        /// </summary>
        private static string InternalMakeOprXmlMethode_BusinessOperation(string aOperationName, string aOperationData, SqlConnection cn)
        {
            String vResultXML = "";

            string vSQLSTM = "Exec dbo.sl_BusinessOperation @OperationName, @OperationData";

            SqlCommand cmd = new SqlCommand(vSQLSTM, cn);
            cmd.Parameters.AddWithValue("@OperationName", aOperationName ?? string.Empty);
            cmd.Parameters.AddWithValue("@OperationData", aOperationData ?? string.Empty);

            if (cmd.Connection.State == System.Data.ConnectionState.Closed)
            {
                cmd.Connection.Open();
            }


            // CommandBehavior.CloseConnection ties the connection to the reader, so closing the
            // reader in the finally block also closes the shared per-thread connection.
            SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            try
            {
                reader.Read();
                int xmlColumnIdx = reader.GetOrdinal("XMLOutput");

                if (xmlColumnIdx != -1)
                {
                    var xmlOutput = reader.GetString(xmlColumnIdx);

                    if (xmlOutput != null)
                        vResultXML = xmlOutput;
                }
            }
            finally
            {
                reader.Close();

                if (cmd.Connection.State == System.Data.ConnectionState.Open)
                {
                    cmd.Connection.Close();
                }
            }

            return vResultXML;
        }

        private static DataTable InternalMakeOprXmlMethode_SQL_DataTable(string aSQLSTM, SqlConnection cn)
        {
            // Prefixes the session language setting, so "SELECT 1" runs as "SET LANGUAGE
            // 'English';", a newline and "SELECT 1"; this fixes the date format and message
            // language on the connection.
            string vSQLSTM = string.Format("{0}\n{1}"
                , cnSetConnectionLanguageStmt
                , aSQLSTM
            );

            SqlCommand cmd = new SqlCommand(vSQLSTM, cn);
            DataTable tbl = new DataTable();
            // WriteXml needs a named table, and the name becomes the row element in the XML that
            // InternalMakeOprXmlMethode_SQL produces.
            tbl.TableName = "temp";
            try
            {
                SqlDataAdapter ada = new SqlDataAdapter(cmd);
                // Fill opens the connection if it is closed and closes it afterwards; an open
                // connection is left open.
                ada.Fill(tbl);
            }
            catch (Exception)
            {
                throw;
            }

            return tbl;
        }

        private static string InternalMakeOprXmlMethode_SQL(string aSQLSTM, SqlConnection cn)
        {
            String retXML;

            DataTable tbl = InternalMakeOprXmlMethode_SQL_DataTable(aSQLSTM, cn);

            try
            {
                StringWriter w = new StringWriter();

                // WriteSchema embeds an inline XSD, so the receiver can rebuild column names and
                // types along with the rows.
                tbl.WriteXml(w, XmlWriteMode.WriteSchema);

                retXML = w.GetStringBuilder().ToString();
            }
            catch (Exception)
            {
                throw;
            }

            return retXML;
        }
    }

    /// <summary>
    /// WCF contract with one operation; the second argument carries the packed operation data.
    /// </summary>
    [ServiceContract]
    public interface IMakeOprXml
    {
        [OperationContract]
        string MakeOprXmlMethode(string OperationName, string Base64string);
    }
}
