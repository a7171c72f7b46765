/*
 * Encodes and decodes every message between client and server as a byte stream: a MessageType
 * byte, then for commands and events a second byte that picks the kind, then the fields in a fixed
 * order. Nothing on the wire names a field, so each Write method and its Read counterpart must
 * handle the same fields in the same order. Read is the one entry point for incoming bytes; it
 * dispatches on the first byte and calls EnsureFullyRead once the message is decoded. Readers
 * throw ProtocolException for values out of range, and writers throw ArgumentException or
 * ArgumentOutOfRangeException for data they cannot encode. Each count read here is bounded before
 * an array or list is sized from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Protocol
{
    /// <summary>
    /// Reads and writes the messages the client and server exchange.
    /// </summary>
    public static class GameProtocol
    {
        /// <summary>Which protocol the two must speak.</summary>
        public const int Version = 117;

        /// <summary>Rejections carry their reason as text from this version on.</summary>
        public const int FirstVersionWithRejectedText = 33;
        /// <summary>
        /// Second byte of a Command message. ReadCommand switches on it, so each value must stay
        /// unique among commands and mean the same on both sides. Command and event bytes may share
        /// values, because the MessageType byte in front of them already tells the two apart.
        /// </summary>
        private const byte MoveCommandType = 1;
        private const byte BreakCommandType = 2;
        private const byte PlaceCommandType = 3;
        private const byte SelectSlotCommandType = 4;
        private const byte MoveItemCommandType = 5;
        private const byte DropItemCommandType = 6;
        private const byte TakeItemCommandType = 7;
        private const byte StartMiningCommandType = 8;
        private const byte StopMiningCommandType = 9;
        private const byte ChatCommandType = 10;
        private const byte CraftCommandType = 11;
        private const byte CancelCraftCommandType = 12;
        private const byte OpenContainerCommandType = 13;
        private const byte CloseContainerCommandType = 14;
        private const byte InspectBlockCommandType = 15;
        private const byte ChooseRecipeCommandType = 16;
        private const byte ScoopWaterCommandType = 17;
        /// <summary>
        /// Second byte of an Event message, and of each event inside a batch, matched by ReadEvent.
        /// The values need not be consecutive. A byte with no case in ReadEvent is refused as an
        /// unknown event type.
        /// </summary>
        private const byte BlockChangedEventType = 1;
        private const byte ChunkDataEventType = 2;
        private const byte PlayerJoinedEventType = 3;
        private const byte PlayerLeftEventType = 4;
        private const byte PlayerStateEventType = 5;
        private const byte InventoryEventType = 6;
        private const byte ItemSpawnedEventType = 7;
        private const byte ItemUpdatedEventType = 8;
        private const byte ItemRemovedEventType = 9;
        private const byte ChatMessageEventType = 10;
        private const byte HealthEventType = 11;
        private const byte MiningEventType = 12;
        private const byte GameModeEventType = 13;
        private const byte CraftQueueEventType = 14;
        private const byte HeldItemEventType = 15;
        private const byte ContainerEventType = 17;
        private const byte PlantedTreeEventType = 18;
        private const byte BlockStatusEventType = 19;
        private const byte BlockChangesEventType = 20;
        private const byte MechanicalTurningEventType = 21;
        private const byte MachinesWorkingEventType = 22;
        /// <summary>
        /// Both surface bytes use the same layout. Which of the two is written carries the event's
        /// Complete flag, and ReadEvent recovers the flag by comparing the type byte.
        /// </summary>
        private const byte WaterSurfaceEventType = 26;
        private const byte WaterSurfacesCompleteEventType = 27;

        /// <summary>The longest a player's name may be.</summary>
        public const int MaxPlayerNameLength = 16;

        /// <summary>No inventory off the wire holds more slots than this.</summary>
        private const int MaxInventorySlots = 256;

        /// <summary>False for a name that cannot be one: empty, too long, with surrounding spaces
        /// or hidden characters, or with nothing visible in it.</summary>
        public static bool IsValidPlayerName(string name)
        {
            // A name fails when it is null or empty, longer than MaxPlayerNameLength UTF-16 units,
            // or different from its trimmed form. So " Ann" and "Ann " are refused while an inner
            // space, as in "Ann Lee", passes. An emoji made of a surrogate pair uses two of the
            // sixteen units.
            if (string.IsNullOrEmpty(name) || name.Length > MaxPlayerNameLength
                || name.Trim().Length != name.Length) return false;
            // One hidden character anywhere fails the name. The zero-width joiner does not count
            // as hidden, so emoji sequences joined by it get through this loop.
            foreach (var c in name) if (IsHiddenCharacter(c)) return false;
            // The last test catches names that pass every earlier check yet draw nothing, such as
            // a name made only of one zero-width joiner.
            return HasVisibleCharacter(name);
        }

        /// <summary>Control characters and format characters other than the zero-width joiner are hidden.</summary>
        public static bool IsHiddenCharacter(char c)
            => char.IsControl(c)
                || (c != ZeroWidthJoiner && CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format);

        /// <summary>A copy of a name (or text) at most maxLength long. Cuts at a whole character,
        /// so that a surrogate pair is never split in two.</summary>
        public static string CutWhole(string text, int maxLength)
        {
            // Null, and text already short enough, come back as the same string passed in. With a
            // negative maxLength and longer text, the call reaches Substring with a negative
            // length, which throws ArgumentOutOfRangeException.
            if (text == null || text.Length <= maxLength) return text;
            int cut = maxLength;
            // Example: "ab" followed by one surrogate pair is four units long. With maxLength 3,
            // text[2] is the high surrogate, so cut drops to 2 and "ab" is returned instead of a
            // string ending in half a pair. The cut > 0 guard keeps a maxLength of 0 from indexing
            // text[-1].
            if (cut > 0 && char.IsHighSurrogate(text[cut - 1])) cut--;
            return text.Substring(0, cut);
        }

        /// <summary>True if the text shows anything — a letter, a digit, anything at all besides space and hidden characters.</summary>
        public static bool HasVisibleCharacter(string text)
        {
            // A null text counts as showing nothing instead of throwing.
            if (text == null) return false;
            foreach (var c in text)
                if (!char.IsWhiteSpace(c) && c != ZeroWidthJoiner && !IsHiddenCharacter(c)) return true;
            return false;
        }

        /// <summary>The joiner used inside emoji sequences.</summary>
        private const char ZeroWidthJoiner = '\u200D';

        /// <summary>No tree from here grows taller than this.</summary>
        private const int MaxTreeHeight = 64;

        /// <summary>
        /// Hello carries this side's Version so the other side can compare it with its own. Read
        /// decodes it as a HelloMessage, reading the int before the string, the same order written
        /// here.
        /// </summary>
        public static void WriteHello(PacketWriter writer, string playerName)
        {
            writer.WriteByte((byte)MessageType.Hello);
            writer.WriteInt(Version);
            writer.WriteString(playerName);
        }

        /// <summary>
        /// The fields go out in the order ReadWelcome reads them: player id, tick, terrain, mode
        /// byte, rules, movement.
        /// </summary>
        public static void WriteWelcome(PacketWriter writer, int playerId, long tick, TerrainSettings terrain,
            GameMode mode, GameRules rules, PlayerMovementSettings movement)
        {
            writer.WriteByte((byte)MessageType.Welcome);
            writer.WriteInt(playerId);
            writer.WriteLong(tick);
            WriteTerrain(writer, terrain);
            writer.WriteByte((byte)mode);
            // Rules and movement are checked for null only as each is reached, so a null rules
            // argument throws after the id, tick, terrain and mode have already gone into the
            // writer.
            WriteRules(writer, rules ?? throw new ArgumentNullException(nameof(rules)));
            WriteMovement(writer, movement ?? throw new ArgumentNullException(nameof(movement)));
        }

        /// <summary>The rules travel with the welcome, so the client works from the server's values.</summary>
        public static void WriteRules(PacketWriter writer, GameRules rules)
        {
            // Each value is written in the exact order ReadRules reads it back. Adding, removing
            // or moving a field here without the same change there shifts every later field and
            // misreads the rest of the welcome, including the movement settings after it.
            writer.WriteFloat(rules.Reach);
            writer.WriteFloat(rules.ReachTolerance);
            writer.WriteInt(rules.BlockActionIntervalTicks);
            writer.WriteInt(rules.ChatBurst);
            writer.WriteInt(rules.ChatIntervalTicks);
            writer.WriteInt(rules.HotbarSlots);
            writer.WriteInt(rules.BackpackSlots);
            writer.WriteInt(rules.MaxStackSize);
            writer.WriteInt(rules.ThrownItemPickupDelayTicks);
            writer.WriteInt(rules.MinedItemPickupDelayTicks);
            writer.WriteFloat(rules.MinedItemPopSpeed);
            writer.WriteInt(rules.ItemDespawnTicks);
            writer.WriteFloat(rules.ItemPickupRange);
            writer.WriteFloat(rules.ItemMergeRange);
            writer.WriteInt(rules.ItemMergeIntervalTicks);
            writer.WriteFloat(rules.ItemThrowSpeed);
            writer.WriteInt(rules.MaxDroppedItems);
            writer.WriteFloat(rules.RespawnBelowWorld);
            writer.WriteInt(rules.MaxHealth);
            writer.WriteFloat(rules.SafeFallBlocks);
            writer.WriteFloat(rules.FallDamagePerBlock);
            writer.WriteInt(rules.HealDelayTicks);
            writer.WriteInt(rules.HealIntervalTicks);
            writer.WriteInt(rules.TorchBurnTicks);
            writer.WriteInt(rules.TarTorchBurnTicks);
            writer.WriteFloat(rules.SaplingChance);
            writer.WriteInt(rules.SaplingGrowMinTicks);
            writer.WriteInt(rules.SaplingGrowMaxTicks);
            writer.WriteInt(rules.WaterStepTicks);
            writer.WriteBool(rules.SeasAreInfinite);
            writer.WriteInt(rules.WellRefillSeconds);
            writer.WriteBool(rules.WaterSoaksIn);
            writer.WriteInt(rules.WaterSurfaceSixtyFourths);
        }

        /// <summary>
        /// C# evaluates object initializer members in source order, so this list must follow
        /// WriteRules field by field. Ints go through ReadCount, with a minimum of 1 for values
        /// such as HotbarSlots, MaxStackSize, MaxHealth and several tick intervals, and 0 for the
        /// rest. Floats go through ReadFinite, which refuses NaN and infinities but lets negatives
        /// through.
        /// </summary>
        public static GameRules ReadRules(PacketReader reader) => new()
        {
            Reach = ReadFinite(reader),
            ReachTolerance = ReadFinite(reader),
            BlockActionIntervalTicks = ReadCount(reader),
            ChatBurst = ReadCount(reader),
            ChatIntervalTicks = ReadCount(reader),
            HotbarSlots = ReadCount(reader, 1),
            BackpackSlots = ReadCount(reader),
            MaxStackSize = ReadCount(reader, 1),
            ThrownItemPickupDelayTicks = ReadCount(reader),
            MinedItemPickupDelayTicks = ReadCount(reader),
            MinedItemPopSpeed = ReadFinite(reader),
            ItemDespawnTicks = ReadCount(reader),
            ItemPickupRange = ReadFinite(reader),
            ItemMergeRange = ReadFinite(reader),
            ItemMergeIntervalTicks = ReadCount(reader),
            ItemThrowSpeed = ReadFinite(reader),
            MaxDroppedItems = ReadCount(reader),
            RespawnBelowWorld = ReadFinite(reader),
            MaxHealth = ReadCount(reader, 1),
            SafeFallBlocks = ReadFinite(reader),
            FallDamagePerBlock = ReadFinite(reader),
            HealDelayTicks = ReadCount(reader),
            HealIntervalTicks = ReadCount(reader, 1),
            TorchBurnTicks = ReadCount(reader, 1),
            TarTorchBurnTicks = ReadCount(reader, 1),
            SaplingChance = ReadFinite(reader),
            SaplingGrowMinTicks = ReadCount(reader, 1),
            SaplingGrowMaxTicks = ReadCount(reader, 1),
            WaterStepTicks = ReadCount(reader, 1),
            SeasAreInfinite = reader.ReadBool(),
            WellRefillSeconds = ReadCount(reader, 1),
            WaterSoaksIn = reader.ReadBool(),
            WaterSurfaceSixtyFourths = ReadCount(reader, 1)
        };

        /// <summary>
        /// Eighteen floats in a fixed order that ReadMovement mirrors. Nothing checks them here; on
        /// reading, only values that are not finite are refused.
        /// </summary>
        public static void WriteMovement(PacketWriter writer, PlayerMovementSettings movement)
        {
            writer.WriteFloat(movement.WalkSpeed);
            writer.WriteFloat(movement.SprintSpeed);
            writer.WriteFloat(movement.Acceleration);
            writer.WriteFloat(movement.JumpHeight);
            writer.WriteFloat(movement.Gravity);
            writer.WriteFloat(movement.MaxFallSpeed);
            writer.WriteFloat(movement.Width);
            writer.WriteFloat(movement.Height);
            writer.WriteFloat(movement.EyeHeight);
            writer.WriteFloat(movement.FlySpeed);
            writer.WriteFloat(movement.FlySprintSpeed);
            writer.WriteFloat(movement.FlyVerticalSpeed);
            writer.WriteFloat(movement.FlyAcceleration);
            writer.WriteFloat(movement.StepHeight);
            writer.WriteFloat(movement.SwimSpeedFactor);
            writer.WriteFloat(movement.SwimUpSpeed);
            writer.WriteFloat(movement.SinkSpeed);
            writer.WriteFloat(movement.SwimAcceleration);
        }

        /// <summary>
        /// The initializer order follows WriteMovement. Every value passes through ReadFinite, so
        /// one NaN or infinity fails the whole welcome, while zero and negative values are
        /// accepted.
        /// </summary>
        public static PlayerMovementSettings ReadMovement(PacketReader reader) => new()
        {
            WalkSpeed = ReadFinite(reader),
            SprintSpeed = ReadFinite(reader),
            Acceleration = ReadFinite(reader),
            JumpHeight = ReadFinite(reader),
            Gravity = ReadFinite(reader),
            MaxFallSpeed = ReadFinite(reader),
            Width = ReadFinite(reader),
            Height = ReadFinite(reader),
            EyeHeight = ReadFinite(reader),
            FlySpeed = ReadFinite(reader),
            FlySprintSpeed = ReadFinite(reader),
            FlyVerticalSpeed = ReadFinite(reader),
            FlyAcceleration = ReadFinite(reader),
            StepHeight = ReadFinite(reader),
            SwimSpeedFactor = ReadFinite(reader),
            SwimUpSpeed = ReadFinite(reader),
            SinkSpeed = ReadFinite(reader),
            SwimAcceleration = ReadFinite(reader)
        };

        /// <summary>A count of at least <paramref name="minimum"/>.</summary>
        private static int ReadCount(PacketReader reader, int minimum = 0)
        {
            // Used for rules, power readings, block statuses and more. Any int below minimum
            // aborts the message; with the default minimum of 0, only negative values fail.
            var value = reader.ReadInt();
            if (value < minimum)
                throw new ProtocolException($"Invalid rule value {value} (at least {minimum}).");
            return value;
        }

        private static void WriteBlockStatus(PacketWriter writer, BlockStatus status)
        {
            // The kind byte comes first so that ReadBlockStatus knows which fields follow. A kind
            // with no case here, such as None, writes only that byte, which the reader turns into
            // BlockStatus.Nothing.
            writer.WriteByte((byte)status.Kind);
            switch (status.Kind)
            {
                case BlockStatusKind.Torch:
                    writer.WriteInt(status.TorchTicksLeft);
                    break;
                case BlockStatusKind.Sapling:
                    writer.WriteInt(status.SaplingGrown);
                    writer.WriteInt(status.SaplingNeeded);
                    // Wait enums travel as one byte each, and the reader bounds each by its
                    // highest accepted value.
                    writer.WriteByte((byte)status.SaplingWait);
                    break;
                case BlockStatusKind.Machine:
                    // Machine statuses carry the speed field and site statuses do not.
                    // ReadBlockStatus passes the same withSpeed choice for each kind, which keeps
                    // the two sides in step.
                    WriteMachineState(writer, status.Machine, withSpeed: true);
                    writer.WriteByte((byte)status.MachineWait);
                    WritePowerReading(writer, status.Power);
                    break;
                case BlockStatusKind.Well:
                    writer.WriteByte((byte)status.WellUnits);
                    break;
                case BlockStatusKind.PowerPart:
                    WritePowerReading(writer, status.Power);
                    break;
                case BlockStatusKind.WaterWheel:
                    writer.WriteInt(status.WheelFalling);
                    writer.WriteInt(status.WheelFlowing);
                    writer.WriteInt(status.WheelWatts);
                    WritePowerReading(writer, status.Power);
                    break;
                case BlockStatusKind.Pipe:
                    writer.WriteInt(status.PipeLiters);
                    writer.WriteInt(status.PipePumps);
                    writer.WriteInt(status.PipeTargets);
                    writer.WriteByte((byte)status.PumpWait);
                    WritePowerReading(writer, status.Power);
                    break;
                case BlockStatusKind.Site:
                    WriteMachineState(writer, status.Machine);
                    writer.WriteByte((byte)status.MachineWait);
                    // The material count goes out as a byte, and ReadBlockStatus refuses more than
                    // eight. Each delivered count is capped at 65535 before the ushort cast, so
                    // 70000 arrives as 65535 instead of wrapping to 4464.
                    writer.WriteByte((byte)status.SiteDelivered.Count);
                    foreach (var count in status.SiteDelivered) writer.WriteUShort((ushort)Math.Min(ushort.MaxValue, count));
                    break;
            }
        }

        private static void WritePowerReading(PacketWriter writer, PowerReading power)
        {
            // Outside a network only the flag is written, and ReadPowerReading then returns
            // default without reading the three value fields.
            writer.WriteBool(power.InNetwork);
            if (!power.InNetwork) return;
            writer.WriteInt(power.SupplyWatts);
            writer.WriteInt(power.DemandWatts);
            // Speed is cast to ushort, and ReadPowerReading refuses any value over 1000.
            writer.WriteUShort((ushort)power.Speed);
        }

        private static PowerReading ReadPowerReading(PacketReader reader)
        {
            // A false flag means no further bytes belong to this reading.
            if (!reader.ReadBool()) return default;
            // Supply and demand must not be negative. The speed bound is checked only after all
            // three values have been read.
            var supply = ReadCount(reader);
            var demand = ReadCount(reader);
            var speed = reader.ReadUShort();
            if (speed > 1000)
                throw new ProtocolException($"Invalid network speed {speed}.");
            return new PowerReading(supply, demand, speed);
        }

        private static BlockStatus ReadBlockStatus(PacketReader reader)
        {
            // The byte is cast to the enum before any check, so an undefined value falls to the
            // default case and fails there.
            var kind = (BlockStatusKind)reader.ReadByte();
            switch (kind)
            {
                case BlockStatusKind.None:
                    return BlockStatus.Nothing;
                case BlockStatusKind.Torch:
                    return BlockStatus.OfTorch(ReadCount(reader));
                case BlockStatusKind.Sapling:
                    var grown = ReadCount(reader);
                    var needed = ReadCount(reader);
                    var wait = (SaplingWait)reader.ReadByte();
                    // Wait values are compared as bytes: sapling waits 0 to 2 pass, so a byte of 3
                    // is refused.
                    if ((byte)wait > 2)
                        throw new ProtocolException($"Invalid sapling wait {wait}.");
                    return BlockStatus.OfSapling(grown, needed, wait);
                case BlockStatusKind.Machine:
                    var machine = ReadMachineState(reader, withSpeed: true);
                    var machineWait = (MachineWait)reader.ReadByte();
                    // Machine waits 0 to 6 pass. The power reading is read last, after the wait
                    // byte, matching the writer.
                    if ((byte)machineWait > 6)
                        throw new ProtocolException($"Invalid machine wait {machineWait}.");
                    return BlockStatus.OfMachine(machine, machineWait, ReadPowerReading(reader));
                case BlockStatusKind.Site:
                    var site = ReadMachineState(reader);
                    var siteWait = (MachineWait)reader.ReadByte();
                    // A site accepts only four of the machine waits, unlike the Machine case,
                    // which takes any value up to 6.
                    if (siteWait != MachineWait.Idle && siteWait != MachineWait.NoRecipe
                        && siteWait != MachineWait.Missing && siteWait != MachineWait.NoRoom)
                        throw new ProtocolException($"Invalid construction site wait {siteWait}.");
                    var materials = reader.ReadByte();
                    // At most eight materials, so the array sized from this byte stays small. Each
                    // delivered count is read as a ushort, matching the capped value the writer
                    // sends.
                    if (materials > 8) throw new ProtocolException($"A construction site of {materials} materials.");
                    var delivered = new int[materials];
                    for (var i = 0; i < materials; i++) delivered[i] = reader.ReadUShort();
                    return BlockStatus.OfSite(site, siteWait, delivered);
                case BlockStatusKind.PowerPart:
                    return BlockStatus.OfPowerPart(ReadPowerReading(reader));
                case BlockStatusKind.WaterWheel:
                    var falling = ReadCount(reader);
                    var flowing = ReadCount(reader);
                    var watts = ReadCount(reader);
                    return BlockStatus.OfWaterWheel(falling, flowing, watts, ReadPowerReading(reader));
                case BlockStatusKind.Pipe:
                    var liters = ReadCount(reader);
                    var pumps = ReadCount(reader);
                    var targets = ReadCount(reader);
                    var pumpWait = (PumpWait)reader.ReadByte();
                    // Pump waits 0 to 3 pass. As in the writer, the power reading follows the wait
                    // byte.
                    if ((byte)pumpWait > 3)
                        throw new ProtocolException($"Invalid pump wait {pumpWait}.");
                    return BlockStatus.OfPipe(liters, pumps, targets, pumpWait, ReadPowerReading(reader));
                case BlockStatusKind.Well:
                    var units = reader.ReadByte();
                    // A well holds at most eight units; the writer sends WellUnits as a single
                    // byte.
                    if (units > 8)
                        throw new ProtocolException($"A well of {units} units.");
                    return BlockStatus.OfWell(units);
                default:
                    throw new ProtocolException($"Invalid block status {kind}.");
            }
        }

        public static void WriteTreeShape(PacketWriter writer, TreeShape tree)
        {
            // Six fields in the order ReadTreeShape reads them: x, z, surface, top, corner mask,
            // kind.
            writer.WriteInt(tree.X);
            writer.WriteInt(tree.Z);
            writer.WriteInt(tree.Surface);
            writer.WriteInt(tree.Top);
            writer.WriteByte(tree.CornerMask);
            writer.WriteByte((byte)tree.Kind);
        }

        public static TreeShape ReadTreeShape(PacketReader reader)
        {
            var x = reader.ReadInt();
            var z = reader.ReadInt();
            var surface = reader.ReadInt();
            var top = reader.ReadInt();
            var corners = reader.ReadByte();
            var kind = (TreeKind)reader.ReadByte();
            // Only the default kind and Spruce are accepted. The corner mask is taken as it
            // stands.
            if (kind != default(TreeKind) && kind != TreeKind.Spruce)
                throw new ProtocolException($"Unknown kind of tree {(byte)kind}.");
            // The top must lie strictly above the surface and at most MaxTreeHeight above it. With
            // surface 60, top 124 passes, while top 125 or top 60 fails.
            if (top <= surface || top - surface > MaxTreeHeight)
                throw new ProtocolException($"Invalid tree from {surface} to {top}.");
            return new TreeShape(x, z, surface, top, corners, kind);
        }

        public static void WriteTerrain(PacketWriter writer, TerrainSettings terrain)
        {
            // The heights go first because ReadTerrain validates them before reading anything
            // else.
            writer.WriteInt(terrain.MinY);
            writer.WriteInt(terrain.MaxY);
            writer.WriteInt(terrain.Seed);
            writer.WriteFloat(terrain.TreeDensity);
            writer.WriteFloat(terrain.OreDensity);
            writer.WriteInt(terrain.SeaLevel);
            writer.WriteInt(terrain.FlatSurface);
        }

        public static TerrainSettings ReadTerrain(PacketReader reader)
        {
            var minimum = reader.ReadInt();
            var maximum = reader.ReadInt();
            // The height pair is checked with HeightRange.IsValid as soon as it is read, so a bad
            // pair stops the read before the seed and densities.
            if (!HeightRange.IsValid(minimum, maximum))
                throw new ProtocolException($"Invalid world heights {minimum} to {maximum}.");
            return new()
            {
                MinY = minimum, MaxY = maximum,
                Seed = reader.ReadInt(), TreeDensity = ReadFinite(reader), OreDensity = ReadFinite(reader),
                SeaLevel = reader.ReadInt(), FlatSurface = reader.ReadInt()
            };
        }

        /// <summary>A rejected message may say why —
        /// from Version 33 on, as text the client shows whatever language it runs.</summary>
        public static void WriteRejected(PacketWriter writer, string reason, LocalText text = null)
        {
            // The reason string is always written, and the structured text follows only when one
            // is given. Read decides whether to expect the text by whether any bytes remain, not
            // by comparing versions.
            writer.WriteByte((byte)MessageType.Rejected);
            writer.WriteString(reason);
            if (text != null) WriteText(writer, text);
        }

        /// <summary>A piece of text on the wire: either literal, or a key and its arguments,
        /// which the client looks up in whichever language it runs.</summary>
        public static void WriteText(PacketWriter writer, LocalText text)
        {
            // Tag byte 0 is a literal followed by its string. Tag 1 is a key, then a byte count of
            // arguments, then each argument written the same way, recursively.
            if (text.IsLiteral) { writer.WriteByte(0); writer.WriteString(text.LiteralText); return; }
            writer.WriteByte(1);
            writer.WriteString(text.Key);
            // The argument count goes out as a byte. ReadText refuses more than eight arguments
            // and nesting deeper than three levels, so a wider or deeper text written here does
            // not read back.
            writer.WriteByte((byte)text.Arguments.Count);
            foreach (var argument in text.Arguments) WriteText(writer, argument);
        }

        /// <summary>
        /// The public entry point starts the depth at 1.
        /// </summary>
        public static LocalText ReadText(PacketReader reader) => ReadText(reader, 1);

        private static LocalText ReadText(PacketReader reader, int depth)
        {
            // Any tag other than 0 or 1 ends the read.
            var kind = reader.ReadByte();
            if (kind == 0) return LocalText.Literal(reader.ReadString());
            if (kind != 1) throw new ProtocolException($"Unknown kind of text {kind}.");
            var key = reader.ReadString();
            // The key is checked with Language.IsValidKey before any of its arguments are read.
            if (!Language.IsValidKey(key)) throw new ProtocolException("A text's key is invalid.");
            var count = reader.ReadByte();
            if (count > 8)
                throw new ProtocolException($"A text has {count} arguments, more than {8}.");
            // Depth counts levels. A top text at depth 1 may have arguments at depth 2, and those
            // may have arguments at depth 3, but a keyed text at depth 3 with any argument is
            // refused. Literals and keys without arguments pass at any depth, so three levels of
            // keyed text is the deepest that reads.
            if (count > 0 && depth >= 3) throw new ProtocolException("Texts nest too deep.");
            var arguments = new LocalText[count];
            for (var i = 0; i < count; i++) arguments[i] = ReadText(reader, depth + 1);
            return LocalText.Of(key, arguments);
        }

        /// <summary>Asks the server for a chunk that has not been sent yet.</summary>
        public static void WriteChunkRequest(PacketWriter writer, ChunkPos chunk)
        {
            // Only the type byte and the chunk position are sent; Read returns them as a
            // ChunkRequestMessage.
            writer.WriteByte((byte)MessageType.ChunkRequest);
            writer.WriteChunkPos(chunk);
        }

        public static void WriteCommand(PacketWriter writer, IPlayerCommand command)
        {
            // The MessageType byte comes first, then the command's own type byte, then its fields.
            // Every case returns, so only the default arm goes past the switch.
            writer.WriteByte((byte)MessageType.Command);
            switch (command)
            {
                case MoveCommand move:
                    writer.WriteByte(MoveCommandType);
                    writer.WriteInt(move.Sequence);
                    writer.WriteFloat(move.Input.MoveX);
                    writer.WriteFloat(move.Input.MoveZ);
                    writer.WriteFloat(move.Input.YawDegrees);
                    // Four booleans packed into one byte: Jump 1, Sprint 2, Descend 4, ToggleFly
                    // 8. Jump with Descend gives 5. ReadCommand refuses any byte above 15.
                    writer.WriteByte((byte)((move.Input.Jump ? 1 : 0)
                        | (move.Input.Sprint ? 2 : 0) | (move.Input.Descend ? 4 : 0)
                        | (move.Input.ToggleFly ? 8 : 0)));
                    return;
                case BreakBlockCommand breakBlock:
                    writer.WriteByte(BreakCommandType);
                    writer.WriteBlockPos(breakBlock.Block);
                    return;
                case PlaceBlockCommand place:
                    writer.WriteByte(PlaceCommandType);
                    // Target, then face, both as block positions, then yaw. The reader builds
                    // PlaceBlockCommand from the same three reads in this order.
                    writer.WriteBlockPos(place.Target);
                    writer.WriteBlockPos(place.Face);
                    writer.WriteFloat(place.YawDegrees);
                    return;
                case InspectBlockCommand inspect:
                    writer.WriteByte(InspectBlockCommandType);
                    writer.WriteBlockPos(inspect.Block);
                    return;
                case SelectSlotCommand select:
                    writer.WriteByte(SelectSlotCommandType);
                    writer.WriteInt(select.Slot);
                    return;
                case MoveItemCommand move:
                    writer.WriteByte(MoveItemCommandType);
                    writer.WriteInt(move.FromSlot);
                    writer.WriteInt(move.ToSlot);
                    writer.WriteInt(move.Count);
                    // Each side goes out as a single byte, and ReadSide accepts only 0 and 1.
                    writer.WriteByte((byte)move.FromSide);
                    writer.WriteByte((byte)move.ToSide);
                    return;
                case OpenContainerCommand open:
                    writer.WriteByte(OpenContainerCommandType);
                    writer.WriteBlockPos(open.Block);
                    return;
                // Close and stop commands have no fields: the type byte alone is the body.
                case CloseContainerCommand:
                    writer.WriteByte(CloseContainerCommandType);
                    return;
                case ScoopWaterCommand scoop:
                    writer.WriteByte(ScoopWaterCommandType);
                    writer.WriteBlockPos(scoop.Cell);
                    return;
                case ChooseRecipeCommand choose:
                    writer.WriteByte(ChooseRecipeCommandType);
                    // Recipe and item ids travel as ushort, so their numeric values must fit in 16
                    // bits.
                    writer.WriteUShort((ushort)choose.Recipe);
                    return;
                case DropItemCommand drop:
                    writer.WriteByte(DropItemCommandType);
                    writer.WriteInt(drop.Slot);
                    writer.WriteInt(drop.Count);
                    writer.WriteFloat(drop.YawDegrees);
                    return;
                case StartMiningCommand start:
                    writer.WriteByte(StartMiningCommandType);
                    writer.WriteBlockPos(start.Block);
                    return;
                case StopMiningCommand:
                    writer.WriteByte(StopMiningCommandType);
                    return;
                case TakeItemCommand take:
                    writer.WriteByte(TakeItemCommandType);
                    writer.WriteUShort((ushort)take.Item);
                    writer.WriteInt(take.Slot);
                    writer.WriteInt(take.Count);
                    return;
                case ChatCommand chat:
                    writer.WriteByte(ChatCommandType);
                    writer.WriteString(chat.Text);
                    return;
                case CraftCommand craft:
                    writer.WriteByte(CraftCommandType);
                    writer.WriteUShort((ushort)craft.Recipe);
                    writer.WriteInt(craft.Count);
                    return;
                case CancelCraftCommand cancel:
                    writer.WriteByte(CancelCraftCommandType);
                    writer.WriteInt(cancel.Order);
                    writer.WriteInt(cancel.Count);
                    return;
                default:
                    // Every command type has a case above; a new one must get one here too.
                    throw new ArgumentException(
                        $"Unknown command type {command?.GetType().Name ?? "null"}.", nameof(command));
            }
        }

        public static void WriteEvent(PacketWriter writer, IGameEvent gameEvent)
        {
            // A single event: the Event type byte, then the same body that batches use.
            writer.WriteByte((byte)MessageType.Event);
            WriteEventBody(writer, gameEvent);
        }

        /// <summary>Opens a batch holding exactly <paramref name="count"/> events. The writer given must
        /// then be given those <paramref name="count"/> events, one after another, and nothing else —
        /// the reader holds a batch to it.</summary>
        public static void WriteEventBatchHeader(PacketWriter writer, int count)
        {
            // A count below one is refused here, and ReadEventBatch refuses it as well, so an
            // empty batch never goes out.
            if (count < 1) throw new ArgumentOutOfRangeException(nameof(count), count, "A batch holds at least one event.");
            writer.WriteByte((byte)MessageType.EventBatch);
            // The header gives no byte length for its events. After it, the caller writes count
            // bodies with WriteEventBody, without the Event type byte that WriteEvent adds.
            writer.WriteInt(count);
        }

        /// <summary>One event, the same bytes in a message of its own and inside an event batch.</summary>
        public static void WriteEventBody(PacketWriter writer, IGameEvent gameEvent)
        {
            // Each case writes the event type byte and then its fields in the order ReadEvent
            // reads them. Changing one side alone misreads every later byte of the message, and
            // inside a batch every later event.
            switch (gameEvent)
            {
                case BlockChangedEvent changed:
                    writer.WriteByte(BlockChangedEventType);
                    writer.WriteBlockPos(changed.Position);
                    // The block id goes out as one byte and the acting player as an int. The
                    // reader takes position, block, player id and state in that order.
                    writer.WriteByte((byte)changed.Block);
                    writer.WriteInt(changed.PlayerId);
                    writer.WriteByte(changed.State);
                    return;
                case BlockChangesEvent changes:
                    writer.WriteByte(BlockChangesEventType);
                    writer.WriteChunkPos(changes.Chunk);
                    // SectionY is cast through short so that negative sections survive. For
                    // example, -1 becomes 0xFFFF on the wire, and the reader's cast to short turns
                    // it back into -1.
                    writer.WriteUShort((ushort)(short)changes.SectionY);
                    // The cell count is a ushort. The reader refuses more than 8192 cells, and any
                    // cell index of 4096 or more.
                    writer.WriteUShort((ushort)changes.Cells.Count);
                    foreach (var change in changes.Cells)
                    {
                        writer.WriteUShort(change.Index);
                        writer.WriteByte((byte)change.Block);
                        writer.WriteByte(change.State);
                    }
                    return;
                case ChunkDataEvent chunk:
                    writer.WriteByte(ChunkDataEventType);
                    // The chunk bytes are left entirely to ChunkCodec, whose Read must consume
                    // exactly what its Write produced.
                    ChunkCodec.Write(writer, chunk.Chunk);
                    return;
                case PlayerJoinedEvent joined:
                    writer.WriteByte(PlayerJoinedEventType);
                    writer.WriteInt(joined.PlayerId);
                    WritePlayerState(writer, joined.State);
                    // The name follows the state and comes before the held item, the order
                    // ReadEvent uses for PlayerJoinedEvent.
                    writer.WriteString(joined.Name);
                    writer.WriteUShort((ushort)joined.HeldItem);
                    return;
                case PlayerLeftEvent left:
                    writer.WriteByte(PlayerLeftEventType);
                    writer.WriteInt(left.PlayerId);
                    return;
                case BlockStatusEvent status:
                    writer.WriteByte(BlockStatusEventType);
                    writer.WriteInt(status.PlayerId);
                    writer.WriteBlockPos(status.Position);
                    WriteBlockStatus(writer, status.Status);
                    return;
                case PlantedTreeEvent planted:
                    writer.WriteByte(PlantedTreeEventType);
                    writer.WriteBool(planted.Planted);
                    WriteTreeShape(writer, planted.Tree);
                    return;
                case WaterSurfaceEvent surfaces:
                    // The type byte itself carries Complete, so no separate flag is written.
                    writer.WriteByte(surfaces.Complete ? WaterSurfacesCompleteEventType : WaterSurfaceEventType);
                    // Each tile coordinate takes three bytes. WriteInt24 throws for values outside
                    // the signed 24-bit range.
                    WriteInt24(writer, surfaces.Tile.X);
                    WriteInt24(writer, surfaces.Tile.Z);
                    // The entry count is cast to byte. The reader refuses a count whose entries,
                    // at two bytes or more each, could not fit in the bytes that remain.
                    writer.WriteByte((byte)surfaces.News.Count);
                    foreach (var surface in surfaces.News)
                    {
                        writer.WriteByte(surface.Column);
                        // Kind takes the top two bits and the delta the low six, in two's
                        // complement. A kind of value 1 with delta -3 gives 64 | 61 = 125, and the
                        // reader splits 125 back into kind 1 and 61 - 64 = -3.
                        writer.WriteByte((byte)((byte)surface.Kind << 6 | (surface.Delta & 63)));
                        // Whole entries add a ushort level, and every kind except Moved adds a
                        // flow byte. So a Moved entry is two bytes, a Whole entry five, and any
                        // other kind three.
                        if (surface.Kind == SurfaceNewsKind.Whole) writer.WriteUShort(surface.Level);
                        if (surface.Kind != SurfaceNewsKind.Moved) writer.WriteByte(surface.Flow);
                    }
                    return;
                case MachinesWorkingEvent working:
                    writer.WriteByte(MachinesWorkingEventType);
                    // A ushort count, then one block position for each machine. The reader budgets
                    // twelve bytes per position against the bytes that remain.
                    writer.WriteUShort((ushort)working.Working.Count);
                    foreach (var machine in working.Working) writer.WriteBlockPos(machine);
                    return;
                case MechanicalTurningEvent turning:
                    writer.WriteByte(MechanicalTurningEventType);
                    writer.WriteBool(turning.Complete);
                    // After the Complete flag come a ushort count and then each network's anchor
                    // position and turning value. The reader budgets fourteen bytes per network
                    // and refuses a turning above 1000.
                    writer.WriteUShort((ushort)turning.Networks.Count);
                    foreach (var network in turning.Networks)
                    {
                        writer.WriteBlockPos(network.Anchor);
                        writer.WriteUShort((ushort)network.Turning);
                    }
                    return;
                case HeldItemEvent held:
                    writer.WriteByte(HeldItemEventType);
                    writer.WriteInt(held.PlayerId);
                    writer.WriteUShort((ushort)held.Item);
                    return;
                case ContainerEvent container:
                    writer.WriteByte(ContainerEventType);
                    writer.WriteInt(container.PlayerId);
                    // With no position, only the flag follows the player id. The break then leaves
                    // the switch, which ends the method just as the returns do.
                    writer.WriteBool(container.Position.HasValue);
                    if (!container.Position.HasValue) break;
                    writer.WriteBlockPos(container.Position.Value);
                    writer.WriteByte((byte)container.Block);
                    WriteStacks(writer, container.Slots);
                    // The container's machine state includes the speed field, matching
                    // ReadMachineState with withSpeed: true in ReadEvent.
                    WriteMachineState(writer, container.Machine, withSpeed: true);
                    return;
                case PlayerStateEvent state:
                    writer.WriteByte(PlayerStateEventType);
                    writer.WriteInt(state.PlayerId);
                    writer.WriteLong(state.Tick);
                    WritePlayerState(writer, state.State);
                    // LastInputSequence follows the state. ReadEvent reads player id, tick, state
                    // and this int in that order.
                    writer.WriteInt(state.LastInputSequence);
                    return;
                case InventoryEvent inventory:
                    writer.WriteByte(InventoryEventType);
                    writer.WriteInt(inventory.PlayerId);
                    // The stack list carries its own int count, which is capped at
                    // MaxInventorySlots on reading.
                    WriteStacks(writer, inventory.Slots);
                    writer.WriteInt(inventory.SelectedSlot);
                    return;
                case HealthEvent health:
                    writer.WriteByte(HealthEventType);
                    writer.WriteInt(health.PlayerId);
                    writer.WriteInt(health.Health);
                    writer.WriteInt(health.MaxHealth);
                    return;
                case GameModeEvent mode:
                    writer.WriteByte(GameModeEventType);
                    writer.WriteInt(mode.PlayerId);
                    writer.WriteByte((byte)mode.Mode);
                    return;
                case CraftQueueEvent queue:
                    writer.WriteByte(CraftQueueEventType);
                    writer.WriteInt(queue.PlayerId);
                    WriteCraftOrders(writer, queue.Orders);
                    writer.WriteInt(queue.ProgressTicks);
                    return;
                case MiningEvent mining:
                    writer.WriteByte(MiningEventType);
                    writer.WriteInt(mining.PlayerId);
                    // A flag byte of 0 or 1. Only with 1 do the position and the two tick counts
                    // follow, and the reader refuses mined ticks above needed ticks.
                    writer.WriteByte((byte)(mining.Block.HasValue ? 1 : 0));
                    if (mining.Block.HasValue)
                    {
                        writer.WriteBlockPos(mining.Block.Value);
                        writer.WriteInt(mining.MinedTicks);
                        writer.WriteInt(mining.NeededTicks);
                    }
                    return;
                case ItemSpawnedEvent spawned:
                    writer.WriteByte(ItemSpawnedEventType);
                    // Spawned and updated items share WriteItem's layout; an update adds the
                    // collector's id after it.
                    WriteItem(writer, spawned.ItemId, spawned.Stack, spawned.Position);
                    return;
                case ItemUpdatedEvent updated:
                    writer.WriteByte(ItemUpdatedEventType);
                    WriteItem(writer, updated.ItemId, updated.Stack, updated.Position);
                    writer.WriteInt(updated.CollectorPlayerId);
                    return;
                case ItemRemovedEvent removed:
                    writer.WriteByte(ItemRemovedEventType);
                    writer.WriteInt(removed.ItemId);
                    writer.WriteInt(removed.CollectorPlayerId);
                    writer.WriteInt(removed.MergedIntoItemId);
                    return;
                case ChatMessageEvent chat:
                    writer.WriteByte(ChatMessageEventType);
                    writer.WriteInt(chat.SenderId);
                    writer.WriteString(chat.SenderName);
                    // A server notice goes out as structured text and a player's message as a
                    // plain string. The reader chooses between them by a sender id of 0, so these
                    // read back correctly only when IsFromServer goes with sender id 0.
                    if (chat.IsFromServer) WriteText(writer, chat.Notice);
                    else writer.WriteString(chat.Text);
                    writer.WriteInt(chat.RecipientId);
                    return;
                default:
                    // A null event also lands here and is reported as "null".
                    throw new ArgumentException(
                        $"Unknown event type {gameEvent?.GetType().Name ?? "null"}.", nameof(gameEvent));
            }
        }

        public static object Read(PacketReader reader)
        {
            // A null reader is refused before any byte is read.
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            // Unknown message bytes reach the default arm. Hello reads the int version before the
            // name because C# evaluates constructor arguments left to right. A rejection reads its
            // text only when bytes remain after the reason, so one written without text yields a
            // null text.
            var type = (MessageType)reader.ReadByte();
            object message = type switch
            {
                MessageType.Hello => new HelloMessage(reader.ReadInt(), reader.ReadString()),
                MessageType.Welcome => ReadWelcome(reader),
                MessageType.ChunkRequest => new ChunkRequestMessage(reader.ReadChunkPos()),
                MessageType.Rejected => new RejectedMessage(reader.ReadString(),
                    reader.Remaining > 0 ? ReadText(reader) : null),
                MessageType.Command => ReadCommand(reader),
                MessageType.Event => ReadEvent(reader),
                MessageType.EventBatch => ReadEventBatch(reader),
                _ => throw new ProtocolException($"Unknown message type {(byte)type}.")
            };
            // This runs after every kind of message, batches included, so bytes left over after
            // the decoded fields go to EnsureFullyRead instead of being ignored.
            reader.EnsureFullyRead();
            return message;
        }

        private static WelcomeMessage ReadWelcome(PacketReader reader)
        {
            // The same order as WriteWelcome. The mode goes through ReadMode, which refuses any
            // mode this build does not define.
            var playerId = reader.ReadInt();
            var tick = reader.ReadLong();
            var terrain = ReadTerrain(reader);
            var mode = ReadMode(reader);
            var rules = ReadRules(reader);
            return new WelcomeMessage(playerId, tick, terrain, mode, rules, ReadMovement(reader));
        }

        private static void WriteInt24(PacketWriter writer, int value)
        {
            // The signed 24-bit range runs from -8388608, which is minus two to the 23rd, up to
            // 8388607. A value outside it could not be rebuilt by ReadInt24.
            if (value is < -8388608 or >= 8388608)
                throw new ArgumentOutOfRangeException(nameof(value), value, "A chunk coordinate in 24 bits.");
            // Little-endian, low byte first. The byte casts keep only the bits each position
            // needs, for negative values too.
            writer.WriteByte((byte)value);
            writer.WriteByte((byte)(value >> 8));
            writer.WriteByte((byte)(value >> 16));
        }

        /// <summary>
        /// Rebuilds the three bytes, low byte first, then shifts left and arithmetically right by 8
        /// to copy bit 23 into the top byte. Bytes FF FF FF make 0xFFFFFF, which becomes -1, while
        /// 00 00 80 gives -8388608.
        /// </summary>
        private static int ReadInt24(PacketReader reader)
            => (reader.ReadByte() | (reader.ReadByte() << 8) | (reader.ReadByte() << 16)) << 8 >> 8;

        private static IPlayerCommand ReadCommand(PacketReader reader)
        {
            // The command's type byte; a value with no case fails as an unknown command.
            var type = reader.ReadByte();
            switch (type)
            {
                case MoveCommandType:
                    var sequence = reader.ReadInt();
                    // The move axes are clamped to the range -1 to 1 instead of being refused, so
                    // 3.5 becomes 1. The yaw only has to be finite.
                    var moveX = Math.Clamp(ReadFinite(reader), -1f, 1f);
                    var moveZ = Math.Clamp(ReadFinite(reader), -1f, 1f);
                    var yaw = ReadFinite(reader);
                    var flags = reader.ReadByte();
                    // The flags use the low four bits. Any higher bit set makes the byte exceed
                    // 15, and the command fails.
                    if (flags > 15) throw new ProtocolException($"Invalid move flags {flags}.");
                    return new MoveCommand(sequence, new PlayerInput(moveX, moveZ, yaw,
                        (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0));
                case BreakCommandType:
                    return new BreakBlockCommand(reader.ReadBlockPos());
                case PlaceCommandType:
                    return new PlaceBlockCommand(reader.ReadBlockPos(), reader.ReadBlockPos(), ReadFinite(reader));
                case SelectSlotCommandType:
                    // Slot selection refuses only negative slots. No upper bound is checked here,
                    // unlike ReadSlot's MaxInventorySlots limit.
                    var selected = reader.ReadInt();
                    if (selected < 0) throw new ProtocolException($"Invalid slot {selected}.");
                    return new SelectSlotCommand(selected);
                case MoveItemCommandType:
                    // Arguments are evaluated left to right, so the reads match WriteCommand's
                    // order: from slot, to slot, count, from side, to side.
                    return new MoveItemCommand(ReadSlot(reader), ReadSlot(reader), ReadItemCount(reader),
                        ReadSide(reader), ReadSide(reader));
                case OpenContainerCommandType:
                    return new OpenContainerCommand(reader.ReadBlockPos());
                case CloseContainerCommandType:
                    return new CloseContainerCommand();
                case InspectBlockCommandType:
                    return new InspectBlockCommand(reader.ReadBlockPos());
                case ScoopWaterCommandType:
                    return new ScoopWaterCommand(reader.ReadBlockPos());
                case ChooseRecipeCommandType:
                    // A recipe id of 0 is accepted here, while CraftCommand refuses it.
                    return new ChooseRecipeCommand((RecipeId)reader.ReadUShort());
                case DropItemCommandType:
                    // Slot, count and yaw are read into locals in wire order before the
                    // constructor runs.
                    var dropped = ReadSlot(reader);
                    var dropCount = ReadItemCount(reader);
                    return new DropItemCommand(dropped, dropCount, ReadFinite(reader));
                case StartMiningCommandType:
                    return new StartMiningCommand(reader.ReadBlockPos());
                case StopMiningCommandType:
                    return new StopMiningCommand();
                case TakeItemCommandType:
                    var taken = reader.ReadUShort();
                    // An item id of 0 is refused, and so is an item count below one.
                    if (taken == 0) throw new ProtocolException("Taking nothing.");
                    var slot = ReadSlot(reader);
                    return new TakeItemCommand((ItemId)taken, slot, ReadItemCount(reader));
                case ChatCommandType:
                    return new ChatCommand(reader.ReadString());
                case CraftCommandType:
                    var recipe = reader.ReadUShort();
                    if (recipe == 0) throw new ProtocolException("Crafting no recipe.");
                    return new CraftCommand((RecipeId)recipe, ReadItemCount(reader));
                case CancelCraftCommandType:
                    var order = reader.ReadInt();
                    // A craft queue holds at most ten orders.
                    if (order is < 0 or >= 10) throw new ProtocolException($"Invalid craft order {order}.");
                    return new CancelCraftCommand(order, ReadItemCount(reader));
                default:
                    throw new ProtocolException($"Unknown command type {type}.");
            }
        }

        private static IGameEvent ReadEvent(PacketReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case BlockChangedEventType:
                    // The constructor arguments read position, block byte, player id and state
                    // byte in WriteEventBody's order.
                    return new BlockChangedEvent(reader.ReadBlockPos(), (BlockId)reader.ReadByte(), reader.ReadInt(),
                        reader.ReadByte());
                case BlockChangesEventType:
                    var changedChunk = reader.ReadChunkPos();
                    // The ushort is cast to short to restore negative section heights that were
                    // written through short.
                    int sectionY = (short)reader.ReadUShort();
                    var declaredCount = reader.ReadUShort();
                    // The count is bounded before the array is sized from it, so a large declared
                    // count cannot force a large allocation.
                    if (declaredCount > 8192)
                        throw new ProtocolException($"Block changes of {declaredCount} cells, more than a section holds.");
                    var cells = new CellChange[declaredCount];
                    for (var i = 0; i < declaredCount; i++)
                    {
                        var index = reader.ReadUShort();
                        // Each cell index must address one of 4096 cells. The block byte and the
                        // state byte follow the index.
                        if (index >= 4096)
                            throw new ProtocolException($"Cell index {index} outside a section.");
                        cells[i] = new CellChange(index, (BlockId)reader.ReadByte(), reader.ReadByte());
                    }
                    return new BlockChangesEvent(changedChunk, sectionY, cells);
                case ChunkDataEventType:
                    return new ChunkDataEvent(ChunkCodec.Read(reader));
                case PlayerJoinedEventType:
                    var joinedId = reader.ReadInt();
                    var state = ReadPlayerState(reader);
                    var name = reader.ReadString();
                    // The held item id is read last and is not checked.
                    return new PlayerJoinedEvent(joinedId, state, name, (ItemId)reader.ReadUShort());
                case PlayerLeftEventType:
                    return new PlayerLeftEvent(reader.ReadInt());
                case BlockStatusEventType:
                    var statusPlayer = reader.ReadInt();
                    var position = reader.ReadBlockPos();
                    return new BlockStatusEvent(statusPlayer, position, ReadBlockStatus(reader));
                case PlantedTreeEventType:
                    // The planted flag comes first on the wire but last in the constructor, so it
                    // is read into a local first.
                    var planted = reader.ReadBool();
                    return new PlantedTreeEvent(ReadTreeShape(reader), planted);
                case WaterSurfaceEventType:
                case WaterSurfacesCompleteEventType:
                    // X, then Z, each rebuilt with its sign from three bytes.
                    var tile = new ChunkPos(ReadInt24(reader), ReadInt24(reader));
                    var count = reader.ReadByte();
                    // Each entry takes at least two bytes, so a count that the remaining bytes
                    // cannot hold fails before the array is made.
                    if (count * 2 > reader.Remaining)
                        throw new ProtocolException($"{count} surfaces in {reader.Remaining} bytes.");
                    var surfaces = new SurfaceNews[count];
                    for (var i = 0; i < count; i++)
                    {
                        var column = reader.ReadByte();
                        var packed = reader.ReadByte();
                        var kind = (SurfaceNewsKind)(byte)(packed >> 6);
                        var raw = packed & 63;
                        // The low six bits are in two's complement: raw values 0 to 31 stay
                        // positive, and raw values 32 to 63 map to -32 to -1.
                        var delta = raw >= 32 ? raw - 64 : raw;
                        if (kind == SurfaceNewsKind.Whole)
                        {
                            var level = reader.ReadUShort();
                            // The level must fit in 15 bits. Whole entries skip the delta check
                            // below.
                            if (level > 32767)
                                throw new ProtocolException($"A surface's level {level} over 15 bits.");
                            surfaces[i] = SurfaceNews.Whole(column, level, reader.ReadByte());
                            continue;
                        }
                        // A raw value of 32 decodes as -32 and is refused, so moves range from -31
                        // to 31.
                        if (delta < -31) throw new ProtocolException($"A surface moved by {delta}.");
                        // Moved reads no flow byte. LevelAndFlow and any other kind read one flow
                        // byte, matching what WriteEventBody writes for every kind except Moved.
                        surfaces[i] = kind switch
                        {
                            SurfaceNewsKind.Moved => SurfaceNews.Moved(column, delta),
                            SurfaceNewsKind.LevelAndFlow => SurfaceNews.MovedAndFlows(column, delta, reader.ReadByte()),
                            _ => SurfaceNews.Flows(column, reader.ReadByte())
                        };
                    }
                    return new WaterSurfaceEvent(tile, surfaces, type == WaterSurfacesCompleteEventType);
                case MachinesWorkingEventType:
                    var machineCount = reader.ReadUShort();
                    // Twelve bytes per position are budgeted against the bytes that remain before
                    // allocating.
                    if (machineCount * 12 > reader.Remaining)
                        throw new ProtocolException($"{machineCount} working machines in {reader.Remaining} bytes.");
                    var machines = new BlockPos[machineCount];
                    for (var i = 0; i < machineCount; i++) machines[i] = reader.ReadBlockPos();
                    return new MachinesWorkingEvent(machines);
                case MechanicalTurningEventType:
                    var complete = reader.ReadBool();
                    var networkCount = reader.ReadUShort();
                    // Fourteen bytes per network, a block position and a ushort turning, are
                    // checked against the bytes that remain before allocating.
                    if (networkCount * 14 > reader.Remaining)
                        throw new ProtocolException($"{networkCount} networks' turning in {reader.Remaining} bytes.");
                    var networks = new NetworkTurning[networkCount];
                    for (var i = 0; i < networkCount; i++)
                    {
                        var anchor = reader.ReadBlockPos();
                        var turning = reader.ReadUShort();
                        // A turning above 1000 is refused, the same bound as a power reading's
                        // speed.
                        if (turning > 1000)
                            throw new ProtocolException($"Invalid turning {turning}.");
                        networks[i] = new NetworkTurning(anchor, turning);
                    }
                    return new MechanicalTurningEvent(networks, complete);
                case HeldItemEventType:
                    return new HeldItemEvent(reader.ReadInt(), (ItemId)reader.ReadUShort());
                case ContainerEventType:
                    var container = reader.ReadInt();
                    // Without a position, the event carries nulls and a default machine state,
                    // matching the writer, which sends only the flag.
                    if (!reader.ReadBool())
                        return new ContainerEvent(container, null, default, null, default(MachineState));
                    var site = reader.ReadBlockPos();
                    var block = (BlockId)reader.ReadByte();
                    var slots = ReadStacks(reader);
                    // The container's machine state carries the speed field, as in the writer.
                    return new ContainerEvent(container, site, block, slots, ReadMachineState(reader, withSpeed: true));
                case PlayerStateEventType:
                    return new PlayerStateEvent(reader.ReadInt(), reader.ReadLong(), ReadPlayerState(reader),
                        reader.ReadInt());
                case InventoryEventType:
                    var inventoryId = reader.ReadInt();
                    var inventorySlots = ReadStacks(reader);
                    return new InventoryEvent(inventoryId, inventorySlots, reader.ReadInt());
                case HealthEventType:
                    var healthId = reader.ReadInt();
                    var health = reader.ReadInt();
                    var maxHealth = reader.ReadInt();
                    // Health must lie from 0 to maxHealth, and maxHealth must be at least 1. So
                    // 0/20 and 20/20 pass, while 21/20 or 5/0 fail.
                    if (maxHealth < 1 || health < 0 || health > maxHealth)
                        throw new ProtocolException($"Invalid health {health}/{maxHealth}.");
                    return new HealthEvent(healthId, health, maxHealth);
                case GameModeEventType:
                    return new GameModeEvent(reader.ReadInt(), ReadMode(reader));
                case CraftQueueEventType:
                    var queueId = reader.ReadInt();
                    var orders = ReadCraftOrders(reader);
                    var queueTicks = reader.ReadInt();
                    // The progress is read after the orders and must not be negative.
                    if (queueTicks < 0) throw new ProtocolException($"Invalid craft progress {queueTicks}.");
                    return new CraftQueueEvent(queueId, orders, queueTicks);
                case MiningEventType:
                    var miningId = reader.ReadInt();
                    var mined = reader.ReadByte();
                    // A flag of 0 means not mining: no position or ticks follow, and the event
                    // gets a null block and zero ticks.
                    if (mined == 0) return new MiningEvent(miningId, null, 0, 0);
                    if (mined != 1) throw new ProtocolException($"Invalid mining flag {mined}.");
                    var minedBlock = reader.ReadBlockPos();
                    var minedTicks = reader.ReadInt();
                    var neededTicks = reader.ReadInt();
                    // Progress must run from 0 up to the needed ticks. So 0/40 and 40/40 pass,
                    // while 41/40 fails.
                    if (neededTicks < 0 || minedTicks < 0 || minedTicks > neededTicks)
                        throw new ProtocolException($"Invalid mining progress {minedTicks}/{neededTicks}.");
                    return new MiningEvent(miningId, minedBlock, minedTicks, neededTicks);
                case ItemSpawnedEventType:
                    // The position goes through ReadFiniteVector3, and the stack through
                    // ReadStack's checks.
                    ReadItem(reader, out var spawnedId, out var spawnedStack, out var spawnedPosition);
                    return new ItemSpawnedEvent(spawnedId, spawnedStack, spawnedPosition);
                case ItemUpdatedEventType:
                    ReadItem(reader, out var updatedId, out var updatedStack, out var updatedPosition);
                    return new ItemUpdatedEvent(updatedId, updatedStack, updatedPosition, reader.ReadInt());
                case ItemRemovedEventType:
                    // Three ints in order: item id, collector player id, and the item it merged
                    // into. None of them is checked.
                    return new ItemRemovedEvent(reader.ReadInt(), reader.ReadInt(), reader.ReadInt());
                case ChatMessageEventType:
                    var senderId = reader.ReadInt();
                    var senderName = reader.ReadString();
                    // A sender id of 0 marks a server notice. The name string is still read to
                    // keep the position aligned, and then structured text takes the place of the
                    // plain message.
                    if (senderId == 0) return new ChatMessageEvent(ReadText(reader), reader.ReadInt());
                    var chatText = reader.ReadString();
                    return new ChatMessageEvent(senderId, senderName, chatText, reader.ReadInt());
                default:
                    throw new ProtocolException($"Unknown event type {type}.");
            }
        }

        /// <summary>An event batch: a count, then that many events one after another.</summary>
        private static EventBatchMessage ReadEventBatch(PacketReader reader)
        {
            // The event count is an int, unlike the byte and ushort counts used inside events.
            var declared = reader.ReadInt();
            // Every event takes at least one byte, so a larger count is refused before allocating.
            if (declared < 1 || declared > reader.Remaining)
                throw new ProtocolException(
                    $"An event batch of {declared} events in {reader.Remaining} bytes.");
            var events = new List<IGameEvent>(declared);
            // Each event is read with ReadEvent, the same decoder as a single Event message, so
            // batch bodies carry no MessageType byte of their own.
            for (var i = 0; i < declared; i++) events.Add(ReadEvent(reader));
            return new EventBatchMessage(events);
        }

        private static void WriteItem(PacketWriter writer, int itemId, ItemStack stack, Vector3 position)
        {
            // Item id, then the stack, then the position; ReadItem reads them back the same way.
            writer.WriteInt(itemId);
            WriteStack(writer, stack);
            writer.WriteVector3(position);
        }

        private static void ReadItem(PacketReader reader, out int itemId, out ItemStack stack, out Vector3 position)
        {
            // The id comes first, then the stack, then the position as three finite floats.
            itemId = reader.ReadInt();
            stack = ReadStack(reader);
            position = ReadFiniteVector3(reader);
        }

        public static void WriteStack(PacketWriter writer, ItemStack stack)
        {
            // The item goes out as a ushort, and the count and wear as ints.
            writer.WriteUShort((ushort)stack.Item);
            writer.WriteInt(stack.Count);
            writer.WriteInt(stack.Wear);
        }

        public static ItemStack ReadStack(PacketReader reader)
        {
            // Locals keep the reads in wire order before CheckedStack validates them. The item id
            // is not checked.
            var item = reader.ReadUShort();
            var count = reader.ReadInt();
            return CheckedStack((ItemId)item, count, reader.ReadInt());
        }

        /// <summary>A stack off the wire, checked: neither its count nor its wear may be under zero.</summary>
        internal static ItemStack CheckedStack(ItemId item, int count, int wear)
        {
            // A count of zero passes; only negative counts and negative wear fail.
            if (count < 0) throw new ProtocolException($"Invalid stack size {count}.");
            if (wear < 0) throw new ProtocolException($"Invalid wear {wear}.");
            return new ItemStack(item, count, wear);
        }

        /// <summary>A container's side off the wire: one of two.</summary>
        private static ContainerSide ReadSide(PacketReader reader)
        {
            var side = reader.ReadByte();
            // Only bytes 0 and 1 map to a side, and anything else is refused before the cast.
            if (side > 1)
                throw new ProtocolException($"Invalid container side {side}.");
            return (ContainerSide)side;
        }

        /// <summary>An inventory slot off the wire: never negative and below <see cref="MaxInventorySlots"/>.</summary>
        private static int ReadSlot(PacketReader reader)
        {
            var slot = reader.ReadInt();
            // Slots run from 0 to 255: 255 passes, while 256 and -1 fail.
            if (slot < 0 || slot >= MaxInventorySlots)
                throw new ProtocolException($"Invalid slot {slot}.");
            return slot;
        }

        /// <summary>Queued orders on the wire — count, then recipe, amount and stacks apiece.</summary>
        internal static void WriteCraftOrders(PacketWriter writer, IReadOnlyList<CraftOrder> orders)
        {
            // At most ten orders, the same cap that ReadCraftOrders and the CancelCraftCommand
            // order index use. The count goes out as a byte.
            if (orders.Count > 10)
                throw new ArgumentException($"More than {10} craft orders.", nameof(orders));
            writer.WriteByte((byte)orders.Count);
            foreach (var order in orders)
            {
                writer.WriteUShort((ushort)order.Recipe);
                writer.WriteInt(order.Count);
                // A longer row would not read back, so it fails here.
                if (order.Ingredients.Count + order.TakesLater.Count > 8)
                    throw new ArgumentException(
                        $"An order of {order.Recipe} takes more than {8} items.",
                        nameof(orders));
                // Ingredients first, then the later stacks, each row prefixed by its byte count;
                // ReadOrderStacks reads them in this order.
                WriteOrderStacks(writer, order.Ingredients);
                WriteOrderStacks(writer, order.TakesLater);
            }
        }

        private static void WriteOrderStacks(PacketWriter writer, IReadOnlyList<ItemStack> stacks)
        {
            // The count goes out as a byte, then each stack follows.
            writer.WriteByte((byte)stacks.Count);
            foreach (var stack in stacks) WriteStack(writer, stack);
        }

        internal static List<CraftOrder> ReadCraftOrders(PacketReader reader)
        {
            // A byte can hold up to 255, but more than ten orders is refused before the list is
            // sized.
            int count = reader.ReadByte();
            if (count > 10)
                throw new ProtocolException($"Too many craft orders ({count}).");
            var orders = new List<CraftOrder>(count);
            for (var i = 0; i < count; i++)
            {
                var recipe = (RecipeId)reader.ReadUShort();
                var amount = reader.ReadInt();
                // A recipe of 0, or an amount outside 1 to 999, fails the whole queue.
                if ((ushort)recipe == 0 || amount is < 1 or > 999)
                    throw new ProtocolException($"Invalid craft order {recipe} x{amount}.");
                var (ingredients, takesLater) = ReadOrderStacks(reader);
                orders.Add(new CraftOrder(recipe, amount, ingredients, takesLater));
            }
            return orders;
        }

        private static (ItemStack[], ItemStack[]) ReadOrderStacks(PacketReader reader)
        {
            // Each row may be empty on its own, but together the two must hold one to eight
            // stacks. So 3 ingredients with 5 later stacks pass, while 0 with 0, or 5 with 4,
            // fail.
            var ingredients = ReadIngredients(reader, ReadStack, minKinds: 0);
            var takesLater = ReadIngredients(reader, ReadStack, minKinds: 0);
            if (ingredients.Length + takesLater.Length is < 1 or > 8)
                throw new ProtocolException(
                    $"Invalid number of ingredients {ingredients.Length} + {takesLater.Length}.");
            return (ingredients, takesLater);
        }

        /// <summary>A row of stacks off the wire: at least <paramref name="minKinds"/> of them, each
        /// holding one or more items and no more than a thousand.</summary>
        internal static ItemStack[] ReadIngredients(PacketReader reader, Func<PacketReader, ItemStack> readStack,
            int minKinds = 1)
        {
            var kinds = reader.ReadByte();
            // The kind count is checked against both bounds before the array is sized. With the
            // default minKinds of 1, an empty row fails.
            if (kinds < minKinds || kinds > 8)
                throw new ProtocolException($"Invalid number of ingredients {kinds}.");
            var ingredients = new ItemStack[kinds];
            for (var i = 0; i < kinds; i++)
            {
                var stack = readStack(reader);
                // Each stack must not be empty and may hold at most a thousand items. The
                // readStack delegate decides how a stack is decoded, and its own checks run first.
                if (stack.IsEmpty || stack.Count > 1000)
                    throw new ProtocolException($"Invalid ingredient {stack}.");
                ingredients[i] = stack;
            }
            return ingredients;
        }

        /// <summary>An item count off the wire: at least one.</summary>
        private static int ReadItemCount(PacketReader reader)
        {
            var count = reader.ReadInt();
            // Zero is refused along with negatives, for moving, dropping, taking, crafting and
            // cancelling alike.
            if (count < 1) throw new ProtocolException($"Invalid item count {count}.");
            return count;
        }

        private static void WritePlayerState(PacketWriter writer, PlayerState state)
        {
            writer.WriteVector3(state.Position);
            writer.WriteVector3(state.Velocity);
            // Grounded is bit 1 and flying is bit 2. ReadPlayerState refuses any byte above 3.
            writer.WriteByte((byte)((state.IsGrounded ? 1 : 0) | (state.IsFlying ? 2 : 0)));
        }

        private static PlayerState ReadPlayerState(PacketReader reader)
        {
            // Position and velocity must both be finite.
            var position = ReadFiniteVector3(reader);
            var velocity = ReadFiniteVector3(reader);
            var flags = reader.ReadByte();
            if (flags > 3) throw new ProtocolException($"Invalid player state flags {flags}.");
            return new PlayerState(position, velocity, (flags & 1) != 0, (flags & 2) != 0);
        }

        /// <summary>Any floating-point value off the wire must be a number: a NaN or infinity
        /// would poison every position computed from it.</summary>
        internal static float ReadFinite(PacketReader reader)
        {
            var value = reader.ReadFloat();
            // NaN and both infinities fail; negative values, zero and subnormal values pass.
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new ProtocolException("Non-finite number.");
            return value;
        }

        /// <summary>
        /// The components are read X, Y, Z in argument order, each through ReadFinite.
        /// </summary>
        internal static Vector3 ReadFiniteVector3(PacketReader reader)
            => new(ReadFinite(reader), ReadFinite(reader), ReadFinite(reader));

        /// <summary>A game mode off the wire may only be one this build knows.</summary>
        internal static GameMode ReadMode(PacketReader reader)
        {
            var mode = (GameMode)reader.ReadByte();
            // The mode is checked with GameModes.IsDefined, so a byte for which this build has no
            // mode fails the message.
            if (!GameModes.IsDefined(mode))
                throw new ProtocolException($"Unknown game mode {(byte)mode}.");
            return mode;
        }

        internal static void WriteMachineState(PacketWriter writer, MachineState state, bool withSpeed = false)
        {
            // The recipe and chosen recipe go out as ushort, the ticks and water as ints, and the
            // working flag as a bool. The speed is appended only when withSpeed is set, and the
            // reader must be given the same choice or every later field is misaligned.
            writer.WriteUShort((ushort)state.Recipe);
            writer.WriteInt(state.ProgressTicks);
            writer.WriteBool(state.IsWorking);
            writer.WriteInt(state.BurnTicksLeft);
            writer.WriteInt(state.BurnTicks);
            writer.WriteUShort((ushort)state.Chosen);
            writer.WriteInt(state.WaterLiters);
            // SpeedPermille is cast to ushort, and the reader refuses values above 2000.
            if (withSpeed) writer.WriteUShort((ushort)state.SpeedPermille);
        }

        internal static MachineState ReadMachineState(PacketReader reader, bool withWater = true, bool withSpeed = false)
        {
            var recipe = reader.ReadUShort();
            var progress = reader.ReadInt();
            var working = reader.ReadBool();
            var burn = reader.ReadInt();
            var burnTicks = reader.ReadInt();
            var chosen = (RecipeId)reader.ReadUShort();
            var water = reader.ReadInt();
            // Without a speed on the wire, the machine runs at full speed.
            var speed = withSpeed ? reader.ReadUShort() : 1000;
            // All fields are read before any check, so the first check that fails is the one
            // reported. The recipe ids are not checked.
            if (speed > 2000)
                throw new ProtocolException($"Invalid machine speed {speed}.");
            if (progress < 0) throw new ProtocolException($"Invalid machine progress {progress}.");
            // Remaining fuel must lie within the burn time: 0 of 0 and 50 of 200 pass, while 201
            // of 200 fails.
            if (burnTicks < 0 || burn < 0 || burn > burnTicks)
                throw new ProtocolException($"Invalid fuel {burn} of {burnTicks}.");
            if (water < 0) throw new ProtocolException($"Invalid water {water} l.");
            return new((RecipeId)recipe, progress, working, burn, burnTicks, chosen, water, speed);
        }

        internal static void WriteStacks(PacketWriter writer, IReadOnlyList<ItemStack> stacks)
        {
            // The count goes out as an int, and ReadStacks refuses anything over
            // MaxInventorySlots.
            writer.WriteInt(stacks.Count);
            foreach (var stack in stacks) WriteStack(writer, stack);
        }

        internal static List<ItemStack> ReadStacks(PacketReader reader, Func<PacketReader, ItemStack> readStack = null)
        {
            // Without a custom reader, each stack goes through ReadStack.
            readStack ??= ReadStack;
            var count = reader.ReadInt();
            // No inventory holds more than MaxInventorySlots; a bigger count must not be allocated.
            if (count < 0 || count > MaxInventorySlots)
                throw new ProtocolException($"Invalid inventory size {count}.");
            var stacks = new List<ItemStack>(count);
            // With the default reader, stacks of count zero pass, because CheckedStack allows
            // them. Only the custom readStack given by a caller can be stricter.
            for (var i = 0; i < count; i++) stacks.Add(readStack(reader));
            return stacks;
        }
    }
}
