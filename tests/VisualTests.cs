/*
 * Spawns units in the scene and advances the engine a frame at a time to check how the visual
 * driver binds a model, hides and restores the native body, follows native bones, animates the
 * face and shows outlines. Each unit stands at its own x position, and each test removes what it
 * created with Drop. Log checks only look at lines written after a mark taken at the start of the
 * test. Three tests bind hand-built templates from tweaked sample packs to plain Boxer units to
 * check how binding copes with unusual models.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using Xunit;

[Collection("Plugin")]
public sealed class VisualTests
{
    public VisualTests(PluginFixture fixture) { }

    /// <summary>
    /// Units stand at x = 80 + 4i, so each index gives its own spot.
    /// </summary>
    static Unit Spawn(int i, string name = "Tokai Teio") { return PluginFixture.Spawn(name, new Vector3(80 + 4 * i, 0, 0)); }
    static Renderer Native(Unit u) { return u.transform.Find("Rigidbodies/Mesh/Armature/TabsUnit").GetComponent<Renderer>(); }
    static int LogMark() { lock (Debug.Lines) return Debug.Lines.Count; }
    static bool LoggedSince(int mark, string text) { lock (Debug.Lines) return Debug.Lines.Skip(mark).Any(l => l.Contains(text)); }
    /// <summary>
    /// Unity carries out Destroy at the end of a frame, so one frame is run afterwards.
    /// </summary>
    static void Drop(params Object[] objects) { foreach (var o in objects) Object.Destroy(o); PluginFixture.Frames(1); }

    [Fact]
    public void SpawnHookBindsModelHidesNativeBodyAndModelFollowsNativeBone()
    {
        int mark = LogMark();
        Unit u = Spawn(0);
        Assert.NotNull(u.GetComponent<UmaVisualDriver>());
        Assert.True(u.transform.Find("UmaChibiVisual").gameObject.activeInHierarchy);
        // The native body is both disabled and forced not to render.
        Assert.False(Native(u).enabled);
        Assert.True(Native(u).forceRenderingOff);
        Assert.True(LoggedSince(mark, "UMA_VISUAL_BOUND Tokai Teio immediate=True"));

        PluginFixture.Frames(1);
        Transform arm = u.transform.Find("Rigidbodies/Skeleton/Hip/Chest/Arm_L"), node = PluginFixture.Node(u, "Arm_L");
        Quaternion armBefore = arm.rotation, nodeBefore = node.rotation;
        // Turns the native arm 40° about z, and the model's arm node must follow within three
        // frames.
        arm.rotation = Quaternion.AngleAxis(40f, Vector3.forward) * arm.rotation;
        PluginFixture.Frames(3);
        Quaternion armDelta = arm.rotation * Quaternion.Inverse(armBefore), nodeDelta = node.rotation * Quaternion.Inverse(nodeBefore);
        Assert.InRange(Quaternion.Angle(nodeBefore, node.rotation), 30f, 50f);
        // The model node's rotation change must be within 5° of the native arm's.
        Assert.True(Quaternion.Angle(armDelta, nodeDelta) < 5f, "model arm delta off by " + Quaternion.Angle(armDelta, nodeDelta));
        Drop(u.gameObject);
    }

    [Fact]
    public void UnitMissedByHookIsBoundByHalfSecondScan()
    {
        int mark = LogMark();
        // A Boxer is spawned, so the spawn hook has no model to bind; the blueprint is then
        // switched to Tokai Teio.
        Unit u = Spawn(1, "UNIT_BOXER");
        u.unitBlueprint = PluginFixture.Blueprint("Tokai Teio");
        PluginFixture.Frames(1);
        Assert.Null(u.GetComponent<UmaVisualDriver>());
        // 37 frames in total at 1/60 s is about .62 s, which is past the half-second scan.
        PluginFixture.Frames(36);
        Assert.NotNull(u.GetComponent<UmaVisualDriver>());
        Assert.False(Native(u).enabled);
        Assert.True(LoggedSince(mark, "UMA_VISUAL_BOUND Tokai Teio immediate=False"));
        Drop(u.gameObject);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DisabledOrReusedUnitGetsNativeBodyBackAndLosesModel(bool reuse)
    {
        Unit u = Spawn(reuse ? 3 : 2);
        PluginFixture.Frames(1);
        GameObject visual = u.transform.Find("UmaChibiVisual").gameObject;
        Renderer native = Native(u);
        Assert.False(native.enabled);
        // Switching the blueprint to a unit without a model should unbind the visual on the next
        // frame.
        if (reuse) u.unitBlueprint = PluginFixture.Blueprint("UNIT_BOXER");
        else
        {
            u.gameObject.SetActive(false);
            // Disabling the object restores the native renderer at once, before any frame runs.
            Assert.True(native.enabled);
            Assert.False(native.forceRenderingOff);
        }
        PluginFixture.Frames(1);
        Assert.True(native.enabled);
        Assert.False(native.forceRenderingOff);
        // Unity's equality operator reports a destroyed object as null.
        Assert.True(visual == null);
        Assert.Null(u.GetComponent<UmaVisualDriver>());
        Drop(u.gameObject);
    }

    [Fact]
    public void BlinkSpeechAndDeathReachEyeAndMouthMeshes()
    {
        Unit u = Spawn(4);
        var t = PluginFixture.Field<UmaVisualTemplate>(u.GetComponent<UmaVisualDriver>(), "faceTemplate");
        MeshFilter eye = PluginFixture.Node(u, "M_Eye").GetComponent<MeshFilter>(), mouth = PluginFixture.Node(u, "M_Mouth").GetComponent<MeshFilter>();
        // Waits up to 240 frames (4 s) for a blink to close the eyes.
        for (int i = 0; i < 240 && eye.sharedMesh != t.EyeClosed; i++) PluginFixture.Frames(1);
        Assert.Same(t.EyeClosed, eye.sharedMesh);
        PluginFixture.Frames(20);
        Assert.Same(t.EyeOpen, eye.sharedMesh);

        u.GetComponent<UmaVisualDriver>().PlayFaceVoice(1f);
        var seen = new HashSet<Mesh>();
        // During 54 frames of voice, only mouth meshes 5 and 2 appear.
        for (int i = 0; i < 54; i++) { PluginFixture.Frames(1); seen.Add(mouth.sharedMesh); }
        Assert.Equal(new HashSet<Mesh> { t.MouthMeshes[5], t.MouthMeshes[2] }, seen);
        PluginFixture.Frames(12);
        // Twelve frames after the voice, the mouth is back to mesh 1.
        Assert.Same(t.MouthMeshes[1], mouth.sharedMesh);

        // A dead unit shows closed eyes and mouth mesh 3.
        u.dead = true;
        PluginFixture.Frames(1);
        Assert.Same(t.EyeClosed, eye.sharedMesh);
        Assert.Same(t.MouthMeshes[3], mouth.sharedMesh);
        Drop(u.gameObject);
    }

    /// <summary>Binds a Boxer to a model built from the sample pack as tweaked.</summary>
    static (Unit, UmaVisualTemplate) Bound(int i, System.Action<SampleFiles.Model> tweak)
    {
        // The pack is written to a temporary file, loaded, built into a template, and the file is
        // deleted once loaded.
        string path = System.IO.Path.GetTempFileName();
        SampleFiles.WritePack(path, tweak);
        var t = UmaVisualTemplate.Create(UmaModelPack.Load(path), null);
        System.IO.File.Delete(path);
        Unit u = Spawn(i, "UNIT_BOXER");
        // The template is bound directly, not through the spawn hook.
        u.gameObject.AddComponent<UmaVisualDriver>().Bind(u, t);
        return (u, t);
    }

    [Fact]
    public void PackWithoutMouthStillBindsWithAWarning()
    {
        int mark = LogMark();
        // Only the mouth part is removed; its node stays in the model.
        var (u, t) = Bound(6, m => m.Parts.RemoveAll(p => m.Nodes[p.Node].Name == "M_Mouth"));
        Assert.True(LoggedSince(mark, "UMA_FACE_ATLAS_BIND_MISSING UNIT_BOXER eyes=True mouth=False"));
        Drop(u.gameObject); t.Dispose();
    }

    [Fact]
    public void AnkleBelowTheBodyMeshHasNoSoleOffset()
    {
        // The body mesh ends above the ankles, so no sole lies under them.
        var (u, t) = Bound(7, m => { foreach (var p in m.Parts.Where(p => m.Nodes[p.Node].Name == "M_Body")) for (int i = 1; i < p.Pos.Count; i += 3) p.Pos[i] += .1f; });
        // Adding .1 to every y raises the ankle boxes from .00–.04 to .10–.14, above the ankle
        // joints at .04, so every limb's private SoleOffset must be 0.
        var limbs = PluginFixture.Field<System.Collections.IEnumerable>(PluginFixture.Field<object>(u.GetComponent<UmaVisualDriver>(), "precisionRig"), "limbs");
        foreach (var l in limbs) Assert.Equal(0f, l.GetType().GetField("SoleOffset", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(l));
        Drop(u.gameObject); t.Dispose();
    }

    [Fact]
    public void ThumbWithoutARingFingerStillBinds()
    {
        // Renaming the left ring finger leaves that hand with a thumb but no ring finger.
        var (u, t) = Bound(8, m => m.Nodes[m.Find("Ring_01_L")].Name = "Pinky_01_L");
        Assert.NotNull(PluginFixture.Field<object>(u.GetComponent<UmaVisualDriver>(), "precisionRig"));
        Drop(u.gameObject); t.Dispose();
    }

    [Fact]
    public void OutlinesHideFarShowNearAndWidenWithDistance()
    {
        Unit u = Spawn(5);
        Renderer[] outlines = u.transform.Find("UmaChibiVisual").GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith(MiniRenderRuntime.OutlinePrefix)).ToArray();
        var shell = outlines.OfType<SkinnedMeshRenderer>().First();
        var cam = new GameObject("VisualTestsCamera").AddComponent<Camera>();
        try
        {
            Vector3 head = u.transform.position + Vector3.up;
            cam.transform.position = head + Vector3.back * 5f;
            PluginFixture.Frames(1);
            Assert.All(outlines, r => Assert.True(r.enabled));
            float near = shell.GetBlendShapeWeight(0);
            // At 5 units away the outlines are on; at 130 and at 110 they are off; at 90 they are
            // on again, and the shell's DistanceOutline weight must then exceed the near weight by
            // more than 50.
            cam.transform.position = head + Vector3.back * 130f;
            PluginFixture.Frames(1);
            Assert.All(outlines, r => Assert.False(r.enabled));
            cam.transform.position = head + Vector3.back * 110f;
            PluginFixture.Frames(1);
            Assert.All(outlines, r => Assert.False(r.enabled));
            cam.transform.position = head + Vector3.back * 90f;
            PluginFixture.Frames(1);
            Assert.All(outlines, r => Assert.True(r.enabled));
            Assert.True(shell.GetBlendShapeWeight(0) > near + 50f, "near " + near + " far " + shell.GetBlendShapeWeight(0));
        }
        finally { Drop(cam.gameObject, u.gameObject); }
    }
}
