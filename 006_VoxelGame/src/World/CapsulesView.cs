using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using VoxelGame.Networking;

namespace VoxelGame.World
{
    /// <summary>
    /// Shows a capsule running along the tube route from each station the server reports. The server
    /// says how far along its route each one is and how fast (<see cref="CapsulesEvent"/>). Every frame
    /// the client moves it on from there and places it along the route, hiding it while the route does
    /// not work.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CapsulesView : GameConnectionListener
    {
        /// <summary>
        /// One per station the server reports, keyed by that station in _capsules.
        /// </summary>
        private class Capsule
        {
            public GameObject Root;
            public MeshRenderer Renderer;

            /// <summary>Its route, gathered again only when the tubes around it may have changed.</summary>
            public TubeRoute Route;

            /// <summary>Where along it is, by the server's word: thousandths of a tube and how fast it goes.</summary>
            public int Progress;
            public int Speed;

            /// <summary>When those arrived, so each frame moves on from the last word.</summary>
            public float ToldAt;
            /// <summary>
            /// Starts at -1 so the first reading that is not -1 counts as a change and reaches the
            /// renderer.
            /// </summary>
            public int Light = -1;
        }

        /// <summary>
        /// Matches the mesh built in MeshOf: the caps reach ±0.21875 along the axis, 0.4375 end to
        /// end.
        /// </summary>
        public const float Length = 0.4375f;

        /// <summary>
        /// The body and caps are 0.25 across; the rings stand out a little further, at 0.28125.
        /// </summary>
        public const float Thickness = 0.25f;

        /// <summary>
        /// How often, in unscaled seconds, each capsule's light is read again.
        /// </summary>
        private const float RefreshSeconds = 0.25f;

        private VoxelWorld _world;
        private readonly Dictionary<BlockPos, Capsule> _capsules = new Dictionary<BlockPos, Capsule>();
        /// <summary>
        /// Reused by every report to avoid new sets and lists; _gone exists because _capsules
        /// cannot lose keys while its keys are being walked.
        /// </summary>
        private readonly HashSet<BlockPos> _told = new HashSet<BlockPos>();
        private readonly List<BlockPos> _gone = new List<BlockPos>();
        private Mesh _mesh;
        private Material _material;
        private Texture2D _texture;
        private float _refreshAt;
        /// <summary>
        /// Set by world events and by each report; LateUpdate gathers every route at most once a
        /// frame, however many changes came in.
        /// </summary>
        private bool _routesStale;

        /// <summary>Watches the world this one follows and keeps a capsule round each of its stations; a view already there is taken over.</summary>
        public static CapsulesView Attach(VoxelWorld world)
        {
            CapsulesView view = world.GetComponent<CapsulesView>();
            if (view == null) view = world.gameObject.AddComponent<CapsulesView>();
            view.Follow(world);
            return view;
        }

        /// <summary>Every capsule the server has said is out, whether or not this one is switched on just now.</summary>
        public int CapsuleCount => _capsules.Count;

        /// <summary>How many times the routes of all capsules have been gathered again.</summary>
        public int RouteGatherings { get; private set; }

        private void Follow(VoxelWorld world)
        {
            // Following the same world again would subscribe its handlers twice.
            if (_world == world) return;
            Unfollow();
            _world = world;
            if (_world == null) return;
            _world.BlockReplaced += OnBlockReplaced;
            _world.ChunkUnloaded += OnChunkComeOrGone;
            _world.ChunkLightChanged += OnChunkComeOrGone;
            // No route fits the new world yet, so all are gathered on the next frame.
            _routesStale = true;
        }

        private void Unfollow()
        {
            if (_world == null) return;
            _world.BlockReplaced -= OnBlockReplaced;
            _world.ChunkUnloaded -= OnChunkComeOrGone;
            _world.ChunkLightChanged -= OnChunkComeOrGone;
            _world = null;
        }

        /// <summary>
        /// Only a block that was or now is part of a tube can change a route.
        /// </summary>
        private void OnBlockReplaced(BlockPos position, BlockId before, BlockId now, int playerId)
        {
            // With no capsules there is nothing to reroute, and the next report marks routes stale
            // anyway.
            if (_capsules.Count == 0) return;
            if (TubeGrid.IsPart(_world.Blocks, before) || TubeGrid.IsPart(_world.Blocks, now)) _routesStale = true;
        }

        /// <summary>
        /// Shared by unloads and light changes: either may change what TubeGrid.Gather finds.
        /// </summary>
        private void OnChunkComeOrGone(ChunkPos chunk)
        {
            if (_capsules.Count > 0) _routesStale = true;
        }

        /// <summary>
        /// Where the capsule of a station is and whether it is shown just now.
        /// </summary>
        public bool TryGetCapsule(BlockPos station, out Vector3 position, out bool shown)
        {
            // The outs are set first so a false return leaves them at their defaults.
            position = default;
            shown = false;
            if (!_capsules.TryGetValue(station, out Capsule capsule)) return false;
            position = capsule.Root.transform.position;
            shown = capsule.Root.activeSelf;
            return true;
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            if (!(gameEvent is CapsulesEvent report)) return;
            // Create needs _world.Looks for its material, so a report arriving before it exists is
            // dropped whole, creating no capsules.
            if (_world == null || _world.Looks == null) return;

            // Any capsule whose station is missing from this report is removed below; a station
            // named twice keeps the last progress and speed.
            _told.Clear();
            foreach (CapsuleNews news in report.Capsules)
            {
                _told.Add(news.Station);
                if (!_capsules.TryGetValue(news.Station, out Capsule capsule))
                {
                    capsule = Create(news.Station);
                    _capsules.Add(news.Station, capsule);
                }
                capsule.Progress = news.Progress;
                capsule.Speed = news.Speed;
                // Scaled time, the same clock LateUpdate moves the capsule on by.
                capsule.ToldAt = Time.time;
            }

            // Collected first, then removed, because a dictionary cannot change while it is being
            // walked.
            _gone.Clear();
            foreach (BlockPos station in _capsules.Keys)
            {
                if (!_told.Contains(station)) _gone.Add(station);
            }
            foreach (BlockPos station in _gone)
            {
                Destroy(_capsules[station].Root);
                _capsules.Remove(station);
            }

            // Forces a light reading on the next frame so new capsules are lit at once.
            _refreshAt = 0f;
            // New capsules have no route yet, and the report may follow tube changes.
            _routesStale = true;
        }

        private void LateUpdate()
        {
            if (_world == null || _capsules.Count == 0) return;

            // Unscaled time keeps the light refresh at its pace whatever the time scale.
            bool counted = Time.unscaledTime >= _refreshAt;
            if (counted) _refreshAt = Time.unscaledTime + RefreshSeconds;
            bool rerouted = _routesStale;
            // Cleared before the loop: one flag covers every capsule this frame.
            _routesStale = false;
            if (rerouted) RouteGatherings++;

            foreach (KeyValuePair<BlockPos, Capsule> pair in _capsules)
            {
                Capsule capsule = pair.Value;

                // A null route counts as not working and hides the capsule.
                if (rerouted) capsule.Route = TubeGrid.Gather(_world, pair.Key);
                TubeRoute route = capsule.Route;
                bool working = route != null && route.Works;
                if (capsule.Root.activeSelf != working) capsule.Root.SetActive(working);
                if (!working) continue;

                // Stops at the end of its route rather than running past it.
                float along = Mathf.Min(route.TargetTube + 1f,
                    (capsule.Progress + capsule.Speed * 4 * (Time.time - capsule.ToldAt)) / 1000f);
                // along is in tubes: Progress 1500 and Speed 50, told 2 s ago, give (1500 +
                // 50·4·2)/1000 = 1.9; Max keeps a negative result at the station.
                Place(capsule, route, Mathf.Max(0f, along));

                // The light where it is, a few times a second.
                if (!counted) continue;
                // Read at the position just set, so it matches where the capsule is drawn this
                // frame.
                int light = _world.GetLightAt(capsule.Root.transform.position);
                if (light == capsule.Light) continue;
                capsule.Light = light;
                capsule.Renderer.SetShaderUserValue(EntityLighting.UserValueOf((byte)light));
            }
        }

        private static void Place(Capsule capsule, TubeRoute route, float along)
        {
            Vector3 position = PointAlong(route, along, out Vector3 way);
            // The mesh is built along +Z, so forward is turned onto the heading; way need not be
            // unit length.
            capsule.Root.transform.SetPositionAndRotation(position,
                Quaternion.FromToRotation(Vector3.forward, way));
        }

        /// <summary>
        /// The point a given number of tubes along the route, between the centres of the tube it is on
        /// and the one before it, and the way it is heading there.
        /// </summary>
        public static Vector3 PointAlong(TubeRoute route, float along, out Vector3 way)
        {
            // Needs at least one tube. Example: along 1.9 gives onto 1, from the centre of
            // Tubes[0] to Tubes[1] at 0.9; along 0.3 runs from the station to Tubes[0]; along 0
            // clamps to 0 and sits at the station.
            int onto = Mathf.Clamp(Mathf.CeilToInt(along) - 1, 0, route.Tubes.Count - 1);
            Vector3 from = Centre(onto == 0 ? route.Station : route.Tubes[onto - 1]);
            Vector3 towards = Centre(route.Tubes[onto]);

            way = towards - from;
            // Clamp01 holds a value past the last tube at that tube's centre.
            return Vector3.Lerp(from, towards, Mathf.Clamp01(along - onto));
        }

        /// <summary>The middle of a block.</summary>
        private static Vector3 Centre(BlockPos block) => new Vector3(block.X + 0.5f, block.Y + 0.5f, block.Z + 0.5f);

        private Capsule Create(BlockPos station)
        {
            // All capsules share one mesh and one material, built on first use.
            GameObject root = new GameObject($"Capsule {station}",
                typeof(MeshFilter), typeof(MeshRenderer));
            root.transform.SetParent(transform, false);
            root.GetComponent<MeshFilter>().sharedMesh = MeshOf();

            MeshRenderer renderer = root.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = MaterialOf();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Hidden until LateUpdate finds a working route.
            root.SetActive(false);

            return new Capsule { Root = root, Renderer = renderer };
        }

        /// <summary>
        /// Five boxes along the capsule's axis, each coloured from one pixel of the texture: the body,
        /// a cap at either end, and a wider ring near either end.
        /// </summary>
        private Mesh MeshOf()
        {
            if (_mesh != null) return _mesh;

            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();

            void Box(float across, float from, float to, int colour)
            {
                float half = across / 2f;
                // Points at the middle of one of the three texture pixels: colour 1 gives (1 +
                // 0.5) / 3 = 0.5.
                Vector2 uv = new Vector2((colour + 0.5f) / 3f, 0.5f);

                void Face(Vector3 normal, params Vector3[] corners)
                {
                    int first = vertices.Count;
                    for (int i = 0; i < corners.Length; i++)
                    {
                        vertices.Add(corners[i]);
                        normals.Add(normal);
                        uvs.Add(uv);
                    }
                    // Two triangles per quad; the corners passed to Face are ordered so both wind
                    // the same way.
                    triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
                    triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
                }

                // x and y of ±1 reach the box's sides at ±half; far picks the 'to' end, else the
                // 'from' end.
                Vector3 P(float x, float y, bool far) => new Vector3(x * half, y * half, far ? to : from);

                Face(Vector3.forward, P(1, -1, true), P(1, 1, true), P(-1, 1, true), P(-1, -1, true));
                Face(Vector3.back, P(-1, -1, false), P(-1, 1, false), P(1, 1, false), P(1, -1, false));
                Face(Vector3.right, P(1, -1, false), P(1, 1, false), P(1, 1, true), P(1, -1, true));
                Face(Vector3.left, P(-1, -1, true), P(-1, 1, true), P(-1, 1, false), P(-1, -1, false));
                Face(Vector3.up, P(-1, 1, false), P(-1, 1, true), P(1, 1, true), P(1, 1, false));
                Face(Vector3.down, P(-1, -1, true), P(-1, -1, false), P(1, -1, false), P(1, -1, true));
            }

            // Body from -0.171875 to 0.171875, caps on to ±0.21875, rings between ±0.09375 and
            // ±0.125.
            Box(0.25f, -0.171875f, 0.171875f, 0);
            Box(0.25f, -0.21875f, -0.171875f, 1);
            Box(0.25f, 0.171875f, 0.21875f, 1);
            Box(0.28125f, -0.125f, -0.09375f, 2);
            Box(0.28125f, 0.09375f, 0.125f, 2);

            Color32[] colours = new Color32[vertices.Count];
            for (int i = 0; i < colours.Length; i++) colours[i] = new Color32(255, 0, 255, 255);

            _mesh = new Mesh { name = "Capsule" };
            _mesh.SetVertices(vertices);
            _mesh.SetNormals(normals);
            _mesh.SetUVs(0, uvs);
            _mesh.SetColors(colours);
            _mesh.SetTriangles(triangles, 0);
            _mesh.RecalculateBounds();
            return _mesh;
        }

        private Material MaterialOf()
        {
            if (_material != null) return _material;

            // One pixel per colour index used in Box; point filtering and clamping stop
            // neighbouring pixels bleeding into each other.
            _texture = new Texture2D(3, 1, TextureFormat.RGBA32, false) { name = "Capsule Brass" };
            _texture.filterMode = FilterMode.Point;
            _texture.wrapMode = TextureWrapMode.Clamp;
            _texture.SetPixels32(new[] { TubePostLooks.Brass, TubePostLooks.CopperCap, TubePostLooks.Felt });
            // The CPU copy is dropped, so its pixels cannot be read or changed afterwards.
            _texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            // Needs _world.Looks, which OnGameEvent checks before any capsule is created.
            _material = new Material(_world.Looks.ModelMaterial) { name = "Capsule", mainTexture = _texture };
            return _material;
        }

        protected override void OnDestroy()
        {
            // The mesh, material and texture were made at run time and are not freed with the
            // GameObject, so each is destroyed here.
            foreach (Capsule capsule in _capsules.Values) Destroy(capsule.Root);
            _capsules.Clear();
            if (_mesh != null) Destroy(_mesh);
            if (_material != null) Destroy(_material);
            if (_texture != null) Destroy(_texture);
            Unfollow();
            base.OnDestroy();
        }
    }
}
