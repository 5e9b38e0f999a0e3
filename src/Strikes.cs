/*
 * Runs the server side of thrown strikes: Start turns one throw into queued shells or a beam, and
 * Tick, given the current time, advances them. A shell is announced to clients when its launch
 * time comes and applies its effect on impact. Gas, stasis and incendiary shells then queue a zone
 * that starts after a kind-specific delay, burns on a fixed tick and closes when its duration runs
 * out. A beam charges, then walks a navigation route toward a reachable enemy and damages it while
 * standing close, reporting its position as retained state. An exception in one item drops only
 * that item and logs it; zones, beams and zone-making shells also send an end message and clear
 * retained state.
 */
using System;
using System.Collections.Generic;
using Enemies;
using ForgeCore;
using ForgeOrdnance;
using GameData;
using UnityEngine;
using Player;

namespace ForgeOrdnanceArsenal;

internal static class Strikes
{
    /// <summary>
    /// Resend interval for beam state when the beam is still now and was still at the previous
    /// send; otherwise BeamMoveSendSeconds is used.
    /// </summary>
    private const float BeamSendSeconds = 0.40f;
    /// <summary>
    /// Horizontal distance within which the beam base hurts its target; height is ignored, because
    /// Flat drops y.
    /// </summary>
    private const float BeamHitRadius = 1.5f;
    /// <summary>
    /// Delay between target scans once the beam is cutting.
    /// </summary>
    private const float BeamScanSeconds = 0.2f;
    private const float BeamMoveSendSeconds = 0.2f;
    /// <summary>
    /// Passed to Targeting.NearestReachable as its path budget when a beam picks a new target.
    /// </summary>
    private const int BeamPathBudget = 6;
    /// <summary>
    /// How long BeamReach refuses an enemy whose route ran into a wall.
    /// </summary>
    private const float BeamBlockedSeconds = 1f;
    /// <summary>
    /// Stamped into each Call at Start and sent in beam records and BeamEnd; Clear replaces it, so
    /// beams begun before and after a Clear carry different values.
    /// </summary>
    private static Guid _generation = Guid.NewGuid();
    /// <summary>
    /// Live items. Tick walks each list backward so that RemoveAt(i) does not skip the next entry.
    /// </summary>
    private static readonly List<Shell> Shells = new();
    private static readonly List<Zone> Zones = new();
    private static readonly List<Beam> Beams = new();
    /// <summary>
    /// Data of one throw, shared by every shell and zone it produces. Summoner and ThrowId key the
    /// data and retained state sent for it, and Source is passed as the damage source only while
    /// Alive returns it.
    /// </summary>
    private sealed class Call
    {
        internal StrikeSpec Spec;
        internal ulong Summoner;
        internal uint ThrowId;
        internal Guid Generation;
        internal PlayerAgent Source;
        internal Vector3 Landing;
    }

    /// <summary>
    /// Launched makes the client announcement happen once; Target is set only for hunter shells.
    /// </summary>
    private sealed class Shell { internal Call Call; internal Vector3 Impact; internal float LaunchAt, ImpactAt;
        internal bool Launched; internal EnemyAgent Target; }
    /// <summary>
    /// EndsAt and NextTick are filled in when the zone starts, not when it is planned, so the
    /// duration counts from the start.
    /// </summary>
    private sealed class Zone
    { internal Call Call; internal Vector3 Centre; internal float StartsAt, EndsAt, NextTick; internal bool Started; }

    /// <summary>
    /// Only queues items; nothing is sent here, and the first messages go out from Tick.
    /// </summary>
    internal static void Start(OrdnanceExecution e)
    {
        StrikeSpec spec = (StrikeSpec)e.Parameters;
        float now = Time.time;
        Call call = new()
        {
            Generation = _generation,
            Spec = spec, Summoner = e.SummonerLookup, ThrowId = e.ThrowId,
            Source = e.Summoner, Landing = e.Position
        };
        switch (spec.Kind)
        {
            case StrikeKind.Beam:
            {
                Vector3 top = Top(e.Position);
                // The beam starts cutting when its charge ends, and its duration counts from then.
                float active = now + StrikeTiming.BeamChargeSeconds;
                // NextSend = now makes the first Tick send the beam's state at once, during the
                // charge; NextTick and NextScan wait until the charge ends.
                Beams.Add(new Beam
                {
                    Call = call, Top = top, Route = new BeamRoute(e.Position.x, e.Position.y, e.Position.z),
                    Floor = e.Position.y,
                    Started = now, ActiveAt = active, EndsAt = active + spec.Duration, NextTick = active, NextSend = now,
                    NextScan = active, LastStep = now
                });
                break;
            }
            case StrikeKind.Hunter:
            {
                // Aims at the enemy Targeting.Largest picks among those within Spread, by maximum
                // health and distance; the impact is fixed on the ground below it now and does not
                // follow it.
                EnemyAgent victim = LargestNear(e.Position, spec.Spread);
                Vector3 impact = victim != null ? Ground(victim.Position) : e.Position;
                Shells.Add(new Shell { Call = call, Impact = impact, LaunchAt = now,
                    ImpactAt = now + StrikeTiming.FallSeconds, Target = victim });
                break;
            }
            default:
            {
                // Each planned offset is in the throw's frame: Right along x, Forward along z,
                // turned by the throw rotation and then dropped to the floor. For example, Right 0
                // and Forward 4 with no rotation land 4 units along world z.
                foreach (PlannedShell p in StrikePlan.Build(spec, StrikePlan.Seed(e.SummonerLookup, e.ThrowId)))
                {
                    Vector3 local = new(p.Right, 0, p.Forward);
                    // The centre shell keeps the exact throw position and skips Ground.
                    Vector3 impact = p.Right == 0 && p.Forward == 0
                        ? e.Position : Ground(e.Position + e.Rotation * local);
                    Shells.Add(new Shell { Call = call, Impact = impact, LaunchAt = now + p.Time,
                        ImpactAt = now + p.Time + StrikeTiming.FallSeconds });
                }
                break;
            }
        }
    }

    /// <summary>
    /// Advances shells, then zones, then beams, all against the same now; zones appended by impacts
    /// in this call are seen by the zone loop, which runs afterward.
    /// </summary>
    internal static void Tick(float now)
    {
        // Incoming shells: one round from the sky, announced to every client.
        for (int i = Shells.Count - 1; i >= 0; i--)
        {
            Shell s = Shells[i];
            try
            {
                if (!s.Launched && now >= s.LaunchAt)
                {
                    s.Launched = true;
                    StrikeKind kind = s.Call.Spec.Kind;
                    // A late frame shortens the announced fall: a launch due at 10.0 with a
                    // 2-second fall but ticked at 10.1 announces 1.9, so clients still see it land
                    // at 12.0.
                    float fall = Math.Max(0f, s.ImpactAt - now);
                    // Gas and stasis shells announce their zone radius; every other kind announces
                    // its blast radius.
                    bool area = kind == StrikeKind.Gas || kind == StrikeKind.Stasis;
                    ShellRecord shell = new(StrikePlan.Look(kind), kind, s.Impact.x, s.Impact.y, s.Impact.z,
                        Top(s.Impact).y, fall, area ? s.Call.Spec.ZoneRadius : s.Call.Spec.BlastRadius);
                    Send(s.Call, DataTag.Shell, Wire.Shell(in shell));
                }
                // If the frame arrives after ImpactAt, the shell is announced with a fall of 0 and
                // hits in the same pass.
                if (now < s.ImpactAt) continue;
                Impact(s, now);
                Shells.RemoveAt(i);
            }
            catch (Exception ex)
            {
                Shells.RemoveAt(i);
                StrikeKind k = s.Call.Spec.Kind;
                // Zone-making kinds also send ZoneEnd and clear retained state for the throw.
                if (k is StrikeKind.Gas or StrikeKind.Incendiary or StrikeKind.Stasis)
                    End(s.Call, DataTag.ZoneEnd);
                Plugin.Error(s.Call.Spec.Kind + " shell of throw " + s.Call.ThrowId +
                             " failed: " + ex);
            }
        }

        for (int i = Zones.Count - 1; i >= 0; i--)
        {
            Zone z = Zones[i];
            try
            {
                if (!z.Started)
                {
                    if (now < z.StartsAt)
                        continue;
                    z.Started = true;
                    // The duration counts from the actual start. A duration of 0 ends the zone in
                    // this same pass, right after StartZone has sent it.
                    z.EndsAt = now + z.Call.Spec.Duration;
                    z.NextTick = now;
                    // StartZone throws when the host cannot retain state; the catch below then
                    // drops and ends the zone.
                    StartZone(z, now);
                }
                if (now >= z.EndsAt)
                {
                    Zones.RemoveAt(i);
                    End(z.Call, DataTag.ZoneEnd);
                    continue;
                }

                // Stasis does no damage here; its effect is the slow carried in the zone record.
                if (z.Call.Spec.Kind == StrikeKind.Stasis)
                    continue;

                // Catches up missed ticks: with Tick 0.5, NextTick 10.0 and now 11.2, Burn runs
                // for 10.0, 10.5 and 11.0, which leaves NextTick at 11.5.
                while (now >= z.NextTick)
                {
                    z.NextTick += z.Call.Spec.Tick;
                    VanillaCombat.Burn(z.Centre, z.Call.Spec.ZoneRadius,
                        z.Call.Spec.TickDamage, Alive(z.Call.Source));
                }
            }
            catch (Exception ex)
            {
                Zones.RemoveAt(i);
                End(z.Call, DataTag.ZoneEnd);
                Plugin.Error(z.Call.Spec.Kind + " area of throw " + z.Call.ThrowId +
                             " failed: " + ex);
            }
        }

        for (int i = Beams.Count - 1; i >= 0; i--)
        {
            Beam b = Beams[i];
            try
            {
                // The end check comes first, so a beam neither moves nor hits in the pass where it
                // expires.
                if (now >= b.EndsAt) { Beams.RemoveAt(i); End(b.Call, DataTag.BeamEnd); continue; }
                BeamMove(b, now);
                // Same catch-up as zones; BeamTick decides for itself whether the target is hit.
                while (now >= b.NextTick) { b.NextTick += b.Call.Spec.Tick; BeamTick(b); }
            }
            catch (Exception ex)
            {
                Beams.RemoveAt(i);
                End(b.Call, DataTag.BeamEnd);
                Plugin.Error("Cutting beam of throw " + b.Call.ThrowId + " failed: " + ex);
            }
        }
    }
    // Reused scan scratch.

    private static readonly float[] HealthBuffer = new float[256];
    /// <summary>
    /// Shared by LargestNear and PickReachable. A scan uses at most 256 enemies and ignores the
    /// rest.
    /// </summary>
    private static readonly float[] DistanceBuffer = new float[256];
    private static readonly float[] ScratchBuffer = new float[256];
    private static readonly EnemyAgent[] Candidates = new EnemyAgent[256];
    /// <summary>
    /// Receives the corners from Level.TryRoute before they are copied into a BeamRoute.
    /// </summary>
    private static readonly Vector3[] RouteCorners = new Vector3[BeamRoute.Capacity];
    private static void Impact(Shell s, float now)
    {
        StrikeSpec spec = s.Call.Spec;
        switch (spec.Kind)
        {
            case StrikeKind.Gas:
            case StrikeKind.Stasis:
                PlanZone(s.Call, s.Impact, now);
                break;
            case StrikeKind.Incendiary:
                // A fireball: instant damage AND a lingering burn zone.
                Combat.Explode(s.Impact, spec.BlastRadius, spec.Damage, spec.Force);
                PlanZone(s.Call, s.Impact, now);
                break;
            case StrikeKind.Hunter:
            {
                EnemyAgent victim = s.Target;
                // The chosen enemy takes Damage directly only if it still exists and lives; the
                // blast around it then uses TickDamage, not Damage.
                if (victim != null && !victim.WasCollected && victim.Alive)
                    Combat.ExplosionDamage(victim.Damage, spec.Damage, s.Impact, Vector3.up * spec.Force);
                Combat.Explode(s.Impact, spec.BlastRadius, spec.TickDamage, spec.Force);
                break;
            }
            default:
                // Every other shell: one explosion.
                Combat.Explode(s.Impact, spec.BlastRadius, spec.Damage, spec.Force);
                break;
        }
    }

    /// <summary>
    /// Only sets the start time; the zone sends nothing until Tick starts it.
    /// </summary>
    private static void PlanZone(Call call, Vector3 centre, float now)
        => Zones.Add(new Zone
        {
            Call = call, Centre = centre, StartsAt = now + StrikeTiming.ZoneStartDelay(call.Spec.Kind),
        });

    /// <summary>
    /// Sends the zone as retained state through State; every kind but stasis passes a slow of 1.
    /// </summary>
    private static void StartZone(Zone zone, float now)
    {
        Call call = zone.Call;
        Vector3 c = zone.Centre;
        StrikeSpec spec = call.Spec;
        // Only stasis slows.
        float slow = spec.Kind == StrikeKind.Stasis ? spec.Slow : 1f;
        ZoneRecord record = new(spec.Kind, c.x, c.y, c.z, spec.ZoneRadius, spec.Duration, slow);
        State(call, DataTag.Zone, Wire.Zone(in record));
    }

    /// <summary>
    /// Uses the enemy's aim target when it has one, otherwise one unit above its position.
    /// </summary>
    private static Vector3 AimPoint(EnemyAgent enemy)
        => enemy.AimTarget != null ? enemy.AimTarget.position : enemy.Position + Vector3.up;

    /// <summary>
    /// Resets route, then fills it with the level path corners toward the enemy, limited to
    /// maxLength. Returns false when Level.TryRoute finds no path or route.Add rejects a corner.
    /// </summary>
    private static bool TryRoute(Vector3 from, EnemyAgent enemy, float maxLength, BeamRoute route)
    {
        route.Begin();
        if (!Level.TryRoute(from, enemy.Position, maxLength, RouteCorners, out int corners))
            return false;
        for (int i = 0; i < corners; i++)
            if (!route.Add(RouteCorners[i].x, RouteCorners[i].y, RouteCorners[i].z))
                return false;
        return true;
    }

    /// <summary>
    /// Collects enemies within Spread with their squared distances and lets NearestReachable test
    /// them through BeamReach. Each successful test builds its route into b.Route, so the route is
    /// written during selection rather than afterward.
    /// </summary>
    private static EnemyAgent PickReachable(Beam b, Vector3 here, float now)
    {
        ReadOnlySpan<EnemyAgent> nearby = ForgeCore.Enemies.Near(here, b.Call.Spec.Spread);
        int count = Math.Min(nearby.Length, DistanceBuffer.Length);
        for (int i = 0; i < count; i++)
        {
            Candidates[i] = nearby[i];
            DistanceBuffer[i] = (nearby[i].Position - here).sqrMagnitude;
        }
        BeamReach reach = new() { Beam = b, Here = here, Now = now };
        int selected = Targeting.NearestReachable(DistanceBuffer.AsSpan(0, count), ScratchBuffer,
            BeamPathBudget, ref reach);
        EnemyAgent target = selected < 0 ? null : Candidates[selected];
        // Drops the enemy references so the static array holds none between scans.
        Array.Clear(Candidates, 0, count);
        // With no target the route is reset, so the beam stands still.
        if (target == null) b.Route.Begin();
        return target;
    }

    private static void BeamMove(Beam b, float now)
    {
        StrikeSpec spec = b.Call.Spec;
        // dt is clamped to 0.1 s, so after a long frame the beam moves at most Speed × 0.1 in one
        // step.
        float dt = Math.Clamp(now - b.LastStep, 0f, 0.1f);
        b.LastStep = now;
        bool cutting = now >= b.ActiveAt;
        Vector3 here = new(b.Route.X, b.Floor, b.Route.Z);
        EnemyAgent target = b.Target;
        bool gone = target != null &&
                    (target.WasCollected || !target.Alive);
        // Not cutting yet: the fuse line holds still until lit. A pack under a shaft must
        // not bleed before the beam exists to cut anything.
        if (cutting && (gone || now >= b.NextScan))
        {
            // Target choice is rerouting work, so it sits on a slower
            // cadence instead of running every server frame.
            b.NextScan = now + BeamScanSeconds;
            // Keeps the current target while a route to it can still be built. A missing, dead or
            // unroutable target triggers a new pick, which also forces an immediate send.
            if (target == null || gone || !TryRoute(here, target, spec.Spread, b.Route))
            {
                target = b.Target = PickReachable(b, here, now);
                b.NextSend = now;
            }
        }

        if (cutting && target != null)
        {
            BeamBlocker blocker = default;
            if (b.Route.Step(spec.Speed * dt, ref blocker) == RouteStep.Blocked)
            {
                // Stop dead at the wall, stand here, and treat that
                // target as unreachable for a beat so the step after
                // picks among the remaining reachable enemies rather
                // than colliding with it again.
                b.Blocked = target;
                b.BlockedUntil = now + BeamBlockedSeconds;
                b.Target = target = null;
                b.Route.Begin();
                b.NextScan = now;
                b.NextSend = now;
            }
        }
        else
        {
            // Not cutting, or nothing reachable: not moving.
            b.Route.Moved = 0f;
        }

        // Floor and Top are refreshed only on send frames, so between sends BeamTick uses the
        // floor height from the last send.
        if (now < b.NextSend) return;

        Vector3 floor = Ground(new Vector3(b.Route.X, b.Floor, b.Route.Z));
        b.Floor = floor.y; // along-route corners give no floor of their own
        b.Route.Y = floor.y;
        b.Top = Top(floor);
        bool moving = b.Route.Moved > 0f;
        // WasMoving keeps the fast cadence for one more send after stopping, so a stop is reported
        // within 0.2 s.
        b.NextSend = now + ((moving || b.WasMoving) ? BeamMoveSendSeconds : BeamSendSeconds);
        b.WasMoving = moving;
        BeamRecord record = new(b.Call.Generation, b.Top.x, b.Top.y, b.Top.z,
            floor.x, floor.y, floor.z, target != null);
        State(b.Call, DataTag.Beam, Wire.Beam(in record));
    }

    private static float Flat(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Hurts only a living target within 1.5 horizontally of the beam base whose aim point the base
    /// can see; an enemy 1.2 across and 5 above still counts.
    /// </summary>
    private static void BeamTick(Beam b)
    {
        EnemyAgent target = b.Target;
        if (target == null || target.WasCollected || !target.Alive) return;

        Vector3 beamBase = new(b.Route.X, b.Floor, b.Route.Z);
        if (Flat(target.Position, beamBase) > BeamHitRadius || !Level.HasSight(beamBase, AimPoint(target))) return;

        Vector3 aim = AimPoint(target);
        // Damage direction runs from the column top down to the aim point.
        Vector3 dir = (aim - b.Top).normalized;
        Combat.BulletDamage(target.Damage, b.Call.Spec.TickDamage,
            Alive(b.Call.Source), aim, dir, -dir);
    }

    /// <summary>
    /// Returns the player only while it is non-null and not collected; otherwise damage goes out
    /// with no source.
    /// </summary>
    private static PlayerAgent Alive(PlayerAgent player)
        => player != null && !player.WasCollected ? player : null;

    // If the host refuses to retain state, the effect is cancelled and closed.
    private static void Send(Call call, DataTag tag, byte[] data)
        => OrdnanceApi.SendData(StrikeSpec.TypeName, call.Summoner, call.ThrowId, (byte)tag, data);

    private static void State(Call call, DataTag tag, byte[] data)
    {
        // Called only from inside Tick's try blocks, through StartZone and BeamMove, so a refusal
        // drops that one item there.
        if (OrdnanceApi.SendState(StrikeSpec.TypeName, call.Summoner, call.ThrowId, (byte)tag, data)) return;
        throw new InvalidOperationException(
            "The host could not retain " + tag + " state for late joiners; effect cancelled.");
    }

    private static void End(Call call, DataTag tag)
    {
        // Only BeamEnd carries a payload, the 16 bytes of the beam's generation; ZoneEnd is empty.
        // ClearState then removes the retained state.
        Send(call, tag, tag == DataTag.BeamEnd ? call.Generation.ToByteArray() : Array.Empty<byte>());
        OrdnanceApi.ClearState(StrikeSpec.TypeName, call.Summoner, call.ThrowId);
    }

    /// <summary>
    /// Returns null when no enemy lies within radius or Targeting.Largest returns a negative index.
    /// </summary>
    private static EnemyAgent LargestNear(Vector3 centre, float radius)
    {
        ReadOnlySpan<EnemyAgent> agents = ForgeCore.Enemies.Near(centre, radius);
        int count = Math.Min(agents.Length, HealthBuffer.Length);
        for (int i = 0; i < count; i++)
        {
            HealthBuffer[i] = agents[i].Damage.HealthMax;
            DistanceBuffer[i] = (agents[i].Position - centre).magnitude;
        }
        int winner = Targeting.Largest(HealthBuffer.AsSpan(0, count), DistanceBuffer.AsSpan(0, count));
        return winner < 0 ? null : agents[winner];
    }
    // The player is never a floor; geometry is.

    internal static Vector3 Ground(Vector3 point)
    {
        // Looks for a ceiling up to 3 above, then searches down from just under it. With a ceiling
        // 1.2 above, rise is 1.05 and the search reaches 10.05 down; with no ceiling it starts 3
        // above. When no floor is found, the point is returned unchanged.
        float rise = 3f;
        if (Physics.Raycast(point + Vector3.up * 0.1f, Vector3.up, out RaycastHit hit, 2.9f,
                LayerManager.MASK_WORLD))
            rise = Math.Max(0.1f, hit.point.y - point.y - 0.15f);

        return Level.FloorBelow(point + Vector3.up * rise, rise + 9f, out RaycastHit hitFloor)
            ? hitFloor.point
            : point;
    }
    // Column top seen from the impact, for the beam's render.

    internal static Vector3 Top(Vector3 impact)
    {
        // Casts up to 40 units from half a unit above the impact, ignoring triggers. A hit 12
        // above puts the top 15 above; no hit puts it 30 above.
        if (!Physics.Raycast(impact + Vector3.up * 0.5f, Vector3.up, out RaycastHit hit, 40f,
                LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
            return impact + Vector3.up * 30f;

        return new Vector3(impact.x, hit.point.y + 3f, impact.z);
    }

    internal static void Clear()
    {
        // Lists are emptied without any end messages.
        _generation = Guid.NewGuid();
        Shells.Clear(); Zones.Clear(); Beams.Clear();
    }
    /// <summary>
    /// Route holds the beam's horizontal position and Floor its ground height. Blocked and
    /// BlockedUntil mark one enemy as unreachable after a wall stopped the beam.
    /// </summary>
    private sealed class Beam
    {
        internal Call Call;
        internal Vector3 Top;
        internal BeamRoute Route;
        internal float Floor;
        internal float Started, ActiveAt, EndsAt;
        internal float NextTick, NextSend, NextScan, LastStep, BlockedUntil;
        internal EnemyAgent Target;
        internal EnemyAgent Blocked;
        internal bool WasMoving;
    }

    /// <summary>
    /// Tests one candidate index for NearestReachable. It refuses the recently blocked enemy and
    /// needs both a route within Spread and a line of sight from here to the aim point; when sight
    /// fails, it resets the route it just built.
    /// </summary>
    private readonly struct BeamReach : IReach
    {
        internal Beam Beam { get; init; }
        internal Vector3 Here { get; init; }
        internal float Now { get; init; }

        public bool Reaches(int index)
        {
            EnemyAgent candidate = Candidates[index];
            if (ReferenceEquals(candidate, Beam.Blocked) && Now < Beam.BlockedUntil)
                return false;
            if (!TryRoute(Here, candidate, Beam.Call.Spec.Spread, Beam.Route))
                return false;
            if (Level.HasSight(Here, AimPoint(candidate)))
                return true;
            Beam.Route.Begin();
            return false;
        }
    }

    /// <summary>
    /// Lets the route ask Level.Blocked about the segment between two points.
    /// </summary>
    private readonly struct BeamBlocker : IBlocker
    {
        public bool Blocked(float ax, float ay, float az, float bx, float by, float bz) =>
            Level.Blocked(new Vector3(ax, ay, az), new Vector3(bx, by, bz));
    }
}
