using System;
using System.Collections.Generic;
using ForgeAudio;
using ForgeCore;
using ForgeOrdnance;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// The standing sentry turret in three calibres, each with its own look.
/// </summary>
internal static class ArsenalTurrets
{
    /// <summary>
    /// Each id carries Prefix, which is how Ours tells Arsenal's turrets from other looks.
    /// </summary>
    internal const string Burst = Prefix + "turret-burst";
    internal const string Sniper = Prefix + "turret-sniper";
    internal const string Shotgun = Prefix + "turret-shotgun";

    // Look ids Arsenal owns start with this.
    private const string Prefix = "Arsenal:";
    private const string Pack = "Arsenal";

    internal static void Register(Func<string, ModelHandle?> model)
    {
        // The tuple order must match the Looks declaration: look, parts, scale, burrow, rise,
        // motion.
        foreach (var (id, partsId, scale, burrow, rise, motion) in Looks)
            OrdnanceTurrets.RegisterLook(id, model(partsId)!, new TurretLookSpec
            {
                WorldScale = scale,
                Burrow = new BurrowSpec { BaseScale = burrow, RiseHeight = rise, TurnSeconds = 0.8f },
                Motion = motion,
            });
        OrdnanceTurrets.Deployed += OnDeployed;
        OrdnanceTurrets.Online += OnOnline;
        OrdnanceTurrets.Expiring += OnExpiring;
    }

    // ── A deployment's arrival, the motor that hums for the turret's life, and its fall.
    private static bool Ours(string lookId) => lookId.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The raise begins.</summary>
    private static void OnDeployed(string lookId, Transform shell) { if (Ours(lookId)) ArsenalAudio.PlayOn(ArsenalAudio.Cue.TurretDeploy, shell.gameObject); }

    /// <summary>The live stage: the motor under the turret's own life.</summary>
    private static void OnOnline(string lookId, SentryGunInstance sentry, Transform at)
    {
        if (!Ours(lookId)) return;
        if (Humming.TryGetValue(sentry.Pointer, out var already) && already.IsActive) return;   // one hum per turret
        // The hum keeps sounding while TryLook still finds the sentry's look. It is null when no
        // library is loaded.
        var hum = ArsenalAudio.Sounds?.Sustain(ArsenalAudio.Cue.TurretIdle, sentry.gameObject, keepWhile: () => OrdnanceTurrets.TryLook(sentry, out _));
        if (hum is null || !hum.IsActive) return;
        // Keys are copied first because a Dictionary cannot be changed while it is enumerated.
        // Ended hums are pruned only when a new one is stored.
        foreach (var pointer in new List<nint>(Humming.Keys)) if (!Humming[pointer].IsActive) _ = Humming.Remove(pointer);   // drop hums that have ended
        // This overwrites an ended hum left for the same sentry.
        Humming[sentry.Pointer] = hum;
    }

    /// <summary>The fall: its own sound at the turret's position.</summary>
    private static void OnExpiring(string lookId, SentryGunInstance sentry, Vector3 at)
    {
        if (Ours(lookId)) ArsenalAudio.PlayAt(ArsenalAudio.Cue.TurretExpire, at);
    }

    // Looks: realisation id, parts id, world scale, burrow base scale, rise height, motion.
    private static readonly (string Look, string PartsId, float Scale, float Burrow, float Rise, TurretMotionSpec Motion)[] Looks =
    {
        (Burst, "turret-burst", 1.5f, 3.1f, 2f, new TurretMotionSpec
        {
            ScanDegrees = 28f, ScanSeconds = 7f, Recoil = 0.012f, Kick = 0.3f, MaxRecoil = 0.03f, RecoilReturn = 18f, BarrelSpin = 1500f,
        }),
        (Sniper, "turret-sniper", 1.75f, 2.55f, 2.2f, new TurretMotionSpec
        {
            ScanDegrees = 14f, ScanSeconds = 10f, Recoil = 0.05f, Kick = 3.5f, MaxRecoil = 0.06f, RecoilReturn = 7f, BarrelRecoil = 0.07f,
        }),
        (Shotgun, "turret-shotgun", 1.5f, 2.35f, 1.94f, new TurretMotionSpec
        {
            ScanDegrees = 38f, ScanSeconds = 5f, Recoil = 0.045f, Kick = 5f, MaxRecoil = 0.07f, RecoilReturn = 9f, BarrelRecoil = 0.025f,
        }),
    };

    /// <summary>A running turret's hum, keyed by its sentry.</summary>
    private static readonly Dictionary<nint, AudioSustain> Humming = new();

    /// <summary>Forgets every turret hum.</summary>
    internal static void Clear() => Humming.Clear();

    /// <summary>One muzzle burst per shot, for Arsenal's own turrets only, chosen by the gun's look.</summary>
    internal static void Fired(SentryGunInstance_Firing_Bullets firing)
    {
        var muzzle = firing.MuzzleAlign;
        var gun = firing.m_core?.TryCast<SentryGunInstance>();
        // The muzzle is checked for collection before its position and forward are read.
        if (muzzle == null || muzzle.WasCollected || gun == null || !OrdnanceTurrets.TryLook(gun, out var look) || !Ours(look)) return;
        // Any look other than Sniper or Shotgun gets the rapid muzzle. A muzzle slot that was not
        // declared plays nothing.
        ArsenalFxSlots.Play(look == Sniper ? ArsenalFxSlots.TurretSniper : look == Shotgun ? ArsenalFxSlots.TurretShotgun : ArsenalFxSlots.TurretRapid, muzzle.position, muzzle.forward);
    }
}
