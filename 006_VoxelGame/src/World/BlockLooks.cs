/*
 * Builds the runtime materials that blocks, items and water are drawn with, and lazily builds and
 * caches the meshes for blocks, items and moving machine parts. The constructor makes every
 * material from one base material: an atlas-textured chunk material, dry copies for part models
 * and tools, and water plus waterfall materials. Mesh getters build on first request and keep the
 * result in a dictionary: per block, per item, or under a shared integer key for machine parts.
 * Item lookups try a part model first, then a machine model, then the placed block, then the
 * item's own look. Dispose destroys every cached mesh and material and nulls Material, after which
 * the mesh getters that check it return null.
 */
using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoxelGame.World
{
    /// <summary>
    /// Runtime materials and cached meshes for blocks, items, water and moving machine parts.
    /// </summary>
    public sealed class BlockLooks : IDisposable
    {
        /// <summary>
        /// Steps run in dependency order: the atlas must exist before the mesh builder and the
        /// runtime material, which takes the atlas texture, and ModelMaterial is copied from the
        /// finished runtime material.
        /// </summary>
        public BlockLooks(BlockAppearance appearance, Material baseMaterial, GameContent content)
        {
            if (appearance == null) throw new ArgumentNullException(nameof(appearance));
            if (baseMaterial == null) throw new ArgumentNullException(nameof(baseMaterial));

            Appearance = appearance;
            Content = content ?? throw new ArgumentNullException(nameof(content));
            // The atlas is made from the appearance, and its texture becomes the chunk material's
            // main texture.
            Atlas = new BlockTextureAtlas(appearance);
            MeshBuilder = new ChunkMeshBuilder(content.Blocks, Atlas);
            Material = new Material(baseMaterial)
            {
                name = baseMaterial.name + " (Runtime)",
                mainTexture = Atlas.Texture,
            };

            // Copying Material rather than the base material gives part models the atlas texture;
            // Dry then enables the dry keyword on the copy.
            ModelMaterial = Dry(new Material(Material)
            {
                name = baseMaterial.name + " (Models)",
            });
            // The palette is kept in a field so that Dispose can destroy it with the materials.
            _palette = ToolModels.CreatePalette();
            ItemMaterial = Dry(new Material(baseMaterial)
            {
                name = baseMaterial.name + " (Tools)",
                mainTexture = _palette,
            });

            // Without a supported water shader the block material is drawn see-through instead.
            var shader = Shader.Find(WaterShaderName);
            // Shader.Find returns null when no shader has this name, and isSupported is false when
            // the shader cannot run on the current hardware.
            if (shader != null && shader.isSupported)
            {
                WaterMaterial = new Material(shader)
                {
                    name = baseMaterial.name + " (Water)",
                };
            }
            else
            {
                // The replacement keeps the fallback's name matching the shader branch: a base
                // material named "Blocks" gives "Blocks (Runtime)", which becomes "Blocks
                // (Water)".
                WaterMaterial = CreateSeeThrough(Material,
                    Material.name.Replace("(Runtime)", "(Water)"));
            }

            // Set for both branches, because only the see-through fallback already sets its render
            // queue.
            WaterMaterial.renderQueue = (int)RenderQueue.Transparent;
            // Copies whichever water material was chosen, so falls share its shader and properties
            // and differ only in name and a render queue one higher.
            WaterFallMaterial = new Material(WaterMaterial)
            {
                name = WaterMaterial.name + " (Falls)",
                renderQueue = (int)RenderQueue.Transparent + 1,
            };
        }

        public Material WaterMaterial { get; private set; }

        /// <summary>The water look, drawn one queue after the water itself.</summary>
        public Material WaterFallMaterial { get; private set; }

        /// <summary>A copy of an opaque material switched to alpha blending.</summary>
        public static Material CreateSeeThrough(Material opaque, string name)
        {
            // Works on a copy, so the opaque material passed in is left unchanged.
            var look = new Material(opaque) { name = name };
            // Sets the blend factors for standard alpha blending: result = source × alpha +
            // destination × (1 − alpha).
            look.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            look.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes are turned off so that surfaces behind the transparent one are still
            // drawn; alpha clipping and its keyword are turned off so that pixels blend instead of
            // being cut.
            look.SetFloat("_ZWrite", 0f);
            look.SetFloat("_AlphaClip", 0f);
            look.DisableKeyword("_ALPHATEST_ON");
            look.SetOverrideTag("RenderType", "Transparent");
            look.renderQueue = (int)RenderQueue.Transparent;
            return look;
        }
        public BlockAppearance Appearance { get; }
        public GameContent Content { get; }
        public BlockTextureAtlas Atlas { get; }
        public ChunkMeshBuilder MeshBuilder { get; }

        /// <summary>The runtime copy of the base material, textured with the block atlas, used to draw chunks.</summary>
        public Material Material { get; private set; }

        /// <summary>A dry copy of <see cref="Material"/> for part models.</summary>
        public Material ModelMaterial { get; private set; }

        /// <summary>A dry copy of the base material, textured with the tool palette.</summary>
        public Material ItemMaterial { get; private set; }

        /// <summary>
        /// Looked up with Shader.Find in the constructor; the water material falls back to a
        /// see-through copy when this shader is missing.
        /// </summary>
        public const string WaterShaderName = "Talrivan/Water";
        public const string DryKeyword = "_DRY";
        public const string RunsKeyword = "_RUNS";
        public const uint RunsUserValue = 512u;

        /// <summary>
        /// Changes the given material in place and returns the same instance, so it can wrap a
        /// material being created inline.
        /// </summary>
        public static Material Dry(Material material)
        {
            material.EnableKeyword(DryKeyword);
            return material;
        }

        /// <summary>The tool material for items with their own look, the model material for the rest.</summary>
        public Material MaterialOf(ItemId item)
        {
            // An item's own look takes precedence, so the tool palette is used whenever ItemLooks
            // has an entry for the item.
            return ItemLooks.TryGet(item, out _) ? ItemMaterial : ModelMaterial;
        }

        /// <summary>The pieces an item is seen in, by the material each one is drawn with.</summary>
        public Material[] MaterialsOf(ItemId item)
        {
            // Results are cached per item, so every call for the same item returns the same array
            // instance.
            if (_itemMaterials.TryGetValue(item, out var cached))
            {
                return cached;
            }

            Material[] made;
            // A part model for the placed block wins over every other case, and the item then uses
            // that model's single material.
            if (TryGetPartModel(Content.Items.PlacedBlock(item), out var part))
            {
                made = new[] { part.Material };
            }
            else if (IsMachineItem(item, out var moving))
            {
                // Open machine models use only the tool material; closed ones get two entries,
                // model material first and tool material second.
                made = moving.IsOpenModel
                    ? new[] { ItemMaterial }
                    : new[] { ModelMaterial, ItemMaterial };
            }
            else
            {
                made = new[] { MaterialOf(item) };
            }

            // The result is cached for every branch, including the plain fallback.
            _itemMaterials.Add(item, made);
            return made;
        }

        /// <summary>
        /// Returns null for blocks that are not drawn, and after Dispose; otherwise the mesh is
        /// built once by the chunk mesh builder and reused.
        /// </summary>
        public Mesh GetBlockMesh(BlockId block)
        {
            if (!Content.Blocks.IsDrawn(block) || Material == null) return null;

            if (!_blockMeshes.TryGetValue(block, out var mesh))
            {
                mesh = MeshBuilder.CreateBlockMesh(block);
                _blockMeshes.Add(block, mesh);
            }

            return mesh;
        }

        /// <summary>Returns null when there is no material or no look for the item.</summary>
        public Mesh GetItemMesh(ItemId item)
        {
            // The branches run in precedence order: part model, machine model, placed block
            // without its own look, and the item's own look last.
            if (TryGetPartModel(Content.Items.PlacedBlock(item), out var part))
            {
                return part.ItemMesh;
            }

            // IsMachineItem already excludes items with their own look, so those fall through to
            // the branches below.
            if (IsMachineItem(item, out var moving))
            {
                return GetMachineItemMesh(Content.Items.PlacedBlock(item), moving.Model);
            }

            // An item that places a block and has no look of its own is shown as that block.
            if (!ItemLooks.TryGet(item, out var itemLook) && Content.Items.PlacedBlock(item) != BlockId.Air)
            {
                return GetBlockMesh(Content.Items.PlacedBlock(item));
            }

            // Only reached when the item has its own look or places Air; an item that places Air
            // and has no look gets null.
            if (Material == null || !ItemLooks.TryGet(item, out var look))
            {
                return null;
            }

            // Item models are built once by ItemModelBuilder and then owned by this cache until
            // Dispose.
            if (!_itemModels.TryGetValue(item, out var mesh))
            {
                mesh = ItemModelBuilder.Build(look);
                _itemModels.Add(item, mesh);
            }

            return mesh;
        }

        /// <summary>
        /// True only when the placed block has a moving-part look and the item has no look of its
        /// own.
        /// </summary>
        private bool IsMachineItem(ItemId item, out MovingPartLook moving)
        {
            return MovingPartLooks.TryGet(Content.Items.PlacedBlock(item), out moving)
                && !ItemLooks.TryGet(item, out _);
        }

        /// <summary>The tap body, level or turned down.</summary>
        public Mesh GetTapBodyMesh(bool down)
        {
            // The level and turned-down bodies are separate meshes cached under separate keys.
            if (!down)
            {
                return Moving(TapBodyKey, () => ToolModels.Build("Tap Body", MechanicalModels.TapBody,
                    new Vector3(-0.09f, -0.11f, -0.09f), new Vector3(0.51f, 0.11f, 0.09f), 96));
            }

            return Moving(TapBodyDownKey, () => ToolModels.Build("Tap Body Down", MechanicalModels.TapBodyDown,
                new Vector3(-0.09f, -0.28f, -0.09f), new Vector3(0.09f, 0.11f, 0.09f), 96));
        }

        /// <summary>The tap's lever.</summary>
        public Mesh GetTapLeverMesh()
        {
            return Moving(TapLeverKey, () => ToolModels.Build("Tap Lever", MechanicalModels.TapLever,
                new Vector3(-0.06f, 0.1f, -0.03f), new Vector3(0.21f, 0.17f, 0.03f), 96));
        }

        /// <summary>
        /// The tap inlet, built once and cached under its own key.
        /// </summary>
        public Mesh GetTapInletMesh()
        {
            return Moving(TapInletKey, () => ToolModels.Build("Tap Inlet", MechanicalModels.TapInlet,
                new Vector3(-0.50f, -0.17f, -0.17f), new Vector3(-0.05f, 0.17f, 0.17f), 64));
        }

        /// <summary>
        /// The stream of water out of the tap, reaching down to <paramref name="bottom"/>
        /// in steps of <see cref="TapStreamStep"/>, at most 48 of them.
        /// </summary>
        public Mesh GetTapStreamMesh(bool down, float bottom)
        {
            // The fixture sits one block lower when the tap is turned down.
            var fixture = down ? -1.5f : -0.5f;

            // The stream's length is rounded to whole steps and clamped to 0–48. Example: level
            // tap, bottom −1: (−0.5 + 1 − (−1)) / 0.0625 = 24 courses, and low = 0.5 − 24 × 0.0625
            // = −1.0. A bottom above the spout gives 0 courses.
            int courses = Mathf.Clamp(
                Mathf.RoundToInt((fixture + 1f - bottom) / TapStreamStep), 0, 48);
            // low is recomputed from the rounded course count, so the stream ends on a step
            // boundary and the mesh matches its cache key.
            float low = fixture + 1f - courses * TapStreamStep;

            if (!down)
            {
                // Each course count gets its own key: level streams use 0xA0 to 0xD0 and
                // turned-down streams 0xE0 to 0x110, so the two ranges never overlap.
                return Moving(TapStreamKey + courses, () => ToolModels.Build("Tap Stream",
                    p => MechanicalModels.TapStream(p, low),
                    new Vector3(0.44f, low - 0.01f, -0.03f), new Vector3(0.82f, -0.04f, 0.03f),
                    64));
            }

            return Moving(TapStreamDownKey + courses, () => ToolModels.Build("Tap Stream Down",
                p => MechanicalModels.TapStreamDown(p, low),
                new Vector3(-0.03f, low - 0.01f, -0.03f), new Vector3(0.03f, 0.1f - 0.35f, 0.03f),
                64));
        }

        public Mesh GetShaftMesh(bool coupling, bool endMinus, bool endPlus)
        {
            // The three flags pack into bits 0–2, so shaft keys run from 0 to 7. Example: a
            // coupling with a plus end gives 1 | 4 = 5.
            int key = (coupling ? 1 : 0) | (endMinus ? 2 : 0) | (endPlus ? 4 : 0);

            return Moving(key, () => ToolModels.Build("Turning Shaft",
                p => MechanicalModels.Shaft(p, coupling, endMinus, endPlus),
                new Vector3(-0.5f, -0.16f, -0.16f), new Vector3(0.5f, 0.16f, 0.16f),
                32));
        }

        public Mesh GetGearFrameMesh(int sides)
        {
            // Only bits 0, 1, 4 and 5 of the side mask are kept. Example: 18 (0x12) is unchanged
            // by the mask, which gives key 0x40 + 18.
            sides &= 0x33;

            return Moving(GearFrameKey + sides, () => ToolModels.Build("Gear Cage",
                p => MechanicalModels.GearFrame(p, sides),
                new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f), 32));
        }

        public Mesh GetCrownWheelMesh()
        {
            return Moving(CrownWheelKey, () => ToolModels.Build("Cog Wheel", MechanicalModels.CrownWheel,
                new Vector3(-0.33f, -0.47f, -0.33f), new Vector3(0.33f, 0.47f, 0.33f), 48));
        }

        public Mesh GetPinionMesh()
        {
            return Moving(PinionKey, () => ToolModels.Build("Lantern Pinion", MechanicalModels.Pinion,
                new Vector3(0.14f, -0.13f, -0.13f), new Vector3(0.50f, 0.13f, 0.13f), 48));
        }

        /// <summary>
        /// All moving-part meshes share one dictionary, so key ranges must not overlap: shafts 0–7,
        /// single parts 30–44, gear frames 0x40–0x73, and tap streams 0xA0 upward.
        /// </summary>
        private const int ShaftKey = 0x0000;
        private const int CrownWheelKey = 30;
        private const int PinionKey = 31;
        private const int GearItemKey = 32;
        private const int TapBodyKey = 40;
        private const int TapBodyDownKey = 41;
        private const int TapLeverKey = 42;
        private const int TapInletKey = 43;
        private const int TapItemKey = 44;
        // The frame's key is offset by its set of sides.
        private const int GearFrameKey = 0x0040;
        private const int TapStreamKey = 0x00A0;
        private const int TapStreamDownKey = 0x00E0;
        /// <summary>
        /// One sixteenth of a block, the length of one tap-stream course.
        /// </summary>
        public const float TapStreamStep = 1f / 16f;

        /// <summary>
        /// Machine items are built from the cached part meshes, each lifted half a block, merged
        /// into one mesh and cached under their own key. Other models fall back to the block mesh.
        /// </summary>
        private Mesh GetMachineItemMesh(BlockId block, MovingModel model)
        {
            var up = Matrix4x4.Translate(new Vector3(0f, 0.5f, 0f));

            switch (model)
            {
                case MovingModel.AngleGear:
                    // The frame uses side mask 18, and the two pinions are placed with
                    // PinionFacing(2) and PinionFacing(16).
                    return Moving(GearItemKey, () => Combined("Angle Gear Item", null,
                        new CombineInstance { mesh = GetGearFrameMesh(18), transform = up },
                        new CombineInstance { mesh = GetCrownWheelMesh(), transform = up },
                        new CombineInstance { mesh = GetPinionMesh(), transform = up * Matrix4x4.Rotate(MechanicalModels.PinionFacing(2)) },
                        new CombineInstance { mesh = GetPinionMesh(), transform = up * Matrix4x4.Rotate(MechanicalModels.PinionFacing(16)) }));

                case MovingModel.Tap:
                    return Moving(TapItemKey, () => Combined("Tap Item", null,
                        new CombineInstance { mesh = GetTapBodyMesh(false), transform = up },
                        new CombineInstance { mesh = GetTapLeverMesh(), transform = up },
                        new CombineInstance { mesh = GetTapInletMesh(), transform = up }));

                default:
                    return GetBlockMesh(block);
            }
        }

        /// <summary>
        /// Parts are merged into one submesh with their transforms applied, using 32-bit indices so
        /// that the vertex count can exceed 65535. When a cube is given, the cube and the parts
        /// stay as two submeshes, and the temporary parts mesh is destroyed after copying.
        /// </summary>
        private static Mesh Combined(string name, Mesh cube, params CombineInstance[] parts)
        {
            var rest = new Mesh { name = name + " Parts", indexFormat = IndexFormat.UInt32 };
            rest.CombineMeshes(parts, true, true);

            if (cube == null)
            {
                rest.name = name;
                rest.RecalculateBounds();
                return rest;
            }

            var whole = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            whole.CombineMeshes(new[]
            {
                new CombineInstance { mesh = cube, transform = Matrix4x4.identity },
                new CombineInstance { mesh = rest, transform = Matrix4x4.identity },
            }, false, true);
            whole.RecalculateBounds();
            DestroyObject(rest);
            return whole;
        }

        /// <summary>
        /// Returns null after Dispose. The build delegate runs only on a cache miss, and it may
        /// call Moving itself for other keys, as the machine item meshes do.
        /// </summary>
        private Mesh Moving(int key, Func<Mesh> build)
        {
            if (Material == null) return null;

            if (!_movingParts.TryGetValue(key, out var mesh))
            {
                mesh = build();
                _movingParts.Add(key, mesh);
            }

            return mesh;
        }

        /// <summary>A model for a block with a build shape and part model, or false for any other block.</summary>
        public bool TryGetPartModel(BlockId block, out PartModelLook look)
        {
            // Only successes are cached, so a block with no part model is checked again on every
            // call.
            if (_partModels.TryGetValue(block, out look)) return true;

            var shape = Content.Blocks.BuildShapeOf(block);
            if (Material == null || shape == null || !PartModels.TryGet(block, out var parts))
            {
                return false;
            }

            // The model is drawn with the dry model material and stays in the cache until Dispose
            // destroys it.
            look = new PartModelLook(parts, shape, ModelMaterial);
            _partModels.Add(block, look);
            return true;
        }

        public void Dispose()
        {
            // Caches are emptied before the materials are destroyed. The item-material arrays only
            // point to shared materials, so they are cleared rather than destroyed.
            foreach (var look in _partModels.Values) look.Destroy();
            _partModels.Clear();
            foreach (var mesh in _movingParts.Values) DestroyObject(mesh);
            _movingParts.Clear();
            _itemMaterials.Clear();
            foreach (var mesh in _blockMeshes.Values) DestroyObject(mesh);
            _blockMeshes.Clear();
            foreach (var mesh in _itemModels.Values) DestroyObject(mesh);
            _itemModels.Clear();

            DestroyObject(Material); Material = null;
            DestroyObject(ModelMaterial); ModelMaterial = null;
            DestroyObject(WaterMaterial); WaterMaterial = null;
            DestroyObject(WaterFallMaterial); WaterFallMaterial = null;
            DestroyObject(ItemMaterial); ItemMaterial = null;
            DestroyObject(_palette); _palette = null;
            Atlas.Dispose();
        }

        internal int PartModelsMade => _partModels.Count;

        /// <summary>
        /// UnityEngine.Object compares equal to null once destroyed, so objects already destroyed
        /// are skipped. Destroy is deferred and is used during play; DestroyImmediate is used
        /// outside play mode.
        /// </summary>
        private static void DestroyObject(UnityEngine.Object target)
        {
            if (target == null) return;

            if (Application.isPlaying) UnityEngine.Object.Destroy(target);
            else UnityEngine.Object.DestroyImmediate(target);
        }

        /// <summary>
        /// Each mesh cache owns its meshes, and Dispose destroys them.
        /// </summary>
        private readonly Dictionary<BlockId, Mesh> _blockMeshes = new Dictionary<BlockId, Mesh>();
        private readonly Dictionary<ItemId, Mesh> _itemModels = new Dictionary<ItemId, Mesh>();
        private readonly Dictionary<int, Mesh> _movingParts = new Dictionary<int, Mesh>();
        private readonly Dictionary<ItemId, Material[]> _itemMaterials = new Dictionary<ItemId, Material[]>();
        private readonly Dictionary<BlockId, PartModelLook> _partModels = new Dictionary<BlockId, PartModelLook>();

        private Texture2D _palette;
    }
}
