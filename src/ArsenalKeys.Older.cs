/*
 * Registers the heavy weapon drop key under the mod's UI entry, bound by default to G, firing on
 * key down and tagged on-foot.
 */
using ForgeUI;
using static ForgeUI.UIKit;

namespace ForgeOrdnanceArsenal;

internal static class ArsenalKeys
{
    internal static KeyAction Drop = null!;

    internal static void Register()
    {
        // Throwing here stops Drop from staying null after a refused registration.
        Drop = Mod("EvtaNix.ForgeOrdnanceArsenal").AddKeyAction("DropHeavyWeapon", "keys.drop", "keys.group", "G", KeyMode.OnDown, "on-foot")
               ?? throw new System.InvalidOperationException("ForgeUI refused the key action DropHeavyWeapon; see its error.");
    }
}
