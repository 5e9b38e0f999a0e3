using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnanceArsenal;

/// <summary>The grenade a heavy weapon may throw.</summary>
public sealed record GrenadeSpec(float Damage, float Radius, float Speed)
{
    internal const double DamageMax = 20_000;
    internal const double RadiusMin = 0.5;
    internal const double RadiusMax = 20;
    internal const double SpeedMin = 5;
    internal const double SpeedMax = 150;
    internal bool Valid => Damage >= 0 && Damage <= DamageMax && Radius >= RadiusMin && Radius <= RadiusMax && Speed >= SpeedMin && Speed <= SpeedMax;
}

public sealed class HeavyWeaponSpec
{
    public const string TypeName = "arsenal.HeavyWeapon";
    public string Model { get; private set; } = "";
    public uint ModelHash { get; private set; }
    public string Marker { get; private set; } = "";

    /// <summary>The gear it refers to, when there is one.</summary>
    public uint? GearId { get; private set; }
    public string? GearName { get; private set; }
    /// <summary>The share of a full pool it is filled with.</summary>
    public float AmmoRatio { get; private set; }
    public GrenadeSpec? Grenade { get; private set; }
    /// <summary>
    /// The values the pack set; NaN for those it left alone.
    /// </summary>
    public ArchetypeTuning Tuning { get; private set; } = ArchetypeTuning.None;

    static readonly string[] Known = Concat(new[] { "Model", "Gear", "AmmoRatio", "Grenade" }, ArchetypeTuning.Names);
    static readonly string[] GrenadeFields = new[] { "Damage", "Radius", "Speed" };
    static readonly string[] TypeField = new[] { "Type" };

    public static HeavyWeaponSpec Parse(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) throw new StrictJsonException("Payload", "must be an object.");
        // Any field outside the known names and Type is rejected, so a misspelt field fails
        // instead of being ignored.
        StrictJson.OnlyKnown(payload, "", Known, TypeField, "a heavy weapon");
        if (!payload.TryGetProperty("Model", out var modelElement) || modelElement.ValueKind != JsonValueKind.String || !HeavyModels.IsId(modelElement.GetString()!))
            throw new StrictJsonException("Model", "is required: a ForgeVisual model id written Pack:item.");
        var spec = WithModel(modelElement.GetString()!);
        (spec.GearId, spec.GearName) = StrictJson.Reference(payload, "", "Gear");
        // The default of 1 is a full pool, and the smallest share allowed is 5%.
        spec.AmmoRatio = (float)StrictJson.Number(payload, "", "AmmoRatio", 1, .05, 1);
        spec.Tuning = ArchetypeTuning.Parse(payload);
        // Without a Grenade field the weapon throws nothing, and a LauncherLoan cannot be made for
        // it.
        if (payload.TryGetProperty("Grenade", out var grenadeElement))
        {
            StrictJson.OnlyKnown(grenadeElement, "Grenade.", GrenadeFields);
            spec.Grenade = new(
                (float)StrictJson.Number(grenadeElement, "Grenade.", "Damage", 140, 0, GrenadeSpec.DamageMax),
                (float)StrictJson.Number(grenadeElement, "Grenade.", "Radius", 4, GrenadeSpec.RadiusMin, GrenadeSpec.RadiusMax),
                (float)StrictJson.Number(grenadeElement, "Grenade.", "Speed", 32, GrenadeSpec.SpeedMin, GrenadeSpec.SpeedMax));
        }
        return spec;
    }

    /// <summary>From what was recorded: the clients have no pack to parse the spec from.</summary>
    public static HeavyWeaponSpec? Restore(string model, uint gearId, float ammoRatio, GrenadeSpec? grenade, ArchetypeTuning tuning)
    {
        // This applies the parse-time bounds again, because the values come off the wire. The
        // negated comparisons also refuse a NaN ratio.
        if (!HeavyModels.IsId(model) || gearId == 0 || !(ammoRatio >= .05f) || !(ammoRatio <= 1f) || tuning == null || grenade != null && !grenade.Valid) return null;
        var spec = WithModel(model);
        spec.GearId = gearId;
        spec.AmmoRatio = ammoRatio;
        spec.Grenade = grenade;
        spec.Tuning = tuning;
        return spec;
    }

    static HeavyWeaponSpec WithModel(string model)
    {
        uint hash = HeavyModels.Hash(model);
        // The model is not registered here, so the marker may not resolve through HeavyModels
        // until Register is called.
        return new() { Model = model, ModelHash = hash, Marker = HeavyModels.Marker(hash) };
    }

    static string[] Concat(string[] first, string[] second)
    {
        var all = new string[first.Length + second.Length];
        first.CopyTo(all, 0);
        second.CopyTo(all, first.Length);
        return all;
    }
}
