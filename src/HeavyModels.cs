using System;
using System.Collections.Generic;
using System.Globalization;

namespace ForgeOrdnanceArsenal;

/// <summary>The muzzle flash a heavy weapon's model shows.</summary>
public enum HeavyMuzzle : byte { None, Mg, Amr }

/// <summary>
/// Which model a heavy weapon is to wear, identified by the FNV-1a hash
/// of its id. The hash also names the weapon's marker. Two ids with the
/// same hash would draw the same model; register refuses the second.
/// </summary>
public static class HeavyModels
{
    public const string MarkerPrefix = "Forge Heavy ";
    private static readonly Dictionary<uint, string> Known = new();
    private static readonly Dictionary<string, (uint Hash, string Id)> ByMarker = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, HeavyMuzzle> Muzzles = new(StringComparer.Ordinal);

    public static uint Hash(string id) => ForgeCore.Fnv.Hash32(id);
    public static string Marker(uint hash) => MarkerPrefix + hash.ToString("x8", CultureInfo.InvariantCulture);

    /// <summary>Whether a name is one of these models' markers.</summary>
    public static bool TryMarker(string? name, out uint hash)
    {
        hash = 0;
        if (name == null || !ByMarker.TryGetValue(name, out var known)) return false;
        hash = known.Hash;
        return true;
    }

    /// <summary>The id behind a marker name.</summary>
    public static bool TryMarkerId(string? name, out string id)
    {
        id = "";
        if (name == null || !ByMarker.TryGetValue(name, out var known)) return false;
        id = known.Id;
        return true;
    }

    /// <summary>An id is a pack name, a colon, and an item name: no more, no less.</summary>
    public static bool IsId(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        int colon = id.IndexOf(':');
        // For example "Pack:item" passes, while ":item", "Pack:", "a:b:c" and "Pack:big item" all
        // fail.
        return colon > 0 && colon < id.Length - 1 && id.IndexOf(':', colon + 1) < 0 && id.IndexOf(' ') < 0;
    }

    public static bool TryId(uint hash, out string id) => Known.TryGetValue(hash, out id!);

    public static string? Register(string id, HeavyMuzzle muzzle)
    {
        uint hash = Hash(id);
        // Only the first id to claim a hash gets a marker, so a refused id can never be found by
        // its marker.
        if (Known.TryAdd(hash, id)) { ByMarker[Marker(hash)] = (hash, id); Muzzles[id] = muzzle; return null; }
        // Registering the same id again is not a collision.
        if (Known[hash] == id) { Muzzles[id] = muzzle; return null; }
        return $"its hash {hash.ToString("x8", CultureInfo.InvariantCulture)} is the same as the hash of the model {Known[hash]} ({id} is refused; rename one of them).";
    }

    /// <summary>The muzzle flash registered with a model; None for an unknown one.</summary>
    public static HeavyMuzzle MuzzleOf(string id) => Muzzles.TryGetValue(id, out var muzzle) ? muzzle : HeavyMuzzle.None;

    public static void Clear() { Known.Clear(); ByMarker.Clear(); Muzzles.Clear(); }
}
