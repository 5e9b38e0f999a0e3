/*
 * Wraps one lazily loaded audio library for the mod's sound cues. Register loads it, and Dispose
 * releases it and clears the field so a later Register loads a fresh one. Every play helper does
 * nothing while no library is held. Cue collects the string ids that callers pass to the helpers.
 */
using ForgeAudio;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

internal static class ArsenalAudio
{
    private static AudioLibrary? _sounds;

    internal static AudioLibrary? Sounds => _sounds;

    internal static void Register()
    {
        // The ??= keeps a repeated Register from loading a second library while one is already
        // held.
        _sounds ??= AudioKit.Load("EvtaNix.ForgeOrdnanceArsenal", null);
    }

    internal static void Dispose()
    {
        _sounds?.Dispose();
        // Clearing the field turns every later Play call into a no-op until Register runs again.
        _sounds = null;
    }

    internal static void PlayReturn(GameObject owner, int dimension)
    {
        // The return sound always goes out with IsSelf set, unlike PlayAttached, where it defaults
        // to false.
        _sounds?.Play(Cue.WeaponReturn, owner, new PlayOptions { IsSelf = true, Dimension = dimension });
    }

    internal static void PlayAt(string cue, Vector3 position)
    {
        _sounds?.Play(cue, position, null);
    }

    internal static bool Prewarm()
    {
        // With no library loaded this reports true, so a caller waiting on prewarm is not held up.
        return _sounds?.Prewarm() ?? true;
    }

    internal static void PlayAttached(string cue, GameObject owner, int dimension, bool isSelf = false)
    {
        _sounds?.Play(cue, owner, new PlayOptions { IsSelf = isSelf, Dimension = dimension });
    }

    internal static void PlayOn(string cue, GameObject owner)
    {
        _sounds?.Play(cue, owner, null);
    }

    /// <summary>
    /// This passes exactly the same arguments as PlayOn; nothing in this call asks for looping.
    /// </summary>
    internal static void PlayLoop(string cue, GameObject owner)
    {
        _sounds?.Play(cue, owner, null);
    }

    internal static class Cue
    {
        internal const string Incoming = "strike.incoming_shell";
        internal const string SmallBoom = "strike.small_boom";
        internal const string BigBoom = "strike.big_boom";
        internal const string Debris = "strike.debris";
        internal const string ClusterSplit = "strike.cluster_split";
        internal const string FireIgnite = "strike.fire_ignite";
        internal const string FireLoop = "strike.fire_loop";
        internal const string GasRelease = "strike.gas_release";
        internal const string GasLoop = "strike.gas_loop";
        internal const string StasisPulse = "strike.stasis_pulse";
        internal const string StasisLoop = "strike.stasis_loop";
        internal const string BeamStart = "strike.beam_start";
        internal const string BeamLoop = "strike.beam_loop";
        internal const string BeamCutting = "strike.beam_cutting";
        internal const string BeamEnd = "strike.beam_end";
        internal const string Handover = "weapon.handover";
        internal const string GrenadeFire = "weapon.grenade_fire";
        internal const string GrenadeReload = "weapon.grenade_reload";
        internal const string GrenadeBurst = "weapon.grenade_burst";
        internal const string WeaponReturn = "weapon.return";
        internal const string TurretDeploy = "turret.deploy";
        internal const string TurretIdle = "turret.idle";
        internal const string TurretExpire = "turret.expire";
    }
}
