/*
 * Pairs a heavy weapon spec with a gear id.
 */
namespace ForgeOrdnanceArsenal;

internal sealed record HeavyParameters(HeavyWeaponSpec Spec, uint GearId);
