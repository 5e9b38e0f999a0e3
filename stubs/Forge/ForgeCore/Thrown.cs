// Stand-in for ForgeCore's Thrown path helper: the maker's library is not available here.
using UnityEngine;

namespace ForgeCore;

public static partial class Thrown
{
    /// <summary>
    /// The point at t (0..1) of a throw from <paramref name="from"/> to <paramref name="to"/> that
    /// rises <paramref name="apex"/> metres above the straight line at its middle (a parabola).
    /// </summary>
    public static Vector3 Arc(Vector3 from, Vector3 to, float apex, float t)
    {
        t = Mathf.Clamp01(t);
        return from + (to - from) * t + Vector3.up * (4f * apex * t * (1f - t));
    }
}
