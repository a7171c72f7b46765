// Stands in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour and
// ScriptableObject, with the engine's bookkeeping of live objects, components and their messages.
using System.Collections;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// Live GameObjects are tracked in creation order for the find calls, and components hang off their
/// GameObject. Destruction, activation and component creation go through Messages, so components
/// get their engine callbacks.
/// </summary>
public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
public enum FindObjectsInactive { Exclude, Include }
public enum FindObjectsSortMode { None, InstanceID }

public class Object
{
    static int _nextId;
    [NonSerialized] int _id = Interlocked.Increment(ref _nextId);
    [NonSerialized] internal bool _destroyed;
    [NonSerialized] string _name = "";

    public virtual string name { get => _name; set => _name = value; }
    [field: NonSerialized] public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => _id;
    public override string ToString() => $"{name} ({GetType().FullName})";

    static bool Alive(Object o) => o is not null && !o._destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b)
    {
        bool la = Alive(a), lb = Alive(b);
        if (!la || !lb) return la == lb;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
    public override int GetHashCode() => _id;

    /// <summary>Destroys at the end of the frame the host is running (at once when none runs).</summary>
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (!Alive(obj)) return;
        if (StandIn.InFrame || t > 0f) StandIn.DestroyLater(obj, t);
        else DestroyImmediate(obj);
    }
    public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
    /// <summary>
    /// allowDestroyingAssets is ignored here and anything alive is destroyed, while Unity refuses
    /// to destroy assets unless it is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
    {
        if (!Alive(obj)) return;
        obj.DestroyNow();
    }
    internal virtual void DestroyNow() => _destroyed = true;
    internal virtual Object CloneObject()
    {
        var copy = (Object)MemberwiseClone();
        copy._id = Interlocked.Increment(ref _nextId);
        return copy;
    }

    /// <summary>
    /// The whole hierarchy of a child's root is moved to the don't-destroy scene, whereas Unity
    /// applies this only to root GameObjects and warns otherwise.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go is null) return;
        go.transform.root.gameObject.MoveToScene(SceneManagerState.DontDestroyScene);
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        => (T)Cloner.Clone(original, parent, worldPositionStays);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => Instantiate(original, position, rotation, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
    {
        var clone = (T)Cloner.Clone(original, parent, true, position, rotation);
        return clone;
    }

    public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
    public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object
        => Live.Find(typeof(T), inactive == FindObjectsInactive.Include).OfType<T>().FirstOrDefault();
    public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
    /// <summary>
    /// The sort mode is ignored. Results keep the creation order of GameObjects, each followed by
    /// its components, while Unity sorts by instance ID when asked.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort = FindObjectsSortMode.None) where T : Object
        => Live.Find(typeof(T), inactive == FindObjectsInactive.Include).OfType<T>().ToArray();
}

/// <summary>The live GameObjects, in order of creation.</summary>
static class Live
{
    internal static readonly List<GameObject> Objects = new();

    internal static IEnumerable<Object> Find(Type type, bool includeInactive)
    {
        foreach (var go in Objects.ToArray())
        {
            if (go._destroyed || !includeInactive && !go.activeInHierarchy) continue;
            if (type.IsInstanceOfType(go)) yield return go;
            foreach (var c in go.Components.ToArray())
                if (type.IsInstanceOfType(c) && !c._destroyed) yield return c;
        }
    }
}

public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> Components = new();
    [NonSerialized] bool _activeSelf = true;
    [NonSerialized] internal SceneData Scene;
    [NonSerialized] Transform _transform;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Array.Empty<Type>()) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Scene = SceneManagerState.Active;
        Live.Objects.Add(this);
        bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
        _transform = rect ? new RectTransform() : new Transform();
        _transform.Attach(this);
        Components.Add(_transform);
        foreach (var t in components)
            if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }

    public Transform transform => _transform;
    public GameObject gameObject => this;
    /// <summary>
    /// Any tag is accepted here, while Unity throws for a tag that is not defined in the project.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public int layer { get; set; }
    public bool CompareTag(string t) => tag == t;
    public Scene scene => new Scene(Scene);
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && !_destroyed && (_transform.parent is null || _transform.parent.gameObject.activeInHierarchy);
    public bool isStatic { get; set; }

    internal void SetActiveRaw(bool value) => _activeSelf = value;
    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        bool was = activeInHierarchy;
        _activeSelf = value;
        Messages.ActivityChanged(this, was);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type == typeof(RectTransform) && _transform is not RectTransform) SwapToRectTransform();
            return _transform;
        }
        foreach (var need in type.GetCustomAttributes<RequireComponent>(true))
            foreach (var t in need.Types)
                if (t != null && GetComponent(t) == null) AddComponent(t);
        var c = (Component)Activator.CreateInstance(type, true);
        c.Attach(this);
        Components.Add(c);
        if (activeInHierarchy) Messages.Wake(c);
        return c;
    }

    void SwapToRectTransform()
    {
        var old = _transform;
        var rt = new RectTransform();
        rt.Attach(this);
        rt.CopyFrom(old);
        Components[Components.IndexOf(old)] = rt;
        _transform = rt;
        old._destroyed = true;
    }

    internal void AddCloned(Component c)
    {
        c.Attach(this);
        if (c is Transform t) { Components[Components.IndexOf(_transform)] = t; _transform = t; }
        else Components.Add(c);
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type)
    {
        foreach (var c in Components) if (!c._destroyed && type.IsInstanceOfType(c)) return c;
        return null;
    }
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() => Components.Where(c => !c._destroyed).OfType<T>().ToArray();
    public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var list = new List<T>();
        Collect(this, includeInactive, list);
        return list.ToArray();
    }
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(this, includeInactive, result); }
    static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        list.AddRange(go.GetComponents<T>());
        foreach (var child in go.transform.Children.ToArray()) Collect(child.gameObject, includeInactive, list);
    }
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (var t = transform; t is not null; t = t.parent)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
            var c = t.gameObject.GetComponent<T>();
            if (c != null) return c;
        }
        return default;
    }
    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        for (var t = transform; t is not null; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
        return list.ToArray();
    }

    /// <summary>
    /// Only the exact name is matched, while Unity also reads a name containing '/' as a path
    /// through the hierarchy.
    /// </summary>
    public static GameObject Find(string name)
        => Live.Objects.FirstOrDefault(g => !g._destroyed && g.activeInHierarchy && g.name == name);

    internal void MoveToScene(SceneData scene)
    {
        Scene = scene;
        foreach (var child in transform.Children) child.gameObject.MoveToScene(scene);
    }

    internal override void DestroyNow()
    {
        if (_destroyed) return;
        bool wasActive = activeInHierarchy;
        foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
        foreach (var c in Components.ToArray()) if (c is not Transform) Messages.Destroyed(c, wasActive);
        transform.SetParentRaw(null);
        foreach (var c in Components) c._destroyed = true;
        base.DestroyNow();
        Live.Objects.Remove(this);
    }
}

public class Component : Object
{
    [NonSerialized] GameObject _gameObject;
    internal virtual void Attach(GameObject go) => _gameObject = go;

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject?.transform;
    public override string name { get => _gameObject?.name ?? ""; set { if (_gameObject is not null) _gameObject.name = value; } }
    public string tag { get => gameObject.tag; set => gameObject.tag = value; }
    public bool CompareTag(string t) => gameObject.CompareTag(t);

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

    internal override void DestroyNow()
    {
        if (_destroyed) return;
        if (this is Transform) { gameObject.DestroyNow(); return; }
        Messages.Destroyed(this, gameObject.activeInHierarchy);
        base.DestroyNow();
        gameObject.Components.Remove(this);
    }
}

public class Behaviour : Component
{
    [SerializeField] bool m_Enabled = true;
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (gameObject is not null && gameObject.activeInHierarchy && Messages.IsAwake(this))
                Messages.Send(this, value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => m_Enabled && gameObject is not null && gameObject.activeInHierarchy && !_destroyed;
}

public class MonoBehaviour : Behaviour
{
    public bool useGUILayout { get; set; } = true;

    public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
    public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);
    public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);
    public void StopAllCoroutines() => Coroutines.StopAll(this);

    public static void print(object message) => Debug.Log(message);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        so.name = "";
        Messages.Send(so, "Awake");
        Messages.Send(so, "OnEnable");
        return so;
    }
    internal override void DestroyNow()
    {
        if (_destroyed) return;
        Messages.Send(this, "OnDisable");
        Messages.Send(this, "OnDestroy");
        base.DestroyNow();
    }
}
