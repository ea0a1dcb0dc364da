/*
 * Hooks the blueprint's eight-parameter SetWeapon with Harmony so that, for one hard-coded unit
 * id, a weapon prefab whose policy factor differs from 1 is swapped for a rescaled copy before the
 * weapon spawns. Copies are cached per prefab and hand in a shared dictionary and kept under an
 * inactive holder object that survives scene loads. The prefix passes a flag to the postfix
 * through Harmony's state argument. The postfix registers weapons spawned for roster units with
 * DirectHandWeapons and logs the fitted scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
internal static class NativeWeaponSpawn
{
    /// <summary>
    /// Keyed by prefab instance id plus hand, such as "12345/Left"; a cached copy that was
    /// destroyed compares equal to null and is rebuilt.
    /// </summary>
    private static readonly Dictionary<string, GameObject> clones = new Dictionary<string, GameObject>();
    private static GameObject pool;

    internal static void Install()
    {
        // Single throws unless exactly one overload matches these parameter types, so Install
        // fails instead of patching an ambiguous method.
        var target = typeof(UnitBlueprint).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Single(
            x=>x.Name=="SetWeapon" && x.ReturnType==typeof(Weapon) &&
              x.GetParameters().Length==8 &&
              x.GetParameters()[0].ParameterType==typeof(Unit) &&
              x.GetParameters()[2].ParameterType==typeof(GameObject) &&
              x.GetParameters()[4].ParameterType==typeof(HoldingHandler.HandType));
        var harmony = new Harmony("zalmelor.tabs.umachibi.nativeweapon");
        harmony.Patch(target,
            new HarmonyMethod(typeof(NativeWeaponSpawn).GetMethod("BeforeSetWeapon",
                BindingFlags.Static|BindingFlags.NonPublic)),
            new HarmonyMethod(typeof(NativeWeaponSpawn).GetMethod("AfterSetWeapon",
                BindingFlags.Static|BindingFlags.NonPublic)));
        Debug.Log("UMA_NATIVE_WEAPON_SPAWN_HOOK_READY Oguri prefab prefix");
    }

    private static void BeforeSetWeapon(UnitBlueprint __instance,
        Unit __0, ref GameObject __2, HoldingHandler.HandType __4,
        ref bool __state)
    {
        // Starts false so the postfix logs a fit only when the prefab was actually replaced.
        __state=false;
        if(__instance == null || !__instance.Entity.GUID.Equals(new DatabaseID(0,196260109)) ||
            __0==null || __2==null) return;
        float factor = NativeWeaponSpawnPolicy.Factor(196260109,__2.name,
            __4==HoldingHandler.HandType.Left);
        // A factor of 1 means no resize, so the original prefab passes through untouched.
        if(factor==1f) return;
        GameObject copy=null;
        try{
            string key=__2.GetInstanceID()+"/"+__4;
            if(!clones.TryGetValue(key,out copy) || copy==null){
                GameObject original=__2;
                if(original.GetComponent<Holdable>()==null || original.GetComponent<Rigidbody>()==null ||
                    original.GetComponentsInChildren<Collider>(true).Length==0)
                    throw new InvalidOperationException("Missing native weapon structure");
                // Parenting copies under this inactive object keeps them inactive in the
                // hierarchy, so they act only as templates, and DontDestroyOnLoad keeps the cache
                // valid across scenes.
                if(pool==null){
                    pool=new GameObject("UmaNativeWeaponTemplates");
                    pool.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(pool);
                }
                copy = UnityEngine.Object.Instantiate(original,pool.transform,false);
                copy.name=original.name;
                // Scales relative to the prefab's own root scale, so a sword at (1,1,1) with
                // factor 0.55 becomes (0.55,0.55,0.55).
                copy.transform.localScale=original.transform.localScale*factor;
                // Rejects a copy that ended up active or lost colliders during instantiation.
                if(copy.activeInHierarchy || copy.GetComponentsInChildren<Collider>(true).Length!=
                    original.GetComponentsInChildren<Collider>(true).Length)
                    throw new InvalidOperationException("Prefab isolation failed");
                clones[key]=copy;
                Debug.Log("UMA_NATIVE_WEAPON_PREFAB_READY "+copy.name+" factor="+factor+
                    " rootScale="+copy.transform.localScale+
                    " colliders="+copy.GetComponentsInChildren<Collider>(true).Length);
            }
            // Rewriting the ref argument makes SetWeapon spawn from the scaled template.
            __2=copy; __state=true;
        }catch(Exception error){
            // A half-built copy that never reached the cache is destroyed, and SetWeapon still
            // receives the original prefab.
            if(copy!=null && !clones.ContainsValue(copy)) UnityEngine.Object.Destroy(copy);
            Debug.LogWarning("UMA_NATIVE_WEAPON_PREFAB_FALLBACK "+error.Message);
        }
    }

    private static void AfterSetWeapon(UnitBlueprint __instance,
        Unit __0, HoldingHandler.HandType __4, Weapon __result, bool __state)
    {
        try{
            // Tracking covers every roster id, not only the resized unit.
            var managed=__instance!=null && UmaRoster.Entries.Any(
                e=>__instance.Entity.GUID.Equals(new DatabaseID(0,e.Id)));
            if(managed && __result!=null)
                DirectHandWeapons.Track(__0,__result,__4==HoldingHandler.HandType.Left,true);
        }catch(Exception error){ Debug.LogWarning("UMA_DIRECT_WEAPON_FALLBACK "+error.Message); }
        if(__state && __result!=null)
            Debug.Log("UMA_NATIVE_WEAPON_SPAWN_FIT "+__result.name+" scale="+
                __result.transform.localScale+" colliders="+__result.GetComponentsInChildren<Collider>(true).Length);
    }
}
