// Stand-in for ForgeCore's Gear helpers (the maker's library is not available here): the shared special slot, data block copies and the local player's ammunition.
using System;
using System.Reflection;
using GameData;
using Player;
using BulletWeapon = Gear.BulletWeapon;

namespace ForgeCore;

public static partial class Gear
{
    /// <summary>Copies get ids from here up, past any id the game data uses.</summary>
    static uint _nextCopyId = 0x40000000;

    /// <summary>The local player's special slot, shared by every plug-in.</summary>
    public static SpecialSlot SpecialSlot { get; } = new();

    /// <summary>A new archetype block with the same values as the source and its own persistentID.</summary>
    public static ArchetypeDataBlock CopyArchetype(ArchetypeDataBlock source)
    {
        var copy = Copy(source);
        StandIn.Trace.Write($"archetype {source.persistentID} copied as {copy.persistentID}");
        return copy;
    }

    /// <summary>A new recoil block whose kick is the source's times the scale.</summary>
    public static RecoilDataBlock ScaledRecoil(RecoilDataBlock source, float scale)
    {
        var copy = Copy(source);
        copy.Vertical = source.Vertical * scale;
        copy.Horizontal = source.Horizontal * scale;
        StandIn.Trace.Write($"recoil {source.persistentID} scaled x{scale:0.##} as {copy.persistentID}");
        return copy;
    }

    /// <summary>Sets what one bullet of the local player's ammo type costs from the pack, and its clip.</summary>
    public static void SetLocalAmmoType(AmmoType type, float costOfBullet, int clip)
    {
        var ammo = LocalAmmo(type);
        ammo.CostOfBullet = costOfBullet;
        StandIn.Trace.Write($"ammo {type}: {costOfBullet:0.##} per bullet, clip {clip}");
    }

    /// <summary>
    /// Writes the local pack's pool of an ammo type and the weapon's clip, each held within its bounds, and
    /// says whether both read back as written.
    /// </summary>
    public static bool WriteLocalAmmo(AmmoType type, BulletWeapon weapon, float pool, int clip)
    {
        var ammo = LocalAmmo(type);
        ammo.AmmoInPack = Math.Clamp(pool, 0f, ammo.AmmoMaxCap);
        weapon.Clip = Math.Clamp(clip, 0, weapon.GetMaxClip());
        StandIn.Trace.Write($"ammo {type}: pool {ammo.AmmoInPack:0.##}, clip {weapon.Clip} ({weapon.name})");
        return ammo.AmmoInPack == pool && weapon.GetCurrentClip() == clip;
    }

    /// <summary>The local pack's ammunition of a type; the game keeps special ammo only.</summary>
    static InventorySlotAmmo LocalAmmo(AmmoType type)
    {
        var backpack = PlayerBackpackManager.LocalBackpack ?? throw new InvalidOperationException("There is no local backpack.");
        return type == AmmoType.Special ? backpack.AmmoStorage.SpecialAmmo
            : throw new ArgumentOutOfRangeException(nameof(type), type, "Only special ammunition is kept per slot.");
    }

    /// <summary>Reads the pool and clip of the own weapon while it is the one in the local special slot.</summary>
    internal static void ReadOwnAmmo(OwnSpecial own)
    {
        if (!LoanedGun.TryLocalSpecial(out var backpack, out var item) || item.GearIDRange?.GetChecksum() != own.Checksum ||
            item.Instance?.TryCast<BulletWeapon>() is not { WasCollected: false } weapon) return;
        own.Pool = backpack.AmmoStorage.SpecialAmmo.AmmoInPack;
        own.Clip = weapon.GetCurrentClip();
    }

    /// <summary>Every public read-write value of a block, with a fresh persistentID.</summary>
    static T Copy<T>(T source) where T : GameDataBlockBase<T>, new()
    {
        var copy = new T();
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (property.CanRead && property.GetSetMethod() is not null && property.GetIndexParameters().Length == 0)
                property.SetValue(copy, property.GetValue(source));
        while (GameDataBlockBase<T>.GetBlock(_nextCopyId) is not null) _nextCopyId++;
        copy.persistentID = _nextCopyId++;
        return copy;
    }
}
