/*
 * Power kinds stored in a byte; the only members are None and Mechanical.
 */
namespace VoxelGame.Core.World;

public enum PowerKind : byte
{
    None = 0,
    Mechanical = 1,
}
