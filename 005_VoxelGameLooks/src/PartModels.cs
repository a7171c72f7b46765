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
            { BlockIds.Crusher,              CrusherModel.Model        },
            { BlockIds.Washer,               WasherModel.Model         },

            // ─── Smelting & refining ───
            { BlockIds.ShaftFurnace,         ShaftFurnaceModel.Model   },
            { BlockIds.RefiningFurnace,      RefiningFurnaceModel.Model },
            { BlockIds.BlastFurnace,         BlastFurnaceModel.Model   },
            { BlockIds.PuddlingFurnace,      PuddlingFurnaceModel.Model },
            { BlockIds.CokeOven,             CokeOvenModel.Model       },
            { BlockIds.CementationFurnace,   CementationFurnaceModel.Model },

            // ─── Forging & rolling ───
            { BlockIds.FineryForge,          FineryForgeModel.Model    },
            { BlockIds.Smithy,               SmithyModel.Model         },
            { BlockIds.RollingMill,          RollingMillModel.Model    },

            // ─── Lime & power ───
            { BlockIds.LimeKiln,             LimeKilnModel.Model       },
            { BlockIds.SteamEngine,          SteamEngineModel.Model    },

            // ─── Benches & misc ───
            { BlockIds.MasonryBench,         MasonryBenchModel.Model   },
            { BlockIds.JoinerBench,          JoinerBenchModel.Model    },
            { BlockIds.Kiln,                 KilnModel.Model           },
            { BlockIds.MixingTrough,         MixingTroughModel.Model   },
            { BlockIds.StampMill,            StampMillModel.Model      },
            { BlockIds.Sawmill,              SawmillModel.Model        },
            { BlockIds.DryingRack,           DryingRackModel.Model     },
            { BlockIds.Pump,                 PumpModel.Model           },
            { BlockIds.Well,                 WellModel.Model           },
            { BlockIds.DispatchStation,      DispatchStationModel.Model },
            { BlockIds.WaterWheel,           WaterWheelModel.Model     },
        };

        /// <summary>
        /// Returns false for any block without a row here, and model is then left at its default
        /// value, so callers must check the result before using it. Matching uses the default
        /// equality comparer for BlockId. The table is built once when the class is first used; a
        /// repeated BlockId in the initializer throws during that setup, and every later use of the
        /// class fails with it.
        /// </summary>
        public static bool TryGet(BlockId block, out PartModel model) => Rows.TryGetValue(block, out model);

        // Walk the full registry.
        public static IEnumerable<KeyValuePair<BlockId, PartModel>> All => Rows;
    }
}
