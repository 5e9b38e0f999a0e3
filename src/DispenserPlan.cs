using System;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>How a dispenser's casing stands at one moment: the plates' opening (0 shut, 1 open), the
/// column's turn, and the lift (0 sunk into its burrow, 1 raised).</summary>
internal readonly struct DispenserPose
{
    internal readonly float Open, SpinDegrees, Lift;

    internal DispenserPose(float open, float spinDegrees, float lift)
    {
        (Open, SpinDegrees, Lift) = (open, spinDegrees, lift);
    }
}

/// <summary>
/// The dispenser's schedule, in seconds from ReadyAt, worked out from the spec alone so the host and
/// every client derive the same times. Each round: the plates open, the column spins one full turn
/// per launch while it throws the round's munitions one by one off their mounts, the plates shut,
/// and the casing sinks into its burrow to take on the next round (loaded at the bottom of the dip),
/// turning on by 360 / (Count × Rounds) so the next round's lines fall between the last's, and
/// rises again. Round 0 comes loaded. Worked: Count 6 gives a cycle of 0.4 + 6 × 0.25 + 0.4 + 1.2 =
/// 3.5 s; munition 8 (round 1, slot 2) is launched at 3.5 + 0.4 + 0.5 = 4.4 s.
/// </summary>
internal static class DispenserPlan
{
    private const float OpenSeconds = 0.4f;
    private const float Gap = 0.25f;
    private const float CloseSeconds = 0.4f;
    private const float ReloadSeconds = 1.2f;

    private static float Cycle(DeployableSpec spec) => OpenSeconds + spec.Count * Gap + CloseSeconds + ReloadSeconds;

    /// <summary>The column's turn from one round to the next.</summary>
    private static float Shift(DeployableSpec spec) => 360f / (spec.Count * spec.Rounds);

    /// <summary>The mount's angle on the column; mounts are reused round after round.</summary>
    internal static float SlotDegrees(DeployableSpec spec, int i) => i % spec.Count * 360f / spec.Count;

    /// <summary>The column's turn at munition i's launch (whole turns left out).</summary>
    internal static float LaunchSpin(DeployableSpec spec, int i) => i / spec.Count * Shift(spec);

    internal static float LoadedAt(DeployableSpec spec, int round) =>
        round == 0 ? 0f : round * Cycle(spec) - ReloadSeconds / 2f;

    internal static float LaunchAt(DeployableSpec spec, int i) =>
        i / spec.Count * Cycle(spec) + OpenSeconds + i % spec.Count * Gap;

    internal static float LandAt(DeployableSpec spec, int i) => LaunchAt(spec, i) + spec.FlightSeconds;

    internal static DispenserPose Pose(DeployableSpec spec, float t)
    {
        float cycle = Cycle(spec);
        float throwing = spec.Count * Gap;
        int round = (int)Math.Clamp(MathF.Floor(t / cycle), 0f, spec.Rounds - 1);
        float x = t - round * cycle;
        float open = x < OpenSeconds + throwing
            ? Mathf.Clamp01(x / OpenSeconds)
            : 1f - Mathf.Clamp01((x - OpenSeconds - throwing) / CloseSeconds);
        float dip = round < spec.Rounds - 1 ? Mathf.Clamp01((x - (cycle - ReloadSeconds)) / ReloadSeconds) : 0f;
        float turns = Mathf.Clamp((x - OpenSeconds) / Gap, 0f, spec.Count);
        float spin = (turns * 360f + (round + dip) * Shift(spec)) % 360f;
        float lift = 0.5f + 0.5f * Mathf.Cos(dip * 2f * Mathf.PI);
        return new DispenserPose(open, spin, lift);
    }
}
