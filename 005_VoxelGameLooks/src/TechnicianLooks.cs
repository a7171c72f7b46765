/*
 * Describes a technician character as data: a 29-bone skeleton built from fixed joint positions,
 * and seven pieces. Each piece pairs a bounding box with a paint function and a skin-weight
 * function. Each paint function builds signed-distance shapes (Box, Ell, Cone, joined by SMin)
 * around a point. It returns the colour of the first region that contains the point, or Paint.None
 * outside. Each weight function splits a unit weight down a bone chain, using smooth ramps (Past)
 * at the joints; arms and legs are written for the right side only, and the left pieces reuse them
 * with Mirrored set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The technician: a mechanic in a work suit — jacket, trousers, belt, gloves, boots and a backpack.
    /// Each piece is a distance-field shape painted point by point, with its own skin weights.
    ///
    /// 29 bones: pelvis, hips, two spine bones, neck, head and the backpack, then on each side a clavicle,
    /// upper arm, forearm, hand, two finger bones and a thumb, and a thigh, shin, foot and toe.
    /// </summary>
    public static class TechnicianLooks
    {
        /// <summary>
        /// Matches the number of BoneId members (values 0 to 28) and the number of bones BuildBones
        /// returns, so all three must change together.
        /// </summary>
        public const int BoneCount = 29;

        /// <summary>
        /// Values follow the order in which BuildBones adds bones, so a BoneId cast to int is that
        /// bone's index in Bones; reorder both lists or neither.
        /// </summary>
        public enum BoneId : byte
        {
            Pelvis = 0,
            Hips, Spine1, Spine2, Neck, Head, Backpack,
            // The right arm, then the left one.
            ClavicleR, UpperArmR, ForearmR, HandR, Fingers1R, Fingers2R, ThumbR,
            /// <summary>
            /// MirrorOf depends on these blocks having equal length: the right arm (7–13) and left
            /// arm (14–20) differ by 7, and the right leg (21–24) and left leg (25–28) by 4.
            /// </summary>
            ClavicleL, UpperArmL, ForearmL, HandL, Fingers1L, Fingers2L, ThumbL,
            ThighR, ShinR, FootR, ToeR,
            ThighL, ShinL, FootL, ToeL,
        }

        /// <summary>The same bone on the other side, for pose authoring; centre bones map to themselves.</summary>
        public static BoneId MirrorOf(BoneId bone) => bone switch
        {
            >= BoneId.ClavicleR and <= BoneId.ThumbR => bone + 7,
            >= BoneId.ClavicleL and <= BoneId.ThumbL => bone - 7,
            >= BoneId.ThighR and <= BoneId.ToeR => bone + 4,
            >= BoneId.ThighL and <= BoneId.ToeL => bone - 4,
            _ => bone,
        };

        // Standing with his feet on the ground.
        public static readonly Vector3 PelvisAt = new(0f, 0.92f, 0f);
        /// <summary>
        /// Spine, neck and head all sit on x = 0, so the yz plane is the midline that Head and
        /// Trunk mirror about by taking |x|.
        /// </summary>
        public static readonly Vector3 Spine1At = new(0f, 0.99f, -0.005f);
        public static readonly Vector3 Spine2At = new(0f, 1.17f, -0.01f);
        public static readonly Vector3 NeckAt = new(0f, 1.445f, -0.012f);
        public static readonly Vector3 HeadAt = new(0f, 1.515f, -0.008f);               // a bit of neck hides here

        public static readonly Vector3 BackpackAt = new(0f, 1.36f, -0.11f);             // the pack, a child of Spine2

        /// <summary>
        /// Limb joints from here down are right-side points (positive x); BuildBones flips them
        /// with M for the left bones, while Arm, Leg and the weight functions use them unflipped.
        /// </summary>
        public static readonly Vector3 ClavicleAt = new(0.03f, 1.405f, -0.005f);
        public static readonly Vector3 ShoulderAt = new(0.212f, 1.39f, 0f);             // sits on top of a jumpsuit's shoulder
        public static readonly Vector3 ElbowAt = new(0.215f, 1.105f, 0f);
        public static readonly Vector3 WristAt = new(0.218f, 0.842f, 0.012f);           // a work glove's cuff
        public static readonly Vector3 KnuckleAt = new(0.212f, 0.757f, 0.016f);         // the glove's back, over the fist
        public static readonly Vector3 FingerMidAt = new(0.212f, 0.716f, 0.016f);       // and the fingertips, shut around the grip
        public static readonly Vector3 ThumbAt = new(0.206f, 0.824f, 0.046f);           // thumb rest
        public static readonly Vector3 GripAt = new(0.19f, 0.776f, 0.02f);              // where a held tool meets his hand

        public static readonly Vector3 HipAt = new(0.09f, 0.92f, 0f);
        public static readonly Vector3 KneeAt = new(0.09f, 0.475f, 0f);
        public static readonly Vector3 AnkleAt = new(0.09f, 0.10f, 0f);
        public static readonly Vector3 ToeAt = new(0.09f, 0.025f, 0.10f);

        /// <summary>
        /// Must stay below the position fields: static initializers run in textual order, so if it
        /// were declared above them, BuildBones would read zero vectors and put every bone at the
        /// origin.
        /// </summary>
        public static IReadOnlyList<CharacterModels.Bone> Bones { get; } = BuildBones();

        /// <summary>
        /// One paintable part of the model: Shape and Weights are evaluated at a point, Min and Max
        /// bound that part, and Mirrored marks a left part that reuses right-side data.
        /// </summary>
        public sealed class Piece
        {
            public string Name;
            public Vector3 Min, Max;
            /// <summary>
            /// Returns Paint.None for points outside the part, so the part's surface lies wherever
            /// the result stops being None.
            /// </summary>
            public Func<Vector3, CharacterModels.Paint> Shape;
            /// <summary>
            /// Appends (bone, weight) pairs for a point to a list the caller owns; the functions
            /// below give weights that sum to about 1.
            /// </summary>
            public Action<Vector3, List<(BoneId bone, float weight)>> Weights;
            public bool Mirrored;
        }

        /// <summary>
        /// Negates x only, mapping a right-side point onto the left; applying it twice gives back
        /// the original point.
        /// </summary>
        static Vector3 M(Vector3 p) => new(-p.x, p.y, p.z);

        /// <summary>
        /// Each bone names its parent by string, so the names must match exactly; Pelvis hangs from
        /// "Model", and Hips starts at the pelvis position itself.
        /// </summary>
        static CharacterModels.Bone[] BuildBones()
        {
            var bones = new List<CharacterModels.Bone>
            {
                new("Pelvis", "Model", PelvisAt),
                new("Hips", "Pelvis", PelvisAt),
                new("Spine1", "Hips", Spine1At),
                new("Spine2", "Spine1", Spine2At),
                new("Neck", "Spine2", NeckAt),
                new("Head", "Neck", HeadAt),
                new("Backpack", "Spine2", BackpackAt),
            };

            // Both arms are added before either leg, matching BoneId, where every arm bone comes
            // before every leg bone.
            foreach (var side in new[] { "R", "L" })
            {
                var mirror = side == "R" ? (Func<Vector3, Vector3>)(v => v) : M;
                bones.Add(new CharacterModels.Bone($"Clavicle {side}", "Spine2", mirror(ClavicleAt)));
                bones.Add(new CharacterModels.Bone($"UpperArm {side}", $"Clavicle {side}", mirror(ShoulderAt)));
                bones.Add(new CharacterModels.Bone($"Forearm {side}", $"UpperArm {side}", mirror(ElbowAt)));
                bones.Add(new CharacterModels.Bone($"Hand {side}", $"Forearm {side}", mirror(WristAt)));
                bones.Add(new CharacterModels.Bone($"Fingers1 {side}", $"Hand {side}", mirror(KnuckleAt)));
                bones.Add(new CharacterModels.Bone($"Fingers2 {side}", $"Fingers1 {side}", mirror(FingerMidAt)));
                // The thumb's parent is Hand, not Fingers1, so bending the fingers leaves the
                // thumb where it is.
                bones.Add(new CharacterModels.Bone($"Thumb {side}", $"Hand {side}", mirror(ThumbAt)));
            }

            foreach (var side in new[] { "R", "L" })
            {
                var mirror = side == "R" ? (Func<Vector3, Vector3>)(v => v) : M;
                // Thighs hang from Pelvis rather than Hips, so turning Hips moves the spine
                // without moving the legs.
                bones.Add(new CharacterModels.Bone($"Thigh {side}", "Pelvis", mirror(HipAt)));
                bones.Add(new CharacterModels.Bone($"Shin {side}", $"Thigh {side}", mirror(KneeAt)));
                bones.Add(new CharacterModels.Bone($"Foot {side}", $"Shin {side}", mirror(AnkleAt)));
                bones.Add(new CharacterModels.Bone($"Toe {side}", $"Foot {side}", mirror(ToeAt)));
            }
            return bones.ToArray();
        }

        // ---------------------------------------------------------------- shapes

        public static CharacterModels.Paint Head(Vector3 p)
        {
            float a = Mathf.Abs(p.x);
            // q folds x onto the positive side, so a single Ell call with q draws a feature and
            // its twin on the other side.
            var q = new Vector3(a, p.y, p.z);
            float skull = Ell(p, new Vector3(0f, 1.628f, -0.014f), new Vector3(0.079f, 0.104f, 0.097f));
            // The cheeks go narrow under the chin, so the face reads V rather than O.
            float chin = Mathf.Clamp01((1.585f - p.y) / 0.075f);
            // chin is 0 above y 1.585 and reaches 1 at y 1.51 and below. At y 1.5475 it is 0.5,
            // which narrows the cheek box's half-width from 0.066 to 0.054 and its depth from
            // 0.070 to 0.063.
            float cheeks = Box(p, new Vector3(0f, 1.565f, 0.014f), new Vector3(0.066f - 0.024f * chin, 0.066f, 0.070f - 0.014f * chin), 0.030f);
            float faceArea = SMin(skull, cheeks, 0.02f);
            float jaw = SMin(faceArea, Ell(p, new Vector3(0f, 1.506f, 0.05f), new Vector3(0.027f, 0.020f, 0.026f)), 0.012f);   // chin thrust out front
            // ears and then wisps build up the skull, cheeks, jaw, cheekbones, brow and jaw
            // corners into one head mass; wisps is the version the eye and brow painting is tested
            // against.
            float ears = SMin(jaw, Ell(q, new Vector3(0.048f, 1.588f, 0.057f), new Vector3(0.024f, 0.017f, 0.020f)), 0.010f);  // cheekbones at the sides
            ears = SMin(ears, Ell(p, new Vector3(0f, 1.622f, 0.069f), new Vector3(0.062f, 0.014f, 0.020f)), 0.010f);           // the brow
            float wisps = SMin(ears, Ell(q, new Vector3(0.052f, 1.535f, -0.004f), new Vector3(0.022f, 0.030f, 0.032f)), 0.015f); // the jaw's back corners
            // The nose is kept out of the head-mass union and tested before it, so its own shading
            // wins wherever the two overlap.
            float nose = SMin(Cone(p, new Vector3(0f, 1.614f, 0.084f), new Vector3(0f, 1.566f, 0.107f), 0.008f, 0.012f),
                Ell(q, new Vector3(0.012f, 1.565f, 0.092f), new Vector3(0.012f, 0.009f, 0.011f)), 0.006f);                      // the nose and its wings
            float mouth = Ell(p, new Vector3(0f, 1.535f, 0.080f), new Vector3(0.023f, 0.009f, 0.011f));                         // the mouth
            // clip is tested before the nose, mouth and head mass, so the whole ear volume gets
            // its own shading band, between y 1.575 and 1.605, on its outer side (|x| > 0.084).
            float clip = Ell(q, new Vector3(0.081f, 1.592f, -0.006f), new Vector3(0.011f, 0.030f, 0.019f)); // the ears, on the sides of the head
            // The neck below the head.
            float beard = Cone(p, new Vector3(0f, 1.400f, -0.022f), new Vector3(0f, 1.530f, -0.022f), 0.047f, 0.042f);
            // crown is a slightly larger copy of the skull, so the hair forms a shell reaching
            // about 0.01 outside the skull surface.
            float crown = Ell(p, new Vector3(0f, 1.634f, -0.018f), new Vector3(0.088f, 0.114f, 0.106f));
            // Hairline height by depth: 1.668 at the front (z > 0.05). For 0 < z ≤ 0.05 it is
            // 1.636 when |x| > 0.055, otherwise 1.668. For -0.055 < z ≤ 0 it is 1.618 when |x| >
            // 0.060, otherwise 1.600. Further back it is 1.548. So at z = -0.03, |x| = 0.02, hair
            // starts above y 1.600.
            float mask = p.z > 0.050f ? 1.668f : p.z > 0f ? (a > 0.055f ? 1.636f : 1.668f) : p.z > -0.055f ? (a > 0.060f ? 1.618f : 1.600f) : 1.548f;
            // Sideburn strips (|x| > 0.066, z between -0.004 and 0.022, y above 1.578) count as
            // hair even below the hairline.
            bool sideburn = a > 0.066f && p.z > -0.004f && p.z < 0.022f && p.y > 1.578f;

            // The first test that matches decides the colour. Hair needs the point inside crown,
            // above the hairline or in a sideburn, and no deeper than 0.03 inside the skull;
            // deeper points fall through to skin. For the stripes, (x·2.3 + z)/0.020 picks the
            // band and its lower third is dark: at x = 0, z = 0.005 it is 0.25, so HairDark.
            if (crown <= 0f && (p.y > mask || sideburn) && skull > -0.03f)
                // Diagonal stripes of darker strands through the hair.
                return Frac((p.x * 2.3f + p.z) / 0.020f) < 0.33f ? CharacterModels.Paint.HairDark : CharacterModels.Paint.Hair;
            if (clip <= 0f)
                return a > 0.084f && p.y < 1.605f && p.y > 1.575f ? CharacterModels.Paint.SkinShade : CharacterModels.Paint.Skin;
            // The nose's shaded underside lies below y 1.561, within 0.018 of the midline and
            // behind z 0.100.
            if (nose <= 0f)
                return p.y < 1.561f && a < 0.018f && p.z < 0.100f ? CharacterModels.Paint.SkinShade : CharacterModels.Paint.Skin;
            // The mouth is tested before the head mass it overlaps, so the lips are not painted
            // over as skin.
            if (mouth <= 0f)
                return CharacterModels.Paint.Lips;
            // Inside the head mass, colour depends on position alone. There is a brow band at y
            // 1.615–1.628 and an eye opening at y 1.586–1.615, whose top 0.010 is dark as the lid.
            // Iris covers 0.019 < |x| < 0.033, and the rest is skin.
            if (wisps <= 0f)
                // The brows, then the eyes: lid, white and iris.
                return p.z > 0.062f && a > 0.012f && a < 0.050f && p.y > 1.615f && p.y < 1.628f ? CharacterModels.Paint.HairDark
                     : (p.z > 0.060f && a > 0.013f && a < 0.046f && p.y > 1.586f && p.y < 1.615f
                      ? (p.y > 1.605f ? CharacterModels.Paint.HairDark : (a > 0.019f && a < 0.033f ? CharacterModels.Paint.Iris : CharacterModels.Paint.EyeWhite))
                      : CharacterModels.Paint.Skin);
            // Tested last, so the neck cone (y 1.40 to 1.53, radius 0.047 tapering to 0.042) only
            // paints where no head part reaches.
            if (beard <= 0f)
                return CharacterModels.Paint.Skin;

            return CharacterModels.Paint.None;
        }

        /// <summary>
        /// Collar, badges, belt plate, belt and trouser top are tested before the body-or-belt
        /// check that returns None, so they paint even where they stand off the body shape. The
        /// jacket details after that check are chosen by position only.
        /// </summary>
        public static CharacterModels.Paint Trunk(Vector3 p)
        {
            float a = Mathf.Abs(p.x);
            var q = new Vector3(a, p.y, p.z);                                // mirrored x

            // The body: an avocado, not a slab, with shoulders and pecs.
            float body = Box(p, new Vector3(0f, 1.275f, -0.005f),
                new Vector3(0.160f, 0.125f, 0.100f), 0.055f);
            // pecs, trap and shoulder use q, so each one is a single shape mirrored onto both
            // sides.
            float pecs = Ell(q, new Vector3(0.066f, 1.300f, 0.045f), new Vector3(0.080f, 0.065f, 0.056f));
            float trap = Cone(q, new Vector3(0.050f, 1.430f, -0.020f), new Vector3(0.180f, 1.385f, -0.010f), 0.036f, 0.040f);
            float belly = Box(p, new Vector3(0f, 1.080f, 0f), new Vector3(0.141f, 0.120f, 0.091f), 0.045f);
            float shoulder = Ell(q, new Vector3(0.080f, 1.300f, -0.072f), new Vector3(0.065f, 0.080f, 0.036f));   // under the pack
            // The chest parts and the waist parts are each blended first; then the two groups are
            // joined with the widest width, 0.05, for a soft waistline.
            float shape = SMin(SMin(SMin(body, pecs, 0.03f), trap, 0.04f), SMin(belly, shoulder, 0.03f), 0.05f);

            // belt only acts as a bound: it keeps points between y 0.973 and 1.017 from being
            // dropped at the None check where the torso shape is narrower.
            float belt = Box(p, new Vector3(0f, 0.995f, 0f), new Vector3(0.153f, 0.022f, 0.098f), 0.020f);
            float sash = Box(p, new Vector3(0f, 0.952f, 0f), new Vector3(0.149f, 0.021f, 0.096f), 0.020f);                       // the belt itself
            // The trouser top is a rounded box, widened at the back on each side by a mirrored
            // ellipsoid.
            float waist = Box(p, new Vector3(0f, 0.885f, -0.006f), new Vector3(0.144f, 0.064f, 0.092f), 0.045f);
            waist = SMin(waist, Ell(q, new Vector3(0.070f, 0.885f, -0.04f), new Vector3(0.074f, 0.070f, 0.060f)), 0.02f);

            // A plate hung on the belt at the right hip.
            float plateL = Box(p, new Vector3(0.152f, 0.935f, 0.030f), new Vector3(0.022f, 0.040f, 0.032f), 0.010f);

            // badgeR sets the depth of the two chest badges: they are centred at z 0.108 and 0.106
            // with a half-depth of 0.008.
            const float badgeR = 0.104f;
            float crest = new Vector2(p.x, p.z + 0.012f).magnitude;                                  // the collar ring, centred a little behind the neck
            // The collar is a ring 0.05 to 0.074 from its axis, between y 1.418 and 1.472, with a
            // darker top 0.014. The condition leaves a gap where z > 0.035 and |x| < 0.014, so the
            // ring is open at the front.
            if (p.y > 1.418f && p.y < 1.472f && crest > 0.05f && crest < 0.074f && (p.z <= 0.035f || a >= 0.014f))
                return p.y > 1.458f ? CharacterModels.Paint.AccentDark : CharacterModels.Paint.Accent;
            // A metal badge on the negative-x side of the chest, tested before the body check so
            // it can stand proud of the jacket.
            if (Box(p, new Vector3(-0.07f, 1.290f, badgeR + 0.004f), new Vector3(0.022f, 0.022f, 0.008f), 0.004f) <= 0f)
                return CharacterModels.Paint.Metal;
            // A strip on the positive-x chest spanning x 0.032 to 0.112, with an accent stripe for
            // x between 0.068 and 0.076.
            if (Box(p, new Vector3(0.072f, 1.318f, badgeR + 0.002f), new Vector3(0.040f, 0.012f, 0.008f), 0.003f) <= 0f)
                return a is > 0.068f and < 0.076f ? CharacterModels.Paint.Accent : CharacterModels.Paint.JacketDark;

            // Out at the belt's plate.
            if (plateL <= 0f)
                return p.y > 0.960f ? CharacterModels.Paint.Gear : CharacterModels.Paint.GearLight;
            // The belt box is limited to y 0.931–0.973. The buckle is the front patch with z >
            // 0.080 and |x| < 0.022, and its inner part (|x| ≤ 0.014, within 0.013 of y 0.952) is
            // darker.
            if (sash <= 0f && p.y > 0.931f && p.y < 0.973f)
                // The buckle at the front.
                return p.z > 0.080f && a < 0.022f
                    ? (a <= 0.014f && Mathf.Abs(p.y - 0.952f) <= 0.013f ? CharacterModels.Paint.AccentDark : CharacterModels.Paint.Accent)
                    : CharacterModels.Paint.Gear;
            // The y < 0.935 limit keeps the trouser box below the belt; a dark line within 0.005
            // of the midline marks the front centre seam.
            if (waist <= 0f && p.y < 0.935f)                               // the trousers' top, under the belt
                return p.z > 0.060f && a < 0.005f ? CharacterModels.Paint.PantsDark : CharacterModels.Paint.Pants;
            // From here on the point lies inside the torso or the belt bound, and jacket colours
            // are picked by position.
            if (shape > 0f && belt > 0f)
                return CharacterModels.Paint.None;

            // front and back mean more than 0.06 forward or back of z = 0; points at the sides are
            // neither.
            bool front = p.z > 0.060f, back = p.z < -0.060f;

            // The straps running round from the chest to the back.
            if (a is > 0.085f and < 0.113f && ((front && p.y > 1.120f) || back || p.y > 1.400f))
                return CharacterModels.Paint.Gear;

            // The strap across the chest, with its buckle in the middle.
            if (front && p.y is > 1.19f and < 1.21f && a < 0.113f)
                return a >= 0.015f ? CharacterModels.Paint.Gear : CharacterModels.Paint.Metal;
            // The zip is tested before the wider dark placket (|x| < 0.015), so it shows as a
            // metal stripe inside it.
            if (front && a < 0.008f && p.y is > 1.0f and < 1.42f)          // the zip
                return CharacterModels.Paint.Metal;

            // The neckline seam lies where |x| = 0.014 + (1.42 - y)·0.55, within 0.006: 0.014 from
            // the midline at y 1.42 and about 0.064 at y 1.33, which gives a V.
            if (front && p.y > 1.33f && Mathf.Abs(a - (0.014f + (1.42f - p.y) * 0.55f)) < 0.006f)
                return CharacterModels.Paint.JacketDark;                    // neckline seams, in from the collar
            if (front && a < 0.015f && p.y > 1.0f)
                return CharacterModels.Paint.JacketDark;                    // placket open to the hem

            // The chest pocket, outlined.
            if (front && p.x > 0.035f && p.x < 0.110f && p.y > 1.235f && p.y < 1.31f)
                if (Mathf.Abs(p.x - 0.035f) < 0.005f || Mathf.Abs(p.x - 0.11f) < 0.005f || p.y < 1.241f)
                    return CharacterModels.Paint.JacketDark;
            // Seam height falls 0.15 per unit of |x|, from y 1.375 at the midline to 1.345 at |x|
            // = 0.2, and runs right round the torso.
            if (Mathf.Abs(p.y - (1.375f - a * 0.15f)) < 0.004f)
                return CharacterModels.Paint.JacketDark;                    // shoulder seams, both of them
            // The side seam is centred at z = -0.004 and appears only beyond |x| 0.12.
            if (Mathf.Abs(p.z + 0.004f) < 0.005f && a > 0.12f)
                return CharacterModels.Paint.JacketDark;                    // side seams

            // Stripes repeat every 0.035 in y, tilted 0.7 per unit of |x| past 0.09; only the 12%
            // of each period within 0.06 of its middle is dark.
            if (a > 0.090f && p.y > 1.020f && p.y < 1.140f && Mathf.Abs(Frac((p.y - (a - 0.09f) * 0.7f) / 0.035f) - 0.5f) < 0.06f)
                return CharacterModels.Paint.JacketDark;                    // ribbed side panels

            // Any jacket point left below y 1.012 is the dark hem, including the part of the belt
            // bound below that height.
            if (p.y < 1.012f)
                return CharacterModels.Paint.JacketDark;                    // the hem

            return CharacterModels.Paint.Jacket;
        }

        /// <summary>
        /// Sleeve colours are chosen by position inside one blended sleeve shape, and every hand
        /// part paints as Skin.
        /// </summary>
        public static CharacterModels.Paint Arm(Vector3 p)                  // right arm; mirrored at the call site
        {
            // The sleeve: shoulder, upper arm, elbow and forearm.
            float sleeve = Ell(p, new Vector3(0.222f, 1.37f, 0f), new Vector3(0.064f, 0.070f, 0.062f));
            // cap runs from the shoulder to the elbow, tapering from 0.052 to 0.043.
            float cap = Cone(p, new Vector3(0.215f, 1.36f, 0f), ElbowAt, 0.052f, 0.043f);
            float rolls = SMin(Ell(p, new Vector3(0.214f, 1.235f, 0.016f), new Vector3(0.046f, 0.075f, 0.040f)),
                Ell(p, new Vector3(0.218f, 1.250f, -0.018f), new Vector3(0.046f, 0.085f, 0.043f)), 0.020f);  // the upper arm's bulk
            // A sphere of radius 0.044 at the elbow fills the joint between the upper arm and
            // forearm.
            float band = (p - ElbowAt).magnitude - 0.044f;
            float fore = Cone(p, ElbowAt, new Vector3(0.218f, 0.88f, 0.010f), 0.046f, 0.036f);
            float cuff = Ell(p, new Vector3(0.215f, 1.035f, 0.006f), new Vector3(0.048f, 0.065f, 0.047f)); // the forearm's swell
            float shoulder = SMin(SMin(SMin(sleeve, cap, 0.030f), rolls, 0.025f), SMin(band, SMin(fore, cuff, 0.030f), 0.020f), 0.02f);
            // A positive value means outside, so this cuts the sleeve flat at y 0.858, where the
            // lining band starts.
            if (p.y < 0.858f)
                shoulder = 1f;                                                // the sleeve ends above the hand

            // The cuff's lining at the wrist, and the bridge under the thumb.
            float lining = p.y > 0.858f && p.y < 0.890f ? Ell(p, new Vector3(0.218f, 0.874f, 0.011f), new Vector3(0.040f, 0.030f, 0.042f)) : 1f;
            // Outside their y bands, thumbBridge and lining are 1 (outside), so each one is a
            // slice of its ellipsoid.
            float thumbBridge = p.y < 0.875f && p.y > 0.825f ? Ell(p, new Vector3(0.218f, 0.850f, 0.013f), new Vector3(0.020f, 0.040f, 0.028f)) : 1f;

            // A hand padded out by the palm, then four fingers and a thumb closed around one grip.
            float fist = SMin(Box(p, new Vector3(0.218f, 0.798f, 0.016f), new Vector3(0.016f, 0.041f, 0.042f), 0.012f), Ell(p, new Vector3(0.207f, 0.808f, 0.038f), new Vector3(0.013f, 0.028f, 0.018f)), 0.008f);
            // Starts at 1 (outside), so after the loop it holds the smallest distance over the
            // four finger boxes.
            float fingers = 1f;
            // f = 0 sits at z 0.046, next to the thumb; the second finger is the longest and the
            // last one the shortest.
            var fingerLen = new[] { 0.074f, 0.081f, 0.077f, 0.062f };
            for (int f = 0; f < 4; f++)
            {
                // Fingers sit at z 0.046, 0.0265, 0.007 and -0.0125. Each is 0.0176 deep on a
                // 0.0195 spacing, and the hard Min keeps the small gaps between them.
                float z = 0.046f - 0.0195f * f;                                // one finger per step across the grip
                float len = fingerLen[f];
                // Each box hangs from y 0.761 (0.004 above the knuckle) down its own length, so
                // the first finger reaches y 0.687.
                fingers = Mathf.Min(fingers, Box(p,
                    new Vector3(0.213f, KnuckleAt.y + 0.004f - len * 0.5f, z), new Vector3(0.0095f, len * 0.5f, 0.0088f), 0.0075f));
            }
            // The thumb runs from the thumb rest down and forward to z 0.07, tapering from 0.0125
            // to 0.0095.
            float gripThumb = Cone(p, new Vector3(0.205f, 0.822f, 0.048f), new Vector3(0.199f, 0.762f, 0.07f), 0.0125f, 0.0095f);

            // The lining is tested first, so it shows where it overlaps the sleeve end and the
            // wrist; its lowest 0.006 is darker.
            if (lining <= 0f)                                                  // the lining, turned against the hand
                return p.y < 0.864f ? CharacterModels.Paint.AccentDark : CharacterModels.Paint.Accent;
            // Order of sleeve colours: an accent shoulder pad above y 1.335 inside a slightly
            // larger cap ellipsoid, then a patch at the back of the elbow, then ribbing at the
            // front (period 0.014, 30% dark), then an inner seam at z ≈ 0 for x < 0.18.
            if (shoulder <= 0f)
                return p.y > 1.335f && Ell(p, new Vector3(0.226f, 1.375f, 0f), new Vector3(0.069f, 0.052f, 0.067f)) <= 0f
                    ? (p.y < 1.345f ? CharacterModels.Paint.AccentDark : CharacterModels.Paint.Accent)
                    : (p.z < -0.022f && p.y is > 1.060f and < 1.150f
                        ? CharacterModels.Paint.GearLight                     // the patch at the back of the elbow
                        : (p.z > 0.020f && p.y is > 1.085f and < 1.130f && Frac((p.y - 1.085f) / 0.014f) < 0.30f
                        ? CharacterModels.Paint.JacketDark                    // ribbing at the front of the elbow
                        : (Mathf.Abs(p.z) < 0.005f && p.x < 0.180f ? CharacterModels.Paint.JacketDark : CharacterModels.Paint.Jacket)));
            if (thumbBridge <= 0f || fist <= 0f || gripThumb <= 0f)
                return CharacterModels.Paint.Skin;
            if (fingers <= 0f)
                return CharacterModels.Paint.Skin;

            return CharacterModels.Paint.None;
        }

        /// <summary>
        /// Fabric is cut off below y 0.165, so below it only the sole, the trouser-end box and the
        /// boot can paint.
        /// </summary>
        public static CharacterModels.Paint Leg(Vector3 p)                  // right leg; mirrored at the call site
        {
            // The thigh blends a cone from hip to knee with two long ellipsoids, one in front and
            // one behind, for bulk.
            float thigh = SMin(Cone(p, new Vector3(0.088f, 0.905f, -0.004f), KneeAt, 0.079f, 0.056f),
                SMin(Ell(p, new Vector3(0.094f, 0.700f, 0.022f), new Vector3(0.068f, 0.160f, 0.058f)),
                Ell(p, new Vector3(0.088f, 0.720f, -0.022f), new Vector3(0.066f, 0.160f, 0.058f)), 0.030f), 0.030f);
            // A sphere of radius 0.056 rounds the knee, where the thigh and shin cones meet.
            float knee = (p - KneeAt).magnitude - 0.056f;
            float shin = SMin(Cone(p, KneeAt, new Vector3(0.090f, 0.17f, 0f), 0.054f, 0.047f),
                Ell(p, new Vector3(0.09f, 0.355f, -0.022f), new Vector3(0.054f, 0.095f, 0.050f)), 0.030f);   // calf swell round the back
            float shape = SMin(thigh, SMin(knee, shin, 0.02f), 0.02f);
            if (p.y < 0.165f)
                shape = 1f;                                                   // the boot takes over at the ankle

            // The knee guard, and a pocket on the outside of the thigh.
            float kneeGuard = Box(p, new Vector3(0.09f, 0.475f, 0.052f), new Vector3(0.045f, 0.050f, 0.012f), 0.012f);
            // kneeSide sits at x 0.162 on the outer side of the thigh, between y 0.615 and 0.745.
            float kneeSide = Box(p, new Vector3(0.162f, 0.68f, 0.005f), new Vector3(0.013f, 0.065f, 0.042f), 0.008f);

            // Trousers down to mid-boot, then the boot itself: the ankle gather, the shaft standing proud of the trouser hem, and a real toe box.
            float trousers = Box(p, new Vector3(0.09f, 0.135f, -0.012f), new Vector3(0.050f, 0.070f, 0.056f), 0.022f);
            // The boot box spans y 0.016 to 0.088 and reaches forward to z 0.157.
            float boot = Box(p, new Vector3(0.09f, 0.052f, 0.045f), new Vector3(0.051f, 0.036f, 0.112f), 0.030f);
            // topOpen is a notch in the sole's underside (z -0.040 to -0.005, below y 0.011). The
            // boot starts at y 0.016 and the trouser box at 0.065, so nothing else fills the
            // notch.
            bool topOpen = p.y < 0.011f && p.z > -0.040f && p.z < -0.005f;
            float sole = p.y < 0.024f && !topOpen ? Box(p, new Vector3(0.09f, 0.012f, 0.044f), new Vector3(0.056f, 0.012f, 0.120f), 0.006f) : 1f;

            // The pocket and the knee guard stand off the fabric, so they are tested before it;
            // the pocket above y 0.725 is darker.
            if (kneeSide <= 0f)
                return p.y > 0.725f ? CharacterModels.Paint.PantsDark : CharacterModels.Paint.GearLight;
            // A Gear line crosses the guard within 0.006 of knee height.
            if (kneeGuard <= 0f)
                return Mathf.Abs(p.y - 0.475f) < 0.006f ? CharacterModels.Paint.Gear : CharacterModels.Paint.GearLight;
            if (shape <= 0f)
            {
                // Only fabric between y 0.165 and 0.2 can reach this test; within 0.004 of the
                // trouser-end box it is the dark hem.
                if (p.y < 0.200f && trousers <= 0.004f)
                    return CharacterModels.Paint.PantsDark;                   // the trouser hem over the boot
                if (Mathf.Abs(p.z) < 0.005f && p.x > 0.130f)
                    return CharacterModels.Paint.PantsDark;                   // outseam
                // Ribbing behind the knee repeats every 0.020 from y 0.445 to 0.505, with 30% of
                // each period dark.
                if (p.z < -0.030f && p.y > 0.445f && p.y < 0.505f && Frac((p.y - 0.445f) / 0.020f) < 0.30f)
                    return CharacterModels.Paint.PantsDark;                   // ribbing at the back of the knee
                return CharacterModels.Paint.Pants;
            }
            // The sole is tested before the boot box it overlaps, so the bottom 0.024 paints as
            // sole.
            if (sole <= 0f)
                return CharacterModels.Paint.Sole;
            // Above y 0.185 this is the gather of the trouser-end box. Lower down, the toe beyond
            // z 0.105 is light, and lacing marks every 0.016 run down the front above y 0.070.
            if (trousers <= 0f || boot <= 0f)
                return p.y > 0.185f
                    ? CharacterModels.Paint.GearLight                         // the ankle gather, and the toe cap
                    : (p.z > 0.105f ? CharacterModels.Paint.GearLight : (p.z > 0.040f && Mathf.Abs(p.x - 0.090f) < 0.020f && p.y > 0.070f && Frac(p.y / 0.016f) < 0.40f
                        ? CharacterModels.Paint.Accent                        // lacing down the front
                        : CharacterModels.Paint.Gear));
            return CharacterModels.Paint.None;
        }

        // ---------------------------------------------------------------- helpers

        static float Box(Vector3 p, Vector3 centre, Vector3 half, float round)
        {
            // Signed distance to a box with rounded corners, negative inside. half already
            // includes the rounding: with half 1 and round 0.1, a point 1.1 out along x gets 0.1.
            var q = p - centre;
            q = new Vector3(Mathf.Abs(q.x) - half.x + round, Mathf.Abs(q.y) - half.y + round, Mathf.Abs(q.z) - half.z + round);
            // Outside, the length of the positive components measures to the nearest face, edge or
            // corner; inside, the largest negative component gives the depth to the nearest face.
            return Vector3.Max(q, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f) - round;
        }

        /// <summary>
        /// Scales p so the ellipsoid becomes a unit sphere, then multiplies the distance by the
        /// smallest radius. The sign is right, but distances along the longer axes come out short.
        /// Radii must be non-zero.
        /// </summary>
        static float Ell(Vector3 p, Vector3 c, Vector3 r)
        {
            var q = p - c;
            return (new Vector3(q.x / r.x, q.y / r.y, q.z / r.z).magnitude - 1f) * Mathf.Min(r.x, Mathf.Min(r.y, r.z));
        }

        /// <summary>
        /// t is p projected onto the segment from a to b, clamped to its ends, and the radius
        /// blends from ra to rb along it; a and b must differ, or the division is by zero.
        /// </summary>
        static float Cone(Vector3 p, Vector3 a, Vector3 b, float ra, float rb)
        {
            var ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Vector3.Dot(ab, ab));
            return (p - (a + ab * t)).magnitude - Mathf.Lerp(ra, rb, t);
        }

        /// <summary>
        /// Polynomial smooth minimum: if a and b differ by k or more it returns the smaller one. If
        /// they are equal it returns a - k/4 (0 and 0 with k 0.02 give -0.005), so blended joins
        /// swell slightly.
        /// </summary>
        static float SMin(float a, float b, float k)
        {
            float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
            return Mathf.Lerp(b, a, h) - k * h * (1f - h);
        }

        /// <summary>
        /// Smoothstep on x clamped to [0,1]: 0 and 1 at the ends, 0.5 in the middle, flat at both
        /// ends.
        /// </summary>
        static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Fractional part in [0,1), negatives included (-0.25 gives 0.75), so stripe patterns
        /// repeat evenly across zero.
        /// </summary>
        static float Frac(float v) => v - Mathf.Floor(v);

        // ---------------------------------------------------------------- weights

        static float Past(Vector3 p, Vector3 joint, Vector3 dir, float r) => Smooth01((Vector3.Dot(p - joint, dir.normalized) + r) / (2f * r));

        /// <summary>
        /// Past is 0 at r behind the joint along dir, 0.5 at the joint and 1 at r past it. Here the
        /// Spine2-to-Neck blend spans y 1.415–1.475 and the Neck-to-Head blend 1.468–1.496, and the
        /// three weights sum to 1.
        /// </summary>
        static void HeadWeights(Vector3 p, List<(BoneId bone, float weight)> w)
        {
            float neck = Past(p, NeckAt, Vector3.up, 0.030f);
            float head = Past(p, new Vector3(0f, 1.482f, 0f), Vector3.up, 0.014f);
            Add(w, BoneId.Spine2, 1f - neck);
            Add(w, BoneId.Neck, neck * (1f - head));
            Add(w, BoneId.Head, neck * head);
        }

        /// <summary>
        /// spine2 uses chest alone, yet the three weights still sum to 1. That is because chest
        /// only rises above y 1.11, and waist is already 1 from y 1.035 upward.
        /// </summary>
        static void TrunkWeights(Vector3 p, List<(BoneId bone, float weight)> w)
        {
            float waist = Past(p, Spine1At, Vector3.up, 0.045f);
            float chest = Past(p, Spine2At, Vector3.up, 0.060f);
            float hips = 1f - waist, spine1 = waist * (1f - chest), spine2 = chest;

            // spread is 0 within 0.08 of the midline or below y 1.29, and reaches 1 at |x| 0.16
            // and y 1.38.
            float spread = Smooth01((Mathf.Abs(p.x) - 0.080f) / 0.080f) * Smooth01((p.y - 1.29f) / 0.09f);
            // x = 0 counts as the right side.
            bool right = p.x >= 0f;
            Add(w, right ? BoneId.ClavicleR : BoneId.ClavicleL, spine2 * spread);
            // Taking away from spine2 what went to the clavicle keeps the total at 1.
            spine2 *= 1f - spread;

            // The lower hem follows the thigh on its side a little.
            float flare = Smooth01((0.920f - p.y) / 0.070f) * Smooth01((Mathf.Abs(p.x) - 0.010f) / 0.050f) * 0.55f;
            // flare peaks at 0.55 below y 0.85 and beyond |x| 0.06, so at most 55% of the hip
            // weight moves to the thigh.
            Add(w, right ? BoneId.ThighR : BoneId.ThighL, hips * flare);
            hips *= 1f - flare;

            Add(w, BoneId.Hips, hips);
            Add(w, BoneId.Spine1, spine1);
            Add(w, BoneId.Spine2, spine2);
        }

        static void ArmWeights(Vector3 p, List<(BoneId bone, float weight)> w)
        {
            // Each ramp is aimed along its own bone, so the blends stay square to the arm rather
            // than to world up; the shoulder blend is the widest, 0.05 each way.
            float clavicle = Past(p, ShoulderAt, ElbowAt - ShoulderAt, 0.050f);
            float upper = Past(p, ElbowAt, WristAt - ElbowAt, 0.040f);
            float forearm = Past(p, WristAt, KnuckleAt - WristAt, 0.022f);
            // The hand and finger blends point straight down and are narrow (0.008 and 0.006),
            // matching the fingers that hang below y 0.757.
            float hand = Past(p, KnuckleAt, Vector3.down, 0.008f);
            float fingers1 = Past(p, FingerMidAt, Vector3.down, 0.006f);
            const float thumbCap = 0.017f;
            var thumbTip = ThumbAt + new Vector3(0f, 0.004f, 0f);
            var thumbEnd = new Vector3(0.199f, 0.762f, 0.07f);
            // grippy is non-zero only within 0.004 of a cone slightly fatter than the painted
            // thumb, and forward of z 0.036; there it ramps along the thumb from its rest.
            float grippy = Cone(p, thumbTip, thumbEnd, thumbCap, 0.014f) < 0.004f && p.z > 0.036f ? Past(p, ThumbAt, thumbEnd - ThumbAt, 0.012f) : 0f;

            Add(w, BoneId.ClavicleR, 1f - clavicle);
            Add(w, BoneId.UpperArmR, clavicle * (1f - upper));
            Add(w, BoneId.ForearmR, upper * (1f - forearm));
            // Since clavicle is 1 wherever upper rises, the first three weights sum to 1 -
            // upper·forearm, which is exactly what rest holds.
            float rest = upper * forearm;
            // The thumb takes its share first, so the hand and fingers split only what it leaves.
            Add(w, BoneId.ThumbR, rest * grippy); rest *= 1f - grippy;
            Add(w, BoneId.HandR, rest * (1f - hand));
            Add(w, BoneId.Fingers1R, rest * hand * (1f - fingers1));
            Add(w, BoneId.Fingers2R, rest * hand * fingers1);
        }

        static void LegWeights(Vector3 p, List<(BoneId bone, float weight)> w)
        {
            float thigh = Past(p, HipAt, Vector3.down, 0.060f);
            float shin = Past(p, KneeAt, Vector3.down, 0.045f);
            float foot = Past(p, AnkleAt, Vector3.down, 0.035f);

            // toes is 0 behind z 0.088 and 1 past z 0.112, centred on the toe joint at z 0.10.
            float toes = Smooth01((p.z - ToeAt.z + 0.012f) / 0.024f);

            // Pelvis takes the weight above the hip blend (y 0.86–0.98), in line with the thigh's
            // parent in BuildBones.
            Add(w, BoneId.Pelvis, 1f - thigh);
            Add(w, BoneId.ThighR, thigh * (1f - shin));
            Add(w, BoneId.ShinR, shin * (1f - foot));
            Add(w, BoneId.FootR, shin * foot * (1f - toes));
            Add(w, BoneId.ToeR, shin * foot * toes);
        }

        /// <summary>
        /// Drops weights of 0.001 or less, so the weights kept for a point can total slightly under
        /// 1; entries are appended, never merged.
        /// </summary>
        static void Add(List<(BoneId bone, float weight)> w, BoneId bone, float weight)
        {
            if (weight > 0.001f)
                w.Add((bone, weight));
        }

        /// <summary>
        /// The arm and leg entries give the same positive-x box for both sides and differ only in
        /// Mirrored. The backpack's weights bypass Add and give full weight to its one bone.
        /// </summary>
        public static IReadOnlyList<Piece> Pieces { get; } = new[]
        {
            new Piece { Name = "Head", Min = new Vector3(-0.11f, 1.40f, -0.13f), Max = new Vector3(0.11f, 1.76f, 0.13f), Shape = Head, Weights = HeadWeights },
            new Piece { Name = "Trunk", Min = new Vector3(-0.22f, 0.81f, -0.16f), Max = new Vector3(0.22f, 1.49f, 0.16f), Shape = Trunk, Weights = TrunkWeights },
            new Piece { Name = "Backpack", Min = new Vector3(-0.18f, 0.97f, -0.31f), Max = new Vector3(0.18f, 1.42f, -0.09f), Shape = CharacterModels.Backpack, Weights = (_, w) => w.Add((BoneId.Backpack, 1f)) },
            new Piece { Name = "Arm R", Min = new Vector3(0.13f, 0.66f, -0.09f), Max = new Vector3(0.30f, 1.45f, 0.11f), Shape = Arm, Weights = ArmWeights },
            new Piece { Name = "Arm L", Min = new Vector3(0.13f, 0.66f, -0.09f), Max = new Vector3(0.30f, 1.45f, 0.11f), Shape = Arm, Weights = ArmWeights, Mirrored = true },
            new Piece { Name = "Leg R", Min = new Vector3(0.005f, 0.00f, -0.11f), Max = new Vector3(0.19f, 0.97f, 0.18f), Shape = Leg, Weights = LegWeights },
            new Piece { Name = "Leg L", Min = new Vector3(0.005f, 0.00f, -0.11f), Max = new Vector3(0.19f, 0.97f, 0.18f), Shape = Leg, Weights = LegWeights, Mirrored = true },
        };
    }
}
