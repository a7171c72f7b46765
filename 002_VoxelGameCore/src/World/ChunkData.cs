using System;

namespace VoxelGame.Core.World;

/// <summary>
/// The blocks and states of one chunk column, 16 by 16 blocks across and <see cref="Heights"/> high,
/// kept as a stack of sections from the bottom up. Positions are local in x and z (0..15) and world
/// heights in y.
/// </summary>
public sealed class ChunkData
{
    /// <summary>Blocks along each side of a chunk, and of a section.</summary>
    public const int Size = Section.Size;

    private Section[] _sections;

    /// <summary>A chunk of air.</summary>
    public ChunkData(ChunkPos coordinate, HeightRange heights)
    {
        Coordinate = coordinate;
        Heights = heights;
        _sections = NewSections(heights.SectionCount);
    }

    public ChunkPos Coordinate { get; private set; }
    public HeightRange Heights { get; private set; }
    public int SectionCount => _sections.Length;

    /// <summary>Bytes the block and state arrays take; a section of one block throughout takes none.</summary>
    public long MemoryBytes
    {
        get
        {
            long bytes = 0;
            foreach (Section section in _sections)
            {
                if (!section.IsUniform) bytes += Section.Volume * (sizeof(BlockId) + sizeof(byte));
            }
            return bytes;
        }
    }

    /// <summary>The cell's index within its section: (y * 16 + z) * 16 + x, with y counted from the section's bottom.</summary>
    public static int CellIndex(int x, int y, int z) => (y * Size + z) * Size + x;

    public bool Contains(int x, int y, int z) => x >= 0 && x < Size && z >= 0 && z < Size && Heights.Contains(y);

    /// <summary>Heights outside the chunk read as air.</summary>
    public BlockId GetBlock(int x, int y, int z)
    {
        if (!Heights.Contains(y)) return BlockId.Air;
        return _sections[Heights.SectionOf(y)].GetBlock(CellIndex(x, (y - Heights.MinY) & (Size - 1), z));
    }

    public byte GetState(int x, int y, int z)
    {
        if (!Heights.Contains(y)) return 0;
        return _sections[Heights.SectionOf(y)].GetState(CellIndex(x, (y - Heights.MinY) & (Size - 1), z));
    }

    public void SetBlock(int x, int y, int z, BlockId block, byte state = 0)
    {
        if (!Contains(x, y, z))
            throw new ArgumentOutOfRangeException(nameof(y), $"({x}, {y}, {z}) is outside the chunk's {Heights}.");
        _sections[Heights.SectionOf(y)].Set(CellIndex(x, (y - Heights.MinY) & (Size - 1), z), block, state);
    }

    /// <summary>Whether the section is one block and state throughout, held without arrays.</summary>
    public bool IsUniform(int section) => _sections[section].IsUniform;

    /// <summary>The one block of a uniform section.</summary>
    public BlockId UniformBlock(int section) => _sections[section].Block;

    public byte UniformState(int section) => _sections[section].State;

    /// <summary>The section's block array, or null when the section is uniform.</summary>
    public BlockId[]? SectionBlocks(int section) => _sections[section].Blocks;

    /// <summary>The section's state array, or null when the section is uniform.</summary>
    public byte[]? SectionStates(int section) => _sections[section].States;

    /// <summary>Makes the whole section one block and state.</summary>
    public void FillSection(int section, BlockId block, byte state = 0) => _sections[section].Fill(block, state);

    /// <summary>Drops the arrays of every section that has come to hold one block and state throughout.</summary>
    public void Compact()
    {
        foreach (Section section in _sections)
        {
            if (section.IsUniform) continue;
            BlockId block = section.Blocks![0];
            byte state = section.States![0];
            bool same = true;
            for (int i = 1; i < Section.Volume && same; i++)
                same = section.Blocks[i] == block && section.States[i] == state;
            if (same) section.Fill(block, state);
        }
    }

    public ChunkData Clone()
    {
        var copy = new ChunkData(Coordinate, Heights);
        copy.CopyFrom(this);
        return copy;
    }

    /// <summary>Makes this chunk the same as <paramref name="source"/>: coordinate, heights and blocks.</summary>
    public void CopyFrom(ChunkData source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        Coordinate = source.Coordinate;
        if (Heights != source.Heights || _sections.Length != source._sections.Length)
        {
            Heights = source.Heights;
            _sections = NewSections(source._sections.Length);
        }
        for (int i = 0; i < _sections.Length; i++)
        {
            Section from = source._sections[i], to = _sections[i];
            if (from.IsUniform)
            {
                to.Fill(from.Block, from.State);
                continue;
            }
            to.Blocks ??= new BlockId[Section.Volume];
            to.States ??= new byte[Section.Volume];
            Array.Copy(from.Blocks!, to.Blocks, Section.Volume);
            Array.Copy(from.States!, to.States, Section.Volume);
        }
    }

    private static Section[] NewSections(int count)
    {
        var sections = new Section[count];
        for (int i = 0; i < count; i++) sections[i] = new Section();
        return sections;
    }
}
