using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

// Spawns the arsenal's sprite and light presentation through ForgeVisual's pool: the flash and fireball,
// the streaks, the smoke, the ground rings and the scorch decals left where a blast sets the ground.
// One gate, `Ready`.
static class StrikeFx
{
    // ----- Spawn arguments ---------------------------------------------------------------------------

    // Alpha multiplier applied to emitted smoke.
    const float SmokeGain = 2.4f;

    /// <summary>
    /// Each pair is a start colour and an end colour; every end alpha is zero, so the sprites fade
    /// out fully over their life.
    /// </summary>
    static readonly Color Smoke0 = new Color(0.74f, 0.72f, 0.70f, 0.70f);
    static readonly Color Smoke1 = new Color(0.78f, 0.77f, 0.75f, 0f);
    static readonly Color Soot0 = new Color(0.52f, 0.50f, 0.48f, 0.85f);
    static readonly Color Soot1 = new Color(0.66f, 0.64f, 0.60f, 0f);
    static readonly Color Dust0 = new Color(0.70f, 0.62f, 0.50f, 0.75f);
    static readonly Color Dust1 = new Color(0.72f, 0.65f, 0.54f, 0f);
    static readonly Color Hot0 = new Color(1.00f, 0.85f, 0.55f, 1f);
    static readonly Color Hot1 = new Color(1.00f, 0.40f, 0.08f, 0f);
    /// <summary>
    /// Scorch colours are near black so the decal reads as soot on any surface.
    /// </summary>
    static readonly Color Scorch0 = new Color(0.035f, 0.03f, 0.028f, 0.82f);   // soot, fading out
    static readonly Color Scorch1 = new Color(0.050f, 0.045f, 0.040f, 0f);

    static readonly Color White = new Color(1f, 1f, 1f, 1f);

    // Delegate created once and reused.
    static readonly SpriteEnd PopAt = Pop;

    // ----- Readiness ---------------------------------------------------------------------------------

    static ArsenalSheets? _sheets;

    /// <summary>
    /// Every spawn dereferences `_sheets` with `!`, so no effect may be called before `Init` has
    /// run.
    /// </summary>
    internal static bool Ready => _sheets != null;

    internal static void Init(ArsenalSheets sheets) => _sheets = sheets;

    // ----- Spawn vocabulary --------------------------------------------------------------------------
    // The shared pool vocabulary.
    static float Rnd() => SpritePool.Rnd();

    /// <summary>
    /// Random values come from the pool's own generator so every effect draws from the same source.
    /// </summary>
    static float Range(float low, float high) => SpritePool.Range(low, high);

    static Vector3 Radial(float angle) => new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

    static SpriteSpawn Quad(SpriteSheet sheet, SpriteFace face, Vector3 pos, Vector3 vel,
        float life, float size0, float size1, Color c0, Color c1, float delay = 0f, float drag = 0f,
        float gravity = 0f, float spin = 0f)
    {
        // Delay, drag, gravity and spin default to zero, so a plain call gives a sprite that moves
        // only at its start velocity.
        var s = SpriteSpawn.Of(sheet, face, pos, life, size0, size1, c0, c1);
        s.Velocity = vel;
        s.Delay = delay;
        s.Drag = drag;
        s.Gravity = gravity;
        s.Spin = spin;
        return s;
    }

    // A smoke puff of the arsenal's own sheet: gravity-free, its alpha raised by the smoke gain.
    static void Smoke(Vector3 pos, Vector3 vel, float life, float size0, float size1, Color c0, Color c1,
        float delay = 0f, float drag = 0f, float spin = 0f)
    {
        // The gain multiplies both end alphas, so a start alpha of 0.70 becomes 1.68 and the puff
        // stays opaque for longer before it fades, while the zero end alpha stays zero.
        c0.a *= SmokeGain;
        c1.a *= SmokeGain;
        var s = Quad(_sheets!.Smoke, SpriteFace.Billboard, pos, vel, life, size0, size1, c0, c1, delay, drag, 0f, spin);
        s.Flip = true;
        SpritePool.Emit(ref s);
    }

    // A flipbook sheet as a billboard puff: the fireball and the hot-core flash. `frames` hands the grid's
    // frame count to the spawn (see `SpriteSpawn.FlipFrames`).
    static void Flipbook(SpriteSheet sheet, Vector3 pos, Vector3 vel, float life, float size0, float size1, Color c0,
        Color c1, float delay = 0f, float drag = 0f, float spin = 0f, int frames = 0)
    {
        var s = Quad(sheet, SpriteFace.Billboard, pos, vel, life, size0, size1, c0, c1, delay, drag, 0f, spin);
        s.Flip = true;
        s.FlipFrames = frames;
        SpritePool.Emit(ref s);
    }

    // A flat ground ring, laid on the surface's normal.
    static void Ring(Vector3 pos, Vector3 normal, float life, float size0, float size1, Color c0, Color c1)
    {
        var s = Quad(_sheets!.Ring, SpriteFace.Decal, pos, Vector3.zero, life, size0, size1, c0, c1);
        s.Normal = normal;
        // A short fade-in stops the ring from popping in at full size and alpha.
        s.FadeIn = 0.02f;
        SpritePool.Emit(ref s);
    }

    // A light pulse, for the moment of detonation, behind the extra-lights setting.
    static void Flash(Vector3 at, Color colour, float range, float peak, float life)
    {
        // With extra lights turned off, no light is spawned and the sprites still play.
        if (!Plugin.ExtraLights.Value)
            return;
        var spec = new PointLightSpec(colour, range, peak, life, 0f);
        PointLights.Flash(at, ref spec, Time.time, 1f, 0f);
    }

    // A scorch: a decal flat on the surface's normal, placed in its own ring and held while it fades.
    // Beam marks and blast scorches keep separate rings.
    static void Decal(bool beamMark, Vector3 pos, Vector3 normal, float life, float size, Color c0, Color c1,
        float hold)
    {
        // Each ring is built on first use when `Prepare` was skipped or `Reset` cleared it; if the
        // pool cannot build one, the scorch is dropped without effect.
        DecalRing? ring;
        if (!beamMark)
            ring = _scorches ?? (_scorches = SpritePool.CreateDecals(ScorchCount));
        else
            ring = _marks ?? (_marks = SpritePool.CreateDecals(MarkCount));
        if (ring == null)
            return;
        var s = SpriteSpawn.Of(_sheets!.Scorch, SpriteFace.Decal, pos, life, size, size, c0, c1);
        s.Normal = normal;
        s.Hold = hold;
        s.FadeIn = 0.15f;
        ring.Place(ref s);
    }

    // ----- The pool, made ready ----------------------------------------------------------------------

    const int ScorchCount = 6;
    /// <summary>
    /// Beam marks get eight times the slots of blast scorches because a beam leaves many small
    /// marks, while blasts are few and large.
    /// </summary>
    const int MarkCount = 48;

    static DecalRing? _scorches;       // ground blasts
    static DecalRing? _marks;          // beam marks

    internal static void Prepare()
    {
        // The null-coalescing assignment keeps rings that already exist, so calling this twice
        // does not replace rings or lose placed scorches.
        _scorches ??= SpritePool.CreateDecals(ScorchCount);
        _marks ??= SpritePool.CreateDecals(MarkCount);
    }

    internal static void Warm(Vector3 at) => SpritePool.Warm(at, _sheets!.All);

    // Level cleanup: these references must start over with the level.
    internal static void Reset()
    {
        // Only the references are dropped; the next `Prepare` or `Decal` call builds fresh rings
        // for the new level.
        _marks = null;
        _scorches = null;
    }

    // Seats a point on the surface it belongs to, with that surface's normal.
    static Vector3 Settle(Vector3 at, out Vector3 normal) => SpritePool.Settle(at, out normal);

    // ----- The shared trail style --------------------------------------------------------------------
    // One body for every inbound shell: a flame sheet, a glow under it, and a smoke trail behind.

    internal static TrailStyle ShellTrail(float scale) => new TrailStyle
    {
        Flame = _sheets!.Flame,
        FlameFps = 30f,
        FlameSize = 0.55f * scale,
        FlameAspect = 2.2f,
        FlameGrowth = 1.3f,
        FlameColour = new Color(1f, 0.85f, 0.6f, 1f),

        Glow = _sheets.Glow,
        GlowSize = 0.9f * scale,
        GlowColour = new Color(1f, 0.6f, 0.25f, 0.7f),
        HeadBack = 0.25f * scale,
        Flicker = 0.15f,

        Puffs = new[]
        {
            new TrailPuff
            {
                // Small shells (scale below 0.6) emit about 3.6 puffs a second and larger ones
                // about 14.3, so thin trails stay light.
                Sheet = _sheets.Smoke,
                PerSecond = scale < 0.6f ? 5f / 1.4f : 10f / 0.7f,
                Offset = Vector3.up * (0.95f * scale),
                Velocity = new Vector3(0f, 0.3f, 0f), VelocityJitter = new Vector3(0.25f, 0.2f, 0.25f),
                Size = 0.75f * scale, SizeEnd = 2.5333333f, Life = 1.25f, LifeJitter = 0.12f,
                Colour0 = new Color(Smoke0.r, Smoke0.g, Smoke0.b, Smoke0.a * SmokeGain),
                Colour1 = new Color(Smoke1.r, Smoke1.g, Smoke1.b, 0),
                Drag = 1.2f, Flip = true,
                Spin = 0.43633226f
            }
        }
    };

    // ----- The big blast -----------------------------------------------------------------------------
    // A light flash, a flash and blast flipbook, a fireball, a ground ring, a ring of dust thrown outward,
    // a rising column of soot that spreads as it climbs, and a scorch left on the ground.
    internal static void BigBlast(Vector3 at, float radius)
    {
        var pos = Settle(at, out var normal);
        // The clamp keeps every derived size within range whatever radius comes in; a radius of 20
        // draws as 9, so the light reaches 23.4 and the ring grows to 39.6.
        float r = Mathf.Clamp(radius, 2f, 9f);
        Flash(at + Vector3.up * 1.2f, new Color(1f, 0.70f, 0.35f), r * 2.6f, 7f, 0.5f);
        // The flash plays as a single-frame burst, which is why `frames` is 0 here and 7 on the
        // blast sheet that follows.
        Flipbook(_sheets!.Flash, pos + Vector3.up * r * 0.35f, Vector3.zero, 0.4f, r * 1.6f, r * 3.4f,
            White, new Color(1f, 0.8f, 0.5f, 0f), 0f, 0f, 0f, 0);
        Flipbook(_sheets.Blast, pos + Vector3.up * r * 0.9f, Vector3.up * 0.4f, 0.9f, r * 2.6f, r * 3.2f, White,
            new Color(1f, 0.75f, 0.5f, 0f), drag: 0.5f, spin: Range(-6f, 6f) * Mathf.Deg2Rad, frames: 7);
        Flipbook(_sheets.Fireball, pos + Vector3.up * r * 0.55f, Vector3.up * 0.8f, 1.1f, r * 1.5f, r * 2.6f,
            new Color(1f, 0.85f, 0.6f, 1f), new Color(1f, 0.55f, 0.25f, 0f), drag: 0.8f, spin: Range(-20f, 20f) * Mathf.Deg2Rad);
        Ring(pos, normal, 0.6f, 0.8f, r * 4.4f, new Color(1f, 0.97f, 0.9f, 0.95f), new Color(1f, 0.93f, 0.85f, 0f));
        for (int i = 0; i < 8; i++)
        {
            // 0.7854 is a quarter of pi, so the eight dust puffs sit about 45 degrees apart, each
            // jittered by up to 0.2 radians.
            float a = i * 0.7854f + Range(-0.2f, 0.2f);
            Smoke(pos + Radial(a) * (0.35f * r) + Vector3.up * 0.5f,
                Radial(a) * (r * Range(1.4f, 2f)) + Vector3.up * 0.4f,
                Range(1.2f, 1.7f), 0.8f * r, 1.9f * r, Dust0, Dust1, drag: 1.9f, spin: Range(-20f, 20f) * Mathf.Deg2Rad);
        }

        // The rising column: narrow and low at first, spreading outward as it climbs.
        for (int i = 0; i < 14; i++)
        {
            // `h` runs from 0 at the bottom puff to 1 at the top; dividing by 13 with 14 puffs
            // makes the last one land exactly on 1.
            float h = i / 13f;
            float top = Mathf.Lerp(1.8f, 8f, h);
            var vel = Vector3.up * (top * 0.9f);
            // Only the upper puffs (h above 0.6) get outward drift, and it grows with height, so
            // the column mushrooms. For the top puff, (1 - 0.55) * 6.5 gives about 2.9.
            if (h > 0.6f) vel += Radial(Rnd() * 6.2832f) * ((h - 0.55f) * 6.5f);
            // Delays step by 0.04 s from 0.3 s, so the column keeps building for about half a
            // second after the blast.
            Smoke(pos + Radial(Rnd() * 6.2832f) * Range(0f, 0.4f) + Vector3.up * 0.4f, vel,
                Range(3.4f, 4.2f), r * 0.65f, r * (1.15f + 0.9f * h), Soot0, Soot1,
                delay: 0.3f + 0.04f * i, drag: 0.9f, spin: Range(-12f, 12f) * Mathf.Deg2Rad);
        }

        Decal(false, pos, normal, 24f, r * 1.7f, Scorch0, Scorch1, hold: 0.65f);
    }

    // ----- The small blast ---------------------------------------------------------------------------
    // A light flash and flash flipbook (not for a cluster bomblet), a fireball, dust thrown outward, sparks,
    // a little soot, and a scorch (not for a cluster bomblet).
    internal static void SmallBlast(Vector3 at, float radius, bool cluster = false)
    {
        var pos = Settle(at, out var normal);
        // Sizes are scaled against a 4.5 radius, so `s` runs from about 0.33 to about 1.33.
        float s = Mathf.Clamp(radius, 1.5f, 6f) / 4.5f;
        int nPuff = cluster ? 2 : 8;
        int nSpark = cluster ? 2 : 8;
        int nSoot = cluster ? 0 : 2;                        // the bomblet leaves no standing soot

        if (!cluster)
            Flash(at + Vector3.up * 0.8f, new Color(1f, 0.72f, 0.4f), 6f * s, 5f, 0.35f);
        if (!cluster)
            Flipbook(_sheets!.Flash, pos + Vector3.up * 0.7f * s, Vector3.zero, 0.25f,
                1.2f * s, 3f * s, White, new Color(1f, 0.8f, 0.5f, 0f));
        Flipbook(_sheets!.Fireball, pos + Vector3.up * 1.2f * s, Vector3.up * 0.5f, 0.8f, 2.6f * s, 4.2f * s,
            new Color(1f, 0.85f, 0.6f, 1f), new Color(1f, 0.5f, 0.2f, 0f), drag: 0.5f, spin: Range(-30f, 30f) * Mathf.Deg2Rad);

        for (int i = 0; i < nPuff; i++)
        {
            // Dividing a full turn by `nPuff` spaces the puffs evenly for both the cluster count
            // and the full count.
            float a = i * 6.2832f / nPuff + Range(-0.25f, 0.25f);
            Smoke(pos + Radial(a) * (0.3f * s) + Vector3.up * 0.25f, Radial(a) * (3.4f * s * Range(0.8f, 1.2f)),
                Range(0.9f, 1.2f), 0.5f * s, 1.5f * s, Dust0, Dust1, drag: 2.3f, spin: Range(-20f, 20f) * Mathf.Deg2Rad);
        }

        for (int i = 0; i < nSpark; i++)
        {
            float a = Rnd() * 6.2832f;
            Spark(pos + Vector3.up * 0.15f,
                Radial(a) * Range(3f, 7f) * s + Vector3.up * Range(2.5f, 6f), Range(0.35f, 0.6f));
        }

        for (int i = 0; i < nSoot; i++)
            Smoke(pos + Vector3.up * 0.4f, new Vector3(Range(-0.4f, 0.4f), Range(0.8f, 1.6f), Range(-0.4f, 0.4f)),
                1.3f, 0.6f * s, 1.7f * s, Soot0, Soot1, delay: 0.3f, drag: 1.1f);

        if (!cluster)
            Decal(false, pos, normal, 12f, 1.9f * s, Scorch0, Scorch1, hold: 0.6f);
    }

    // The cluster's light flash and scorch, where it landed.
    internal static void ClusterCentre(Vector3 at, float radius)
    {
        var pos = Settle(at, out var normal);
        Flash(at + Vector3.up * 1.2f, new Color(1f, 0.72f, 0.4f), 9f, 4f, 0.4f);
        Decal(false, pos, normal, 12f, Mathf.Clamp(radius, 1.5f, 6f) * 1.6f, Scorch0, Scorch1, hold: 0.6f);
    }

    static void Spark(Vector3 pos, Vector3 vel, float life)
    {
        var s = Quad(_sheets!.Streak, SpriteFace.Quad, pos, vel, life, 0.08f, 0.04f, Hot0, Hot1,
            drag: 0.4f, gravity: 9.8f);
        s.Stretch = 0.05f;
        SpritePool.Emit(ref s);
    }

    // A small fireball where a cluster streak ends.
    static void Pop(Vector3 at, float scale)
    {
        Flipbook(_sheets!.Fireball, at + Vector3.up * 0.45f * scale,
            new Vector3(Range(-0.3f, 0.3f), Range(0.5f, 1.2f), Range(-0.3f, 0.3f)), 0.5f,
            1.0f * scale, 1.7f * scale, new Color(1f, 0.85f, 0.6f, 1f), new Color(1f, 0.5f, 0.2f, 0f),
            drag: 1.5f);
    }

    // The cluster's split: a flash and a puff of smoke at the burst point, then one streak per bomblet that
    // flies to its settled landing point in `flight` seconds and pops there.
    internal static void ClusterBurst(Vector3 burst, Vector3 impact, float[] offsets, int count, float flight, float scale)
    {
        // The floor keeps a zero or negative flight time from dividing by zero in the streak
        // velocity below.
        float life = Mathf.Max(0.06f, flight);

        Flipbook(_sheets!.Flash, burst, Vector3.zero, 0.30f, 0.8f * scale, 2.6f * scale,
            White, new Color(1f, 0.8f, 0.5f, 0f));
        Smoke(burst, new Vector3(0f, 0.3f, 0f), 1.0f, 0.7f * scale, 1.9f * scale, Smoke0, Smoke1, drag: 1.2f);

        for (int i = 0; i < count; i++)
        {
            // `offsets` holds x,z pairs, so it needs at least 2 * count entries or the loop reads
            // past its end.
            var target = Settle(impact + new Vector3(offsets[2 * i], 0f, offsets[2 * i + 1]), out _);
            // A velocity of distance over life carries the streak onto the target just as it
            // expires, provided the pool applies no drag or gravity, which none is given here.
            var s = Quad(_sheets.Streak, SpriteFace.Quad, burst, (target - burst) * (1f / life), life,
                0.13f * scale, 0.10f * scale, Hot0, new Color(1f, 0.50f, 0.12f, 0.7f));
            s.Stretch = 0.045f;
            // The pool calls `Pop` with `EndScale` when the streak ends, so each bomblet bursts
            // into a fireball where it lands.
            s.OnEnd = PopAt;
            s.EndScale = scale;
            // A fade-in of zero makes the streak visible from the moment it leaves the burst
            // point.
            s.FadeIn = 0f;
            SpritePool.Emit(ref s);
        }
    }

    // ----- The fire bomb -----------------------------------------------------------------------------
    // A light flash and flash flipbook, a few rising fireballs at the core, a ring of warmer fireballs and
    // flat streaks thrown outward, a smoke column, and a scorch.
    internal static void FireSplash(Vector3 at, float reach)
    {
        var pos = Settle(at, out var normal);
        float R = Mathf.Clamp(reach, 2f, 10f);
        Flash(at + Vector3.up * 0.8f, new Color(1f, 0.45f, 0.1f), R * 1.5f, 6f, 0.6f);
        Flipbook(_sheets!.Flash, pos + Vector3.up * 0.6f, Vector3.zero, 0.4f, 1f, R * 0.9f,
            new Color(1f, 0.8f, 0.5f, 1f), new Color(1f, 0.5f, 0.2f, 0f));

        for (int i = 0; i < 3; i++)
            Flipbook(_sheets.Fireball, pos + new Vector3(Range(-0.4f, 0.4f), Range(0.5f, 0.9f), Range(-0.4f, 0.4f)),
                Vector3.up * Range(1.5f, 3f), Range(0.9f, 1.2f), 1.2f, Range(3.2f, 4.2f), new Color(1f, 0.8f, 0.55f, 1f),
                new Color(1f, 0.5f, 0.2f, 0f), drag: 1.4f, spin: Range(-40f, 40f) * Mathf.Deg2Rad);
        // Warm outer fireballs, thrown outward.
        float k = 2f;
        for (int i = 0; i < 10; i++)
        {
            // 0.6283 is a tenth of a full turn, so the ten fireballs are spread evenly around the
            // centre.
            float a = i * 0.6283f + Range(-0.2f, 0.2f);
            float d = k * R * Range(0.55f, 1f) * 1.15f;
            Flipbook(_sheets.Fireball, pos + Radial(a) * 0.4f + Vector3.up * 0.3f,
                Radial(a) * d + Vector3.up * Range(0.5f, 1.5f), Range(1.5f, 2f), 0.9f, Range(1.8f, 2.6f),
                new Color(1f, 0.7f, 0.4f, 0.9f), new Color(0.9f, 0.35f, 0.1f, 0f), drag: k, spin: Range(-30f, 30f) * Mathf.Deg2Rad);
        }
        for (int i = 0; i < 8; i++)
        {
            float a = i * 0.7854f + Range(-0.2f, 0.2f);
            float d = k * R * Range(0.7f, 1f) * 1.15f;
            var s = Quad(_sheets.Streak, SpriteFace.Quad, pos + Radial(a) * 0.5f + Vector3.up * 0.15f, Radial(a) * d, 1.3f,
                0.5f, 0.3f, new Color(1f, 0.7f, 0.25f, 0.95f), new Color(1f, 0.35f, 0.06f, 0f), drag: k);
            s.Stretch = 0.3f;
            s.FadeIn = 0.02f;
            SpritePool.Emit(ref s);
        }
        for (int i = 0; i < 7; i++)
            Smoke(pos + Radial(Rnd() * 6.2832f) * Range(0f, 0.5f) + Vector3.up * 0.6f,
                new Vector3(Range(-0.5f, 0.5f), Range(1.2f, 2.4f), Range(-0.5f, 0.5f)),
                Range(1.6f, 2f), 1.1f, Range(2.6f, 3.4f), new Color(0.45f, 0.43f, 0.42f, 0.75f),
                new Color(0.6f, 0.58f, 0.56f, 0f), delay: 0.05f * i, drag: 1.0f);

        Decal(false, pos, normal, 14f, R * 1.2f, Scorch0, Scorch1, hold: 0.6f);
    }

    // The gas canister's burst: a green light flash, a green ground ring and a ring of green puffs thrown outward.
    internal static void GasBurst(Vector3 at)
    {
        var pos = Settle(at, out var normal);
        Flash(at + Vector3.up * 0.5f, new Color(0.5f, 1f, 0.3f), 5f, 3f, 0.3f);
        Ring(pos, normal, 0.4f, 0.6f, 4.2f, new Color(0.55f, 1f, 0.35f, 0.75f), new Color(0.50f, 0.95f, 0.30f, 0f));
        for (int i = 0; i < 15; i++)
        {
            // 0.41888 is a fifteenth of a full turn, so the fifteen gas puffs cover the whole
            // circle.
            float a = i * 0.41888f + Range(-0.12f, 0.12f);
            Smoke(pos + Radial(a) * 0.3f + Vector3.up * Range(0.2f, 0.5f), Radial(a) * Range(6f, 9f),
                Range(0.9f, 1.1f), 0.8f, Range(2.2f, 2.8f), new Color(0.52f, 0.95f, 0.28f, 0.75f),
                new Color(0.38f, 0.72f, 0.20f, 0f), drag: 3.3f, spin: Range(-30f, 30f) * Mathf.Deg2Rad);
        }
    }

    // ----- The stasis bomb: the ball's pulse ---------------------------------------------------------
    // A blue light flash, a blue ground ring and a ring of pale blue puffs thrown outward.
    internal static void StasisPulse(Vector3 centre, float radius)
    {
        var pos = Settle(centre, out var normal);
        float r = Mathf.Clamp(radius, 2f, 14f);
        Flash(centre + Vector3.up * 0.6f, new Color(0.35f, 0.70f, 1f), r * 1.4f, 4f, 0.7f);
        Ring(pos, normal, 1.05f, 0.8f, r * 2.1f, new Color(0.70f, 0.92f, 1f, 0.9f), new Color(0.45f, 0.75f, 1f, 0f));
        for (int i = 0; i < 12; i++)
        {
            // 0.5236 is a twelfth of a full turn, so the twelve puffs are spaced 30 degrees apart.
            float a = i * 0.5236f + Range(-0.15f, 0.15f);
            Smoke(pos + Radial(a) * 0.5f + Vector3.up * Range(0.3f, 0.9f),
                Radial(a) * (r * Range(1.05f, 1.2f)), Range(1.3f, 1.6f),
                1.2f, 0.28f * r, new Color(0.55f, 0.82f, 1f, 0.45f), new Color(0.5f, 0.8f, 1f, 0f),
                drag: 1f, spin: Range(-15f, 15f) * Mathf.Deg2Rad);
        }
    }

    // The beam's approach: a growing glow in the beam's colour, a spinning flare over it, and a light pulse
    // below.
    internal static void BeamCharge(Vector3 at, Color colour)
    {
        // Mixing the colour 60 percent of the way to white gives a pale core; the zero alpha is
        // unused because each colour built from it sets its own alpha.
        var col = new Color(Mathf.Lerp(colour.r, 1f, 0.6f), Mathf.Lerp(colour.g, 1f, 0.6f), Mathf.Lerp(colour.b, 1f, 0.6f), 0f);
        float life = 1.5f;
        var bloom = Quad(_sheets!.Glow, SpriteFace.Billboard, at, Vector3.zero, life, 0.2f, 2.6f,
            new Color(col.r, col.g, col.b, 0.95f), new Color(colour.r, colour.g, colour.b, 0.4f));
        SpritePool.Emit(ref bloom);
        var flare = Quad(_sheets.Flare, SpriteFace.Billboard, at, Vector3.zero, life, 0.1f, 1.4f,
            new Color(1f, 1f, 1f, 0.9f), new Color(col.r, col.g, col.b, 0.3f),
            spin: 1.5f / life);
        SpritePool.Emit(ref flare);
        // The light lasts as long as the glow, so the whole charge ends together.
        Flash(at + Vector3.down * 0.4f, colour, 9f, 3f, life);
    }

    // ----- The marked sorties: the ground's trace, and the return -------------------------------------
    // The beam's scorch: a small mark tinted by the beam's colour, in the beam marks' own ring and shorter
    // lived than a blast scorch.
    internal static void BeamMark(Vector3 at, Color colour)
    {
        var pos = Settle(at, out var normal);
        // Red is pulled toward 1 and green and blue toward warm values, so any beam colour leaves
        // a hot-edged mark that then cools to the near-black end colour.
        var c = new Color(Mathf.Lerp(colour.r, 1f, 0.35f), Mathf.Lerp(colour.g, 0.6f, 0.5f), Mathf.Lerp(colour.b, 0.25f, 0.5f), 0.8f);
        Decal(true, pos, normal, 4.5f, Range(1.1f, 1.5f), c, new Color(0.03f, 0.028f, 0.026f, 0f), hold: 0.2f);
    }

    // ----- The beacon return: a short glow where the warhead arrived ---------------------------------
    internal static void ReturnGlow(Vector3 at)
    {
        var g = Quad(_sheets!.Glow, SpriteFace.Billboard, at, Vector3.zero, 0.4f, 0.12f, 0.5f,
            new Color(0.75f, 0.9f, 1f, 0.55f), new Color(0.55f, 0.8f, 1f, 0f));
        SpritePool.Emit(ref g);
    }
}
