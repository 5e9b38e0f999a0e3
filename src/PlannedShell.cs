using System;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Where a shell of a strike goes, as an offset from its target, and when
/// it is fired, as seconds from the start.
/// </summary>
public readonly struct PlannedShell
{
    /// <summary>Metres, on the ground.</summary>
    public readonly float Right, Forward;
    /// <summary>Seconds from the first shell.</summary>
    public readonly float Time;
    public PlannedShell(float right, float forward, float time) { Right = right; Forward = forward; Time = time; }
}

public static class StrikePlan
{
    /// <summary>
    /// The model a kind's shells are drawn with.
    /// </summary>
    public static ShellLook Look(StrikeKind kind) => kind switch
    {
        StrikeKind.Cluster => ShellLook.Bomblet,
        StrikeKind.Gas => ShellLook.Canister,
        StrikeKind.Stasis => ShellLook.Emitter,
        _ => ShellLook.Shell,
    };

    /// <summary>
    /// The shells of a strike, drawn from a seed so every client lays
    /// out the same barrage.
    /// </summary>
    public static PlannedShell[] Build(StrikeSpec spec, uint seed)
    {
        var prng = new Lcg(seed);
        switch (spec.Kind)
        {
            case StrikeKind.Precision: case StrikeKind.Incendiary: case StrikeKind.Gas: case StrikeKind.Stasis:
                return new[] { new PlannedShell(0, 0, 0) };

            case StrikeKind.Area:
            {
                var shells = new PlannedShell[spec.Shells];
                for (int i = 0; i < shells.Length; i++)
                {
                    float angle = prng.Next() * MathF.PI * 2f;
                    // The square root spreads shells evenly over the disc's area instead of
                    // bunching them at the centre.
                    float range = spec.Spread * MathF.Sqrt(prng.Next());
                    // With n shells the times are spread evenly across Duration. For example, 5
                    // shells over 4 s fire at 0, 1, 2, 3 and 4 s before jitter.
                    float even = shells.Length == 1 ? 0 : spec.Duration * i / (shells.Length - 1);
                    // The first shell is never jittered, so the barrage always opens at time 0.
                    // Later shells shift by up to 30% of Duration/n and are clamped into the
                    // window.
                    float jitter = shells.Length == 1 || i == 0 ? 0 : (prng.Next() - .5f) * spec.Duration / shells.Length * .6f;
                    // Every call to Next draws from the same sequence, so adding or reordering
                    // draws changes every client's layout together.
                    shells[i] = new(MathF.Cos(angle) * range, MathF.Sin(angle) * range, Math.Clamp(even + jitter, 0, spec.Duration));
                }
                return shells;
            }

            case StrikeKind.Creeping:
            {
                var shells = new PlannedShell[spec.Rows * spec.Shells];
                for (int row = 0; row < spec.Rows; row++)
                    for (int i = 0; i < spec.Shells; i++)
                    {
                        float across = spec.Shells == 1 ? 0 : spec.Width * ((float)i / (spec.Shells - 1) - .5f);
                        float wobble = (prng.Next() - .5f) * 1.2f;
                        // Each row moves Length metres forward and RowInterval seconds later, with
                        // up to 0.5 m and 0.25 s of noise.
                        shells[row * spec.Shells + i] = new(across + wobble, row * spec.Length + (prng.Next() - .5f), row * spec.RowInterval + prng.Next() * .25f);
                    }
                return shells;
            }

            case StrikeKind.Cluster:
            {
                var shells = new PlannedShell[spec.Shells];
                for (int i = 0; i < shells.Length; i++)
                {
                    float along = shells.Length == 1 ? 0 : spec.Length * ((float)i / (shells.Length - 1) - .5f);
                    shells[i] = new(along, (prng.Next() - .5f) * 1.5f, shells.Length == 1 ? 0 : spec.Duration * i / (shells.Length - 1));
                }
                return shells;
            }
        }
        return Array.Empty<PlannedShell>();
    }

    /// <summary>
    /// FNV-1a over the bytes of the summoner's id and the throw's.
    /// </summary>
    public static uint Seed(ulong summoner, uint throwId)
    {
        uint hash = 2166136261u;
        // The bytes are taken low byte first, so the seed does not depend on the machine's byte
        // order.
        for (int i = 0; i < 8; i++) { hash ^= (byte)(summoner >> i * 8); hash *= 16777619; }
        for (int i = 0; i < 4; i++) { hash ^= (byte)(throwId >> i * 8); hash *= 16777619; }
        return hash;
    }

    /// <summary>
    /// A fixed linear congruential generator rather than UnityEngine.Random,
    /// so the same seed gives the same sequence on every client.
    /// </summary>
    internal struct Lcg
    {
        uint _state;

        /// <summary>
        /// A zero seed is replaced by a fixed nonzero start.
        /// </summary>
        internal Lcg(uint seed) => _state = seed == 0 ? 0x9E3779B9u : seed;

        internal float Next()
        {
            _state = _state * 1664525u + 1013904223u;
            // The top 24 bits fit a float exactly, giving a value in [0, 1).
            return (_state >> 8) / 16777216f;
        }
    }
}
