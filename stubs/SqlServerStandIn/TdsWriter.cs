// Stand-in for Microsoft SQL Server: writes the TDS tokens of the server's answers (login, results, errors, done).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>SQL Server column types the stand-in answers with.</summary>
    public enum ColumnType { Int, BigInt, Bit, Float, DateTime, Guid, NVarChar, VarBinary }

    public sealed class Column
    {
        public string Name;
        public ColumnType Type;
    }

    /// <summary>One statement's answer: a result set (Columns not null) and/or a count of rows it changed.</summary>
    public sealed class StatementResult
    {
        public List<Column> Columns;
        public List<object[]> Rows = new List<object[]>();
        public long? RowsAffected;
    }

    public sealed class TdsWriter
    {
        public const byte DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneInTransaction = 0x04, DoneCount = 0x10, DoneAttention = 0x20;
        private const ushort CurrentCommandSelect = 0xC1, CurrentCommandOther = 0x00;
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _stream = new MemoryStream();

        public byte[] ToArray() { return _stream.ToArray(); }

        public void Byte(byte value) { _stream.WriteByte(value); }
        public void Bytes(byte[] value) { _stream.Write(value, 0, value.Length); }
        public void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
        public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }
        public void Long(long value) { Bytes(BitConverter.GetBytes(value)); }
        public void BVarChar(string value) { value = value ?? ""; Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
        public void UsVarChar(string value) { value = value ?? ""; UShort(value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

        private static int BVarCharSize(string value) { return 1 + 2 * (value ?? "").Length; }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort(1 + BVarCharSize(newValue) + BVarCharSize(oldValue));
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChangeBinary(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(3 + newValue.Length + oldValue.Length);
            Byte(type);
            Byte((byte)newValue.Length);
            Bytes(newValue);
            Byte((byte)oldValue.Length);
            Bytes(oldValue);
        }

        public void LoginAck(string programName, byte major, byte minor, ushort build)
        {
            Byte(0xAD);
            UShort(1 + 4 + BVarCharSize(programName) + 4);
            Byte(1);
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            BVarChar(programName);
            Bytes(new[] { major, minor, (byte)(build >> 8), (byte)build });
        }

        public void Message(bool error, int number, byte severity, string text, string serverName)
        {
            Byte(error ? (byte)0xAA : (byte)0xAB);
            UShort(4 + 1 + 1 + 2 + 2 * text.Length + BVarCharSize(serverName) + BVarCharSize("") + 4);
            Int(number);
            // The state is always 1 here, and the empty procedure name and line number 1 written
            // below are fixed too, whereas SQL Server reports the real values.
            Byte(1);
            Byte(severity);
            UsVarChar(text);
            BVarChar(serverName);
            BVarChar("");
            Int(1);
        }

        public void Done(byte token, int status, bool select, long rowCount)
        {
            Byte(token);
            UShort(status);
            UShort(select ? CurrentCommandSelect : CurrentCommandOther);
            Long(rowCount);
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int(value);
        }

        public void ResultSet(StatementResult result)
        {
            Byte(0x81);
            UShort(result.Columns.Count);
            foreach (Column column in result.Columns)
            {
                Int(0);      // user type
                // Every column is flagged nullable here whatever its data, whereas SQL Server
                // reports each column's real nullability and other flags.
                UShort(1);   // nullable
                switch (column.Type)
                {
                    case ColumnType.Int: Byte(0x26); Byte(4); break;
                    case ColumnType.BigInt: Byte(0x26); Byte(8); break;
                    case ColumnType.Bit: Byte(0x68); Byte(1); break;
                    case ColumnType.Float: Byte(0x6D); Byte(8); break;
                    case ColumnType.DateTime: Byte(0x6F); Byte(8); break;
                    case ColumnType.Guid: Byte(0x24); Byte(16); break;
                    // Strings and binaries are always declared as max-length PLP columns here,
                    // whereas SQL Server gives the declared length of columns that are not max.
                    case ColumnType.NVarChar: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
                    case ColumnType.VarBinary: Byte(0xA5); UShort(0xFFFF); break;
                }
                BVarChar(column.Name);
            }

            foreach (object[] row in result.Rows)
            {
                Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    Value(result.Columns[i].Type, row[i]);
                }
            }
        }

        private void Value(ColumnType type, object value)
        {
            if (value == null)
            {
                if (type == ColumnType.NVarChar || type == ColumnType.VarBinary)
                {
                    Long(-1); // PLP null
                }
                else
                {
                    Byte(0);
                }
                return;
            }

            switch (type)
            {
                case ColumnType.Int: Byte(4); Int((int)value); break;
                case ColumnType.BigInt: Byte(8); Long((long)value); break;
                case ColumnType.Bit: Byte(1); Byte((bool)value ? (byte)1 : (byte)0); break;
                case ColumnType.Float: Byte(8); Bytes(BitConverter.GetBytes((double)value)); break;
                case ColumnType.DateTime:
                    DateTime when = (DateTime)value;
                    Byte(8);
                    Int((int)(when.Date - new DateTime(1900, 1, 1)).TotalDays);
                    Int((int)Math.Round(when.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case ColumnType.Guid: Byte(16); Bytes(((Guid)value).ToByteArray()); break;
                case ColumnType.NVarChar: Plp(Encoding.Unicode.GetBytes((string)value)); break;
                case ColumnType.VarBinary: Plp((byte[])value); break;
            }
        }

        private void Plp(byte[] data)
        {
            Long(data.Length);
            if (data.Length > 0)
            {
                Int(data.Length);
                Bytes(data);
            }
            Int(0);
        }
    }
}
