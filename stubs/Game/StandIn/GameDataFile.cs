// Host side of the game stand-in: loads the game's data blocks from one JSON file.
//
// Format (every block list optional; unknown fields are ignored, missing numbers are 0):
// {
//   "PlayerOfflineGearDataBlock": [ { "persistentID": 10, "name": "Own Shotgun", "GearJSON": "<gear JSON, see below>" } ],
//   "ItemDataBlock":         [ { "persistentID": 5, "name": "shotgun", "inventorySlot": "GearSpecial" },
//                              { "persistentID": 117, "name": "fog repeller", "inventorySlot": "Consumable", "FogRepeller": true } ],
//   "GearCategoryDataBlock": [ { "persistentID": 2, "SemiArchetype": 30, "BurstArchetype": 31, "AutoArchetype": 32, "SemiBurstArchetype": 0 } ],
//   "ArchetypeDataBlock":    [ { "persistentID": 30, "Damage": 20, "ShotDelay": 0.5, "SpecialCooldownTime": 0, "SpecialChargetupTime": 0,
//                                "DefaultClipSize": 6, "DefaultReloadTime": 2.5, "PrecisionDamageMulti": 1, "StaggerDamageMulti": 1,
//                                "PiercingBullets": false, "PiercingDamageCountLimit": 0, "CostOfBullet": 10,
//                                "DamageFalloff": [10, 30], "RecoilDataID": 40 } ],
//   "RecoilDataBlock":       [ { "persistentID": 40, "Vertical": 2, "Horizontal": 0.5 } ],
//   "OwnSpecialGear": 10
// }
// inventorySlot is a Player.InventorySlot name. "OwnSpecialGear" names the PlayerOfflineGearDataBlock the local
// player's special slot holds (World.Reset builds it). A GearJSON is
// {"name": "Own Shotgun", "comps": {"BaseItem": 5, "Category": 2, "FireMode": 0}} (FireMode: 0 Semi, 1 Burst,
// 2 Auto, 3 SemiBurst), written as a JSON string inside the file.
using System;
using System.IO;
using System.Text.Json;
using GameData;
using UnityEngine;

namespace StandIn;

public static partial class GameDataFile
{
    public static void Load(string path) => LoadText(File.ReadAllText(path));

    /// <summary>Replaces every block with the ones in the JSON text.</summary>
    public static void LoadText(string json)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        PlayerOfflineGearDataBlock.ClearAll(); ItemDataBlock.ClearAll(); GearCategoryDataBlock.ClearAll();
        ArchetypeDataBlock.ClearAll(); RecoilDataBlock.ClearAll();
        foreach (var e in List(root, "PlayerOfflineGearDataBlock"))
            PlayerOfflineGearDataBlock.Add(Base(new PlayerOfflineGearDataBlock { GearJSON = Str(e, "GearJSON") }, e));
        foreach (var e in List(root, "ItemDataBlock"))
            ItemDataBlock.Add(Base(new ItemDataBlock
            {
                inventorySlot = Enum.Parse<Player.InventorySlot>(Str(e, "inventorySlot", "None")),
                FogRepeller = Bool(e, "FogRepeller"),
            }, e));
        foreach (var e in List(root, "GearCategoryDataBlock"))
            GearCategoryDataBlock.Add(Base(new GearCategoryDataBlock
            {
                SemiArchetype = Id(e, "SemiArchetype"), BurstArchetype = Id(e, "BurstArchetype"),
                AutoArchetype = Id(e, "AutoArchetype"), SemiBurstArchetype = Id(e, "SemiBurstArchetype"),
            }, e));
        foreach (var e in List(root, "ArchetypeDataBlock"))
        {
            var falloff = e.TryGetProperty("DamageFalloff", out var f) && f.ValueKind == JsonValueKind.Array && f.GetArrayLength() == 2
                ? new Vector2(f[0].GetSingle(), f[1].GetSingle()) : new Vector2(0f, 0f);
            ArchetypeDataBlock.Add(Base(new ArchetypeDataBlock
            {
                Damage = Num(e, "Damage"), ShotDelay = Num(e, "ShotDelay"),
                SpecialCooldownTime = Num(e, "SpecialCooldownTime"), SpecialChargetupTime = Num(e, "SpecialChargetupTime"),
                DefaultClipSize = (int)Num(e, "DefaultClipSize"), DefaultReloadTime = Num(e, "DefaultReloadTime"),
                PrecisionDamageMulti = Num(e, "PrecisionDamageMulti"), StaggerDamageMulti = Num(e, "StaggerDamageMulti"),
                PiercingBullets = Bool(e, "PiercingBullets"), PiercingDamageCountLimit = (int)Num(e, "PiercingDamageCountLimit"),
                CostOfBullet = Num(e, "CostOfBullet"), DamageFalloff = falloff, RecoilDataID = Id(e, "RecoilDataID"),
            }, e));
        }
        foreach (var e in List(root, "RecoilDataBlock"))
            RecoilDataBlock.Add(Base(new RecoilDataBlock { Vertical = Num(e, "Vertical"), Horizontal = Num(e, "Horizontal") }, e));
        World.OwnSpecialGear = root.TryGetProperty("OwnSpecialGear", out var own) ? own.GetUInt32() : 0u;
    }

    static JsonElement.ArrayEnumerator List(JsonElement root, string name) =>
        root.TryGetProperty(name, out var list) ? list.EnumerateArray() : default;
    static T Base<T>(T block, JsonElement e) where T : GameDataBlockBase<T>
    {
        block.persistentID = Id(e, "persistentID");
        block.name = Str(e, "name");
        return block;
    }
    static uint Id(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetUInt32() : 0u;
    static float Num(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetSingle() : 0f;
    static bool Bool(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.GetBoolean();
    static string Str(JsonElement e, string key, string fallback = "") => e.TryGetProperty(key, out var v) ? v.GetString() ?? fallback : fallback;
}
