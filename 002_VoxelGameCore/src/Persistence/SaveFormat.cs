/*
 * Serializes each piece of a saved world into its own byte array and reads it back. Every array
 * starts with a four-letter magic tag chosen by Kind, then the format version, then a body whose
 * layout is fixed by the matching Write and Read pair. Writers open with Begin, and readers go
 * through Read, which checks the tag and version, runs the body reader, requires that no bytes are
 * left over, and turns ProtocolException into InvalidDataException naming the file kind. Each
 * Write/Read pair must write and read the same fields in the same order, because the body has no
 * field tags.
 */
using System.Numerics;
using System.Collections.Generic;
using System.IO;
using VoxelGame.Core.Items;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Persistence;

/// <summary>
/// One dropped item stack as stored in an items file: its stack, its position and its age in ticks.
/// </summary>
public sealed class SavedItem
{
    public SavedItem(ItemStack stack, Vector3 position, int ageTicks)
    {
        Stack = stack;
        Position = position;
        AgeTicks = ageTicks;
    }

    public ItemStack Stack { get; }

    public Vector3 Position { get; }

    public int AgeTicks { get; }
}

/// <summary>
/// A block container as stored in a containers file: its position, its slot stacks and its machine
/// state, which defaults when none is given.
/// </summary>
public sealed class SavedContainer
{
    public SavedContainer(BlockPos position, IReadOnlyList<ItemStack> slots, MachineState machine = default)
    {
        Position = position;
        // Slots may not be null. Its entries are written as they are.
        Slots = slots ?? throw new System.ArgumentNullException(nameof(slots));
        Machine = machine;
    }

    public MachineState Machine { get; }

    public BlockPos Position { get; }

    public IReadOnlyList<ItemStack> Slots { get; }
}

public static class SaveFormat
{
    /// <summary>
    /// Read accepts only files whose version equals this value exactly, so changing any body layout
    /// below requires changing it too.
    /// </summary>
    public const int Version = 59;

    /// <summary>
    /// Read rejects every version below Version, so with both constants equal only this one version
    /// loads. The value appears only in the error text.
    /// </summary>
    public const int OldestReadVersion = 59;

    /// <summary>
    /// The caps bound the counts that readers accept, so a damaged count fails fast instead of
    /// driving a huge loop.
    /// </summary>
    private const int MaxItems = 1000000;
    private const int MaxContainers = 1000000;
    private const int MaxTorches = 10000000;
    private const int MaxPlants = 10000000;
    private const int MaxCapsules = 1000000;

    /// <summary>
    /// Each value indexes Kinds by its number, so the two lists must stay in the same order and
    /// have the same length.
    /// </summary>
    private enum Kind { World, Chunk, Player, Items, Containers, Torches, Plants, Post }

    /// <summary>
    /// Name goes into error messages. Magic is written one byte per character, so the letters must
    /// stay in single-byte ASCII.
    /// </summary>
    private static readonly (string Name, string Magic)[] Kinds =
    {
        ("world", "VGWD"),
        ("chunk", "VGCH"),
        ("player", "VGPL"),
        ("items", "VGIT"),
        ("containers", "VGCT"),
        ("torches", "VGTO"),
        ("plants", "VGPT"),
        ("post", "VGPO"),
    };

    /// <summary>
    /// The body is terrain, the tick, the mode as one byte, a spawn flag and, only when the flag is
    /// true, the spawn X then Z.
    /// </summary>
    public static byte[] WriteWorld(SavedWorld world)
    {
        if (world == null)
        {
            throw new System.ArgumentNullException(nameof(world));
        }

        var writer = Begin(Kind.World);
        GameProtocol.WriteTerrain(writer, world.Terrain);
        writer.WriteLong(world.Tick);
        writer.WriteByte((byte)world.DefaultMode);
        // Writing the flag lets ReadWorld know whether two more ints follow. With spawn (3, -7)
        // the body ends with true, 3, -7, and with no spawn it ends with false.
        writer.WriteBool(world.Spawn.HasValue);
        if (world.Spawn.HasValue)
        {
            writer.WriteInt(world.Spawn.Value.X);
            writer.WriteInt(world.Spawn.Value.Z);
        }

        return writer.ToArray();
    }

    /// <summary>
    /// Reads the fields in WriteWorld's order and rejects a negative tick.
    /// </summary>
    public static SavedWorld ReadWorld(byte[] data) =>
        Read(data, Kind.World, (reader, _) =>
        {
            var terrain = GameProtocol.ReadTerrain(reader);
            var tick = reader.ReadLong();
            if (tick < 0)
            {
                throw new ProtocolException($"Invalid world tick {tick}.");
            }

            var mode = GameProtocol.ReadMode(reader);
            (int X, int Z)? spawn = null;
            if (reader.ReadBool())
            {
                // Tuple elements are evaluated left to right, so the first int read is X and the
                // second is Z, matching the write order.
                spawn = (reader.ReadInt(), reader.ReadInt());
            }

            return new SavedWorld(terrain, tick, mode, spawn);
        });

    public static byte[] WriteChunk(ChunkData chunk)
    {
        if (chunk == null)
        {
            throw new System.ArgumentNullException(nameof(chunk));
        }

        var writer = Begin(Kind.Chunk);
        ChunkCodec.Write(writer, chunk);
        return writer.ToArray();
    }

    /// <summary>
    /// The whole body is handled by ChunkCodec. Read still checks that it consumed every byte.
    /// </summary>
    public static ChunkData ReadChunk(byte[] data) =>
        Read(data, Kind.Chunk, (reader, _) => ChunkCodec.Read(reader));

    /// <summary>
    /// A player without a position cannot be saved, because the format has no flag for a missing
    /// position and always writes a vector.
    /// </summary>
    public static byte[] WritePlayer(PlayerRecord player)
    {
        if (player == null)
        {
            throw new System.ArgumentNullException(nameof(player));
        }

        if (!player.Position.HasValue)
        {
            throw new System.ArgumentException("A saved player needs a position.", nameof(player));
        }

        var writer = Begin(Kind.Player);
        writer.WriteString(player.Name);
        writer.WriteVector3(player.Position.Value);
        GameProtocol.WriteStacks(writer, player.Slots);
        writer.WriteInt(player.SelectedSlot);
        writer.WriteByte((byte)player.Mode);
        writer.WriteBool(player.IsFlying);
        writer.WriteInt(player.Health);
        GameProtocol.WriteCraftOrders(writer, player.CraftOrders);
        writer.WriteInt(player.CraftProgressTicks);
        return writer.ToArray();
    }

    /// <summary>
    /// Rejects negative health and negative craft progress. The position must be finite.
    /// </summary>
    public static PlayerRecord ReadPlayer(byte[] data) =>
        Read(data, Kind.Player, (reader, _) =>
        {
            var name = reader.ReadString();
            var position = GameProtocol.ReadFiniteVector3(reader);
            var slots = GameProtocol.ReadStacks(reader);
            var selected = reader.ReadInt();
            var mode = GameProtocol.ReadMode(reader);
            var flying = reader.ReadBool();
            var health = reader.ReadInt();
            if (health < 0)
            {
                throw new ProtocolException($"Invalid health {health}.");
            }

            var orders = GameProtocol.ReadCraftOrders(reader);
            var progress = reader.ReadInt();
            if (progress < 0)
            {
                throw new ProtocolException($"Invalid craft progress {progress}.");
            }

            return new PlayerRecord(name, position, slots, selected, mode, flying, health, orders, progress);
        });

    /// <summary>
    /// Writes the count, then each item's stack, position and age. Nothing is filtered on write.
    /// </summary>
    public static byte[] WriteItems(IReadOnlyCollection<SavedItem> items)
    {
        if (items == null)
        {
            throw new System.ArgumentNullException(nameof(items));
        }

        var writer = Begin(Kind.Items);
        writer.WriteInt(items.Count);
        foreach (var item in items)
        {
            GameProtocol.WriteStack(writer, item.Stack);
            writer.WriteVector3(item.Position);
            writer.WriteInt(item.AgeTicks);
        }

        return writer.ToArray();
    }

    /// <summary>
    /// Unlike the other readers, this one quietly repairs entries instead of rejecting them.
    /// </summary>
    public static List<SavedItem> ReadItems(byte[] data) =>
        Read(data, Kind.Items, (reader, _) =>
        {
            var count = reader.ReadInt();
            if (count < 0 || count > MaxItems)
            {
                throw new ProtocolException($"Invalid item count {count}.");
            }

            // Capacity is capped at 1024 so that a large count in the file does not allocate up
            // front. The list still grows as real entries are read.
            var items = new List<SavedItem>(System.Math.Min(count, 1024));
            for (var i = 0; i < count; i++)
            {
                var stack = GameProtocol.ReadStack(reader);
                var position = GameProtocol.ReadFiniteVector3(reader);
                var age = reader.ReadInt();
                // Empty stacks are skipped, but their bytes have already been read, so the stream
                // stays aligned. For example, a count of 3 with one empty stack returns 2 items.
                if (!stack.IsEmpty)
                {
                    // A negative age is clamped to 0 rather than rejected.
                    items.Add(new SavedItem(stack, position, System.Math.Max(0, age)));
                }
            }

            return items;
        });

    public static byte[] WriteContainers(IReadOnlyCollection<SavedContainer> containers)
    {
        if (containers == null)
        {
            throw new System.ArgumentNullException(nameof(containers));
        }

        var writer = Begin(Kind.Containers);
        writer.WriteInt(containers.Count);
        foreach (var container in containers)
        {
            writer.WriteBlockPos(container.Position);
            GameProtocol.WriteStacks(writer, container.Slots);
            // withSpeed must be false both here and in ReadContainers, or the body length will
            // not match.
            GameProtocol.WriteMachineState(writer, container.Machine, withSpeed: false);
        }

        return writer.ToArray();
    }

    /// <summary>
    /// Reads each container in WriteContainers' order: position, slot stacks, then machine state
    /// without speed.
    /// </summary>
    public static List<SavedContainer> ReadContainers(byte[] data) =>
        Read(data, Kind.Containers, (reader, _) =>
        {
            var count = reader.ReadInt();
            if (count < 0 || count > MaxContainers)
            {
                throw new ProtocolException($"Invalid container count {count}.");
            }

            var containers = new List<SavedContainer>(System.Math.Min(count, 1024));
            for (var i = 0; i < count; i++)
            {
                var position = reader.ReadBlockPos();
                var slots = GameProtocol.ReadStacks(reader);
                var machine = GameProtocol.ReadMachineState(reader, withSpeed: false);
                containers.Add(new SavedContainer(position, slots, machine));
            }

            return containers;
        });

    /// <summary>
    /// Capsules are stored under the Post kind, so their files carry that tag and use "post" in
    /// error messages.
    /// </summary>
    public static byte[] WriteCapsules(IReadOnlyCollection<TubeCapsule> capsules)
    {
        if (capsules == null)
        {
            throw new System.ArgumentNullException(nameof(capsules));
        }

        var writer = Begin(Kind.Post);
        writer.WriteInt(capsules.Count);
        foreach (var capsule in capsules)
        {
            writer.WriteBlockPos(capsule.Station);
            GameProtocol.WriteStack(writer, capsule.Stack);
            writer.WriteBlockPos(capsule.Cell);
            writer.WriteInt(capsule.Progress);
        }

        return writer.ToArray();
    }

    /// <summary>
    /// Each capsule must carry a non-empty stack and a non-negative progress. Either fault fails
    /// the whole file.
    /// </summary>
    public static List<TubeCapsule> ReadCapsules(byte[] data) =>
        Read(data, Kind.Post, (reader, _) =>
        {
            var count = reader.ReadInt();
            if (count < 0 || count > MaxCapsules)
            {
                throw new ProtocolException($"Invalid capsule count {count}.");
            }

            var capsules = new List<TubeCapsule>(System.Math.Min(count, 1024));
            for (var i = 0; i < count; i++)
            {
                var station = reader.ReadBlockPos();
                var stack = GameProtocol.ReadStack(reader);
                if (stack.IsEmpty)
                {
                    throw new ProtocolException("A capsule carries a stack.");
                }

                var cell = reader.ReadBlockPos();
                var progress = reader.ReadInt();
                if (progress < 0)
                {
                    throw new ProtocolException($"Invalid capsule progress {progress}.");
                }

                capsules.Add(new TubeCapsule(station, stack, cell, progress));
            }

            return capsules;
        });

    /// <summary>
    /// Each torch is stored as its block position followed by an int value.
    /// </summary>
    public static byte[] WriteTorches(IReadOnlyCollection<System.Collections.Generic.KeyValuePair<BlockPos, int>> torches)
    {
        if (torches == null)
        {
            throw new System.ArgumentNullException(nameof(torches));
        }

        var writer = Begin(Kind.Torches);
        writer.WriteInt(torches.Count);
        foreach (var torch in torches)
        {
            writer.WriteBlockPos(torch.Key);
            writer.WriteInt(torch.Value);
        }

        return writer.ToArray();
    }

    /// <summary>
    /// A torch time must be at least 1. A zero or negative time makes the file fail to load.
    /// </summary>
    public static List<System.Collections.Generic.KeyValuePair<BlockPos, int>> ReadTorches(byte[] data) =>
        Read(data, Kind.Torches, (reader, _) =>
        {
            var count = reader.ReadInt();
            if (count < 0 || count > MaxTorches)
            {
                throw new ProtocolException($"Invalid torch count {count}.");
            }

            var torches = new List<System.Collections.Generic.KeyValuePair<BlockPos, int>>(System.Math.Min(count, 1024));
            for (var i = 0; i < count; i++)
            {
                var position = reader.ReadBlockPos();
                var seconds = reader.ReadInt();
                if (seconds <= 0)
                {
                    throw new ProtocolException($"Invalid torch time {seconds}.");
                }

                torches.Add(new System.Collections.Generic.KeyValuePair<BlockPos, int>(position, seconds));
            }

            return torches;
        });

    /// <summary>
    /// Two lists in one file: first the saplings as position and time pairs, then the tree shapes,
    /// each with its own count in front.
    /// </summary>
    public static byte[] WritePlants(
        IReadOnlyCollection<System.Collections.Generic.KeyValuePair<BlockPos, int>> saplings,
        IReadOnlyCollection<TreeShape> trees)
    {
        if (saplings == null)
        {
            throw new System.ArgumentNullException(nameof(saplings));
        }

        if (trees == null)
        {
            throw new System.ArgumentNullException(nameof(trees));
        }

        var writer = Begin(Kind.Plants);
        writer.WriteInt(saplings.Count);
        foreach (var sapling in saplings)
        {
            writer.WriteBlockPos(sapling.Key);
            writer.WriteInt(sapling.Value);
        }

        writer.WriteInt(trees.Count);
        foreach (var tree in trees)
        {
            GameProtocol.WriteTreeShape(writer, tree);
        }

        return writer.ToArray();
    }

    /// <summary>
    /// A sapling time may be 0, unlike a torch time. Both counts use the MaxPlants cap.
    /// </summary>
    public static (List<System.Collections.Generic.KeyValuePair<BlockPos, int>> Saplings, List<TreeShape> Trees) ReadPlants(byte[] data) =>
        Read(data, Kind.Plants, (reader, _) =>
        {
            var count = reader.ReadInt();
            if (count < 0 || count > MaxPlants)
            {
                throw new ProtocolException($"Invalid sapling count {count}.");
            }

            var saplings = new List<System.Collections.Generic.KeyValuePair<BlockPos, int>>(System.Math.Min(count, 1024));
            for (var i = 0; i < count; i++)
            {
                var position = reader.ReadBlockPos();
                var seconds = reader.ReadInt();
                if (seconds < 0)
                {
                    throw new ProtocolException($"Invalid sapling time {seconds}.");
                }

                saplings.Add(new System.Collections.Generic.KeyValuePair<BlockPos, int>(position, seconds));
            }

            // The tree count is read only after every sapling has been read, because nothing marks
            // where the sapling list ends.
            var trunkCount = reader.ReadInt();
            if (trunkCount < 0 || trunkCount > MaxPlants)
            {
                throw new ProtocolException($"Invalid tree count {trunkCount}.");
            }

            var trees = new List<TreeShape>(System.Math.Min(trunkCount, 1024));
            for (var i = 0; i < trunkCount; i++)
            {
                trees.Add(GameProtocol.ReadTreeShape(reader));
            }

            return (saplings, trees);
        });

    /// <summary>
    /// Writes the kind's magic bytes and then Version. Every Write method calls this before its
    /// body, so each file starts with the same header layout.
    /// </summary>
    private static PacketWriter Begin(Kind kind)
    {
        var writer = new PacketWriter(256);
        foreach (var letter in Kinds[(int)kind].Magic)
        {
            writer.WriteByte((byte)letter);
        }

        writer.WriteInt(Version);
        return writer;
    }

    /// <summary>
    /// Compares only the first magic-length bytes, so the caller must pass at least that many. Read
    /// passes an array of exactly that size, and VersionOf first checks for at least 8 bytes.
    /// </summary>
    private static bool StartsWith(byte[] data, Kind kind)
    {
        var magic = Kinds[(int)kind].Magic;
        for (var i = 0; i < magic.Length; i++)
        {
            if (data[i] != magic[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>What version a save was written with, if it looks like a save at all.</summary>
    public static int? VersionOf(byte[] data)
    {
        // Eight bytes is the smallest header: four magic bytes plus the version int.
        if (data == null || data.Length < 8)
        {
            return null;
        }

        // Tries each kind's magic in turn. A match on any kind is enough, and the version is read
        // from the four bytes after the tag.
        for (var i = 0; i < Kinds.Length; i++)
        {
            if (StartsWith(data, (Kind)i))
            {
                var reader = new PacketReader(data, 4, 4);
                return reader.ReadInt();
            }
        }

        // Data that matches no kind's tag returns null rather than a version.
        return null;
    }

    /// <summary>A world saved by an older build.</summary>
    public static bool IsFromOlderVersion(byte[] world)
    {
        // A null result, meaning the data is not a save, counts as not older. Only a readable
        // version below Version returns true.
        var version = VersionOf(world);
        return version.HasValue && version.Value < Version;
    }

    /// <summary>
    /// readBody receives the reader, already past the header, and the file's version. Every caller
    /// here ignores the version, since only Version itself gets this far.
    /// </summary>
    private static T Read<T>(byte[] data, Kind file, System.Func<PacketReader, int, T> readBody)
    {
        if (data == null)
        {
            throw new System.ArgumentNullException(nameof(data));
        }

        var name = Kinds[(int)file].Name;
        try
        {
            var reader = new PacketReader(data);
            var magic = new byte[Kinds[(int)file].Magic.Length];
            reader.ReadBytes(magic, 0, magic.Length);
            if (!StartsWith(magic, file))
            {
                throw new InvalidDataException($"Not a {name} file.");
            }

            var version = reader.ReadInt();
            // A version above Version, such as 60, fails here with the newer-build message. A
            // version below it, such as 58, fails at the next check with the older-build message.
            if (version > Version)
            {
                throw new InvalidDataException(
                    $"The {name} file has format version {version}, made by a newer build (this one reads up to {Version}).");
            }

            if (version < Version)
            {
                throw new InvalidDataException(
                    $"The {name} file has format version {version}, made by an older build (this one reads {OldestReadVersion} to {Version}). Delete the world.");
            }

            var value = readBody(reader, version);
            // Trailing bytes after a correctly read body still fail the load, so a body read that
            // stops early cannot pass unnoticed.
            reader.EnsureFullyRead();
            return value;
        }
        catch (ProtocolException e)
        {
            // Only ProtocolException is wrapped. The InvalidDataException thrown above for a bad
            // tag or version passes through unchanged, as does any other exception.
            throw new InvalidDataException($"The {name} file is damaged: {e.Message}", e);
        }
    }
}
