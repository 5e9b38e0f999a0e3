using System;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// The rules that choose who a defence shoots and who an escort closes
/// on, kept apart from the tick so they can be tested.
/// </summary>
public static class Targeting
{
    /// <summary>
    /// The largest health, with ties to the nearest; <c>-1</c> when
    /// there are no candidates.
    /// </summary>
    public static int Largest(ReadOnlySpan<float> healthMax, ReadOnlySpan<float> distance)
    {
        int best = -1;
        // Distance must be at least as long as healthMax. An exact tie in both keeps the earlier
        // index.
        for (int i = 0; i < healthMax.Length; i++)
            if (best < 0
                || (healthMax[i] > healthMax[best]
                    || (healthMax[i] == healthMax[best] && distance[i] < distance[best])))
                best = i;
        return best;
    }

    /// <summary>
    /// The nearest distance, the first on ties; <c>-1</c> when there
    /// are no candidates.
    /// </summary>
    public static int Nearest(ReadOnlySpan<float> distance)
    {
        int best = -1;
        for (int i = 0; i < distance.Length; i++)
            if (best < 0 || distance[i] < distance[best])
                best = i;
        return best;
    }

    /// <summary>
    /// The nearest candidate that the probe accepts, trying at most
    /// budget of them. The input is copied into the caller's scratch;
    /// refused candidates are marked with +infinity in there, not in
    /// the caller's spans.
    /// </summary>
    public static int NearestReachable<T>(ReadOnlySpan<float> distance, Span<float> scratch, int budget, ref T probe) where T : IReach
    {
        distance.CopyTo(scratch);
        // Scratch must be at least as long as distance. Only its first distance.Length entries are
        // used.
        var rest = scratch[..distance.Length];
        for (int tried = 0; tried < budget; tried++)
        {
            int next = Nearest(rest);
            // Once every remaining entry is infinite, the candidates are used up. An input
            // distance of +infinity is never tried.
            if (next < 0 || float.IsPositiveInfinity(rest[next])) return -1;
            if (probe.Reaches(next)) return next;
            // A refused candidate is given an infinite distance so it is not picked again.
            rest[next] = float.PositiveInfinity;
        }
        return -1;
    }
}
