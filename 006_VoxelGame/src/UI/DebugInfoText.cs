/*
 * Turns a snapshot of values the overlay has already gathered into the multi-line text of the
 * debug overlay. Write clears the caller's builder and appends lines in a fixed order: version and
 * frame timing, position with its block and chunk, facing and speed, view, mode and target, then
 * chunk, item and player counts, the optional time, light, temperature and water lines, the
 * connection, ping and prediction. Null nullable fields and a negative ping leave their lines out.
 * All numbers are formatted with the invariant culture, so the decimal separator does not change
 * with the machine's locale. Facing, NormalizeYaw and FaceName are pure helpers that Write calls.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// Renders a world snapshot into the F3 text. The overlay collects a snapshot and
    /// hands it here so the wording is built in one place.
    /// </summary>
    public static class DebugInfoText {

        /// <summary>Everything the overlay reports, already gathered from the world.</summary>
        public struct Snapshot {
            public string Version;
            public float FramesPerSecond;
            public float AverageFrameMilliseconds;
            public float SlowestFrameMilliseconds;

            public Vector3 Position;
            public Vector3 Velocity;
            public bool IsGrounded;
            public bool IsFlying;
            public float YawDegrees;
            public float PitchDegrees;
            public string View;

            public bool HasTarget;
            public BlockPos TargetBlock;
            public BlockPos TargetNormal;
            public string TargetName;

            public int LoadedChunks;
            public int PendingChunks;
            public int ChunksAsked;
            public int ChunksToDraw;
            public int Items;
            public int OtherPlayers;

            public string Connection;
            /// <summary>
            /// A null Seed drops the ", seed" part of the connection line, and a null Mode drops
            /// the Mode line.
            /// </summary>
            public int? Seed;
            public GameMode? Mode;

            /// <summary>
            /// A negative value leaves the Ping line out entirely; zero is still shown.
            /// </summary>
            public int PingMs;
            public int UnconfirmedInputs;
            // The sun's position through the day, and the light and climate at the
            // player - left empty before the world has any.
            public double? TimeOfDay;
            /// <summary>
            /// One byte that ChunkLighting.Sky and ChunkLighting.Block split into the two numbers
            /// on the Light line.
            /// </summary>
            public byte? Light;
            public double? GroundTemperature;
            // Set only while the player's head is in the water.
            public byte? WaterAtEyes;
        }

        /// <summary>
        /// Writes the last line of the text with no trailing newline. Example: 3 inputs give 3 *
        /// 0.02 = 0.06 s, so "Prediction 3 inputs ahead of the server (~60 ms)"; 1 gives "1 input"
        /// and ~20 ms; 0 gives "0 inputs" and ~0 ms.
        /// </summary>
        private static void AppendPrediction(StringBuilder text, int unconfirmedInputs) {
            // Inputs that have been shown but that the server has not yet confirmed, and
            // how far that is in time at the movement's 50 Hz, so "Ping 30 ms" next to it
            // is easy to read: even with a perfect connection there is always a handful.
            float horizon = unconfirmedInputs * 0.02f;
            // Rounding absorbs the float error of 0.02f, so 3 inputs come out as 60 and not 59.
            int milliseconds = (int)Math.Round(horizon * 1000f);
            text.AppendFormat(CultureInfo.InvariantCulture,
                "Prediction {0} {1} ahead of the server (~{2} ms)",
                unconfirmedInputs, unconfirmedInputs == 1 ? "input" : "inputs", milliseconds);
        }

        /// <summary>
        /// Splits the circle into four 90° quadrants centred on the axes. Boundaries go to the next
        /// direction clockwise: 45 is east, 135 south, 225 west, 315 north. Example: -30 normalizes
        /// to 330, which is north.
        /// </summary>
        public static string Facing(float yawDegrees) {
            float yaw = NormalizeYaw(yawDegrees);
            if (yaw >= 315f || yaw < 45f) {
                return "north (+Z)";
            }
            if (yaw < 135f) {
                return "east (+X)";
            }
            if (yaw < 225f) {
                return "south (-Z)";
            }
            return "west (-X)";
        }

        /// <summary>
        /// C#'s % keeps the sign of the dividend, so -30 % 360 is -30 and needs 360 added to give
        /// 330; 720 gives 0.
        /// </summary>
        public static float NormalizeYaw(float yawDegrees) {
            float yaw = yawDegrees % 360f;
            if (yaw < 0f) {
                yaw += 360f;
            }
            // Adding 360 to a tiny negative float such as -0.00001 rounds to exactly 360f, so this
            // keeps the result in [0, 360).
            return yaw >= 360f ? 0f : yaw;
        }

        /// <summary>
        /// Y is checked before Z and Z before X, so a normal with several non-zero parts is named
        /// by the first of these. An all-zero normal gives "inside". Positive Z is north, as in
        /// Facing.
        /// </summary>
        public static string FaceName(BlockPos normal) {
            if (normal.Y > 0) {
                return "up";
            }
            if (normal.Y < 0) {
                return "down";
            }
            if (normal.Z > 0) {
                return "north";
            }
            if (normal.Z < 0) {
                return "south";
            }
            if (normal.X > 0) {
                return "east";
            }
            return normal.X < 0 ? "west" : "inside";
        }

        /// <summary>
        /// Clears the builder first, so the same builder can be reused on every refresh. The
        /// snapshot is passed by readonly reference, so the large struct is not copied on each
        /// call.
        /// </summary>
        public static void Write(StringBuilder text, in Snapshot snapshot) {
            CultureInfo c = CultureInfo.InvariantCulture;

            text.Clear();

            text.Append(snapshot.Version).Append('\n');
            text.AppendFormat(c, "FPS {0:0} ({1:0.0} ms, slowest {2:0.0} ms)\n",
                snapshot.FramesPerSecond, snapshot.AverageFrameMilliseconds, snapshot.SlowestFrameMilliseconds);

            text.Append('\n');

            Vector3 position = snapshot.Position;
            // The raw position is converted to a block, then to the chunk holding it and the
            // block's place inside that chunk; the Chunk line prints only X and Z of both.
            BlockPos block = VoxelMath.WorldToBlock(position);
            ChunkPos chunk = VoxelMath.BlockToChunk(block);
            BlockPos local = VoxelMath.BlockToLocal(block);

            text.AppendFormat(c, "XYZ {0:0.000} / {1:0.000} / {2:0.000}\n", position.X, position.Y, position.Z);
            text.AppendFormat(c, "Block {0} {1} {2}\n", block.X, block.Y, block.Z);
            text.AppendFormat(c, "Chunk {0} {1} (at {2} {3} in it)\n", chunk.X, chunk.Z, local.X, local.Z);
            text.AppendFormat(c, "Facing {0}, yaw {1:0.0}, pitch {2:0.0}\n",
                Facing(snapshot.YawDegrees), NormalizeYaw(snapshot.YawDegrees), snapshot.PitchDegrees);

            // Horizontal speed only - what the player sees moving along the ground - with
            // the vertical component and whether the last step was flying, on the ground
            // or in the air beside it.
            float horizontal = new Vector2(snapshot.Velocity.X, snapshot.Velocity.Z).Length();
            // Flying is tested before grounded, so a player flagged as both reads "flying".
            text.AppendFormat(c, "Speed {0:0.00} m/s, vertical {1:0.00} m/s, {2}\n",
                horizontal, snapshot.Velocity.Y,
                snapshot.IsFlying ? "flying" : snapshot.IsGrounded ? "on ground" : "in the air");

            text.Append("View ").Append(snapshot.View).Append('\n');

            if (snapshot.Mode is { } mode) {
                text.Append("Mode ").Append(GameModes.Name(mode)).Append('\n');
            }

            if (snapshot.HasTarget) {
                text.AppendFormat(c, "Looking at {0} at {1} {2} {3} (face {4})\n",
                    snapshot.TargetName, snapshot.TargetBlock.X, snapshot.TargetBlock.Y,
                    snapshot.TargetBlock.Z, FaceName(snapshot.TargetNormal));
            } else {
                text.Append("Looking at nothing in reach\n");
            }

            text.Append('\n');

            text.AppendFormat(c, "Chunks {0} loaded, {1} pending ({2} asked of the server, {3} to draw)\n",
                snapshot.LoadedChunks, snapshot.PendingChunks, snapshot.ChunksAsked, snapshot.ChunksToDraw);
            text.AppendFormat(c, "Items {0}, other players {1}\n", snapshot.Items, snapshot.OtherPlayers);

            // Daylight at or above 1 is day and at or below 0 is night. In between, a time below
            // 0.5 is dawn and any later time is dusk.
            if (snapshot.TimeOfDay is { } timeOfDay) {
                double daylight = DayCycle.Daylight(timeOfDay);
                string phase = daylight >= 1d ? "day" : daylight <= 0d ? "night"
                    : timeOfDay < 0.5d ? "dawn" : "dusk";
                text.Append("Time ").Append(DayCycle.ClockText(timeOfDay)).Append(" (").Append(phase).Append(")\n");
            }
            if (snapshot.Light is { } light) {
                text.AppendFormat(c, "Light sky {0}, block {1}\n",
                    ChunkLighting.Sky(light), ChunkLighting.Block(light));
            }
            if (snapshot.GroundTemperature is { } temperature) {
                text.AppendFormat(c, "Temperature {0:0.0} °C at the ground\n", temperature);
            }
            // The state byte is turned into water units and then litres; ", sea" goes before the
            // newline so it stays on the same line.
            if (snapshot.WaterAtEyes is { } eyes) {
                int units = BlockShapes.WaterUnits(eyes);
                text.AppendFormat(c, "Water at the eyes: {0} units ({1} l)",
                    units, WaterVolume.LitersOf(units));
                if (BlockShapes.IsSea(eyes)) {
                    text.Append(", sea");
                }
                text.Append('\n');
            }

            text.Append(snapshot.Connection);
            if (snapshot.Seed is { } seed) {
                text.AppendFormat(c, ", seed {0}", seed);
            }
            text.Append('\n');

            // The overlay sends -1 when it is not joined to a server, which hides this line.
            if (snapshot.PingMs >= 0) {
                text.AppendFormat(c, "Ping {0} ms\n", snapshot.PingMs);
            }
            AppendPrediction(text, snapshot.UnconfirmedInputs);
        }
    }
}
