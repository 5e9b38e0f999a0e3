using System;
using System.IO;
using System.Linq;
using Example;

namespace ForgeOrdnanceArsenal.Tests;

/// <summary>The plug-in loaded once for the run, as BepInEx does, with the example's game data and pack.</summary>
static class TestHost
{
    static bool _loaded;
    /// <summary>What the framework logged while the plug-in, the game data and the pack loaded.</summary>
    internal static string[] LoadLog = [];
    internal static readonly string Root = FindRoot();

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "example", "Example.csproj"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>Loads the plug-in (first call only), then starts a fresh level with an empty trace.</summary>
    internal static void Level(params string[] script)
    {
        if (!_loaded)
        {
            _loaded = true;
            var log = ForgeCore.Log.For("EvtaNix.ForgeOrdnance").Lines;
            int before = log.Count;
            Host.LoadPlugin();
            {
                Host.Run("data " + Path.Combine(Root, "example", "gamedata.json"));
                Host.Run("bundle " + Path.Combine(Root, "example", "example.bundle"));
                Host.Run("pack " + Path.Combine(Root, "example", "pack.json"));
            }
            LoadLog = log.Skip(before).ToArray();
        }
        Host.Run("levelend");
        Host.Run("level");
        StandIn.Trace.Clear();
        foreach (var line in script) Host.Run(line);
    }

    internal static int Count(string part) => StandIn.Trace.Lines.Count(l => l.Contains(part));
}
