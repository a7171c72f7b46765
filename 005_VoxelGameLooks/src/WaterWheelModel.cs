using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

#pragma warning disable CS0618

namespace VoxelGame.Looks
{
    /// <summary>
    /// A water wheel: an axle with its caps and rosettes, four pairs of arms, and a ring of
    /// sixteen shrouds on each side with the soles, walls and lips between them.
    ///
    /// Coordinates are metres, C being the wheel's centre along X and Y; the axle runs along
    /// Z. Every part belongs to the wheel, which turns about its axle.
    /// </summary>
    public static class WaterWheelModel
    {
        const int Wheel = 0;
        /// <summary>
        /// The turn pivot in Model repeats this as the literal (96, 96, 32), so the two must agree.
        /// </summary>
        public const float C = 96; // the centre line

        static List<ModelPart> Parts()
        {
            var p = new List<ModelPart>();

            // --- the caps at both ends of the axle ---
            p.Add(P("cap south", 84, 84, 0, 108, 108, 4, PartMaterial.Iron));
            p.Add(P("cap north", 84, 84, 60, 108, 108, 64, PartMaterial.Iron));

            // The axle and the rosettes, each doubled by a copy turned 45 degrees.
            p.Add(P("axle", 87, 87, 4, 105, 105, 60, PartMaterial.OakDark));
            // A square axle and its copy turned 45 degrees give an eight-sided section. The
            // rosettes are doubled the same way.
            p.Add(P("axle arrises", 87, 87, 4, 105, 105, 60, PartMaterial.OakDark, turned: 45));
            p.Add(P("rosette south", 78, 78, 4, 114, 114, 13, PartMaterial.CastIron));
            p.Add(P("rosette south 45", 78, 78, 4, 114, 114, 13, PartMaterial.CastIron, turned: 45));
            p.Add(P("rosette north", 78, 78, 51, 114, 114, 60, PartMaterial.CastIron));
            p.Add(P("rosette north 45", 78, 78, 51, 114, 114, 60, PartMaterial.CastIron, turned: 45));

            // --- the arms: four boards a side through the axle, 45 degrees apart ---
            for (int i = 0; i < 4; i++)
            {
                // Each board spans y 30 to 162, 66 either side of C, so it passes through the
                // axle. The angles 0, 45, 90 and 135 therefore give eight arms a side.
                p.Add(P("arms south " + i, 92, 30, 6, 100, 162, 12, PartMaterial.Oak, turned: i * 45));
                p.Add(P("arms north " + i, 92, 30, 52, 100, 162, 58, PartMaterial.Oak, turned: i * 45));
            }

            // --- the sixteen shrouds a side, with the soles, walls and lips between them ---
            float half = Chord(88, 16);
            float sole = Chord(68, 16);
            for (int i = 0; i < 16; i++)
            {
                float a = i * 22.5f;
                float notch = (i & 1) == 1 ? 1 : 0; // every other shroud set a metre further along the axle
                p.Add(Across("shroud south " + i, a, half, 64, 88, 4 + notch, 14 + notch, PartMaterial.Oak));
                p.Add(Across("shroud north " + i, a, half, 64, 88, 50 - notch, 60 - notch, PartMaterial.Oak));
                // Soles sit half a step (11.25°) round from the walls, midway between two
                // neighbouring walls.
                p.Add(Across("sole " + i, a + 11.25f, sole, 64, 68, 14, 50, PartMaterial.OakDark));
                p.Add(Radial("wall " + i, a, 3, 67, 82, 14, 50, PartMaterial.OakDark));
                // A lip from the wall's outer end to the rim, slanting back 13 degrees.
                Vector2 j0 = At(81, a), j1 = At(88, a - 13);
                p.Add(Board("lip " + i, j0, j1, 3, 14, 50, PartMaterial.OakDark));
            }

            return p;
        }

        /// <summary>A point on the wheel's face at radius r and angle a (degrees from north).</summary>
        static Vector2 At(float r, float a)
        {
            // Angle 0 points +Y from the centre and positive angles go toward -X, e.g. At(10, 90)
            // = (86, 96).
            return new Vector2(C - r * Mathf.Sin(a * Mathf.Deg2Rad), C + r * Mathf.Cos(a * Mathf.Deg2Rad));
        }

        /// <summary>
        /// The side length of a regular polygon with the given number of sides drawn around a
        /// circle of radius r.
        /// </summary>
        static float Chord(float r, int sides) => 2 * r * Mathf.Tan(Mathf.PI / sides);

        /// <summary>
        /// A board running from radius r0 out to r1 at angle a (degrees), thick wide.
        /// </summary>
        static ModelPart Radial(string name, float a, float thick, float r0, float r1, float z0, float z1, PartMaterial material)
            => P(name, C - thick / 2, C + r0, z0, C + thick / 2, C + r1, z1, material, turned: a);

        /// <summary>
        /// A board lying across the radius at angle a, length long, between radius r0 and r1.
        /// </summary>
        static ModelPart Across(string name, float a, float length, float r0, float r1, float z0, float z1, PartMaterial material)
            => P(name, C - length / 2, C + r0, z0, C + length / 2, C + r1, z1, material, turned: a);

        /// <summary>
        /// A thin board between two points of the face: the box is laid out upright around the
        /// midpoint turned back by the board's angle, then turned by that angle about the axle.
        /// </summary>
        static ModelPart Board(string name, Vector2 from, Vector2 to, float thick, float z0, float z1, PartMaterial material)
        {
            Vector2 d = to - from;
            float len = d.magnitude;
            // This matches At: a direction (−sin t, cos t) gives turned = t. For lip 0, running
            // from (96, 177) to ≈ (115.8, 181.7), len ≈ 20.4 and turned ≈ −76.5.
            float turned = Mathf.Atan2(-d.x, d.y) * Mathf.Rad2Deg; // angle off north
            // The midpoint is turned back by -turned about (C, C). The part's own turn by turned
            // about the axle then returns it to the true midpoint.
            Vector2 mid = (from + to) * 0.5f - new Vector2(C, C);
            float c = Mathf.Cos(-turned * Mathf.Deg2Rad), s = Mathf.Sin(-turned * Mathf.Deg2Rad);
            Vector2 rot = new Vector2(mid.x * c - mid.y * s + C, mid.x * s + mid.y * c + C);
            return P(name, rot.x - thick / 2, rot.y - len / 2, z0, rot.x + thick / 2, rot.y + len / 2, z1,
                material, turned: turned);
        }

        static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
            PartMaterial material, float turned = 0)
            => new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, Wheel, null, turned);

        // The whole wheel turns about its axle.
        public static readonly PartModel Model = new PartModel("WaterWheel", Parts(), new[]
        {
            new MovingGroup(Wheel, PartMotion.Turn, new Vector3(96, 96, 32), Vector3.forward, 0, 0.25f, MachineActivity.None, perShaftTurn: true),
        });
    }
}
