// Stand-in for ForgeAudio (AudioKit, AudioLibrary, sustained cues); plain sound device: no sound files, one trace line per cue played, sustained or stopped.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ForgeAudio;

/// <summary>How one cue is played; null means the defaults.</summary>
public sealed partial class PlayOptions
{
    /// <summary>The local player's own sound (heard without distance).</summary>
    public bool IsSelf { get; set; }
    public int Dimension { get; set; }
    public float StartSeconds { get; set; }
    public float Gain { get; set; } = 1f;
}

/// <summary>A cue that keeps sounding on its owner while keepWhile holds; asked afresh each time.</summary>
public sealed partial class AudioSustain
{
    readonly AudioLibrary _library;
    readonly Func<bool> _keepWhile;
    bool _ended;

    public string Cue { get; }
    public GameObject Owner { get; }

    internal AudioSustain(AudioLibrary library, string cue, GameObject owner, Func<bool> keepWhile)
    {
        _library = library; Cue = cue; Owner = owner; _keepWhile = keepWhile;
    }

    /// <summary>True while the library is loaded, the owner stands and keepWhile still holds. Once false it stays
    /// false (the cue is stopped, with a trace line).</summary>
    public bool IsActive
    {
        get
        {
            if (_ended) return false;
            bool keep;
            try { keep = !_library.Disposed && !Owner.WasCollected && _keepWhile(); }
            catch (Exception) { keep = false; }
            if (!keep) Stop();
            return keep;
        }
    }

    internal void Stop()
    {
        if (_ended) return;
        _ended = true;
        StandIn.Trace.Write($"cue {Cue} stopped");
    }
}

/// <summary>One mod's loaded cue set.</summary>
public sealed partial class AudioLibrary
{
    internal readonly List<AudioSustain> Sustained = new();

    public string Owner { get; }
    public bool Disposed { get; private set; }

    internal AudioLibrary(string owner) => Owner = owner;

    /// <summary>Pays the cues' first-play cost; true once the library is loaded (false after Dispose).</summary>
    public bool Prewarm() => !Disposed;

    public void Play(string cue, Vector3 position, PlayOptions? options = null)
    {
        if (Count(cue)) StandIn.Trace.Write($"cue {cue} at {At(position)}{Describe(options)}");
    }

    public void Play(string cue, GameObject owner, PlayOptions? options)
    {
        if (owner is null || owner.WasCollected) return;
        if (Count(cue)) StandIn.Trace.Write($"cue {cue} at {At(owner.transform.position)} on {owner.name}{Describe(options)}");
    }

    public void Play(string cue, GameObject owner) => Play(cue, owner, null);

    /// <summary>A cue sounding on its owner until keepWhile turns false; null when the library is disposed, the owner
    /// is gone or keepWhile is already false.</summary>
    public AudioSustain? Sustain(string cue, GameObject owner, Func<bool> keepWhile)
    {
        if (Disposed || owner is null || owner.WasCollected || keepWhile is null || string.IsNullOrEmpty(cue)) return null;
        if (!keepWhile()) return null;
        Sustained.RemoveAll(s => !s.IsActive);
        var sustain = new AudioSustain(this, cue, owner, keepWhile);
        Sustained.Add(sustain);
        StandIn.Trace.Write($"cue {cue} sustained on {owner.name} at {At(owner.transform.position)}");
        return sustain;
    }

    /// <summary>Stops every sustained cue and unloads the set.</summary>
    public void Dispose()
    {
        if (Disposed) return;
        foreach (var s in Sustained) s.Stop();
        Sustained.Clear();
        Disposed = true;
        AudioKit.Loaded.Remove(Owner);
        StandIn.Trace.Write($"audio {Owner} unloaded");
    }

    bool Count(string cue)
    {
        if (Disposed || string.IsNullOrEmpty(cue)) return false;
        return true;
    }

    static string Describe(PlayOptions? o) => o is null ? "" :
        (o.IsSelf ? " self" : "") + (o.Dimension != 0 ? $" dim {o.Dimension}" : "") +
        (o.StartSeconds > 0f ? " from " + N(o.StartSeconds) + "s" : "") + (o.Gain != 1f ? " gain " + N(o.Gain) : "");

    internal static string At(Vector3 v) => $"({N(v.x)},{N(v.y)},{N(v.z)})";
    static string N(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
}

public static partial class AudioKit
{
    internal static readonly Dictionary<string, AudioLibrary> Loaded = new(StringComparer.Ordinal);

    /// <summary>The owner's cue set, loaded once; a second Load while it is loaded gives the same library.</summary>
    public static AudioLibrary Load(string owner)
    {
        if (Loaded.TryGetValue(owner, out var held)) return held;
        var library = new AudioLibrary(owner);
        Loaded[owner] = library;
        StandIn.Trace.Write($"audio {owner} loaded");
        return library;
    }

    /// <summary>Posts one of the game's own sound events at a point.</summary>
    public static void PostGameEvent(string eventName, Vector3 position) =>
        StandIn.Trace.Write($"game sound {eventName} at {AudioLibrary.At(position)}");
}
