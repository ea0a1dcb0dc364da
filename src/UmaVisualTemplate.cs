/*
 * Builds an inactive, persistent Unity object hierarchy from a UmaModelPack. The hierarchy has one
 * transform per node, decoded textures, materials, and meshes with skinning, vertex colours, eye
 * and mouth UV variants and optional outlines. Create converts every position, rotation and matrix
 * through V, Q and M, which mirror the X axis. Each texture, material and mesh it allocates goes
 * into the resources list, so Dispose can destroy them together with Root. Create calls Dispose
 * itself if any step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

internal sealed class UmaVisualTemplate
{
    internal UmaModelPack Pack;
    internal GameObject Root;
    /// <summary>
    /// Keyed by mouth state: 1 holds the base mouth mesh, and 2, 3 and 5 hold UV-shifted copies. A
    /// second rendered M_Mouth mesh makes Add throw on the duplicate key, and Create then disposes
    /// and rethrows.
    /// </summary>
    internal readonly Dictionary<int, Mesh> MouthMeshes = new Dictionary<int, Mesh>();
    /// <summary>
    /// Every object allocated by Create or OffsetUV, destroyed in Dispose.
    /// </summary>
    private readonly List<UnityEngine.Object> resources = new List<UnityEngine.Object>();
    internal Mesh EyeOpen;
    internal Mesh EyeClosed;

    /// <summary>
    /// Clones the mesh, adds (x, y) to every UV and registers the clone, leaving baseMesh
    /// untouched. For example, uv (0.1, 0.2) with offset (0.25, 0) becomes (0.35, 0.2).
    /// </summary>
    private Mesh OffsetUV(Mesh baseMesh, float x, float y, string suffix)
    {
        var mesh = UnityEngine.Object.Instantiate(baseMesh);
        mesh.name = baseMesh.name + suffix;
        var uv = mesh.uv;
        for (int i = 0; i < uv.Length; i++) uv[i] += new Vector2(x, y);
        mesh.uv = uv;
        resources.Add(mesh);
        return mesh;
    }

    /// <summary>
    /// Reads three floats starting at o and negates x, so [1, 2, 3] at o = 0 gives (-1, 2, 3).
    /// </summary>
    internal static Vector3 V(float[] v, int o) { return new Vector3(-v[o], v[o + 1], v[o + 2]); }
    /// <summary>
    /// Negating y and z is the rotation counterpart of mirroring x in V.
    /// </summary>
    internal static Quaternion Q(float[] q) { return new Quaternion(q[0], -q[1], -q[2], q[3]); }
    internal static Matrix4x4 M(float[] v)
    {
        var m = new Matrix4x4();
        // v is column-major (index c*4+r). An entry is negated when exactly one of r and c is 0,
        // while [0,0] keeps its sign because both factors are -1. This equals S·M·S with S =
        // diag(-1, 1, 1, 1).
        for (int c = 0; c < 4; c++) for (int r = 0; r < 4; r++)
            m[r, c] = v[c * 4 + r] * ((r == 0 ? -1 : 1) * (c == 0 ? -1 : 1));
        return m;
    }

    internal static UmaVisualTemplate Create(UmaModelPack p, Dictionary<int, float[]> outlineWeights)
    {
        if (p.Nodes.Length == 0 || p.Joints.Length == 0 || p.Anchors.Length != 16 || p.Meshes.Length == 0)
            throw new InvalidDataException("Incomplete model");

        var t = new UmaVisualTemplate { Pack = p, Root = new GameObject("UmaVisualTemplate") };
        // Inactive, so the template itself never renders, and kept across scene loads.
        t.Root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(t.Root);
        try
        {
            var nodes = new Transform[p.Nodes.Length];
            // All nodes are created under Root first, so a parent index can refer to any node
            // regardless of order. The index prefix keeps duplicate names distinct.
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i] = new GameObject("n" + i + "_" + p.Nodes[i].Name).transform;
                nodes[i].SetParent(t.Root.transform, false);
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                var n = p.Nodes[i]; var tr = nodes[i];
                // worldPositionStays is false, so the TRS set next is relative to the real parent.
                tr.SetParent(n.Parent < 0 ? t.Root.transform : nodes[n.Parent], false);
                tr.localPosition = V(n.P, 0); tr.localRotation = Q(n.Q); tr.localScale = new Vector3(n.S[0], n.S[1], n.S[2]);
            }

            var textures = new Texture2D[p.Images.Length];
            for (int i = 0; i < textures.Length; i++)
            {
                // The 2x2 size is a placeholder that LoadImage replaces. The texture is registered
                // before decoding, so a failed decode is still destroyed.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                t.resources.Add(tex);
                if (!tex.LoadImage(p.Images[i], false)) throw new InvalidDataException("Texture decode " + i);
                tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
                textures[i] = tex;
            }

            var mats = new Material[p.Materials.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                var src = p.Materials[i];
                var transparent = FacePolicy.Transparent(src.Name, src.Transparent);
                // The name used is the node name of the first mesh using this material, falling
                // back to the material name.
                var owner = p.Meshes.FirstOrDefault(x => x.Material == i);
                var meshName = owner == null ? src.Name : p.Nodes[owner.Node].Name;
                // Mouth textures wrap with Repeat so the UV offsets from OffsetUV land on other
                // tiles. The texture object is shared, so this affects every material using that
                // image.
                if (meshName.StartsWith("M_Mouth", StringComparison.Ordinal)) textures[src.Image].wrapMode = TextureWrapMode.Repeat;
                var material = MiniRenderRuntime.Surface(meshName, src.Name,
                    textures[src.Image], transparent);
                t.resources.Add(material);
                mats[i] = material;
            }

            // bones and bind are in joint order, so src.Joints values index both arrays.
            var bones = p.Joints.Select(j => nodes[j.Node]).ToArray();
            var bind = p.Joints.Select(j => M(j.InverseBind)).ToArray();
            foreach (var src in p.Meshes)
            {
                // Normals and UV are read with the same count, so they must hold at least count
                // entries.
                int count = src.Positions.Length / 3;
                var pos = new Vector3[count]; var nor = new Vector3[count]; var uv = new Vector2[count];
                for (int i = 0; i < count; i++)
                {
                    pos[i] = V(src.Positions, i * 3);
                    nor[i] = V(src.Normals, i * 3);
                    // V is flipped to 1 - v, so 0.25 becomes 0.75.
                    uv[i] = new Vector2(FacePolicy.U(p.Nodes[src.Node].Name, src.UV[i * 2]), 1f - src.UV[i * 2 + 1]);
                }

                var mesh = new Mesh { name = p.Nodes[src.Node].Name };
                t.resources.Add(mesh);
                mesh.vertices = pos; mesh.normals = nor; mesh.uv = uv;
                var colors = new Color[count];
                bool softLight = MiniRenderRuntime.UsesSoft(p.Nodes[src.Node].Name, mats[src.Material]);
                for (int i = 0; i < count; i++)
                {
                    // Meshes without soft lighting get plain white vertex colours.
                    if (!softLight) { colors[i] = Color.white; continue; }
                    var lit = p.Nodes[src.Node].Name.StartsWith("M_Hair", StringComparison.Ordinal)
                        ? SoftLight.HairRgb(nor[i].x, nor[i].y, nor[i].z)
                        : SoftLight.Rgb(nor[i].x, nor[i].y, nor[i].z);
                    colors[i] = new Color(lit[0], lit[1], lit[2], 1f);
                }
                mesh.colors = colors;
                if (softLight) UnityEngine.Debug.Log("UMA_SOFT_LIGHT " + p.Nodes[src.Node].Name + " vertices=" + count);
                var mouthName = p.Nodes[src.Node].Name.StartsWith("M_Mouth", StringComparison.Ordinal);
                var mouthTriangles = mouthName
                    ? MouthLayers.OuterTriangles(src.Indices, src.Normals)
                    : (int[])src.Indices.Clone();
                if (mouthName) UnityEngine.Debug.Log("UMA_MOUTH_OUTER_ONLY " + p.Nodes[src.Node].Name
                    + " triangles=" + (mouthTriangles.Length / 3)
                    + " removed=" + ((src.Indices.Length - mouthTriangles.Length) / 3));
                // Swapping the first and third index reverses winding, for example (0, 1, 2)
                // becomes (2, 1, 0). This is needed because the X mirror flips handedness, and
                // without it faces would face the wrong way.
                for (int i = 0; i < mouthTriangles.Length; i += 3)
                {
                    int tmp = mouthTriangles[i]; mouthTriangles[i] = mouthTriangles[i + 2]; mouthTriangles[i + 2] = tmp;
                }
                mesh.triangles = mouthTriangles;
                mesh.RecalculateBounds();

                var go = nodes[src.Node].gameObject;
                // Meshes rejected here stay in resources but get no renderer, eye or mouth entry,
                // or outline.
                if (FacePolicy.Render(p.Nodes[src.Node].Name))
                {
                    if (src.Skinned)
                    {
                        var weights = new BoneWeight[count];
                        for (int i = 0; i < count; i++)
                        {
                            int b = i * 4;
                            weights[i] = new BoneWeight { boneIndex0=src.Joints[b], boneIndex1=src.Joints[b+1], boneIndex2=src.Joints[b+2], boneIndex3=src.Joints[b+3], weight0=src.Weights[b], weight1=src.Weights[b+1], weight2=src.Weights[b+2], weight3=src.Weights[b+3] };
                        }
                        mesh.boneWeights = weights; mesh.bindposes = bind;
                        var smr = go.AddComponent<SkinnedMeshRenderer>();
                        // The first joint is the root bone. updateWhenOffscreen keeps the renderer
                        // updating while off screen.
                        smr.sharedMesh = mesh; smr.bones = bones; smr.rootBone = bones[0]; smr.sharedMaterial = mats[src.Material]; smr.updateWhenOffscreen = true;
                    }
                    else
                    {
                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        go.AddComponent<MeshRenderer>().sharedMaterial = mats[src.Material];
                    }

                    if (p.Nodes[src.Node].Name.StartsWith("M_Eye", StringComparison.Ordinal))
                    {
                        t.EyeOpen = mesh;
                        // EyeClosed is the base mesh shifted to tile 8. With several M_Eye meshes
                        // the last one wins, and earlier clones are only freed by Dispose.
                        t.EyeClosed = t.OffsetUV(mesh, FacePolicy.EyeU(8), FacePolicy.EyeV(8), "_Closed");
                    }
                    if (mouthName)
                    {
                        t.MouthMeshes.Add(1, mesh);
                        foreach (int state in new[] { 2, 3, 5 })
                            t.MouthMeshes.Add(state, t.OffsetUV(mesh, FacePolicy.MouthU(state), FacePolicy.MouthV(state), "_Tile" + state));
                    }

                    if (MiniRenderPolicy.Outline(p.Nodes[src.Node].Name))
                    {
                        var outline = MiniRenderRuntime.OutlineMaterial(textures[p.Materials[src.Material].Image]);
                        if (outline != null)
                        {
                            t.resources.Add(outline);
                            // w stays null when no weight table is given or it has no entry for
                            // this node.
                            float[] w = null; if (outlineWeights != null) outlineWeights.TryGetValue(src.Node, out w);
                            var expanded = MiniRenderRuntime.Expanded(mesh, w);
                            t.resources.Add(expanded);
                            // GetComponent finds the SkinnedMeshRenderer or MeshRenderer added
                            // just above.
                            MiniRenderRuntime.AddOutline(go.GetComponent<Renderer>(), expanded, outline, src.Node.ToString());
                        }
                    }
                }
            }
            return t;
        }
        catch { t.Dispose(); throw; }
    }

    internal void Dispose()
    {
        // Destroy is deferred by Unity, and the null checks skip objects that are already
        // destroyed.
        if (Root != null) UnityEngine.Object.Destroy(Root);
        foreach (var r in resources) if (r != null) UnityEngine.Object.Destroy(r);
    }
}
