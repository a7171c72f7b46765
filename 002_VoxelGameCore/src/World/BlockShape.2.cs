namespace VoxelGame.Core.World;

// How a block fills its cell, for the renderer, the collider and the
// selection outline.
public enum BlockShape : byte
{
    /// <summary>
    /// Cube is 0, the shape of an unset BlockShape.
    /// </summary>
    Cube,
    Stairs,
    Torch,
    Sapling,
    Layer,
    Shaft,
    Pipe,
    Tap
}
