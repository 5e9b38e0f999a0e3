// Stand-in for ForgeOrdnance's sentry turret looks and arrival sounds (the maker's library is not available here).
//
// Host side: OrdnanceTurrets.Deploy(lookId, at) places a sentry through StandIn.World.PlaceSentry. With a
// registered look it wears the look's model: Deployed is raised at once (the raise begins), Online when the
// head has risen and turned (the look's Burrow.HeadSeconds later, on OrdnanceApi.Tick), and while it stands its
// look sweeps ScanDegrees to each side every ScanSeconds. OrdnanceTurrets.Expire(sentry) raises Expiring and
// takes the look off. A look nobody registered gives the sentry no look and no events.
using System;
using System.Collections.Generic;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>How a turret look moves (degrees, seconds, metres).</summary>
public sealed partial class TurretMotionSpec
{
    public float ScanDegrees { get; init; }
    public float ScanSeconds { get; init; }
    public float Recoil { get; init; }
    public float Kick { get; init; }
    public float MaxRecoil { get; init; }
    public float RecoilReturn { get; init; }
    public float BarrelSpin { get; init; }
    public float BarrelRecoil { get; init; }
}

/// <summary>A turret look: its model's scale, the burrow it rises from and its motion.</summary>
public sealed partial class TurretLookSpec
{
    public float WorldScale { get; init; } = 1f;
    public BurrowSpec Burrow { get; init; } = new();
    public TurretMotionSpec Motion { get; init; } = new();
}

public static partial class OrdnanceTurrets
{
    sealed class Look
    {
        internal string Id = "";
        internal ModelHandle Model = null!;
        internal TurretLookSpec Spec = null!;
    }

    sealed class Worn
    {
        internal Look Look = null!;
        internal SentryGunInstance Sentry = null!;
        internal GameObject? Body;
        internal float OnlineAt;
        internal bool Online;
    }

    static readonly Dictionary<string, Look> Looks = new(StringComparer.Ordinal);
    static readonly Dictionary<nint, Worn> Wearing = new();

    /// <summary>The raise begins: (look id, the look's transform).</summary>
    public static event Action<string, Transform>? Deployed;
    /// <summary>Risen and working: (look id, sentry, the look's transform).</summary>
    public static event Action<string, SentryGunInstance, Transform>? Online;
    /// <summary>The sentry's end: (look id, sentry, where it stood).</summary>
    public static event Action<string, SentryGunInstance, Vector3>? Expiring;

    /// <summary>Keeps a look; an empty id, a missing model or an id already registered is refused (logged).</summary>
    public static bool RegisterLook(string id, ModelHandle model, TurretLookSpec spec)
    {
        string? refusal = string.IsNullOrWhiteSpace(id) ? "the id is empty"
            : model is null ? "its model is missing"
            : Looks.ContainsKey(id) ? "it is already registered" : null;
        if (refusal is not null)
        {
            OrdnanceApi.Log.Error($"Turret look '{id}' refused: {refusal}.");
            return false;
        }
        Looks[id] = new Look { Id = id, Model = model!, Spec = spec ?? new TurretLookSpec() };
        return true;
    }

    /// <summary>The look a standing sentry wears.</summary>
    public static bool TryLook(SentryGunInstance sentry, out string lookId)
    {
        if (sentry is not null && !sentry.WasCollected && Wearing.TryGetValue(sentry.Pointer, out var worn))
        {
            lookId = worn.Look.Id;
            return true;
        }
        lookId = "";
        return false;
    }

    /// <summary>Host side: places a sentry at a point wearing a look (none when the look is not registered).</summary>
    public static SentryGunInstance Deploy(string lookId, Vector3 at)
    {
        var sentry = StandIn.World.PlaceSentry(at);
        if (!Looks.TryGetValue(lookId, out var look))
        {
            StandIn.Trace.Write($"sentry at {at} has no look ({lookId} is not registered)");
            return sentry;
        }
        var root = sentry.gameObject.transform;
        var body = look.Model.Spawn(root.position, root.rotation, root);
        if (body is not null) body.transform.localScale = Vector3.one * look.Spec.WorldScale;
        var worn = new Worn { Look = look, Sentry = sentry, Body = body, OnlineAt = Time.time + look.Spec.Burrow.HeadSeconds };
        Wearing[sentry.Pointer] = worn;
        StandIn.Trace.Write($"sentry deployed wearing {lookId}");
        Deployed?.Invoke(lookId, body?.transform ?? root);
        return sentry;
    }

    /// <summary>Host side: the sentry's end; its look is taken off after Expiring.</summary>
    public static void Expire(SentryGunInstance sentry)
    {
        if (!Wearing.TryGetValue(sentry.Pointer, out var worn)) return;
        var at = sentry.gameObject.transform.position;
        StandIn.Trace.Write($"sentry wearing {worn.Look.Id} expiring");
        Expiring?.Invoke(worn.Look.Id, sentry, at);
        Wearing.Remove(sentry.Pointer);
        if (worn.Body is { WasCollected: false } body) UnityEngine.Object.Destroy(body);
    }

    /// <summary>Raises Online for risen looks and sweeps the standing ones.</summary>
    internal static void Step(float now)
    {
        foreach (var worn in new List<Worn>(Wearing.Values))
        {
            if (worn.Sentry.WasCollected) { Wearing.Remove(worn.Sentry.Pointer); continue; }
            if (!worn.Online && now >= worn.OnlineAt)
            {
                worn.Online = true;
                StandIn.Trace.Write($"sentry wearing {worn.Look.Id} online");
                Online?.Invoke(worn.Look.Id, worn.Sentry, worn.Body?.transform ?? worn.Sentry.gameObject.transform);
            }
            var motion = worn.Look.Spec.Motion;
            if (worn.Online && worn.Body is { WasCollected: false } body && motion.ScanSeconds > 0f)
            {
                float yaw = motion.ScanDegrees * MathF.Sin((now - worn.OnlineAt) * 2f * MathF.PI / motion.ScanSeconds);
                body.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            }
        }
    }

    /// <summary>Level end: every look comes off (no event).</summary>
    internal static void Reset()
    {
        foreach (var worn in Wearing.Values)
            if (worn.Body is { WasCollected: false } body) UnityEngine.Object.Destroy(body);
        Wearing.Clear();
    }
}

/// <summary>The arrival sounds a payload may play on its own objects.</summary>
public enum OrdnanceArrivalSound { ExitOpening, ExitClosing }

public static partial class OrdnanceArrivalSounds
{
    /// <summary>Plays an arrival sound at an object (traced).</summary>
    public static void Play(OrdnanceArrivalSound sound, Transform at)
    {
        if (at is null || at.WasCollected) return;
        StandIn.Trace.Write($"arrival sound {sound} at {at.position}");
    }
}
