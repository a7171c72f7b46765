/*
 * Resolves the look of each block by laying authored overrides over a fixed list of presets.
 * EnsureLookup builds two caches: a 256-slot array indexed by the block id's integer value, and a
 * merged list in preset order followed by override-only ids. Definitions and TryGetVisual build
 * these caches lazily through EnsureLookup. ResetToDefaults, Reset and OnValidate null both
 * caches, so the next read rebuilds them from the current overrides. OnValidate also logs editor
 * warnings for Air entries, repeated ids and catalog blocks that end up with no look.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>
    /// Authored container for block looks.
    ///
    /// A block's look is a preset (BlockAppearance.CreateDefaultVisuals); the
    /// authored _definitions are the *overrides* of those presets. Empty
    /// _definitions means every block keeps its preset. Resolved on first use
    /// and again after every edit in the editor.
    /// </summary>
    [CreateAssetMenu(menuName = "Talrivan/Block Appearance", fileName = "BlockAppearance")]
    public sealed class BlockAppearance : ScriptableObject
    {
        // Backs the Defaults property; built from CreateDefaultVisuals on first use.
        static IReadOnlyList<BlockVisual> _defaults;

        /// <summary>
        /// Not serialized, so it is null after load or after a cache clear until EnsureLookup fills
        /// it. Once filled, Definitions hands out this same list until the next clear.
        /// </summary>
        [NonSerialized]
        List<BlockVisual> _merged;

        /// <summary>
        /// One slot per integer block id from 0 to 255. A null slot means the block has neither a
        /// preset nor an override.
        /// </summary>
        [NonSerialized]
        BlockVisual[] _lookup;

        /// <summary>
        /// The only state saved with the asset. Entries may repeat an id or name Air; EnsureLookup
        /// skips Air and nulls, and a later entry for an id replaces an earlier one.
        /// </summary>
        [SerializeField][Tooltip("Looks that override a block's default (BlockAppearance.CreateDefaultVisuals); empty: every block its default.")]
        List<BlockVisual> _definitions = new List<BlockVisual>();

        /// <summary>
        /// The built-in look of every block in the catalog, in block order:
        /// exactly what empty _definitions resolve to.
        /// </summary>
        public static IReadOnlyList<BlockVisual> Defaults => _defaults ?? (_defaults = CreateDefaultVisuals());

        /// <summary>
        /// The resolved definitions, in block order: the presets, with each
        /// authored override replacing its preset.
        /// </summary>
        public IReadOnlyList<BlockVisual> Definitions
        {
            get
            {
                // Builds the caches first, so reading Definitions on a fresh or just-edited asset
                // never returns null.
                EnsureLookup();
                // Preset objects here come from a fresh CreateDefaultVisuals call, so they are not
                // the same instances as those in the static Defaults list.
                return _merged;
            }
        }

        /// <summary>The overrides authored in the asset; empty: every block keeps its preset.</summary>
        public IReadOnlyList<BlockVisual> Overrides => _definitions;

        /// <summary>The resolved look of a block, preset or override; false: the block has no look.</summary>
        public bool TryGetVisual(BlockId id, out BlockVisual visual)
        {
            EnsureLookup();
            // A block with neither a preset nor an override leaves this slot null, so the method
            // returns false. Air is one such block, because neither loop in EnsureLookup writes
            // its slot.
            visual = _lookup[(int)id];
            return visual != null;
        }

        /// <summary>
        /// Drops every override, so every block keeps its preset.
        /// </summary>
        public void ResetToDefaults()
        {
            // Assigns a new list instead of clearing the old one. A list a caller got earlier
            // through Overrides therefore keeps its old entries.
            _definitions = new List<BlockVisual>();
            // Both caches are nulled because EnsureLookup rebuilds only when one of them is
            // missing. A stale array would otherwise keep the removed overrides.
            _merged = null;
            _lookup = null;
        }

        /// <summary>
        /// The built-in look of every block in the catalog, in block order.
        /// Empty _definitions resolve to exactly this.
        /// </summary>
        public static List<BlockVisual> CreateDefaultVisuals()
        {
            // Builds a new list of new BlockVisual objects on each call. Wood and SpruceWood use
            // the three-colour constructor, with the same colour top and bottom and a second
            // colour on the sides; Dirt is the only preset with a surface. Several blocks share
            // one pattern, for example StoneStairs and Stone both use Granite.
            return new List<BlockVisual>
            {
                new BlockVisual(BlockId.Dirt, new Color32(136, 92, 56, 255)).WithPattern(BlockPattern.Soil).WithSurface(new Color32(88, 156, 56, 255)),
                new BlockVisual(BlockId.Stone, new Color32(178, 164, 156, 255)).WithPattern(BlockPattern.Granite),
                new BlockVisual(BlockId.Sand, new Color32(232, 210, 150, 255)).WithPattern(BlockPattern.Sand),
                new BlockVisual(BlockId.Bedrock, new Color32(42, 45, 52, 255)).WithPattern(BlockPattern.Bedrock),
                new BlockVisual(BlockId.Wood, new Color32(194, 150, 94, 255), new Color32(108, 76, 44, 255), new Color32(194, 150, 94, 255)).WithPattern(BlockPattern.Wood),
                new BlockVisual(BlockId.Leaves, new Color32(46, 118, 40, 255)).WithPattern(BlockPattern.Leaves),
                new BlockVisual(BlockId.Glass, new Color32(150, 160, 172, 255)).WithPattern(BlockPattern.Glass),
                new BlockVisual(BlockId.TimberPanel, new Color32(176, 128, 78, 255)).WithPattern(BlockPattern.Planks),
                new BlockVisual(BlockId.BrickWall, new Color32(170, 82, 54, 255)).WithPattern(BlockPattern.Bricks),
                new BlockVisual(BlockId.Chest, new Color32(150, 102, 58, 255)).WithPattern(BlockPattern.Chest),
                new BlockVisual(BlockId.Kiln, new Color32(128, 124, 120, 255)).WithPattern(BlockPattern.Kiln),
                new BlockVisual(BlockId.CoalSeam, new Color32(38, 38, 42, 255)).WithPattern(BlockPattern.CoalSeam),
                new BlockVisual(BlockId.MalachiteVein, new Color32(46, 150, 96, 255)).WithPattern(BlockPattern.MalachiteVein),
                new BlockVisual(BlockId.HematiteVein, new Color32(146, 78, 52, 255)).WithPattern(BlockPattern.HematiteVein),
                new BlockVisual(BlockId.Tailings, new Color32(150, 144, 128, 255)).WithPattern(BlockPattern.Gravel),
                new BlockVisual(BlockId.Slag, new Color32(46, 44, 48, 255)).WithPattern(BlockPattern.Slag),
                new BlockVisual(BlockId.Crusher, new Color32(150, 108, 66, 255)).WithPattern(BlockPattern.Crusher),
                new BlockVisual(BlockId.Washer, new Color32(160, 116, 70, 255)).WithPattern(BlockPattern.Washer),
                new BlockVisual(BlockId.Well, new Color32(128, 130, 134, 255)).WithPattern(BlockPattern.Well),
                new BlockVisual(BlockId.ShaftFurnace, new Color32(104, 98, 94, 255)).WithPattern(BlockPattern.ShaftFurnace),
                new BlockVisual(BlockId.RefiningFurnace, new Color32(150, 92, 72, 255)).WithPattern(BlockPattern.RefiningFurnace),
                new BlockVisual(BlockId.Limestone, new Color32(206, 198, 174, 255)).WithPattern(BlockPattern.Limestone),
                new BlockVisual(BlockId.BlastFurnace, new Color32(150, 144, 132, 255)).WithPattern(BlockPattern.BlastFurnace),
                new BlockVisual(BlockId.FineryForge, new Color32(140, 104, 88, 255)).WithPattern(BlockPattern.FineryForge),
                new BlockVisual(BlockId.StoneStairs, new Color32(178, 164, 156, 255)).WithPattern(BlockPattern.Granite),
                new BlockVisual(BlockId.CokeOven, new Color32(118, 82, 66, 255)).WithPattern(BlockPattern.CokeOven),
                new BlockVisual(BlockId.DryingRack, new Color32(170, 128, 82, 255)).WithPattern(BlockPattern.DryingRack),
                new BlockVisual(BlockId.Torch, new Color32(160, 116, 70, 255)).WithPattern(BlockPattern.Torch),
                new BlockVisual(BlockId.BurntTorch, new Color32(132, 96, 60, 255)).WithPattern(BlockPattern.BurntTorch),
                new BlockVisual(BlockId.TarTorch, new Color32(160, 116, 70, 255)).WithPattern(BlockPattern.TarTorch),
                new BlockVisual(BlockId.Shaft, new Color32(122, 128, 138, 255)).WithPattern(BlockPattern.Shaft),
                new BlockVisual(BlockId.AngleGear, new Color32(122, 92, 62, 255)).WithPattern(BlockPattern.AngleGear),
                new BlockVisual(BlockId.StampMill, new Color32(122, 92, 62, 255)).WithPattern(BlockPattern.StampMill),
                new BlockVisual(BlockId.Sawmill, new Color32(122, 92, 62, 255)).WithPattern(BlockPattern.Sawmill),
                new BlockVisual(BlockId.WaterWheel, new Color32(132, 94, 58, 255)).WithPattern(BlockPattern.WaterWheel),
                new BlockVisual(BlockId.SteamEngine, new Color32(88, 92, 100, 255)).WithPattern(BlockPattern.SteamEngine),
                new BlockVisual(BlockId.CopperPipe, new Color32(184, 115, 51, 255)).WithPattern(BlockPattern.CopperPipe),
                new BlockVisual(BlockId.Pump, new Color32(66, 70, 78, 255)).WithPattern(BlockPattern.Pump),
                new BlockVisual(BlockId.Tap, new Color32(196, 160, 72, 255)).WithPattern(BlockPattern.Tap),
                new BlockVisual(BlockId.ConstructionSite, new Color32(150, 112, 70, 255)).WithPattern(BlockPattern.Scaffolding),
                new BlockVisual(BlockId.Clay, new Color32(122, 136, 148, 255)).WithPattern(BlockPattern.Clay),
                new BlockVisual(BlockId.Sapling, new Color32(74, 132, 46, 255)).WithPattern(BlockPattern.Sapling),
                new BlockVisual(BlockId.CementationFurnace, new Color32(164, 92, 70, 255)).WithPattern(BlockPattern.CementationFurnace),
                new BlockVisual(BlockId.MasonryBench, new Color32(150, 110, 70, 255)).WithPattern(BlockPattern.MasonryBench),
                new BlockVisual(BlockId.StoneBlock, new Color32(186, 172, 164, 255)).WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.LimestoneBlock, new Color32(214, 206, 182, 255)).WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.LimestoneStairs, new Color32(206, 198, 174, 255)).WithPattern(BlockPattern.Limestone),
                new BlockVisual(BlockId.StoneChippings, new Color32(152, 150, 146, 255)).WithPattern(BlockPattern.Chippings),
                new BlockVisual(BlockId.Water, new Color32(46, 118, 132, 255)).WithPattern(BlockPattern.Water),
                new BlockVisual(BlockId.Gravel, new Color32(132, 126, 118, 255)).WithPattern(BlockPattern.Pebbles),
                new BlockVisual(BlockId.Snow, new Color32(236, 242, 248, 255)).WithPattern(BlockPattern.Snow),
                new BlockVisual(BlockId.SnowLayer, new Color32(236, 242, 248, 255)).WithPattern(BlockPattern.Snow),
                new BlockVisual(BlockId.SpruceWood, new Color32(214, 182, 132, 255), new Color32(92, 74, 60, 255), new Color32(214, 182, 132, 255)).WithPattern(BlockPattern.SpruceWood),
                new BlockVisual(BlockId.SpruceNeedles, new Color32(34, 84, 62, 255)).WithPattern(BlockPattern.SpruceNeedles),
                new BlockVisual(BlockId.SpruceSapling, new Color32(44, 100, 70, 255)).WithPattern(BlockPattern.SpruceSapling),
                new BlockVisual(BlockId.Sandstone, new Color32(200, 172, 124, 255)).WithPattern(BlockPattern.Sandstone),
                new BlockVisual(BlockId.Shale, new Color32(90, 94, 102, 255)).WithPattern(BlockPattern.Shale),
                new BlockVisual(BlockId.SandstoneBlock, new Color32(210, 184, 138, 255)).WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.SandstoneStairs, new Color32(200, 172, 124, 255)).WithPattern(BlockPattern.Sandstone),
                new BlockVisual(BlockId.ShaleBlock, new Color32(102, 106, 114, 255)).WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.ShaleStairs, new Color32(90, 94, 102, 255)).WithPattern(BlockPattern.Shale),
                new BlockVisual(BlockId.Gossan, new Color32(188, 96, 30, 255)).WithPattern(BlockPattern.Gossan),
                new BlockVisual(BlockId.MalachiteBloom, new Color32(52, 156, 104, 255)).WithPattern(BlockPattern.MalachiteBloom),
                new BlockVisual(BlockId.Peat, new Color32(78, 54, 38, 255)).WithPattern(BlockPattern.Peat),
                new BlockVisual(BlockId.Spring, new Color32(70, 72, 76, 255)).WithPattern(BlockPattern.Spring),
                new BlockVisual(BlockId.Smithy, new Color32(124, 70, 56, 255)).WithPattern(BlockPattern.Smithy),
                new BlockVisual(BlockId.JoinerBench, new Color32(112, 78, 48, 255)).WithPattern(BlockPattern.JoinerBench),
                new BlockVisual(BlockId.PostTube, new Color32(118, 124, 132, 255)).WithPattern(BlockPattern.PostTube),
                new BlockVisual(BlockId.DispatchStation, new Color32(58, 62, 70, 255)).WithPattern(BlockPattern.DispatchStation),
                new BlockVisual(BlockId.BuildPart, new Color32(150, 144, 132, 255)).WithPattern(BlockPattern.BlastFurnace),
                new BlockVisual(BlockId.IronGirder, new Color32(104, 110, 120, 255)).WithPattern(BlockPattern.IronGirder),
                new BlockVisual(BlockId.PuddlingFurnace, new Color32(138, 86, 66, 255)).WithPattern(BlockPattern.RefiningFurnace),
                new BlockVisual(BlockId.RollingMill, new Color32(84, 90, 100, 255)).WithPattern(BlockPattern.Pump),
                new BlockVisual(BlockId.MixingTrough, new Color32(176, 136, 90, 255)).WithPattern(BlockPattern.Washer),
                new BlockVisual(BlockId.LimeKiln, new Color32(168, 140, 118, 255)).WithPattern(BlockPattern.ShaftFurnace),
                new BlockVisual(BlockId.ConcreteBlock, new Color32(150, 152, 150, 255)).WithPattern(BlockPattern.Concrete),
            };
        }

        /// <summary>When the asset is created or reset: drops every override, so every block keeps its preset.</summary>
        void Reset ()
        {
            // Unity calls this when the asset is created or reset from the inspector, so a new
            // asset starts with no overrides.
            ResetToDefaults();
        }

        /// <summary>
        /// After an edit: rebuild the lookup (overrides replace presets in
        /// place, so Definitions keeps block order; air is dropped) and warn
        /// about air entries, duplicate overrides and blocks without a look.
        /// </summary>
        void OnValidate ()
        {
            // Clears the caches so the rebuild below sees the edited overrides rather than the
            // look resolved before the edit.
            _merged = null;
            _lookup = null;
            // Ids seen so far, used only to detect repeated overrides.
            var check = new HashSet<BlockId>();
            foreach (var under in _definitions)
            {
                // Air is skipped before it is recorded, so several Air entries each produce only
                // the Air warning.
                if (under.Id == BlockId.Air)
                {
                    Debug.LogWarning($"{name}: Air is never drawn and must not have an entry.", this);
                    continue;
                }
                // HashSet.Add returns false for an id already seen, so three entries for one block
                // give two warnings.
                if (!check.Add(under.Id))
                {
                    Debug.LogWarning($"{name}: block {under.Id} has more than one override; the last one wins.", this);
                }
            }
            // Must run before the loop below, which reads _lookup.
            EnsureLookup();

            // Checks every block type in the catalog, not just the overridden ones.
            foreach (var block in BlockCatalog.Default.Types)
            {
                // Null here means no preset and no non-Air override for this id.
                if (_lookup[(int)block.Id] == null)
                {
                    Debug.LogWarning($"{name}: block {block.Id} has no look and will be invisible.", this);
                }
            }
        }

        /// <summary>Resolves the presets and the overrides into the lookup arrays, when they are not already current.</summary>
        void EnsureLookup ()
        {
            // Both caches must be present. If either was nulled, both are rebuilt together so they
            // cannot disagree.
            if (_lookup != null && _merged != null)
            {
                return;
            }

            // Each rebuild starts from fresh preset objects. An override is then a separate object
            // that replaces its preset in place.
            var defaults = CreateDefaultVisuals();
            _lookup = new BlockVisual[256];
            foreach (var visual in defaults)
            {
                // Presets go in first so that the override loop below can overwrite them.
                _lookup[(int)visual.Id] = visual;
            }
            foreach (var visual in _definitions)
            {
                // Null entries and Air are skipped; every other entry overwrites its id's slot in
                // list order. For example, overrides [Stone A, Stone B] leave slot Stone holding
                // B.
                if (visual != null && visual.Id != BlockId.Air)
                {
                    _lookup[(int)visual.Id] = visual;
                }
            }

            // The merged list keeps preset order and puts the resolved look in each position. Ids
            // that only appear in overrides are appended afterwards.
            _merged = new List<BlockVisual>();
            // Ids already placed in the merged list, so no id is added twice.
            var done = new HashSet<BlockId>();
            foreach (var preset in defaults)
            {
                // Takes the value from the lookup slot, not the preset itself, so an overridden
                // block shows its override at its preset's position.
                _merged.Add(_lookup[(int)preset.Id]);
                done.Add(preset.Id);
            }
            foreach (var visual in _definitions)
            {
                // done.Add is false for a preset id or an id already appended. With overrides [X
                // C, X D] for an id X that has no preset, X is appended once, at its first
                // appearance.
                if (visual != null && visual.Id != BlockId.Air && done.Add(visual.Id))
                {
                    // Reads the slot rather than the current entry, so a repeated id appends the
                    // last override, D in the example above, matching "the last one wins".
                    _merged.Add(_lookup[(int)visual.Id]);
                }
            }
        }
    }
}
