// Stand-in for UnityEngine.Quaternion: unit quaternion rotations with Unity's Euler order (Z, then X, then Y).
using System;

namespace UnityEngine;

public partial struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        axis = axis.normalized;
        if (axis.sqrMagnitude < 1e-10f) return identity;
        float half = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(half);
        return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(half));
    }

    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    /// <summary>The rotation whose forward is <paramref name="forward"/> with world up kept upward.</summary>
    public static Quaternion LookRotation(Vector3 forward)
    {
        forward = forward.normalized;
        if (forward.sqrMagnitude < 1e-10f) return identity;
        float yaw = MathF.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        float pitch = -MathF.Asin(Math.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
        return Euler(pitch, yaw, 0f);
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    /// <summary>Euler angles in degrees (0..360), the inverse of <see cref="Euler"/>.</summary>
    public Vector3 eulerAngles
    {
        get
        {
            var f = this * Vector3.forward;
            var u = this * Vector3.up;
            float pitch = -MathF.Asin(Math.Clamp(f.y, -1f, 1f));
            float yaw, roll;
            if (MathF.Abs(f.y) < 0.9999f)
            {
                yaw = MathF.Atan2(f.x, f.z);
                // Roll: angle of the up vector about forward, measured from the unrolled up.
                var unrolled = Euler(pitch * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg, 0f);
                var u0 = unrolled * Vector3.up; var r0 = unrolled * Vector3.right;
                roll = MathF.Atan2(-Vector3.Dot(u, r0), Vector3.Dot(u, u0));
            }
            else
            {
                var r = this * Vector3.right;
                yaw = MathF.Atan2(-r.z, r.x);
                roll = 0f;
            }
            return new(Mathf.Repeat(pitch * Mathf.Rad2Deg, 360f), Mathf.Repeat(yaw * Mathf.Rad2Deg, 360f),
                Mathf.Repeat(roll * Mathf.Rad2Deg, 360f));
        }
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }

}
