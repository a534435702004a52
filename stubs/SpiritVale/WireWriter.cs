// A stand-in for the SpiritVale game and its server, not the game: it writes what Zenmelio's WireReader reads.
using System.Text;

namespace SpiritVale;

/// <summary>Writes little-endian wire data the way <c>Zenmelio.Protocol.WireReader</c> reads it.</summary>
public sealed class WireWriter
{
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer; // BinaryWriter is little-endian on every platform.

    public WireWriter() => _writer = new BinaryWriter(_stream);

    public int Length => (int)_stream.Length;
    public byte[] ToArray() => _stream.ToArray();
    public void Raw(ReadOnlySpan<byte> bytes) => _writer.Write(bytes);
    public void U8(byte value) => _writer.Write(value);
    public void Bool(bool value) => _writer.Write(value);
    public void U16(ushort value) => _writer.Write(value);
    public void U32(uint value) => _writer.Write(value);
    public void F32(float value) => _writer.Write(value);
    public void F64(double value) => _writer.Write(value);

    /// <summary>Seven bits per byte, low groups first, the high bit flagging continuation.</summary>
    public void VarU(ulong value)
    {
        for (; value >= 0x80; value >>= 7) U8((byte)(value | 0x80));
        U8((byte)value);
    }

    /// <summary>Zigzag, so that small numbers of either sign stay short.</summary>
    public void VarS(long value) => VarU((ulong)((value << 1) ^ (value >> 63)));

    /// <summary>A Count length then UTF-8; null is the length -1.</summary>
    public void String(string? value)
    {
        byte[]? bytes = value is null ? null : Encoding.UTF8.GetBytes(value);
        VarS(bytes?.Length ?? -1);
        Raw(bytes);
    }
}
