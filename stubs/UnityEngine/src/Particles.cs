// Stands in for the Unity engine: ParticleSystem with its modules, and its renderer. The system
// holds the particles set on it and ages them by the clock; nothing moves or draws them.
namespace UnityEngine
{
    /// <summary>
    /// A ParticleSystem keeps the particles given to SetParticles, each with the time it was set,
    /// and drops them once their remaining lifetime has passed on Time.time. Its modules are views
    /// over one shared Settings object and store their values under keyed entries.
    /// </summary>
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        readonly List<(Particle Particle, float Born)> _particles = new();
        readonly Settings _settings = new();
        bool _playing;

        internal sealed class Settings
        {
            internal bool PlayOnAwake = true, Loop = true, StartSize3D, StartRotation3D;
            internal float GravityModifier;
            internal int MaxParticles = 1000;
            internal ParticleSystemCullingMode CullingMode;
            internal ParticleSystemSimulationSpace SimulationSpace;
            internal readonly Dictionary<string, bool> Enabled = new();
            internal readonly Dictionary<string, object> Values = new();
            internal readonly Transform[] Planes = new Transform[8];
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct Particle
        {
            public Vector3 position, velocity, startSize3D, rotation3D, angularVelocity3D;
            public float startLifetime, remainingLifetime;
            public Color32 startColor;
            public uint randomSeed;
            int _meshIndex;
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public void SetMeshIndex(int index) => _meshIndex = index;
            public int GetMeshIndex() => _meshIndex;
        }

        public abstract class Module
        {
            internal readonly Settings S;
            readonly string _key;
            internal Module(Settings s, string key) { S = s; _key = key; }
            /// <summary>
            /// Every module starts disabled here, including emission and shape, which Unity enables
            /// on a new system.
            /// </summary>
            public bool enabled { get => S.Enabled.TryGetValue(_key, out var e) && e; set => S.Enabled[_key] = value; }
            internal T Get<T>(string n) => S.Values.TryGetValue(_key + n, out var v) ? (T)v : default;
            internal void Set(string n, object v) => S.Values[_key + n] = v;
        }

        public struct MainModule
        {
            internal Settings S;
            public bool playOnAwake { get => S.PlayOnAwake; set => S.PlayOnAwake = value; }
            public bool loop { get => S.Loop; set => S.Loop = value; }
            public ParticleSystemCullingMode cullingMode { get => S.CullingMode; set => S.CullingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.SimulationSpace; set => S.SimulationSpace = value; }
            public bool startSize3D { get => S.StartSize3D; set => S.StartSize3D = value; }
            public bool startRotation3D { get => S.StartRotation3D; set => S.StartRotation3D = value; }
            /// <summary>
            /// Only the constant is kept, so a range or curve set here reads back as a plain
            /// constant, unlike Unity.
            /// </summary>
            public MinMaxCurve gravityModifier { get => S.GravityModifier; set => S.GravityModifier = value.constant; }
            public int maxParticles { get => S.MaxParticles; set => S.MaxParticles = value; }
        }

        public sealed class EmissionModule : Module { internal EmissionModule(Settings s) : base(s, "emission") { } }
        public sealed class ShapeModule : Module { internal ShapeModule(Settings s) : base(s, "shape") { } }
        public sealed class LimitVelocityOverLifetimeModule : Module
        {
            internal LimitVelocityOverLifetimeModule(Settings s) : base(s, "limit") { }
            public MinMaxCurve limit { get => Get<MinMaxCurve>("limit"); set => Set("limit", value); }
            public MinMaxCurve drag { get => Get<MinMaxCurve>("drag"); set => Set("drag", value); }
        }
        public sealed class SizeOverLifetimeModule : Module
        {
            internal SizeOverLifetimeModule(Settings s) : base(s, "size") { }
            public MinMaxCurve size { get => Get<MinMaxCurve>("size"); set => Set("size", value); }
        }
        public sealed class RotationOverLifetimeModule : Module
        {
            internal RotationOverLifetimeModule(Settings s) : base(s, "rotation") { }
            public bool separateAxes { get => Get<bool>("separate"); set => Set("separate", value); }
            public MinMaxCurve x { get => Get<MinMaxCurve>("x"); set => Set("x", value); }
            public MinMaxCurve y { get => Get<MinMaxCurve>("y"); set => Set("y", value); }
            public MinMaxCurve z { get => Get<MinMaxCurve>("z"); set => Set("z", value); }
        }
        public sealed class CollisionModule : Module
        {
            internal CollisionModule(Settings s) : base(s, "collision") { }
            public ParticleSystemCollisionType type { get => Get<ParticleSystemCollisionType>("type"); set => Set("type", value); }
            public MinMaxCurve dampen { get => Get<MinMaxCurve>("dampen"); set => Set("dampen", value); }
            public MinMaxCurve bounce { get => Get<MinMaxCurve>("bounce"); set => Set("bounce", value); }
            public MinMaxCurve lifetimeLoss { get => Get<MinMaxCurve>("loss"); set => Set("loss", value); }
            public float radiusScale { get => Get<float>("radius"); set => Set("radius", value); }
            public void SetPlane(int index, Transform plane) => S.Planes[index] = plane;
            public Transform GetPlane(int index) => S.Planes[index];
        }

        public MainModule main => new() { S = _settings };
        public EmissionModule emission => new(_settings);
        public ShapeModule shape => new(_settings);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new(_settings);
        public SizeOverLifetimeModule sizeOverLifetime => new(_settings);
        public RotationOverLifetimeModule rotationOverLifetime => new(_settings);
        public CollisionModule collision => new(_settings);

        public bool isPlaying => _playing;
        public int particleCount { get { Age(); return _particles.Count; } }

        void Age() => _particles.RemoveAll(p => Time.time - p.Born >= p.Particle.remainingLifetime);

        public void Play() => Play(true);
        /// <summary>
        /// Play only sets the flag and withChildren is ignored, so nothing is emitted, unlike
        /// Unity.
        /// </summary>
        public void Play(bool withChildren) => _playing = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behaviour)
        {
            _playing = false;
            if (behaviour == ParticleSystemStopBehavior.StopEmittingAndClear) _particles.Clear();
        }
        public void Clear() => _particles.Clear();
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { Age(); return _playing || _particles.Count > 0; }

        public int GetParticles(Particle[] particles)
        {
            Age();
            int n = Math.Min(particles.Length, _particles.Count);
            for (int i = 0; i < n; i++)
            {
                var (p, born) = _particles[i];
                p.remainingLifetime -= Time.time - born;
                particles[i] = p;
            }
            return n;
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size)
        {
            _particles.Clear();
            for (int i = 0; i < Math.Min(size, _settings.MaxParticles); i++) _particles.Add((particles[i], Time.time));
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        Mesh[] _meshes = Array.Empty<Mesh>();
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public bool enableGPUInstancing { get; set; }
        public Mesh mesh { get => _meshes.FirstOrDefault(); set => _meshes = new[] { value }; }
        public void SetMeshes(Mesh[] meshes) => _meshes = (Mesh[])meshes.Clone();
        public void SetMeshes(Mesh[] meshes, int size) => _meshes = meshes.Take(size).ToArray();
        public int GetMeshes(Mesh[] meshes) { int n = Math.Min(meshes.Length, _meshes.Length); Array.Copy(_meshes, meshes, n); return n; }
        public int meshCount => _meshes.Length;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Both memory readings come from the managed GC heap alone, while Unity's total allocated
        /// memory also counts native allocations.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().TotalCommittedBytes;
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}
