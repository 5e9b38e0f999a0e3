using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Named parts of a model, recorded once so that aiming is a rotation from the
/// part's rest pose and can never accumulate error.
/// </summary>
sealed class Articulation
{
    readonly Transform _root;
    /// <summary>
    /// A part's rest pose is recorded the first time it is touched, so that first touch must find
    /// it at rest.
    /// </summary>
    readonly Dictionary<Transform, (Vector3 position, Quaternion rotation)> _rest = new();

    public Articulation(GameObject model)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        _root = model.transform;
    }

    public Transform Root => _root;

    /// <summary>Every transform beneath the root whose name starts with the prefix, in hierarchy order.</summary>
    public List<Transform> Named(string prefix)
    {
        var found = new List<Transform>();
        Collect(_root, prefix, found);
        return found;
    }

    static void Collect(Transform node, string prefix, List<Transform> into)
    {
        for (var i = 0; i < node.childCount; i++)
        {
            var child = node.GetChild(i);
            // Ordinal and case-sensitive. A matching child is still searched beneath.
            if (child.name.StartsWith(prefix, StringComparison.Ordinal)) into.Add(child);
            Collect(child, prefix, into);
        }
    }

    /// <summary>Rotate a part to an absolute angle measured from its rest pose.</summary>
    public void Turn(Transform part, Vector3 axis, float degrees)
    {
        var (position, rotation) = Rest(part);
        // The angle is applied to the stored rest rotation, not the current one, so repeated calls
        // set the angle rather than add to it. The axis is in the part's local frame.
        part.localRotation = rotation * Quaternion.AngleAxis(degrees, axis);
    }

    (Vector3 position, Quaternion rotation) Rest(Transform part)
    {
        if (!_rest.TryGetValue(part, out var pose))
        {
            pose = (part.localPosition, part.localRotation);
            _rest[part] = pose;
        }
        return pose;
    }
}
