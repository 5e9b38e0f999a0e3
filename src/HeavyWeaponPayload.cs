/*
 * Parses a heavy weapon's JSON parameters, checks its model and gear, and returns them as
 * HeavyParameters. Parse throws PayloadParameterException naming the bad parameter, checking in
 * this order: model refusal, missing or collected gear block, empty GearJSON, a base item outside
 * the special slot, and then a model registration error. The execution, arrival and data callbacks
 * each pass straight to HeavyWeapons.
 */
using System.Collections.Generic;
using System.Text.Json;
using ForgeOrdnance;
using UnityEngine;

namespace ForgeOrdnanceArsenal
{
    /// <summary>A Volley special's body: parses the heavy weapon's parameters and hands execution,
    /// arrival and payload data to the heavy-weapon system.</summary>
    internal sealed class HeavyWeaponPayload : IOrdnancePayload, IOrdnancePayloadParser
    {
        /// <summary>
        /// These override limits are exposed through OverrideFields.
        /// </summary>
        private static readonly OrdnanceOverrideField[] Fields = new[]
        {
            new OrdnanceOverrideField("AmmoRatio", 0, 1, false),
            // Integer-only.
            new OrdnanceOverrideField("Magazine", 1, 1000, true),
            new OrdnanceOverrideField("AmmoCost", 0.01, 1000, false),
        };

        public object Parse(JsonElement payload)
        {
            HeavyWeaponSpec spec = HeavyWeaponSpec.Parse(payload);

            string modelRefusal = ArsenalArt.CheckWeaponModel(spec.Model);
            if (modelRefusal != null)
            {
                throw new PayloadParameterException("Model", modelRefusal);
            }

            // The gear must be an offline gear block whose base item is a special-slot part.
            GameData.PlayerOfflineGearDataBlock gear = spec.GearId.HasValue
                ? GameData.PlayerOfflineGearDataBlock.GetBlock(spec.GearId.Value)
                : GameData.PlayerOfflineGearDataBlock.GetBlock(spec.GearName);
            // A block whose WasCollected is set counts as missing, just like a null block.
            if (gear == null || gear.WasCollected)
            {
                throw new PayloadParameterException("Gear", $"no offline gear block " +
                    $"{(spec.GearId.HasValue ? spec.GearId.Value.ToString() : $"'{spec.GearName}'")} in this install.");
            }
            if (string.IsNullOrEmpty(gear.GearJSON))
            {
                throw new PayloadParameterException("Gear", "the gear block has no GearJSON.");
            }
            // The base item's id is read from the gear's JSON component range and then checked
            // against the item blocks.
            var range = new Gear.GearIDRange(gear.GearJSON);
            uint baseItem = range.GetCompID(Gear.eGearComponent.BaseItem);
            GameData.ItemDataBlock item = GameData.ItemDataBlock.GetBlock(baseItem);
            if (item == null || item.inventorySlot != Player.InventorySlot.GearSpecial)
            {
                throw new PayloadParameterException("Gear",
                    $"gear block {gear.persistentID} is not a special slot weapon (base item {baseItem}).");
            }

            // Registration runs only after every gear check passes, so a payload refused for its
            // gear never reaches it.
            string modelError = HeavyModels.Register(spec.Model, spec.Muzzle);
            if (modelError != null)
            {
                throw new PayloadParameterException("Model", modelError);
            }

            // The resolved block's persistentID is stored, so gear given by name also ends up as a
            // numeric id.
            return new HeavyParameters(spec, gear.persistentID);
        }

        public bool HasOwnArrival => true;
        public IReadOnlyList<OrdnanceOverrideField> OverrideFields => Fields;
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
