// Host side of the stand-ins: the trace every plain stand-in (engine, game, renderer, audio) writes one line to per event.
using System;
using System.Collections.Generic;

namespace StandIn;

public static partial class Trace
{
    public static readonly List<string> Lines = new();
    /// <summary>Called with every line as it is written (the example prints them).</summary>
    public static Action<string>? Sink;

    public static void Write(string line)
    {
        Lines.Add(line);
        Sink?.Invoke(line);
    }
    public static void Clear() => Lines.Clear();
}
