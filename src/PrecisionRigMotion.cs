/*
 * Corrects a unit's skeleton each frame. The constructor pairs each arm and leg chain of source
 * bones with the unit's native bones and finds curl axes for some finger bones. Update first
 * resets arm lengths and runs the weapon placement helper. It then bends each arm toward a weapon
 * grip and each leg toward the ground with a two-bone solve, and finally sets the finger curls. A
 * limb solve is kept only when QualityPolicy.Accept finds the target error no worse; otherwise
 * that limb is rolled back. An exception in placement or in direct weapon sync turns that feature
 * off for the rest of the object's life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

internal sealed class PrecisionRigMotion
{
    readonly List<Limb> limbs = new List<Limb>();
    readonly List<Finger> fingers = new List<Finger>();
    readonly Unit unit;
    readonly bool boxer;
    readonly NativeWeaponPlacement placement;
    bool placementDisabled;
    bool directDisabled;
    /// <summary>
    /// These fields are static and shared by every instance, so Camera.main is looked up at most
    /// once per frame.
    /// </summary>
    static int cameraFrame = -1;
    static Camera cachedCamera;
    /// <summary>
    /// A, B and C are the Arm_/Thigh_, Elbow_/Knee_ and Wrist_/Ankle_ source bones. RestB and RestC
    /// hold the construction-time local positions that undo arm stretching. Reported and
    /// ExactReported limit each diagnostic log to once per limb.
    /// </summary>
    sealed class Limb { internal Transform A, B, C, NativeA, NativeEnd, NativeB, Grip; internal bool Arm, Left, ExactReported; internal float SoleOffset; internal Vector3 RestB, RestC; internal bool Reported; }
    /// <summary>
    /// Rest is the bone's local rotation at construction and Axis is a curl axis in the bone's own
    /// space, so each frame's pose is computed from rest rather than added on.
    /// </summary>
    sealed class Finger { internal Transform Bone; internal Quaternion Rest; internal Vector3 Axis; internal string Name; internal bool Left; }
    /// <summary>
    /// Returns 0 when there is no main camera, and Update treats 0 as near.
    /// </summary>
    internal static float Distance(Vector3 p) { if (cameraFrame != Time.frameCount) { cameraFrame = Time.frameCount; cachedCamera = Camera.main; } return cachedCamera == null ? 0f : Vector3.Distance(cachedCamera.transform.position, p); }
    /// <summary>
    /// anchors maps a node name to its index in p.Anchors, and that index is also the index into
    /// source and native. Duplicate names make Add throw, and a missing Head, Chest, Hip or limb
    /// name makes the lookups throw.
    /// </summary>
    internal PrecisionRigMotion(Unit u, UmaModelPack p, Dictionary<string, Transform> nodes, Transform[] source, Transform[] native, Transform root)
    {
        unit = u;
        boxer = u.unitBlueprint.Entity.Name == "Tokai Teio";
        var anchors = new Dictionary<string, int>();
        var placementNodes = new Dictionary<string, Transform>();
        for (int i = 0; i < p.Anchors.Length; i++) anchors.Add(p.Nodes[p.Anchors[i].Node].Name, i);
        // A joint whose "n<index>_<name>" key is missing from nodes throws here.
        foreach (var j in p.Joints) { var n = j.Node; var name = p.Nodes[n].Name; placementNodes.Add(name, nodes["n" + n + "_" + name]); }
        placement = new NativeWeaponPlacement(u, root, source[anchors["Head"]], source[anchors["Chest"]], source[anchors["Hip"]], p);
        // Positions is a flat xyz array, so indices with i % 3 == 1 are y values; groundY is the
        // lowest local y among all M_Body meshes. Min throws when there are no such vertices.
        float groundY = p.Meshes.Where(m => p.Nodes[m.Node].Name.StartsWith("M_Body", StringComparison.Ordinal)).SelectMany(m => m.Positions.Where((_, i) => i % 3 == 1)).Min();
        foreach (string side in new[] { "L", "R" })
        {
            // arm == 0 builds the arm chain and 1 the leg chain, so limbs holds, for each side, an
            // arm followed by a leg.
            for (int arm = 0; arm < 2; arm++)
            {
                string a = (arm == 0 ? "Arm_" : "Thigh_") + side, b = (arm == 0 ? "Elbow_" : "Knee_") + side, c = (arm == 0 ? "Wrist_" : "Ankle_") + side;
                Transform grip = null;
                if (arm == 0) placementNodes.TryGetValue("Hand_Attach_" + side, out grip);
                var l = new Limb { A = source[anchors[a]], B = source[anchors[b]], C = source[anchors[c]],
                    NativeA = native[anchors[a]], NativeEnd = native[anchors[c]], NativeB = native[anchors[b]], Grip = grip, Arm = arm == 0, Left = side == "L" };
                l.RestB = l.B.localPosition; l.RestC = l.C.localPosition;
                // Ankle height above the lowest body vertex, floored at 0 and scaled to world
                // units. For example, ankle y 0.08, groundY 0.01 and root scale 2 give 0.14.
                if (arm != 0) l.SoleOffset = Mathf.Max(0f, root.InverseTransformPoint(l.C.position).y - groundY) * root.TransformVector(Vector3.up).magnitude;
                limbs.Add(l);
            }
            foreach (var kv in placementNodes)
            {
                string n = kv.Key;
                // Only this side's Index_, Ring_ and Thumb_ nodes get a curl axis.
                if (!n.EndsWith("_" + side) || !(n.StartsWith("Index_") || n.StartsWith("Ring_") || n.StartsWith("Thumb_"))) continue;
                Transform bone = kv.Value;
                var child = n.Replace("_01_", "_03_");
                // along points toward the _03_ node when the name contains _01_ and that node
                // exists; otherwise it runs from the parent to the bone.
                Vector3 along = child != n && placementNodes.ContainsKey(child)
                    ? placementNodes[child].position - bone.position : bone.position - bone.parent.position;
                // fist plane: across fingers (to thumb side), up from knuckles
                Vector3 across = root.TransformDirection(Vector3.down);
                // The thumb curls toward the ring finger's base, when there is one, instead of along
                // the root's down axis.
                if (n.StartsWith("Thumb_") && placementNodes.TryGetValue("Ring_01_" + side, out var ring)) across = (ring.position - bone.position).normalized;
                Vector3 up = Vector3.Cross(along, across);
                // along and across are parallel, so no curl axis exists and the finger is skipped.
                if (up.sqrMagnitude < 1e-10f) continue;
                fingers.Add(new Finger { Bone = bone, Rest = bone.localRotation, Axis = bone.InverseTransformDirection(up.normalized), Name = n, Left = side == "L" });
            }
        }
    }
    /// <summary>
    /// Returns the object the hand's activity points at, which can be the other side's object, and
    /// only while its held flag is set.
    /// </summary>
    Holdable Held(bool left)
    {
        var h = unit.holdingHandler; if (h == null) return null;
        var activity = left ? h.leftHandActivity : h.rightHandActivity;
        var weapon = activity == HoldingHandler.HandActivity.HoldingLeftObject ? h.leftObject : activity == HoldingHandler.HandActivity.HoldingRightObject ? h.rightObject : null;
        return weapon != null && weapon.held ? weapon : null;
    }
    /// <summary>
    /// Prefers the per-hand transform from holdableData and falls back to hl or hr; returns null
    /// when neither is set.
    /// </summary>
    static Transform Grip(Holdable h, bool left)
    {
        if (h == null) return null;
        if (h.holdableData != null)
        {
            var d = left ? h.holdableData.leftHand : h.holdableData.rightHand;
            if (d != null) return d;
        }
        return left ? (h.hl == null ? null : h.hl.transform) : (h.hr == null ? null : h.hr.transform);
    }
    /// <summary>
    /// Applies a world-space turn, capped at maxAngle degrees, to the bone; its children move too,
    /// so callers must re-read child positions after each call.
    /// </summary>
    static void Aim(Transform bone, Vector3 current, Vector3 desired, float maxAngle)
    {
        if (current.sqrMagnitude < 1e-9f || desired.sqrMagnitude < 1e-9f) return;
        var q = Quaternion.FromToRotation(current, desired);
        bone.rotation = Quaternion.RotateTowards(Quaternion.identity, q, maxAngle) * bone.rotation;
    }
    /// <summary>
    /// Two-bone solve that keeps segment lengths. The bend plane comes from the native middle bone,
    /// or from the current middle bone when the native one lies on the reach line. The end bone's
    /// world rotation is restored afterwards, so only the chain's position changes.
    /// </summary>
    static bool ApplyIK(Limb l, Vector3 goal, float maxAngle)
    {
        Vector3 s = l.A.position, m = l.B.position, e = l.C.position;
        float a = Vector3.Distance(s, m), b = Vector3.Distance(m, e);
        Vector3 d = goal - s;
        if (d.sqrMagnitude < 1e-9f) return false;
        if (!PrecisionRigPolicy.Solve(a, b, d.magnitude, out float clamped, out float x, out float h)) return false;
        d.Normalize();
        Vector3 bend = Vector3.ProjectOnPlane(l.NativeB.position - s, d);
        if (bend.sqrMagnitude < 1e-8f) bend = Vector3.ProjectOnPlane(m - s, d);
        if (bend.sqrMagnitude < 1e-8f) return false;
        // x is the new middle joint's distance along the reach direction and h its perpendicular
        // offset, both from Solve.
        Vector3 newMid = s + d * x + bend.normalized * h;
        Vector3 newEnd = s + d * clamped;
        var endRotation = l.C.rotation;
        Aim(l.A, m - s, newMid - s, maxAngle);
        // C's position is read again here because aiming A has already moved it.
        Aim(l.B, l.C.position - l.B.position, newEnd - l.B.position, maxAngle);
        l.C.rotation = endRotation;
        return true;
    }
    /// <summary>
    /// Unlike ApplyIK, this sets the positions of B and C directly, so the chain may stretch until
    /// the grip lands within 0.005 of desiredFinger. Grip must lie under C. On failure every saved
    /// rotation and local position is restored; error stays infinite when no attempt is made.
    /// </summary>
    static bool ApplyExactGrip(Limb l, Vector3 desiredFinger, out float stretch, out float error)
    {
        stretch = 1f; error = float.PositiveInfinity;
        if (l.Grip == null || !l.Grip.IsChildOf(l.C)) return false;
        Vector3 s = l.A.position, m = l.B.position, e = l.C.position;
        var qa = l.A.rotation; var qb = l.B.rotation; var qc = l.C.rotation;
        var localB = l.B.localPosition; var localC = l.C.localPosition;
        // Offset the wrist target by the wrist-to-grip vector so that the grip point, not the
        // wrist, ends up on the desired point.
        var desiredWrist = desiredFinger - (l.Grip.position - e);
        Vector3 direction = desiredWrist - s;
        if (!ExactGripPolicy.Solve(Vector3.Distance(s, m), Vector3.Distance(m, e), direction.magnitude, out stretch, out float x, out float h)) return false;
        direction /= direction.magnitude;
        Vector3 bend = Vector3.ProjectOnPlane(l.NativeB.position - s, direction);
        if (bend.sqrMagnitude < 1e-8f) bend = Vector3.ProjectOnPlane(m - s, direction);
        // When both hints lie on the line, any perpendicular is used; right replaces up when the
        // direction is within about 18 degrees of vertical.
        if (bend.sqrMagnitude < 1e-8f) bend = Vector3.Cross(direction, Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up);
        Vector3 newElbow = s + direction * x + bend.normalized * h;
        Aim(l.A, m - s, newElbow - s, 180f);
        l.B.position = newElbow;
        Aim(l.B, l.C.position - newElbow, desiredWrist - newElbow, 180f);
        l.C.position = desiredWrist;
        l.C.rotation = qc; // the chain contacts the point; the palm keeps the mixed pose
        error = Vector3.Distance(l.Grip.position, desiredFinger);
        if (!float.IsNaN(error) && !float.IsInfinity(error) && error <= 0.005f) return true;
        l.A.rotation = qa; l.B.localPosition = localB; l.B.rotation = qb; l.C.localPosition = localC; l.C.rotation = qc;
        return false;
    }
    /// <summary>
    /// Hands the unit's DirectHandWeapons back through Restore, if the component exists.
    /// </summary>
    internal void Dispose()
    {
        var direct = unit == null ? null : unit.GetComponent<DirectHandWeapons>();
        if (direct != null) direct.Restore();
    }
    /// <summary>
    /// Passes both arm grip nodes to DirectHandWeapons with the live flag. The first exception
    /// restores that component and stops syncing for good.
    /// </summary>
    internal void SyncDirect()
    {
        if (directDisabled) return;
        var direct = unit.GetComponent<DirectHandWeapons>();
        if (direct == null) return;
        try
        {
            var left = limbs.Find(x => x.Arm && x.Left);
            var right = limbs.Find(x => x.Arm && !x.Left);
            direct.Sync(left == null ? null : left.Grip, right == null ? null : right.Grip, !unit.dead);
        }
        catch (Exception ex)
        {
            directDisabled = true;
            direct.Restore();
            Debug.LogWarning("UMA_DIRECT_WEAPON_SYNC_FALLBACK " + ex.Message);
        }
    }
    /// <summary>
    /// Undoes the previous frame's stretch so that ReachScale always starts from rest lengths.
    /// </summary>
    internal void ResetArmLengths()
    {
        foreach (var l in limbs) if (l.Arm) { l.B.localPosition = l.RestB; l.C.localPosition = l.RestC; }
    }
    /// <summary>
    /// distance is normally the camera distance. Arms are solved below 120 and legs below 65, and
    /// no limb is solved while the unit is dead. Fingers are updated even then, and they return to
    /// rest because their curl angle is 0.
    /// </summary>
    internal void Update(float distance)
    {
        bool live = !unit.dead;
        ResetArmLengths();
        Holdable leftWeapon = Held(true), rightWeapon = Held(false);
        if (live && !placementDisabled)
        {
            try
            {
                var leftLimb = limbs.Find(x => x.Arm && x.Left);
                var rightLimb = limbs.Find(x => x.Arm && !x.Left);
                placement.Update(leftWeapon, rightWeapon, leftLimb == null ? null : leftLimb.Grip, rightLimb == null ? null : rightLimb.Grip);
            }
            catch (Exception ex)
            {
                placementDisabled = true;
                Debug.LogWarning("UMA_PHYSICAL_WEAPON_FALLBACK " + ex.Message);
            }
        }
        if (live && distance < 120f) foreach (var l in limbs)
        {
            if (l.A == null || l.B == null || l.C == null) continue;
            if (!l.Arm && distance >= 65f) continue;
            Vector3 goal = l.NativeEnd.position;
            if (l.Arm)
            {
                // A native weapon hand must touch the weapon's actual grip; the hand is
                // skipped when it has no grip node.
                Holdable w = l.Left ? leftWeapon : rightWeapon;
                var direct = NativeGripAudit.Joint(unit, w, l.Left);
                // An arm without a Hand_Attach node keeps its current pose.
                if (l.Grip == null) continue;
                if (direct != null)
                {
                    NativeGripAudit.Capture(unit, w, l.Left, direct, l.A, l.B, l.C, l.Grip);
                    // The joint's anchor point in world space, which is where the grip must land.
                    var desired = direct.transform.TransformPoint(direct.anchor);
                    float gripBefore = Vector3.Distance(l.Grip.position, desired);
                    bool exact = ApplyExactGrip(l, desired, out float stretch, out float gripAfter);
                    if (!l.ExactReported) { l.ExactReported = true; Debug.Log("UMA_EXACT_GRIP " + unit.unitBlueprint.Entity.Name + " left=" + l.Left + " weapon=" + w.name + " success=" + exact + " stretch=" + stretch + " before=" + gripBefore + " after=" + gripAfter); }
                    // A successful exact grip skips the general solve and its rollback test.
                    if (exact) { UmaQualityDiagnostics.Grip(gripBefore, gripAfter); continue; }
                    // Otherwise the arm falls back to IK, aiming the wrist at the anchor shifted
                    // by the current wrist-to-grip vector.
                    goal = desired - (l.Grip.position - l.C.position);
                }
                else
                {
                    var anchor = Grip(w, l.Left);
                    // No weapon, or a weapon without a hand transform, leaves the arm untouched.
                    if (anchor == null) continue;
                    goal = anchor.position - (l.Grip.position - l.C.position);
                }
            }
            else if (unit.data != null && unit.data.isGrounded)
            {
                Vector3 n = unit.data.groundNormal;
                // Only near-unit normals with y > 0.4, that is slopes under about 66 degrees,
                // adjust the foot.
                if (n.sqrMagnitude > 0.5f && n.y > 0.4f)
                {
                    n.Normalize();
                    float legLength = Vector3.Distance(l.A.position, l.B.position) + Vector3.Distance(l.B.position, l.C.position);
                    // Signed height of the native ankle above the ground plane.
                    float distanceFromGround = Vector3.Dot(goal - unit.data.groundPosition, n);
                    // The sole offset is capped at 18% of leg length; for example, legLength 1 and
                    // SoleOffset 0.25 pass 0.18.
                    goal += n * GroundPolicy.Correction(true, distanceFromGround, Mathf.Min(l.SoleOffset, legLength * .18f), legLength * .3f, legLength * .18f);
                }
            }
            // Evaluate the solve as an atomic candidate: restore this limb if IK makes the
            // error worse, preventing a single bad solve from propagating to the next frame.
            var qa = l.A.rotation; var qb = l.B.rotation; var qc = l.C.rotation;
            // Arms are judged by their grip point and legs by the ankle itself.
            Transform target = l.Arm ? l.Grip : l.C;
            Vector3 desiredTarget = l.Arm ? goal + (target.position - l.C.position) : goal;
            float before = Vector3.Distance(target.position, desiredTarget);
            if (l.Arm)
            {
                float a0 = Vector3.Distance(l.A.position, l.B.position), b0 = Vector3.Distance(l.B.position, l.C.position), d = Vector3.Distance(l.A.position, goal);
                // Both segments are scaled by the same factor. Scaling changes only positions, so
                // the wrist-to-grip offset taken above stays valid.
                float requiredScale = CombatMotionPolicy.ReachScale(a0, b0, d);
                // Preserve the native humerus/forearm proportions by scaling both segments
                // with the same factor.
                l.B.localPosition = l.RestB * requiredScale;
                l.C.localPosition = l.RestC * requiredScale;
                if (!l.Reported) { l.Reported = true; Debug.Log("UMA_GRIP_GEOMETRY " + unit.unitBlueprint.Entity.Name + " left=" + l.Left + " arm=" + (a0 + b0) + " reach=" + d + " stretch=" + requiredScale + " error=" + before); }
            }
            // Legs turn at most 25 degrees per bone per frame, while arms may turn fully.
            ApplyIK(l, goal, l.Arm ? 180f : 25f);
            // A second arm pass recomputes the wrist goal from the grip offset as it stands after
            // the first solve.
            if (l.Arm) { var palm = desiredTarget - (target.position - l.C.position); ApplyIK(l, palm, 180f); }
            float after = Vector3.Distance(target.position, desiredTarget);
            // A worse or non-finite result restores this limb so the bad pose is not carried into
            // the next frame.
            if (!QualityPolicy.Accept(before, after))
            {
                if (l.Arm) { l.B.localPosition = l.RestB; l.C.localPosition = l.RestC; }
                l.A.rotation = qa; l.B.rotation = qb; l.C.rotation = qc;
                after = before;
            }
            if (l.Arm) UmaQualityDiagnostics.Grip(before, after); else UmaQualityDiagnostics.Foot();
        }
        foreach (var f in fingers)
        {
            // The angle is non-zero only while the unit is alive and this hand holds a weapon, or
            // the boxer flag is set; for example, Index_01_ while holding gives 40 degrees.
            float angle = PrecisionRigPolicy.GripAngle(f.Name, live && (f.Left ? leftWeapon : rightWeapon) != null, live && boxer);
            f.Bone.localRotation = f.Rest * Quaternion.AngleAxis(angle, f.Axis);
        }
    }
}
