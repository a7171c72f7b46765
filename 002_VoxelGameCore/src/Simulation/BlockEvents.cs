using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    public sealed class BlockChangedEvent : IGameEvent
    {
        public BlockChangedEvent(BlockPos position, BlockId block, int playerId = 0, byte state = 0)
        {
            Position = position;
            Block = block;
            PlayerId = playerId;
            State = state;
        }

        /// <summary>What the cell carries besides its block.</summary>
        public byte State { get; }

        public int PlayerId { get; }
        public BlockPos Position { get; }
        public BlockId Block { get; }
    }

    /// <summary>
    /// What <see cref="BlockChangesEvent"/> carries per cell.
    /// </summary>
    public readonly struct CellChange : IEquatable<CellChange>
    {
        public CellChange(ushort index, BlockId block, byte state)
        {
            Index = index;
            Block = block;
            State = state;
        }

        public ushort Index { get; }
        public BlockId Block { get; }
        public byte State { get; }

        /// <summary>The cell's coordinates within its section; a
        /// <see cref="Y"/> of 0 is the bottom of the section.</summary>
        public int X => Index % 16;

        /// <summary>
        /// Index = y·256 + z·16 + x, so 291 gives x 3, z 2 and y 1.
        /// </summary>
        public int Y => Index / 256;
        public int Z => Index / 16 % 16;

        /// <summary>The index of a local position within its section.</summary>
        public static ushort IndexOf(BlockPos local) => (ushort)ChunkData.CellIndex(local.X, local.Y & 15, local.Z);

        public bool Equals(CellChange other) => Index == other.Index && Block == other.Block && State == other.State;
        public override bool Equals(object obj) => obj is CellChange c && Equals(c);
        /// <summary>
        /// Only the block's low byte reaches the hash. Equal changes still hash alike; collisions
        /// only cost lookup speed.
        /// </summary>
        public override int GetHashCode() => Index << 16 ^ (byte)Block << 8 ^ State;
    }

    /// <summary>
    /// A batch of cell changes within one section of a chunk.
    /// </summary>
    public sealed class BlockChangesEvent : IGameEvent
    {
        public BlockChangesEvent(ChunkPos chunk, int sectionY, IReadOnlyList<CellChange> cells)
        {
            Chunk = chunk;
            SectionY = sectionY;
            // Null throws, but an empty list is accepted.
            Cells = cells ?? throw new ArgumentNullException(nameof(cells));
        }

        public ChunkPos Chunk { get; }

        /// <summary>The section of <see cref="Chunk"/> the cells are part of.</summary>
        public int SectionY { get; }

        public IReadOnlyList<CellChange> Cells { get; }

        /// <summary>Where a cell is, in world coordinates.</summary>
        public BlockPos PositionOf(CellChange cell)
        {
            // Section Y is 16 cells high, so section 2 with cell Y 5 is 37 above the chunk origin.
            return VoxelMath.ChunkOrigin(Chunk) + new BlockPos(cell.X, SectionY * 16 + cell.Y, cell.Z);
        }
    }

    public sealed class ChunkDataEvent : IGameEvent
    {
        public ChunkDataEvent(ChunkData chunk)
        {
            Chunk = chunk ?? throw new ArgumentNullException(nameof(chunk));
        }

        public ChunkData Chunk { get; }
    }

    public sealed class PlayerJoinedEvent : IGameEvent
    {
        public PlayerJoinedEvent(
            int playerId,
            PlayerState state,
            string name,
            ItemId heldItem = ItemId.None)
        {
            PlayerId = playerId;
            State = state;
            // A null name becomes empty, so readers never see null.
            Name = name ?? string.Empty;
            HeldItem = heldItem;
        }

        public int PlayerId { get; }

        /// <summary>
        /// What the player holds already when it joins.
        /// </summary>
        public ItemId HeldItem { get; }

        /// <summary>
        /// The player's name; empty when none was given.
        /// </summary>
        public string Name { get; }

        public PlayerState State { get; }
    }

    /// <summary>
    /// What a player holds.
    /// </summary>
    public sealed class HeldItemEvent : IGameEvent
    {
        public HeldItemEvent(int playerId, ItemId item)
        {
            PlayerId = playerId;
            Item = item;
        }

        public int PlayerId { get; }
        public ItemId Item { get; }
    }

    /// <summary>
    /// The world's account of how a block <em>is</em> at the position a
    /// player aims at, sent to that player.
    /// </summary>
    public sealed class BlockStatusEvent : IGameEvent
    {
        public BlockStatusEvent(int playerId, BlockPos position, BlockStatus status)
        {
            PlayerId = playerId;
            Position = position;
            // A null status becomes BlockStatus.Nothing.
            Status = status ?? BlockStatus.Nothing;
        }

        public int PlayerId { get; }

        /// <summary>Where the account describes — the client's own aim.</summary>
        public BlockPos Position { get; }

        /// <summary>The account; <see cref="BlockStatus.Nothing"/> when none
        /// was given.</summary>
        public BlockStatus Status { get; }
    }

    /// <summary>
    /// A tree planted from an item: <see cref="Tree"/> is its shape, and
    /// <see cref="Planted"/> whether it was placed.
    /// </summary>
    public sealed class PlantedTreeEvent : IGameEvent
    {
        public PlantedTreeEvent(TreeShape tree, bool planted)
        {
            Tree = tree;
            Planted = planted;
        }

        public TreeShape Tree { get; }
        public bool Planted { get; }
    }

    /// <summary>
    /// The sites of the powered machines that are working.
    /// </summary>
    public sealed class MachinesWorkingEvent : IGameEvent
    {
        public MachinesWorkingEvent(IReadOnlyList<BlockPos> working)
        {
            Working = working ?? throw new ArgumentNullException(nameof(working));
        }

        /// <summary>The working sites.</summary>
        public IReadOnlyList<BlockPos> Working { get; }
    }

}
