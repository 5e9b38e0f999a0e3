/*
 * Holds fixed strike timing constants and the delay before each kind's zone begins.
 */
namespace ForgeOrdnanceArsenal;

public static class StrikeTiming
{
    public const float FallSeconds = 1.8f;
    public const float DebrisDelay = 0.5f;
    public const float IgniteDelay = 0.2f;
    public const float BeamChargeSeconds = 1.5f;

    /// <summary>
    /// Incendiary and Gas wait 0.8, Stasis waits 1.0, and every other kind has no delay.
    /// </summary>
    public static float ZoneStartDelay(StrikeKind kind) =>
        kind switch
        {
            StrikeKind.Incendiary or StrikeKind.Gas => 0.8f,
            StrikeKind.Stasis => 1.0f,
            _ => 0f,
        };
}
