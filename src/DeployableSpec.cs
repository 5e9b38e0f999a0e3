/*
 * Turns a JSON object into a standing device's settings. The Kind is read first and selects one
 * row of field descriptors; each descriptor carries a name, a fallback, limits, an integer flag
 * and a setter. Names outside that row, plus Head, Burrow and (for dispensers only) Munition, are
 * refused. Each listed field is then read and assigned, so fields of other kinds stay zero.
 * Dispensers get three cross-field checks: the munition total, the range order, and a WorkSeconds
 * long enough to outlast the last launch as DispenserPlan computes it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;
using ForgeOrdnance;
using Field = ForgeOrdnanceArsenal.StrikeSpec.Field<ForgeOrdnanceArsenal.DeployableSpec>;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Each value needs a row in Fields; otherwise Parse's dictionary lookup throws
/// KeyNotFoundException.
/// </summary>
public enum DeployableKind
{
    Floodlight,
    Scanner,
    Dispenser,
}

/// <summary>
/// A standing device's settings read from JSON, holding only the fields its kind declares.
/// </summary>
public sealed class DeployableSpec
{
    public const string TypeName = "arsenal.Deployable";
    /// <summary>The lying and burst masks of a dispenser's field are 64 bits wide.</summary>
    internal const int MaxMunitions = 64;

    public DeployableKind Kind { get; internal set; }
    /// <summary>The device's model, a ForgeVisual model id written Pack:item.</summary>
    public string Head { get; internal set; } = "";
    /// <summary>A dispenser's munition model; empty for the arsenal's own bomblet.</summary>
    public string Munition { get; internal set; } = "";
    /// <summary>
    /// Each numeric property is bounded by its row's minimum and maximum in Fields, and stays zero
    /// for a kind whose row lacks it.
    /// </summary>
    public float Scale { get; internal set; }
    public BurrowSpec Burrow { get; internal set; } = new();
    public float WorkSeconds { get; internal set; }
    public float FieldSeconds { get; internal set; }
    public float WorkDelay { get; internal set; }
    public float UnfoldSeconds { get; internal set; }
    public float LightRadius { get; internal set; }
    public float Intensity { get; internal set; }
    public float FogRadius { get; internal set; }
    public float Scan { get; internal set; }
    public float Range { get; internal set; }
    public int Count { get; internal set; }
    public int Rounds { get; internal set; }
    public float MinRange { get; internal set; }
    public float MaxRange { get; internal set; }
    public float TriggerRadius { get; internal set; }
    public float ArmSeconds { get; internal set; }
    public float FlightSeconds { get; internal set; }
    public float SeatScale { get; internal set; }
    public float Damage { get; internal set; }
    public float BlastRadius { get; internal set; }
    public float Force { get; internal set; }
    public int Spray { get; internal set; }
    public float SpraySpeed { get; internal set; }

    /// <summary>
    /// These helpers are shared rows. Every kind gets the same limits, for example WorkSeconds
    /// 1..600, while Work and Delay take a per-kind fallback: Work(90) gives a floodlight 90 s by
    /// default.
    /// </summary>
    static Field Scale_() => new("Scale", 1, 0.25, 4, (s, v) => s.Scale = (float)v);
    static Field Work(double d) => new("WorkSeconds", d, 1, 600, (s, v) => s.WorkSeconds = (float)v);
    static Field Delay(double d) => new("WorkDelay", d, 0, 5, (s, v) => s.WorkDelay = (float)v);

    /// <summary>One row per kind lists only the fields that kind uses; the rest stay zero.</summary>
    static readonly Dictionary<DeployableKind, Field[]> Fields = new()
    {
        [DeployableKind.Floodlight] =
        [
            Scale_(), Work(90), Delay(0),
            new("LightRadius", 14, 1, 40, (s, v) => s.LightRadius = (float)v),
            new("Intensity", 2.5, 0.1, 10, (s, v) => s.Intensity = (float)v),
            new("FogRadius", 12, 1, 40, (s, v) => s.FogRadius = (float)v),
        ],
        [DeployableKind.Scanner] =
        [
            Scale_(), Work(60), Delay(0.5),
            new("UnfoldSeconds", 1.5, 0, 10, (s, v) => s.UnfoldSeconds = (float)v),
            new("Scan", 2, 0.2, 30, (s, v) => s.Scan = (float)v),
            new("Range", 20, 1, 60, (s, v) => s.Range = (float)v),
        ],
        [DeployableKind.Dispenser] =
        [
            Scale_(), Work(30), Delay(0),
            new("FieldSeconds", 90, 0, 600, (s, v) => s.FieldSeconds = (float)v),
            new("Count", 6, 1, MaxMunitions, (s, v) => s.Count = (int)v, true),
            new("Rounds", 2, 1, MaxMunitions, (s, v) => s.Rounds = (int)v, true),
            new("MinRange", 2, 0, 20, (s, v) => s.MinRange = (float)v),
            new("MaxRange", 8, 1, 30, (s, v) => s.MaxRange = (float)v),
            new("TriggerRadius", 1.5, 0.3, 6, (s, v) => s.TriggerRadius = (float)v),
            new("ArmSeconds", 1, 0, 10, (s, v) => s.ArmSeconds = (float)v),
            new("FlightSeconds", 0.8, 0.2, 5, (s, v) => s.FlightSeconds = (float)v),
            new("SeatScale", 0.6, 0.1, 2, (s, v) => s.SeatScale = (float)v),
            new("Damage", 180, 0, 20000, (s, v) => s.Damage = (float)v),
            new("BlastRadius", 4, 0.5, 20, (s, v) => s.BlastRadius = (float)v),
            new("Force", 400, 0, 5000, (s, v) => s.Force = (float)v),
            new("Spray", 0, 0, 32, (s, v) => s.Spray = (int)v, true),
            new("SpraySpeed", 8, 1, 40, (s, v) => s.SpraySpeed = (float)v),
        ],
    };

    /// <summary>
    /// Passed to OnlyKnown alongside the kind's own allowed names.
    /// </summary>
    static readonly string[] KindFields = { "Type", "Kind" };
    /// <summary>
    /// The only names accepted inside a Burrow object.
    /// </summary>
    static readonly string[] BurrowFields = { "BaseScale", "RiseHeight", "TurnSeconds" };

    /// <summary>Reads the kind first: it picks the field table that decides which other names are
    /// allowed and which limits apply.</summary>
    public static DeployableSpec Parse(JsonElement payload)
    {
        // Checked first, because System.Text.Json's property lookups throw
        // InvalidOperationException on a non-object element.
        if (payload.ValueKind != JsonValueKind.Object) throw new StrictJsonException("Payload", "must be an object.");
        // The empty prefix marks a top-level name. Burrow_ uses "Burrow." so its checks are
        // reported under that path.
        var kind = StrictJson.Enum<DeployableKind>(payload, "", "Kind");
        var fields = Fields[kind];
        // Head and Burrow are accepted for every kind, on top of the kind's table.
        var known = new List<string>(Array.ConvertAll(fields, f => f.Name)) { "Head", "Burrow" };
        if (kind == DeployableKind.Dispenser) known.Add("Munition");
        StrictJson.OnlyKnown(payload, "", known.ToArray(), KindFields, kind.ToString());
        // Head is required for every kind; Munition is read only for a dispenser and may be
        // absent.
        var spec = new DeployableSpec { Kind = kind, Head = Model(payload, "Head", true) };
        if (kind == DeployableKind.Dispenser) spec.Munition = Model(payload, "Munition", false);
        spec.Burrow = Burrow_(payload);
        // Integer rows (Count, Rounds and Spray) are read as whole numbers, so the setter's cast
        // to int drops nothing.
        foreach (var f in fields)
            f.Set(spec, f.Integer
                ? StrictJson.Integer(payload, "", f.Name, f.Fallback, f.Min, f.Max)
                : StrictJson.Number(payload, "", f.Name, f.Fallback, f.Min, f.Max));
        if (kind != DeployableKind.Dispenser) return spec;
        // Count and Rounds are each at most 64, so the product stays at most 4096 and cannot
        // overflow. For example, 6 × 2 gives 12 and passes, while 8 × 9 gives 72 and is refused.
        int total = spec.Count * spec.Rounds;
        if (total > MaxMunitions)
            throw new StrictJsonException("Rounds", $"gives Count x Rounds = {total} munitions; at most {MaxMunitions} fit one field.");
        // The two ranges are bounded separately (0..20 and 1..30), so only this check keeps the
        // minimum at or below the maximum.
        if (spec.MinRange > spec.MaxRange)
            throw new StrictJsonException("MinRange", $"is {spec.MinRange}, beyond MaxRange {spec.MaxRange}.");
        // The casing must stand until its last munition has left it.
        float thrown = DispenserPlan.LaunchAt(spec, total - 1);
        // With Count 8 and Rounds 8, each cycle is 0.4 + 8 × 0.25 + 0.4 + 1.2 = 4 s. Munition 63
        // then launches at 7 × 4 + 0.4 + 7 × 0.25 = 30.15 s, so the default WorkSeconds of 30 is
        // refused and must be raised. With Count 6 and Rounds 2, the last launch is at 5.15 s.
        if (spec.WorkSeconds < thrown)
            throw new StrictJsonException("WorkSeconds", $"is {spec.WorkSeconds}, but the last of {total} munitions leaves at {thrown:0.##} s.");
        return spec;
    }

    /// <summary>
    /// An absent optional model yields "". A present one must be a non-empty string; its Pack:item
    /// form is not checked here.
    /// </summary>
    static string Model(JsonElement payload, string name, bool required)
    {
        if (!payload.TryGetProperty(name, out var element)) return required
            ? throw new StrictJsonException(name, "is required: a ForgeVisual model id written Pack:item.") : "";
        if (element.ValueKind != JsonValueKind.String || element.GetString() is not { Length: > 0 } id)
            throw new StrictJsonException(name, "must be a ForgeVisual model id written Pack:item.");
        return id;
    }

    /// <summary>How the device comes out of the floor: its burrow's scale, how far the head rises and
    /// how long it takes to turn up.</summary>
    static BurrowSpec Burrow_(JsonElement payload)
    {
        var burrow = payload.TryGetProperty("Burrow", out var b) ? b : NoFields;
        StrictJson.OnlyKnown(burrow, "Burrow.", BurrowFields);
        return new BurrowSpec
        {
            BaseScale = (float)StrictJson.Number(burrow, "Burrow.", "BaseScale", 1, 0.1, 5),
            RiseHeight = (float)StrictJson.Number(burrow, "Burrow.", "RiseHeight", 1.2, 0, 6),
            TurnSeconds = (float)StrictJson.Number(burrow, "Burrow.", "TurnSeconds", 0.8, 0.1, 5),
        };
    }

    /// <summary>
    /// Parsed once and read only inside Parse, which runs after all static fields are initialised.
    /// </summary>
    static readonly JsonElement NoFields = JsonDocument.Parse("{}").RootElement;
}
