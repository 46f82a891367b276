// Stand-in for the site's Microsoft SQL Server, which can't be had here. A small TDS server on
// loopback that hands the SQL it receives to a SQLite database (Mono.Data.Sqlite), made from
// seed.sql when the database file is new. It speaks as much TDS 7.4 as Mono's SqlClient needs:
// PRELOGIN (no encryption), LOGIN7 (the login is not checked), SQL batches and sp_executesql RPC
// calls with nvarchar parameters. Every result column goes back as nvarchar(max); a SQLite error
// goes back as a TDS error. Of T-SQL it knows only what the connector sends: SET LANGUAGE,
// IF OBJECT_ID('name') IS NOT NULL ... ELSE ..., and EXEC of the SQL stored in the procedures
// table; "dbo." is dropped.
//
// Usage: mono SqlServerStandIn.exe PORT DATABASE_FILE
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    class SqlServerStandIn
    {
        const byte PacketReply = 0x04, PacketBatch = 0x01, PacketRpc = 0x03, PacketAttention = 0x06, PacketLogin = 0x10, PacketPreLogin = 0x12;
        const int PacketSize = 4096;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        const ushort PlpMaxLength = 0xFFFF;
        const ulong PlpNull = ulong.MaxValue;
        const ushort ProcIdExecuteSql = 10;
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static SqliteConnection database;
        static readonly object databaseLock = new object();

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            bool isNew = !File.Exists(args[1]);
            database = new SqliteConnection("Data Source=" + args[1]);
            database.Open();
            if (isNew)
            {
                using (var seed = database.CreateCommand())
                {
                    seed.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.sql"));
                    seed.ExecuteNonQuery();
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on localhost," + port + ", database " + args[1]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while (ReadMessage(stream, out type, out message))
                    {
                        switch (type)
                        {
                            case PacketPreLogin: Send(stream, PreLoginReply()); break;
                            case PacketLogin: Send(stream, LoginReply(message)); break;
                            case PacketBatch: Send(stream, Execute(BatchText(message), new Dictionary<string, string>())); break;
                            case PacketRpc: Send(stream, ExecuteRpc(message)); break;
                            // SQL Server stops the running request on an attention, but here each
                            // request has run to its end before the next message is read, so the
                            // attention is only acknowledged with a DONE that carries the
                            // attention bit.
                            case PacketAttention: Send(stream, Done(DoneAttention, 0)); break;
                            default: Send(stream, Error("Unsupported TDS packet type " + type)); break;
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>Reads the packets of one message up to the one marked end of message.</summary>
        static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            message = null;
            do
            {
                if (!ReadExactly(stream, header, 8)) return false;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, payload, payload.Length)) return false;
                body.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            message = body.ToArray();
            return true;
        }

        static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        /// <summary>Sends a reply in packets of at most PacketSize bytes.</summary>
        static void Send(Stream stream, byte[] message)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Buffer.BlockCopy(message, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < message.Length);
            stream.Flush();
        }

        static byte[] PreLoginReply()
        {
            // Options VERSION, ENCRYPTION (NOT_SUP), INSTOPT (instance matched), THREADID, MARS (off).
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[4], new byte[] { 0x00 } };
            var reply = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int option = 0; option < data.Length; option++)
            {
                reply.Write(new byte[] { (byte)option, (byte)(offset >> 8), (byte)offset, 0, (byte)data[option].Length }, 0, 5);
                offset += data[option].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] value in data) reply.Write(value, 0, value.Length);
            return reply.ToArray();
        }

        static byte[] LoginReply(byte[] login)
        {
            string databaseName = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
            var reply = new TokenWriter();
            // The database named in LOGIN7 is only reported back as the current one; every
            // connection uses the same SQLite file whatever it names, where SQL Server would
            // switch to that database or refuse the login.
            reply.EnvChange(1, BVarChar(databaseName), BVarChar("master"));
            reply.EnvChange(7, BVarByte(Collation), BVarByte(new byte[0]));
            reply.EnvChange(4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            var ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            byte[] name = BVarChar("SQL Server stand-in");
            ack.Write(name, 0, name.Length);
            ack.Write(new byte[] { 15, 0, 0x07, 0xD0 }, 0, 4);
            reply.Token(0xAD, ack.ToArray());
            reply.Done(0, 0);
            return reply.ToArray();
        }

        static string BatchText(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        /// <summary>
        /// An RPC call of sp_executesql: the statement, the parameters' declarations, then the
        /// parameters' values.
        /// </summary>
        static byte[] ExecuteRpc(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadInt32();
            ushort nameLength = reader.ReadUInt16();
            bool isExecuteSql = nameLength == 0xFFFF ? reader.ReadUInt16() == ProcIdExecuteSql
                : new string(reader.ReadChars(nameLength)).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            if (!isExecuteSql) return Error("Only sp_executesql can be called");
            reader.ReadUInt16();
            var values = new List<KeyValuePair<string, string>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                // The status byte of each parameter is skipped, so output parameters are never
                // sent back as SQL Server would send them.
                reader.ReadByte();
                byte type = reader.ReadByte();
                if (type != 0xE7 && type != 0xEF) return Error("Only nvarchar parameters are supported, not type 0x" + type.ToString("X2"));
                ushort maxLength = reader.ReadUInt16();
                reader.ReadBytes(Collation.Length);
                values.Add(new KeyValuePair<string, string>(name, maxLength == PlpMaxLength ? ReadPlp(reader) : ReadShortValue(reader)));
            }
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The second value holds the parameter declarations and is skipped, so the values are
            // bound by name alone and their declared types are never checked.
            for (int i = 2; i < values.Count; i++) parameters[values[i].Key] = values[i].Value;
            return Execute(values[0].Value, parameters);
        }

        static string ReadShortValue(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }

        static string ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == PlpNull) return null;
            var value = new MemoryStream();
            for (int chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
                value.Write(reader.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(value.ToArray());
        }

        /// <summary>Runs the T-SQL on SQLite and returns the reply: a result set each, then DONE.</summary>
        static byte[] Execute(string sql, Dictionary<string, string> parameters)
        {
            var reply = new TokenWriter();
            try
            {
                lock (databaseLock)
                {
                    using (SqliteCommand command = database.CreateCommand())
                    {
                        command.CommandText = Translate(sql, parameters, command);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            bool more = reader.FieldCount > 0;
                            if (!more) reply.Done(DoneCount, Math.Max(reader.RecordsAffected, 0));
                            while (more)
                            {
                                int rows = reply.ResultSet(reader);
                                more = reader.NextResult() && reader.FieldCount > 0;
                                reply.Done((ushort)(DoneCount | (more ? DoneMore : 0)), rows);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SQL error: " + ex.Message);
                return Error(ex.Message);
            }
            return reply.ToArray();
        }

        /// <summary>
        /// Turns the T-SQL that the connector sends into SQLite's, and binds the parameters that
        /// it names.
        /// </summary>
        static string Translate(string sql, Dictionary<string, string> parameters, SqliteCommand command)
        {
            Console.WriteLine("SQL: " + sql);
            sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"^\s*SET\s+LANGUAGE\b[^;]*;", "", RegexOptions.IgnoreCase).Trim();
            Match condition = Regex.Match(sql, @"^IF\s+OBJECT_ID\s*\(\s*'([^']*)'\s*\)\s+IS\s+NOT\s+NULL\s+(.*?)\s+ELSE\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (condition.Success)
            {
                var exists = database.CreateCommand();
                // OBJECT_ID here only asks whether a SQLite table, view, index or trigger, or a
                // row of the procedures table, has exactly that name.
                exists.CommandText = "SELECT count(*) FROM (SELECT name FROM sqlite_master UNION SELECT name FROM procedures) WHERE name = @name";
                exists.Parameters.AddWithValue("@name", condition.Groups[1].Value);
                sql = (Convert.ToInt64(exists.ExecuteScalar()) > 0 ? condition.Groups[2].Value : condition.Groups[3].Value).Trim();
            }
            Match exec = Regex.Match(sql, @"^EXEC(?:UTE)?\s+(\w+)(.*?);?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (exec.Success)
            {
                var body = database.CreateCommand();
                body.CommandText = "SELECT body FROM procedures WHERE name = @name";
                body.Parameters.AddWithValue("@name", exec.Groups[1].Value);
                sql = body.ExecuteScalar() as string;
                if (sql == null) throw new Exception("Could not find stored procedure '" + exec.Groups[1].Value + "'.");
                // Only the @names written in the EXEC arguments are bound, each under its own
                // name; literals are dropped and nothing is matched by position, unlike SQL
                // Server, which binds arguments to the procedure's parameters.
                foreach (Match argument in Regex.Matches(exec.Groups[2].Value, @"@\w+"))
                {
                    string value;
                    if (!parameters.TryGetValue(argument.Value, out value)) throw new Exception("Must declare the scalar variable \"" + argument.Value + "\".");
                    command.Parameters.AddWithValue(argument.Value, value);
                }
            }
            else
            {
                foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            }
            return sql;
        }

        static byte[] Error(string text)
        {
            var error = new MemoryStream();
            var writer = new BinaryWriter(error, Encoding.Unicode);
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)text.Length);
            writer.Write(text.ToCharArray());
            writer.Write(BVarChar("localhost"));
            writer.Write(BVarChar(""));
            writer.Write(1);
            var reply = new TokenWriter();
            reply.Token(0xAA, error.ToArray());
            reply.Done(DoneError, 0);
            return reply.ToArray();
        }

        static byte[] Done(ushort status, long rows)
        {
            var reply = new TokenWriter();
            reply.Done(status, rows);
            return reply.ToArray();
        }

        static byte[] BVarChar(string text)
        {
            byte[] value = new byte[1 + 2 * text.Length];
            value[0] = (byte)text.Length;
            Encoding.Unicode.GetBytes(text, 0, text.Length, value, 1);
            return value;
        }

        static byte[] BVarByte(byte[] bytes)
        {
            byte[] value = new byte[1 + bytes.Length];
            value[0] = (byte)bytes.Length;
            bytes.CopyTo(value, 1);
            return value;
        }

        /// <summary>Writes the tokens of a reply.</summary>
        class TokenWriter
        {
            readonly MemoryStream stream = new MemoryStream();
            readonly BinaryWriter writer;

            public TokenWriter() { writer = new BinaryWriter(stream); }

            public byte[] ToArray() { return stream.ToArray(); }

            /// <summary>A token whose data follows its length.</summary>
            public void Token(byte token, byte[] data)
            {
                writer.Write(token);
                writer.Write((ushort)data.Length);
                writer.Write(data);
            }

            public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
            {
                var data = new MemoryStream();
                data.WriteByte(type);
                data.Write(newValue, 0, newValue.Length);
                data.Write(oldValue, 0, oldValue.Length);
                Token(0xE3, data.ToArray());
            }

            public void Done(ushort status, long rows)
            {
                writer.Write((byte)0xFD);
                writer.Write(status);
                writer.Write((ushort)0xC1);
                writer.Write(rows);
            }

            /// <summary>COLMETADATA, all columns nvarchar(max), then a ROW each; returns the rows.</summary>
            public int ResultSet(SqliteDataReader reader)
            {
                writer.Write((byte)0x81);
                writer.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    writer.Write(0);
                    writer.Write((ushort)0x0001);
                    writer.Write((byte)0xE7);
                    writer.Write(PlpMaxLength);
                    writer.Write(Collation);
                    writer.Write(BVarChar(reader.GetName(i)));
                }
                int rows = 0;
                for (; reader.Read(); rows++)
                {
                    writer.Write((byte)0xD1);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (reader.IsDBNull(i)) { writer.Write(PlpNull); continue; }
                        object value = reader.GetValue(i);
                        byte[] bytes = Encoding.Unicode.GetBytes(value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture));
                        writer.Write((ulong)bytes.Length);
                        if (bytes.Length > 0) { writer.Write(bytes.Length); writer.Write(bytes); }
                        writer.Write(0);
                    }
                }
                return rows;
            }
        }
    }
}
