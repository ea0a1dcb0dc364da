/*
 * Poses the extra bones of an imported rig from the anchor bones of a source skeleton. The
 * constructor sorts the pack's joints into two groups: blended bones, whose world rotation is a
 * weighted slerp between two anchors, and secondary bones, which keep their rest pose plus a
 * bounded spring offset. Construction fails unless there are exactly three blended bones and at
 * least twenty secondary ones. BeforeAnchor runs while anchors are being posed. Update is
 * throttled to an interval that depends on distance. It turns head and hip rotation change into
 * impulses, smooths a speed from hip travel, and layers tail and ear oscillation on the springs.
 * It then runs collision and, under 20 units, weapon avoidance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

internal sealed class ExtraRigMotion
{
    sealed class Aux
    {
        /// <summary>
        /// A and B are anchor indices. OA and OB are the bone's rotation relative to each anchor,
        /// captured at construction.
        /// </summary>
        internal Transform Bone; internal int A, B;
        internal Quaternion OA, OB; internal float Weight;
    }
    sealed class Secondary
    {
        internal Transform Bone; internal Quaternion Rest;
        /// <summary>
        /// Current is the spring offset in Euler degrees. Head makes the bone react to head turns
        /// rather than hip turns.
        /// </summary>
        internal float Limit; internal Vector3 Current;
        internal bool Head; internal string Name;
    }
    readonly List<Aux> aux = new List<Aux>();
    readonly List<Secondary> secondary = new List<Secondary>();
    /// <summary>
    /// The last head and hip rotations are compared with the current ones to get impulses. started
    /// stays false until the first update, so no impulse is taken from an empty previous value.
    /// </summary>
    Transform head, hip; Quaternion lastHead, lastHip; bool started;
    float elapsed, clock = 0f, tailPhase; Vector3 lastHipPosition;
    float speed;
    internal int Count { get { return aux.Count + secondary.Count; } }
    readonly SecondaryCollision collision;
    readonly WeaponClearance weapons;

    internal ExtraRigMotion(UmaModelPack p, Dictionary<string, Transform> nodes,
                            Transform[] source, Transform root, Unit unit)
    {
        var anchors = new Dictionary<string, int>();
        // Maps an anchor's node name to its anchor index. Add throws if two anchors share a name,
        // and the lookups below throw if Head or Hip is missing.
        for (int i = 0; i < p.Anchors.Length; i++) anchors.Add(p.Nodes[p.Anchors[i].Node].Name, i);
        head = source[anchors["Head"]]; hip = source[anchors["Hip"]];
        foreach (var j in p.Joints)
        {
            int node = j.Node;
            string name = p.Nodes[node].Name;
            // Node transforms are keyed as "n" followed by the node index, "_" and the node name.
            Transform target = nodes["n" + node + "_" + name];
            var blend = RigMotionPolicy.Auxiliary.FirstOrDefault(x => x.Name == name);
            if (blend != null)
            {
                int a = anchors[blend.A], b = anchors[blend.B];
                // These offsets are taken relative to the source anchors, so composing them with a
                // posed anchor rotation reproduces the bone's original relationship.
                aux.Add(new Aux { Bone = target, A = a, B = b,
                    OA = Quaternion.Inverse(source[a].rotation) * target.rotation,
                    OB = Quaternion.Inverse(source[b].rotation) * target.rotation,
                    Weight = blend.Weight });
            }
            float limit = RigMotionPolicy.Limit(name);
            // Only bones with a positive limit get a spring. A bone can be both blended and
            // secondary.
            if (limit > 0f)
                secondary.Add(new Secondary { Bone = target, Rest = target.localRotation,
                    Limit = limit, Name = name,
                    Head = name.StartsWith("Sp_He") || name.StartsWith("Ear_") });
        }
        if (aux.Count != 3 || secondary.Count < 20)
            throw new InvalidOperationException("Incomplete extra rig");
        collision = new SecondaryCollision(p, nodes, root, source);
        weapons = new WeaponClearance(unit);
    }

    internal void BeforeAnchor(int i, Transform[] target, Quaternion[] correction)
    {
        // Only blended bones whose second anchor is i are updated, so this must run after anchor
        // i, and after its pair anchor A, has its target rotation.
        foreach (Aux a in aux) if (a.B == i)
            a.Bone.rotation = Quaternion.Slerp(target[a.A].rotation * correction[a.A] * a.OA,
                                               target[a.B].rotation * correction[a.B] * a.OB,
                                               a.Weight);
    }
    static Vector3 Impulse(Quaternion previous, Quaternion current, float dt)
    {
        // A step outside [0.0001, 0.25] seconds yields no impulse, and neither does a turn over 90
        // degrees.
        if (dt < 0.0001f || dt > 0.25f) return Vector3.zero;
        float angle; Vector3 axis;
        (previous * Quaternion.Inverse(current)).ToAngleAxis(out angle, out axis);
        // Converts the angle to a signed angle in the range -180..180 so that direction is kept.
        if (angle > 180f) angle -= 360f;
        if (float.IsNaN(axis.x) || float.IsNaN(angle) || Mathf.Abs(angle) > 90f)
            return Vector3.zero;
        // The result is degrees per second scaled by 0.028 and clamped to ±35. For example, 30°
        // over 0.1 s is 300 °/s, which gives 8.4.
        return axis * Mathf.Clamp(angle / dt * 0.028f, -35f, 35f);
    }
    internal void Update(float dt, float distance, bool alive)
    {
        // A live unit with no time step falls back to the unscaled frame time, capped at 0.05 s.
        if (dt <= 0f && alive) dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        elapsed += dt; float interval = PrecisionRigPolicy.Interval(distance);
        if (elapsed < interval) return;
        // The accumulated time becomes dt, so throttled updates still integrate all the elapsed
        // time.
        dt = elapsed; elapsed = 0f;
        Vector3 headImpulse = Vector3.zero, hipImpulse = Vector3.zero;
        // Impulses are applied only within 80 units; farther away the springs just settle.
        if (started && distance < 80f)
        {
            headImpulse = Impulse(lastHead, head.rotation, dt);
            hipImpulse = Impulse(lastHip, hip.rotation, dt);
        }
        if (started && dt > 1f / 10000f)
        {
            float hipScale = Mathf.Max(0.1f, Mathf.Abs(hip.lossyScale.x));
            // Hip travel per second is divided by 1.8 hip-scale units, so travelling 1.8 scaled
            // units per second counts as full speed.
            speed = CombatMotionPolicy.SmoothSpeed(speed,
                Mathf.Clamp01(Vector3.Distance(hip.position, lastHipPosition) /
                              (dt * hipScale * 1.8f)), dt);
        }
        lastHipPosition = hip.position;
        lastHead = head.rotation; lastHip = hip.rotation; started = true;
        clock += Mathf.Min(dt, 0.25f);
        tailPhase = CombatMotionPolicy.AdvanceTailPhase(tailPhase, speed, dt);
        foreach (Secondary s in secondary)
        {
            // The world-space impulse is expressed in the bone's parent space, to match the local
            // Euler offset.
            Vector3 impulse = s.Bone.parent.InverseTransformDirection(s.Head ? headImpulse : hipImpulse);
            s.Current = new Vector3(RigMotionPolicy.Step(s.Current.x, impulse.x, dt, s.Limit),
                RigMotionPolicy.Step(s.Current.y, impulse.y, dt, s.Limit),
                RigMotionPolicy.Step(s.Current.z, impulse.z, dt, s.Limit));
            s.Current = Vector3.ClampMagnitude(s.Current, s.Limit);
            Vector3 target = s.Current;
            if (alive && distance < 80f)
            {
                if (s.Name.StartsWith("Sp_Hi_Tail"))
                {
                    // Later tail segments lag behind by 0.12 and 0.24 of a cycle, which makes the
                    // swing travel down the tail.
                    float lag = s.Name.EndsWith("_00") ? 0f : s.Name.EndsWith("_01") ? 0.12f : 0.24f;
                    float mix = s.Name.EndsWith("_00") ? 1f : 0.22f;
                    target = target * 0.28f + new Vector3(
                        CombatMotionPolicy.TailAngle(tailPhase, speed, lag, 1),
                        CombatMotionPolicy.TailAngle(tailPhase, speed, lag, 0), 0f) * mix;
                }
                else if (s.Name.StartsWith("Sp_He_Ear") || s.Name.StartsWith("Ear_"))
                {
                    float phase = s.Name.Contains("_L_") ? 0f : 0.21f;
                    float mix = s.Name.EndsWith("_00") ? 1f : 0.45f;
                    target += new Vector3(CombatMotionPolicy.Ear(clock, speed, phase), 0f,
                        CombatMotionPolicy.Ear(clock, speed, phase + 0.25f) * 0.5f) * mix;
                }
            }
            // The final angle limit is 27° for tails and 15° for names containing "Ear". Other
            // bones use their own limit.
            Vector3 bounded = Vector3.ClampMagnitude(target,
                s.Name.StartsWith("Sp_Hi_Tail") ? 27f : s.Name.Contains("Ear") ? 15f : s.Limit);
            // The offset is applied on top of the rest pose recorded at construction.
            s.Bone.localRotation = Quaternion.Euler(bounded) * s.Rest;
        }
        collision.Update(distance);
        if (alive && distance < 20f)
        {
            weapons.Refresh();
            collision.AvoidWeapons(weapons);
        }
    }
}
