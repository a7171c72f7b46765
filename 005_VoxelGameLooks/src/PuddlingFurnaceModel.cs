using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The puddling furnace: a brick bed and roof on a granite plinth, the tall
    /// banded chimney, the hearth door and working hole with their glow, the trough
    /// of pig iron at the back, the coal bunker on the west side, and buckstays with
    /// tie rods holding the brickwork together.
    /// </summary>
    public static class PuddlingFurnaceModel
    {
        private const int Fire = 0;

        private static List<ModelPart> Parts()
        {
            var parts = new List<ModelPart>();

            parts.Add(P("plinth", 18, 0, 6, 190, 4, 58, PartMaterial.Granite));
            parts.Add(P("bed", 20, 4, 8, 188, 58, 56, PartMaterial.FirebrickLightSoot));
            parts.Add(P("roof", 24, 58, 12, 184, 62, 52, PartMaterial.FirebrickLightSoot));

            // The ash pit, glowing at the foot of the front wall.
            parts.Add(P("ash pit", 30, 6, 7, 54, 16, 8, PartMaterial.Glow, Fire));

            // The chimney, banded in iron, with its cap.
            parts.Add(P("chimney", 140, 62, 14, 180, 248, 50, PartMaterial.FirebrickLightSoot));
            // The chimney rises from the roof top at y62 to y248, and with its cap the furnace
            // stands 256 tall. Each band is 1 proud of the stack.
            parts.Add(P("chimney band low", 139, 120, 13, 181, 123, 51, PartMaterial.Iron));
            parts.Add(P("chimney band high", 139, 190, 13, 181, 193, 51, PartMaterial.Iron));
            parts.Add(P("chimney cap", 136, 248, 10, 184, 256, 54, PartMaterial.FirebrickLightSoot));

            // The hearth door and the glow beyond it.
            parts.Add(P("door frame", 80, 44, 6, 112, 58, 8, PartMaterial.Iron));
            // The glow sits at z5..6, just in front of the frame at z6..8.
            parts.Add(P("door glow", 86, 47, 5, 106, 56, 6, PartMaterial.Glow, Fire));

            // The working hole and its iron apron.
            parts.Add(P("apron", 86, 22, 4, 106, 25, 8, PartMaterial.Iron));
            parts.Add(P("ball", 89, 25, 4, 103, 37, 8, PartMaterial.Glow, Fire));

            // The out ring at the front.
            parts.Add(P("out ring top", 84, 40, 0, 108, 44, 4, PartMaterial.Iron));
            parts.Add(P("out ring bottom", 84, 20, 0, 108, 24, 4, PartMaterial.Iron));
            parts.Add(P("out ring west", 84, 24, 0, 88, 40, 4, PartMaterial.Iron));
            parts.Add(P("out ring east", 104, 24, 0, 108, 40, 4, PartMaterial.Iron));

            // The trough at the back where the pig iron lies.
            parts.Add(P("trough floor", 86, 27, 56, 106, 30, 62, PartMaterial.Iron));
            parts.Add(P("trough side west", 84, 27, 56, 86, 36, 62, PartMaterial.Iron));
            parts.Add(P("trough side east", 106, 27, 56, 108, 36, 62, PartMaterial.Iron));
            parts.Add(P("pig bars", 88, 30, 56, 104, 34, 62, PartMaterial.PigIron));
            parts.Add(P("trough leg", 94, 0, 58, 98, 27, 62, PartMaterial.Iron));

            // The in ring at the back.
            parts.Add(P("in ring back top", 84, 40, 62, 108, 44, 64, PartMaterial.Iron));
            parts.Add(P("in ring back bottom", 84, 20, 62, 108, 24, 64, PartMaterial.Iron));
            parts.Add(P("in ring back west", 84, 24, 62, 88, 40, 64, PartMaterial.Iron));
            parts.Add(P("in ring back east", 104, 24, 62, 108, 40, 64, PartMaterial.Iron));

            // The coal bunker on the west side: an iron tray on legs, its west side
            // open in the middle, the coal heaped inside.
            parts.Add(P("bunker floor", 2, 16, 14, 20, 18, 50, PartMaterial.Iron));
            parts.Add(P("bunker south", 2, 18, 14, 20, 58, 16, PartMaterial.Iron));
            parts.Add(P("bunker north", 2, 18, 48, 20, 58, 50, PartMaterial.Iron));
            parts.Add(P("bunker west high", 0, 44, 14, 4, 58, 50, PartMaterial.Iron));
            // The west side is open at z20..44 below y44, between this post and the north one. The
            // west in ring (z20..44, y20..44) sits in that opening.
            parts.Add(P("bunker west south", 0, 18, 14, 4, 44, 20, PartMaterial.Iron));
            parts.Add(P("bunker west north", 0, 18, 44, 4, 44, 50, PartMaterial.Iron));
            parts.Add(P("coal", 4, 18, 16, 20, 54, 48, PartMaterial.Coal));
            parts.Add(P("bunker leg south", 6, 0, 16, 10, 16, 20, PartMaterial.Iron));
            parts.Add(P("bunker leg north", 6, 0, 44, 10, 16, 48, PartMaterial.Iron));

            // The in ring on the west side.
            parts.Add(P("in ring west top", 0, 40, 20, 4, 44, 44, PartMaterial.Iron));
            parts.Add(P("in ring west bottom", 0, 20, 20, 4, 24, 44, PartMaterial.Iron));
            parts.Add(P("in ring west south", 0, 24, 20, 4, 40, 24, PartMaterial.Iron));
            parts.Add(P("in ring west north", 0, 24, 40, 4, 40, 44, PartMaterial.Iron));

            // Buckstays on the front and back walls, a tie rod over the roof joining
            // each pair.
            foreach (float a in new[] { 22f, 62f, 126f, 182f })
            {
                // These x positions keep every tie rod clear of the chimney at x140..180: 126+4 is
                // 130, and 182 is past 180. All stay within the bed's 20..188. The front stay sits
                // on the bed's front face at z8 and the back stay on its back face at z56, and the
                // rod over the roof top at y62 joins them. Each x gives its three parts their own
                // names, so a repeated x would repeat those names.
                parts.Add(P($"buckstay front {a}", a, 4, 5, a + 4, 62, 8, PartMaterial.Iron));
                parts.Add(P($"buckstay back {a}", a, 4, 56, a + 4, 62, 59, PartMaterial.Iron));
                parts.Add(P($"tie rod {a}", a, 62, 5, a + 4, 64, 59, PartMaterial.Iron));
            }

            return parts;
        }

        private static ModelPart P(string name, float x0, float y0, float z0,
            float x1, float y1, float z1, PartMaterial material, int group = -1) =>
            new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);

        /// <summary>
        /// Only the ash pit, door glow and ball are in the Fire group, and the group is tied to
        /// MachineActivity.Lit.
        /// </summary>
        public static readonly PartModel Model = new PartModel("PuddlingFurnace", Parts(),
            // The glow of the ash pit, the door and the ball.
            new MovingGroup(Fire, PartMotion.Glow, Vector3.zero, Vector3.up, 0f, 0f,
                MachineActivity.Lit, false, level: GroupLevel.None));
    }
}
