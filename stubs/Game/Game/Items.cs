// Stand-in for the game's items: equippable items with reload, fog repellers, item replicators and spawn data.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

/// <summary>An item in the world or in a player's hands.</summary>
public partial class Item : Component
{
    public uint ItemID { get; internal set; }
}

public partial class ItemEquippable : Item
{
    /// <summary>Wraps TriggerReload(): starts a reload that TickReload finishes after the reload time.</summary>
    public static readonly PatchPoint<ItemEquippable> ReloadPatch = new();
    static readonly List<ItemEquippable> Reloading = new();

    public bool IsReloading { get; private set; }
    float ReloadDoneAt;
    public Player.PlayerAgent? Owner { get; set; }
    public GameData.ItemDataBlock? ItemDataBlock { get; set; }
    public Transform? MuzzleAlign { get; set; }
    public Gear.GearPartHolder? GearPartHolder { get; set; }

    public void TriggerReload() => ReloadPatch.Run(this, () =>
    {
        if (IsReloading || !CanReload) return;
        IsReloading = true;
        ReloadDoneAt = Time.time + ReloadTime;
        Reloading.Add(this);
        Trace.Write($"{name} reloading");
    });

    /// <summary>Host side, each frame: finishes every reload whose time has come.</summary>
    public static void TickReload(float now)
    {
        foreach (var item in Reloading.ToArray())
        {
            if (item.WasCollected) { Reloading.Remove(item); continue; }
            if (now < item.ReloadDoneAt) continue;
            Reloading.Remove(item);
            item.IsReloading = false;
            item.Refill();
            Trace.Write($"{item.name} reloaded");
        }
    }
    internal static void ClearReloads() => Reloading.Clear();

    protected virtual float ReloadTime => 0f;
    protected virtual bool CanReload => false;
    protected virtual void Refill() { }
}

/// <summary>The fog repeller item: a sphere that clears fog around it.</summary>
public partial class FogRepellerInstance : Item
{
    public FogRepellerSphere? m_repellerSphere { get; internal set; }
    public ItemReplicationWrapper? ReplicationWrapper { get; internal set; }
}

public partial class FogRepellerSphere : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    float _range, _life;
    public float Range { get => _range; set { _range = value; Trace.Write($"fog sphere range {value:0.##}"); } }
    public float LifeDuration { get => _life; set { _life = value; Trace.Write($"fog sphere life {value:0.##}"); } }
}

public partial class ItemReplicationWrapper : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    public SNetwork.IReplicator Replicator { get; internal set; } = null!;
}

/// <summary>The replicator of a spawned world item.</summary>
public partial class ItemReplicator : SNetwork.IReplicator
{
    public Item? Item { get; internal set; }
}

/// <summary>What the game sends when an item spawns.</summary>
public partial struct pItemSpawnData { }

public partial struct pItemData_Custom
{
    public float ammo;
}

public enum ItemMode { Dropped }
