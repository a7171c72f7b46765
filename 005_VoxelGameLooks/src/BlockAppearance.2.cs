/*
 * Stores how each block type is drawn and looks it up by block id. Each BlockVisual holds a top,
 * side and bottom colour, a pattern and an optional surface colour; its With methods change the
 * same instance and return it, so entries can be built in one chained expression. BlockAppearance
 * is a Unity asset that keeps a serialized list of these entries and, on the first TryGetVisual
 * after a change, copies them into a 256-slot array indexed by id. Reset, ResetToDefaults and
 * OnValidate all clear that array so the next lookup rebuilds it from the current list, and
 * OnValidate also warns about Air entries, duplicate ids and block types that have no entry.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// How one block type is drawn: its face colours, pattern and optional surface.
    [System.Serializable]
    public sealed class BlockVisual
    {
        /// <summary>
        /// The block type this entry describes; EnsureLookup uses its numeric value as the slot
        /// index in the lookup array.
        /// </summary>
        [SerializeField] BlockId _id;
        [SerializeField] Color32 _topColor = Color.white;
        /// <summary>
        /// Used by GetColor for every face that is neither Top nor Bottom.
        /// </summary>
        [SerializeField] Color32 _sideColor = Color.white;
        [SerializeField] Color32 _bottomColor = Color.white;
        /// <summary>
        /// Neither constructor assigns this, so it keeps the enum's default value until WithPattern
        /// or the inspector sets it.
        /// </summary>
        [SerializeField, Tooltip("The picture painted from the colours.")]
        BlockPattern _pattern;
        /// <summary>
        /// False unless WithSurface or the inspector sets it; the constructors leave it alone.
        /// </summary>
        [SerializeField, Tooltip("Draw a surface (e.g. grass) on the block where its top is open.")]
        bool _hasSurface;
        /// <summary>
        /// Stays white until WithSurface sets it, and SurfaceColor returns it whether or not
        /// HasSurface is true.
        /// </summary>
        [SerializeField, Tooltip("Colour of the surface: the grass on the top face and the turf along the top of the sides.")]
        Color32 _surfaceColor = Color.white;

        /// <summary>
        /// Uses one colour for all three face groups by passing it three times to the next
        /// constructor; Stone, for example, gets 178, 164, 156 on every face.
        /// </summary>
        public BlockVisual(BlockId id, Color32 color) : this(id, color, color, color) {}

        /// <summary>
        /// Sets only the id and colours; the pattern and the surface come from the chained
        /// WithPattern and WithSurface calls.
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
        /// Changes this instance rather than a copy and returns it so calls can be chained; any
        /// other code holding the same entry sees the change.
        /// </summary>
        public BlockVisual WithSurface(Color32 color)
        {
            _hasSurface = true;
            _surfaceColor = color;
            return this;
        }

        /// <summary>
        /// Like WithSurface, this changes this instance and returns it so it can be chained.
        /// </summary>
        public BlockVisual WithPattern(BlockPattern pattern)
        {
            _pattern = pattern;
            return this;
        }

        /// <summary>
        /// Top and Bottom get their own colours and the four side faces share one; for the default
        /// Wood entry, GetColor(BlockFace.North) gives 108, 76, 44 while Top gives 194, 150, 94.
        /// </summary>
        public Color32 GetColor(BlockFace face)
        {
            return face switch
            {
                BlockFace.Top => _topColor,
                BlockFace.Bottom => _bottomColor,
                _ => _sideColor
            };
        }
    }

    /// Maps block identifiers to how they are drawn.
    [CreateAssetMenu(menuName = "Talrivan/Block Appearance", fileName = "BlockAppearance")]
    public sealed class BlockAppearance : ScriptableObject
    {
        /// <summary>
        /// Order only matters when an id appears twice: EnsureLookup fills slots in list order, so
        /// the later entry wins.
        /// </summary>
        [SerializeField, Tooltip("One entry per block type except Air.")]
        List<BlockVisual> _definitions = new();

        /// <summary>
        /// Not serialized, so after a load it starts as null and is rebuilt on the first lookup.
        /// </summary>
        [System.NonSerialized] BlockVisual[] _lookup;

        public IReadOnlyList<BlockVisual> Definitions => _definitions;

        /// <summary>
        /// Returns false with visual set to null when the id has no entry; this includes Air, which
        /// EnsureLookup never stores.
        /// </summary>
        public bool TryGetVisual(BlockId id, out BlockVisual visual)
        {
            // Builds the array if a reset, validation or load left it null, so this call always
            // reads the current list.
            EnsureLookup();
            // Reads by direct index, so each lookup is a single array access instead of a search
            // through the list.
            visual = _lookup[(int)id];
            return visual != null;
        }

        /// Replaces the definitions with the default visuals.
        public void ResetToDefaults()
        {
            _definitions = CreateDefaultVisuals();
            // Dropping the cached array makes the next TryGetVisual rebuild it from the new list;
            // without this, lookups would keep returning the old entries.
            _lookup = null;
        }

        /// <summary>
        /// Builds new BlockVisual objects on each call, so changes made to entries in one returned
        /// list do not reach another.
        /// </summary>
        public static List<BlockVisual> CreateDefaultVisuals()
        {
            // Soil is the only default entry with a surface colour, and Wood and SpruceWood are
            // the only ones with separate side colours; several ids share a pattern, such as Sett
            // using Granite like Stone and Ashlar using DressedStone.
            return new List<BlockVisual>
            {
                new BlockVisual(BlockId.Soil,         new Color32(136, 92, 56, 255)).WithPattern(BlockPattern.Soil).WithSurface(new Color32(88, 156, 56, 255)),
                new BlockVisual(BlockId.Stone,        new Color32(178, 164, 156, 255)).WithPattern(BlockPattern.Granite),
                new BlockVisual(BlockId.Sand,         new Color32(232, 210, 150, 255)).WithPattern(BlockPattern.Sand),
                new BlockVisual(BlockId.Bedrock,      new Color32(42, 45, 52, 255)).WithPattern(BlockPattern.Bedrock),
                new BlockVisual(BlockId.Wood,         new Color32(194, 150, 94, 255), new Color32(108, 76, 44, 255), new Color32(194, 150, 94, 255)).WithPattern(BlockPattern.Wood),
                new BlockVisual(BlockId.Leaves,       new Color32(46, 118, 40, 255)).WithPattern(BlockPattern.Leaves),
                new BlockVisual(BlockId.Glass,        new Color32(150, 160, 172, 255)).WithPattern(BlockPattern.Glass),
                new BlockVisual(BlockId.Planks,       new Color32(176, 128, 78, 255)).WithPattern(BlockPattern.Planks),
                new BlockVisual(BlockId.Bricks,       new Color32(170, 82, 54, 255)).WithPattern(BlockPattern.Bricks),
                new BlockVisual(BlockId.Chest,        new Color32(150, 102, 58, 255)).WithPattern(BlockPattern.Chest),
                new BlockVisual(BlockId.Kiln,         new Color32(128, 124, 120, 255)).WithPattern(BlockPattern.Kiln),
                new BlockVisual(BlockId.Coal,         new Color32(38, 38, 42, 255)).WithPattern(BlockPattern.CoalSeam),
                new BlockVisual(BlockId.MalachiteOre, new Color32(46, 150, 96, 255)).WithPattern(BlockPattern.MalachiteVein),
                new BlockVisual(BlockId.Hematite,     new Color32(146, 78, 52, 255)).WithPattern(BlockPattern.HematiteVein),
                new BlockVisual(BlockId.Gravel,       new Color32(150, 144, 128, 255)).WithPattern(BlockPattern.Gravel),
                new BlockVisual(BlockId.Slag,         new Color32(46, 44, 48, 255)).WithPattern(BlockPattern.Slag),
                new BlockVisual(BlockId.Crusher,      new Color32(150, 108, 66, 255)).WithPattern(BlockPattern.Crusher),
                new BlockVisual(BlockId.Washer,       new Color32(160, 116, 70, 255)).WithPattern(BlockPattern.Washer),
                new BlockVisual(BlockId.Well,         new Color32(128, 130, 134, 255)).WithPattern(BlockPattern.Well),
                new BlockVisual(BlockId.ShaftFurnace, new Color32(104, 98, 94, 255)).WithPattern(BlockPattern.ShaftFurnace),
                new BlockVisual(BlockId.RefiningFurnace, new Color32(150, 92, 72, 255)).WithPattern(BlockPattern.RefiningFurnace),
                new BlockVisual(BlockId.Limestone,       new Color32(206, 198, 174, 255)).WithPattern(BlockPattern.Limestone),
                new BlockVisual(BlockId.BlastFurnace,    new Color32(150, 144, 132, 255)).WithPattern(BlockPattern.BlastFurnace),
                new BlockVisual(BlockId.FineryForge,     new Color32(140, 104, 88, 255)).WithPattern(BlockPattern.FineryForge),
                new BlockVisual(BlockId.Sett,            new Color32(178, 164, 156, 255)).WithPattern(BlockPattern.Granite),
                new BlockVisual(BlockId.CokeOven,        new Color32(118, 82, 66, 255)).WithPattern(BlockPattern.CokeOven),
                new BlockVisual(BlockId.DryingRack,      new Color32(170, 128, 82, 255)).WithPattern(BlockPattern.DryingRack),
                new BlockVisual(BlockId.Torch,           new Color32(160, 116, 70, 255)).WithPattern(BlockPattern.Torch),
                new BlockVisual(BlockId.BurntTorch,      new Color32(132, 96, 60, 255)).WithPattern(BlockPattern.BurntTorch),
                new BlockVisual(BlockId.TarTorch,        new Color32(160, 116, 70, 255)).WithPattern(BlockPattern.TarTorch),
                new BlockVisual(BlockId.Shaft,           new Color32(122, 128, 138, 255)).WithPattern(BlockPattern.Shaft),
                new BlockVisual(BlockId.AngleGear,       new Color32(122, 92, 62, 255)).WithPattern(BlockPattern.AngleGear),
                new BlockVisual(BlockId.StampMill,       new Color32(122, 92, 62, 255)).WithPattern(BlockPattern.StampMill),
                new BlockVisual(BlockId.Sawmill,         new Color32(122, 92, 62, 255)).WithPattern(BlockPattern.Sawmill),
                new BlockVisual(BlockId.WaterWheel,      new Color32(132, 94, 58, 255)).WithPattern(BlockPattern.WaterWheel),
                new BlockVisual(BlockId.SteamEngine,     new Color32(88, 92, 100, 255)).WithPattern(BlockPattern.SteamEngine),
                new BlockVisual(BlockId.CopperPipe,      new Color32(184, 115, 51, 255)).WithPattern(BlockPattern.CopperPipe),
                new BlockVisual(BlockId.Pump,            new Color32(66, 70, 78, 255)).WithPattern(BlockPattern.Pump),
                new BlockVisual(BlockId.Tap,             new Color32(196, 160, 72, 255)).WithPattern(BlockPattern.Tap),
                new BlockVisual(BlockId.Scaffolding,     new Color32(150, 112, 70, 255)).WithPattern(BlockPattern.Scaffolding),
                new BlockVisual(BlockId.Clay,            new Color32(122, 136, 148, 255)).WithPattern(BlockPattern.Clay),
                new BlockVisual(BlockId.Sapling,         new Color32(74, 132, 46, 255)).WithPattern(BlockPattern.Sapling),
                new BlockVisual(BlockId.CementationFurnace, new Color32(164, 92, 70, 255)).WithPattern(BlockPattern.CementationFurnace),
                new BlockVisual(BlockId.MasonryBench,    new Color32(150, 110, 70, 255)).WithPattern(BlockPattern.MasonryBench),
                new BlockVisual(BlockId.DressedStone,    new Color32(186, 172, 164, 255)).WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.Ashlar,          new Color32(214, 206, 182, 255)).WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.BlockOfLimestone, new Color32(206, 198, 174, 255)).WithPattern(BlockPattern.Limestone),
                new BlockVisual(BlockId.Chippings,       new Color32(152, 150, 146, 255)).WithPattern(BlockPattern.Chippings),
                new BlockVisual(BlockId.Water,           new Color32(46, 118, 132, 255)).WithPattern(BlockPattern.Water),
                new BlockVisual(BlockId.Pebbles,         new Color32(132, 126, 118, 255)).WithPattern(BlockPattern.Pebbles),
                new BlockVisual(BlockId.Snow,            new Color32(236, 242, 248, 255)).WithPattern(BlockPattern.Snow),
                new BlockVisual(BlockId.SnowyGrass,      new Color32(236, 242, 248, 255)).WithPattern(BlockPattern.Snow),
                new BlockVisual(BlockId.SpruceWood,      new Color32(214, 182, 132, 255), new Color32(92, 74, 60, 255), new Color32(214, 182, 132, 255)).WithPattern(BlockPattern.SpruceWood),
                new BlockVisual(BlockId.SpruceNeedles,   new Color32(34, 84, 62, 255)).WithPattern(BlockPattern.SpruceNeedles),
                new BlockVisual(BlockId.SpruceSapling,   new Color32(44, 100, 70, 255)).WithPattern(BlockPattern.SpruceSapling),
                new BlockVisual(BlockId.Sandstone,       new Color32(200, 172, 124, 255)).WithPattern(BlockPattern.Sandstone),
                new BlockVisual(BlockId.Shale,           new Color32(90, 94, 102, 255)).WithPattern(BlockPattern.Shale),
                new BlockVisual(BlockId.VentPit,         new Color32(210, 184, 138, 255)).WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.SandstoneWall,   new Color32(200, 172, 124, 255)).WithPattern(BlockPattern.Sandstone),
                new BlockVisual(BlockId.ShaleWall,       new Color32(102, 106, 114, 255)).WithPattern(BlockPattern.DressedStone),
                new BlockVisual(BlockId.ShaleTile,       new Color32(90, 94, 102, 255)).WithPattern(BlockPattern.Shale),
                new BlockVisual(BlockId.Gossan,          new Color32(188, 96, 30, 255)).WithPattern(BlockPattern.Gossan),
                new BlockVisual(BlockId.MalachiteBloom,  new Color32(52, 156, 104, 255)).WithPattern(BlockPattern.MalachiteBloom),
                new BlockVisual(BlockId.Peat,            new Color32(78, 54, 38, 255)).WithPattern(BlockPattern.Peat),
                new BlockVisual(BlockId.Spring,          new Color32(70, 72, 76, 255)).WithPattern(BlockPattern.Spring),
                new BlockVisual(BlockId.Smithy,          new Color32(124, 70, 56, 255)).WithPattern(BlockPattern.Smithy),
                new BlockVisual(BlockId.JoinerBench,     new Color32(112, 78, 48, 255)).WithPattern(BlockPattern.JoinerBench)
            };
        }

        /// <summary>
        /// Unity calls this when the asset is created or when Reset is chosen in the inspector, so
        /// a new asset starts with the default visuals.
        /// </summary>
        void Reset()
        {
            ResetToDefaults();
        }

        void OnValidate()
        {
            // Inspector edits change the list without going through ResetToDefaults, so the cached
            // array is cleared here too.
            _lookup = null;

            // Collects each non-Air id once; the catalog check below uses this set to find block
            // types with no entry.
            var seen = new HashSet<BlockId>();
            foreach (var definition in _definitions)
            {
                // Air is reported but not added to the set, matching EnsureLookup, which never
                // stores Air.
                if (definition.Id == BlockId.Air)
                {
                    Debug.LogWarning($"{name}: Air is never drawn and must not have an entry.", this);
                }
                else if (!seen.Add(definition.Id))
                {
                    // HashSet.Add returns false for an id already present, which marks a second
                    // entry for the same block.
                    Debug.LogWarning($"{name}: block {definition.Id} has more than one entry; the last one wins.", this);
                }
            }

            // Compares the list with every block type in the default catalog and warns about each
            // type that has no entry, since TryGetVisual would return false for it.
            foreach (var type in BlockCatalog.Default.Types)
            {
                if (!seen.Contains(type.Id))
                {
                    Debug.LogWarning($"{name}: block {type.Id} has no entry and will be invisible.", this);
                }
            }
        }

        void EnsureLookup()
        {
            // Once built, the array is reused until something sets it back to null.
            if (_lookup != null) return;
            // 256 slots cover id values 0 to 255, and slots with no entry stay null.
            _lookup = new BlockVisual[256];
            foreach (var definition in _definitions)
            {
                // Null list items and Air entries are skipped, so their slots stay empty.
                if (definition != null && definition.Id != BlockId.Air)
                {
                    // A later entry with the same id overwrites an earlier one here, which is the
                    // "last one wins" rule that OnValidate warns about.
                    _lookup[(int)definition.Id] = definition;
                }
            }
        }
    }
}
