// Stand-in for ForgeVisual's point lights and ground markers; plain: it keeps which lights are held and each marker's style and time, and traces when one appears or goes.
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

/// <summary>How a point light looks: colour, range, peak intensity, life in seconds (0 = held) and flicker.</summary>
public partial struct PointLightSpec
{
    public Color Colour;
    public float Range, Intensity, Life, Flicker;

    public PointLightSpec(Color colour, float range, float intensity, float life, float flicker)
    {
        Colour = colour; Range = range; Intensity = intensity; Life = life; Flicker = flicker;
    }
}

/// <summary>The renderer's point lights: flashes that fade over their life, and held lights kept under a key.</summary>
public static partial class PointLights
{
    /// <summary>A held light, on until released.</summary>
    public sealed class Held { }

    static readonly Dictionary<int, Held> Lights = new();
    static int _nextKey;

    /// <summary>Keeps a light on at a point: a key of 0 takes a new light and is set to its key.</summary>
    public static void Hold(ref int key, Vector3 position, ref PointLightSpec spec, float now, float strength)
    {
        if (key == 0 || !Lights.ContainsKey(key))
        {
            key = ++_nextKey;
            Lights[key] = new Held();
            StandIn.Trace.Write($"light {key} on at {VisualLog.At(position)} range {VisualLog.N(spec.Range)}");
        }
    }

    /// <summary>A light that peaks at once and fades out over the spec's life, starting after delay.</summary>
    public static void Flash(Vector3 position, ref PointLightSpec spec, float now, float strength, float delay)
    {
        StandIn.Trace.Write($"light flash at {VisualLog.At(position)} range {VisualLog.N(spec.Range)}");
    }

    /// <summary>Turns a held light off and clears its key.</summary>
    public static void Release(ref int key)
    {
        if (key != 0 && Lights.Remove(key)) StandIn.Trace.Write($"light {key} off");
        key = 0;
    }

    /// <summary>Host side: a held light by key.</summary>
    public static Held? Get(int key) => Lights.TryGetValue(key, out var l) ? l : null;
}

public enum GroundMarkerStyle { Circle, Reticle, Indicator, Stain, IncendiaryStain }

/// <summary>A mark laid on the ground: a circle, reticle, indicator or stain, until removed or its time is up.</summary>
public sealed partial class GroundMarker
{
    static readonly List<GroundMarker> Placed = new();
    const int MaxMarkers = 256;

    public GroundMarkerStyle Style { get; }
    /// <summary>When it goes by itself; infinity for one that stays until removed.</summary>
    public float ExpiresAt { get; }
    public float Opacity { get; set; } = 1f;
    bool _removed;

    GroundMarker(GroundMarkerStyle style, float expiresAt)
    {
        Style = style; ExpiresAt = expiresAt;
    }

    public bool Alive => !_removed && Time.time < ExpiresAt;

    /// <summary>A marker that stays until removed.</summary>
    public static GroundMarker? Place(Vector3 position, float radius, Color colour, GroundMarkerStyle style) =>
        Place(position, radius, colour, style, float.NaN);

    /// <summary>A marker that goes by itself after seconds (NaN or not positive: stays until removed). Null when the
    /// radius is not positive or every marker is taken.</summary>
    public static GroundMarker? Place(Vector3 position, float radius, Color colour, GroundMarkerStyle style, float seconds)
    {
        Placed.RemoveAll(m => !m.Alive);
        if (!(radius > 0f)) { VisualLog.Error($"a ground marker of radius {radius} is refused"); return null; }
        if (Placed.Count >= MaxMarkers) return null;
        var marker = new GroundMarker(style, seconds > 0f ? Time.time + seconds : float.PositiveInfinity);
        Placed.Add(marker);
        StandIn.Trace.Write($"marker {style} placed at {VisualLog.At(position)} r {VisualLog.N(radius)}");
        return marker;
    }

    public void Move(Vector3 position) { }

    public void Remove()
    {
        if (_removed) return;
        _removed = true;
        Placed.Remove(this);
        StandIn.Trace.Write($"marker {Style} removed");
    }
}
