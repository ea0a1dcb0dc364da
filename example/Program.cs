// The host's part: the loader stand-in loads the plug-in folder, then the engine stand-in runs frames.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project example -- <plug-in folder>"); return 2; }
        Chainloader.LoadPlugins(args[0]);
        // Two seconds of frames at 60 per second.
        for (int i = 0; i < 120; i++) Engine.Frame(1f / 60f);
        return 0;
    }
}
