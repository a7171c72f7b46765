using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// Darkens the view as the sky light where the camera is falls away, adapting over time the way
    /// eyes do, and hands the result to the shaders.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CaveFog : MonoBehaviour
    {
        /// <summary>
        /// A global shader value, so every material reading it sees the same darkness.
        /// </summary>
        public static readonly int DarknessProperty = Shader.PropertyToID("_EyeSkyDarkness");

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("How many light levels a second the eyes adapt by (15 is the whole range).")]
        private float _adaptLevelsPerSecond = 20f;

        private bool _started;

        public VoxelWorld World { get; set; }

        /// <summary>How dark the view is now, from 0 in full sky light to 1 with none.</summary>
        public float Darkness { get; private set; }

        /// <summary>Puts the fog on a camera, or takes over the one already there, and points it at a world.</summary>
        public static CaveFog Attach(GameObject camera, VoxelWorld world)
        {
            CaveFog fog = camera.GetComponent<CaveFog>();
            if (fog == null) fog = camera.AddComponent<CaveFog>();
            fog.World = world;
            return fog;
        }

        private void LateUpdate()
        {
            float target = 0f;
            if (World != null)
            {
                // Sky light 6 gives 1 - 6/15 = 0.6.
                target = 1f - ChunkLighting.Sky(World.GetLightAt(transform.position)) / 15f;
            }
            // The first frame takes the target at once; after that the default 20 levels a second
            // moves 20/15 ≈ 1.33 a second, the whole range in 0.75 s.
            Darkness = _started ? Mathf.MoveTowards(Darkness, target, _adaptLevelsPerSecond / 15f * Time.deltaTime) : target;
            _started = true;
            Shader.SetGlobalFloat(DarknessProperty, Darkness);
        }

        /// <summary>
        /// Clears the global so shaders are not left dark, and makes the next enable start from the
        /// target again.
        /// </summary>
        private void OnDisable()
        {
            _started = false;
            Darkness = 0f;
            Shader.SetGlobalFloat(DarknessProperty, 0f);
        }
    }
}
