// Stands in for the Unity engine: Transform and RectTransform, parents and children with local and
// world position, rotation and scale.
using System.Collections;

namespace UnityEngine;

public enum Space { World, Self }

public class Transform : Component, IEnumerable
{
    [NonSerialized] Transform _parent;
    [NonSerialized] internal readonly List<Transform> Children = new();
    [SerializeField] internal Vector3 m_LocalPosition;
    [SerializeField] internal Quaternion m_LocalRotation = Quaternion.identity;
    [SerializeField] internal Vector3 m_LocalScale = Vector3.one;

    public bool hasChanged { get; set; }
    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t._parent is not null) t = t._parent; return t; } }
    public int childCount => Children.Count;
    public Transform GetChild(int index) => Children[index];
    public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

    public virtual Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
    public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; hasChanged = true; } }
    public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
    public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return _parent is null ? local : _parent.localToWorldMatrix * local;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 position
    {
        get => _parent is null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation
    {
        get => _parent is null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
    public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
    public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

    public void Translate(Vector3 d) => Translate(d, Space.Self);
    public void Translate(Vector3 d, Space space) => position += space == Space.Self ? TransformDirection(d) : d;
    public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
    public void Rotate(Vector3 euler, Space space)
    {
        var q = Quaternion.Euler(euler);
        if (space == Space.Self) localRotation = localRotation * q;
        else rotation = q * rotation;
    }
    public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
    public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
    public void Rotate(Vector3 axis, float angle, Space space)
    {
        var q = Quaternion.AngleAxis(angle, axis);
        if (space == Space.Self) localRotation = localRotation * q;
        else rotation = q * rotation;
    }
    public void RotateAround(Vector3 point, Vector3 axis, float angle)
    {
        var q = Quaternion.AngleAxis(angle, axis);
        position = point + q * (position - point);
        rotation = q * rotation;
    }
    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
        var d = worldPosition - position;
        if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == _parent) return;
        var go = gameObject;
        bool was = go.activeInHierarchy;
        Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
        SetParentRaw(p);
        if (worldPositionStays)
        {
            position = pos; rotation = rot;
            var ps = p is null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
        }
        if (p is not null) go.MoveToScene(p.gameObject.Scene);
        Messages.ActivityChanged(go, was);
    }
    internal void SetParentRaw(Transform p)
    {
        _parent?.Children.Remove(this);
        _parent = p;
        p?.Children.Add(this);
    }

    public void DetachChildren() { foreach (var c in Children.ToArray()) c.SetParent(null); }
    /// <summary>
    /// A root transform always reports 0 here and ignores SetSiblingIndex, while Unity orders root
    /// objects within their scene.
    /// </summary>
    public int GetSiblingIndex() => _parent is null ? 0 : _parent.Children.IndexOf(this);
    public void SetSiblingIndex(int index)
    {
        if (_parent is null) return;
        var list = _parent.Children;
        list.Remove(this);
        list.Insert(Math.Clamp(index, 0, list.Count), this);
    }
    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    public bool IsChildOf(Transform p) { for (var t = this; t is not null; t = t._parent) if (t == p) return true; return false; }
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (var part in n.Split('/'))
        {
            t = t.Children.FirstOrDefault(c => c.name == part);
            if (t is null) return null;
        }
        return t;
    }

    internal virtual void CopyFrom(Transform other)
    {
        m_LocalPosition = other.m_LocalPosition; m_LocalRotation = other.m_LocalRotation; m_LocalScale = other.m_LocalScale;
        if (other._parent is not null) { var p = other._parent; other.SetParentRaw(null); SetParentRaw(p); }
        foreach (var c in other.Children.ToArray()) c.SetParentRaw(this);
    }
}

public class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }
    public enum Edge { Left, Right, Top, Bottom }

    [SerializeField] Vector2 m_AnchorMin = new(0.5f, 0.5f), m_AnchorMax = new(0.5f, 0.5f);
    [SerializeField] Vector2 m_AnchoredPosition, m_SizeDelta = new(100f, 100f), m_Pivot = new(0.5f, 0.5f);
    [SerializeField] float m_Z;

    public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
    public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
    public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
    public Vector3 anchoredPosition3D { get => new(m_AnchoredPosition.x, m_AnchoredPosition.y, m_Z); set { m_AnchoredPosition = value; m_Z = value.z; } }
    public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
    public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

    public Vector2 offsetMin
    {
        get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
        set
        {
            var d = value - offsetMin;
            m_SizeDelta -= d;
            m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
        }
    }
    public Vector2 offsetMax
    {
        get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
        set
        {
            var d = value - offsetMax;
            m_SizeDelta += d;
            m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
        }
    }

    Vector2 ParentSize => parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);

    /// <summary>The rectangle in this transform's own space, the pivot at the origin.</summary>
    public Rect rect
    {
        get
        {
            var size = Vector2.Scale(ParentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
            return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
        }
    }

    /// <summary>The pivot's place in the parent's space, from the anchors and anchoredPosition.</summary>
    public override Vector3 localPosition
    {
        get
        {
            if (parent is not RectTransform p) return new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_Z);
            var pr = p.rect;
            var anchor = Vector2.Lerp(m_AnchorMin, m_AnchorMax, 0f) + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            var reference = pr.position + Vector2.Scale(pr.size, anchor);
            return new Vector3(reference.x + m_AnchoredPosition.x, reference.y + m_AnchoredPosition.y, m_Z);
        }
        set
        {
            var now = localPosition;
            m_AnchoredPosition += new Vector2(value.x - now.x, value.y - now.y);
            m_Z = value.z;
            hasChanged = true;
        }
    }

    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        int i = (int)axis;
        var sd = m_SizeDelta;
        sd[i] = size - ParentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
        m_SizeDelta = sd;
    }

    public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
    {
        int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
        bool end = edge == Edge.Top || edge == Edge.Right;
        var amin = m_AnchorMin; var amax = m_AnchorMax; var ap = m_AnchoredPosition; var sd = m_SizeDelta;
        amin[axis] = end ? 1f : 0f; amax[axis] = amin[axis];
        sd[axis] = size;
        ap[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
        m_AnchorMin = amin; m_AnchorMax = amax; m_AnchoredPosition = ap; m_SizeDelta = sd;
    }

    public void GetLocalCorners(Vector3[] corners)
    {
        var r = rect;
        corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
        corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
    }
    public void GetWorldCorners(Vector3[] corners)
    {
        GetLocalCorners(corners);
        var m = localToWorldMatrix;
        for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
    }
    /// <summary>
    /// Has an empty body here because rect and localPosition are recomputed on every read, while
    /// Unity recalculates the layout immediately.
    /// </summary>
    public void ForceUpdateRectTransforms() { }

    internal override void CopyFrom(Transform other)
    {
        base.CopyFrom(other);
        m_AnchoredPosition = other.m_LocalPosition; m_Z = other.m_LocalPosition.z;
    }
}
