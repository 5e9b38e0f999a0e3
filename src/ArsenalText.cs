using System;
using System.IO;
using System.Runtime.InteropServices;
using ForgeCore;
using ForgeOrdnance;
using ForgeUI;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Arsenal's language table, served through ForgeUI.
/// </summary>
internal static class ArsenalText
{
    private static readonly UIKitMod Ui = UIKit.Mod(Plugin.Id);
    private static UITexts? _definitions;

    private static UITexts Definitions
    {
        get
        {
            // Built on first access and reused after that.
            var v = _definitions;
            if (v is null)
            {   // beside the assembly, never the process's working directory
                // For example, an assembly in plugins/Arsenal/ reads from
                // plugins/Arsenal/ForgeOrdnance/lang.
                var beside = Path.GetDirectoryName(typeof(ArsenalText).Assembly.Location) ?? ".";
                v = _definitions = UIKit.Texts(Path.Combine(beside, "ForgeOrdnance", "lang"));
            }
            return v;
        }
    }

    /// <summary>The table's version.</summary>
    internal static int Version => UITexts.Version;

    /// <summary>Arsenal's own key, as the bundle answers it.</summary>
    internal static string T(string key) => Ui.Text(key);

    /// <summary>Arsenal's own key, filled.</summary>
    internal static string T(string key, params object[] args) => Ui.Text(key, args);

    /// <summary>
    /// An id's display name: the table's "{id}.Name" when it carries one, the id otherwise.
    /// </summary>
    internal static string DisplayName(string id) => Definitions.TryText(id + ".Name", out var v) ? v : id;

    /// <summary>
    /// Names every heavy definition's gear marker: its .Name key when the table carries
    /// that id, the definition's own display name otherwise. Idempotent.
    /// </summary>
    internal static void NameHeavyWeapons()
    {
        foreach (var definition in OrdnanceApi.Definitions)
            if (definition.Parameters is HeavyParameters heavy)
            {
                // Markers come from the model hash. Definitions sharing a model share one marker,
                // and only the first one seen names it.
                var marker = HeavyModels.Marker(heavy.Spec.ModelHash);
                if (!NamedMarkers.Add(marker)) continue;   // the association holds after the first naming
                // For example, id "x" looks up "x.Name". Without that key, the name is the
                // definition's display name, asked for through the lambda.
                var key = definition.Id + ".Name";
                if (Definitions.TryText(key, out _)) UIKit.GearName(Definitions, marker, key);
                else UIKit.GearName(marker, () => OrdnanceApi.DisplayName(definition));
            }
    }

    /// <summary>
    /// Markers compare ordinally, so any difference in character or case makes a new entry.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> NamedMarkers = new(StringComparer.Ordinal);

}
