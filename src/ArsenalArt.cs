/*
 * Loads the arsenal's art from an asset bundle kept beside the plugin assembly, in two steps that
 * must run in order. Register resolves the bundle and its six projectile models, and lets
 * ArsenalTurrets pull its own models through the same lookup. Load then wires the effect sprite
 * sheets and publishes Bundle and Sheets. Failure holds the reason the art is unavailable, or is
 * empty once both steps succeeded. A separate cache checks heavy weapon models by id and keeps the
 * ones it accepts.
 */
using System.IO;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

internal static class ArsenalArt
{
    internal const string BundleFile = "forge-ordnance-arsenal.bundle";
    internal const string Pack = "Arsenal";
    /// <summary>
    /// Set by the first Load call, so every later call returns at once; nothing here resets it.
    /// </summary>
    static bool _tried;

    /// <summary>Empty once the effects bundle registered and its sheets wired; otherwise the reason
    /// it did not.</summary>
    internal static string Failure { get; private set; } = "the level has not been built yet";

    /// <summary>
    /// Assigned only after every model lookup in Register succeeded, so a null value tells Load
    /// that registration failed.
    /// </summary>
    static ForgeVisual.BundleHandle _pack;

    internal static ModelHandle Shell;
    internal static ModelHandle Bomblet;
    internal static ModelHandle Canister;
    internal static ModelHandle Emitter;
    internal static ModelHandle Rocket;
    internal static ModelHandle Grenade;

    internal static ForgeVisual.BundleHandle Bundle { get; private set; }
    internal static ArsenalSheets Sheets { get; private set; }

    /// <summary>
    /// Any failure, from a missing file to a missing model name, lands in the catch. The models
    /// resolved before the failure stay assigned, but _pack stays null.
    /// </summary>
    internal static void Register()
    {
        try
        {
            // Assembly.Location is the plugin DLL's path, so the bundle is looked for in that same
            // folder; a null directory becomes an exception.
            var file = Path.Combine(Path.GetDirectoryName(typeof(ArsenalArt).Assembly.Location)
                                    ?? throw new System.InvalidOperationException("The plugin folder is unknown."), BundleFile);
            if (!File.Exists(file))
                throw new FileNotFoundException("Install forge-ordnance-arsenal.bundle next to ForgeOrdnanceArsenal.dll.", file);

            var pack = ForgeVisual.Bundles.Register(Plugin.Id, Pack, file)
                       ?? throw new InvalidDataException("ForgeVisual refused forge-ordnance-arsenal.bundle (see its error above).");

            // Local lookup shared with ArsenalTurrets.Register: it returns the named model or
            // throws, so one missing name aborts the whole registration.
            ModelHandle Model(string name)
            {
                if (!pack.TryModel(name, out var handle)) throw new InvalidDataException($"forge-ordnance-arsenal.bundle has no model {name}.");
                return handle;
            }

            Shell = Model("shell");
            Bomblet = Model("bomblet");
            Canister = Model("gas-canister");
            Emitter = Model("stasis-emitter");
            Rocket = Model("rocket");
            Grenade = Model("grenade");
            ArsenalTurrets.Register(Model);
            // Kept last, so it is reached only when all models, the turret ones included, were
            // found.
            _pack = pack;
        }
        catch (System.Exception e)
        {
            Failure = e.ToString();
            Plugin.Error("Arsenal art could not be registered; strikes, heavy weapons and turrets work without their models and effect looks: " + e);
        }
    }

    internal static void Load()
    {
        if (_tried) return;
        // An unset _pack means registration failed.
        _tried = true;
        if (_pack is null) return;
        try
        {
            // Each Sheet call throws on a missing texture or a refused registration, so Sheets is
            // set only when all thirteen sheets registered; only Smoke is marked sheddable.
            Sheets = new ArsenalSheets
            {
                Smoke = Sheet("smoke", "vfx-smoke", 5, 3, FxBlend.Alpha, sheddable: true),
                Blast = Sheet("blast", "vfx-blast", 5, 5, FxBlend.Alpha),
                Fireball = Sheet("fireball", "vfx-fireball", 8, 8, FxBlend.Additive),
                Flash = Sheet("flash", "vfx-flash", 8, 8, FxBlend.Additive),
                Flame = Sheet("flame", "vfx-flame", 16, 4, FxBlend.Additive),
                Flare = Sheet("flare", "vfx-flare", 1, 1, FxBlend.Additive),
                Ring = Sheet("ring", "vfx-ring", 1, 1, FxBlend.Additive),
                Scorch = Sheet("scorch", "vfx-scorch", 1, 1, FxBlend.Alpha),
                Streak = Sheet("streak", "vfx-streak", 1, 1, FxBlend.Additive),
                Glow = Sheet("glow", "vfx-glow", 1, 1, FxBlend.Additive),
                Mist = Sheet("mist", "vfx-mist", 2, 2, FxBlend.Alpha),
                Fire = Sheet("fire", "vfx-fire", 2, 2, FxBlend.Alpha),
                Spark = Sheet("spark", "vfx-spark", 1, 1, FxBlend.Alpha),
            };

            // Bundle is published only here, after the sheets, so a non-null Bundle means Sheets
            // is complete.
            Bundle = _pack;
            Failure = "";
        }
        catch (System.Exception e)
        {
            // A half-wired handle set must not survive.
            Sheets = null;
            Failure = e.ToString();
            Plugin.Error("Arsenal art could not be loaded; strikes and heavy weapons work without their models and effect looks: " + e);
            return;
        }

        // Outside the try above: a failed pre-build must not be reported as a bundle failure.
        try { StrikeBursts.Prepare(); }
        catch (System.Exception e)
        {
            Plugin.Error("Building the strike effects at level load failed; they are built at the first strike instead: " + e);
        }
    }

    /// <summary>
    /// Looks the texture up in the registered pack and registers it under the name Arsenal:item.
    /// For example, fireball becomes Arsenal:fireball with 8 columns, 8 rows and additive blending.
    /// </summary>
    static SpriteSheet Sheet(string item, string texture, int columns, int rows, FxBlend blend, bool sheddable = false)
    {
        if (!_pack.TryTexture(texture, out var art)) throw new InvalidDataException($"forge-ordnance-arsenal.bundle has no effect texture {texture}.");
        return SpriteSheet.Register(Plugin.Id, "Arsenal:" + item, art, columns, rows, blend, sheddable)
               ?? throw new InvalidDataException($"ForgeVisual refused the sprite sheet Arsenal:{item} (see its error above).");
    }

    /// <summary>
    /// Bomblet, Canister and Emitter get their own models, and any other ShellLook value falls back
    /// to Shell. These handles stay null if Register failed before assigning them.
    /// </summary>
    internal static ModelHandle Look(ShellLook look) => look switch
    {
        ShellLook.Bomblet => Bomblet,
        ShellLook.Canister => Canister,
        ShellLook.Emitter => Emitter,
        _ => Shell,
    };

    // Model frame corrections, named in one place.
    internal static readonly Quaternion FrontToForward = Quaternion.Euler(0, 180, 0);
    internal static readonly Quaternion NoseDown = Quaternion.Euler(-90, 0, 0);

    // Per model id.
    static readonly System.Collections.Generic.Dictionary<string, ModelHandle> Weapons =
        new(System.StringComparer.Ordinal);

    /// <summary>Resolves a heavy weapon's model and checks the prefab has the RightHand, LeftHand and
    /// SightLook children. Returns the reason the model is refused, or <see langword="null"/> when it
    /// is accepted.</summary>
    internal static string CheckWeaponModel(string id)
    {
        // Accepted ids are cached, so a repeat check skips the lookup; refused ids are not cached
        // and are checked again on every call.
        if (Weapons.ContainsKey(id)) return null;
        var model = ForgeVisual.Models.Get(id);
        if (model is null) return $"no ForgeVisual model {id} is registered (its pack must be registered in its plugin's Load).";
        // All three anchor names must be found under the prefab's transform, and the first missing
        // one is reported.
        foreach (var point in new[] { "RightHand", "LeftHand", "SightLook" })
            if (ForgeVisual.Models.Find(model.Prefab.transform, point) == null)
                return $"the model {id} has no {point} child (a heavy weapon model needs RightHand, LeftHand and SightLook).";
        Weapons.Add(id, model);
        return null;
    }

    /// <summary>
    /// Returns null for any id that CheckWeaponModel has not accepted.
    /// </summary>
    internal static ModelHandle Weapon(string id) => Weapons.TryGetValue(id, out var m) ? m : null;
}
