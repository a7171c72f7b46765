using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.Looks {
    /// <summary>
    /// Builds meshes from a model's parts: one quad per face of each box, placed the way the machine stands, turned a quarter at a time about the vertical axis.
    /// </summary>
    /// <remarks>
    /// A turned part turns about its own group's pivot rather than the model's origin.
    /// </remarks>
    public static class PartModelBuilder {
        /// <summary>Every group at once.</summary>
        public const int AllParts = int.MinValue;
        /// <summary>Everything not in a named group.</summary>
        public const int StandingParts = -1;
        /// <summary>A height above any model's parts, for a fill of the whole of it.</summary>
        public const float WholeHeight = 1000f;
        /// <summary>How far the UVs keep inside a face's rectangle.</summary>
        private const float UvInset = 0.05f;

        /// <summary>The two axes a face's rectangle lies along, given the axis of its normal.</summary>
        public static void FaceAxes(int normal, out int a, out int b) {
            // Normal x lies along z and y, normal y along x and z, and normal z along x and y.
            a = normal == 0 ? 2 : 0;
            b = normal == 1 ? 2 : 1;
        }

        /// <summary>The shape's lowest corner, which a model's sixty-fourths are measured from.</summary>
        public static Vector3 OriginOf(BuildShape shape) {
            var corner = shape.LowestCorner(0);
            return new Vector3(corner.X, corner.Y, corner.Z);
        }

        /// <summary>Where a point given in sixty-fourths stands in blocks once the machine is turned a quarter at a time about the middle of its origin's cell.</summary>
        public static Vector3 Place(Vector3 sixtyFourths, Vector3 origin, int turn) {
            var at = origin + sixtyFourths / 64f;
            var x = at.x - 0.5f;
            var z = at.z - 0.5f;
            // Each quarter maps (x, z) to (z, -x) about the cell's middle. turn & 3 brings any
            // turn, negatives too, into 0 to 3, so -1 acts as 3. The point (1, y, 0.5) turned once
            // lands at (0.5, y, 0).
            for (var turned = 0; turned < (turn & 3); turned++) (x, z) = (z, -x);
            return new Vector3(x + 0.5f, at.y, z + 0.5f);
        }

        /// <summary>An unturned direction turned a quarter at a time - with the same handedness as <see cref="Place"/>.</summary>
        public static Vector3 Turn(Vector3 direction, int turn) {
            var x = direction.x;
            var z = direction.z;
            // Directions take the same swap, without the half-block shift about the cell's middle.
            for (var turned = 0; turned < (turn & 3); turned++) (x, z) = (z, -x);
            return new Vector3(x, direction.y, z);
        }

        /// <summary>
        /// Writes the quads of the parts in a group between two heights, in blocks about the origin, placed the way the machine stands and turned with it a quarter at a time.
        /// </summary>
        /// <remarks>
        /// With a list of fronts, each quad's vertices also get the first cell outside the shape that the quad faces onto.
        /// </remarks>
        public static void Fill(Mesh mesh, PartModelSheet sheet, BuildShape shape, int turn, int group, float fromY, float toY, Vector3 less, List<Vector3Int> fronts, List<Vector3> flow = null, List<Vector2> coldUvs = null) {
            var quads = new Quads(fronts, flow, coldUvs);
            var cells = fronts != null ? CellsOf(shape, turn) : null;
            var origin = OriginOf(shape);
            // Heights in blocks are compared with the parts' own sixty-fourths, so a height of 0.5
            // cuts at 32.
            Collect(quads, sheet, group, fromY * 64f, toY * 64f,
                p => Place(p, origin, turn), less, n => Turn(n, turn), cells, false);
            quads.ApplyTo(mesh);
        }

        /// <summary>Whether any of a group's parts has a cold colour.</summary>
        public static bool HasColdLook(PartModel model, int group) {
            foreach (var part in model.Parts) if (part.Group == group && part.HasCold) return true;
            return false;
        }

        /// <summary>The whole model scaled to fit a unit box, in its cold colours - for a held item.</summary>
        public static void FillItem(Mesh mesh, PartModelSheet sheet) {
            var low = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            // high starts at the lowest value so that the first corner sets both bounds.
            var high = -low;
            foreach (var part in sheet.Model.Parts)
                for (var corner = 0; corner < 8; corner++) {
                    // Bounds use every part's turned corners, so turned parts fit in the unit box
                    // too.
                    var point = sheet.Model.Place(part, new Vector3((corner & 1) == 0 ? part.Min.x : part.Max.x, (corner & 2) == 0 ? part.Min.y : part.Max.y, (corner & 4) == 0 ? part.Min.z : part.Max.z));
                    low = Vector3.Min(low, point);
                    high = Vector3.Max(high, point);
                }
            var span = high - low;
            // The longest side becomes one. A span of 64 by 32 by 16 gives a scale of 1/64.
            var scale = 1f / Mathf.Max(span.x, Mathf.Max(span.y, span.z));
            // Centred across, standing on its lowest point.
            var centre = new Vector3((low.x + high.x) * 0.5f, low.y, (low.z + high.z) * 0.5f);
            var quads = new Quads(null, null, null);
            Collect(quads, sheet, AllParts, float.MinValue, float.MaxValue,
                p => (p - centre) * scale, Vector3.zero, n => n, null, true);
            quads.ApplyTo(mesh);
        }

        /// <summary>Where a group's pivot stands, at one of four turns.</summary>
        public static Vector3 PivotOf(MovingGroup group, BuildShape shape, int turn) => Place(group.Pivot, OriginOf(shape), turn);

        private static HashSet<Vector3Int> CellsOf(BuildShape shape, int turn) {
            // The origin cell always counts as part of the shape.
            var set = new HashSet<Vector3Int> { Vector3Int.zero };
            foreach (var part in shape.Parts(turn)) set.Add(new Vector3Int(part.X, part.Y, part.Z));
            return set;
        }

        private static void Collect(Quads quads, PartModelSheet sheet, int group, float from64, float to64,
            System.Func<Vector3, Vector3> place, Vector3 less, System.Func<Vector3, Vector3> turn,
            HashSet<Vector3Int> cells, bool coldLook) {
            var parts = sheet.Model.Parts;
            for (var index = 0; index < parts.Count; index++) {
                var break_ = parts[index];
                if (group != AllParts && break_.Group != group) continue;
                var min = break_.Min;
                var max = break_.Max;
                var rotation = sheet.Model.Turned(break_, out var pivot);
                // A turned part is kept or dropped whole, by the height its middle is turned to.
                if (break_.Turned != 0f) {
                    var height = (pivot + rotation * ((min + max) * 0.5f - pivot)).y;
                    // The range is half-open. A middle exactly at to64 belongs to the next band,
                    // so bands that meet never both draw it.
                    if (height < from64) continue;
                    if (height >= to64) continue;
                } else {
                    // Unturned parts are clipped to the band. A part that only touches the band
                    // yields nothing.
                    min.y = Mathf.Max(min.y, from64);
                    max.y = Mathf.Min(max.y, to64);
                    if (max.y <= min.y) continue;
                }
                for (var face = 0; face < 6; face++) {
                    sheet.RectOf(index, face, out var left, out var bottom, out var width, out var height);
                    if (width == 0 || height == 0) continue;
                    // For a part without a cold colour, this is the plain rectangle.
                    sheet.ColdRectOf(index, face, out var coldLeft, out var coldBottom, out var _, out var _);
                    // The cold look draws each part in its cold colour where it has one.
                    if (coldLook) { left = coldLeft; bottom = coldBottom; }
                    FaceAxes(face / 2, out var a, out var b);
                    var normal = face / 2;
                    var high = (face & 1) == 1;
                    var plane = high ? max[normal] : min[normal];
                    var corners = new Vector3[4];
                    // The corners go round the rectangle: low-low, high-low, high-high, low-high.
                    // Corners 0 and 2 are opposite, and their midpoint is the face's middle.
                    var coords = new[] { min[a], max[a], max[a], min[a] };
                    var ups = new[] { min[b], min[b], max[b], max[b] };
                    var u = new Vector2[4];
                    var coldU = new Vector2[4];
                    for (var corner = 0; corner < 4; corner++) {
                        var point = Vector3.zero;
                        point[normal] = plane;
                        point[a] = coords[corner];
                        point[b] = ups[corner];
                        corners[corner] = place(break_.Turned == 0f ? point : pivot + rotation * (point - pivot));
                        // UVs are measured from the unclipped part, so a face clipped by the band
                        // samples its own slice of the rectangle. The inset keeps samples a little
                        // inside the face.
                        var along = Mathf.Clamp(coords[corner] - break_.Min[a], UvInset, break_.Max[a] - break_.Min[a] - UvInset);
                        var up = Mathf.Clamp(ups[corner] - break_.Min[b], UvInset, break_.Max[b] - break_.Min[b] - UvInset);
                        u[corner] = new Vector2((left + along) / sheet.Width, (bottom + up) / sheet.Height);
                        coldU[corner] = new Vector2((coldLeft + along) / sheet.Width, (coldBottom + up) / sheet.Height);
                    }
                    var probe = Vector3.zero;
                    // The face's normal is turned with the part, then with the machine.
                    probe[normal] = high ? 1f : -1f;
                    var normal3 = turn(break_.Turned == 0f ? probe : rotation * probe);
                    // The front is sought before less is taken off, in the same placed coordinates
                    // as the shape's cells.
                    var front = cells != null ? FrontOf(cells, (corners[0] + corners[2]) * 0.5f, normal3) : default;
                    for (var corner = 0; corner < 4; corner++) corners[corner] -= less;
                    var flowAxis = sheet.FlowOf(index, face);
                    // The x and y of flow hold half the rectangle as a share of the sheet. z holds
                    // it in pixels: a doubled height of 48 on a 256-high sheet gives (0, 24/256,
                    // 24).
                    var flow = flowAxis == 2 ? new Vector3(0f, height / 2f / sheet.Height, height / 2f)
                        : flowAxis == 1 ? new Vector3(width / 2f / sheet.Width, 0f, width / 2f)
                        : Vector3.zero;
                    quads.Add(corners, u, coldU, normal3, front, flow);
                }
            }
        }

        /// <summary>The first cell outside the shape that a quad faces onto, stepping at most sixteen cells along its normal.</summary>
        private static Vector3Int FrontOf(HashSet<Vector3Int> cells, Vector3 centre, Vector3 normal) {
            var sample = centre + normal * 0.01f;
            var found = new Vector3Int(Mathf.FloorToInt(sample.x), Mathf.FloorToInt(sample.y), Mathf.FloorToInt(sample.z));
            var step = new Vector3Int(Mathf.RoundToInt(normal.x), Mathf.RoundToInt(normal.y), Mathf.RoundToInt(normal.z));
            // The search stops after sixteen steps, so in a deeper shape the cell returned may
            // still lie inside it.
            for (var step16 = 0; step16 < 16 && cells.Contains(found); step16++) found += step;
            return found;
        }

        private sealed class Quads {
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<Color32> _colors = new List<Color32>();
            private readonly List<int> _triangles = new List<int>();
            private readonly List<Vector3Int> _fronts;
            private readonly List<Vector3> _flow;
            private readonly List<Vector2> _coldUvs;

            public Quads(List<Vector3Int> fronts, List<Vector3> flow, List<Vector2> coldUvs) {
                _fronts = fronts;
                // Lists that are handed in are cleared, so they hold entries for this mesh only.
                _fronts?.Clear();
                _flow = flow;
                _flow?.Clear();
                _coldUvs = coldUvs;
                _coldUvs?.Clear();
            }

            public void Add(Vector3[] corners, Vector2[] uvs, Vector2[] coldUvs, Vector3 normal, Vector3Int front, Vector3 run) {
                // One flow and one cold UV per vertex, so they line up with the vertex list.
                for (var corner = 0; corner < 4; corner++) { _flow?.Add(run); _coldUvs?.Add(coldUvs[corner]); }
                var first = _vertices.Count;
                for (var corner = 0; corner < 4; corner++) {
                    _vertices.Add(corners[corner]);
                    _uvs.Add(uvs[corner]);
                    _normals.Add(normal);
                    _colors.Add(new Color32(255, 0, 255, 255));
                    _fronts?.Add(front);
                }
                // Wind the triangles so that they face along the normal.
                if (Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), normal) > 0f) {
                    _triangles.Add(first); _triangles.Add(first + 1); _triangles.Add(first + 2);
                    _triangles.Add(first); _triangles.Add(first + 2); _triangles.Add(first + 3);
                } else {
                    _triangles.Add(first); _triangles.Add(first + 2); _triangles.Add(first + 1);
                    _triangles.Add(first); _triangles.Add(first + 3); _triangles.Add(first + 2);
                }
            }

            public void ApplyTo(Mesh mesh) {
                // Clearing first drops the old triangles, which could index past the new vertices.
                mesh.Clear();
                mesh.SetVertices(_vertices);
                mesh.SetNormals(_normals);
                mesh.SetUVs(0, _uvs);
                mesh.SetColors(_colors);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateBounds();
            }
        }
    }
}
