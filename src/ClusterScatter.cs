using System;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Where the fragments of a cluster spread, as offsets on the ground
/// around the shell's arrival, drawn from a seed so every client gets
/// the same ones.
/// </summary>
public static class ClusterScatter
{
    public const int Fragments = 3;

    /// <summary>The draw's seed for one shell, and its place.</summary>
    public static uint Seed(ulong summoner, uint throwId, float x, float z) =>
        ((StrikePlan.Seed(summoner, throwId)
            ^ (uint)(int)MathF.Round(x * 100f)) * 16777619u
            ^ (uint)(int)MathF.Round(z * 100f)) * 16777619u;

    /// <summary>Fills count pairs of offsets, evenly turned around the centre.</summary>
    public static void Offsets(uint seed, int count, float radius, float[] offsets)
    {
        // Each offset takes two slots, x then z, so a count of 5 needs at least 10 floats.
        if (count < 0 || offsets.Length < count * 2) throw new ArgumentOutOfRangeException(nameof(count));
        var prng = new StrikePlan.Lcg(seed);
        // The random starting turn rotates the whole ring, and each fragment then sits about an
        // even share of a circle from the last, jittered by up to 0.35 radians either way.
        float turn = prng.Next() * MathF.PI * 2f;
        for (int i = 0; i < count; i++)
        {
            float angle = turn + i * MathF.PI * 2f / count + (prng.Next() - 0.5f) * 0.7f;
            // Each fragment lands between half the radius and the full radius from the centre.
            float spread = radius * (0.5f + 0.5f * prng.Next());
            offsets[2 * i] = MathF.Cos(angle) * spread;
            offsets[2 * i + 1] = MathF.Sin(angle) * spread;
        }
    }
}
