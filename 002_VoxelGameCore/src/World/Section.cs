using System;

namespace VoxelGame.Core.World;

/// <summary>
/// One 16-block cube of a chunk column. A section that is one block throughout keeps only
/// <see cref="Block"/> and <see cref="State"/>; once it differs anywhere it keeps an array of each,
/// indexed (y * 16 + z) * 16 + x.
/// </summary>
internal sealed class Section
{
    public const int Size = 16;
    public const int Volume = Size * Size * Size;

    public BlockId[]? Blocks;
    public byte[]? States;
    public BlockId Block;
    public byte State;

    public bool IsUniform => Blocks == null;

    public BlockId GetBlock(int index) => Blocks != null ? Blocks[index] : Block;

    public byte GetState(int index) => States != null ? States[index] : State;

    public void Set(int index, BlockId block, byte state)
    {
        if (Blocks == null)
        {
            if (block == Block && state == State) return;
            Blocks = new BlockId[Volume];
            States = new byte[Volume];
            Array.Fill(Blocks, Block);
            Array.Fill(States, State);
        }
        Blocks[index] = block;
        States![index] = state;
    }

    public void Fill(BlockId block, byte state)
    {
        Blocks = null;
        States = null;
        Block = block;
        State = state;
    }

    public Section Clone() => new()
    {
        Blocks = (BlockId[]?)Blocks?.Clone(),
        States = (byte[]?)States?.Clone(),
        Block = Block,
        State = State,
    };
}
