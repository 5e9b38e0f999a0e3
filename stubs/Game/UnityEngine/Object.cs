// Stand-in for UnityEngine's scene objects: Object, GameObject, Component and a Transform tree with local and world pose.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public partial class Object : Il2CppObjectBase
{
    string _name = "";
    public virtual string name { get => _name; set => _name = value; }

    /// <summary>Destroys a GameObject with its children (or a component): marks it collected and detaches it.</summary>
    public static void Destroy(Object obj)
    {
        if (obj is null || obj.WasCollected) return;
        // Destruction happens inside the call here: the object is detached and marked collected at
        // once, and a trace line is written. Unity's Destroy leaves the object in place until
        // after the current frame's update.
        Remove(obj);
        StandIn.Trace.Write($"destroyed {obj.name}");
    }

    /// <summary>Destroy without the trace line (the caller traces the event itself).</summary>
    internal static void Remove(Object obj)
    {
        if (obj.WasCollected) return;
        if (obj is Component c && obj is not Transform) { c.gameObject.Remove(c); c.MarkGone(); }
        else if (obj is GameObject go)
        {
            go.transform.SetParent(null, true);
            go.MarkTreeGone();
        }
        else obj.WasCollected = true;
    }
}

public partial class GameObject : Object
{
    readonly List<Component> _components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform(this);
        _components.Add(transform);
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T();
        Attach(c);
        return c;
    }
    /// <summary>Attaches an already made component to this object.</summary>
    internal T Attach<T>(T component) where T : Component
    {
        component.gameObject = this;
        _components.Add(component);
        return component;
    }
    public T? GetComponent<T>() where T : class
    {
        foreach (var c in _components) if (c is T t && !c.WasCollected) return t;
        return null;
    }
    internal void Remove(Component c) => _components.Remove(c);
    internal void MarkTreeGone()
    {
        WasCollected = true;
        foreach (var c in _components) c.MarkGone();
        for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.MarkTreeGone();
    }
}

public partial class Component : Object
{
    GameObject? _gameObject;
    public GameObject gameObject
    {
        get
        {
            // A component with no owner gets a new GameObject named after its type on first
            // access. In Unity a component always belongs to the GameObject it was added to and is
            // not created with new.
            if (_gameObject is null) new GameObject(GetType().Name).Attach(this);
            return _gameObject!;
        }
        internal set => _gameObject = value;
    }
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public Transform transform => gameObject.transform;

    /// <summary>The first component of type T on this object or any parent.</summary>
    public T? GetComponentInParent<T>() where T : class
    {
        for (var t = transform; t is not null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } found) return found;
        return null;
    }
    internal void MarkGone() => WasCollected = true;
}

public partial class Collider : Component { }

public partial class Transform : Component
{
    readonly List<Transform> _children = new();
    Vector3 _localPosition;
    Quaternion _localRotation = Quaternion.identity;
    Vector3 _localScale = Vector3.one;

    internal Transform(GameObject owner) => gameObject = owner;

    public Transform? parent { get; private set; }
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Vector3 lossyScale
    {
        get
        {
            var s = parent?.lossyScale ?? Vector3.one;
            return new(s.x * _localScale.x, s.y * _localScale.y, s.z * _localScale.z);
        }
    }
    public Quaternion rotation
    {
        get => parent is null ? _localRotation : parent.rotation * _localRotation;
        set => _localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
    }
    public Vector3 position
    {
        get => parent is null ? _localPosition : parent.TransformPoint(_localPosition);
        set => _localPosition = parent is null ? value : parent.InverseTransformPoint(value);
    }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.rotation = rotation;
        this.position = position;
    }

    public void SetParent(Transform? parent, bool worldPositionStays)
    {
        for (var p = parent; p is not null; p = p.parent)
            if (p == this) throw new InvalidOperationException($"{name} cannot be its own parent");
        var pos = position; var rot = rotation; var scale = lossyScale;
        this.parent?._children.Remove(this);
        this.parent = parent;
        parent?._children.Add(this);
        if (!worldPositionStays) return;
        rotation = rot;
        position = pos;
        var ps = parent?.lossyScale ?? Vector3.one;
        _localScale = new(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
    }

    Vector3 TransformPoint(Vector3 local)
    {
        var s = lossyScale;
        return position + rotation * new Vector3(local.x * s.x, local.y * s.y, local.z * s.z);
    }
    Vector3 InverseTransformPoint(Vector3 world)
    {
        var v = Quaternion.Inverse(rotation) * (world - position);
        var s = lossyScale;
        return new(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
    }
    static float Div(float a, float b) => MathF.Abs(b) < 1e-6f ? a : a / b;
}
