// Stand-in for UnityEngine.Color, UnityEngine.Mathf (plain value math) and UnityEngine.Time (a clock the host sets).
using System;

namespace UnityEngine;

public partial struct Color
{
    /// <summary>
    /// Plain float math that mirrors Unity's Color, Mathf and Time, with the clock driven by the
    /// host.
    /// </summary>
    public float r, g, b, a;
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color Lerp(Color x, Color y, float t)
    {
        t = Mathf.Clamp01(t);
        return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }
}

public static partial class Mathf
{
    public const float PI = MathF.PI;
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Cos(float f) => MathF.Cos(f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
}

/// <summary>The frame clock; the host sets both values each frame.</summary>
public static partial class Time
{
    /// <summary>
    /// Both values can be set here, unlike Unity, where time and deltaTime are read-only and the
    /// engine advances them.
    /// </summary>
    public static float time { get; set; }
    public static float deltaTime { get; set; } = 1f / 60f;
}
