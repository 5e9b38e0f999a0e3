using ForgeAudio;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>The whole of Arsenal's sound: one AudioLibrary, loaded once.</summary>
internal static class ArsenalAudio
{
    /// <summary>The game's own glue gun shot event, posted by name.</summary>
    internal const string GlueGunShotEvent = "GLUEGUNFIRE1SHOT";

    /// <summary>
    /// Null until Register has run and again after Dispose. Every play helper goes through ?., so a
    /// call made outside that window does nothing.
    /// </summary>
    private static AudioLibrary? _sounds;

    /// <summary>The library's cue table, once <see cref="Register"/> has run.</summary>
    internal static AudioLibrary? Sounds => _sounds;

    /// <summary>Loads Arsenal's whole sound set, once.</summary>
    internal static void Register()
    {
        // This guard makes a repeated Register keep the loaded library instead of loading the set
        // a second time.
        if (_sounds is not null)
        {
            return;
        }
        _sounds = AudioKit.Load(Plugin.Id);
    }

    /// <summary>Unloads the set.</summary>
    internal static void Dispose()
    {
        // The library is disposed before the field is cleared. Clearing it lets a later Register
        // load afresh, and makes every helper a no-op until then.
        _sounds?.Dispose();
        _sounds = null;
    }

    /// <summary>A game event this plugin did not declare, posted as-is at a position.</summary>
    internal static void PlayGameEvent(string eventName, Vector3 position) => AudioKit.PostGameEvent(eventName, position);

    /// <summary>
    /// Plays a sustaining cue until keepWhile goes false — a null library means the
    /// sound was not loaded and the call does nothing.
    /// </summary>
    internal static void Loop(string cue, GameObject owner, System.Func<bool> keepWhile) => _sounds?.Sustain(cue, owner, keepWhile: keepWhile);

    /// <summary>Prewarms the cues; true when there is no library to prewarm.</summary>
    internal static bool Prewarm() => _sounds?.Prewarm() ?? true;

    /// <summary>A heavy round's impact or detonation.</summary>
    internal static void PlayShot(string cue, Vector3 position, bool isSelf) => _sounds?.Play(cue, position, isSelf ? new PlayOptions { IsSelf = true } : null);

    /// <summary>A declared cue, attached to its owner in the given dimension.</summary>
    internal static void PlayAttached(string cue, GameObject owner, int dimension, bool isSelf = false) => _sounds?.Play(cue, owner, new PlayOptions { IsSelf = isSelf, Dimension = dimension });

    /// <summary>A declared cue attached to its owner, optionally from a start offset.</summary>
    internal static void PlayOn(string cue, GameObject owner, float start = 0f) => _sounds?.Play(cue, owner, start > 0f ? new PlayOptions { StartSeconds = start } : null);

    /// <summary>A declared cue attached to its owner, with default options.</summary>
    internal static void PlayLoop(string cue, GameObject owner) => _sounds?.Play(cue, owner);

    /// <summary>A heavy round handed between operators.</summary>
    internal static void PlayReturn(GameObject owner, int dimension) => _sounds?.Play(Cue.WeaponReturn, owner, new PlayOptions { IsSelf = true, Dimension = dimension });

    /// <summary>A declared cue at a world position, optionally offset and scaled.</summary>
    internal static void PlayAt(string cue, Vector3 position, float start = 0f, float gain = 1f) => _sounds?.Play(cue, position, start > 0f || gain != 1f ? new PlayOptions { StartSeconds = start, Gain = gain } : null);

    /// <summary>The cue names Arsenal declares, in the one place strings may spell them.</summary>
    internal static class Cue
    {
        /// <summary>
        /// Callers pass these constants, not literals. Changing a value here changes which cue the
        /// library is asked for everywhere that name is used.
        /// </summary>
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
        internal const string TossSpin = "device.toss_spin";
        internal const string TossOne = "device.toss_one";
        internal const string RadarDeploy = "radar.deploy";
        internal const string RadarSweep = "radar.sweep";
        internal const string FloodFan = "floodlight.fan";
        internal const string FloodOn = "floodlight.on";
        internal const string MineLand = "mine.land";
        internal const string MineTrigger = "mine.trigger";
        internal const string MineExplode = "mine.explode";
        internal const string GlueLand = "glue.land";
        internal const string GlueTrigger = "glue.trigger";
        internal const string RecoillessFire = "weapon.recoilless_fire";
        internal const string RecoillessBackblast = "weapon.recoilless_backblast";
        internal const string RecoillessBurst = "weapon.recoilless_burst";
        internal const string HomingFire = "weapon.homing_fire";
        internal const string StrafeLine = "strike.strafe_line";
        internal const string StrafeImpact = "strike.strafe_impact";
        internal const string HunterLock = "strike.hunter_lock";
    }
}
