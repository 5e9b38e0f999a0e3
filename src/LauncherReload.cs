/*
 * Wraps the game's reload trigger. The first delegate records whether the item was already
 * reloading, and Postfix then receives that state along with whether the original ran.
 */
using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

// Plays the launcher's own reload sound when the local player starts reloading it.
internal static class LauncherReload
{
    internal static void Subscribe()
    {
        GameHooks.ReloadTriggered.Around(
            item => item.IsReloading,
            (item, wasReloading, ran) => Postfix(item, ran, wasReloading));
    }

    /// <summary>
    /// __state holds the reloading flag from before the call, and __runOriginal reports whether the
    /// game's own reload logic ran.
    /// </summary>
    private static void Postfix(ItemEquippable __instance, bool __runOriginal, bool __state)
    {
        var backpack = PlayerBackpackManager.LocalBackpack;
        // The sound plays only on a fresh reload. The original must have run, the item must have
        // gone from not reloading to reloading, and it must be the local player's special-slot
        // item. A launcher must be active, and the item must be the exact instance in the
        // backpack's special slot.
        if (!__runOriginal || __state || !__instance.IsReloading ||
            __instance.Owner == null || !__instance.Owner.IsLocallyOwned ||
            __instance.ItemDataBlock?.inventorySlot != InventorySlot.GearSpecial ||
            HeavyWeapons.ActiveLauncher == null ||
            backpack == null ||
            !backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var backpackItem) ||
            backpackItem?.Instance != __instance)
        {
            return;
        }

        // The sound is attached to the weapon, with isSelf set and the owner's dimension passed
        // along.
        ArsenalAudio.PlayAttached(ArsenalAudio.Cue.GrenadeReload, __instance.gameObject,
            (int)__instance.Owner.DimensionIndex, isSelf: true);
    }
}
