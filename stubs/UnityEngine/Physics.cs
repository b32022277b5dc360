// Stand-in for Unity's physics queries with box colliders only (oriented boxes from the transform chain): Raycast, OverlapBox, OverlapSphere, CheckBox, layers. No simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }

public struct LayerMask
{
    /// <summary>
    /// Only these three names are known here, while Unity reads the layer names set in the
    /// project's Tags and Layers settings. Any other name gives -1 in both, and GetMask skips it.
    /// </summary>
    public static int NameToLayer(string layerName) => layerName switch { "Default" => 0, "PhysGrabObject" => 16, "RoomVolume" => 19, _ => -1 };
    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
        return mask;
    }
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal void World(out Vector3 c, out Quaternion r, out Vector3 h)
    {
        var t = transform;
        // The transform is read at query time, so a move shows up in the very next query. In
        // Unity, with autoSyncTransforms off by default, queries see transform changes only after
        // the next simulation step or Physics.SyncTransforms.
        c = t.TransformPoint(center);
        r = t.rotation;
        var s = Vector3.Scale(size, t.lossyScale);
        h = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f;
    }
}

public class Rigidbody : Component
{
}

public class Physics
{
    static List<BoxCollider> Candidates(int layerMask, QueryTriggerInteraction q)
    {
        // The enum here has no UseGlobal, so any value other than Collide, including a cast 0,
        // ignores triggers. Unity's UseGlobal follows Physics.queriesHitTriggers, which is true by
        // default.
        bool triggers = q == QueryTriggerInteraction.Collide;
        var list = new List<BoxCollider>();
        foreach (var go in Engine.Objects)
            if ((layerMask & (1 << go.layer)) != 0 && go.activeInHierarchy)
                foreach (var c in go._components)
                    if (c is BoxCollider b && b.enabled && (triggers || !b.isTrigger)) list.Add(b);
        return list;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        bool found = false;
        foreach (var hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
        return found;
    }

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        var hits = new List<RaycastHit>();
        var dir = direction.normalized;
        if (dir == Vector3.zero) return hits.ToArray();
        foreach (var box in Candidates(layerMask, queryTriggerInteraction))
        {
            box.World(out var c, out var r, out var h);
            var inv = Quaternion.Inverse(r);
            Vector3 o = inv * (origin - c), d = inv * dir;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3 && tmin <= tmax; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > h[i]) tmax = float.NegativeInfinity; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (Math.Min(t1, t2) > tmin) { tmin = Math.Min(t1, t2); axis = i; }
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            // A ray that starts inside a collider does not hit it.
            if (axis < 0 || tmin > tmax || tmin < 0f || tmin > maxDistance) continue;
            var n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            hits.Add(new RaycastHit { collider = box, point = origin + dir * tmin, normal = r * n, distance = tmin });
        }
        return hits.ToArray();
    }

    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
        => Candidates(layerMask, queryTriggerInteraction).FindAll(b => BoxOverlaps(b, center, orientation, halfExtents)).ToArray();

    public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask,
        QueryTriggerInteraction queryTriggerInteraction)
        => Candidates(layermask, queryTriggerInteraction).Exists(b => BoxOverlaps(b, center, orientation, halfExtents));

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
        => Candidates(layerMask, queryTriggerInteraction).FindAll(b => SphereOverlaps(b, position, radius)).ToArray();

    static bool SphereOverlaps(BoxCollider box, Vector3 p, float radius)
    {
        box.World(out var c, out var r, out var h);
        var local = Quaternion.Inverse(r) * (p - c);
        var closest = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
        return (local - closest).sqrMagnitude <= radius * radius;
    }

    // Separating-axis test between two oriented boxes (3 + 3 face axes, 9 edge cross products).
    static bool BoxOverlaps(BoxCollider box, Vector3 cb, Quaternion rb, Vector3 hb)
    {
        box.World(out var ca, out var ra, out var ha);
        Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
        Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
        var d = cb - ca;
        bool Separated(Vector3 axis)
        {
            if (axis.sqrMagnitude < 1e-8f) return false;
            axis = axis.normalized;
            float pa = ha.x * Math.Abs(Vector3.Dot(a[0], axis)) + ha.y * Math.Abs(Vector3.Dot(a[1], axis)) + ha.z * Math.Abs(Vector3.Dot(a[2], axis));
            float pb = hb.x * Math.Abs(Vector3.Dot(b[0], axis)) + hb.y * Math.Abs(Vector3.Dot(b[1], axis)) + hb.z * Math.Abs(Vector3.Dot(b[2], axis));
            return Math.Abs(Vector3.Dot(d, axis)) > pa + pb;
        }
        for (int i = 0; i < 3; i++)
        {
            if (Separated(a[i]) || Separated(b[i])) return false;
            for (int j = 0; j < 3; j++) if (Separated(Vector3.Cross(a[i], b[j]))) return false;
        }
        return true;
    }
}
