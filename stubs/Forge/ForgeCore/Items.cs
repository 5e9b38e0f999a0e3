// Stand-in for ForgeCore's Items spawner, over the game stand-in's world items.
using System;
using AIGraph;
using GameData;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeCore;

/// <summary>Why an item spawn was refused (None when it was not).</summary>
public enum ItemSpawnRefusal
{
    None,
    NotHost,
    NoCourseNode,
    UnknownItem,
}

public static partial class Items
{
    /// <summary>Raised for every item that spawns in the level.</summary>
    public static event Action<pItemSpawnData, ItemReplicator>? Spawned
    {
        add => StandIn.World.ItemSpawned += value;
        remove => StandIn.World.ItemSpawned -= value;
    }

    /// <summary>
    /// Host only: spawns an item of the block in a course node; null, with the reason in
    /// <paramref name="refusal"/>, when it cannot. <see cref="Spawned"/> is raised for it.
    /// </summary>
    public static ItemReplicator? Spawn(uint itemId, InventorySlot slot, pItemData_Custom custom, ItemMode mode,
        Vector3 position, Quaternion rotation, AIG_CourseNode node, ref ItemSpawnRefusal refusal)
    {
        refusal = !Session.IsHost ? ItemSpawnRefusal.NotHost
            : node == null ? ItemSpawnRefusal.NoCourseNode
            : ItemDataBlock.GetBlock(itemId) == null ? ItemSpawnRefusal.UnknownItem
            : ItemSpawnRefusal.None;
        return refusal == ItemSpawnRefusal.None ? StandIn.World.SpawnItem(itemId, position, rotation) : null;
    }

    /// <summary>Removes a spawned item from the level.</summary>
    public static void Despawn(IReplicator replicator) => StandIn.World.DespawnItem(replicator);
}
