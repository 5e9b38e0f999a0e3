// Starts the plug-in the way its loader does and plays a script of game actions: example/demo.txt.
using System;
using System.IO;
using Example;

StandIn.Trace.Sink = Console.WriteLine;
Host.LoadPlugin();
foreach (var line in File.ReadAllLines(args.Length > 0 ? args[0] : "example/demo.txt"))
    Host.Run(line);
