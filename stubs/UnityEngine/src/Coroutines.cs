// Stands in for the Unity engine: coroutines and what they wait on, pumped once a frame by the host.
using System.Collections;

namespace UnityEngine;

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour Owner;
    internal readonly Stack<IEnumerator> Stack = new();
    internal IEnumerator Root;
    internal bool Done;
    internal object Waiting;
    internal float WakeAt;
    internal int SteppedFrame = -1;
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float Seconds;
    public WaitForSeconds(float seconds) => Seconds = seconds;
}

public class WaitForSecondsRealtime : CustomYieldInstruction
{
    readonly float _until;
    public WaitForSecondsRealtime(float time) => _until = Time.realtimeSinceStartup + time;
    public override bool keepWaiting => Time.realtimeSinceStartup < _until;
}

public sealed class WaitForEndOfFrame : YieldInstruction { }

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public sealed class WaitUntil : CustomYieldInstruction
{
    readonly Func<bool> _predicate;
    public WaitUntil(Func<bool> predicate) => _predicate = predicate;
    public override bool keepWaiting => !_predicate();
}

public sealed class WaitWhile : CustomYieldInstruction
{
    readonly Func<bool> _predicate;
    public WaitWhile(Func<bool> predicate) => _predicate = predicate;
    public override bool keepWaiting => _predicate();
}

public class AsyncOperation : YieldInstruction
{
    public virtual bool isDone { get; internal set; }
    /// <summary>
    /// Only 0 or 1 here; a Unity AsyncOperation reports its progress in between while it runs.
    /// </summary>
    public virtual float progress => isDone ? 1f : 0f;
    Action<AsyncOperation> _completed;
    /// <summary>A listener added after the operation is done is called at once.</summary>
    public event Action<AsyncOperation> completed
    {
        add { if (isDone) value?.Invoke(this); else _completed += value; }
        remove => _completed -= value;
    }
    internal void Complete() { isDone = true; var c = _completed; _completed = null; c?.Invoke(this); }
}

static class Coroutines
{
    static readonly List<Coroutine> Running = new();

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine is null) return null;
        var co = new Coroutine { Owner = owner, Root = routine };
        co.Stack.Push(routine);
        Running.Add(co);
        Step(co);
        return co;
    }

    internal static void Stop(Coroutine co) { if (co is null) return; co.Done = true; Running.Remove(co); }
    internal static void Stop(MonoBehaviour owner, IEnumerator routine)
    {
        foreach (var co in Running.Where(c => ReferenceEquals(c.Owner, owner) && c.Root == routine).ToArray()) Stop(co);
    }
    internal static void StopAll(MonoBehaviour owner)
    {
        foreach (var co in Running.Where(c => ReferenceEquals(c.Owner, owner)).ToArray()) Stop(co);
    }

    static void Step(Coroutine co)
    {
        co.SteppedFrame = Time.frameCount;
        co.Waiting = null;
        while (!co.Done)
        {
            if (co.Stack.Count == 0) { Stop(co); return; }
            var top = co.Stack.Peek();
            bool moved;
            try { moved = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Stop(co); return; }
            if (!moved) { co.Stack.Pop(); continue; }
            var current = top.Current;
            if (current is IEnumerator nested and not CustomYieldInstruction) { co.Stack.Push(nested); continue; }
            if (current is WaitForSeconds w) co.WakeAt = Time.time + w.Seconds;
            co.Waiting = current;
            return;
        }
    }

    static bool Ready(Coroutine co, bool endOfFrame)
    {
        switch (co.Waiting)
        {
            case WaitForEndOfFrame: return endOfFrame;
            case WaitForSeconds: return !endOfFrame && Time.time >= co.WakeAt;
            case Coroutine other: return !endOfFrame && other.Done;
            case CustomYieldInstruction c: return !endOfFrame && !c.keepWaiting;
            case AsyncOperation op: return !endOfFrame && op.isDone;
            default: return !endOfFrame && co.SteppedFrame != Time.frameCount;
        }
    }

    /// <summary>Resumes each coroutine whose wait is over: after Update, or at the frame's end for WaitForEndOfFrame.</summary>
    internal static void Pump(bool endOfFrame)
    {
        foreach (var co in Running.ToArray())
        {
            if (co.Done) continue;
            if (co.Owner is null || co.Owner._destroyed || !co.Owner.gameObject.activeInHierarchy) { Stop(co); continue; }
            if (Ready(co, endOfFrame)) Step(co);
        }
    }
}
