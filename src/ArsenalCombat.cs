/*
 * Picks targets and fires a glue burst for the Arsenal weapons, and the three methods share no
 * state. Largest ranks one room's enemies by sight, then maximum health, then nearness. SprayGlue
 * fires a seeded, evenly spread sphere of glue shots. PickAimed ranks enemies by angle to the aim
 * and confirms the winner with a ray.
 */
using System;
using Agents;
using AIGraph;
using Enemies;
using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

static class ArsenalCombat
{
    /// <summary>
    /// Matches the 64 bits of the tried mask in PickAimed, so each considered candidate owns one
    /// bit.
    /// </summary>
    const int AimSlots = 64;

    internal static EnemyAgent Largest(Vector3 centre, float radius, AIG_CourseNode room)
    {
        if (room == null) return null;
        EnemyAgent best = null;
        var bestVisible = false;
        var bestHealth = 0f;
        var bestDistance = 0f;
        foreach (var enemy in ForgeCore.Enemies.Near(centre, radius))
        {
            if (enemy.CourseNode != room) continue;
            var visible = Level.HasSight(centre, ForgeCore.Enemies.AimPoint(enemy));
            var health = enemy.Damage.HealthMax;
            var distance = (enemy.Position - centre).sqrMagnitude;
            // Skip the enemy when the current best ranks higher: sight first, then larger
            // HealthMax, then a strictly shorter squared distance, so ties keep the earlier enemy.
            // For example, a visible 100-health enemy beats a hidden 500-health one.
            if (best != null && (visible != bestVisible ? bestVisible : health != bestHealth
                    ? health < bestHealth : distance >= bestDistance)) continue;
            best = enemy; bestVisible = visible; bestHealth = health; bestDistance = distance;
        }
        return best;
    }

    internal static void SprayGlue(PlayerAgent owner, Vector3 origin, int count,
        float minSpeed, float maxSpeed, int seed)
    {
        if (owner == null) throw new ArgumentNullException(nameof(owner));
        if (count < 1 || minSpeed <= 0f || maxSpeed < minSpeed) throw new ArgumentOutOfRangeException(nameof(count));

        var random = new System.Random(seed);
        var yaw = (float)(random.NextDouble() * Math.PI * 2);
        for (var i = 0; i < count; i++)
        {
            // Heights step evenly from near the top to near the bottom, so a count of 4 gives
            // 0.75, 0.25, -0.25 and -0.75. Ring is the matching horizontal radius, so each
            // direction has length one before it is scaled by speed.
            var height = 1f - 2f * (i + 0.5f) / count;
            var ring = Mathf.Sqrt(Mathf.Max(0f, 1f - height * height));
            // A fixed step of about 2.4 radians per shot, after a random starting yaw, spreads
            // successive directions around the sphere, and the same seed repeats the same pattern
            // and speeds.
            var around = yaw + i * 2.399963f;
            var speed = minSpeed + (maxSpeed - minSpeed) * (float)random.NextDouble();
            ProjectileManager.WantToFireGlue(owner, origin,
                new Vector3(Mathf.Cos(around) * ring, height, Mathf.Sin(around) * ring) * speed, -1f, true);
        }
    }

    /// <summary>
    /// The enemy closest to the aim direction, within the angle and reach, that a
    /// ray from the shooter actually hits. Up to three candidates are tried, best
    /// first.
    /// </summary>
    internal static EnemyAgent PickAimed(Agent shooter, Vector3 origin, Vector3 aim, float maxAngle, float reach)
    {
        if (shooter == null) throw new ArgumentNullException(nameof(shooter));

        var found = ForgeCore.Enemies.Near(origin + aim * (reach * 0.5f), reach * 0.5f + 1f);
        // Only the first AimSlots candidates are considered; more are reported
        // rather than silently dropped.
        var snapshot = Math.Min(found.Length, AimSlots);
        if (found.Length > snapshot)
            Plugin.Logger.ErrorOnce("arsenal-aim-candidates",
                $"A tracking shot looked at {snapshot} of the {found.Length} enemies in reach; the rest were not considered.");
        var tried = 0ul;
        // A candidate needs a cosine to the aim of at least this value; for example, 10 degrees
        // gives about 0.985.
        var minimum = Mathf.Cos(maxAngle * Mathf.Deg2Rad);
        var hit = default(RaycastHit);
        for (var shot = 0; shot < 3; shot++)
        {
            var slot = -1;
            var best = minimum;
            for (var i = 0; i < snapshot; i++)
            {
                if ((tried & (1ul << i)) != 0 || found[i] == null) continue;
                var delta = ForgeCore.Enemies.AimPoint(found[i]) - origin;
                var distance = delta.magnitude;
                if (distance < 0.5f || distance > reach) continue;
                var inView = Vector3.Dot(delta, aim) / distance;
                if (inView < best) continue;
                best = inView;
                slot = i;
            }
            if (slot < 0) return null;
            tried |= 1ul << slot;

            var enemy = found[slot];
            var to = ForgeCore.Enemies.AimPoint(enemy) - origin;
            // The ray runs half a metre past the aim point, and only a hit on the enemy's own
            // collider confirms it; otherwise the next pass takes the next-best untried candidate.
            if (Combat.ShooterRay(shooter, origin, to.normalized, to.magnitude + 0.5f, ref hit)
                && hit.collider != null && Combat.IsPartOf(hit.collider, enemy)) return enemy;
        }
        return null;
    }
}
