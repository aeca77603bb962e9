// Stand-in for a SQL Server instance (not SQL Server): writes the TDS tokens a server sends (MS-TDS 2.2.7).
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Stubs.SqlServer;

internal sealed class TdsWriter
{
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case/kana/width-insensitive, sort id 52.
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly MemoryStream _buffer = new();

    public byte[] ToArray() => _buffer.ToArray();

    public void Byte(byte value) => _buffer.WriteByte(value);
    public void Bytes(ReadOnlySpan<byte> value) => _buffer.Write(value);
    public void UInt16(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); Bytes(b); }
    public void Int32(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); Bytes(b); }
    public void Int64(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); Bytes(b); }
    public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
    public void UsVarChar(string value) { UInt16((ushort)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

    /// <summary>A token with a USHORT length before its body.</summary>
    private void Token(byte token, Action<TdsWriter> body)
    {
        var inner = new TdsWriter();
        body(inner);
        var bytes = inner.ToArray();
        Byte(token);
        UInt16((ushort)bytes.Length);
        Bytes(bytes);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
        => Token(0xE3, t => { t.Byte(type); t.BVarChar(newValue); t.BVarChar(oldValue); });

    public void CollationChange()
        => Token(0xE3, t => { t.Byte(7); t.Byte((byte)Collation.Length); t.Bytes(Collation); t.Byte(0); });

    public void LoginAck(Version version)
        => Token(0xAD, t =>
        {
            t.Byte(1);
            // Always answers TDS 7.4, whatever the client asked for, where SQL Server replies with
            // the version it agreed from the client's login, which can be lower.
            t.Bytes([0x74, 0x00, 0x00, 0x04]); // TDS 7.4
            t.BVarChar("Microsoft SQL Server");
            t.Bytes([(byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build]);
        });

    public void Error(ErrorAnswer error, string serverName)
        => Token(0xAA, t =>
        {
            t.Int32(error.Number);
            // The state is always 1, the procedure name is empty and the line number is 1, where
            // SQL Server sends the error's own state, the procedure it was raised in and its line.
            t.Byte(1);
            t.Byte(error.Class);
            t.UsVarChar(error.Message);
            t.BVarChar(serverName);
            t.BVarChar("");
            t.Int32(1);
        });

    public void Done(byte token, ushort status, ushort command = 0, long rows = 0)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);
        Int64(rows);
    }

    public void ReturnStatus(int value) { Byte(0x79); Int32(value); }

    public void ResultSet(ResultSet set)
    {
        var lengths = set.Columns.Select((c, i) => c.Length != 0 ? c.Length
            : Longest(set, i) > (c.Type == "nvarchar" ? 4000 : 8000) ? -1 : c.Type == "nvarchar" ? 4000 : 8000).ToArray();
        Byte(0x81);
        UInt16((ushort)set.Columns.Count);
        for (var i = 0; i < set.Columns.Count; i++)
        {
            var c = set.Columns[i];
            Int32(0); // user type
            UInt16(0x0001); // nullable
            TypeInfo(c, lengths[i]);
            BVarChar(c.Name);
        }
        foreach (var row in set.Rows)
        {
            Byte(0xD1);
            for (var i = 0; i < set.Columns.Count; i++)
                Value(set.Columns[i], lengths[i], row[i]);
        }
    }

    private static int Longest(ResultSet set, int column)
        => set.Rows.Select(r => r[column] switch { string s => s.Length, byte[] b => b.Length, _ => 0 }).DefaultIfEmpty(0).Max();

    private void TypeInfo(Column c, int length)
    {
        switch (c.Type)
        {
            case "int": Bytes([0x26, 4]); break;
            case "bigint": Bytes([0x26, 8]); break;
            case "smallint": Bytes([0x26, 2]); break;
            case "tinyint": Bytes([0x26, 1]); break;
            case "bit": Bytes([0x68, 1]); break;
            case "float": Bytes([0x6D, 8]); break;
            case "decimal": Bytes([0x6A, 17, c.Precision, c.Scale]); break;
            case "datetime2": Bytes([0x2A, 7]); break;
            case "uniqueidentifier": Bytes([0x24, 16]); break;
            case "nvarchar": Byte(0xE7); UInt16(length < 0 ? ushort.MaxValue : (ushort)(length * 2)); Bytes(Collation); break;
            case "varbinary": Byte(0xA5); UInt16(length < 0 ? ushort.MaxValue : (ushort)length); break;
        }
    }

    private void Value(Column c, int length, object? value)
    {
        if (c.Type is "nvarchar" or "varbinary")
        {
            var bytes = value == null ? null : value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
            if (length >= 0) { UInt16(bytes == null ? ushort.MaxValue : (ushort)bytes.Length); Bytes(bytes); return; }
            Int64(bytes == null ? -1 : bytes.Length); // PLP: total length, one chunk, terminator
            if (bytes == null) return;
            if (bytes.Length > 0) { Int32(bytes.Length); Bytes(bytes); }
            Int32(0);
            return;
        }
        if (value == null) { Byte(0); return; }
        switch (c.Type)
        {
            case "int": Byte(4); Int32((int)(long)value); break;
            case "bigint": Byte(8); Int64((long)value); break;
            case "smallint": Byte(2); UInt16((ushort)(short)(long)value); break;
            case "tinyint": Byte(1); Byte((byte)(long)value); break;
            case "bit": Byte(1); Byte((bool)value ? (byte)1 : (byte)0); break;
            case "float": Byte(8); Int64(BitConverter.DoubleToInt64Bits((double)value)); break;
            case "decimal":
                var d = (decimal)value;
                var magnitude = new BigInteger(Math.Abs(decimal.Round(d, c.Scale)) * (decimal)Math.Pow(10, c.Scale));
                var digits = new byte[16];
                magnitude.TryWriteBytes(digits, out _, isUnsigned: true);
                Byte(17); Byte(d < 0 ? (byte)0 : (byte)1); Bytes(digits);
                break;
            case "datetime2":
                var t = (DateTime)value;
                var time = t.TimeOfDay.Ticks; // 100 ns units: scale 7
                var days = (int)(t.Date.Ticks / TimeSpan.TicksPerDay);
                Byte(8);
                Bytes([(byte)time, (byte)(time >> 8), (byte)(time >> 16), (byte)(time >> 24), (byte)(time >> 32)]);
                Bytes([(byte)days, (byte)(days >> 8), (byte)(days >> 16)]);
                break;
            case "uniqueidentifier": Byte(16); Bytes(((Guid)value).ToByteArray()); break;
        }
    }
}
