// Stand-in for ForgeVisual's effect slots (FxSlots, FxHandle, Fx, FxField); plain: a slot is a name, playing one traces it, lines and held effects are kept under their key until they lapse.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

namespace ForgeVisual;

/// <summary>One declared effect slot of a pack.</summary>
public sealed partial class FxHandle
{
    public string Slot { get; }
    internal FxHandle(string slot) => Slot = slot;
}

/// <summary>An effect laid over a circle, each point seated by the caller's function; it grows in over GrowSeconds.</summary>
public sealed partial class FxField
{
    public FxHandle Handle { get; }
    public float GrowSeconds { get; set; }
    public bool Alive { get; private set; } = true;

    internal FxField(FxHandle handle) => Handle = handle;

    /// <summary>Takes the field away.</summary>
    public void End()
    {
        if (!Alive) return;
        Alive = false;
        StandIn.Trace.Write($"fx field {Handle.Slot} ended");
    }
}

/// <summary>Plays a pack's effect slots.</summary>
public static partial class Fx
{
    /// <summary>A line or held effect not renewed for this long is gone.</summary>
    public const float Lapse = 0.25f;

    /// <summary>A keyed line or held effect: its slot and when it was last laid.</summary>
    public sealed class Kept
    {
        public FxHandle Handle = null!;
        public float LastLaid;
        public bool Live(float now) => now - LastLaid <= Lapse;
    }

    static readonly Dictionary<int, Kept> Lines = new();
    static readonly Dictionary<int, Kept> Holds = new();
    static int _nextKey;

    /// <summary>One shot of the slot's effect at a point along a direction; size NaN is the slot's own size.</summary>
    public static void Play(FxHandle fx, Vector3 at, Vector3 direction, float size, Color colour)
    {
        StandIn.Trace.Write($"fx {fx.Slot} at {VisualLog.At(at)}" + (float.IsNaN(size) ? "" : $" size {VisualLog.N(size)}"));
    }

    /// <summary>The slot's effect laid over a circle round centre; seat places each point (the centre first, then
    /// two rings; where they land is not kept).</summary>
    public static FxField Field(FxHandle fx, Vector3 centre, Vector3 normal, float radius, Func<Vector3, Vector3> seat)
    {
        seat(centre);
        foreach (var (ring, count) in new[] { (0.5f, 6), (1f, 12) })
            for (int i = 0; i < count; i++)
            {
                float a = i * 2f * Mathf.PI / count;
                seat(centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (radius * ring));
            }
        var field = new FxField(fx);
        StandIn.Trace.Write($"fx field {fx.Slot} at {VisualLog.At(centre)} r {VisualLog.N(radius)}");
        return field;
    }

    /// <summary>A line effect under a key, re-laid each frame it should show; traced when it (re)appears.</summary>
    public static void Line(FxHandle fx, int key, Vector3 from, Vector3 to, bool glow, Color colour)
    {
        var now = Time.time;
        if (!Lines.TryGetValue(key, out var line) || !line.Live(now) || line.Handle != fx)
        {
            Lines[key] = line = new Kept { Handle = fx };
            StandIn.Trace.Write($"fx line {fx.Slot} laid {VisualLog.At(from)} to {VisualLog.At(to)}");
        }
        line.LastLaid = now;
    }

    /// <summary>A key for a line or held effect.</summary>
    public static int NewKey() => ++_nextKey;

    /// <summary>Keeps the slot's effect standing at a point under a key, renewed each frame; traced when it starts.</summary>
    public static void Hold(FxHandle? fx, int key, Vector3 at)
    {
        if (fx is null) return;
        var now = Time.time;
        if (!Holds.TryGetValue(key, out var held) || !held.Live(now) || held.Handle != fx)
        {
            Holds[key] = held = new Kept { Handle = fx };
            StandIn.Trace.Write($"fx {fx.Slot} held at {VisualLog.At(at)}");
        }
        held.LastLaid = now;
    }
}

/// <summary>A pack's declared effect slots, read from a manifest inside a bundle file.</summary>
public sealed partial class FxSlots
{
    readonly Dictionary<string, FxHandle> _slots = new(StringComparer.Ordinal);

    FxSlots() { }

    /// <summary>No slots: every Find is null.</summary>
    public static FxSlots Empty { get; } = new();

    public FxHandle? Find(string slot) => _slots.TryGetValue(slot, out var h) ? h : null;

    /// <summary>Reads slotsFile (one slot name per line) from the "files" of bundleFile, found beside the calling
    /// assembly or else in the application's folder. A missing or malformed bundle or manifest gives
    /// <see cref="Empty"/> with the reason logged.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static FxSlots Load(string owner, string pack, string bundleFile, string slotsFile)
    {
        var path = Beside(Assembly.GetCallingAssembly(), bundleFile);
        if (path is null) return Refuse($"{owner}: effect bundle {bundleFile} not found");
        string text;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Object ||
                !files.TryGetProperty(slotsFile, out var manifest) || manifest.ValueKind != JsonValueKind.String)
                return Refuse($"{owner}: {bundleFile} holds no file {slotsFile}");
            text = manifest.GetString()!;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return Refuse($"{owner}: {bundleFile} cannot be read: {e.Message}");
        }
        var set = new FxSlots();
        foreach (var raw in text.Split('\n'))
        {
            var name = raw.Trim();
            if (name.Length > 0) set._slots[name] = new FxHandle(name);
        }
        return set;
    }

    /// <summary>A file beside an assembly, or in the application's folder; null when in neither.</summary>
    internal static string? Beside(Assembly assembly, string file)
    {
        foreach (var dir in new[] { Path.GetDirectoryName(assembly.Location), AppContext.BaseDirectory })
            if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, file))) return Path.Combine(dir, file);
        return null;
    }

    static FxSlots Refuse(string reason) { VisualLog.Error(reason); return Empty; }
}
