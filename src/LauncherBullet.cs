using ForgeCore;

namespace ForgeOrdnanceArsenal;

// While a launcher shot is suppressed, its bullet hit is skipped.
internal static class LauncherBullet
{
    internal static void Subscribe()
    {
        GameHooks.BulletHit.Before(call =>
        {
            if (Grenades.Suppressing)
            {
                // Skips the original hit, so the launcher's bullet deals no damage of its own.
                call.Skip(false);
            }
        });
    }
}
