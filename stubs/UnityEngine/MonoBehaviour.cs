// Stand-in for Unity's player loop: MonoBehaviour messages (found by name, invoked by reflection), coroutines, deferred Destroy, and the host's frame step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool _awoken, _started, _live;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!gameObject.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        return Engine.StartRoutine(this, routine);
    }
    public void StopCoroutine(Coroutine routine) => Engine.StopRoutines(c => c == routine);
    public void StopCoroutine(IEnumerator routine) => Engine.StopRoutines(c => c.Owner == this && c.Routine == routine);
    public void StopAllCoroutines() => Engine.StopRoutines(c => c.Owner == this);
}

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour Owner;
    internal readonly IEnumerator Routine;
    internal readonly List<Coroutine> Waiters = new();
    internal bool Done;
    internal int Frame;
    internal double Until;
    internal Coroutine Child;
    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
}

public sealed class WaitForSeconds(float seconds) : YieldInstruction
{
    internal readonly float Seconds = seconds;
}

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public class WaitForSecondsRealtime(float time) : CustomYieldInstruction
{
    double _until = -1;
    public float waitTime { get; set; } = time;
    public override bool keepWaiting
    {
        get
        {
            if (_until < 0) _until = Time.s_real + waitTime;
            if (Time.s_real < _until) return true;
            _until = -1;
            return false;
        }
    }
}

// Host API: the engine's frame loop, advanced by the host or a test.
public static class Engine
{
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<MonoBehaviour> Behaviours = new();
    static readonly List<Coroutine> Routines = new();
    static readonly List<(Object obj, double at)> Pending = new();
    static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

    // One frame: Start, Update, coroutines, LateUpdate, OnGUI (Layout, then Repaint), deferred destroys.
    public static void Step(float deltaTime)
    {
        Time.Advance(deltaTime);
        Input.BeginFrame();
        foreach (var mb in Behaviours.ToArray())
            if (mb._live && !mb._started)
            {
                mb._started = true;
                if (Send(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
            }
        var list = Behaviours.ToArray();
        Each(list, "Update");
        ResumeRoutines();
        Each(list, "LateUpdate");
        GUI.s_drawn.Clear();
        foreach (var type in new[] { EventType.Layout, EventType.Repaint })
        {
            Event.current = new Event { type = type };
            foreach (var mb in list) if (mb._live) Send(mb, "OnGUI");
        }
        Event.current = null;
        DestroyDue();
        Input.EndFrame();
        Behaviours.RemoveAll(b => b._destroyed);
    }

    static void Each(MonoBehaviour[] list, string message)
    {
        foreach (var mb in list) if (mb._live && mb._started) Send(mb, message);
    }

    internal static object Send(Object target, string message)
    {
        var type = target.GetType();
        if (!Messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[(type, message)] = method;
        }
        if (method == null) return null;
        try { return method.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        return null;
    }

    internal static void Propagate(GameObject go, bool active)
    {
        foreach (var c in go._components.ToArray())
            if (c is MonoBehaviour mb && !mb._destroyed)
            {
                if (!active) Deactivate(mb);
                else if (go.activeInHierarchy) Activate(mb);
                else return;
            }
        foreach (var t in go.transform._children.ToArray())
            if (t.gameObject._activeSelf) Propagate(t.gameObject, active);
    }

    internal static void Activate(MonoBehaviour mb)
    {
        if (!mb._awoken) { mb._awoken = true; Send(mb, "Awake"); }
        if (mb._enabled && !mb._live && !mb._destroyed && mb.gameObject.activeInHierarchy) { mb._live = true; Send(mb, "OnEnable"); }
    }

    static void Deactivate(MonoBehaviour mb)
    {
        if (mb._live) { mb._live = false; Send(mb, "OnDisable"); }
        StopRoutines(c => c.Owner == mb);
    }

    internal static void EnabledChanged(MonoBehaviour mb)
    {
        if (!mb._awoken || mb._destroyed || !mb.gameObject.activeInHierarchy) return;
        if (mb._enabled && !mb._live) { mb._live = true; Send(mb, "OnEnable"); }
        else if (!mb._enabled && mb._live) { mb._live = false; Send(mb, "OnDisable"); }
    }

    internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
    {
        var c = new Coroutine(owner, routine);
        Routines.Add(c);
        Advance(c);
        return c;
    }

    internal static void StopRoutines(Predicate<Coroutine> match)
    {
        foreach (var c in Routines) if (match(c)) c.Done = true;
    }

    // Runs the routine to its next yield and records what it waits for.
    static void Advance(Coroutine c)
    {
        while (true)
        {
            bool more;
            try { more = c.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (c.Done) return;
            if (!more) { Finish(c); return; }
            c.Frame = Time.frameCount;
            c.Until = double.NegativeInfinity;
            c.Child = null;
            switch (c.Routine.Current)
            {
                case WaitForSeconds w: c.Until = Time.s_time + w.Seconds; return;
                case Coroutine child: if (child.Done) continue; Wait(c, child); return;
                case IEnumerator nested: var n = StartRoutine(c.Owner, nested); if (n.Done) continue; Wait(c, n); return;
                default: return;
            }
        }
    }

    static void Wait(Coroutine c, Coroutine child) { c.Child = child; child.Waiters.Add(c); }

    static void Finish(Coroutine c)
    {
        c.Done = true;
        foreach (var w in c.Waiters)
            if (!w.Done && w.Child == c) { w.Child = null; Advance(w); }
    }

    static void ResumeRoutines()
    {
        int count = Routines.Count;
        for (int i = 0; i < count; i++)
        {
            var c = Routines[i];
            if (c.Done) continue;
            if (c.Owner._destroyed || !c.Owner.gameObject.activeInHierarchy) c.Done = true;
            else if (c.Child == null && c.Frame < Time.frameCount && Time.s_time >= c.Until) Advance(c);
        }
        Routines.RemoveAll(c => c.Done);
    }

    internal static void QueueDestroy(Object obj, float t) => Pending.Add((obj, Time.s_time + t));

    static void DestroyDue()
    {
        while (true)
        {
            var due = Pending.FindAll(p => p.at <= Time.s_time);
            if (due.Count == 0) return;
            Pending.RemoveAll(p => p.at <= Time.s_time);
            foreach (var p in due) DestroyNow(p.obj);
        }
    }

    internal static void DestroyNow(Object obj)
    {
        if (obj._destroyed) return;
        switch (obj)
        {
            case GameObject go:
                if (go.activeInHierarchy) Propagate(go, false);
                Teardown(go);
                go.transform._parent?._children.Remove(go.transform);
                break;
            case Transform:
                Debug.LogError("Destroying the transform component is not allowed.");
                break;
            case Component c:
                if (c is MonoBehaviour mb)
                {
                    Deactivate(mb);
                    if (mb._awoken) Send(mb, "OnDestroy");
                }
                c._go._components.Remove(c);
                c._destroyed = true;
                break;
            default:
                obj._destroyed = true;
                break;
        }
    }

    static void Teardown(GameObject go)
    {
        foreach (var c in go._components.ToArray())
            if (c is MonoBehaviour mb)
            {
                mb._live = false;
                StopRoutines(r => r.Owner == mb);
                if (mb._awoken) Send(mb, "OnDestroy");
            }
        foreach (var t in go.transform._children.ToArray()) Teardown(t.gameObject);
        foreach (var c in go._components) c._destroyed = true;
        go._destroyed = true;
        Objects.Remove(go);
    }

    internal static void DestroyScene(Scene scene)
    {
        foreach (var go in Objects.ToArray())
            if (!go._destroyed && go.transform._parent is null && go._scene == scene) DestroyNow(go);
    }

    // Like Unity, only objects active in the hierarchy are found.
    internal static List<Object> FindObjects(Type type, FindObjectsSortMode sort)
    {
        var found = new List<Object>();
        foreach (var go in Objects)
        {
            if (!go.activeInHierarchy) continue;
            if (type.IsInstanceOfType(go)) found.Add(go);
            foreach (var c in go._components) if (type.IsInstanceOfType(c)) found.Add(c);
        }
        if (sort == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a._id.CompareTo(b._id));
        return found;
    }
}
