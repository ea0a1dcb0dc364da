// Stand-in for the game's units (game): blueprints that spawn the one humanoid unit base and arm it, the unit's components, sounds and the unit button.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Landfall.TABS.GameState;

namespace Landfall.TABS
{
    public class UnitBlueprint : ScriptableObject
    {
        public DatabaseEntity Entity;
        public float health;
        public GameObject[] m_props;
        public PropItemData[] m_propData;
        DatabaseID[] m_propDatabaseIds;
        int m_cost;
        GameObject m_unitBase, m_rightWeapon, m_leftWeapon;

        internal UnitBlueprint(DatabaseEntity entity, float health, int cost, GameObject unitBase, GameObject right, GameObject left, GameObject prop, DatabaseID propId)
        {
            Entity = entity; this.health = health; m_cost = cost; name = entity.Name;
            m_unitBase = unitBase; m_rightWeapon = right; m_leftWeapon = left;
            m_props = new[] { prop }; m_propData = new[] { new PropItemData() }; m_propDatabaseIds = new[] { propId };
        }

        public int GetUnitCost(bool includeModifiers) { return m_cost; }

        public Unit[] Spawn(Vector3 position, Quaternion rotation, int team, ref Unit unitToSpawn, float sizeMultiplier, bool isPlaced, bool playSound, int formation, bool ghost)
        {
            GameStateManager manager = ContentDatabase.Instance().manager;
            GameObject go = Instantiate(m_unitBase);
            Transform root = go.transform;
            root.position = position; root.rotation = rotation;
            if (sizeMultiplier > 0f) root.localScale = Vector3.one * sizeMultiplier;
            Unit unit = go.GetComponent<Unit>();
            unit.unitBlueprint = this;
            unit.data = go.GetComponent<DataHandler>();
            unit.data.Ground(manager, position);
            unit.holdingHandler = go.GetComponent<HoldingHandler>();
            foreach (GameObject prop in m_props) if (prop != null) Instantiate(prop, root, false);
            if (m_rightWeapon != null) SetWeapon(unit, team, m_rightWeapon, null, HoldingHandler.HandType.Right, Quaternion.identity, ghost, playSound);
            if (m_leftWeapon != null) SetWeapon(unit, team, m_leftWeapon, null, HoldingHandler.HandType.Left, Quaternion.identity, ghost, playSound);
            unitToSpawn = unit;
            if (manager.InPlacement) foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
            return new[] { unit };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Weapon SetWeapon(Unit unit, int team, GameObject weapon, PropItemData propData, HoldingHandler.HandType hand, Quaternion rotation, bool ghost, bool playSound)
        {
            if (unit == null || weapon == null) return null;
            bool left = hand == HoldingHandler.HandType.Left;
            Transform palm = unit.transform.Find(left ? "HandLeft" : "HandRight");
            GameObject go = Instantiate(weapon, palm, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = rotation;
            Holdable holdable = go.GetComponent<Holdable>();
            Transform grip = holdable == null ? null : holdable.Grip(left);
            if (grip != null) go.transform.position += palm.position - grip.position;
            if (holdable != null)
            {
                Rigidbody body = unit.transform.Find(left ? "Rigidbodies/Elbow_Left" : "Rigidbodies/Elbow_Right").GetComponent<Rigidbody>();
                Vector3 point = grip != null ? grip.position : go.transform.position;
                var joint = go.AddComponent<ConfigurableJoint>();
                joint.anchor = go.transform.InverseTransformPoint(point);
                joint.connectedBody = body;
                joint.autoConfigureConnectedAnchor = false;
                joint.connectedAnchor = body.transform.InverseTransformPoint(point);
                unit.holdingHandler.Grab(holdable, joint, left);
            }
            return go.GetComponent<Weapon>();
        }
    }

    public class Unit : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        public DataHandler data;
        public HoldingHandler holdingHandler;
        public bool dead;
    }

    public class DataHandler : MonoBehaviour
    {
        public float baseHeight;
        public bool isGrounded;
        public Vector3 groundNormal, groundPosition;
        GameStateManager m_gameStateManager;
        internal GameStateManager Manager { get { return m_gameStateManager; } }
        internal void Ground(GameStateManager manager, Vector3 feet)
        {
            m_gameStateManager = manager; baseHeight = 1f; isGrounded = true; groundNormal = Vector3.up; groundPosition = feet;
        }
    }

    public class UnitSounds : MonoBehaviour
    {
        // The game's own sounds, in the order played: (the UnitSounds or UnitButton, "vocal" | "death" | "select").
        internal static readonly List<(Component source, string kind)> Played = new List<(Component, string)>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayVocalSound() { Played.Add((this, "vocal")); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayDeathSound() { Played.Add((this, "death")); }
    }

    public class UnitButton : MonoBehaviour
    {
        DatabaseID m_unitID;
        public bool Unlocked { get; private set; }
        // stand-in only: points the button at a unit, as the game's unit menu does when it fills its buttons.
        public void Show(DatabaseID unitId, bool unlocked) { m_unitID = unitId; Unlocked = unlocked; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectUnit(bool playSound) { if (playSound) UnitSounds.Played.Add((this, "select")); }
    }

    // The unit base: a standing humanoid at its own origin, facing +z, 2.0 tall (see the team contract).
    internal static class Humanoid
    {
        internal static GameObject Part(Transform parent, string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            return go;
        }

        internal static GameObject Build(Transform holder)
        {
            GameObject root = Part(holder, "Humanoid", Vector3.zero);
            root.AddComponent<Unit>(); root.AddComponent<DataHandler>(); root.AddComponent<HoldingHandler>(); root.AddComponent<UnitSounds>();
            Transform bodies = Part(root.transform, "Rigidbodies", Vector3.zero).transform;
            string[] names = { "Hip", "Torso", "Head", "Arm_Left", "Elbow_Left", "Arm_Right", "Elbow_Right", "Leg_Left", "Knee_Left", "Leg_Right", "Knee_Right" };
            int[] parents = { -1, 0, 1, 1, 3, 1, 5, 0, 7, 0, 9 };
            Vector3[] at = { new Vector3(0f, 1f, 0f), new Vector3(0f, 1.4f, 0f), new Vector3(0f, 1.8f, 0f), new Vector3(-.25f, 1.45f, 0f), new Vector3(-.25f, 1.15f, 0f),
                new Vector3(.25f, 1.45f, 0f), new Vector3(.25f, 1.15f, 0f), new Vector3(-.12f, .75f, 0f), new Vector3(-.12f, .3f, 0f), new Vector3(.12f, .75f, 0f), new Vector3(.12f, .3f, 0f) };
            var made = new Rigidbody[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                GameObject go = Part(bodies, names[i], at[i]);
                made[i] = go.AddComponent<Rigidbody>();
                if (i < 2) go.AddComponent<BoxCollider>().size = i == 0 ? new Vector3(.34f, .24f, .22f) : new Vector3(.36f, .5f, .25f);
                else if (i == 2) Part(go.transform, "Collider", Vector3.zero).AddComponent<SphereCollider>().radius = .2f;
                else { var c = go.AddComponent<CapsuleCollider>(); c.radius = i < 7 ? .06f : .08f; c.height = i < 7 ? .32f : .45f; }
                if (parents[i] < 0) continue;
                // Child body to parent body, anchored halfway between them.
                Transform parent = made[parents[i]].transform;
                Vector3 point = (go.transform.position + parent.position) * .5f;
                var joint = go.AddComponent<ConfigurableJoint>();
                joint.connectedBody = made[parents[i]];
                joint.anchor = go.transform.InverseTransformPoint(point);
                joint.connectedAnchor = parent.InverseTransformPoint(point);
            }
            string[] boneNames = { "Hip", "Chest", "Neck", "Head", "Arm_L", "Elbow_L", "Wrist_L", "Arm_R", "Elbow_R", "Wrist_R", "Thigh_L", "Knee_L", "Ankle_L", "Thigh_R", "Knee_R", "Ankle_R" };
            int[] boneParents = { -1, 0, 1, 2, 1, 4, 5, 1, 7, 8, 0, 10, 11, 0, 13, 14 };
            float[] bx = { 0f, 0f, 0f, 0f, -.25f, -.25f, -.25f, .25f, .25f, .25f, -.12f, -.12f, -.12f, .12f, .12f, .12f };
            float[] by = { 1f, 1.35f, 1.62f, 1.75f, 1.55f, 1.25f, .98f, 1.55f, 1.25f, .98f, .95f, .5f, .08f, .95f, .5f, .08f };
            Transform skeleton = Part(bodies, "Skeleton", Vector3.zero).transform;
            var bones = new Transform[boneNames.Length];
            for (int i = 0; i < bones.Length; i++)
                bones[i] = Part(boneParents[i] < 0 ? skeleton : bones[boneParents[i]], boneNames[i], Vector3.zero).transform;
            for (int i = 0; i < bones.Length; i++) bones[i].position = root.transform.TransformPoint(new Vector3(bx[i], by[i], 0f));
            Transform body = Part(Part(Part(bodies, "Mesh", Vector3.zero).transform, "Armature", Vector3.zero).transform, "TabsUnit", Vector3.zero).transform;
            var skin = body.gameObject.AddComponent<SkinnedMeshRenderer>();
            // A flat column from the feet (y 0) to the top of the head (y 2): rows at 0, 1 and 2.
            var vertices = new Vector3[6];
            var weights = new BoneWeight[6];
            for (int i = 0; i < 6; i++)
            {
                vertices[i] = new Vector3(i % 2 == 0 ? -.2f : .2f, i / 2, 0f);
                weights[i] = new BoneWeight { boneIndex0 = i < 2 ? (i == 0 ? 12 : 15) : i < 4 ? 0 : 3, weight0 = 1f };
            }
            var poses = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) poses[i] = Matrix4x4.Multiply(bones[i].worldToLocal, body.localToWorld);
            var mesh = new Mesh { name = "TabsUnit", vertices = vertices, triangles = new[] { 0, 2, 1, 1, 2, 3, 2, 4, 3, 3, 4, 5 }, boneWeights = weights, bindposes = poses };
            mesh.RecalculateBounds();
            skin.sharedMesh = mesh; skin.bones = bones; skin.rootBone = bones[0]; skin.localBounds = mesh.bounds;
            Part(root.transform, "HandLeft", new Vector3(-.25f, .98f, .05f)).AddComponent<HandLeft>();
            Part(root.transform, "HandRight", new Vector3(.25f, .98f, .05f)).AddComponent<HandRight>();
            return root;
        }
    }
}
