namespace VoxelGame.Core.Simulation
{
    // The water's save data as finished bytes, carrying no reference back into anything that
    // is still running.
    public sealed class WaterRecords
    {
        public WaterRecords(byte[] header,
            System.Collections.Generic.IReadOnlyDictionary<VoxelGame.Core.World.ChunkPos, byte[]> tiles,
            System.Collections.Generic.IReadOnlyCollection<VoxelGame.Core.World.ChunkPos> removed = null)
        {
            Header = header;
            // Missing tiles or removals become empty collections, so readers need no null check.
            // The header is kept exactly as given.
            Tiles = tiles ?? new System.Collections.Generic.Dictionary<VoxelGame.Core.World.ChunkPos, byte[]>();
            Removed = removed ?? System.Array.Empty<VoxelGame.Core.World.ChunkPos>();
        }

        // The header bytes of the water's save.
        public byte[] Header { get; }

        // The bytes saved for each chunk; empty when none were given.
        public System.Collections.Generic.IReadOnlyDictionary<VoxelGame.Core.World.ChunkPos, byte[]> Tiles { get; }

        // The chunks removed from the water's save; empty when none were given.
        public System.Collections.Generic.IReadOnlyCollection<VoxelGame.Core.World.ChunkPos> Removed { get; }
    }
}
