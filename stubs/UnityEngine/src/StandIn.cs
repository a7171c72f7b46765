// Stands in for the Unity engine: the hook a host program uses to play the engine's part: it names
// the folders, builds scenes, and runs frames (Start, Update, coroutines, LateUpdate, destruction).
using System.Reflection;

namespace UnityEngine;

public static class StandIn
{
    /// <summary>Folder of Application.persistentDataPath and the PlayerPrefs file.</summary>
    public static string DataFolder
    {
        get => _dataFolder;
        set { _dataFolder = value; PlayerPrefs.Forget(); }
    }
    static string _dataFolder = Path.Combine(Path.GetTempPath(), "VoxelGame");
    /// <summary>The Resources folder Resources.Load reads.</summary>
    public static string ResourcesFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");
    /// <summary>Scene names in build order.</summary>
    public static List<string> SceneNames { get; } = new();
    /// <summary>Builds a scene's objects when SceneManager.LoadScene swaps scenes.</summary>
    public static Action<string> SceneBuilder { get; set; }
    /// <summary>Set once Application.Quit went through; a host that starts the game again clears it.</summary>
    public static bool QuitRequested { get; set; }

    internal static bool InFrame;
    static readonly List<(Object Target, float At)> Doomed = new();

    internal static void DestroyLater(Object o, float delay) => Doomed.Add((o, Time.time + delay));

    /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the given kind in these assemblies.</summary>
    public static void RunInitializers(RuntimeInitializeLoadType kind, params Assembly[] assemblies)
    {
        foreach (var asm in assemblies)
            foreach (var type in asm.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == kind && m.GetParameters().Length == 0)
                        m.Invoke(null, null);
    }

    /// <summary>One frame: a pending scene load, input, answered web requests, Start for new behaviours, Update, coroutines, LateUpdate, the cameras' render callbacks, end-of-frame coroutines, then the objects destroyed this frame.</summary>
    public static void RunFrame(float deltaTime)
    {
        Time.Advance(deltaTime);
        SceneManagerState.LoadPending();
        InputSystem.InputSystem.Update();
        Networking.UnityWebRequest.FinishAnswered();
        InFrame = true;
        try
        {
            Messages.StartNew();
            Messages.Broadcast("Update");
            Coroutines.Pump(false);
            Messages.Broadcast("LateUpdate");
            Rendering.RenderPipelineManager.RenderCameras();
            Coroutines.Pump(true);
        }
        finally { InFrame = false; }
        foreach (var d in Doomed.ToArray())
            if (d.At <= Time.time) { Doomed.Remove(d); Object.DestroyImmediate(d.Target); }
    }

    /// <summary>Sets the screen size Screen and the root RectTransforms report.</summary>
    public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }

    internal static void Quit()
    {
        QuitRequested = true;
        Messages.ToAll("OnApplicationQuit");
    }
}
