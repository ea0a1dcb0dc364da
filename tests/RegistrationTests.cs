/*
 * Checks what the plug-in's one-time registration left behind, using the plug-in the shared
 * fixture loaded, and calls the render runtime's custom-shader, profile and outline-shell
 * functions directly. Registration results are found in the game's content database, in the built
 * templates' renderers and in the probe marker file. Private dictionaries are read by reflection
 * through PluginFixture.Field, and log lines are read under a lock on Debug.Lines. Tests that
 * change static render state restore it in finally blocks, so later tests see the soft profile and
 * no custom shader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Joining the "Plugin" collection hands the constructor the one shared PluginFixture and runs
/// these tests one at a time with the other members of that collection.
/// </summary>
[Collection("Plugin")]
public sealed class RegistrationTests : IDisposable
{
    const string PSU = "Particles/Standard Unlit";
    readonly PluginFixture fixture;
    /// <summary>
    /// xunit builds a new instance for each test, so each test gets its own empty folder, which
    /// Dispose deletes recursively.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uma-reg-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
    public RegistrationTests(PluginFixture fixture) { this.fixture = fixture; }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Keeps the roster entries whose file stem is one of the four sample stems; the fixture folder
    /// holds files only for these, and every other entry is expected to be logged as skipped.
    /// </summary>
    static UmaRoster.Entry[] Sample() { return UmaRoster.Entries.Where(e => SampleFiles.Stems.Contains(Path.GetFileNameWithoutExtension(e.File))).ToArray(); }

    [Fact]
    public void RegistrationAddsTheFactionWithFourClones()
    {
        var db = ContentDatabase.Instance();
        // The unit and faction dictionaries and the asset loader's table are private, so they are
        // read by field name.
        var units = PluginFixture.Field<Dictionary<DatabaseID, UnitBlueprint>>(db.LandfallContentDatabase, "m_unitBlueprints");
        var factions = PluginFixture.Field<Dictionary<DatabaseID, Faction>>(db.LandfallContentDatabase, "m_factions");
        var assets = PluginFixture.Field<Dictionary<DatabaseID, Object>>(db.AssetLoader, "m_nonStreamableAssets");
        var sample = Sample();
        var clones = new List<UnitBlueprint>();
        foreach (var e in sample)
        {
            var id = new DatabaseID(0, e.Id);
            // The base keeps its own entity and key name.
            UnitBlueprint clone = units[id], b = units.Values.Single(u => u.Entity.Name == "UNIT_" + e.BaseName.ToUpperInvariant());
            // Each clone is also registered as a non-streamable asset under the same id.
            Assert.Same(clone, assets[id]);
            // The clone takes its id and display name from the roster, and its health and cost
            // from its base unit.
            Assert.Equal((id, e.Name, b.health, b.GetUnitCost(false)), (clone.Entity.GUID, clone.Entity.Name, clone.health, clone.GetUnitCost(false)));
            // The clone has its own entity object, so giving it a new name leaves the base unit's
            // key unchanged.
            Assert.NotSame(b.Entity, clone.Entity);
            // All three prop collections are emptied on the clone, while the base still holds
            // exactly one prop.
            Assert.Empty(clone.m_props); Assert.Empty(clone.m_propData); Assert.Empty(PluginFixture.Field<DatabaseID[]>(clone, "m_propDatabaseIds")); Assert.Single(b.m_props);
            var icon = clone.Entity.GetSpriteIcon();
            Assert.Equal((256, 256), (icon.texture.width, icon.texture.height));
            clones.Add(clone);
        }
        // The faction is looked up under its fixed id.
        var fid = new DatabaseID(0, 196260100);
        var f = factions[fid];
        Assert.Same(f, assets[fid]);
        // The faction is placed last (index is count minus one) and is shown in the faction list.
        Assert.Equal(("Uma Chibi", factions.Count - 1, true), (f.Entity.Name, f.index, f.m_displayFaction));
        // Every other faction sorts before it and keeps a FACTION_ key name.
        Assert.All(factions.Values.Where(x => x != f), x => Assert.True(x.index < f.index && x.Entity.Name.StartsWith("FACTION_")));
        // The comparison is ordered, so the faction lists the clones in roster order.
        Assert.Equal(clones, f.Units);
        Assert.True(PluginFixture.Logged("UMA_FACTION_REGISTERED"));
        string[] lines; lock (Debug.Lines) lines = Debug.Lines.Where(l => l.Contains("UMA_ROSTER_SKIPPED ")).ToArray();
        // Each skip line's name lies between "SKIPPED " (8 characters) and " base="; for example
        // "UMA_ROSTER_SKIPPED Foo base=bar" gives "Foo". The names must match the non-sample
        // entries in roster order.
        Assert.Equal(UmaRoster.Entries.Except(sample).Select(e => e.Name), lines.Select(l => l.Substring(l.IndexOf("SKIPPED ") + 8).Split(" base=")[0]));
    }

    [Fact]
    public void RegistrationBuildsMaterialsOutlinesAndProbeMarker()
    {
        var templates = PluginFixture.Field<Dictionary<DatabaseID, UmaVisualTemplate>>(fixture.Plugin, "templates");
        foreach (var e in Sample())
        {
            // Renderers whose names start with "Uma" are left out; every other renderer is a model
            // part, possibly with an outline shell child.
            foreach (var r in templates[new DatabaseID(0, e.Id)].Root.GetComponentsInChildren<Renderer>(true).Where(r => !r.name.StartsWith("Uma")))
            {
                // Part objects are named "n<index>_<name>", so for "n12_M_Body" the node is
                // "M_Body" and the outline shell below is looked up as OutlinePrefix + "12".
                string go = r.gameObject.name, node = go.Substring(go.IndexOf('_') + 1);
                bool soft = node == "M_Body" || node == "M_Hair" || node == "M_Tail";
                Assert.Equal(soft ? PSU : "Unlit/Texture", r.sharedMaterial.shader.name);
                var mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>().sharedMesh;
                // Soft parts have at least one vertex colour darker than white (r + g + b below
                // 3); flat parts have none.
                Assert.Equal(soft, mesh.colors.Any(c => c.r + c.g + c.b < 3));
                var shell = r.transform.Find(MiniRenderRuntime.OutlinePrefix + go.Substring(1, go.IndexOf('_') - 1));
                // A shell exists exactly when the policy marks the node as outlined.
                Assert.Equal(MiniRenderPolicy.Outline(node), shell != null);
                if (shell == null) continue;
                var o = shell.GetComponent<SkinnedMeshRenderer>(); var om = o.sharedMaterial;
                // Queue 1999 is one below Unity's opaque geometry queue of 2000, so shells are
                // drawn before the surfaces.
                Assert.Equal((PSU, 1999), (om.shader.name, om.renderQueue));
                Assert.Contains(o.sharedMesh.blendShapes, b => b.name == "DistanceOutline");
                // Each shell vertex sits at its source vertex plus the native width times the gain
                // times its weight; for tokai_teio's vertex 5 the weight is 5 % 4 / 3 = 1/3.
                Vector3[] v = mesh.vertices, ov = o.sharedMesh.vertices;
                // tokai_teio's weights are 1 for vertex 0, then (j % 4) / 3; the others have none.
                for (int j = 0; j < v.Length; j++)
                    Assert.Equal(NativeOutline.Width(node) * MiniRenderPolicy.OutlineWidthGain() * (e.Id != 196260101 || j == 0 ? 1 : j % 4 / 3f), (ov[j] - v[j]).magnitude, 1e-6f);
            }
        }
        foreach (string n in SampleFiles.OutlineMeshes) Assert.True(PluginFixture.Logged("UMA_OUTLINE_WEIGHTED " + n + " native=True"));
        // The fixture deleted this marker before loading, so its contents come from this process's
        // probe of the reference bundle.
        string marker = File.ReadAllText(Path.Combine(PluginFixture.Root, "official_shader_probe.result.txt"));
        Assert.Contains("minicharabody.shader name=Gallop/3D/Chara/MiniCharaBody supported=True", marker);
        Assert.Contains("minicharaeye.shader name=Gallop/3D/Chara/MiniCharaEye supported=True", marker);
        // minicharashadow is not listed in the reference bundle, so it is reported as missing and
        // unsupported.
        Assert.Contains("minicharashadow.shader name=missing supported=False", marker);
        // After probing, no shader whose name starts with "Gallop/" is still loaded.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Shader>(), s => s.name.StartsWith("Gallop/"));
    }

    [Fact]
    public void CustomShaderIsTakenOnlyWhenNamedAndLoadable()
    {
        // Writes the custom-shader file into the temporary folder and loads it from there,
        // replacing whatever custom state was in effect.
        Action<string> load = text => { File.WriteAllText(Path.Combine(dir, ShaderPackagePolicy.CustomFile), text); MiniRenderRuntime.LoadCustom(dir); };
        try
        {
            load("assets/minisurface.shader\tUmaChibi/MiniSurface\n");
            Assert.True(PluginFixture.Logged("UMA_CUSTOM_SHADER_READY UmaChibi/MiniSurface"));
            Func<Material, object> state = m => (m.shader.name, m.mainTexture == tex, m.GetFloatValue("_StageStrength"), m.GetFloatValue("_Cutoff"), m.GetIntValue("_SrcBlend"),
                m.GetIntValue("_DstBlend"), m.GetIntValue("_ZWrite"), m.GetIntValue("_Cull"), m.renderQueue, m.GetTag("RenderType"));
            // The opaque body uses blend One/Zero (1, 0), ZWrite on, back-face culling (2), queue
            // 2000 and cutoff 0, with stage strength 1.
            Assert.Equal(("UmaChibi/MiniSurface", true, 1f, 0f, 1, 0, 1, 2, 2000, "Opaque"), state(MiniRenderRuntime.Surface("M_Body", "b", tex, false)));
            // With the last argument true, the surface uses SrcAlpha/OneMinusSrcAlpha (5, 10),
            // ZWrite off, cutoff .5 and queue 3001, one above Unity's transparent queue, with
            // stage strength 0.
            Assert.Equal(("UmaChibi/MiniSurface", true, 0f, .5f, 5, 10, 0, 2, 3001, "Transparent"), state(MiniRenderRuntime.Surface("M_Mayu", "m", tex, true)));
            // Another shader's name, then bytes that are no bundle: both fall back to built-ins.
            foreach (var (text, reason) in new[] { ("assets/minisurface.shader\tStandard\n", "Custom shader unsupported"), ("\0\u0001\u00ff", "Custom bundle rejected") })
            {
                load(text);
                Assert.True(PluginFixture.Logged("UMA_CUSTOM_SHADER_FALLBACK " + reason));
                Assert.Equal(PSU, MiniRenderRuntime.Surface("M_Body", "b", tex, false).shader.name);
                // Still exactly one shader named "Standard" is loaded, so the rejected load added
                // no second copy.
                Assert.Single(Resources.FindObjectsOfTypeAll<Shader>(), s => s.name == "Standard");
            }
        }
        finally { load("\0"); } // leaves the custom shader off
    }

    [Fact]
    public void RenderProfileSwitchesSoftAndFlat()
    {
        string file = Path.Combine(dir, "render_profile.txt");
        // Each check reloads the profile from the folder, then reads both the shader chosen for a
        // body surface and UsesSoft's answer.
        Action<bool> expect = soft =>
        {
            MiniRenderRuntime.Configure(dir);
            var m = MiniRenderRuntime.Surface("M_Body", "b", tex, false);
            Assert.Equal(soft ? PSU : "Unlit/Texture", m.shader.name);
            Assert.Equal(soft, MiniRenderRuntime.UsesSoft("M_Body", m));
        };
        try
        {
            // Tracing the steps: "flat" gives flat; " Soft\n" gives soft, so spaces and case are
            // ignored; a file that is locked gives flat; after deleting the file, flat from the
            // previous step stays.
            File.WriteAllText(file, "flat"); expect(false);
            File.WriteAllText(file, " Soft\n"); expect(true);
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None)) expect(false); // unreadable
            File.Delete(file); expect(false); // missing keeps the last value
        }
        finally { File.WriteAllText(file, "soft"); MiniRenderRuntime.Configure(dir); }
        // This confirms that the finally block brought back the soft profile.
        expect(true);
    }

    [Fact]
    public void OutlineShellMovesEachVertexAlongItsNormalByWeight()
    {
        // The normals have lengths 2 and 3, which shows that each offset is scaled to the width
        // and does not depend on the normal's length.
        var mesh = new Mesh { name = "M_Hair_test", vertices = new[] { Vector3.zero, Vector3.one }, normals = new[] { new Vector3(0, 0, 2), new Vector3(0, 3, 0) } };
        // .00165 is the width these assertions use for a hair mesh.
        float width = .00165f * MiniRenderPolicy.OutlineWidthGain();
        var weighted = MiniRenderRuntime.Expanded(mesh, new[] { .5f, 0f });
        var full = MiniRenderRuntime.Expanded(mesh, null);
        // Vertex 0 has weight .5 and moves .5 × width along +z; vertex 1 has weight 0 and stays at
        // (1, 1, 1).
        Assert.Equal(new[] { new Vector3(0, 0, width * .5f), Vector3.one }, weighted.vertices);
        // With null weights every vertex moves by the full width: vertex 0 along +z, vertex 1
        // along +y.
        Assert.Equal(new[] { new Vector3(0, 0, width), new Vector3(1, 1 + width, 1) }, full.vertices);
        // The DistanceOutline delta for vertex 0 is the full width, twice the offset its weight of
        // .5 gave its position.
        Assert.Equal(new Vector3(0, 0, width), weighted.blendShapes.Single(b => b.name == "DistanceOutline").deltaVertices[0]);
        // Expanded returns new meshes and leaves the source's vertices unchanged.
        Assert.Equal(new[] { Vector3.zero, Vector3.one }, mesh.vertices);
    }
}
