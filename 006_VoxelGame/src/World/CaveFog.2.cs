using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    // Darkens the eye's sky with where the eye is, so that stepping down a
    // hole dims the picture.
    //
    // The level is a light level, read at the eye.
    //
    // The darkness is not set to the level, it closes on it at a pace, so a crack
    // that flickers bright does not have the picture flash with it.
    [DisallowMultipleComponent]
    public sealed class CaveFog : MonoBehaviour
    {
        public static readonly int DarknessProperty = Shader.PropertyToID("_EyeSkyDarkness");

        [SerializeField, Min(0.1f),
         Tooltip("How many light levels a second the eyes adapt by (15 is the whole range).")]
        private float _adaptLevelsPerSecond = 20f;

        private bool _started;

        public VoxelWorld World { get; set; }

        // The level of darkness over the sky, between nothing at all and full.
        public float Darkness { get; private set; }

        // Hooks itself onto the camera whose eye it is.
        public static CaveFog Attach(GameObject camera, VoxelWorld world)
        {
            var fog = camera.GetComponent<CaveFog>();
            if (fog == null) fog = camera.AddComponent<CaveFog>();
            fog.World = world;
            return fog;
        }

        private void LateUpdate()
        {
            // With no world the target stays 0, an undarkened sky.
            float target = 0f;
            if (World != null)
            {
                var at = World.GetLightAt(transform.position);
                // Darkness, not brightness.
                target = 1f - (ChunkLighting.Sky(at) / 15f);
            }
            // The most levels adapted per second, so the pace is the same at any frame rate.
            Darkness = _started
                ? Mathf.MoveTowards(Darkness, target, _adaptLevelsPerSecond / 15f * Time.deltaTime)
                : target; // do not sweep in from where the last session ended
            _started = true;
            Shader.SetGlobalFloat(DarknessProperty, Darkness);
        }

        private void OnDisable()
        {
            // Clearing the global keeps the sky from staying dark while disabled, and re-enabling
            // snaps straight to the target.
            _started = false;
            Darkness = 0f;
            Shader.SetGlobalFloat(DarknessProperty, 0f);
        }
    }
}
