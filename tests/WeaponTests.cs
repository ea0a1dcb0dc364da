/*
 * Tests for weapons on model units: sword and shield copies held by Oguri Cap come from an
 * inactive template pool, and Special Week's bow follows the model hand through DirectHandWeapons.
 * NativeWeaponPlacement moves a sword joint onto a palm, and PhysicalRigPilot fits rigid bodies to
 * the model and rolls them back when a gate refuses. Each result is compared with a stock unit
 * spawned next to it, and with how many matching log lines Debug.Lines held before and after.
 * Because the pilot claims only once per process, tests reset its static claimed flag by
 * reflection before spawning.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Weapons: Oguri Cap's scaled prefab copies, the direct-hand bow, the placement grip fit and the physics pilot.
/// </summary>
[Collection("Plugin")]
public sealed class WeaponTests
{
    /// <summary>
    /// Static is included so the pilot's static claimed field can be found, and NonPublic for
    /// private members.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
    static readonly FieldInfo Claimed = typeof(PhysicalRigPilot).GetField("claimed", Any);
    public WeaponTests(PluginFixture fixture) { }

    static Unit At(string name, int i) { return PluginFixture.Spawn(name, new Vector3(120 + 4 * i, 0, 0)); }
    /// <summary>
    /// Takes the list's lock while counting, and matches any line that contains the text, so longer
    /// lines with the same start also count.
    /// </summary>
    static int Count(string text) { lock (Debug.Lines) return Debug.Lines.Count(l => l.Contains(text)); }
    /// <summary>
    /// World position of the joint's own anchor; comparing it with the connected body's anchor in
    /// world space shows whether the joint is closed.
    /// </summary>
    static Vector3 Grip(Joint j) { return j.transform.TransformPoint(j.anchor); }
    /// <summary>
    /// true selects the left hand's object, which holds the shield in these tests, and false
    /// selects the right, which holds the sword.
    /// </summary>
    static Joint Held(Unit u, bool left) { return (left ? u.holdingHandler.leftObject : u.holdingHandler.rightObject).GetComponent<ConfigurableJoint>(); }
    static Rigidbody[] Bodies(Unit u) { return u.transform.Find("Rigidbodies").GetComponentsInChildren<Rigidbody>(true); }
    static SphereCollider Head(Unit u) { return u.transform.Find("Rigidbodies/Head/Collider").GetComponent<SphereCollider>(); }
    static void Done(params Unit[] units) { foreach (var u in units) Object.Destroy(u.gameObject); PluginFixture.Frames(1); }
    /// <summary>
    /// The message prints both vectors so a failure shows how far apart they were.
    /// </summary>
    static void Near(Vector3 a, Vector3 b, float within = 1e-4f) { Assert.True(Vector3.Distance(a, b) <= within, a + " vs " + b); }

    [Fact]
    public void OguriHoldsScaledCopiesOfTemplatesBuiltOnce()
    {
        Unit a = At("Oguri Cap", 0), b = At("Oguri Cap", 1), knight = At("UNIT_KNIGHT", 2);
        PluginFixture.Frames(2);
        // a may be the process's first Oguri and so be refitted by the pilot; b never is.
        Assert.Equal(.55f, Held(b, false).transform.localScale.x / Held(knight, false).transform.localScale.x, 3);
        Assert.Equal(.5f, Held(b, true).transform.localScale.x / Held(knight, true).transform.localScale.x, 3);
        // Single fails if no pool exists or if there is more than one, so the pool must be created
        // exactly once.
        var pool = Object.Live.OfType<GameObject>().Single(g => g.name == "UmaNativeWeaponTemplates");
        Assert.False(pool.activeSelf);
        Assert.Equal(2, pool.transform.childCount);
        Assert.Equal(.55f, pool.transform.Find("KnightSword_1 Weapons_VB").localScale.x, 3);
        Assert.Equal(.5f, pool.transform.Find("KnightShield_1 Weapons_VB").localScale.x, 3);
        // Absolute counts of one, although two Oguri units were spawned, show each template is
        // built once for the whole process.
        Assert.Equal(1, Count("UMA_NATIVE_WEAPON_PREFAB_READY KnightSword_1"));
        Assert.Equal(1, Count("UMA_NATIVE_WEAPON_PREFAB_READY KnightShield_1"));
        Done(a, b, knight);
    }

    [Fact]
    public void SpecialWeekBowFollowsTheModelHandAndReturnsHome()
    {
        Unit week = At("Special Week", 3), archer = At("UNIT_ARCHER", 4);
        // The archer's bow gives the stock local pose to compare against.
        Transform bow = week.GetComponentsInChildren<RangeWeapon>(true)[0].transform, home = archer.GetComponentsInChildren<RangeWeapon>(true)[0].transform;
        Assert.NotNull(week.GetComponent<DirectHandWeapons>());
        PluginFixture.Frames(1);
        Near(PluginFixture.Node(week, "Hand_Attach_L").position, bow.Find("ObjectTransform").position);
        // While the unit is alive and tracked, the bow is moved away from the stock pose.
        Assert.True(Vector3.Distance(bow.localPosition, home.localPosition) > .01f);
        week.dead = true;
        PluginFixture.Frames(2);
        Near(home.localPosition, bow.localPosition);
        // On death the rotation is restored exactly, and the position within tolerance.
        Assert.Equal(home.localRotation, bow.localRotation);
        // Alive again, it follows the hand until its tracker goes away, which puts it back too.
        week.dead = false;
        PluginFixture.Frames(1);
        Near(PluginFixture.Node(week, "Hand_Attach_L").position, bow.Find("ObjectTransform").position);
        Object.Destroy(week.GetComponent<DirectHandWeapons>());
        PluginFixture.Frames(2);
        Near(home.localPosition, bow.localPosition);
        Done(week, archer);
    }

    [Fact]
    public void McQueenSwordGripIsFittedOntoThePalm()
    {
        // Counted before spawning, because earlier tests may already have logged the same fit.
        int fits = Count("UMA_PHYSICAL_WEAPON_FIT Mejiro McQueen KnightSword_1");
        Unit mcqueen = At("Mejiro McQueen", 5), squire = At("UNIT_SQUIRE", 6);
        PluginFixture.Frames(3);
        Joint j = Held(mcqueen, false);
        Assert.Equal(fits + 1, Count("UMA_PHYSICAL_WEAPON_FIT Mejiro McQueen KnightSword_1"));
        Near(PluginFixture.Node(mcqueen, "Hand_Attach_R").position, Grip(j), .01f);
        // The connected anchor differs from the squire's by more than 1 cm, so the fit rewrote the
        // joint instead of moving only the weapon.
        Assert.True(Vector3.Distance(j.connectedAnchor, Held(squire, false).connectedAnchor) > .01f);
        Near(Grip(j), j.connectedBody.transform.TransformPoint(j.connectedAnchor));
        Done(mcqueen, squire);
    }

    [Theory]
    [InlineData("placement", true)]
    [InlineData("battle", false)]
    [InlineData("dynamic", false)]
    public void PlacementFitNeedsPlacementAndKinematicBodies(string mode, bool fits)
    {
        // Mode lengths give distinct spots: placement 21, battle 18, dynamic 19, i.e. x = 204,
        // 192, 196.
        Unit squire = At("UNIT_SQUIRE", 12 + mode.Length);
        var model = new GameObject("model").transform;
        model.position = squire.transform.position; model.localScale = Vector3.one * 2;
        Transform hip = squire.transform.Find("Rigidbodies/Skeleton/Hip"), chest = hip.Find("Chest");
        var pack = UmaModelPack.Load(Path.Combine(PluginFixture.Root, "mejiro_mcqueen.umabin"));
        var placement = new NativeWeaponPlacement(squire, model, chest.Find("Neck/Head"), chest, hip, pack);
        Joint j = Held(squire, false);
        Vector3 at = j.transform.position, anchor = j.connectedAnchor;
        var palm = new GameObject("palm").transform;
        // The palm is offset from the current grip, so a successful fit must move the grip onto
        // it.
        palm.position = Grip(j) + new Vector3(0, -.05f, .03f);
        if (mode == "battle")
        {
            var gsm = new GameObject("gsm").AddComponent<GameStateManager>();
            // Sets the private game state manager by reflection so the unit sees itself in battle
            // even though its bodies are made kinematic.
            typeof(DataHandler).GetField("m_gameStateManager", Any).SetValue(squire.data, gsm);
            gsm.EnterBattle();
            foreach (var body in squire.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
        }
        // Still in placement, but the weapon's body is dynamic.
        if (mode == "dynamic") j.GetComponent<Rigidbody>().isKinematic = false;
        int gates = Count("UMA_PHYSICAL_WEAPON_GATE UNIT_SQUIRE");
        placement.Update(null, squire.holdingHandler.rightObject, null, palm);
        PluginFixture.Frames(10);
        // A second call after 10 frames retries, which checks that a refusal is logged only once.
        placement.Update(null, squire.holdingHandler.rightObject, null, palm);
        if (fits) { Near(palm.position, Grip(j)); Assert.NotEqual(anchor, j.connectedAnchor); }
        else { Assert.Equal(at, j.transform.position); Assert.Equal(anchor, j.connectedAnchor); }
        // A refusal for the weapon bodies is reported once, not on every retry.
        Assert.Equal(gates + (mode == "dynamic" ? 1 : 0), Count("UMA_PHYSICAL_WEAPON_GATE UNIT_SQUIRE"));
        Object.Destroy(model.gameObject); Object.Destroy(palm.gameObject);
        Done(squire);
    }

    [Fact]
    public void PilotFitsOguriBodiesToTheModel()
    {
        int applied = Count("UMA_PHYSICS_PILOT_APPLIED Oguri Cap");
        // One claim per process: release it so this test's own Oguri claims it whatever ran first.
        Claimed.SetValue(null, false);
        Unit oguri = At("Oguri Cap", 7), knight = At("UNIT_KNIGHT", 8);
        // The pilot runs during spawn, so the count rises by exactly one right away.
        Assert.Equal(applied + 1, Count("UMA_PHYSICS_PILOT_APPLIED Oguri Cap"));
        Rigidbody[] fitted = Bodies(oguri), plain = Bodies(knight);
        string[] onto = { "Hip", "Chest", "Neck", "Arm_L", "Hand_Attach_L", "Arm_R", "Hand_Attach_R", "Thigh_L", "Knee_L", "Thigh_R", "Knee_R" };
        // The first eleven bodies, in child order, are paired by index with the node names: each
        // lies within 1 cm of its node, differs in scale from the knight's, and keeps its joints
        // closed within 1.5 cm.
        for (int i = 0; i < 11; i++)
        {
            Near(PluginFixture.Node(oguri, onto[i]).position, fitted[i].position, .01f);
            Assert.NotEqual(plain[i].transform.localScale, fitted[i].transform.localScale);
            foreach (var j in fitted[i].GetComponents<Joint>()) Near(Grip(j), j.connectedBody.transform.TransformPoint(j.connectedAnchor), .015f);
        }
        Assert.NotEqual(knight.data.baseHeight, oguri.data.baseHeight);
        Assert.NotEqual(Head(knight).center, Head(oguri).center);
        Assert.NotEqual(Head(knight).radius, Head(oguri).radius);
        // Held weapons: rescaled by the arm factor (0.35..0.75, x0.8 on retry) and still joined at the grip.
        Assert.InRange(Held(oguri, false).transform.localScale.x, .15f, .42f);
        Assert.InRange(Held(oguri, true).transform.localScale.x, .14f, .38f);
        foreach (var j in new[] { Held(oguri, true), Held(oguri, false) }) Near(Grip(j), j.connectedBody.transform.TransformPoint(j.connectedAnchor), .015f);
        Done(oguri, knight);
    }

    [Fact]
    public void PilotRejectedByTheHeadGateRestoresEverything()
    {
        Done(At("Oguri Cap", 9)); // builds the weapon templates if no Oguri has yet
        Transform template = Object.Live.OfType<GameObject>().Single(g => g.name == "UmaNativeWeaponTemplates").transform.Find("KnightSword_1 Weapons_VB");
        var big = new GameObject("Big");
        big.transform.SetParent(template, false);
        // A 3-unit box on the sword template is copied into the next Oguri's sword, which is
        // expected to trip the geometry gate.
        big.AddComponent<BoxCollider>().size = Vector3.one * 3;
        int rollbacks = Count("UMA_PHYSICS_PILOT_ROLLBACK geometry gate");
        // One claim per process: release it so this Oguri's pilot runs whatever ran first.
        Claimed.SetValue(null, false);
        Unit oguri, knight;
        try { oguri = At("Oguri Cap", 10); knight = At("UNIT_KNIGHT", 11); }
        finally { Object.DestroyNow(big); }
        // Exactly one rollback must be logged for this spawn.
        Assert.Equal(rollbacks + 1, Count("UMA_PHYSICS_PILOT_ROLLBACK geometry gate"));
        Rigidbody[] fitted = Bodies(oguri), plain = Bodies(knight);
        // After rollback every paired body matches the knight's local position, scale and joint
        // anchors, and the head collider and base height match exactly.
        for (int i = 0; i < 11; i++)
        {
            Near(plain[i].transform.localPosition, fitted[i].transform.localPosition);
            Near(plain[i].transform.localScale, fitted[i].transform.localScale);
            Joint[] a = plain[i].GetComponents<Joint>(), b = fitted[i].GetComponents<Joint>();
            Assert.Equal(a.Length, b.Length);
            for (int k = 0; k < a.Length; k++) { Near(a[k].anchor, b[k].anchor); Near(a[k].connectedAnchor, b[k].connectedAnchor); }
        }
        Assert.Equal(Head(knight).center, Head(oguri).center);
        Assert.Equal(Head(knight).radius, Head(oguri).radius);
        Assert.Equal(knight.data.baseHeight, oguri.data.baseHeight);
        Done(oguri, knight);
    }
}
