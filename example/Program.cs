// The host's part: the loader stand-in loads the plug-in folder, then the engine stand-in runs frames while the
// game stand-in places units, selects them, starts the battle, has them speak and kills one.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Runs seconds*60 frames of 1/60 s each, truncated to a whole count: Run(3.5f) is 210 frames.
    /// </summary>
    static void Run(float seconds) { for (int i = 0; i < (int)(seconds * 60f); i++) Engine.Frame(1f / 60f); }

    public static int Main(string[] args)
    {
        // Any argument count other than one prints usage and exits with code 2.
        if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project example -- <plug-in folder>"); return 2; }
        Chainloader.LoadPlugins(args[0]);
        Run(1f);
        // Factions are matched by entity Name. The database's own factions are FACTION_MEDIEVAL
        // and FACTION_LEGACY, so only a plug-in can supply this one.
        var faction = ContentDatabase.Instance().LandfallContentDatabase.GetFactions().FirstOrDefault(f => f.Entity.Name == "Uma Chibi");
        if (faction == null) { Console.WriteLine("no faction registered"); Run(1f); return 0; }
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 2f, -10f);
        var units = faction.Units.Select((blueprint, i) =>
        {
            Unit unit = null;
            // Units are lined up at x = i*2 - count, so three units stand at -3, -1 and 1. Each
            // unit comes back through the ref argument.
            blueprint.Spawn(new Vector3(i * 2f - faction.Units.Length, 0f, 0f), Quaternion.identity, 0, ref unit, 1f, true, false, 0, false);
            return unit;
        }).ToArray();
        Run(3.5f);
        foreach (var unit in units)
        {
            var button = new GameObject("UnitButton").AddComponent<UnitButton>();
            button.Show(unit.unitBlueprint.Entity.GUID, true);
            button.SelectUnit(true);
            Run(0.5f);
        }
        // Single throws unless exactly one GameStateManager is live on an active game object.
        UnityEngine.Object.FindObjectsOfType<GameStateManager>().Single().EnterBattle();
        foreach (var unit in units) unit.GetComponent<UnitSounds>().PlayVocalSound();
        Run(1f);
        // The unit is marked dead before its death sound plays.
        units[0].dead = true;
        units[0].GetComponent<UnitSounds>().PlayDeathSound();
        Run(2f);
        return 0;
    }
}
