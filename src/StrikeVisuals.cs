using System;
using System.Collections.Generic;
using ForgeOrdnance;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Every peer's drawing and sound of the records that <see cref="Strikes"/> sends: shells falling
/// to their blasts, the zones' clouds and fields, and the cutting beam. Records that fail their
/// <see cref="Wire"/> check are ignored.
/// </summary>
internal static class StrikeVisuals
{
    /// <summary>A cluster shell splits into its bomblets this many seconds before it lands.</summary>
    private const float SplitSeconds = 0.35f;
    /// <summary>The share of the gap to the newest beam record closed per second.</summary>
    private const float BeamFollow = 8f;
    /// <summary>A scorch mark this often while the beam has a target.</summary>
    private const float MarkSeconds = 0.25f;

    private static readonly Color HunterColour = new Color(1f, 0.3f, 0.15f, 1f);

    private static readonly List<Falling> Shells = new();
    private static readonly List<Area> Zones = new();
    private static readonly List<Cutter> Beams = new();
    private static readonly List<(float At, string Cue, Vector3 Where)> Cues = new();
    private static readonly List<(int Key, ulong Summoner, uint ThrowId, Vector3 Where, float Ends)> Charges = new();
    // Set by CloseReplay: state replayed after a checkpoint reload belongs to strikes that no
    // longer run, so it is not drawn until the next level is built.
    private static bool _replayClosed;

    /// <summary>One throw's drawing; released exactly once.</summary>
    private abstract class Drawn
    {
        internal ulong Summoner;
        internal uint ThrowId;
        internal bool Replayed;
        internal bool Live = true;
        internal abstract void Step(float now);
        internal void Release() { if (Live) { Live = false; Free(); } }
        protected abstract void Free();
    }

    internal static void BeginLevel()
    {
        Clear();
        _replayClosed = false;
    }

    /// <summary>The charge over the beacon of a beam strike, held until the beam lights.</summary>
    internal static void AdmitBeam(OrdnancePresentation presentation)
    {
        if (presentation.Parameters is not StrikeSpec { Kind: StrikeKind.Beam }) return;
        float now = Time.time;
        StrikeBursts.BeamCharge(presentation.Position, StrikeEffects.BeamColour, now);
        Charges.Add((Fx.NewKey(), presentation.SummonerLookup, presentation.ThrowId, presentation.Position, now + StrikeTiming.BeamChargeSeconds));
    }

    internal static void Receive(OrdnancePayloadData data)
    {
        if (data.Replayed && _replayClosed) return;
        float now = Time.time;
        try
        {
            switch ((DataTag)data.Tag)
            {
                case DataTag.Shell when Wire.TryShell(data.Data, out ShellRecord shell):
                    Shells.Add(new Falling(shell, now) { Summoner = data.SummonerLookup, ThrowId = data.ThrowId, Replayed = data.Replayed });
                    break;
                case DataTag.Zone when Wire.TryZone(data.Data, out ZoneRecord zone):
                    // A record for a throw already drawn replaces its zone.
                    Drop(Zones, data);
                    Zones.Add(new Area(zone, data.SummonerLookup, data.ThrowId, now) { Replayed = data.Replayed });
                    break;
                case DataTag.ZoneEnd:
                    Drop(Zones, data);
                    break;
                case DataTag.Beam when Wire.TryBeam(data.Data, out BeamRecord beam):
                    Cutter cutter = Beams.Find(b => b.Summoner == data.SummonerLookup && b.ThrowId == data.ThrowId);
                    // A record of another generation is a new strike under a reused throw id.
                    if (cutter != null && cutter.Generation != beam.Generation) { Beams.Remove(cutter); cutter.Release(); cutter = null; }
                    if (cutter == null) Beams.Add(cutter = new Cutter(beam, now) { Summoner = data.SummonerLookup, ThrowId = data.ThrowId });
                    cutter.Replayed = data.Replayed;
                    cutter.Update(beam, now);
                    break;
                case DataTag.BeamEnd when data.Data.Length == 16:
                    // The end names its generation: an end from before a Clear leaves a newer beam alone.
                    Guid generation = new Guid(data.Data);
                    int index = Beams.FindIndex(b => b.Summoner == data.SummonerLookup && b.ThrowId == data.ThrowId && b.Generation == generation);
                    if (index < 0) break;
                    ArsenalAudio.PlayAt(ArsenalAudio.Cue.BeamEnd, Beams[index].Floor);
                    Beams[index].Release();
                    Beams.RemoveAt(index);
                    break;
            }
        }
        catch (Exception e)
        {
            Plugin.Error("Drawing strike record " + data.Tag + " of throw " + data.ThrowId + " failed: " + e);
        }
    }

    internal static void Tick(float now)
    {
        Step(Shells, now);
        Step(Zones, now);
        Step(Beams, now);
        for (int i = Charges.Count - 1; i >= 0; i--)
        {
            if (now >= Charges[i].Ends) { Charges.RemoveAt(i); continue; }
            if (ArsenalFxSlots.BeamCharge != null) Fx.Hold(ArsenalFxSlots.BeamCharge, Charges[i].Key, Charges[i].Where);
        }
        for (int i = Cues.Count - 1; i >= 0; i--)
        {
            if (now < Cues[i].At) continue;
            ArsenalAudio.PlayAt(Cues[i].Cue, Cues[i].Where);
            Cues.RemoveAt(i);
        }
        StrikeBursts.Tick(now);
        StasisSlow.Tick(now);
    }

    internal static void Clear()
    {
        Release(Shells, _ => true);
        Release(Zones, _ => true);
        Release(Beams, _ => true);
        Cues.Clear();
        Charges.Clear();
        StrikeBursts.Clear();
        StasisSlow.Clear();
    }

    /// <summary>Ends the drawing of every replayed record and of any replayed after it.</summary>
    internal static void CloseReplay()
    {
        _replayClosed = true;
        Release(Shells, d => d.Replayed);
        Release(Zones, d => d.Replayed);
        Release(Beams, d => d.Replayed);
    }

    private static void Step<T>(List<T> items, float now) where T : Drawn
    {
        for (int i = items.Count - 1; i >= 0; i--)
        {
            T item = items[i];
            try
            {
                item.Step(now);
                if (item.Live) continue;
            }
            catch (Exception e)
            {
                item.Release();
                Plugin.Error("Drawing the " + typeof(T).Name + " of throw " + item.ThrowId + " failed: " + e);
            }
            items.RemoveAt(i);
        }
    }

    private static void Release<T>(List<T> items, Predicate<T> which) where T : Drawn
    {
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if (!which(items[i])) continue;
            items[i].Release();
            items.RemoveAt(i);
        }
    }

    private static void Drop(List<Area> zones, OrdnancePayloadData data)
        => Release(zones, z => z.Summoner == data.SummonerLookup && z.ThrowId == data.ThrowId);

    /// <summary>True while the throw's beam charge is held.</summary>
    private static bool Charging(ulong summoner, uint throwId, float now)
        => Charges.Exists(c => c.Summoner == summoner && c.ThrowId == throwId && now < c.Ends);

    private static void Later(float delay, string cue, Vector3 where) => Cues.Add((Time.time + delay, cue, where));

    /// <summary>An empty object that carries a looping cue.</summary>
    private static GameObject Speaker(Vector3 at)
    {
        GameObject speaker = new GameObject("Arsenal strike sound");
        speaker.transform.position = at;
        return speaker;
    }

    /// <summary>A shell falling straight down from its top to the impact, drawn with its model and trail.</summary>
    private sealed class Falling : Drawn
    {
        private readonly ShellRecord _r;
        private readonly Vector3 _top, _impact;
        private readonly float _start, _lands;
        private GameObject _model;
        private int _trail;
        private readonly int _hunterTrail = Fx.NewKey();
        private TargetLaser _laser;
        private bool _split;

        internal Falling(in ShellRecord r, float now)
        {
            _r = r;
            _top = new Vector3(r.X, r.Top, r.Z);
            _impact = new Vector3(r.X, r.Y, r.Z);
            _start = now;
            _lands = now + r.Fall;
            _model = ArsenalArt.Look(r.Look)?.Spawn(_top, ArsenalArt.NoseDown, null);
            _trail = StrikeBursts.BeginTrail(r.Look, r.Kind, _top, now);
            ArsenalAudio.PlayAt(ArsenalAudio.Cue.Incoming, _impact);
            if (r.Kind != StrikeKind.Hunter) return;
            // The hunter's lock closes on its target over the fall.
            TargetLaserStyle style = new TargetLaserStyle { Ring = ArsenalArt.Sheets?.Ring };
            if (!Plugin.ExtraLights.Value) style.LightRange = 0f;
            _laser = TargetLaser.Create(HunterColour, style);
            _laser?.Aim(r.Top, _impact, r.Y, Vector3.zero);
            ArsenalAudio.PlayAt(ArsenalAudio.Cue.HunterLock, _impact);
        }

        internal override void Step(float now)
        {
            float progress = _lands > _start ? Mathf.Clamp01((now - _start) / (_lands - _start)) : 1f;
            Vector3 at = _top + (_impact - _top) * progress;
            if (_model != null) _model.transform.position = at;
            StrikeBursts.MoveTrail(_trail, at, progress, now);
            if (_laser != null) { _laser.Lock = progress; _laser.Draw(now); }
            // The hunter's own trail, held while it falls.
            if (_r.Kind == StrikeKind.Hunter && now < _lands && ArsenalFxSlots.HunterTrail != null)
                Fx.Hold(ArsenalFxSlots.HunterTrail, _hunterTrail, at);
            if (_r.Kind == StrikeKind.Cluster && !_split && now >= _lands - SplitSeconds)
            {
                // The bomblet splits in the air; its fragments fly the rest of the way.
                _split = true;
                Free();
                StrikeBursts.ClusterBurst(Summoner, ThrowId, at, _impact, _r.Blast, _lands - now, now);
                ArsenalAudio.PlayAt(ArsenalAudio.Cue.ClusterSplit, at);
            }
            if (now < _lands) return;
            Release();
            Land(now);
        }

        private void Land(float now)
        {
            Vector3 at = _impact;
            float blast = _r.Blast;
            switch (_r.Kind)
            {
                case StrikeKind.Gas:
                    StrikeBursts.GasBurst(at, now);
                    ArsenalFxSlots.Play(ArsenalFxSlots.GasBurst, at, Vector3.up, blast);
                    ArsenalAudio.PlayAt(ArsenalAudio.Cue.GasRelease, at);
                    return;
                case StrikeKind.Stasis:
                    StrikeBursts.StasisPulse(at, blast, now);
                    ArsenalFxSlots.Play(ArsenalFxSlots.StasisPulse, at, Vector3.up, blast);
                    ArsenalAudio.PlayAt(ArsenalAudio.Cue.StasisPulse, at);
                    return;
                case StrikeKind.Cluster:
                    StrikeBursts.ClusterCentre(at, blast, now);
                    break;
            }
            StrikeBursts.Blast(_r.Kind, at, blast, now);
            bool big = _r.Kind is StrikeKind.Precision or StrikeKind.Hunter;
            ArsenalFxSlots.Play(_r.Kind switch
            {
                StrikeKind.Cluster => ArsenalFxSlots.Cluster,
                StrikeKind.Incendiary => ArsenalFxSlots.Incendiary,
                _ => big ? ArsenalFxSlots.BigBlast : ArsenalFxSlots.SmallBlast,
            }, at, Vector3.up, blast);
            ArsenalAudio.PlayAt(big ? ArsenalAudio.Cue.BigBoom : ArsenalAudio.Cue.SmallBoom, at);
            Later(StrikeTiming.DebrisDelay, ArsenalAudio.Cue.Debris, at);
            if (_r.Kind == StrikeKind.Incendiary) Later(StrikeTiming.IgniteDelay, ArsenalAudio.Cue.FireIgnite, at);
        }

        protected override void Free()
        {
            StrikeBursts.EndTrail(_trail);
            _trail = -1;
            if (_model != null) UnityEngine.Object.Destroy(_model);
            _model = null;
            _laser?.Release();
            _laser = null;
        }
    }

    /// <summary>A zone's cloud, field and loop for its seconds; a stasis zone also slows the enemies in it.</summary>
    private sealed class Area : Drawn
    {
        private readonly StrikeKind _kind;
        private readonly float _ends;
        private readonly StrikeEffects.Cloud _cloud;
        private readonly FxField _field;
        private readonly GameObject _speaker;

        internal Area(in ZoneRecord r, ulong summoner, uint throwId, float now)
        {
            Summoner = summoner;
            ThrowId = throwId;
            _kind = r.Kind;
            _ends = now + r.Seconds;
            Vector3 centre = new Vector3(r.X, r.Y, r.Z);
            Color colour = r.Kind switch
            {
                StrikeKind.Gas => new Color(0.5f, 1f, 0.3f, 1f),
                StrikeKind.Stasis => new Color(0.35f, 0.7f, 1f, 1f),
                _ => new Color(1f, 0.45f, 0.1f, 1f),
            };
            _cloud = StrikeEffects.CreateCloud(r.Kind, centre, r.Radius, colour, now, _ends, StrikePlan.Seed(summoner, throwId));
            _field = ArsenalFxSlots.FieldOf(r.Kind, centre, r.Radius);
            _speaker = Speaker(centre);
            ArsenalAudio.Loop(r.Kind switch
            {
                StrikeKind.Gas => ArsenalAudio.Cue.GasLoop,
                StrikeKind.Stasis => ArsenalAudio.Cue.StasisLoop,
                _ => ArsenalAudio.Cue.FireLoop,
            }, _speaker, () => Live);
            if (r.Kind == StrikeKind.Stasis) StasisSlow.Add(summoner, throwId, centre, r.Radius, r.Slow, r.Seconds);
        }

        internal override void Step(float now)
        {
            _cloud?.Tick(now);
            if (now >= _ends) Release();
        }

        protected override void Free()
        {
            _cloud?.Release();
            _field?.End();
            UnityEngine.Object.Destroy(_speaker);
            if (_kind == StrikeKind.Stasis) StasisSlow.Remove(Summoner, ThrowId);
        }
    }

    /// <summary>The aiming beam, eased from record to record, cutting and scorching while it has a target.</summary>
    private sealed class Cutter : Drawn
    {
        internal readonly Guid Generation;
        private readonly int _key = Fx.NewKey();
        private StrikeEffects.Beam _line;
        private GameObject _speaker;
        private Vector3 _top, _floor, _shownTop;
        private bool _target, _lit;
        private float _last, _nextMark;

        internal Vector3 Floor;

        internal Cutter(in BeamRecord r, float now)
        {
            Generation = r.Generation;
            _shownTop = new Vector3(r.OX, r.OY, r.OZ);
            Floor = new Vector3(r.TX, r.TY, r.TZ);
            _last = now;
        }

        /// <summary>The beam's line and sounds, once its charge has ended.</summary>
        private void Light(float now)
        {
            _lit = true;
            _line = StrikeEffects.CreateBeam(StrikeEffects.BeamColour, now);
            _speaker = Speaker(Floor);
            ArsenalAudio.PlayAt(ArsenalAudio.Cue.BeamStart, Floor);
            ArsenalAudio.Loop(ArsenalAudio.Cue.BeamLoop, _speaker, () => Live);
            if (_target) Cut(now);
        }

        private void Cut(float now)
        {
            _nextMark = now;
            ArsenalAudio.Loop(ArsenalAudio.Cue.BeamCutting, _speaker, () => Live && _target);
        }

        internal void Update(in BeamRecord r, float now)
        {
            _top = new Vector3(r.OX, r.OY, r.OZ);
            _floor = new Vector3(r.TX, r.TY, r.TZ);
            bool gained = r.HasTarget && !_target;
            _target = r.HasTarget;
            if (gained && _lit) Cut(now);
        }

        internal override void Step(float now)
        {
            if (!_lit)
            {
                // Records that come during the charge only move where the beam will light.
                _shownTop = _top;
                Floor = _floor;
                _last = now;
                if (Charging(Summoner, ThrowId, now)) return;
                Light(now);
            }
            // The same capped step as the host's walk, so a stalled frame does not jump the beam.
            float ease = Mathf.Min(1f, Mathf.Clamp(now - _last, 0f, 0.1f) * BeamFollow);
            _last = now;
            _shownTop += (_top - _shownTop) * ease;
            Floor += (_floor - Floor) * ease;
            _line?.Show(_shownTop, Floor, now);
            ArsenalFxSlots.LineBeam(_key, _shownTop, Floor);
            _speaker.transform.position = Floor;
            if (!_target || now < _nextMark) return;
            _nextMark = now + MarkSeconds;
            StrikeBursts.BeamMark(Floor, StrikeEffects.BeamColour, now);
            ArsenalFxSlots.Play(ArsenalFxSlots.BeamBurn, Floor, Vector3.up);
        }

        protected override void Free()
        {
            _line?.Release();
            if (_speaker != null) UnityEngine.Object.Destroy(_speaker);
        }
    }
}
