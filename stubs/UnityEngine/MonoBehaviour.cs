// Stand-in for Unity's player loop: MonoBehaviour messages (found by name, invoked by reflection), coroutines, deferred Destroy, and the host's frame step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// This stub has no enabled property: a behaviour is live exactly while its game object is active
/// in the hierarchy. Unity also lets a single behaviour be disabled on its own, which stops its
/// Update and OnGUI while the object stays active.
/// </summary>
public class MonoBehaviour : Component
{
    [NonSerialized] internal bool _awoken, _started, _live;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (!gameObject.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        return Engine.StartRoutine(this, routine);
    }
    public void StopCoroutine(Coroutine routine) => Engine.StopRoutines(c => c == routine);
}

public sealed class Coroutine
{
    internal readonly MonoBehaviour Owner;
    internal readonly IEnumerator Routine;
    internal bool Done;
    internal int Frame;
    internal double Until;
    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
}

public sealed class WaitForSeconds(float seconds)
{
    internal readonly float Seconds = seconds;
}

// Host API: the engine's frame loop, advanced by the host or a test.
public static class Engine
{
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<MonoBehaviour> Behaviours = new();
    static readonly List<Coroutine> Routines = new();
    static readonly List<GameObject> Pending = new();
    static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

    // One frame: Start, Update, coroutines, OnGUI (Layout, then Repaint), deferred destroys.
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
        foreach (var mb in list) if (mb._live && mb._started) Send(mb, "Update");
        ResumeRoutines();
        GUI.s_drawn.Clear();
        // Only a Layout pass and a Repaint pass are sent, so OnGUI never sees input events here.
        // Unity also calls OnGUI for input events such as key and mouse presses, each preceded by
        // its own Layout pass.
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

    static object Send(MonoBehaviour target, string message)
    {
        var type = target.GetType();
        if (!Messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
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
        if (!mb._live && !mb._destroyed && mb.gameObject.activeInHierarchy) { mb._live = true; Send(mb, "OnEnable"); }
    }

    static void Deactivate(MonoBehaviour mb)
    {
        // OnDisable is never sent here; only _live is cleared and the owner's coroutines are
        // stopped. Unity calls OnDisable when a behaviour's object is deactivated or destroyed.
        mb._live = false;
        StopRoutines(c => c.Owner == mb);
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

    // Runs the routine to its next yield (null: the next frame, or WaitForSeconds) and records what it waits for.
    static void Advance(Coroutine c)
    {
        bool more;
        try { more = c.Routine.MoveNext(); }
        catch (Exception e) { Debug.LogException(e); more = false; }
        if (!more) { c.Done = true; return; }
        c.Frame = Time.frameCount;
        // Only WaitForSeconds gets special handling. Any other yielded value, including a nested
        // IEnumerator or a Coroutine, resumes on the next frame, whereas Unity waits for a nested
        // routine to finish first.
        c.Until = c.Routine.Current is WaitForSeconds w ? Time.s_time + w.Seconds : double.NegativeInfinity;
    }

    static void ResumeRoutines()
    {
        int count = Routines.Count;
        for (int i = 0; i < count; i++)
        {
            var c = Routines[i];
            if (c.Done) continue;
            if (c.Owner._destroyed || !c.Owner.gameObject.activeInHierarchy) c.Done = true;
            else if (c.Frame < Time.frameCount && Time.s_time >= c.Until) Advance(c);
        }
        Routines.RemoveAll(c => c.Done);
    }

    internal static void QueueDestroy(GameObject go) => Pending.Add(go);

    static void DestroyDue()
    {
        while (Pending.Count > 0)
        {
            var due = Pending.ToArray();
            Pending.Clear();
            foreach (var go in due) DestroyNow(go);
        }
    }

    static void DestroyNow(GameObject go)
    {
        if (go._destroyed) return;
        if (go.activeInHierarchy) Propagate(go, false);
        Teardown(go);
        go.transform._parent?._children.Remove(go.transform);
    }

    static void Teardown(GameObject go)
    {
        foreach (var c in go._components.ToArray())
            if (c is MonoBehaviour mb)
            {
                Deactivate(mb);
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
