// Stand-in for ForgeCore's LoanedGun (the maker's library is not available here): swaps a lent gun and the player's own weapon in the local special slot.
using System;
using System.Collections.Generic;
using GameData;
using Player;
using GearIDRange = Gear.GearIDRange;
using BulletWeapon = Gear.BulletWeapon;

namespace ForgeCore;

/// <summary>
/// The swap of the local special slot. A gun put in the slot is not loaded until its parts are finished, a few
/// a frame, by its holder; only then does it count as settled.
/// </summary>
public static partial class LoanedGun
{
    /// <summary>Items in the slot whose parts are still being finished: parts done and parts in all.</summary>
    static readonly Dictionary<BackpackItem, (int Done, int Total)> Assembling = new();
    static BulletWeapon? _lastSettled;

    /// <summary>Throws when the gear cannot be built here as a special-slot gun.</summary>
    public static void Require(GearIDRange gear)
    {
        var name = gear.PublicGearName;
        var itemId = gear.GetCompID(global::Gear.eGearComponent.BaseItem);
        var item = ItemDataBlock.GetBlock(itemId) ?? throw new InvalidOperationException($"{name}: item block {itemId} is not loaded.");
        if (item.inventorySlot != InventorySlot.GearSpecial)
            throw new InvalidOperationException($"{name}: item block {itemId} is not a special-slot item.");
        var categoryId = gear.GetCompID(global::Gear.eGearComponent.Category);
        var category = GearCategoryDataBlock.GetBlock(categoryId) ?? throw new InvalidOperationException($"{name}: gear category {categoryId} is not loaded.");
        var mode = (eWeaponFireMode)gear.GetCompID(global::Gear.eGearComponent.FireMode);
        uint archetype = mode switch
        {
            eWeaponFireMode.Semi => category.SemiArchetype,
            eWeaponFireMode.Burst => category.BurstArchetype,
            eWeaponFireMode.Auto => category.AutoArchetype,
            eWeaponFireMode.SemiBurst => category.SemiBurstArchetype,
            _ => throw new InvalidOperationException($"{name}: fire mode {mode} is unknown.")
        };
        if (ArchetypeDataBlock.GetBlock(archetype) is null)
            throw new InvalidOperationException($"{name}: archetype {archetype} for {mode} fire is not loaded.");
    }

    /// <summary>The local player's backpack and the item in its special slot.</summary>
    public static bool TryLocalSpecial(out PlayerBackpack backpack, out BackpackItem item)
    {
        Checkpoint.Advance();
        item = null!;
        backpack = Players.Local is null ? null! : PlayerBackpackManager.LocalBackpack!;
        return backpack is not null && backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out item) && item is not null;
    }

    /// <summary>The own weapon leaves the slot: its pool and clip are saved with it.</summary>
    public static void OwnLeaves()
    {
        var own = Gear.SpecialSlot.Own ?? throw new InvalidOperationException("No own special weapon is remembered.");
        Gear.ReadOwnAmmo(own);
        Gear.SpecialSlot.Leaves();
        StandIn.Trace.Write($"swap: own weapon {own.Checksum:x8} leaves (pool {own.Pool:0.##}, clip {own.Clip})");
    }

    /// <summary>Builds the gear into the local special slot and wields it; its parts are still to be finished.</summary>
    public static void Equip(GearIDRange gear)
    {
        var weapon = Put(gear);
        StandIn.Trace.Write($"swap: equip {gear.PublicGearName} ({Parts(weapon)} parts)");
    }

    /// <summary>Finishes up to count parts of the gun in the slot; with the last one the gun is loaded.</summary>
    public static void FinishParts(BackpackItem item, int count)
    {
        if (!Assembling.TryGetValue(item, out var parts)) return;
        parts.Done = Math.Min(parts.Total, parts.Done + count);
        if (parts.Done < parts.Total) { Assembling[item] = parts; return; }
        Assembling.Remove(item);
        Load(item);
        StandIn.Trace.Write($"swap: {item.GearIDRange?.PublicGearName} assembled ({parts.Total} parts)");
    }

    /// <summary>True when the slot's gun is loaded, assembled and alive, with no checkpoint still settling.</summary>
    public static bool Settled(BackpackItem item, ref BulletWeapon weapon)
    {
        Checkpoint.Advance();
        if (!Checkpoint.Settled || !item.IsLoaded || Assembling.ContainsKey(item) ||
            item.Instance?.TryCast<BulletWeapon>() is not { WasCollected: false } gun) return false;
        weapon = gun;
        if (!ReferenceEquals(_lastSettled, gun))
        {
            _lastSettled = gun;
            StandIn.Trace.Write($"swap: {item.GearIDRange?.PublicGearName} settled");
        }
        return true;
    }

    /// <summary>Puts the remembered own weapon back in the slot with its pool and clip; false when there is none or no player.</summary>
    public static bool EquipOwn()
    {
        var own = Gear.SpecialSlot.Own;
        if (own is null || Players.Local is null || PlayerBackpackManager.LocalBackpack is null) return false;
        var weapon = Put(new GearIDRange(own.Json));
        var ammo = PlayerBackpackManager.LocalBackpack.AmmoStorage.SpecialAmmo;
        ammo.AmmoInPack = Math.Clamp(own.Pool, 0f, ammo.AmmoMaxCap);
        weapon.Clip = Math.Clamp(own.Clip, 0, weapon.GetMaxClip());
        StandIn.Trace.Write($"swap: own weapon {weapon.name} back (pool {ammo.AmmoInPack:0.##}, clip {weapon.Clip})");
        return true;
    }

    /// <summary>Ends the swap: anything still assembling is finished, and the ammo type follows the gun in the slot.</summary>
    public static void EndSwap()
    {
        foreach (var item in new List<BackpackItem>(Assembling.Keys)) Load(item);
        Assembling.Clear();
        string held = "nothing";
        if (TryLocalSpecial(out var backpack, out var slot) && slot.Instance?.TryCast<BulletWeapon>() is { WasCollected: false } gun)
        {
            held = gun.name;
            if (gun.ArchetypeData is { CostOfBullet: > 0 } archetype)
                backpack.AmmoStorage.SpecialAmmo.CostOfBullet = archetype.CostOfBullet;
        }
        StandIn.Trace.Write($"swap: ended ({held} in the special slot)");
    }

    /// <summary>A checkpoint reload rebuilt the slot: the game assembles it, not a swap.</summary>
    internal static void Forget() => Assembling.Clear();

    /// <summary>Builds the gear into the local special slot, not loaded until its parts are finished, and wields it.</summary>
    static BulletWeapon Put(GearIDRange gear)
    {
        var agent = Players.Local ?? throw new InvalidOperationException("There is no local player.");
        var weapon = StandIn.World.EquipSpecial(agent, gear);
        if (!agent.Backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item))
            throw new InvalidOperationException("The special slot did not take the gun.");
        foreach (var stale in new List<BackpackItem>(Assembling.Keys))
            if (stale.Instance is null || stale.Instance.WasCollected) Assembling.Remove(stale);
        item.IsLoaded = false;
        Assembling[item] = (0, Parts(weapon));
        agent.Sync.WantsToWieldSlot(InventorySlot.GearSpecial, false);
        return weapon;
    }

    /// <summary>A gun has one part per child of its part holder (at least one).</summary>
    static int Parts(BulletWeapon weapon) => Math.Max(1, weapon.GearPartHolder?.transform.childCount ?? 1);

    static void Load(BackpackItem item)
    {
        item.IsLoaded = true;
        if (item.Instance?.TryCast<ItemEquippable>()?.GearPartHolder is { PartsSpawned: false } holder) holder.SpawnParts();
    }
}
