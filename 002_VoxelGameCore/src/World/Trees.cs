using System;

namespace VoxelGame.Core.World;

/// <summary>What a <see cref="TreeShape"/> is grown from.</summary>
public enum TreeKind
{
    Broadleaf,
    Spruce,
}

/// <summary>
/// The blocks each tree kind is built from.
/// </summary>
public static class Trees
{
    /// <summary>
    /// Every kind other than Spruce maps to the broadleaf blocks.
    /// </summary>
    public static BlockId WoodOf(TreeKind kind) => kind == TreeKind.Spruce ? BlockId.SpruceWood : BlockId.Wood;
    public static BlockId FoliageOf(TreeKind kind) => kind == TreeKind.Spruce ? BlockId.SpruceNeedles : BlockId.Leaves;
    public static BlockId SaplingOf(TreeKind kind) => kind == TreeKind.Spruce ? BlockId.SpruceSapling : BlockId.Sapling;

    public static bool IsWood(BlockId block) => block is BlockId.Wood or BlockId.SpruceWood;
    public static bool IsFoliage(BlockId block) => block is BlockId.Leaves or BlockId.SpruceNeedles;
    public static bool IsSapling(BlockId block) => block is BlockId.Sapling or BlockId.SpruceSapling;

    /// <summary>Every kind of tree, for sizing tables per kind.</summary>
    public static readonly TreeKind[] Kinds = { TreeKind.Broadleaf, TreeKind.Spruce };

    /// <summary>
    /// Any block that is not a spruce block, tree or not, gives Broadleaf.
    /// </summary>
    public static TreeKind KindOf(BlockId block) => block is BlockId.SpruceWood or BlockId.SpruceNeedles or BlockId.SpruceSapling
        ? TreeKind.Spruce : TreeKind.Broadleaf;
}

/// <summary>
/// A deterministic tree: trunk and crown rebuilt from
///   (x, z, surface, top) plus the corner mask and the kind.
/// </summary>
public readonly struct TreeShape
{
    /// <summary>
    /// Must equal TreeGenerator.CrownRadius: the generator searches cells and stamps by that one,
    /// while crowns are cut at this one.
    /// </summary>
    public const int CrownRadius = 2;

    public TreeShape(int x, int z, int surface, int top, byte cornerMask, TreeKind kind = TreeKind.Broadleaf)
    {
        X = x;
        Z = z;
        Surface = surface;
        Top = top;
        CornerMask = cornerMask;
        Kind = kind;
    }

    public int X { get; }
    public int Z { get; }
    public int Surface { get; }
    public int Top { get; }
    public byte CornerMask { get; }
    public TreeKind Kind { get; }
    public BlockId Wood => Trees.WoodOf(Kind);
    public BlockId Foliage => Trees.FoliageOf(Kind);

    public int TrunkHeight => Top - Surface;

    /// <summary>Is this block position part of this tree's trunk?</summary>
    public bool IsTrunk(BlockPos block) =>
        block.X == X && block.Z == Z && block.Y > Surface && block.Y <= Top;

    public BlockPos TrunkBlock(int index) => new(X, Surface + 1 + index, Z);

    public BlockId BlockAt(int x, int y, int z) => BlockAtOffset(x - X, y, z - Z);

    public BlockId BlockAtOffset(int dx, int y, int dz)
    {
        // The trunk is tested before the crown, so wood wins where the trunk runs through leaf
        // layers.
        if (dx == 0 && dz == 0 && y > Surface && y <= Top)
            return Wood;

        int ax = Math.Abs(dx), az = Math.Abs(dz);
        if (ax > CrownRadius || az > CrownRadius) return BlockId.Air;

        return Kind == TreeKind.Spruce ? SpruceCrown(dx, dz, ax, az, y) : BroadleafCrown(dx, dz, ax, az, y);
    }

    /// <summary>
    /// Two 5x5 leaf layers under the top whose outer corners may be missing, a 3x3 layer at
    /// the top and a plus-shaped cap above it.
    /// </summary>
    private BlockId BroadleafCrown(int dx, int dz, int ax, int az, int y)
    {
        // Layers relative to the top: -2 and -1 are 5x5, 0 is 3x3, 1 is the cap.
        int layer = y - Top;
        switch (layer)
        {
            case -CrownRadius:
            case -1:
                // The two 5x5 layers: corners may be missing.
                if (ax == 2 && az == 2 && IsCornerMissing(dx, dz, layer == -1 ? 4 : 0)) return BlockId.Air;
                return BlockId.Leaves;
            case 0:
                return ax <= 1 && az <= 1 ? BlockId.Leaves : BlockId.Air;
            case 1:
                // The cap: plus shape.
                return ax + az <= 1 ? BlockId.Leaves : BlockId.Air;
        }
        return BlockId.Air;
    }

    /// <summary>
    /// A tip above the trunk, small levels near the top, and wide levels down to
    /// <see cref="CrownBottom"/>, every third of them narrow.
    /// </summary>
    private BlockId SpruceCrown(int dx, int dz, int ax, int az, int y)
    {
        // down is -1 for the tip above the trunk and grows downward.
        int down = Top - y;
        if (y < CrownBottom || down < -1) return BlockId.Air;

        // square holds for the centre and its four side neighbours; plus holds for the whole 3x3.
        bool square = ax + az <= 1;
        bool plus = ax <= 1 && az <= 1;
        switch (down)
        {
            case -1: return ax == 0 && az == 0 ? BlockId.SpruceNeedles : BlockId.Air;
            case 0: case 2: return square ? BlockId.SpruceNeedles : BlockId.Air;
            case 1: return plus ? BlockId.SpruceNeedles : BlockId.Air;
        }
        // From down 3 on, every third level is narrow: 3 and 4 wide, 5 narrow, 6 and 7 wide, 8
        // narrow.
        if ((down - 3) % 3 == 2) // The narrow levels.
            return plus ? BlockId.SpruceNeedles : BlockId.Air;
        // Wide levels are diamonds of radius 3. The rim cells (2, 1) and (1, 2) share a corner
        // slot, and the slot's layer bit alternates with the parity of down.
        if (ax + az > 3) return BlockId.Air;
        if (ax + az == 3 && IsCornerMissing(dx, dz, (down & 1) * 4)) return BlockId.Air;
        return BlockId.SpruceNeedles;
    }

    /// <summary>
    /// A planted sapling's tree, sized by its own bits. Trunk base one block under the sapling.
    /// </summary>
    public static TreeShape Planted(BlockPos sapling, ulong bits, TreeKind kind = TreeKind.Broadleaf)
    {
        // The sapling stands one above the surface, so the first trunk block takes the sapling's
        // place.
        int surface = sapling.Y - 1;
        return new TreeShape(sapling.X, sapling.Z, surface, surface + TrunkHeightOf(kind, bits), (byte)(bits >> 8), kind);
    }

    /// <summary>
    /// The trunk height from the tree's own bits.
    /// </summary>
    public static int TrunkHeightOf(TreeKind kind, ulong bits)
    {
        if (kind == TreeKind.Spruce)
            // 7 to 10.
            return 7 + (int)((bits >> 4) % 4);

        return 4 + (int)((bits >> 4) % 3);
    }

    /// <summary>
    /// The lowest leaf level.
    /// </summary>
    public int CrownBottom =>
        Kind == TreeKind.Spruce ? Math.Min(Top - 2, Surface + 3) : Top - 2;

    /// <summary>The highest leaf level.</summary>
    public int CrownTop => Top + 1;

    /// <summary>How many of this tree's trunk blocks the world still holds.</summary>
    public int StandingTrunk(Func<BlockPos, BlockId> getBlock)
    {
        int standing = 0;
        BlockId wood = Wood;
        // Only blocks of this tree's own wood count.
        for (int i = 0; i < TrunkHeight; i++)
            if (getBlock(TrunkBlock(i)) == wood) standing++;
        return standing;
    }

    private bool IsCornerMissing(int dx, int dz, int layerBit)
    {
        // Bit 0 is dx > 0, bit 1 is dz > 0, bit 2 the layer, e.g. dx = -2, dz = 2 on the upper
        // layer gives slot 6.
        int slot = (dx > 0 ? 1 : 0) | (dz > 0 ? 2 : 0) | layerBit;
        return (CornerMask & (1 << slot)) != 0;
    }
}
