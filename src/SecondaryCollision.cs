/*
 * Builds simple collision for secondary bones and pushes them back out at runtime. The constructor
 * fits one capsule to the face mesh bounds at the head, and others along the hip–chest and
 * thigh–knee bones. It then makes one link for each hair, skirt or tail joint whose bone has a
 * child tip. Update rotates each link's bone by a limited angle so its tip leaves the capsule it
 * penetrates most. The rotation is undone when QualityPolicy.Accept rejects the resulting
 * distance. AvoidWeapons gives the same bone/tip pairs to a WeaponClearance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal sealed class SecondaryCollision
{
    private readonly List<Link> links = new List<Link>();

    internal int Count { get { return links.Count; } }

    internal SecondaryCollision(UmaModelPack p, Dictionary<string, Transform> nodes, Transform root, Transform[] source)
    {
        var anchors = new Dictionary<string, Transform>();
        // Anchor i is paired with source[i] by index and keyed by its node's name. A duplicate
        // name makes Add throw, and each later lookup throws if its anchor name is absent.
        for (int i = 0; i < p.Anchors.Length; i++) anchors.Add(p.Nodes[p.Anchors[i].Node].Name, source[i]);
        var head = anchors["Head"];
        // First throws when no mesh node name starts with M_Face, so the whole build fails.
        var face = p.Meshes.First(m => p.Nodes[m.Node].Name.StartsWith("M_Face"));
        var min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        var max = -min;
        // Walks the flat position array in steps of three to get the face mesh's bounding box in
        // mesh space.
        for (int i = 0; i < face.Positions.Length; i += 3)
        {
            var v = UmaVisualTemplate.V(face.Positions, i);
            min = Vector3.Min(min, v);
            max = Vector3.Max(max, v);
        }
        // The box centre goes to world space through root and then into head-local space, so the
        // sphere follows head animation.
        var centre = head.InverseTransformPoint(root.TransformPoint((min + max) * 0.5f));
        float scale = Mathf.Abs(root.lossyScale.x);
        // Both ends sit at the same head-local point, which makes a sphere. Its radius is 0.42 of
        // the narrower of box width and depth, times root scale. A width of 0.2 and depth of 0.25
        // at scale 1 gives 0.084.
        var headCapsule = new Capsule { A = head, B = head, OffsetA = centre, OffsetB = centre, Radius = Mathf.Min(max.x - min.x, max.z - min.z) * 0.42f * scale };
        var body = Segment(anchors["Hip"], anchors["Chest"], 0.42f);
        var leftLeg = Segment(anchors["Thigh_L"], anchors["Knee_L"], 0.27f);
        var rightLeg = Segment(anchors["Thigh_R"], anchors["Knee_R"], 0.27f);
        // The body capsule instance is shared by the hair and tail sets, and both leg capsules by
        // the skirt and tail sets.
        var hair = new[] { headCapsule, body };
        var skirt = new[] { leftLeg, rightLeg };
        var tail = new[] { body, leftLeg, rightLeg };
        foreach (var joint in p.Joints)
        {
            int node = joint.Node;
            string name = p.Nodes[node].Name;
            // The name prefix picks the capsule set; joints matching none of the three prefixes
            // get no link.
            var against = name.StartsWith("Sp_He_Hair") ? hair : name.StartsWith("Sp_Hi_MSkirt") ? skirt : name.StartsWith("Sp_Hi_Tail") ? tail : null;
            if (against == null) continue;
            var bone = nodes["n" + node + "_" + name];
            Transform tip = null;
            float best = 0f;
            // The tip is the farthest child. Children closer than a squared distance of 1e-6 are
            // ignored, and bones with no other child are skipped.
            for (int i = 0; i < bone.childCount; i++)
            {
                var child = bone.GetChild(i);
                float sq = (child.position - bone.position).sqrMagnitude;
                if (sq > best && sq > 1e-6f) { tip = child; best = sq; }
            }
            if (tip == null) continue;
            // The allowance is how deep the tip already sits inside each capsule at bind time,
            // plus 0.003 times scale. Radius 0.05 with the tip 0.03 from the axis gives 0.023; a
            // tip outside gives just the 0.003 slack.
            var allowed = against.Select(c => Mathf.Max(0f, c.Radius - Vector3.Distance(tip.position, Closest(c, tip.position))) + 0.003f * scale).ToArray();
            // MaxAngle is degrees of correction per Update call: 7 for skirt joints, 10 for the
            // rest.
            links.Add(new Link { Bone = bone, Tip = tip, Against = against, Allowed = allowed, MaxAngle = name.StartsWith("Sp_Hi_MSkirt") ? 7f : 10f });
        }
    }

    private static Capsule Segment(Transform a, Transform b, float ratio)
    {
        // Radius scales with the bind-time bone length; a ratio of 0.27 on a 0.4 segment gives
        // 0.108.
        return new Capsule { A = a, B = b, Radius = Vector3.Distance(a.position, b.position) * ratio };
    }

    private static Vector3 Closest(Capsule c, Vector3 point)
    {
        // Ends are read from the live transforms each call. For the head sphere both are the same
        // point, so the result is always the centre.
        var a = c.P;
        var b = c.Q;
        float t = QualityPolicy.SegmentT(point.x, point.y, point.z, a.x, a.y, a.z, b.x, b.y, b.z);
        return Vector3.Lerp(a, b, t);
    }

    internal void AvoidWeapons(WeaponClearance weapons)
    {
        // Each link is handed on with a limit of 6.
        foreach (var link in links) weapons.Correct(link.Bone, link.Tip, 6f);
    }

    internal void Update(float distance)
    {
        // Links are left uncorrected when distance is above 45.
        if (distance > 45f) return;
        foreach (var link in links)
        {
            var tip = link.Tip.position;
            float depth = 0f;
            Capsule hit = null;
            var contact = Vector3.zero;
            // Keeps the capsule with the greatest penetration and its closest point; ties keep the
            // earlier capsule.
            for (int i = 0; i < link.Against.Length; i++)
            {
                var capsule = link.Against[i];
                var point = Closest(capsule, tip);
                float penetration = QualityPolicy.Penetration(capsule.Radius, Vector3.Distance(point, tip), link.Allowed[i]);
                if (penetration > depth) { depth = penetration; hit = capsule; contact = point; }
            }
            if (hit == null || depth < 1e-5f) continue;
            var push = tip - contact;
            // A tip lying exactly on the capsule axis has no push direction, so it is left alone.
            if (push.sqrMagnitude < 1e-9f) continue;
            var from = tip - link.Bone.position;
            // The target is the tip moved out by the penetration depth along the axis-to-tip
            // direction, measured from the bone origin.
            var to = tip + push.normalized * depth - link.Bone.position;
            if (from.sqrMagnitude < 1e-9f || to.sqrMagnitude < 1e-9f) continue;
            var before = link.Bone.rotation;
            float oldDistance = Vector3.Distance(tip, contact);
            // The world-space rotation from the current tip to the target is capped at MaxAngle
            // degrees. It is multiplied on the left so it applies in world space on top of the
            // current rotation.
            link.Bone.rotation = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(from, to), link.MaxAngle) * before;
            // The tip position is re-read because rotating the bone moved its child.
            float newDistance = Vector3.Distance(link.Tip.position, Closest(hit, link.Tip.position));
            // Distances are negated before the comparison; a rejected step restores the saved
            // rotation, and an accepted one is counted.
            if (!QualityPolicy.Accept(-oldDistance, -newDistance)) link.Bone.rotation = before;
            else UmaQualityDiagnostics.Collision();
        }
    }

    /// <summary>
    /// Each end is an offset in its transform's local space, so P and Q follow animation. Radius is
    /// fixed when the capsule is built.
    /// </summary>
    private sealed class Capsule
    {
        internal Transform A;
        internal Transform B;
        internal Vector3 OffsetA;
        internal Vector3 OffsetB;
        internal float Radius;
        internal Vector3 P { get { return A.TransformPoint(OffsetA); } }
        internal Vector3 Q { get { return B.TransformPoint(OffsetB); } }
    }

    /// <summary>
    /// One corrected bone: Allowed[i] holds the bind-time allowance for Against[i].
    /// </summary>
    private sealed class Link
    {
        internal Transform Bone;
        internal Transform Tip;
        internal Capsule[] Against;
        internal float[] Allowed;
        internal float MaxAngle;
    }
}
