/*
 * Adds a faction of cloned units with custom visuals to the game's content database. Awake
 * installs the spawn hooks. Update polls every half second of unscaled time until registration
 * succeeds, fails or times out. After that it scans all units and attaches a visual driver to
 * those whose blueprint GUID has a template. TryRegister clones base blueprints and the Medieval
 * faction. It inserts the clones into private database dictionaries by reflection, and removes its
 * reserved IDs again if any step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using DM;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

[BepInPlugin("zalmelor.tabs.umachibi", "Uma Chibi", "0.7.1")]
public sealed class UmaChibiPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Lets the static Harmony postfix reach the instance.
    /// </summary>
    internal static UmaChibiPlugin Current;
    /// <summary>
    /// Keyed by the new unit GUIDs; it is filled only once every clone is built.
    /// </summary>
    private readonly Dictionary<DatabaseID, UmaVisualTemplate> templates = new Dictionary<DatabaseID, UmaVisualTemplate>();
    /// <summary>
    /// Instance IDs that failed binding during a scan, so they are not retried each scan; cleared
    /// past 2048 entries.
    /// </summary>
    private readonly HashSet<int> rejected = new HashSet<int>();
    private float nextScan;
    private bool registered, stopped;
    private int attempts;
    private string root;

    private void Awake()
    {
        Current = this;
        root = Path.GetDirectoryName(typeof(UmaChibiPlugin).Assembly.Location);
        Logger.LogInfo("UMA_CHIBI_CANDIDATE_READY");
        PhysicalRigPilot.Configure(root);
        // Each hook is guarded on its own, so if one fails the periodic scan still binds units.
        try { NativeWeaponSpawn.Install(); } catch (Exception e) { Logger.LogWarning("UMA_NATIVE_WEAPON_SPAWN_HOOK_FALLBACK " + e.Message); }
        try
        {
            // Single throws unless exactly one nine-parameter Spawn overload takes a Unit by
            // reference as its fourth parameter; the exception is logged.
            var target = typeof(UnitBlueprint).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(m => m.Name == "Spawn" && m.GetParameters().Length == 9 && m.GetParameters()[3].ParameterType == typeof(Unit).MakeByRefType());
            var harmony = new Harmony("zalmelor.tabs.umachibi.spawn");
            // The postfix is found by the name "Spawned"; renaming that method makes the hook
            // fail.
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(UmaChibiPlugin).GetMethod("Spawned", BindingFlags.NonPublic | BindingFlags.Static)));
            Logger.LogInfo("UMA_IMMEDIATE_SPAWN_HOOK_READY");
        }
        catch (Exception e) { Logger.LogWarning("UMA_IMMEDIATE_SPAWN_FALLBACK " + e.Message); }
    }

    private void Update()
    {
        if (stopped || Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 0.5f;
        if (!registered)
        {
            // 120 attempts at half-second spacing gives about a minute before giving up.
            if (++attempts > 120)
            {
                stopped = true;
                Logger.LogWarning("UMA_REGISTRATION_TIMEOUT");
                return;
            }
            // TryRegister returns quietly while the database is not ready, so polling continues. A
            // thrown exception stops all further work, binding included.
            try { TryRegister(); }
            catch (Exception e) { stopped = true; Logger.LogError("UMA_REGISTRATION_FAILED: " + e); }
            return;
        }
        // Catches units that the spawn hook missed.
        foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>()) TryBind(u, false);
        if (rejected.Count > 2048) rejected.Clear();
    }

    private static void Spawned(ref Unit unitToSpawn)
    {
        if (Current != null) Current.TryBind(unitToSpawn, true);
    }

    private void TryBind(Unit u, bool immediate)
    {
        if (u == null || u.unitBlueprint == null || u.GetComponent<UmaVisualDriver>() != null || rejected.Contains(u.GetInstanceID())) return;
        UmaVisualTemplate t;
        if (!templates.TryGetValue(u.unitBlueprint.Entity.GUID, out t)) return;
        try
        {
            var driver = u.gameObject.AddComponent<UmaVisualDriver>();
            // A failed Bind removes the half-set-up driver so the GetComponent check does not
            // treat the unit as bound.
            try { driver.Bind(u, t); }
            catch { UnityEngine.Object.Destroy(driver); throw; }
            Logger.LogInfo("UMA_VISUAL_BOUND " + u.unitBlueprint.Entity.Name + " immediate=" + immediate);
        }
        catch (Exception e)
        {
            // Only scan failures are remembered; a failure at spawn time is tried again by the
            // next scan.
            if (!immediate) rejected.Add(u.GetInstanceID());
            Logger.LogWarning("UMA_VISUAL_FALLBACK: " + u.unitBlueprint.Entity.Name + " root=" + u.gameObject.name + " " + e.Message);
        }
    }

    private static T Field<T>(object instance, string name) where T : class
    {
        // Looks up a non-public instance field on the object's runtime type. A missing field or a
        // value of another type throws.
        var field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        var value = field == null ? null : field.GetValue(instance) as T;
        if (value == null) throw new InvalidOperationException("Missing database field " + name);
        return value;
    }

    private void TryRegister()
    {
        var cdb = ContentDatabase.Instance();
        // Each early return leaves registered false so the next poll tries again.
        if (cdb == null || cdb.LandfallContentDatabase == null || cdb.AssetLoader == null) return;
        var landfall = cdb.LandfallContentDatabase;
        var units = landfall.GetUnitBlueprints().Where(u => u != null).ToArray();
        var factions = landfall.GetFactions().Where(f => f != null).ToArray();
        if (units.Length == 0 || factions.Length == 0) return;
        var english = Localizer.GetLanguage(Localizer.Language.English);
        if (english == null) return;
        // Names without an English entry are compared as they are.
        Func<string, string> translate = n => english.ContainsKey(n) ? english[n] : n;
        Func<string, UnitBlueprint> find = n => units.FirstOrDefault(u => string.Equals(translate(u.Entity.Name), n, StringComparison.OrdinalIgnoreCase));
        // A roster entry is used only when its base unit is found and its model file exists next
        // to the plugin.
        var entries = UmaRoster.Entries.Where(e => find(e.BaseName) != null && File.Exists(Path.Combine(root, e.File))).ToArray();
        // Where keeps roster order, so the first two original entries must both have survived.
        if (entries.Length < 2 || entries[0].Id != 196260101 || entries[1].Id != 196260102) return;
        var bases = entries.Select(e => find(e.BaseName)).ToArray();
        var medieval = factions.FirstOrDefault(f => string.Equals(translate(f.Entity.Name), "Medieval", StringComparison.OrdinalIgnoreCase));
        if (bases.Any(x => x == null) || medieval == null) return;
        var ids = entries.Select(e => new DatabaseID(0, e.Id)).ToArray();
        var factionId = new DatabaseID(0, 196260100);
        var unitMap = Field<Dictionary<DatabaseID, UnitBlueprint>>(landfall, "m_unitBlueprints");
        var factionMap = Field<Dictionary<DatabaseID, Faction>>(landfall, "m_factions");
        var assets = Field<Dictionary<DatabaseID, UnityEngine.Object>>(cdb.AssetLoader, "m_nonStreamableAssets");
        // Checked before anything is added, so a clash throws without touching the database.
        if (ids.Any(id => unitMap.ContainsKey(id) || assets.ContainsKey(id)) || factionMap.ContainsKey(factionId) || assets.ContainsKey(factionId))
            throw new InvalidOperationException("Reserved IDs already in use");
        var names = entries.Select(e => e.Name).ToArray();
        var files = entries.Select(e => e.File).ToArray();
        // Render setup runs once, before any model is loaded.
        MiniRenderRuntime.Configure(root);
        MiniRenderRuntime.Probe(root);
        MiniRenderRuntime.LoadCustom(root);
        var clones = new UnitBlueprint[entries.Length];
        var templateClones = new UmaVisualTemplate[entries.Length];
        Faction cloneFaction = null;
        try
        {
            for (int i = 0; i < entries.Length; i++)
            {
                var path = Path.Combine(root, files[i]);
                var pack = UmaModelPack.Load(path);
                Dictionary<int, float[]> outlines = null;
                // Outlines are optional; on failure the template is built with null outlines.
                try { outlines = NativeOutline.Load(path, pack); }
                catch (Exception e) { Logger.LogWarning("UMA_OUTLINE_FALLBACK " + files[i] + " " + e.Message); }
                templateClones[i] = UmaVisualTemplate.Create(pack, outlines);
                clones[i] = UnityEngine.Object.Instantiate(bases[i]);
                // The clone must own its Entity, otherwise setting its GUID and name would change
                // the base unit.
                if (object.ReferenceEquals(clones[i].Entity, bases[i].Entity)) throw new InvalidOperationException("Shared unit entity");
                clones[i].Entity.GUID = ids[i];
                clones[i].Entity.Name = names[i];
                try { UmaIconRuntime.Install(clones[i].Entity, root, files[i]); }
                catch (Exception e) { Logger.LogWarning("UMA_ICON_FALLBACK " + names[i] + " " + e.Message); }
                // Clears every prop list, including the private ID array, so the clone spawns
                // without the base unit's clothing.
                clones[i].m_props = new GameObject[0];
                clones[i].m_propData = new PropItemData[0];
                var propsField = typeof(UnitBlueprint).GetField("m_propDatabaseIds", BindingFlags.Instance | BindingFlags.NonPublic);
                if (propsField == null) throw new InvalidOperationException("Missing native prop IDs field");
                propsField.SetValue(clones[i], new DatabaseID[0]);
                if (clones[i].m_props.Length != 0) throw new InvalidOperationException("Native clothes not cleared");
                // Health and cost must still match the base after the clearing.
                if (clones[i].health != bases[i].health || clones[i].GetUnitCost(false) != bases[i].GetUnitCost(false))
                    throw new InvalidOperationException("Clone stats changed");
            }
            cloneFaction = UnityEngine.Object.Instantiate(medieval);
            if (object.ReferenceEquals(cloneFaction.Entity, medieval.Entity)) throw new InvalidOperationException("Shared faction entity");
            cloneFaction.Entity.GUID = factionId;
            cloneFaction.Entity.Name = "Uma Chibi";
            cloneFaction.Units = clones;
            // Placed after every existing faction.
            cloneFaction.index = factions.Length;
            cloneFaction.m_displayFaction = true;
            // The shared dictionaries are written only after every clone and template exists.
            for (int i = 0; i < entries.Length; i++)
            {
                unitMap.Add(ids[i], clones[i]);
                assets.Add(ids[i], clones[i]);
                templates.Add(ids[i], templateClones[i]);
            }
            factionMap.Add(factionId, cloneFaction);
            assets.Add(factionId, cloneFaction);
            registered = true;
            Logger.LogInfo("UMA_FACTION_REGISTERED: " + string.Join("; ", entries.Select(e => e.BaseName + " -> " + e.Name).ToArray()));
            // Logs each roster entry dropped by the filter and which of its two conditions failed.
            foreach (var entry in UmaRoster.Entries.Except(entries))
                Logger.LogWarning("UMA_ROSTER_SKIPPED " + entry.Name + " base=" + entry.BaseName + " baseFound=" + (find(entry.BaseName) != null) + " modelFound=" + File.Exists(Path.Combine(root, entry.File)));
            // Voice setup failure is only logged, so the faction stays registered without it.
            try { UmaVoiceRuntime.Install(root, ids, files, entries.Select(e => e.Voice).ToArray()); }
            catch (Exception e) { Logger.LogWarning("UMA_VOICE_FALLBACK " + e); }
        }
        catch
        {
            // Preserve the existing roster. Only reserved IDs are removed.
            foreach (var id in ids) { unitMap.Remove(id); assets.Remove(id); templates.Remove(id); }
            factionMap.Remove(factionId);
            assets.Remove(factionId);
            // Templates and Unity objects made before the failure are released, then the exception
            // reaches Update, which stops polling.
            foreach (var template in templateClones) if (template != null) template.Dispose();
            foreach (var clone in clones) if (clone != null) UnityEngine.Object.Destroy(clone);
            if (cloneFaction != null) UnityEngine.Object.Destroy(cloneFaction);
            throw;
        }
    }
}
