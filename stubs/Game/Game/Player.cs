// Stand-in for the game's players: the agent with its camera, inventory and wield sync, the backpack and its special ammo.
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Players here are plain objects that World wires together. Wielding a slot looks up that
    /// slot's backpack item, makes it the inventory's wielded item, and calls OnWield when it is a
    /// bullet weapon. A player's backpack is found by matching the owner against World's players.
    /// </summary>
    public enum InventorySlot { None, GearStandard, GearSpecial, Consumable }
    public enum AmmoType { Special }

    public partial class PlayerAgent : Agents.Agent
    {
        public SNetwork.SNetPlayer Owner { get; internal set; } = null!;
        public FPSCamera FPSCamera { get; internal set; } = null!;
        public PlayerInventory? Inventory { get; internal set; }
        public PlayerSync Sync { get; internal set; } = null!;
        public PlayerBackpack Backpack { get; internal set; } = null!;
        public Vector3 EyePosition => FPSCamera.transform.position;
        public int DimensionIndex { get; set; }
        public bool IsLocallyOwned { get; internal set; }
        public bool Alive { get; set; } = true;
    }

    public partial class PlayerInventory
    {
        public ItemEquippable? WieldedItem { get; set; }
    }

    /// <summary>The player's synced requests; wielding switches the held item to the slot's item.</summary>
    public partial class PlayerSync
    {
        readonly PlayerAgent _agent;
        internal PlayerSync(PlayerAgent agent) => _agent = agent;

        public void WantsToWieldSlot(InventorySlot slot, bool broadcastOnly)
        {
            if (!_agent.Backpack.TryGetBackpackItem(slot, out var item) || item.Instance is not ItemEquippable held ||
                held.WasCollected) return;
            if (_agent.Inventory is null || _agent.Inventory.WieldedItem == held) return;
            _agent.Inventory.WieldedItem = held;
            StandIn.Trace.Write($"{_agent.Owner.NickName} wields {slot} ({held.name})");
            if (held is Gear.BulletWeapon weapon) weapon.OnWield();
        }
    }

    public static partial class PlayerBackpackManager
    {
        public static PlayerBackpack? LocalBackpack => StandIn.World.LocalPlayer.Backpack;

        public static bool TryGetBackpack(SNetwork.SNetPlayer owner, out PlayerBackpack backpack)
        {
            foreach (var p in StandIn.World.Players)
                if (p.Owner == owner && !p.WasCollected) { backpack = p.Backpack; return true; }
            backpack = null!;
            return false;
        }
    }

    public partial class PlayerBackpack
    {
        readonly Dictionary<InventorySlot, BackpackItem> _items = new();
        internal PlayerBackpack() => AmmoStorage = new PlayerAmmoStorage();

        public PlayerAmmoStorage AmmoStorage { get; }

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item) =>
            _items.TryGetValue(slot, out item!);

        internal void SetItem(InventorySlot slot, BackpackItem item) => _items[slot] = item;
    }

    public partial class BackpackItem
    {
        public Item? Instance { get; set; }
        public bool IsLoaded { get; set; }
        public Gear.GearIDRange? GearIDRange { get; set; }
    }

    public partial class PlayerAmmoStorage
    {
        public InventorySlotAmmo SpecialAmmo { get; } = new();
    }

    /// <summary>One slot's ammunition in the pack: ammo units, spent at CostOfBullet per bullet.</summary>
    public partial class InventorySlotAmmo
    {
        public float AmmoMaxCap { get; set; }
        public float AmmoInPack { get; set; }
        public float CostOfBullet { get; set; } = 1f;
        public int BulletsInPack => CostOfBullet > 0f ? (int)(AmmoInPack / CostOfBullet + 1e-4f) : 0;
    }
}

/// <summary>The player's first-person camera.</summary>
public partial class FPSCamera : UnityEngine.Component { }
