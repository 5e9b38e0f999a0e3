// Host side: a game method's patch point, where a Harmony prefix/postfix would attach; also the bullet-hit call record.
using System;
using System.Collections.Generic;

namespace StandIn;

public sealed partial class PatchPoint<T>
{
    /// <summary>Run before the original; any false skips it.</summary>
    public readonly List<Func<T, bool>> Prefixes = new();
    /// <summary>Run after the original with (instance, ranOriginal).</summary>
    public readonly List<Action<T, bool>> Postfixes = new();

    /// <summary>Every prefix, then the original unless one said false, then every postfix; returns whether the original ran.</summary>
    public bool Run(T instance, Action original) => Run(instance, () => { original(); return true; });

    /// <summary>As <see cref="Run(T, Action)"/>, for an original that may decline (returns false when it did nothing).</summary>
    public bool Run(T instance, Func<bool> original)
    {
        bool run = true;
        foreach (var prefix in Prefixes.ToArray())
            if (!prefix(instance)) run = false;
        if (run) run = original();
        foreach (var postfix in Postfixes.ToArray()) postfix(instance, run);
        return run;
    }
}

/// <summary>One bullet's hit on an enemy, as the game's BulletHit receives it.</summary>
public sealed partial class BulletHitCall
{
    public Enemies.EnemyAgent Enemy = null!;
    public float Damage;
}
