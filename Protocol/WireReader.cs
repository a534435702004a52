using System.Text;

namespace Zenmelio.Protocol;

/// <summary>Thrown on truncated or malformed wire data.</summary>
public sealed class WireException(string message) : Exception(message);

/// <summary>
/// Reads little-endian binary wire data over the caller's span without copying it.
/// </summary>
/// <remarks>
/// Packed integers carry seven bits per byte with the high bit as continuation; strings and
/// byte payloads are a signed packed length followed by the bytes, a length of -1 meaning null;
/// floats are little-endian; a bool is a single byte.
/// </remarks>
public ref struct WireReader(ReadOnlySpan<byte> data)
{
    private readonly ReadOnlySpan<byte> _data = data;
    private int _position;

    public int Position { readonly get => _position; set => _position = value; }

    /// <summary>Total bytes in the underlying buffer.</summary>
    public readonly int Length => _data.Length;

    /// <summary>Bytes not yet consumed.</summary>
    public readonly int Remaining => _data.Length - Position;

    #region raw

    /// <summary>Consume <paramref name="count"/> bytes and return a view of them.</summary>
    public ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || count > Remaining) throw new WireException($"wanted {count} bytes at {Position}, {Remaining} left");
        ReadOnlySpan<byte> span = _data.Slice(Position, count);
        Position += count;
        return span;
    }

    /// <summary>Skip <paramref name="count"/> bytes without materialising them.</summary>
    public void Skip(int count) => Take(count);

    /// <summary>The unconsumed tail, without advancing.</summary>
    public readonly ReadOnlySpan<byte> Rest => _data[Position..];
    #endregion

    #region primitives

    public byte U8() => Take(1)[0];

    public ushort U16() => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    public short I16() => System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(Take(2));

    public uint U32() => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    public ulong U64() => System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(Take(8));

    public float F32() => System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(Take(4));

    public double F64() => System.Buffers.Binary.BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

    public bool Bool() => U8() == 1;

    /// <remarks>Seven data bits per byte; the high bit flags continuation.</remarks>
    public ulong VarU()
    {
        ulong value = 0;
        for (int shift = 0; shift < 70; shift += 7)
        {
            byte b = U8();
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
        throw new WireException($"variable-length integer too long at {Position}");
    }

    /// <summary>The sign sits in the least significant bit rather than the most, so that numbers of either sign stay small.</summary>
    public long VarS()
    {
        ulong u = VarU();
        return (long)(u >> 1) ^ -(long)(u & 1);
    }

    /// <summary>A length or count: a signed varint that may be -1 to mean null, and nothing else — a count below that is a damaged one and is rejected.</summary>
    public int Count()
    {
        long n = VarS();
        if (n is < -1 or > int.MaxValue) throw new WireException($"bad count {n} at {Position}");
        return (int)n;
    }

    /// <summary>Length-prefixed UTF-8. A length of -1 means null, not empty.</summary>
    public string? String()
    {
        int length = Count();
        return length < 0 ? null : Encoding.UTF8.GetString(Take(length));
    }

    /// <summary>Read a length-prefixed opaque payload, or null when the sender marked it absent (-1).</summary>
    public byte[]? Bytes()
    {
        int length = Count();
        return length < 0 ? null : Take(length).ToArray();
    }
    #endregion
}
