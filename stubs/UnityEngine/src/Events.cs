// Stands in for the Unity engine: UnityAction and UnityEvent, which run their listeners in order.
namespace UnityEngine.Events;

public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

public abstract class UnityEventBase
{
    public abstract void RemoveAllListeners();
    /// <summary>
    /// Always 0, because this stub has no listeners set up in the Inspector, which Unity counts
    /// here.
    /// </summary>
    public int GetPersistentEventCount() => 0;
}

public class UnityEvent : UnityEventBase
{
    readonly List<UnityAction> _listeners = new();
    public void AddListener(UnityAction call) => _listeners.Add(call);
    public void RemoveListener(UnityAction call) => _listeners.Remove(call);
    public override void RemoveAllListeners() => _listeners.Clear();
    public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
}

public class UnityEvent<T0> : UnityEventBase
{
    readonly List<UnityAction<T0>> _listeners = new();
    public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
    public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
    public override void RemoveAllListeners() => _listeners.Clear();
    public void Invoke(T0 arg0) { foreach (var l in _listeners.ToArray()) l(arg0); }
}

public class UnityEvent<T0, T1> : UnityEventBase
{
    readonly List<UnityAction<T0, T1>> _listeners = new();
    public void AddListener(UnityAction<T0, T1> call) => _listeners.Add(call);
    public void RemoveListener(UnityAction<T0, T1> call) => _listeners.Remove(call);
    public override void RemoveAllListeners() => _listeners.Clear();
    public void Invoke(T0 arg0, T1 arg1) { foreach (var l in _listeners.ToArray()) l(arg0, arg1); }
}
