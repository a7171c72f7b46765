namespace VoxelGame.Audio {
    /// <summary>What a voxel sound is made of.</summary>
    public enum SoundMaterial {
        /// <summary>Stone, ore, sand stone and other mineral blocks.</summary>
        Stone,
        /// <summary>Wood planks and trunks.</summary>
        Wood,
        /// <summary>Soil, grass and clay.</summary>
        Dirt,
        /// <summary>Loose sand.</summary>
        Sand,
        /// <summary>Leaves and other soft foliage.</summary>
        Leaves,
        /// <summary>Glass.</summary>
        Glass,
    }
}
