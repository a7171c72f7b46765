namespace VoxelGame.Audio
{
    /// <summary>A tread touching the world.</summary>
    public enum Footfall
    {
        /// <summary>
        /// None means no tread touched the world, so no step sound plays.
        /// </summary>
        None,
        /// <summary>
        /// Step, Land and HardLand share their names with members of SoundKind.
        /// </summary>
        Step,
        Land,
        HardLand
    }

    /// <summary>Group a sound plays in.</summary>
    public enum SoundGroup
    {
        /// <summary>
        /// Effects is the only group a sound can play in.
        /// </summary>
        Effects
    }

    /// <summary>Every distinct sound the game can make.</summary>
    public enum SoundKind
    {
        Hit,
        Break,
        Place,
        Step,
        Land,
        HardLand,
        Pickup,
        ToolBreak,
        TreeFall,
        ChestOpen,
        ChestClose,
        Death,
        Swing
    }

    /// <summary>What a surface is made of.</summary>
    public enum SoundMaterial
    {
        Stone,
        Wood,
        Dirt,
        Sand,
        Leaves,
        Glass
    }
}
