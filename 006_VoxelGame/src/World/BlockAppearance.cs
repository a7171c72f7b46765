/*
 * Holds, as an editable asset, how each block type is drawn: a colour per face group (top, sides,
 * bottom), a pattern, and an optional surface colour. TryGetVisual reads a 256-slot table indexed
 * by the block id's byte value. That table is built lazily from the serialized list on the first
 * lookup. ResetToDefaults and OnValidate throw the table away, so the next lookup rebuilds it from
 * the current list. BlockVisual entries are made by a constructor and then finished with
 * WithPattern and WithSurface, which change the same instance and return it.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// What each block looks like: colours, patterns and surfaces.
    /// </summary>
    [CreateAssetMenu(menuName = "Talrivan/Block Appearance", fileName = "BlockAppearance")]
    public sealed class BlockAppearance : ScriptableObject
    {
        /// <summary>
        /// The source of truth that the editor changes. The lookup skips null entries and Air, and
        /// when two entries share an id, the later one in the list replaces the earlier.
        /// </summary>
        [SerializeField]
        [Tooltip("One entry per block type except Air.")]
        private List<BlockVisual> _definitions = new List<BlockVisual>();

        /// <summary>
        /// Not saved with the asset. A null value means the table must be rebuilt from _definitions
        /// before the next lookup.
        /// </summary>
        [System.NonSerialized]
        private BlockVisual[] _lookup;

        /// <summary>
        /// Returns the live list itself, not a snapshot, so it reflects edits and resets straight
        /// away.
        /// </summary>
        public IReadOnlyList<BlockVisual> Definitions => _definitions;

        /// <summary>The look of a block, or <c>null</c> to draw nothing.</summary>
        public bool TryGetVisual(BlockId id, out BlockVisual visual)
        {
            // Builds the table first if a reset or validation cleared it.
            EnsureLookup();
            // Ids with no entry leave their slot null, so Air and any missing type come back as
            // null here.
            visual = _lookup[(byte)id];
            // False tells the caller to draw nothing for this block.
            return visual != null;
        }

        /// <summary>
        /// Restores every look to the shipped values.
        /// </summary>
        public void ResetToDefaults()
        {
            // Each call builds brand-new BlockVisual objects, so no two assets or resets share
            // instances.
            _definitions = CreateDefaultVisuals();
            // Without this, lookups would keep returning entries from the list that was just
            // replaced.
            _lookup = null;
        }

        /// <summary>
        /// Has no Air entry, which matches the rule OnValidate enforces. Most blocks use the
        /// one-colour constructor. Wood and SpruceWood pass a darker side colour, for example Wood
        /// sides 108,76,44 against a top and bottom of 194,150,94. Soil is the only entry given a
        /// surface. Several blocks reuse another block's pattern with their own colour, for example
        /// PolishedStone uses Granite and DressedLimestone uses DressedStone.
        /// </summary>
        public static List<BlockVisual> CreateDefaultVisuals()
        {
            // Each With call runs on the newly built object and returns it, so the list holds the
            // finished entries.
            return new List<BlockVisual>
            {
                new BlockVisual(BlockId.Soil,
                    new Color32(136, 92, 56, 255))
                    .WithPattern(BlockPattern.Soil)
                    // A grassy surface laid over the darker earth.
                    .WithSurface(new Color32(88, 156, 56, 255)),
                new BlockVisual(BlockId.Stone,
                    // Mica-flecked granite: speckled, not one flat grey.
                    new Color32(178, 164, 156, 255))
                    .WithPattern(BlockPattern.Granite),
                new BlockVisual(BlockId.Sand,
                    new Color32(232, 210, 150, 255))
                    .WithPattern(BlockPattern.Sand),
                new BlockVisual(BlockId.Bedrock,
                    new Color32(42, 45, 52, 255))
                    .WithPattern(BlockPattern.Bedrock),
                new BlockVisual(BlockId.Wood,
                    new Color32(194, 150, 94, 255),
                    new Color32(108, 76, 44, 255),
                    new Color32(194, 150, 94, 255))
                    .WithPattern(BlockPattern.Wood),
                new BlockVisual(BlockId.Leaves,
                    new Color32(46, 118, 40, 255))
                    .WithPattern(BlockPattern.Leaves),
                new BlockVisual(BlockId.Glass,
                    new Color32(150, 160, 172, 255))
                    .WithPattern(BlockPattern.Glass),
                new BlockVisual(BlockId.Planks,
                    new Color32(176, 128, 78, 255))
                    .WithPattern(BlockPattern.Planks),
                new BlockVisual(BlockId.Bricks,
                    new Color32(170, 82, 54, 255))
                    .WithPattern(BlockPattern.Bricks),
                new BlockVisual(BlockId.Chest,
                    new Color32(150, 102, 58, 255))
                    .WithPattern(BlockPattern.Chest),
                new BlockVisual(BlockId.Kiln,
                    new Color32(128, 124, 120, 255))
                    .WithPattern(BlockPattern.Kiln),
                new BlockVisual(BlockId.CoalSeam,
                    new Color32(38, 38, 42, 255))
                    .WithPattern(BlockPattern.CoalSeam),
                new BlockVisual(BlockId.MalachiteVein,
                    new Color32(46, 150, 96, 255))
                    .WithPattern(BlockPattern.MalachiteVein),
                new BlockVisual(BlockId.HematiteVein,
                    new Color32(146, 78, 52, 255))
                    .WithPattern(BlockPattern.HematiteVein),
                new BlockVisual(BlockId.Gravel,
                    new Color32(150, 144, 128, 255))
                    .WithPattern(BlockPattern.Gravel),
                new BlockVisual(BlockId.Slag,
                    new Color32(46, 44, 48, 255))
                    .WithPattern(BlockPattern.Slag),
                new BlockVisual(BlockId.Crusher,
                    new Color32(150, 108, 66, 255))
                    .WithPattern(BlockPattern.Crusher),
                new BlockVisual(BlockId.Washer,
                    new Color32(160, 116, 70, 255))
                    .WithPattern(BlockPattern.Washer),
                new BlockVisual(BlockId.Well,
                    new Color32(128, 130, 134, 255))
                    .WithPattern(BlockPattern.Well),
                new BlockVisual(BlockId.ShaftFurnace,
                    new Color32(104, 98, 94, 255))
                    .WithPattern(BlockPattern.ShaftFurnace),
                new BlockVisual(BlockId.RefiningFurnace,
                    new Color32(150, 92, 72, 255))
                    .WithPattern(BlockPattern.RefiningFurnace),
                new BlockVisual(BlockId.Limestone,
                    new Color32(206, 198, 174, 255))
                    .WithPattern(BlockPattern.Limestone),
                new BlockVisual(BlockId.BlastFurnace,
                    new Color32(150, 144, 132, 255))
                    .WithPattern(BlockPattern.BlastFurnace),
                new BlockVisual(BlockId.FineryForge,
                    new Color32(140, 104, 88, 255))
                    .WithPattern(BlockPattern.FineryForge),
                new BlockVisual(BlockId.PolishedStone,
                    new Color32(178, 164, 156, 255))
                    .WithPattern(BlockPattern.Granite),
                new BlockVisual(BlockId.CokeOven,
                    new Color32(118, 82, 66, 255))
                    .WithPattern(BlockPattern.CokeOven),
                new BlockVisual(BlockId.DryingRack,
                    new Color32(170, 128, 82, 255))
                    .WithPattern(BlockPattern.DryingRack),
                new BlockVisual(BlockId.Torch,
                    new Color32(160, 116, 70, 255))
                    .WithPattern(BlockPattern.Torch),
                new BlockVisual(BlockId.BurntTorch,
                    new Color32(132, 96, 60, 255))
                    .WithPattern(BlockPattern.BurntTorch),
                new BlockVisual(BlockId.Clay,
                    new Color32(122, 136, 148, 255))
                    .WithPattern(BlockPattern.Clay),
                new BlockVisual(BlockId.Sapling,
                    new Color32(74, 132, 46, 255))
                    .WithPattern(BlockPattern.Sapling),
                new BlockVisual(BlockId.CementationFurnace,
                    new Color32(164, 92, 70, 255))
                    .WithPattern(BlockPattern.CementationFurnace),
                new BlockVisual(BlockId.MasonryBench,
                    new Color32(150, 110, 70, 255))
                    .WithPattern(BlockPattern.MasonryBench),
                new BlockVisual(BlockId.DressedStone,
                    new Color32(186, 172, 164, 255))
                    .WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.DressedLimestone,
                    new Color32(214, 206, 182, 255))
                    .WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.PolishedLimestone,
                    new Color32(206, 198, 174, 255))
                    .WithPattern(BlockPattern.Limestone),
                new BlockVisual(BlockId.Chippings,
                    new Color32(152, 150, 146, 255))
                    .WithPattern(BlockPattern.Chippings),
                new BlockVisual(BlockId.Water,
                    new Color32(46, 118, 132, 255))
                    .WithPattern(BlockPattern.Water),
                new BlockVisual(BlockId.Pebbles,
                    new Color32(132, 126, 118, 255))
                    .WithPattern(BlockPattern.Pebbles),
                new BlockVisual(BlockId.Snow,
                    new Color32(236, 242, 248, 255))
                    .WithPattern(BlockPattern.Snow),
                new BlockVisual(BlockId.SnowyGravel,
                    new Color32(236, 242, 248, 255))
                    .WithPattern(BlockPattern.Snow),
                new BlockVisual(BlockId.SpruceWood,
                    new Color32(214, 182, 132, 255),
                    new Color32(92, 74, 60, 255),
                    new Color32(214, 182, 132, 255))
                    .WithPattern(BlockPattern.SpruceWood),
                new BlockVisual(BlockId.SpruceNeedles,
                    new Color32(34, 84, 62, 255))
                    .WithPattern(BlockPattern.SpruceNeedles),
                new BlockVisual(BlockId.SpruceSapling,
                    new Color32(44, 100, 70, 255))
                    .WithPattern(BlockPattern.SpruceSapling),
                new BlockVisual(BlockId.Sandstone,
                    new Color32(200, 172, 124, 255))
                    .WithPattern(BlockPattern.Sandstone),
                new BlockVisual(BlockId.Shale,
                    new Color32(90, 94, 102, 255))
                    .WithPattern(BlockPattern.Shale),
                new BlockVisual(BlockId.DressedSandstone,
                    // Warm like the sandstone it came from, courses over it.
                    new Color32(210, 184, 138, 255))
                    .WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.PolishedSandstone,
                    new Color32(200, 172, 124, 255))
                    .WithPattern(BlockPattern.Sandstone),
                new BlockVisual(BlockId.DressedShale,
                    new Color32(102, 106, 114, 255))
                    .WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.PolishedShale,
                    new Color32(90, 94, 102, 255))
                    .WithPattern(BlockPattern.Shale),
                new BlockVisual(BlockId.IronOreVein,
                    // Red-brown gossan.
                    new Color32(188, 96, 30, 255))
                    .WithPattern(BlockPattern.Gossan),
                new BlockVisual(BlockId.Bloom,
                    new Color32(52, 156, 104, 255))
                    .WithPattern(BlockPattern.MalachiteBloom),
                new BlockVisual(BlockId.Peat,
                    new Color32(78, 54, 38, 255))
                    .WithPattern(BlockPattern.Peat),
                new BlockVisual(BlockId.Spring,
                    // Darker than the well.
                    new Color32(70, 72, 76, 255))
                    .WithPattern(BlockPattern.Spring),
            };
        }

        /// <summary>
        /// Unity calls Reset when the asset is created or reset from the inspector, which fills it
        /// with the shipped look.
        /// </summary>
        private void Reset() => ResetToDefaults();

        /// <summary>
        /// Runs after inspector edits. It only logs warnings and leaves the list unchanged.
        /// </summary>
        private void OnValidate()
        {
            // An edit may have changed ids or colours, so the cached table must not outlive it.
            _lookup = null;

            // Collects each id that has a usable entry, so the catalog check below can find the
            // gaps.
            var seen = new HashSet<BlockId>();
            // Checks are made in list order, so a duplicate is reported at its second and any
            // later occurrences.
            foreach (var visual in _definitions)
            {
                // Air is warned about and never added to seen, just as EnsureLookup never stores
                // it.
                if (visual.Id == BlockId.Air)
                    Debug.LogWarning($"{name}: Air is never drawn and must not have an entry.",
                        this);
                else if (!seen.Add(visual.Id))
                    Debug.LogWarning(
                        $"{name}: block {visual.Id} has more than one entry; the last one wins.",
                        this);
            }
            // Every type in the default catalog is checked. A type with no entry would make
            // TryGetVisual return false, so it would be invisible.
            foreach (var type in BlockCatalog.Default.Types)
            {
                // An Air-only entry does not count, because Air was kept out of seen.
                if (!seen.Contains(type.Id))
                    Debug.LogWarning(
                        $"{name}: block {type.Id} has no entry and will be invisible.", this);
            }
        }

        /// <summary>
        /// Lazily turns the list into a table indexed by id, so each lookup is one array read
        /// instead of a search.
        /// </summary>
        private void EnsureLookup()
        {
            // The table stays valid until ResetToDefaults or OnValidate sets it back to null.
            if (_lookup != null) return;

            // 256 slots cover every byte value, so the byte index in TryGetVisual always falls
            // inside the array.
            _lookup = new BlockVisual[256];
            // Assignment follows list order, which is why the last duplicate wins, as the
            // OnValidate warning says.
            foreach (var visual in _definitions)
            {
                // Skipping Air keeps its slot null, so Air is never drawn even if the list has an
                // entry for it.
                if (visual != null && visual.Id != BlockId.Air)
                    _lookup[(byte)visual.Id] = visual;
            }
        }
    }

    /// <summary>One block's look.</summary>
    [System.Serializable]
    public sealed class BlockVisual
    {
        [SerializeField] private BlockId _id;
        /// <summary>
        /// These white defaults apply only to entries made by Unity's serializer. The constructors
        /// overwrite all three colours.
        /// </summary>
        [SerializeField] private Color32 _topColor = Color.white;
        [SerializeField] private Color32 _sideColor = Color.white;
        [SerializeField] private Color32 _bottomColor = Color.white;

        /// <summary>
        /// Neither constructor sets this, so it stays at the enum's default until WithPattern is
        /// called.
        /// </summary>
        [SerializeField]
        [Tooltip("The picture painted from the colours.")]
        private BlockPattern _pattern;

        /// <summary>
        /// Stays false unless WithSurface is called. In the defaults, only Soil sets it.
        /// </summary>
        [SerializeField]
        [Tooltip("Draw a surface (e.g. grass) on the block where its top is open.")]
        private bool _hasSurface;

        [SerializeField]
        [Tooltip("Colour of the surface: the grass on the top face and the turf "
                 + "along the top of the sides.")]
        private Color32 _surfaceColor = Color.white;

        /// <summary>
        /// Uses one colour for top, sides and bottom.
        /// </summary>
        public BlockVisual(BlockId id, Color32 color) : this(id, color, color, color) { }

        /// <summary>
        /// Sets only the id and the colours. The pattern and surface are added afterwards by the
        /// fluent With methods.
        /// </summary>
        public BlockVisual(BlockId id, Color32 topColor, Color32 sideColor, Color32 bottomColor)
        {
            _id = id;
            _topColor = topColor;
            _sideColor = sideColor;
            _bottomColor = bottomColor;
        }

        public BlockId Id => _id;
        public bool HasSurface => _hasSurface;
        public Color32 SurfaceColor => _surfaceColor;
        public BlockPattern Pattern => _pattern;

        /// <summary>
        /// Changes this object rather than a copy, and returns it so calls can be chained where it
        /// is built.
        /// </summary>
        public BlockVisual WithSurface(Color32 color)
        {
            // The flag and the colour are set together, so SurfaceColor only matters once
            // HasSurface is true.
            _hasSurface = true;
            _surfaceColor = color;
            return this;
        }

        /// <summary>
        /// Also changes this object and returns it, matching WithSurface.
        /// </summary>
        public BlockVisual WithPattern(BlockPattern pattern)
        {
            _pattern = pattern;
            return this;
        }

        /// <summary>
        /// Only Top and Bottom have their own colours. North, South, East, West and any other value
        /// get the side colour. For Wood, GetColor(North) gives 108,76,44 and GetColor(Top) gives
        /// 194,150,94.
        /// </summary>
        public Color32 GetColor(BlockFace face)
        {
            switch (face)
            {
                case BlockFace.Top: return _topColor;
                case BlockFace.Bottom: return _bottomColor;
                // The default branch also catches face values outside the named ones, so this
                // switch never throws.
                default: return _sideColor;
            }
        }
    }
}
