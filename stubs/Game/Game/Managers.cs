// Stand-in for the game's global managers: layers, focus state, input, players, tool sync and projectiles.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static partial class LayerManager
{
    public static readonly int MASK_WORLD = 1 << 0;
    public static readonly int MASK_ENEMY_DAMAGABLE = 1 << 1;
}

public enum eFocusState { FPS }

public static partial class FocusStateManager
{
    public static eFocusState CurrentState { get; set; } = eFocusState.FPS;
}

public enum InputAction { Use, Weapon_Secondary }

/// <summary>The game's input; the host presses actions for the current frame.</summary>
public static partial class InputMapper
{
    static readonly HashSet<InputAction> Pressed = new();

    public static bool GetButtonDown(InputAction action, eFocusState state) =>
        FocusStateManager.CurrentState == state && Pressed.Contains(action);

    /// <summary>Host side: the action goes down this frame.</summary>
    public static void Press(InputAction action) => Pressed.Add(action);
    /// <summary>Host side: the frame is over; presses are cleared.</summary>
    public static void EndFrame() => Pressed.Clear();
}

public static partial class PlayerManager
{
    public static Player.PlayerAgent GetLocalPlayerAgent() => World.LocalPlayer;
}

public static partial class ToolSyncManager
{
    public static void WantToTagEnemy(Enemies.EnemyAgent enemy)
    {
        if (enemy is null || enemy.WasCollected) return;
        enemy.IsTagged = true;
        Trace.Write($"enemy {enemy.Id} tagged");
    }
}

public static partial class ProjectileManager
{
    public static void WantToFireGlue(Player.PlayerAgent owner, Vector3 pos, Vector3 velocity, float expand, bool isLocal) =>
        Trace.Write($"glue shot at {pos} velocity {velocity}");
}
