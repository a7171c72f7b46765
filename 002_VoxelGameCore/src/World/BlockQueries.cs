using System;
using System.Collections.Generic;
using VoxelGame.Core.Physics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// A world's blocks seen as shapes: what bodies collide with, what stops a look or a ray, and
    /// the same with water surfaces stopping it too (for aiming a scoop).
    /// </summary>
    public sealed class BlockQueries
    {
        private readonly IBlockView _view;

        public BlockQueries(IBlockView view)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            Collision = new Grid(view, GridKind.Collision);
            Rays = new Grid(view, GridKind.Rays);
            WaterRays = new Grid(view, GridKind.WaterRays);
        }

        /// <summary>The shapes bodies collide with.</summary>
        public IShapeGrid Collision { get; }

        /// <summary>The shapes that stop a look or a ray.</summary>
        public IShapeGrid Rays { get; }

        /// <summary>As <see cref="Rays"/>, with every water cell stopping the ray as a whole cell.</summary>
        public IShapeGrid WaterRays { get; }

        public bool Collides(BlockPos cell) => _view.Blocks.Collides(_view.GetBlock(cell));

        public bool StopsRays(BlockPos cell) => _view.Blocks.StopsRays(_view.GetBlock(cell));

        private enum GridKind
        {
            Collision,
            Rays,
            WaterRays,
        }

        private sealed class Grid : IShapeGrid
        {
            private readonly IBlockView _view;
            private readonly GridKind _kind;

            public Grid(IBlockView view, GridKind kind)
            {
                _view = view;
                _kind = kind;
            }

            public bool Occupies(BlockPos cell)
            {
                BlockId block = _view.GetBlock(cell);
                return _kind switch
                {
                    GridKind.Collision => _view.Blocks.Collides(block),
                    GridKind.WaterRays => block == BlockId.Water || _view.Blocks.StopsRays(block),
                    _ => _view.Blocks.StopsRays(block),
                };
            }

            /// <summary>Null for a whole cube, as <see cref="IShapeGrid"/> reads it.</summary>
            public IReadOnlyList<Aabb> BoxesOf(BlockPos cell)
            {
                BlockId block = _view.GetBlock(cell);
                return _kind switch
                {
                    GridKind.Collision => _view.Blocks.CollisionBoxesOf(block, _view.GetState(cell)),
                    GridKind.WaterRays when block == BlockId.Water => null,
                    _ => _view.Blocks.BoxesOf(block, _view.GetState(cell)),
                };
            }

            public bool HoldsWater(BlockPos cell) => _view.GetBlock(cell) == BlockId.Water;
        }
    }
}
