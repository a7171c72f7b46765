/*
 * Converts a chunk to and from its wire form: the coordinate, the lowest and highest height, then
 * one record per 16-high section from the bottom up. Write and Read walk the sections in the same
 * order and advance the same bottom height. Both address a section's 4096 cells through Get and
 * Set with one index mapping, so the run order matches on both sides. Read checks every count and
 * length and throws ProtocolException on bad heights, unknown section kinds, or runs that don't
 * cover the section exactly.
 */
using VoxelGame.Core.World;

namespace VoxelGame.Core.Protocol
{
    /// <summary>
    /// Run-length wire form of a chunk: its vertical bounds travel first, then each
    /// 16-block stack section of that range is either one block repeated or runs
    /// in x-fastest, then z, then y order — so ordinary terrain costs a few bytes per section.
    /// </summary>
    public static class ChunkCodec
    {
        private const byte Uniform = 0;
        private const byte Runs = 1;

        public static void Write(PacketWriter writer, ChunkData chunk)
        {
            writer.WriteChunkPos(chunk.Coordinate);
            writer.WriteInt(chunk.Heights.MinY);
            writer.WriteInt(chunk.Heights.MaxY);

            int bottom = chunk.Heights.MinY;
            for (int index = 0; index < chunk.SectionCount; index++)
            {
                if (chunk.IsUniform(index))
                {
                    writer.WriteByte(Uniform);
                    writer.WriteByte((byte)chunk.UniformBlock(index));
                    writer.WriteByte(chunk.UniformState(index));
                }
                else
                {
                    writer.WriteByte(Runs);

                    // The first pass only counts runs, because the count must precede the runs on
                    // the wire; the second pass writes them. The count is at most 4096, so it fits
                    // a ushort.
                    int runCount = 0;
                    BlockId previous = BlockId.Air;
                    byte previousState = 0;
                    for (int b = 0; b < 4096; b++)
                    {
                        Get(chunk, bottom, b, out BlockId block, out byte state);
                        // The check b == 0 opens the first run whatever the starting values are.
                        if (b == 0 || block != previous || state != previousState)
                        {
                            ++runCount;
                            previous = block;
                            previousState = state;
                        }
                    }

                    writer.WriteUShort((ushort)runCount);

                    int runStart = 0;
                    Get(chunk, bottom, 0, out previous, out previousState);
                    // Running to 4096 inclusive treats the end of the section as a sentinel that
                    // flushes the last run. For example, 4000 stone cells followed by 96 air cells
                    // give runs of 4000 and 96, with runStart moving from 0 to 4000.
                    for (int b = 1; b <= 4096; b++)
                    {
                        BlockId block = BlockId.Air;
                        byte state = 0;
                        if (b < 4096)
                        {
                            Get(chunk, bottom, b, out block, out state);
                            if (block == previous && state == previousState) continue;
                        }

                        writer.WriteByte((byte)previous);
                        writer.WriteByte(previousState);
                        writer.WriteUShort((ushort)(b - runStart));
                        runStart = b;
                        previous = block;
                        previousState = state;
                    }
                }

                bottom += 16;
            }
        }

        public static ChunkData Read(PacketReader reader)
        {
            ChunkPos coordinate = reader.ReadChunkPos();
            int minY = reader.ReadInt();
            int maxY = reader.ReadInt();
            // Heights are checked before a ChunkData is built from them, since the section count
            // then comes from the chunk.
            if (!HeightRange.IsValid(minY, maxY))
                throw new ProtocolException(string.Format("Invalid chunk heights {0} to {1}.", minY, maxY));

            var chunk = new ChunkData(coordinate, new HeightRange(minY, maxY));
            int bottom = minY;

            for (int index = 0; index < chunk.SectionCount; index++)
            {
                byte mode = reader.ReadByte();
                if (mode == Uniform)
                {
                    var block = (BlockId)reader.ReadByte();
                    chunk.FillSection(index, block, reader.ReadByte());
                }
                else if (mode == Runs)
                {
                    int runCount = reader.ReadUShort();
                    // A valid section has between one run, with all 4096 cells alike, and 4096
                    // runs of one cell each.
                    if (runCount < 1 || runCount > 4096)
                        throw new ProtocolException(string.Format("Invalid run count {0}.", runCount));

                    int filled = 0;
                    for (int r = 0; r < runCount; r++)
                    {
                        var block = (BlockId)reader.ReadByte();
                        byte state = reader.ReadByte();
                        int length = reader.ReadUShort();
                        // Rejecting lengths beyond the cells left keeps Set inside the section;
                        // the coverage check after the loop catches runs that fall short.
                        if (length < 1 || length > 4096 - filled)
                            throw new ProtocolException(string.Format("Invalid run length {0}.", length));

                        // A single run over the whole section is stored with FillSection instead
                        // of 4096 Set calls.
                        if (r == 0 && length == 4096)
                        {
                            chunk.FillSection(index, block, state);
                            filled = length;
                        }
                        else
                        {
                            for (int k = 0; k < length; ++k, ++filled)
                                Set(chunk, bottom, filled, block, state);
                        }
                    }

                    if (filled != 4096)
                    {
                        throw new ProtocolException(string.Format("Section data covers {0} of {1} blocks.",
                            filled, 4096));
                    }
                }
                else
                {
                    throw new ProtocolException(string.Format("Invalid section kind {0}.", mode));
                }

                bottom += 16;
            }

            return chunk;
        }

        private static void Get(ChunkData chunk, int bottom, int index,
            out BlockId block, out byte state)
        {
            // Index 300 maps to x 12, z 2 and y bottom + 1: x varies fastest, then z, then height,
            // with 256 cells per layer.
            int x = index % 16;
            int z = index / 16 % 16;
            int y = bottom + index / 256;
            block = chunk.GetBlock(x, y, z);
            state = chunk.GetState(x, y, z);
        }

        private static void Set(ChunkData chunk, int bottom, int index, BlockId block, byte state)
        {
            int x = index % 16;
            int z = index / 16 % 16;
            int y = bottom + index / 256;
            chunk.SetBlock(x, y, z, block, state);
        }
    }
}
