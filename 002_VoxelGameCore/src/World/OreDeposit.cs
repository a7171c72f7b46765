namespace VoxelGame.Core.World;

/// <summary>Which ore a piece of ground holds, what its surface shows that it does, and how the deposits are spread.</summary>
public sealed class OreDeposit
{
    /// <summary>
    /// Nothing is checked here; a shape that doesn't count blocks leaves both block limits at 0.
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
        Salt = salt;
        MinBlocks = minBlocks;
        MaxBlocks = maxBlocks;
    }

    /// <summary>Whether this one uses the small shapes.</summary>
    public bool IsSmall => Shape >= DepositShape.SmallCoal;

    /// <summary>The fewest blocks it is given, where its shape counts them.</summary>
    public int MinBlocks { get; }

    /// <summary>The most blocks it is given, where its shape counts them.</summary>
    public int MaxBlocks { get; }

    /// <summary>
    /// IsSmall relies on the enum's order: every shape declared at or after SmallCoal counts as
    /// small, so a shape added after it becomes small.
    /// </summary>
    public DepositShape Shape { get; }

    /// <summary>What it is made of.</summary>
    public BlockId Block { get; }

    /// <summary>What the surface shows that it is there.</summary>
    public BlockId Sign { get; }

    /// <summary>The name it is known by.</summary>
    public string Key { get; }

    /// <summary>On average, one to every square this many blocks on a side.</summary>
    public int Spacing { get; }

    /// <summary>Smallest and biggest offered.</summary>
    public int MinSize { get; }
    public int MaxSize { get; }

    /// <summary>The salt mixed into its placement.</summary>
    internal ulong Salt { get; }

}
