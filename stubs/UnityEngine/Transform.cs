// Stand-in for Unity's Transform: a parent chain with local position, rotation and scale, and the world values derived from it.
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    internal Vector3 _localPosition;
    internal Quaternion _localRotation = Quaternion.identity;
    internal Vector3 _localScale = Vector3.one;
    internal Transform _parent;
    internal readonly List<Transform> _children = new();

    internal Transform() { }

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Vector3 position
    {
        get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
        set => _localRotation = (_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
    }
    public Vector3 eulerAngles => rotation.eulerAngles;
    /// <summary>
    /// Unlike Unity, which derives lossyScale from the world rotation and scale matrix and so lets
    /// a parent's rotation mix the axes, this stub only multiplies the scales axis by axis. For
    /// example, with a parent scale of (2, 1, 1) and this transform turned 90° about z, Unity gives
    /// about (1, 2, 1), while this stub gives (2, 1, 1).
    /// </summary>
    public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;

    public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t._parent) if (t == parent) return true; return false; }

    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            t = t._children.Find(c => c.name == part);
            if (t is null) return null;
        }
        return t;
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p is not null && p.IsChildOf(this)) { Debug.LogError("A transform can't be parented to itself or its child."); return; }
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        bool wasActive = gameObject.activeInHierarchy;
        _parent?._children.Remove(this);
        _parent = p;
        if (p is not null)
        {
            p._children.Add(this);
            SetScene(p.gameObject._scene);
        }
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            var ps = p is null ? Vector3.one : p.lossyScale;
            _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        if (wasActive != gameObject.activeInHierarchy) Engine.Propagate(gameObject, !wasActive);
    }
    static float Div(float a, float b) => b == 0f ? 0f : a / b;

    internal void SetScene(SceneManagement.Scene scene)
    {
        gameObject._scene = scene;
        foreach (var c in _children) c.SetScene(scene);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public Vector3 TransformPoint(Vector3 position)
    {
        var p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
        return _parent is null ? p : _parent.TransformPoint(p);
    }
    public Vector3 InverseTransformPoint(Vector3 position)
    {
        var p = Quaternion.Inverse(_localRotation) * ((_parent is null ? position : _parent.InverseTransformPoint(position)) - _localPosition);
        return new Vector3(Div(p.x, _localScale.x), Div(p.y, _localScale.y), Div(p.z, _localScale.z));
    }
}
