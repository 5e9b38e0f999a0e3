// Stand-in for ForgeCore's Frame callbacks; the host's part drives them with Update.
using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>
/// Per-frame and quit callbacks, by owner (the same callback of an owner is kept once). A callback
/// that throws is logged once under ForgeCore's own log and does not stop the others.
/// </summary>
public static partial class Frame
{
    static readonly List<(string Owner, Action Run)> Updates = new();
    static readonly List<(string Owner, Action Run)> Quits = new();

    public static void OnUpdate(string owner, Action update)
    {
        if (!Updates.Contains((owner, update))) Updates.Add((owner, update));
    }

    public static void OnQuit(string owner, Action quit)
    {
        if (!Quits.Contains((owner, quit))) Quits.Add((owner, quit));
    }

    /// <summary>Host side: one frame. Slow zones update first, then every update callback.</summary>
    public static void Update()
    {
        Enemies.TickSlowZones();
        foreach (var (owner, run) in Updates.ToArray()) Call(owner, "update", run);
    }

    static void Call(string owner, string what, Action run)
    {
        try { run(); }
        catch (Exception e) { Log.For("ForgeCore").ErrorOnce(owner + what, owner + " " + what + " callback failed: " + e); }
    }
}
