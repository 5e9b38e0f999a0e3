// Stand-in for the game's data blocks, filled from one JSON file by StandIn.GameDataFile.
using System.Collections.Generic;
using UnityEngine;

namespace GameData
{
    public enum eWeaponFireMode { Semi = 0, Burst = 1, Auto = 2, SemiBurst = 3 }

    public partial class GameDataBlockBase<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        where T : GameDataBlockBase<T>
    {
        static readonly Dictionary<uint, T> Blocks = new();

        public uint persistentID { get; set; }
        public string name { get; set; } = "";

        public static T? GetBlock(uint id) => Blocks.TryGetValue(id, out var b) ? b : null;
        public static T? GetBlock(string name)
        {
            foreach (var b in Blocks.Values) if (b.name == name) return b;
            return null;
        }
        internal static void Add(T block) => Blocks[block.persistentID] = block;
        internal static void ClearAll() => Blocks.Clear();
    }

    public partial class PlayerOfflineGearDataBlock : GameDataBlockBase<PlayerOfflineGearDataBlock>
    {
        public string GearJSON { get; set; } = "";
    }

    public partial class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public Player.InventorySlot inventorySlot { get; set; }
        /// <summary>A spawned item of this block is a FogRepellerInstance.</summary>
        public bool FogRepeller { get; set; }
    }

    public partial class GearCategoryDataBlock : GameDataBlockBase<GearCategoryDataBlock>
    {
        public uint SemiArchetype { get; set; }
        public uint BurstArchetype { get; set; }
        public uint AutoArchetype { get; set; }
        public uint SemiBurstArchetype { get; set; }
    }

    public partial class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
    {
        public float Damage { get; set; }
        public float ShotDelay { get; set; }
        public float SpecialCooldownTime { get; set; }
        public float SpecialChargetupTime { get; set; }
        public float DefaultReloadTime { get; set; }
        public float PrecisionDamageMulti { get; set; }
        public float StaggerDamageMulti { get; set; }
        public float CostOfBullet { get; set; }
        public int DefaultClipSize { get; set; }
        public int PiercingDamageCountLimit { get; set; }
        public bool PiercingBullets { get; set; }
        public Vector2 DamageFalloff { get; set; }
        /// <summary>The RecoilDataBlock this archetype kicks with.</summary>
        public uint RecoilDataID { get; set; }
    }

    /// <summary>Recoil per shot, in degrees.</summary>
    public partial class RecoilDataBlock : GameDataBlockBase<RecoilDataBlock>
    {
        public float Vertical { get; set; }
        public float Horizontal { get; set; }
    }
}
