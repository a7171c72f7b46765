/*
 * Builds a fixed coke oven model from named boxes and exposes it as Model. Parts lays out the
 * brick body, then the iron doors, ram, coke chute, charging car, gas main, lids and buckstays. P
 * turns each set of corners and each material into a ModelPart. The Glow seams, the peep holes and
 * the three Coke parts are tagged with Fire, and the single MovingGroup in Model uses that same
 * constant.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks
{
    public static class CokeOvenModel
    {
        /// <summary>
        /// One group covers every Glow seam and peep hole and also the Coke parts, so all of them
        /// follow MachineActivity.Lit together.
        /// </summary>
        private const int Fire = 0;

        private static List<ModelPart> Parts()
        {
            List<ModelPart> parts = new List<ModelPart>();
            parts.Add(P("plinth", 2, 0, 2, 190, 6, 126, PartMaterial.Granite));
            // The main body ends at x 160. The east section from 160 to 180 is built as four boxes
            // around a gap from y 18 to 60 and z 20 to 48, which forms the chamber mouth.
            parts.Add(P("body", 12, 6, 6, 160, 104, 122, PartMaterial.BrickLightSoot));
            parts.Add(P("body east low", 160, 6, 6, 180, 18, 122, PartMaterial.BrickLightSoot));
            parts.Add(P("body east high", 160, 60, 6, 180, 104, 122, PartMaterial.BrickLightSoot));
            parts.Add(P("body east front", 160, 18, 6, 180, 60, 20, PartMaterial.BrickLightSoot));
            parts.Add(P("body east back", 160, 18, 48, 180, 60, 122, PartMaterial.BrickLightSoot));
            // This floor sits at y 17 to 18, so its top meets the bottom of the gap left by the
            // "body east low" box.
            parts.Add(P("chamber floor", 160, 17, 20, 180, 18, 48, PartMaterial.Firebrick));
            parts.Add(P("deck", 10, 104, 4, 182, 110, 124, PartMaterial.BrickLightSoot));
            parts.Add(P("door west south", 8, 14, 14, 12, 92, 54, PartMaterial.Iron));
            // A thin strip from x 7.5 to 8 sits against the door's outer face at x 8, so the glow
            // appears on the outside of the door.
            parts.Add(P("seam west south", 7.5f, 16, 32, 8, 90, 36, PartMaterial.Glow, Fire));
            parts.Add(P("door west north", 8, 14, 74, 12, 92, 114, PartMaterial.Iron));
            parts.Add(P("seam west north", 7.5f, 16, 92, 8, 90, 96, PartMaterial.Glow, Fire));
            parts.Add(P("ram", 0, 48, 30, 8, 58, 38, PartMaterial.Iron));
            parts.Add(P("ram guide", 0, 0, 28, 6, 48, 40, PartMaterial.Iron));
            parts.Add(P("door east north", 180, 14, 74, 184, 92, 114, PartMaterial.Iron));
            // On the east side the strip goes from 184 to 184.5, which sets it against the east
            // door's outer face at x 184.
            parts.Add(P("seam east north", 184, 16, 92, 184.5f, 90, 96, PartMaterial.Glow, Fire));
            // The jambs frame the same opening as the body's east section (y 18 to 60, z 20 to
            // 48), but over a wider area from z 14 to 54 and y 6 to 92.
            parts.Add(P("jamb east low", 180, 6, 14, 186, 18, 54, PartMaterial.Firebrick));
            parts.Add(P("jamb east high", 180, 60, 14, 186, 92, 54, PartMaterial.Firebrick));
            parts.Add(P("jamb east front", 180, 18, 14, 186, 60, 20, PartMaterial.Firebrick));
            parts.Add(P("jamb east back", 180, 18, 48, 186, 60, 54, PartMaterial.Firebrick));
            // This box spans x 158 to 162, so it crosses the body's east edge at 160 and reaches
            // into the chamber.
            parts.Add(P("coke inside", 158, 18, 20, 162, 54, 48, PartMaterial.Coke, Fire));
            parts.Add(P("coke spill", 162, 18, 22, 180, 24, 46, PartMaterial.Coke, Fire));
            parts.Add(P("chute floor", 180, 16, 22, 188, 20, 42, PartMaterial.Iron));
            parts.Add(P("chute side front", 180, 20, 20, 188, 30, 22, PartMaterial.Iron));
            parts.Add(P("chute side back", 180, 20, 42, 188, 30, 44, PartMaterial.Iron));
            parts.Add(P("chute coke", 180, 20, 23, 188, 27, 41, PartMaterial.Coke, Fire));
            // The four ring boxes frame the square from y 20 to 44 and z 20 to 44 with sides 4
            // thick, which leaves an opening from 24 to 40.
            parts.Add(P("out ring top", 188, 40, 20, 192, 44, 44, PartMaterial.Iron));
            parts.Add(P("out ring bottom", 188, 20, 20, 192, 24, 44, PartMaterial.Iron));
            parts.Add(P("out ring front", 188, 24, 20, 192, 40, 24, PartMaterial.Iron));
            parts.Add(P("out ring back", 188, 24, 40, 192, 40, 44, PartMaterial.Iron));
            parts.Add(P("chute leg", 182, 6, 30, 186, 16, 34, PartMaterial.Iron));
            // The peep holes sit at z 5.5 to 6, just in front of the body's front face at z 6.
            parts.Add(P("peep west", 40, 50, 5.5f, 48, 56, 6, PartMaterial.Glow, Fire));
            parts.Add(P("peep east", 144, 50, 5.5f, 152, 56, 6, PartMaterial.Glow, Fire));
            parts.Add(P("rail front", 10, 110, 16, 182, 112, 20, PartMaterial.Iron));
            parts.Add(P("rail back", 10, 110, 46, 182, 112, 50, PartMaterial.Iron));
            // The pieces stack in order on top of each other: deck up to 110, rails 110 to 112,
            // car frame 112 to 116, hopper 116 to 124 and in-ring 124 to 128.
            parts.Add(P("car frame", 78, 112, 14, 114, 116, 52, PartMaterial.Iron));
            parts.Add(P("hopper front", 82, 116, 18, 110, 124, 22, PartMaterial.Iron));
            parts.Add(P("hopper back", 82, 116, 42, 110, 124, 46, PartMaterial.Iron));
            parts.Add(P("hopper west", 82, 116, 22, 86, 124, 42, PartMaterial.Iron));
            parts.Add(P("hopper east", 106, 116, 22, 110, 124, 42, PartMaterial.Iron));
            parts.Add(P("hopper coal", 86, 116, 22, 106, 123, 42, PartMaterial.Coal));
            parts.Add(P("in ring top", 84, 124, 20, 108, 128, 24, PartMaterial.Iron));
            parts.Add(P("in ring bottom", 84, 124, 40, 108, 128, 44, PartMaterial.Iron));
            parts.Add(P("in ring west", 84, 124, 24, 88, 128, 40, PartMaterial.Iron));
            parts.Add(P("in ring east", 104, 124, 24, 108, 128, 40, PartMaterial.Iron));
            parts.Add(P("riser west", 30, 110, 104, 38, 122, 112, PartMaterial.Iron));
            parts.Add(P("riser east", 154, 110, 104, 162, 122, 112, PartMaterial.Iron));
            parts.Add(P("gas main", 20, 120, 102, 172, 128, 114, PartMaterial.Iron));
            // Every pair of lidX and lidZ values makes one 12 by 12 lid, which gives four lids.
            // Each lid's name includes its two coordinates, so "lid 36 28" is one of them. A fifth
            // lid is added after the loop.
            float[] lidX = { 36, 148 };
            float[] lidZ = { 28, 88 };
            foreach (float lx in lidX)
            {
                foreach (float lz in lidZ)
                {
                    parts.Add(P("lid " + lx + " " + lz, lx, 110, lz, lx + 12, 113, lz + 12, PartMaterial.Iron));
                }
            }
            parts.Add(P("lid mid north", 90, 110, 88, 102, 113, 100, PartMaterial.Iron));
            // Each x value adds three parts, which makes twelve in total: a post at z 2 to 6, a
            // post at z 122 to 126, and a rod across the top at y 112 to 114 that joins them over
            // the full depth.
            float[] stayX = { 12, 62, 126, 176 };
            foreach (float sx in stayX)
            {
                parts.Add(P("buckstay front " + sx, sx, 6, 2, sx + 4, 112, 6, PartMaterial.Iron));
                parts.Add(P("buckstay back " + sx, sx, 6, 122, sx + 4, 112, 126, PartMaterial.Iron));
                parts.Add(P("tie rod " + sx, sx, 112, 2, sx + 4, 114, 126, PartMaterial.Iron));
            }
            return parts;
        }

        private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1, PartMaterial material, int group = -1)
        {
            return new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);
        }

        /// <summary>
        /// Fire is used here as the group index, so it matches each part tagged with Fire in Parts.
        /// </summary>
        public static readonly PartModel Model = new PartModel("CokeOven", Parts(), new[]
        {
            new MovingGroup(Fire, PartMotion.Glow, Vector3.zero, Vector3.up, 0.0f, 0.0f, MachineActivity.Lit)
        });
    }
}
