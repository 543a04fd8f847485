// Stand-in for Microsoft SQL Server (see Program.cs): the TDS 7.4 server side. Pre-login (no
// encryption offered), LOGIN7 with SQL logins (integrated security is refused), SQL batch, RPC
// sp_executesql with parameters, attention, and the transaction manager requests (acknowledged only).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    internal class TdsServer
    {
        private readonly Engine _engine;
        private TcpListener _listener;

        public TdsServer(Engine engine) { _engine = engine; }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start(int port)
        {
            // The listener binds only to the loopback address, so only clients on this machine can
            // connect, unlike SQL Server, which can listen on all of the machine's addresses.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = _listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new TdsConnection(_engine, c).Start();
                }
            }) { IsBackground = true, Name = "tds-accept" }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            List<Session> all;
            lock (_engine.Lock) all = _engine.Sessions.ToList();
            foreach (var s in all) s.Close?.Invoke();
        }
    }

    /// <summary>Reads TDS values from a message payload (little-endian unless named otherwise).</summary>
    internal class TdsReader
    {
        public readonly byte[] D;
        public int P;
        public TdsReader(byte[] d, int p = 0) { D = d; P = p; }
        public bool More => P < D.Length;
        public byte Byte() => D[P++];
        public ushort UShort() { P += 2; return BitConverter.ToUInt16(D, P - 2); }
        public int Int() { P += 4; return BitConverter.ToInt32(D, P - 4); }
        public long Long() { P += 8; return BitConverter.ToInt64(D, P - 8); }
        public byte[] Bytes(int n) { var b = new byte[n]; Buffer.BlockCopy(D, P, b, 0, n); P += n; return b; }
        public string Ucs2(int chars) { var s = Encoding.Unicode.GetString(D, P, chars * 2); P += chars * 2; return s; }
    }

    internal class TdsConnection : IResponse
    {
        private const byte PktBatch = 1, PktRpc = 3, PktReply = 4, PktAttention = 6, PktTm = 14, PktLogin = 16, PktPrelogin = 18;
        private const ushort DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttn = 0x20;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS

        private readonly Engine _engine;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly Session _session;
        private readonly BlockingCollection<KeyValuePair<byte, byte[]>> _queue = new BlockingCollection<KeyValuePair<byte, byte[]>>();
        private readonly MemoryStream _out = new MemoryStream();
        private int _packetSize = 4096;
        private bool _rpc;
        private bool _loggedIn;
        private long _transaction;

        public TdsConnection(Engine engine, TcpClient client)
        {
            _engine = engine;
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            _session = engine.NewSession();
            _session.Close = CloseSocket;
        }

        public void Start()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "tds-read-" + _session.Spid }.Start();
            new Thread(WorkLoop) { IsBackground = true, Name = "tds-work-" + _session.Spid }.Start();
        }

        private void CloseSocket()
        {
            try { _client.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            try { _client.Close(); } catch (Exception) { }
        }

        private void ReadFully(byte[] b, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = _stream.Read(b, got, n - got);
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
        }

        /// <summary>Reads messages; an attention cancels the running request at once, the rest queue for the worker.</summary>
        private void ReadLoop()
        {
            try
            {
                var header = new byte[8];
                while (true)
                {
                    var payload = new MemoryStream();
                    byte type, status;
                    do
                    {
                        ReadFully(header, 8);
                        type = header[0];
                        status = header[1];
                        int len = (header[2] << 8) | header[3];
                        var body = new byte[len - 8];
                        ReadFully(body, body.Length);
                        payload.Write(body, 0, body.Length);
                    } while ((status & 1) == 0);
                    if (type == PktAttention)
                    {
                        var req = _session.Current;
                        if (req != null) req.Cancelled = true;
                    }
                    // bit 0x08 of the status: reset the connection (a pooled connection taken again)
                    if ((status & 0x08) != 0) _queue.Add(new KeyValuePair<byte, byte[]>(0, null));
                    _queue.Add(new KeyValuePair<byte, byte[]>(type, payload.ToArray()));
                }
            }
            catch (Exception) { }
            finally
            {
                // a connection that drops ends its running request, as the server does
                var req = _session.Current;
                if (req != null) req.Cancelled = true;
                _engine.EndSession(_session);
                _queue.CompleteAdding();
            }
        }

        private void WorkLoop()
        {
            try
            {
                foreach (var msg in _queue.GetConsumingEnumerable())
                {
                    if (_session.Killed) break;
                    switch (msg.Key)
                    {
                        case 0:
                            // A reset in this stub restores only the login database and NOCOUNT,
                            // unlike SQL Server, whose connection reset also drops temporary
                            // tables, rolls back open transactions and restores the other SET
                            // options.
                            _session.Database = _session.LoginDatabase;
                            _session.NoCount = false;
                            break;
                        case PktPrelogin: Prelogin(); break;
                        case PktLogin: if (!Login(msg.Value)) return; break;
                        case PktAttention: Done(0, DoneAttn, 0, 0xFD); End(); break;
                        case PktBatch:
                        case PktRpc:
                        case PktTm:
                            if (!_loggedIn) return;
                            Request(msg.Key, msg.Value);
                            if (_session.Killed) return;
                            break;
                        default: return;
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is ObjectDisposedException || e is SocketException)) Console.Error.WriteLine("spid " + _session.Spid + ": " + e);
            }
            finally
            {
                _engine.EndSession(_session);
                CloseSocket();
            }
        }

        // ---------------- writing ----------------

        private void Send(bool last)
        {
            var data = _out.ToArray();
            _out.SetLength(0);
            int pos = 0;
            do
            {
                int n = Math.Min(_packetSize - 8, data.Length - pos);
                bool eom = last && pos + n == data.Length;
                var pkt = new byte[n + 8];
                pkt[0] = PktReply;
                pkt[1] = (byte)(eom ? 1 : 0);
                pkt[2] = (byte)((n + 8) >> 8);
                pkt[3] = (byte)(n + 8);
                pkt[4] = (byte)(_session.Spid >> 8);
                pkt[5] = (byte)_session.Spid;
                pkt[6] = 1;
                Buffer.BlockCopy(data, pos, pkt, 8, n);
                _stream.Write(pkt, 0, pkt.Length);
                pos += n;
            } while (pos < data.Length);
        }

        private void End() => Send(true);

        public void Flush()
        {
            if (_out.Length > 0) Send(false);
        }

        private void B(byte b) => _out.WriteByte(b);
        private void Raw(byte[] b) => _out.Write(b, 0, b.Length);
        private void U16(int v) => Raw(BitConverter.GetBytes((ushort)v));
        private void I32(int v) => Raw(BitConverter.GetBytes(v));
        private void I64(long v) => Raw(BitConverter.GetBytes(v));

        private void BVarChar(string s)
        {
            s = s ?? "";
            B((byte)s.Length);
            Raw(Encoding.Unicode.GetBytes(s));
        }

        private void UsVarChar(string s)
        {
            U16(s.Length);
            Raw(Encoding.Unicode.GetBytes(s));
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            B(0xE3);
            U16(1 + newValue.Length + oldValue.Length);
            B(type);
            Raw(newValue);
            Raw(oldValue);
        }

        private static byte[] BStr(string s)
        {
            var b = Encoding.Unicode.GetBytes(s);
            var r = new byte[b.Length + 1];
            r[0] = (byte)s.Length;
            Buffer.BlockCopy(b, 0, r, 1, b.Length);
            return r;
        }

        private void Message(byte token, int number, byte state, byte cls, string text)
        {
            var save = _out.ToArray();
            _out.SetLength(0);
            I32(number);
            B(state);
            B(cls);
            UsVarChar(text);
            BVarChar(Environment.MachineName);
            BVarChar("");
            I32(1);
            var tok = _out.ToArray();
            _out.SetLength(0);
            Raw(save);
            B(token);
            U16(tok.Length);
            Raw(tok);
        }

        public void Info(int number, string message) => Message(0xAB, number, 1, 0, message);

        public void DatabaseChanged(string from, string to)
        {
            EnvChange(1, BStr(to), BStr(from));
            Info(5701, "Changed database context to '" + to + "'.");
        }

        private void Error(SqlError e)
        {
            for (var x = e; x != null; x = x.Then) Message(0xAA, x.Number, x.State, x.Class, x.Message);
        }

        private void Done(ushort curCmd, ushort status, long count, byte token)
        {
            B(token);
            U16(status);
            U16(curCmd);
            I64(count);
        }

        public void Done(ushort curCmd, int? count, bool more)
        {
            ushort status = (ushort)((more || _rpc ? DoneMore : 0) | (count.HasValue ? DoneCount : 0));
            Done(curCmd, status, count ?? 0, _rpc ? (byte)0xFF : (byte)0xFD);
        }

        public void Rows(ResultSet rs)
        {
            int n = rs.Names.Count;
            var wide = new bool[n];
            var scale = new byte[n];
            for (int i = 0; i < n; i++)
            {
                var t = rs.Types[i];
                if (t == typeof(string)) wide[i] = rs.Rows.Any(r => r[i] is string s && s.Length > 4000);
                if (t == typeof(byte[])) wide[i] = rs.Rows.Any(r => r[i] is byte[] b && b.Length > 8000);
                if (t == typeof(decimal)) scale[i] = (byte)Math.Min(20, rs.Rows.Select(r => r[i] is decimal d ? (decimal.GetBits(d)[3] >> 16) & 0xFF : 0).DefaultIfEmpty(0).Max());
            }
            B(0x81);
            U16(n);
            for (int i = 0; i < n; i++)
            {
                I32(0);
                U16(0x0001);
                var t = rs.Types[i];
                if (t == typeof(short) || t == typeof(int) || t == typeof(long) || t == typeof(byte)) { B(0x26); B((byte)FixedLen(t)); }
                else if (t == typeof(bool)) { B(0x68); B(1); }
                else if (t == typeof(float) || t == typeof(double)) { B(0x6D); B((byte)FixedLen(t)); }
                else if (t == typeof(decimal)) { B(0x6A); B(17); B(38); B(scale[i]); }
                else if (t == typeof(DateTime)) { B(0x6F); B(8); }
                else if (t == typeof(Guid)) { B(0x24); B(16); }
                else if (t == typeof(byte[])) { B(0xA5); U16(wide[i] ? 0xFFFF : 8000); }
                else { B(0xE7); U16(wide[i] ? 0xFFFF : 8000); Raw(Collation); }
                BVarChar(rs.Names[i]);
            }
            foreach (var row in rs.Rows)
            {
                B(0xD1);
                for (int i = 0; i < n; i++) Value(rs.Types[i], row[i], wide[i], scale[i]);
            }
        }

        private static int FixedLen(Type t) => t == typeof(byte) ? 1 : t == typeof(short) ? 2 : t == typeof(int) || t == typeof(float) ? 4 : 8;

        private void Value(Type t, object v, bool wide, byte scale)
        {
            if (t == typeof(string) || t == typeof(byte[]))
            {
                byte[] data = v == null ? null : v is string s ? Encoding.Unicode.GetBytes(s) : (byte[])v;
                if (wide)
                {
                    if (data == null) { I64(-1); return; }
                    I64(data.Length);
                    if (data.Length > 0) { I32(data.Length); Raw(data); }
                    I32(0);
                    return;
                }
                if (data == null) { U16(0xFFFF); return; }
                U16(data.Length);
                Raw(data);
                return;
            }
            if (v == null) { B(0); return; }
            switch (v)
            {
                case byte x: B(1); B(x); return;
                case short x: B(2); Raw(BitConverter.GetBytes(x)); return;
                case int x: B(4); I32(x); return;
                case long x: B(8); I64(x); return;
                case bool x: B(1); B((byte)(x ? 1 : 0)); return;
                case float x: B(4); Raw(BitConverter.GetBytes(x)); return;
                case double x: B(8); Raw(BitConverter.GetBytes(x)); return;
                case Guid x: B(16); Raw(x.ToByteArray()); return;
                case DateTime x:
                    {
                        B(8);
                        I32((int)(x.Date - new DateTime(1900, 1, 1)).TotalDays);
                        I32((int)Math.Round(x.TimeOfDay.TotalMilliseconds * 0.3));
                        return;
                    }
                case decimal x:
                    {
                        B(17);
                        B((byte)(x < 0 ? 0 : 1));
                        decimal m = Math.Round(Math.Abs(x) * Pow10(scale), 0);
                        var bits = decimal.GetBits(m);
                        I32(bits[0]);
                        I32(bits[1]);
                        I32(bits[2]);
                        I32(0);
                        return;
                    }
            }
            throw new InvalidOperationException("no TDS type for " + v.GetType());
        }

        private static decimal Pow10(int n)
        {
            decimal r = 1;
            for (int i = 0; i < n; i++) r *= 10;
            return r;
        }

        // ---------------- pre-login and login ----------------

        private void Prelogin()
        {
            // options: VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS
            var opts = new[] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = opts.Length * 5 + 1;
            for (int i = 0; i < opts.Length; i++)
            {
                B((byte)i);
                B((byte)(offset >> 8));
                B((byte)offset);
                B((byte)(opts[i].Length >> 8));
                B((byte)opts[i].Length);
                offset += opts[i].Length;
            }
            B(0xFF);
            foreach (var o in opts) Raw(o);
            End();
        }

        private bool Login(byte[] p)
        {
            var r = new TdsReader(p);
            _packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(p, 8)));
            byte flags2 = p[25];
            Func<int, string> field = at => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
            _session.Host = field(36);
            string user = field(40);
            int pwOff = BitConverter.ToUInt16(p, 44), pwLen = BitConverter.ToUInt16(p, 46) * 2;
            var pw = new byte[pwLen];
            for (int i = 0; i < pwLen; i++)
            {
                int b = p[pwOff + i] ^ 0xA5;
                pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            _session.App = field(48);
            string database = field(68);

            SqlError err;
            if ((flags2 & 0x80) != 0)
                err = new SqlError(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14, 1);
            else
            {
                try { err = _engine.Login(_session, user, Encoding.Unicode.GetString(pw), database); }
                catch (SqlError e) { err = e; }
            }
            if (err != null)
            {
                Error(err);
                Done(0, DoneError, 0, 0xFD);
                End();
                return false;
            }
            EnvChange(1, BStr(_session.Database), BStr("master"));
            Info(5701, "Changed database context to '" + _session.Database + "'.");
            EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
            EnvChange(2, BStr("us_english"), BStr(""));
            // LOGINACK: interface SQL, TDS 7.4, program name and version
            var name = BStr("Microsoft SQL Server");
            B(0xAD);
            U16(1 + 4 + name.Length + 4);
            B(1);
            Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            Raw(name);
            Raw(new byte[] { 15, 0, 0x07, 0xD0 });
            EnvChange(4, BStr(_packetSize.ToString()), BStr("4096"));
            Done(0, 0, 0, 0xFD);
            End();
            _loggedIn = true;
            return true;
        }

        // ---------------- requests ----------------

        private void Request(byte type, byte[] p)
        {
            var r = new TdsReader(p);
            int headers = BitConverter.ToInt32(p, 0);
            if (headers >= 4 && headers <= p.Length) r.P = headers;
            _rpc = type == PktRpc;
            try
            {
                if (type == PktTm)
                {
                    Transaction(r);
                    End();
                    return;
                }
                string text;
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (type == PktBatch) text = Encoding.Unicode.GetString(p, r.P, p.Length - r.P);
                else text = Rpc(r, parameters);
                _engine.Execute(_session, text, parameters, this, null);
                if (_rpc)
                {
                    B(0x79);
                    I32(0);
                    Done(0, 0, 0, 0xFE);
                }
                End();
            }
            catch (RequestCancelled)
            {
                _out.SetLength(0);
                // a KILL ends the connection; an attention is answered when its message comes up
            }
            catch (SqlError e)
            {
                Error(e);
                Done(0, DoneError, 0, _rpc ? (byte)0xFE : (byte)0xFD);
                End();
            }
        }

        private void Transaction(TdsReader r)
        {
            int kind = r.UShort();
            if (kind == 5)
            {
                _transaction = DateTime.Now.Ticks;
                EnvChange(8, new byte[] { 8 }.Concat(BitConverter.GetBytes(_transaction)).ToArray(), new byte[] { 0 });
            }
            else if (kind == 7 || kind == 8)
            {
                EnvChange((byte)(kind == 7 ? 9 : 10), new byte[] { 0 }, new byte[] { 8 }.Concat(BitConverter.GetBytes(_transaction)).ToArray());
                _transaction = 0;
            }
            Done(0, 0, 0, 0xFD);
        }

        /// <summary>Reads an RPC of sp_executesql: its statement, and its parameters into the dictionary.</summary>
        private string Rpc(TdsReader r, Dictionary<string, object> parameters)
        {
            int nameLen = r.UShort();
            string proc = nameLen == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Ucs2(nameLen);
            r.UShort();
            // Only sp_executesql can be called, by name or by procedure id 10; any other procedure
            // gives error 2812 here, unlike SQL Server, which runs any stored procedure it has.
            if (!string.Equals(proc, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
            string text = null;
            int index = 0;
            while (r.More && r.D[r.P] != 0x80 && r.D[r.P] != 0xFF)
            {
                string name = r.Ucs2(r.Byte());
                // Each parameter's status flags are read and ignored, so output parameters get no
                // RETURNVALUE token back, unlike SQL Server, which returns their values after the
                // call; the second parameter, the declaration list, is also skipped, so declared
                // types are never checked against the values.
                r.Byte();
                object v = Param(r);
                if (index == 0) text = v as string;
                else if (index > 1) parameters[name] = v;
                index++;
            }
            if (text == null) throw new SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
            return text;
        }

        private static object Param(TdsReader r)
        {
            byte type = r.Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                    {
                        r.Byte();
                        int len = r.Byte();
                        if (len == 0) return null;
                        var d = r.Bytes(len);
                        switch (type)
                        {
                            case 0x26: return len == 1 ? d[0] : len == 2 ? BitConverter.ToInt16(d, 0) : len == 4 ? BitConverter.ToInt32(d, 0) : (object)BitConverter.ToInt64(d, 0);
                            case 0x68: return d[0] != 0;
                            case 0x6D: return len == 4 ? BitConverter.ToSingle(d, 0) : (object)BitConverter.ToDouble(d, 0);
                            case 0x24: return new Guid(d);
                            case 0x6E:
                                return len == 4 ? BitConverter.ToInt32(d, 0) / 10000m
                                    : (((long)BitConverter.ToInt32(d, 0) << 32) | BitConverter.ToUInt32(d, 4)) / 10000m;
                            default:
                                return len == 4
                                    ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, 0)).AddMinutes(BitConverter.ToUInt16(d, 2))
                                    : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) / 0.3));
                        }
                    }
                case 0x6A: case 0x6C:
                    {
                        r.Byte();
                        r.Byte();
                        int scale = r.Byte();
                        int len = r.Byte();
                        if (len == 0) return null;
                        bool positive = r.Byte() == 1;
                        var mag = r.Bytes(len - 1).Concat(new byte[16]).ToArray();
                        var m = new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), !positive, (byte)scale);
                        return m;
                    }
                case 0x28: case 0x29: case 0x2A: case 0x2B:
                    {
                        int scale = type == 0x28 ? 0 : r.Byte();
                        int len = r.Byte();
                        if (len == 0) return null;
                        var d = r.Bytes(len);
                        int tlen = type == 0x28 ? 0 : scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        long ticks = 0;
                        for (int i = tlen - 1; i >= 0; i--) ticks = (ticks << 8) | d[i];
                        for (int i = scale; i < 7; i++) ticks *= 10;
                        int days = d[tlen] | (d[tlen + 1] << 8) | (d[tlen + 2] << 16);
                        var dt = type == 0x29 ? new DateTime(ticks) : new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);
                        if (type == 0x2B) dt = dt.AddMinutes(BitConverter.ToInt16(d, tlen + 3));
                        return dt;
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int max = r.UShort();
                        bool chars = type != 0xA5 && type != 0xAD;
                        if (chars) r.Bytes(5);
                        byte[] data;
                        if (max == 0xFFFF)
                        {
                            long total = r.Long();
                            if (total == -1) return null;
                            var ms = new MemoryStream();
                            for (int n = r.Int(); n != 0; n = r.Int()) ms.Write(r.Bytes(n), 0, n);
                            data = ms.ToArray();
                        }
                        else
                        {
                            int len = r.UShort();
                            if (len == 0xFFFF) return null;
                            data = r.Bytes(len);
                        }
                        if (!chars) return data;
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(1252).GetString(data);
                    }
                case 0x63: case 0x23: case 0x22:
                    {
                        r.Int();
                        if (type != 0x22) r.Bytes(5);
                        int len = r.Int();
                        if (len == -1) return null;
                        var data = r.Bytes(len);
                        return type == 0x63 ? Encoding.Unicode.GetString(data) : type == 0x23 ? Encoding.GetEncoding(1252).GetString(data) : (object)data;
                    }
            }
            // Parameter types not listed above, such as xml or table-valued parameters, give error
            // 8016 in this stub, unlike SQL Server, which accepts them.
            throw new SqlError(8016, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x" + type.ToString("X2") + " is not supported here.");
        }
    }
}
