// Stand-in for ForgeCore's logging (Log, ModLog): the maker's library is not available here.
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>One log per mod id.</summary>
public static partial class Log
{
    static readonly Dictionary<string, ModLog> Logs = new();

    public static ModLog For(string id)
    {
        lock (Logs)
        {
            if (!Logs.TryGetValue(id, out var log)) Logs[id] = log = new ModLog(id);
            return log;
        }
    }
}

/// <summary>
/// A mod's error log. Every line goes to the trace as "[error] id: message" and is kept in
/// <see cref="Lines"/>; the Once forms log a key (or a message) only the first time.
/// </summary>
public sealed partial class ModLog
{
    readonly HashSet<string> _once = new();

    internal ModLog(string id) => Id = id;

    public string Id { get; }

    /// <summary>Every message logged, in order (host side, for the example and the tests).</summary>
    public List<string> Lines { get; } = new();

    public void Error(string message)
    {
        Lines.Add(message);
        StandIn.Trace.Write("[error] " + Id + ": " + message);
    }

    public void ErrorOnce(string message) => ErrorOnce(message, message);

    public void ErrorOnce(string key, string message)
    {
        if (_once.Add(key)) Error(message);
    }
}
