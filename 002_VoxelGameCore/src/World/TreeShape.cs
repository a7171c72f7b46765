using System;

namespace VoxelGame.Core.World;

/// <summary>Which species a tree is; each fixes its wood, foliage, sapling and growth.</summary>
public enum TreeKind : byte
{
    Broadleaf,
    Spruce,
}

/// <summary>The species table every layer switches on.</summary>
public static class Trees
{
    /// <summary>The wood block a species is made of; broadleaf wood for any other kind.</summary>
    public static BlockId WoodOf(TreeKind kind) => kind == TreeKind.Spruce ? BlockId.SpruceWood : BlockId.Wood;

    /// <summary>The foliage block a species puts on; broadleaf leaves for any other kind.</summary>
    public static BlockId FoliageOf(TreeKind kind) => kind == TreeKind.Spruce ? BlockId.SpruceNeedles : BlockId.Leaves;

    /// <summary>The sapling block of a species; the broadleaf one for any other kind.</summary>
    public static BlockId SaplingOf(TreeKind kind) => kind == TreeKind.Spruce ? BlockId.SpruceSapling : BlockId.Sapling;

    /// <summary>Whether a block is tree wood of any kind.</summary>
    public static bool IsWood(BlockId block) => block is BlockId.Wood or BlockId.SpruceWood;

    /// <summary>Whether a block is a tree's foliage of any kind.</summary>
    public static bool IsFoliage(BlockId block) => block is BlockId.Leaves or BlockId.SpruceNeedles;

    /// <summary>Whether a block is a sapling of any tree kind.</summary>
    public static bool IsSapling(BlockId block) => block is BlockId.Sapling or BlockId.SpruceSapling;

    /// <summary>The kind a tree block belongs to; broadleaf for any other block.</summary>
    public static TreeKind KindOf(BlockId block) =>
        block is BlockId.SpruceWood or BlockId.SpruceNeedles or BlockId.SpruceSapling
            ? TreeKind.Spruce
            : TreeKind.Broadleaf;

    /// <summary>Every kind, in table order, for per-species passes.</summary>
    public static readonly TreeKind[] Kinds = { TreeKind.Broadleaf, TreeKind.Spruce };
}

/// <summary>
/// The geometry of one tree, from its seed. Pure data and pure functions: every layer asks the
/// same table, so a tree's trunk, its foliage and its sapling's future growth can never drift
/// apart.
/// </summary>
/// <remarks>
/// Broadleaf crown: two 5×5 layers just under the top, each with a bit-chosen subset of the four
/// outer corners missing so the silhouette is not a perfect cube, a 3×3 layer at the top and a
/// plus-shaped cap above it.
///
/// Spruce crown: a lone tip above the top, then a plus, a 3×3 layer and another plus; below
/// that, diamonds of needles with bit-chosen trimmed corners, every third layer a 3×3 layer,
/// down to <see cref="CrownBottom"/>.
///
/// <para>
/// X and Z offsets are measured as Chebyshev distance, so <see cref="BlockAtOffset"/> returns a
/// fully useful answer anywhere in the crown's 5×5 footprint without the caller consulting
/// anything else.
/// </para>
/// </remarks>
public readonly struct TreeShape
{
    /// <summary>
    /// Horizontal reach of the crown from the trunk, read off its boxes; a stamp cannot miss a
    /// box that reaches a chunk, nor miss a seam a tree's crown crosses.
    /// </summary>
    public const int CrownRadius = 2;

    /// <summary>
    /// TrunkHeight is Top - Surface, so a Top at or below Surface gives an empty trunk.
    /// </summary>
    public TreeShape(int x, int z, int surface, int top, byte cornerMask,
                     TreeKind kind = TreeKind.Broadleaf)
    {
        X = x;
        Z = z;
        Surface = surface;
        Top = top;
        CornerMask = cornerMask;
        Kind = kind;
    }

    /// <summary>The trunk's column.</summary>
    public int X { get; }
    public int Z { get; }

    /// <summary>The open ground below the roots.</summary>
    public int Surface { get; }

    /// <summary>The top trunk block's height.</summary>
    public int Top { get; }

    /// <summary>
    /// Which of the crown's lopsided details this tree spends its extra bits on: the broadleaf
    /// layers' outer corners, the spruce's trimmed side corners.
    /// </summary>
    public byte CornerMask { get; }

    /// <summary>The species every layer of this tree is cut against.</summary>
    public TreeKind Kind { get; }

    /// <summary>The wood block this tree's trunk is made of.</summary>
    public BlockId Wood => Trees.WoodOf(Kind);

    /// <summary>The foliage block this tree's crown is made of.</summary>
    public BlockId Foliage => Trees.FoliageOf(Kind);

    /// <summary>How many trunk blocks stand above the ground; 4..6 for broadleaf, 7..10 spruce.</summary>
    public int TrunkHeight => Top - Surface;

    /// <summary>Whether this tree has a trunk block at given position.</summary>
    public bool IsTrunk(BlockPos block)
        => block.X == X && block.Z == Z && block.Y > Surface && block.Y <= Top;

    /// <summary>The trunk block a caller meshes or drops, from the ground up.</summary>
    public BlockPos TrunkBlock(int index) => new(X, Surface + 1 + index, Z);

    /// <summary>The block this tree puts at a position, or air; wood wins over foliage.</summary>
    public BlockId BlockAt(int x, int y, int z) => BlockAtOffset(x - X, y, z - Z);

    /// <summary>
    /// <see cref="BlockAt"/> by offsets from the trunk. The geometry never needs more than
    /// Chebyshev distance 2 from the trunk; anything farther is air.
    /// </summary>
    public BlockId BlockAtOffset(int dx, int y, int dz)
    {
        // Tested first, so the trunk wins over the crown layers it passes through. The broadleaf
        // layers -2..0 all hold the trunk at their centre.
        if (dx == 0 && dz == 0 && y > Surface && y <= Top) return Wood;
        int ax = Math.Abs(dx), az = Math.Abs(dz);
        // This matches the reach that Stamp loops over and TreeGenerator.GetBlock filters on.
        if (ax > CrownRadius || az > CrownRadius) return BlockId.Air;

        return Kind == TreeKind.Spruce
            ? SpruceCrown(dx, dz, ax, az, y)
            : BroadleafCrown(dx, dz, ax, az, y);
    }

    /// <summary>The broadleaf crown: two 5×5 layers under a 3×3 one, then a plus-shaped cap.</summary>
    private BlockId BroadleafCrown(int dx, int dz, int ax, int az, int y)
    {
        // d is measured up from the top trunk block: -2 and -1 are the 5×5 layers, 0 the 3×3
        // layer, 1 the cap.
        int d = y - Top;
        switch (d)
        {
            // The 5×5 box, its four outer corners coin-flipped away per layer.
            case -2 or -1:
                // The lower layer uses mask bits 0-3 and the upper one bits 4-7. Example: dx = 2,
                // dz = -2 in the upper layer reads bit 1 | 4 = 5.
                return ax == 2 && az == 2 && IsCornerMissing(dx, dz, d == -1 ? 4 : 0)
                    ? BlockId.Air : BlockId.Leaves;
            // The 3×3 top layer, with a plus-shaped cap above it.
            case 0:
                return ax <= 1 && az <= 1 ? BlockId.Leaves : BlockId.Air;
            case 1:
                return ax + az <= 1 ? BlockId.Leaves : BlockId.Air;
            default:
                return BlockId.Air;
        }
    }

    /// <summary>
    /// The spruce's conical crown: a lone tip, a plus, a 3×3 layer and another plus at the top,
    /// then diamonds with trimmed corners, every third layer a 3×3 one, down to
    /// <see cref="CrownBottom"/>.
    /// </summary>
    private BlockId SpruceCrown(int dx, int dz, int ax, int az, int y)
    {
        // Unlike the broadleaf crown, d grows downwards, and -1 is the tip. With a 7-block trunk,
        // CrownBottom is Surface + 3, so needles span d = -1..4.
        int d = Top - y; // 0 at the top trunk block.

        // Nothing below the crown's bottom or above the tip.
        if (y < CrownBottom || d < -1) return BlockId.Air;

        // inDiamond is the five-cell plus; inCross is the full 3×3 square.
        bool inDiamond = ax + az <= 1;
        bool inCross = ax <= 1 && az <= 1;
        switch (d)
        {
            case -1:
                return ax == 0 && az == 0 ? BlockId.SpruceNeedles : BlockId.Air;
            case 0 or 2:
                return inDiamond ? BlockId.SpruceNeedles : BlockId.Air;
            case 1:
                return inCross ? BlockId.SpruceNeedles : BlockId.Air;
        }

        // Below the cap: every third layer is a 3×3 one, the others wide diamonds.
        if ((d - 3) % 3 == 2) return inCross ? BlockId.SpruceNeedles : BlockId.Air;
        // Reached for d = 3, 4, 6, 7 and so on, because d = 5, 8 and so on were 3×3 layers. A
        // Manhattan reach of 3 keeps the 5×5 box's four outer corners always air.
        if (ax + az > 3) return BlockId.Air;
        // The diamond's outer corners are trimmed by the mask, alternating layer bits.
        if (ax + az == 3 && IsCornerMissing(dx, dz, (d & 1) * 4)) return BlockId.Air;
        // The trim above reads only the signs of dx and dz, so both edge cells of a quadrant, like
        // (2, 1) and (1, 2), go together. Odd d reads mask bits 4-7, even d bits 0-3.
        return BlockId.SpruceNeedles;
    }

    /// <summary>The tree a sapling at <paramref name="sapling"/> grows into.</summary>
    public static TreeShape Planted(BlockPos sapling, ulong bits, TreeKind kind = TreeKind.Broadleaf)
    {
        // The trunk starts at Surface + 1, so the sapling's own block becomes the first trunk
        // block. The bits are read as TreeGenerator reads them: bits 4 and up for height, 8-15 for
        // the corner mask.
        int surface = sapling.Y - 1;
        return new TreeShape(sapling.X, sapling.Z, surface,
                             surface + TrunkHeightOf(kind, bits), (byte)(bits >> 8), kind);
    }

    /// <summary>A species' trunk height from its seed bits.</summary>
    public static int TrunkHeightOf(TreeKind kind, ulong bits)
        => kind == TreeKind.Spruce ? 7 + (int)((bits >> 4) % 4) : 4 + (int)((bits >> 4) % 3);

    /// <summary>
    /// The bottom of the crown's boxes; <see cref="BlockAt"/> never calls a block crown below
    /// this, nor above <see cref="CrownTop"/>.
    /// </summary>
    public int CrownBottom => Kind == TreeKind.Spruce ? System.Math.Min(Top - 2, Surface + 3) : Top - 2;

    /// <summary>The top of the crown's boxes: the broadleaf cap and the spruce's lone tip.</summary>
    public int CrownTop => Top + 1;

    /// <summary>How many of the trunk's blocks are still wood of this tree's kind.</summary>
    public int StandingTrunk(System.Func<BlockPos, BlockId> getBlock)
    {
        int standing = 0;
        BlockId kind = Wood;
        // Counts matching blocks anywhere along the trunk, not a run from the ground. Wood of the
        // other species does not count, and an empty trunk gives 0.
        for (int i = 0; i < TrunkHeight; i++)
            if (getBlock(TrunkBlock(i)) == kind) standing++;
        return standing;
    }

    /// <summary>
    /// Whether an outer corner of the horizontal 5×5 box is missing: two bits name the corner,
    /// a third picks a layer. Defaults of zero put every corner back, reducing both shapes to
    /// complete boxes and plusses.
    /// </summary>
    private bool IsCornerMissing(int dx, int dz, int layerBit)
    {
        // corner is 0..7: bit 0 for positive dx, bit 1 for positive dz, plus 4 for the second
        // layer set. A dx or dz of 0 counts as the negative side.
        int corner = (dx > 0 ? 1 : 0) | (dz > 0 ? 2 : 0) | layerBit;
        // A mask of 0 removes nothing.
        return (CornerMask & (1 << corner)) != 0;
    }
}
