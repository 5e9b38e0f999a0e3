/*
 * Looks up the mod's text. Short UI strings come from the mod's UI entry. Call-in and heavy weapon
 * names come from definition texts, loaded on first use from a ForgeOrdnance/lang folder beside
 * the assembly. NameHeavyWeapons names each heavy weapon's gear marker once. It uses a definition
 * text when one exists and the ordnance API's display name otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ForgeOrdnance;
using ForgeUI;

namespace ForgeOrdnanceArsenal;

internal static class ArsenalText
{
    private static readonly UIKitMod Ui = UIKit.Mod("EvtaNix.ForgeOrdnanceArsenal");
    /// <summary>
    /// Markers already given a name; ordinal comparison means markers that differ only in case
    /// count as different.
    /// </summary>
    private static readonly HashSet<string> NamedMarkers = new(StringComparer.Ordinal);
    private static UITexts? _definitions;
    /// <summary>
    /// When the assembly location has no directory part, the lookup falls back to the current
    /// directory.
    /// </summary>
    private static UITexts Definitions => _definitions ??= UIKit.Texts(
        Path.Combine(Path.GetDirectoryName(typeof(ArsenalText).Assembly.Location) ?? ".",
            "ForgeOrdnance", "lang"));

    internal static int Version => UITexts.Version;
    internal static string T(string key) => Ui.Text(key);
    internal static string T(string key, params object?[] args) => Ui.Text(key, args);
    internal static string CallIn(string id)
    {
        // An id with no "<id>.Name" text is shown as the raw id itself.
        return Definitions.TryText(id + ".Name", out var text) ? text : id;
    }

    internal static void NameHeavyWeapons()
    {
        foreach (OrdnanceDefinition definition in OrdnanceApi.Definitions)
        {
            if (definition.Parameters is not HeavyParameters heavy)
            {
                continue;
            }

            string marker = HeavyModels.Marker(heavy.Spec.ModelHash);
            // Add is false for a marker that already has a name, so when two definitions share a
            // model hash, only the first one found names it.
            if (NamedMarkers.Add(marker))
            {
                string key = definition.Id + ".Name";
                if (Definitions.TryText(key, out _))
                {
                    UIKit.GearName(Definitions, marker, key);
                }
                else
                {
                    // A delegate is passed, so the display name is computed whenever UIKit invokes
                    // it, not now.
                    UIKit.GearName(marker, () => OrdnanceApi.DisplayName(definition));
                }
            }
        }
    }
}
