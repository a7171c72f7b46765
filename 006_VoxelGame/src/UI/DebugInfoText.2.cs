using System.Globalization;
using System.Text;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The debug screen (F3) as text. A plain static class, so it can be tried without a scene: a
    /// test fills a <see cref="Snapshot"/> and reads back exactly the lines a player sees.
    /// </summary>
    public static class DebugInfoText
    {
        /// <summary>
        /// Everything the debug screen shows, copied from the game each update.
        /// "Unknown" fields say so instead of showing a number that is not true (for example the
        /// ping before the server has ever answered).
        /// </summary>
        public struct Snapshot
        {
            public string Version;
            public float FramesPerSecond;
            public float AverageFrameMilliseconds;
            public float SlowestFrameMilliseconds;

            public System.Numerics.Vector3 Position;
            public System.Numerics.Vector3 Velocity;
            public bool IsGrounded;
            public bool IsFlying;
            public float YawDegrees;
            public float PitchDegrees;
            public string View;

            public bool HasTarget;
            public BlockPos TargetBlock;
            public BlockPos TargetNormal;
            /// <summary>What is in the block the cursor points at, as the HUD names it.</summary>
            public string TargetName;

            public int LoadedChunks;
            public int PendingChunks;
            /// <summary>Terrain columns asked of the server but not answered yet.</summary>
            public int ChunksAsked;
            /// <summary>Columns whose mesh is finished and waiting to be drawn.</summary>
            public int ChunksToDraw;
            public int Items;
            public int OtherPlayers;

            /// <summary>One line about where the world comes from.</summary>
            public string Connection;
            /// <summary><c>null</c> while the world's terrain settings are not known.</summary>
            public int? Seed;
            /// <summary>What you are allowed to do here; <c>null</c> while not connected.</summary>
            public GameMode? Mode;

            /// <summary>Negative when the host does not measure a round trip.</summary>
            public int PingMs;
            public int UnconfirmedInputs;

            /// <summary>Where the day stands, 0 at midnight up to 1; <c>null</c> when the host keeps none.</summary>
            public double? TimeOfDay;
            /// <summary>Light at the player's eyes; <c>null</c> while the block there has not arrived.</summary>
            public byte? Light;
            /// <summary>
            /// The top block's state where the eyes are, when that block is water, so the player's
            /// screen can say "under water" only when it really is; <c>null</c> otherwise.
            /// </summary>
            public byte? WaterAtEyes;
        }

        /// <summary>
        /// The compass word for a yaw in degrees. North is toward +Z, the way the look points at
        /// yaw 0; yawing clockwise (to the right of a player looking north) turns toward +X.
        /// </summary>
        public static string Facing(float yawDegrees)
        {
            // Four 90-degree sectors, each centred on an axis. For example, -30 normalizes to 330
            // and reads north, and 100 reads east.
            float yaw = NormalizeYaw(yawDegrees);
            if (yaw >= 315f || yaw < 45f)
            {
                return "north (+Z)";
            }

            if (yaw < 135f)
            {
                return "east (+X)";
            }

            if (yaw < 225f)
            {
                return "south (-Z)";
            }

            return "west (-X)";
        }

        /// <summary>Any angle brought into 0..360.</summary>
        public static float NormalizeYaw(float yawDegrees)
        {
            // C# % keeps the sign of the left side, so -30 % 360 is -30 and needs the 360 added
            // below.
            float yaw = yawDegrees % 360f;
            if (yaw < 0f)
            {
                // A tiny negative such as -0.000001 plus 360 rounds to exactly 360 in float, which
                // is why the return below checks for it.
                yaw += 360f;
            }

            // A result of exactly 360 counts as 0, so the ranges above never report 360.
            return yaw >= 360f ? 0f : yaw;
        }

        /// <summary>The face of a face normal, in the words a player expects.</summary>
        public static string FaceName(BlockPos normal)
        {
            // Y is tested before Z and Z before X, so a normal with several non-zero parts is
            // named by the first of these.
            if (normal.Y > 0)
            {
                return "up";
            }

            if (normal.Y < 0)
            {
                return "down";
            }

            if (normal.Z > 0)
            {
                return "north";
            }

            if (normal.Z < 0)
            {
                return "south";
            }

            if (normal.X > 0)
            {
                return "east";
            }

            if (normal.X < 0)
            {
                return "west";
            }

            // Only an all-zero normal gets here.
            return "inside";
        }

        /// <summary>
        /// Put the lines into a builder, replacing what it held. A builder the overlay keeps for
        /// itself, so the debug screen allocates once and then only per refresh.
        /// </summary>
        public static void Write(StringBuilder text, in Snapshot snapshot)
        {
            // Invariant culture keeps the decimal point a dot on every machine, so the text a test
            // expects does not depend on the player's locale.
            CultureInfo culture = CultureInfo.InvariantCulture;
            // The builder is reused between refreshes, so the old text must go first.
            text.Clear();

            text.Append(snapshot.Version).Append('\n');
            text.AppendFormat(culture, "FPS {0:0} ({1:0.0} ms, slowest {2:0.0} ms)\n", snapshot.FramesPerSecond, snapshot.AverageFrameMilliseconds, snapshot.SlowestFrameMilliseconds);
            text.Append('\n');

            System.Numerics.Vector3 position = snapshot.Position;
            // The block is computed once, so the Block, Chunk and in-chunk lines always describe
            // the same block.
            BlockPos block = VoxelMath.WorldToBlock(position);
            ChunkPos chunk = VoxelMath.BlockToChunk(block);
            BlockPos inChunk = VoxelMath.BlockToLocal(block);
            text.AppendFormat(culture, "XYZ {0:0.000} / {1:0.000} / {2:0.000}\n", position.X, position.Y, position.Z);
            text.AppendFormat(culture, "Block {0} {1} {2}\n", block.X, block.Y, block.Z);
            text.AppendFormat(culture, "Chunk {0} {1} (at {2} {3} in it)\n", chunk.X, chunk.Z, inChunk.X, inChunk.Z);
            // Yaw is shown normalized so it agrees with the facing word; pitch is shown as given.
            text.AppendFormat(culture, "Facing {0}, yaw {1:0.0}, pitch {2:0.0}\n", Facing(snapshot.YawDegrees), NormalizeYaw(snapshot.YawDegrees), snapshot.PitchDegrees);
            // Only X and Z count here, and Y is shown separately. For example, velocity (3, -2, 4)
            // shows speed 5.00 and vertical -2.00.
            float horizontal = new System.Numerics.Vector2(snapshot.Velocity.X, snapshot.Velocity.Z).Length();
            // Flying wins over grounded when both are set.
            text.AppendFormat(culture, "Speed {0:0.00} m/s, vertical {1:0.00} m/s, {2}\n", horizontal, snapshot.Velocity.Y, snapshot.IsFlying ? "flying" : snapshot.IsGrounded ? "on ground" : "in the air");
            text.Append("View ").Append(snapshot.View).Append('\n');
            // With no mode the line is left out, not shown as a placeholder.
            if (snapshot.Mode.HasValue)
            {
                text.Append("Mode ").Append(GameModes.Name(snapshot.Mode.Value)).Append('\n');
            }

            if (snapshot.HasTarget)
            {
                text.AppendFormat(culture, "Looking at {0} at {1} {2} {3} (face {4})\n", snapshot.TargetName, snapshot.TargetBlock.X, snapshot.TargetBlock.Y, snapshot.TargetBlock.Z, FaceName(snapshot.TargetNormal));
            }
            else
            {
                text.Append("Looking at nothing in reach\n");
            }

            text.Append('\n');
            text.AppendFormat(culture, "Chunks {0} loaded, {1} pending ({2} asked of the server, {3} to draw)\n", snapshot.LoadedChunks, snapshot.PendingChunks, snapshot.ChunksAsked, snapshot.ChunksToDraw);
            text.AppendFormat(culture, "Items {0}, other players {1}\n", snapshot.Items, snapshot.OtherPlayers);

            if (snapshot.TimeOfDay.HasValue)
            {
                double time = snapshot.TimeOfDay.Value;
                double daylight = DayCycle.Daylight(time);
                // Full daylight is day and none is night. In between, the first half of the day is
                // dawn and the second half is dusk; for example, time 0.25 with daylight 0.5 reads
                // dawn.
                text.Append("Time ").Append(DayCycle.ClockText(time)).Append(daylight >= 1d ? " (day)" : daylight <= 0d ? " (night)" : time < 0.5d ? " (dawn)" : " (dusk)").Append('\n');
            }

            if (snapshot.Light.HasValue)
            {
                text.AppendFormat(culture, "Light sky {0}, block {1}\n", ChunkLighting.Sky(snapshot.Light.Value), ChunkLighting.Block(snapshot.Light.Value));
            }

            if (snapshot.WaterAtEyes.HasValue)
            {
                byte state = snapshot.WaterAtEyes.Value;
                int units = BlockShapes.WaterUnits(state);
                // No newline yet, because the sea suffix may still follow on the same line.
                text.AppendFormat(culture, "Water at the eyes: {0} units ({1} l)", units, WaterVolume.LitersOf(units));
                if (BlockShapes.IsSea(state))
                {
                    text.Append(", sea");
                }

                text.Append('\n');
            }

            // Connection and seed share one line, and the seed is left off while unknown.
            text.Append(snapshot.Connection);
            if (snapshot.Seed.HasValue)
            {
                text.AppendFormat(culture, ", seed {0}", snapshot.Seed.Value);
            }

            text.Append('\n');
            // A negative ping drops the line; zero is still shown.
            if (snapshot.PingMs >= 0)
            {
                text.AppendFormat(culture, "Ping {0} ms\n", snapshot.PingMs);
            }

            AppendPrediction(text, snapshot.UnconfirmedInputs);
        }

        private static void AppendPrediction(StringBuilder text, int unconfirmedInputs)
        {
            // Each unconfirmed input counts as 0.02 s. For example, 3 inputs show about 60 ms.
            int aheadMilliseconds = (int)System.Math.Round(unconfirmedInputs * 0.02f * 1000f);
            // The last line, so no trailing newline. "input" is singular only for exactly 1.
            text.AppendFormat(CultureInfo.InvariantCulture, "Prediction {0} {1} ahead of the server (~{2} ms)", unconfirmedInputs, unconfirmedInputs == 1 ? "input" : "inputs", aheadMilliseconds);
        }
    }
}
