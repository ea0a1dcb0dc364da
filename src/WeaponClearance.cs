/*
 * Keeps a bone's tip out of the solid colliders on held weapons. Refresh rebuilds up to eight
 * supported colliders at most every 0.25 s, and only when the held pair changes, so Correct sees
 * nothing until Refresh has run. Correct rotates the bone, limited by maxAngle, to push the tip
 * outward. It keeps the rotation only when clearance grows and counts that with
 * UmaQualityDiagnostics.Collision.
 */
using System.Linq;
using Landfall.TABS;
using UnityEngine;
internal sealed class WeaponClearance {
    private readonly Unit unit;
    private Holdable left,right;
    private Collider[] colliders=new Collider[0];
    private float nextRefresh;
    internal WeaponClearance(Unit u) { unit = u; }
    /// <summary>
    /// Collider.ClosestPoint supports only box, sphere, capsule and convex mesh colliders.
    /// </summary>
    private static bool Supported(Collider c) { return c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (c is MeshCollider && ((MeshCollider)c).convex); }
    internal void Refresh() {
        if (Time.unscaledTime < nextRefresh) return; nextRefresh=Time.unscaledTime+0.25f;
        var h=unit.holdingHandler; Holdable l=h==null?null:h.leftObject, r=h==null?null:h.rightObject;
        if(l!=null && !l.held)l=null;
        if(r!=null && !r.held)r=null;
        if(l==left&&r==right)return; left=l;right=r;
        // Distinct stops a two-handed weapon from being scanned twice.
        colliders = new Holdable[]{left,right}.Where(x=>x!=null).Distinct().SelectMany(x=>x.GetComponentsInChildren<Collider>(true)).Where(x=>x!=null && !x.isTrigger && Supported(x)).Distinct().Take(8).ToArray();
    }
    /// <summary>
    /// When the point lies inside the collider, ClosestPoint returns the point itself, so the
    /// bounds are used instead. Example: extents (1,1,1) and offset (0.9,0.2,0) give lx=0.1, which
    /// is smallest, so outward is right and the result is -0.1.
    /// </summary>
    private static float Clearance(Collider c,Vector3 p,out Vector3 outward){
        Vector3 n=c.ClosestPoint(p);outward=p-n;float d=outward.magnitude;
        if(d>.00001f){outward/=d;return d;}
        Bounds b=c.bounds;Vector3 o=p-b.center,e=b.extents;
        float lx=e.x-Mathf.Abs(o.x),ly=e.y-Mathf.Abs(o.y),lz=e.z-Mathf.Abs(o.z);
        if(lx<=ly&&lx<=lz){outward=o.x>=0?Vector3.right:Vector3.left;return -Mathf.Max(0,lx);}
        if(ly<=lz){outward=o.y>=0?Vector3.up:Vector3.down;return -Mathf.Max(0,ly);}
        outward=o.z>=0?Vector3.forward:Vector3.back;return -Mathf.Max(0,lz);
    }
    internal void Correct(Transform bone,Transform tip,float maxAngle){
        if(bone==null||tip==null)return;
        // The radius is 1.2% of the bone's x scale, clamped to 0.004–0.04; a scale of 1 gives
        // 0.012.
        float r=Mathf.Clamp(Mathf.Abs(bone.lossyScale.x)*.012f,.004f,.04f);
        foreach(var c in colliders){
            // The cheap bounds test skips colliders farther away than r.
            if(c==null||!c.enabled||!c.gameObject.activeInHierarchy||c.bounds.SqrDistance(tip.position)>r*r)continue;
            Vector3 nearestOutward, afterOutward; float before=Clearance(c,tip.position,out nearestOutward);
            if(before>=r)continue;
            // The push is capped at 40% of the bone-to-tip length to limit the swing.
            Vector3 cur=tip.position-bone.position, push=cur+nearestOutward*Mathf.Min(r-before,cur.magnitude*.4f);
            if(!(cur.sqrMagnitude<1e-8f)&&!(push.sqrMagnitude<1e-8f)){
                Quaternion old=bone.rotation;
                // RotateTowards from identity caps the world-space turn at maxAngle degrees.
                bone.rotation=Quaternion.RotateTowards(Quaternion.identity,Quaternion.FromToRotation(cur,push),maxAngle)*old;
                float after=Clearance(c,tip.position,out afterOutward);
                // Without a real gain, the bone returns to its old rotation.
                if(after<=before+.00001f)bone.rotation=old;else UmaQualityDiagnostics.Collision();
            }
        }
    }
}
