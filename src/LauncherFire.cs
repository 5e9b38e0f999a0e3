/*
 * Hooks every bullet weapon's fire so Grenades.BeforeFire runs before the shot and AfterFire after
 * it. Each call is wrapped so an exception is logged rather than thrown into the game's fire call.
 */
using ForgeCore;

namespace ForgeOrdnanceArsenal;

internal static class LauncherFire
{
    internal static void Subscribe()
    {
        GameHooks.Fire.BulletWeapon.Before(weapon =>
        {
            try
            {
                Grenades.BeforeFire(weapon);
            }
            catch (System.Exception exception)
            {
                Plugin.Error("Grenade launcher fire hook failed: " + exception);
            }
        });
        // AfterFire is what clears the suppress flag set before the shot, so this hook must stay
        // registered with the Before hook.
        GameHooks.Fire.BulletWeapon.After((weapon, _) =>
        {
            try
            {
                Grenades.AfterFire(weapon);
            }
            catch (System.Exception exception)
            {
                Plugin.Error("Grenade launcher fire hook failed: " + exception);
            }
        });
    }
}
