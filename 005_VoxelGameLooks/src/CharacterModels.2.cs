/*
 * Builds a voxel character out of shape functions and fits it onto an existing transform
 * hierarchy. Each Part pairs a function that returns a Paint for a model-space point with bounds,
 * a position and a parent bone. MeshOf samples that function into a cached mesh through
 * ToolModels, and ColorOf supplies the palette that MaterialFrom turns into one shared material.
 * Apply indexes the model's children by name, splits single arm and leg objects into upper and
 * lower halves, and places the bones from Bones in list order. It then attaches the meshes, moves
 * held items and lights, and removes the objects named in Replaced. Pivots and positions are
 * model-space values with identity rotation, so each local position is the difference from the
 * parent's pivot, and Both derives every left part by mirroring the right one on x.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VoxelGame.Looks
{
    public static class CharacterModels
    {
        /// <summary>
        /// Equals the value of Lens, the highest Paint; it is passed as the colour count to both
        /// BuildVoxels and CreatePalette.
        /// </summary>
        private const int PaintCount = 18;
        /// <summary>
        /// Radius of the sphere around the elbow pivot that the upper arm keeps below the joint
        /// (see UpperOf).
        /// </summary>
        public const float ElbowCap = 0.05f;
        /// <summary>
        /// Radius of the matching sphere around the knee pivot for the thigh.
        /// </summary>
        public const float KneeCap = 0.066f;

        /// <summary>
        /// Built once by MaterialFrom and reused for every character afterwards.
        /// </summary>
        private static Material _material;
        private static Texture2D _palette;

        /// <summary>
        /// Each value is the palette index written into voxels; None marks an empty voxel.
        /// </summary>
        public enum Paint : byte
        {
            None,
            Skin,
            SkinShade,
            Lips,
            EyeWhite,
            Iris,
            Hair,
            HairDark,
            Jacket,
            JacketDark,
            Pants,
            PantsDark,
            Gear,
            GearLight,
            Sole,
            Accent,
            AccentDark,
            Metal,
            Lens,
        }

        /// <summary>
        /// A joint that Apply creates or reuses, with its pivot in model space.
        /// </summary>
        public readonly struct Bone
        {
            public Bone(string name, string parent, Vector3 pivot)
            {
                Name = name;
                Parent = parent;
                Pivot = pivot;
            }

            public string Name { get; }
            public string Parent { get; }
            public Vector3 Pivot { get; }
        }

        /// <summary>
        /// A meshed piece whose Shape is sampled in model space between Min and Max, built around
        /// Position and parented to the named bone.
        /// </summary>
        public readonly struct Part
        {
            public Part(string name, string parent, Vector3 position, Vector3 min, Vector3 max, Func<Vector3, Paint> shape)
            {
                Name = name;
                Parent = parent;
                Position = position;
                Min = min;
                Max = max;
                Shape = shape;
            }

            public string Name { get; }
            public string Parent { get; }
            public Vector3 Position { get; }
            public Vector3 Min { get; }
            public Vector3 Max { get; }
            public Func<Vector3, Paint> Shape { get; }
        }

        /// <summary>
        /// Right-side joint positions in model space; left joints use Mirror of these.
        /// </summary>
        public static readonly Vector3 ArmPivot = new Vector3(0.218f, 1.395f, 0f);
        public static readonly Vector3 LegPivot = new Vector3(0.09f, 0.92f, 0f);
        public static readonly Vector3 PelvisPivot = new Vector3(0f, 0.92f, 0f);
        public static readonly Vector3 SpinePivot = new Vector3(0f, 1f, 0f);
        public static readonly Vector3 NeckPivot = new Vector3(0f, 1.45f, 0f);
        public static readonly Vector3 ElbowPivot = new Vector3(0.218f, 1.105f, 0f);
        public static readonly Vector3 KneePivot = new Vector3(0.09f, 0.475f, 0f);
        public static readonly Vector3 AnklePivot = new Vector3(0.09f, 0.1f, 0f);
        /// <summary>
        /// Ordered so every parent comes before its children, because Apply reads the parent's
        /// pivot from entries it filled for earlier bones.
        /// </summary>
        public static IReadOnlyList<Bone> Bones { get; } = Array.AsReadOnly(new[]
        {
            new Bone("Pelvis", "Model", PelvisPivot),
            new Bone("Hips", "Pelvis", PelvisPivot),
            new Bone("Spine", "Hips", SpinePivot),
            new Bone("Neck", "Spine", NeckPivot),
            new Bone("Arm R Pivot", "Spine", ArmPivot),
            new Bone("Arm L Pivot", "Spine", Mirror(ArmPivot)),
            new Bone("Elbow R", "Arm R Pivot", ElbowPivot),
            new Bone("Elbow L", "Arm L Pivot", Mirror(ElbowPivot)),
            new Bone("Leg R Pivot", "Pelvis", LegPivot),
            new Bone("Leg L Pivot", "Pelvis", Mirror(LegPivot)),
            new Bone("Knee R", "Leg R Pivot", KneePivot),
            new Bone("Knee L", "Leg L Pivot", Mirror(KneePivot)),
            new Bone("Ankle R", "Knee R", AnklePivot),
            new Bone("Ankle L", "Knee L", Mirror(AnklePivot)),
        });
        /// <summary>
        /// Transforms Apply reparents under Spine and resizes with Place.
        /// </summary>
        private static readonly string[] Lights = { "Chest Light", "Backpack Light" };
        /// <summary>
        /// A single object named Whole plus a side suffix is renamed to Upper and gets a new
        /// sibling named Lower.
        /// </summary>
        private static readonly (string Whole, string Upper, string Lower)[] Splits =
        {
            ("Arm", "Upper Arm", "Forearm"),
            ("Leg", "Thigh", "Shin"),
        };
        /// <summary>
        /// Offset from the arm pivot to the centre of the fist that Hand paints.
        /// </summary>
        public static readonly Vector3 FistFromPivot = new Vector3(0f, -0.61f, 0.015f);
        /// <summary>
        /// Offset from the arm pivot where Apply puts each held item.
        /// </summary>
        public static readonly Vector3 HeldItemFromPivot = new Vector3(0f, -0.62f, 0.03f);
        /// <summary>
        /// Mesh origin shared by the upper arm and the forearm: 18 voxels of 1/64 below the arm
        /// pivot, y = 1.395 - 0.28125 = 1.11375.
        /// </summary>
        private static readonly Vector3 SleeveAt = ArmPivot + new Vector3(0f, Voxels(-18f), 0f);
        /// <summary>
        /// Mesh origin for thigh and shin: 25 voxels below the leg pivot, y = 0.92 - 0.390625 =
        /// 0.529375.
        /// </summary>
        private static readonly Vector3 TrouserAt = LegPivot + new Vector3(0f, Voxels(-25f), 0f);
        /// <summary>
        /// The upper halves extend past the joint through UpperOf, and the lower halves are cut at
        /// the same joint through LowerOf, so both halves of a limb sample one continuous limb
        /// function.
        /// </summary>
        public static IReadOnlyList<Part> Parts { get; } = Array.AsReadOnly(
            new Part[]
                {
                    new Part("Head", "Neck", new Vector3(0f, 1.6f, 0f),
                        new Vector3(-0.12f, 1.42f, -0.14f), new Vector3(0.12f, 1.77f, 0.12f), Head),
                    new Part("Body", "Spine", new Vector3(0f, 1.2f, 0f),
                        new Vector3(-0.21f, 0.92f, -0.15f), new Vector3(0.21f, 1.49f, 0.15f), Body),
                    new Part("Belt", "Hips", new Vector3(0f, 0.95f, 0f),
                        new Vector3(-0.19f, 0.82f, -0.12f), new Vector3(0.19f, 1.03f, 0.12f), Belt),
                    new Part("Backpack", "Spine", new Vector3(0f, 1.2f, -0.185f),
                        new Vector3(-0.18f, 0.97f, -0.3f), new Vector3(0.18f, 1.42f, -0.09f), Backpack),
                }
                .Concat(Both("Upper Arm", "Arm {0} Pivot", SleeveAt,
                    new Vector3(0.14f, 1.03f, -0.08f), new Vector3(0.3f, 1.42f, 0.09f),
                    UpperOf(Arm, ElbowPivot, ElbowCap, Paint.Jacket)))
                .Concat(Both("Forearm", "Elbow {0}", SleeveAt,
                    new Vector3(0.14f, 0.82f, -0.08f), new Vector3(0.3f, 1.11f, 0.09f),
                    LowerOf(Arm, ElbowPivot)))
                .Concat(Both("Shoulder", "Arm {0} Pivot", ArmPivot + new Vector3(0f, Voxels(-2f), 0f),
                    new Vector3(0.14f, 1.32f, -0.08f), new Vector3(0.3f, 1.43f, 0.08f), Shoulder))
                .Concat(Both("Hand", "Elbow {0}", ArmPivot + new Vector3(0f, Voxels(-39f), Voxels(1f)),
                    new Vector3(0.15f, 0.7f, -0.05f), new Vector3(0.28f, 0.87f, 0.1f), Hand))
                .Concat(Both("Thigh", "Leg {0} Pivot", TrouserAt,
                    new Vector3(-0.01f, 0.4f, -0.1f), new Vector3(0.19f, 0.96f, 0.11f),
                    UpperOf(Leg, KneePivot, KneeCap, Paint.Pants)))
                .Concat(Both("Shin", "Knee {0}", TrouserAt,
                    new Vector3(-0.01f, 0.1f, -0.1f), new Vector3(0.19f, 0.48f, 0.11f),
                    LowerOf(Leg, KneePivot)))
                .Concat(Both("Boot", "Ankle {0}", new Vector3(LegPivot.x, Voxels(4f), 0.035f),
                    new Vector3(0.02f, 0f, -0.1f), new Vector3(0.16f, 0.19f, 0.2f), Boot))
                .ToArray());
        /// <summary>
        /// Objects with these names are deactivated and destroyed at the end of Apply.
        /// </summary>
        public static IReadOnlyList<string> Replaced { get; } = Array.AsReadOnly(new[]
        {
            "Buckle", "Collar",
            "Eye L", "Eye R", "Hair Back", "Hair Fringe", "Hair Top", "Backpack Stripe",
        });
        /// <summary>
        /// Mesh cache keyed by part name; MeshOf rebuilds any entry whose mesh has been destroyed.
        /// </summary>
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();

        public static Color32 ColorOf(Paint paint)
        {
            switch (paint)
            {
                case Paint.Skin: return new Color32(224, 172, 132, 255);
                case Paint.SkinShade: return new Color32(186, 134, 100, 255);
                case Paint.Lips: return new Color32(172, 100, 86, 255);
                case Paint.EyeWhite: return new Color32(232, 230, 224, 255);
                case Paint.Iris: return new Color32(52, 74, 96, 255);
                case Paint.Hair: return new Color32(58, 40, 30, 255);
                case Paint.HairDark: return new Color32(38, 26, 19, 255);
                case Paint.Jacket: return new Color32(62, 70, 82, 255);
                case Paint.JacketDark: return new Color32(42, 48, 58, 255);
                case Paint.Pants: return new Color32(38, 43, 52, 255);
                case Paint.PantsDark: return new Color32(26, 30, 37, 255);
                case Paint.Gear: return new Color32(28, 32, 39, 255);
                case Paint.GearLight: return new Color32(50, 56, 66, 255);
                case Paint.Sole: return new Color32(16, 17, 20, 255);
                case Paint.Accent: return new Color32(249, 115, 22, 255);
                case Paint.AccentDark: return new Color32(184, 80, 14, 255);
                case Paint.Metal: return new Color32(140, 146, 156, 255);
                case Paint.Lens: return new Color32(34, 88, 102, 255);
                // None and any unlisted value map to transparent black.
                default: return new Color32(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Skin, face and lens paints get flat shading in MeshOf; all other paints are speckled.
        /// </summary>
        public static bool IsFlat(Paint paint) =>
            paint == Paint.Skin || paint == Paint.SkinShade || paint == Paint.Lips
            || paint == Paint.EyeWhite || paint == Paint.Iris || paint == Paint.Lens;

        /// <summary>
        /// Converts a count of 1/64-unit voxels to units, e.g. Voxels(-18) = -0.28125.
        /// </summary>
        private static float Voxels(float count) => count / 64f;

        /// <summary>
        /// Reflects a point across the model's centre plane x = 0.
        /// </summary>
        private static Vector3 Mirror(Vector3 p) => new Vector3(-p.x, p.y, p.z);

        private static Part Right(string name, string parent, Vector3 position, Vector3 min, Vector3 max, Func<Vector3, Paint> shape) =>
            new Part(name + " R", string.Format(parent, "R"), position, min, max, shape);

        /// <summary>
        /// Mirrors the position and swaps the x bounds, so min.x becomes -max.x. The shape is
        /// called on the mirrored point, so the right-side function also paints the left side.
        /// </summary>
        private static Part Left(string name, string parent, Vector3 position, Vector3 min, Vector3 max, Func<Vector3, Paint> shape) =>
            new Part(name + " L", string.Format(parent, "L"), Mirror(position),
                new Vector3(-max.x, min.y, min.z), new Vector3(-min.x, max.y, max.z), p => shape(Mirror(p)));

        /// <summary>
        /// Yields the right part first, then its mirrored left twin; parent is a format string with
        /// {0} for the side.
        /// </summary>
        private static IEnumerable<Part> Both(string name, string parent, Vector3 position, Vector3 min, Vector3 max, Func<Vector3, Paint> shape)
        {
            yield return Right(name, parent, position, min, max, shape);
            yield return Left(name, parent, position, min, max, shape);
        }

        /// <summary>
        /// Builds the upper-limb shape. Above the joint it is the limb itself; below the joint it
        /// keeps only a sphere of radius cap around the pivot, so no gap opens when the lower part
        /// rotates.
        /// </summary>
        public static Func<Vector3, Paint> UpperOf(Func<Vector3, Paint> limb, Vector3 joint, float cap, Paint cloth)
        {
            return p =>
            {
                if (p.y > joint.y)
                    return limb(p);
                // Compares squared lengths to avoid a square root: a point 0.04 from the elbow has
                // 0.0016 < 0.0025 and stays.
                if ((p - joint).sqrMagnitude >= cap * cap)
                    return Paint.None;
                var paint = limb(p);
                // Fills the part of the cap that lies outside the limb surface with cloth, making
                // a full ball at the joint.
                return paint == Paint.None ? cloth : paint;
            };
        }

        /// <summary>
        /// Keeps the limb only at or below the joint height, the complement of UpperOf's "above"
        /// test.
        /// </summary>
        public static Func<Vector3, Paint> LowerOf(Func<Vector3, Paint> limb, Vector3 joint) =>
            p => p.y <= joint.y ? limb(p) : Paint.None;

        /// <summary>
        /// Returns null for a name that matches no Part, and null names are not cached.
        /// </summary>
        public static Mesh MeshOf(string name)
        {
            // A destroyed Unity mesh compares equal to null, so a stale cache entry falls through
            // and is rebuilt.
            if (Meshes.TryGetValue(name, out var mesh) && mesh != null)
                return mesh;
            foreach (var part in Parts)
            {
                if (part.Name != name)
                    continue;
                var shape = part.Shape;
                var at = part.Position;
                // BuildVoxels works in coordinates relative to the part's position, so the sampler
                // adds at back before calling the model-space shape, and the bounds are shifted
                // the other way. For Head (at y 1.6) the local bounds are y -0.18 to 0.17.
                mesh = ToolModels.BuildVoxels("Character " + name, p => (byte)shape(p + at), PaintCount,
                    paint => IsFlat((Paint)(byte)paint) ? ToolModels.Shading.Flat : ToolModels.Shading.Speckled,
                    part.Min - at, part.Max - at, 64, ToolModels.StreakAxis.X);
                // DontSave keeps the generated mesh out of saved scenes and assets.
                mesh.hideFlags = HideFlags.DontSave;
                Meshes[name] = mesh;
                return mesh;
            }

            return null;
        }

        /// <summary>
        /// Returns false when the model is null or lacks a Head with a MeshFilter, and true once
        /// converted. A second call returns early because the head already carries the cached mesh.
        /// </summary>
        public static bool Apply(Transform model)
        {
            if (model == null)
                return false;
            var byName = new Dictionary<string, Transform>();
            // The true argument includes inactive children, and the root is skipped. If two
            // children share a name, the first one found wins.
            foreach (var child in model.GetComponentsInChildren<Transform>(true))
            {
                if (child != model && !byName.ContainsKey(child.name))
                    byName.Add(child.name, child);
            }

            if (!byName.TryGetValue("Head", out var head) || !head.TryGetComponent<MeshFilter>(out var headFilter))
                return false;
            // MeshOf builds and caches the head mesh here if needed; an exact match means this
            // model was already converted.
            if (headFilter.sharedMesh != null && headFilter.sharedMesh == MeshOf("Head"))
                return true;

            // Held items are collected from the arm pivots before the bones are rearranged, then
            // moved to the elbows later.
            var heldItems = new Dictionary<string, Transform>();
            foreach (var side in new[] { "R", "L" })
            {
                var held = byName.TryGetValue("Arm " + side + " Pivot", out var arm) ? arm.Find("Held Item") : null;
                if (held != null)
                    heldItems[side] = held;
            }

            foreach (var (whole, upper, lower) in Splits)
            {
                foreach (var suffix in new[] { " R", " L" })
                {
                    // Splits only when the limb has not been split yet, which keeps repeat calls
                    // from splitting again.
                    if (byName.TryGetValue(whole + suffix, out var limb) && !byName.ContainsKey(upper + suffix))
                    {
                        limb.name = upper + suffix;
                        byName.Remove(whole + suffix);
                        byName[upper + suffix] = limb;
                        byName[lower + suffix] = CopyOf(limb, lower + suffix);
                    }
                }
            }

            // Model-space pivot of each placed bone; the root counts as origin.
            var pivots = new Dictionary<string, Vector3> { ["Model"] = Vector3.zero };
            foreach (var bone in Bones)
            {
                // "Model" refers to the root passed in; a bone whose parent cannot be found is
                // skipped along with its placement.
                var parent = bone.Parent == "Model" ? model : byName.TryGetValue(bone.Parent, out var found) ? found : null;
                if (parent == null)
                    continue;
                if (!byName.TryGetValue(bone.Name, out var joint))
                {
                    joint = new GameObject(bone.Name).transform;
                    joint.gameObject.layer = model.gameObject.layer;
                    byName[bone.Name] = joint;
                }

                joint.SetParent(parent, false);
                // With identity rotations and unit scale, the local offset is the pivot
                // difference: Elbow R gets (0.218, 1.105, 0) - (0.218, 1.395, 0) = (0, -0.29, 0).
                joint.localPosition = bone.Pivot - pivots[bone.Parent];
                joint.localRotation = Quaternion.identity;
                joint.localScale = Vector3.one;
                pivots[bone.Name] = bone.Pivot;
            }

            // The first converted model's Body material is the source for the shared material; if
            // there is none, renderers keep their own materials.
            var material = MaterialFrom(byName.TryGetValue("Body", out var body)
                && body.TryGetComponent<MeshRenderer>(out var bodyRenderer) ? bodyRenderer.sharedMaterial : null);
            foreach (var part in Parts)
            {
                if (!byName.TryGetValue(part.Name, out var target) || !target.TryGetComponent<MeshFilter>(out var filter))
                    continue;
                filter.sharedMesh = MeshOf(part.Name);
                if (material != null && target.TryGetComponent<MeshRenderer>(out var renderer))
                    renderer.sharedMaterial = material;
                if (byName.TryGetValue(part.Parent, out var parent))
                    target.SetParent(parent, false);
                target.localScale = Vector3.one;
                // The mesh was built relative to Position, so this puts its voxels back at their
                // model-space spots: Head under Neck gets (0, 1.6, 0) - (0, 1.45, 0) = (0, 0.15,
                // 0).
                target.localPosition = part.Position - (pivots.TryGetValue(part.Parent, out var pivot) ? pivot : Vector3.zero);
            }

            foreach (var held in heldItems)
            {
                var elbow = "Elbow " + held.Key;
                if (!byName.TryGetValue(elbow, out var elbowBone))
                    continue;
                // at = (0.218, 0.775, 0.03); minus the right elbow pivot this gives (0, -0.33,
                // 0.03). The left side mirrors both terms, so the result is the same.
                var at = ArmPivot + HeldItemFromPivot;
                held.Value.SetParent(elbowBone, false);
                held.Value.localPosition = (held.Key == "R" ? at : Mirror(at)) - pivots[elbow];
            }

            if (byName.TryGetValue("Spine", out var spine))
            {
                foreach (var light in Lights)
                {
                    if (byName.TryGetValue(light, out var lightTransform))
                        lightTransform.SetParent(spine, false);
                }
            }

            foreach (var replaced in Replaced)
            {
                if (!byName.TryGetValue(replaced, out var old))
                    continue;
                // Destroy only takes effect later in play mode, so the object is hidden at once;
                // outside play mode DestroyImmediate is used instead.
                old.gameObject.SetActive(false);
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(old.gameObject);
                else
                    UnityEngine.Object.DestroyImmediate(old.gameObject);
            }

            // The lights now sit under Spine when it exists, so its pivot is subtracted. The chest
            // light lands at (-0.07, 0.29, 0.126), just in front of the metal plate that Body
            // paints at the same x and y.
            var spineOffset = spine != null ? SpinePivot : Vector3.zero;
            Place(byName, "Chest Light", new Vector3(-0.07f, 1.29f, 0.126f) - spineOffset, new Vector3(0.028f, 0.028f, 0.008f));
            Place(byName, "Backpack Light", new Vector3(0f, 1.2f, -0.282f) - spineOffset, new Vector3(0.036f, 0.17f, 0.008f));
            return true;
        }

        /// <summary>
        /// Returns the nearest ancestor named "Model", or otherwise the direct parent, which is
        /// null for a root.
        /// </summary>
        public static Transform ModelOf(Transform part)
        {
            if (part == null)
                return null;
            for (var current = part.parent; current != null; current = current.parent)
            {
                if (current.name == "Model")
                    return current;
            }

            return part.parent;
        }

        /// <summary>
        /// Creates an empty sibling with a MeshFilter and a MeshRenderer; the mesh is assigned
        /// later by the Parts loop in Apply.
        /// </summary>
        private static Transform CopyOf(Transform source, string name)
        {
            var copy = new GameObject(name) { layer = source.gameObject.layer };
            copy.transform.SetParent(source.parent, false);
            copy.AddComponent<MeshFilter>();
            var renderer = copy.AddComponent<MeshRenderer>();
            if (source.TryGetComponent<MeshRenderer>(out var sourceRenderer))
            {
                renderer.sharedMaterial = sourceRenderer.sharedMaterial;
                renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                renderer.receiveShadows = sourceRenderer.receiveShadows;
            }

            return copy.transform;
        }

        /// <summary>
        /// Sets the local transform of the named object if it exists, and does nothing otherwise.
        /// </summary>
        private static void Place(Dictionary<string, Transform> byName, string name, Vector3 position, Vector3 scale)
        {
            if (!byName.TryGetValue(name, out var target))
                return;
            target.localPosition = position;
            target.localScale = scale;
        }

        /// <summary>
        /// Once a material is cached, source is ignored. The palette is created once, with one
        /// colour per Paint from ColorOf.
        /// </summary>
        private static Material MaterialFrom(Material source)
        {
            if (_material != null)
                return _material;
            if (source == null)
                return null;
            if (_palette == null)
                _palette = ToolModels.CreatePalette("Character Palette", PaintCount, paint => ColorOf((Paint)(byte)paint));
            _material = new Material(source)
            {
                name = "Character (Voxels)",
                mainTexture = _palette,
                color = Color.white,
                hideFlags = HideFlags.DontSave,
            };
            return _material;
        }

        /// <summary>
        /// Works relative to the head centre (0, 1.6, 0), the Head part's position. Outside the
        /// skull it adds the hair shell, side bumps, a face ridge and the neck; inside it paints
        /// hair, skin and the face features on the front.
        /// </summary>
        public static Paint Head(Vector3 p)
        {
            var q = p - new Vector3(0f, 1.6f, 0f);
            var one = Mathf.Abs(q.x);
            var skull = Skull(q, 0f);
            // The hair is a slightly shifted and enlarged skull, 0.014 thick near the middle and
            // 0.008 at the sides where |x| > 0.06.
            var hair = Skull(q - new Vector3(0f, 0.01f, -0.006f), one > 0.06f ? 0.008f : 0.014f);
            // The lowest height where hair may show depends on where the point is: 0.062 at the
            // very front, 0.04 just behind it, 0.03 or -0.05 on the sides (|x| > 0.07) and -0.06
            // at the back centre.
            var shelfLow = q.z > 0.06f ? 0.062f : q.z > 0.02f ? 0.04f : one > 0.07f ? q.z > -0.03f ? 0.03f : -0.05f : -0.06f;
            if (skull > 0f)
            {
                // Diagonal strands: one third of each 0.02 period of (2.3x + z) is dark.
                if (hair <= 0f && q.y > shelfLow)
                    return Frac((q.x * 2.3f + q.z) / 0.02f) < 0.33f ? Paint.HairDark : Paint.Hair;
                if (one < 0.092f && one > 0.07f && q.y < 0.02f && q.y > -0.03f && q.z > -0.02f && q.z < 0.012f)
                    return one > 0.086f && q.y < 0f && q.y > -0.02f && q.z < 0.004f ? Paint.SkinShade : Paint.Skin;
                if (q.z < 0.097f && one < (q.y < -0.012f ? 0.0125f : 0.0065f) && q.y < 0.02f && q.y > -0.03f)
                    return Paint.Skin;
                if (q.y < -0.08f && q.y > -0.16f && new Vector2(q.x, q.z + 0.012f).magnitude < 0.052f)
                    return Paint.Skin;
                return Paint.None;
            }

            // The +0.016 keeps a band of skin below the hairline inside the skull.
            if (hair <= 0f && q.y > shelfLow + 0.016f)
                return Paint.Hair;
            if (q.z < 0.07f)
                return q.y < -0.07f ? Paint.SkinShade : Paint.Skin;
            // Front-face band y -0.004 to 0.012: its top row is HairDark, the inner part (|x| <
            // 0.032) is Iris and the outer part EyeWhite.
            if (one > 0.016f && one < 0.047f && q.y > -0.004f && q.y < 0.012f)
                return q.y > 0.008f ? Paint.HairDark
                    : one < 0.032f ? Paint.Iris : Paint.EyeWhite;
            if (one > 0.013f && one < 0.05f && q.y >= 0.02f && q.y < 0.031f)
                return Paint.HairDark;
            if (one < 0.022f && q.y > -0.06f && q.y < -0.045f)
                return q.y <= -0.052f || one < 0.017f ? Paint.Lips : Paint.Skin;
            return Paint.Skin;
        }

        /// <summary>
        /// Signed distance to a rounded box for the skull, grown by grow on every side.
        /// </summary>
        private static float Skull(Vector3 q, float grow)
        {
            // taper is 0 down to y -0.035 and reaches 1 at -0.105, narrowing the lower head by
            // 0.02 in x and 0.01 in z.
            var taper = Mathf.Clamp01((-0.035f - q.y) / 0.07f);
            var half = new Vector3(0.082f - 0.02f * taper, 0.115f, 0.095f - 0.01f * taper)
                + Vector3.one * grow;
            var centre = new Vector3(0f, 0.005f, -0.014f);
            var round = 0.03f + grow + (q.z < -0.02f ? 0.025f : 0f);
            return Rounded(q, centre, half, round);
        }

        /// <summary>
        /// Paints the torso. The collar, chest plate and patch are tested before the inside check,
        /// so they can sit proud of the torso box; later tests add straps, zip, pocket outline and
        /// seams.
        /// </summary>
        public static Paint Body(Vector3 v)
        {
            var one = Mathf.Abs(v.x);
            // Above 1.2 the width widens from 0.15 to 0.175 by y 1.32; below 1.2 it narrows from
            // 0.155 at y 0.98 to 0.145.
            var width = v.y > 1.2f
                ? Mathf.Lerp(0.15f, 0.175f, Mathf.Clamp01((v.y - 1.2f) / 0.12f))
                : Mathf.Lerp(0.155f, 0.145f, Mathf.Clamp01((v.y - 0.98f) / 0.2f));
            var depth = v.y > 1.15f ? 0.11f : 0.098f;
            // The shoulder line slopes down: 1.44 for |x| <= 0.06, falling to 1.38 at |x| >= 0.17.
            var top = 1.44f - 0.06f * Mathf.Clamp01((one - 0.06f) / 0.11f);
            var inside = Rounded(v, new Vector3(0f, (top + 0.95f) * 0.5f, 0f), new Vector3(width, (top - 0.95f) * 0.5f, depth), 0.03f) <= 0f;
            var ring = new Vector2(v.x, v.z + 0.005f).magnitude;
            // A ring around the neck between radii 0.048 and 0.078, open at the front centre.
            if (v.y > 1.415f && v.y < 1.465f && ring > 0.048f && ring < 0.078f && !(v.z > 0.04f && one < 0.016f))
                return v.y > 1.45f ? Paint.AccentDark : Paint.Accent;
            if (Rounded(v, new Vector3(-0.07f, 1.29f, depth + 0.006f), new Vector3(0.022f, 0.022f, 0.008f), 0.004f) <= 0f)
                return Paint.Metal;
            if (Rounded(v, new Vector3(0.075f, 1.315f, depth + 0.006f), new Vector3(0.04f, 0.012f, 0.008f), 0.003f) <= 0f)
                return one > 0.071f && one < 0.079f ? Paint.Accent : Paint.JacketDark;
            if (!inside)
                return Paint.None;

            var front = v.z > depth - 0.01f;
            var back = v.z < -depth + 0.01f;
            // Vertical straps at |x| 0.085 to 0.115 cover the front above 1.12, the whole back and
            // the shoulder top.
            if (one > 0.085f && one < 0.115f && ((front && v.y > 1.12f) || back || v.y > top - 0.012f))
                return Paint.Gear;
            if (front && v.y > 1.19f && v.y < 1.21f && one < 0.115f)
                return one < 0.016f ? Paint.Metal : Paint.Gear;
            if (front && one < 0.008f && v.y > 1f)
                return Paint.Metal;
            if (front && one < 0.016f && v.y > 1f)
                return Paint.JacketDark;
            if (front && v.x > 0.04f && v.x < 0.11f && v.y > 1.24f && v.y < 1.31f
                    && (Mathf.Abs(v.x - 0.04f) < 0.006f || Mathf.Abs(v.x - 0.11f) < 0.006f || v.y < 1.246f))
                return Paint.JacketDark;
            // A thin dark seam that falls 0.15 in height per unit of |x| from 1.37.
            if (Mathf.Abs(v.y - (1.37f - one * 0.15f)) < 0.005f)
                return Paint.JacketDark;
            if (Mathf.Abs(v.z) < 0.006f && one > width - 0.02f)
                return Paint.JacketDark;
            if (v.y < 1.005f)
                return Paint.JacketDark;
            return Paint.Jacket;
        }

        /// <summary>
        /// Paints a pouch on the +x side only, then the belt band with a front accent patch, then
        /// the top of the trousers with a centre seam.
        /// </summary>
        public static Paint Belt(Vector3 v)
        {
            var one = Mathf.Abs(v.x);
            if (Rounded(v, new Vector3(0.155f, 0.935f, 0.03f), new Vector3(0.022f, 0.04f, 0.032f), 0.01f) <= 0f)
                return v.y > 0.96f ? Paint.Gear : Paint.GearLight;
            if (Rounded(v, new Vector3(0f, 0.985f, 0f), new Vector3(0.158f, 0.024f, 0.104f), 0.02f) <= 0f)
            {
                if (v.z > 0.09f && one < 0.022f)
                    return one > 0.014f || Mathf.Abs(v.y - 0.985f) > 0.016f
                        ? Paint.Accent : Paint.AccentDark;
                return Paint.Gear;
            }

            if (Rounded(v, new Vector3(0f, 0.905f, -0.004f), new Vector3(0.152f, 0.06f, 0.098f), 0.03f) <= 0f)
                return v.z > 0.06f && one < 0.006f ? Paint.PantsDark : Paint.Pants;
            return Paint.None;
        }

        /// <summary>
        /// Tests the light plate first, then the top roll, the main body, the lower pocket and the
        /// mirrored side pockets; the first hit wins.
        /// </summary>
        public static Paint Backpack(Vector3 v)
        {
            var one = Mathf.Abs(v.x);
            if (Rounded(v, new Vector3(0f, 1.2f, -0.272f), new Vector3(0.026f, 0.1f, 0.008f), 0.004f) <= 0f)
                return Paint.Metal;
            if (Rounded(v, new Vector3(0f, 1.36f, -0.185f), new Vector3(0.15f, 0.035f, 0.078f), 0.02f) <= 0f)
                return Mathf.Abs(v.y - 1.36f) < 0.006f ? Paint.Accent : Paint.GearLight;
            if (Rounded(v, new Vector3(0f, 1.18f, -0.185f), new Vector3(0.14f, 0.16f, 0.07f), 0.03f) <= 0f)
                return v.z < -0.24f && Mathf.Abs(one - 0.08f) < 0.01f ? Paint.Gear : Paint.GearLight;
            if (Rounded(v, new Vector3(0f, 1.1f, -0.258f), new Vector3(0.1f, 0.07f, 0.02f), 0.015f) <= 0f)
                return Paint.Gear;
            if (Rounded(new Vector3(one, v.y, v.z), new Vector3(0.148f, 1.12f, -0.185f), new Vector3(0.016f, 0.07f, 0.045f), 0.01f) <= 0f)
                return Paint.Gear;
            return Paint.None;
        }

        /// <summary>
        /// A tapering sleeve hanging 0.555 below the arm pivot, with an accent cuff, a rear band
        /// and an inner seam.
        /// </summary>
        public static Paint Arm(Vector3 v)
        {
            var q = v - ArmPivot;
            if (q.y > 0f || q.y < -0.555f)
                return Paint.None;
            // along runs from 0 at the pivot to 1 at 0.53 below it; at q.y = -0.265 the radius is
            // 0.05 and the forward shift is 0.006.
            var along = Mathf.Clamp01(-q.y / 0.53f);
            var radius = Mathf.Lerp(0.056f, 0.044f, along);
            var forward = Mathf.Lerp(0f, 0.012f, along);
            if (Rounded(q, new Vector3(0f, -0.28f, forward), new Vector3(radius, 0.28f, radius), 0.018f) > 0f)
                return Paint.None;
            if (q.y < -0.515f)
                return Paint.Accent;
            if (q.y > -0.33f && q.y < -0.25f && q.z < -0.03f)
                return Paint.GearLight;
            // Negative x here faces the body, since the right arm lies at positive x and the left
            // arm is sampled mirrored.
            if (Mathf.Abs(q.z - forward) < 0.006f && q.x < -0.03f)
                return Paint.JacketDark;
            return Paint.Jacket;
        }

        /// <summary>
        /// A rounded pad around the arm pivot, cut off 0.06 below it, with a darker lower rim.
        /// </summary>
        public static Paint Shoulder(Vector3 v)
        {
            var q = v - ArmPivot;
            if (Rounded(q, new Vector3(0f, -0.025f, 0f), new Vector3(0.06f, 0.036f, 0.06f), 0.026f) > 0f || q.y < -0.06f)
                return Paint.None;
            return q.y < -0.048f ? Paint.AccentDark : Paint.Accent;
        }

        /// <summary>
        /// Centred on the fist point; the thumb blob is tested first so it shows even outside the
        /// fist box.
        /// </summary>
        public static Paint Hand(Vector3 v)
        {
            var q = v - ArmPivot - FistFromPivot;
            if (Rounded(q, new Vector3(-0.03f, 0.005f, 0.035f), new Vector3(0.012f, 0.02f, 0.016f), 0.008f) <= 0f)
                return Paint.Skin;
            if (Rounded(q, Vector3.zero, new Vector3(0.036f, 0.06f, 0.044f), 0.014f) > 0f)
                return Paint.None;
            // Knuckle lines on the front, with a quarter of each 0.024 period shaded.
            if (q.z > 0.03f && Frac((q.y + 0.06f) / 0.024f) < 0.25f)
                return Paint.SkinShade;
            return Paint.Skin;
        }

        /// <summary>
        /// A tapering trouser leg from 0.02 above the hip pivot down to 0.79 below it, with a knee
        /// pad, an outer side pocket and an inner seam.
        /// </summary>
        public static Paint Leg(Vector3 v)
        {
            var q = v - LegPivot;
            if (q.y > 0.02f || q.y < -0.79f)
                return Paint.None;
            var along = Mathf.Clamp01(-q.y / 0.78f);
            var radius = Mathf.Lerp(0.076f, 0.054f, along);
            // The pad sits 0.445 below the leg pivot, the knee height, on the front surface.
            if (Rounded(q, new Vector3(0f, -0.445f, radius - 0.004f), new Vector3(radius - 0.01f, 0.05f, 0.014f), 0.01f) <= 0f)
                return Mathf.Abs(q.y + 0.445f) < 0.006f ? Paint.Gear : Paint.GearLight;
            if (Rounded(q, new Vector3(radius - 0.002f, -0.22f, 0.005f), new Vector3(0.012f, 0.06f, 0.04f), 0.008f) <= 0f)
                return q.y > -0.175f ? Paint.PantsDark : Paint.GearLight;
            if (Rounded(q, new Vector3(0f, -0.385f, 0f), new Vector3(radius, 0.405f, radius), 0.022f) > 0f)
                return Paint.None;
            if (Mathf.Abs(q.z) < 0.006f && q.x < -radius + 0.02f)
                return Paint.PantsDark;
            return Paint.Pants;
        }

        public static Paint Boot(Vector3 v)
        {
            var q = v - new Vector3(LegPivot.x, 0f, 0.035f);
            if (q.y < 0.022f)
            {
                // Notch in the underside of the sole, 0.01 deep, between z -0.05 and -0.02.
                var heelGap = q.y < 0.01f && q.z > -0.05f && q.z < -0.02f;
                return Rounded(q, new Vector3(0f, 0.011f, 0f), new Vector3(0.058f, 0.011f, 0.138f), 0.006f) <= 0f && !heelGap
                    ? Paint.Sole : Paint.None;
            }

            var shaft = Rounded(q, new Vector3(0f, 0.1f, -0.05f), new Vector3(0.054f, 0.08f, 0.06f), 0.02f) <= 0f;
            var foot = Rounded(q, new Vector3(0f, 0.05f, 0.02f), new Vector3(0.054f, 0.035f, 0.115f), 0.03f) <= 0f;
            if (!shaft && !foot)
                return Paint.None;
            if (q.y > 0.155f)
                return Paint.GearLight;
            if (q.z > 0.09f)
                return Paint.GearLight;
            // Lace marks on the front: 40% of each 0.016 height period above 0.07.
            if (q.z > 0f && Mathf.Abs(q.x) < 0.02f && q.y > 0.07f && Frac(q.y / 0.016f) < 0.4f)
                return Paint.Accent;
            return Paint.Gear;
        }

        /// <summary>
        /// Signed distance to a box with rounded edges: negative inside, zero on the surface. With
        /// half 0.1 on each axis and round 0.02, the centre gives -0.1 and the point 0.1 along x
        /// gives 0.
        /// </summary>
        private static float Rounded(Vector3 p, Vector3 centre, Vector3 half, float round)
        {
            var d = p - centre;
            d = new Vector3(Mathf.Abs(d.x) - half.x + round, Mathf.Abs(d.y) - half.y + round, Mathf.Abs(d.z) - half.z + round);
            return Vector3.Max(d, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(d.x, Mathf.Max(d.y, d.z)), 0f) - round;
        }

        /// <summary>
        /// Fractional part that stays in [0, 1) for negatives too: Frac(-0.25) = 0.75.
        /// </summary>
        private static float Frac(float v) => v - Mathf.Floor(v);
    }
}
