using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Persistence
{
    /// <summary>
    /// The binary form of the save folder: what the world file, a chunk file,
    /// a player file, the dropped items file, the containers file, the
    /// torches file and the plants file hold.
    ///
    /// Every file starts with a four-byte magic and the format version, then
    /// the body: the magic says what the file is, the version says when it was
    /// written. The reader refuses a file from a version it does not read
    /// rather than guessing, and refuses leftover bytes rather than loading the
    /// front of a damaged file.
    /// </summary>
    public static class SaveFormat
    {
        private static readonly byte[] WorldMagic = { (byte)'V', (byte)'G', (byte)'W', (byte)'D' };
        private static readonly byte[] ChunkMagic = { (byte)'V', (byte)'G', (byte)'C', (byte)'H' };
        private static readonly byte[] PlayerMagic = { (byte)'V', (byte)'G', (byte)'P', (byte)'L' };
        private static readonly byte[] ItemsMagic = { (byte)'V', (byte)'G', (byte)'I', (byte)'T' };
        private static readonly byte[] ContainersMagic = { (byte)'V', (byte)'G', (byte)'C', (byte)'T' };
        private static readonly byte[] TorchesMagic = { (byte)'V', (byte)'G', (byte)'T', (byte)'O' };
        private static readonly byte[] PlantsMagic = { (byte)'V', (byte)'G', (byte)'P', (byte)'T' };

        /// <summary>
        /// The format a save is stamped with.
        /// </summary>
        public const int Version = 47;

        /// <summary>The oldest format this build still opens.</summary>
        public const int OldestReadVersion = 46;

        /// <summary>The sanity cap on item count in a dropped items file.</summary>
        private const int MaxItems = 1000000;

        /// <summary>The sanity cap on container count in a container file.</summary>
        private const int MaxContainers = 1000000;

        /// <summary>The sanity cap on torch count in a torches file.</summary>
        private const int MaxTorches = 10000000;

        /// <summary>The sanity cap on plant count in a plants file: saplings and trees each get their own room under it.</summary>
        private const int MaxPlants = 10000000;

        /// <summary>The byte that follows the terrain settings in a world file of
        /// the oldest read version when its rivers are cut by the columns.</summary>
        private const byte RiversByTheColumns = 1;

        public static byte[] WriteWorld(SavedWorld world)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));

            PacketWriter writer = Begin(WorldMagic);
            // The terrain, tick and mode follow in the order ReadWorld reads them. A current file
            // has no byte between the terrain and the tick.
            GameProtocol.WriteTerrain(writer, world.Terrain);
            writer.WriteLong(world.Tick);
            writer.WriteByte((byte)world.DefaultMode);
            return writer.ToArray();
        }

        public static SavedWorld ReadWorld(byte[] data)
        {
            return Read<SavedWorld>(data, WorldMagic, "world", (reader, version) =>
            {
                TerrainSettings terrain = GameProtocol.ReadTerrain(reader);
                // Only a file of the oldest read version has a byte between the terrain settings
                // and the tick. A newer file goes straight on to the tick. If OldestReadVersion is
                // raised, this test moves to a different version, so the rule for that version
                // must be checked again. A version 46 file whose byte is RiversByTheColumns then
                // reads exactly like a current one.
                if (version == OldestReadVersion && reader.ReadByte() != RiversByTheColumns)
                {
                    throw new InvalidDataException("The world was made by the river rules before the columns' (format " + OldestReadVersion + "), made by an older build. Delete the world.");
                }

                long tick = reader.ReadLong();
                // A negative tick is refused rather than clamped.
                if (tick < 0) throw new ProtocolException("Invalid world tick " + tick + ".");

                GameMode defaultMode = GameProtocol.ReadMode(reader);
                return new SavedWorld(terrain, tick, defaultMode);
            });
        }

        public static byte[] WriteChunk(ChunkData chunk)
        {
            if (chunk == null) throw new ArgumentNullException(nameof(chunk));

            PacketWriter writer = Begin(ChunkMagic);
            ChunkCodec.Write(writer, chunk);
            return writer.ToArray();
        }

        public static ChunkData ReadChunk(byte[] data)
        {
            return Read<ChunkData>(data, ChunkMagic, "chunk", (reader, version) =>
            {
                return ChunkCodec.Read(reader);
            });
        }

        public static byte[] WritePlayer(PlayerRecord player)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            // ReadPlayer always reads a position, so a player without one cannot be written.
            if (!player.Position.HasValue) throw new ArgumentException("A saved player needs a position.", nameof(player));

            PacketWriter writer = Begin(PlayerMagic);
            // The fields must stay in the order ReadPlayer reads them. A change here needs a new
            // Version.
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

        public static PlayerRecord ReadPlayer(byte[] data)
        {
            return Read<PlayerRecord>(data, PlayerMagic, "player", (reader, version) =>
            {
                string name = reader.ReadString();
                Vector3 position = GameProtocol.ReadFiniteVector3(reader);
                List<Items.ItemStack> slots = GameProtocol.ReadStacks(reader, null);
                int selectedSlot = reader.ReadInt();
                GameMode mode = GameProtocol.ReadMode(reader);
                bool isFlying = reader.ReadBool();
                int health = reader.ReadInt();
                // Health and craft progress must not be negative. The writer does not check them,
                // so a negative value saved here makes the player file fail to load.
                if (health < 0) throw new ProtocolException("Invalid health " + health + ".");
                List<CraftOrder> craftOrders = GameProtocol.ReadCraftOrders(reader);
                int craftProgress = reader.ReadInt();
                if (craftProgress < 0) throw new ProtocolException("Invalid craft progress " + craftProgress + ".");
                return new PlayerRecord(name, position, slots, selectedSlot, mode, isFlying, health, craftOrders, craftProgress);
            });
        }

        /// <summary>
        /// The dropped items: each one's stack, position and age in ticks.
        /// </summary>
        public static byte[] WriteItems(IReadOnlyCollection<SavedItem> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));

            PacketWriter writer = Begin(ItemsMagic);
            // The count comes first, and ReadItems checks it against MaxItems before reading any
            // entry. More than MaxItems items write, but then do not read back.
            writer.WriteInt(items.Count);
            foreach (SavedItem item in items)
            {
                GameProtocol.WriteStack(writer, item.Stack);
                writer.WriteVector3(item.Position);
                writer.WriteInt(item.AgeTicks);
            }
            return writer.ToArray();
        }

        public static List<SavedItem> ReadItems(byte[] data)
        {
            return Read<List<SavedItem>>(data, ItemsMagic, "items", (reader, version) =>
            {
                int count = reader.ReadInt();
                // Both a negative count and one above the cap are refused before the loop.
                if (count < 0 || count > MaxItems) throw new ProtocolException("Invalid item count " + count + ".");

                // The capacity is capped at 1024, so a large count in a short or damaged file does
                // not reserve memory up front. The list grows only as entries really read.
                var items = new List<SavedItem>(Math.Min(count, 1024));
                for (int i = 0; i < count; i++)
                {
                    ItemStack stack = GameProtocol.ReadStack(reader);
                    Vector3 position = GameProtocol.ReadFiniteVector3(reader);
                    int age = reader.ReadInt();

                    // Empty stacks are dropped and negative ages become 0, so the list can be
                    // shorter than the count that was written.
                    if (!stack.IsEmpty) items.Add(new SavedItem(stack, position, Math.Max(0, age)));
                }

                return items;
            });
        }

        public static byte[] WriteContainers(IReadOnlyCollection<SavedContainer> containers)
        {
            if (containers == null) throw new ArgumentNullException(nameof(containers));

            PacketWriter writer = Begin(ContainersMagic);
            writer.WriteInt(containers.Count);
            foreach (SavedContainer container in containers)
            {
                writer.WriteBlockPos(container.Position);
                GameProtocol.WriteStacks(writer, container.Slots);
                GameProtocol.WriteMachineState(writer, container.Machine, false);
            }
            return writer.ToArray();
        }

        public static List<SavedContainer> ReadContainers(byte[] data)
        {
            return Read<List<SavedContainer>>(data, ContainersMagic, "containers", (reader, version) =>
            {
                int count = reader.ReadInt();
                if (count < 0 || count > MaxContainers) throw new ProtocolException("Invalid container count " + count + ".");

                var containers = new List<SavedContainer>(Math.Min(count, 1024));
                for (int i = 0; i < count; i++)
                {
                    BlockPos position = reader.ReadBlockPos();
                    List<ItemStack> slots = GameProtocol.ReadStacks(reader, null);
                    MachineState machine = GameProtocol.ReadMachineState(reader, true, false);
                    containers.Add(new SavedContainer(position, slots, machine));
                }

                return containers;
            });
        }

        /// <summary>
        /// The torches as their times: position and remaining time of each.
        /// </summary>
        public static byte[] WriteTorches(IReadOnlyCollection<KeyValuePair<BlockPos, int>> torches)
        {
            if (torches == null) throw new ArgumentNullException(nameof(torches));

            PacketWriter writer = Begin(TorchesMagic);
            // More than MaxTorches entries write, but the file then fails to read.
            writer.WriteInt(torches.Count);
            foreach (KeyValuePair<BlockPos, int> torch in torches)
            {
                writer.WriteBlockPos(torch.Key);
                writer.WriteInt(torch.Value);
            }
            return writer.ToArray();
        }

        public static List<KeyValuePair<BlockPos, int>> ReadTorches(byte[] data)
        {
            return Read<List<KeyValuePair<BlockPos, int>>>(
                data, TorchesMagic, "torches",
                (reader, version) =>
                {
                    int count = reader.ReadInt();
                    if (count < 0 || count > MaxTorches) throw new ProtocolException("Invalid torch count " + count + ".");

                    var torches = new List<KeyValuePair<BlockPos, int>>(Math.Min(count, 1024));
                    for (int i = 0; i < count; i++)
                    {
                        BlockPos position = reader.ReadBlockPos();
                        int remaining = reader.ReadInt();
                        // Only positive times load, and WriteTorches does not check this. A torch
                        // saved with 0 or less makes the whole torches file unreadable.
                        if (remaining <= 0) throw new ProtocolException("Invalid torch time " + remaining + ".");

                        torches.Add(new KeyValuePair<BlockPos, int>(position, remaining));
                    }

                    return torches;
                });
        }

        /// <summary>
        /// The growing ground: its saplings with their remaining times, and the
        /// trees they have made.
        /// </summary>
        public static byte[] WritePlants(IReadOnlyCollection<KeyValuePair<BlockPos, int>> saplings, IReadOnlyCollection<TreeShape> trees)
        {
            if (saplings == null) throw new ArgumentNullException(nameof(saplings));
            if (trees == null) throw new ArgumentNullException(nameof(trees));

            PacketWriter writer = Begin(PlantsMagic);
            // Each of the two counts must stay within MaxPlants for the file to read back.
            writer.WriteInt(saplings.Count);
            foreach (KeyValuePair<BlockPos, int> sapling in saplings)
            {
                writer.WriteBlockPos(sapling.Key);
                writer.WriteInt(sapling.Value);
            }
            writer.WriteInt(trees.Count);
            foreach (TreeShape tree in trees)
            {
                GameProtocol.WriteTreeShape(writer, tree);
            }
            return writer.ToArray();
        }

        public static (List<KeyValuePair<BlockPos, int>> Saplings, List<TreeShape> Trees) ReadPlants(byte[] data)
        {
            return Read<(List<KeyValuePair<BlockPos, int>> Saplings, List<TreeShape> Trees)>(
                data, PlantsMagic, "plants",
                (reader, version) =>
                {
                    int saplingCount = reader.ReadInt();
                    // Saplings and trees are each capped on their own, so one file may hold up to
                    // twice MaxPlants entries.
                    if (saplingCount < 0 || saplingCount > MaxPlants) throw new ProtocolException("Invalid sapling count " + saplingCount + ".");

                    var saplings = new List<KeyValuePair<BlockPos, int>>(Math.Min(saplingCount, 1024));
                    for (int i = 0; i < saplingCount; i++)
                    {
                        BlockPos position = reader.ReadBlockPos();
                        int remaining = reader.ReadInt();
                        // Unlike torches, a sapling time of 0 loads.
                        if (remaining < 0) throw new ProtocolException("Invalid sapling time " + remaining + ".");

                        saplings.Add(new KeyValuePair<BlockPos, int>(position, remaining));
                    }

                    // The tree count follows the last sapling, in the same order WritePlants uses.
                    int treeCount = reader.ReadInt();
                    if (treeCount < 0 || treeCount > MaxPlants) throw new ProtocolException("Invalid tree count " + treeCount + ".");

                    var trees = new List<TreeShape>(Math.Min(treeCount, 1024));
                    for (int i = 0; i < treeCount; i++)
                    {
                        trees.Add(GameProtocol.ReadTreeShape(reader));
                    }

                    return (saplings, trees);
                });
        }

        private static PacketWriter Begin(byte[] magic)
        {
            var writer = new PacketWriter(256);
            writer.WriteBytes(magic, 0, magic.Length);
            // Writing always stamps the current version. A world read from the oldest version and
            // saved again loses its rivers byte and becomes a current file.
            writer.WriteInt(Version);
            return writer;
        }

        /// <summary>The format version a save file is stamped with, or null for
        /// anything that is not one.</summary>
        public static int? VersionOf(byte[] data)
        {
            // Eight bytes is the least that can hold a magic and a version.
            if (data == null || data.Length < 8) return null;
            // Any of the seven kinds matches, so the result does not tell which kind of file it
            // was.
            foreach (byte[] magic in new[] { WorldMagic, ChunkMagic, PlayerMagic, ItemsMagic, ContainersMagic, TorchesMagic, PlantsMagic })
            {
                if (data[0] == magic[0] && data[1] == magic[1] && data[2] == magic[2] && data[3] == magic[3])
                    return new PacketReader(data, 4, 4).ReadInt();
            }
            return null;
        }

        /// <summary>
        /// Whether a world file was written by an older build than this one can
        /// open: any version below the oldest read one, or a file of the oldest
        /// read version whose rivers are not cut by the columns. A file that
        /// does not read through is not counted as older.
        /// </summary>
        public static bool IsFromOlderVersion(byte[] world)
        {
            int? version = VersionOf(world);
            // Files of the current version are never counted as older, and neither are files
            // without a known magic.
            if (version is null || version > OldestReadVersion) return false;
            if (version.Value < OldestReadVersion) return true;

            try
            {
                // Eight bytes are skipped: the four-byte magic, then the four-byte version.
                var reader = new PacketReader(world, 8, world.Length - 8);
                GameProtocol.ReadTerrain(reader);
                // This is the same byte ReadWorld tests against RiversByTheColumns, so both places
                // must agree on its value and position.
                return reader.ReadByte() != 1;
            }
            catch (ProtocolException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the magic and the version, checks they are what was expected, then
        /// lets the body read itself, and checks nothing is left over.
        /// </summary>
        private static T Read<T>(byte[] data, byte[] magic, string kind, Func<PacketReader, int, T> readBody)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            try
            {
                var reader = new PacketReader(data);

                var got = new byte[magic.Length];
                reader.ReadBytes(got, 0, got.Length);
                for (int i = 0; i < magic.Length; i++)
                {
                    if (got[i] != magic[i]) throw new InvalidDataException("Not a " + kind + " file.");
                }

                int version = reader.ReadInt();
                // A newer file is refused before the older check, so its message names the newer
                // build.
                if (version > Version)
                {
                    throw new InvalidDataException("The " + kind + " file has format version " + version + ", made by a newer build (this one reads up to " + Version + ").");
                }
                if (version < OldestReadVersion)
                {
                    throw new InvalidDataException("The " + kind + " file has format version " + version + ", made by an older build (this one reads " + OldestReadVersion + " to " + Version + "). Delete the world.");
                }

                // The body gets the version so it can read layouts that differ between
                // OldestReadVersion and Version.
                T value = readBody(reader, version);
                // Leftover bytes mean the body was misread or the file is damaged, so they are
                // refused instead of keeping the front part.
                reader.EnsureFullyRead();
                return value;
            }
            catch (ProtocolException error)
            {
                throw new InvalidDataException("The " + kind + " file is damaged: " + error.Message, error);
            }
        }
    }
}
