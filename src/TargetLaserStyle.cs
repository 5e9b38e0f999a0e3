/*
 * Tuning for TargetLaser. The ring's size eases from RingFrom to RingTo as lock rises. Follow is
 * the smoothing rate per second, and CarrySeconds caps how far ahead the aim is carried.
 */
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// The target laser's sprites and beam tuning.
/// </summary>
sealed class TargetLaserStyle
{
    /// <summary>
    /// A null Dot falls back to the soft dot, and a null Ring means no ring.
    /// </summary>
    public SpriteSheet Dot { get; set; }
    public SpriteSheet Ring { get; set; }
    public BeamStyle Beam { get; set; } = new()
    {
        CoreWidth = 0.05f, CorePerMetre = 0.0016f, GlowWidth = 0.55f,
        CoreOpacity = 1f, GlowOpacity = 0.55f, Column = false
    };
    public float DotSize { get; set; } = 0.55f;
    public float RingFrom { get; set; } = 7f;
    public float RingTo { get; set; } = 1.6f;
    /// <summary>
    /// Zero turns off the ground marker, as a LightRange of zero turns off the light.
    /// </summary>
    public float MarkRadius { get; set; } = 0.9f;
    public float LightRange { get; set; } = 5f;
    public float LightStrength { get; set; } = 1.6f;
    public float Follow { get; set; } = 22f;
    public float CarrySeconds { get; set; } = 0.15f;
}
