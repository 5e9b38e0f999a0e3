// Stand-in for ForgeOrdnance's burrowing shells (the maker's library is not available here).
// The shell, its appearance and the burrow it rises from; stepped by OrdnanceApi.Tick, timing in OrdnanceDelivery.cs.
using System;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>How a head comes out of its burrow: it rises RiseHeight at <see cref="RiseSpeed"/>, then turns to
/// its front over TurnSeconds; going down is the same backwards.</summary>
public sealed partial class BurrowSpec
{
    /// <summary>Metres per second the head rises and sinks.</summary>
    public const float RiseSpeed = 1.5f;

    /// <summary>Size of the burrow's ground ring.</summary>
    public float BaseScale { get; set; } = 1f;
    public float RiseHeight { get; set; } = 1.2f;
    public float TurnSeconds { get; set; } = 0.8f;
    public float RiseSeconds => RiseHeight / RiseSpeed;
    /// <summary>Seconds from the head starting to rise until it stands (and from starting down until it is in).</summary>
    public float HeadSeconds => RiseSeconds + TurnSeconds;
}

/// <summary>What a payload's shell looks like: its burrow, its head and how long the head works.</summary>
public sealed partial class OrdnanceShellAppearance
{
    public OrdnanceShellAppearance(BurrowSpec burrow, float workSeconds)
    {
        Burrow = burrow ?? new BurrowSpec();
        WorkSeconds = Math.Max(0f, workSeconds);
    }

    public BurrowSpec Burrow { get; }
    public float WorkSeconds { get; }
    public ModelHandle? Head { get; init; }
    public float HeadScale { get; init; } = 1f;
    /// <summary>Turns the head model so its front faces the throw's heading.</summary>
    public Quaternion HeadFront { get; init; } = Quaternion.identity;
    /// <summary>How far (0..1 of its lift) the standing head dives, by seconds since it stood.</summary>
    public Func<float, float>? Dive { get; set; }
}

/// <summary>A landed shell: its head rises out of the burrow, stands for the work time, goes back down, and the
/// shell closes (Head is null after).</summary>
public sealed partial class OrdnanceShell
{
    internal OrdnanceShell(OrdnancePresentation p, OrdnanceShellAppearance appearance, float riseAt)
    {
        ThrowId = p.ThrowId; Position = p.Position; Rotation = p.Rotation;
        Appearance = appearance;
        var burrow = appearance.Burrow;
        RiseAt = riseAt;
        ReadyAt = riseAt + burrow.HeadSeconds;
        EndsAt = ReadyAt + appearance.WorkSeconds;
        GoneAt = EndsAt + burrow.HeadSeconds;
        Head = appearance.Head?.Spawn(Position, Rotation * appearance.HeadFront, null);
        if (Head is not null) Head.transform.localScale = Vector3.one * appearance.HeadScale;
        StandIn.Trace.Write($"shell landed at {Position} (throw {ThrowId}, burrow x{burrow.BaseScale:0.##})");
    }

    public uint ThrowId { get; }
    public Vector3 Position { get; }
    public Quaternion Rotation { get; }
    public OrdnanceShellAppearance Appearance { get; }
    /// <summary>The head starts to rise.</summary>
    public float RiseAt { get; }
    /// <summary>The head stands and works.</summary>
    public float ReadyAt { get; }
    /// <summary>The head starts back down.</summary>
    public float EndsAt { get; }
    /// <summary>The head is in and the shell closes.</summary>
    public float GoneAt { get; }
    /// <summary>The head, while the shell is open (null when the appearance has none or once closed).</summary>
    public GameObject? Head { get; private set; }
    /// <summary>0 in the burrow, 1 standing; rises after RiseAt and falls after EndsAt, each over HeadSeconds.</summary>
    public float HeadRise => Rise(Time.time);

    bool _stood;

    float Rise(float t)
    {
        float seconds = Appearance.Burrow.HeadSeconds;
        if (t >= GoneAt || t < RiseAt) return 0f;
        if (seconds <= 0f) return 1f;
        return t < EndsAt ? Mathf.Clamp01((t - RiseAt) / seconds) : 1f - Mathf.Clamp01((t - EndsAt) / seconds);
    }

    /// <summary>Poses the head; false once the shell closed.</summary>
    internal bool Step(float now)
    {
        if (now >= GoneAt)
        {
            Close();
            StandIn.Trace.Write($"shell closed (throw {ThrowId})");
            return false;
        }
        if (!_stood && now >= ReadyAt)
        {
            _stood = true;
            StandIn.Trace.Write($"shell head risen (throw {ThrowId})");
        }
        if (Head is null || Head.WasCollected) return true;
        var burrow = Appearance.Burrow;
        // Up: rise, then turn. Down: turn back, then sink.
        float lift, turn;
        if (now < EndsAt)
        {
            lift = Fraction(now - RiseAt, burrow.RiseSeconds);
            turn = Fraction(now - RiseAt - burrow.RiseSeconds, burrow.TurnSeconds);
        }
        else
        {
            turn = 1f - Fraction(now - EndsAt, burrow.TurnSeconds);
            lift = 1f - Fraction(now - EndsAt - burrow.TurnSeconds, burrow.RiseSeconds);
        }
        float dive = now >= ReadyAt && now < EndsAt && Appearance.Dive is { } d ? Mathf.Clamp01(d(now - ReadyAt)) : 0f;
        Head.transform.SetPositionAndRotation(Position + Vector3.up * (burrow.RiseHeight * lift * (1f - dive)),
            Rotation * Quaternion.Euler(0f, (turn - 1f) * 90f, 0f) * Appearance.HeadFront);
        return true;
    }

    static float Fraction(float elapsed, float seconds) => seconds <= 0f ? (elapsed >= 0f ? 1f : 0f) : Mathf.Clamp01(elapsed / seconds);

    /// <summary>Removes the head.</summary>
    internal void Close()
    {
        if (Head is not null && !Head.WasCollected) UnityEngine.Object.Destroy(Head);
        Head = null;
    }
}
