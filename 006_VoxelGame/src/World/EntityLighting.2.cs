using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// Passes the world light at a non-voxel mesh to its renderers as a per-renderer shader user value, so
    /// animals, items and creatures are lit like the world around them.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EntityLighting : MonoBehaviour
    {
        /// <summary>The flag that marks the user value as set by this component.</summary>
        public const uint OverrideBit = 256u;

        /// <summary>How often the children are scanned again, so the ones a model builds later are found.</summary>
        public const float RescanSeconds = 1f;

        readonly System.Collections.Generic.List<MeshRenderer> _renderers = new System.Collections.Generic.List<MeshRenderer>();

        /// <summary>
        /// Starts at negative infinity so the first LateUpdate always scans, whatever the clock
        /// reads.
        /// </summary>
        float _scannedAt = float.NegativeInfinity;
        uint _applied;
        bool _hasApplied;

        /// <summary>What the world lights the sample point with, the value the renderers carry, refreshed at most every frame.</summary>
        public byte CurrentLight { get; private set; } = ChunkLighting.Pack(15, 0);

        /// <summary>The world lit at the point. Without one the component does nothing.</summary>
        public VoxelWorld World { get; set; }

        /// <summary>The point, relative to the game object's position, that is lit.</summary>
        public Vector3 SamplePoint { get; set; }

        /// <summary>The value a renderer receives: OverrideBit, the sky level in the low four bits and the block level in the next four.</summary>
        public static uint UserValueOf(byte light)
        {
            // Sky and block must each stay within 0..15, since a block level of 16 or more would
            // reach OverrideBit. Sky 15 and block 3 give 256 | 15 | 48 = 319.
            return (uint)(OverrideBit
                 | (uint)ChunkLighting.Sky(light)
                 | ((uint)ChunkLighting.Block(light) << 4));
        }

        /// <summary>Adds the component and points it at a world, for an object built at run time.</summary>
        public static EntityLighting Attach(GameObject target, VoxelWorld world, Vector3 samplePoint)
        {
            // DisallowMultipleComponent allows one per object, so an existing component is
            // repointed rather than a second one added.
            if (!target.TryGetComponent(out EntityLighting lighting))
                lighting = target.AddComponent<EntityLighting>();
            lighting.World = world;
            lighting.SamplePoint = samplePoint;
            return lighting;
        }

        void LateUpdate()
        {
            if (World == null) return;

            // Unscaled time, so children are still rescanned while the game is paused.
            bool rescan = Time.unscaledTime - _scannedAt >= RescanSeconds;
            if (rescan)
            {
                _scannedAt = Time.unscaledTime;
                // Takes inactive children too. The list is refilled, not appended to.
                GetComponentsInChildren(true, _renderers);
            }

            byte light = World.GetLightAt(transform.position + SamplePoint);
            uint value = UserValueOf(light);
            // A rescan always reapplies the value, so renderers it found get the value even when
            // the light held still.
            if (_hasApplied && value == _applied && !rescan)
                return;

            CurrentLight = light;
            _applied = value;
            _hasApplied = true;
            foreach (MeshRenderer renderer in _renderers)
            {
                // A renderer destroyed since the last scan compares equal to null.
                if (renderer != null)
                    renderer.SetShaderUserValue(value);
            }
        }
    }
}
