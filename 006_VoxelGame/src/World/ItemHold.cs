/*
 * Names two ways an item can be held: lying or as a tool.
 */
using UnityEngine;

namespace VoxelGame.World
{
    public enum ItemHold
    {
        Lying,
        Tool
    }
}
