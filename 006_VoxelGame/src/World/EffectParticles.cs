using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelGame.World
{
    /// <summary>
    /// Runs pooled particle systems whose particles each pick one of the
    /// system's meshes when they are added to a burst.
    ///
    /// A pooled system is reused rather than rebuilt. When one is taken back
    /// out of the pool, its renderer gets the material and meshes of the new
    /// burst, and the ground plane its particles collide with is moved to the
    /// new ground height.
    /// </summary>
    public sealed class EffectParticles
    {
        private readonly Transform _parent;
        /// <summary>
        /// One buffer is shared by every system, so only one burst can be open at a time, between
        /// BeginBurst and EndBurst.
        /// </summary>
        private readonly ParticleSystem.Particle[] _burst;
        private ParticleSystem _bursting;
        private int _burstCount;

        /// <summary>The most meshes one system draws, and so the most kinds of piece a burst has.</summary>
        public const int MostMeshes = 4;

        /// <summary>Counts up, so every particle added gets a random seed of its own.</summary>
        private uint _seed = 1;

        private readonly List<Effect> _pool = new List<Effect>();
        private readonly List<Effect> _released = new List<Effect>();
        private readonly List<Effect> _taken = new List<Effect>();

        /// <param name="mostParticles">
        /// The most particles one system holds, and the size of the burst buffer.
        /// </param>
        public EffectParticles(Transform parent, int mostParticles)
        {
            _parent = parent;
            MostParticles = mostParticles;
            _burst = new ParticleSystem.Particle[mostParticles];
        }

        /// <summary>The capacity of each system and of a burst.</summary>
        public int MostParticles { get; }

        /// <summary>
        /// The colour the block meshes use for a flat light level, for a
        /// particle to take on.
        /// </summary>
        public static Color32 ColourOfLight(byte light)
        {
            return ChunkMeshBuilder.FlatLight(light);
        }

        /// <summary>
        /// An effect taken from the pool, or built if the pool is empty. It gets
        /// the material, the meshes, the ground its particles land on and its
        /// drag each time it is taken, because it is reused.
        /// </summary>
        public ParticleSystem Take(Material material, Mesh[] meshes, float groundY, float drag)
        {
            // A particle's mesh index picks one of these meshes, so a system needs at least one
            // and the renderer takes no more than MostMeshes.
            if (meshes == null || meshes.Length == 0 || meshes.Length > MostMeshes)
            {
                throw new ArgumentException(
                    $"A particle system draws 1 to {MostMeshes} meshes, not {(meshes == null ? 0 : meshes.Length)}.",
                    nameof(meshes));
            }

            Effect effect;
            if (_pool.Count > 0)
            {
                // Taking from the end means RemoveAt shifts nothing.
                effect = _pool[_pool.Count - 1];
                _pool.RemoveAt(_pool.Count - 1);
            }
            else
            {
                effect = Create();
            }

            // A pooled effect still holds the last burst's material, meshes, ground and drag, so
            // all four are set again here.
            effect.Renderer.sharedMaterial = material;
            effect.Renderer.SetMeshes(meshes);
            // Only the height matters, because the collision plane has no edges. X and Z stay at
            // zero.
            effect.Ground.position = new Vector3(0f, groundY, 0f);
            SetDrag(effect.System, drag);

            // Collect deactivates pooled effects, and a new one starts inactive, so it has to be
            // switched on before Play.
            effect.System.gameObject.SetActive(true);
            effect.System.Play();
            _taken.Add(effect);
            return effect.System;
        }

        /// <summary>
        /// How quickly a system's particles lose their speed.
        /// </summary>
        public static void SetDrag(ParticleSystem system, float drag)
        {
            // The module is a handle onto the system, so setting drag on this local copy changes
            // the system.
            ParticleSystem.LimitVelocityOverLifetimeModule module = system.limitVelocityOverLifetime;
            module.drag = new ParticleSystem.MinMaxCurve(drag);
        }

        /// <summary>
        /// Reads the system's live particles into the burst buffer, so the
        /// particles added after this join them until EndBurst writes them back.
        /// </summary>
        public void BeginBurst(ParticleSystem system)
        {
            _bursting = system;
            // Reading the live particles first keeps them. EndBurst's SetParticles replaces the
            // system's whole set, so without this read the particles already flying would vanish.
            _burstCount = system.GetParticles(_burst);
        }

        /// <summary>
        /// Adds a particle to the burst. Once the buffer holds MostParticles,
        /// further particles are dropped.
        /// </summary>
        public void Add(Vector3 position, Vector3 velocity, Vector3 size, float life, int mesh, Vector3 rotation, Color32 colour)
        {
            // The count includes the live particles read in BeginBurst, so a nearly full system
            // leaves little room for new pieces.
            if (_burstCount >= MostParticles)
            {
                return;
            }

            // The seed counter wraps to 0 after uint.MaxValue. Per-particle random choices, such
            // as the spin picked between -6 and 6, come from it.
            var particle = new ParticleSystem.Particle
            {
                position = position,
                velocity = velocity,
                startSize3D = size,
                startLifetime = life,
                remainingLifetime = life,
                rotation3D = rotation,
                startColor = colour,
                randomSeed = _seed++,
            };
            // This index must be below the number of meshes given to Take for this system.
            particle.SetMeshIndex(mesh);
            _burst[_burstCount++] = particle;
        }

        public void EndBurst()
        {
            // This writes the first _burstCount entries as the system's complete particle set. It
            // must follow BeginBurst on the same system.
            _bursting.SetParticles(_burst, _burstCount);
            _bursting = null;
        }

        /// <summary>
        /// Let go of a burst and stop its emitter. Its particles keep going until
        /// their lifetime runs out.
        /// </summary>
        public void Release(ParticleSystem system)
        {
            // A system that this pool did not hand out, or that was already released, is found
            // nowhere and left alone.
            for (int i = 0; i < _taken.Count; i++)
            {
                if (_taken[i].System != system)
                {
                    continue;
                }

                // StopEmitting leaves the live particles to finish their lifetimes. The system
                // goes back to the pool only once Collect sees it empty.
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _released.Add(_taken[i]);
                _taken.RemoveAt(i);
                return;
            }
        }

        /// <summary>
        /// Returns the released systems whose particles have all gone to the
        /// pool, deactivated.
        /// </summary>
        public void Collect()
        {
            // Walking backwards lets RemoveAt run without skipping the next entry.
            for (int i = _released.Count - 1; i >= 0; i--)
            {
                Effect effect = _released[i];
                // Passing false checks this system alone and not its children.
                if (effect.System.IsAlive(false))
                {
                    continue;
                }

                effect.System.gameObject.SetActive(false);
                _released.RemoveAt(i);
                _pool.Add(effect);
            }
        }

        /// <summary>
        /// This counts systems still playing and systems released but not yet empty. Pooled, idle
        /// systems are not counted.
        /// </summary>
        public int InUse => _taken.Count + _released.Count;

        public void Destroy()
        {
            // Destroying the holder also destroys the Ground child, so nothing else needs
            // destroying.
            void Destroy(Effect effect)
            {
                UnityEngine.Object.Destroy(effect.System.gameObject);
            }

            foreach (Effect effect in _pool) { Destroy(effect); }
            foreach (Effect effect in _taken) { Destroy(effect); }
            foreach (Effect effect in _released) { Destroy(effect); }
            // The lists are emptied so no destroyed effect is handed out again.
            _pool.Clear();
            _taken.Clear();
            _released.Clear();
        }

        private sealed class Effect
        {
            public ParticleSystem System;
            public ParticleSystemRenderer Renderer;
            public Transform Ground;
        }

        private Effect Create()
        {
            var holder = new GameObject("Effect Particles");
            holder.transform.SetParent(_parent, false);
            // The holder is inactive before the ParticleSystem is added, so nothing plays until
            // Take has configured it and switched it on.
            holder.SetActive(false);

            ParticleSystem ps = holder.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            // Looping keeps the system playing between bursts until Release stops it. Only then
            // can IsAlive turn false.
            main.loop = true;
            // Particles must age and die even off screen, or Collect could wait for ever on an
            // unseen system.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // World space, because Add takes world positions and the pieces must not follow the
            // holder.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSize3D = true;
            main.startRotation3D = true;
            main.gravityModifier = 1f;
            // This matches the burst buffer, so SetParticles never gets more than the system
            // holds.
            main.maxParticles = MostParticles;

            ParticleSystem.EmissionModule emission = ps.emission;
            // With emission and shape off, particles come only from Add.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;

            ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // A limit this high never binds; the drag set through SetDrag is
            // what slows the particles.
            limit.limit = new ParticleSystem.MinMaxCurve(1000f);

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // A piece keeps full size for the first 75% of its life, then shrinks to nothing. A
            // 2-second piece starts shrinking at 1.5 s.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(0.75f, 1f),
                new Keyframe(1f, 0f)));

            // A random spin on each axis, so the pieces tumble differently.
            ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
            rotation.enabled = true;
            rotation.separateAxes = true;
            rotation.x = new ParticleSystem.MinMaxCurve(-6f, 6f);
            rotation.y = new ParticleSystem.MinMaxCurve(-6f, 6f);
            rotation.z = new ParticleSystem.MinMaxCurve(-6f, 6f);

            // The particles land on a collision plane that follows this
            // object, which Take moves to the ground's height.
            var ground = new GameObject("Ground").transform;
            ground.SetParent(holder.transform, false);

            ParticleSystem.CollisionModule collision = ps.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.Planes;
            collision.SetPlane(0, ground);
            // Dampen 1 with bounce 0 stops a piece dead on the ground. Lifetime loss 0 means
            // landing does not shorten its life.
            collision.dampen = new ParticleSystem.MinMaxCurve(1f);
            collision.bounce = new ParticleSystem.MinMaxCurve(0f);
            collision.lifetimeLoss = new ParticleSystem.MinMaxCurve(0f);
            collision.radiusScale = 0.5f;

            ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.alignment = ParticleSystemRenderSpace.World;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            renderer.enableGPUInstancing = false;

            return new Effect { System = ps, Renderer = renderer, Ground = ground };
        }

        /// <summary>An axis-aligned box whose faces share a part of an atlas.</summary>
        public static Mesh Cube(Rect uv, string name)
        {
            // Halving puts the corners at ±0.5, so the box is one unit across, centred on the
            // origin.
            Vector3 P(float x, float y, float z) => new Vector3(x * 0.5f, y * 0.5f, z * 0.5f);

            var vertices = new List<Vector3>(24);
            var normals = new List<Vector3>(24);
            var uvs = new List<Vector2>(24);
            var triangles = new List<int>(36);

            void Face(Vector3 normal, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int i = vertices.Count;
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                vertices.Add(d);
                for (int q = 0; q < 4; q++)
                {
                    normals.Add(normal);
                }

                // Each face maps the whole atlas rectangle, in the same corner order as a, b, c
                // and d.
                uvs.Add(new Vector2(uv.xMin, uv.yMin));
                uvs.Add(new Vector2(uv.xMin, uv.yMax));
                uvs.Add(new Vector2(uv.xMax, uv.yMax));
                uvs.Add(new Vector2(uv.xMax, uv.yMin));

                // Each face is two triangles, (a, b, c) and (a, c, d). The corner order passed to
                // Face sets which side faces out.
                triangles.Add(i);
                triangles.Add(i + 1);
                triangles.Add(i + 2);
                triangles.Add(i);
                triangles.Add(i + 2);
                triangles.Add(i + 3);
            }

            Face(Vector3.forward, P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1));
            Face(Vector3.back, P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1));
            Face(Vector3.right, P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1));
            Face(Vector3.left, P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1));
            Face(Vector3.up, P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1));
            Face(Vector3.down, P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1));

            // White vertex colours, so the particle's own colour decides.
            var colours = new List<Color32>(24);
            // 24 is 6 faces times 4 corners. Corners are not shared, so each face keeps its own
            // flat normal.
            for (int i = 0; i < 24; i++)
            {
                colours.Add(new Color32(255, 255, 255, 255));
            }

            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colours);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
