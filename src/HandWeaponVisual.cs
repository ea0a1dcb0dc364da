/*
 * Draws a copy of a held object's mesh renderers under the character model for each hand, and
 * hides the originals while the copy is shown. Prepare builds the copy once per held object.
 * Update must then run every frame: it mirrors each original's pose relative to the native grip,
 * moves the copy to the palm, and rotates or shrinks it until it clears a sphere around the face
 * mesh. Release restores each original's forceRenderingOff and destroys the copy; Dispose does
 * this for both hands.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
internal sealed class HandWeaponVisual
{
    /// <summary>
    /// PriorForce keeps the original's forceRenderingOff value so Release can restore it, and parts
    /// already forced off are never shown or measured.
    /// </summary>
    sealed class Part { internal MeshRenderer Original; internal MeshRenderer Copy; internal Mesh Mesh; internal bool PriorForce; }
    /// <summary>
    /// Slot 0 is the left hand and slot 1 the right; Root is null whenever no copy exists, and
    /// Logged limits the diagnostic line to once per copy.
    /// </summary>
    sealed class Slot { internal Holdable Held; internal Transform Root; internal Part[] Parts; internal float Scale; internal bool Logged; }
    readonly Unit unit; readonly Transform model, head;
    readonly Slot[] slots = new[] { new Slot(), new Slot() };
    readonly Vector3 headCenter;
    readonly float headRadius;
    readonly bool eligible;
    /// <summary>
    /// Degrees tried per axis in this order, so small turns on alternating sides are tested before
    /// large ones.
    /// </summary>
    static readonly float[] angles = { 0, 20, -20, 40, -40, 65, -65, 90, -90, 120, -120 };
    internal HandWeaponVisual(Unit u, Transform model, Transform head, UmaModelPack p)
    {
        unit = u; this.model = model; this.head = head;
        eligible = WeaponFitPolicy.Eligible(u.unitBlueprint.Entity.Name);
        // First throws if no mesh node name starts with M_Face.
        var face = p.Meshes.First(m => p.Nodes[m.Node].Name.StartsWith("M_Face", StringComparison.Ordinal));
        var b = new Bounds(UmaVisualTemplate.V(face.Positions, 0), Vector3.zero);
        // Steps three floats per vertex; the bounds were seeded with the vertex at index 0.
        for (int i = 3; i < face.Positions.Length; i += 3) b.Encapsulate(UmaVisualTemplate.V(face.Positions, i));
        // Kept in head-local space so Update can follow the head as it moves.
        headCenter = head.InverseTransformPoint(model.TransformPoint(b.center));
        // Largest half-extent times the model's x scale plus a 3% margin, e.g. extents (0.1, 0.12,
        // 0.09) at scale 2 give 0.12 × 2 × 1.03 = 0.2472.
        headRadius = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z)) * Mathf.Abs(model.lossyScale.x) * 1.03f;
    }
    internal bool Prepare(bool left, Holdable held, Holdable other, float chibi, float native)
    {
        var s = slots[left ? 0 : 1];
        // When the same object is in both hands, this hand gets no copy.
        if (!eligible || held == null || held == other || unit.dead)
        { Release(s); return false; }
        // Held is set before the checks below, so an object that failed once keeps returning false
        // here without a retry.
        if (s.Held == held) return s.Root != null;
        Release(s); s.Held = held;
        var heldRenderers = held.GetComponentsInChildren<Renderer>(true);
        // Any enabled skinned renderer rules out the whole object.
        if (heldRenderers.Any(r => r is SkinnedMeshRenderer && r.enabled)) return false;
        var renderers = heldRenderers.OfType<MeshRenderer>().Where(r => { var f = r.GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null; }).ToArray();
        if (renderers.Length == 0 || renderers.Length > 16) return false;
        var root = new GameObject("UmaHandWeaponVisual");
        // Stays inactive until Update has posed it, so no unfitted pose is ever drawn.
        root.SetActive(false);
        root.transform.SetParent(model, false);
        var parts = new List<Part>();
        try
        {
            foreach (var r in renderers)
            {
                var mesh = r.GetComponent<MeshFilter>().sharedMesh;
                var go = new GameObject("UmaWeapon_" + r.name);
                go.layer = r.gameObject.layer;
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var copy = go.AddComponent<MeshRenderer>();
                copy.sharedMaterials = r.sharedMaterials;
                copy.shadowCastingMode = r.shadowCastingMode;
                copy.receiveShadows = r.receiveShadows;
                // Originals are not hidden yet; Update does that after the first fit.
                parts.Add(new Part { Original = r, Copy = copy, Mesh = mesh, PriorForce = r.forceRenderingOff });
            }
            s.Root = root.transform; s.Parts = parts.ToArray(); s.Scale = WeaponFitPolicy.Scale(chibi, native);
            return true;
        }
        catch { UnityEngine.Object.Destroy(root); s.Root = null; s.Parts = null; return false; }
    }
    /// <summary>
    /// Absolute values clamped to at least 1e-5 so Divide never divides by zero and mirrored axes
    /// count as positive.
    /// </summary>
    static Vector3 ScaleOf(Transform t)
    {
        var s = t.lossyScale;
        return new Vector3(Mathf.Max(1e-5f, Mathf.Abs(s.x)), Mathf.Max(1e-5f, Mathf.Abs(s.y)), Mathf.Max(1e-5f, Mathf.Abs(s.z)));
    }
    static Vector3 Divide(Vector3 a, Vector3 b) { return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z); }

    void Pose(Slot s, Transform nativeGrip, Vector3 palm, Quaternion rot, float scale)
    {
        s.Root.position = palm; s.Root.rotation = rot;
        // Cancels the model's scale so the root's world scale is about `scale`, e.g. model scale 2
        // and scale 0.5 give localScale 0.25.
        s.Root.localScale = Divide(Vector3.one * scale, ScaleOf(model));
    }
    /// <summary>
    /// Smallest distance from center to any visible part's bounds box, less the head radius;
    /// negative means overlap, and infinity means no part counted.
    /// </summary>
    float Clearance(Slot s, Vector3 center)
    {
        float best = float.PositiveInfinity;
        foreach (var p in s.Parts)
        {
            if (p.Original == null || !p.Original.enabled || !p.Original.gameObject.activeInHierarchy || p.PriorForce) continue;
            var b = p.Mesh.bounds;
            // Offset from the box center in the copy's local space, then scaled per axis by the
            // copy's world scale along with the half-extents; the square root of the result is
            // taken as a distance.
            var local = p.Copy.transform.InverseTransformPoint(center) - b.center;
            var scale = ScaleOf(p.Copy.transform);
            float d2 = WeaponFitPolicy.BoxDistanceSquared(local.x * scale.x, local.y * scale.y, local.z * scale.z,
                b.extents.x * scale.x, b.extents.y * scale.y, b.extents.z * scale.z);
            best = Mathf.Min(best, Mathf.Sqrt(d2) - headRadius);
        }
        return best;
    }
    internal void Update(bool left, Transform nativeGrip, Transform palm)
    {
        var s = slots[left ? 0 : 1];
        if (s.Root == null) return;
        if (nativeGrip == null || palm == null || s.Held == null || !s.Held.held || unit.dead) { Release(s); return; }
        foreach (var p in s.Parts)
        {
            // One destroyed original drops the whole copy.
            if (p.Original == null) { Release(s); return; }
            var original = p.Original.transform; var copy = p.Copy.transform;
            // The copy keeps the original's offset from the native grip; placing the root at the
            // palm with the grip's rotation shifts the weapon from grip to palm.
            copy.localPosition = Quaternion.Inverse(nativeGrip.rotation) * (original.position - nativeGrip.position);
            copy.localRotation = Quaternion.Inverse(nativeGrip.rotation) * original.rotation;
            copy.localScale = original.lossyScale;
            // A copy is shown only where its original would render.
            p.Copy.enabled = p.Original.enabled && p.Original.gameObject.activeInHierarchy && !p.PriorForce;
        }
        var center = head.TransformPoint(headCenter);
        var palmPos = palm.position;
        var baseRot = nativeGrip.rotation;
        var best = baseRot; var bestScale = s.Scale;
        Pose(s, nativeGrip, palmPos, baseRot, s.Scale);
        float clearance = Clearance(s, center);
        if (clearance < 0f)
        {
            var away = palmPos - center;
            // Axis perpendicular to the head-to-palm direction and model forward; it falls back to
            // up when they are nearly parallel.
            var forwardAxis = Vector3.Cross(away, model.forward);
            if (forwardAxis.sqrMagnitude < 1e-6f) forwardAxis = model.up;
            else forwardAxis.Normalize();
            var axes = new[] { model.up, model.forward, forwardAxis };
            // Pass 0 uses full scale and pass 1 uses 80%; each pass tries 3 axes × 11 angles, so
            // at most 66 poses, and stops at the first non-negative clearance.
            for (int detail = 0; detail < 2 && clearance < 0f; detail++)
            {
                var scale = detail == 0 ? s.Scale : s.Scale * .8f;
                foreach (var axis in axes)
                {
                    foreach (var angle in angles)
                    {
                        var candidate = Quaternion.AngleAxis(angle, axis) * baseRot;
                        Pose(s, nativeGrip, palmPos, candidate, scale);
                        float c = Clearance(s, center);
                        if (WeaponFitPolicy.Prefer(c, clearance)) { best = candidate; bestScale = scale; clearance = c; }
                        if (clearance >= 0f) break;
                    }
                    if (clearance >= 0f) break;
                }
            }
        }
        // The search leaves the last candidate posed, so the chosen pose is applied again.
        Pose(s, nativeGrip, palmPos, best, bestScale);
        s.Root.gameObject.SetActive(true);
        // Reapplied every frame while the copy is visible.
        foreach (var p in s.Parts) if (p.Original != null) p.Original.forceRenderingOff = true;
        if (!s.Logged) { s.Logged = true; Debug.Log("UMA_HAND_WEAPON_VISUAL " + unit.unitBlueprint.Entity.Name + " left=" + left +
            " palmError=" + Vector3.Distance(s.Root.position, palm.position) +
            " nativeDelta=" + Vector3.Distance(nativeGrip.position, palm.position) +
            " headClearance=" + clearance + " scale=" + bestScale); }
    }
    static void Release(Slot s)
    {
        // Deactivated first because Destroy only takes effect at the end of the frame.
        if (s.Root != null) s.Root.gameObject.SetActive(false);
        if (s.Parts != null) foreach (var p in s.Parts) if (p.Original != null) p.Original.forceRenderingOff = p.PriorForce;
        if (s.Root != null) UnityEngine.Object.Destroy(s.Root.gameObject);
        // Clearing Held makes the next Prepare rebuild.
        s.Root = null; s.Parts = null; s.Held = null; s.Logged = false;
    }
    internal void Dispose() { foreach (var s in slots) Release(s); }
}
