// Host side of the game stand-in: the tiny level (one course node, the players, enemies, items and sentries).
using System;
using System.Collections.Generic;
using GameData;
using Gear;
using Player;
using UnityEngine;
using EnemyAgent = Enemies.EnemyAgent;

namespace StandIn;

public static partial class World
{
    static PlayerAgent? _local;
    static int _nextEnemy, _nextSentry;

    /// <summary>True when this process is the session's host.</summary>
    public static bool IsHost { get; set; } = true;
    /// <summary>The local player (made by the first Reset when none was called yet).</summary>
    public static PlayerAgent LocalPlayer { get { if (_local is null) Reset(); return _local!; } }
    public static readonly List<PlayerAgent> Players = new();
    public static readonly List<EnemyAgent> Enemies = new();
    public static readonly List<ItemReplicator> Items = new();
    public static readonly List<SentryGunInstance> Sentries = new();
    /// <summary>The level's one course node.</summary>
    public static AIGraph.AIG_CourseNode Node { get; private set; } = new();
    /// <summary>The player's own special gear (a PlayerOfflineGearDataBlock id; 0 = none), set by GameDataFile.</summary>
    public static uint OwnSpecialGear { get; set; }
    /// <summary>Raised after an item spawned, as the game's item spawn callback.</summary>
    public static event Action<pItemSpawnData, ItemReplicator>? ItemSpawned;

    /// <summary>A fresh level: no enemies, items or sentries, a new local player at the origin; game data stays.</summary>
    public static void Reset()
    {
        foreach (var e in Enemies) UnityEngine.Object.Remove(e.gameObject);
        foreach (var i in Items) if (i.Item is { } item) UnityEngine.Object.Remove(item.gameObject);
        foreach (var s in Sentries) UnityEngine.Object.Remove(s.gameObject);
        foreach (var p in Players) UnityEngine.Object.Remove(p.gameObject);
        Enemies.Clear(); Items.Clear(); Sentries.Clear(); Players.Clear();
        ItemEquippable.ClearReloads();
        InputMapper.EndFrame();
        _nextEnemy = _nextSentry = 0;
        Node = new AIGraph.AIG_CourseNode();
        MakePlayer(1, Vector3.zero, true);
    }

    /// <summary>Adds a remote player standing at a point (camera at eye height 1.6 looking along +z) with its own special weapon.</summary>
    public static PlayerAgent AddPlayer(ulong lookup, Vector3 position) => MakePlayer(lookup, position, false);

    static PlayerAgent MakePlayer(ulong lookup, Vector3 position, bool local)
    {
        var go = new GameObject($"player {lookup}");
        var agent = go.Attach(new PlayerAgent());
        agent.Owner = new SNetwork.SNetPlayer { Lookup = lookup, NickName = $"player {lookup}" };
        agent.IsLocallyOwned = local;
        agent.Inventory = new PlayerInventory();
        agent.Sync = new PlayerSync(agent);
        agent.Backpack = new PlayerBackpack();
        var camera = new GameObject($"camera {lookup}");
        camera.transform.SetParent(go.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        agent.FPSCamera = camera.Attach(new FPSCamera());
        go.transform.position = position;
        Players.Add(agent);
        // Set before the weapon is built, so hooks that run meanwhile already find the local player.
        if (local) _local = agent;
        if (OwnSpecialGear != 0 && PlayerOfflineGearDataBlock.GetBlock(OwnSpecialGear) is { } own)
        {
            EquipSpecial(agent, new GearIDRange(own.GearJSON));
            agent.Sync.WantsToWieldSlot(InventorySlot.GearSpecial, false);
        }
        return agent;
    }

    /// <summary>Builds a weapon from game data and puts it in the player's special slot (the old one is destroyed).</summary>
    public static BulletWeapon EquipSpecial(PlayerAgent owner, GearIDRange gear)
    {
        var weapon = MakeWeapon(gear, owner);
        var pack = owner.Backpack;
        bool wielded = false;
        if (pack.TryGetBackpackItem(InventorySlot.GearSpecial, out var old) && old.Instance is { } previous)
        {
            wielded = owner.Inventory is { } inventory && inventory.WieldedItem == previous;
            if (wielded) owner.Inventory!.WieldedItem = null;
            UnityEngine.Object.Remove(previous.gameObject);
        }
        pack.SetItem(InventorySlot.GearSpecial, new BackpackItem { Instance = weapon, IsLoaded = true, GearIDRange = gear });
        var ammo = pack.AmmoStorage.SpecialAmmo;
        if (weapon.ArchetypeData is { } a)
        {
            ammo.CostOfBullet = a.CostOfBullet > 0f ? a.CostOfBullet : 1f;
            if (ammo.AmmoMaxCap <= 0f) ammo.AmmoMaxCap = ammo.AmmoInPack = ammo.CostOfBullet * a.DefaultClipSize * 3;
        }
        Trace.Write($"{owner.Owner.NickName} special slot: {gear.PublicGearName}");
        // A player holding the old weapon takes up the new one.
        if (wielded) owner.Sync.WantsToWieldSlot(InventorySlot.GearSpecial, false);
        return weapon;
    }

    /// <summary>
    /// A weapon built from game data: the archetype comes from the gear's Category block and FireMode comp, the item
    /// block from its BaseItem comp; it has a MuzzleAlign, a GearPartHolder with its parts spawned, and a full clip.
    /// A remote owner's weapon is a BulletWeaponSynced.
    /// </summary>
    public static BulletWeapon MakeWeapon(GearIDRange gear, PlayerAgent owner)
    {
        var item = ItemDataBlock.GetBlock(gear.GetCompID(eGearComponent.BaseItem))
            ?? throw new InvalidOperationException($"{gear.PublicGearName}: no item block {gear.GetCompID(eGearComponent.BaseItem)}");
        var category = GearCategoryDataBlock.GetBlock(gear.GetCompID(eGearComponent.Category))
            ?? throw new InvalidOperationException($"{gear.PublicGearName}: no gear category {gear.GetCompID(eGearComponent.Category)}");
        uint archetypeId = (eWeaponFireMode)gear.GetCompID(eGearComponent.FireMode) switch
        {
            eWeaponFireMode.Semi => category.SemiArchetype,
            eWeaponFireMode.Burst => category.BurstArchetype,
            eWeaponFireMode.Auto => category.AutoArchetype,
            eWeaponFireMode.SemiBurst => category.SemiBurstArchetype,
            var m => throw new InvalidOperationException($"{gear.PublicGearName}: unknown fire mode {m}"),
        };
        var archetype = ArchetypeDataBlock.GetBlock(archetypeId)
            ?? throw new InvalidOperationException($"{gear.PublicGearName}: no archetype {archetypeId}");
        var recoil = RecoilDataBlock.GetBlock(archetype.RecoilDataID);

        var go = new GameObject(gear.PublicGearName);
        var weapon = go.Attach(owner.IsLocallyOwned ? new BulletWeapon() : new BulletWeaponSynced());
        go.transform.SetParent(owner.FPSCamera.transform, false);
        go.transform.localPosition = new Vector3(0.2f, -0.2f, 0.3f);
        weapon.ItemID = item.persistentID;
        weapon.Owner = owner;
        weapon.ItemDataBlock = item;
        weapon.m_archeType = new WeaponArchetype { m_archetypeData = archetype, m_recoilData = recoil };
        weapon.ArchetypeData = archetype;
        weapon.RecoilData = recoil;
        var muzzle = new GameObject("MuzzleAlign").transform;
        muzzle.SetParent(go.transform, false);
        muzzle.localPosition = new Vector3(0f, 0f, 0.6f);
        weapon.MuzzleAlign = muzzle;
        var holder = new GameObject("GearPartHolder");
        holder.transform.SetParent(go.transform, false);
        weapon.GearPartHolder = holder.Attach(new GearPartHolder { GearIDRange = gear });
        weapon.Clip = weapon.GetMaxClip();
        weapon.GearPartHolder.SpawnParts();
        return weapon;
    }

    /// <summary>An enemy standing at a point, awake = false, in the level's node.</summary>
    public static EnemyAgent AddEnemy(Vector3 position, float health)
    {
        int id = ++_nextEnemy;
        var go = new GameObject($"enemy {id}");
        var enemy = go.Attach(new EnemyAgent());
        enemy.Id = id;
        enemy.Damage = new Enemies.EnemyDamage(enemy, health);
        enemy.CourseNode = Node;
        go.transform.position = position;
        var body = new GameObject($"enemy {id} body");
        body.transform.SetParent(go.transform, false);
        body.transform.localPosition = Vector3.up;
        enemy.Collider = body.AddComponent<Collider>();
        enemy.AimTarget = body.transform;
        Enemies.Add(enemy);
        Trace.Write($"enemy {id} at {position} (health {health:0.##})");
        return enemy;
    }

    /// <summary>Turns the local player's camera toward a point.</summary>
    public static void Aim(Vector3 point)
    {
        var camera = LocalPlayer.FPSCamera.transform;
        var dir = point - camera.position;
        if (dir.sqrMagnitude > 1e-6f) camera.rotation = Quaternion.LookRotation(dir);
    }

    /// <summary>Spawns an item of a block; a fog repeller block gives a FogRepellerInstance.</summary>
    public static ItemReplicator SpawnItem(uint itemId, Vector3 position, Quaternion rotation)
    {
        var block = ItemDataBlock.GetBlock(itemId);
        var go = new GameObject($"item {itemId}");
        go.transform.SetPositionAndRotation(position, rotation);
        var replicator = new ItemReplicator();
        Item item;
        if (block is { FogRepeller: true })
            item = go.Attach(new FogRepellerInstance
            {
                m_repellerSphere = new FogRepellerSphere(),
                ReplicationWrapper = new ItemReplicationWrapper { Replicator = replicator },
            });
        else item = go.Attach(new Item());
        item.ItemID = itemId;
        replicator.Item = item;
        Items.Add(replicator);
        Trace.Write($"item {itemId} spawned at {position}");
        ItemSpawned?.Invoke(new pItemSpawnData(), replicator);
        return replicator;
    }

    /// <summary>Removes a spawned item.</summary>
    public static void DespawnItem(SNetwork.IReplicator replicator)
    {
        if (replicator is not ItemReplicator r || r.WasCollected) return;
        Items.Remove(r);
        r.WasCollected = true;
        if (r.Item is { } item)
        {
            if (item is FogRepellerInstance { ReplicationWrapper: { } w }) w.WasCollected = true;
            UnityEngine.Object.Remove(item.gameObject);
            Trace.Write($"item {item.ItemID} despawned");
        }
    }

    /// <summary>A sentry gun standing at a point, facing +z, with its bullet-firing part.</summary>
    public static SentryGunInstance PlaceSentry(Vector3 position)
    {
        int n = ++_nextSentry;
        var go = new GameObject($"sentry {n}");
        go.transform.position = position;
        var gun = go.Attach(new SentryGunInstance());
        var muzzle = new GameObject($"sentry {n} muzzle").transform;
        muzzle.SetParent(go.transform, false);
        muzzle.localPosition = new Vector3(0f, 0.8f, 0.4f);
        go.Attach(new SentryGunInstance_Firing_Bullets { MuzzleAlign = muzzle, m_core = gun });
        Sentries.Add(gun);
        Trace.Write($"sentry {n} placed at {position}");
        return gun;
    }
}
