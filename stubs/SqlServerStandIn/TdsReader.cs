// Stand-in for Microsoft SQL Server: reads RPC parameters (TYPE_INFO and value) as System.Data.SqlClient sends them.
using System;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads RPC parameters from a byte buffer by moving one shared position forward, and turns
    /// each TYPE_INFO and value into a plain value for SQLite.
    /// </summary>
    public sealed class TdsReader
    {
        private readonly byte[] _data;
        private int _position;

        public TdsReader(byte[] data, int position)
        {
            _data = data;
            _position = position;
        }

        public bool End { get { return _position >= _data.Length; } }

        public byte Byte() { return _data[_position++]; }
        public int UShort() { int value = BitConverter.ToUInt16(_data, _position); _position += 2; return value; }
        public int Int() { int value = BitConverter.ToInt32(_data, _position); _position += 4; return value; }
        public long Long() { long value = BitConverter.ToInt64(_data, _position); _position += 8; return value; }
        public string Chars(int count) { string value = Encoding.Unicode.GetString(_data, _position, count * 2); _position += count * 2; return value; }
        public string BVarChar() { return Chars(Byte()); }

        public byte[] Bytes(int count)
        {
            var value = new byte[count];
            Array.Copy(_data, _position, value, 0, count);
            _position += count;
            return value;
        }

        /// <summary>A parameter's TYPE_INFO and value, as a value SQLite takes (long, double, string, byte[] or null).</summary>
        public object TypedValue()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x1F: return null;                                            // NULL
                case 0x30: return (long)Byte();                                    // INT1
                case 0x34: return (long)(short)UShort();                           // INT2
                case 0x38: return (long)Int();                                     // INT4
                case 0x7F: return Long();                                          // INT8
                case 0x32: return (long)Byte();                                    // BIT
                case 0x3B: return (double)BitConverter.ToSingle(Bytes(4), 0);      // FLT4
                case 0x3E: return BitConverter.ToDouble(Bytes(8), 0);              // FLT8
                case 0x3D: return Server.FormatDateTime(DateTimeValue(8));         // DATETIME
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E:  // INTN BITN FLTN DATETIMN GUID MONEYN
                    Byte();
                    return NullableFixed(type, Byte());
                case 0x6A: case 0x6C:                                              // DECIMALN NUMERICN
                    Byte();
                    Byte();
                    return Decimal(Byte(), Byte());
                case 0x28:                                                         // DATEN
                    return Byte() == 0 ? null : Server.FormatDateTime(Date(Bytes(3)));
                case 0x2A:                                                         // DATETIME2N
                {
                    int scale = Byte(), length = Byte();
                    if (length == 0) return null;
                    byte[] time = Bytes(length - 3);
                    long units = 0;
                    for (int i = time.Length - 1; i >= 0; i--) units = (units << 8) | time[i];
                    return Server.FormatDateTime(Date(Bytes(3)).AddTicks(units * (long)Math.Pow(10, 7 - scale)));
                }
                case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:  // (BIG)VARBINARY BINARY VARCHAR CHAR NVARCHAR NCHAR
                {
                    int maxLength = UShort();
                    bool characters = type != 0xA5 && type != 0xAD;
                    // The five skipped bytes are the collation. Single-byte text is then decoded
                    // as Latin-1 whatever the collation is, where SQL Server uses the collation's
                    // code page.
                    if (characters) Bytes(5);
                    byte[] bytes;
                    if (maxLength == 0xFFFF)
                    {
                        bytes = Plp();
                    }
                    else
                    {
                        int length = UShort();
                        bytes = length == 0xFFFF ? null : Bytes(length);
                    }
                    return bytes == null ? null : !characters ? (object)bytes : Text(type, bytes);
                }
                case 0x22: case 0x23: case 0x63:                                  // IMAGE TEXT NTEXT
                {
                    Int();
                    if (type != 0x22) Bytes(5);
                    int length = Int();
                    if (length == -1) return null;
                    byte[] bytes = Bytes(length);
                    return type == 0x22 ? (object)bytes : Text(type, bytes);
                }
                // Types that SQL Server accepts but that have no case here fail with error 8016,
                // among them time, datetimeoffset, xml and table-valued parameters.
                default:
                    throw new SqlFailure(8016, "The parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        private static string Text(byte type, byte[] bytes)
        {
            return type == 0xE7 || type == 0xEF || type == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
        }

        private object NullableFixed(byte type, int length)
        {
            if (length == 0)
            {
                return null;
            }
            switch (type)
            {
                case 0x26: return length == 1 ? Byte() : length == 2 ? (short)UShort() : length == 4 ? (long)Int() : Long();
                case 0x68: return (long)Byte();
                case 0x6D: return length == 4 ? BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                case 0x6F: return Server.FormatDateTime(DateTimeValue(length));
                case 0x24: return new Guid(Bytes(16)).ToString().ToUpperInvariant();
                default: // MONEYN
                    long money = length == 4 ? Int() : ((long)Int() << 32) | (uint)Int();
                    return money / 10000.0;
            }
        }

        private DateTime DateTimeValue(int length)
        {
            var start = new DateTime(1900, 1, 1);
            if (length == 4)
            {
                int days = UShort(), minutes = UShort();
                return start.AddDays(days).AddMinutes(minutes);
            }
            int day = Int();
            uint ticks = (uint)Int();
            return start.AddDays(day).AddMilliseconds(Math.Round(ticks / 0.3));
        }

        private static DateTime Date(byte[] days)
        {
            return new DateTime(1, 1, 1).AddDays(days[0] | (days[1] << 8) | (days[2] << 16));
        }

        private object Decimal(int scale, int length)
        {
            if (length == 0)
            {
                return null;
            }
            bool positive = Byte() == 1;
            byte[] magnitude = Bytes(length - 1);
            var value = new System.Numerics.BigInteger(magnitude, isUnsigned: true);
            // Decimals and money become doubles, so they lose exactness past about fifteen digits.
            // SQL Server keeps them exact.
            double result = (double)value / Math.Pow(10, scale);
            return positive ? result : -result;
        }

        private byte[] Plp()
        {
            long total = Long();
            if (total == -1)
            {
                return null;
            }
            var bytes = new System.IO.MemoryStream();
            while (true)
            {
                int chunk = Int();
                if (chunk == 0)
                {
                    return bytes.ToArray();
                }
                bytes.Write(Bytes(chunk), 0, chunk);
            }
        }
    }
}
