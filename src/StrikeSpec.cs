/*
 * Turns a strike's JSON payload into a StrikeSpec. The Kind selects a table of Field entries, and
 * each entry reads one named setting, with its fallback and inclusive range, and writes it through
 * its setter. Settings a kind does not list are not read and stay zero on the spec. The Field
 * alias fixes the generic struct to StrikeSpec, so the table stays compact.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;
using Field = ForgeOrdnanceArsenal.StrikeSpec.Field<ForgeOrdnanceArsenal.StrikeSpec>;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Values come from Parse. A Gas spec, for example, keeps Damage, BlastRadius and Force at zero
/// because its table lists none of them.
/// </summary>
public sealed class StrikeSpec
{
    public const string TypeName = "arsenal.Strike";

    public StrikeKind Kind { get; internal set; }
    public float Damage { get; internal set; }
    public float BlastRadius { get; internal set; }
    public float Force { get; internal set; }
    public int Shells { get; internal set; }
    public float Spread { get; internal set; }
    public float Duration { get; internal set; }
    public int Rows { get; internal set; }
    public float Length { get; internal set; }
    public float Width { get; internal set; }
    public float RowInterval { get; internal set; }
    public float Tick { get; internal set; }
    public float TickDamage { get; internal set; }
    public float ZoneRadius { get; internal set; }
    public float Speed { get; internal set; }
    public float Slow { get; internal set; }

    /// <summary>
    /// One setting: its JSON name, fallback, inclusive range, setter, and whether it must be a
    /// whole number. DeployableSpec reads its settings through the same struct.
    /// </summary>
    internal readonly struct Field<TSpec>
    {
        internal readonly string Name;
        internal readonly double Fallback;
        internal readonly double Min;
        internal readonly double Max;
        /// <summary>
        /// Receives the validated value as a double; integer fields cast it to int after it was
        /// read through StrictJson.Integer.
        /// </summary>
        internal readonly Action<TSpec, double> Set;
        internal readonly bool Integer;

        internal Field(string name, double fallback, double min, double max, Action<TSpec, double> set, bool integer = false)
        {
            Name = name;
            Fallback = fallback;
            Min = min;
            Max = max;
            Set = set;
            Integer = integer;
        }
    }

    /// <summary>
    /// The max argument exists so the hunter can allow up to 50000 damage while other kinds
    /// stop at 20000.
    /// </summary>
    static Field Damage_(double d, double max = 20000) => new("Damage", d, 0, max, (s, v) => s.Damage = (float)v);
    static Field Blast(double d) => new("BlastRadius", d, 0.5, 30, (s, v) => s.BlastRadius = (float)v);
    static Field Force_(double d) => new("Force", d, 0, 5000, (s, v) => s.Force = (float)v);
    static Field Shells_(double d) => new("Shells", d, 1, 32, (s, v) => s.Shells = (int)v, true);
    static Field Spread_(double d) => new("Spread", d, 0, 60, (s, v) => s.Spread = (float)v);
    /// <summary>
    /// The min argument lets kinds that run a zone over time demand at least one second, while
    /// area and cluster may use zero.
    /// </summary>
    static Field Duration_(double d, double min = 0) => new("Duration", d, min, 120, (s, v) => s.Duration = (float)v);
    static Field Tick_(double d) => new("Tick", d, 0.1, 5, (s, v) => s.Tick = (float)v);
    static Field TickDamage_(double d) => new("TickDamage", d, 0, 2000, (s, v) => s.TickDamage = (float)v);
    static Field Speed_(double d) => new("Speed", d, 0.5, 20, (s, v) => s.Speed = (float)v);
    static Field Zone(double d) => new("ZoneRadius", d, 0.5, 30, (s, v) => s.ZoneRadius = (float)v);

    /// <summary>
    /// Each entry's first number is the fallback. With only a Kind of Area, for example, Parse
    /// yields Damage 180, BlastRadius 4.5, Force 500, Shells 7, Spread 15 and Duration 5. Only
    /// Hunter raises the damage cap, to 50000. Only Incendiary, Gas, Stasis and Beam demand a
    /// Duration of at least one second.
    /// </summary>
    static readonly Dictionary<StrikeKind, Field[]> Fields = new()
    {
        [StrikeKind.Precision] = [Damage_(600, 20000), Blast(5), Force_(800)],
        [StrikeKind.Area] = [Damage_(180, 20000), Blast(4.5), Force_(500), Shells_(7), Spread_(15), Duration_(5)],
        [StrikeKind.Creeping] =
        [
            Damage_(160, 20000), Blast(4.5), Force_(500), Shells_(3),
            new("Rows", 5, 1, 12, (s, v) => s.Rows = (int)v, true), new("Length", 5, 1, 20, (s, v) => s.Length = (float)v),
            new("Width", 10, 0, 30, (s, v) => s.Width = (float)v), new("RowInterval", 1.2, 0.2, 10, (s, v) => s.RowInterval = (float)v),
        ],
        [StrikeKind.Cluster] = [Damage_(90, 20000), Blast(3.5), Force_(300), Shells_(10), Duration_(1.5), new("Length", 20, 1, 60, (s, v) => s.Length = (float)v)],
        [StrikeKind.Incendiary] = [Damage_(80, 20000), Blast(3.5), Force_(300), Duration_(10, 1), Tick_(0.5), TickDamage_(3), Zone(6)],
        [StrikeKind.Gas] = [Duration_(12, 1), Tick_(0.5), TickDamage_(2.5), Zone(7)],
        [StrikeKind.Stasis] = [Duration_(20, 1), Zone(8), new("Slow", 0.35, 0.05, 0.95, (s, v) => s.Slow = (float)v)],
        [StrikeKind.Beam] = [Duration_(10, 1), Tick_(0.2), TickDamage_(6), Spread_(18), Speed_(4)],
        [StrikeKind.Hunter] = [Damage_(2000, 50000), Blast(3.0), Force_(800), Spread_(25), TickDamage_(60)],
    };

    /// <summary>
    /// These two names pass the known-key check without being read as settings.
    /// </summary>
    static readonly string[] KindFields = { "Type", "Kind" };

    public static StrikeSpec Parse(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) throw new StrictJsonException("Payload", "must be an object.");
        var kind = StrictJson.Enum<StrikeKind>(payload, "", "Kind");
        // Every StrikeKind read here needs an entry in Fields, since this is a plain dictionary
        // indexer.
        var fields = Fields[kind];
        var known = Array.ConvertAll(fields, f => f.Name);
        // The allowed names are the kind's own field names plus Type and Kind.
        StrictJson.OnlyKnown(payload, "", known, KindFields, kind.ToString());
        var spec = new StrikeSpec { Kind = kind };
        // Fields are read in table order. Integer entries go through StrictJson.Integer and the
        // rest through StrictJson.Number, both bounded by the entry's Min and Max.
        foreach (var f in fields)
            f.Set(spec, f.Integer
                ? StrictJson.Integer(payload, "", f.Name, f.Fallback, f.Min, f.Max)
                : StrictJson.Number(payload, "", f.Name, f.Fallback, f.Min, f.Max));
        return spec;
    }
}
