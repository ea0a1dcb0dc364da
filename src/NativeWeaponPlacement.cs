/*
 * Fits a held weapon to a unit's palms while the game is in the placement state. It shifts the
 * weapon's rigidbody, and for one hand may also shrink it. It then rewrites each joint's connected
 * anchor and keeps the change only if WeaponPlacementPolicy accepts the joint error, the grip
 * error and the body overlap before and after. Update runs at most every 0.1 s of unscaled time.
 * The constructor precomputes a face sphere, a rest height and the body colliders that Overlap
 * tests against. TryFit records holdables it has tried, and its finally block restores scale,
 * position and anchors whenever no candidate was accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

internal sealed class NativeWeaponPlacement
{
    /// <summary>
    /// Reflected private field of DataHandler; if it is not found this stays null and Placement
    /// returns false, so no fitting ever happens.
    /// </summary>
    private static readonly FieldInfo State = typeof(DataHandler).GetField("m_gameStateManager", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly Unit unit;
    private readonly Transform root;
    private readonly Transform head;
    private readonly Transform chest;
    private readonly Transform hip;
    private readonly Vector3 faceLocal;
    private readonly float faceRadius;
    private readonly float restHeight;
    private readonly Collider[] bodyColliders;
    /// <summary>
    /// Earliest unscaled time at which Update may run again.
    /// </summary>
    private float retry;
    /// <summary>
    /// Holdables that will not be tried again; see the places in TryFit that add to it.
    /// </summary>
    private readonly HashSet<Holdable> attempted = new HashSet<Holdable>();
    private readonly HashSet<string> reported = new HashSet<string>();

    internal NativeWeaponPlacement(Unit u, Transform root, Transform head, Transform chest, Transform hip, UmaModelPack p)
    {
        unit = u;
        this.root = root;
        this.head = head;
        this.chest = chest;
        this.hip = hip;
        // First throws if no mesh's node name starts with "M_Face". Positions is a flat array of
        // x, y, z triples.
        UmaModelPack.Mesh face = p.Meshes.First(m => p.Nodes[m.Node].Name.StartsWith("M_Face", StringComparison.Ordinal));
        Bounds bounds = new Bounds(UmaVisualTemplate.V(face.Positions, 0), Vector3.zero);
        // Vertex 0 already seeds the bounds, so the loop starts at index 3 and steps one vertex at
        // a time.
        for (int i = 3; i < face.Positions.Length; i += 3)
        {
            bounds.Encapsulate(UmaVisualTemplate.V(face.Positions, i));
        }
        // The bounds centre is in root space; converting it through world space into head space
        // lets the face sphere follow the head.
        faceLocal = head.InverseTransformPoint(root.TransformPoint(bounds.center));
        // Largest half-extent, scaled by root x scale, times 0.88: extents (0.1, 0.12, 0.09) at
        // scale 1 give 0.1056.
        faceRadius = Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z)) * Mathf.Abs(root.lossyScale.x) * 0.88f;
        // Index k % 3 == 1 picks the y component of every skinned-mesh vertex; Max and Min below
        // throw if there are none.
        float[] heights = p.Meshes
            .Where(m => m.Skinned)
            .SelectMany(m => m.Positions.Where((v, k) => k % 3 == 1))
            .ToArray();
        restHeight = (heights.Max() - heights.Min()) * Mathf.Abs(root.lossyScale.y);
        // Includes inactive children, but keeps only shapes that Supported accepts on rigidbodies
        // named Head, Torso or Hip.
        bodyColliders = u.GetComponentsInChildren<Collider>(true)
            .Where(x => x.attachedRigidbody != null
                && new[] { "Head", "Torso", "Hip" }.Contains(x.attachedRigidbody.name)
                && Supported(x))
            .ToArray();
    }

    /// <summary>
    /// Restricts colliders to sphere, box, capsule and convex mesh shapes, the ones this class then
    /// queries with ClosestPoint and ComputePenetration.
    /// </summary>
    private static bool Supported(Collider c)
    {
        return c is SphereCollider || c is BoxCollider || c is CapsuleCollider || (c is MeshCollider && ((MeshCollider)c).convex);
    }

    private bool Placement()
    {
        DataHandler data = unit.data;
        if (data == null || State == null)
        {
            return false;
        }
        Landfall.TABS.GameState.GameStateManager manager = State.GetValue(data) as Landfall.TABS.GameState.GameStateManager;
        return manager != null && manager.GameState == Landfall.TABS.GameState.GameState.PlacementState;
    }

    private static bool Finite(Vector3 v)
    {
        // sqrMagnitude is NaN or infinite if any component is, so one test covers all three axes.
        return !float.IsNaN(v.sqrMagnitude) && !float.IsInfinity(v.sqrMagnitude);
    }

    private void LogOnce(string reason)
    {
        // HashSet.Add returns false for a repeat, so each reason is logged once per instance.
        if (reported.Add(reason))
        {
            Debug.Log("UMA_PHYSICAL_WEAPON_GATE " + unit.unitBlueprint.Entity.Name + " " + reason);
        }
    }

    private static float VisualOverlap(Collider c, Vector3 p, float radius)
    {
        // Depth by which the collider reaches into a sphere of this radius at p; 0 when it stays
        // outside.
        return Mathf.Max(0f, radius - Vector3.Distance(c.ClosestPoint(p), p));
    }

    /// <summary>
    /// Returns the deepest overlap of any active, non-trigger weapon collider with the body
    /// colliders, the face sphere or the torso spheres.
    /// </summary>
    private float Overlap(Collider[] weapon)
    {
        float worst = 0f;
        foreach (Collider w in weapon)
        {
            if (w == null || !w.enabled || w.isTrigger || !w.gameObject.activeInHierarchy)
            {
                continue;
            }
            foreach (Collider body in bodyColliders)
            {
                Vector3 direction;
                float distance;
                if (body != null && body.enabled && !body.isTrigger && body.gameObject.activeInHierarchy
                    && Physics.ComputePenetration(w, w.transform.position, w.transform.rotation, body, body.transform.position, body.transform.rotation, out direction, out distance))
                {
                    worst = Mathf.Max(worst, distance);
                }
            }
            worst = Mathf.Max(worst, VisualOverlap(w, head.TransformPoint(faceLocal), faceRadius));
            // Three spheres at the hip, the hip-chest midpoint and the chest, each of radius 0.085
            // × restHeight, e.g. 0.136 for a rest height of 1.6.
            for (int i = 0; i < 3; i++)
            {
                worst = Mathf.Max(worst, VisualOverlap(w, Vector3.Lerp(hip.position, chest.position, i * 0.5f), restHeight * 0.085f));
            }
        }
        return worst;
    }

    internal void Update(Holdable left, Holdable right, Transform lp, Transform rp)
    {
        if (unit == null || unit.dead || Time.unscaledTime < retry)
        {
            return;
        }
        // The throttle is set before the state check, so the reflection lookup also runs at most
        // every 0.1 s.
        retry = Time.unscaledTime + 0.1f;
        if (!Placement())
        {
            return;
        }
        // One holdable in both hands is fitted as a single two-joint graph.
        if (left != null && left == right)
        {
            TryFit(left, new[] { NativeGripAudit.Joint(unit, left, true), NativeGripAudit.Joint(unit, right, false) }, new[] { lp, rp });
            return;
        }
        if (left != null)
        {
            TryFit(left, new[] { NativeGripAudit.Joint(unit, left, true) }, new[] { lp });
        }
        if (right != null)
        {
            TryFit(right, new[] { NativeGripAudit.Joint(unit, right, false) }, new[] { rp });
        }
    }

    private void TryFit(Holdable held, ConfigurableJoint[] joints, Transform[] palms)
    {
        // Nothing is marked attempted here, so a weapon whose joints are not connected yet is
        // checked again on later updates.
        if (attempted.Contains(held)
            || joints.Any(j => j == null || j.connectedBody == null)
            || palms.Any(p => p == null))
        {
            return;
        }
        Rigidbody rb = held.GetComponent<Rigidbody>();
        // Requires one rigidbody, distinct joints that are all of the holdable's joints, each on
        // the holdable and connected to a body under the unit.
        bool supported = rb != null
            && joints.Distinct().Count() == joints.Length
            && held.GetComponents<Joint>().Length == joints.Length
            && held.GetComponentsInChildren<Rigidbody>(true).Length == 1
            && joints.All(j => j.transform == held.transform && j.connectedBody.transform.IsChildOf(unit.transform));
        bool kinematic = supported && rb.isKinematic && joints.All(j => j.connectedBody.isKinematic);
        // A zero shift is checked first; failing is not recorded as attempted, so the weapon waits
        // for a kinematic graph.
        if (!WeaponPlacementPolicy.Physical(true, kinematic, supported, joints.Length, 0f, restHeight))
        {
            LogOnce(held.name + " waiting for supported kinematic joint graph");
            return;
        }
        Collider[] weapon = held.GetComponentsInChildren<Collider>(true)
            .Where(c => c.attachedRigidbody == rb && c.enabled && !c.isTrigger)
            .ToArray();
        if (weapon.Length == 0 || weapon.Any(c => !Supported(c)))
        {
            // The shape will not change, so this weapon is never retried.
            attempted.Add(held);
            LogOnce(held.name + " unsupported collision shape");
            return;
        }
        Transform t = rb.transform;
        Vector3 position = t.position;
        Vector3 scale = t.localScale;
        // Original anchors and auto-configure flags, kept for the rollback in finally.
        Vector3[] old = joints.Select(j => j.connectedAnchor).ToArray();
        bool[] auto = joints.Select(j => j.autoConfigureConnectedAnchor).ToArray();
        Vector3[] desired = palms.Select(p => p.position).ToArray();
        if (desired.Any(v => !Finite(v)))
        {
            return;
        }
        // Largest distance from a world anchor to its palm; under 1 cm there is nothing to fit.
        float initialGap = joints.Select((j, k) => Vector3.Distance(j.transform.TransformPoint(j.anchor), desired[k])).Max();
        if (initialGap < 0.01f)
        {
            attempted.Add(held);
            return;
        }
        Physics.SyncTransforms();
        float before = Overlap(weapon);
        // Marked before trying, so a rejected or thrown fit is not repeated.
        attempted.Add(held);
        bool fitted = false;
        try
        {
            // One-hand scale candidates, tried from largest down.
            float[] scales = new float[] { 1f, 0.8f, 0.65f };
            if (joints.Length == 2)
            {
                Vector3 gripSpan = t.TransformPoint(joints[1].anchor) - t.TransformPoint(joints[0].anchor);
                Vector3 palmSpan = desired[1] - desired[0];
                if (gripSpan.sqrMagnitude < 1e-06f || palmSpan.sqrMagnitude < 1e-06f)
                {
                    return;
                }
                // Projection of the palm span onto the grip span, divided by the grip length
                // squared, gives the scale that matches them: a 0.5 m grip with an aligned 0.4 m
                // palm span gives 0.8.
                float ratio = Vector3.Dot(palmSpan, gripSpan) / gripSpan.sqrMagnitude;
                if (ratio < 0.5f || ratio > 1.05f)
                {
                    LogOnce(held.name + " dual hand span incompatible");
                    return;
                }
                scales = new float[] { ratio };
            }
            foreach (float factor in scales)
            {
                // Position is reset each pass so the shift is measured from the original position
                // at this scale.
                t.localScale = scale * factor;
                t.position = position;
                rb.position = position;
                Vector3 shift = Vector3.zero;
                for (int i = 0; i < joints.Length; i++)
                {
                    // The shift is the mean offset from each scaled anchor to its palm.
                    shift += desired[i] - t.TransformPoint(joints[i].anchor);
                }
                shift /= joints.Length;
                if (!Finite(shift) || !WeaponPlacementPolicy.Physical(true, kinematic, supported, joints.Length, shift.magnitude, restHeight))
                {
                    continue;
                }
                // The averaged shift must still put every anchor within 1 cm of its palm, which
                // two hands meet only when the scale matches the spans.
                if (joints.Select((j, k) => Vector3.Distance(t.TransformPoint(j.anchor) + shift, desired[k])).Max() > 0.01f)
                {
                    continue;
                }
                // Rejects a fit if any palm is more than 0.8 × restHeight from where the joint
                // originally attached to the hand body.
                if (joints.Select((j, k) => Vector3.Distance(j.connectedBody.transform.TransformPoint(old[k]), desired[k])).Max() > restHeight * 0.8f)
                {
                    continue;
                }
                t.position = position + shift;
                rb.position = t.position;
                for (int i = 0; i < joints.Length; i++)
                {
                    ConfigurableJoint joint = joints[i];
                    // Auto-configure is turned off so the explicit connected anchor is kept.
                    joint.autoConfigureConnectedAnchor = false;
                    // Connects the joint exactly where the moved anchor now sits, expressed in the
                    // hand body's local space.
                    joint.connectedAnchor = joint.connectedBody.transform.InverseTransformPoint(t.TransformPoint(joint.anchor));
                }
                // Syncs transforms so the error and overlap measures below see the moved weapon.
                Physics.SyncTransforms();
                float jointError = joints.Max(j => Vector3.Distance(j.transform.TransformPoint(j.anchor), j.connectedBody.transform.TransformPoint(j.connectedAnchor)));
                float gripError = joints.Select((j, k) => Vector3.Distance(j.transform.TransformPoint(j.anchor), desired[k])).Max();
                float after = Overlap(weapon);
                if (WeaponPlacementPolicy.Accept(jointError, gripError, before, after))
                {
                    fitted = true;
                    Debug.Log("UMA_PHYSICAL_WEAPON_FIT " + unit.unitBlueprint.Entity.Name + " " + held.name
                        + " hands=" + joints.Length + " shift=" + shift.magnitude + " scale=" + factor
                        + " joint=" + jointError + " grip=" + gripError + " overlap=" + before + "->" + after);
                    return;
                }
            }
            LogOnce(held.name + " no safe placement fit");
        }
        catch (Exception ex)
        {
            LogOnce(held.name + " rollback " + ex.Message);
        }
        finally
        {
            // Also runs after an early return or an exception. Auto-configure is off while the old
            // anchor is written, then its original flag is restored.
            if (!fitted)
            {
                t.localScale = scale;
                t.position = position;
                rb.position = position;
                for (int i = 0; i < joints.Length; i++)
                {
                    joints[i].autoConfigureConnectedAnchor = false;
                    joints[i].connectedAnchor = old[i];
                    joints[i].autoConfigureConnectedAnchor = auto[i];
                }
                Physics.SyncTransforms();
            }
        }
    }
}
