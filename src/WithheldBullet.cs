/*
 * Hooks heavy weapons into game events. The fire hook calls Grenades before and after a bullet
 * weapon fires, and the bullet-hit hook skips the hit while a WithheldBullet flag is set. The
 * reload hook plays the launcher reload cue for the local player. HeavyFx adds muzzle effects for
 * non-launcher heavy models, both for local fire and for synced remote fire. Launcher is set in
 * BeforeFire and cleared in AfterFire and by the fire hook's third callback.
 */
using System;
using Enemies;
using ForgeCore;
using ForgeOrdnance;
using ForgeVisual;
using Gear;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

// A launcher shell is a grenade, but its fire event is a bullet. Recognise that bullet and withhold its
// bullet-damage request.
internal static class WithheldBullet
{
    /// <summary>
    /// True only from a launcher's BeforeFire until it is cleared after that fire.
    /// </summary>
    internal static bool Launcher;
    internal static bool Homing;

    internal static void Subscribe() => GameHooks.BulletHit.Before(call =>
    {
        if (Launcher || Homing) call.Skip(false);
    });
}

internal static class LauncherReload
{
    internal static void Subscribe()
    {
        // The first delegate captures IsReloading before the reload call, and the second receives
        // it as wasReloading.
        GameHooks.ReloadTriggered.Around(
            item => item.IsReloading,
            static (item, wasReloading, ran) => AfterReload(item, ran, wasReloading));
    }

    private static void AfterReload(ItemEquippable weapon, bool ran, bool wasReloading)
    {
        var backpack = Player.PlayerBackpackManager.LocalBackpack;
        // Plays the cue only when this call started a reload, for the local player's special-slot
        // weapon that is also the backpack's special item, while a launcher is active.
        if (ran && !wasReloading && weapon.IsReloading && weapon.Owner != null && weapon.Owner == ForgeCore.Players.Local
            && weapon.ItemDataBlock is { inventorySlot: Player.InventorySlot.GearSpecial } && HeavyWeapons.ActiveLauncher != null
            && backpack != null && backpack.TryGetBackpackItem(Player.InventorySlot.GearSpecial, out var item)
            && item?.Instance == weapon)
            ArsenalAudio.PlayAttached(ArsenalAudio.Cue.GrenadeReload, weapon.gameObject,
                (int)weapon.Owner.DimensionIndex, true);
    }
}

internal static class LauncherFire
{
    internal static void Subscribe()
    {
        GameHooks.Fire.BulletWeapon.Around(
            static weapon =>
            {
                try { Grenades.BeforeFire(weapon); }
                catch (Exception ex) { Plugin.Logger.ErrorOnce("Grenade launcher fire hook failed: " + ex); }
                // Returns true in every case, even when BeforeFire throws.
                return true;
            },
            static (weapon, _, _) =>
            {
                try { Grenades.AfterFire(weapon); HeavyFx.AfterFire(weapon); }
                catch (Exception ex) { Plugin.Logger.ErrorOnce("Grenade launcher fire hook failed: " + ex); }
            },
            static (_, _, _) => WithheldBullet.Launcher = false);
        GameHooks.Fire.BulletWeaponSynced.After(static (weapon, _) =>
        {
            try { HeavyFx.AfterSyncedFire(weapon); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("Heavy weapon remote effect failed: " + ex); }
        });
    }
}

internal static class HeavyFx
{
    internal static void AfterFire(BulletWeapon weapon)
    {
        // Launchers/homing own their rounds and must not consume the broader standard-rifle wrapper.
        if (HeavyWeapons.ActiveLauncher != null || HeavyWeapons.ActiveHoming != null) return;
        var model = HeavyWeapons.ActiveModel;
        var shooter = weapon.Owner;
        if (model == null || shooter == null || shooter != ForgeCore.Players.Local
            || weapon.ItemDataBlock is not { inventorySlot: Player.InventorySlot.GearSpecial }) return;
        var eye = shooter.FPSCamera.transform;
        // Use the shown muzzle when available; the eye-based fallback is only for a missing attachment.
        var bore = weapon.MuzzleAlign != null ? Combat.ShownMuzzle(weapon, eye.position) : eye.position + eye.forward * 0.8f;
        Draw(model, bore, eye.forward);
    }

    internal static void AfterSyncedFire(ItemEquippable weapon)
    {
        // Remote fire needs a muzzle transform and a worn model for the weapon.
        if (weapon.MuzzleAlign == null || !HeavyWeapons.TryWornModel(weapon.Pointer, out var model)) return;
        var muzzle = weapon.MuzzleAlign;
        Draw(model, muzzle.position, muzzle.forward);
    }

    private static void Draw(string model, Vector3 bore, Vector3 forward)
    {
        var muzzle = HeavyModels.MuzzleOf(model);
        // Models without a muzzle kind get no effect; Amr uses its own slot, and every other kind
        // uses the Mg slot.
        if (muzzle == HeavyMuzzle.None) return;
        ArsenalFxSlots.Play(muzzle == HeavyMuzzle.Amr ? ArsenalFxSlots.AmrMuzzle : ArsenalFxSlots.MgMuzzle,
            bore, forward);
    }
}
