// Stand-in for the game's network session: the local player's session identity and the master (host).
using System.Linq;

namespace SNetwork;

public static partial class SNet
{
    public static SNetPlayer? LocalPlayer => StandIn.World.LocalPlayer.Owner;
    /// <summary>The host: this player when <see cref="StandIn.World.IsHost"/>, else the first remote player (null if none).</summary>
    public static SNetPlayer? Master =>
        StandIn.World.IsHost ? LocalPlayer : StandIn.World.Players.FirstOrDefault(p => !p.IsLocallyOwned)?.Owner;
}

/// <summary>A player's session identity.</summary>
public partial class SNetPlayer : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    public ulong Lookup { get; init; }
    public string NickName { get; init; } = "";
}

/// <summary>The replicated side of a world object; items are despawned through it.</summary>
public partial class IReplicator : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
