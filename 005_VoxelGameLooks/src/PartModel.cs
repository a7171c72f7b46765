using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelGame.Looks {
    /// <summary>A machine's parts and the moving groups pivoting within it.</summary>
    public sealed class PartModel {
        public PartModel(string name, IReadOnlyList<ModelPart> parts, params IReadOnlyList<MovingGroup> groups) {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Parts = parts ?? throw new ArgumentNullException(nameof(parts));
            Groups = groups ?? Array.Empty<MovingGroup>();
            // A group may follow only a group listed before it, so a chain of following never
            // loops. A negative Follows needs no match.
            for (var index = 0; index < Groups.Count; index++) {
                var follows = Groups[index].Follows < 0;
                // Groups are matched by Id, not by index. With duplicate Ids, any earlier match
                // passes.
                for (var before = 0; before < index; before++) follows |= Groups[before].Id == Groups[index].Follows;
                if (!follows) throw new ArgumentException($"The group {Groups[index].Id} follows one that is not an earlier group of the model.", nameof(groups));
            }
            foreach (var part in parts) {
                // A negative group means a standing part, which needs no group.
                var found = part.Group < 0;
                foreach (var group in Groups) found |= group.Id == part.Group;
                if (!found) throw new ArgumentException($"The part {part.Name} names a group the model has not.", nameof(parts));
            }
        }

        public string Name { get; }
        public IReadOnlyList<ModelPart> Parts { get; }
        public IReadOnlyList<MovingGroup> Groups { get; }

        /// <summary>The rotation of a turned part about its group's axis, with the group's pivot - or no rotation for a part that is not turned.</summary>
        public Quaternion Turned(ModelPart part, out Vector3 pivot) {
            pivot = Vector3.zero;
            // An unturned part gets no rotation and a zero pivot.
            if (part.Turned == 0f) return Quaternion.identity;
            foreach (var group in Groups) if (group.Id == part.Group) {
                pivot = group.Pivot;
                return Quaternion.AngleAxis(part.Turned, group.Axis);
            }
            return Quaternion.identity;
        }

        /// <summary>Where a point of a part stands once the part's own turn is applied.</summary>
        public Vector3 Place(ModelPart part, Vector3 point) {
            var rotation = Turned(part, out var pivot);
            return part.Turned == 0f ? point : pivot + rotation * (point - pivot);
        }

        /// <summary>The span of a group's parts along one axis, or zero when there is none.</summary>
        public float LengthOf(int group, int axis) {
            // With no parts in the group, low and high keep these extremes and the result is zero.
            // A flat group also gives zero.
            var low = float.MaxValue;
            var high = float.MinValue;
            foreach (var part in Parts)
                if (part.Group == group) {
                    // Uses the parts' unturned corners. Parts spanning 8 to 24 and 20 to 40 give
                    // 32.
                    low = Mathf.Min(low, part.Min[axis]);
                    high = Mathf.Max(high, part.Max[axis]);
                }
            return high > low ? high - low : 0f;
        }
    }
}
