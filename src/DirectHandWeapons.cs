/*
 * Keeps chosen weapons at a unit's hand positions by moving them in world space, without
 * reparenting them. Track asks WeaponPlacementPolicy.Direct whether a weapon qualifies, adds one
 * manager component per unit, and records the weapon's parent and its local position and rotation.
 * Sync must then be called with the current hand transforms. Each call it translates every slot so
 * that its reference point lands on the matching hand. When the unit is not alive, or the
 * component is destroyed, the recorded local pose is written back. A slot whose weapon has since
 * changed parent is left untouched by every path.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

/// <summary>
/// One instance per unit, created on demand by Track. It owns the list of weapon slots.
/// </summary>
internal sealed class DirectHandWeapons : MonoBehaviour
{
    sealed class Slot
    {
        internal Weapon Weapon; internal Transform Parent;
        /// <summary>
        /// Reference is the point that is aligned to the hand. When it is null, the weapon's own
        /// position is used.
        /// </summary>
        internal Transform Reference; internal Vector3 OriginalPosition;
        internal Quaternion OriginalRotation; internal bool Left, Logged;
    }
    readonly List<Slot> slots = new List<Slot>();

    internal static void Track(Unit unit, Weapon weapon, bool left, bool roster)
    {
        if (unit == null || weapon == null || weapon.transform.parent == null)
            return;
        Transform home = weapon.transform, original = home.parent;
        // True when the weapon's current parent carries the hand component for the requested side.
        bool sidePolicy = left
            ? original.GetComponent<HandLeft>() != null
            : original.GetComponent<HandRight>() != null;
        // Passing true includes inactive children, so disabled physics parts still count.
        bool physics = weapon.GetComponentsInChildren<Rigidbody>(true).Length > 0
                       || weapon.GetComponentsInChildren<Joint>(true).Length > 0
                       || weapon.GetComponentsInChildren<Collider>(true).Length > 0;
        if (!WeaponPlacementPolicy.Direct(roster, weapon is RangeWeapon,
                weapon.GetComponent<Holdable>() != null, physics, sidePolicy))
            return;
        DirectHandWeapons manager = unit.GetComponent<DirectHandWeapons>();
        if (manager == null) manager = unit.gameObject.AddComponent<DirectHandWeapons>();
        // A weapon already in a slot is ignored, which keeps the list at one slot per weapon.
        if (manager.slots.Exists(s => s.Weapon == weapon)) return;
        // For weapons with ShowProjectile, the child "ObjectTransform", if found, is aligned
        // instead of the weapon root.
        Transform body = weapon.GetComponent<ShowProjectile>() != null
            ? home.Find("ObjectTransform") : null;
        manager.slots.Add(new Slot {
            Weapon = weapon, Parent = original, Reference = body,
            Left = left, OriginalPosition = home.localPosition,
            OriginalRotation = home.localRotation
        });
        Debug.Log("UMA_DIRECT_WEAPON_TRACK " + weapon.name + " left=" + left +
            " preview=" + (body != null) + " spawnMode=" +
            ((RangeWeapon)weapon).spawnPosition);
    }

    internal void Sync(Transform left, Transform right, bool alive)
    {
        foreach (Slot slot in slots)
        {
            if (slot.Weapon == null) continue;
            Transform home = slot.Weapon.transform;
            // A weapon that has been reparented since it was tracked is no longer managed here.
            if (home.parent != slot.Parent) continue;
            if (!alive)
            {
                RestoreSlot(slot);
                continue;
            }
            Transform hand = slot.Left ? left : right;
            if (hand == null) continue;
            // The rotation is reset to the recorded local value on every call, so only the
            // position follows the hand.
            home.localRotation = slot.OriginalRotation;
            Vector3 source = slot.Reference == null ? home.position
                             : slot.Reference.position;
            Vector3 delta = hand.position - source;
            // Offsets that are non-finite or longer than 5 units (a squared length above 25) are
            // skipped for that call.
            if (float.IsNaN(delta.sqrMagnitude) || float.IsInfinity(delta.sqrMagnitude) ||
                delta.sqrMagnitude > 25f)
                continue;
            home.position += delta;
            // The alignment is logged only once per slot.
            if (!slot.Logged)
            {
                slot.Logged = true;
                Debug.Log("UMA_DIRECT_WEAPON_ALIGNED " + slot.Weapon.name +
                    " left=" + slot.Left + " initial=" + delta.magnitude +
                    " error=" + Vector3.Distance(hand.position,
                        slot.Reference == null ? home.position : slot.Reference.position));
            }
        }
    }
    static void RestoreSlot(Slot s)
    {
        if (s.Weapon != null && s.Weapon.transform.parent == s.Parent) {
            s.Weapon.transform.localPosition = s.OriginalPosition;
            s.Weapon.transform.localRotation = s.OriginalRotation;
        }
    }
    internal void Restore()
    {
        foreach (Slot s in slots) RestoreSlot(s);
    }
    /// <summary>
    /// Putting the recorded poses back keeps weapons from staying displaced after the manager goes
    /// away.
    /// </summary>
    void OnDestroy() { Restore(); }
}
