using System;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The look of one block: a colour for the top, the sides and the bottom,
    /// an optional surface colour, and the pattern painted from them.
    /// </summary>
    [Serializable]
    public sealed class BlockVisual
    {
        [SerializeField]
        BlockId _id;
        [SerializeField]
        Color32 _topColor = Color.white;
        [SerializeField]
        Color32 _sideColor = Color.white;
        [SerializeField]
        Color32 _bottomColor = Color.white;
        /// <summary>
        /// Stays white until WithSurface sets it. GetColor never returns it.
        /// </summary>
        [SerializeField]
        [Tooltip("Colour of the surface: the grass on the top face and the turf along the top of the sides.")]
        Color32 _surfaceColor = Color.white;
        [SerializeField]
        [Tooltip("Draw a surface (e.g. grass) on the block where its top is open.")]
        bool _hasSurface;
        [SerializeField]
        [Tooltip("The picture painted from the colours.")]
        BlockPattern _pattern;

        /// <summary>
        /// One colour for the top, the sides and the bottom alike.
        /// </summary>
        public BlockVisual (BlockId id, Color32 color)
            : this(id, color, color, color)
        {
        }

        public BlockVisual (BlockId id, Color32 topColor, Color32 sideColor, Color32 bottomColor)
        {
            _id = id;
            _topColor = topColor;
            _sideColor = sideColor;
            _bottomColor = bottomColor;
        }

        public BlockId Id => _id;
        public bool HasSurface => _hasSurface;
        public Color32 SurfaceColor => _surfaceColor;
        public BlockPattern Pattern => _pattern;

        /// <summary>Gives the block a surface of its own in the given colour.</summary>
        public BlockVisual WithSurface (Color32 color)
        {
            // Changes this instance and returns it for chaining; no copy is made.
            _hasSurface = true;
            _surfaceColor = color;
            return this;
        }

        /// <summary>Sets the pattern painted from the block's colours.</summary>
        public BlockVisual WithPattern (BlockPattern pattern)
        {
            _pattern = pattern;
            return this;
        }

        public Color32 GetColor (BlockFace face)
        {
            switch (face)
            {
                case BlockFace.Top:
                    return _topColor;
                case BlockFace.Bottom:
                    return _bottomColor;
                // North, South, East and West all share the side colour.
                default:
                    return _sideColor;
            }
        }
    }
}
