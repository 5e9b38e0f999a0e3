// Stand-in for ForgeCore's GameHooks: Before/After/Around over the game stand-in's patch points (as Harmony patches).
using System;
using System.Collections.Generic;
using Gear;
using StandIn;

namespace ForgeCore;

/// <summary>Hooks on the game's methods, each over the method's patch point.</summary>
public static partial class GameHooks
{
    /// <summary>BulletWeapon.BulletHit: a bullet's hit on an enemy; a Before hook may skip it.</summary>
    public static readonly SkippableHook<BulletHitCall> BulletHit = new(global::Gear.BulletWeapon.BulletHitPatch);
    /// <summary>ItemEquippable.TriggerReload.</summary>
    public static readonly Hook<ItemEquippable> ReloadTriggered = new(ItemEquippable.ReloadPatch);
    /// <summary>SentryGunInstance_Firing_Bullets.Fire: one sentry shot.</summary>
    public static readonly Hook<SentryGunInstance_Firing_Bullets> SentryFired = new(SentryGunInstance_Firing_Bullets.FirePatch);
    /// <summary>GearPartHolder.SpawnParts.</summary>
    public static readonly Hook<GearPartHolder> GearPartsSpawned = new(GearPartHolder.PartsPatch);
    /// <summary>BulletWeapon.OnWield.</summary>
    public static readonly Hook<global::Gear.BulletWeapon> BulletWeaponWielded = new(global::Gear.BulletWeapon.WieldPatch);

    /// <summary>The weapons' fire methods.</summary>
    public static partial class Fire
    {
        /// <summary>BulletWeapon.Fire: the local player's shot.</summary>
        public static readonly Hook<global::Gear.BulletWeapon> BulletWeapon = new(global::Gear.BulletWeapon.FirePatch);
        /// <summary>BulletWeaponSynced.Fire: a remote player's shot as this peer sees it.</summary>
        public static readonly Hook<global::Gear.BulletWeaponSynced> BulletWeaponSynced = new(global::Gear.BulletWeaponSynced.SyncedFirePatch);
    }
}

/// <summary>A hook on one game method. Hooking the same delegate again changes nothing.</summary>
public sealed partial class Hook<T>
{
    readonly PatchPoint<T> _point;
    readonly HashSet<Delegate> _hooked = new();

    internal Hook(PatchPoint<T> point) => _point = point;

    /// <summary>Runs before the method; never stops it.</summary>
    public void Before(Action<T> before)
    {
        if (_hooked.Add(before)) _point.Prefixes.Add(instance => { before(instance); return true; });
    }

    /// <summary>Runs after every call with (instance, whether the method ran).</summary>
    public void After(Action<T, bool> after)
    {
        if (_hooked.Add(after)) _point.Postfixes.Add(after);
    }

    /// <summary>
    /// <paramref name="before"/>'s result is handed to <paramref name="after"/> of the same call,
    /// with (instance, state, whether the method ran).
    /// </summary>
    public void Around<TState>(Func<T, TState> before, Action<T, TState, bool> after)
    {
        if (!_hooked.Add(before)) return;
        var states = new Stack<TState>();
        _point.Prefixes.Add(instance => { states.Push(before(instance)); return true; });
        _point.Postfixes.Add((instance, ran) => after(instance, states.Count > 0 ? states.Pop() : default!, ran));
    }

    /// <summary>
    /// <paramref name="before"/> returns whether the method may run (false skips it);
    /// <paramref name="after"/> follows a call that ran; <paramref name="final"/> closes every
    /// call, also when <paramref name="after"/> threw. Both get (instance, allowed, ran).
    /// </summary>
    public void Around(Func<T, bool> before, Action<T, bool, bool> after, Action<T, bool, bool> final)
    {
        if (!_hooked.Add(before)) return;
        var allowed = new Stack<bool>();
        _point.Prefixes.Add(instance =>
        {
            var allow = before(instance);
            allowed.Push(allow);
            return allow;
        });
        _point.Postfixes.Add((instance, ran) =>
        {
            var allow = allowed.Count > 0 && allowed.Pop();
            try { if (ran) after(instance, allow, ran); }
            finally { final(instance, allow, ran); }
        });
    }
}

/// <summary>A hook whose Before may skip the method. Hooking the same delegate again changes nothing.</summary>
public sealed partial class SkippableHook<T>
{
    readonly PatchPoint<T> _point;
    readonly HashSet<Delegate> _hooked = new();

    internal SkippableHook(PatchPoint<T> point) => _point = point;

    /// <summary>Runs before the method; <see cref="HookCall{T}.Skip"/> stops it.</summary>
    public void Before(Action<HookCall<T>> before)
    {
        if (!_hooked.Add(before)) return;
        _point.Prefixes.Add(instance =>
        {
            var call = new HookCall<T>();
            before(call);
            return !call.Skipped;
        });
    }
}

/// <summary>One call of a hooked method, as a Before hook sees it.</summary>
public sealed partial class HookCall<T>
{
    internal HookCall() { }

    internal bool Skipped { get; private set; }

    /// <summary>Skips the method. The game stand-in's skipped call always returns false, whatever the result.</summary>
    public void Skip(bool result) => Skipped = true;
}
