using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

#pragma warning disable CS0618

namespace VoxelGame.Looks
{
    /// <summary>
    /// A well: a stone curb and cap around the shaft with the water in it, two posts with
    /// braces carrying a drum with its crank and axle, a bucket hanging on its rope, and a
    /// shingled roof.
    ///
    /// Coordinates are metres. The water slides down by up to Fall metres with how much
    /// the well is lacking.
    /// </summary>
    public static class WellModel
    {
        /// <summary>
        /// The group id shared by the water part and its MovingGroup in Model.
        /// </summary>
        const int Water = 0;
        /// <summary>
        /// With Fall at 20 the water's top sinks from 25.9 to 5.9, just under the shaft box's top
        /// at 6. A Fall above 24 would take the water's bottom below y = 0.
        /// </summary>
        public const float Fall = 20;

        static List<ModelPart> Parts()
        {
            var p = new List<ModelPart>();

            // --- the curb and its cap ---
            p.Add(P("curb front", 6, 0, 6, 58, 30, 14, PartMaterial.CurbStone));
            p.Add(P("curb back", 6, 0, 50, 58, 30, 58, PartMaterial.CurbStone));
            p.Add(P("curb west", 6, 0, 14, 14, 30, 50, PartMaterial.CurbStone));
            p.Add(P("curb east", 50, 0, 14, 58, 30, 50, PartMaterial.CurbStone));
            p.Add(P("cap front", 4, 30, 4, 60, 34, 14, PartMaterial.CurbStone));
            p.Add(P("cap back", 4, 30, 50, 60, 34, 60, PartMaterial.CurbStone));
            p.Add(P("cap west", 4, 30, 14, 14, 34, 50, PartMaterial.CurbStone));
            p.Add(P("cap east", 50, 30, 14, 60, 34, 50, PartMaterial.CurbStone));

            // --- the shaft and the water ---
            p.Add(P("shaft", 14, 0, 14, 50, 6, 50, PartMaterial.Depth));
            // 1.9 thick, with its bottom at y 24, where the Water group's pivot sits.
            p.Add(P("water", 14, 24, 14, 50, 25.9f, 50, PartMaterial.Water, Water));

            // --- the frame: two posts over the cap and their braces ---
            p.Add(P("post west", 6, 34, 28, 12, 108, 36, PartMaterial.Oak));
            p.Add(P("post east", 52, 34, 28, 58, 108, 36, PartMaterial.Oak));
            p.Add(P("brace west", 12, 34, 30, 16, 50, 34, PartMaterial.Oak));
            p.Add(P("brace east", 48, 34, 30, 52, 50, 34, PartMaterial.Oak));

            // --- the drum with its rope, the crank and the axle ---
            p.Add(P("drum", 12, 78, 28, 52, 88, 36, PartMaterial.OakDark));
            // The rope stands a metre proud of the drum on every side so it shows around it.
            p.Add(P("drum rope", 24, 77, 27, 40, 89, 37, PartMaterial.Rope));
            p.Add(P("crank arm", 58, 80, 30, 62, 98, 34, PartMaterial.Iron));
            p.Add(P("crank handle", 58, 94, 24, 62, 98, 30, PartMaterial.Oak));
            p.Add(P("axle west", 4, 80, 30, 6, 86, 34, PartMaterial.Iron));

            // --- the rope and the bucket ---
            p.Add(P("rope", 31, 56, 31, 33, 78, 33, PartMaterial.Rope));
            p.Add(P("bucket", 26, 40, 26, 38, 54, 38, PartMaterial.Oak));
            p.Add(P("bucket hoop low", 25, 42, 25, 39, 44, 39, PartMaterial.Iron));
            p.Add(P("bucket hoop high", 25, 50, 25, 39, 52, 39, PartMaterial.Iron));
            p.Add(P("bucket bail", 31, 54, 26, 33, 56, 38, PartMaterial.Iron));

            // --- the shingled hip roof ---
            p.Add(P("roof eaves", 2, 108, 2, 62, 112, 62, PartMaterial.Shingle));
            // Each course is 4 higher and 8 narrower in z on each side: 2–62, 10–54, 18–46, 26–38.
            p.Add(P("roof second", 2, 112, 10, 62, 116, 54, PartMaterial.Shingle));
            p.Add(P("roof third", 2, 116, 18, 62, 120, 46, PartMaterial.Shingle));
            p.Add(P("roof ridge", 2, 120, 26, 62, 124, 38, PartMaterial.Shingle));
            p.Add(P("ridge board", 0, 124, 29, 64, 126, 35, PartMaterial.OakDark));

            return p;
        }

        static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
            PartMaterial material, int group = -1)
            => new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);

        public static readonly PartModel Model = new PartModel("Well", Parts(), new[]
        {
            new MovingGroup(Water, PartMotion.Slide, new Vector3(32, 24, 32), Vector3.down, Fall, 0, MachineActivity.None, false, 0, GroupShown.Always, StrokeCurve.Lift, GroupLevel.Lacking, -1),
        });
    }
}
