/*
 * Checks that loading the plug-in once through the fixture logged its ready lines and patched
 * UnitBlueprint's Spawn and SetWeapon through Harmony.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Xunit;

[Collection("Plugin")]
public sealed class StartTests
{
    public StartTests(PluginFixture fixture) { }

    [Fact]
    public void LoaderStartLogsReadyAndPatchesSpawnAndSetWeapon()
    {
        Assert.True(PluginFixture.Logged("UMA_CHIBI_CANDIDATE_READY"));
        Assert.True(PluginFixture.Logged("UMA_NATIVE_WEAPON_SPAWN_HOOK_READY"));
        Assert.True(PluginFixture.Logged("UMA_IMMEDIATE_SPAWN_HOOK_READY"));
        var methods = typeof(UnitBlueprint).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Single requires exactly one method named Spawn, and one named SetWeapon, among the
        // instance methods.
        var spawn = Harmony.GetPatchInfo(methods.Single(m => m.Name == "Spawn"));
        var setWeapon = Harmony.GetPatchInfo(methods.Single(m => m.Name == "SetWeapon"));
        // The Spawn postfix must come from the "zalmelor.tabs.umachibi.spawn" owner.
        Assert.Contains(spawn.Postfixes, p => p.owner == "zalmelor.tabs.umachibi.spawn" && p.PatchMethod.Name == "Spawned");
        Assert.Contains(setWeapon.Prefixes, p => p.PatchMethod.Name == "BeforeSetWeapon");
        Assert.Contains(setWeapon.Postfixes, p => p.PatchMethod.Name == "AfterSetWeapon");
    }
}
