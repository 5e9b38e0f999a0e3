/*
 * Registers the Arsenal's two payload types with Forge Ordnance and, if either is accepted, wires
 * up networking, audio, art, Harmony patches, launcher hooks and game events. Level end,
 * checkpoint reload and master change all lead to Void, which clears every subsystem's session
 * state. Each frame Tick reads the clock once, pumps the network, simulates strikes on the master
 * only, and steps visuals, heavy weapons and grenades on every peer. A failure during setup
 * disposes audio, removes the patches and rethrows.
 */
using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ForgeCore;
using ForgeOrdnance;
using GTFO.API;
using HarmonyLib;
using UnityEngine;
using SNetwork;
using BepInEx.Configuration;
using Player;

namespace ForgeOrdnanceArsenal
{
    [BepInPlugin(Id, "Forge Ordnance Arsenal", Version)]
    [BepInDependency("dev.gtfomodding.gtfo-api", ">=0.6.1")]
    [BepInDependency("EvtaNix.ForgeCore", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("EvtaNix.ForgeOrdnance", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("EvtaNix.ForgeUI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("EvtaNix.ForgeAudio", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("EvtaNix.ForgeVisual", BepInDependency.DependencyFlags.HardDependency)]
    internal sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// Also serves as the log source, the Harmony id and the key for the frame and quit
        /// callbacks.
        /// </summary>
        internal const string Id = "EvtaNix.ForgeOrdnanceArsenal";
        internal const string Version = "1.0.0";

        private static readonly ModLog _log = ForgeCore.Log.For(Id);

        // Logs a failure at most once; see ModLog.ErrorOnce.
        internal static void Error(string message) => _log.ErrorOnce(message);

        // Logs every occurrence, for faults that must not be held back by the once guard.
        internal static void Report(string message) => _log.Error(message);

        internal static ConfigEntry<bool> ExtraLights;

        public override void Load()
        {
            ArsenalKeys.Register();

            // Configuration
            ExtraLights = Config.Bind("Presentation", "Extra lights", true,
                "Point lights on strike areas and beams, and shell impact flashes.");

            // Both payloads are registered independently; the plugin goes on with whichever
            // was accepted.
            bool strikes = OrdnanceApi.RegisterPayload("arsenal.Strike",
                new StrikePayload());
            bool weapons = OrdnanceApi.RegisterPayload("arsenal.HeavyWeapon",
                new HeavyWeaponPayload());
            if (!strikes || !weapons)
            {
                Error("Forge Ordnance refused Arsenal payload type(s): "
                      + (strikes ? "" : "arsenal.Strike ")
                      + (weapons ? "" : "arsenal.HeavyWeapon")
                      + "; see its registration error. Accepted types remain available.");
            }
            // With neither type accepted nothing else is registered, so no ticks, patches or
            // handlers run.
            if (!strikes && !weapons) return;

            // Network registration comes before the try block, so the catch does not roll it back.
            ArsenalNetwork.Register();
            Harmony harmony = new Harmony(Id);

            try
            {
                ArsenalAudio.Register();
                ArsenalArt.Register();
                OrdnanceApi.DefinitionsReady += ArsenalText.NameHeavyWeapons;
                harmony.PatchAll(typeof(Plugin).Assembly);
                LauncherFire.Subscribe();
                LauncherBullet.Subscribe();
                LauncherReload.Subscribe();

                Frame.OnUpdate(Id, Tick);
                Frame.OnQuit(Id, ArsenalAudio.Dispose);
                LevelAPI.OnBuildDone += ArsenalArt.Load;
                LevelAPI.OnEnterLevel += StrikeBursts.EnterLevel;
                GameEvents.LevelEnded += delegate ()
                {
                    StrikeBursts.LeaveLevel();
                    Void("level cleanup");
                };
                EventAPI.OnCheckpointReloaded += delegate ()
                {
                    // A strike replay outliving the load would keep firing onto the reloaded
                    // level.
                    StrikeVisuals.CloseReplay();
                    Void("checkpoint reload");
                };
                GameEvents.MasterChanged += HostChanged;
            }
            catch (Exception ex)
            {
                // Rollback: audio is disposed and the patches removed, then the exception is
                // rethrown out of Load.
                ArsenalAudio.Dispose();
                Error("Forge Ordnance Arsenal initialization failed: " + ex);
                harmony.UnpatchSelf();
                throw;
            }
        }

        public override bool Unload() => false;

        // Drops the session and level state of every subsystem.
        private static void Void(string why)
        {
            // A throw from any clear skips those after it, in the order network, strikes, visuals,
            // heavy weapons, grenades and turrets.
            try
            {
                ArsenalNetwork.Clear();
                Strikes.Clear();
                StrikeVisuals.Clear();
                HeavyWeapons.Clear(why);
                Grenades.Clear();
                ArsenalTurrets.Clear();
            }
            catch (Exception ex)
            {
                Error("Clearing the Arsenal state failed (" + why + "): " + ex);
            }
        }

        internal static void HostChanged() => Void("host change");

        internal static void Tick()
        {
            // Read once per frame so every subsystem sees the same time.
            float time = Time.time;
            // Every peer pumps the network; strikes are simulated on the master only.
            ArsenalNetwork.Pump();
            if (SNet.IsMaster) Strikes.Tick(time);
            StrikeVisuals.Tick(time);
            HeavyWeapons.Tick(time);
            Grenades.Tick(time);
        }
    }
}
