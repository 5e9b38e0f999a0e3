using System;
using System.Buffers.Binary;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// A dispenser's field record: the definition hash, how many munitions it covers, which are still
/// lying and which went off, the container's position, then each munition's spot. Validated on the
/// receive side before anything reads it, as <see cref="Wire"/> is.
/// </summary>
public static class MineWire
{
    /// <summary>
    /// Hash, count byte, two masks and the container's position: 4 + 1 + 16 + 12 = 33 bytes, then
    /// 12 per munition.
    /// </summary>
    public const int HeaderBytes = 4 + 1 + 8 + 8 + 4 * 3;

    public static byte[] Encode(float[] positions, int count, ulong lying, ulong burst, float x, float y, float z, uint definitionHash)
    {
        var b = new byte[HeaderBytes + count * 12];
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(0, 4), definitionHash);
        b[4] = (byte)count;
        BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(5, 8), lying);
        BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(13, 8), burst);
        Put(b, 0, x); Put(b, 1, y); Put(b, 2, z);
        for (int i = 0; i < count * 3; i++) Put(b, 3 + i, positions[i]);
        return b;
    }

    /// <summary>Refuses a record whose length does not match its count, whose count is outside
    /// 1..64, whose masks name munitions past the count or one munition as both lying and burst, or
    /// that carries a value that is not finite.</summary>
    public static bool TryDecode(byte[] b, out float[] positions, out int count, out ulong lying, out ulong burst, out uint hash)
    {
        positions = Array.Empty<float>();
        count = 0; lying = 0; burst = 0; hash = 0;
        if (b == null || b.Length < HeaderBytes) return false;
        int n = b[4];
        if (n < 1 || n > DeployableSpec.MaxMunitions || b.Length != HeaderBytes + n * 12) return false;
        ulong l = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(5, 8));
        ulong s = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(13, 8));
        ulong outside = n == DeployableSpec.MaxMunitions ? 0UL : ~0UL << n;
        if (((l | s) & outside) != 0 || (l & s) != 0) return false;
        var p = new float[n * 3];
        for (int i = -3; i < p.Length; i++)
        {
            float v = Get(b, 3 + i);
            if (!float.IsFinite(v)) return false;
            if (i >= 0) p[i] = v;
        }
        (positions, count, lying, burst, hash) = (p, n, l, s, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(0, 4)));
        return true;
    }

    static void Put(byte[] b, int index, float value) =>
        BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(21 + index * 4, 4), value);

    static float Get(byte[] b, int index) => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(21 + index * 4, 4));
}
