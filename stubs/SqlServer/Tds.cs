// A stand-in for SQL Server, written for this project (SQL Server itself can't be had here).
// Tds.cs: the pieces of the TDS 7.4 wire format it needs (MS-TDS): packets, LOGIN7 and RPC
// parameter decoding, and the response tokens ENVCHANGE, LOGINACK, COLMETADATA, ROW, DONE, ERROR.
using System.Numerics;
using System.Text;

enum Col { Int, Bit, Float, DateTime, Text, Guid, Binary }

class ColInfo { public string Name = ""; public Col Type; public int Size = 4; }

class SqlError : Exception
{
    public int Number; public byte Class;
    public SqlError(int number, byte cls, string msg) : base(msg) { Number = number; Class = cls; }
}

static class Packets
{
    // Reads one message: packets up to the one flagged end-of-message.
    public static byte[] Read(Stream s, out byte type, out byte status)
    {
        type = 0; status = 0;
        var body = new MemoryStream();
        var head = new byte[8];
        for (bool first = true; ; first = false)
        {
            s.ReadExactly(head);
            if (first) { type = head[0]; status = head[1]; }
            var data = new byte[((head[2] << 8) | head[3]) - 8];
            s.ReadExactly(data);
            body.Write(data);
            if ((head[1] & 1) != 0) return body.ToArray();
        }
    }

    public static void Write(Stream s, byte type, byte[] data, int packetSize, int spid)
    {
        int max = packetSize - 8, off = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - off);
            bool last = off + n >= data.Length;
            var p = new byte[n + 8];
            p[0] = type; p[1] = (byte)(last ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = id++;
            Array.Copy(data, off, p, 8, n);
            s.Write(p);
            off += n;
        } while (off < data.Length);
        s.Flush();
    }

    // PRELOGIN answer: version, encryption not supported, no instance, no MARS.
    public static byte[] PreloginReply()
    {
        byte[][] opts = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] ids = { 0, 1, 2, 4 };
        var m = new MemoryStream();
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++)
        {
            m.WriteByte(ids[i]); m.WriteByte((byte)(off >> 8)); m.WriteByte((byte)off);
            m.WriteByte(0); m.WriteByte((byte)opts[i].Length);
            off += opts[i].Length;
        }
        m.WriteByte(0xFF);
        foreach (var o in opts) m.Write(o);
        return m.ToArray();
    }
}

// Reads little-endian values from a request payload.
class TdsReader
{
    readonly byte[] b; public int Pos;
    public TdsReader(byte[] data, int pos = 0) { b = data; Pos = pos; }
    public bool End => Pos >= b.Length;
    public byte Peek => b[Pos];
    public byte U8() => b[Pos++];
    public ushort U16() { Pos += 2; return BitConverter.ToUInt16(b, Pos - 2); }
    public uint U32() { Pos += 4; return BitConverter.ToUInt32(b, Pos - 4); }
    public ulong U64() { Pos += 8; return BitConverter.ToUInt64(b, Pos - 8); }
    public byte[] Bytes(int n) { Pos += n; return b[(Pos - n)..Pos]; }
    public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public ulong Uint(int n) { ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)U8() << (8 * i); return v; }

    // ALL_HEADERS in front of SQL batch, RPC and transaction requests.
    public void SkipHeaders() { if (b.Length >= 4) Pos = (int)BitConverter.ToUInt32(b, 0); }

    // One parameter value: TYPE_INFO (SqlClient always sends the nullable types) and the data,
    // returned as long, double, string, byte[], DateTime or null: the kinds SQLite stores.
    public object Value()
    {
        byte t = U8();
        switch (t)
        {
            case 0x1F: return null;                                       // NULLTYPE
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:   // INTN BITN FLTN DATETIMN GUID
            {
                U8();
                int len = U8();
                if (len == 0) return null;
                if (t == 0x24) return new Guid(Bytes(16)).ToString().ToUpperInvariant();
                if (t == 0x6F && len == 8) return new DateTime(1900, 1, 1).AddDays((int)U32()).AddMilliseconds(Math.Round(U32() * 10 / 3.0));
                if (t == 0x6F) return new DateTime(1900, 1, 1).AddDays(U16()).AddMinutes(U16());
                if (t == 0x6D) return len == 4 ? BitConverter.UInt32BitsToSingle(U32()) : BitConverter.UInt64BitsToDouble(U64());
                long v = (long)Uint(len);
                return len switch { 1 => v, 2 => (short)v, 4 => (int)v, _ => v };
            }
            case 0x6A: case 0x6C:                                         // DECIMALN, NUMERICN
            {
                U8(); U8(); int scale = U8(); int len = U8();
                if (len == 0) return null;
                bool pos = U8() == 1;
                var mag = new BigInteger(Bytes(len - 1), isUnsigned: true);
                // DECIMAL and NUMERIC parameters become double here, so digits beyond double
                // precision are lost, while SQL Server keeps up to 38 digits.
                return (pos ? 1 : -1) * (double)mag / Math.Pow(10, scale);
            }
            case 0x28: case 0x2A:                                         // DATE, DATETIME2
            {
                int scale = t == 0x28 ? 0 : U8(), len = U8();
                if (len == 0) return null;
                long time = t == 0x28 ? 0 : (long)Uint(len - 3) * (long)Math.Pow(10, 7 - scale);
                return new DateTime(1, 1, 1).AddTicks(time).AddDays(Uint(3));
            }
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
            {
                int max = U16();
                bool text = t != 0xA5 && t != 0xAD;
                if (text) Bytes(5);                                       // collation
                byte[] data;
                if (max == 0xFFFF) data = Plp();
                else { int len = U16(); data = len == 0xFFFF ? null : Bytes(len); }
                return data == null ? null : !text ? data : t >= 0xE7 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
            }
            case 0x23: case 0x63: case 0x22:                              // TEXT, NTEXT, IMAGE
            {
                U32();
                if (t != 0x22) Bytes(5);
                uint len = U32();
                if (len == 0xFFFFFFFF) return null;
                var data = Bytes((int)len);
                return t == 0x22 ? data : t == 0x63 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
            }
            default: throw new SqlError(8016, 16, $"The stand-in cannot read parameter type 0x{t:X2}.");
        }
    }

    byte[] Plp()
    {
        if (U64() == ulong.MaxValue) return null;
        var m = new MemoryStream();
        for (uint n; (n = U32()) != 0;) m.Write(Bytes((int)n));
        return m.ToArray();
    }
}

// Builds the token stream of one response.
class TokenWriter
{
    public readonly MemoryStream Mem = new();
    readonly BinaryWriter w;
    long lastDone = -1;                                                   // where the last DONE's status is
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // Latin1_General_CI_AS
    public TokenWriter() { w = new BinaryWriter(Mem, Encoding.Unicode); }

    void BVarchar(string s) { s ??= ""; if (s.Length > 255) s = s[..255]; w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVarchar(string s) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string now, string before)
    {
        var m = new MemoryStream();
        m.WriteByte(type);
        foreach (var s in new[] { now, before }) { m.WriteByte((byte)s.Length); m.Write(Encoding.Unicode.GetBytes(s)); }
        w.Write((byte)0xE3); w.Write((ushort)m.Length); w.Write(m.ToArray());
    }

    public void LoginReply(string db, int packetSize)
    {
        EnvChange(1, db, "master");
        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
        EnvChange(4, packetSize.ToString(), "4096");
        const string prog = "Microsoft SQL Server";
        w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4));
        w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 });
        BVarchar(prog); w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        Done(0xFD, 0, 0, 0);
    }

    // token: 0xFD DONE, 0xFE DONEPROC, 0xFF DONEINPROC. Status 1 MORE, 2 ERROR, 0x10 COUNT, 0x20 ATTN.
    public void Done(byte token, ushort status, ushort curCmd, long rows)
    {
        w.Write(token); w.Flush(); lastDone = Mem.Position;
        w.Write(status); w.Write(curCmd); w.Write(rows);
    }

    // Clears the MORE bit of the last DONE if nothing followed it; false if there is none to patch.
    public bool EndLastDone()
    {
        w.Flush();
        if (lastDone < 0 || lastDone + 12 != Mem.Length) return false;
        Mem.GetBuffer()[lastDone] &= 0xFE;
        return true;
    }

    public void Error(int number, byte cls, string msg)
    {
        var m = new TokenWriter();
        m.w.Write(number); m.w.Write((byte)1); m.w.Write(cls);
        // The server name is fixed, the procedure name is empty and the line number is always 1;
        // SQL Server reports the real values.
        m.UsVarchar(msg.Length > 4000 ? msg[..4000] : msg); m.BVarchar("sqlstandin"); m.BVarchar(""); m.w.Write(1);
        m.w.Flush();
        w.Write((byte)0xAA); w.Write((ushort)m.Mem.Length); w.Write(m.Mem.ToArray());
    }

    public void ReturnStatus(int v) { w.Write((byte)0x79); w.Write(v); }

    public void ColMetadata(List<ColInfo> cols)
    {
        w.Write((byte)0x81); w.Write((ushort)cols.Count);
        foreach (var c in cols)
        {
            // Every column is flagged as nullable, unlike SQL Server, which reports each column's
            // own nullability.
            w.Write(0u); w.Write((ushort)1);                              // user type, flags: nullable
            switch (c.Type)
            {
                case Col.Int: w.Write((byte)0x26); w.Write((byte)c.Size); break;
                case Col.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                // Decimal, numeric and money columns are sent as 8-byte float rather than as their
                // own SQL Server types, so readers receive double values.
                case Col.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                // All date and time columns are sent as DATETIME, with its 1/300-second steps,
                // even where SQL Server would send date, time or datetime2.
                case Col.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                case Col.Guid: w.Write((byte)0x24); w.Write((byte)16); break;
                // Binary columns always go out as varbinary(max) and text as nvarchar(max),
                // without the declared length that SQL Server reports.
                case Col.Binary: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;  // nvarchar(max)
            }
            BVarchar(c.Name);
        }
    }

    public void Row(List<ColInfo> cols, object[] vals)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            object v = vals[i] is DBNull ? null : vals[i];
            switch (c.Type)
            {
                case Col.Int:
                    long? l = Conv.Long(v);
                    if (l == null) { w.Write((byte)0); break; }
                    w.Write((byte)c.Size);
                    for (int k = 0; k < c.Size; k++) w.Write((byte)(l.Value >> (8 * k)));
                    break;
                case Col.Bit:
                    long? bit = Conv.Long(v);
                    if (bit == null) w.Write((byte)0); else { w.Write((byte)1); w.Write((byte)(bit != 0 ? 1 : 0)); }
                    break;
                case Col.Float:
                    double? d = Conv.Double(v);
                    if (d == null) w.Write((byte)0); else { w.Write((byte)8); w.Write(d.Value); }
                    break;
                case Col.DateTime:
                    DateTime? t = Conv.Date(v);
                    if (t == null) { w.Write((byte)0); break; }
                    var dt = t.Value;
                    // A time of day past the last 1/300-second tick is clamped to that tick,
                    // whereas SQL Server rounds such a value up to the next day.
                    uint ticks = (uint)Math.Min(25919999, Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                    w.Write((byte)8); w.Write((dt.Date - new DateTime(1900, 1, 1)).Days); w.Write(ticks);
                    break;
                case Col.Guid:
                    if (v == null || !Guid.TryParse(Conv.Text(v), out var g)) w.Write((byte)0);
                    else { w.Write((byte)16); w.Write(g.ToByteArray()); }
                    break;
                default:
                    if (v == null) { w.Write(ulong.MaxValue); break; }
                    var bytes = v as byte[] ?? (c.Type == Col.Binary ? Encoding.UTF8.GetBytes(Conv.Text(v)) : Encoding.Unicode.GetBytes(Conv.Text(v)));
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                    w.Write(0);
                    break;
            }
        }
    }

    public byte[] ToArray() { w.Flush(); return Mem.ToArray(); }
}

// Conversions between SQLite's dynamic values and the declared column types.
static class Conv
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static string Text(object v) => v switch
    {
        null => null,
        double d => d.ToString("R", Inv),
        byte[] b => Encoding.UTF8.GetString(b),
        _ => Convert.ToString(v, Inv),
    };

    public static long? Long(object v)
    {
        if (v is long l) return l;
        if (v is double d) return (long)d;
        var s = Text(v)?.Trim();
        if (s == null) return null;
        if (long.TryParse(s, System.Globalization.NumberStyles.Integer, Inv, out l)) return l;
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out d)) return (long)d;
        if (bool.TryParse(s, out bool b)) return b ? 1 : 0;
        return null;
    }

    public static double? Double(object v) =>
        v is long l ? l : v is double d ? d : double.TryParse(Text(v), System.Globalization.NumberStyles.Float, Inv, out d) ? d : null;

    public static DateTime? Date(object v) =>
        v is DateTime t ? t : DateTime.TryParse(Text(v), Inv, System.Globalization.DateTimeStyles.None, out t) ? t : null;

    // What SQLite gets for a parameter or variable value.
    public static object Bind(object v) => v switch
    {
        null => DBNull.Value,
        DateTime t => t.ToString(t.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", Inv),
        bool b => b ? 1L : 0L,
        _ => v,
    };
}
