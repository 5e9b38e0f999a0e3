// Stand-in for the game's gear: the gear ID range (a weapon's JSON), bullet weapons and their part holder, with patch points.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GameData;
using StandIn;
using UnityEngine;

namespace Gear
{
    public enum eGearComponent { BaseItem, Category, FireMode }

    /// <summary>
    /// A gear's description. Its JSON (the format of PlayerOfflineGearDataBlock.GearJSON):
    /// <c>{"name": "Shotgun", "comps": {"BaseItem": 5, "Category": 2, "FireMode": 1}}</c>; comps are the
    /// eGearComponent names with uint ids, FireMode being an eWeaponFireMode value.
    /// </summary>
    public partial class GearIDRange : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        readonly SortedDictionary<string, uint> _comps = new(StringComparer.Ordinal);
        readonly uint _checksum;

        public GearIDRange(string json)
        {
            var root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("gear JSON is not an object");
            PublicGearName = root["name"]?.GetValue<string>() ?? "";
            if (root["comps"] is JsonObject comps)
                foreach (var (key, value) in comps)
                    _comps[key] = value?.GetValue<uint>() ?? 0u;
            // The checksum is the FNV-1a hash of the normalised JSON this range was made from.
            _checksum = Hash(ToJSON());
        }

        public string PublicGearName { get; set; }
        public uint GetCompID(eGearComponent comp) => _comps.TryGetValue(comp.ToString(), out var id) ? id : 0u;
        public uint GetChecksum() => _checksum;

        public string ToJSON()
        {
            var comps = new JsonObject();
            foreach (var (k, v) in _comps) comps[k] = v;
            return new JsonObject { ["name"] = PublicGearName, ["comps"] = comps }.ToJsonString();
        }

        static uint Hash(string s)
        {
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return h;
        }
    }

    /// <summary>The archetype a weapon was built with.</summary>
    public partial class WeaponArchetype
    {
        public ArchetypeDataBlock? m_archetypeData { get; set; }
        public RecoilDataBlock? m_recoilData { get; set; }
    }

    public partial class BulletWeapon : ItemEquippable
    {
        /// <summary>Wraps Fire(): one round from the clip, a ray from the owner's eye, BulletHit on an enemy.</summary>
        public static readonly PatchPoint<BulletWeapon> FirePatch = new();
        public static readonly PatchPoint<BulletHitCall> BulletHitPatch = new();
        public static readonly PatchPoint<BulletWeapon> WieldPatch = new();

        public WeaponArchetype? m_archeType { get; set; }
        public ArchetypeDataBlock? ArchetypeData { get; set; }
        public RecoilDataBlock? RecoilData { get; set; }
        /// <summary>Host side: the rounds in the clip.</summary>
        public int Clip { get; set; }

        public int GetMaxClip() => ArchetypeData?.DefaultClipSize ?? 0;
        public int GetCurrentClip() => Clip;

        public virtual void Fire() => FirePatch.Run(this, Shoot);

        /// <summary>The game's fire: false (nothing fired) when the clip is empty.</summary>
        protected bool Shoot()
        {
            if (Clip <= 0 || Owner is null) return false;
            Clip--;
            var eye = Owner.EyePosition;
            var dir = Owner.FPSCamera.transform.forward;
            Trace.Write($"{name} fired (clip {Clip})");
            if (Physics.Raycast(eye, dir, out var hit, 300f, LayerManager.MASK_WORLD | LayerManager.MASK_ENEMY_DAMAGABLE)
                && hit.collider.GetComponentInParent<Enemies.EnemyAgent>() is { } enemy)
                BulletHit(new BulletHitCall { Enemy = enemy, Damage = ArchetypeData?.Damage ?? 0f });
            return true;
        }

        /// <summary>A bullet's hit on an enemy: the enemy takes the damage.</summary>
        public static bool BulletHit(BulletHitCall hit) => BulletHitPatch.Run(hit, () => hit.Enemy.Damage.Take(hit.Damage));

        public void OnWield() => WieldPatch.Run(this, () => Trace.Write($"{name} wielded"));

        protected override float ReloadTime => ArchetypeData?.DefaultReloadTime ?? 0f;
        protected override bool CanReload => Clip < GetMaxClip() && Pack is { BulletsInPack: > 0 };
        protected override void Refill()
        {
            var pack = Pack;
            if (pack is null) return;
            int take = Math.Min(GetMaxClip() - Clip, pack.BulletsInPack);
            if (take <= 0) return;
            Clip += take;
            pack.AmmoInPack = Math.Max(0f, pack.AmmoInPack - take * pack.CostOfBullet);
        }
        /// <summary>The pack ammo this weapon reloads from: the owner's special ammo for a special-slot weapon.</summary>
        Player.InventorySlotAmmo? Pack =>
            ItemDataBlock?.inventorySlot == Player.InventorySlot.GearSpecial ? Owner?.Backpack.AmmoStorage.SpecialAmmo : null;
    }

    /// <summary>A remote player's weapon as this peer sees it.</summary>
    public partial class BulletWeaponSynced : BulletWeapon
    {
        public static readonly PatchPoint<BulletWeaponSynced> SyncedFirePatch = new();
        public override void Fire() => SyncedFirePatch.Run(this, Shoot);
    }

    /// <summary>Holds a weapon's spawned parts.</summary>
    public partial class GearPartHolder : Component
    {
        public static readonly PatchPoint<GearPartHolder> PartsPatch = new();

        public GearIDRange? GearIDRange { get; set; }
        public bool PartsSpawned { get; private set; }

        /// <summary>
        /// The game's part spawn: a child "part &lt;comp&gt; &lt;id&gt;" per gear comp, and the nodes "RightHand",
        /// "LeftHand" and "Muzzle" (0.6 m forward); the weapon's MuzzleAlign moves to the muzzle node.
        /// </summary>
        public void SpawnParts() => PartsPatch.Run(this, () =>
        {
            if (PartsSpawned) return;
            PartsSpawned = true;
            if (GearIDRange is not null)
                foreach (eGearComponent c in Enum.GetValues<eGearComponent>())
                    if (GearIDRange.GetCompID(c) is var id and > 0) Child($"part {c} {id}", Vector3.zero);
            Child("RightHand", new Vector3(0f, -0.08f, 0f));
            Child("LeftHand", new Vector3(0f, -0.05f, 0.35f));
            var muzzle = Child("Muzzle", new Vector3(0f, 0f, 0.6f));
            if (GetComponentInParent<ItemEquippable>() is { } item) item.MuzzleAlign = muzzle;
            Trace.Write($"parts spawned for {GearIDRange?.PublicGearName}");
        });

        Transform Child(string childName, Vector3 local)
        {
            var t = new GameObject(childName).transform;
            t.SetParent(transform, false);
            t.localPosition = local;
            t.localRotation = Quaternion.identity;
            return t;
        }
    }
}
