using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.Looks {
    /// <summary>
    /// Where every face of every part sits on the machine's atlas sheet, with a second set of rectangles for parts that have a cold colour.
    /// </summary>
    /// <remarks>
    /// Faces are packed in rows, tallest first, onto a sheet whose sides are powers of two from sixty-four up, each face with a border around it.
    /// </remarks>
    public sealed class PartModelSheet {
        /// <summary>
        /// Each face gets a one-pixel frame on every side. So the Padding of two is the frame on
        /// both sides of a face.
        /// </summary>
        private const int Border = 1, Padding = 2;
        /// <summary>Four numbers per face: its corner, then its own size.</summary>
        private readonly int[] _rects;
        /// <summary>Per face, zero, or one or two for the axis its rectangle was doubled along.</summary>
        private readonly byte[] _flow;

        private PartModelSheet(PartModel model) {
            Model = model;
            // Six faces per part. The rectangles hold two sets: the plain look first, then the
            // cold look from index faces on.
            var faces = model.Parts.Count * 6;
            _rects = new int[faces * 2 * 4];
            _flow = new byte[faces];
            var order = new List<int>();
            var area = 0L;
            for (var face = 0; face < faces * 2; face++) {
                // face % faces / 6 finds the same part for the plain face and for its cold twin.
                var part = model.Parts[face % faces / 6];
                var width = 0;
                var height = 0;
                // Cold rectangles are laid out only for parts with a cold colour.
                if (face < faces || part.HasCold) FaceSize(part, face % 6, out width, out height);
                // Only plain rectangles are doubled for a flowing group. Cold ones keep a single
                // size, and Paint treats them as plain.
                var axis = face < faces ? FlowAxisOf(model, part) : -1;
                if (axis >= 0 && width > 0 && height > 0) {
                    PartModelBuilder.FaceAxes(face % 6 / 2, out var a, out var b);
                    // The rectangle is doubled along the face axis that matches the flow axis, and
                    // Paint repeats the face across both halves. A face whose normal is the flow
                    // axis is not doubled.
                    if (axis == a) { _flow[face] = 1; width *= 2; } else if (axis == b) { _flow[face] = 2; height *= 2; }
                }
                _rects[face * 4 + 2] = width;
                _rects[face * 4 + 3] = height;
                // Faces of zero size, such as flat sides and the cold faces of parts without a
                // cold colour, get no room and keep the corner 0, 0.
                if (width > 0 && height > 0) { order.Add(face); area += (long)(width + Padding) * (height + Padding); }
            }
            // Tallest first keeps rows tight. The sort is not stable, so faces of equal height may
            // land in any order.
            order.Sort((a, b) => _rects[b * 4 + 3].CompareTo(_rects[a * 4 + 3]));
            var sheetWidth = 64;
            var widest = 0;
            foreach (var face in order) widest = Math.Max(widest, _rects[face * 4 + 2]);
            while (sheetWidth * (long)sheetWidth < area * 3 / 2 || sheetWidth < widest + Padding) sheetWidth *= 2;
            var x = 0;
            var y = 0;
            var row = 0;
            foreach (var face in order) {
                var width = _rects[face * 4 + 2];
                var height = _rects[face * 4 + 3];
                // A new row starts where the face and its padding would pass the sheet's right
                // side.
                if (x + width + Padding > sheetWidth) { x = 0; y += row; row = 0; }
                _rects[face * 4] = x + Border;
                _rects[face * 4 + 1] = y + Border;
                x += width + Padding;
                row = Math.Max(row, height + Padding);
            }
            Width = sheetWidth;
            var sheetHeight = 64;
            while (sheetHeight < y + row) sheetHeight *= 2;
            Height = sheetHeight;
        }

        /// <summary>Lays out the sheet for a model.</summary>
        public static PartModelSheet Of(PartModel model) => new PartModelSheet(model ?? throw new ArgumentNullException(nameof(model)));

        public PartModel Model { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>Zero for a plain face; one or two where the face's rectangle was doubled along its first or second axis for a flowing group.</summary>
        public int FlowOf(int part, int face) => _flow[part * 6 + face];

        /// <summary>The main axis of the flowing group a part belongs to, or -1 for a part in no flowing group.</summary>
        private static int FlowAxisOf(PartModel model, ModelPart part) {
            foreach (var group in model.Groups) if (group.Id == part.Group && group.Motion == PartMotion.Flow) {
                var axis = group.Axis;
                var x = Mathf.Abs(axis.x);
                var y = Mathf.Abs(axis.y);
                var z = Mathf.Abs(axis.z);
                // The axis's sign is dropped, and ties go to the lower axis.
                return x >= y && x >= z ? 0 : y >= z ? 1 : 2;
            }
            return -1;
        }

        public void RectOf(int part, int face, out int x, out int y, out int width, out int height) {
            var at = (part * 6 + face) * 4;
            x = _rects[at];
            y = _rects[at + 1];
            width = _rects[at + 2];
            height = _rects[at + 3];
        }

        /// <summary>The rectangle where the part's colour is its cold one, which for a part without a cold colour is the same rectangle.</summary>
        public void ColdRectOf(int part, int face, out int x, out int y, out int width, out int height) {
            if (!Model.Parts[part].HasCold) { RectOf(part, face, out x, out y, out width, out height); return; }
            RectOf(Model.Parts.Count + part, face, out x, out y, out width, out height);
        }

        /// <summary>
        /// Paints every part's faces, cold ones too, with a port's mark over a face of an unturned part the port passes through; a plan dims the pixels as a scaffold.
        /// </summary>
        public Color32[] Paint(bool plan, BuildShape shape) {
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            var pixels = new Color32[Width * Height];
            var origin = PartModelBuilder.OriginOf(shape);
            // Ports are read at turn zero, the same way round as the model's unturned
            // sixty-fourths.
            var ports = shape.Ports(0);
            // Rows from Parts.Count on paint the cold set into the cold rectangles.
            for (var row = 0; row < Model.Parts.Count * 2; row++) {
                var part = row % Model.Parts.Count;
                var cold = row >= Model.Parts.Count;
                var break_ = Model.Parts[part];
                if (cold && !break_.HasCold) continue;
                var material = cold ? break_.Cold : break_.Material;
                for (var face = 0; face < 6; face++) {
                    RectOf(row, face, out var left, out var bottom, out var width, out var height);
                    if (width == 0 || height == 0) continue;
                    var normal = face / 2;
                    PartModelBuilder.FaceAxes(normal, out var along, out var across);
                    var low = break_.Min[along];
                    var high = break_.Max[along];
                    var spanFrom = break_.Min[across];
                    var spanTo = break_.Max[across];
                    var grain = break_.Grain == normal;
                    var origin3 = default(Vector3);
                    // Only unturned parts are tested against ports. A turned part's faces never
                    // get a mark.
                    var marked = break_.Turned == 0f ? PortOn(ports, origin, break_, face, out origin3) : null;
                    var flow = cold ? 0 : FlowOf(part, face);
                    // On a doubled face the pattern repeats at the single size. For a width of 48
                    // doubled from 24, column 30 paints like column 6.
                    var cycle = flow == 1 ? width / 2 : width;
                    var bolt = flow == 2 ? height / 2 : height;
                    for (var pixelRow = 0; pixelRow < height; pixelRow++)
                        for (var pixelColumn = 0; pixelColumn < width; pixelColumn++) {
                            // Pixels are sampled at their centres in sixty-fourths. The sample is
                            // clamped just inside the far edge, because a size rounded up can pass
                            // the part: a span of 10.5 gives 11 pixels.
                            var across0 = Mathf.Min(low + pixelColumn % cycle + 0.5f, high - 0.01f);
                            var up = Mathf.Min(spanFrom + pixelRow % bolt + 0.5f, spanTo - 0.01f);
                            // Depth is the distance to the nearest edge. Along a flowing axis the
                            // edges are ignored, so the seam between the two copies paints no
                            // edge.
                            var intoA = flow == 1 ? float.MaxValue : Mathf.Min(across0 - low, high - across0);
                            var intoB = flow == 2 ? float.MaxValue : Mathf.Min(up - spanFrom, spanTo - up);
                            var depth = Mathf.Min(intoA, intoB);
                            var overpaint = grain || break_.Grain == along;
                            var strip = marked == null ? null : PartPainter.PortMark(marked.Value, across0 - origin3[along], up - origin3[across], depth);
                            // On top and bottom faces the height is the face's own plane. On the
                            // other faces it is the pixel's height.
                            var down = normal == 1 ? (face & 1) == 1 ? break_.Max.y : break_.Min.y : up;
                            var pixel = strip ?? PartPainter.Pixel(material, overpaint ? across0 : up, overpaint ? up : across0, grain, depth, across0, up, down);
                            pixels[(bottom + pixelRow) * Width + left + pixelColumn] = plan ? ScaffoldLooks.Plan(pixel, depth) : pixel;
                        }
                    // Bilinear sampling reaches one texel past a face: repeat its nearest edge pixels into the border around it.
                    for (var pixelRow = -1; pixelRow < height + 1; pixelRow++)
                        for (var pixelColumn = -1; pixelColumn < width + 1; pixelColumn++)
                            if (pixelColumn < 0 || pixelColumn >= width || pixelRow < 0 || pixelRow >= height)
                                pixels[(bottom + pixelRow) * Width + left + pixelColumn] =
                                    pixels[(bottom + Mathf.Clamp(pixelRow, 0, height - 1)) * Width + left + Mathf.Clamp(pixelColumn, 0, width - 1)];
                }
            }
            return pixels;
        }

        /// <summary>
        /// The colour of the port passing through a part's face, with the lower corner of the port's cell in sixty-fourths, or null: the port must face the same way,
        /// its cell's side must lie in the face's plane, and the face's middle must lie within the cell.
        /// </summary>
        private static Color32? PortOn(IReadOnlyList<BuildPort> ports, Vector3 origin, ModelPart part, int face, out Vector3 cellMin) {
            cellMin = default;
            var normal = face / 2;
            var high = (face & 1) == 1;
            var plane = high ? part.Max[normal] : part.Min[normal];
            foreach (var port in ports) {
                var face_ = new Vector3(port.Face.X, port.Face.Y, port.Face.Z);
                // The port must point the same way as the face, along the face's normal axis.
                if (Mathf.RoundToInt(face_[normal]) != (high ? 1 : -1)) continue;
                // The cell's lower corner in sixty-fourths from the origin. A cell spans 64.
                var cell = (new Vector3(port.Cell.X, port.Cell.Y, port.Cell.Z) - origin) * 64f;
                // A high face is compared against the cell's far side.
                var side = high ? cell[normal] + 64f : cell[normal];
                if (Mathf.Abs(plane - side) > 0.01f) continue;
                PartModelBuilder.FaceAxes(normal, out var a, out var b);
                var across = (part.Min[a] + part.Max[a]) * 0.5f;
                var up = (part.Min[b] + part.Max[b]) * 0.5f;
                // A middle lying exactly on the cell's edge still counts. The first matching port
                // wins.
                if (across < cell[a] || across > cell[a] + 64f || up < cell[b] || up > cell[b] + 64f) continue;
                cellMin = cell;
                return port.Kind switch {
                    PortKind.TakesOut => PartPainter.PortCyan,
                    PortKind.Door => PartPainter.PortBlue,
                    _ => PartPainter.PortOrange,
                };
            }
            return null;
        }

        /// <summary>The size in pixels of a part's face on the sheet, one pixel per sixty-fourth.</summary>
        private static void FaceSize(ModelPart part, int face, out int width, out int height) {
            PartModelBuilder.FaceAxes(face / 2, out var a, out var b);
            // Taking off 0.0001 keeps whole sizes from rounding up through float error. A span of
            // 10 gives 10, 10.5 gives 11, and 0 gives 0.
            width = Mathf.CeilToInt(part.Max[a] - part.Min[a] - 0.0001f);
            height = Mathf.CeilToInt(part.Max[b] - part.Min[b] - 0.0001f);
        }
    }
}
