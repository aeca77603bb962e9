// Stand-in for a SQL Server instance (not SQL Server): reads the parts of client messages (MS-TDS 2.2.6) it needs.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Stubs.SqlServer;

/// <summary>
/// Only the ALL_HEADERS length and the RPC parameters are decoded. Parameter types outside the
/// handled set throw NotSupportedException, including fixed-length types, sql_variant and
/// table-valued parameters, all of which SQL Server accepts.
/// </summary>
internal sealed class TdsReader(byte[] data, int position = 0)
{
    public int Position { get; set; } = position;
    public bool AtEnd => Position >= data.Length;

    public byte Byte() => data[Position++];
    public ReadOnlySpan<byte> Bytes(int count) { var span = data.AsSpan(Position, count); Position += count; return span; }
    public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));
    public int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Bytes(4));
    public long Int64() => BinaryPrimitives.ReadInt64LittleEndian(Bytes(8));
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    /// <summary>Skips ALL_HEADERS (TDS 7.2+), which starts SQL batch and RPC requests.</summary>
    public void SkipAllHeaders() => Position += BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position, 4));

    /// <summary>Reads one RPC parameter: B_VARCHAR name, status flags, TYPE_INFO and the value.</summary>
    public (string Name, object? Value) Parameter()
    {
        var name = Unicode(Byte());
        Byte(); // status flags
        var type = Byte();
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24: // intn, bitn, floatn, moneyn, datetimen, guid
                Byte();
                return (name, FixedValue(type, Bytes(Byte())));
            case 0x6A or 0x6C: // decimaln, numericn
                Byte(); Byte();
                var scale = Byte();
                var length = Byte();
                if (length == 0) return (name, null);
                var positive = Byte() == 1;
                var magnitude = (decimal)new BigInteger(Bytes(length - 1), isUnsigned: true) / (decimal)Math.Pow(10, scale);
                return (name, positive ? magnitude : -magnitude);
            case 0x28: // daten
                return (name, Byte() == 0 ? null : DateTime.MinValue.AddDays(UInt24()));
            case 0x29 or 0x2A or 0x2B: // timen, datetime2n, datetimeoffsetn
                var timeScale = Byte();
                var size = Byte();
                if (size == 0) return (name, null);
                var timeLength = timeScale <= 2 ? 3 : timeScale <= 4 ? 4 : 5;
                var units = Bytes(timeLength).ToArray().Select((b, i) => (long)b << (8 * i)).Sum();
                var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - timeScale));
                if (type == 0x29) return (name, time);
                var date = DateTime.MinValue.AddDays(UInt24()) + time;
                if (type == 0x2A) return (name, date);
                return (name, new DateTimeOffset(date, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes((short)UInt16())));
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // n/var/char, var/binary
                var max = UInt16();
                var text = type is 0xE7 or 0xEF or 0xA7 or 0xAF;
                // char and varchar values are decoded as Latin-1 whatever collation the client
                // sent, where SQL Server uses the collation's code page.
                if (text) Bytes(5); // collation
                var bytes = max == ushort.MaxValue ? Plp() : UInt16() is var n && n == ushort.MaxValue ? null : Bytes(n).ToArray();
                if (bytes == null || !text) return (name, bytes);
                return (name, type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes));
            case 0xF1: // xml
                if (Byte() != 0) { Unicode(Byte()); Unicode(Byte()); Unicode(UInt16()); }
                return (name, Plp() is { } xml ? Encoding.Unicode.GetString(xml) : null);
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2} is not served by the stand-in");
        }
    }

    private int UInt24() => Byte() | Byte() << 8 | Byte() << 16;

    private byte[]? Plp()
    {
        if (Int64() == -1) return null;
        var result = new MemoryStream();
        for (var chunk = Int32(); chunk != 0; chunk = Int32())
            result.Write(Bytes(chunk));
        return result.ToArray();
    }

    private static object? FixedValue(byte type, ReadOnlySpan<byte> b)
    {
        if (b.Length == 0) return null;
        switch (type)
        {
            case 0x26: return b.Length switch { 1 => b[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(b), 4 => BinaryPrimitives.ReadInt32LittleEndian(b), _ => BinaryPrimitives.ReadInt64LittleEndian(b) };
            case 0x68: return b[0] != 0;
            case 0x6D: return b.Length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(b) : BinaryPrimitives.ReadDoubleLittleEndian(b);
            case 0x6E:
                return (b.Length == 4 ? BinaryPrimitives.ReadInt32LittleEndian(b)
                    : (long)BinaryPrimitives.ReadInt32LittleEndian(b) << 32 | BinaryPrimitives.ReadUInt32LittleEndian(b[4..])) / 10000m;
            case 0x6F:
                return b.Length == 4
                    ? new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(b)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(b[2..]))
                    : new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(b)).AddMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(b[4..]) * 10 / 3.0);
            default: return new Guid(b);
        }
    }
}
