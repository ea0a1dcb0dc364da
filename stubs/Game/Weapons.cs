// Stand-in for the game's weapons and hands (game): holdables, the holding handler, weapon components and the weapon prefabs.
using System;
using Landfall.TABS;
using UnityEngine;

[Serializable]
public class HoldableData
{
    public Transform leftHand, rightHand;
    internal HoldableData(Transform left, Transform right) { leftHand = left; rightHand = right; }
}

public class Holdable : MonoBehaviour
{
    public bool held;
    public HoldableData holdableData;
    public GameObject hl, hr;
    internal Transform Grip(bool left)
    {
        Transform t = holdableData == null ? null : left ? holdableData.leftHand : holdableData.rightHand;
        GameObject g = left ? hl : hr;
        return t != null ? t : g != null ? g.transform : null;
    }
}

public class HoldingHandler : MonoBehaviour
{
    public enum HandActivity { HoldingLeftObject, HoldingRightObject, Free }
    public enum HandType { Left, Right }
    public Holdable leftObject, rightObject;
    public HandActivity leftHandActivity = HandActivity.Free, rightHandActivity = HandActivity.Free;
    ConfigurableJoint leftHandJoint, rightHandJoint;
    internal void Grab(Holdable holdable, ConfigurableJoint joint, bool left)
    {
        holdable.held = true;
        if (left) { leftObject = holdable; leftHandJoint = joint; leftHandActivity = HandActivity.HoldingLeftObject; }
        else { rightObject = holdable; rightHandJoint = joint; rightHandActivity = HandActivity.HoldingRightObject; }
    }
}

public class Weapon : MonoBehaviour { }
public class RangeWeapon : Weapon
{
    public enum ProjectileSpawn { Weapon, ObjectTransform }
    public ProjectileSpawn spawnPosition = ProjectileSpawn.ObjectTransform;
}
public class ShowProjectile : MonoBehaviour { }
public class HandLeft : MonoBehaviour { }
public class HandRight : MonoBehaviour { }

// The weapon prefabs: each root at its own origin, pointing along +z.
internal static class Armory
{
    static GameObject Box(Transform parent, string name, Vector3 at, Vector3 size)
    {
        GameObject go = Humanoid.Part(parent, name, at);
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }
    static GameObject Held(Transform holder, string name, Vector3 grip)
    {
        GameObject go = Humanoid.Part(holder, name, Vector3.zero);
        go.AddComponent<Weapon>(); go.AddComponent<Rigidbody>();
        var holdable = go.AddComponent<Holdable>();
        Transform g = Humanoid.Part(go.transform, "Grip", grip).transform;
        holdable.holdableData = new HoldableData(g, g);
        holdable.hl = holdable.hr = g.gameObject;
        return go;
    }
    internal static GameObject Sword(Transform holder)
    {
        GameObject go = Held(holder, "KnightSword_1 Weapons_VB", new Vector3(0f, 0f, .1f));
        Box(go.transform, "Hilt", new Vector3(0f, 0f, .1f), new Vector3(.04f, .04f, .22f));
        Box(go.transform, "Blade", new Vector3(0f, 0f, .72f), new Vector3(.07f, .02f, 1f));
        return go;
    }
    internal static GameObject Shield(Transform holder)
    {
        GameObject go = Held(holder, "KnightShield_1 Weapons_VB", new Vector3(0f, 0f, -.1f));
        Box(go.transform, "Board", Vector3.zero, new Vector3(.6f, .6f, .04f));
        return go;
    }
    internal static GameObject Bow(Transform holder)
    {
        GameObject go = Humanoid.Part(holder, "ArcherBow_1 Weapons_VB", Vector3.zero);
        go.AddComponent<RangeWeapon>(); go.AddComponent<ShowProjectile>();
        Humanoid.Part(go.transform, "ObjectTransform", new Vector3(0f, .05f, .12f));
        return go;
    }
}
