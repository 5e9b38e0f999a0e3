using System;
using ForgeCore;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// The local half of Arsenal's effects: every handle the bundle declares in the
/// fx-slots.forge manifest.
/// </summary>
internal static class ArsenalFxSlots
{
    // Ordnance bases.
    internal static FxHandle? BigBlast;
    internal static FxHandle? SmallBlast;
    internal static FxHandle? GasBurst;
    internal static FxHandle? StasisPulse;
    internal static FxHandle? StrafeHit;
    internal static FxHandle? ShellTrail;
    /// <summary>The Hunter's own trail.</summary>
    internal static FxHandle? HunterTrail;

    // Fields, per StrikeKind.
    internal static FxHandle? GasCloud;
    internal static FxHandle? StasisField;
    internal static FxHandle? FireZone;

    // Periodic strikes.
    internal static FxHandle? BeamBody;
    internal static FxHandle? SlowAura;

    // Heavy-weapon racks' effects and devices.
    internal static FxHandle? Floodlight, ScannerSweep, FoamSpray, MineBlast;
    internal static FxHandle? MineRise, FoamRise, MineArm, MineScatter;
    internal static FxHandle? RocketMuzzle, RocketBackblast, RocketBlast;
    internal static FxHandle? GrenadeMuzzle, AmrMuzzle, MgMuzzle;
    /// <summary>The turret's own muzzle look, per variant.</summary>
    internal static FxHandle? TurretRapid, TurretSniper, TurretShotgun;

    // And the air strike's warhead looks.
    internal static FxHandle? Cluster;
    internal static FxHandle? Incendiary;
    internal static FxHandle? BeamCharge;
    internal static FxHandle? BeamBurn;
    /// <summary>The drop coming back.</summary>
    internal static FxHandle? StrikeReturn;

    /// <summary>Plays an effect at a point along a direction, in white.</summary>
    internal static void Play(FxHandle? fx, Vector3 at, Vector3 direction, float size = float.NaN) { if (fx is not null) Fx.Play(fx, at, direction, size, Color.white); }

    /// <summary>The area a strike kind leaves at its centre.</summary>
    internal static FxHandle? AreaOf(StrikeKind kind) => kind switch { StrikeKind.Gas => GasCloud, StrikeKind.Stasis => StasisField, _ => FireZone };
    /// <summary>The area's look over a circle, each point ground-seated where the centre sees it.</summary>
    internal static FxField? FieldOf(StrikeKind kind, Vector3 centre, float radius)
    {
        // AreaOf maps every kind other than Gas and Stasis to FireZone.
        var area = AreaOf(kind);
        // No field when the bundle declared no slot for this kind's area, so callers must handle
        // null.
        if (area is null) return null;
        // A point is seated on the ground only when the centre has sight of the spot one metre
        // above it. Otherwise it is pushed 100 m up rather than laid behind cover.
        var field = Fx.Field(area, centre, Vector3.up, radius, point => Level.HasSight(centre, point + Vector3.up) ? Strikes.Ground(point) : point + Vector3.up * 100f);
        // Grow times: incendiary 0.9 s, gas 1.5 s, and stasis appears at once (0 s).
        field.GrowSeconds = kind == StrikeKind.Incendiary ? 0.9f : kind == StrikeKind.Gas ? 1.5f : 0f;
        return field;
    }

    /// <summary>A beam's body, re-laid each call under its key.</summary>
    internal static void LineBeam(int key, Vector3 from, Vector3 to) { if (BeamBody is not null) Fx.Line(BeamBody, key, from, to, true, Color.white); }

    /// <summary>Loads the bundle's own slots.</summary>
    internal static void Load()
    {
        // Set is assigned in the same statement, so it holds the loaded set before any Find runs.
        // The handles are nullable, and Play, LineBeam and FieldOf skip a null one.
        var slots = Set = FxSlots.Load(Plugin.Id, "ArsenalFx", "forge-arsenal-fx.bundle", "fx-slots.forge");

        ShellTrail = slots.Find("strike.shell");
        HunterTrail = slots.Find("strike.hunter");
        GasCloud = slots.Find("strike.gas.cloud");
        StasisField = slots.Find("strike.stasis.field");
        FireZone = slots.Find("strike.fire");
        BeamBody = slots.Find("strike.beam");
        SlowAura = slots.Find("strike.stasis.slow");

        Floodlight = slots.Find("light.tower");
        ScannerSweep = slots.Find("scan.sweep");
        FoamSpray = slots.Find("foam.spray");
        MineBlast = slots.Find("mine.blast");

        MineRise = slots.Find("mine.rise");
        FoamRise = slots.Find("foam.rise");
        MineArm = slots.Find("mine.arm");
        MineScatter = slots.Find("mine.scatter");
        RocketMuzzle = slots.Find("rocket.muzzle");
        RocketBackblast = slots.Find("rocket.backblast");
        RocketBlast = slots.Find("rocket.blast");
        GrenadeMuzzle = slots.Find("heavy.gl.muzzle");
        AmrMuzzle = slots.Find("heavy.amr.muzzle");
        MgMuzzle = slots.Find("heavy.mg.muzzle");
        Cluster = slots.Find("strike.cluster");
        Incendiary = slots.Find("strike.incendiary");
        BeamCharge = slots.Find("strike.beam.charge");
        BeamBurn = slots.Find("strike.beam.burn");
        StrikeReturn = slots.Find("strike.return");
        // The three turret muzzles must be looked up before the check below. It hooks SentryFired
        // only when one of them exists, and logs a failing muzzle effect once under a single key.
        TurretRapid = slots.Find("turret.rapid.muzzle");
        TurretSniper = slots.Find("turret.sniper.muzzle");
        TurretShotgun = slots.Find("turret.shotgun.muzzle");
        // The sentry muzzle look, played per shot once any turret muzzle effect is declared.
        if (TurretRapid is not null || TurretSniper is not null || TurretShotgun is not null) GameHooks.SentryFired.After((firing, _) => { try { ArsenalTurrets.Fired(firing); } catch (Exception e) { Plugin.Logger.ErrorOnce("arsenal-turret-muzzle-failed", "Turret muzzle effect failed: " + e); } });
        BigBlast = slots.Find("strike.big");
        SmallBlast = slots.Find("strike.small");
        GasBurst = slots.Find("strike.gas.burst");
        StasisPulse = slots.Find("strike.stasis.pulse");
        StrafeHit = slots.Find("strike.strafe");
    }

    /// <summary>The loaded slot set; empty until <see cref="Load"/> has run.</summary>
    internal static FxSlots Set = FxSlots.Empty;
}
