using System.Text.Json;
using ForgeOrdnance;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Cross-assembly surface for plugins without a compile reference to Arsenal.
/// </summary>
public static class ArsenalControl
{
    /// <summary>The heavy racks you are carrying, as described by the heavy weapons.</summary>
    public static string Racks() => HeavyWeapons.Describe();
}
