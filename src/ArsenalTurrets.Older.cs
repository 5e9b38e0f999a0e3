/*
 * Registers the three Arsenal sentry looks with the turret system and hooks its deployed, online
 * and expiring events. Each handler reacts only to look ids that carry the Arsenal prefix. An
 * online Arsenal sentry gets one idle hum, tracked by the sentry's native pointer, so a repeated
 * online event doesn't start a second hum while the first is active.
 */
using System;
using System.Collections.Generic;
using ForgeAudio;
using ForgeOrdnance;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

// Arsenal's sentry turret looks: one model and world scale per look, plus the
// deploy, idle and expire sounds of the sentries that wear them.
internal static class ArsenalTurrets
{
    internal const string Burst = Prefix + "turret-burst";
    internal const string Sniper = Prefix + "turret-sniper";
    internal const string Shotgun = Prefix + "turret-shotgun";
    private const string Prefix = "Arsenal:";
    private const string Pack = "Arsenal";

    private static readonly (string Look, string Model, float Scale)[] Looks =
    {
        (Burst, "turret-burst", 1.24f),
        (Sniper, "turret-sniper", 1.14f),
        (Shotgun, "turret-shotgun", 1.05f),
    };
    /// <summary>
    /// Idle hums keyed by the sentry's pointer. Dead entries are pruned only when a new hum is
    /// stored, or all at once by Clear.
    /// </summary>
    private static readonly Dictionary<IntPtr, AudioSustain> Humming = new();

    internal static void Register(Func<string, ModelHandle> model)
    {
        foreach (var (look, name, scale) in Looks)
        {
            // model is called once per look with its bare model name; for example, "turret-burst"
            // backs the look "Arsenal:turret-burst" at scale 1.24.
            OrdnanceTurrets.RegisterLook(look, model(name), new TurretLookSpec { WorldScale = scale });
        }

        OrdnanceTurrets.Deployed += OnDeployed;
        OrdnanceTurrets.Online += OnOnline;
        OrdnanceTurrets.Expiring += OnExpiring;
    }

    /// <summary>
    /// An ordinal prefix test: "Arsenal:turret-sniper" matches, while any look without the
    /// "Arsenal:" start is ignored by every handler.
    /// </summary>
    private static bool Ours(string lookId) => lookId.StartsWith(Prefix, StringComparison.Ordinal);

    private static void OnDeployed(string lookId, Transform shell)
    {
        if (Ours(lookId))
        {
            ArsenalAudio.PlayOn(ArsenalAudio.Cue.TurretDeploy, shell.gameObject);
        }
    }

    private static void OnOnline(string lookId, SentryGunInstance sentry, Transform at)
    {
        if (!Ours(lookId))
        {
            return;
        }

        // An active hum already stored for this pointer means the sentry is humming, so nothing
        // new starts.
        if (Humming.TryGetValue(sentry.Pointer, out var hum) && hum.IsActive)
        {
            return;
        }

        // The sustain is given a check of whether the turret system still reports a look for this
        // sentry.
        var sustain = ArsenalAudio.Sounds?.Sustain(ArsenalAudio.Cue.TurretIdle, sentry.gameObject,
            null, () => OrdnanceTurrets.TryLook(sentry, out _));
        // A missing library or an inactive sustain leaves Humming untouched.
        if (sustain is not { IsActive: true })
        {
            return;
        }

        // Gone sentries don't fire the destroying event: drop their lost
        // buzzes now.
        foreach (var pointer in new List<IntPtr>(Humming.Keys))
        {
            if (!Humming[pointer].IsActive)
            {
                Humming.Remove(pointer);
            }
        }

        // Storing by pointer overwrites any inactive entry left for the same sentry.
        Humming[sentry.Pointer] = sustain;
    }

    private static void OnExpiring(string lookId, SentryGunInstance sentry, Vector3 at)
    {
        if (Ours(lookId))
        {
            ArsenalAudio.PlayAt(ArsenalAudio.Cue.TurretExpire, at);
        }
    }

    internal static void Clear()
    {
        // Only the references are dropped here; no sustain is stopped by this call.
        Humming.Clear();
    }
}
