/*
 * Replaces a unit's native skinned body with an instance of a template model and keeps the model
 * posed from the native bones. Bind finds the native body renderer and maps each pack anchor to a
 * native bone. It then spawns and scales the visual, computes per-anchor rotation corrections and
 * the hip placement, hides the native renderers and runs a first Retarget. After that, each
 * LateUpdate checks that the unit still holds the same entity, calls Retarget to copy rotations
 * and drive outlines and face meshes, and re-hides native renderers. A failure in LateUpdate, or
 * disabling or destroying the component, runs Cleanup, which restores hidden renderers and
 * destroys the visual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;

public sealed class UmaVisualDriver : MonoBehaviour
{
    private Unit unit;
    private DatabaseID id;
    private GameObject visual;
    /// <summary>
    /// Parallel arrays indexed by anchor: target is the native bone, source is the model node it
    /// drives, and correction is their rest-pose rotation difference.
    /// </summary>
    private Transform[] target, source;
    private Quaternion[] correction;
    private bool outlinesVisible = true, ready;
    private ExtraRigMotion extraRig;
    private Renderer[] outlines;
    private MeshFilter eyes, mouth;
    private UmaVisualTemplate faceTemplate;
    /// <summary>
    /// outlineWeight starts at −1 and the tiles at −1 so that the first Retarget always writes
    /// them. For example, a weight of 0 differs from −1 by more than 0.25.
    /// </summary>
    private float outlineWeight = -1f, facePhase, voiceStart, voiceEnd;
    private int eyeTile = -1, mouthTile = -1;
    private bool faceLogged;
    private PrecisionRigMotion precisionRig;
    private PhysicalRigPilot physicalPilot;
    private Transform hip;
    private Vector3 hipOffset, hipBiasLocal;
    private float nextHide;
    private HashSet<Transform> nativeRig;
    private bool alternateNativeRig;
    /// <summary>
    /// Maps each hidden renderer to its original enabled and forceRenderingOff values so Cleanup
    /// can restore them.
    /// </summary>
    private readonly Dictionary<Renderer, bool[]> hidden = new Dictionary<Renderer, bool[]>();

    internal void PlayFaceVoice(float duration)
    {
        // Unscaled time keeps the talking mouth independent of the game's time scale. A negative
        // duration collapses to an empty window.
        voiceStart = Time.unscaledTime;
        voiceEnd = voiceStart + Mathf.Max(0f, duration);
    }

    internal void Bind(Unit u, UmaVisualTemplate t)
    {
        unit = u; id = u.unitBlueprint.Entity.GUID;
        Transform body = null; SkinnedMeshRenderer smr = null;
        // Candidate paths are tried in order, and the first one with a SkinnedMeshRenderer that
        // has a mesh wins. Any winner except the first candidate switches to name-based bone
        // matching.
        foreach (string path in NativeRigPath.Candidates)
        {
            Transform found = u.transform.Find(path);
            if (found == null) continue;
            SkinnedMeshRenderer candidate = found.GetComponent<SkinnedMeshRenderer>();
            if (candidate == null || candidate.sharedMesh == null) continue;
            body = found; smr = candidate;
            alternateNativeRig = path != NativeRigPath.Candidates[0];
            break;
        }
        if (body == null) throw new InvalidOperationException("Native body missing (all known prefab paths)");
        if (alternateNativeRig)
            Debug.Log("UMA_NATIVE_ALTERNATE_BODY " + u.unitBlueprint.Entity.Name
                + " root=" + u.gameObject.name + " body=" + body.name);
        Transform[] bones = smr.bones; Matrix4x4[] bind = smr.sharedMesh.bindposes;
        // Bind poses are used in parallel with this bone array, so bind[bindIndex[i]] depends on
        // the two arrays having equal lengths.
        nativeRig = new HashSet<Transform>(bones);
        // Bindposes are indexed in parallel with bones, so bind[bindIndex[i]] relies on equal
        // lengths.
        if (bones.Length != bind.Length) throw new InvalidOperationException("Native bind count");
        target = new Transform[t.Pack.Anchors.Length]; source = new Transform[target.Length];
        correction = new Quaternion[target.Length];
        int[] bindIndex = new int[target.Length];
        for (int i = 0; i < target.Length; i++)
        {
            if (alternateNativeRig)
            {
                // On an alternate rig, bones are matched by name; null bones are passed as null
                // names so that indices stay aligned with bones.
                bindIndex[i] = NativeRigPath.BoneIndex(t.Pack.Anchors[i].Path,
                    bones.Select(b => b == null ? null : b.name).ToArray());
                target[i] = bindIndex[i] < 0 ? null : bones[bindIndex[i]];
            }
            else
            {
                // On the primary rig, the anchor path is resolved in the hierarchy and must also
                // be one of the renderer's bones.
                target[i] = u.transform.Find(t.Pack.Anchors[i].Path);
                bindIndex[i] = Array.IndexOf(bones, target[i]);
            }
            if (target[i] == null || bindIndex[i] < 0) throw new InvalidOperationException("Unmatched bone " + t.Pack.Anchors[i].Path);
        }
        visual = Instantiate(t.Root, u.transform, false); visual.name = "UmaChibiVisual";
        float minY = Single.PositiveInfinity, maxY = Single.NegativeInfinity;
        // Starting at 1 with a step of 3 reads only the Y of each skinned vertex. For example,
        // [x0,y0,z0,x1,y1,z1] reads indices 1 and 4.
        foreach (var m in t.Pack.Meshes.Where(x => x.Skinned)) for (int i = 1; i < m.Positions.Length; i += 3) { minY = Mathf.Min(minY, m.Positions[i]); maxY = Mathf.Max(maxY, m.Positions[i]); }
        Bounds bodyBounds = smr.sharedMesh.bounds;
        // The scale is native mesh height divided by model height, times the body's Y scale
        // relative to the unit. For example, 2 / 1 × 1 = 2. With no skinned meshes the height is
        // −∞, the result is zero, and the range check rejects it.
        float scale = bodyBounds.size.y / (maxY - minY) * Mathf.Abs(body.lossyScale.y / u.transform.lossyScale.y);
        if (Single.IsNaN(scale) || Single.IsInfinity(scale) || scale < .1f || scale > 5f) throw new InvalidOperationException("Unreasonable model scale");
        visual.transform.localScale = Vector3.one * scale;
        // ToDictionary throws on duplicate names. Nodes are found by the "n{index}_{name}" name.
        Dictionary<string, Transform> tr = visual.GetComponentsInChildren<Transform>(true).ToDictionary(x => x.name, x => x);
        for (int i = 0; i < source.Length; i++)
        {
            int node = t.Pack.Anchors[i].Node; source[i] = tr["n" + node + "_" + t.Pack.Nodes[node].Name];
            // sr is the model node's rotation relative to the visual root, and br is the native
            // bone's bind-pose rotation relative to the unit. Retarget multiplies a live bone
            // rotation by their difference to pose the model.
            Quaternion sr = Quaternion.Inverse(visual.transform.rotation) * source[i].rotation;
            Quaternion br = Quaternion.Inverse(u.transform.rotation) * body.rotation * bind[bindIndex[i]].inverse.rotation;
            correction[i] = Quaternion.Inverse(br) * sr;
            if (t.Pack.Nodes[node].Name == "Hip")
            {
                // hipOffset is the model hip's position in visual-local space and is subtracted in
                // Retarget to pin the model hip to the native hip.
                hip = target[i]; hipOffset = visual.transform.InverseTransformPoint(source[i].position);
                // verticalBias is the native hip's bind-pose height above the bottom of the native
                // mesh bounds. The bias swaps it for the model hip's height above its lowest
                // vertex, so both lowest points meet.
                float verticalBias = bind[bindIndex[i]].inverse.GetColumn(3).y - bodyBounds.min.y;
                Vector3 bias = body.TransformVector(Vector3.down * verticalBias)
                    + visual.transform.TransformVector(Vector3.up * (hipOffset.y - minY));
                // The bias is stored in the hip's bind-rotation frame so Retarget can turn it with
                // hip.rotation.
                hipBiasLocal = Quaternion.Inverse(body.rotation * bind[bindIndex[i]].inverse.rotation) * bias;
            }
        }
        Renderer[] all = visual.GetComponentsInChildren<Renderer>(true);
        outlines = all.Where(r => r.name.StartsWith(MiniRenderRuntime.OutlinePrefix, StringComparison.Ordinal)).ToArray();
        // A stable per-unit skew keeps synchronized armies from blinking together.
        faceTemplate = t;
        MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
        eyes = filters.FirstOrDefault(f => f.sharedMesh == t.EyeOpen);
        mouth = t.MouthMeshes.ContainsKey(1) ? filters.FirstOrDefault(f => f.sharedMesh == t.MouthMeshes[1]) : null;
        // facePhase falls in [0, 3.6). For example, an instance ID of −12345 gives |−345| / 1000 ×
        // 3.6 = 1.242.
        facePhase = (Mathf.Abs(u.GetInstanceID() % 1000) / 1000f) * 3.6f;
        if (eyes == null || mouth == null)
            Debug.LogWarning("UMA_FACE_ATLAS_BIND_MISSING " + u.unitBlueprint.Entity.Name
                + " eyes=" + (eyes != null) + " mouth=" + (mouth != null));
        // Excluding outlines, the renderer count must match the meshes FacePolicy chooses to
        // render, and a hip anchor must exist.
        if (hip == null || all.Length - outlines.Length != t.Pack.Meshes.Count(m => FacePolicy.Render(t.Pack.Nodes[m.Node].Name))) throw new InvalidOperationException("Incomplete render tree");
        // Parents must come before their children. Setting a parent's world rotation after its
        // child's would rotate the child away from its target.
        for (int i = 0; i < source.Length; i++) for (int j = i + 1; j < source.Length; j++) if (source[i].IsChildOf(source[j])) throw new InvalidOperationException("Anchor order");
        extraRig = new ExtraRigMotion(t.Pack, tr, source, visual.transform, u);
        precisionRig = new PrecisionRigMotion(u, t.Pack, tr, source, target, visual.transform);
        if (PhysicalRigPilot.EnabledFor(u))
            physicalPilot = new PhysicalRigPilot(u, t.Pack, source, target, tr, visual.transform);
        // ready is set before the first Retarget so that LateUpdate starts on the next frame with
        // the visual already posed.
        HideOriginals(); visual.SetActive(true); ready = true; Retarget();
        Debug.Log("UMA_RIG_ACTIVE " + u.unitBlueprint.Entity.Name + " direct=" + source.Length + " auxiliary="
            + extraRig.Count);
        HideOriginals();
        // The count covers renderers captured by both HideOriginals passes.
        Debug.Log("UMA_NATIVE_HIDDEN " + unit.unitBlueprint.Entity.Name + " renderers=" + hidden.Count);
    }

    private void Retarget()
    {
        if (physicalPilot != null && precisionRig != null) precisionRig.ResetArmLengths();
        // The model hip lands on the native hip plus the rotated bias, minus the scaled model-hip
        // offset.
        visual.transform.position = hip.position + hip.rotation * hipBiasLocal - visual.transform.TransformVector(hipOffset);
        // Carry every recognized rig bone, including sockets TABS omits from the
        // trimmed skinned mesh, so armor/hair/thigh pieces deform with the pose.
        for (int i = 0; i < source.Length; i++)
        {
            if (extraRig != null) extraRig.BeforeAnchor(i, target, correction);
            source[i].rotation = target[i].rotation * correction[i];
        }
        if (physicalPilot != null && physicalPilot.TryFit())
        {
            // A successful fit re-expresses the pilot's hip position in the hip's frame, and the
            // next frame's placement uses it.
            hipBiasLocal = Quaternion.Inverse(hip.rotation) * (physicalPilot.HipPosition - hip.position);
        }
        float distance = PrecisionRigMotion.Distance(visual.transform.position);
        bool showOutlines = MiniRenderPolicy.OutlineVisible(outlinesVisible, distance);
        // Renderers are touched only when visibility changes.
        if (showOutlines != outlinesVisible)
        {
            outlinesVisible = showOutlines;
            foreach (Renderer outline in outlines) if (outline != null) outline.enabled = showOutlines;
        }
        // For example, an outline scale of 1.5 gives a weight of 25. Changes of 0.25 or less are
        // skipped to avoid constant blend-shape writes.
        float weight = (MiniRenderPolicy.OutlineScale(distance) - 1f) * 50f;
        if (showOutlines && Mathf.Abs(weight - outlineWeight) > .25f)
        {
            outlineWeight = weight;
            foreach (Renderer outline in outlines) if (outline is SkinnedMeshRenderer shell && shell.sharedMesh.blendShapeCount > 0) shell.SetBlendShapeWeight(0, weight);
        }
        // Face meshes are swapped only within a distance of 100.
        if (distance < 100f && faceTemplate != null)
        {
            float now = Time.unscaledTime;
            int eyeTile = FacePolicy.EyeTile(now, facePhase, unit.dead);
            int mouthTile = FacePolicy.MouthTile(now - voiceStart, now < voiceEnd, unit.dead);
            // Tile 8 shows the closed-eye mesh, and every other tile shows the open one; the mesh
            // is swapped only when the tile changes.
            if (eyes != null && eyeTile != this.eyeTile) { this.eyeTile = eyeTile; eyes.sharedMesh = eyeTile == 8 ? faceTemplate.EyeClosed : faceTemplate.EyeOpen; }
            if (mouth != null && mouthTile != this.mouthTile) { this.mouthTile = mouthTile; mouth.sharedMesh = faceTemplate.MouthMeshes[mouthTile]; }
            if (!faceLogged && eyes != null && eyeTile == 8) { faceLogged = true; Debug.Log("UMA_FACE_ATLAS_CLOSED " + unit.unitBlueprint.Entity.Name + " mesh=" + eyes.sharedMesh.name); }
        }
        if (precisionRig != null)
        {
            precisionRig.Update(distance);
            precisionRig.SyncDirect();
        }
        // The last argument is true while the unit is alive.
        if (extraRig != null) extraRig.Update(Time.deltaTime, distance, !unit.dead);
    }

    private void HideOriginals()
    {
        foreach (Renderer r in unit.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers inside the spawned visual are skipped, as are null entries.
            if (r == null || r.transform.IsChildOf(visual.transform)) continue;
            Transform top = r.transform; string path = top.name;
            // The path runs from the unit's direct child down to the renderer, for example
            // "Armor/Chest/Mesh".
            while (top.parent != null && top.parent != unit.transform) { top = top.parent; path = top.name + "/" + path; }
            // A renderer counts as native when it skins to any bone of the native body rig.
            bool native = r is SkinnedMeshRenderer s && s.bones.Any(b => b != null && nativeRig.Contains(b));
            if (VisualPolicy.Hide(path, native, false, alternateNativeRig))
            {
                // The state is recorded only the first time, so later passes never capture the
                // already-hidden state as the original.
                if (!hidden.ContainsKey(r)) hidden.Add(r, new[] { r.enabled, r.forceRenderingOff });
                r.enabled = false; r.forceRenderingOff = true;
            }
        }
    }

    private void LateUpdate()
    {
        if (!ready) return;
        try
        {
            // A different entity GUID means the unit now belongs to another entity; throwing here
            // sends control to the fallback cleanup.
            if (unit == null || unit.unitBlueprint == null || !unit.unitBlueprint.Entity.GUID.Equals(id)) throw new InvalidOperationException("Unit reused");
            long stopwatch = UmaQualityDiagnostics.Begin();
            try
            {
                Retarget();
                // Entity/equipment replacement can resurrect a deactivated native
                // clone after activation. Re-suppress only native clothing and keep
                // the updated UMA children active; do not reactivate the stale tree.
                if (Time.unscaledTime >= nextHide) { nextHide = Time.unscaledTime + .5f; HideOriginals(); }
                // Renderers are re-suppressed every frame between passes, in case other code
                // re-enabled them.
                foreach (Renderer r in hidden.Keys)
                    if (r != null) { if (r.enabled) r.enabled = false; if (!r.forceRenderingOff) r.forceRenderingOff = true; }
            }
            finally { UmaQualityDiagnostics.End(stopwatch); }
        }
        catch (Exception e) { Debug.LogWarning("UMA_VISUAL_RUNTIME_FALLBACK " + e); Cleanup(); Destroy(this); }
    }

    private void Cleanup()
    {
        if (physicalPilot != null) { physicalPilot.Dispose(); physicalPilot = null; }
        if (precisionRig != null) { precisionRig.Dispose(); precisionRig = null; }
        ready = false;
        // Each recorded renderer gets back the enabled and forceRenderingOff values it had before
        // hiding.
        foreach (KeyValuePair<Renderer, bool[]> pair in hidden) if (pair.Key != null) { pair.Key.enabled = pair.Value[0]; pair.Key.forceRenderingOff = pair.Value[1]; }
        hidden.Clear();
        // Destroy is deferred to the end of the frame, so deactivating first hides the visual
        // immediately.
        if (visual != null) { visual.SetActive(false); Destroy(visual); visual = null; }
    }

    /// <summary>
    /// Disabling ends the visual for good: the component removes itself instead of waiting to be
    /// re-enabled.
    /// </summary>
    private void OnDisable() { Cleanup(); Destroy(this); }
    /// <summary>
    /// Cleanup can run more than once, because it nulls what it disposes and clears the hidden map.
    /// </summary>
    private void OnDestroy() { Cleanup(); }
}
