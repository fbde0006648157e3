// Stand-in for SQL Server: a plain TDS server on 127.0.0.1 that SqlClient logs in to with SQL Server
// Authentication (no encryption is offered, so none is used). It answers PRELOGIN, LOGIN7, SQL
// batches, RPC calls of sp_executesql (parameterized commands with text parameters) and transaction
// requests, which it acknowledges. Each batch is logged to the console, and after each request the databases are
// described in a state file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener _listener;
        private readonly string _stateFile;
        private long _nextTransaction;

        public TdsServer(int port, string seedFile, string stateFile)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _stateFile = stateFile;
            Server.Databases["master"] = new Database { Name = "master" };
            var session = new Session { Database = Server.Databases["master"] };
            var batches = System.Text.RegularExpressions.Regex.Split(File.ReadAllText(seedFile), @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (var batch in batches.Where(b => !string.IsNullOrWhiteSpace(b)))
            {
                var error = Server.Execute(session, batch, null, new List<object>());
                if (error != null)
                    throw new InvalidOperationException($"Seed script failed: {error.Message}");
            }
            WriteState();
        }

        public Server Server { get; } = new Server();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = _listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            var session = new Session();
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    while (ReadMessage(stream, out var type, out var payload))
                    {
                        var response = new Tokens();
                        switch (type)
                        {
                            case 0x12:
                                // The same answer goes back whatever the client sent, refusing
                                // encryption; SQL Server would agree to TLS, so a client that
                                // insists on encryption cannot connect here.
                                WriteMessage(stream, PreloginResponse());
                                continue;
                            case 0x10:
                                Login(payload, session, response);
                                break;
                            case 0x01:
                                Batch(session, Ucs2(payload, AfterHeaders(payload), payload.Length - AfterHeaders(payload)), null, response, false);
                                break;
                            case 0x03:
                                Rpc(session, payload, response);
                                break;
                            case 0x0E:
                                Transaction(payload, response);
                                break;
                            default:
                                // An attention (cancel) message also lands here and gets an error,
                                // where SQL Server answers it with a DONE that acknowledges the
                                // attention.
                                response.Error(0, $"Unsupported TDS message type 0x{type:X2}.");
                                response.Done(0xFD, 0x0002, 0);
                                break;
                        }
                        WriteMessage(stream, response.ToArray());
                        WriteState();
                        if (type == 0x10 && session.Login == null)
                            return;
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        #region Messages

        private static bool ReadMessage(Stream stream, out byte type, out byte[] payload)
        {
            type = 0;
            payload = null;
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadExactly(stream, header, 8))
                    return false;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body, body.Length))
                    return false;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            payload = message.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private static void WriteMessage(Stream stream, byte[] data)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + size >= data.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < data.Length);
            stream.Flush();
        }

        private static int AfterHeaders(byte[] payload) => payload.Length >= 4 ? BitConverter.ToInt32(payload, 0) : 0;

        private static string Ucs2(byte[] data, int offset, int bytes) => Encoding.Unicode.GetString(data, offset, bytes);

        /// <summary>PRELOGIN answer: version, no encryption supported, no instance, no MARS.</summary>
        private static byte[] PreloginResponse()
        {
            var options = new List<(byte Token, byte[] Data)>
            {
                (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x03, new byte[4]),
                (0x04, new byte[] { 0x00 })
            };
            var result = new MemoryStream();
            int offset = options.Count * 5 + 1;
            foreach (var (token, data) in options)
            {
                result.WriteByte(token);
                result.WriteByte((byte)(offset >> 8));
                result.WriteByte((byte)offset);
                result.WriteByte((byte)(data.Length >> 8));
                result.WriteByte((byte)data.Length);
                offset += data.Length;
            }
            result.WriteByte(0xFF);
            foreach (var (_, data) in options)
                result.Write(data, 0, data.Length);
            return result.ToArray();
        }

        #endregion

        #region Requests

        /// <summary>LOGIN7: SQL Server Authentication against the logins of the seed script.</summary>
        private void Login(byte[] payload, Session session, Tokens response)
        {
            string Field(int at) => Ucs2(payload, BitConverter.ToUInt16(payload, at), BitConverter.ToUInt16(payload, at + 2) * 2);
            var user = Field(40);
            var passwordBytes = payload.Skip(BitConverter.ToUInt16(payload, 44)).Take(BitConverter.ToUInt16(payload, 46) * 2)
                .Select(b => (byte)(b ^ 0xA5)).Select(b => (byte)((b << 4) | (b >> 4))).ToArray();
            var password = Encoding.Unicode.GetString(passwordBytes);
            var databaseName = Field(68);
            Console.WriteLine($"login {user} to {(databaseName == "" ? "(default)" : databaseName)}");

            if ((payload[25] & 0x80) != 0)
            {
                response.Error(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14);
                response.Done(0xFD, 0x0002, 0);
                return;
            }
            lock (Server.Sync)
            {
                if (!Server.Logins.TryGetValue(user, out var expected) || expected != password)
                {
                    response.Error(18456, $"Login failed for user '{user}'.", 14);
                    response.Done(0xFD, 0x0002, 0);
                    return;
                }
                if (databaseName == "")
                    databaseName = "master";
                if (!Server.Databases.TryGetValue(databaseName, out var database))
                {
                    response.Error(4060, $"Cannot open database \"{databaseName}\" requested by the login. The login failed.", 11);
                    response.Error(18456, $"Login failed for user '{user}'.", 14);
                    response.Done(0xFD, 0x0002, 0);
                    return;
                }
                session.Database = database;
                session.Login = user;
            }
            response.EnvChange(1, Tokens.BVarChar(databaseName), Tokens.BVarChar("master"));
            response.EnvChange(7, Tokens.BVarByte(Collation), Tokens.BVarByte(new byte[0]));
            response.EnvChange(2, Tokens.BVarChar("us_english"), Tokens.BVarChar(""));
            // The packet size the client asks for is ignored and 4096 is always announced, where
            // SQL Server agrees to the size the client requests within its limits.
            response.EnvChange(4, Tokens.BVarChar(PacketSize.ToString()), Tokens.BVarChar(PacketSize.ToString()));
            response.LoginAck();
            response.Done(0xFD, 0, 0);
        }

        private void Batch(Session session, string sql, Dictionary<string, object> parameters, Tokens response, bool inProcedure)
        {
            var summary = System.Text.RegularExpressions.Regex.Replace(sql.Trim(), @"\s+", " ");
            Console.WriteLine($"[{session.Database?.Name}] {(summary.Length > 160 ? summary.Substring(0, 160) + "..." : summary)}"
                + (parameters == null || parameters.Count == 0 ? "" : "  with " + string.Join(", ", parameters.Select(p => $"{p.Key}={p.Value}"))));
            var results = new List<object>();
            var error = Server.Execute(session, sql, parameters, results);
            byte done = inProcedure ? (byte)0xFF : (byte)0xFD;
            foreach (var result in results)
            {
                if (result is ResultSet set)
                {
                    response.ColumnMetadata(set.Columns);
                    foreach (var row in set.Rows)
                        response.Row(set.Columns, row);
                    response.Done(done, 0x0010 | 0x0001, set.Rows.Count);
                }
                else
                {
                    response.Done(done, 0x0010 | 0x0001, (int)result, 0xC3);
                }
            }
            if (error != null)
            {
                Console.WriteLine($"  error {error.Number}: {error.Message}");
                response.Error(error.Number, error.Message);
            }
            if (!inProcedure)
                response.Done(0xFD, (ushort)(error != null ? 0x0002 : 0), 0);
            else if (error != null)
                response.Done(0xFF, 0x0002, 0);
        }

        /// <summary>RPC of sp_executesql, as a parameterized SqlCommand sends it: its statement runs
        /// with the named parameters.</summary>
        private void Rpc(Session session, byte[] payload, Tokens response)
        {
            var reader = new BinaryReader(new MemoryStream(payload));
            reader.ReadBytes(AfterHeaders(payload));
            if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
                throw new IOException("Only sp_executesql is supported.");
            reader.ReadUInt16();
            var values = new List<(string Name, object Value)>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                // The status flags are read and dropped, so an output parameter never comes back,
                // unlike SQL Server, which returns its value after the call.
                reader.ReadByte();
                values.Add((name, ReadNVarChar(reader)));
            }

            var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
            var before = response.Length;
            Batch(session, values[0].Value?.ToString() ?? "", parameters, response, true);
            response.ReturnStatus(0);
            response.Done(0xFE, (ushort)(response.HasErrorSince(before) ? 0x0002 : 0), 0);
        }

        /// <summary>An NVARCHAR parameter: the only type the program's commands send.</summary>
        private static string ReadNVarChar(BinaryReader reader)
        {
            var type = reader.ReadByte();
            var maxLength = reader.ReadUInt16();
            if (type != 0xE7 || maxLength == 0xFFFF)
                throw new IOException($"Unsupported parameter type 0x{type:X2}.");
            reader.ReadBytes(5);
            var length = reader.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }

        /// <summary>Transaction requests are acknowledged: begin, commit and rollback change nothing here.</summary>
        private void Transaction(byte[] payload, Tokens response)
        {
            var request = BitConverter.ToUInt16(payload, AfterHeaders(payload));
            // Every request takes a fresh id, so a commit or rollback reports a descriptor other
            // than the one handed out at begin, where SQL Server reports the transaction that
            // ended.
            var id = BitConverter.GetBytes(Interlocked.Increment(ref _nextTransaction));
            if (request == 5)
                response.EnvChange(8, Tokens.BVarByte(id), Tokens.BVarByte(new byte[0]));
            else if (request == 7 || request == 8)
                response.EnvChange((byte)(request == 7 ? 9 : 10), Tokens.BVarByte(new byte[0]), Tokens.BVarByte(id));
            Console.WriteLine(request == 5 ? "begin transaction" : request == 7 ? "commit" : request == 8 ? "rollback" : $"transaction request {request}");
            response.Done(0xFD, 0, 0);
        }

        private void WriteState()
        {
            if (_stateFile == null)
                return;
            lock (Server.Sync)
            {
                File.WriteAllText(_stateFile, string.Join(Environment.NewLine + Environment.NewLine,
                    Server.Databases.Values.Where(d => d.Name != "master").Select(d => d.Describe())) + Environment.NewLine);
            }
        }

        #endregion

        /// <summary>A token stream of a response.</summary>
        private class Tokens
        {
            private readonly MemoryStream _data = new MemoryStream();
            private readonly List<long> _errors = new List<long>();

            public long Length => _data.Length;

            public bool HasErrorSince(long position) => _errors.Any(e => e >= position);

            public byte[] ToArray() => _data.ToArray();

            private void Byte(int value) => _data.WriteByte((byte)value);

            private void Bytes(byte[] value) => _data.Write(value, 0, value.Length);

            private void UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));

            public static byte[] BVarChar(string value) => new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();

            public static byte[] BVarByte(byte[] value) => new[] { (byte)value.Length }.Concat(value).ToArray();

            public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
            {
                Byte(0xE3);
                UShort(1 + newValue.Length + oldValue.Length);
                Byte(type);
                Bytes(newValue);
                Bytes(oldValue);
            }

            public void LoginAck()
            {
                var name = BVarChar("Microsoft SQL Server");
                Byte(0xAD);
                UShort(1 + 4 + name.Length + 4);
                Byte(1);
                Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                Bytes(name);
                Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            }

            public void Error(int number, string message, byte severity = 16)
            {
                _errors.Add(_data.Length);
                var server = BVarChar("127.0.0.1");
                Byte(0xAA);
                UShort(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4);
                Bytes(BitConverter.GetBytes(number));
                Byte(1);
                Byte(severity);
                UShort(message.Length);
                Bytes(Encoding.Unicode.GetBytes(message));
                Bytes(server);
                Byte(0);
                // The procedure name is empty and the line number is always 1 here, where SQL
                // Server gives the line of the batch that failed.
                Bytes(BitConverter.GetBytes(1));
            }

            /// <summary>DONE, DONEPROC or DONEINPROC; command 0xC1 is a SELECT, whose rows are not counted as affected.</summary>
            public void Done(byte token, ushort status, long rowCount, ushort command = 0xC1)
            {
                Byte(token);
                UShort(status);
                UShort(command);
                Bytes(BitConverter.GetBytes(rowCount));
            }

            public void ReturnStatus(int value)
            {
                Byte(0x79);
                Bytes(BitConverter.GetBytes(value));
            }

            /// <summary>
            /// Only whole numbers, bit and dates keep a typed form here: smallint and tinyint go
            /// out as int, every date type as datetime2, and decimal, money, float,
            /// uniqueidentifier and the rest as nvarchar text, so a reader sees other field types
            /// than SQL Server would send.
            /// </summary>
            private static string Kind(Column column)
            {
                var type = column.Type.ToLowerInvariant();
                if (type == "bigint") return "bigint";
                if (Values.IsInteger(type)) return "int";
                if (type == "bit") return "bit";
                if (Values.IsDate(type)) return "datetime2";
                return "nvarchar";
            }

            public void ColumnMetadata(List<Column> columns)
            {
                Byte(0x81);
                UShort(columns.Count);
                foreach (var column in columns)
                {
                    Bytes(new byte[4]);
                    // Every column is flagged nullable, where SQL Server flags each column by its
                    // declared nullability.
                    UShort(0x0001);
                    switch (Kind(column))
                    {
                        case "bigint": Byte(0x26); Byte(8); break;
                        case "int": Byte(0x26); Byte(4); break;
                        case "bit": Byte(0x68); Byte(1); break;
                        case "datetime2": Byte(0x2A); Byte(7); break;
                        default: Byte(0xE7); UShort(8000); Bytes(Collation); break;
                    }
                    Bytes(BVarChar(column.Name));
                }
            }

            public void Row(List<Column> columns, object[] values)
            {
                Byte(0xD1);
                for (int i = 0; i < columns.Count; i++)
                {
                    var value = values[i];
                    switch (Kind(columns[i]))
                    {
                        case "bigint":
                            if (value == null) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(value))); }
                            break;
                        case "int":
                            if (value == null) Byte(0); else { Byte(4); Bytes(BitConverter.GetBytes(Convert.ToInt32(value))); }
                            break;
                        case "bit":
                            if (value == null) Byte(0); else { Byte(1); Byte(Convert.ToBoolean(value) ? 1 : 0); }
                            break;
                        case "datetime2":
                            if (value == null) { Byte(0); break; }
                            var time = (DateTime)value;
                            Byte(8);
                            Bytes(BitConverter.GetBytes(time.TimeOfDay.Ticks).Take(5).ToArray());
                            Bytes(BitConverter.GetBytes((int)(time.Date - DateTime.MinValue).TotalDays).Take(3).ToArray());
                            break;
                        default:
                            if (value == null) { UShort(0xFFFF); break; }
                            var text = value is bool b ? (b ? "1" : "0") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                            // Text is cut to 4000 characters to fit the nvarchar length announced
                            // in the metadata, where SQL Server sends longer nvarchar(max) values
                            // whole.
                            if (text.Length > 4000) text = text.Substring(0, 4000);
                            UShort(text.Length * 2);
                            Bytes(Encoding.Unicode.GetBytes(text));
                            break;
                    }
                }
            }
        }
    }
}
