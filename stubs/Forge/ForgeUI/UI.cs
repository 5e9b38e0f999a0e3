// Stand-in for ForgeUI (UIKit, mods' key actions, language tables, gear names, key bindings); the host presses keys, the tables are read from <folder>/en.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ForgeUI;

public enum KeyMode { Both }

[Flags]
public enum KeyModes { TagOrLight = 1 }

/// <summary>A key a mod registered; Pressed is true for the frame the host pressed it.</summary>
public sealed partial class KeyAction
{
    internal static readonly List<KeyAction> All = new();

    public string Owner { get; }
    public string Name { get; }
    /// <summary>The key it is bound to (its default until the host rebinds it).</summary>
    public string Key { get; set; }
    public bool Pressed { get; internal set; }

    internal KeyAction(string owner, string name, string key)
    {
        Owner = owner; Name = name; Key = key;
    }
}

/// <summary>One mod's face in ForgeUI: its key actions and its language table.</summary>
public sealed partial class UIKitMod
{
    readonly Assembly _assembly;

    public string Owner { get; }

    internal UIKitMod(string owner, Assembly assembly) { Owner = owner; _assembly = assembly; }

    /// <summary>Registers a key action. Null (reason logged) when the name, label or default key is empty, or another
    /// mod holds the name; the same mod registering the name again gets its action back.</summary>
    public KeyAction? AddKeyAction(string name, string labelKey, string groupKey, string defaultKey, KeyMode mode, string context, KeyModes modes)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(labelKey) || string.IsNullOrWhiteSpace(defaultKey))
            return UIKit.Refuse<KeyAction>($"{Owner}: key action \"{name}\" needs a name, a label and a default key");
        foreach (var held in KeyAction.All)
            if (held.Name == name)
            {
                if (held.Owner != Owner) return UIKit.Refuse<KeyAction>($"{Owner}: key action {name} is held by {held.Owner}");
                return held;
            }
        var action = new KeyAction(Owner, name, defaultKey);
        KeyAction.All.Add(action);
        return action;
    }

    /// <summary>The mod's text for a key; the key itself when the table lacks it.</summary>
    public string Text(string key) => Table()?.TryText(key, out var text) == true ? text : key;

    /// <summary>The mod's text for a key, its {0}.. placeholders filled.</summary>
    public string Text(string key, params object[] args)
    {
        var format = Text(key);
        try { return string.Format(CultureInfo.InvariantCulture, format, args); }
        catch (FormatException) { return format; }
    }

    static int Depth(string path) => path.Split(Path.DirectorySeparatorChar).Length;

    /// <summary>The table this mod's assembly pointed UIKit.Texts at, else the nearest lang/en.json under the assembly's folder.</summary>
    UITexts? Table()
    {
        if (UIKit.TablesByAssembly.TryGetValue(_assembly, out var table)) return table;
        var dir = Path.GetDirectoryName(_assembly.Location);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
        string? nearest = null;
        foreach (var file in Directory.EnumerateFiles(dir, UITexts.DefaultLanguage + ".json", SearchOption.AllDirectories))
            if (Path.GetFileName(Path.GetDirectoryName(file)) == "lang" && (nearest is null || Depth(file) < Depth(nearest))) nearest = file;
        return nearest is null ? null : UIKit.TablesByAssembly[_assembly] = new UITexts(Path.GetDirectoryName(nearest)!);
    }
}

/// <summary>A language table: a folder of &lt;lang&gt;.json files, each a flat object of key to text.</summary>
public sealed partial class UITexts
{
    public const string DefaultLanguage = "en";
    readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);

    /// <summary>Bumped each time any table is read, so cached texts know to refresh.</summary>
    public static int Version { get; private set; }

    internal UITexts(string folder)
    {
        var file = Path.Combine(folder, DefaultLanguage + ".json");
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("not a JSON object");
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.String) throw new JsonException($"{p.Name} is not text");
                _texts[p.Name] = p.Value.GetString()!;
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            _texts.Clear();
            UIKit.Refuse<UITexts>($"language table {file} cannot be read: {e.Message}");
        }
        Version++;
    }

    public bool TryText(string key, out string text) => _texts.TryGetValue(key, out text!);
}

public static partial class UIKit
{
    static readonly Dictionary<string, UIKitMod> Mods = new(StringComparer.Ordinal);
    internal static readonly Dictionary<Assembly, UITexts> TablesByAssembly = new();

    /// <summary>The mod's face, made on first ask.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static UIKitMod Mod(string owner)
    {
        if (!Mods.TryGetValue(owner, out var mod)) Mods[owner] = mod = new UIKitMod(owner, Assembly.GetCallingAssembly());
        return mod;
    }

    /// <summary>Reads the language table in a folder (&lt;folder&gt;/en.json); it also becomes the calling mod's own
    /// table. A missing or malformed file gives an empty table, with the reason logged.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static UITexts Texts(string folder)
    {
        var table = new UITexts(folder);
        TablesByAssembly[Assembly.GetCallingAssembly()] = table;
        return table;
    }

    /// <summary>Names the game's gear carrying a marker with a text of a table.</summary>
    public static void GearName(UITexts texts, string marker, string key) =>
        Name(marker, () => texts.TryText(key, out var t) ? t : key);

    /// <summary>Names the game's gear carrying a marker with what the function says when asked.</summary>
    public static void GearName(string marker, Func<string> name) => Name(marker, name);

    static void Name(string marker, Func<string> name)
    {
        StandIn.Trace.Write($"gear {marker} named {name()}");
    }

    /// <summary>Host side: presses every key action of that name (or bound to that key) for this frame; false when none.</summary>
    public static bool PressKey(string actionName)
    {
        bool any = false;
        foreach (var a in KeyAction.All)
            if (string.Equals(a.Name, actionName, StringComparison.Ordinal) || string.Equals(a.Key, actionName, StringComparison.OrdinalIgnoreCase))
            {
                a.Pressed = true;
                any = true;
                StandIn.Trace.Write($"key {a.Key} pressed ({a.Name})");
            }
        return any;
    }

    /// <summary>Host side, at the end of each frame: releases every pressed key.</summary>
    public static void EndFrame() { foreach (var a in KeyAction.All) a.Pressed = false; }

    internal static T? Refuse<T>(string reason) where T : class
    {
        StandIn.Trace.Write("ForgeUI error: " + reason);
        return null;
    }
}

/// <summary>The game's key bindings as ForgeUI shows them.</summary>
public static partial class UIKitKeys
{
    /// <summary>The key bound to a game action: no player rebinds keys here, so the game's default, fallback.</summary>
    public static string Binding(InputAction action, string fallback) => fallback;
}
