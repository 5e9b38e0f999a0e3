using System;
using ForgeUI;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Key actions Arsenal registers with ForgeUI.
/// </summary>
internal static class ArsenalKeys
{
    internal static KeyAction? Drop;

    /// <summary>Registers the key that drops the heavy weapon.</summary>
    internal static void Register()
    {
        // A null from AddKeyAction becomes an exception, so Register fails instead of leaving Drop
        // null. The default key is G, in the on-foot context.
        Drop = UIKit.Mod(Plugin.Id).AddKeyAction("DropHeavyWeapon", "keys.drop", "keys.group", "G",
                KeyMode.Both, "on-foot", KeyModes.TagOrLight)
            ?? throw new InvalidOperationException("ForgeUI refused the key action DropHeavyWeapon; see its error.");
    }
}
