using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// Gives an entity the light level of the world at a point near it,
    /// passed to all of its renderers as the shader user value.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EntityLighting : MonoBehaviour
    {
        /// <summary>Bit 8 of the user value: the renderer carries a light level of its own.</summary>
        public const uint OverrideBit = 256u;

        /// <summary>How often the renderers under the entity are looked up again, so children added later get lit.</summary>
        public const float RescanSeconds = 1f;

        private readonly List<MeshRenderer> _renderers = new List<MeshRenderer>();
        private readonly List<SkinnedMeshRenderer> _skinned = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Starting at negative infinity makes the first LateUpdate scan at once.
        /// </summary>
        private float _scannedAt = float.NegativeInfinity;
        private uint _applied;
        private bool _hasApplied;

        public VoxelWorld World { get; set; }

        /// <summary>Where the light is sampled, relative to the entity's position.</summary>
        public Vector3 SamplePoint { get; set; }

        /// <summary>The level the last update applied.</summary>
        public byte CurrentLight { get; private set; } = ChunkLighting.Pack(15, 0);

        /// <summary>The user value for a level: bit 8 set, sky light in bits 0-3 and block light in bits 4-7.</summary>
        public static uint UserValueOf(byte light)
        {
            // Sky 15 with block 3 gives 15 | (3 << 4) | 256 = 319. Each level fits in four bits, 0
            // to 15.
            return (uint)(ChunkLighting.Sky(light) | (ChunkLighting.Block(light) << 4)) | OverrideBit;
        }

        /// <summary>
        /// Puts one on the target if it does not have one yet, and points it at
        /// the world and the sample point.
        /// </summary>
        public static EntityLighting Attach(GameObject target, VoxelWorld world, Vector3 samplePoint)
        {
            if (!target.TryGetComponent(out EntityLighting lighting))
            {
                lighting = target.AddComponent<EntityLighting>();
            }

            lighting.World = world;
            lighting.SamplePoint = samplePoint;
            return lighting;
        }

        private void LateUpdate()
        {
            if (World == null)
            {
                return;
            }

            // Children can be added under the entity after it first runs, so
            // the renderers are looked up again now and then rather than every
            // frame.
            bool rescan = false;
            // Unscaled time keeps rescans going while the game's time scale is zero.
            if (Time.unscaledTime - _scannedAt >= RescanSeconds)
            {
                _scannedAt = Time.unscaledTime;
                // These calls refill the lists. Inactive children are included so they are already
                // lit when switched on.
                GetComponentsInChildren(true, _renderers);
                GetComponentsInChildren(true, _skinned);
                rescan = true;
            }

            byte light = World.GetLightAt(transform.position + SamplePoint);
            uint value = UserValueOf(light);

            // After a rescan the value is applied even if unchanged, because newly found renderers
            // have not had it yet.
            if (_hasApplied && value == _applied && !rescan)
            {
                return;
            }

            CurrentLight = light;
            _applied = value;
            _hasApplied = true;
            foreach (MeshRenderer renderer in _renderers)
            {
                // A renderer destroyed since the last scan stays in the list as null until the
                // next rescan.
                if (renderer != null)
                {
                    renderer.SetShaderUserValue(value);
                }
            }

            foreach (SkinnedMeshRenderer renderer in _skinned)
            {
                if (renderer != null)
                {
                    renderer.SetShaderUserValue(value);
                }
            }
        }
    }
}
