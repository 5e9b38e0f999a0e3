// Stand-in for ForgeVisual's sprite renderer (sheets, the sprite pool, decal rings); plain: free sprites live out their life and end with their OnEnd, it draws nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ForgeVisual;

public enum FxBlend { Alpha, Additive }

public enum SpriteFace { Billboard, Camera, Decal, Face, Ground, Quad }

/// <summary>Called when an emitted sprite ends, with where it ended and its EndScale.</summary>
public delegate void SpriteEnd(Vector3 at, float scale);

/// <summary>A registered sprite sheet: a texture cut into a grid of frames.</summary>
public sealed partial class SpriteSheet
{
    static readonly Dictionary<string, SpriteSheet> Registered = new(StringComparer.Ordinal);

    public string Owner { get; }
    public int Columns { get; }
    public int Rows { get; }
    public FxBlend Blend { get; }
    public int Frames => Columns * Rows;

    SpriteSheet(string owner, int columns, int rows, FxBlend blend)
    {
        Owner = owner; Columns = columns; Rows = rows; Blend = blend;
    }

    /// <summary>The renderer's own soft round dot, one frame.</summary>
    public static SpriteSheet SoftDot { get; } = new("ForgeVisual", 1, 1, FxBlend.Additive);

    /// <summary>Registers a sheet under a global id. Refused (null, reason logged) for a missing texture, an empty
    /// grid, or an id another owner holds; the same owner registering the id again replaces it.</summary>
    public static SpriteSheet? Register(string owner, string id, BundleTexture? texture, int columns, int rows, FxBlend blend, bool sheddable)
    {
        if (string.IsNullOrEmpty(id)) return Refuse("a sprite sheet needs an id");
        if (texture is null) return Refuse($"sprite sheet {id} has no texture");
        if (columns < 1 || rows < 1) return Refuse($"sprite sheet {id} has a {columns}x{rows} grid");
        if (Registered.TryGetValue(id, out var held) && held.Owner != owner)
            return Refuse($"sprite sheet {id} is already registered by {held.Owner}");
        return Registered[id] = new SpriteSheet(owner, columns, rows, blend);
    }

    static SpriteSheet? Refuse(string reason) { VisualLog.Error(reason); return null; }
}

/// <summary>A handle to a sprite attached to the pool; <see cref="None"/> is no sprite.</summary>
public readonly partial struct Sprite
{
    internal readonly int Id;
    internal Sprite(int id) => Id = id;
    public static Sprite None => default;
}

/// <summary>Everything one sprite is spawned with; built by <see cref="Of"/>, then adjusted field by field.</summary>
public partial struct SpriteSpawn
{
    public SpriteSheet Sheet;
    public SpriteFace Face;
    public Vector3 Position;
    public float Life, Size0, Size1;
    public Color Colour0, Colour1;
    public Vector3 Velocity;
    public float Delay, Drag, Gravity, Spin;
    public bool Flip;
    public int FlipFrames;
    public float FlipFps, FlipPhase;
    public Vector3 Normal;
    public float FadeIn, Hold, Stretch;
    public SpriteEnd? OnEnd;
    public float EndScale;
    public int Cell;
    public FxBlend Blend;
    public float Rotation;

    public static SpriteSpawn Of(SpriteSheet sheet, SpriteFace face, Vector3 position, float life, float size0, float size1, Color colour0, Color colour1) => new()
    {
        Sheet = sheet, Face = face, Position = position, Life = life, Size0 = size0, Size1 = size1,
        Colour0 = colour0, Colour1 = colour1, Normal = Vector3.up, Blend = sheet?.Blend ?? FxBlend.Alpha, EndScale = 1f,
    };

    /// <summary>Where a free sprite is after t seconds of its life: its start velocity slowed by drag and pulled by gravity.</summary>
    internal readonly Vector3 PositionAt(float t)
    {
        if (t <= 0f) return Position;
        float travel = Drag > 0f ? (1f - MathF.Exp(-Drag * t)) / Drag : t;
        return Position + Velocity * travel + Vector3.down * (0.5f * Gravity * t * t);
    }
}

/// <summary>A ring of decal slots: each placement takes the oldest slot (the stand-in keeps no decal).</summary>
public sealed partial class DecalRing
{
    public void Place(ref SpriteSpawn spawn) { }
}

/// <summary>The shared sprite pool: free sprites that live out their life, attached sprites the caller moves,
/// decal rings, and the pool's own random source.</summary>
public static partial class SpritePool
{
    /// <summary>How many free sprites may be in flight at once; more are declined.</summary>
    public const int Capacity = 4096;
    public const int MaxDecalRing = 256;

    sealed class Free { public SpriteSpawn Spawn; public float Born; }

    static readonly List<Free> Flying = new();
    static Random _random = new(0x5EED);
    static int _nextId;
    static bool _ending;

    public static float Rnd() => (float)_random.NextDouble();
    public static float Range(float low, float high) => low + (high - low) * Rnd();

    public static void Emit(ref SpriteSpawn spawn)
    {
        Step(Time.time);
        if (spawn.Sheet is null || spawn.Life <= 0f || Flying.Count >= Capacity) return;
        Flying.Add(new Free { Spawn = spawn, Born = Time.time });
    }

    /// <summary>A sprite that stays until <see cref="Kill"/>; <see cref="Sprite.None"/> when declined (no sheet). The
    /// stand-in keeps nothing of it, so Move, Resize, Recolour, Turn and Kill have nothing to change.</summary>
    public static Sprite Attach(ref SpriteSpawn spawn) => spawn.Sheet is null ? Sprite.None : new Sprite(++_nextId);

    public static void Move(Sprite sprite, Vector3 position, Vector3 velocity) { }

    public static void Resize(Sprite sprite, float size, float aspect) { }

    public static void Recolour(Sprite sprite, Color colour) { }

    public static void Turn(Sprite sprite, float radians) { }

    public static void Kill(Sprite sprite) { }

    /// <summary>A ring of decal slots; null (reason logged) for a size outside 1..MaxDecalRing.</summary>
    public static DecalRing? CreateDecals(int size)
    {
        if (size < 1 || size > MaxDecalRing) { VisualLog.Error($"a decal ring of {size} slots is refused (1 to {MaxDecalRing})"); return null; }
        return new DecalRing();
    }

    /// <summary>Makes the sheets ready ahead of their first sprite, as seen from a point.</summary>
    public static void Warm(Vector3 at, SpriteSheet[] sheets) { }

    /// <summary>Seats a point on the surface below (or just above) it; the surface's normal comes out.</summary>
    public static Vector3 Settle(Vector3 at, out Vector3 normal)
    {
        if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit, 50f, LayerManager.MASK_WORLD))
        {
            normal = hit.normal;
            return hit.point;
        }
        normal = Vector3.up;
        return at;
    }

    /// <summary>Host side, once a frame (each pool call also steps): ends free sprites whose life is over, calling
    /// their OnEnd where they end.</summary>
    public static void Step(float now)
    {
        if (_ending) return;
        _ending = true;
        try
        {
            for (int i = 0; i < Flying.Count; i++)
            {
                var f = Flying[i];
                float age = now - f.Born - f.Spawn.Delay;
                if (age < f.Spawn.Life) continue;
                Flying.RemoveAt(i--);
                f.Spawn.OnEnd?.Invoke(f.Spawn.PositionAt(f.Spawn.Life), f.Spawn.EndScale);
            }
        }
        finally { _ending = false; }
    }
}

/// <summary>The stand-in renderer's error log and number formatting.</summary>
static class VisualLog
{
    internal static void Error(string reason) => StandIn.Trace.Write("ForgeVisual error: " + reason);
    internal static string At(Vector3 v) => string.Create(CultureInfo.InvariantCulture, $"({v.x:0.##},{v.y:0.##},{v.z:0.##})");
    internal static string N(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
}
