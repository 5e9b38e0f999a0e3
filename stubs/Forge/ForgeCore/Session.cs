// Stand-in for ForgeCore's Session and Players: they read the game stand-in's world.
using System;
using Player;

namespace ForgeCore;

public static partial class Session
{
    /// <summary>True while this process is the session's host.</summary>
    public static bool IsHost => StandIn.World.IsHost;
}

/// <summary>One player of the session, as <see cref="Players.Each"/> hands it out.</summary>
public readonly partial struct PlayerInfo
{
    internal PlayerInfo(PlayerAgent agent) => Agent = agent;

    public PlayerAgent Agent { get; }
}

public static partial class Players
{
    /// <summary>The local player's agent, when there is one.</summary>
    public static PlayerAgent? Local => StandIn.World.LocalPlayer is { WasCollected: false } agent ? agent : null;

    /// <summary>Every player of the session, the local one first.</summary>
    public static void Each(Action<PlayerInfo> visit)
    {
        foreach (var agent in StandIn.World.Players.ToArray())
            if (agent != null && !agent.WasCollected) visit(new PlayerInfo(agent));
    }
}
