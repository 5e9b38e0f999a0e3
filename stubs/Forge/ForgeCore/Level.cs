// Stand-in for ForgeCore's Level queries, against the game stand-in's physics (one flat floor at y = 0).
using Player;
using UnityEngine;

namespace ForgeCore;

public static partial class Level
{
    /// <summary>True when no world geometry lies between the two points.</summary>
    public static bool HasSight(Vector3 from, Vector3 to) => !Blocked(from, to);

    /// <summary>True when world geometry lies between the two points.</summary>
    public static bool Blocked(Vector3 from, Vector3 to)
        => Physics.Linecast(from, to, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore);

    /// <summary>The floor straight below a point, within a distance.</summary>
    public static bool FloorBelow(Vector3 from, float distance, out RaycastHit hit)
        => Physics.Raycast(from, Vector3.down, out hit, distance, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore);

    /// <summary>
    /// A walkable route no longer than <paramref name="maxLength"/>: its corners, ending at
    /// <paramref name="to"/>. The level is open, so a route is the straight line when nothing blocks it.
    /// </summary>
    public static bool TryRoute(Vector3 from, Vector3 to, float maxLength, Vector3[] corners, out int count)
    {
        count = 0;
        if (corners.Length == 0 || (to - from).magnitude > maxLength || Blocked(from, to)) return false;
        corners[0] = to;
        count = 1;
        return true;
    }

    /// <summary>The agent of the player with this session lookup, when present.</summary>
    public static PlayerAgent? PlayerByLookup(ulong lookup)
    {
        foreach (var agent in StandIn.World.Players)
            if (agent != null && !agent.WasCollected && agent.Owner?.Lookup == lookup) return agent;
        return null;
    }
}
