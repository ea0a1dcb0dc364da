/*
 * Replaces battle, death and selection voices for a chosen set of unit ids with mono WAV clips
 * loaded from disk. Install loads the clips, registers the ids in managed, and then installs
 * Harmony prefixes on UnitSounds.PlayVocalSound, UnitSounds.PlayDeathSound and
 * UnitButton.SelectUnit(bool). For managed units, the battle and death prefixes return false to
 * skip the stock sound. They then play a 3D one-shot, throttled per UnitSounds instance and capped
 * through QualityPolicy.AllowVoice. Selection lines reuse a single 2D AudioSource. All state is
 * static and shared by the prefixes.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

internal static class UmaVoiceRuntime {
    /// <summary>
    /// Death stays null when no death file exists, and Replace then plays nothing for death.
    /// </summary>
    private sealed class Pair { internal AudioClip Select, Battle, Death; }
    /// <summary>
    /// Next is the earliest unscaled time for the next battle line. Once Death is set, this
    /// instance gets no further lines.
    /// </summary>
    private sealed class Played { internal UnitSounds Source; internal float Next; internal bool Death; }
    private static readonly HashSet<DatabaseID> managed = new HashSet<DatabaseID>();
    private static readonly Dictionary<DatabaseID, Pair> clips = new Dictionary<DatabaseID, Pair>();
    /// <summary>
    /// The key is the UnitSounds instance id. Source is stored to detect a reused id and to prune
    /// destroyed instances.
    /// </summary>
    private static readonly Dictionary<int, Played> state = new Dictionary<int, Played>();
    private static readonly List<AudioSource> active = new List<AudioSource>();
    private static AudioSource selectionAudio; private static float nextCleanup;

    /// <summary>
    /// Builds a non-streamed, single-channel clip named after the file. Any decode or SetData
    /// failure throws to Install's catch.
    /// </summary>
    private static AudioClip Load(string path) { var w = VoiceWave.Read(path); var c = AudioClip.Create(Path.GetFileNameWithoutExtension(path), w.Samples.Length, 1, w.Rate, false); if (!c.SetData(w.Samples, 0)) throw new InvalidDataException("Audio clip write"); return c; }
    internal static void Install(string root, DatabaseID[] ids, string[] models, string[] fallback) {
        // The three arrays are parallel and indexed together.
        if (ids.Length != models.Length || ids.Length != fallback.Length) throw new ArgumentException("Voice roster mismatch");
        // The id joins managed before any clip loads. If a unit fails to load, it stays managed
        // with no clips, so Replace silences its stock sounds; a duplicate id that already has
        // clips makes clips.Add throw and keeps those clips.
        for (int i = 0; i < ids.Length; i++) try {
            // clips.Add runs only after every Load succeeds, so a failure partway through leaves
            // no Pair. Select and battle files are required, but the death file is optional.
            managed.Add(ids[i]); string d = Path.Combine(root, "voice_official"); clips.Add(ids[i], new Pair{Select=Load(Path.Combine(d, JapaneseVoicePolicy.Path(models[i],"select"))),Battle=Load(Path.Combine(d, JapaneseVoicePolicy.Path(models[i],"battle"))),Death=File.Exists(Path.Combine(d, JapaneseVoicePolicy.Path(models[i],"death")))?Load(Path.Combine(d, JapaneseVoicePolicy.Path(models[i],"death"))):null});
        } catch (Exception ex) { Debug.LogWarning("UMA_VOICE_UNIT_FALLBACK " + models[i] + " " + ex.Message); }
        // Patching runs even if every unit failed to load. Those units then stay silent through
        // Replace.
        var harmony = new Harmony("zalmelor.tabs.umachibi.voice");
        harmony.Patch(AccessTools.Method(typeof(UnitSounds),"PlayVocalSound"),prefix:new HarmonyMethod(typeof(UmaVoiceRuntime).GetMethod("Battle",BindingFlags.Static|BindingFlags.NonPublic)));
        harmony.Patch(AccessTools.Method(typeof(UnitSounds),"PlayDeathSound"),prefix:new HarmonyMethod(typeof(UmaVoiceRuntime).GetMethod("Death",BindingFlags.Static|BindingFlags.NonPublic)));
        harmony.Patch(AccessTools.Method(typeof(UnitButton),"SelectUnit",new[]{typeof(bool)}),prefix:new HarmonyMethod(typeof(UmaVoiceRuntime).GetMethod("Select",BindingFlags.Static|BindingFlags.NonPublic)));
        Debug.Log("UMA_VOICE_OFFICIAL_READY roles=" + clips.Count + " managed=" + managed.Count);
    }
    /// <summary>
    /// Harmony passes the bool argument by ref as __0 and the private field as ___m_unitID. This
    /// prefix returns void, so the original SelectUnit still runs, with __0 cleared whenever the
    /// policy chooses replacement.
    /// </summary>
    private static void Select(UnitButton __instance,ref bool __0,DatabaseID ___m_unitID){
        if(!JapaneseVoicePolicy.Replace(managed.Contains(___m_unitID),__0,__instance.Unlocked))return;
        __0=false;Pair p;if(!clips.TryGetValue(___m_unitID,out p)||p.Select==null)return;
        // The selection source is created lazily once. Stop cuts any earlier selection line so
        // that rapid clicks do not overlap.
        try{if(selectionAudio==null){var g=new GameObject("UmaSelectionVoice");selectionAudio=g.AddComponent<AudioSource>();selectionAudio.spatialBlend=0;selectionAudio.volume=0.65f;selectionAudio.playOnAwake=false;}
        selectionAudio.Stop();selectionAudio.clip=p.Select;selectionAudio.Play();Debug.Log("UMA_SELECTION_JP "+p.Select.name);}
        catch(Exception ex){Debug.LogWarning("UMA_SELECTION_JP_FAILED "+ex.Message);}
    }
    /// <summary>
    /// Returning false makes Harmony skip the original method. Returning true lets the stock sound
    /// play.
    /// </summary>
    private static bool Battle(UnitSounds __instance) { return Replace(__instance, false); }
    private static bool Death(UnitSounds __instance) { return Replace(__instance, true); }
    private static bool Replace(UnitSounds instance, bool death) {
        if (instance == null) return true;
        var unit = instance.GetComponentInParent<Unit>();
        if (unit == null || unit.unitBlueprint == null) return true;
        DatabaseID id = unit.unitBlueprint.Entity.GUID;
        if (!managed.Contains(id)) return true;
        // A managed id with no loaded clips returns false, which silences the unit instead of
        // falling back to stock audio.
        Pair p; if (!clips.TryGetValue(id, out p)) return false;
        AudioClip clip = death ? p.Death : p.Battle; if (clip == null) return false;
        // Every 5 s of unscaled time, entries whose UnitSounds has been destroyed are dropped.
        float now = Time.unscaledTime; if (now >= nextCleanup) { nextCleanup=now+5f; var dead=new List<int>(); foreach(var kv in state)if(kv.Value.Source==null)dead.Add(kv.Key); foreach(var k in dead)state.Remove(k); }
        // Unity can reuse an instance id, so a stored entry for a different object is replaced
        // with fresh state.
        int key=instance.GetInstanceID(); Played s; if(!state.TryGetValue(key,out s)||s.Source!=instance){s=new Played{Source=instance};state[key]=s;}
        // Example: a 1.2 s battle clip played at now=10 sets Next to 12.5, so a call at 11 is
        // skipped. Death plays once and then blocks later battle lines. State updates before the
        // cap check, so a capped call still uses up the slot.
        if(death&&s.Death||!death&&(s.Death||now<s.Next))return false;if(death)s.Death=true;s.Next=now+Mathf.Max(2.5f,clip.length);
        // The loop runs backward so that RemoveAt does not skip entries.
        for(int i=active.Count-1;i>=0;i--)if(active[i]==null||!active[i].isPlaying){if(active[i]!=null)UnityEngine.Object.Destroy(active[i].gameObject);active.RemoveAt(i);}
        if(!QualityPolicy.AllowVoice(active.Count,5))return false;
        var audioObject=new GameObject("UmaBattleVoice");audioObject.transform.position=instance.transform.position;
        var source=audioObject.AddComponent<AudioSource>();source.clip=clip;source.spatialBlend=1;source.volume=0.65f;source.minDistance=2;source.maxDistance=30;source.rolloffMode=AudioRolloffMode.Logarithmic;source.Play();active.Add(source);
        // The face animation runs for the clip's length.
        var driver=unit.GetComponent<UmaVisualDriver>(); if(driver!=null)driver.PlayFaceVoice(clip.length);
        // The object destroys itself one second after the clip ends. The pruning loop above can
        // remove it sooner.
        UnityEngine.Object.Destroy(audioObject,clip.length+1f);return false;
    }
}
