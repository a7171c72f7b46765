/*
 * Turns the game's messages into bytes and back: each message starts with a MessageType byte,
 * commands and events then add their own kind byte, and the fields follow in a fixed order. Every
 * WriteX method has a matching reading path, and the two must take the same fields in the same
 * order, since nothing on the wire names a field. Read is the single entry for incoming packets:
 * it dispatches on the first byte to ReadWelcome, ReadCommand or ReadEvent and then calls
 * EnsureFullyRead on the reader. The readers check every value they take in (counts, ranges,
 * flags, finite floats) and throw ProtocolException on anything out of bounds, so malformed input
 * stops at this layer instead of reaching the game. Writers mostly trust their input and throw
 * ArgumentException only for unknown command or event types and a few hard limits.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Protocol;

/// <summary>The messages of the game, one byte in front of each.</summary>
public static class GameProtocol
{
    /// <summary>The version of the game's protocol: a client of a different version is turned away.</summary>
    public const int Version = 170;

    /// <summary>
    /// The first version that is told why it was turned away; an older client cannot read
    /// <see cref="MessageType.Rejected"/>.
    /// </summary>
    public const int FirstVersionWithRejectedText = 33;

    /// <summary>
    /// Kind bytes for commands, written right after MessageType.Command. ReadCommand switches on
    /// these constants, so each must be distinct (a duplicate case label would not compile) and a
    /// value must keep its number for as long as clients of the same Version talk to each other.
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
    private const byte ServeBlockCommandType = 18;
    private const byte StoreAlikeCommandType = 19;
    private const byte SwingCommandType = 20;

    /// <summary>
    /// Kind bytes for events, written first by WriteEventBody and switched on in ReadEvent. Any
    /// byte not listed here reaches ReadEvent's default branch and is refused; the two water
    /// surface kinds share one reading branch and differ only in whether the event is complete.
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
    private const byte WaterSurfaceEventType = 26;
    private const byte WaterSurfacesCompleteEventType = 27;
    private const byte SitesBuildingEventType = 28;
    private const byte CapsulesEventType = 29;
    private const byte MachineActivityEventType = 30;
    private const byte PlayerSwungEventType = 31;
    private const byte PlayerDiedEventType = 32;
    private const byte TreeFellEventType = 33;

    /// <summary>The longest a player's name may be.</summary>
    public const int MaxPlayerNameLength = 16;

    // The most slots a list of stacks may have.
    private const int MaxInventorySlots = 256;

    // The glue of glyphs drawn as one: it sits between them (a family, "man and skin tone", "woman in
    // business suit"), joins them in one spot, and moves nothing of its own.
    private const char ZeroWidthJoiner = '\u200D';

    /// <summary>
    /// Tallest tree ReadTreeShape accepts, measured as Top minus Surface; for example Surface 60
    /// with Top 124 passes, while Top 125 is refused.
    /// </summary>
    private const int MaxTreeHeight = 64;

    /// <summary>
    /// Every activity bit a machine may report; ReadEvent refuses an activity byte with any bit set
    /// outside this mask.
    /// </summary>
    private const MachineActivity MachineActivityFlags =
        MachineActivity.Works | MachineActivity.Lit | MachineActivity.Driven;

    /// <summary>Writes a command without its sequence number.</summary>
    public static void WriteCommand(PacketWriter writer, IPlayerCommand command)
    {
        // The message type byte comes first and the command kind byte second; Read consumes the
        // first and ReadCommand the second, so the field order below must mirror the matching case
        // in ReadCommand exactly.
        writer.WriteByte((byte)MessageType.Command);

        if (command is MoveCommand move)
        {
            // Move carries the input sequence, then the two movement axes, the yaw, and one flag
            // byte.
            writer.WriteByte(MoveCommandType);
            writer.WriteInt(move.Sequence);
            writer.WriteFloat(move.Input.MoveX);
            writer.WriteFloat(move.Input.MoveZ);
            writer.WriteFloat(move.Input.YawDegrees);
            // Four booleans packed into the low four bits: Jump 1, Sprint 2, Descend 4, ToggleFly
            // 8. Jump with Descend gives 1 | 4 = 5; ReadCommand refuses anything above 15.
            writer.WriteByte((byte)((move.Input.Jump ? 1 : 0) | (move.Input.Sprint ? 2 : 0) |
                                    (move.Input.Descend ? 4 : 0) | (move.Input.ToggleFly ? 8 : 0)));
        }
        else if (command is BreakBlockCommand breakBlock)
        {
            writer.WriteByte(BreakCommandType);
            writer.WriteBlockPos(breakBlock.Block);
        }
        else if (command is PlaceBlockCommand placeBlock)
        {
            // Target, then face, then yaw, the same order PlaceCommandType's case reads them with
            // three consecutive calls.
            writer.WriteByte(PlaceCommandType);
            writer.WriteBlockPos(placeBlock.Target);
            writer.WriteBlockPos(placeBlock.Face);
            writer.WriteFloat(placeBlock.YawDegrees);
        }
        else if (command is SelectSlotCommand selectSlot)
        {
            writer.WriteByte(SelectSlotCommandType);
            writer.WriteInt(selectSlot.Slot);
        }
        else if (command is MoveItemCommand moveItem)
        {
            // Slots and count first as ints, then the two sides as bytes; ReadSide on the other
            // end accepts only 0 and 1.
            writer.WriteByte(MoveItemCommandType);
            writer.WriteInt(moveItem.FromSlot);
            writer.WriteInt(moveItem.ToSlot);
            writer.WriteInt(moveItem.Count);
            writer.WriteByte((byte)moveItem.FromSide);
            writer.WriteByte((byte)moveItem.ToSide);
        }
        else if (command is OpenContainerCommand open)
        {
            writer.WriteByte(OpenContainerCommandType);
            writer.WriteBlockPos(open.Block);
        }
        else if (command is InspectBlockCommand inspect)
        {
            writer.WriteByte(InspectBlockCommandType);
            writer.WriteBlockPos(inspect.Block);
        }
        else if (command is ScoopWaterCommand scoop)
        {
            writer.WriteByte(ScoopWaterCommandType);
            writer.WriteBlockPos(scoop.Cell);
        }
        else if (command is ChooseRecipeCommand chooseRecipe)
        {
            writer.WriteByte(ChooseRecipeCommandType);
            // The recipe travels as 16 bits, so RecipeId values must fit a ushort to survive the
            // round trip.
            writer.WriteUShort(
                (ushort)chooseRecipe.Recipe);
        }
        else if (command is CloseContainerCommand)
        {
            // Commands with no payload are just their kind byte; the reader builds a fresh
            // instance from the byte alone.
            writer.WriteByte(CloseContainerCommandType);
        }
        else if (command is ServeBlockCommand serve)
        {
            writer.WriteByte(ServeBlockCommandType);
            writer.WriteBlockPos(serve.Block);
            // The action goes as one byte; ReadCommand accepts only 0 and 1.
            writer.WriteByte((byte)serve.Action);
        }
        else if (command is StoreAlikeCommand)
        {
            writer.WriteByte(StoreAlikeCommandType);
        }
        else if (command is DropItemCommand drop)
        {
            // Slot, count, then yaw, matching the order the drop case reads them.
            writer.WriteByte(DropItemCommandType);
            writer.WriteInt(drop.Slot);
            writer.WriteInt(drop.Count);
            writer.WriteFloat(drop.YawDegrees);
        }
        else if (command is StartMiningCommand startMining)
        {
            writer.WriteByte(StartMiningCommandType);
            writer.WriteBlockPos(startMining.Block);
        }
        else if (command is StopMiningCommand)
        {
            writer.WriteByte(StopMiningCommandType);
        }
        else if (command is SwingCommand)
        {
            writer.WriteByte(SwingCommandType);
        }
        else if (command is TakeItemCommand takeItem)
        {
            // Item id first so the reader can refuse ItemId.None before reading the slot and
            // count.
            writer.WriteByte(TakeItemCommandType);
            writer.WriteUShort((ushort)takeItem.Item);
            writer.WriteInt(takeItem.Slot);
            writer.WriteInt(takeItem.Count);
        }
        else if (command is ChatCommand chat)
        {
            writer.WriteByte(ChatCommandType);
            // The chat text is written as it stands; this method applies no length or character
            // checks.
            writer.WriteString(chat.Text);
        }
        else if (command is CraftCommand craft)
        {
            // Recipe as 16 bits, then how many to craft; the reader refuses RecipeId.None and
            // counts below 1.
            writer.WriteByte(CraftCommandType);
            writer.WriteUShort((ushort)craft.Recipe);
            writer.WriteInt(craft.Count);
        }
        else if (command is CancelCraftCommand cancelCraft)
        {
            writer.WriteByte(CancelCraftCommandType);
            // The order index goes as an int; the reader accepts only 0 through 9, the same ten
            // orders WriteCraftOrders allows.
            writer.WriteInt(cancelCraft.Order);
            writer.WriteInt(cancelCraft.Count);
        }
        else
        {
            // Reached for null as well as for a command class this chain doesn't list, so every
            // new command needs a branch here and a case in ReadCommand.
            throw new ArgumentException($"Unknown command type {command?.GetType().Name ?? "null"}.",
                nameof(command));
        }
    }

    /// <summary>
    /// Reads a command after Read has consumed the MessageType byte, and returns it for Read to
    /// finish with EnsureFullyRead.
    /// </summary>
    private static IPlayerCommand ReadCommand(PacketReader reader)
    {
        var commandType = reader.ReadByte();

        switch (commandType)
        {
            case MoveCommandType:
                var sequence = reader.ReadInt();
                // Axes are clamped to -1..1 after the finite check, so 3.5 becomes 1 and -7
                // becomes -1, while NaN or infinity is refused outright. Yaw is only checked for
                // being finite.
                var moveX = Math.Clamp(ReadFinite(reader), -1f, 1f);
                var moveZ = Math.Clamp(ReadFinite(reader), -1f, 1f);
                var yaw = ReadFinite(reader);
                var flags = reader.ReadByte();

                // Any bit above the four known flags makes the byte exceed 15, e.g. 16 or 0x80,
                // and is refused rather than dropped.
                if (flags > 15)
                    throw new ProtocolException($"Invalid move flags {flags}.");

                // Each flag bit is tested on its own, so flags 5 decode as Jump and Descend with
                // Sprint and ToggleFly false.
                return new MoveCommand(
                    sequence,
                    new PlayerInput(moveX, moveZ, yaw,
                        (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0));

            case BreakCommandType:
                return new BreakBlockCommand(reader.ReadBlockPos());

            case PlaceCommandType:
                return new PlaceBlockCommand(reader.ReadBlockPos(), reader.ReadBlockPos(), ReadFinite(reader));

            case SelectSlotCommandType:
                // Only a negative slot is refused here; this case does not go through ReadSlot.
                var slot = reader.ReadInt();

                if (slot < 0)
                    throw new ProtocolException($"Invalid slot {slot}.");

                return new SelectSlotCommand(slot);

            case MoveItemCommandType:
                // ReadSlot keeps both slots in 0..255, ReadItemCount requires at least one item,
                // and ReadSide only 0 or 1, all in the writer's field order.
                var fromSlot = ReadSlot(reader);
                var toSlot = ReadSlot(reader);
                var moveCount = ReadItemCount(reader);
                var fromSide = ReadSide(reader);
                var toSide = ReadSide(reader);

                return new MoveItemCommand(fromSlot, toSlot, moveCount, fromSide, toSide);

            case OpenContainerCommandType:
                return new OpenContainerCommand(reader.ReadBlockPos());

            case InspectBlockCommandType:
                return new InspectBlockCommand(reader.ReadBlockPos());

            case ScoopWaterCommandType:
                return new ScoopWaterCommand(reader.ReadBlockPos());

            case ChooseRecipeCommandType:
                // Any 16-bit value is accepted here, RecipeId.None included.
                return new ChooseRecipeCommand((RecipeId)reader.ReadUShort());

            case CloseContainerCommandType:
                return new CloseContainerCommand();

            case ServeBlockCommandType:
                var serveBlock = reader.ReadBlockPos();
                var actionValue = reader.ReadByte();

                // Only actions 0 and 1 exist on the wire; a byte of 2 or more is refused before
                // the cast to ServeAction.
                if (actionValue > 1)
                    throw new ProtocolException($"Unknown serve action {actionValue}.");

                return new ServeBlockCommand(serveBlock, (ServeAction)actionValue);

            case StoreAlikeCommandType:
                return new StoreAlikeCommand();

            case DropItemCommandType:
                // Reading slot and count into locals first keeps them in wire order before the yaw
                // is read for the constructor.
                var dropSlot = ReadSlot(reader);
                var dropCount = ReadItemCount(reader);
                return new DropItemCommand(dropSlot, dropCount, ReadFinite(reader));

            case StartMiningCommandType:
                return new StartMiningCommand(reader.ReadBlockPos());

            case StopMiningCommandType:
                return new StopMiningCommand();

            case SwingCommandType:
                return new SwingCommand();

            case TakeItemCommandType:
                var takeItem = (ItemId)reader.ReadUShort();

                // A take of no item is refused before the slot and count are read.
                if (takeItem == ItemId.None)
                    throw new ProtocolException("Taking nothing.");

                var takeSlot = ReadSlot(reader);
                return new TakeItemCommand(takeItem, takeSlot, ReadItemCount(reader));

            case ChatCommandType:
                // The text arrives as the sender wrote it; this case applies no filtering.
                return new ChatCommand(reader.ReadString());

            case CraftCommandType:
                var recipe = (RecipeId)reader.ReadUShort();

                // RecipeId.None is refused; any other 16-bit value is passed on.
                if (recipe == RecipeId.None)
                    throw new ProtocolException("Crafting no recipe.");

                return new CraftCommand(recipe, ReadItemCount(reader));

            case CancelCraftCommandType:
                var order = reader.ReadInt();

                // Order indices run 0..9, matching the at most ten orders that WriteCraftOrders
                // and ReadCraftOrders allow in a queue.
                if (order is < 0 or >= 10)
                    throw new ProtocolException($"Invalid craft order {order}.");

                return new CancelCraftCommand(order, ReadItemCount(reader));

            default:
                // An unknown kind byte ends the whole packet with a ProtocolException.
                throw new ProtocolException($"Unknown command type {commandType}.");
        }
    }

    /// <summary>
    /// Whether a player's name is one this game accepts: one to <see cref="MaxPlayerNameLength"/> letters,
    /// none of a kind drawn as nothing, and at least one glyph that draws where one is read.
    /// </summary>
    public static bool IsValidPlayerName(string name)
    {
        // Length counts UTF-16 units, so a glyph written as a surrogate pair uses two of the 16.
        // Comparing the trimmed length refuses leading or trailing white space: " Al" fails, "A l"
        // passes this test.
        if (string.IsNullOrEmpty(name) || name.Length > MaxPlayerNameLength || name.Trim().Length != name.Length)
            return false;

        // One hidden character anywhere is enough to refuse the name; the zero-width joiner is not
        // hidden, so joined glyphs stay allowed.
        foreach (var c in name)
            if (IsHiddenCharacter(c))
                return false;

        // A name made only of joiners and other characters that draw nothing would pass the checks
        // above, so at least one visible character is required.
        return HasVisibleCharacter(name);
    }

    /// <summary>
    /// Whether a character is a control character or a format character other than the zero-width joiner.
    /// </summary>
    public static bool IsHiddenCharacter(char c) =>
        char.IsControl(c) || (c != ZeroWidthJoiner &&
                              System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) ==
                              System.Globalization.UnicodeCategory.Format);

    /// <summary>
    /// The beginning of <paramref name="text"/> of at most <paramref name="maxLength"/>, but only entire
    /// glyphs: where it would end between the two halves of one written as two in UTF-16, it comes up one
    /// short.
    /// </summary>
    public static string CutWhole(string text, int maxLength)
    {
        // Null comes back as null and text already short enough comes back unchanged.
        if (text == null || text.Length <= maxLength)
            return text;

        var end = maxLength;

        // If the last kept unit is the first half of a pair, it is dropped too. For "ab" plus an
        // emoji stored as two units and maxLength 3, text[2] is a high surrogate, so end becomes 2
        // and the result is "ab".
        if (end > 0 && char.IsHighSurrogate(text[end - 1]))
            end--;

        // The result may hold fewer than maxLength units, but never a lone high surrogate at its
        // end.
        return text[..end];
    }

    /// <summary>
    /// Whether a text holds anything but spaces, the zero-width joiner and
    /// <see cref="IsHiddenCharacter">glyphs that mark nothing on their own</see>.
    /// </summary>
    public static bool HasVisibleCharacter(string? text)
    {
        // Null counts as having nothing visible, so callers can pass an unchecked string.
        if (text == null)
            return false;

        // Returns at the first character that is not white space, not the joiner and not hidden; a
        // text of only spaces and joiners yields false.
        foreach (var c in text)
            if (!char.IsWhiteSpace(c) && c != ZeroWidthJoiner && !IsHiddenCharacter(c))
                return true;

        return false;
    }

    /// <summary>Writes the greeting: this version and the player's name.</summary>
    public static void WriteHello(PacketWriter writer, string playerName)
    {
        // Read takes a Hello as an int followed by a string, in this order.
        writer.WriteByte((byte)MessageType.Hello);
        writer.WriteInt(Version);
        writer.WriteString(playerName);
    }

    /// <summary>Writes the handshake answer: the player's id, the tick, the land, the mode, the rules and the movement.</summary>
    public static void WriteWelcome(PacketWriter writer, int playerId, long tick,
        TerrainSettings terrain, GameMode mode, GameRules? rules, PlayerMovementSettings? movement)
    {
        // Fields go in the order ReadWelcome reads them: id, tick, terrain, mode, rules, movement.
        writer.WriteByte((byte)MessageType.Welcome);
        writer.WriteInt(playerId);
        writer.WriteLong(tick);
        WriteTerrain(writer, terrain);
        writer.WriteByte((byte)mode);
        // A null rules or movement throws ArgumentNullException; by then the earlier fields are
        // already in the writer.
        WriteRules(writer, rules ?? throw new ArgumentNullException(nameof(rules)));
        WriteMovement(writer, movement ?? throw new ArgumentNullException(nameof(movement)));
    }

    /// <summary>The game's rules, all of them.</summary>
    public static void WriteRules(PacketWriter writer, GameRules rules)
    {
        // The order here is the whole format: ReadRules assigns fields in the same sequence, and
        // inserting, removing or reordering a rule on one side shifts every later value on the
        // other.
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
        // Booleans go as single values through WriteBool and come back through ReadBool with no
        // range check here.
        writer.WriteBool(rules.SeasAreInfinite);
        writer.WriteInt(rules.WellRefillSeconds);
        writer.WriteBool(rules.WaterSoaksIn);
        writer.WriteInt(rules.WaterSurfaceSixtyFourths);
    }

    /// <summary>Reads <see cref="WriteRules">the game's rules</see>, refusing ones that cannot work.</summary>
    public static GameRules ReadRules(PacketReader reader)
    {
        // An object initializer runs its assignments top to bottom, so this list is also the read
        // order and must match WriteRules line for line. Floats need only be finite; ints go
        // through ReadCount, which refuses negatives and, where a minimum of 1 is given, zero as
        // well.
        var rules = new GameRules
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
            WaterSurfaceSixtyFourths = ReadCount(reader, 1),
        };

        return rules;
    }

    /// <summary>The hero's movement, all of it.</summary>
    public static void WriteMovement(PacketWriter writer, PlayerMovementSettings movement)
    {
        // Every movement setting is a float, written in the order ReadMovement assigns them.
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

    /// <summary>Reads <see cref="WriteMovement">the hero's movement</see>.</summary>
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
        SwimAcceleration = ReadFinite(reader),
    };

    /// <summary>
    /// Reads an int and refuses it below minimum, which defaults to 0. Besides the rules, block
    /// status and power reading fields come through here, so the same check covers them.
    /// </summary>
    private static int ReadCount(PacketReader reader, int minimum = 0)
    {
        var value = reader.ReadInt();
        if (value < minimum) throw new ProtocolException($"Invalid rule value {value} (at least {minimum}).");
        return value;
    }

    /// <summary>Writes a tree.</summary>
    public static void WriteTreeShape(PacketWriter writer, TreeShape tree)
    {
        // Order: x, z, surface, top, corner mask, kind; ReadTreeShape reads in the same order and
        // checks only kind and height.
        writer.WriteInt(tree.X);
        writer.WriteInt(tree.Z);
        writer.WriteInt(tree.Surface);
        writer.WriteInt(tree.Top);
        writer.WriteByte(tree.CornerMask);
        writer.WriteByte((byte)tree.Kind);
    }

    /// <summary>Reads a tree.</summary>
    public static TreeShape ReadTreeShape(PacketReader reader)
    {
        var x = reader.ReadInt();
        var z = reader.ReadInt();
        var surface = reader.ReadInt();
        var top = reader.ReadInt();
        var cornerMask = reader.ReadByte();
        var kind = (TreeKind)reader.ReadByte();

        // Only the two known kinds pass; any other byte is refused rather than cast into an
        // unknown TreeKind.
        if (kind != TreeKind.Broadleaf && kind != TreeKind.Spruce)
            throw new ProtocolException($"Unknown kind of tree {(byte)kind}.");

        // Top must lie strictly above Surface and at most MaxTreeHeight above it; Top equal to
        // Surface is refused. X, Z and the corner mask are not checked.
        if (top <= surface || top - surface > MaxTreeHeight)
            throw new ProtocolException($"Invalid tree from {surface} to {top}.");

        return new TreeShape(x, z, surface, top, cornerMask, kind);
    }

    /// <summary>Writes the settings the land was shaped by.</summary>
    public static void WriteTerrain(PacketWriter writer, TerrainSettings terrain)
    {
        // Generator version goes first so the reader can refuse a mismatch before trusting any
        // other setting.
        writer.WriteInt(terrain.GeneratorVersion);
        writer.WriteInt(terrain.MinY);
        writer.WriteInt(terrain.MaxY);
        writer.WriteInt(terrain.Seed);
        writer.WriteFloat(terrain.TreeDensity);
        writer.WriteFloat(terrain.OreDensity);
        writer.WriteInt(terrain.SeaLevel);
        writer.WriteInt(terrain.FlatSurface);
    }

    /// <summary>Reads the settings the land was shaped by.</summary>
    public static TerrainSettings ReadTerrain(PacketReader reader)
    {
        var generatorVersion = reader.ReadInt();

        // Only generator version 1 is accepted; land made by another version cannot be rebuilt
        // alike on this side.
        if (generatorVersion != 1)
            throw new ProtocolException(
                $"The land was made by generator version {generatorVersion}; this build has version {1}.");

        var minY = reader.ReadInt();
        var maxY = reader.ReadInt();

        // Heights are checked together before any later field is read.
        if (!HeightRange.IsValid(minY, maxY))
            throw new ProtocolException($"Invalid world heights {minY} to {maxY}.");

        // The initializer reads Seed, TreeDensity, OreDensity, SeaLevel and FlatSurface in this
        // order, matching WriteTerrain.
        return new TerrainSettings
        {
            GeneratorVersion = generatorVersion,
            MinY = minY,
            MaxY = maxY,
            Seed = reader.ReadInt(),
            TreeDensity = ReadFinite(reader),
            OreDensity = ReadFinite(reader),
            SeaLevel = reader.ReadInt(),
            FlatSurface = reader.ReadInt(),
        };
    }

    /// <summary>
    /// Writes the message that declines a connection, and says why. <paramref name="text"/> is what the
    /// player is told, in their own language.
    /// </summary>
    public static void WriteRejected(PacketWriter writer, string reason, LocalText? text = null)
    {
        // The reason string always goes; the localized text is appended only when given, and
        // nothing marks whether it is present. Read tells by whether bytes remain after the
        // reason.
        writer.WriteByte((byte)MessageType.Rejected);
        writer.WriteString(reason);
        if (text != null) WriteText(writer, text);
    }

    /// <summary>Writes a text, itself or what it is made of.</summary>
    public static void WriteText(PacketWriter writer, LocalText text)
    {
        // A literal goes as kind byte 0 and its string, with nothing after.
        if (text.IsLiteral)
        {
            writer.WriteByte(0);
            writer.WriteString(text.LiteralText);
            return;
        }

        // A keyed text goes as kind byte 1, the key, an argument count byte, and each argument
        // written the same way in turn.
        writer.WriteByte(1);
        writer.WriteString(text.Key);
        // The reader refuses more than 8 arguments and keyed arguments past the third level, so
        // texts written here must keep within those bounds.
        writer.WriteByte((byte)text.Arguments.Count);
        foreach (var argument in text.Arguments) WriteText(writer, argument);
    }

    /// <summary>Reads a text.</summary>
    public static LocalText ReadText(PacketReader reader) => ReadText(reader, 1);

    /// <summary>
    /// Depth starts at 1. A keyed text with arguments is refused at depth 3, so the deepest allowed
    /// chain is key, key argument, and then only literals or keys without arguments.
    /// </summary>
    private static LocalText ReadText(PacketReader reader, int depth)
    {
        var kind = reader.ReadByte();
        // Literal strings are taken as they come; only keyed texts are checked further.
        if (kind == 0) return LocalText.Literal(reader.ReadString());
        if (kind != 1) throw new ProtocolException($"Unknown kind of text {kind}.");
        var key = reader.ReadString();
        // A key is checked through Language.IsValidKey before its arguments are read.
        if (!Language.IsValidKey(key)) throw new ProtocolException("A text's key is invalid.");
        var count = reader.ReadByte();
        // At most 8 arguments per text; this bounds the array below.
        if (count > 8) throw new ProtocolException($"A text has {count} arguments, more than {8}.");
        // Arguments at depth 3 would create texts at depth 4, so a non-zero count there is
        // refused.
        if (count > 0 && depth >= 3) throw new ProtocolException("Texts nest too deep.");
        var arguments = new LocalText[count];
        // Each argument is read one level deeper, in the order the writer wrote them.
        for (var i = 0; i < count; i++) arguments[i] = ReadText(reader, depth + 1);
        return LocalText.Of(key, arguments);
    }

    /// <summary>Writes a request for one chunk of land.</summary>
    public static void WriteChunkRequest(PacketWriter writer, ChunkPos chunk)
    {
        // The message type byte, then the chunk position.
        writer.WriteByte((byte)MessageType.ChunkRequest);
        writer.WriteChunkPos(chunk);
    }

    /// <summary>Writes one of the game's events.</summary>
    public static void WriteEvent(PacketWriter writer, IGameEvent gameEvent)
    {
        // A single event is the message type byte and one event body.
        writer.WriteByte((byte)MessageType.Event);
        WriteEventBody(writer, gameEvent);
    }

    /// <summary>
    /// Starts a batch of the game's events, followed by that many <see cref="WriteEventBody">event bodies</see>.
    /// </summary>
    public static void WriteEventBatchHeader(PacketWriter writer, int count)
    {
        // Read refuses a batch of fewer than one event, so the count is checked here too. The
        // caller must write exactly count bodies with WriteEventBody after this header, since the
        // reader reads that many and then calls EnsureFullyRead.
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count), count, "A batch holds at least one event.");
        writer.WriteByte((byte)MessageType.EventBatch);
        writer.WriteInt(count);
    }

    /// <summary>Reads the rest of a message.</summary>
    public static object Read(PacketReader reader)
    {
        // Expects a reader at the start of a message: the first byte taken is the MessageType.
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));

        object message;
        var type = (MessageType)reader.ReadByte();

        switch (type)
        {
            case MessageType.Hello:
                message = new HelloMessage(reader.ReadInt(), reader.ReadString());
                break;
            case MessageType.Welcome:
                message = ReadWelcome(reader);
                break;
            case MessageType.Rejected:
                // Older senders may end after the reason string, so the text is read only when
                // bytes remain.
                message = new RejectedMessage(
                    reader.ReadString(), reader.Remaining > 0 ? ReadText(reader) : null);
                break;
            case MessageType.ChunkRequest:
                message = new ChunkRequestMessage(reader.ReadChunkPos());
                break;
            // The command's own kind byte is read inside ReadCommand.
            case MessageType.Command:
                message = ReadCommand(reader);
                break;
            case MessageType.Event:
                message = ReadEvent(reader);
                break;
            case MessageType.EventBatch:
                var count = reader.ReadInt();

                // Every event takes at least its kind byte, so more events than remaining bytes
                // cannot be real. Checking first keeps a count like 1,000,000 in a 200-byte packet
                // from sizing the list.
                if (count < 1 || count > reader.Remaining)
                    throw new ProtocolException($"An event batch of {count} events in {reader.Remaining} bytes.");

                var events = new List<IGameEvent>(count);
                for (var i = 0; i < count; i++) events.Add(ReadEvent(reader));
                message = new EventBatchMessage(events);
                break;
            default:
                throw new ProtocolException($"Unknown message type {(byte)type}.");
        }

        // Runs after every branch, so each case must consume exactly the bytes its writer
        // produced.
        reader.EnsureFullyRead();
        return message;
    }

    /// <summary>
    /// Read order mirrors WriteWelcome: id, tick, terrain, mode, rules, movement.
    /// </summary>
    private static WelcomeMessage ReadWelcome(PacketReader reader)
    {
        var playerId = reader.ReadInt();
        var tick = reader.ReadLong();
        var terrain = ReadTerrain(reader);
        var mode = ReadMode(reader);
        var rules = ReadRules(reader);
        var movement = ReadMovement(reader);

        return new WelcomeMessage(playerId, tick, terrain, mode, rules, movement);
    }

    // A chunk coordinate in three bytes, lowest first.
    private static void WriteInt24(PacketWriter writer, int value)
    {
        // 24 bits hold -8,388,608 through 8,388,607; anything outside throws before a byte is
        // written.
        if (value is < -0x800000 or >= 0x800000)
            throw new ArgumentOutOfRangeException(nameof(value), value, "A chunk coordinate in 24 bits.");

        // Low byte first; the casts keep only the lowest eight bits, so -1 goes as FF FF FF.
        writer.WriteByte((byte)value);
        writer.WriteByte((byte)(value >> 8));
        writer.WriteByte((byte)(value >> 16));
    }

    /// <summary>
    /// The three bytes are joined into bits 0..23, shifted up 8 and arithmetically back down, which
    /// copies bit 23 into the top byte. FF FF FF gives 0x00FFFFFF, then 0xFFFFFF00, then -1.
    /// </summary>
    private static int ReadInt24(PacketReader reader) =>
        ((reader.ReadByte() | reader.ReadByte() << 8 | reader.ReadByte() << 16) << 8) >> 8;

    /// <summary>
    /// Item id, stack, position; ReadItem reads the same three, checking the stack and that the
    /// position is finite.
    /// </summary>
    private static void WriteItem(PacketWriter writer, int itemId, ItemStack stack, Vector3 position)
    {
        writer.WriteInt(itemId);
        WriteStack(writer, stack);
        writer.WriteVector3(position);
    }

    private static void ReadItem(PacketReader reader, out int itemId, out ItemStack stack, out Vector3 position)
    {
        itemId = reader.ReadInt();
        stack = ReadStack(reader);
        position = ReadFiniteVector3(reader);
    }

    /// <summary>Writes a stack.</summary>
    public static void WriteStack(PacketWriter writer, ItemStack stack)
    {
        // Item as 16 bits, then count and wear as ints.
        writer.WriteUShort((ushort)stack.Item);
        writer.WriteInt(stack.Count);
        writer.WriteInt(stack.Wear);
    }

    /// <summary>Reads a stack.</summary>
    public static ItemStack ReadStack(PacketReader reader)
    {
        // The item id is not checked; only count and wear are.
        var item = (ItemId)reader.ReadUShort();
        var count = reader.ReadInt();
        var wear = reader.ReadInt();

        // A count of zero passes, so empty slots can be sent; negative counts and wear are
        // refused.
        if (count < 0)
            throw new ProtocolException($"Invalid stack size {count}.");

        if (wear < 0)
            throw new ProtocolException($"Invalid wear {wear}.");

        return new ItemStack(item, count, wear);
    }

    private static ContainerSide ReadSide(PacketReader reader)
    {
        // Only sides 0 and 1 exist; a larger byte is refused before the cast.
        var side = reader.ReadByte();
        if (side > 1) throw new ProtocolException($"Invalid container side {side}.");
        return (ContainerSide)side;
    }

    private static int ReadSlot(PacketReader reader)
    {
        var slot = reader.ReadInt();

        // Slots must lie in 0..255, the same bound ReadStacks puts on a list's length.
        if (slot is < 0 or >= MaxInventorySlots)
            throw new ProtocolException($"Invalid slot {slot}.");

        return slot;
    }

    internal static void WriteCraftOrders(PacketWriter writer, IReadOnlyList<CraftOrder> orders)
    {
        // The limit of 10 matches the reader, which refuses a count byte above 10.
        if (orders.Count > 10)
            throw new ArgumentException($"More than {10} craft orders.", nameof(orders));

        // The count fits a byte because of the check above.
        writer.WriteByte((byte)orders.Count);

        foreach (var order in orders)
        {
            // Each order is recipe, count, its ingredient list, then its takes-later list.
            writer.WriteUShort((ushort)order.Recipe);
            writer.WriteInt(order.Count);

            // The two lists together may hold at most 8 stacks; this is checked per order, after
            // the recipe and count of that order are already written.
            if (order.Ingredients.Count + order.TakesLater.Count > 8)
                throw new ArgumentException($"An order of {order.Recipe} takes more than {8} items.", nameof(orders));

            WriteOrderStacks(writer, order.Ingredients);
            WriteOrderStacks(writer, order.TakesLater);
        }
    }

    /// <summary>
    /// A byte count and that many stacks; the caller keeps the count at 8 or below.
    /// </summary>
    private static void WriteOrderStacks(PacketWriter writer, IReadOnlyList<ItemStack> stacks)
    {
        writer.WriteByte((byte)stacks.Count);
        foreach (var stack in stacks) WriteStack(writer, stack);
    }

    internal static List<CraftOrder> ReadCraftOrders(PacketReader reader)
    {
        // At most 10 orders, one byte of count.
        var count = reader.ReadByte();

        if (count > 10)
            throw new ProtocolException($"Too many craft orders ({count}).");

        var orders = new List<CraftOrder>(count);

        for (var i = 0; i < count; i++)
        {
            var recipe = (RecipeId)reader.ReadUShort();
            var amount = reader.ReadInt();

            // A recipe of None, an amount below 1 or above CraftQueue.MaxCount is refused.
            if (recipe == RecipeId.None || amount < 1 || amount > CraftQueue.MaxCount)
                throw new ProtocolException($"Invalid craft order {recipe} x{amount}.");

            var ingredients = ReadOrderStacks(reader);
            // The tuple's first list is the ingredients and the second what is taken later, as
            // written.
            orders.Add(new CraftOrder(recipe, amount, ingredients.Item1, ingredients.Item2));
        }

        return orders;
    }

    /// <summary>
    /// Reads the two lists in the writer's order and checks their combined size.
    /// </summary>
    private static (ItemStack[], ItemStack[]) ReadOrderStacks(PacketReader reader)
    {
        var ingredients = ReadIngredients(reader);
        var takesLater = ReadIngredients(reader);

        // Together they must hold 1 to 8 stacks: 5 + 4 = 9 is refused, and so is 0 + 0.
        if (ingredients.Length + takesLater.Length is < 1 or > 8)
            throw new ProtocolException($"Invalid number of ingredients {ingredients.Length} + {takesLater.Length}.");

        return (ingredients, takesLater);
    }

    private static ItemStack[] ReadIngredients(PacketReader reader)
    {
        // Each list alone may hold up to 8; the combined bound is applied by the caller.
        var count = reader.ReadByte();

        if (count > 8) throw new ProtocolException($"Invalid number of ingredients {count}.");

        var stacks = new ItemStack[count];
        for (var i = 0; i < count; i++)
        {
            var stack = ReadStack(reader);
            // An ingredient must not be empty and must hold at most 1000 items.
            if (stack.IsEmpty || stack.Count > 1000) throw new ProtocolException($"Invalid ingredient {stack}.");
            stacks[i] = stack;
        }
        return stacks;
    }

    /// <summary>
    /// Item counts in commands and events must be at least 1.
    /// </summary>
    private static int ReadItemCount(PacketReader reader)
    {
        var count = reader.ReadInt();

        if (count < 1)
            throw new ProtocolException($"Invalid item count {count}.");

        return count;
    }

    /// <summary>
    /// Position, velocity, then a flag byte with IsGrounded as 1 and IsFlying as 2.
    /// </summary>
    private static void WritePlayerState(PacketWriter writer, PlayerState state)
    {
        writer.WriteVector3(state.Position);
        writer.WriteVector3(state.Velocity);
        writer.WriteByte((byte)((state.IsGrounded ? 1 : 0) | (state.IsFlying ? 2 : 0)));
    }

    private static PlayerState ReadPlayerState(PacketReader reader)
    {
        // Both vectors must be finite in every component.
        var position = ReadFiniteVector3(reader);
        var velocity = ReadFiniteVector3(reader);
        var flags = reader.ReadByte();

        // Any bit above the two known ones makes the byte exceed 3 and is refused.
        if (flags > 3)
            throw new ProtocolException($"Invalid player state flags {flags}.");

        return new PlayerState(position, velocity, (flags & 1) != 0, (flags & 2) != 0);
    }

    /// <summary>
    /// Every float this class reads goes through here, so NaN and either infinity never reach the
    /// game from the wire.
    /// </summary>
    internal static float ReadFinite(PacketReader reader)
    {
        var value = reader.ReadFloat();

        if (float.IsNaN(value) || float.IsInfinity(value))
            throw new ProtocolException("Non-finite number.");

        return value;
    }

    /// <summary>
    /// Components are read in X, Y, Z order, the order the constructor arguments are evaluated.
    /// </summary>
    internal static Vector3 ReadFiniteVector3(PacketReader reader) => new(
        ReadFinite(reader),
        ReadFinite(reader),
        ReadFinite(reader));

    internal static GameMode ReadMode(PacketReader reader)
    {
        var mode = (GameMode)reader.ReadByte();
        // A mode byte is accepted only when GameModes.IsDefined says it names a mode.
        if (!GameModes.IsDefined(mode)) throw new ProtocolException($"Unknown game mode {(byte)mode}.");
        return mode;
    }

    /// <summary>
    /// The speed is written only when withSpeed is true, and the reader must pass the same flag:
    /// container events and machine statuses use true, construction sites false.
    /// </summary>
    internal static void WriteMachineState(PacketWriter writer, MachineState state, bool withSpeed = false)
    {
        writer.WriteUShort((ushort)state.Recipe);
        writer.WriteInt(state.ProgressTicks);
        writer.WriteBool(state.IsWorking);
        writer.WriteInt(state.BurnTicksLeft);
        writer.WriteInt(state.BurnTicks);
        writer.WriteUShort((ushort)state.Chosen);
        writer.WriteInt(state.WaterLiters);
        if (withSpeed) writer.WriteUShort((ushort)state.SpeedPermille);
    }

    internal static MachineState ReadMachineState(PacketReader reader, bool withSpeed = false)
    {
        var recipe = (RecipeId)reader.ReadUShort();
        var progress = reader.ReadInt();
        var working = reader.ReadBool();
        var burn = reader.ReadInt();
        var burnTicks = reader.ReadInt();
        var chosen = (RecipeId)reader.ReadUShort();
        var water = reader.ReadInt();
        // When the speed is not on the wire, 1000 is used.
        var speed = withSpeed ? reader.ReadUShort() : 1000;

        // The speed is bounded by MachineProcess.MostSpeed, progress may not be negative, the fuel
        // left must lie between 0 and the fuel's total, and water may not be negative.
        if (speed > MachineProcess.MostSpeed) throw new ProtocolException($"Invalid machine speed {speed}.");
        if (progress < 0) throw new ProtocolException($"Invalid machine progress {progress}.");
        if (burnTicks < 0 || burn < 0 || burn > burnTicks)
            throw new ProtocolException($"Invalid fuel {burn} of {burnTicks}.");
        if (water < 0) throw new ProtocolException($"Invalid water {water} l.");

        return new MachineState(recipe, progress, working, burn, burnTicks, chosen, water, speed);
    }

    internal static void WriteStacks(PacketWriter writer, IReadOnlyList<ItemStack> stacks)
    {
        // The count goes as an int; ReadStacks refuses more than MaxInventorySlots.
        writer.WriteInt(stacks.Count);
        foreach (var stack in stacks) WriteStack(writer, stack);
    }

    internal static List<ItemStack> ReadStacks(PacketReader reader)
    {
        var count = reader.ReadInt();
        // Bounding the count before the list is created keeps its capacity at 256 at most.
        if (count < 0 || count > MaxInventorySlots) throw new ProtocolException($"Invalid inventory size {count}.");
        var stacks = new List<ItemStack>(count);
        for (var i = 0; i < count; i++) stacks.Add(ReadStack(reader));
        return stacks;
    }

    /// <summary>Writes one of the game's events, without a message's kind.</summary>
    public static void WriteEventBody(PacketWriter writer, IGameEvent gameEvent)
    {
        // Writes the event kind byte and its fields; ReadEvent must read each kind's fields in the
        // order written here.
        if (gameEvent is SitesBuildingEvent sitesBuilding)
        {
            writer.WriteByte(SitesBuildingEventType);
            // Each site is a block position, a block byte and an eighths byte.
            writer.WriteUShort((ushort)sitesBuilding.Sites.Count);
            foreach (var site in sitesBuilding.Sites)
            {
                writer.WriteBlockPos(site.Position);
                writer.WriteByte((byte)site.Block);
                writer.WriteByte((byte)site.Eighths);
            }
        }
        else if (gameEvent is CapsulesEvent capsules)
        {
            writer.WriteByte(CapsulesEventType);
            writer.WriteUShort((ushort)capsules.Capsules.Count);
            foreach (var news in capsules.Capsules)
            {
                // Each capsule is station, item, total, progress and speed; the reader refuses a
                // total of 0 or less, negative progress or a speed above 1000.
                writer.WriteBlockPos(news.Station);
                writer.WriteUShort((ushort)news.Item);
                writer.WriteInt(news.Count);
                writer.WriteInt(news.Progress);
                writer.WriteUShort((ushort)news.Speed);
            }
        }
        else if (gameEvent is BlockChangedEvent blockChanged)
        {
            writer.WriteByte(BlockChangedEventType);
            writer.WriteBlockPos(blockChanged.Position);
            writer.WriteByte((byte)blockChanged.Block);
            writer.WriteInt(blockChanged.PlayerId);
            writer.WriteByte(blockChanged.State);
        }
        else if (gameEvent is BlockChangesEvent blockChanges)
        {
            writer.WriteByte(BlockChangesEventType);
            writer.WriteChunkPos(blockChanges.Chunk);
            // The section Y is a signed value sent as 16 bits: -2 goes as 0xFFFE and the reader's
            // cast to short gives -2 again.
            writer.WriteUShort((ushort)(short)blockChanges.SectionY);
            writer.WriteUShort((ushort)blockChanges.Cells.Count);

            foreach (var cell in blockChanges.Cells)
            {
                // Each cell is its index within the section, the block and its state byte.
                writer.WriteUShort(cell.Index);
                writer.WriteByte((byte)cell.Block);
                writer.WriteByte(cell.State);
            }
        }
        else if (gameEvent is ChunkDataEvent chunkData)
        {
            writer.WriteByte(ChunkDataEventType);
            // Chunk contents are encoded by ChunkCodec, which the reading side also uses.
            ChunkCodec.Write(writer, chunkData.Chunk);
        }
        else if (gameEvent is PlayerJoinedEvent joined)
        {
            writer.WriteByte(PlayerJoinedEventType);
            writer.WriteInt(joined.PlayerId);
            // Player state comes before the name, the order the reader takes them.
            WritePlayerState(writer, joined.State);
            writer.WriteString(joined.Name);
            writer.WriteUShort((ushort)joined.HeldItem);
        }
        else if (gameEvent is PlayerLeftEvent left)
        {
            writer.WriteByte(PlayerLeftEventType);
            writer.WriteInt(left.PlayerId);
        }
        else if (gameEvent is PlayerSwungEvent swung)
        {
            writer.WriteByte(PlayerSwungEventType);
            writer.WriteInt(swung.PlayerId);
        }
        else if (gameEvent is PlayerDiedEvent died)
        {
            writer.WriteByte(PlayerDiedEventType);
            writer.WriteInt(died.PlayerId);
            // The death position is read back through ReadFiniteVector3, so it must be finite.
            writer.WriteVector3(died.Position);
        }
        else if (gameEvent is HeldItemEvent heldItem)
        {
            writer.WriteByte(HeldItemEventType);
            writer.WriteInt(heldItem.PlayerId);
            writer.WriteUShort((ushort)heldItem.Item);
        }
        else if (gameEvent is BlockStatusEvent blockStatus)
        {
            writer.WriteByte(BlockStatusEventType);
            writer.WriteInt(blockStatus.PlayerId);
            writer.WriteBlockPos(blockStatus.Position);
            // The status is a kind byte and the fields of that kind, see WriteBlockStatus.
            WriteBlockStatus(writer, blockStatus.Status);
        }
        else if (gameEvent is PlantedTreeEvent plantedTree)
        {
            writer.WriteByte(PlantedTreeEventType);
            // The planted flag goes before the tree shape; the reader reads it first too.
            writer.WriteBool(plantedTree.Planted);
            WriteTreeShape(writer, plantedTree.Tree);
        }
        else if (gameEvent is TreeFellEvent treeFell)
        {
            writer.WriteByte(TreeFellEventType);
            WriteTreeShape(writer, treeFell.Fall.Tree);
            writer.WriteFloat(treeFell.Fall.DirectionX);
            writer.WriteFloat(treeFell.Fall.DirectionZ);
            writer.WriteInt(treeFell.Fall.AxisY);
            writer.WriteFloat(treeFell.Fall.Angle);
            // Impact ticks are capped at 65,535 before the cast, so a value like 70,000 goes as
            // 65,535 instead of wrapping.
            writer.WriteUShort((ushort)Math.Min(treeFell.Fall.ImpactTicks, ushort.MaxValue));
            writer.WriteVector3(treeFell.Fall.Contact);
        }
        else if (gameEvent is WaterSurfaceEvent waterSurface)
        {
            // Whether the surface news is complete is carried by the kind byte itself, with no
            // separate flag.
            writer.WriteByte(waterSurface.Complete
                ? WaterSurfacesCompleteEventType
                : WaterSurfaceEventType);
            // The tile coordinates go in 24 bits each, X then Z.
            WriteInt24(writer, waterSurface.Tile.X);
            WriteInt24(writer, waterSurface.Tile.Z);
            // The news count goes in one byte; the reader reads it back as a byte.
            writer.WriteByte((byte)waterSurface.News.Count);

            foreach (var news in waterSurface.News)
            {
                // The column byte comes first, then the header byte that carries kind and change
                // of level.
                writer.WriteByte(news.Column);

                // The kind in the top two bits, the change of level in the low six.
                writer.WriteByte((byte)((byte)news.Kind << 6 | (news.Delta & 0x3F)));
                // The reader takes the extra fields by kind in exactly this way: a level only for
                // Whole, and a flow byte for every kind but Level. Changing which kind carries
                // which field means changing both sides.
                if (news.Kind == SurfaceNewsKind.Whole) writer.WriteUShort(news.Level);
                if (news.Kind != SurfaceNewsKind.Level) writer.WriteByte(news.Flow);
            }
        }
        else if (gameEvent is MachineActivityEvent machineActivity)
        {
            writer.WriteByte(MachineActivityEventType);
            writer.WriteBool(machineActivity.Complete);
            writer.WriteUShort((ushort)machineActivity.Changes.Count);

            foreach (var change in machineActivity.Changes)
            {
                writer.WriteBlockPos(change.Position);
                writer.WriteByte((byte)change.Activity);
            }
        }
        else if (gameEvent is MechanicalTurningEvent mechanicalTurning)
        {
            writer.WriteByte(MechanicalTurningEventType);
            writer.WriteBool(mechanicalTurning.Complete);
            writer.WriteUShort((ushort)mechanicalTurning.Networks.Count);

            foreach (var network in mechanicalTurning.Networks)
            {
                writer.WriteBlockPos(network.Anchor);
                writer.WriteUShort((ushort)network.Turning);
            }
        }
        else if (gameEvent is ContainerEvent container)
        {
            writer.WriteByte(ContainerEventType);
            writer.WriteInt(container.PlayerId);
            // A flag tells whether a container is open; when it is false nothing else follows and
            // the reader builds an event with no position.
            writer.WriteBool(container.Position.HasValue);

            if (container.Position.HasValue)
            {
                writer.WriteBlockPos(container.Position.Value);
                writer.WriteByte((byte)container.Block);
                // With a position present, Slots must be set, and the machine state is written
                // with its speed.
                WriteStacks(writer, container.Slots!);
                WriteMachineState(writer, container.Machine, true);
            }
        }
        else if (gameEvent is PlayerStateEvent state)
        {
            writer.WriteByte(PlayerStateEventType);
            writer.WriteInt(state.PlayerId);
            writer.WriteLong(state.Tick);
            WritePlayerState(writer, state.State);
            // The last input sequence goes after the state, the reader's order too.
            writer.WriteInt(state.LastInputSequence);
        }
        else if (gameEvent is InventoryEvent inventory)
        {
            writer.WriteByte(InventoryEventType);
            writer.WriteInt(inventory.PlayerId);
            WriteStacks(writer, inventory.Slots);
            // Slots first, then the selected slot.
            writer.WriteInt(inventory.SelectedSlot);
        }
        else if (gameEvent is HealthEvent health)
        {
            writer.WriteByte(HealthEventType);
            writer.WriteInt(health.PlayerId);
            writer.WriteInt(health.Health);
            // The reader refuses a maximum below 1 or a health outside 0..maximum.
            writer.WriteInt(health.MaxHealth);
        }
        else if (gameEvent is GameModeEvent gameMode)
        {
            writer.WriteByte(GameModeEventType);
            writer.WriteInt(gameMode.PlayerId);
            writer.WriteByte((byte)gameMode.Mode);
        }
        else if (gameEvent is CraftQueueEvent craftQueue)
        {
            writer.WriteByte(CraftQueueEventType);
            writer.WriteInt(craftQueue.PlayerId);
            // Orders are written with WriteCraftOrders, then the progress, which the reader
            // requires not to be negative.
            WriteCraftOrders(writer, craftQueue.Orders);
            writer.WriteInt(craftQueue.ProgressTicks);
        }
        else if (gameEvent is MiningEvent mining)
        {
            writer.WriteByte(MiningEventType);
            writer.WriteInt(mining.PlayerId);
            // One byte tells whether a block is being mined; the reader refuses any value but 0
            // and 1.
            writer.WriteByte((byte)(mining.Block.HasValue ? 1 : 0));

            if (mining.Block.HasValue)
            {
                writer.WriteBlockPos(mining.Block.Value);
                // Mined and needed ticks follow the block; the reader needs 0 ≤ mined ≤ needed.
                writer.WriteInt(mining.MinedTicks);
                writer.WriteInt(mining.NeededTicks);
            }
        }
        else if (gameEvent is ItemSpawnedEvent spawned)
        {
            writer.WriteByte(ItemSpawnedEventType);
            // Spawned and updated items share WriteItem and differ only in the player id that
            // follows.
            WriteItem(writer, spawned.ItemId, spawned.Stack, spawned.Position);
            writer.WriteInt(spawned.ThrowerPlayerId);
        }
        else if (gameEvent is ItemUpdatedEvent updated)
        {
            writer.WriteByte(ItemUpdatedEventType);
            WriteItem(writer, updated.ItemId, updated.Stack, updated.Position);
            writer.WriteInt(updated.CollectorPlayerId);
        }
        else if (gameEvent is ItemRemovedEvent removed)
        {
            writer.WriteByte(ItemRemovedEventType);
            writer.WriteInt(removed.ItemId);
            writer.WriteInt(removed.CollectorPlayerId);
            // Item id, collector, then the id it merged into.
            writer.WriteInt(removed.MergedIntoItemId);
        }
        else if (gameEvent is ChatMessageEvent chat)
        {
            writer.WriteByte(ChatMessageEventType);
            writer.WriteInt(chat.SenderId);
            writer.WriteString(chat.SenderName);

            // The reader tells the two kinds apart only by a sender id of 0, not by a flag, so a
            // server notice must carry sender id 0 and a player's message any other id.
            if (chat.IsFromServer)
            {
                // Written in full, so each receiver renders it in their own language.
                WriteText(writer, chat.Notice!);
            }
            else
            {
                // Player messages go as plain strings.
                writer.WriteString(chat.Text!);
            }

            // The recipient id closes both kinds of chat message.
            writer.WriteInt(chat.RecipientId);
        }
        else
        {
            throw new ArgumentException($"Unknown event type {gameEvent?.GetType().Name ?? "null"}.",
                nameof(gameEvent));
        }
    }

    /// <summary>
    /// Reads one event body, kind byte first; Read calls it once for a single event and count times
    /// for a batch.
    /// </summary>
    private static IGameEvent ReadEvent(PacketReader reader)
    {
        var eventType = reader.ReadByte();

        switch (eventType)
        {
            case SitesBuildingEventType:
            {
                var row = reader.ReadUShort();
                // A count that cannot fit at 14 bytes a site is refused before the array is made:
                // 1000 sites need 14,000 bytes left.
                if (row * 14 > reader.Remaining) throw new ProtocolException($"{row} sites building in {reader.Remaining} bytes.");
                var sites = new SiteBuild[row];
                for (var i = 0; i < row; i++)
                {
                    var position = reader.ReadBlockPos();
                    var block = (BlockId)reader.ReadByte();
                    var eighths = reader.ReadByte();
                    // Eighths run 0..8; 9 or more is refused.
                    if (eighths > 8) throw new ProtocolException($"Invalid eighths built {eighths}.");
                    sites[i] = new SiteBuild(position, block, eighths);
                }
                return new SitesBuildingEvent(sites);
            }
            case CapsulesEventType:
            {
                var count = reader.ReadUShort();
                // At 24 bytes a capsule, 100 capsules need 2,400 bytes left before the array is
                // created.
                if (count * 24 > reader.Remaining) throw new ProtocolException($"{count} capsules in {reader.Remaining} bytes.");
                var capsules = new CapsuleNews[count];
                for (var i = 0; i < count; i++)
                {
                    var station = reader.ReadBlockPos();
                    var item = (ItemId)reader.ReadUShort();
                    var total = reader.ReadInt();
                    var progress = reader.ReadInt();
                    var speed = reader.ReadUShort();
                    // Total must be positive, progress at least 0, speed at most 1000.
                    if (total <= 0 || progress < 0 || speed > 1000) throw new ProtocolException($"Invalid capsule ({total} items, progress {progress}, speed {speed}).");
                    capsules[i] = new CapsuleNews(station, item, total, progress, speed);
                }
                return new CapsulesEvent(capsules);
            }
            case BlockChangedEventType:
                return new BlockChangedEvent(
                    reader.ReadBlockPos(),
                    (BlockId)reader.ReadByte(),
                    reader.ReadInt(),
                    reader.ReadByte());
            case BlockChangesEventType:
            {
                var chunk = reader.ReadChunkPos();
                // The 16 bits are taken back as a signed short, undoing the writer's cast.
                var dayY = (short)reader.ReadUShort();
                var count = reader.ReadUShort();
                // The count may reach 16 * 16 * 32 = 8192, while each index must stay below 16 *
                // 16 * 16 = 4096.
                if (count > 16 * 16 * 32) throw new ProtocolException($"Block changes of {count} cells, more than a section holds.");
                var cells = new CellChange[count];

                for (var i = 0; i < count; i++)
                {
                    var index = reader.ReadUShort();
                    // An index of 4096 or more lies outside a section and is refused.
                    if (index >= 16 * 16 * 16) throw new ProtocolException($"Cell index {index} outside a section.");
                    cells[i] = new CellChange(index, (BlockId)reader.ReadByte(), reader.ReadByte());
                }

                return new BlockChangesEvent(chunk, dayY, cells);
            }
            case ChunkDataEventType:
                return new ChunkDataEvent(ChunkCodec.Read(reader));
            case PlayerJoinedEventType:
            {
                var playerId = reader.ReadInt();
                var state = ReadPlayerState(reader);
                var name = reader.ReadString();
                // The held item is read last, after the name.
                return new PlayerJoinedEvent(playerId, state, name, (ItemId)reader.ReadUShort());
            }
            case PlayerLeftEventType:
                return new PlayerLeftEvent(reader.ReadInt());
            case PlayerSwungEventType:
                return new PlayerSwungEvent(reader.ReadInt());
            case PlayerDiedEventType:
                return new PlayerDiedEvent(reader.ReadInt(), ReadFiniteVector3(reader));
            case BlockStatusEventType:
            {
                var playerId = reader.ReadInt();
                var position = reader.ReadBlockPos();
                return new BlockStatusEvent(playerId, position, ReadBlockStatus(reader));
            }
            case PlantedTreeEventType:
            {
                var planted = reader.ReadBool();
                // The planted flag is read before the tree, as written.
                return new PlantedTreeEvent(ReadTreeShape(reader), planted);
            }
            case TreeFellEventType:
            {
                var tree = ReadTreeShape(reader);
                var directionX = ReadFinite(reader);
                var directionZ = ReadFinite(reader);
                var axisY = reader.ReadInt();
                var angle = ReadFinite(reader);
                // Ticks arrive capped at 65,535 by the writer.
                var impactTicks = reader.ReadUShort();
                return new TreeFellEvent(new TreeFall(tree, directionX, directionZ, axisY, angle,
                    impactTicks, ReadFiniteVector3(reader)));
            }
            case WaterSurfaceEventType or WaterSurfacesCompleteEventType:
            {
                // The two coordinates are arguments evaluated left to right, so X is read before
                // Z.
                var tile = new ChunkPos(ReadInt24(reader), ReadInt24(reader));
                var count = reader.ReadByte();
                // Each news takes at least a column and a header byte, so count * 2 bounds it by
                // the bytes left.
                if (count * 2 > reader.Remaining) throw new ProtocolException($"{count} surfaces in {reader.Remaining} bytes.");
                var news = new SurfaceNews[count];

                for (var i = 0; i < count; i++)
                {
                    var column = reader.ReadByte();
                    var header = reader.ReadByte();
                    // The top two bits of the header give the kind.
                    var kind = (SurfaceNewsKind)(header >> 6);
                    // The low six bits are a signed change: 0x3D is 61, which is 32 or more, so
                    // the change is 61 - 64 = -3. A header of 0xBD thus means kind 2 and change
                    // -3.
                    var delta = (header & 0x3F) >= 32 ? (header & 0x3F) - 64 : header & 0x3F;

                    if (kind == SurfaceNewsKind.Whole)
                    {
                        var level = reader.ReadUShort();
                        // A level above WaterSurfaces.MostLevel is refused.
                        if (level > WaterSurfaces.MostLevel) throw new ProtocolException($"A surface's level {level} over 15 bits.");
                        // For Whole the level is read before the flow byte, the order the writer
                        // puts them.
                        news[i] = SurfaceNews.Whole(column, level, reader.ReadByte());
                    }
                    else
                    {
                        // Six bits already keep the change at 31 or below, so only the lower bound
                        // needs a check here.
                        if (delta < -SurfaceNews.MostDelta) throw new ProtocolException($"A surface moved by {delta}.");
                        // Level carries no flow byte; LevelAndFlow and the remaining kind each
                        // read one, as the writer's rule sets.
                        if (kind == SurfaceNewsKind.Level) news[i] = SurfaceNews.Moved(column, delta);
                        else news[i] = kind == SurfaceNewsKind.LevelAndFlow
                            ? SurfaceNews.MovedAndFlows(column, delta, reader.ReadByte())
                            : SurfaceNews.Flows(column, reader.ReadByte());
                    }
                }

                return new WaterSurfaceEvent(tile, news, eventType == WaterSurfacesCompleteEventType);
            }
            case MachineActivityEventType:
            {
                var complete = reader.ReadBool();
                var count = reader.ReadUShort();
                // At 13 bytes a machine, a count is refused when it cannot fit in what is left.
                if (count * 13 > reader.Remaining) throw new ProtocolException($"{count} machines' activity in {reader.Remaining} bytes.");
                var changes = new MachineActivityChange[count];

                for (var i = 0; i < count; i++)
                {
                    var position = reader.ReadBlockPos();
                    var activity = reader.ReadByte();
                    // Any bit outside MachineActivityFlags makes the activity invalid.
                    if ((activity & ~(int)MachineActivityFlags) != 0)
                        throw new ProtocolException($"Invalid machine activity {activity}.");
                    changes[i] = new MachineActivityChange(position, (MachineActivity)activity);
                }

                return new MachineActivityEvent(changes, complete);
            }
            case MechanicalTurningEventType:
            {
                var complete = reader.ReadBool();
                var count = reader.ReadUShort();
                // Each network is read as an anchor and a 16-bit turning, checked against the
                // bytes left at 14 each.
                if (count * 14 > reader.Remaining) throw new ProtocolException($"{count} networks' turning in {reader.Remaining} bytes.");
                var networks = new NetworkTurning[count];

                for (var i = 0; i < count; i++)
                {
                    var anchor = reader.ReadBlockPos();
                    var turning = reader.ReadUShort();
                    // Turning runs 0..1000.
                    if (turning > 1000) throw new ProtocolException($"Invalid turning {turning}.");
                    networks[i] = new NetworkTurning(anchor, turning);
                }

                return new MechanicalTurningEvent(networks, complete);
            }
            case HeldItemEventType:
                return new HeldItemEvent(reader.ReadInt(), (ItemId)reader.ReadUShort());
            case ContainerEventType:
            {
                var playerId = reader.ReadInt();
                // When no container is open, the event carries no position, no slots and default
                // block and machine values.
                if (!reader.ReadBool())
                    return new ContainerEvent(playerId, null, default, null, default);
                var position = reader.ReadBlockPos();
                var block = (BlockId)reader.ReadByte();
                var slots = ReadStacks(reader);
                // The machine state here is read with its speed, as WriteEventBody writes it.
                return new ContainerEvent(playerId, position, block, slots, ReadMachineState(reader, true));
            }
            case PlayerStateEventType:
                {
                    var id = reader.ReadInt();
                    var tick = reader.ReadLong();
                    var state = ReadPlayerState(reader);
                    return new PlayerStateEvent(id, tick, state, reader.ReadInt());
                }
            case InventoryEventType:
                {
                    var id = reader.ReadInt();
                    var slots = ReadStacks(reader);
                    var selectedSlot = reader.ReadInt();
                    return new InventoryEvent(id, slots, selectedSlot);
                }
            case HealthEventType:
                {
                    var id = reader.ReadInt();
                    var health = reader.ReadInt();
                    var maxHealth = reader.ReadInt();

                    // Health must lie in 0..maxHealth, and maxHealth must be at least 1.
                    if (maxHealth < 1 || health < 0 || health > maxHealth)
                        throw new ProtocolException($"Invalid health {health}/{maxHealth}.");

                    return new HealthEvent(id, health, maxHealth);
                }
            case GameModeEventType:
                return new GameModeEvent(reader.ReadInt(), ReadMode(reader));
            case CraftQueueEventType:
                {
                    var playerId = reader.ReadInt();
                    var orders = ReadCraftOrders(reader);
                    var progressTicks = reader.ReadInt();

                    // Progress may be zero but not negative.
                    if (progressTicks < 0)
                        throw new ProtocolException($"Invalid craft progress {progressTicks}.");

                    return new CraftQueueEvent(playerId, orders, progressTicks);
                }
            case MiningEventType:
                {
                    var id = reader.ReadInt();
                    var has = reader.ReadByte();

                    // A flag of 0 ends the event with no block and zero ticks.
                    if (has == 0)
                        return new MiningEvent(id, null, 0, 0);

                    if (has != 1)
                        throw new ProtocolException($"Invalid mining flag {has}.");

                    var block = reader.ReadBlockPos();
                    var minedTicks = reader.ReadInt();
                    var neededTicks = reader.ReadInt();

                    // Needed ticks may not be negative and mined ticks must lie between 0 and
                    // needed.
                    if (neededTicks < 0 || minedTicks < 0 || minedTicks > neededTicks)
                        throw new ProtocolException($"Invalid mining progress {minedTicks}/{neededTicks}.");

                    return new MiningEvent(id, block, minedTicks, neededTicks);
                }
            case ItemSpawnedEventType:
                {
                    ReadItem(reader, out var itemId, out var stack, out var position);
                    // The thrower id follows the item fields.
                    return new ItemSpawnedEvent(itemId, stack, position, reader.ReadInt());
                }
            case ItemUpdatedEventType:
                {
                    ReadItem(reader, out var itemId, out var stack, out var position);
                    // For updates the final int is the collector's id.
                    return new ItemUpdatedEvent(itemId, stack, position, reader.ReadInt());
                }
            case ItemRemovedEventType:
                return new ItemRemovedEvent(reader.ReadInt(), reader.ReadInt(), reader.ReadInt());
            case ChatMessageEventType:
                {
                    var senderId = reader.ReadInt();
                    var senderName = reader.ReadString();

                    // A sender id of 0 marks a notice from the server, which is read as a text;
                    // other senders send a plain string.
                    if (senderId == 0)
                        return new ChatMessageEvent(ReadText(reader), reader.ReadInt());

                    var text = reader.ReadString();
                    return new ChatMessageEvent(senderId, senderName, text, reader.ReadInt());
                }

            default:
                throw new ProtocolException($"Unknown event type {eventType}.");
        }
    }

    /// <summary>
    /// A kind byte and then that kind's fields; None writes nothing more, and kinds not listed here
    /// also write only the kind byte.
    /// </summary>
    private static void WriteBlockStatus(PacketWriter writer, BlockStatus status)
    {
        writer.WriteByte((byte)status.Kind);

        switch (status.Kind)
        {
            case BlockStatusKind.None:
                break;
            case BlockStatusKind.Torch:
                writer.WriteInt(status.TorchTicksLeft);
                break;
            case BlockStatusKind.Sapling:
                writer.WriteInt(status.SaplingGrown);
                writer.WriteInt(status.SaplingNeeded);
                writer.WriteByte((byte)status.SaplingWait);
                break;
            case BlockStatusKind.Machine:
                // Machines send their state with speed, then their wait, then their power reading.
                WriteMachineState(writer, status.Machine, true);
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
                // Construction sites send their state without speed, the wait, and the delivered
                // counts.
                WriteMachineState(writer, status.Machine, false);
                writer.WriteByte((byte)status.MachineWait);
                // The reader refuses more than 8 delivered counts.
                writer.WriteByte((byte)status.SiteDelivered!.Count);
                foreach (var delivered in status.SiteDelivered!)
                    writer.WriteUShort((ushort)Math.Min(ushort.MaxValue, delivered));
                break;
            case BlockStatusKind.Post:
                writer.WriteByte((byte)status.PostWait);
                // The post's wait, its stack, its target block and its power reading, in the
                // reader's order.
                WriteStack(writer, status.PostStack);
                writer.WriteByte((byte)status.PostTarget);
                WritePowerReading(writer, status.Power);
                break;
            case BlockStatusKind.Spring:
                writer.WriteInt(status.SpringLiters);
                break;
        }
    }

    /// <summary>
    /// A part outside a network sends only the false flag; one inside adds supply, demand and
    /// speed.
    /// </summary>
    private static void WritePowerReading(PacketWriter writer, PowerReading power)
    {
        writer.WriteBool(power.InNetwork);
        if (!power.InNetwork) return;
        writer.WriteInt(power.SupplyWatts);
        writer.WriteInt(power.DemandWatts);
        writer.WriteUShort((ushort)power.Speed);
    }

    private static PowerReading ReadPowerReading(PacketReader reader)
    {
        // Without a network the reading is the default value.
        if (!reader.ReadBool()) return default;
        var supply = ReadCount(reader);
        var demand = ReadCount(reader);
        var speed = reader.ReadUShort();
        // A network speed above 1000 is refused; supply and demand need only be at least 0.
        if (speed > 1000) throw new ProtocolException($"Invalid network speed {speed}.");
        return new PowerReading(supply, demand, speed);
    }

    /// <summary>
    /// Reads a status in the order WriteBlockStatus wrote it, checking each field.
    /// </summary>
    private static BlockStatus ReadBlockStatus(PacketReader reader)
    {
        var kind = (BlockStatusKind)reader.ReadByte();

        switch (kind)
        {
            case BlockStatusKind.None:
                return BlockStatus.Nothing;
            case BlockStatusKind.Torch:
                // Ticks left need only be at least 0.
                return BlockStatus.OfTorch(ReadCount(reader));
            case BlockStatusKind.Sapling:
                {
                    // Grown and needed are each at least 0; they are not compared here.
                    var grown = ReadCount(reader);
                    var needed = ReadCount(reader);
                    var wait = (SaplingWait)reader.ReadByte();

                    // This accepts every value up to SaplingWait.NoRoom, so a new wait must be
                    // numbered at or below it, or the bound moved. The same holds for the machine,
                    // pump and post waits below.
                    if (wait > SaplingWait.NoRoom)
                        throw new ProtocolException($"Invalid sapling wait {wait}.");

                    return BlockStatus.OfSapling(grown, needed, wait);
                }
            case BlockStatusKind.Machine:
                {
                    var machine = ReadMachineState(reader, true);
                    var wait = (MachineWait)reader.ReadByte();

                    // A wait above MachineWait.NoRoom is refused.
                    if (wait > MachineWait.NoRoom)
                        throw new ProtocolException($"Invalid machine wait {wait}.");

                    return BlockStatus.OfMachine(machine, wait, ReadPowerReading(reader));
                }
            case BlockStatusKind.Site:
                {
                    var machine = ReadMachineState(reader);
                    var wait = (MachineWait)reader.ReadByte();
                    // Only four waits are allowed for a site: none, no recipe, missing material
                    // and no room.
                    if (wait != default && wait != MachineWait.NoRecipe && wait != MachineWait.Missing &&
                        wait != MachineWait.NoRoom)
                        throw new ProtocolException($"Invalid construction site wait {wait}.");
                    var count = reader.ReadByte();
                    // Up to 8 materials, each count read as 16 bits.
                    if (count > 8) throw new ProtocolException($"A construction site of {count} materials.");
                    var delivered = new int[count];
                    for (var i = 0; i < count; i++) delivered[i] = reader.ReadUShort();
                    return BlockStatus.OfSite(machine, wait, delivered);
                }
            case BlockStatusKind.PowerPart:
                return BlockStatus.OfPowerPart(ReadPowerReading(reader));
            case BlockStatusKind.WaterWheel:
                {
                    var falling = ReadCount(reader);
                    var flowing = ReadCount(reader);
                    // Falling, flowing and watts must each be at least 0.
                    var watts = ReadCount(reader);

                    return BlockStatus.OfWaterWheel(falling, flowing, watts, ReadPowerReading(reader));
                }
            case BlockStatusKind.Pipe:
                {
                    var liters = ReadCount(reader);
                    var pumps = ReadCount(reader);
                    var targets = ReadCount(reader);
                    var wait = (PumpWait)reader.ReadByte();

                    // A wait above PumpWait.NoPower is refused.
                    if (wait > PumpWait.NoPower)
                        throw new ProtocolException($"Invalid pump wait {wait}.");

                    return BlockStatus.OfPipe(liters, pumps, targets, wait, ReadPowerReading(reader));
                }
            case BlockStatusKind.Well:
                var units = reader.ReadByte();
                // A well holds 0..8 units.
                if (units > 8) throw new ProtocolException($"A well of {units} units.");
                return BlockStatus.OfWell(units);
            case BlockStatusKind.Post:
                {
                    var wait = (PostWait)reader.ReadByte();
                    // A wait above PostWait.SourceOnlyTakes is refused.
                    if (wait > PostWait.SourceOnlyTakes) throw new ProtocolException($"Invalid post wait {wait}.");
                    var stack = ReadStack(reader);
                    var block = (BlockId)reader.ReadByte();
                    return BlockStatus.OfPost(wait, stack, block, ReadPowerReading(reader));
                }
            case BlockStatusKind.Spring:
                // Spring litres need only be at least 0.
                return BlockStatus.OfSpring(ReadCount(reader));
            default:
                // A status kind this switch does not handle ends the packet with a
                // ProtocolException.
                throw new ProtocolException($"Invalid block status {kind}.");
        }
    }
}
