namespace VoxelGame.Player
{
    /// <summary>Motion signals a body exposes beyond its position, for the rig that draws it to read.</summary>
    public interface ICharacterMotion
    {
        /// <summary>
        /// Only signals for the drawing rig are here; position comes from elsewhere.
        /// </summary>
        float HorizontalSpeed { get; }
        float WalkSpeed { get; }
        bool IsGrounded { get; }
        float VerticalSpeed { get; }
    }
}
