// Stand-in for ForgeCore's Checkpoint (the maker's library is not available here): the game's checkpoint as it touches the local special slot; the host's part saves and reloads it.
using System;
using Player;
using UnityEngine;
using GearIDRange = Gear.GearIDRange;

namespace ForgeCore;

public static partial class Checkpoint
{
    /// <summary>How long the game takes to assemble the special weapon a reload restored.</summary>
    const float SettleSeconds = .5f;

    static Saved? _saved;
    static BackpackItem? _restoring;
    static float _settleAt;

    sealed record Saved(PlayerAgent Player, GearIDRange? Gear, float Pool, float CostOfBullet, int Clip,
        SpecialSlotLease[] Leases);

    /// <summary>False from a checkpoint reload until the game has assembled the special weapon it restored.</summary>
    public static bool Settled { get { Advance(); return _restoring is null; } }

    /// <summary>Host side: the game saved a checkpoint (the local special slot, its ammunition and its holders).</summary>
    public static void Save()
    {
        var slot = global::ForgeCore.Gear.SpecialSlot;
        var player = StandIn.World.LocalPlayer;
        GearIDRange? gear = null;
        int clip = 0;
        var ammo = player.Backpack.AmmoStorage.SpecialAmmo;
        if (player.Backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item))
        {
            gear = item.GearIDRange;
            clip = item.Instance?.TryCast<global::Gear.BulletWeapon>()?.GetCurrentClip() ?? 0;
        }
        _saved = new Saved(player, gear, ammo.AmmoInPack, ammo.CostOfBullet, clip, slot.Leases);
        slot.CheckpointHolder = slot.Top?.Owner;
        StandIn.Trace.Write($"checkpoint saved: special slot {gear?.PublicGearName ?? "empty"}, holder {slot.CheckpointHolder ?? "none"}");
    }

    /// <summary>
    /// Host side: the game goes back to the last checkpoint of this level. The special slot gets the saved gun
    /// (assembled by the game over <see cref="SettleSeconds"/>) and ammunition, only the slot's holders of then
    /// that still hold it keep it, and <see cref="GameEvents.CheckpointReloaded"/> is raised.
    /// </summary>
    public static void Reload()
    {
        var player = StandIn.World.LocalPlayer;
        if (_saved is { } saved && ReferenceEquals(saved.Player, player))
        {
            LoanedGun.Forget();
            if (saved.Gear is { } gear)
            {
                var weapon = StandIn.World.EquipSpecial(player, gear);
                var ammo = player.Backpack.AmmoStorage.SpecialAmmo;
                ammo.AmmoInPack = saved.Pool;
                ammo.CostOfBullet = saved.CostOfBullet;
                weapon.Clip = Math.Clamp(saved.Clip, 0, weapon.GetMaxClip());
                if (player.Backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item))
                {
                    item.IsLoaded = false;
                    _restoring = item;
                    _settleAt = Time.time + SettleSeconds;
                }
            }
            global::ForgeCore.Gear.SpecialSlot.RestoreLeases(saved.Leases);
            StandIn.Trace.Write($"checkpoint reloaded: special slot {saved.Gear?.PublicGearName ?? "empty"}");
        }
        else StandIn.Trace.Write("checkpoint reloaded: nothing saved in this level");
        GameEvents.RaiseCheckpointReloaded();
    }

    /// <summary>Finishes the game's assembly of the restored gun once its time has come.</summary>
    internal static void Advance()
    {
        if (_restoring is null || Time.time < _settleAt) return;
        var item = _restoring;
        _restoring = null;
        if (item.Instance is null || item.Instance.WasCollected) return;
        item.IsLoaded = true;
        StandIn.Trace.Write($"checkpoint settled: {item.GearIDRange?.PublicGearName} assembled");
    }
}
