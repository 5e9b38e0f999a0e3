// Stand-in for ForgeVisual's bundles and models: reads the JSON bundle file (format below), builds each model as a GameObject tree, spawns clones into the world with a trace line; also the heavy round's blast (HeavyBlast).
//
// Bundle file format (JSON):
//   { "models":   { "<id>": ["part", "part/child", "part/child@x,y,z", ...], ... },
//     "textures": ["vfx-smoke", ...],
//     "files":    { "<name>": "<text>", ... } }
// A model is a prefab GameObject named <id>; each listed path adds its missing parts as children, "/" going one
// level down. A path may end in "@x,y,z": that last part's local position in metres (default 0,0,0).
// Every key is optional; anything else in the file, or a value of the wrong kind, refuses the whole bundle.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

namespace ForgeVisual;

/// <summary>A texture a bundle carries, known by its name in the bundle (the stand-in keeps nothing of it).</summary>
public sealed partial class BundleTexture
{
    internal BundleTexture() { }
}

/// <summary>A registered model: its prefab tree, and clones of it spawned into the world.</summary>
public sealed partial class ModelHandle
{
    /// <summary>The global id, "&lt;pack&gt;:&lt;id&gt;".</summary>
    public string Id { get; }
    public GameObject Prefab { get; }
    /// <summary>True while the prefab is there to clone.</summary>
    public bool Ready => !Prefab.WasCollected;

    internal ModelHandle(string id, GameObject prefab) { Id = id; Prefab = prefab; }

    /// <summary>A clone of the prefab at a world pose, under parent when one is given (its world pose kept).
    /// Null when the prefab is gone or the parent was destroyed.</summary>
    public GameObject? Spawn(Vector3 position, Quaternion rotation, Transform? parent = null)
    {
        if (!Ready || (parent is not null && parent.WasCollected)) return null;
        var clone = Models.Clone(Prefab.transform, null);
        clone.transform.SetPositionAndRotation(position, rotation);
        if (parent is not null) clone.transform.SetParent(parent, true);
        StandIn.Trace.Write($"model {Id} spawned at {VisualLog.At(position)}");
        return clone;
    }
}

public static partial class Models
{
    internal static readonly Dictionary<string, (string Owner, ModelHandle Model)> Registered = new(StringComparer.Ordinal);

    /// <summary>A model by its global id "&lt;pack&gt;:&lt;id&gt;".</summary>
    public static ModelHandle? Get(string id) => id is not null && Registered.TryGetValue(id, out var m) ? m.Model : null;

    /// <summary>The first descendant of root (depth first, in child order) with that exact name.</summary>
    public static Transform? Find(Transform root, string name)
    {
        if (root is null) return null;
        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (child.name == name) return child;
            if (Find(child, name) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>A copy of a transform tree: names and local poses.</summary>
    internal static GameObject Clone(Transform source, Transform? parent)
    {
        var copy = new GameObject(source.name);
        if (parent is not null) copy.transform.SetParent(parent, false);
        copy.transform.localPosition = source.localPosition;
        copy.transform.localRotation = source.localRotation;
        copy.transform.localScale = source.localScale;
        for (int i = 0; i < source.childCount; i++) Clone(source.GetChild(i), copy.transform);
        return copy;
    }
}

/// <summary>A registered bundle: its models and textures by bare id.</summary>
public sealed partial class BundleHandle
{
    internal readonly Dictionary<string, ModelHandle> ModelsById = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, BundleTexture> Textures = new(StringComparer.Ordinal);

    internal BundleHandle() { }

    public bool TryModel(string id, out ModelHandle model) => ModelsById.TryGetValue(id, out model!);
    public bool TryTexture(string id, out BundleTexture texture) => Textures.TryGetValue(id, out texture!);
}

public static partial class Bundles
{
    /// <summary>Reads a bundle file (a relative path is looked for beside the calling assembly) and registers its
    /// models as "&lt;pack&gt;:&lt;id&gt;". A missing or malformed file, or a model id another owner holds, refuses the
    /// whole bundle: null, with the reason logged.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static BundleHandle? Register(string owner, string pack, string file)
    {
        var path = Path.IsPathRooted(file) ? file : FxSlots.Beside(Assembly.GetCallingAssembly(), file) ?? file;
        if (string.IsNullOrEmpty(pack) || pack.Contains(':')) return Refuse($"{owner}: the pack name \"{pack}\" is not usable");
        if (!System.IO.File.Exists(path)) return Refuse($"{owner}: bundle {file} not found");
        var bundle = new BundleHandle();
        try
        {
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Refuse($"{owner}: {file} is not a JSON object");
            foreach (var section in root.EnumerateObject())
                switch (section.Name)
                {
                    case "models":
                        if (section.Value.ValueKind != JsonValueKind.Object) return Refuse($"{owner}: {file}: \"models\" is not an object");
                        foreach (var model in section.Value.EnumerateObject())
                        {
                            if (model.Name.Length == 0 || model.Value.ValueKind != JsonValueKind.Array)
                                return Refuse($"{owner}: {file}: model \"{model.Name}\" is not a list of part paths");
                            var prefab = new GameObject(model.Name);
                            foreach (var part in model.Value.EnumerateArray())
                            {
                                var bad = part.ValueKind != JsonValueKind.String ? "not a path" : AddPart(prefab.transform, part.GetString()!);
                                if (bad is not null) return Refuse($"{owner}: {file}: model {model.Name}, part {part}: {bad}");
                            }
                            bundle.ModelsById[model.Name] = new ModelHandle(pack + ":" + model.Name, prefab);
                        }
                        break;
                    case "textures":
                        if (section.Value.ValueKind != JsonValueKind.Array) return Refuse($"{owner}: {file}: \"textures\" is not a list");
                        foreach (var t in section.Value.EnumerateArray())
                        {
                            if (t.ValueKind != JsonValueKind.String || t.GetString()!.Length == 0) return Refuse($"{owner}: {file}: texture {t} is not a name");
                            bundle.Textures[t.GetString()!] = new BundleTexture();
                        }
                        break;
                    case "files":
                        if (section.Value.ValueKind != JsonValueKind.Object) return Refuse($"{owner}: {file}: \"files\" is not an object");
                        foreach (var f in section.Value.EnumerateObject())
                        {
                            if (f.Value.ValueKind != JsonValueKind.String) return Refuse($"{owner}: {file}: file {f.Name} is not text");
                        }
                        break;
                    default:
                        return Refuse($"{owner}: {file}: unknown section \"{section.Name}\"");
                }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return Refuse($"{owner}: {file} cannot be read: {e.Message}");
        }
        foreach (var model in bundle.ModelsById.Values)
            if (Models.Registered.TryGetValue(model.Id, out var held) && held.Owner != owner)
                return Refuse($"{owner}: model {model.Id} is already registered by {held.Owner}");
        foreach (var model in bundle.ModelsById.Values) Models.Registered[model.Id] = (owner, model);
        StandIn.Trace.Write($"bundle {pack} registered: {bundle.ModelsById.Count} models, {bundle.Textures.Count} textures");
        return bundle;
    }

    /// <summary>Adds the parts of one path under root; the reason when the path is malformed, else null.</summary>
    static string? AddPart(Transform root, string path)
    {
        Vector3? at = null;
        var cut = path.IndexOf('@');
        if (cut >= 0)
        {
            var xyz = path[(cut + 1)..].Split(',');
            if (xyz.Length != 3 || !Num(xyz[0], out var x) || !Num(xyz[1], out var y) || !Num(xyz[2], out var z))
                return "a position is written @x,y,z";
            at = new Vector3(x, y, z);
            path = path[..cut];
        }
        var names = path.Split('/');
        var node = root;
        foreach (var name in names)
        {
            if (name.Length == 0) return "an empty part name";
            Transform? next = null;
            for (int i = 0; i < node.childCount && next is null; i++)
                if (node.GetChild(i).name == name) next = node.GetChild(i);
            if (next is null)
            {
                next = new GameObject(name).transform;
                next.SetParent(node, false);
            }
            node = next;
        }
        if (at is { } p) node.localPosition = p;
        return null;
    }

    static bool Num(string s, out float f) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) && float.IsFinite(f);

    static BundleHandle? Refuse(string reason) { VisualLog.Error(reason); return null; }
}

/// <summary>The heavy round's blast: one big explosion look at a point.</summary>
public static partial class HeavyBlast
{
    public static void Play(Vector3 at) => StandIn.Trace.Write($"heavy blast at {VisualLog.At(at)}");
}
