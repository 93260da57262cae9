// Stand-in for SQL Server: a TDS listener on 127.0.0.1 that runs the statements it is sent on SQLite
// (Microsoft.Data.Sqlite), after rewriting the T-SQL forms the project sends that SQLite lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Dornerel.Stubs.Servers
{
    /// <summary>
    /// Reassembles each client's TDS requests on a thread per connection, runs batches and RPC
    /// calls on one in-memory SQLite database under a single lock, and returns TDS tokens split
    /// into packets. Unlike SQL Server, it reports only error 2627, for SQLite extended codes 2067
    /// and 1555, and error 50000 for any other failure.
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpListener listener;
        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        readonly object dbLock = new object();

        public TdsServer(int port, params string[] scripts)
        {
            db.Open();
            foreach (var script in scripts)
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = Rewrite(File.ReadAllText(script));
                    cmd.ExecuteNonQuery();
                }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The T-SQL forms the project sends, in SQLite's words.
        /// </summary>
        public static string Rewrite(string sql)
        {
            const RegexOptions I = RegexOptions.IgnoreCase;
            const string parens = @"\(((?:[^()]|\([^()]*\))*)\)";
            sql = Regex.Replace(sql, @"\[API\]\.\[dbo\]\.|\[dbo\]\.|\bdbo\.", "", I);
            sql = Regex.Replace(sql, @"\bIF\s+@@ROWCOUNT\s*=\s*0\s+(?:BEGIN\s+)?INSERT\s+(?:INTO\s+)?(\S+?)\s*" + parens + @"\s*VALUES\s*" + parens + @"(?:\s*END\b)?",
                "; INSERT INTO $1 ($2) SELECT $3 WHERE changes() = 0;", I);
            sql = Regex.Replace(sql, @"\bBEGIN\s+TRAN\b", "BEGIN;", I);
            sql = Regex.Replace(sql, @"\bCOMMIT\s+TRAN\b", "; COMMIT;", I);
            sql = Regex.Replace(sql, @"\bGETDATE\(\)", "datetime('now','localtime')", I);
            sql = Regex.Replace(sql, @"\bCONVERT\(\s*varchar\(10\)\s*,\s*((?:[^(),]|\([^()]*\))+?)\s*,\s*102\s*\)", "strftime('%Y.%m.%d', $1)", I);
            if (Regex.IsMatch(sql, @"\bSELECT\s+top\s+1\b", I))
                sql = Regex.Replace(sql, @"\bSELECT\s+top\s+1\b", "SELECT", I).TrimEnd().TrimEnd(';') + " LIMIT 1";
            return sql;
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                int packetSize = 4096;
                try
                {
                    while (ReadMessage(stream, out byte type, out byte[] payload))
                    {
                        switch (type)
                        {
                            case 0x12: Send(stream, PreLoginReply(), packetSize); break;
                            // Any login is answered with success without reading its user,
                            // password or database, unlike SQL Server, which checks them before
                            // answering.
                            case 0x10: Send(stream, LoginReply(), packetSize); packetSize = 8000; break;
                            case 0x01: Send(stream, Batch(payload), packetSize); break;
                            case 0x03: Send(stream, Rpc(payload), packetSize); break;
                            case 0x06: Send(stream, DoneToken(Done, 0x20, 0), packetSize); break;
                            default: return;
                        }
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
            }
        }

        static int Headers(byte[] payload) => BitConverter.ToInt32(payload, 0);

        /// <summary>
        /// One request, which may span packets; the last has status bit 0x01.
        /// </summary>
        static bool ReadMessage(Stream stream, out byte type, out byte[] payload)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            payload = null;
            while (true)
            {
                if (!ReadExactly(stream, header, 8)) return false;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body, body.Length)) return false;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            payload = message.ToArray();
            return true;
        }

        static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) return false;
            return true;
        }

        static void Send(Stream stream, byte[] reply, int packetSize)
        {
            int chunk = packetSize - 8;
            byte id = 1;
            for (int offset = 0; offset < reply.Length || offset == 0; offset += chunk)
            {
                int length = Math.Min(chunk, reply.Length - offset);
                bool last = offset + length >= reply.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = id++;
                Array.Copy(reply, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }

        /// <summary>
        /// VERSION and ENCRYPTION = 0x02 (not supported), which keeps the login out of TLS.
        /// </summary>
        static byte[] PreLoginReply()
        {
            return new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 };
        }

        static byte[] LoginReply()
        {
            var tokens = new Tokens();
            tokens.Byte(0xE3).UShort(8).Byte(7).Byte(5).Bytes(Collation).Byte(0);
            tokens.Byte(0xE3).UShort(19).Byte(4).BVarChar("8000").BVarChar("4096");
            const string name = "Stand-in SQL Server";
            tokens.Byte(0xAD).UShort((ushort)(1 + 4 + 1 + name.Length * 2 + 4)).Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 })
                .BVarChar(name).Bytes(new byte[] { 15, 0, 0, 0 });
            tokens.Bytes(DoneToken(Done, 0, 0));
            return tokens.ToArray();
        }

        /// <summary>
        /// SQL batch: ALL_HEADERS, then the text.
        /// </summary>
        byte[] Batch(byte[] payload)
        {
            int headers = Headers(payload);
            return Execute(Encoding.Unicode.GetString(payload, headers, payload.Length - headers), new List<(string, string)>(), false);
        }

        /// <summary>
        /// sp_executesql: ALL_HEADERS, the procedure, 2 option bytes, then @stmt, @params and the
        /// named parameters, each an NVARCHAR.
        /// </summary>
        byte[] Rpc(byte[] payload)
        {
            int pos = Headers(payload);
            // The procedure name or number is skipped unread, so every RPC runs as sp_executesql
            // would: the first parameter is the statement and the third onward are bound by name,
            // unlike SQL Server, which runs the procedure it is given.
            pos += BitConverter.ToUInt16(payload, pos) == 0xFFFF ? 4 : 2 + BitConverter.ToUInt16(payload, pos) * 2;
            pos += 2;
            var values = new List<(string, string)>();
            while (pos < payload.Length)
            {
                int nameLength = payload[pos++];
                string name = Encoding.Unicode.GetString(payload, pos, nameLength * 2);
                pos += nameLength * 2 + 1;
                // Only NVARCHAR parameters are taken; any other type ends the call with error
                // 50000, which SQL Server would not raise for a valid parameter.
                if (payload[pos++] != 0xE7)
                    return Error($"parameter {name}: only NVARCHAR is supported", 50000, true);
                ushort max = BitConverter.ToUInt16(payload, pos);
                pos += 2 + 5;
                string value = null;
                if (max == 0xFFFF)
                {
                    bool isNull = BitConverter.ToUInt64(payload, pos) == ulong.MaxValue;
                    pos += 8;
                    var text = new MemoryStream();
                    for (uint chunk; !isNull && (chunk = BitConverter.ToUInt32(payload, pos)) != 0; pos += (int)chunk)
                        text.Write(payload, pos += 4, (int)chunk);
                    pos += isNull ? 0 : 4;
                    value = isNull ? null : Encoding.Unicode.GetString(text.ToArray());
                }
                else
                {
                    ushort length = BitConverter.ToUInt16(payload, pos);
                    pos += 2;
                    if (length != 0xFFFF)
                    {
                        value = Encoding.Unicode.GetString(payload, pos, length);
                        pos += length;
                    }
                }
                values.Add((name, value));
            }
            var statement = values.Count > 0 ? values[0].Item2 : "";
            return Execute(statement, values.GetRange(Math.Min(2, values.Count), Math.Max(0, values.Count - 2)), true);
        }

        byte[] Execute(string sql, List<(string Name, string Value)> parameters, bool rpc)
        {
            byte done = rpc ? DoneInProc : Done;
            var tokens = new Tokens();
            lock (dbLock)
            {
                try
                {
                    using (var cmd = db.CreateCommand())
                    {
                        // T-SQL that SQLite lacks and that Rewrite does not turn into SQLite fails
                        // here, where SQL Server would run it.
                        cmd.CommandText = Rewrite(sql);
                        foreach (var (name, value) in parameters)
                            cmd.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
                        using (var reader = cmd.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount == 0) continue;
                                tokens.Byte(0x81).UShort((ushort)reader.FieldCount);
                                // Every column is declared NVARCHAR and every value is sent as
                                // invariant-culture text, whatever its stored type, unlike SQL
                                // Server, which sends each column's own type.
                                for (int i = 0; i < reader.FieldCount; i++)
                                    tokens.Bytes(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7 }).UShort(8000).Bytes(Collation).BVarChar(reader.GetName(i));
                                ulong rows = 0;
                                for (; reader.Read(); rows++)
                                {
                                    tokens.Byte(0xD1);
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        if (reader.IsDBNull(i)) { tokens.UShort(0xFFFF); continue; }
                                        var bytes = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                        tokens.UShort((ushort)bytes.Length).Bytes(bytes);
                                    }
                                }
                                tokens.Bytes(DoneToken(done, DoneMore | DoneCount, rows));
                            } while (reader.NextResult());
                            int affected = reader.RecordsAffected;
                            tokens.Bytes(DoneToken(done, affected >= 0 ? DoneCount : (ushort)0, (ulong)Math.Max(0, affected)));
                        }
                    }
                }
                catch (SqliteException ex)
                {
                    // Any SQLite error rolls back the open transaction, where SQL Server by
                    // default ends only the failing statement for errors such as a duplicate key
                    // and leaves the transaction open.
                    try { using (var rollback = db.CreateCommand()) { rollback.CommandText = "ROLLBACK"; rollback.ExecuteNonQuery(); } }
                    catch (SqliteException) { }
                    bool unique = ex.SqliteExtendedErrorCode == 2067 || ex.SqliteExtendedErrorCode == 1555;
                    return Error(ex.Message, unique ? 2627 : 50000, rpc);
                }
            }
            if (rpc) tokens.Bytes(DoneToken(DoneProc, 0, 0));
            return tokens.ToArray();
        }

        static byte[] Error(string message, int number, bool rpc)
        {
            const string server = "127.0.0.1";
            var tokens = new Tokens();
            tokens.Byte(0xAA).UShort((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4))
                .Int(number).Byte(1).Byte(16).UShort((ushort)message.Length).Bytes(Encoding.Unicode.GetBytes(message))
                .BVarChar(server).BVarChar("").Int(1);
            tokens.Bytes(DoneToken(rpc ? DoneInProc : Done, DoneError, 0));
            if (rpc) tokens.Bytes(DoneToken(DoneProc, DoneError, 0));
            return tokens.ToArray();
        }

        static byte[] DoneToken(byte token, ushort status, ulong count)
        {
            return new Tokens().Byte(token).UShort(status).UShort(0).Bytes(BitConverter.GetBytes(count)).ToArray();
        }

        sealed class Tokens
        {
            readonly MemoryStream stream = new MemoryStream();
            public Tokens Byte(byte b) { stream.WriteByte(b); return this; }
            public Tokens Bytes(byte[] b) { stream.Write(b, 0, b.Length); return this; }
            public Tokens UShort(ushort v) => Bytes(BitConverter.GetBytes(v));
            public Tokens Int(int v) => Bytes(BitConverter.GetBytes(v));
            public Tokens BVarChar(string s) => Byte((byte)s.Length).Bytes(Encoding.Unicode.GetBytes(s));
            public byte[] ToArray() => stream.ToArray();
        }

        public void Dispose()
        {
            listener.Stop();
            db.Dispose();
        }
    }
}
