/*
 * Looks up the visual part model for a block type through a static table that maps each of 24
 * block IDs to the shared Model instance of its model class. The table is filled once, when the
 * class is first used, by a collection initializer that calls Add for each row, so a repeated
 * block ID would throw and the class could not be initialized. After that it is only read, through
 * the lookup and the enumeration below.
 */
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>
    /// Registry of part models, keyed by the block they belong to.
    /// </summary>
    public static class PartModels
    {
        // Block → PartModel.
        static readonly Dictionary<BlockId, PartModel> Rows = new Dictionary<BlockId, PartModel>
        {
            // ─── Raw-ore preparation ───
            { BlockId.Crusher,              CrusherModel.Model        },
            { BlockId.Washer,               WasherModel.Model         },

            // ─── Smelting & refining ───
            { BlockId.ShaftFurnace,         ShaftFurnaceModel.Model   },
            { BlockId.RefiningFurnace,      RefiningFurnaceModel.Model },
            { BlockId.BlastFurnace,         BlastFurnaceModel.Model   },
            { BlockId.PuddlingFurnace,      PuddlingFurnaceModel.Model },
            { BlockId.CokeOven,             CokeOvenModel.Model       },
            { BlockId.CementationFurnace,   CementationFurnaceModel.Model },

            // ─── Forging & rolling ───
            { BlockId.FineryForge,          FineryForgeModel.Model    },
            { BlockId.Smithy,               SmithyModel.Model         },
            { BlockId.RollingMill,          RollingMillModel.Model    },

            // ─── Lime & power ───
            { BlockId.LimeKiln,             LimeKilnModel.Model       },
            { BlockId.SteamEngine,          SteamEngineModel.Model    },

            // ─── Benches & misc ───
            { BlockId.MasonryBench,         MasonryBenchModel.Model   },
            { BlockId.JoinerBench,          JoinerBenchModel.Model    },
            { BlockId.Kiln,                 KilnModel.Model           },
            { BlockId.MixingTrough,         MixingTroughModel.Model   },
            { BlockId.StampMill,            StampMillModel.Model      },
            { BlockId.Sawmill,              SawmillModel.Model        },
            { BlockId.DryingRack,           DryingRackModel.Model     },
            { BlockId.Pump,                 PumpModel.Model           },
            { BlockId.Well,                 WellModel.Model           },
            { BlockId.DispatchStation,      DispatchStationModel.Model },
            { BlockId.WaterWheel,           WaterWheelModel.Model     },
        };

        /// <summary>
        /// Blocks with no row are normal and not an error: the method returns false and sets model
        /// to its default value. For example, BlockId.Crusher yields true and CrusherModel.Model,
        /// while any ID missing from the table yields false, so callers must check the result
        /// before using model.
        /// </summary>
        public static bool TryGet(BlockId block, out PartModel model) => Rows.TryGetValue(block, out model);

        // Walk the full registry.
        public static IEnumerable<KeyValuePair<BlockId, PartModel>> All => Rows;
    }
}
