// Stands in for the Unity engine: Instantiate's copy of an object, its children and its
// components' serialized fields, with references inside the copied hierarchy pointed at the copies.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine;

static class Cloner
{
    internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position = null, Quaternion? rotation = null)
    {
        if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
        var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
        if (sourceGo is null)
        {
            var copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var root = Build(sourceGo, map);
        root.name = sourceGo.name + "(Clone)";
        foreach (var pair in map.ToArray())
            if (pair.Key is Component from && from is not Transform) CopyFields(from, pair.Value, map);
        var t = root.transform;
        if (parent is not null) t.SetParent(parent, worldStays);
        if (position.HasValue) t.position = position.Value;
        if (rotation.HasValue) t.rotation = rotation.Value;
        root.SetActive(sourceGo.activeSelf);
        return map[original];
    }

    static GameObject Build(GameObject source, Dictionary<Object, Object> map)
    {
        var types = source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
        var go = new GameObject(source.name, types);
        go.SetActive(false);
        go.tag = source.tag; go.layer = source.layer; go.hideFlags = source.hideFlags;
        map[source] = go;
        CopyFields(source.transform, go.transform, map);
        map[source.transform] = go.transform;
        foreach (var c in source.Components)
        {
            if (c is Transform || c._destroyed) continue;
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);
            go.AddCloned(copy);
            map[c] = copy;
        }
        foreach (var child in source.transform.Children)
        {
            var cgo = Build(child.gameObject, map);
            cgo.transform.SetParentRaw(go.transform);
            if (child.gameObject.activeSelf) cgo.SetActiveRaw(true);
        }
        return go;
    }

    static IEnumerable<FieldInfo> Fields(Type type)
    {
        for (var t = type; t is not null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                yield return f;
    }

    static bool Serialized(FieldInfo f)
    {
        if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly && f.DeclaringType.Assembly != typeof(Object).Assembly) return false;
        if (typeof(Delegate).IsAssignableFrom(f.FieldType) || typeof(UnityEventBase).IsAssignableFrom(f.FieldType) && f.DeclaringType.Assembly == typeof(Object).Assembly) return false;
        return f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.DeclaringType.Assembly == typeof(Object).Assembly;
    }

    static bool FromFramework(Type type)
    {
        var name = type.Assembly.GetName().Name ?? "";
        return name.StartsWith("System") || name is "mscorlib" or "netstandard";
    }

    static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
    {
        foreach (var f in Fields(from.GetType()))
            if (Serialized(f)) f.SetValue(to, Copy(f.GetValue(from), f.GetValue(to), map, depth));
    }

    static object Copy(object value, object constructed, Dictionary<Object, Object> map, int depth)
    {
        switch (value)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
            case string: return value;
            case Array array:
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), null, map, depth), i);
                return copy;
            }
            case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(Copy(item, null, map, depth));
                return copy;
            }
        }
        var type = value.GetType();
        // Structs come back as they are, so Object references inside a serializable struct still
        // point at the originals, where Unity's Instantiate points them at the copies.
        if (type.IsValueType) return value;
        if (type.IsDefined(typeof(SerializableAttribute), false) && depth < 10 && !FromFramework(type) && type.Assembly != typeof(Object).Assembly)
        {
            var copy = constructed ?? RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }
        return constructed;
    }
}
