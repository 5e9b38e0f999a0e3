// Stand-in for ForgeCore's GameEvents; the host's part raises them.
using System;

namespace ForgeCore;

public static partial class GameEvents
{
    public static event Action? LevelEnded;
    public static event Action? CheckpointReloaded;
    public static event Action? MasterChanged;
    public static event Action? MasterMigrated;

    /// <summary>Host side: the level ended.</summary>
    public static void RaiseLevelEnded() => LevelEnded?.Invoke();

    /// <summary>Host side: the level went back to its checkpoint.</summary>
    public static void RaiseCheckpointReloaded() => CheckpointReloaded?.Invoke();

    /// <summary>Host side: another player became the host.</summary>
    public static void RaiseMasterChanged() => MasterChanged?.Invoke();
}
