/*
 * Holds the thirteen effect sprite sheets that ArsenalArt.Load fills in one object initializer.
 */
using ForgeVisual;

namespace ForgeOrdnanceArsenal;

/// <summary>The strike effect sheets.</summary>
internal sealed class ArsenalSheets
{
    internal SpriteSheet Smoke;
    internal SpriteSheet Blast;
    internal SpriteSheet Fireball;
    internal SpriteSheet Flash;
    internal SpriteSheet Flame;
    internal SpriteSheet Flare;
    internal SpriteSheet Ring;
    internal SpriteSheet Scorch;
    internal SpriteSheet Streak;
    internal SpriteSheet Glow;
    internal SpriteSheet Mist;
    internal SpriteSheet Fire;
    internal SpriteSheet Spark;

    /// <summary>
    /// Builds a new array on every read, in declaration order; an entry is null for any sheet that
    /// was never set.
    /// </summary>
    internal SpriteSheet[] All => new[]
    {
        Smoke, Blast, Fireball, Flash, Flame, Flare, Ring,
        Scorch, Streak, Glow, Mist, Fire, Spark,
    };
}
