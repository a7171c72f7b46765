using System;
using UnityEngine;

namespace VoxelGame.Looks {
    /// <summary>
    /// One axis-aligned box of a model, given in sixty-fourths of a block. A part may declare a cold colour, and it may belong to a moving group whose axis it can be turned about.
    /// </summary>
    public readonly struct ModelPart {
        public ModelPart(string name, Vector3 min, Vector3 max, PartMaterial material,
            int group = -1, PartMaterial? cold = null, float turned = 0f) {
            // Equal corners are allowed, so a flat or empty part passes. Only a corner below the
            // other on some axis is refused.
            if (max.x < min.x || max.y < min.y || max.z < min.z) throw new ArgumentException($"The part {name} has a corner past the other.");
            // A turn needs a group's axis to turn about, so a part in no group must lie unturned.
            if (turned != 0f && group < 0) throw new ArgumentException($"The part {name} is turned but belongs to no group whose axis it could be turned about.");
            Turned = turned;
            Name = name;
            Min = min;
            Max = max;
            Material = material;
            Group = group;
            HasCold = cold != null;
            // Without a cold colour, Cold falls back to the part's own material, so Cold can be
            // read for any part.
            Cold = cold ?? material;
            var span = max - min;
            // Ties go to the lower axis. A cube has grain 0, and a span of (4, 8, 8) has grain 1.
            Grain = span.x >= span.y && span.x >= span.z ? 0 : span.y >= span.z ? 1 : 2;
        }

        public string Name { get; }
        public Vector3 Min { get; }
        public Vector3 Max { get; }
        public PartMaterial Material { get; }
        /// <summary>The axis, zero to two, along which the part is longest.</summary>
        public int Grain { get; }
        public int Group { get; }
        public bool HasCold { get; }
        public PartMaterial Cold { get; }
        /// <summary>Degrees this part lies turned about its group's axis.</summary>
        public float Turned { get; }
    }
}
