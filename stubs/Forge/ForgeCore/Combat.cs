// Stand-in for ForgeCore's combat helpers (Combat, BlastLine, SweepQuery, VanillaCombat), over the game stand-in.
using System;
using System.Collections.Generic;
using Agents;
using Player;
using UnityEngine;
using BulletWeapon = Gear.BulletWeapon;
using EnemyAgent = Enemies.EnemyAgent;
using EnemyDamage = Enemies.EnemyDamage;

namespace ForgeCore;

/// <summary>Which enemies an area blast reaches.</summary>
public enum BlastLine
{
    /// <summary>Every live enemy in the radius, seen or not.</summary>
    Area,
}

public static partial class Combat
{
    /// <summary>A shot's settings (the plug-in keeps one for its tracking rifle).</summary>
    public sealed partial class Shot
    {
    }

    /// <summary>Where the weapon's muzzle is shown: its muzzle transform, else the eye.</summary>
    public static Vector3 ShownMuzzle(BulletWeapon weapon, Vector3 eye)
        => weapon.MuzzleAlign != null && !weapon.MuzzleAlign.WasCollected ? weapon.MuzzleAlign.position : eye;

    /// <summary>
    /// A shooter's ray against world and enemies; on a hit <paramref name="hit"/> is set. Players
    /// have no colliders here, so the shooter never blocks its own ray.
    /// </summary>
    public static bool ShooterRay(Agent shooter, Vector3 origin, Vector3 direction, float distance, ref RaycastHit hit)
    {
        if (shooter == null) throw new ArgumentNullException(nameof(shooter));
        if (!Physics.Raycast(origin, direction, out var found, distance,
                LayerManager.MASK_WORLD | LayerManager.MASK_ENEMY_DAMAGABLE, QueryTriggerInteraction.Ignore)) return false;
        hit = found;
        return true;
    }

    /// <summary>True when the collider belongs to the enemy.</summary>
    public static bool IsPartOf(Collider collider, EnemyAgent enemy)
        => collider != null && enemy != null && ReferenceEquals(collider.GetComponentInParent<EnemyAgent>(), enemy);

    /// <summary>An explosion: every live enemy in the radius, damage falling off to nothing at the edge.</summary>
    public static void Explode(Vector3 centre, float radius, float damage, float force)
        => AreaDamage(centre, radius, damage, 0f, force, BlastLine.Area, null, null);

    /// <summary>One enemy's share of an explosion.</summary>
    public static void ExplosionDamage(EnemyDamage target, float damage, Vector3 position, Vector3 force) => target.Take(damage);

    /// <summary>One bullet's damage to an enemy.</summary>
    public static void BulletDamage(EnemyDamage target, float damage, PlayerAgent? source, Vector3 point, Vector3 direction, Vector3 normal)
        => target.Take(damage);

    /// <summary>
    /// Area damage: full at the centre, <paramref name="edgeShare"/> of it at the edge, linear in
    /// between; the enemy struck directly takes the full damage.
    /// </summary>
    public static void AreaDamage(Vector3 centre, float radius, float damage, float edgeShare, float force, BlastLine line,
        PlayerAgent? source, EnemyAgent? struck)
    {
        if (!(radius > 0f) || !(damage > 0f)) return;
        var hurt = new List<(EnemyAgent Enemy, float Amount)>();
        foreach (var enemy in Enemies.Near(centre, radius))
        {
            var share = ReferenceEquals(enemy, struck) ? 1f : Mathf.Lerp(1f, edgeShare, Enemies.DistanceTo(enemy, centre) / radius);
            hurt.Add((enemy, damage * share));
        }
        if (struck != null && !struck.WasCollected && struck.Alive && !hurt.Exists(h => ReferenceEquals(h.Enemy, struck)))
            hurt.Add((struck, damage));
        foreach (var (enemy, amount) in hurt)
        {
            var push = enemy.Position - centre;
            ExplosionDamage(enemy.Damage, amount, centre, push.sqrMagnitude > 1e-6f ? push.normalized * force : Vector3.up * force);
        }
    }
}

/// <summary>The game's own area damage, as fire burns.</summary>
public static partial class VanillaCombat
{
    /// <summary>Every live enemy in the radius takes the damage.</summary>
    public static void Burn(Vector3 centre, float radius, float damage, PlayerAgent? source)
    {
        foreach (var enemy in Enemies.Near(centre, radius)) enemy.Damage.Take(damage);
    }
}

/// <summary>
/// A reusable sphere sweep that keeps up to its capacity of hits, nearest first: the floor
/// (world mask) and the enemies' spheres (enemy mask).
/// </summary>
public sealed partial class SweepQuery
{
    readonly RaycastHit[] _hits;
    int _count;

    public SweepQuery(int capacity) => _hits = new RaycastHit[Math.Max(1, capacity)];

    public RaycastHit this[int index] => index >= 0 && index < _count ? _hits[index] : throw new IndexOutOfRangeException();

    /// <summary>Sweeps a sphere of the radius along the direction; returns the number of hits kept.</summary>
    public int Cast(Vector3 origin, float radius, Vector3 direction, float distance, int layerMask, QueryTriggerInteraction triggers)
    {
        var found = new List<RaycastHit>();
        var dir = direction.normalized;
        if (dir.sqrMagnitude > 0.5f)
        {
            if ((layerMask & LayerManager.MASK_WORLD) != 0 &&
                Physics.SphereCast(origin, radius, dir, out var floor, distance, LayerManager.MASK_WORLD, triggers))
                found.Add(floor);
            if ((layerMask & LayerManager.MASK_ENEMY_DAMAGABLE) != 0)
                foreach (var enemy in StandIn.World.Enemies)
                    if (!enemy.WasCollected && enemy.Alive && enemy.Collider != null && Touch(enemy, origin, radius, dir, distance, out var hit))
                        found.Add(hit);
        }
        found.Sort((a, b) => a.distance.CompareTo(b.distance));
        _count = Math.Min(found.Count, _hits.Length);
        found.CopyTo(0, _hits, 0, _count);
        return _count;
    }

    /// <summary>Where a sphere of the radius moving along dir first touches the enemy's sphere.</summary>
    static bool Touch(EnemyAgent enemy, Vector3 origin, float radius, Vector3 dir, float distance, out RaycastHit hit)
    {
        hit = default;
        var centre = enemy.Position + Vector3.up;
        var reach = EnemyAgent.Radius + radius;
        var oc = origin - centre;
        float b = Vector3.Dot(oc, dir), c = oc.sqrMagnitude - reach * reach, disc = b * b - c;
        if (disc < 0f) return false;
        var t = c <= 0f ? 0f : -b - MathF.Sqrt(disc);
        if (t < 0f || t > distance) return false;
        var normal = (origin + dir * t - centre).normalized;
        hit = new RaycastHit { point = centre + normal * EnemyAgent.Radius, normal = normal, distance = t, collider = enemy.Collider! };
        return true;
    }
}
