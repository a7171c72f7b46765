// Stands in for the Unity engine: Application, Debug, Time, Screen, Cursor, PlayerPrefs,
// SystemInfo, Resources and JsonUtility, over the folders and values the host sets.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace UnityEngine;

public enum LogType { Error, Assert, Warning, Log, Exception }
public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13, WindowsEditor = 7, OSXEditor = 0, LinuxEditor = 16 }
public enum CursorLockMode { None, Locked, Confined }
public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    public static event LogCallback logMessageReceivedThreaded;
    public static event Func<bool> wantsToQuit;
    public static event Action quitting;
    public static event Action<bool> focusChanged;

    public static string version { get; set; } = "0.1";
    public static string productName { get; set; } = "VoxelGame";
    public static string companyName { get; set; } = "";
    public static string unityVersion => "stand-in";
    /// <summary>
    /// Always the host's data folder, created on each read, where Unity gives a per-user folder
    /// built from the company and product names.
    /// </summary>
    public static string persistentDataPath { get { Directory.CreateDirectory(StandIn.DataFolder); return StandIn.DataFolder; } }
    public static string dataPath => AppContext.BaseDirectory;
    public static string temporaryCachePath => Path.GetTempPath();
    public static bool isPlaying => true;
    public static bool isEditor => false;
    public static bool isBatchMode => false;
    public static bool isFocused => true;
    public static bool runInBackground { get; set; }
    public static int targetFrameRate { get; set; } = -1;
    public static RuntimePlatform platform
        => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

    /// <summary>Asks every wantsToQuit listener; when none refuses, the quit goes through for the host to see.</summary>
    public static void Quit() => Quit(0);
    /// <summary>
    /// The exit code is ignored here, while Unity hands it to the process when the player exits.
    /// </summary>
    public static void Quit(int exitCode)
    {
        if (wantsToQuit is { } ask)
            foreach (Func<bool> f in ask.GetInvocationList()) if (!f()) return;
        StandIn.Quit();
        quitting?.Invoke();
    }
    /// <summary>
    /// Only prints the address, where Unity opens it with the system's browser or handler.
    /// </summary>
    public static void OpenURL(string url) => Console.WriteLine($"[OpenURL] {url}");

    internal static void Raise(string message, string stack, LogType type)
    {
        logMessageReceived?.Invoke(message, stack, type);
        logMessageReceivedThreaded?.Invoke(message, stack, type);
    }
}

public static class Debug
{
    static readonly object Gate = new();
    public static bool isDebugBuild => true;

    static void Write(LogType type, object message, string stack = null)
    {
        string text = message?.ToString() ?? "Null";
        stack ??= new StackTrace(2, false).ToString();
        lock (Gate)
        {
            var w = type == LogType.Log ? Console.Out : Console.Error;
            w.WriteLine(type == LogType.Log ? text : $"{type}: {text}");
        }
        Application.Raise(text, stack, type);
    }

    public static void Log(object message) => Write(LogType.Log, message);
    public static void Log(object message, Object context) => Write(LogType.Log, message);
    public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
    public static void LogWarning(object message) => Write(LogType.Warning, message);
    public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
    public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
    public static void LogError(object message) => Write(LogType.Error, message);
    public static void LogError(object message, Object context) => Write(LogType.Error, message);
    public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
    public static void LogException(Exception exception) => Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "");
    public static void LogException(Exception exception, Object context) => LogException(exception);
    public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
    public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
    public static void DrawLine(Vector3 start, Vector3 end) { }
    public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
    public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
}

public static class Time
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    /// <summary>
    /// Equals deltaTime with no smoothing, unlike Unity, which averages it over recent frames.
    /// </summary>
    public static float smoothDeltaTime => deltaTime;
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static double timeAsDouble => time;
    public static double unscaledTimeAsDouble => unscaledTime;
    public static float timeScale { get; set; } = 1f;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float maximumDeltaTime { get; set; } = 0.3333333f;
    public static int frameCount { get; private set; }
    public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;

    internal static void Advance(float dt)
    {
        frameCount++;
        unscaledDeltaTime = dt;
        deltaTime = Mathf.Min(dt, maximumDeltaTime) * timeScale;
        unscaledTime += dt;
        time += deltaTime;
    }
}

public struct Resolution
{
    public int width, height;
    public RefreshRate refreshRateRatio;
    public int refreshRate => (int)refreshRateRatio.value;
    public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
}

public struct RefreshRate
{
    public uint numerator, denominator;
    public double value => denominator == 0 ? 0 : (double)numerator / denominator;
}

public struct DisplayInfo
{
    public int width, height;
    public string name;
    public RefreshRate refreshRate;
    public RectInt workArea;
}

public struct RectInt
{
    public int x, y, width, height;
    public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public static class Screen
{
    public static int width { get; internal set; } = 1920;
    public static int height { get; internal set; } = 1080;
    /// <summary>
    /// Fixed at 96, where Unity reports the display's real density, or 0 when it is unknown.
    /// </summary>
    public static float dpi => 96f;
    public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
    public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
    public static Resolution currentResolution => new() { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    /// <summary>
    /// Lists only the current resolution, where Unity lists every mode the display supports.
    /// </summary>
    public static Resolution[] resolutions => new[] { currentResolution };
    public static DisplayInfo mainWindowDisplayInfo => new() { width = width, height = height, name = "Stand-in display", refreshRate = currentResolution.refreshRateRatio, workArea = new RectInt(0, 0, width, height) };
    public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    public static void SetResolution(int w, int h, bool full) => SetResolution(w, h, full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
}

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}

public static class QualitySettings
{
    public static int vSyncCount { get; set; } = 1;
}

/// <summary>Kept as a JSON file, PlayerPrefs.json, in the host's data folder.</summary>
public static class PlayerPrefs
{
    static Dictionary<string, string> _values;
    static string FilePath => Path.Combine(StandIn.DataFolder, "PlayerPrefs.json");

    static Dictionary<string, string> Values
    {
        get
        {
            if (_values is not null) return _values;
            try { _values = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : null; }
            catch (Exception) { _values = null; }
            return _values ??= new Dictionary<string, string>();
        }
    }

    static void Set(string key, string value) { Values[key] = value; Save(); }
    static string Get(string key, char kind) => Values.TryGetValue(key, out var v) && v.Length > 1 && v[0] == kind ? v.Substring(2) : null;

    public static void SetInt(string key, int value) => Set(key, "i:" + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public static void SetFloat(string key, float value) => Set(key, "f:" + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    public static void SetString(string key, string value) => Set(key, "s:" + value);
    public static int GetInt(string key, int defaultValue = 0) => Get(key, 'i') is { } v && int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : defaultValue;
    public static float GetFloat(string key, float defaultValue = 0f) => Get(key, 'f') is { } v && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : defaultValue;
    public static string GetString(string key, string defaultValue = "") => Get(key, 's') ?? defaultValue;
    public static bool HasKey(string key) => Values.ContainsKey(key);
    public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }
    public static void DeleteAll() { Values.Clear(); Save(); }
    public static void Save()
    {
        Directory.CreateDirectory(StandIn.DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
    }
    internal static void Forget() => _values = null;
}

public static class SystemInfo
{
    public static int processorCount => Environment.ProcessorCount;
    public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
    public static string operatingSystem => RuntimeInformation.OSDescription;
    public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    /// <summary>
    /// There is no graphics device here: memory is 0 and the names are fixed texts, where Unity
    /// reports the real GPU.
    /// </summary>
    public static int graphicsMemorySize => 0;
    public static string graphicsDeviceName => "None (stand-in)";
    public static string graphicsDeviceVendor => "None";
    public static string graphicsDeviceVersion => "None";
    /// <summary>
    /// The machine name, where Unity gives a device identifier of its own.
    /// </summary>
    public static string deviceUniqueIdentifier => Environment.MachineName;
    public static string deviceModel => Environment.MachineName;
}

public class TextAsset : Object
{
    readonly string _text;
    public TextAsset() : this("") { }
    public TextAsset(string text) => _text = text;
    public string text => _text;
    public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(_text);
    public override string ToString() => _text;
}

/// <summary>Reads text assets and 16-bit PCM .wav audio clips from the host's Resources folder; other kinds of asset are absent.</summary>
public static class Resources
{
    static readonly string[] TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".md", ".yaml" };

    public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
    public static Object Load(string path) => Load(path, typeof(Object));
    public static Object Load(string path, Type type)
    {
        var wav = Path.Combine(StandIn.ResourcesFolder, path + ".wav");
        if (type.IsAssignableFrom(typeof(AudioClip)) && File.Exists(wav)) return Wav(File.ReadAllBytes(wav), Path.GetFileName(path));
        if (!type.IsAssignableFrom(typeof(TextAsset))) return null;
        foreach (var ext in TextExtensions)
        {
            var file = Path.Combine(StandIn.ResourcesFolder, path + ext);
            if (File.Exists(file)) return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
        }
        return null;
    }
    /// <summary>A RIFF WAVE file's 16-bit PCM samples as a clip; any other file is no clip.</summary>
    static AudioClip Wav(byte[] b, string name)
    {
        string Tag(int at) => System.Text.Encoding.ASCII.GetString(b, at, 4);
        if (b.Length < 12 || Tag(0) != "RIFF" || Tag(8) != "WAVE") return null;
        int channels = 0, frequency = 0;
        for (int at = 12, size; at + 8 <= b.Length; at += 8 + size + (size & 1))
        {
            size = (int)Math.Min(BitConverter.ToUInt32(b, at + 4), (uint)b.Length);
            if (Tag(at) == "fmt " && BitConverter.ToInt16(b, at + 8) == 1 && BitConverter.ToInt16(b, at + 22) == 16)
                (channels, frequency) = (BitConverter.ToInt16(b, at + 10), BitConverter.ToInt32(b, at + 12));
            else if (Tag(at) == "data" && channels > 0)
            {
                var data = new float[Math.Min(size, b.Length - at - 8) / 2 / channels * channels];
                for (int i = 0; i < data.Length; i++) data[i] = BitConverter.ToInt16(b, at + 8 + 2 * i) / 32768f;
                var clip = AudioClip.Create(name, data.Length / channels, channels, frequency, false);
                clip.SetData(data, 0);
                return clip;
            }
        }
        return null;
    }
    public static T[] LoadAll<T>(string path) where T : Object
    {
        var dir = Path.Combine(StandIn.ResourcesFolder, path);
        if (!typeof(T).IsAssignableFrom(typeof(TextAsset)) || !Directory.Exists(dir)) return Array.Empty<T>();
        return Directory.GetFiles(dir).Where(f => TextExtensions.Contains(Path.GetExtension(f)))
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => (T)(Object)new TextAsset(File.ReadAllText(f)) { name = Path.GetFileNameWithoutExtension(f) }).ToArray();
    }
    /// <summary>
    /// Only Font is built in here, so any other type gives null.
    /// </summary>
    public static T GetBuiltinResource<T>(string path) where T : Object
        => typeof(T) == typeof(Font) ? (T)(Object)new Font(path) : null;
    /// <summary>
    /// Completes at once and frees nothing, unlike Unity, which unloads unreferenced assets over
    /// the following frames.
    /// </summary>
    public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
}

/// <summary>Public fields, as JSON.</summary>
public static class JsonUtility
{
    /// <summary>
    /// System.Text.Json with IncludeFields also writes and reads public properties and skips
    /// private [SerializeField] fields, while Unity's JsonUtility uses only serialized fields.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true };
    static readonly JsonSerializerOptions Pretty = new() { IncludeFields = true, WriteIndented = true };
    public static string ToJson(object obj) => ToJson(obj, false);
    public static string ToJson(object obj, bool prettyPrint) => obj is null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Options);
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    public static object FromJson(string json, Type type) => JsonSerializer.Deserialize(json, type, Options);
    public static void FromJsonOverwrite(string json, object target)
    {
        var copy = JsonSerializer.Deserialize(json, target.GetType(), Options);
        // Only public fields reach the target, where Unity also overwrites private
        // [SerializeField] fields.
        foreach (var f in target.GetType().GetFields()) f.SetValue(target, f.GetValue(copy));
    }
}

public static class ScreenCapture
{
    /// <summary>
    /// Returns a blank texture the size of the screen, so nothing is captured.
    /// </summary>
    public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    /// <summary>
    /// Writes no file, where Unity saves a PNG of the next rendered frame.
    /// </summary>
    public static void CaptureScreenshot(string filename) { }
}
