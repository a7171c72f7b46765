using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Core.Persistence;

// The worlds saved under one folder, a folder each, named after the world.
public sealed class WorldLibrary
{
    public const int MaxNameLength = 32;

    private const string DefaultName = "World";

    public WorldLibrary(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("A folder for the worlds is required.", nameof(root));
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    // The saved worlds, the one played last first.
    public List<SavedWorldInfo> List()
    {
        List<SavedWorldInfo> worlds = [];
        if (!Directory.Exists(Root)) return worlds;
        foreach (string folder in Directory.GetDirectories(Root))
        {
            string file = Path.Combine(folder, "world.dat");
            if (!File.Exists(file)) continue;
            worlds.Add(SavedWorldInfo.Read(Path.GetFileName(folder), file));
        }
        return worlds.OrderByDescending(world => world.LastPlayedUtc).ToList();
    }

    // A name a new world can take: the text made valid, with a number added when a world has it already.
    public string FreeName(string? text)
    {
        string name = Clean(text);
        string free = name;
        for (int number = 2; Directory.Exists(Path.Combine(Root, free)); number++)
        {
            string suffix = " " + number.ToString(CultureInfo.InvariantCulture);
            free = name[..Math.Min(name.Length, MaxNameLength - suffix.Length)].TrimEnd() + suffix;
        }
        return free;
    }

    public void Delete(string name)
    {
        if (!IsValidName(name)) throw new ArgumentException($"'{name}' is not a valid world name.", nameof(name));
        string folder = Path.Combine(Root, name);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    // Renames a world to the text made valid. False, with the name in `renamed`, when another world has it.
    public bool TryRename(string name, string? text, out string renamed)
    {
        if (!IsValidName(name)) throw new ArgumentException($"'{name}' is not a valid world name.", nameof(name));
        renamed = Clean(text);
        if (renamed == name) return true;
        string target = Path.Combine(Root, renamed);
        // A change of case alone is the same folder on some systems, so it goes through a step.
        bool caseOnly = string.Equals(renamed, name, StringComparison.OrdinalIgnoreCase);
        if (!caseOnly && Directory.Exists(target)) return false;
        string source = Path.Combine(Root, name);
        if (caseOnly)
        {
            string step = Path.Combine(Root, name + ".renaming");
            Directory.Move(source, step);
            source = step;
        }
        Directory.Move(source, target);
        return true;
    }

    // A name a world folder can have on every system: 1 to 32 characters, none a path may not
    // hold, no spaces or dots at either end.
    public static bool IsValidName(string? name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > MaxNameLength) return false;
        if (name.Trim().Trim('.') != name) return false;
        foreach (char c in name)
        {
            if (char.IsControl(c) || c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|') return false;
        }
        return true;
    }

    // The seed a text stands for: a whole number is itself, any other text is turned into one,
    // the same on every machine. Empty or missing text gives none.
    public static int? SeedFromText(string? text)
    {
        string seed = text?.Trim() ?? string.Empty;
        if (seed.Length == 0) return null;
        if (int.TryParse(seed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number)) return number;
        // FNV-1a over the UTF-16 units.
        uint hash = 2166136261;
        foreach (char c in seed)
        {
            hash = (hash ^ c) * 16777619;
        }
        return unchecked((int)hash);
    }

    private static string Clean(string? text)
    {
        char[] kept = (text ?? string.Empty).Select(c => char.IsControl(c) || "/\\:*?\"<>|".Contains(c) ? ' ' : c).ToArray();
        string name = new string(kept).Trim().Trim('.').Trim();
        if (name.Length > MaxNameLength) name = name[..MaxNameLength].TrimEnd().TrimEnd('.');
        return name.Length == 0 ? DefaultName : name;
    }
}

// What the world list shows of a saved world, read from its world file.
public sealed class SavedWorldInfo
{
    private SavedWorldInfo(string name, DateTime lastPlayedUtc)
    {
        Name = name;
        LastPlayedUtc = lastPlayedUtc;
    }

    public string Name { get; }

    public DateTime LastPlayedUtc { get; }

    // False when the world file does not read; IsFromOlderVersion says whether an older build made it.
    public bool IsReadable { get; private set; }

    public bool IsFromOlderVersion { get; private set; }

    public GameMode DefaultMode { get; private set; }

    public int Seed { get; private set; }

    internal static SavedWorldInfo Read(string name, string file)
    {
        SavedWorldInfo info = new(name, File.GetLastWriteTimeUtc(file));
        try
        {
            byte[] bytes = File.ReadAllBytes(file);
            info.IsFromOlderVersion = SaveFormat.IsFromOlderVersion(bytes);
            SavedWorld world = SaveFormat.ReadWorld(bytes);
            info.IsReadable = true;
            info.DefaultMode = world.DefaultMode;
            info.Seed = world.Terrain.Seed;
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException) { }
        return info;
    }
}
