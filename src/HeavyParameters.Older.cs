/*
 * Pairs a heavy weapon spec with a gear id; ArsenalText treats ordnance definitions whose
 * Parameters are this record as heavy weapons.
 */
namespace ForgeOrdnanceArsenal;

internal sealed record HeavyParameters(HeavyWeaponSpec Spec, uint GearId);
