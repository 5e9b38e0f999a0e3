// Stand-in for ForgeOrdnance's OrdnanceDelivery (the maker's library is not available here).
// Arrival timing, host timers, pods with weapon bays, shells and loose claimables; all of it runs on OrdnanceApi.Tick.
//
// Arrival timing (game seconds), plain constants of this stand-in:
//   throw  --BeaconSeconds 1-->  beacon lands (host Execute, peers OnBeaconLanded)
//   beacon --PodFallSeconds 2-->  pod lands (peers OnArrived)  --PodOpenSeconds 1.5-->  weapon bays open
//   beacon --ShellFallSeconds 1.5-->  shell lands (peers OnArrived)  --ShellBurrowSeconds 0.5-->  head starts to
//   rise; it stands after the burrow's HeadSeconds, works for the appearance's WorkSeconds, then goes back down
//   over HeadSeconds and the shell closes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeOrdnance;

public static partial class OrdnanceDelivery
{
    public const float BeaconSeconds = 1f;
    public const float PodFallSeconds = 2f;
    public const float PodOpenSeconds = 1.5f;
    public const float ShellFallSeconds = 1.5f;
    public const float ShellBurrowSeconds = 0.5f;

    sealed class Timer
    {
        internal float Due;
        internal long Order;
        internal bool HostOnly;
        internal Action Run = null!;
    }

    static readonly List<Timer> Timers = new();
    static long _timerOrder;
    static readonly Dictionary<(ulong, uint), OrdnancePod> Pods = new();
    static readonly HashSet<(ulong, uint)> PodsGone = new();
    static readonly Dictionary<(ulong, uint), OrdnanceShell> Shells = new();
    internal static readonly List<OrdnanceClaimable> Claimables = new();
    static readonly HashSet<(ulong, uint, int)> HostOpened = new();

    static ForgeCore.ModLog Log => OrdnanceApi.Log;

    /// <summary>Runs an action at a game time, on the first Tick at or after it.</summary>
    internal static void At(float due, Action run, bool hostOnly = false) =>
        Timers.Add(new Timer { Due = due, Order = ++_timerOrder, HostOnly = hostOnly, Run = run });

    /// <summary>Host: runs an action after some seconds (on a Tick); dropped if this peer is no longer the host
    /// by then.</summary>
    public static void HostAfter(float seconds, Action action)
    {
        if (!StandIn.World.IsHost) { Log.Error("HostAfter refused: this peer is not the host."); return; }
        At(Time.time + Math.Max(0f, seconds), action, hostOnly: true);
    }

    /// <summary>Seconds from now until a pod's weapon bays open (0 once open).</summary>
    public static float PodContentsDelay(OrdnanceArrival arrival) =>
        Math.Max(0f, arrival.LandsAt + PodOpenSeconds - Time.time);

    /// <summary>Seconds from now until a shell's head stands (landing, burrowing and the head's rise).</summary>
    public static float ShellReadyDelay(OrdnanceArrival arrival, BurrowSpec burrow) =>
        Math.Max(0f, arrival.LandsAt + ShellBurrowSeconds + burrow.HeadSeconds - Time.time);

    /// <summary>The throw's pod, landed at its position (the same pod when asked again); null once the host
    /// reported it empty.</summary>
    public static OrdnancePod? StartPod(OrdnancePresentation p)
    {
        var key = (p.SummonerLookup, p.ThrowId);
        if (PodsGone.Contains(key)) return null;
        if (Pods.TryGetValue(key, out var pod)) return pod;
        Pods[key] = pod = new OrdnancePod(p.SummonerLookup, p.ThrowId, p.Position, p.Rotation,
            p.Arrival.LandsAt + PodOpenSeconds);
        StandIn.Trace.Write($"pod landed at {p.Position} (throw {p.ThrowId}, {pod.WeaponBayCount} bays)");
        return pod;
    }

    /// <summary>The throw's pod while it stands, or null.</summary>
    public static OrdnancePod? FindPod(ulong summoner, uint throwId) =>
        Pods.TryGetValue((summoner, throwId), out var pod) ? pod : null;

    /// <summary>Host: the pod's contents are all gone; it lifts off and is found no more.</summary>
    public static void HostReportPodEmpty(ulong summoner, uint throwId)
    {
        if (!StandIn.World.IsHost) { Log.Error("HostReportPodEmpty refused: this peer is not the host."); return; }
        PodsGone.Add((summoner, throwId));
        if (Pods.Remove((summoner, throwId)))
            StandIn.Trace.Write($"pod of throw {throwId} empty, lifting off");
    }

    /// <summary>The throw's shell, with the head its payload's appearance gives (the same shell when asked again).</summary>
    public static OrdnanceShell StartShell(OrdnancePresentation p)
    {
        var key = (p.SummonerLookup, p.ThrowId);
        if (Shells.TryGetValue(key, out var shell)) return shell;
        var appearance = OrdnanceApi.Payload(p.Definition.Type)?.GetShellAppearance(p.Definition)
            ?? new OrdnanceShellAppearance(new BurrowSpec(), 0f);
        Shells[key] = shell = new OrdnanceShell(p, appearance, p.Arrival.LandsAt + ShellBurrowSeconds);
        return shell;
    }

    /// <summary>A claimable with no pod, at a position, open after some seconds.</summary>
    public static OrdnanceClaimable AddClaimable(ulong summoner, uint throwId, Vector3 position, float openAfter,
        ClaimableSpec spec, int bay) =>
        Add(new OrdnanceClaimable(summoner, throwId, bay, position, Time.time + Math.Max(0f, openAfter), spec));

    internal static OrdnanceClaimable Add(OrdnanceClaimable claimable)
    {
        Claimables.Add(claimable);
        StandIn.Trace.Write($"claimable added: {claimable.Name} at {claimable.Position}");
        return claimable;
    }

    /// <summary>Host: a throw's bay may now be claimed (its state went out).</summary>
    public static void HostOpenClaim(ulong summoner, uint throwId, int bay)
    {
        if (!StandIn.World.IsHost) { Log.Error("HostOpenClaim refused: this peer is not the host."); return; }
        HostOpened.Add((summoner, throwId, bay));
    }

    internal static bool IsHostOpen(OrdnanceClaimable c) => HostOpened.Contains((c.Summoner, c.ThrowId, c.Bay));

    /// <summary>Runs the timers due by now (those set while they run wait for the next tick), then the pods,
    /// claimables and shells.</summary>
    internal static void Step(float now)
    {
        var due = Timers.FindAll(t => t.Due <= now);
        if (due.Count != 0)
        {
            Timers.RemoveAll(t => t.Due <= now);
            due.Sort((a, b) => a.Due != b.Due ? a.Due.CompareTo(b.Due) : a.Order.CompareTo(b.Order));
            foreach (var timer in due)
            {
                if (timer.HostOnly && !StandIn.World.IsHost) continue;
                try { timer.Run(); }
                catch (Exception e) { Log.Error($"A delivery timer failed: {e}"); }
            }
        }
        foreach (var pod in new List<OrdnancePod>(Pods.Values)) pod.Step(now);
        foreach (var claimable in Claimables.ToArray())
        {
            try { claimable.Step(now); }
            catch (Exception e) { Log.Error($"The claimable {claimable.Name} failed: {e}"); }
        }
        foreach (var (key, shell) in new List<KeyValuePair<(ulong, uint), OrdnanceShell>>(Shells))
        {
            bool stays;
            try { stays = shell.Step(now); }
            catch (Exception e) { Log.Error($"The shell of throw {shell.ThrowId} failed: {e}"); shell.Close(); stays = false; }
            if (!stays) Shells.Remove(key);
        }
    }

    /// <summary>Pods, shells and claimables go, with no callback; at level end the timers and the host's
    /// records go too.</summary>
    internal static void Reset(bool keepTimers)
    {
        Pods.Clear();
        foreach (var shell in Shells.Values) shell.Close();
        Shells.Clear();
        Claimables.Clear();
        if (keepTimers) return;
        Timers.Clear();
        PodsGone.Clear();
        HostOpened.Clear();
    }
}

/// <summary>A landed pod: its weapon bays stand beside the landing point and open PodOpenSeconds after landing.</summary>
public sealed partial class OrdnancePod
{
    const int Bays = 2;
    /// <summary>Metres between the bays, across the throw's heading.</summary>
    const float BaySpacing = 0.9f;
    const float BayHeight = 0.5f;

    readonly OrdnanceWeaponBay[] _bays;

    internal OrdnancePod(ulong summoner, uint throwId, Vector3 position, Quaternion rotation, float opensAt)
    {
        Summoner = summoner; ThrowId = throwId; OpensAt = opensAt;
        _bays = new OrdnanceWeaponBay[Bays];
        for (int i = 0; i < Bays; i++)
            _bays[i] = new OrdnanceWeaponBay(position + rotation * Vector3.right * ((i - (Bays - 1) * 0.5f) * BaySpacing)
                + Vector3.up * BayHeight, rotation);
    }

    public ulong Summoner { get; }
    public uint ThrowId { get; }
    public float OpensAt { get; }
    public bool BaysOpen { get; private set; }
    public int WeaponBayCount => _bays.Length;

    public OrdnanceWeaponBay? WeaponBayAt(int bay) => bay >= 0 && bay < _bays.Length ? _bays[bay] : null;

    /// <summary>A claimable in one of the pod's bays, open when the bays open.</summary>
    public OrdnanceClaimable AddClaimable(int bay, ClaimableSpec spec)
    {
        if (bay < 0 || bay >= _bays.Length)
            throw new ArgumentOutOfRangeException(nameof(bay), bay, $"the pod has {_bays.Length} weapon bays");
        return OrdnanceDelivery.Add(new OrdnanceClaimable(Summoner, ThrowId, bay, _bays[bay].Position, OpensAt, spec));
    }

    internal void Step(float now)
    {
        if (BaysOpen || now < OpensAt) return;
        BaysOpen = true;
        StandIn.Trace.Write($"pod bays open (throw {ThrowId})");
    }
}

/// <summary>One weapon bay of a pod: where its content is shown.</summary>
public sealed partial class OrdnanceWeaponBay
{
    internal OrdnanceWeaponBay(Vector3 position, Quaternion rotation)
    {
        Position = position; Rotation = rotation;
    }

    public Vector3 Position { get; }
    public Quaternion Rotation { get; }

    /// <summary>Puts a look in the bay, its front turned by <paramref name="front"/>; gives the pose it took.</summary>
    public GameObject Fit(GameObject look, Quaternion front, out Vector3 position, out Quaternion rotation)
    {
        position = Position;
        rotation = Rotation * front;
        look.transform.SetPositionAndRotation(position, rotation);
        return look;
    }
}
