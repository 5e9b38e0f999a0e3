// Stand-in for ForgeVisual's gun mount: a heavy weapon's model worn on the game gun's part holder, with its hand grips and sight read from embedded JSON; plain: it keeps the mount's nodes and shown length.
//
// Grips resource (JSON): { "RightHand": { "Offset": [x,y,z] }, "LeftHand": { "Offset": [x,y,z] } }
//   each hand grips its model node of that name, shifted by Offset (metres, in the node's frame).
// Sights resource (JSON): { "SightLook": { "EyeDistance": d, "Height": h } }
//   the eye sits d metres behind the model's SightLook node and h metres above it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Gear;
using UnityEngine;

namespace ForgeVisual;

/// <summary>Where each hand grips a mounted gun.</summary>
public sealed partial class GunGrips
{
    public Vector3 RightHand { get; private init; }
    public Vector3 LeftHand { get; private init; }

    /// <summary>The grips in an embedded JSON resource of an assembly. A missing or malformed resource gives
    /// zero offsets, with the reason logged.</summary>
    public static GunGrips Read(Assembly assembly, string resource)
    {
        try
        {
            using var doc = Resource.Json(assembly, resource);
            var root = doc.RootElement;
            Resource.OnlyKnown(root, resource, "RightHand", "LeftHand");
            return new GunGrips
            {
                RightHand = Resource.Offset(root, resource, "RightHand"),
                LeftHand = Resource.Offset(root, resource, "LeftHand"),
            };
        }
        catch (InvalidDataException e) { VisualLog.Error(e.Message); return new GunGrips(); }
    }
}

/// <summary>Where the eye sits behind a mounted gun's sight.</summary>
public sealed partial class GunSights
{
    public float EyeDistance { get; private init; }
    public float Height { get; private init; }

    /// <summary>The sight in an embedded JSON resource of an assembly. A missing or malformed resource puts the
    /// eye on the sight node, with the reason logged.</summary>
    public static GunSights Read(Assembly assembly, string resource)
    {
        try
        {
            using var doc = Resource.Json(assembly, resource);
            var root = doc.RootElement;
            Resource.OnlyKnown(root, resource, "SightLook");
            if (!root.TryGetProperty("SightLook", out var sight) || sight.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException($"{resource}: SightLook is missing");
            Resource.OnlyKnown(sight, resource + ": SightLook", "EyeDistance", "Height");
            return new GunSights
            {
                EyeDistance = Resource.Number(sight, resource, "EyeDistance", 0f, 1f),
                Height = Resource.Number(sight, resource, "Height", -0.5f, 0.5f),
            };
        }
        catch (InvalidDataException e) { VisualLog.Error(e.Message); return new GunSights(); }
    }
}

public sealed partial class GunMountOptions
{
    /// <summary>Turns the model's front onto the holder's forward.</summary>
    public Quaternion Front { get; init; } = Quaternion.identity;
    /// <summary>The name of the mounted model's root.</summary>
    public string Name { get; init; } = "GunMount";
    public GunGrips Grips { get; init; } = new();
    public GunSights Sights { get; init; } = new();
}

/// <summary>A game gun's own nodes: the hands' and the muzzle's.</summary>
public readonly partial struct GunNodes
{
    public Transform? RightHand { get; init; }
    public Transform? LeftHand { get; init; }
    public Transform? Muzzle { get; init; }

    /// <summary>The gun's RightHand and LeftHand nodes under its part holder, and its muzzle (the item's
    /// MuzzleAlign, else the holder's Muzzle node).</summary>
    public static GunNodes Of(GearPartHolder parts, ItemEquippable item) => new()
    {
        RightHand = Models.Find(parts.transform, "RightHand"),
        LeftHand = Models.Find(parts.transform, "LeftHand"),
        Muzzle = item?.MuzzleAlign is { WasCollected: false } m ? m : Models.Find(parts.transform, "Muzzle"),
    };
}

/// <summary>A model worn on a game gun's part holder in place of its look.</summary>
public sealed partial class GunMount
{
    public static partial class Rules
    {
        /// <summary>The longest gun a holder shows, metres: the stock length and a worn model's cap.</summary>
        public const float LengthMax = 1.3f;
    }

    /// <summary>How the mounted model is held, worked out from its nodes, the grips and the sight.</summary>
    public sealed partial class HoldPose
    {
        /// <summary>The model's length along its front, capped at <see cref="Rules.LengthMax"/>.</summary>
        public float ShownLength { get; internal set; }
        public Transform RightHand { get; internal set; } = null!;
        public Transform LeftHand { get; internal set; } = null!;
        public Transform Sight { get; internal set; } = null!;
        public Vector3 RightGrip { get; internal set; }
        public Vector3 LeftGrip { get; internal set; }
        public Vector3 Eye { get; internal set; }
    }

    static readonly Dictionary<GearPartHolder, GunMount> Mounts = new();

    readonly GameObject _prefab;
    readonly GunMountOptions _options;

    public GearPartHolder Holder { get; }
    public GameObject Model { get; private set; } = null!;
    public HoldPose Hold { get; } = new();
    public bool Alive => !Holder.WasCollected && !Model.WasCollected;

    GunMount(GearPartHolder holder, GameObject prefab, GunMountOptions options)
    {
        Holder = holder; _prefab = prefab; _options = options;
        Place();
    }

    /// <summary>The live mount on a holder, if any.</summary>
    public static GunMount? Of(GearPartHolder parts)
    {
        if (parts is null || !Mounts.TryGetValue(parts, out var mount)) return null;
        if (mount.Alive) return mount;
        Mounts.Remove(parts);
        return null;
    }

    /// <summary>Puts a clone of prefab on the holder. Throws when the holder is gone, a mount is already there, or
    /// the prefab lacks RightHand, LeftHand or SightLook.</summary>
    public static GunMount Create(GearPartHolder parts, GameObject prefab, GunMountOptions options)
    {
        if (parts is null || parts.WasCollected) throw new ArgumentException("the part holder is gone", nameof(parts));
        if (prefab is null || prefab.WasCollected) throw new ArgumentException("the model is gone", nameof(prefab));
        if (Of(parts) is not null) throw new InvalidOperationException($"{parts.name} already wears a gun mount");
        foreach (var node in new[] { "RightHand", "LeftHand", "SightLook" })
            if (Models.Find(prefab.transform, node) is null)
                throw new InvalidOperationException($"the model {prefab.name} has no {node} node");
        var mount = new GunMount(parts, prefab, options ?? new GunMountOptions());
        Mounts[parts] = mount;
        StandIn.Trace.Write($"gun {prefab.name} mounted on {parts.name}, length {VisualLog.N(mount.Hold.ShownLength)}");
        return mount;
    }

    /// <summary>Puts the model back when it was taken off while the holder stays, and works the hold out again.</summary>
    public void Refresh()
    {
        if (Holder.WasCollected) return;
        if (Model.WasCollected)
        {
            Place();
            StandIn.Trace.Write($"gun {_prefab.name} mounted again on {Holder.name}");
        }
        else Pose();
    }

    void Place()
    {
        Model = Models.Clone(_prefab.transform, Holder.transform);
        Model.name = _options.Name;
        Model.transform.localPosition = Vector3.zero;
        Model.transform.localRotation = _options.Front;
        Pose();
    }

    void Pose()
    {
        var root = Model.transform;
        Hold.RightHand = Models.Find(root, "RightHand")!;
        Hold.LeftHand = Models.Find(root, "LeftHand")!;
        Hold.Sight = Models.Find(root, "SightLook")!;
        Hold.RightGrip = Hold.RightHand.position + Hold.RightHand.rotation * _options.Grips.RightHand;
        Hold.LeftGrip = Hold.LeftHand.position + Hold.LeftHand.rotation * _options.Grips.LeftHand;
        Hold.Eye = Hold.Sight.position - Hold.Sight.forward * _options.Sights.EyeDistance + Hold.Sight.up * _options.Sights.Height;
        float min = 0f, max = 0f;
        Extent(root, Vector3.zero, Quaternion.identity, Vector3.one, ref min, ref max);
        Hold.ShownLength = Mathf.Min(max - min, Rules.LengthMax);
    }

    /// <summary>The model's reach along its own forward axis (z), over every node, in the root's scale.</summary>
    static void Extent(Transform node, Vector3 at, Quaternion turn, Vector3 scale, ref float min, ref float max)
    {
        for (int i = 0; i < node.childCount; i++)
        {
            var child = node.GetChild(i);
            var lp = child.localPosition;
            var p = at + turn * new Vector3(lp.x * scale.x, lp.y * scale.y, lp.z * scale.z);
            min = Mathf.Min(min, p.z); max = Mathf.Max(max, p.z);
            var ls = child.localScale;
            Extent(child, p, turn * child.localRotation, new Vector3(scale.x * ls.x, scale.y * ls.y, scale.z * ls.z), ref min, ref max);
        }
    }
}

/// <summary>Reads an embedded JSON resource with plain checks.</summary>
static class Resource
{
    internal static JsonDocument Json(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name)
                           ?? throw new InvalidDataException($"{assembly.GetName().Name} has no resource {name}");
        try { return JsonDocument.Parse(stream); }
        catch (JsonException e) { throw new InvalidDataException($"{name} is not JSON: {e.Message}"); }
    }

    internal static void OnlyKnown(JsonElement e, string where, params string[] known)
    {
        if (e.ValueKind != JsonValueKind.Object) throw new InvalidDataException($"{where} is not a JSON object");
        foreach (var p in e.EnumerateObject())
            if (Array.IndexOf(known, p.Name) < 0) throw new InvalidDataException($"{where}: unknown field {p.Name}");
    }

    internal static Vector3 Offset(JsonElement root, string where, string hand)
    {
        if (!root.TryGetProperty(hand, out var grip)) throw new InvalidDataException($"{where}: {hand} is missing");
        OnlyKnown(grip, where + ": " + hand, "Offset");
        if (!grip.TryGetProperty("Offset", out var v) || v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 3)
            throw new InvalidDataException($"{where}: {hand}.Offset is not [x, y, z]");
        var n = new float[3];
        for (int i = 0; i < 3; i++)
        {
            if (v[i].ValueKind != JsonValueKind.Number || !v[i].TryGetSingle(out n[i]) || MathF.Abs(n[i]) > 0.5f)
                throw new InvalidDataException($"{where}: {hand}.Offset[{i}] is not a number within 0.5 m");
        }
        return new Vector3(n[0], n[1], n[2]);
    }

    internal static float Number(JsonElement e, string where, string name, float min, float max)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetSingle(out var f) || f < min || f > max)
            throw new InvalidDataException($"{where}: {name} is not a number from {min} to {max}");
        return f;
    }
}
