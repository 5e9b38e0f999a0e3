/*
 * BepInEx entry point. Load registers the Arsenal's three payload types with OrdnanceApi. If any
 * type is accepted, it then sets up networking, Harmony patches and the game hooks. Tick runs each
 * frame and drives the subsystems in a fixed order, advancing strikes only on the host. Level end,
 * checkpoint reload and host changes all lead into ClearAll, which clears networking before the
 * rest.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ForgeCore;
using ForgeOrdnance;
using GTFO.API;
using HarmonyLib;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

[BepInPlugin(Id, "Forge Ordnance Arsenal", Version)]
[BepInDependency("dev.gtfomodding.gtfo-api", ">=0.6.1")]
[BepInDependency("EvtaNix.ForgeCore", ">=1.0.0")]
[BepInDependency("EvtaNix.ForgeOrdnance", ">=1.0.1")]
[BepInDependency("EvtaNix.ForgeUI", ">=1.0.0")]
[BepInDependency("EvtaNix.ForgeAudio", ">=1.0.0")]
[BepInDependency("EvtaNix.ForgeVisual", ">=1.0.0")]
sealed class Plugin : BasePlugin
{
    internal const string Id = "EvtaNix.ForgeOrdnanceArsenal";
    internal const string Version = "1.0.1";

    internal static readonly ModLog Logger = ForgeCore.Log.For(Id);

    // Logs a failure at most once; see ModLog.ErrorOnce.
    internal static void Error(string message) => Logger.ErrorOnce(message);

    /// <summary>
    /// Set in Load; null until then.
    /// </summary>
    internal static ConfigEntry<bool> ExtraLights;

    public override void Load()
    {
        ArsenalKeys.Register();
        ExtraLights = Config.Bind("Presentation", "Extra lights", true,
            "Point lights on strike areas and beams, and shell impact flashes.");
        // Record each refusal before deciding whether there is anything left to
        // run. Types that were accepted are unaffected.
        var registeredStrike = OrdnanceApi.RegisterPayload(StrikeSpec.TypeName, new StrikePayload());
        var registeredWeapon = OrdnanceApi.RegisterPayload(HeavyWeaponSpec.TypeName,
            new HeavyWeaponPayload());
        if (!registeredStrike || !registeredWeapon)
            Logger.ErrorOnce("Forge Ordnance refused Arsenal payload type(s): " +
                (!registeredStrike ? "arsenal.Strike " : "") + (!registeredWeapon ? "arsenal.HeavyWeapon" : "") +
                "; see its registration error. Accepted types remain available.");
        var registeredDeployable = OrdnanceApi.RegisterPayload(DeployableSpec.TypeName, new DeployablePayload());
        if (!registeredDeployable)
            Logger.ErrorOnce("Forge Ordnance refused Arsenal payload type arsenal.Deployable; see its registration error. The standing devices are not available.");
        // Loading stops here only when all three types were refused, before networking, patches or
        // hooks are set up.
        if (!registeredStrike && !registeredWeapon && !registeredDeployable) return;

        ArsenalNetwork.Register();

        var harmony = new Harmony(Id);
        // Any failure in this block disposes audio, removes this plugin's patches and rethrows, so
        // the loader sees the error.
        try
        {
            ArsenalAudio.Register();
            ArsenalArt.Register();
            ArsenalFxSlots.Load();
            OrdnanceApi.DefinitionsReady += ArsenalText.NameHeavyWeapons;
            harmony.PatchAll(typeof(Plugin).Assembly);
            Items.Spawned += DeployableActions.OnItemSpawned;
            HeavyWeapons.Subscribe();
            LauncherFire.Subscribe();
            WithheldBullet.Subscribe();
            LauncherReload.Subscribe();
            HomingFire.Subscribe();
            // Frame updates and quit cleanup are registered under the plugin id.
            Frame.OnUpdate(Id, Tick);
            Frame.OnQuit(Id, ArsenalAudio.Dispose);
            LevelAPI.OnBuildDone += ArsenalArt.Load;
            LevelAPI.OnEnterLevel += StrikeBursts.EnterLevel;
            // Strike bursts are left before the shared clear runs.
            GameEvents.LevelEnded += () => { StrikeBursts.LeaveLevel(); ClearAll("level cleanup"); };
            // A checkpoint reload closes the strike replay before the shared clear.
            GameEvents.CheckpointReloaded += () => { StrikeVisuals.CloseReplay(); ClearAll("checkpoint reload"); };
            GameEvents.MasterChanged += HostChanged;
            GameEvents.MasterMigrated += HostChanged;
        }
        catch (System.Exception e)
        {
            ArsenalAudio.Dispose();
            Logger.ErrorOnce("Forge Ordnance Arsenal initialization failed: " + e);
            harmony.UnpatchSelf();
            throw;
        }
    }

    /// <summary>
    /// Returning false reports that the plugin cannot be unloaded.
    /// </summary>
    public override bool Unload() => false;

    static void ClearAll(string why)
    {
        // An exception is logged with the reason and is not thrown back into the calling event.
        try
        {
            ArsenalNetwork.Clear();
            Strikes.Clear(); StrikeVisuals.Clear(); HeavyWeapons.Clear(why); Grenades.Clear();
            HomingFire.Clear(); ArsenalTurrets.Clear(); Deployables.Clear();
        }
        catch (System.Exception e) { Logger.ErrorOnce("Clearing the Arsenal state failed (" + why + "): " + e); }
    }

    // On a host change all Arsenal state is cleared.
    internal static void HostChanged() => ClearAll("host change");

    internal static void Tick()
    {
        // Read once so that every subsystem ticks against the same time this frame.
        var now = Time.time;
        // Network traffic is pumped before any subsystem ticks.
        ArsenalNetwork.Pump();
        if (Session.IsHost) Strikes.Tick(now); // aerial drops run on the host alone
        StrikeVisuals.Tick(now);
        HeavyWeapons.Tick(now);
        Grenades.Tick(now);
        Deployables.Tick(now);
        ArcTrails.Tick(); // playback only
    }
}
