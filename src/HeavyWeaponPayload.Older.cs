using System.Text.Json;
using ForgeOrdnance;
using ForgeUI;

namespace ForgeOrdnanceArsenal
{
    /// <summary>
    /// Heavy Weapons Drop: a payload pod opens and the call-down's special weapon rack is there.
    ///
    /// The gear block is named on the float (`payload.args.gear` -> `PlayerOfflineGearDataBlock`
    /// `persistentID`); it must be a special slot weapon, and the model is claimed on parse.
    /// The host arrival runs in Execute; the presentation runs in OnArrived and OnData.
    /// </summary>
    internal sealed class HeavyWeaponPayload : IOrdnancePayload, IOrdnancePayloadParser
    {
        public object Parse(JsonElement payload)
        {
            HeavyWeaponSpec spec = HeavyWeaponSpec.Parse(payload);
            // The model is checked before any gear lookup, so a bad model is reported first.
            string? modelError = ArsenalArt.CheckWeaponModel(spec.Model);
            if (modelError != null)
            {
                throw new PayloadParameterException("Model", modelError);
            }

            // A numeric id takes precedence; the name lookup runs only when no id was given.
            GameData.PlayerOfflineGearDataBlock? gear = spec.GearId != null
                ? GameData.PlayerOfflineGearDataBlock.GetBlock(spec.GearId.Value)
                : GameData.PlayerOfflineGearDataBlock.GetBlock(spec.GearName);
            // A block the native side has already collected counts as missing, the same as a null
            // lookup.
            if (gear == null || gear.WasCollected)
            {
                throw new PayloadParameterException("Gear", "no offline gear block " +
                    (spec.GearId != null ? spec.GearId.Value.ToString() : "'" + spec.GearName + "'") +
                    " in this install.");
            }
            if (string.IsNullOrEmpty(gear.GearJSON))
            {
                throw new PayloadParameterException("Gear", "the gear block has no GearJSON.");
            }

            // The gear's base item names the ItemDataBlock it is built on.
            var range = new Gear.GearIDRange(gear.GearJSON);
            // The slot check reads the base item's ItemDataBlock, not the offline gear block
            // itself, since only the catalog item carries inventorySlot.
            uint baseItemId = range.GetCompID(Gear.eGearComponent.BaseItem);
            GameData.ItemDataBlock? catalog = GameData.ItemDataBlock.GetBlock(baseItemId);
            if (catalog == null || catalog.inventorySlot != Player.InventorySlot.GearSpecial)
            {
                throw new PayloadParameterException("Gear", "gear block " + gear.persistentID +
                    " is not a special slot weapon (base item " + baseItemId + ").");
            }

            // Registration comes last so a model is only claimed once every other check has
            // passed; a failure above leaves no claim behind.
            string? claimError = HeavyModels.Register(spec.Model);
            if (claimError != null)
            {
                throw new PayloadParameterException("Model", claimError);
            }
            return new HeavyParameters(spec, gear.persistentID);
        }

        /// <summary>
        /// This payload supplies its own arrival, so the host work runs in Execute rather than a
        /// default arrival.
        /// </summary>
        public bool HasOwnArrival => true;

        public bool SupportsDirect => true;

        public void Execute(OrdnanceExecution execution)
        {
            HeavyWeapons.HostArrived(execution);
        }

        public void OnArrived(OrdnancePresentation presentation)
        {
            HeavyWeapons.ShowRack(presentation);
        }

        public void OnData(OrdnancePayloadData data)
        {
            HeavyWeapons.OnData(data);
        }
    }
}
