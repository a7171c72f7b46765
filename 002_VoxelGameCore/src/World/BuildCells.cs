using System;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// Resolves a cell of a shaped building stone to the stone it is built of.
    /// </summary>
    /// <remarks>
    /// A shaped stone covering several cells is stored as itself in one cell only, the cell
    /// it was set in, with its rotation in the low bits of the block state. Every other cell
    /// it covers holds a <see cref="BlockId.BuildPart"/> block whose state stores the offset
    /// from that cell to the stone's own cell. The stone is found from either kind of cell.
    /// </remarks>
    public static class BuildCells
    {
        /// <summary>
        /// The stone covering a cell and the cell it is built from.
        /// </summary>
        /// <remarks>
        /// <paramref name="position"/> is returned unchanged when it is not a part, so any
        /// block stands in as its own stone. A part is resolved through the offset its state
        /// holds to a stone that covers that cell. A part whose stone is gone, or no longer
        /// covers the cell, resolves to no shape.
        /// </remarks>
        public static bool TryResolve(IBlockView view, BlockPos position, out BlockPos main, out BuildShape shape, out int turn)
        {
            // The null check comes before the first read, so a missing view fails here and not
            // partway through resolving.
            if (view == null) throw new ArgumentNullException(nameof(view));

            BlockId block = view.GetBlock(position);
            main = position;
            if (block == BlockId.BuildPart)
            {
                // The part stores where its stone is, not which: the stone is read through the
                // block at that cell rather than trusted.
                if (!BuildShape.TryGetOffset(view.GetState(position), out BlockPos offset))
                    return Fail(out shape, out turn);

                // The stored offset runs from the stone's cell to this part, so it is subtracted:
                // a part at (10, 5, 3) holding (1, 0, 0) resolves to (9, 5, 3).
                main = new BlockPos(position.X - offset.X, position.Y - offset.Y, position.Z - offset.Z);
                // This needs both a shape at that cell and a shape that covers this offset in its
                // turn. Otherwise shape and turn are cleared, though main keeps the computed cell.
                return TryShapeAt(view, main, out shape, out turn)
                       && shape.HasPart(turn, offset)
                    ? true
                    : Fail(out shape, out turn);
            }
            return TryShapeAt(view, position, out shape, out turn);
        }

        /// <summary>
        /// The port of the part at a cell on a face.
        /// </summary>
        /// <remarks>
        /// Reads the part through the shape of the stone it belongs to. A cell not covered by
        /// a shaped stone connects on any face.
        /// </remarks>
        public static BuildPort PortTowards(IBlockView view, BlockPos position, BlockPos face)
        {
            return TryResolve(view, position, out BlockPos main, out BuildShape shape, out int turn)
                ? shape.PortAt(turn, position - main, face)
                : BuildPort.Any;
        }

        /// <summary>
        /// The main cell of the shaped stone covering a cell.
        /// </summary>
        /// <remarks>
        /// A cell not covered by a shaped stone resolves to itself.
        /// </remarks>
        public static BlockPos MainOf(IBlockView view, BlockPos position)
        {
            // A part that fails to resolve leaves main at the cell it pointed to, so on failure
            // this returns the position itself.
            return TryResolve(view, position, out BlockPos main, out _, out _)
                ? main
                : position;
        }

        /// <summary>
        /// The block of the stone covering a cell.
        /// </summary>
        public static BlockId BlockOf(IBlockView view, BlockPos position)
        {
            // On failure the cell's own block is returned, which for a part that fails to resolve
            // is BuildPart.
            return TryResolve(view, position, out BlockPos main, out _, out _)
                ? view.GetBlock(main)
                : view.GetBlock(position);
        }

        /// <summary>
        /// The quarter turns of a shaped stone's rotation.
        /// </summary>
        public static int TurnOf(byte state)
        {
            // Only the two low bits are read, giving 0 to 3; state 6 gives turn 2.
            return state & 3;
        }

        /// <summary>
        /// Whether a cell is kept open by a shaped stone in reach.
        /// </summary>
        /// <remarks>
        /// Reach is the catalog's, in <see cref="BlockCatalog.OpenReachSide"/>,
        /// <see cref="BlockCatalog.OpenReachBelow"/> and <see cref="BlockCatalog.OpenReachAbove"/>.
        /// </remarks>
        public static bool IsKeptOpen(IBlockView view, BlockPos cell)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));

            BlockCatalog blocks = view.Blocks;
            if (!blocks.HasOpenCells) return false;

            int side = blocks.OpenReachSide;
            // Stones are sought from OpenReachAbove rows below the cell to OpenReachBelow rows
            // above it, so each reach is measured from the stone.
            for (int dy = -blocks.OpenReachAbove; dy <= blocks.OpenReachBelow; dy++)
            {
                int y = cell.Y + dy;
                if (!view.Heights.Contains(y)) continue;

                for (int south = -side; south <= side; south++)
                for (int east = -side; east <= side; east++)
                {
                    // The cell itself is skipped, so the stone in it is not asked to keep its own
                    // cell open.
                    if (east == 0 && dy == 0 && south == 0) continue;
                    BlockPos other = new BlockPos(cell.X + east, y, cell.Z + south);
                    // Only cells holding a shaped stone are asked. cell - other is the cell's
                    // offset from that stone, read in the stone's turn.
                    if (TryShapeAt(view, other, out BuildShape shape, out int turn)
                        && shape.HasOpen(turn, cell - other))
                        return true;
                }
            }
            return false;
        }

        private static bool TryShapeAt(IBlockView view, BlockPos position, out BuildShape shape, out int turn)
        {
            shape = view.Blocks.BuildShapeOf(view.GetBlock(position));
            turn = shape != null ? TurnOf(view.GetState(position)) : 0;
            return shape != null;
        }

        private static bool Fail(out BuildShape shape, out int turn)
        {
            shape = null;
            turn = 0;
            return false;
        }
    }
}
