// Stand-in for GTFO.API's level events; the host raises them.
using System;

namespace GTFO.API;

public static partial class LevelAPI
{
    public static event Action? OnBuildDone;
    public static event Action? OnEnterLevel;

    /// <summary>Host side: the level has been built.</summary>
    public static void BuildDone() { StandIn.Trace.Write("level built"); OnBuildDone?.Invoke(); }
    /// <summary>Host side: the players enter the level.</summary>
    public static void EnterLevel() { StandIn.Trace.Write("level entered"); OnEnterLevel?.Invoke(); }
}
