namespace VoxelGame.Core.World;

///
/// <summary>
/// One kind of buried ore: the shape it lies in, the block it is made of, the sign block over it, and how big and
/// how spread out its deposits are.
/// </summary>
///
/// <remarks>
/// <para>
/// A small deposit's ore is dug out one block at a time, like any other; a large one counts its size in blocks
/// between <see cref="MinBlocks"/> and <see cref="MaxBlocks"/>. Either way a deposit is a shape, the block it is made
/// of, the sign, and the search's measures of size and spacing.
/// </para>
/// </remarks>
///
public sealed class OreDeposit
{
    /// <summary>
    /// Nothing here checks its arguments. A small deposit leaves MinBlocks and MaxBlocks at zero,
    /// and MinSize not exceeding MaxSize is the caller's to keep. IsSmall compares Shape by order,
    /// so every DepositShape declared at or after SmallCoal counts as small.
    /// </summary>
    internal OreDeposit(DepositShape shape, BlockId block, BlockId sign, string key,
        int spacing, int minSize, int maxSize, ulong salt, int minBlocks = 0, int maxBlocks = 0)
    {
        Shape = shape;
        Block = block;
        Sign = sign;
        Key = key;
        Spacing = spacing;
        MinSize = minSize;
        MaxSize = maxSize;
        // Fixed per kind, so the same world seed places the same deposits.
        Salt = salt;
        MinBlocks = minBlocks;
        MaxBlocks = maxBlocks;
    }

    /// <summary>Whether the deposit is one of the small shapes.</summary>
    public bool IsSmall => Shape >= DepositShape.SmallCoal;

    /// <summary>
    /// A large deposit's fewest blocks of its block — zero for a small deposit.
    /// </summary>
    public int MinBlocks { get; }

    /// <summary>A large deposit's most blocks of its block — zero for a small deposit.</summary>
    public int MaxBlocks { get; }

    /// <summary>The kind of deposit this is.</summary>
    public DepositShape Shape { get; }

    /// <summary>The block the shape is made of.</summary>
    public BlockId Block { get; }

    /// <summary>The sign block that marks the deposit.</summary>
    public BlockId Sign { get; }

    /// <summary>Stable label.</summary>
    public string Key { get; }

    /// <summary>Tile size the deposits are spread over.</summary>
    public int Spacing { get; }

    /// <summary>Fewest blocks.</summary>
    public int MinSize { get; }

    /// <summary>Most blocks.</summary>
    public int MaxSize { get; }

    /// <summary>Random seed offset, fixed per deposit type.</summary>
    internal ulong Salt { get; }
}
