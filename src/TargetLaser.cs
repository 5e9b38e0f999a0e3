using ForgeVisual;
using UnityEngine;
using Sprite = ForgeVisual.Sprite;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// A lock-on indicator: a beam plus the dot and turning ring that mark the spot.
/// The lock signal, opacity and aim point are the caller's, supplied through
/// Lock, Opacity and Aim.
/// </summary>
sealed class TargetLaser
{
    readonly Beam _line;
    readonly TargetLaserStyle _style;
    readonly Color _colour;
    readonly Sprite _dot;
    readonly Sprite _ring;
    PointLightSpec _lightSpec;
    GroundMarker _mark;
    int _light;
    Vector3 _point, _velocity, _shown;
    /// <summary>
    /// _reported is the time of the last Aim; _last is the time of the last Draw.
    /// </summary>
    float _top, _floor, _reported, _last;
    bool _aimed;
    // No flare until Flare is called.
    float _flareAt = float.NegativeInfinity;

    /// <summary>Overall visibility this frame, 0 to 1. The dot, ring and glow read it.</summary>
    public float Opacity { get; set; } = 1f;

    TargetLaser(Beam line, Color colour, TargetLaserStyle style, Sprite dot, Sprite ring)
    {
        _line = line; _colour = colour; _style = style; _dot = dot; _ring = ring;
        _lightSpec = new PointLightSpec(colour, style.LightRange, style.LightStrength, 0f, 0f);
    }

    /// <summary>Lock confidence, 0 to 1. What reads as the beam finding its target.</summary>
    public float Lock { get; set; }

    /// <summary>Where the beam is pointing right now, after its lazy smoothing.</summary>
    public Vector3 Shown => _shown;

    /// <summary>
    /// Null when the beam itself could not be created. The ring is made only when
    /// the style has one.
    /// </summary>
    public static TargetLaser Create(Color colour, TargetLaserStyle style)
    {
        if (style == null) throw new System.ArgumentNullException(nameof(style));

        var line = Beams.Create(colour, style.Beam);
        // Without a beam there is no laser, and the dot and ring are never made.
        if (line == null) return null;

        var dotSpawn = SpriteSpawn.Of(style.Dot ?? SpriteSheet.SoftDot, SpriteFace.Camera, Vector3.zero, 1f, 0f, 0f, colour, colour);
        dotSpawn.FadeIn = 0f;
        dotSpawn.Cell = 0;
        var ringSpawn = Sprite.None;
        if (style.Ring != null)
        {
            var ring = SpriteSpawn.Of(style.Ring, SpriteFace.Ground, Vector3.zero, 1f, 0f, 0f, colour, colour);
            ring.FadeIn = 0f;
            ring.Cell = 0;
            ringSpawn = SpritePool.Attach(ref ring);
        }
        return new TargetLaser(line, colour, style, SpritePool.Attach(ref dotSpawn), ringSpawn);
    }

    /// <summary>Where it should point: the beam's top height, the aimed point, the floor height for the ring, and the point's velocity.</summary>
    public void Aim(float top, Vector3 point, float floor, Vector3 velocity)
    {
        _top = top; _point = point; _floor = floor; _velocity = velocity;
        _reported = Time.time;
        // Only the first Aim snaps the shown spot onto the point; later calls move only the target
        // it eases toward.
        if (_aimed) return;
        _aimed = true;
        _shown = point;
        _last = _reported;
    }

    /// <summary>A sharp flash to mark an event like toggling or firing.</summary>
    public void Flare() => _flareAt = Time.time;

    public void Draw(float now)
    {
        // Nothing draws until Aim has been called once.
        if (!_aimed) return;
        // dt is capped at 0.1 s so a stall does not jump the spot. With Follow 22 at 60 fps, about
        // 37% of the gap closes each frame.
        var dt = Mathf.Clamp(now - _last, 0f, 0.1f);
        _last = now;

        // Carry a very short distance beyond the last report so the spot keeps
        // moving between reports rather than stopping and restarting.
        var aim = _point + _velocity * Mathf.Max(0f, Mathf.Min(now - _reported, _style.CarrySeconds));
        _shown += (aim - _shown) * Mathf.Min(1f, dt * _style.Follow);

        // Higher lock makes the line brighter and thinner, the dot slightly
        // larger, and the ground ring smaller and brighter.
        var confidence = Mathf.Clamp01(Lock);
        // The flare fades linearly over 0.25 s; 0.1 s after Flare it is 0.6.
        var flare = Mathf.Clamp01(1f - (now - _flareAt) / 0.25f);
        // Flicker swings between 0.7 and 1.0, at 10 rad/s with no lock and 44 rad/s at full lock.
        var flicker = 0.85f + 0.15f * Mathf.Sin(now * (10f + 34f * confidence));
        var focus = (0.55f + 0.45f * confidence) * flicker * Opacity;
        _line.Opacity = focus + 1.5f * flare;
        _line.Width = (1.15f - 0.35f * confidence) * (1f + 3.5f * flare);
        _line.Hot = Color.Lerp(_colour, Color.white, 0.55f + 0.45f * flare);
        // The beam top is never less than 2 m above the spot.
        _line.Show(new Vector3(_shown.x, System.Math.Max(_top, _shown.y + 2f), _shown.z), _shown);

        var dotSize = _style.DotSize * (0.8f + 0.5f * confidence) * flicker * (1f + 2f * flare);
        SpritePool.Move(_dot, _shown, Vector3.zero);
        SpritePool.Resize(_dot, dotSize, 1f);
        SpritePool.Recolour(_dot, new Color(_colour.r, _colour.g, _colour.b, Mathf.Clamp01(focus + flare)));

        var spot = new Vector3(_shown.x, _floor + 0.06f, _shown.z);
        if (_style.Ring != null)
        {
            // Confidence 0.5 eases to 0.75, so the default ring shrinks from 7 to 2.95.
            var eased = 1f - (1f - confidence) * (1f - confidence); // closes fast then settles
            SpritePool.Move(_ring, spot, Vector3.zero);
            SpritePool.Resize(_ring, Mathf.Lerp(_style.RingFrom, _style.RingTo, eased), 1f);
            SpritePool.Turn(_ring, now * (0.8f + 3f * confidence));
            SpritePool.Recolour(_ring, new Color(_colour.r, _colour.g, _colour.b, (0.3f + 0.65f * confidence) * Opacity));
        }

        if (_style.MarkRadius > 0f)
        {
            // Reuse the marker while it is alive rather than placing a new one
            // each frame.
            if (_mark == null || !_mark.Alive) _mark = GroundMarker.Place(spot, _style.MarkRadius, _colour, GroundMarkerStyle.Circle);
            else _mark.Move(spot);
            // Place can give null, so opacity is set only on a marker that exists.
            if (_mark != null) _mark.Opacity = focus;
        }

        if (_style.LightRange > 0f)
            PointLights.Hold(ref _light, _shown + Vector3.up * 0.3f, ref _lightSpec, now, focus + 2f * flare);
    }

    public void Release()
    {
        _line.Release();
        SpritePool.Kill(_dot);
        SpritePool.Kill(_ring);
        _mark?.Remove();
        _mark = null;
        PointLights.Release(ref _light);
    }
}
