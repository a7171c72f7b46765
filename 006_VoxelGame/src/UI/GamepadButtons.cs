using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelGame.UI {

    /// <summary>What a button drawn in a hint looks like - a circle, a rounded shape or a ring.</summary>
    public enum PadShape {
        Face,
        Shoulder,
        Trigger,
        Stick,
        Dpad,
        View,
        Menu,
    }

    /// <summary>
    /// The button a hint draws for one binding: its shape and, where the shape cannot say which
    /// one it is (the four A/B/X/Y faces look alike), its letter.
    /// </summary>
    public readonly struct PadButton : IEquatable<PadButton> {

        public PadButton(PadShape shape, string label) {
            Shape = shape;
            // Label is never null, so Equals, GetHashCode and ToString can use it directly.
            Label = label ?? string.Empty;
        }

        public PadShape Shape { get; }

        public string Label { get; }

        public bool Equals(PadButton other) {
            return Shape == other.Shape && Label == other.Label;
        }

        public override bool Equals(object obj) {
            return obj is PadButton other && Equals(other);
        }

        public override int GetHashCode() {
            return (int)Shape * 397 ^ Label.GetHashCode();
        }

        public override string ToString() {
            return Label.Length > 0 ? $"{Shape} {Label}" : Shape.ToString();
        }
    }

    /// <summary>
    /// Draws the buttons a gamepad hint shows - an R with a shoulder over it for "R sprint", an
    /// L stick for crouching - instead of writing their names.
    /// </summary>
    public static class GamepadButtons {

        /// <summary>The height of every button, in texture pixels.</summary>
        public const int Height = 64;

        /// <summary>How thick a ring or a shoulder's line is, in texture pixels.</summary>
        private const float Stroke = 2.6f;

        /// <summary>The button a gamepad binding is drawn as, under Steam's button order or the platform's.</summary>
        public static PadButton Of(string binding, bool steamDeck) {
            // Null or any non-gamepad path throws.
            if (binding == null || !binding.StartsWith("<Gamepad>/", StringComparison.Ordinal)) {
                throw new ArgumentException("Not a gamepad's binding: '" + binding + "'.", nameof(binding));
            }
            string name = binding.Substring("<Gamepad>/".Length);
            // Only the first control name counts, so "<Gamepad>/leftStick/x" draws the L stick and
            // "<Gamepad>/dpad/up" draws the d-pad.
            int slash = name.IndexOf('/');
            if (slash >= 0) {
                name = name.Substring(0, slash);
            }
            switch (name) {
                case "buttonSouth":
                    return new PadButton(PadShape.Face, "A");
                case "buttonEast":
                    return new PadButton(PadShape.Face, "B");
                case "buttonWest":
                    return new PadButton(PadShape.Face, "X");
                case "buttonNorth":
                    return new PadButton(PadShape.Face, "Y");
                case "leftShoulder":
                    // steamDeck picks the L1/R1/L2/R2 names over LB/RB/LT/RT; the shape is the
                    // same either way.
                    return new PadButton(PadShape.Shoulder, steamDeck ? "L1" : "LB");
                case "rightShoulder":
                    return new PadButton(PadShape.Shoulder, steamDeck ? "R1" : "RB");
                case "leftTrigger":
                    return new PadButton(PadShape.Trigger, steamDeck ? "L2" : "LT");
                case "rightTrigger":
                    return new PadButton(PadShape.Trigger, steamDeck ? "R2" : "RT");
                case "leftStick":
                case "leftStickPress":
                    return new PadButton(PadShape.Stick, "L");
                case "rightStick":
                case "rightStickPress":
                    return new PadButton(PadShape.Stick, "R");
                case "dpad":
                    return new PadButton(PadShape.Dpad, string.Empty);
                case "select":
                    return new PadButton(PadShape.View, string.Empty);
                case "start":
                    return new PadButton(PadShape.Menu, string.Empty);
                // An unknown control throws rather than drawing nothing.
                default:
                    throw new ArgumentException(
                        "No button of a gamepad's hint for '" + binding + "'.", nameof(binding));
            }
        }

        /// <summary>How wide a button of a shape is, in texture pixels.</summary>
        public static int WidthOf(PadShape shape) {
            switch (shape) {
                // The bumpers and the triggers are drawn wider than the round buttons.
                case PadShape.Trigger:
                    return 92;
                case PadShape.Shoulder:
                    return 108;
                default:
                    // Every other shape is square, Height by Height.
                    return Height;
            }
        }

        /// <summary>
        /// Static, so one texture per shape is shared by every hint.
        /// </summary>
        private static readonly Dictionary<PadShape, Texture2D> Textures = new Dictionary<PadShape, Texture2D>();

        /// <summary>The white shape a button is drawn as, cached once per shape.</summary>
        public static Texture2D TextureOf(PadShape shape) {
            // A destroyed Unity texture compares equal to null, so it is painted again.
            if (Textures.TryGetValue(shape, out Texture2D texture) && texture != null) {
                return texture;
            }
            int width = WidthOf(shape);
            // Mipmapped and trilinear so the icon stays smooth when drawn small. Clamped so edge
            // pixels do not wrap, and DontSave so it is never stored with a scene.
            texture = new Texture2D(width, Height, TextureFormat.RGBA32, true) {
                name = $"Gamepad {shape}",
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            texture.SetPixels32(Paint(shape));
            // Builds the mipmaps, then drops the CPU copy, so the pixels cannot be read back from
            // the texture afterwards.
            texture.Apply(true, true);
            Textures[shape] = texture;
            return texture;
        }

        /// <summary>White, opaque where the shape is, with an antialiased edge.</summary>
        public static Color32[] Paint(PadShape shape) {
            int width = WidthOf(shape);
            // Rows start at the bottom, as SetPixels32 expects, so y in Distance grows upward.
            var pixels = new Color32[width * Height];
            for (int y = 0; y < Height; y++) {
                for (int x = 0; x < width; x++) {
                    // Sampled at the pixel's centre.
                    float distance = Distance(shape, x + 0.5f, y + 0.5f);
                    // A one-pixel antialiased edge: a distance of -0.5 or less is opaque, +0.5 or
                    // more is clear, and 0 on the edge gives alpha 128.
                    float coverage = Mathf.Clamp01(0.5f - distance);
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(coverage * 255f));
                }
            }
            return pixels;
        }

        /// <summary>
        /// How far the point is from the button's edge - negative inside it, zero on it, positive
        /// outside. The rings and the lines are the same distance band either side of a circle or
        /// a box, so they are made thin by comparing the absolute distance to the band.
        /// </summary>
        public static float Distance(PadShape shape, float x, float y) {
            // Min joins two shapes, Max keeps only their overlap, and negating a distance swaps
            // inside and outside.
            switch (shape) {
                case PadShape.Face:
                    // A ring of radius 28 around the centre of the 64-pixel square. The letter is
                    // not part of the texture.
                    return Ring(x, y, 32f, 32f, 28f);
                case PadShape.Shoulder:
                    // The outline of a wide box with rounded corners.
                    return Math.Abs(UiIconPainter.RoundBox(x, y, 54f, 32f, 50f, 21f, 12f)) - Stroke;
                case PadShape.Trigger:
                    // The outline of a wide, short box, pared away where a large circle above it
                    // crosses it.
                    return Math.Abs(Math.Max(
                        UiIconPainter.RoundBox(x, y, 46f, 30f, 42f, 26f, 9f),
                        UiIconPainter.Circle(x, y, 46f, -20f, 80f))) - Stroke;
                case PadShape.Stick:
                    // The ring plus a filled dot of radius 3.5, centred 19 px from the ring's
                    // centre.
                    return Math.Min(Ring(x, y, 32f, 32f, 28f), UiIconPainter.Circle(x, y, 32f, 13f, 3.5f));
                case PadShape.Dpad:
                    return Math.Abs(Math.Min(
                        UiIconPainter.RoundBox(x, y, 32f, 32f, 9f, 27f, 2f),
                        UiIconPainter.RoundBox(x, y, 32f, 32f, 27f, 9f, 2f))) - Stroke;
                case PadShape.View:
                    // Two overlapping window outlines in a ring.
                    return Math.Min(Ring(x, y, 32f, 32f, 28f),
                                    Math.Min(Math.Max(
                                                 Math.Abs(UiIconPainter.RoundBox(x, y, 36f, 36f, 9f, 9f, 1.5f)) -
                                                 0.8f * Stroke,
                                                 -UiIconPainter.RoundBox(x, y, 28f, 28f, 11.5f, 11.5f, 1.5f)),
                                             Math.Abs(UiIconPainter.RoundBox(x, y, 28f, 28f, 9f, 9f, 1.5f)) -
                                             0.8f * Stroke));
                case PadShape.Menu:
                    // The menu button, "hamburger": three lines in a disc.
                    return UiIconPainter.Min(new[] {
                        Ring(x, y, 32f, 32f, 28f),
                        UiIconPainter.Segment(x, y, 21f, 41f, 43f, 41f, 0.8f * Stroke),
                        UiIconPainter.Segment(x, y, 21f, 32f, 43f, 32f, 0.8f * Stroke),
                        UiIconPainter.Segment(x, y, 21f, 23f, 43f, 23f, 0.8f * Stroke),
                    });
                default:
                    throw new ArgumentOutOfRangeException(nameof(shape), shape, null);
            }
        }

        /// <summary>
        /// With radius 28 the band spans 25.4 to 30.6 px from the centre, which fits inside the 32
        /// px half-width of the square.
        /// </summary>
        private static float Ring(float x, float y, float cx, float cy, float radius) {
            return Math.Abs(UiIconPainter.Circle(x, y, cx, cy, radius)) - Stroke;
        }
    }
}
