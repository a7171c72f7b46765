using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VoxelGame.Looks
{
    /// <summary>
    /// Builds the player from <see cref="TechnicianLooks.Pieces"/>: the bone rig, the skinned pieces and
    /// the mesh of the first-person arm.
    /// </summary>
    public static class CharacterModels
    {
        /// <summary>Each colour used on the model.</summary>
        public enum Paint : byte
        {
            /// <summary>
            /// The number of each paint is also its palette index. MaterialOf builds the palette by
            /// casting each index back to a Paint, and ShadingOf does the same for the shading.
            /// </summary>
            None        = 0,
            Skin        = 1,
            SkinShade   = 2,
            Lips        = 3,
            EyeWhite    = 4,
            Iris        = 5,
            Hair        = 6,
            HairDark    = 7,
            Jacket      = 8,
            JacketDark  = 9,
            Pants       = 10,
            PantsDark   = 11,
            Gear        = 12,
            GearLight   = 13,
            Sole        = 14,
            Accent      = 15,
            AccentDark  = 16,
            Metal       = 17,
            Lens        = 18,
        }

        private const int PaintCount = 18;

        /// <summary>Voxels to a block on the body's pieces.</summary>
        public const int BodyResolution = 64;

        /// <summary>Voxels to a block on the first-person arm.</summary>
        public const int ArmResolution = 128;

        /// <summary>How many bones the first-person arm holds.</summary>
        public const int ArmBoneCount = 7;

        /// <summary>Added to a piece's name to name the object that draws it.</summary>
        public const string PieceSuffix = " Piece";

        /// <summary>The colour of each <see cref="Paint"/>, in order.</summary>
        public static Color32 ColorOf(Paint paint) => paint switch
        {
            Paint.Skin       => new Color32(224, 172, 132, 255),
            Paint.SkinShade  => new Color32(186, 134, 100, 255),
            Paint.Lips       => new Color32(172, 100,  86, 255),
            Paint.EyeWhite   => new Color32(232, 230, 224, 255),
            Paint.Iris       => new Color32( 52,  74,  96, 255),
            Paint.Hair       => new Color32( 58,  40,  30, 255),
            Paint.HairDark   => new Color32( 38,  26,  19, 255),
            Paint.Jacket     => new Color32( 62,  70,  82, 255),
            Paint.JacketDark => new Color32( 42,  48,  58, 255),
            Paint.Pants      => new Color32( 38,  43,  52, 255),
            Paint.PantsDark  => new Color32( 26,  30,  37, 255),
            Paint.Gear       => new Color32( 28,  32,  39, 255),
            Paint.GearLight  => new Color32( 50,  56,  66, 255),
            Paint.Sole       => new Color32( 16,  17,  20, 255),
            Paint.Accent     => new Color32(249, 115,  22, 255),
            Paint.AccentDark => new Color32(184,  80,  14, 255),
            Paint.Metal      => new Color32(140, 146, 156, 255),
            Paint.Lens       => new Color32( 34,  88, 102, 255),
            _               => default,
        };

        /// <summary><c>true</c> for the paints whose every voxel is the same colour.</summary>
        public static bool IsFlat(Paint paint) => paint switch
        {
            Paint.Skin or Paint.SkinShade or Paint.Lips
                or Paint.EyeWhite or Paint.Iris or Paint.Lens => true,
            _ => false,
        };

        // ------------------------------------------------------------------
        //  The body.
        // ------------------------------------------------------------------

        /// <summary>
        /// One bone of a rig. Its parent is given by <em>name</em>, so a design and the code that reads it
        /// can agree without sharing a number.
        /// </summary>
        public readonly struct Bone
        {
            /// <param name="name">The bone's name.</param>
            /// <param name="parent">The name of the parent bone, or "" for the one at the root.</param>
            /// <param name="pivot">Where the bone's joint is, in block units.</param>
            public Bone(string name, string parent, Vector3 pivot) { Name = name; Parent = parent; Pivot = pivot; }

            /// <summary>The bone's name.</summary>
            public string Name { get; }

            /// <summary>The name of the parent bone ("" for the one at the root).</summary>
            public string Parent { get; }

            /// <summary>Where the joint is, in block units.</summary>
            public Vector3 Pivot { get; }
        }

        // ------------------------------------------------------------------
        //  The moving joints the animation reads.
        // ------------------------------------------------------------------

        /// <summary>The hip, which the legs swing from.</summary>
        public static readonly Vector3 LegPivot = TechnicianLooks.HipAt;

        /// <summary>The knee, where the lower leg bends back.</summary>
        public static readonly Vector3 KneePivot = TechnicianLooks.KneeAt;

        /// <summary>The ankle, where the foot is held.</summary>
        public static readonly Vector3 AnklePivot = TechnicianLooks.AnkleAt;

        private static readonly int[] Parents = ParentsOf();

        private static int[] ParentsOf()
        {
            // The whole rig from the pelvis is 29 bones, the count SkinnedMeshOf and Apply use
            // too. TechnicianLooks.Bones must hold at least that many, or the class fails to
            // initialise.
            var parents = new int[29];
            for (var bone = 0; bone < parents.Length; bone++)
            {
                parents[bone] = -1;
                // A parent is searched among what comes before it only; a bone whose parent is not found
                // there is taken for a root.
                for (var earlier = 0; earlier < bone; earlier++)
                {
                    // There is no break, so when two earlier bones carry the parent's name, the
                    // later one wins.
                    if (TechnicianLooks.Bones[earlier].Name == TechnicianLooks.Bones[bone].Parent) parents[bone] = earlier;
                }
            }
            return parents;
        }

        /// <summary>The index of a bone's parent in the rig, or <c>-1</c> for the one at the root.</summary>
        public static int ParentOf(int bone) => Parents[bone];

        // ------------------------------------------------------------------
        //  The skeleton, built as transforms under a body.
        // ------------------------------------------------------------------

        /// <summary>
        /// Makes <paramref name="count"/> bones from <paramref name="first"/> on as transforms under
        /// <paramref name="parent"/>, each placed relative to its own parent.
        /// </summary>
        public static Transform[] MakeBones(Transform parent, TechnicianLooks.BoneId first, int count)
        {
            var bones = new Transform[count];
            for (var i = 0; i < count; i++)
            {
                var bone = (int)first + i;
                // The parent's place within this run of bones. It is negative, or not below i,
                // when the parent lies outside the run.
                var parentIndex = ParentOf(bone) - (int)first;
                // A bone whose parent lies outside the run, such as the first one, hangs straight
                // under parent at its full pivot. Any other is offset from its parent's pivot: a
                // pivot at y 1.2 under one at y 1.0 sits 0.2 above it.
                var hasParent = parentIndex >= 0 && parentIndex < i;

                var transform = new GameObject(TechnicianLooks.Bones[bone].Name).transform;
                transform.gameObject.layer = parent.gameObject.layer;
                transform.SetParent(hasParent ? bones[parentIndex] : parent, false);
                transform.localPosition = TechnicianLooks.Bones[bone].Pivot
                    - (hasParent ? TechnicianLooks.Bones[(int)first + parentIndex].Pivot : Vector3.zero);

                bones[i] = transform;
            }
            return bones;
        }

        // ------------------------------------------------------------------
        //  The pieces.
        // ------------------------------------------------------------------

        private static ToolModels.Shading ShadingOf(int paint) => IsFlat((Paint)paint)
            ? ToolModels.Shading.Flat
            : ToolModels.Shading.Speckled;

        private static readonly Dictionary<string, Mesh> SkinnedMeshes = new Dictionary<string, Mesh>();

        /// <summary>The skinned mesh of a piece, built once and kept by the piece's name.</summary>
        public static UnityEngine.Mesh SkinnedMeshOf(TechnicianLooks.Piece piece)
        {
            if (piece == null) throw new ArgumentNullException(nameof(piece));
            // A cached mesh that Unity has destroyed compares equal to null and is built again.
            // Pieces that share a name share one mesh.
            if (SkinnedMeshes.TryGetValue(piece.Name, out var stored) && stored != null) return stored;

            // Always skinned to the full 29 bones from the pelvis, so its bone indices match the
            // array Apply hands every piece.
            stored = BuildPiece(piece, BodyResolution, TechnicianLooks.BoneId.Pelvis, 29);
            SkinnedMeshes[piece.Name] = stored;
            return stored;
        }

        private static Mesh _firstPersonArm;

        /// <summary>The right arm and hand, as they are seen from the camera.</summary>
        public static UnityEngine.Mesh FirstPersonArmMesh()
        {
            // Built on first use, and again if it has been destroyed. Single throws unless exactly
            // one piece is named "Arm R".
            if (_firstPersonArm == null)
                _firstPersonArm = BuildPiece(TechnicianLooks.Pieces.Single(piece => piece.Name == "Arm R"),
                                             ArmResolution,
                                             TechnicianLooks.BoneId.ClavicleR,
                                             ArmBoneCount);
            return _firstPersonArm;
        }

        /// <summary>
        /// Carves one piece into a skinned mesh. The weights the piece gives each vertex are turned into
        /// indices among the <paramref name="count"/> bones from <paramref name="first"/> on; the list they
        /// are asked into is reused from one vertex to the next.
        /// </summary>
        private static Mesh BuildPiece(TechnicianLooks.Piece piece, int resolution, TechnicianLooks.BoneId first, int count)
        {
            // Each bone's bind pose takes its joint back to the origin.
            var bindPoses = new Matrix4x4[count];
            // For example, a joint at (0, 1, 0) puts a vertex at (0, 1.5, 0) at (0, 0.5, 0) in the
            // bone's frame.
            for (var i = 0; i < count; i++) bindPoses[i] = Matrix4x4.Translate(-TechnicianLooks.Bones[(int)first + i].Pivot);

            var asked = new List<(TechnicianLooks.BoneId bone, float weight)>();

            var mesh = ToolModels.BuildSkinnedVoxels(
                "Character " + piece.Name,
                p => (int)piece.Shape(p),
                PaintCount,
                ShadingOf,
                piece.Min,
                piece.Max,
                resolution,
                (place, weights) =>
                {
                    // Cleared first, or the previous vertex's weights would be added again.
                    asked.Clear();
                    piece.Weights(place, asked);
                    foreach (var (asking, weight) in asked)
                    {
                        // A mirrored piece's weights name the bones of the other side, so each one
                        // is swapped by MirrorOf before it is placed.
                        var bone = piece.Mirrored ? TechnicianLooks.MirrorOf(asking) : asking;
                        // In the default unchecked context, a bone before first wraps round in the
                        // byte cast: one before it becomes 255. The range check below rejects
                        // that, along with any bone past the run.
                        var index = (byte)((int)bone - (int)first);

                        // Throwing names the piece instead of binding the vertex to a wrong bone.
                        if (index < 0 || index >= count)
                            throw new InvalidOperationException(
                                $"{piece.Name}: the bone {asking} is not among its {count} from {first}.");

                        // Weights go through as the piece gives them; nothing here makes them add
                        // up to one.
                        weights.Add(new BoneWeight1 { boneIndex = index, weight = weight });
                    }
                },
                bindPoses,
                piece.Mirrored);

            // Kept out of saved scenes and not unloaded as an unused asset, so the cached mesh
            // outlives a scene change.
            mesh.hideFlags = HideFlags.DontSave;
            return mesh;
        }

        // ------------------------------------------------------------------
        //  Putting it on a model.
        // ------------------------------------------------------------------

        /// <summary>The bounding box each piece is culled by, in the body's own frame.</summary>
        public static readonly Bounds PieceBounds = new(new Vector3(0f, 0.95f, 0f), new Vector3(2f, 2.4f, 2f));

        /// <summary>The lights carried on the body: the object's name, the bone it goes on, where and how big.</summary>
        private static readonly (string name, TechnicianLooks.BoneId bone, Vector3 place, Vector3 size)[] Lights =
        {
            ("Chest Light", TechnicianLooks.BoneId.Spine2, new Vector3(-0.07f, 1.29f, 0.118f), new Vector3(0.028f, 0.028f, 0.008f)),
            ("Backpack Light", TechnicianLooks.BoneId.Backpack, new Vector3(0f, 1.2f, -0.282f), new Vector3(0.036f, 0.17f, 0.008f)),
        };

        /// <summary>
        /// Builds the rig under <paramref name="model"/>, puts a piece on it for each of
        /// <see cref="TechnicianLooks.Pieces"/> and moves the held item and the lights onto their bones.
        /// Returns false when there is no model.
        /// </summary>
        public static bool Apply(Transform model, Material material)
        {
            // A destroyed model compares equal to null too.
            if (model == null) return false;

            // Idempotent: a model that already has its rig is left as it is.
            if (model.Find(TechnicianLooks.Bones[0].Name) != null) return true;

            // Looked up before any piece is added, so it finds the model's own renderer, inactive
            // ones included, and not a new piece.
            var renderer = model.GetComponentInChildren<Renderer>(true);
            // bones[i] is bone Pelvis + i. The lookups below index it by BoneId directly, which
            // holds while Pelvis is bone 0, the one the check above looks for.
            var bones = MakeBones(model, TechnicianLooks.BoneId.Pelvis, 29);
            // This is null when no material is given and none has been made; the pieces then get
            // no material.
            var paletted = MaterialOf(material);

            foreach (var piece in TechnicianLooks.Pieces)
            {
                var part = new GameObject(piece.Name + PieceSuffix).AddComponent<SkinnedMeshRenderer>();
                part.gameObject.layer = model.gameObject.layer;
                part.transform.SetParent(model, false);
                part.sharedMesh = SkinnedMeshOf(piece);
                part.bones = bones;
                // One fixed box serves every piece: x and z run from -1 to 1, y from -0.25 to
                // 2.15.
                part.localBounds = PieceBounds;
                if (paletted != null) part.sharedMaterial = paletted;

                // Without a renderer on the model, the pieces keep Unity's default shadow
                // settings.
                if (renderer != null)
                {
                    part.shadowCastingMode = renderer.shadowCastingMode;
                    part.receiveShadows = renderer.receiveShadows;
                }
            }

            // The hand goes in the hand.
            var hand = model.Find("Held Item");
            if (hand != null)
            {
                hand.SetParent(bones[(int)TechnicianLooks.BoneId.HandR], false);
                // The grip becomes an offset from the wrist joint, since the item now hangs from
                // that bone.
                hand.localPosition = TechnicianLooks.GripAt - TechnicianLooks.WristAt;
                hand.localRotation = Quaternion.identity;
            }

            // A light the model lacks is skipped.
            foreach (var (name, bone, place, size) in Lights)
            {
                var light = model.Find(name);
                if (light == null) continue;

                light.SetParent(bones[(int)bone], false);
                // The place is in the body's frame; this turns it into an offset from the bone's
                // joint, as for the held item.
                light.localPosition = place - TechnicianLooks.Bones[(int)bone].Pivot;
                light.localRotation = Quaternion.identity;
                light.localScale = size;
            }

            return true;
        }

        private static Material _material;

        private static Texture2D _palette;

        /// <summary>
        /// The material the pieces are drawn with: a copy of <paramref name="source"/> that takes its colours
        /// from the palette, made once.
        /// </summary>
        public static Material MaterialOf(Material source)
        {
            // The first material made is kept for good. A later call returns it whatever source it
            // is given.
            if (_material != null) return _material;
            // Nothing is cached on this path, so a later call with a material can still make one.
            if (source == null) return null;

            if (_palette == null) _palette = ToolModels.CreatePalette("Character Palette", PaintCount, paint => ColorOf((Paint)paint));

            // A copy, so the source material is left as it is. White keeps shaders that multiply
            // the texture by the colour from tinting the palette.
            _material = new Material(source)
            {
                name = "Character (Voxels)",
                mainTexture = _palette,
                color = Color.white,
                hideFlags = HideFlags.DontSave,
            };
            return _material;
        }

        // ------------------------------------------------------------------
        //  What is carried, and its things.
        // ------------------------------------------------------------------

        /// <summary>What goes on the back: the pack, its lamp, its antenna, its flap and its straps.</summary>
        public static Paint Backpack(Vector3 p)
        {
            // Parts are tested in order and the first that holds the point wins, so the antenna
            // and lamp cover the pack where they overlap. x is folded so that the rails and straps
            // repeat on both sides.
            var x = Mathf.Abs(p.x);

            // The antenna.
            if (Rounded(p, new Vector3(0.000f, 1.20f, -0.272f), new Vector3(0.026f, 0.100f, 0.008f), 0.004f) <= 0f)
                return Paint.Metal;

            // The lamp, lit in a thin band along its middle.
            if (Rounded(p, new Vector3(0.000f, 1.36f, -0.185f), new Vector3(0.150f, 0.035f, 0.078f), 0.020f) <= 0f)
            {
                // The band is 0.012 tall, centred on the lamp's middle at y 1.36.
                return Mathf.Abs(p.y - 1.36f) < 0.006f ? Paint.Accent : Paint.GearLight;
            }

            // The body of the pack, with its rails running down the back.
            if (Rounded(p, new Vector3(0.000f, 1.18f, -0.185f), new Vector3(0.140f, 0.160f, 0.070f), 0.030f) <= 0f)
            {
                // The pack's back face is at z -0.255, so the rails are its outer 0.015, at x
                // ±0.08 and 0.02 wide.
                return (p.z < -0.24f && Mathf.Abs(x - 0.08f) < 0.010f) ? Paint.Gear : Paint.GearLight;
            }

            // The flap.
            if (Rounded(p, new Vector3(0.000f, 1.10f, -0.258f), new Vector3(0.100f, 0.070f, 0.020f), 0.015f) <= 0f)
                return Paint.Gear;

            // The straps, mirrored across the middle.
            var past = new Vector3(x, p.y, p.z);
            // With x folded, the straps stand at x ±0.148.
            if (Rounded(past, new Vector3(0.148f, 1.120f, -0.185f), new Vector3(0.016f, 0.070f, 0.045f), 0.010f) <= 0f)
                return Paint.Gear;

            // The point lies outside every part of the pack.
            return Paint.None;
        }

        /// <summary>A rounded box, negative inside it: the piece the pack is carved from.</summary>
        private static float Rounded(Vector3 p, Vector3 centre, Vector3 half, float round)
        {
            // A signed distance. half is the outer half-size and round the corner radius, which
            // every call here keeps no larger than the smallest half. At the antenna's centre it
            // gives -0.008, minus its thinnest half-size; 0.01 out past a flat face it gives 0.01.
            var d = p - centre;
            d = new Vector3(Mathf.Abs(d.x) - half.x + round, Mathf.Abs(d.y) - half.y + round, Mathf.Abs(d.z) - half.z + round);
            return Vector3.Max(d, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(d.x, Mathf.Max(d.y, d.z)), 0f) - round;
        }
    }
}
