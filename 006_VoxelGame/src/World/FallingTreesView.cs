/*
 * Draws felled trees as detached, turning meshes. When a tree-fell event arrives, the world's
 * current blocks for that tree's trunk and crown are copied into a private chunk. That chunk is
 * meshed by the world's own mesh builder and shifted so the fall axis becomes the model origin.
 * Each frame, LateUpdate places every falling tree by its motion's rotation and scale, relights it
 * when the light above its crown changes, and fires particle bursts in order: chips at the cut,
 * leaves at impact, then chips and leaves as it comes apart. Finished trees are hidden, their
 * particle systems released, and their objects pooled for the next fall.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using VoxelGame.Networking;

namespace VoxelGame.World
{
    /// <summary>
    /// Falling trees being drawn. Each is copied from the world's blocks into a detached mesh built by the
    /// world's own mesher, turned about its stump, and throws chips and leaves as it goes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FallingTreesView : GameConnectionListener
    {
        static readonly Vector3 ChipSize = new Vector3(0.14f, 0.1f, 0.18f);
        static readonly Vector3 LeafSize = new Vector3(0.26f, 0.03f, 0.22f);
        /// <summary>
        /// Worked out once when the type is first used; it sizes the shared particle pool when that
        /// pool is first created.
        /// </summary>
        static readonly int MostParticles = Biggest();

        /// <summary>
        /// A tree moves from _pool (hidden, reusable GameObject and mesh) to _falling when shown,
        /// and back when its motion is gone.
        /// </summary>
        readonly List<FallingTree> _falling = new List<FallingTree>();
        readonly List<FallingTree> _pool = new List<FallingTree>();
        /// <summary>
        /// Scratch list of the cells Build keeps; cleared at the start of every build.
        /// </summary>
        readonly List<BlockPos> _taken = new List<BlockPos>();
        /// <summary>
        /// Chip and leaf meshes per block; destroyed and cleared whenever the world's looks object
        /// is replaced, since they are cut from its atlas.
        /// </summary>
        readonly Dictionary<BlockId, Mesh[]> _pieces = new Dictionary<BlockId, Mesh[]>();
        /// <summary>
        /// A fixed seed, so the same sequence of falls draws the same sequence of random values.
        /// </summary>
        readonly System.Random _random = new System.Random(5);
        VoxelWorld _world;
        /// <summary>
        /// Scratch chunk reused by every build; each block written into it is set back to Air after
        /// meshing, so the next build starts empty.
        /// </summary>
        ChunkData _loose;

        EffectParticles _particles;
        BlockLooks _piecesLooks;

        /// <summary>
        /// Four chip meshes (two bark, two cut) and four leaf meshes, matching the _random.Next(4)
        /// mesh index that every Add call passes.
        /// </summary>
        const int BarkChips = 2, CutChips = 2, LeafPieces = 4;
        const float ChipPixels = 4f / 25f, LeafPixels = 0.25f;
        /// <summary>
        /// Particles are kept OverGround above the stump's height; at impact only leaves lower than
        /// LowCrown above it are shed.
        /// </summary>
        const float OverGround = 0.1f, LowCrown = 1.6f;
        const int ChipsFromTheCut = 14, LeavesAtTheImpact = 3, ChipsABlock = 4, LeavesABlock = 2;

        /// <summary>Adds the view to the world, or finds the one already there.</summary>
        public static FallingTreesView Attach(VoxelWorld world)
        {
            FallingTreesView view = world.GetComponent<FallingTreesView>();
            if (view == null)
                view = world.gameObject.AddComponent<FallingTreesView>();

            // Set even when the component already existed, so attaching again refreshes the world
            // it reads from.
            view._world = world;
            return view;
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            // Uses Time.time, the same clock Animate measures elapsed seconds against.
            if (gameEvent is TreeFellEvent fell)
                Show(fell.Fall, Time.time);
        }

        void LateUpdate()
        {
            if (_falling.Count > 0)
                Animate(Time.time);

            if (_particles != null && _particles.InUse > 0)
                _particles.Collect();
        }

        void Show(TreeFall fall, float now)
        {
            // Without a world or its looks the fall is dropped and nothing is drawn.
            if (_world == null || _world.Looks == null)
                return;

            FallingTree tree;
            // Reuses the most recently pooled tree before creating a new one.
            if (_pool.Count > 0)
            {
                tree = _pool[_pool.Count - 1];
                _pool.RemoveAt(_pool.Count - 1);
            }
            else
                tree = Create();

            // Build fails when none of the tree's blocks are still in the world; the tree goes
            // straight back to the pool, unshown.
            if (!Build(tree, fall))
            {
                _pool.Add(tree);
                return;
            }

            tree.Motion = new FallingTreeMotion(fall);
            tree.ToldAt = now;
            // Scale 1 matches the unscaled vertices Build leaves in Moved, so Place only rewrites
            // vertices once the motion's scale differs; Light -1 means no light sent yet, so the
            // first Place pushes the world's light.
            tree.Scale = 1f;
            tree.Light = -1;
            tree.Bursts = 0;
            tree.Root.SetActive(true);
            // Particles are taken before the first Burst, which throws into tree.Chips, and Place
            // runs before Burst so the chips' colour uses a real light value rather than -1 cast
            // to a byte.
            TakeParticles(tree, fall);
            _falling.Add(tree);
            Place(tree, 0f);
            Burst(tree, 0f);
        }

        void Animate(float now)
        {
            // Walks backwards so RemoveAt(i) doesn't skip the next tree.
            for (int i = _falling.Count - 1; i >= 0; i--)
            {
                FallingTree tree = _falling[i];
                float seconds = now - tree.ToldAt;
                if (seconds >= tree.Motion.GoneSeconds)
                {
                    // A final Burst at GoneSeconds fires any stage whose time was passed between
                    // frames. For example, with impact at 2.0 s and gone at 2.5 s, a frame at 1.9
                    // s then one at 2.6 s fires both the impact and coming-apart stages here.
                    Burst(tree, tree.Motion.GoneSeconds);
                    tree.Root.SetActive(false);
                    _particles.Release(tree.Chips);
                    _particles.Release(tree.Leaves);
                    tree.Chips = null;
                    tree.Leaves = null;
                    _falling.RemoveAt(i);
                    _pool.Add(tree);
                }
                else
                {
                    Place(tree, seconds);
                    Burst(tree, seconds);
                }
            }
        }

        /// <summary>The most one tree throws about while it is seen, whatever it grew to be.</summary>
        static int Biggest()
        {
            // Over seeds 0 to 255, each kind's tallest trunk is found and the foliage of a 5×5
            // crown at that height is counted. The budget is the larger of the chips (14 + 4 per
            // trunk block) and the leaves (5 per leaf block). For example, a trunk of 10 gives 54
            // chips.
            int most = 0;
            foreach (TreeKind kind in new[] { TreeKind.Broadleaf, TreeKind.Spruce })
            {
                int tallest = 0;
                for (ulong seed = 0; seed < 256; seed++)
                    tallest = Mathf.Max(tallest, TreeShape.TrunkHeightOf(kind, seed));

                TreeShape shape = new TreeShape(0, 0, 0, tallest, 0, kind);
                int leaves = 0;
                for (int y = shape.CrownBottom; y <= shape.CrownTop; y++)
                    for (int x = -2; x <= 2; x++)
                        for (int z = -2; z <= 2; z++)
                            if (shape.BlockAtOffset(x, y, z) == shape.Foliage) leaves++;

                most = Mathf.Max(most, Mathf.Max(
                    ChipsFromTheCut + ChipsABlock * tallest, (LeavesAtTheImpact + LeavesABlock) * leaves));
            }
            return most;
        }

        /// <summary>Takes the particle systems the tree's chips and leaves are thrown with.</summary>
        void TakeParticles(FallingTree tree, TreeFall fall)
        {
            // Created lazily on the first fall, under this component's transform, and shared by
            // every tree.
            if (_particles == null)
                _particles = new EffectParticles(transform, MostParticles);

            // A replaced looks object means the cached piece meshes were cut from an old atlas, so
            // they are destroyed and rebuilt on demand.
            if (!ReferenceEquals(_piecesLooks, _world.Looks))
            {
                DestroyPieces();
                _piecesLooks = _world.Looks;
            }

            Material material = _world.Looks.ModelMaterial;
            tree.Chips = _particles.Take(material, PiecesOf(fall.Tree.Wood, true), fall.AxisY, 1.2f);
            tree.Leaves = _particles.Take(material, PiecesOf(fall.Tree.Foliage, false), fall.AxisY, 3.2f);
            tree.GroundY = fall.AxisY;
            tree.AwayX = fall.DirectionX;
            tree.AwayZ = fall.DirectionZ;
            // A tree that stands skips the leaves at impact.
            tree.FallsOver = !fall.Stands;
        }

        /// <summary>The chips and leaves a tree throws at each point of its fall, once each.</summary>
        void Burst(FallingTree tree, float seconds)
        {
            // Bursts is a stage counter from 0 to 3; each stage fires once and only after the one
            // before, so one call can fire several stages when seconds jumps.
            if (tree.Bursts == 0)
            {
                tree.Bursts = 1;
                ThrowChipsFromTheCut(tree);
            }

            if (tree.Bursts == 1 && seconds >= tree.Motion.ImpactSeconds)
            {
                tree.Bursts = 2;
                if (tree.FallsOver)
                    ThrowLeavesAtTheImpact(tree);
            }

            if (tree.Bursts == 2 && seconds >= tree.Motion.ApartSeconds)
            {
                tree.Bursts = 3;
                ThrowEveryBlock(tree);
            }
        }

        /// <summary>Chips flung back from the cut and to the sides.</summary>
        void ThrowChipsFromTheCut(FallingTree tree)
        {
            // Build takes trunk cells first, so this skips the cut chips when no trunk block was
            // taken.
            if (tree.Cells.Count == 0 || !tree.Cells[0].IsWood)
                return;

            Vector3 away = new Vector3(tree.AwayX, 0f, tree.AwayZ);
            // The fall direction turned a quarter turn about the vertical, giving the sideways
            // spread.
            Vector3 side = new Vector3(-tree.AwayZ, 0f, tree.AwayX);
            // The first cell's starting position about the pivot, moved half a block back against
            // the fall direction.
            Vector3 cut = tree.Motion.Pivot + tree.Motion.RotationAt(0f) * tree.Cells[0].Position - away * 0.5f;

            Color32 light = EffectParticles.ColourOfLight((byte)tree.Light);
            _particles.BeginBurst(tree.Chips);
            for (int i = 0; i < ChipsFromTheCut; i++)
            {
                // Thrown back against the fall, upward, and randomly to either side.
                Vector3 velocity = -away * Range(1.2f, 2.8f) + Vector3.up * Range(1.5f, 3.5f)
                    + side * Range(-1.25f, 1.25f);
                Add(tree, cut + side * Range(-0.3f, 0.3f), velocity, ChipSize, 1.1f, _random.Next(4), light);
            }
            _particles.EndBurst();
        }

        /// <summary>The leaves a felled tree sheds on meeting the ground, from the low part of its crown only.</summary>
        void ThrowLeavesAtTheImpact(FallingTree tree)
        {
            Color32 light = EffectParticles.ColourOfLight((byte)tree.Light);
            Quaternion rotation = tree.Motion.RotationAt(tree.Motion.ImpactSeconds);
            _particles.BeginBurst(tree.Leaves);
            foreach ((Vector3 at, bool isWood) in tree.Cells)
            {
                if (isWood)
                    continue;

                // Leaf cells are placed by the rotation at impact, so only those lying low on the
                // ground shed leaves.
                Vector3 point = tree.Motion.Pivot + rotation * at;
                if (point.y >= tree.GroundY + LowCrown)
                    continue;

                for (int i = 0; i < LeavesAtTheImpact; i++)
                {
                    Vector3 velocity = new Vector3(Range(-2f, 2f), Range(2.5f, 6f), Range(-2f, 2f));
                    Add(tree, point + Jitter(0.4f), velocity, LeafSize, Range(1.3f, 1.7f), _random.Next(4), light);
                }
            }
            _particles.EndBurst();
        }

        /// <summary>The tree coming apart: chips from every wood block and leaves from every leaf block,
        /// dragged so they settle.</summary>
        void ThrowEveryBlock(FallingTree tree)
        {
            Color32 light = EffectParticles.ColourOfLight((byte)tree.Light);
            Quaternion rotation = tree.Motion.RotationAt(tree.Motion.ApartSeconds);

            // Drag is set before each burst so the pieces slow and settle; chips and leaves go in
            // separate passes because each system takes its own begin/end pair.
            EffectParticles.SetDrag(tree.Chips, 1.5f);
            _particles.BeginBurst(tree.Chips);
            foreach ((Vector3 at, bool isWood) in tree.Cells)
            {
                // Only wood cells throw chips here; the second pass below throws leaves from the
                // other cells.
                int count = isWood ? ChipsABlock : 0;
                for (int i = 0; i < count; i++)
                {
                    Vector3 velocity = new Vector3(Range(-1.5f, 1.5f), Range(1.5f, 4f), Range(-1.5f, 1.5f));
                    Add(tree, tree.Motion.Pivot + rotation * at + Jitter(0.35f),
                        velocity, ChipSize, Range(0.9f, 1.2f), _random.Next(4), light);
                }
            }
            _particles.EndBurst();

            EffectParticles.SetDrag(tree.Leaves, 3.0f);
            _particles.BeginBurst(tree.Leaves);
            foreach ((Vector3 at, bool isWood) in tree.Cells)
            {
                int count = isWood ? 0 : LeavesABlock;
                for (int i = 0; i < count; i++)
                {
                    Vector3 velocity = new Vector3(Range(-1.5f, 1.5f), Range(1.5f, 4f), Range(-1.5f, 1.5f));
                    Add(tree, tree.Motion.Pivot + rotation * at + Jitter(0.35f),
                        velocity, LeafSize, Range(0.9f, 1.2f), _random.Next(4), light);
                }
            }
            _particles.EndBurst();
        }

        /// <summary>One chip or leaf, kept above the ground the tree stood on.</summary>
        void Add(FallingTree tree, Vector3 at, Vector3 velocity, Vector3 size, float life, int mesh, Color32 colour)
        {
            // Clamping y keeps every piece at least OverGround above the stump's height, even when
            // the rotated tree points below it.
            at.y = Mathf.Max(at.y, tree.GroundY + OverGround);
            _particles.Add(at, velocity, size, life, mesh,
                new Vector3(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f)), colour);
        }

        /// <summary>
        /// Uniform between least and most, drawn from the shared seeded generator.
        /// </summary>
        float Range(float least, float most) => least + (float)_random.NextDouble() * (most - least);

        Vector3 Jitter(float most) => new Vector3(Range(-most, most), Range(-most, most), Range(-most, most));

        /// <summary>
        /// The cubes a tree's chips and leaves are made of: small spots cut from the block's tiles, bark and
        /// cut wood for the trunk, the side tile for the leaves. Made once for each block and kept.
        /// </summary>
        Mesh[] PiecesOf(BlockId block, bool wood)
        {
            if (_pieces.TryGetValue(block, out Mesh[] found))
                return found;

            BlockTextureAtlas atlas = _world.Looks.Atlas;
            if (wood)
            {
                // Bark comes from the north face tile and the cut wood from the top tile.
                Rect bark = atlas.GetUvRect(block, BlockFace.North, false, 0, default);
                Rect cutWood = atlas.GetUvRect(block, BlockFace.Top, false, 0, default);
                found = new Mesh[BarkChips + CutChips];
                for (int i = 0; i < BarkChips; i++)
                    found[i] = EffectParticles.Cube(Spot(bark, ChipPixels, i), block + " Bark Chip");
                for (int i = 0; i < CutChips; i++)
                    found[BarkChips + i] = EffectParticles.Cube(Spot(cutWood, ChipPixels, i), block + " Cut Chip");
            }
            else
            {
                Rect leaves = atlas.GetUvRect(block, BlockFace.North, false, 0, default);
                found = new Mesh[LeafPieces];
                for (int i = 0; i < LeafPieces; i++)
                    found[i] = EffectParticles.Cube(Spot(leaves, LeafPixels, i), block + " Leaf");
            }

            // Kept until DestroyPieces, so each block's pieces are built once per looks object.
            _pieces.Add(block, found);
            return found;
        }

        /// <summary>One of the places a tile is cut into, put somewhere different each time so the pieces don't draw the same bit.</summary>
        static Rect Spot(Rect tile, float share, int index)
        {
            // Offsets step by 0.29 and 0.37 per index and wrap at 1 − share, so the spot stays
            // inside the tile. For example, with share 0.16: index 0 gives (0.15, 0.6) and index 1
            // gives (0.44, 0.13).
            float x = (0.15f + 0.29f * index) % (1f - share);
            float y = (0.6f + 0.37f * index) % (1f - share);
            return new Rect(tile.x + x * tile.width, tile.y + y * tile.height, share * tile.width, share * tile.height);
        }

        void DestroyPieces()
        {
            // Used both when the looks change and on destroy.
            foreach (Mesh[] meshes in _pieces.Values)
                foreach (Mesh mesh in meshes)
                    Destroy(mesh);
            _pieces.Clear();
        }

        void Place(FallingTree tree, float seconds)
        {
            Vector3 pivot = tree.Motion.Pivot;
            Quaternion rotation = tree.Motion.RotationAt(seconds);
            // The mesh's model origin is the fall axis, so the root sits at the pivot and turns
            // about it.
            tree.Root.transform.SetPositionAndRotation(pivot, rotation);

            float scale = tree.Motion.ScaleAt(seconds);
            // Vertices are rewritten only when the scale changes. Each one moves toward its
            // block's centre as C + (B − C)·s, so a corner half a block from its centre ends a
            // quarter block away at s = 0.5.
            if (scale != tree.Scale)
            {
                tree.Scale = scale;
                for (int i = 0; i < tree.Base.Count; i++)
                    tree.Moved[i] = tree.Centres[i] + (tree.Base[i] - tree.Centres[i]) * scale;
                tree.Mesh.SetVertices(tree.Moved);
            }

            // The light is sampled where the turned point above the crown now is, and the shader
            // is updated only when it differs from the last value sent.
            int light = _world.GetLightAt(pivot + rotation * tree.LightPoint);
            if (light == tree.Light)
                return;

            tree.Light = light;
            tree.Renderer.SetShaderUserValue(EntityLighting.UserValueOf((byte)light));
        }

        bool Build(FallingTree tree, TreeFall fall)
        {
            TreeShape shape = fall.Tree;

            _taken.Clear();
            // Trunk blocks first, then the crown in y, z, x order; Take keeps only cells whose
            // world block is still the expected wood or foliage.
            for (int i = 0; i < shape.TrunkHeight; i++) Take(shape.TrunkBlock(i), shape.Wood);

            for (int y = shape.CrownBottom; y <= shape.CrownTop; y++)
                for (int z = -2; z <= 2; z++)
                    for (int x = -2; x <= 2; x++)
                        if (shape.BlockAtOffset(x, y, z) == shape.Foliage)
                            Take(new BlockPos(shape.X + x, y, shape.Z + z), shape.Foliage);

            if (_taken.Count == 0)
                return false;

            // What was taken, copied into memory around the stump so the parts do not share the world's
            // arrays: the same mesher the world builds with, so the same faces, the same colours, the
            // same leaf shapes.
            BlockPos origin = OriginOf(shape);
            // Recreated when missing or when the world's height differs.
            if (_loose == null || _loose.Heights != _world.Heights)
                _loose = new ChunkData(new ChunkPos(0, 0), _world.Heights);

            // Coordinates are taken relative to an origin 8 blocks west and south of the trunk, so
            // crown offsets of ±2 land at 6 to 10.
            foreach (BlockPos at in _taken)
                _loose.SetBlock(at.X - origin.X, at.Y, at.Z - origin.Z,
                    _world.GetBlock(CoreConversions.ToVector3Int(at)));

            MeshData data = _world.Looks.MeshBuilder.BuildLoose(_loose, origin);
            foreach (BlockPos at in _taken)
                _loose.SetBlock(at.X - origin.X, at.Y, at.Z - origin.Z, BlockId.Air);

            // Adding the origin's x and z back and subtracting the axis puts every vertex in space
            // whose origin is the fall axis; the centres below add the axis again to get back to
            // world blocks.
            Vector3 axis = CoreConversions.ToUnity(fall.Axis);
            Vector3 shift = new Vector3(origin.X, 0f, origin.Z) - axis;
            for (int i = 0; i < data.Vertices.Count; i++)
                data.Vertices[i] += shift;

            data.ApplyTo(tree.Mesh);
            tree.Base.Clear();
            tree.Centres.Clear();
            tree.Moved.Clear();
            tree.Base.AddRange(data.Vertices);
            // Base keeps the unscaled points and Moved is the copy Place overwrites.
            tree.Moved.AddRange(data.Vertices);

            // Each face's four corners scale about the centre of the block it belongs to, found a quarter
            // of a block in from the face.
            for (int i = 0; i + 3 < data.Vertices.Count; i += 4)
            {
                // Faces come as four-vertex quads. The centre of each is stepped a quarter block
                // along its normal when the vertex alpha is 0, otherwise a quarter against it,
                // then floored to a block centre. For example, a face at x = 5.0 with a +x normal
                // and nonzero alpha gives 4.75, floored to 4, so the centre is at 4.5.
                Vector3 corner = (data.Vertices[i] + data.Vertices[i + 1] + data.Vertices[i + 2] + data.Vertices[i + 3]) * 0.25f;
                Vector3 against = data.Normals[i] * (data.Colors[i].a == 0 ? -0.25f : LeafPixels);
                Vector3 owner = corner - against + axis;
                Vector3 centre = new Vector3(
                    Mathf.Floor(owner.x) + 0.5f, Mathf.Floor(owner.y) + 0.5f, Mathf.Floor(owner.z) + 0.5f) - axis;
                for (int k = 0; k < 4; k++)
                    tree.Centres.Add(centre);
            }

            // Lit from just above the top of the crown.
            tree.LightPoint = new Vector3(shape.X + 0.5f, shape.CrownTop + 1.5f, shape.Z + 0.5f) - axis;

            tree.Cells.Clear();
            foreach (BlockPos at in _taken)
            {
                // Block centres relative to the axis; each cell's wood flag is read from the world
                // again.
                Vector3 point = new Vector3(at.X + 0.5f, at.Y + 0.5f, at.Z + 0.5f) - axis;
                tree.Cells.Add((point, _world.GetBlock(CoreConversions.ToVector3Int(at)) == shape.Wood));
            }
            return true;
        }

        void Take(BlockPos cell, BlockId block)
        {
            // Cells whose world block no longer matches are left out.
            if (_world.GetBlock(CoreConversions.ToVector3Int(cell)) == block)
                _taken.Add(cell);
        }

        static BlockPos OriginOf(TreeShape shape)
        {
            const int reach = 8;
            return new BlockPos(shape.X - reach, 0, shape.Z - reach);
        }

        FallingTree Create()
        {
            // Each tree gets its own dynamic mesh, since Place rewrites its vertices while it
            // scales; the material is the looks' model material at creation time.
            GameObject root = new GameObject("Falling Tree", typeof(MeshFilter), typeof(MeshRenderer));
            root.transform.SetParent(transform, false);

            Mesh mesh = new Mesh { name = "Falling Tree" };
            mesh.MarkDynamic();
            root.GetComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer renderer = root.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _world.Looks.ModelMaterial;
            root.SetActive(false);
            return new FallingTree { Root = root, Renderer = renderer, Mesh = mesh };
        }

        protected override void OnDestroy()
        {
            // Destroys every tree's mesh and object in both lists, then the particles and piece
            // meshes, before the base teardown.
            foreach (FallingTree tree in _falling)
                tree.Destroy();
            foreach (FallingTree tree in _pool)
                tree.Destroy();
            _falling.Clear();
            _pool.Clear();
            if (_particles != null) _particles.Destroy();
            DestroyPieces();
            base.OnDestroy();
        }

        /// <summary>
        /// Internal hooks let tests drive Show and Animate with explicit times and read a falling
        /// tree's state.
        /// </summary>
        internal int FallingCount => _falling.Count;

        internal void ShowForTests(TreeFall fall, float now) => Show(fall, now);

        internal void AnimateForTests(float now) => Animate(now);

        internal Transform FallingRoot(int index) => _falling[index].Root.transform;

        internal FallingTreeMotion FallingMotion(int index) => _falling[index].Motion;

        internal ParticleSystem ChipsOf(int index) => _falling[index].Chips;

        internal ParticleSystem LeavesOf(int index) => _falling[index].Leaves;

        internal int ParticleSystemsInUse => _particles != null ? _particles.InUse : 0;

        internal static int MostParticlesForTests => MostParticles;

        /// <summary>One fall: a small detached tree full of the real world's tiles, under its own turning and lighting.</summary>
        sealed class FallingTree
        {
            public GameObject Root;
            public MeshRenderer Renderer;
            public Mesh Mesh;
            public FallingTreeMotion Motion;
            /// <summary>
            /// The time the fall was shown; Animate measures elapsed seconds from it.
            /// </summary>
            public float ToldAt;
            public float Scale;
            /// <summary>
            /// The last light level sent to the renderer, or -1 before the first.
            /// </summary>
            public int Light;
            /// <summary>
            /// A model-space point one block above the crown top, where lighting is sampled.
            /// </summary>
            public Vector3 LightPoint;

            /// <summary>The particle systems its chips and leaves are thrown with.</summary>
            public ParticleSystem Chips;
            public ParticleSystem Leaves;

            /// <summary>How many of its throws have happened: the cut, the impact, the coming apart.</summary>
            public int Bursts;
            /// <summary>
            /// The fall's AxisY, which particles are kept above.
            /// </summary>
            public float GroundY;
            public float AwayX, AwayZ;
            public bool FallsOver;

            /// <summary>The mesh's own model space points, kept so the mesh can be scaled about each block's centre.</summary>
            public readonly List<Vector3> Base = new List<Vector3>();
            /// <summary>
            /// One block centre per vertex in Base, filled four at a time for each quad.
            /// </summary>
            public readonly List<Vector3> Centres = new List<Vector3>();
            /// <summary>
            /// Scratch buffer for the scaled vertices sent to the mesh.
            /// </summary>
            public readonly List<Vector3> Moved = new List<Vector3>();

            /// <summary>Every block the tree had, where on the stump it was, and whether it was wood.</summary>
            public readonly List<(Vector3 Position, bool IsWood)> Cells = new List<(Vector3, bool)>();

            /// <summary>
            /// Destroys only the mesh and object; the particle systems are released by Animate, not
            /// here.
            /// </summary>
            public void Destroy()
            {
                Object.Destroy(Mesh);
                Object.Destroy(Root);
            }
        }
    }
}
