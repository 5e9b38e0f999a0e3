// Stand-in for UnityEngine's physics queries against the stand-in level: one flat floor at y = 0 and the enemies' spheres.
using System;

namespace UnityEngine;

public partial struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public static partial class Physics
{
    /// <summary>The collider of the level's floor (world layer).</summary>
    internal static readonly Collider Floor = new GameObject("floor").AddComponent<Collider>();

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var d = end - start;
        return Raycast(start, d, out _, d.magnitude, layerMask, queryTriggerInteraction);
    }

    /// <summary>Sweeps a sphere along a ray; the nearest floor or enemy hit within maxDistance wins.</summary>
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        var dir = direction.normalized;
        if (dir.sqrMagnitude < 0.5f) return false;
        float best = float.PositiveInfinity;
        // The floor is seen from above only.
        if ((layerMask & LayerManager.MASK_WORLD) != 0 && dir.y < 0f && origin.y - radius >= 0f)
        {
            float t = (origin.y - radius) / -dir.y;
            if (t <= maxDistance)
            {
                best = t;
                var centre = origin + dir * t;
                hitInfo = new RaycastHit { point = new Vector3(centre.x, 0f, centre.z), normal = Vector3.up, distance = t, collider = Floor };
            }
        }
        if ((layerMask & LayerManager.MASK_ENEMY_DAMAGABLE) != 0)
            foreach (var enemy in StandIn.World.Enemies)
            {
                if (enemy.WasCollected || !enemy.Alive || enemy.Collider is null) continue;
                var c = enemy.Position + Vector3.up;
                float r = Enemies.EnemyAgent.Radius + radius;
                var oc = origin - c;
                float b = Vector3.Dot(oc, dir), q = oc.sqrMagnitude - r * r;
                float disc = b * b - q;
                if (disc < 0f) continue;
                float t = -b - MathF.Sqrt(disc);
                // A ray or sphere that starts inside an enemy's sphere hits it at distance 0 in
                // this stub. Unity's Raycast and SphereCast do not report colliders they start
                // inside.
                if (t < 0f) t = q <= 0f ? 0f : float.PositiveInfinity;
                if (t > maxDistance || t >= best) continue;
                best = t;
                var at = origin + dir * t;
                var n = (at - c).normalized;
                hitInfo = new RaycastHit { point = c + n * Enemies.EnemyAgent.Radius, normal = n, distance = t, collider = enemy.Collider };
            }
        return best < float.PositiveInfinity;
    }
}
