namespace VoxelGame.Core.World;

// What a power building does with power when it runs.
public enum PowerUse : byte
{
    /// <summary>
    /// The order sets the byte values, so inserting a member shifts every later one.
    /// </summary>
    Drives, // the default
    Speeds,
    Pumps,
    Supplies, // an engine; the parameter is its own output, not a cost
    Lifts
}
