// Stand-in for ForgeCore's Enemies queries and slow zones, over the game stand-in's enemies.
using System;
using System.Collections.Generic;
using UnityEngine;
using EnemyAgent = Enemies.EnemyAgent;

namespace ForgeCore;

/// <summary>An enemy's alert state.</summary>
public enum EnemyAlert
{
    Calm,
    Engaged,
    Recovering,
}

public static partial class Enemies
{
    /// <summary>An enemy stands as a body from its feet to this height (the top of its sphere).</summary>
    const float BodyHeight = 1f + EnemyAgent.Radius;

    static readonly List<SlowZoneLease> Zones = new();

    /// <summary>
    /// The live enemies whose body (feet to top) comes within <paramref name="radius"/> of
    /// <paramref name="centre"/>, nearest first.
    /// </summary>
    public static ReadOnlySpan<EnemyAgent> Near(Vector3 centre, float radius)
    {
        var found = new List<(EnemyAgent Enemy, float Distance)>();
        foreach (var enemy in StandIn.World.Enemies)
        {
            if (enemy == null || enemy.WasCollected || !enemy.Alive) continue;
            var distance = DistanceTo(enemy, centre);
            if (distance <= radius) found.Add((enemy, distance));
        }
        found.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        return found.ConvertAll(f => f.Enemy).ToArray();
    }

    /// <summary>Where shots at the enemy aim: its aim target, else 1 m above its feet.</summary>
    public static Vector3 AimPoint(EnemyAgent enemy)
        => enemy.AimTarget != null ? enemy.AimTarget.position : enemy.Position + Vector3.up;

    /// <summary>An awake enemy is engaged; a sleeping one is calm.</summary>
    public static EnemyAlert Alert(EnemyAgent enemy) => enemy.Awake ? EnemyAlert.Engaged : EnemyAlert.Calm;

    /// <summary>
    /// Slows the live enemies inside a sphere by <paramref name="factor"/> (their Speed is
    /// multiplied) for <paramref name="seconds"/>; enemies entering are slowed, leaving ones restored.
    /// </summary>
    public static SlowZoneLease SlowZone(Vector3 centre, float radius, float factor, float seconds, string owner)
    {
        if (!(factor > 0f) || !float.IsFinite(factor)) throw new ArgumentOutOfRangeException(nameof(factor), factor, "must be above 0.");
        var lease = new SlowZoneLease(centre, radius, factor, Time.time + seconds, owner);
        Zones.Add(lease);
        lease.Update();
        return lease;
    }

    /// <summary>Distance from a point to the nearest point of an enemy's body.</summary>
    internal static float DistanceTo(EnemyAgent enemy, Vector3 point)
    {
        var feet = enemy.Position;
        var closest = new Vector3(feet.x, Mathf.Clamp(point.y, feet.y, feet.y + BodyHeight), feet.z);
        return (point - closest).magnitude;
    }

    /// <summary>Each frame (from <see cref="Frame.Update"/>): zones follow enemies in and out, and end.</summary>
    internal static void TickSlowZones()
    {
        foreach (var zone in Zones.ToArray())
        {
            zone.Update();
            if (!zone.Active) Zones.Remove(zone);
        }
    }
}

/// <summary>
/// A slow zone in force. Ends on Dispose or when its time is up; every enemy it slowed gets its
/// speed back then.
/// </summary>
public sealed partial class SlowZoneLease : IDisposable
{
    readonly Vector3 _centre;
    readonly float _radius, _factor, _endsAt;
    readonly string _owner;
    readonly List<EnemyAgent> _inside = new();
    bool _over;

    internal SlowZoneLease(Vector3 centre, float radius, float factor, float endsAt, string owner)
    {
        _centre = centre; _radius = radius; _factor = factor; _endsAt = endsAt; _owner = owner;
        StandIn.Trace.Write($"slow zone ({owner}) at {centre} radius {radius:0.##} speed x{factor:0.##}");
    }

    /// <summary>Enemies slowed so far (each entry into the zone counts).</summary>
    public int Slowed { get; private set; }

    /// <summary>Speed writes that did not read back.</summary>
    public int Mismatches { get; private set; }

    /// <summary>True until disposed or timed out.</summary>
    public bool Active => !_over && Time.time < _endsAt;

    public void Dispose() => End();

    internal void Update()
    {
        if (!Active) { End(); return; }
        var near = Enemies.Near(_centre, _radius);
        for (int i = _inside.Count - 1; i >= 0; i--)
            if (!Holds(near, _inside[i])) { Restore(_inside[i]); _inside.RemoveAt(i); }
        foreach (var enemy in near)
        {
            if (_inside.Contains(enemy)) continue;
            var wanted = enemy.Speed * _factor;
            enemy.Speed = wanted;
            if (enemy.Speed != wanted) { Mismatches++; continue; }
            _inside.Add(enemy);
            Slowed++;
        }
    }

    static bool Holds(ReadOnlySpan<EnemyAgent> enemies, EnemyAgent enemy)
    {
        foreach (var e in enemies) if (ReferenceEquals(e, enemy)) return true;
        return false;
    }

    void End()
    {
        if (_over) return;
        _over = true;
        foreach (var enemy in _inside) Restore(enemy);
        _inside.Clear();
        StandIn.Trace.Write($"slow zone ({_owner}) ended ({Slowed} slowed)");
    }

    void Restore(EnemyAgent enemy)
    {
        if (!enemy.WasCollected) enemy.Speed /= _factor;
    }
}
