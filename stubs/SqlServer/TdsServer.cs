// SQL Server 的替身（stand-in），不是 SQL Server：只说 System.Data.SqlClient 为本库所用的那部分 TDS 协议
// （pre-login、LOGIN7、SQL 批处理、sp_executesql 的 RPC），把 SQL 和参数交给 SQLite（Microsoft.Data.Sqlite）执行。
// 不做 TLS，不检查用户和密码；登录时的数据库名选中 DATADIR/<数据库>.db。
// 启动：dotnet run --project stubs/SqlServer -- PORT DATADIR
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class TdsServer
    {
        //排序规则：LCID 0x0409，不区分大小写
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static void Main(string[] args)
        {
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + Start(int.Parse(args[0]), args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 在 127.0.0.1:port 上监听（port 为 0 时取空闲端口），每个客户端一个线程；返回实际端口
        /// </summary>
        public static int Start(int port, string dataDir)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while(true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, dataDir)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void Serve(TcpClient client, string dataDir)
        {
            SqliteConnection db = null;
            try
            {
                NetworkStream stream = client.GetStream();
                while(true)
                {
                    byte type;
                    byte[] message = ReadMessage(stream, out type);
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    switch(type)
                    {
                        case 0x12: //pre-login：只答 ENCRYPTION = 0x02（不支持）
                            w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                            break;
                        case 0x10: //LOGIN7
                            db = Login(message, dataDir, w);
                            break;
                        case 0x01: //SQL 批处理
                        case 0x03: //RPC
                            Execute(db, message, type == 0x03, w);
                            break;
                        // Other message types get no reply here, such as an attention (0x06) sent
                        // to cancel a query, whereas SQL Server answers an attention with a DONE
                        // acknowledgement.
                        default:
                            continue;
                    }
                    WriteMessage(stream, reply.ToArray());
                }
            }
            catch(IOException)
            {
                //客户端断开
            }
            catch(Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            finally
            {
                db?.Dispose();
                client.Dispose();
            }
        }

        /// <summary>
        /// 读一条消息：8 字节包头（类型、状态、长度为大端），状态 0x01 表示消息结束
        /// </summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        static void WriteMessage(Stream stream, byte[] data)
        {
            byte id = 1;
            int at = 0;
            do
            {
                int n = Math.Min(4096 - 8, data.Length - at);
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(at + n == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Array.Copy(data, at, packet, 8, n);
                stream.Write(packet);
                at += n;
            } while(at < data.Length);
        }

        static SqliteConnection Login(byte[] m, string dataDir, BinaryWriter w)
        {
            //LOGIN7 中数据库名的偏移与字符数在第 68、70 字节
            string database = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
            SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(dataDir, database + ".db"));
            db.Open();
            //ENVCHANGE 7：排序规则
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + Collation.Length));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            //LOGINACK：接口 1，TDS 7.4，程序名，版本
            string program = "SqlServerStandIn";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteName(w, program);
            w.Write(new byte[] { 16, 0, 0, 0 });
            WriteDone(w, 0, 0, 0);
            return db;
        }

        static void Execute(SqliteConnection db, byte[] m, bool rpc, BinaryWriter w)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(m));
            //跳过 ALL_HEADERS
            r.BaseStream.Position = r.ReadUInt32();
            using SqliteCommand cmd = db.CreateCommand();
            try
            {
                if(!rpc)
                {
                    cmd.CommandText = Encoding.Unicode.GetString(r.ReadBytes(m.Length - (int)r.BaseStream.Position));
                }
                else
                {
                    //FFFF、过程号 10（sp_executesql）、选项；然后 @stmt、@params（声明，SQLite 用不到）和用户参数
                    r.ReadBytes(6);
                    cmd.CommandText = (string)ReadParameter(r).Value;
                    // The @params declaration is read and dropped, so parameters are never checked
                    // against it, unlike SQL Server, which rejects a call whose parameters don't
                    // match the declaration.
                    ReadParameter(r);
                    while(r.BaseStream.Position < m.Length)
                    {
                        KeyValuePair<string, object> p = ReadParameter(r);
                        cmd.Parameters.AddWithValue(p.Key, p.Value);
                    }
                }
                WriteResults(cmd, w);
            }
            catch(Exception ex)
            {
                w.BaseStream.SetLength(0);
                WriteError(w, ex.Message);
            }
        }

        static KeyValuePair<string, object> ReadParameter(BinaryReader r)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            byte type = r.ReadByte();
            switch(type)
            {
                case 0x26: //INTN
                case 0x6D: //FLTN
                case 0x68: //BITN
                case 0x6F: //DATETIMN
                    r.ReadByte();
                    return new KeyValuePair<string, object>(name, FixedValue(type, r.ReadBytes(r.ReadByte())));
                case 0xE7: //NVARCHAR；最大长度 FFFF 时为分块的 PLP
                    bool plp = r.ReadUInt16() == 0xFFFF;
                    r.ReadBytes(Collation.Length);
                    byte[] text = plp ? ReadPlp(r) : ReadShortBytes(r);
                    return new KeyValuePair<string, object>(name, text == null ? DBNull.Value : (object)Encoding.Unicode.GetString(text));
                case 0x63: //NTEXT
                    r.ReadUInt32();
                    r.ReadBytes(Collation.Length);
                    return new KeyValuePair<string, object>(name, Encoding.Unicode.GetString(r.ReadBytes(r.ReadInt32())));
                default:
                    // Only these six parameter types are read; any other, such as VARBINARY or
                    // DECIMAL, fails the whole statement, while SQL Server accepts them.
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported");
            }
        }

        static object FixedValue(byte type, byte[] b)
        {
            if(b.Length == 0)
            {
                return DBNull.Value;
            }
            switch(type)
            {
                case 0x26:
                    return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                case 0x6D:
                    return b.Length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case 0x68:
                    return b[0] != 0;
                default:
                    //自 1900-01-01 起的天数，午夜起的 1/300 秒
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0);
            }
        }

        static byte[] ReadShortBytes(BinaryReader r)
        {
            ushort length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        static byte[] ReadPlp(BinaryReader r)
        {
            if(r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream data = new MemoryStream();
            for(int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
            {
                data.Write(r.ReadBytes(chunk));
            }
            return data.ToArray();
        }

        static void WriteResults(SqliteCommand cmd, BinaryWriter w)
        {
            using(SqliteDataReader reader = cmd.ExecuteReader())
            {
                do
                {
                    if(reader.FieldCount == 0)
                    {
                        continue;
                    }
                    List<object[]> rows = new List<object[]>();
                    while(reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    WriteTable(reader, rows, w);
                    //0x11：MORE | COUNT；0xC1：SELECT
                    WriteDone(w, 0x11, 0xC1, rows.Count);
                } while(reader.NextResult());
                WriteDone(w, reader.RecordsAffected >= 0 ? 0x10 : 0, 0xC3, Math.Max(reader.RecordsAffected, 0));
            }
        }

        /// <summary>
        /// COLMETADATA 和 ROW：SQLite 的列没有固定类型，按返回的值选（整数、实数、文本、二进制），只有 NULL 时按声明的类型
        /// </summary>
        static void WriteTable(SqliteDataReader reader, List<object[]> rows, BinaryWriter w)
        {
            int count = reader.FieldCount;
            Type[] kinds = new Type[count];
            int[] maxLength = new int[count];
            for(int i = 0; i < count; i++)
            {
                List<Type> seen = rows.Select(row => row[i]).Where(v => v != DBNull.Value).Select(v => v.GetType()).Distinct().ToList();
                string declared = reader.GetDataTypeName(i).ToUpperInvariant();
                kinds[i] = seen.Count == 1 ? seen[0]
                    : seen.Count > 1 ? (seen.All(k => k == typeof(long) || k == typeof(double)) ? typeof(double) : typeof(string))
                    : declared.Contains("INT") ? typeof(long)
                    : declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB") ? typeof(double) : typeof(string);
                foreach(object[] row in rows)
                {
                    row[i] = row[i] == DBNull.Value ? null
                        : kinds[i] == typeof(string) ? Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture))
                        : kinds[i] == typeof(byte[]) ? row[i]
                        : Convert.ChangeType(row[i], kinds[i], CultureInfo.InvariantCulture);
                    if(row[i] is byte[] bytes)
                    {
                        maxLength[i] = Math.Max(maxLength[i], bytes.Length);
                    }
                }
            }
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for(int i = 0; i < count; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                if(kinds[i] == typeof(long) || kinds[i] == typeof(double))
                {
                    // Integer and real columns are always sent as 8-byte INTN or FLTN, so an int
                    // column comes back as a 64-bit value, whereas SQL Server sends int columns as
                    // 4-byte integers.
                    w.Write(new byte[] { (byte)(kinds[i] == typeof(long) ? 0x26 : 0x6D), 8 });
                }
                else
                {
                    // Text columns are always NVARCHAR here, even when declared varchar, which SQL
                    // Server sends as single-byte VARCHAR.
                    w.Write((byte)(kinds[i] == typeof(string) ? 0xE7 : 0xA5));
                    w.Write((ushort)(maxLength[i] > 8000 ? 0xFFFF : Math.Max(maxLength[i], 2)));
                    if(kinds[i] == typeof(string))
                    {
                        w.Write(Collation);
                    }
                }
                WriteName(w, reader.GetName(i));
            }
            foreach(object[] row in rows)
            {
                w.Write((byte)0xD1);
                for(int i = 0; i < count; i++)
                {
                    WriteValue(w, row[i], kinds[i] == typeof(long) || kinds[i] == typeof(double), maxLength[i] > 8000);
                }
            }
        }

        static void WriteValue(BinaryWriter w, object value, bool fixedLength, bool plp)
        {
            byte[] bytes = value as byte[];
            if(fixedLength)
            {
                //INTN/FLTN：长度 0 为 NULL
                w.Write((byte)(value == null ? 0 : 8));
                if(value != null)
                {
                    w.Write(value is long ? BitConverter.GetBytes((long)value) : BitConverter.GetBytes((double)value));
                }
            }
            else if(plp)
            {
                //PLP：总长度（NULL 为全 1），分块，以长度 0 结束
                w.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
                if(bytes != null)
                {
                    if(bytes.Length > 0)
                    {
                        w.Write(bytes.Length);
                        w.Write(bytes);
                    }
                    w.Write(0);
                }
            }
            else
            {
                w.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                w.Write(bytes ?? new byte[0]);
            }
        }

        static void WriteName(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        static void WriteDone(BinaryWriter w, int status, int command, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        /// <summary>
        /// ERROR：错误号、状态、级别 16、消息、服务器名、过程名、行号；然后 DONE（0x02：出错）
        /// </summary>
        static void WriteError(BinaryWriter w, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            // Every error carries number 50000, state 1 and level 16, whatever went wrong, while
            // SQL Server reports a distinct number for each error, such as 208 for an unknown
            // table.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(1);
            WriteDone(w, 0x02, 0, 0);
        }
    }
}
