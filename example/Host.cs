// The host's part: BepInEx loads the plug-in, the game runs frames and a script of game actions.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ForgeOrdnance;
using GTFO.API;
using StandIn;
using UnityEngine;

namespace Example;

/// <summary>
/// Runs a script against the plug-in one line at a time. Game time advances only through Frame, at
/// a fixed step, so two runs of the same script see the same times.
/// </summary>
public static class Host
{
    public const float FrameSeconds = 1f / 60f;
    /// <summary>
    /// Set by LoadPlugin. The "racks" command reaches into this assembly by reflection, so it
    /// throws NullReferenceException if it runs before LoadPlugin.
    /// </summary>
    static Assembly? _plugin;

    /// <summary>BepInEx's part: load the DLL beside this program, create its [BepInPlugin] class and call Load.</summary>
    public static BasePlugin LoadPlugin(string? folder = null)
    {
        // A null folder means the program's own base directory.
        var path = Path.Combine(folder ?? AppContext.BaseDirectory, "ForgeOrdnanceArsenal.dll");
        _plugin = Assembly.LoadFrom(path);
        // Single throws unless exactly one type both carries BepInPlugin and derives from
        // BasePlugin.
        var type = _plugin.GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BasePlugin).IsAssignableFrom(t));
        // nonPublic: true lets a non-public parameterless constructor be used.
        var plugin = (BasePlugin)Activator.CreateInstance(type, nonPublic: true)!;
        Trace.Write("loading " + type.GetCustomAttribute<BepInPlugin>()!.GUID);
        plugin.Load();
        return plugin;
    }

    /// <summary>One game frame: time, the pending ordnance, the frame callbacks, reloads; then this frame's input ends.</summary>
    public static void Frame()
    {
        // The clock advances before any callback runs, so OrdnanceApi.Tick and the later steps all
        // see this frame's time.
        Time.deltaTime = FrameSeconds;
        Time.time += FrameSeconds;
        OrdnanceApi.Tick(Time.time);
        ForgeCore.Frame.Update();
        ForgeVisual.SpritePool.Step(Time.time);
        ItemEquippable.TickReload(Time.time);
        // Input ends after the callbacks, so a press made just before Frame is seen by this
        // frame's updates.
        InputMapper.EndFrame();
        ForgeUI.UIKit.EndFrame();
    }

    public static void Wait(double seconds)
    {
        // Rounds to whole frames. For example, 0.5 s gives 30 frames, and 0.005 s gives round(0.3)
        // = 0 frames, so nothing runs.
        for (int i = 0, n = (int)Math.Round(seconds / FrameSeconds); i < n; i++) Frame();
    }

    /// <summary>
    /// The invariant culture makes "1.5" parse the same under any system locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Runs one script line (see README).</summary>
    public static void Run(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines split to an empty array. Blank lines and lines starting with # are skipped
        // before they are traced.
        if (a.Length == 0 || a[0].StartsWith('#')) return;
        Trace.Write("> " + line.Trim());
        var player = World.LocalPlayer;
        // A command missing its arguments throws IndexOutOfRangeException. Nothing catches it in
        // Program, so the run stops there.
        switch (a[0])
        {
            case "data": GameDataFile.Load(a[1]); World.Reset(); break;
            case "bundle": ForgeVisual.Bundles.Register("Example", "Example", a[1]); break;
            case "pack": OrdnanceApi.LoadPack(a[1]); break;
            // The checkpoint is saved right after the level is entered, so "checkpoint" later
            // returns to this freshly built state.
            case "level": World.Reset(); LevelAPI.BuildDone(); LevelAPI.EnterLevel(); ForgeCore.Checkpoint.Save(); Frame(); break;
            case "enemy": World.AddEnemy(new Vector3(F(a[1]), 0f, F(a[2])), F(a[3])); break;
            case "aim": World.Aim(new Vector3(F(a[1]), F(a[2]), F(a[3]))); break;
            case "throw": OrdnanceApi.Throw(a[1], new Vector3(F(a[2]), 0f, F(a[3]))); break;
            case "wait": Wait(F(a[1])); break;
            case "use": OrdnanceApi.UseNearest(player.transform.position, 5f); Frame(); break;
            case "fire":
                // The count defaults to 1. Each shot is followed by 30 frames, and these frames
                // also run when the wielded item is not a BulletWeapon.
                for (int i = 0, n = a.Length > 1 ? int.Parse(a[1]) : 1; i < n; i++)
                {
                    (player.Inventory.WieldedItem as Gear.BulletWeapon)?.Fire();
                    Wait(0.5f);
                }
                break;
            case "reload": player.Inventory.WieldedItem?.TriggerReload(); Frame(); break;
            case "key":
                // Only the word "switch" presses the secondary-weapon action. Any other word
                // presses the drop key.
                if (a[1] == "switch") InputMapper.Press(InputAction.Weapon_Secondary);
                else ForgeUI.UIKit.PressKey("DropHeavyWeapon");
                Frame();
                break;
            case "down": player.Alive = false; Frame(); break;
            case "turret": ForgeOrdnance.OrdnanceTurrets.Deploy(a[1], new Vector3(F(a[2]), 0f, F(a[3]))); break;
            case "fireturret": foreach (var s in World.Sentries) s.Firing.Fire(); break;
            // ToArray snapshots the sentries, so Expire can change World.Sentries without breaking
            // the loop.
            case "expire": foreach (var s in World.Sentries.ToArray()) ForgeOrdnance.OrdnanceTurrets.Expire(s); break;
            // Calls the static parameterless Racks method of ArsenalControl and traces its string
            // result.
            case "racks": Trace.Write((string)_plugin!.GetType("ForgeOrdnanceArsenal.ArsenalControl")!.GetMethod("Racks")!.Invoke(null, null)!); break;
            case "enemies":
                foreach (var e in World.Enemies)
                    Trace.Write($"enemy {e.Id}: health {e.Damage.Health:0.#}/{e.Damage.HealthMax:0.#}, tagged {e.IsTagged}, speed {e.Speed:0.##}");
                break;
            case "checkpoint": ForgeCore.Checkpoint.Reload(); OrdnanceApi.ReplayStates(); Frame(); break;
            case "levelend": ForgeCore.GameEvents.RaiseLevelEnded(); OrdnanceApi.EndLevel(); break;
            case "hostchange": ForgeCore.GameEvents.RaiseMasterChanged(); break;
            // Any unrecognised first word throws and ends the script.
            default: throw new InvalidDataException("unknown script command: " + a[0]);
        }
    }
}
