// Stands in for the Unity engine: how the engine sends its messages (Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy) to components, found by name as the engine does.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine;

static class Messages
{
    static readonly ConcurrentDictionary<(Type, string), MethodInfo> Methods = new();
    static readonly HashSet<Object> Awake = new(ReferenceEqualityComparer.Instance);
    static readonly HashSet<Object> Started = new(ReferenceEqualityComparer.Instance);

    internal static bool IsAwake(Object o) => Awake.Contains(o);

    static MethodInfo Find(Type type, string name) => Methods.GetOrAdd((type, name), key =>
    {
        for (var t = key.Item1; t is not null && t != typeof(Object); t = t.BaseType)
        {
            var m = t.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m is not null) return m;
        }
        return null;
    });

    internal static bool Has(Object o, string name) => Find(o.GetType(), name) is not null;

    /// <summary>Calls the named message when the object has it; an exception is logged, as the engine does.</summary>
    internal static void Send(Object o, string name)
    {
        var m = Find(o.GetType(), name);
        if (m is null) return;
        try
        {
            var result = m.Invoke(o, null);
            if (result is IEnumerator routine && o is MonoBehaviour mb) mb.StartCoroutine(routine);
        }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    internal static void Wake(Component c)
    {
        if (c is Transform || !Awake.Add(c)) return;
        Send(c, "Awake");
        if (c is Behaviour b && b.enabled && !c._destroyed && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
    }

    internal static void ActivityChanged(GameObject go, bool was)
    {
        bool now = go.activeInHierarchy;
        if (was == now) return;
        // The components there are now: one made while the others wake (in an Awake) wakes as it is
        // added, and takes no second OnEnable here.
        var components = new List<Component>();
        Collect(go, components, true);
        foreach (var c in components)
        {
            if (c._destroyed) continue;
            if (now)
            {
                if (!c.gameObject.activeInHierarchy) continue;
                if (!Awake.Contains(c)) Wake(c);
                else if (c is Behaviour b && b.enabled) Send(c, "OnEnable");
            }
            else
            {
                if (Awake.Contains(c) && c is Behaviour b && b.enabled) Send(c, "OnDisable");
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            }
        }
    }

    /// <summary>The object switched on or off itself, and those below it that are on of their own.</summary>
    static void Collect(GameObject go, List<Component> components, bool switched = false)
    {
        if (!switched && !go.activeSelf) return;
        components.AddRange(go.Components.Where(c => c is not Transform));
        foreach (var child in go.transform.Children) Collect(child.gameObject, components);
    }

    internal static void Destroyed(Component c, bool wasActive)
    {
        if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
        if (!Awake.Remove(c)) return;
        if (wasActive && c is Behaviour b && b.enabled) Send(c, "OnDisable");
        Send(c, "OnDestroy");
        Started.Remove(c);
    }

    static readonly ConcurrentDictionary<Type, int> Orders = new();
    static int Order(Type t) => Orders.GetOrAdd(t, k => k.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0);

    static List<MonoBehaviour> Running()
    {
        var list = new List<MonoBehaviour>();
        foreach (var go in Live.Objects.ToArray())
            if (go.activeInHierarchy)
                foreach (var c in go.Components)
                    if (c is MonoBehaviour mb && mb.enabled && !mb._destroyed && Awake.Contains(mb)) list.Add(mb);
        return list.OrderBy(b => Order(b.GetType())).ToList();
    }

    internal static void StartNew()
    {
        foreach (var b in Running())
            if (b.isActiveAndEnabled && Started.Add(b)) Send(b, "Start");
    }

    internal static void Broadcast(string name)
    {
        foreach (var b in Running())
            if (b.isActiveAndEnabled && Started.Contains(b)) Send(b, name);
    }

    internal static void ToAll(string name)
    {
        foreach (var b in Running()) Send(b, name);
    }
}
