using System;
using System.Text;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Protocol;

/// <summary>
/// Sequential little-endian decoder over a received packet buffer. Every accessor
/// bounds-checks before reading, so a malformed or truncated packet surfaces as a
/// <see cref="ProtocolException"/> rather than a silent buffer overrun.
/// </summary>
public sealed class PacketReader
{
    /// <summary>
    /// Upper bound on one string's encoded byte length. A larger prefix is rejected before any
    /// bytes are decoded.
    /// </summary>
    private const int MaxStringBytes = 4096;

    private readonly byte[] _data;
    private readonly int _end;

    private int _position;

    public PacketReader(byte[] data, int offset, int count)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));

        // The readable window is [offset, offset + count). Reads stop at _end even when the array
        // runs on past it.
        if (offset < 0 || count < 0 || offset + count > data.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        _position = offset;
        _end = offset + count;
    }

    /// <summary>
    /// A null array passes a count of 0, so the main constructor raises ArgumentNullException
    /// instead of this line faulting.
    /// </summary>
    public PacketReader(byte[] data)
        : this(data, 0, data?.Length ?? 0)
    {
    }

    /// <summary>Bytes left before the end of the message.</summary>
    public int Remaining => _end - _position;

    public byte ReadByte()
    {
        Require(1);
        return _data[_position++];
    }

    public bool ReadBool()
    {
        byte value = ReadByte();

        if (value > 1)
        {
            // A bool byte above 1 is not something this wire ever produces; treating
            // any non-zero as true would let a corrupted packet flip server state.
            throw new ProtocolException($"Invalid boolean value {value}.");
        }

        return value == 1;
    }

    public ushort ReadUShort()
    {
        Require(2);

        // The first byte is the low byte: 0x34 then 0x12 decodes to 0x1234.
        ushort value = (ushort)(_data[_position] | (_data[_position + 1] << 8));
        _position += 2;
        return value;
    }

    public int ReadInt()
    {
        Require(4);

        // Shifting the fourth byte into bit 31 restores the sign with no extra step: FF FF FF FF
        // reads as -1.
        int value = _data[_position]
                  | (_data[_position + 1] << 8)
                  | (_data[_position + 2] << 16)
                  | (_data[_position + 3] << 24);
        _position += 4;
        return value;
    }

    public long ReadLong()
    {
        // Mirror of WriteLong: low half first, then high.
        uint low = (uint)ReadInt();
        // The low half goes through uint so its sign bit is not spread over the high half. A low
        // word of -1 adds 0xFFFFFFFF, not all ones.
        long high = ReadInt();
        return (high << 32) | low;
    }

    public float ReadFloat()
    {
        return BitConverter.Int32BitsToSingle(ReadInt());
    }

    public BlockPos ReadBlockPos()
    {
        return new BlockPos(ReadInt(), ReadInt(), ReadInt());
    }

    public ChunkPos ReadChunkPos()
    {
        return new ChunkPos(ReadInt(), ReadInt());
    }

    public string ReadString()
    {
        int length = ReadInt();

        // A negative prefix is refused here. Without this check it would reach Require and the
        // decoder as a bogus count.
        if (length < 0 || length > MaxStringBytes)
        {
            throw new ProtocolException($"Invalid string length {length}.");
        }

        Require(length);

        string value = Encoding.UTF8.GetString(_data, _position, length);
        _position += length;
        return value;
    }

    public void ReadBytes(byte[] destination, int offset, int count)
    {
        Require(count);
        Array.Copy(_data, _position, destination, offset, count);
        _position += count;
    }

    /// <summary>
    /// Asserts that nothing follows the expected payload. Trailing bytes mean the two
    /// peers disagree about the layout, so the packet is rejected.
    /// </summary>
    public void EnsureFullyRead()
    {
        if (Remaining != 0)
        {
            throw new ProtocolException($"{Remaining} unexpected trailing bytes.");
        }
    }

    private void Require(int count)
    {
        // Negative counts are refused too, so no caller can move _position backwards.
        if (count < 0 || count > Remaining)
        {
            throw new ProtocolException($"Message truncated: needed {count} bytes, {Remaining} left.");
        }
    }
}
