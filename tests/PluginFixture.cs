using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

/// <summary>
/// Boots the plug-in once per process, as the loader does, on the test output folder after writing the sample
/// plug-in files there (that folder is the sample folder the README's start command uses).
/// </summary>
public sealed class PluginFixture
{
    public static readonly string Root = Path.GetDirectoryName(typeof(UmaChibiPlugin).Assembly.Location);
    public readonly UmaChibiPlugin Plugin;

    public PluginFixture()
    {
        SampleFiles.WriteSample(Root);
        Plugin = Chainloader.LoadPlugins(Root).OfType<UmaChibiPlugin>().Single();
        Frames(2);
    }

    public static void Frames(int count, float dt = 1f / 60f) { for (int i = 0; i < count; i++) Engine.Frame(dt); }
    public static bool Logged(string text) { lock (Debug.Lines) return Debug.Lines.Any(l => l.Contains(text)); }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
