// Stand-in for Microsoft SQL Server, which can't be had here. A small TDS server on 127.0.0.1 that
// lets the real SqlClient of Mono's System.Data talk to it: PRELOGIN (no encryption), LOGIN7 (SQL
// logins), SQL batches, RPC calls (sp_executesql) and SqlBulkCopy's exchange. It keeps the databases
// and tables that CREATE DATABASE and CREATE TABLE name, counts rows for SELECT COUNT(*) FROM a table,
// keeps the rows that SqlBulkCopy loads, and acknowledges every other statement as done without
// evaluating it. Each batch, RPC call and bulk row is written to a journal.
// Usage: mono SqlServerStandIn.exe PORT [JOURNAL-FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        const int PacketSize = 4096;
        const string Name = @"(?:(?:\[[^\]]+\]|""[^""]+""|\w+)?\.)*(\[[^\]]+\]|""(?:[^""]|"""")+""|\w+)";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        class Column { public string Name, Type; public int Length; public bool Identity, Nullable; }
        class Table { public List<Column> Columns = new List<Column>(); public List<object[]> Rows = new List<object[]>(); public int NextIdentity = 1; }

        readonly Dictionary<string, Dictionary<string, Table>> databases = new Dictionary<string, Dictionary<string, Table>>(StringComparer.OrdinalIgnoreCase);
        readonly TcpListener listener;
        readonly string journalPath;
        readonly object sync = new object();

        public TdsServer(int port, string journalPath)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.journalPath = journalPath;
            databases["master"] = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        }

        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            server.Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            Journal("LISTEN 127.0.0.1," + Port);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Journal(string line)
        {
            lock (sync)
            {
                Console.WriteLine(line);
                if (journalPath != null)
                {
                    File.AppendAllText(journalPath, line + Environment.NewLine);
                }
            }
        }

        #region Connection

        class Session
        {
            public Stream Stream;
            public string Database = "master";
            public string BulkTable;
        }

        void Serve(TcpClient client)
        {
            Session session = new Session { Stream = client.GetStream() };
            try
            {
                using (client)
                {
                    while (true)
                    {
                        byte type;
                        BinaryReader message = ReadMessage(session.Stream, out type);
                        if (message == null)
                        {
                            return;
                        }
                        MemoryStream response = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(response, Encoding.Unicode);
                        switch (type)
                        {
                            case 0x12: PreLogin(w); break;
                            case 0x10: Login(session, message, w); break;
                            case 0x01: Batch(session, message, w); break;
                            case 0x03: Rpc(session, message, w); break;
                            case 0x07: BulkLoad(session, message, w); break;
                            case 0x06: Done(w, 0x20, 0); break;
                            default: throw new NotSupportedException("TDS message type " + type);
                        }
                        Send(session.Stream, response.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                Journal("CLOSED " + ex.Message);
            }
        }

        static byte[] ReadExact(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        static BinaryReader ReadMessage(Stream stream, out byte type)
        {
            MemoryStream body = new MemoryStream();
            type = 0;
            byte status;
            do
            {
                byte[] header = ReadExact(stream, 8);
                if (header == null)
                {
                    return null;
                }
                type = header[0];
                status = header[1];
                body.Write(ReadExact(stream, ((header[2] << 8) | header[3]) - 8), 0, ((header[2] << 8) | header[3]) - 8);
            } while ((status & 0x01) == 0);
            body.Position = 0;
            return new BinaryReader(body, Encoding.Unicode);
        }

        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
        }

        #endregion

        #region Login

        static void PreLogin(BinaryWriter w)
        {
            // Options: VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS, terminator
            byte[][] options = { new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write((byte)i);
                w.Write((byte)(offset >> 8)); w.Write((byte)offset);
                w.Write((byte)(options[i].Length >> 8)); w.Write((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options)
            {
                w.Write(option);
            }
        }

        void Login(Session session, BinaryReader r, BinaryWriter w)
        {
            byte[] login = r.ReadBytes((int)r.BaseStream.Length);
            Func<int, string> field = at => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
            // Only the user name is read from LOGIN7; the password is never checked, so any login
            // succeeds, whereas SQL Server rejects a wrong password.
            string user = field(40);
            string database = field(68);
            Journal("LOGIN " + user + " database=" + database);
            lock (sync)
            {
                if (database != "" && !databases.ContainsKey(database))
                {
                    Error(w, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                    Done(w, 0x02, 0);
                    return;
                }
            }
            if (database != "")
            {
                session.Database = database;
            }
            EnvChange(w, 1, Unicode(session.Database), Unicode("master"));
            EnvChange(w, 7, Bytes(Collation), new byte[] { 0 });
            EnvChange(w, 4, Unicode(PacketSize.ToString()), Unicode(PacketSize.ToString()));
            byte[] program = Unicode("SqlServerStandIn");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + program.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write(program);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(w, 0, 0);
        }

        static byte[] Unicode(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        static byte[] Bytes(byte[] data)
        {
            return new[] { (byte)data.Length }.Concat(data).ToArray();
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        #endregion

        #region Requests

        void Batch(Session session, BinaryReader r, BinaryWriter w)
        {
            r.ReadBytes(r.ReadInt32() - 4);
            string text = new string(r.ReadChars((int)(r.BaseStream.Length - r.BaseStream.Position) / 2));
            Journal("BATCH [" + session.Database + "] " + text);
            Execute(session, text, w);
        }

        void Rpc(Session session, BinaryReader r, BinaryWriter w)
        {
            r.ReadBytes(r.ReadInt32() - 4);
            ushort nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "proc " + r.ReadUInt16() : new string(r.ReadChars(nameLength));
            r.ReadUInt16();
            List<string> parameters = new List<string>();
            string statement = null;
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                object value = ReadValue(r, ReadTypeInfo(r));
                // Only procedure id 10, sp_executesql, has its statement run; any other RPC is
                // journaled and answered as done without running, unlike on SQL Server.
                if (statement == null && procedure == "proc 10")
                {
                    statement = (string)value;
                    continue;
                }
                parameters.Add(name + "=" + Show(value));
            }
            Journal("RPC [" + session.Database + "] " + (procedure == "proc 10" ? "sp_executesql " + statement : procedure) + " | " + string.Join(", ", parameters));
            if (statement != null)
            {
                Execute(session, statement, w);
            }
            else
            {
                Done(w, 0, 0);
            }
        }

        void Execute(Session session, string text, BinaryWriter w)
        {
            Match match;
            lock (sync)
            {
                if ((match = Regex.Match(text, @"^\s*select @@trancount; SET FMTONLY ON select \* from " + Name, RegexOptions.IgnoreCase)).Success)
                {
                    BulkMetadata(session, Unquote(match.Groups[1].Value), w);
                    return;
                }
                if ((match = Regex.Match(text, @"^\s*insert bulk " + Name, RegexOptions.IgnoreCase)).Success)
                {
                    session.BulkTable = Unquote(match.Groups[1].Value);
                    Done(w, 0, 0);
                    return;
                }
                // SQL Server fails with an error when the database or table already exists, but
                // here an existing name is silently acknowledged; and because these two patterns
                // are not anchored, a CREATE inside an IF or other condition takes effect whatever
                // the condition.
                if ((match = Regex.Match(text, @"\bCREATE\s+DATABASE\s+" + Name, RegexOptions.IgnoreCase)).Success && !databases.ContainsKey(Unquote(match.Groups[1].Value)))
                {
                    databases[Unquote(match.Groups[1].Value)] = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
                    Journal("CREATED DATABASE " + Unquote(match.Groups[1].Value));
                }
                if ((match = Regex.Match(text, @"\bCREATE\s+TABLE\s+" + Name + @"\s*\(", RegexOptions.IgnoreCase)).Success && !databases[session.Database].ContainsKey(Unquote(match.Groups[1].Value)))
                {
                    databases[session.Database][Unquote(match.Groups[1].Value)] = CreateTable(text.Substring(match.Index + match.Length));
                    Journal("CREATED TABLE [" + session.Database + "] " + Unquote(match.Groups[1].Value));
                }
                // Only a batch that is nothing but SELECT COUNT(*) FROM one table gets a result
                // set; with a WHERE clause, or for any other query, it falls to the plain done
                // below and returns no rows, where SQL Server would.
                if ((match = Regex.Match(text, @"^\s*SELECT\s+COUNT\(\*\)\s+FROM\s+" + Name + @"\s*;?\s*$", RegexOptions.IgnoreCase)).Success)
                {
                    Table table = Find(session, Unquote(match.Groups[1].Value), w);
                    if (table != null)
                    {
                        ColMetadata(w, new[] { new Column { Name = "", Type = "int", Length = 4, Nullable = true } });
                        w.Write((byte)0xD1);
                        WriteInt(w, table.Rows.Count);
                        Done(w, 0x10, 1);
                    }
                    return;
                }
            }
            Done(w, 0, 0);
        }

        Table Find(Session session, string name, BinaryWriter w)
        {
            Table table;
            if (!databases[session.Database].TryGetValue(name, out table))
            {
                Error(w, 208, 16, "Invalid object name '" + name + "'.");
                Done(w, 0x02, 0);
            }
            return table;
        }

        static string Unquote(string name)
        {
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2) : name.StartsWith("\"") ? name.Substring(1, name.Length - 2).Replace("\"\"", "\"") : name;
        }

        static Table CreateTable(string definition)
        {
            Table table = new Table();
            int depth = 0, start = 0;
            List<string> parts = new List<string>();
            for (int i = 0; i < definition.Length && depth >= 0; i++)
            {
                if (definition[i] == '(') depth++;
                if (definition[i] == ')') depth--;
                if ((definition[i] == ',' && depth == 0) || depth < 0)
                {
                    parts.Add(definition.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            foreach (string part in parts)
            {
                Match column = Regex.Match(part, @"^(\[[^\]]+\]|\w+)\s*\[?(\w+)\]?\s*(?:\(\s*(\d+|max)\s*\))?(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!column.Success || Regex.IsMatch(part, @"^(CONSTRAINT|PRIMARY|UNIQUE|FOREIGN|CHECK|INDEX)\b", RegexOptions.IgnoreCase))
                {
                    continue;
                }
                string type = column.Groups[2].Value.ToLowerInvariant();
                int length = type == "nvarchar" ? (column.Groups[3].Value.ToLowerInvariant() == "max" ? 0xFFFF : int.Parse(column.Groups[3].Value) * 2) : type == "bigint" || type == "datetime" ? 8 : 4;
                // Only int, bigint, datetime and nvarchar columns are accepted; any other type
                // throws, which ends the connection through the catch in Serve, whereas SQL Server
                // accepts all its types.
                if (type != "int" && type != "bigint" && type != "datetime" && type != "nvarchar")
                {
                    throw new NotSupportedException("column type " + type);
                }
                table.Columns.Add(new Column
                {
                    Name = Unquote(column.Groups[1].Value),
                    Type = type,
                    Length = length,
                    Identity = column.Groups[4].Value.IndexOf("IDENTITY", StringComparison.OrdinalIgnoreCase) >= 0,
                    Nullable = column.Groups[4].Value.IndexOf("NOT NULL", StringComparison.OrdinalIgnoreCase) < 0
                });
            }
            return table;
        }

        #endregion

        #region Bulk copy

        void BulkMetadata(Session session, string name, BinaryWriter w)
        {
            Table table = Find(session, name, w);
            if (table == null)
            {
                return;
            }
            // select @@trancount
            ColMetadata(w, new[] { new Column { Name = "", Type = "int", Length = 4, Nullable = true } });
            w.Write((byte)0xD1);
            WriteInt(w, 0);
            Done(w, 0x11, 1);
            // SET FMTONLY ON select * from table
            ColMetadata(w, table.Columns);
            Done(w, 0x01, 0);
            // sp_tablecollations_100: colid, name, tds_collation, collation_name
            Column text = new Column { Type = "nvarchar", Length = 256, Nullable = true };
            ColMetadata(w, new[] { new Column { Name = "colid", Type = "int", Length = 4, Nullable = true }, text, text, text });
            for (int i = 0; i < table.Columns.Count; i++)
            {
                w.Write((byte)0xD1);
                WriteInt(w, i + 1);
                WriteText(w, table.Columns[i].Name);
                WriteText(w, null);
                WriteText(w, table.Columns[i].Type == "nvarchar" ? "SQL_Latin1_General_CP1_CI_AS" : null);
            }
            Done(w, 0x10, table.Columns.Count);
        }

        void BulkLoad(Session session, BinaryReader r, BinaryWriter w)
        {
            List<Column> columns = new List<Column>();
            int rows = 0;
            lock (sync)
            {
                Table table = databases[session.Database][session.BulkTable];
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    byte token = r.ReadByte();
                    if (token == 0x81)
                    {
                        int count = r.ReadUInt16();
                        for (int i = 0; i < count; i++)
                        {
                            r.ReadUInt32();
                            r.ReadUInt16();
                            Column column = ReadTypeInfo(r);
                            column.Name = new string(r.ReadChars(r.ReadByte()));
                            columns.Add(column);
                        }
                    }
                    else if (token == 0xD1)
                    {
                        object[] row = new object[table.Columns.Count];
                        for (int i = 0; i < table.Columns.Count; i++)
                        {
                            // Identity values start at 1 and step by 1 whatever seed and increment
                            // the IDENTITY clause names, and NOT NULL is never enforced: columns
                            // the copy does not send stay null, where SQL Server would reject a
                            // null in a NOT NULL column.
                            if (table.Columns[i].Identity)
                            {
                                row[i] = table.NextIdentity++;
                            }
                        }
                        List<string> shown = new List<string>();
                        foreach (Column column in columns)
                        {
                            object value = ReadValue(r, column);
                            row[table.Columns.FindIndex(c => string.Equals(c.Name, column.Name, StringComparison.OrdinalIgnoreCase))] = value;
                            shown.Add(column.Name + "=" + Show(value));
                        }
                        table.Rows.Add(row);
                        rows++;
                        Journal("BULK ROW [" + session.Database + "] " + session.BulkTable + " | " + string.Join(", ", shown));
                    }
                    else
                    {
                        break;
                    }
                }
            }
            Done(w, 0x10, rows);
        }

        #endregion

        #region Tokens and values

        static void ColMetadata(BinaryWriter w, IList<Column> columns)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                w.Write((uint)0);
                w.Write((ushort)((column.Nullable ? 0x01 : 0) | 0x08 | (column.Identity ? 0x10 : 0)));
                if (column.Type == "nvarchar")
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)column.Length);
                    w.Write(Collation);
                }
                else
                {
                    w.Write((byte)(column.Type == "datetime" ? 0x6F : 0x26));
                    w.Write((byte)column.Length);
                }
                w.Write(Unicode(column.Name ?? ""));
            }
        }

        static void WriteInt(BinaryWriter w, int value)
        {
            w.Write((byte)4);
            w.Write(value);
        }

        static void WriteText(BinaryWriter w, string value)
        {
            if (value == null)
            {
                w.Write((ushort)0xFFFF);
                return;
            }
            w.Write((ushort)(value.Length * 2));
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        static Column ReadTypeInfo(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: return new Column { Type = "int", Length = r.ReadByte() };
                case 0x6F: return new Column { Type = "datetime", Length = r.ReadByte() };
                case 0xE7:
                    Column column = new Column { Type = "nvarchar", Length = r.ReadUInt16() };
                    r.ReadBytes(5);
                    return column;
                // Only INTN (int or bigint by its length), datetime and nvarchar type info is
                // understood; any other TDS type throws and the connection is closed, where SQL
                // Server accepts every type.
                default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        static object ReadValue(BinaryReader r, Column column)
        {
            if (column.Type == "nvarchar" && column.Length == 0xFFFF)
            {
                if (r.ReadUInt64() == ulong.MaxValue)
                {
                    return null;
                }
                StringBuilder text = new StringBuilder();
                for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                {
                    text.Append(Encoding.Unicode.GetString(r.ReadBytes((int)chunk)));
                }
                return text.ToString();
            }
            if (column.Type == "nvarchar")
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            byte size = r.ReadByte();
            if (size == 0)
            {
                return null;
            }
            if (column.Type == "datetime")
            {
                return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() * 10 / 3.0);
            }
            return size == 8 ? (object)r.ReadInt64() : r.ReadInt32();
        }

        static string Show(object value)
        {
            return value == null ? "NULL" : value is string ? "N'" + value + "'" : value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : value.ToString();
        }

        static void Error(BinaryWriter w, int number, byte severity, string message)
        {
            byte[] server = Unicode("SqlServerStandIn");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
        }

        static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        #endregion
    }
}
