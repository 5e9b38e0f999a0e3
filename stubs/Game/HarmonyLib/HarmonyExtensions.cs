// Stand-in for the loader's Harmony flavour: UnpatchSelf, which Lib.Harmony lacks, removes this instance's patches.
namespace HarmonyLib;

public static partial class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
