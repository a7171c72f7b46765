using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Looks;

namespace VoxelGame.World
{
    /// <summary>
    /// Everything needed to look at blocks: the texture atlas, the materials for blocks, tools
    /// and water, and the cached meshes of blocks, items and moving machine parts.
    /// </summary>
    public sealed class BlockLooks : IDisposable
    {
        private Texture2D _palette;

        /// <summary>The shader the water is drawn with.</summary>
        public const string WaterShaderName = "Talrivan/Water";

        private readonly Dictionary<BlockId, Mesh> _blockMeshes = new Dictionary<BlockId, Mesh>();
        private readonly Dictionary<ItemId, Mesh> _itemModels = new Dictionary<ItemId, Mesh>();
        /// <summary>
        /// All moving-part keys share this one dictionary, so their ranges must never overlap:
        /// shafts 0..7, single parts 16..44, gear cages 64..115 (the sides mask is 51 at most),
        /// governor 128..136, side streams 160..208 and down streams 224..272. A new key has to
        /// fall in a gap.
        /// </summary>
        private readonly Dictionary<int, Mesh> _movingParts = new Dictionary<int, Mesh>();
        private readonly Dictionary<ItemId, Material[]> _itemMaterials = new Dictionary<ItemId, Material[]>();

        private const int ShaftKey = 0;   // plus the combination of coupling and ends, 0 .. 7
        private const int WheelKey = 16;
        private const int StemKey = 17;
        private const int BladeKey = 18;
        private const int WheelItemKey = 19;
        private const int StampItemKey = 20;
        private const int SawItemKey = 21;
        private const int HammerFrameKey = 22;
        private const int HelveKey = 23;
        private const int TappetKey = 24;
        private const int PumpBarrelKey = 25;
        private const int PumpRodKey = 26;
        private const int PumpStreamKey = 27;
        private const int SmithyItemKey = 28;
        private const int WasherItemKey = 29;
        private const int CrownWheelKey = 30;
        private const int PinionKey = 31;
        private const int GearItemKey = 32;
        private const int PumpGuideKey = 33;
        private const int PumpItemKey = 34;
        private const int PumpPlungerKey = 35;
        private const int ChimneyKey = 36;
        private const int GovernorStandKey = 37;
        private const int FireGlowKey = 38;
        private const int EngineItemKey = 39;
        private const int TapBodyKey = 40;
        private const int TapBodyDownKey = 41;
        private const int TapLeverKey = 42;
        private const int TapInletKey = 43;
        private const int TapItemKey = 44;

        private const int GearFrameKey = 64;   // plus the sides
        private const int GovernorKey = 128;   // plus the step, 128 .. 136
        private const int TapStreamKey = 160;   // plus the step, 160 .. 208
        private const int TapStreamDownKey = 224;   // plus the step, 224 .. 272

        /// <summary>How many swings the governor separates through.</summary>
        public const int GovernorSteps = 8;

        /// <summary>How far the tap's stream grows with each step.</summary>
        public const float TapStreamStep = 0.0625f;

        public BlockLooks(BlockAppearance appearance, Material baseMaterial, GameContent content)
        {
            if (appearance == null) throw new ArgumentNullException(nameof(appearance));
            if (baseMaterial == null) throw new ArgumentNullException(nameof(baseMaterial));

            Appearance = appearance;
            Content = content ?? throw new ArgumentNullException(nameof(content));
            // The atlas has to exist first, because the mesh builder takes it.
            Atlas = new BlockTextureAtlas(appearance);
            MeshBuilder = new ChunkMeshBuilder(content.Blocks, Atlas);

            // A copy, so the shared base material is never changed. Dispose destroys only the
            // copy.
            Material = new Material(baseMaterial)
            {
                name = baseMaterial.name + " (Runtime)",
                mainTexture = Atlas.Texture,
            };

            _palette = ToolModels.CreatePalette();
            ItemMaterial = new Material(baseMaterial)
            {
                name = baseMaterial.name + " (Tools)",
                mainTexture = _palette,
            };

            // A see-through copy of the opaque material as the fallback, so a missing or
            // unsupported shader loses only the water's own look, never the water.
            Shader shader = Shader.Find(WaterShaderName);
            WaterMaterial = shader != null && shader.isSupported
                ? new Material(shader) { name = baseMaterial.name + " (Water)" }
                : CreateSeeThrough(Material);

            WaterMaterial.renderQueue = 3000;   // transparent, drawn over the opaque geometry
            // Copied only after WaterMaterial is settled, so the falls inherit the same shader or
            // the same fallback.
            WaterFallMaterial = new Material(WaterMaterial)
            {
                name = WaterMaterial.name + " (Falls)",
                renderQueue = 3001,             // after the surface
            };
        }

        /// <summary>
        /// The same texture drawn by the opaque material, made see through for the water when
        /// the water shader is missing or unsupported.
        /// </summary>
        private static Material CreateSeeThrough(Material opaque)
        {
            // Swaps "(Runtime)" for "(Water)", matching the name the shader branch gives.
            var water = new Material(opaque) { name = opaque.name.Replace("(Runtime)", "(Water)") };
            water.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            water.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            // Without depth writes, water behind water still shows. Alpha clipping is switched off
            // together with its keyword, so the float and the keyword agree.
            water.SetFloat("_ZWrite", 0f);
            water.SetFloat("_AlphaClip", 0f);
            water.DisableKeyword("_ALPHATEST_ON");
            water.SetOverrideTag("RenderType", "Transparent");
            water.renderQueue = 3000;
            return water;
        }

        public BlockAppearance Appearance { get; }
        public GameContent Content { get; }
        public BlockTextureAtlas Atlas { get; }
        public ChunkMeshBuilder MeshBuilder { get; }

        /// <summary>The opaque chunk material, with the live atlas already on it.</summary>
        public Material Material { get; private set; }

        /// <summary>The water chunk material.</summary>
        public Material WaterMaterial { get; private set; }

        /// <summary>The water material drawn after the surface, for falling water.</summary>
        public Material WaterFallMaterial { get; private set; }

        /// <summary>The material for everything that is not a block, with the tool palette on it.</summary>
        public Material ItemMaterial { get; private set; }

        /// <summary>
        /// Items with a registered look are painted from the tool palette. Everything else is
        /// painted from the block atlas.
        /// </summary>
        public Material MaterialOf(ItemId item) =>
            ItemLooks.TryGet(item, out ItemLook look) ? ItemMaterial : Material;

        /// <summary>
        /// The materials for one item's mesh. A machine with moving parts draws them with the
        /// item material, and its block frame with the block material unless the model is open.
        /// </summary>
        public Material[] MaterialsOf(ItemId item)
        {
            // Cached per item, so every call returns the same array.
            if (!_itemMaterials.TryGetValue(item, out Material[] materials))
            {
                // The order follows the submeshes Combined makes: the block mesh first with the
                // block material, then the merged parts with the item material. A one-entry array
                // fits a mesh without a block submesh.
                materials = IsMachineItem(item, out MovingPartLook moving)
                    ? (moving.IsOpenModel
                        ? new[] { ItemMaterial }
                        : new[] { Material, ItemMaterial })
                    : new[] { MaterialOf(item) };
                _itemMaterials.Add(item, materials);
            }
            return materials;
        }

        /// <summary>The mesh of a block drawn as itself, or null for a kind the world holds
        /// but does not display, such as air.</summary>
        public Mesh GetBlockMesh(BlockId block)
        {
            // Checks the same disposed state as Moving, so nothing is added to the cleared cache.
            if (!Content.Blocks.IsDrawn(block) || Material == null) return null;
            if (!_blockMeshes.TryGetValue(block, out Mesh mesh))
            {
                mesh = MeshBuilder.CreateBlockMesh(block);
                _blockMeshes.Add(block, mesh);
            }
            return mesh;
        }

        /// <summary>The mesh drawn for a carried or worn item, or null when it has no model.</summary>
        public Mesh GetItemMesh(ItemId item)
        {
            BlockId block = Content.Items.PlacedBlock(item);
            // Machines are checked first, so a block with moving parts draws its plain block mesh
            // only when its model has no case in GetMachineItemMesh.
            if (IsMachineItem(item, out MovingPartLook moving))
                return GetMachineItemMesh(block, moving.Model);

            // A registered look wins over the placed block; a tool that places nothing can
            // still have a model.
            if (block != BlockId.Air && !ItemLooks.TryGet(item, out _))
                return GetBlockMesh(block);
            // Only tools placing air, or items with a look, get here. One that places air and has
            // no look gets null.
            if (Material == null || !ItemLooks.TryGet(item, out ItemLook look))
                return null;
            if (!_itemModels.TryGetValue(item, out Mesh mesh))
            {
                mesh = ItemModelBuilder.Build(look);
                _itemModels.Add(item, mesh);
            }
            return mesh;
        }

        /// <summary>Whether the item places a block with moving parts and has no look of its own.</summary>
        private bool IsMachineItem(ItemId item, out MovingPartLook moving) =>
            MovingPartLooks.TryGet(Content.Items.PlacedBlock(item), out moving)
            && !ItemLooks.TryGet(item, out _);

        /// <summary>The pump's guides, which stand on the pump itself.</summary>
        public Mesh GetPumpGuideMesh() => Moving(PumpGuideKey, () =>
            ToolModels.Build("Pump Guides", MechanicalModels.PumpGuide,
                new Vector3(-0.34f, 0.49f, -0.04f), new Vector3(0.34f, 0.89f, 0.04f),
                64));

        /// <summary>The pump's plunger.</summary>
        public Mesh GetPumpPlungerMesh() => Moving(PumpPlungerKey, () =>
            ToolModels.Build("Pump Plunger", MechanicalModels.PumpPlunger,
                new Vector3(-0.36f, 0.41f, -0.05f), new Vector3(0.36f, 0.97f, 0.05f),
                64));

        /// <summary>The steam engine's chimney.</summary>
        public Mesh GetChimneyMesh()
        {
            Vector3 at = MechanicalModels.ChimneyAt;
            return Moving(ChimneyKey, () => ToolModels.Build("Chimney", MechanicalModels.Chimney,
                new Vector3(at.x - 0.11f, 0.49f, at.z - 0.11f),
                new Vector3(at.x + 0.11f, 1.14f, at.z + 0.11f),
                64));
        }

        /// <summary>The governor spindle's stand.</summary>
        public Mesh GetGovernorStandMesh()
        {
            Vector3 at = MechanicalModels.GovernorAt;
            return Moving(GovernorStandKey, () => ToolModels.Build("Governor Stand", MechanicalModels.GovernorStand,
                new Vector3(at.x - 0.06f, 0.49f, at.z - 0.06f),
                new Vector3(at.x + 0.06f, 0.63f, at.z + 0.06f),
                64));
        }

        /// <summary>The governor at one of <see cref="GovernorSteps"/> levels of opening, with
        /// its arms hanging or standing out with the spin.</summary>
        public Mesh GetGovernorMesh(int step)
        {
            // Clamped to 0 .. GovernorSteps inclusive, nine meshes in all. The spread runs from 0
            // at rest to 1, so step 4 gives 0.5.
            step = Mathf.Clamp(step, 0, GovernorSteps);
            float spread = step / (float)GovernorSteps;
            return Moving(GovernorKey + step, () => ToolModels.Build("Governor",
                p => MechanicalModels.Governor(p, spread),
                new Vector3(-0.17f, 0.11f, -0.045f), new Vector3(0.17f, 0.47f, 0.045f),
                96));
        }

        /// <summary>The steam engine's fire glow.</summary>
        public Mesh GetFireGlowMesh() => Moving(FireGlowKey, () =>
            ToolModels.Build("Fire Glow", MechanicalModels.FireGlow,
                new Vector3(-0.52f, -0.41f, -0.52f), new Vector3(0.52f, -0.32f, 0.52f),
                64));

        /// <summary>The tap's body, pointing down or to the side.</summary>
        public Mesh GetTapBodyMesh(bool down)
        {
            return down
                ? Moving(TapBodyDownKey, () => ToolModels.Build("Tap Body Down", MechanicalModels.TapBodyDown,
                    new Vector3(-0.09f, -0.28f, -0.09f), new Vector3(0.09f, 0.11f, 0.09f), 96))
                : Moving(TapBodyKey, () => ToolModels.Build("Tap Body", MechanicalModels.TapBody,
                    new Vector3(-0.09f, -0.11f, -0.09f), new Vector3(0.51f, 0.11f, 0.09f), 96));
        }

        /// <summary>The tap's lever.</summary>
        public Mesh GetTapLeverMesh() => Moving(TapLeverKey, () =>
            ToolModels.Build("Tap Lever", MechanicalModels.TapLever,
                new Vector3(-0.06f, 0.1f, -0.03f), new Vector3(0.21f, 0.17f, 0.03f), 96));

        /// <summary>The tap's inlet.</summary>
        public Mesh GetTapInletMesh() => Moving(TapInletKey, () =>
            ToolModels.Build("Tap Inlet", MechanicalModels.TapInlet,
                new Vector3(-0.5f, -0.17f, -0.17f), new Vector3(-0.05f, 0.17f, 0.17f),
                64));

        /// <summary>The fall of water out of a tap, reaching down to the given bottom in steps
        /// of <see cref="TapStreamStep"/>.</summary>
        public Mesh GetTapStreamMesh(bool down, float bottom)
        {
            float top = down ? -1.5f : -0.5f;
            // Snaps the bottom to whole steps, so at most 49 meshes per direction can ever be
            // cached. Level 0 ends the stream at top + 1, level 48 lets it fall three units, and a
            // bottom above top + 1 clamps to 0. Example, side tap: top + 1 is 0.5, so a bottom of
            // -1.0 gives (0.5 + 1.0) / 0.0625 = 24.
            int level = Mathf.Clamp(Mathf.RoundToInt((top + 1 - bottom) / TapStreamStep),
                0, 48);
            // The mesh takes the snapped bottom, not the asked one, so every bottom within the
            // same step shares one mesh. Example: level 24 on a tap pointing down gives -0.5 - 1.5
            // = -2.0.
            float low = top + 1 - level * TapStreamStep;
            return down
                ? Moving(TapStreamDownKey + level, () =>
                    ToolModels.Build("Tap Stream Down", p => MechanicalModels.TapStreamDown(p, low),
                        new Vector3(-0.03f, low - 0.01f, -0.03f),
                        new Vector3(0.03f, -0.24999999f, 0.03f),
                        64))
                : Moving(TapStreamKey + level, () =>
                    ToolModels.Build("Tap Stream", p => MechanicalModels.TapStream(p, low),
                        new Vector3(0.44f, low - 0.01f, -0.03f),
                        new Vector3(0.82f, -0.04f, 0.03f),
                        64));
        }

        /// <summary>One shaft along X, with its coupling and its two ends drawn as asked.</summary>
        public Mesh GetShaftMesh(bool coupling, bool endMinus, bool endPlus)
        {
            // Bits 1, 2 and 4 give each of the eight combinations its own key. For example, a
            // coupling with only the plus end is 1 | 4 = 5.
            int key = ShaftKey | (coupling ? 1 : 0) | (endMinus ? 2 : 0) | (endPlus ? 4 : 0);
            return Moving(key, () => ToolModels.Build("Turning Shaft",
                p => MechanicalModels.Shaft(p, coupling, endMinus, endPlus),
                new Vector3(-0.5f, -0.16f, -0.16f), new Vector3(0.5f, 0.16f, 0.16f),
                32));
        }

        /// <summary>The water wheel, turning about X.</summary>
        public Mesh GetWheelMesh() => Moving(WheelKey, () => ToolModels.Build("Water Wheel",
            MechanicalModels.WaterWheel,
            new Vector3(-0.5f, -1.5f, -1.5f), new Vector3(0.5f, 1.5f, 1.5f),
            24));

        /// <summary>One stamp stem.</summary>
        public Mesh GetStampStemMesh() => Moving(StemKey, () => ToolModels.Build("Stamp Stem",
            MechanicalModels.StampStem,
            new Vector3(-0.06f, 0.28f, -0.06f), new Vector3(0.06f, 0.78f, 0.06f),
            64));

        /// <summary>The spinning disc of the sawmill.</summary>
        public Mesh GetSawBladeMesh() => Moving(BladeKey, () => ToolModels.Build("Saw Blade",
            MechanicalModels.SawBlade,
            new Vector3(-0.02f, -0.41f, -0.41f), new Vector3(0.02f, 0.41f, 0.41f),
            64));

        /// <summary>The smithy's standing frame, without its helve.</summary>
        public Mesh GetHammerFrameMesh() => Moving(HammerFrameKey, () => ToolModels.Build(
            "Hammer Frame", MechanicalModels.HammerFrame,
            new Vector3(-0.46f, 0.49f, -0.33f), new Vector3(-0.34f, 0.78f, -0.09f),
            64));

        /// <summary>The smithy's helve, drawn about its own pivot.</summary>
        public Mesh GetHelveMesh() => Moving(HelveKey, () =>
        {
            Vector3 pivot = MechanicalModels.Pivot;
            // Built with the pivot at the origin, so turning the mesh turns the helve about its
            // pivot. The bounds are shifted by the same amount. Whoever places it adds Pivot back,
            // as the smithy item does.
            return ToolModels.Build("Helve", p => MechanicalModels.Helve(p + pivot),
                new Vector3(-0.45f, 0.50f, -0.26f) - pivot,
                new Vector3(0.09f, 0.72f, -0.16f) - pivot,
                64);
        });

        /// <summary>The smithy's tappet.</summary>
        public Mesh GetTappetMesh() => Moving(TappetKey, () => ToolModels.Build("Tappet",
            MechanicalModels.Tappet,
            new Vector3(-0.21f, 0.43f, -0.24f), new Vector3(-0.15f, 0.65f, -0.18f),
            64));

        /// <summary>The washer's pump barrel.</summary>
        public Mesh GetPumpBarrelMesh() => Moving(PumpBarrelKey, () =>
            ToolModels.Build("Pump Barrel", MechanicalModels.PumpBarrel,
                new Vector3(0.12f, 0.49f, 0.25f), new Vector3(0.45f, 0.84f, 0.45f),
                64));

        /// <summary>The washer's pump rod.</summary>
        public Mesh GetPumpRodMesh() => Moving(PumpRodKey, () =>
            ToolModels.Build("Pump Rod", MechanicalModels.PumpRod,
                new Vector3(0.32f, 0.69f, 0.27f), new Vector3(0.38f, 0.97f, 0.43f),
                64));

        /// <summary>The water the washer's pump draws.</summary>
        public Mesh GetPumpStreamMesh() => Moving(PumpStreamKey, () =>
            ToolModels.Build("Pump Stream", MechanicalModels.PumpStream,
                new Vector3(0.12f, 0.49f, 0.32f), new Vector3(0.17f, 0.71f, 0.38f),
                64));

        /// <summary>A gear's cage for the given sides.</summary>
        public Mesh GetGearFrameMesh(int sides)
        {
            // Only the bits 1, 2, 16 and 32 are kept. Any other bits share the mesh of the masked
            // value, and the key stays within 64..115.
            sides &= 51;
            return Moving(GearFrameKey + sides, () => ToolModels.Build("Gear Cage",
                p => MechanicalModels.GearFrame(p, sides),
                new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f),
                32));
        }

        /// <summary>The crown wheel of an angle gear.</summary>
        public Mesh GetCrownWheelMesh() => Moving(CrownWheelKey, () => ToolModels.Build("Cog Wheel",
            MechanicalModels.CrownWheel,
            new Vector3(-0.33f, -0.47f, -0.33f), new Vector3(0.33f, 0.47f, 0.33f),
            48));

        /// <summary>One pinion of an angle gear, reaching out towards +X.</summary>
        public Mesh GetPinionMesh() => Moving(PinionKey, () => ToolModels.Build("Lantern Pinion",
            MechanicalModels.Pinion,
            new Vector3(0.14f, -0.13f, -0.13f), new Vector3(0.5f, 0.13f, 0.13f),
            48));

        /// <summary>
        /// A machine item's mesh: its moving parts fixed in place, with the block mesh under
        /// them where the machine has one, or the block mesh alone for other models.
        /// </summary>
        private Mesh GetMachineItemMesh(BlockId block, MovingModel model)
        {
            // Every part is raised half a unit, the same height the wheel and the stamp stems are
            // placed at.
            var lift = Matrix4x4.Translate(new Vector3(0, 0.5f, 0));
            switch (model)
            {
                case MovingModel.Wheel:
                    // The wheel is three units across. Scaling by 1 / 2.9 makes it about 1.03
                    // units, centred half a unit up.
                    return Moving(WheelItemKey, () => Combined("Water Wheel Item", null,
                        new CombineInstance { mesh = GetWheelMesh(), transform =
                            Matrix4x4.TRS(new Vector3(0f, 0.5f, 0f), Quaternion.identity,
                                Vector3.one / 2.9f) }));

                case MovingModel.StampMill:
                    // GetBlockMesh returns null for a block that is not drawn. Combined then
                    // returns the parts alone.
                    return Moving(StampItemKey, () => Combined("Stamp Mill Item", GetBlockMesh(block),
                        VoxelGame.Looks.MechanicalModels.StampStems
                            .Select(x => new CombineInstance { mesh = GetStampStemMesh(),
                                transform = Matrix4x4.Translate(new Vector3(x, 0.5f, 0)) })
                            .ToArray()));

                case MovingModel.Sawmill:
                    return Moving(SawItemKey, () => Combined("Sawmill Item", GetBlockMesh(block),
                        new CombineInstance { mesh = GetSawBladeMesh(),
                            transform = Matrix4x4.Translate(new Vector3(0f, 0.8f, 0f)) }));

                // The helve is modelled about its pivot and the governor about its own origin. The
                // items therefore move them back by Pivot and GovernorAt after the lift.
                case MovingModel.Smithy:
                    return Moving(SmithyItemKey, () => Combined("Smithy Item",
                        GetBlockMesh(block),
                        new CombineInstance { mesh = GetHammerFrameMesh(), transform = lift },
                        new CombineInstance { mesh = GetHelveMesh(),
                            transform = lift * Matrix4x4.Translate(VoxelGame.Looks.MechanicalModels.Pivot) },
                        new CombineInstance { mesh = GetTappetMesh(), transform = lift }));

                case MovingModel.Washer:
                    return Moving(WasherItemKey, () => Combined("Washer Item",
                        GetBlockMesh(block),
                        new CombineInstance { mesh = GetPumpBarrelMesh(), transform = lift },
                        new CombineInstance { mesh = GetPumpRodMesh(), transform = lift }));

                case MovingModel.Pump:
                    return Moving(PumpItemKey, () => Combined("Pump Item",
                        GetBlockMesh(block),
                        new CombineInstance { mesh = GetPumpGuideMesh(), transform = lift },
                        new CombineInstance { mesh = GetPumpPlungerMesh(), transform = lift }));

                case MovingModel.Engine:
                    // With the governor at rest.
                    return Moving(EngineItemKey, () => Combined("Steam Engine Item",
                        GetBlockMesh(block),
                        new CombineInstance { mesh = GetChimneyMesh(), transform = lift },
                        new CombineInstance { mesh = GetGovernorStandMesh(), transform = lift },
                        new CombineInstance { mesh = GetGovernorMesh(0),
                            transform = lift * Matrix4x4.Translate(VoxelGame.Looks.MechanicalModels.GovernorAt) }));

                // 18 is 2 | 16, both kept by the mask 51, and the same two values the pinions
                // below are faced to.
                case MovingModel.Angle:
                    return Moving(GearItemKey, () => Combined("Angle Gear Item", null,
                        new CombineInstance { mesh = GetGearFrameMesh(18),
                            transform = lift },
                        new CombineInstance { mesh = GetCrownWheelMesh(), transform = lift },
                        new CombineInstance { mesh = GetPinionMesh(),
                            transform = lift * Matrix4x4.Rotate(VoxelGame.Looks.MechanicalModels.PinionFacing(2)) },
                        new CombineInstance { mesh = GetPinionMesh(),
                            transform = lift * Matrix4x4.Rotate(VoxelGame.Looks.MechanicalModels.PinionFacing(16)) }));

                case MovingModel.Tap:
                    return Moving(TapItemKey, () => Combined("Tap Item", null,
                        new CombineInstance { mesh = GetTapBodyMesh(false), transform = lift },
                        new CombineInstance { mesh = GetTapLeverMesh(), transform = lift },
                        new CombineInstance { mesh = GetTapInletMesh(), transform = lift }));

                // This falls back to the block mesh owned by _blockMeshes rather than the
                // moving-part cache, so Dispose destroys it exactly once.
                default:
                    return GetBlockMesh(block);
            }
        }

        /// <summary>Several meshes as one, with the given block mesh as a submesh of its own
        /// when there is one.</summary>
        private static Mesh Combined(string name, Mesh cube, params CombineInstance[] parts)
        {
            // 32-bit indices let a combined mesh pass 65,535 vertices.
            var partsMesh = new Mesh
            {
                name = name + " Parts",
                indexFormat = IndexFormat.UInt32,
            };
            // All parts merge into one submesh, so they take a single material.
            partsMesh.CombineMeshes(parts, mergeSubMeshes: true);
            if (cube == null)
            {
                partsMesh.name = name;
                partsMesh.RecalculateBounds();
                return partsMesh;
            }
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            // Left unmerged so the block mesh keeps its own submesh, ahead of the parts, and with
            // it its own material.
            mesh.CombineMeshes(new[]
            {
                new CombineInstance { mesh = cube, transform = Matrix4x4.identity },
                new CombineInstance { mesh = partsMesh, transform = Matrix4x4.identity },
            }, mergeSubMeshes: false);
            mesh.RecalculateBounds();
            // Its data has been copied into mesh, and only mesh is cached. Without this the
            // intermediate would never be destroyed.
            DestroyObject(partsMesh);
            return mesh;
        }

        private Mesh Moving(int key, Func<Mesh> build)
        {
            // After Dispose the material is null. Every getter then returns null rather than
            // building meshes that nothing would destroy.
            if (Material == null) return null;
            if (!_movingParts.TryGetValue(key, out Mesh mesh))
            {
                // Built before the Add, so a build that asks for other parts fills their keys
                // first. A build that asked for its own key would build twice and make the outer
                // Add throw.
                mesh = build();
                _movingParts.Add(key, mesh);
            }
            return mesh;
        }

        public void Dispose()
        {
            foreach (Mesh mesh in _movingParts.Values) DestroyObject(mesh);
            _movingParts.Clear();
            // Cleared, not destroyed: the arrays hold only the four shared materials destroyed
            // below.
            _itemMaterials.Clear();

            foreach (Mesh mesh in _blockMeshes.Values) DestroyObject(mesh);
            _blockMeshes.Clear();

            foreach (Mesh mesh in _itemModels.Values) DestroyObject(mesh);
            _itemModels.Clear();

            DestroyObject(Material);
            // Nulling Material makes every mesh getter return null from here on.
            Material = null;
            DestroyObject(WaterMaterial);
            WaterMaterial = null;
            DestroyObject(WaterFallMaterial);
            WaterFallMaterial = null;
            DestroyObject(ItemMaterial);
            ItemMaterial = null;
            DestroyObject(_palette);
            _palette = null;

            // Disposed last, after the material that showed its texture is gone.
            Atlas.Dispose();
        }

        private static void DestroyObject(UnityEngine.Object target)
        {
            // Unity's == null is also true for an object already destroyed, so a second Dispose
            // skips it.
            if (target == null) return;
            // Destroy is only allowed while playing and takes effect later. Outside play mode,
            // DestroyImmediate is needed.
            if (Application.isPlaying) UnityEngine.Object.Destroy(target);
            else UnityEngine.Object.DestroyImmediate(target);
        }
    }
}
