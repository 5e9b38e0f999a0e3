using System;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// The values a pack may put over what a weapon is. A NaN in place of a
/// value is one left unset; Over fills those from native values.
/// </summary>
public sealed class ArchetypeTuning
{
    /// <summary>
    /// Count must match the number of rows in Table. The indexers and the falloff checks depend on
    /// that order, with FalloffStart at 10 and FalloffEnd at 11.
    /// </summary>
    public const int Count = 12;
    /// <summary>Each value's name and bounds, and whether it must be whole.</summary>
    static readonly (string Name, double Min, double Max, bool Whole)[] Table =
    {
        ("Damage", .01, 20_000, false),
        ("ShotDelay", .02, 10, false),
        ("Cooldown", 0, 30, false),
        ("Chargeup", 0, 10, false),
        ("Magazine", 1, 1_000, true),
        ("Reload", .1, 30, false),
        ("PrecisionMultiplier", 0, 10, false),
        ("StaggerMultiplier", 0, 20, false),
        ("Pierce", 0, 20, true),
        ("AmmoCost", .01, 1_000, false),
        ("FalloffStart", 0, 1_000, false),
        ("FalloffEnd", .01, 1_000, false),
    };
    /// <summary>The pack's field names, in order.</summary>
    public static readonly string[] Names = Array.ConvertAll(Table, row => row.Name);
    /// <summary>One NaN per value.</summary>
    public static readonly ArchetypeTuning None = new(Filled(float.NaN));
    readonly float[] _v;

    /// <summary>
    /// The array is cloned, so a caller changing its own array afterwards does not alter the
    /// tuning.
    /// </summary>
    public ArchetypeTuning(float[] values) { if (values.Length != Count) throw new ArgumentException("An archetype tuning has " + Count + " values."); _v = (float[])values.Clone(); }
    static float[] Filled(float value) { var all = new float[Count]; Array.Fill(all, value); return all; }

    public float this[int index] => _v[index];
    public float Damage { get => _v[0]; }
    public float ShotDelay { get => _v[1]; }
    public float Cooldown { get => _v[2]; }
    public float Chargeup { get => _v[3]; }
    public float Magazine { get => _v[4]; }
    public float Reload { get => _v[5]; }
    public float Precision { get => _v[6]; }
    public float Stagger { get => _v[7]; }
    public float Pierce { get => _v[8]; }
    public float AmmoCost { get => _v[9]; }
    /// <summary>Where the falloff is applied; both are NaN, or neither.</summary>
    public float FalloffStart { get => _v[10]; }
    public float FalloffEnd { get => _v[11]; }
    /// <summary>One string per distinct set of values, NaN included; names a cached archetype copy.</summary>
    public string Key => string.Join("|", Array.ConvertAll(_v, value => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
    /// <summary>True when every value is NaN.</summary>
    public bool IsEmpty
    {
        get { foreach (var value in _v) if (!float.IsNaN(value)) return false; return true; }
    }

    /// <summary>
    /// From the pack: every value in its described bounds if set, NaN
    /// otherwise, and the pair of falloff ends all or none.
    /// </summary>
    public static ArchetypeTuning Parse(JsonElement payload)
    {
        var values = new float[Count];
        for (int i = 0; i < Count; i++)
        {
            var (name, min, max, whole) = Table[i];
            values[i] = payload.TryGetProperty(name, out var element)
                ? (float)(whole ? StrictJson.Integer(payload, "", name, null, min, max) : StrictJson.Number(payload, "", name, null, min, max))
                : float.NaN;
        }
        // One falloff end without the other is an error, so a merge through Over can never pair a
        // pack's end with a native start.
        if (float.IsNaN(values[10]) != float.IsNaN(values[11])) throw new StrictJsonException("FalloffStart", "is set together with FalloffEnd.");
        if (!float.IsNaN(values[10]) && values[11] <= values[10]) throw new StrictJsonException("FalloffEnd", "must be greater than FalloffStart.");
        return new(values);
    }

    /// <summary>From the link: NaN keeps its value, anything else is checked.</summary>
    public static ArchetypeTuning? FromWire(float[] values)
    {
        if (values.Length != Count) return null;
        for (int i = 0; i < Count; i++)
        {
            float value = values[i];
            if (float.IsNaN(value)) continue;
            var (_, min, max, whole) = Table[i];
            // The negated range test also refuses infinities. A whole field such as Magazine must
            // carry no fraction, so 12.5 is refused.
            if (!(value >= min && value <= max) || whole && Math.Floor(value) != value) return null;
        }
        // These are the same falloff pairing and ordering rules that Parse enforces for packs.
        if (float.IsNaN(values[10]) != float.IsNaN(values[11]) || !float.IsNaN(values[10]) && values[11] <= values[10]) return null;
        return new(values);
    }

    /// <summary>What is set here is taken, and native's what is not.</summary>
    public ArchetypeTuning Over(ArchetypeTuning native)
    {
        var merged = new float[Count];
        // Only NaN falls back to native, so a pack value of 0, such as Cooldown 0, is kept.
        for (int i = 0; i < Count; i++) merged[i] = float.IsNaN(_v[i]) ? native._v[i] : _v[i];
        return new(merged);
    }

    /// <summary>The rounds a pool holds, magazine included.</summary>
    public double Rounds(float ammoRatio, float poolMax) => Math.Floor((double)ammoRatio * poolMax / AmmoCost) + Magazine;

    /// <summary>Finite and one that cannot wedge a weapon.</summary>
    public bool Valid()
    {
        foreach (var value in _v) if (!float.IsFinite(value)) return false;
        // A zero ShotDelay or AmmoCost or an empty magazine would leave the weapon unable to
        // cycle.
        return ShotDelay > 0 && AmmoCost > 0 && Magazine >= 1;
    }

    public bool SameAs(ArchetypeTuning other)
    {
        for (int i = 0; i < Count; i++)
            if (!(_v[i] == other._v[i] || float.IsNaN(_v[i]) && float.IsNaN(other._v[i]))) return false;
        return true;
    }
}
