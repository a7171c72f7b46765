using UnityEngine;

namespace VoxelGame.Player {
    /// <summary>Just enough of a character controller for someone else to work
    /// out where it comes down and how fast it moves across the ground.</summary>
    public interface ICharacterMotion {
        /// <summary>The character's walking speed in metres per second,
        /// irrespective of any sprint.</summary>
        float WalkSpeed { get; }
        /// <summary>Whether the character is standing on something.</summary>
        bool IsGrounded { get; }
        /// <summary>How fast the character is moving along up, in metres per
        /// second.</summary>
        float VerticalSpeed { get; }
        /// <summary>Sideways speed of the character estimated on the last update,
        /// in metres per second.</summary>
        float HorizontalSpeed { get; }
    }
}
