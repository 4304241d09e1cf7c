// Stands in for Microsoft SQL Server, for the project's DAO: one client connection speaking TDS 7.4
// as Mono's System.Data.SqlClient does (PRELOGIN without encryption, LOGIN7, SQL batches, RPC
// sp_executesql with typed parameters), each statement run by SQLite and its rows sent back as
// TDS result sets (int, bigint, float, datetime, nvarchar(max), varbinary(max)).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class Session
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const int TicksPerDay = 300 * 86400;

        private readonly TcpClient _client;
        private readonly string _cs, _user, _password;
        private NetworkStream _net;
        private int _packetSize = 4096;
        private readonly MemoryStream _out = new MemoryStream();
        private readonly BinaryWriter W;

        public Session(TcpClient client, string cs, string user, string password)
        {
            _client = client; _cs = cs; _user = user; _password = password;
            W = new BinaryWriter(_out);
        }

        public void Run()
        {
            try
            {
                using (_client)
                using (var db = new SqliteConnection(_cs))
                {
                    db.Open();
                    _net = _client.GetStream();
                    byte[] msg;
                    while ((msg = Receive(out byte type)) != null)
                    {
                        _out.SetLength(0);
                        var r = new BinaryReader(new MemoryStream(msg));
                        int size = _packetSize;
                        switch (type)
                        {
                            case 0x12: // PRELOGIN: version 11.0, encryption not supported, no instance, no MARS
                                W.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                                    11, 0, 0x08, 0x34, 0, 0, 2, 0, 0 });
                                break;
                            case 0x10: size = Login(msg); break;
                            case 0x01: SkipHeaders(r); Execute(db, Encoding.Unicode.GetString(r.ReadBytes(msg.Length)), null, false); break;
                            case 0x03: Rpc(db, r); break;
                            case 0x06: Done(0xFD, 0x20, 0, 0); break; // attention: nothing is running
                            default: Error(50000, 16, "message type " + type + " is not supported"); Done(0xFD, 2, 0, 0); break;
                        }
                        Send();
                        _packetSize = size;
                    }
                }
            }
            catch (IOException) { }
        }

        /// <summary>One client message, put together from its packets; null when the client has gone.</summary>
        private byte[] Receive(out byte type)
        {
            var msg = new MemoryStream();
            var h = new byte[8];
            type = 0;
            while (true)
            {
                if (_net.ReadAtLeast(h, 8, false) < 8) return null;
                type = h[0];
                var body = new byte[((h[2] << 8) | h[3]) - 8];
                if (_net.ReadAtLeast(body, body.Length, false) < body.Length) return null;
                msg.Write(body);
                if ((h[1] & 1) != 0) return msg.ToArray();
            }
        }

        /// <summary>Sends the built reply as tabular-result packets of the negotiated size.</summary>
        private void Send()
        {
            byte[] data = _out.ToArray();
            int off = 0;
            byte id = 0;
            do
            {
                int n = Math.Min(_packetSize - 8, data.Length - off);
                _net.Write(new byte[] { 4, (byte)(off + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, ++id, 0 });
                _net.Write(data, off, n);
                off += n;
            } while (off < data.Length);
        }

        /// <summary>LOGIN7: checks the login when one is configured, then acknowledges; returns the packet size asked for.</summary>
        private int Login(byte[] m)
        {
            string Field(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
            // The password travels with each byte's nibbles swapped and XORed with 0xA5.
            var pw = new byte[BitConverter.ToUInt16(m, 46) * 2];
            for (int i = 0; i < pw.Length; i++)
            {
                int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
                pw[i] = (byte)((b >> 4) | (b << 4));
            }
            string user = Field(40);
            // A null configured user lets any login in whatever its name and password, whereas SQL
            // Server always checks the credentials.
            if (_user != null && (user != _user || Encoding.Unicode.GetString(pw) != _password))
            {
                Error(18456, 14, "Login failed for user '" + user + "'.");
                Done(0xFD, 2, 0, 0);
                return _packetSize;
            }
            int size = BitConverter.ToInt32(m, 8);
            if (size == 0) size = _packetSize;
            long p = Begin(0xE3); W.Write((byte)1); BVarChar(Field(68)); BVarChar("master"); End(p);
            p = Begin(0xE3); W.Write((byte)7); W.Write((byte)5); W.Write(Collation); W.Write((byte)0); End(p);
            p = Begin(0xE3); W.Write((byte)4); BVarChar(size.ToString()); BVarChar(_packetSize.ToString()); End(p);
            // Reports TDS 7.4 under this stub's own program name and version 11.0, where SQL
            // Server sends its own product name and build.
            p = Begin(0xAD); W.Write((byte)1); W.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar("SqlServer stand-in");
            W.Write(new byte[] { 11, 0, 0x08, 0x34 }); End(p);
            Done(0xFD, 0, 0, 0);
            return size;
        }

        private static void SkipHeaders(BinaryReader r)
        {
            r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS: its total length counts itself
        }

        /// <summary>RPC: only sp_executesql, whose first parameter is the statement and second the declarations.</summary>
        private void Rpc(SqliteConnection db, BinaryReader r)
        {
            var ps = new List<KeyValuePair<string, object>>();
            string proc;
            try
            {
                SkipHeaders(r);
                ushort len = r.ReadUInt16();
                // Only procedure id 10, sp_executesql, is recognised; any other id becomes an
                // empty name and fails with error 2812. SQL Server also runs its other numbered
                // system procedures and any stored procedure by name.
                proc = len == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Chars(r, len);
                r.ReadUInt16(); // option flags
                while (r.BaseStream.Position < r.BaseStream.Length)
                    ps.Add(new KeyValuePair<string, object>(Chars(r, r.ReadByte()), ReadValue(r)));
            }
            catch (NotSupportedException e)
            {
                Error(50000, 16, e.Message);
                Done(0xFE, 2, 0, 0);
                return;
            }
            if (proc != "sp_executesql" || ps.Count < 1)
            {
                Error(2812, 16, "Could not find stored procedure '" + proc + "'.");
                Done(0xFE, 2, 0, 0);
                return;
            }
            Execute(db, (string)ps[0].Value, ps.GetRange(Math.Min(2, ps.Count), ps.Count - Math.Min(2, ps.Count)), true);
        }

        private static string Chars(BinaryReader r, int n)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(n * 2));
        }

        /// <summary>One RPC parameter: status flags, TYPE_INFO and value, for the types SqlClient binds here.</summary>
        private static object ReadValue(BinaryReader r)
        {
            r.ReadByte(); // status flags
            byte t = r.ReadByte();
            switch (t)
            {
                case 0x26: // INTN
                case 0x6F: // DATETIMN
                    r.ReadByte();
                    int n = r.ReadByte();
                    if (n == 0) return DBNull.Value;
                    if (t == 0x6F) return Epoch.AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3);
                    return n == 8 ? r.ReadInt64() : n == 4 ? r.ReadInt32() : n == 2 ? r.ReadInt16() : (object)r.ReadByte();
                case 0xE7: // NVARCHAR
                case 0xA5: // BIGVARBINARY
                    ushort max = r.ReadUInt16();
                    if (t == 0xE7) r.ReadBytes(5); // collation
                    byte[] b;
                    if (max == 0xFFFF)
                    {   // PLP: total length, then chunks up to a zero-length one
                        if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                        var ms = new MemoryStream();
                        for (int c; (c = r.ReadInt32()) > 0;) ms.Write(r.ReadBytes(c));
                        b = ms.ToArray();
                    }
                    else
                    {
                        int len = r.ReadUInt16();
                        if (len == 0xFFFF) return DBNull.Value;
                        b = r.ReadBytes(len);
                    }
                    return t == 0xE7 ? Encoding.Unicode.GetString(b) : b;
                default:
                    throw new NotSupportedException("parameter type 0x" + t.ToString("X2") + " is not supported");
            }
        }

        /// <summary>
        /// Runs one batch or sp_executesql statement on SQLite: a result set for each SELECT, then a
        /// DONE carrying the rows that INSERT/UPDATE/DELETE changed; a failure becomes an ERROR token.
        /// </summary>
        private void Execute(SqliteConnection db, string sql, List<KeyValuePair<string, object>> ps, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            ushort more = rpc ? (ushort)1 : (ushort)0;
            long mark = _out.Position;
            bool failed = false;
            try
            {
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = Program.ToSqlite(sql);
                    if (ps != null) foreach (var p in ps) cmd.Parameters.AddWithValue(p.Key, p.Value);
                    using (SqliteDataReader rd = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (rd.FieldCount == 0) continue;
                            char[] types = ColMetaData(rd);
                            long rows = 0;
                            for (; rd.Read(); rows++) Row(rd, types);
                            Done(done, 0x11, 0xC1, rows);
                        } while (rd.NextResult());
                        int ra = rd.RecordsAffected;
                        Done(done, (ushort)((ra >= 0 ? 0x10 : 0) | more), 0, Math.Max(ra, 0));
                    }
                }
            }
            catch (Exception e)
            {
                _out.SetLength(mark);
                // Every SQLite failure is reported as error 50000 with severity 16 and SQLite's
                // message, not as the number SQL Server would raise for the same fault, so client
                // code that tests error numbers sees other values.
                Error(50000, 16, e.Message);
                Done(done, (ushort)(2 | more), 0, 0);
                failed = true;
            }
            if (rpc)
            {
                W.Write((byte)0x79); W.Write(failed ? 1 : 0); // RETURNSTATUS
                Done(0xFE, (ushort)(failed ? 2 : 0), 0xE0, 0);
            }
        }

        /// <summary>COLMETADATA from the declared column types; returns one letter a column for Row.</summary>
        private char[] ColMetaData(SqliteDataReader rd)
        {
            var types = new char[rd.FieldCount];
            W.Write((byte)0x81); W.Write((ushort)rd.FieldCount);
            for (int i = 0; i < types.Length; i++)
            {
                string d = rd.GetDataTypeName(i).ToLowerInvariant();
                // SQL Server describes each column by its real type and length; here every column
                // is sent as nullable and as one of six types picked from SQLite's declared type
                // name. For example, 'INTEGER' gives bigint, 'SMALLINT' gives int, 'DATETIME'
                // gives datetime and 'VARCHAR(50)' gives nvarchar(max).
                char t = d.Contains("bigint") || d == "integer" ? 'l' : d.Contains("int") ? 'i' : d.Contains("date") ? 'd'
                    : d.Contains("real") || d.Contains("floa") || d.Contains("doub") ? 'f'
                    : d.Contains("bin") || d.Contains("blob") || d.Contains("image") ? 'b' : 's';
                types[i] = t;
                W.Write(0); W.Write((ushort)1); // user type; nullable
                switch (t)
                {
                    case 'l': W.Write((byte)0x26); W.Write((byte)8); break;
                    case 'i': W.Write((byte)0x26); W.Write((byte)4); break;
                    case 'd': W.Write((byte)0x6F); W.Write((byte)8); break;
                    case 'f': W.Write((byte)0x6D); W.Write((byte)8); break;
                    case 'b': W.Write((byte)0xA5); W.Write((ushort)0xFFFF); break;
                    default: W.Write((byte)0xE7); W.Write((ushort)0xFFFF); W.Write(Collation); break;
                }
                BVarChar(rd.GetName(i));
            }
            return types;
        }

        private void Row(SqliteDataReader rd, char[] types)
        {
            W.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
            {
                bool isNull = rd.IsDBNull(i);
                switch (types[i])
                {
                    case 'l': W.Write((byte)(isNull ? 0 : 8)); if (!isNull) W.Write(rd.GetInt64(i)); break;
                    case 'i': W.Write((byte)(isNull ? 0 : 4)); if (!isNull) W.Write(rd.GetInt32(i)); break;
                    case 'f': W.Write((byte)(isNull ? 0 : 8)); if (!isNull) W.Write(rd.GetDouble(i)); break;
                    case 'd':
                        W.Write((byte)(isNull ? 0 : 8));
                        if (isNull) break;
                        // days since 1900, then 300ths of a second since midnight
                        long t = (long)Math.Round((rd.GetDateTime(i) - Epoch).TotalMilliseconds * 0.3);
                        W.Write((int)(t / TicksPerDay)); W.Write((int)(t % TicksPerDay));
                        break;
                    case 'b': Plp(isNull ? null : rd.GetFieldValue<byte[]>(i)); break;
                    default: Plp(isNull ? null : Encoding.Unicode.GetBytes(rd.GetString(i))); break;
                }
            }
        }

        /// <summary>A varbinary(max)/nvarchar(max) value: total length, one chunk, terminator.</summary>
        private void Plp(byte[] b)
        {
            if (b == null) { W.Write(ulong.MaxValue); return; }
            W.Write((ulong)b.Length);
            if (b.Length > 0) { W.Write(b.Length); W.Write(b); }
            W.Write(0);
        }

        private void Error(int number, byte severity, string text)
        {
            long p = Begin(0xAA);
            W.Write(number); W.Write((byte)1); W.Write(severity);
            W.Write((ushort)text.Length); W.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(""); BVarChar(""); W.Write(1); // server, procedure, line
            End(p);
        }

        private void Done(byte token, ushort status, ushort curCmd, long count)
        {
            W.Write(token); W.Write(status); W.Write(curCmd); W.Write(count);
        }

        private void BVarChar(string s)
        {
            W.Write((byte)s.Length); W.Write(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>Writes a token with a two-byte length, to be filled in by End.</summary>
        private long Begin(byte token)
        {
            W.Write(token); W.Write((ushort)0);
            return _out.Position;
        }

        private void End(long start)
        {
            long end = _out.Position;
            _out.Position = start - 2; W.Write((ushort)(end - start));
            _out.Position = end;
        }
    }
}
