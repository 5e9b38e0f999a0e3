using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnanceArsenal;

/// <summary>The grenade a heavy weapon may throw. With TrueDamage it is a rocket: area damage that keeps
/// EdgeShare of it at the edge of the radius.</summary>
public sealed record GrenadeSpec(float Damage, float Radius, float Speed, bool TrueDamage = false, float EdgeShare = 0)
{
    internal const double DamageMax = 20_000;
    internal const double RadiusMin = 0.5;
    internal const double RadiusMax = 20;
    internal const double SpeedMin = 5;
    internal const double SpeedMax = 150;
    internal bool Valid => Damage >= 0 && Damage <= DamageMax && Radius >= RadiusMin && Radius <= RadiusMax && Speed >= SpeedMin && Speed <= SpeedMax && EdgeShare >= 0 && EdgeShare <= 1;
}

/// <summary>A homing weapon's lock: the widest angle off the aim, in degrees, and the reach, in metres.</summary>
public sealed record HomingSpec(float Angle, float Range)
{
    internal const double AngleMin = 0.5;
    internal const double AngleMax = 45;
    internal const double RangeMin = 1;
    // Kept under the 150 m that HomingFire.OnShot accepts from the muzzle.
    internal const double RangeMax = 140;
    internal bool Valid => Angle >= AngleMin && Angle <= AngleMax && Range >= RangeMin && Range <= RangeMax;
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
    /// <summary>Weapons per drop, one per bay: 1 or 2.</summary>
    public int Count { get; private set; } = 1;
    /// <summary>Null when the weapon does not home.</summary>
    public HomingSpec? Homing { get; private set; }
    public HeavyMuzzle Muzzle { get; private set; }
    /// <summary>1 keeps the game's recoil.</summary>
    public float RecoilScale { get; private set; } = 1;
    /// <summary>
    /// The values the pack set; NaN for those it left alone.
    /// </summary>
    public ArchetypeTuning Tuning { get; private set; } = ArchetypeTuning.None;

    static readonly string[] Known = Concat(new[] { "Model", "Gear", "AmmoRatio", "Grenade", "Count", "Homing", "Muzzle", "RecoilScale" }, ArchetypeTuning.Names);
    static readonly string[] GrenadeFields = new[] { "Damage", "Radius", "Speed", "TrueDamage", "EdgeShare" };
    static readonly string[] HomingFields = new[] { "Angle", "Range" };
    internal const double RecoilMax = 4;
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
        spec.Count = (int)StrictJson.Integer(payload, "", "Count", 1, 1, 2);
        spec.Muzzle = payload.TryGetProperty("Muzzle", out _) ? StrictJson.Enum<HeavyMuzzle>(payload, "", "Muzzle") : HeavyMuzzle.None;
        spec.RecoilScale = (float)StrictJson.Number(payload, "", "RecoilScale", 1, 0, RecoilMax);
        if (payload.TryGetProperty("Homing", out var homingElement))
        {
            StrictJson.OnlyKnown(homingElement, "Homing.", HomingFields);
            spec.Homing = new(
                (float)StrictJson.Number(homingElement, "Homing.", "Angle", 10, HomingSpec.AngleMin, HomingSpec.AngleMax),
                (float)StrictJson.Number(homingElement, "Homing.", "Range", 60, HomingSpec.RangeMin, HomingSpec.RangeMax));
        }
        // Without a Grenade field the weapon throws nothing, and a LauncherLoan cannot be made for
        // it.
        if (payload.TryGetProperty("Grenade", out var grenadeElement))
        {
            StrictJson.OnlyKnown(grenadeElement, "Grenade.", GrenadeFields);
            spec.Grenade = new(
                (float)StrictJson.Number(grenadeElement, "Grenade.", "Damage", 140, 0, GrenadeSpec.DamageMax),
                (float)StrictJson.Number(grenadeElement, "Grenade.", "Radius", 4, GrenadeSpec.RadiusMin, GrenadeSpec.RadiusMax),
                (float)StrictJson.Number(grenadeElement, "Grenade.", "Speed", 32, GrenadeSpec.SpeedMin, GrenadeSpec.SpeedMax),
                Flag(grenadeElement, "Grenade.", "TrueDamage"),
                (float)StrictJson.Number(grenadeElement, "Grenade.", "EdgeShare", .25, 0, 1));
        }
        return spec;
    }

    /// <summary>From what was recorded: the clients have no pack to parse the spec from.</summary>
    public static HeavyWeaponSpec? Restore(string model, uint gearId, float ammoRatio, GrenadeSpec? grenade, ArchetypeTuning tuning,
        int count, float recoilScale, HomingSpec? homing)
    {
        // This applies the parse-time bounds again, because the values come off the wire. The
        // negated comparisons also refuse a NaN ratio.
        if (!HeavyModels.IsId(model) || gearId == 0 || !(ammoRatio >= .05f) || !(ammoRatio <= 1f) || tuning == null || grenade != null && !grenade.Valid
            || count is < 1 or > 2 || !(recoilScale >= 0) || !(recoilScale <= RecoilMax) || homing != null && !homing.Valid) return null;
        var spec = WithModel(model);
        spec.GearId = gearId;
        spec.AmmoRatio = ammoRatio;
        spec.Grenade = grenade;
        spec.Tuning = tuning;
        (spec.Count, spec.RecoilScale, spec.Homing) = (count, recoilScale, homing);
        return spec;
    }

    /// <summary>A copy with a throw's overrides over the pack's ammunition values; null keeps the pack's.</summary>
    public HeavyWeaponSpec WithAmmo(float? ammoRatio, float? magazine, float? ammoCost)
    {
        var copy = (HeavyWeaponSpec)MemberwiseClone();
        // An override may ask for less than the 5% a pack may set; the smallest share still holds.
        if (ammoRatio is { } ratio) copy.AmmoRatio = Math.Clamp(ratio, .05f, 1f);
        var values = new float[ArchetypeTuning.Count];
        for (int i = 0; i < values.Length; i++) values[i] = Tuning[i];
        values[4] = magazine ?? values[4];
        values[9] = ammoCost ?? values[9];
        copy.Tuning = new ArchetypeTuning(values);
        return copy;
    }

    static bool Flag(JsonElement parent, string prefix, string name)
    {
        if (!parent.TryGetProperty(name, out var element)) return false;
        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new StrictJsonException(prefix + name, "must be true or false.");
        return element.GetBoolean();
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
