using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Landfall.TABS;
using UnityEngine;
using Xunit;

/// <summary>
/// Boots the plug-in once per process, as the loader does, on the test output folder after writing the sample
/// plug-in files there (that folder is the sample folder the README's start command uses). The folder also gets
/// a render reference bundle whose probe marker registration writes, and the physics pilot opt-in for this
/// process only (the plug-in reads it at start; the sample folder is left without it).
/// </summary>
public sealed class PluginFixture
{
    public static readonly string Root = Path.GetDirectoryName(typeof(UmaChibiPlugin).Assembly.Location);
    public const string Reference = "assets/shaders/minicharabody.shader\tGallop/3D/Chara/MiniCharaBody\nassets/shaders/minicharaeye.shader\tGallop/3D/Chara/MiniCharaEye\n";
    public readonly UmaChibiPlugin Plugin;

    public PluginFixture()
    {
        SampleFiles.WriteSample(Root);
        File.WriteAllText(Path.Combine(Root, "physics_fit_pilot.enable"), "");
        File.WriteAllText(Path.Combine(Root, "render_reference.unity3d"), Reference);
        File.Delete(Path.Combine(Root, "official_shader_probe.result.txt"));
        Plugin = Chainloader.LoadPlugins(Root).OfType<UmaChibiPlugin>().Single();
        File.Delete(Path.Combine(Root, "physics_fit_pilot.enable"));
        Frames(2);
    }

    public static void Frames(int count, float dt = 1f / 60f) { for (int i = 0; i < count; i++) Engine.Frame(dt); }
    public static bool Logged(string text) { lock (Debug.Lines) return Debug.Lines.Any(l => l.Contains(text)); }

    public static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o); }
    /// <summary>The blueprint whose entity name is given (a clone's name or a base unit's key).</summary>
    public static UnitBlueprint Blueprint(string name) { return ContentDatabase.Instance().LandfallContentDatabase.GetUnitBlueprints().First(b => b.Entity.Name == name); }
    /// <summary>The node of a unit's model named "n&lt;index&gt;_&lt;name&gt;".</summary>
    public static Transform Node(Unit u, string name) { return u.transform.Find("UmaChibiVisual").GetComponentsInChildren<Transform>(true).Single(t => t.name.EndsWith("_" + name)); }

    /// <summary>Places a unit of the named blueprint.</summary>
    public static Unit Spawn(string name, Vector3 at)
    {
        Unit unit = null;
        Blueprint(name).Spawn(at, Quaternion.identity, 0, ref unit, 1f, true, false, 0, false);
        return unit;
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
