using System;
using System.Numerics;
using System.Text;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Protocol;

/// <summary>
/// Growable little-endian encoder, the counterpart of <see cref="PacketReader"/>.
/// There is no alignment padding and no per-value type tag.
/// </summary>
public sealed class PacketWriter
{
    private byte[] _buffer;

    public PacketWriter(int initialCapacity = 256)
    {
        // Capacity is never below 16, so a zero or negative request still gives a buffer that
        // doubling can grow.
        _buffer = new byte[Math.Max(16, initialCapacity)];
    }

    public int Length { get; private set; }

    /// <summary>The underlying buffer. Only valid up to <see cref="Length"/>.</summary>
    public byte[] Buffer => _buffer;

    /// <summary>
    /// Capacity and old bytes stay. Only Length moves, so the bytes past it are stale.
    /// </summary>
    public void Reset() => Length = 0;

    /// <summary>Copies out the written bytes.</summary>
    public byte[] ToArray()
    {
        byte[] copy = new byte[Length];
        Array.Copy(_buffer, copy, Length);
        return copy;
    }

    public void WriteByte(byte value)
    {
        EnsureCapacity(1);
        _buffer[Length++] = value;
    }

    public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);

    public void WriteUShort(ushort value)
    {
        EnsureCapacity(2);
        _buffer[Length++] = (byte)value;
        _buffer[Length++] = (byte)(value >> 8);
    }

    public void WriteInt(int value)
    {
        EnsureCapacity(4);
        _buffer[Length++] = (byte)value;
        _buffer[Length++] = (byte)(value >> 8);
        _buffer[Length++] = (byte)(value >> 16);
        _buffer[Length++] = (byte)(value >> 24);
    }

    public void WriteLong(long value)
    {
        // The cast keeps the low 32 bits. The arithmetic shift carries the sign into the high
        // half, so -1 writes eight 0xFF bytes.
        WriteInt((int)value);
        WriteInt((int)(value >> 32));
    }

    public void WriteFloat(float value)
    {
        // The raw bit pattern is sent, so NaN payloads and negative zero come back unchanged
        // through ReadFloat.
        WriteInt(BitConverter.SingleToInt32Bits(value));
    }

    public void WriteVector3(Vector3 value)
    {
        // Order is X, Y, Z. A reader needs three ReadFloat calls in that same order.
        WriteFloat(value.X);
        WriteFloat(value.Y);
        WriteFloat(value.Z);
    }

    public void WriteBlockPos(BlockPos value)
    {
        WriteInt(value.X);
        WriteInt(value.Y);
        WriteInt(value.Z);
    }

    public void WriteChunkPos(ChunkPos value)
    {
        WriteInt(value.X);
        WriteInt(value.Z);
    }

    /// <summary>
    /// Length-prefixed UTF-8. Byte length, not character count, so a multi-byte
    /// string cannot desynchronise the reader.
    /// </summary>
    public void WriteString(string value)
    {
        // Null goes out as an empty string: a zero length and no payload.
        value ??= string.Empty;
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        // PacketReader refuses any prefix above 4096. A longer string here yields a packet the
        // reader rejects.
        WriteInt(bytes.Length);
        WriteBytes(bytes, 0, bytes.Length);
    }

    public void WriteBytes(byte[] source, int offset, int count)
    {
        EnsureCapacity(count);
        Array.Copy(source, offset, _buffer, Length, count);
        Length += count;
    }

    private void EnsureCapacity(int additional)
    {
        int needed = Length + additional;
        if (needed <= _buffer.Length)
        {
            return;
        }

        // Grow by doubling unless more is needed: otherwise a long run of
        // single-byte writes reallocates on every call.
        int size = _buffer.Length * 2;
        // Example: capacity 16 with Length 10, then a 40-byte write needs 50. Doubling gives 32,
        // so the size becomes 50.
        if (size < needed)
        {
            size = needed;
        }

        Array.Resize(ref _buffer, size);
    }
}
