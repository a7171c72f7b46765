using UnityEngine;
using VoxelGame.App;

namespace VoxelGame.UI
{
    /// <summary>
    /// One slot in the hotbar strip.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HotbarSlotView : SlotView
    {
    }
}
