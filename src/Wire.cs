/*
 * Encodes and validates the fixed-layout byte records sent for shells, effect zones, beams and
 * weapon racks. Each writer puts header bytes first and then little-endian 32-bit floats through
 * Put. Each Try reader checks the length and the enum or flag bytes, decodes with Get, and refuses
 * non-finite or out-of-range values. Rack records also carry a variable UTF-8 id after their fixed
 * part. They depend on HeavyModels and HeavyWeaponSpec.Restore to accept the model and figures.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace ForgeOrdnanceArsenal;

public readonly struct RackRecord
{
    public readonly HeavyWeaponSpec Spec;
    public readonly uint GearId;
    public readonly float X, Y, Z, Yaw;
    public readonly string Id;

    public RackRecord(HeavyWeaponSpec spec, uint gearId, float x, float y, float z, float yaw, string id)
    {
        (Spec, GearId, X, Y, Z, Yaw, Id) = (spec, gearId, x, y, z, yaw, id);
    }
}

public readonly struct ShellRecord
{
    public readonly ShellLook Look;
    public readonly StrikeKind Kind;
    public readonly float X, Y, Z, Top, Fall, Blast;

    public ShellRecord(ShellLook look, StrikeKind kind, float x, float y, float z, float top, float fall, float blast)
    {
        (Look, Kind, X, Y, Z, Top, Fall, Blast) = (look, kind, x, y, z, top, fall, blast);
    }
}

public readonly struct ZoneRecord
{
    public readonly StrikeKind Kind;
    public readonly float X, Y, Z, Radius, Seconds, Slow;

    /// <summary>
    /// Slow defaults to 1, the upper bound TryZone accepts.
    /// </summary>
    public ZoneRecord(StrikeKind kind, float x, float y, float z, float radius, float seconds, float slow = 1)
    {
        (Kind, X, Y, Z, Radius, Seconds, Slow) = (kind, x, y, z, radius, seconds, slow);
    }
}

public readonly struct BeamRecord
{
    public readonly Guid Generation;
    public readonly float OX, OY, OZ, TX, TY, TZ;
    public readonly bool HasTarget;

    public BeamRecord(Guid generation, float ox, float oy, float oz, float tx, float ty, float tz, bool hasTarget)
    {
        (Generation, OX, OY, OZ, TX, TY, TZ, HasTarget) = (generation, ox, oy, oz, tx, ty, tz, hasTarget);
    }
}

/// <summary>
/// Event wire records carrying only finite, bounded values. Everything is validated on the
/// receive side before anything reads it.
/// </summary>
public static class Wire
{
    /// <summary>
    /// 26 bytes: a look byte and a kind byte, then six floats.
    /// </summary>
    public const int ShellBytes = 2 + 4 * 6;
    public const int ZoneBytes = 1 + 4 * 6;
    /// <summary>
    /// 41 bytes: a target flag, six floats for origin and target, then the 16-byte generation Guid
    /// at offset 25.
    /// </summary>
    public const int BeamBytes = 1 + 16 + 4 * 6;
    /// <summary>
    /// Two uint32 headers, twenty-four floats (ammo ratio, three grenade values, position and yaw,
    /// twelve tuning values, recoil scale, homing angle and range, edge share) and two bytes
    /// (count, true damage): 8 + 96 + 2 = 106 bytes, followed by the id.
    /// </summary>
    public const int RackBytes = 8 + 4 * 24 + 2;
    /// <summary>
    /// Cap on a whole rack record; it leaves 192 - 106 = 86 bytes for the id.
    /// </summary>
    public const int MaxDataBytes = 192;

    /// <summary>
    /// Byte 0 holds the look and byte 1 the kind; floats at bytes 2, 6, 10, 14, 18 and 22 hold X,
    /// Y, Z, Top, Fall and Blast.
    /// </summary>
    public static byte[] Shell(in ShellRecord r)
    {
        var b = new byte[ShellBytes];
        b[0] = (byte)r.Look;
        b[1] = (byte)r.Kind;
        Put(b.AsSpan(2), 0, r.X); Put(b.AsSpan(2), 1, r.Y); Put(b.AsSpan(2), 2, r.Z);
        Put(b.AsSpan(2), 3, r.Top); Put(b.AsSpan(2), 4, r.Fall); Put(b.AsSpan(2), 5, r.Blast);
        return b;
    }

    public static bool TryShell(byte[] b, out ShellRecord r)
    {
        r = default;
        // A wrong length, or a byte that is not a defined ShellLook or StrikeKind member, refuses
        // the record before any float is read.
        if (b.Length != ShellBytes || !Enum.IsDefined(typeof(ShellLook), b[0]) || !Enum.IsDefined(typeof(StrikeKind), b[1]))
            return false;
        var s = b.AsSpan(2);
        r = new ShellRecord((ShellLook)b[0], (StrikeKind)b[1], Get(s, 0), Get(s, 1), Get(s, 2), Get(s, 3), Get(s, 4), Get(s, 5));
        // Fall is bounded to at least 0 and below 30, while Top and Blast need only be finite. On
        // this late refusal r already holds the decoded values.
        return float.IsFinite(r.X) && float.IsFinite(r.Y) && float.IsFinite(r.Z)
               && float.IsFinite(r.Top) && float.IsFinite(r.Fall) && float.IsFinite(r.Blast)
               && r.Fall >= 0 && r.Fall < 30;
    }

    public static byte[] Zone(in ZoneRecord r)
    {
        var b = new byte[ZoneBytes];
        b[0] = (byte)r.Kind;
        Put(b.AsSpan(1), 0, r.X); Put(b.AsSpan(1), 1, r.Y); Put(b.AsSpan(1), 2, r.Z);
        Put(b.AsSpan(1), 3, r.Radius); Put(b.AsSpan(1), 4, r.Seconds); Put(b.AsSpan(1), 5, r.Slow);
        return b;
    }

    public static bool TryZone(byte[] b, out ZoneRecord r)
    {
        r = default;
        if (b.Length != ZoneBytes || !Enum.IsDefined(typeof(StrikeKind), b[0])) return false;
        var s = b.AsSpan(1);
        r = new ZoneRecord((StrikeKind)b[0], Get(s, 0), Get(s, 1), Get(s, 2), Get(s, 3), Get(s, 4), Get(s, 5));
        // Slow needs no IsFinite check because NaN fails both comparisons in the pattern. Seconds
        // must lie in (0, 600] and Radius must be positive.
        return float.IsFinite(r.X) && float.IsFinite(r.Y) && float.IsFinite(r.Z)
               && float.IsFinite(r.Radius) && float.IsFinite(r.Seconds)
               && r.Radius > 0 && r.Seconds > 0 && r.Seconds <= 600 && r.Slow is > 0 and <= 1;
    }

    public static byte[] Beam(in BeamRecord r)
    {
        var b = new byte[BeamBytes];
        b[0] = (byte)(r.HasTarget ? 1 : 0);
        Put(b.AsSpan(1), 0, r.OX); Put(b.AsSpan(1), 1, r.OY); Put(b.AsSpan(1), 2, r.OZ);
        Put(b.AsSpan(1), 3, r.TX); Put(b.AsSpan(1), 4, r.TY); Put(b.AsSpan(1), 5, r.TZ);
        // The Guid fills bytes 25 to 40, after the six floats, and TryBeam reads it back from the
        // same offset.
        r.Generation.TryWriteBytes(b.AsSpan(1 + 6 * 4));
        return b;
    }

    public static bool TryBeam(byte[] b, out BeamRecord r)
    {
        r = default;
        if (b.Length != BeamBytes || b[0] > 1) return false;
        var s = b.AsSpan(1);
        r = new BeamRecord(new Guid(b.AsSpan(1 + 6 * 4)), Get(s, 0), Get(s, 1), Get(s, 2), Get(s, 3), Get(s, 4), Get(s, 5), b[0] == 1);
        // An empty Guid is refused as a generation.
        return r.Generation != Guid.Empty
               && float.IsFinite(r.OX) && float.IsFinite(r.OY) && float.IsFinite(r.OZ)
               && float.IsFinite(r.TX) && float.IsFinite(r.TY) && float.IsFinite(r.TZ);
    }

    /// <summary>The broadcast that turns a rack into a weapon, carrying the spec's own figures
    /// along with the model hash.</summary>
    public static byte[] Rack(in RackRecord r)
    {
        // An 86-byte id keeps the record at 106 + 86 = 192 bytes, exactly MaxDataBytes, so TryRack
        // accepts every record Rack writes.
        var id = Utf8Prefix(r.Id, MaxDataBytes - RackBytes);
        var b = new byte[RackBytes + id.Length];
        // The header holds the model hash at bytes 0 to 3 and the gear id at 4 to 7, both
        // little-endian uint32; floats start at byte 8.
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(0, 4), r.Spec.ModelHash);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4, 4), r.GearId);
        Put(b.AsSpan(8), 0, r.Spec.AmmoRatio);
        // A missing grenade is written as zero damage, radius and speed, which TryRack turns back
        // into no grenade.
        Put(b.AsSpan(8), 1, r.Spec.Grenade?.Damage ?? 0f);
        Put(b.AsSpan(8), 2, r.Spec.Grenade?.Radius ?? 0f);
        Put(b.AsSpan(8), 3, r.Spec.Grenade?.Speed ?? 0f);
        Put(b.AsSpan(8), 4, r.X); Put(b.AsSpan(8), 5, r.Y); Put(b.AsSpan(8), 6, r.Z); Put(b.AsSpan(8), 7, r.Yaw);
        // Tuning values take float slots from 8 onward, one per ArchetypeTuning entry, ahead of
        // the recoil scale in slot 20.
        for (var i = 0; i < ArchetypeTuning.Count; i++)
            Put(b.AsSpan(8), 8 + i, r.Spec.Tuning[i]);
        // No homing is written as a zero angle and range, like a missing grenade.
        Put(b.AsSpan(8), 20, r.Spec.RecoilScale);
        Put(b.AsSpan(8), 21, r.Spec.Homing?.Angle ?? 0f); Put(b.AsSpan(8), 22, r.Spec.Homing?.Range ?? 0f);
        Put(b.AsSpan(8), 23, r.Spec.Grenade?.EdgeShare ?? 0f);
        // The last two fixed bytes, at offsets 104 and 105, hold the count and the true-damage
        // flag; the id starts at 106.
        b[RackBytes - 2] = (byte)r.Spec.Count;
        b[RackBytes - 1] = (byte)(r.Spec.Grenade?.TrueDamage == true ? 1 : 0);
        id.CopyTo(b, RackBytes);
        return b;
    }

    /// <summary>Validating decode for a rack signal; the whole record, id included, is capped at
    /// <see cref="MaxDataBytes"/>.</summary>
    public static bool TryRack(byte[] b, out RackRecord r)
    {
        r = default;
        // The length must cover the fixed 106 bytes and stay within 192; whatever lies between is
        // the id.
        if (b.Length < RackBytes || b.Length > MaxDataBytes) return false;
        var s = b.AsSpan(8);
        var x = Get(s, 4); var y = Get(s, 5); var z = Get(s, 6); var yaw = Get(s, 7);
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) || !float.IsFinite(yaw)) return false;
        // The model hash must map to a known heavy model; UnknownRackModel makes the same lookup
        // to single out this case.
        if (!HeavyModels.TryId(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(0, 4)), out var model)) return false;
        var gear = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4, 4));
        var grenadeDamage = Get(s, 1); var grenadeRadius = Get(s, 2); var grenadeSpeed = Get(s, 3);
        if (b[RackBytes - 1] > 1) return false;
        // A grenade whose damage, radius and speed are all zero decodes as no grenade, matching
        // how Rack writes a missing one. Homing likewise needs a nonzero angle or range.
        GrenadeSpec grenade = grenadeDamage == 0 && grenadeRadius == 0 && grenadeSpeed == 0
            ? null : new GrenadeSpec(grenadeDamage, grenadeRadius, grenadeSpeed, b[RackBytes - 1] == 1, Get(s, 23));
        var homing = Get(s, 21) == 0 && Get(s, 22) == 0 ? null : new HomingSpec(Get(s, 21), Get(s, 22));
        var spec = HeavyWeaponSpec.Restore(model, gear, Get(s, 0), grenade, ArchetypeTuning.FromWire(Tuned(s)),
            b[RackBytes - 2], Get(s, 20), homing);
        if (spec is null) return false;
        string id;
        // The strict UTF-8 decoder throws on malformed bytes, and that ArgumentException refuses
        // the record; a 106-byte record decodes to an empty id.
        try { id = new UTF8Encoding(false, true).GetString(b, RackBytes, b.Length - RackBytes); }
        catch (ArgumentException) { return false; }
        r = new RackRecord(spec, gear, x, y, z, yaw, id);
        return true;
    }

    /// <summary>True for a rack whose model hash no known model matches.</summary>
    public static bool UnknownRackModel(byte[] b, out uint hash)
    {
        // On a bad length it returns false with hash 0, so only a well-sized record can report an
        // unknown model.
        hash = 0;
        if (b.Length < RackBytes || b.Length > MaxDataBytes) return false;
        hash = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(0, 4));
        return !HeavyModels.TryId(hash, out _);
    }

    // Byte cap on the id without splitting a multi-byte character.
    static byte[] Utf8Prefix(string text, int limit)
    {
        // bytes[limit] exists whenever the text is longer than the limit. Example: limit 86 with a
        // three-byte character at bytes 85 to 87. bytes[86] is a continuation byte (10xxxxxx), so
        // n steps back to 85 and the whole character is dropped.
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length <= limit) return bytes;
        var n = limit;
        while (n > 0 && (bytes[n] & 0xC0) == 0x80) n--;
        return bytes.AsSpan(0, n).ToArray();
    }

    /// <summary>
    /// Reads the tuning slots from float index 8 onward, the same slots Rack writes.
    /// </summary>
    static float[] Tuned(ReadOnlySpan<byte> s)
    {
        var t = new float[ArchetypeTuning.Count];
        for (var i = 0; i < t.Length; i++) t[i] = Get(s, 8 + i);
        return t;
    }

    /// <summary>
    /// The index counts 4-byte floats within the given span, so index 3 after AsSpan(8) lands at
    /// byte 20.
    /// </summary>
    static void Put(Span<byte> into, int index, float value) =>
        BinaryPrimitives.WriteSingleLittleEndian(into.Slice(index * 4, 4), value);

    static float Get(ReadOnlySpan<byte> s, int index) => BinaryPrimitives.ReadSingleLittleEndian(s.Slice(index * 4, 4));
}
