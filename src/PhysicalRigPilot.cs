/*
 * Fits the physics rig of one unit type, picked by a hard-coded blueprint name, to a replacement
 * model while the game is in placement. It resizes and moves the unit's eleven rigidbodies,
 * re-anchors their ten joints, and refits the head sphere, base height and two held weapons to the
 * model's node positions, then checks the result and rolls back on failure. The constructor
 * records model and native transforms and measures the face mesh. TryFit is polled and throttled,
 * and it waits through a chain of readiness gates before it claims a static flag. Snapshots taken
 * before any change let Restore undo the fit, and Dispose calls Restore only while the bodies are
 * kinematic or the unit is inactive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using GameState = Landfall.TABS.GameState;

internal sealed class PhysicalRigPilot {
    /// <summary>
    /// Configure sets enabled from a marker file. The first instance that starts fitting sets
    /// claimed, and nothing here clears it, so other units stay untouched even if that fit rolls
    /// back.
    /// </summary>
    static bool enabled, claimed;
    internal static bool EnabledFor(Unit u) { return enabled && u != null && u.unitBlueprint.Entity.Name == "Oguri Cap"; }
    /// <summary>
    /// This must run before any TryFit call. The pilot is enabled only when the marker file exists
    /// directly under root.
    /// </summary>
    internal static void Configure(string root) { enabled = File.Exists(Path.Combine(root, "physics_fit_pilot.enable")); if (enabled) Debug.LogWarning("UMA_PHYSICS_PILOT_OPT_IN only Oguri Cap, placement and kinematic bodies"); }
    readonly Unit unit;
    readonly Dictionary<string, Transform> modelNodes = new Dictionary<string, Transform>(), native = new Dictionary<string, Transform>();
    readonly HashSet<string> gates = new HashSet<string>();
    /// <summary>
    /// TryFit fills both lists just before it mutates anything, and Restore replays and then clears
    /// them.
    /// </summary>
    readonly List<Pose> snapshots = new List<Pose>();
    readonly List<Anchor> anchors = new List<Anchor>();
    SphereCollider headSphere;
    Vector3 oldCenter, faceLocal;
    /// <summary>
    /// retry holds the unscaled time before which TryFit returns false at once.
    /// </summary>
    float oldRadius, oldBaseHeight, faceRadius, retry;
    /// <summary>
    /// savedHead and savedHeight stop Restore from writing default zeros when a failure happens
    /// before the originals are captured. attempted blocks any further try after a rejection or a
    /// fit.
    /// </summary>
    bool savedHeight, savedHead, attempted, applied;
    internal bool Applied { get { return applied; } }
    internal Vector3 HipPosition { get { return modelNodes["Hip"].position; } }
    /// <summary>
    /// The private field is read by reflection. If the field is absent this is null, and Placement
    /// then always returns false.
    /// </summary>
    static readonly FieldInfo stateField = typeof(DataHandler).GetField("m_gameStateManager", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Each row lists the body under Rigidbodies, the model node that body is moved to, the node
    /// used as its joint anchor and segment start, and the segment end. For example, the Torso body
    /// goes to Chest, is jointed at Chest and is scaled by the Chest to Neck length.
    /// </summary>
    static readonly string[][] map = new[] {
        new[]{"Hip","Hip","Hip","Chest"}, new[]{"Torso","Chest","Chest","Neck"}, new[]{"Head","Neck","Neck","Head"},
        new[]{"Arm_Left","Arm_L","Arm_L","Elbow_L"}, new[]{"Elbow_Left","Hand_Attach_L","Elbow_L","Wrist_L"},
        new[]{"Arm_Right","Arm_R","Arm_R","Elbow_R"}, new[]{"Elbow_Right","Hand_Attach_R","Elbow_R","Wrist_R"},
        new[]{"Leg_Left","Thigh_L","Thigh_L","Knee_L"}, new[]{"Knee_Left","Knee_L","Knee_L","Ankle_L"},
        new[]{"Leg_Right","Thigh_R","Thigh_R","Knee_R"}, new[]{"Knee_Right","Knee_R","Knee_R","Ankle_R"}
    };
    internal PhysicalRigPilot(Unit u, UmaModelPack p, Transform[] source, Transform[] targets, Dictionary<string, Transform> nodes, Transform model) {
        unit = u;
        // source, targets and p.Anchors share indices. modelNodes holds replacement-model
        // transforms and native holds the original-rig transforms, both keyed by node name.
        for (int i = 0; i < p.Anchors.Length; i++) { string name = p.Nodes[p.Anchors[i].Node].Name; modelNodes[name] = source[i]; native[name] = targets[i]; }
        for (int i = 0; i < p.Nodes.Length; i++) {
            string name = p.Nodes[i].Name;
            // Hand attach nodes are not anchors, so they come from nodes under the key "n" + index
            // + "_" + name. Node 12 named Hand_Attach_L becomes "n12_Hand_Attach_L", and a missing
            // key throws.
            if (name == "Hand_Attach_L" || name == "Hand_Attach_R") modelNodes[name] = nodes["n" + i + "_" + name];
        }
        // First throws if no mesh sits on a node whose name starts with M_Face. The loops below
        // walk Positions in steps of three.
        var mesh = p.Meshes.First(m => p.Nodes[m.Node].Name.StartsWith("M_Face", StringComparison.Ordinal));
        Bounds bounds = new Bounds(UmaVisualTemplate.V(mesh.Positions, 0), Vector3.zero);
        for (int i = 3; i < mesh.Positions.Length; i += 3) bounds.Encapsulate(UmaVisualTemplate.V(mesh.Positions, i));
        // The bounds centre goes from model space to world and then into the Head node's local
        // space, so the face point can be recovered from that node later.
        faceLocal = modelNodes["Head"].InverseTransformPoint(model.TransformPoint(bounds.center));
        float r = 0; for (int i = 0; i < mesh.Positions.Length; i += 3) r = Mathf.Max(r, Vector3.Distance(UmaVisualTemplate.V(mesh.Positions, i), bounds.center));
        // The radius is the largest vertex distance from the centre in model units, turned into
        // world units using only the x component of the model's scale.
        faceRadius = r * Mathf.Abs(model.lossyScale.x);
    }
    bool Placement() {
        DataHandler h = unit.data; if (h == null || stateField == null) return false;
        var gsm = stateField.GetValue(h) as GameState.GameStateManager;
        return gsm != null && gsm.GameState == GameState.GameState.PlacementState;
    }
    /// <summary>
    /// Checking the sum catches any NaN or infinite component. Very large finite components that
    /// overflow are also rejected.
    /// </summary>
    static bool Finite(Vector3 p) { return !float.IsNaN(p.x+p.y+p.z) && !float.IsInfinity(p.x+p.y+p.z); }
    /// <summary>
    /// Both the transform and the Rigidbody are set so they agree. The exception sends TryFit into
    /// its rollback.
    /// </summary>
    static void SetPos(Rigidbody b, Vector3 p) { if (!Finite(p)) throw new InvalidDataException("nonfinite body pose"); b.transform.position = p; b.position = p; }
    /// <summary>
    /// Auto-configure is turned off first so Unity keeps the written connectedAnchor. Both anchors
    /// map the same world point, so the joint starts with zero separation. connectedBody must not
    /// be null.
    /// </summary>
    static void SetJoint(Joint j, Vector3 p) { j.autoConfigureConnectedAnchor = false; j.anchor = j.transform.InverseTransformPoint(p); j.connectedAnchor = j.connectedBody.transform.InverseTransformPoint(p); }
    /// <summary>
    /// Error is the world distance between the two anchor points, which is zero right after
    /// SetJoint if nothing has moved since.
    /// </summary>
    static float Error(Joint j) { return Vector3.Distance(j.transform.TransformPoint(j.anchor), j.connectedBody.transform.TransformPoint(j.connectedAnchor)); }
    static bool Supported(Collider c) { return c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (c is MeshCollider && ((MeshCollider)c).convex); }
    /// <summary>
    /// Penetration returns the deepest overlap between the head sphere and any enabled, active,
    /// non-trigger, supported collider on the weapon, or 0 if none overlaps.
    /// </summary>
    float Penetration(Holdable h) {
        float worst = 0; Vector3 d; float dist;
        foreach (Collider c in h.GetComponentsInChildren<Collider>(true))
            if (c != null && !c.isTrigger && c.enabled && c.gameObject.activeInHierarchy && Supported(c) &&
                Physics.ComputePenetration(headSphere, headSphere.transform.position, headSphere.transform.rotation, c, c.transform.position, c.transform.rotation, out d, out dist))
                worst = Mathf.Max(worst, dist);
        return worst;
    }
    /// <summary>
    /// Scale is set from baseScale, not multiplied, so the retry at 80% replaces the first fit
    /// instead of compounding it. For example, with factor 0.5, unit parent scale, no rotation and
    /// an old anchor at (0,0.4,0), align is (0,0.2,0), so the body lands 0.2 below the grip and the
    /// anchor sits exactly on it.
    /// </summary>
    void FitWeapon(Rigidbody rb, ConfigurableJoint j, Vector3 grip, float factor, Vector3 baseScale, Vector3 oldLocalAnchor) {
        rb.transform.localScale = baseScale * factor;
        Vector3 align = rb.transform.TransformPoint(oldLocalAnchor) - rb.transform.position;
        SetPos(rb, grip - align); SetJoint(j, grip);
    }
    /// <summary>
    /// Each distinct reason is logged once, because HashSet.Add is false for repeats. Wait always
    /// returns false so callers can return it directly.
    /// </summary>
    bool Wait(string reason) { if (gates.Add(reason)) Debug.Log("UMA_PHYSICS_PILOT_WAIT " + reason); return false; }
    internal bool TryFit() {
        if (!enabled || claimed || attempted || unit.dead || unit.unitBlueprint.Entity.Name != "Oguri Cap" || Time.unscaledTime < retry) return false;
        // retry is set before the gates, so waits are also limited to one check per 0.2 seconds.
        retry = Time.unscaledTime + 0.2f;
        if (!Placement()) return Wait("placement state not ready");
        // Silent returns do not set attempted, so the fit is tried again later.
        Transform root = unit.transform.Find("Rigidbodies"); if (root == null) return false;
        Dictionary<string, Rigidbody> bodies = new Dictionary<string, Rigidbody>();
        foreach (string[] d in map) { Transform t = root.Find(d[0]); Rigidbody r = t == null ? null : t.GetComponent<Rigidbody>(); if (r == null) return false; bodies.Add(d[0], r); }
        Rigidbody[] actual = root.GetComponentsInChildren<Rigidbody>(true);
        // The count includes inactive bodies and the root itself, so any body beyond the eleven
        // mapped ones blocks the fit.
        if (actual.Length != 11) return Wait("unexpected body count " + actual.Length);
        Joint[] bodyJoints = bodies.Values.SelectMany(b => b.GetComponents<Joint>()).Where(j => j.connectedBody != null).ToArray();
        // Exactly ten ConfigurableJoints must link mapped bodies only.
        if (bodyJoints.Length != 10 || bodyJoints.Any(j => !(j is ConfigurableJoint) || !bodies.Values.Contains(j.connectedBody))) return Wait("unexpected body joint graph " + bodyJoints.Length);
        HoldingHandler h = unit.holdingHandler; if (h == null) return false;
        Holdable left = h.leftObject, right = h.rightObject;
        if (left == null || right == null || left == right || !left.held || !right.held) return Wait("two held weapons not ready");
        // The left hand must hold something named with Shield and the right with Sword, compared
        // case-insensitively.
        if (left.name.IndexOf("Shield", StringComparison.OrdinalIgnoreCase) < 0 || right.name.IndexOf("Sword", StringComparison.OrdinalIgnoreCase) < 0) return Wait("sword shield identity " + left.name + " / " + right.name);
        ConfigurableJoint leftGrip = NativeGripAudit.Joint(unit, left, true), rightGrip = NativeGripAudit.Joint(unit, right, false);
        Rigidbody leftBody = left.GetComponent<Rigidbody>(), rightBody = right.GetComponent<Rigidbody>();
        if (leftGrip == null || rightGrip == null || leftBody == null || rightBody == null || leftGrip.connectedBody != bodies["Elbow_Left"] || rightGrip.connectedBody != bodies["Elbow_Right"]) return Wait("native grip joints not ready or not connected to expected hands");
        bool allKinematic = bodies.Values.All(b => b.isKinematic) && leftBody.isKinematic && rightBody.isKinematic;
        // placement is passed as true because it was checked above. Any failed condition logs the
        // kinematic reason.
        if (!PhysicsPilotPolicy.CanApply(enabled, unit.unitBlueprint.Entity.Name, true, allKinematic, bodies.Count, bodyJoints.Length, 2)) return Wait("not all rigidbodies kinematic");
        Dictionary<string, float> factors = new Dictionary<string, float>();
        foreach (string[] s in map) {
            // For example, a model segment of 0.3 and a native one of 0.4 give a factor of 0.75.
            float target = Vector3.Distance(modelNodes[s[2]].position, modelNodes[s[3]].position), original = Vector3.Distance(native[s[2]].position, native[s[3]].position), factor = PhysicsPilotPolicy.BodyScale(target, original);
            // This rejection is final for this instance, but claimed is not set, so other units
            // may still try.
            if (float.IsNaN(factor)) { attempted = true; Debug.LogWarning("UMA_PHYSICS_PILOT_REJECT invalid segment " + s[0]); return false; }
            factors[s[0]] = factor;
        }
        headSphere = bodies["Head"].GetComponentsInChildren<SphereCollider>(true).FirstOrDefault(c => c.attachedRigidbody == bodies["Head"] && c.name == "Collider" && !c.isTrigger);
        // This returns without setting attempted, so the fit is retried.
        if (headSphere == null || !headSphere.enabled || !modelNodes.ContainsKey("Hand_Attach_L") || !modelNodes.ContainsKey("Hand_Attach_R")) return false;
        // Both flags are set before the first mutation, so even a rollback ends all further tries.
        attempted = true; claimed = true;
        try {
            // Weapon bodies are included so Restore also puts the weapons back.
            foreach (Rigidbody b in bodies.Values.Concat(new[]{leftBody, rightBody})) snapshots.Add(new Pose(b));
            foreach (Joint j in bodyJoints.Concat(new Joint[]{leftGrip, rightGrip})) anchors.Add(new Anchor(j));
            oldCenter = headSphere.center; oldRadius = headSphere.radius; savedHead = true;
            oldBaseHeight = unit.data.baseHeight; savedHeight = true;
            // Grip targets are captured before anything moves.
            Vector3 leftGripOld = modelNodes["Hand_Attach_L"].position, rightGripOld = modelNodes["Hand_Attach_R"].position;
            Vector3 leftScale = leftBody.transform.localScale, rightScale = rightBody.transform.localScale;
            Vector3 leftOldAnchor = leftGrip.anchor, rightOldAnchor = rightGrip.anchor;
            // The weapon factor is the mean of the upper and lower arm factors, clamped to
            // 0.35–0.75. For example, 0.6 and 0.8 give 0.7, while 0.9 and 1.0 give 0.75.
            float leftFactor = Mathf.Clamp((factors["Arm_Left"] + factors["Elbow_Left"]) * 0.5f, 0.35f, 0.75f);
            float rightFactor = Mathf.Clamp((factors["Arm_Right"] + factors["Elbow_Right"]) * 0.5f, 0.35f, 0.75f);
            Vector3 oldHip = bodies["Hip"].position;
            foreach (string[] s in map) {
                Rigidbody b = bodies[s[0]]; b.transform.localScale = b.transform.localScale * factors[s[0]]; SetPos(b, modelNodes[s[1]].position);
            }
            // Each joint takes its row from its own body's name and is anchored at that row's
            // third column.
            foreach (Joint j in bodyJoints) {
                string name = j.GetComponent<Rigidbody>().name;
                var row = map.First(s => s[0] == name);
                SetJoint(j, modelNodes[row[2]].position);
            }
            Vector3 face = modelNodes["Head"].TransformPoint(faceLocal);
            headSphere.center = headSphere.transform.InverseTransformPoint(face);
            Vector3 lossy = headSphere.transform.lossyScale;
            // A sphere collider scales by its largest absolute axis, so the world radius is
            // divided by that axis. The 0.0001 floor prevents division by zero.
            headSphere.radius = faceRadius / Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(lossy.x), Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z))));
            // For example, with a base of 1.0 and a hip drop of 0.25, the new base is 0.75,
            // floored at 0.1.
            unit.data.baseHeight = Mathf.Max(0.1f, oldBaseHeight + Vector3.Dot(bodies["Hip"].position - oldHip, Vector3.up));
            FitWeapon(leftBody, leftGrip, leftGripOld, leftFactor, leftScale, leftOldAnchor);
            FitWeapon(rightBody, rightGrip, rightGripOld, rightFactor, rightScale, rightOldAnchor);
            // This sync lets ComputePenetration see the moved colliders.
            Physics.SyncTransforms();
            float overlap = Mathf.Max(Penetration(left), Penetration(right));
            // Only one shrink to 80% is tried. Any overlap still above 0.005 then fails Accept.
            if (overlap > 0.005f) {
                FitWeapon(leftBody, leftGrip, leftGripOld, leftFactor * 0.8f, leftScale, leftOldAnchor);
                FitWeapon(rightBody, rightGrip, rightGripOld, rightFactor * 0.8f, rightScale, rightOldAnchor);
                Physics.SyncTransforms();
                overlap = Mathf.Max(Penetration(left), Penetration(right));
            }
            // joint is the worst body-joint anchor gap. grip is the farther distance from a grip
            // anchor to its hand attach target.
            float joint = bodyJoints.Max(j => Error(j)), grip = Mathf.Max(Vector3.Distance(leftGrip.transform.TransformPoint(leftGrip.anchor), leftGripOld), Vector3.Distance(rightGrip.transform.TransformPoint(rightGrip.anchor), rightGripOld));
            if (!PhysicsPilotPolicy.Accept(joint, grip, overlap)) throw new InvalidOperationException("geometry gate joint=" + joint + " grip=" + grip + " head penetration=" + overlap);
            applied = true; Debug.Log("UMA_PHYSICS_PILOT_APPLIED Oguri Cap joint=" + joint + " grip=" + grip + " headPenetration=" + overlap + " (placement only; battle unverified)"); return true;
        } catch (Exception ex) {
            // The catch also covers SetPos throws and missing keys. attempted and claimed stay
            // true.
            Restore(); Debug.LogWarning("UMA_PHYSICS_PILOT_ROLLBACK " + ex.Message); return false;
        }
    }
    void Restore() {
        // Anchors are written after the poses are restored.
        foreach (Pose p in snapshots) p.Restore();
        if (savedHead && headSphere != null) { headSphere.center = oldCenter; headSphere.radius = oldRadius; }
        if (savedHeight && unit != null && unit.data != null) unit.data.baseHeight = oldBaseHeight;
        foreach (Anchor a in anchors) a.Restore();
        // Clearing the lists makes a second Restore a no-op for poses and anchors.
        Physics.SyncTransforms(); snapshots.Clear(); anchors.Clear(); applied = false;
    }
    internal void Dispose() {
        if (!applied) return;
        // A placement command must never teleport a Rigidbody out from under Unity physics.
        // On live battle dispose also do not toggle kinematic; restore is safe only while
        // every fitted body remains placement-kinematic.
        if (!unit.gameObject.activeInHierarchy || snapshots.All(p => p.Body == null || p.Body.isKinematic)) Restore();
        else Debug.LogWarning("UMA_PHYSICS_PILOT_DISPOSE dynamic body: no teleport; restart test session before reuse");
    }
    /// <summary>
    /// Pose stores local values and restores scale before position. It then copies the transform's
    /// world pose into the Rigidbody, and a destroyed body is skipped.
    /// </summary>
    sealed class Pose { internal Rigidbody Body; internal Vector3 Pos, Scale; internal Quaternion Rot; internal Pose(Rigidbody b) { Body = b; Pos = b.transform.localPosition; Scale = b.transform.localScale; Rot = b.transform.localRotation; } internal void Restore() { if (Body == null) return; Transform t = Body.transform; t.localScale = Scale; t.localPosition = Pos; t.localRotation = Rot; Body.position = t.position; Body.rotation = t.rotation; } }
    /// <summary>
    /// Auto-configure is disabled while the anchors are written, so Unity does not recompute them,
    /// and the saved flag is reapplied last.
    /// </summary>
    sealed class Anchor { internal Joint Joint; internal Vector3 A, B; internal bool Auto; internal Anchor(Joint j) { Joint = j; A = j.anchor; B = j.connectedAnchor; Auto = j.autoConfigureConnectedAnchor; } internal void Restore() { if (Joint == null) return; Joint.autoConfigureConnectedAnchor = false; Joint.anchor = A; Joint.connectedAnchor = B; Joint.autoConfigureConnectedAnchor = Auto; } }
}

public static class PhysicsPilotPolicy {
    public static bool CanApply(bool enabled, string role, bool placement, bool kinematic, int bodies, int joints, int weapons) {
        // The counts must match exactly: eleven bodies, ten joints and two weapons.
        return enabled && role == "Oguri Cap" && placement && kinematic && bodies == 11 && joints == 10 && weapons == 2;
    }
    public static float BodyScale(float target, float original) {
        // Lengths at or below 0.0001 give NaN, and so do ratios outside 0.08–4. For example, 0.02
        // / 0.4 = 0.05 is rejected.
        if (target <= .0001f || original <= .0001f || float.IsNaN(target + original) || float.IsInfinity(target + original)) return float.NaN;
        float f = target / original;
        return f >= .08f && f <= 4f ? f : float.NaN;
    }
    public static bool Accept(float joint, float grip, float penetration) {
        // The limits are in world units: 0.015 for the joint gap, 0.015 for the grip gap and 0.005
        // for head penetration.
        return !float.IsNaN(joint + grip + penetration) && !float.IsInfinity(joint + grip + penetration) && joint <= .015f && grip <= .015f && penetration <= .005f && joint >= 0 && grip >= 0 && penetration >= 0;
    }
}
