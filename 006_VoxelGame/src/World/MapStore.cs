/*
 * Saves and loads one world's explored map as a folder of compressed tile files plus a markers
 * JSON file. Open lists the tile files by name only and gives ExploredMap a loader, LoadTile,
 * which it calls when a tile is first wanted; markers and the grave are read at once. Save
 * snapshots the unsaved tiles and markers on the calling thread, clears their unsaved flags, then
 * writes the snapshot on a worker thread. A tile or markers file that cannot be read is logged and
 * dropped, so it starts over empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// Where a server world's explored map is kept, one folder per host, port and seed.
    /// </summary>
    public static class MapStore
    {
        /// <summary>The name of a map folder.</summary>
        public const string WorldFolderName = "map";

        const string TilePrefix = "tile_";
        const string TileExtension = ".map";

        /// <summary>Tiles of any other format are dropped when read, not upgraded.</summary>
        const int FormatVersion = 1;

        /// <summary>One per column of a 256 by 256 tile; a column takes four bytes in the raw form.</summary>
        const int Columns = ExploredMap.TileSize * ExploredMap.TileSize;
        const int RawSize = Columns * 4;

        /// <summary>
        /// The first four bytes of every tile file; LoadTile compares them against the same text
        /// before trusting the rest.
        /// </summary>
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("VXMP");

        /// <summary>The world's map folder, <c>Maps/host_port/seed</c>.</summary>
        public static string ServerFolder(string root, string host, int port, int seed)
        {
            var name = new StringBuilder();
            // A null host counts as empty. Every character that is not a letter, digit, '.', '-'
            // or '_' becomes '_', so host "my server" on port 25565 gives the folder
            // "my_server_25565", and separators in a host cannot add folder levels.
            string host_ = (host ?? string.Empty) + "_" + port.ToString(CultureInfo.InvariantCulture);
            foreach (char c in host_)
                name.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_');
            return Path.Combine(root, "Maps", name.ToString(), seed.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The map a folder holds, the tiles read later rather than all at once.</summary>
        public static ExploredMap Open(string folder)
        {
            var seen = new List<(int X, int Z)>();
            if (Directory.Exists(folder))
            {
                // The wildcard only narrows the listing; TryParseTileName checks each name again,
                // and files that do not parse are ignored.
                foreach (string path in Directory.GetFiles(folder, TilePrefix + "*" + TileExtension))
                {
                    if (TryParseTileName(Path.GetFileName(path), out int x, out int z))
                        seen.Add((x, z));
                }
            }

            // No tile is read here: the lambda keeps the folder and runs only when
            // ExploredMap.TileAt first asks for a tile listed as on disk.
            var map = new ExploredMap(seen, (x, z) => LoadTile(folder, x, z));
            // LoadMarkers ends by clearing MarkersUnsaved, so markers just read are not written
            // straight back.
            LoadMarkers(folder, map);
            return map;
        }

        /// <summary>Writes what changed since the last save on a worker thread; the data is copied first so later changes do not affect it.</summary>
        public static Task Save(ExploredMap map, string folder)
        {
            // Everything the worker writes is collected here, on the caller's thread, so the
            // worker never touches the live tiles or the map.
            var files = new List<(string Path, byte[] Raw, int X, int Z)>();
            foreach (MapTile tile in map.LoadedTiles)
            {
                if (!tile.Unsaved) continue;
                // Raw copies the tile's arrays, so chunk writes after this point cannot change the
                // bytes being written.
                files.Add((TilePath(folder, tile.X, tile.Z), Raw(tile), tile.X, tile.Z));
                // Cleared at the snapshot, not after the write: a tile changed later is marked
                // Unsaved again by MapTile.SetChunk and goes out with the next save.
                tile.Unsaved = false;
            }

            string markers = null;
            if (map.MarkersUnsaved)
            {
                markers = MarkersJson(map);
                map.MarkMarkersSaved();
            }

            // Nothing changed, so no worker task is started.
            if (files.Count == 0 && markers == null)
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                try
                {
                    // Tiles go first, then the markers file.
                    foreach ((string path, byte[] raw, int x, int z) in files)
                        WorldStore.WriteAtomically(path, Encode(raw, x, z));
                    if (markers != null)
                        WorldStore.WriteAtomically(Path.Combine(folder, MarkersFile), Encoding.UTF8.GetBytes(markers));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Only I/O and permission errors are logged here; any other exception faults
                    // the returned task. The flags were already cleared, so data whose write
                    // failed is written again only after it changes.
                    Debug.LogWarning("[Map] Could not save the map in " + folder + ": " + ex.Message);
                }
            });
        }

        public static string TilePath(string folder, int x, int z)
        {
            // Tile (-1, 3) becomes "tile_-1_3.map"; the minus sign never clashes with the '_'
            // separator that TryParseTileName splits on.
            string name = TilePrefix
                        + x.ToString(CultureInfo.InvariantCulture) + "_"
                        + z.ToString(CultureInfo.InvariantCulture) + TileExtension;
            return Path.Combine(folder, name);
        }

        static bool TryParseTileName(string name, out int x, out int z)
        {
            x = z = 0;
            if (!name.StartsWith(TilePrefix, StringComparison.Ordinal)
                || !name.EndsWith(TileExtension, StringComparison.Ordinal))
                return false;
            string[] parts = name.Substring(
                TilePrefix.Length, name.Length - TilePrefix.Length - TileExtension.Length).Split('_');
            // There must be exactly two parts, so a name like "tile_1_2_3.map" is rejected.
            return parts.Length == 2
                   && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                   && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out z);
        }

        /// <summary>What a tile is, four bytes a column: all surface blocks, then all water, then the two-byte heights.</summary>
        static byte[] Raw(MapTile tile)
        {
            // 262,144 bytes: block ids at 0 to 65,535, water at 65,536 to 131,071, then two bytes
            // per height from 131,072, low byte first. A height of -5 (0xFFFB) is stored as FB
            // then FF.
            var raw = new byte[RawSize];
            for (int i = 0; i < Columns; i++)
            {
                raw[i] = (byte)tile.Blocks[i];
                raw[Columns + i] = tile.Water[i];
                short height = tile.Heights[i];
                raw[Columns * 2 + i * 2] = (byte)height;
                raw[Columns * 2 + i * 2 + 1] = (byte)(height >> 8);
            }
            return raw;
        }

        /// <summary>The magic, the format and the coordinates, then the deflated columns.</summary>
        static byte[] Encode(byte[] raw, int x, int z)
        {
            // The 16-byte header (magic plus three little-endian Int32s) stays uncompressed so
            // LoadTile can check it before inflating.
            using (var stream = new MemoryStream())
            {
                stream.Write(Magic, 0, Magic.Length);
                using (var header = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
                {
                    header.Write(FormatVersion);
                    header.Write(x);
                    header.Write(z);
                }
                // The writer and the deflate stream keep the memory stream open. Disposing the
                // deflate stream flushes its last block, which must happen before ToArray.
                using (var deflate = new DeflateStream(stream, CompressionLevel.Fastest, leaveOpen: true))
                    deflate.Write(raw, 0, raw.Length);
                return stream.ToArray();
            }
        }

        static MapTile LoadTile(string folder, int x, int z)
        {
            string path = TilePath(folder, x, z);
            try
            {
                using (FileStream file = File.OpenRead(path))
                using (var header = new BinaryReader(file))
                {
                    // ReadBytes returns fewer bytes on a short file, which the length check
                    // catches.
                    byte[] magic = header.ReadBytes(Magic.Length);
                    if (magic.Length != Magic.Length || Encoding.ASCII.GetString(magic) != "VXMP")
                        throw new InvalidDataException("not a map tile");
                    int format = header.ReadInt32();
                    if (format != FormatVersion) throw new InvalidDataException("format " + format);
                    // The coordinates must match the file name, so a tile file copied under
                    // another name is not placed at the wrong tile.
                    if (header.ReadInt32() != x || header.ReadInt32() != z)
                        throw new InvalidDataException("another tile's coordinates");

                    var raw = new byte[RawSize];
                    using (var deflate = new DeflateStream(file, CompressionMode.Decompress))
                    {
                        int filled = 0;
                        // A read may return fewer bytes than asked, so it loops until the buffer
                        // is full; a read of zero means the data ended early.
                        while (filled < raw.Length)
                        {
                            int read = deflate.Read(raw, filled, raw.Length - filled);
                            if (read == 0) throw new InvalidDataException("cut short");
                            filled += read;
                        }
                        // Anything past the columns means the file is not what it claims to be.
                        if (deflate.ReadByte() >= 0) throw new InvalidDataException("bytes after the columns");
                    }

                    var tile = new MapTile(x, z);
                    for (int i = 0; i < Columns; i++)
                    {
                        tile.Blocks[i] = (BlockId)raw[i];
                        tile.Water[i] = raw[Columns + i];
                        // The reverse of Raw: the cast to short restores the sign, so FB FF reads
                        // back as -5.
                        tile.Heights[i] = (short)(raw[Columns * 2 + i * 2] | (raw[Columns * 2 + i * 2 + 1] << 8));
                    }
                    return tile;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                // The tile starts over as unexplored.
                Debug.LogWarning("[Map] The map's tile " + path + " is damaged and was dropped: " + ex.Message);
                // ExploredMap.TileAt replaces null with a new empty tile. That tile is not
                // Unsaved, so the damaged file stays on disk until the tile changes and is written
                // over.
                return null;
            }
        }

        /// <summary>Its own file, written only when a marker or the player's grave changed.</summary>
        public const string MarkersFile = "markers.json";

        /// <summary>
        /// JsonUtility reads and writes the public fields, and their names are the JSON keys, so
        /// renaming a field changes the file format.
        /// </summary>
        [Serializable]
        sealed class MarkersData
        {
            public bool hasDeath;
            public int deathX;
            public int deathZ;
            /// <summary>
            /// LoadMarkers accepts only version 1 and drops any other.
            /// </summary>
            public int version = 1;
            public List<MarkerData> markers = new List<MarkerData>();
        }

        [Serializable]
        sealed class MarkerData
        {
            public int x;
            public int z;
            public int icon;
            public int color;
            public string name;
        }

        static string MarkersJson(ExploredMap map)
        {
            var data = new MarkersData { hasDeath = map.HasDeath, deathX = map.DeathX, deathZ = map.DeathZ };
            foreach (MapMarker marker in map.Markers)
            {
                data.markers.Add(new MarkerData
                {
                    x = marker.X, z = marker.Z, icon = (int)marker.Icon, color = marker.Color, name = marker.Name,
                });
            }
            return JsonUtility.ToJson(data, prettyPrint: true);
        }

        static void LoadMarkers(string folder, ExploredMap map)
        {
            string path = Path.Combine(folder, MarkersFile);
            if (!File.Exists(path))
                return;
            try
            {
                // The catch below also covers ArgumentException, so malformed JSON is logged like
                // the other errors.
                var data = JsonUtility.FromJson<MarkersData>(File.ReadAllText(path, Encoding.UTF8));
                if (data == null || data.version != 1)
                    throw new InvalidDataException("not the map's markers");
                // Each AddMarker marks the markers unsaved; the MarkMarkersSaved call after the
                // try clears that again.
                foreach (MarkerData marker in data.markers ?? new List<MarkerData>())
                {
                    // Unknown icon numbers fall back to the default icon. Colours are clamped to
                    // the eight entries, so 12 becomes 7 and -1 becomes 0.
                    map.AddMarker(new MapMarker
                    {
                        X = marker.x,
                        Z = marker.z,
                        Name = marker.name ?? string.Empty,
                        Icon = Enum.IsDefined(typeof(MapIcon), marker.icon) ? (MapIcon)marker.icon : default(MapIcon),
                        Color = Mathf.Clamp(marker.color, 0, ExploredMap.MarkerColors.Length - 1),
                    });
                }
                // SetDeath comes after the markers; it also sets MarkersUnsaved, which is cleared
                // below.
                if (data.hasDeath)
                    map.SetDeath(data.deathX, data.deathZ);
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                // The markers that could not be read are lost; the warning says so.
                Debug.LogWarning("[Map] The map's markers " + path + " are damaged and were dropped: " + ex.Message);
            }
            // What was just read came off the disk: writing it back would do nothing.
            map.MarkMarkersSaved();
        }
    }
}
