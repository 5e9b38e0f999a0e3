using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeOrdnance;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>A summoned device on the ground. Clients animate it and simulate their own instruments; the host
/// holds the simulation of record.</summary>
internal sealed class Deployable
{
    internal DeployableSpec Spec;
    internal ulong Summoner;
    internal uint ThrowId;
    internal Vector3 Position;
    internal Quaternion Rotation;
    /// <summary>
    /// Worked: arriving at 10 s with a ShellReadyDelay of 2, HeadSeconds 1.5, WorkSeconds 30 and
    /// FieldSeconds 20 gives OpenAt 10.5, ReadyAt 12, EndsAt 42 and FieldEndsAt 62.
    /// </summary>
    internal float OpenAt;   // the shell bursts here – the unit is seen for the first time
    internal float ReadyAt;  // the unit stands up and starts working (OpenAt + the rise)
    internal float EndsAt;   // bursts and walks back down (ReadyAt + its working time)
    internal float FieldEndsAt; // the host's instruments keep checking out to here (EndsAt + FieldSeconds)
    internal int Seed;
    internal uint DefinitionHash;
    internal OrdnanceShell Shell;
    internal float NextSweepFx;

    /// <summary>A floodlight's glow, held for the part of its working time the casing shows.</summary>
    internal PointLightSpec LightSpec;
    internal Articulation Art;
    internal Transform Top;
    /// <summary>
    /// Keys the held floodlight effect, so each unit holds its own.
    /// </summary>
    internal readonly int TowerKey = Fx.NewKey();
    internal List<Transform> Moving = new();
    internal int Light;
    internal Player.PlayerAgent Source; // host only
    internal AIGraph.AIG_CourseNode Node;
    internal bool Started, Ended, Laid, Rose;
    internal System.Random Rng;
    internal float NextAt;
    internal Dispenser.HostField Field;
    internal ItemReplicator FogReplicator;
    internal FogRepellerInstance FogItem;
    internal bool FogApplied;
}

internal static class Deployables
{
    /// <summary>How far the leaves fold down. Short of closing – the sealing cap stays shut.</summary>
    private const float FoldDegrees = 42f;
    /// <summary>Degrees the dish swings per second, before the unfolding scales it down again.</summary>
    private const float ScanTurn = 45f;
    /// <summary>Degrees the fan turns per second – enough that its blades read as a ring, not as spokes.</summary>
    private const float FanTurn = 720f;
    private static readonly Color Warm = new(1f, 0.94f, 0.8f);
    private static readonly Vector3 LightLift = new(0f, 0.75f, 0f);

    internal static IReadOnlyList<Deployable> All => Units;

    /// <summary>Remembers the summoner and the node where a detonation landed, keyed by throw.</summary>
    private static readonly Dictionary<(ulong, uint), HostCall> Calls = new();
    private static readonly List<Deployable> Units = new();

    private sealed class HostCall
    {
        internal Player.PlayerAgent Source;
        internal AIGraph.AIG_CourseNode Node;
    }

    /// <summary>
    /// Runs on the host for the same throw that Arrived later picks up; a null course node is
    /// rejected rather than stored.
    /// </summary>
    internal static void HostArrived(OrdnanceExecution e)
    {
        if (e.CourseNode == null)
        {
            throw new InvalidOperationException("The landing course node is gone.");
        }
        // A repeated throw key replaces the earlier record.
        Calls[(e.SummonerLookup, e.ThrowId)] = new HostCall { Source = e.Summoner, Node = e.CourseNode };
    }

    internal static void Arrived(OrdnancePresentation p)
    {
        var spec = (DeployableSpec)p.Parameters;
        float ready = Time.time + OrdnanceDelivery.ShellReadyDelay(p.Arrival, spec.Burrow);
        var unit = new Deployable
        {
            Spec = spec, Summoner = p.SummonerLookup, ThrowId = p.ThrowId, Position = p.Position,
            Rotation = p.Rotation, OpenAt = ready - spec.Burrow.HeadSeconds, ReadyAt = ready,
            EndsAt = ready + spec.WorkSeconds, FieldEndsAt = ready + spec.WorkSeconds + spec.FieldSeconds,
            Seed = unchecked((int)p.ThrowId * (int)0x9E3779B1 ^ (int)p.SummonerLookup),
            DefinitionHash = Fnv.Hash32(p.Definition.Id),
            Shell = OrdnanceDelivery.StartShell(p)
        };
        if (spec.Kind == DeployableKind.Floodlight)
        {
            unit.LightSpec = new PointLightSpec(Warm, spec.LightRadius, spec.Intensity, 0f, 0.03f);
        }
        // Only the host gets a source and node, and only when HostArrived recorded this throw
        // first; otherwise both stay null.
        if (Session.IsHost && Calls.TryGetValue((p.SummonerLookup, p.ThrowId), out var call))
        {
            unit.Source = call.Source;
            unit.Node = call.Node;
        }
        Units.Add(unit);
    }

    internal static void Tick(float now)
    {
        if (Units.Count == 0)
        {
            return;
        }
        // Walked backwards so RemoveAt does not skip the unit after a removed one.
        for (int i = Units.Count - 1; i >= 0; i--)
        {
            var u = Units[i];
            try
            {
                // A unit is retired when Step returns false or throws; a throwing unit is logged
                // and removed while the rest keep running.
                if (Step(u, now))
                {
                    continue;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.ErrorOnce($"A {u.Spec.Kind} device failed and was removed: {e}");
            }
            Retire(u);
            Units.RemoveAt(i);
        }
    }

    /// <returns>Whether the unit still persists.</returns>
    private static bool Step(Deployable u, float now)
    {
        // Before the shell bursts the unit is kept, but nothing is shown or simulated.
        if (now < u.OpenAt)
        {
            return true;
        }
        var spec = u.Spec;
        float head = u.Shell?.HeadRise ?? 0f;
        if (spec.Kind == DeployableKind.Floodlight && head > 0f && ArsenalFxSlots.Floodlight != null)
        {
            Fx.Hold(ArsenalFxSlots.Floodlight, u.TowerKey, u.Position + LightLift * spec.Scale);
        }
        var carrier = u.Shell?.Head;
        if (carrier is not null)
        {
            // Rose makes the deployment sounds play once per unit.
            if (head > 0f && !u.Rose)
            {
                u.Rose = true;
                ArsenalAudio.PlayOn(ArsenalAudio.Cue.TurretDeploy, carrier);
                if (spec.Kind == DeployableKind.Scanner) { ArsenalAudio.PlayOn(ArsenalAudio.Cue.RadarDeploy, carrier); }
                if (spec.Kind == DeployableKind.Floodlight)
                {
                    ArsenalAudio.PlayOn(ArsenalAudio.Cue.FloodOn, carrier);
                    // The fan loop stops when the working time ends, not when the unit is removed.
                    ArsenalAudio.Loop(ArsenalAudio.Cue.FloodFan, carrier, () => Time.time < u.EndsAt);
                }
            }
            Parts(u, carrier, now);
        }
        // Sweeps only inside the working window, trimmed by WorkDelay at both ends, and never
        // closer than 0.5 s apart: a Scan of 0.2 still waits 0.5 s.
        if (spec.Kind == DeployableKind.Scanner && now >= u.ReadyAt + spec.WorkDelay
            && now < u.EndsAt - spec.WorkDelay && now >= u.NextSweepFx)
        {
            u.NextSweepFx = now + System.Math.Max(0.5f, spec.Scan);
            if (carrier is not null)
            {
                ArsenalAudio.PlayOn(ArsenalAudio.Cue.RadarSweep, carrier);
            }
            ArsenalFxSlots.Play(ArsenalFxSlots.ScannerSweep, u.Position + Vector3.up * (0.5f * spec.Scale),
                Vector3.up);
        }
        if (spec.Kind == DeployableKind.Floodlight && head > 0f)
        {
            // The glow follows the casing and stops with it.
            PointLights.Hold(ref u.Light, u.Position + LightLift * spec.Scale, ref u.LightSpec, now, head);
        }
        if (spec.Kind == DeployableKind.Floodlight)
        {
            DeployableActions.ApplyFog(u, now);
        }
        if (spec.Kind == DeployableKind.Dispenser)
        {
            // Frame runs while the casing stands; once it is gone, Settle keeps the munitions
            // flying and landing.
            var body = u.Shell?.Head;
            if (body is not null)
            {
                Dispenser.Frame(u, body, now);
            }
            else
            {
                Dispenser.Settle(u, now);
            }
        }
        if (Session.IsHost)
        {
            // Host work runs from ReadyAt + WorkDelay to FieldEndsAt - WorkDelay; in the last
            // WorkDelay nothing runs, and HostEnd fires once at FieldEndsAt.
            if (now >= u.ReadyAt + spec.WorkDelay && now < u.FieldEndsAt - spec.WorkDelay)
            {
                DeployableActions.HostWork(u, now);
            }
            else if (now >= u.FieldEndsAt && !u.Ended)
            {
                u.Ended = true;
                DeployableActions.HostEnd(u);
            }
        }
        // The unit lives to the later of the casing's walk-down and the field's end: with the
        // numbers above, max(42 + 1.5, 62) = 62 s.
        return now < System.Math.Max(u.EndsAt + spec.Burrow.HeadSeconds, u.FieldEndsAt);
    }

    /// <summary>Sets the unfolding's pose from how long the unit has been at work.</summary>
    private static void Parts(Deployable u, GameObject head, float now)
    {
        if (u.Spec.Kind == DeployableKind.Dispenser)
        {
            return; // its own model, posed by the dispenser's schedule instead
        }
        if (u.Art == null)
        {
            u.Art = new Articulation(head);
            u.Moving = u.Art.Named(u.Spec.Kind == DeployableKind.Scanner ? "petal" : "fan");
            if (u.Spec.Kind == DeployableKind.Scanner)
            {
                // Top stays null when the model has no yaw part, and then the dish does not turn.
                u.Top = u.Art.Named("yaw").Count > 0 ? u.Art.Named("yaw")[0] : null;
            }
        }
        if (u.Spec.Kind == DeployableKind.Floodlight)
        {
            foreach (var fan in u.Moving)
            {
                // Angle counted from the burst and kept under 360: 1.25 s gives 900 % 360 = 180
                // degrees.
                u.Art.Turn(fan, Vector3.up, (now - u.OpenAt) * FanTurn % 360f);
            }
            return;
        }
        // Unfolds over UnfoldSeconds once the unit stands up, and folds back over the same before it ends.
        float span = u.Spec.UnfoldSeconds;
        // SmoothStep clamps, so the petals stay folded before ReadyAt and after EndsAt; a span of
        // 0 or less skips the division and opens fully. With span 2 and ReadyAt 12, at 13 s open
        // is 0.5 and the petals sit at 21 degrees.
        float open = span <= 0f ? 1f : Mathf.SmoothStep(0f, 1f,
            Mathf.Min((now - u.ReadyAt) / span, (u.EndsAt - now) / span));
        foreach (var petal in u.Moving)
        {
            u.Art.Turn(petal, Vector3.right, (1f - open) * FoldDegrees);
        }
        if (u.Top != null)
        {
            // The dish turns only once unfolded: 4 s past ReadyAt with span 2 gives 2 × 45 = 90
            // degrees.
            u.Art.Turn(u.Top, Vector3.up, Mathf.Max(0f, now - u.ReadyAt - span) * ScanTurn % 360f);
        }
    }

    private static void Retire(Deployable u)
    {
        Dispenser.Release(u);
        PointLights.Release(ref u.Light);
        if (Session.IsHost && !u.Ended)
        {
            u.Ended = true;
            // Guarded so a failing HostEnd still lets the host call be removed below.
            try { DeployableActions.HostEnd(u); }
            catch (Exception e) { Plugin.Logger.ErrorOnce($"Ending a {u.Spec.Kind} device failed: {e}"); }
        }
        Calls.Remove((u.Summoner, u.ThrowId));
    }

    /// <summary>
    /// Scene change: lights and fog are released, but HostEnd is not run for units still working.
    /// </summary>
    internal static void Clear()
    {
        foreach (var u in Units)
        {
            PointLights.Release(ref u.Light);
            try { DeployableActions.DespawnFog(u); }
            catch (Exception e) { Plugin.Logger.ErrorOnce($"Taking back a floodlight's fog repeller failed: {e}"); }
        }
        Units.Clear();
        Calls.Clear();
        DeployableActions.Clear();
    }
}
