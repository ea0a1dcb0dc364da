/*
 * Parses a binary model pack into node, joint, anchor, PNG image, material and mesh arrays, read
 * in that order, and checks every count, index, float and flag as it goes. Later sections refer to
 * earlier ones by index: joints and anchors index nodes, anchors must sit on joint nodes,
 * materials index images, and meshes index nodes, materials and joints. That is why the read order
 * is fixed. Malformed or oversized input throws InvalidDataException, and a pack that parses must
 * end exactly at the end of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public sealed class UmaModelPack
{
    public Node[] Nodes;
    public Joint[] Joints;
    public Anchor[] Anchors;
    public byte[][] Images;
    public Mat[] Materials;
    public Mesh[] Meshes;

    /// <summary>
    /// Count accepts 0 through max inclusive. Index accepts 0 through max−1, so Index against an
    /// empty section (max 0) always throws.
    /// </summary>
    static int Count(BinaryReader r, int max) { int n = r.ReadInt32(); if (n < 0 || n > max) throw new InvalidDataException("Count"); return n; }
    static int Index(BinaryReader r, int max) { int n = r.ReadInt32(); if (n < 0 || n >= max) throw new InvalidDataException("Index"); return n; }
    /// <summary>
    /// ReadBytes returns a short array at end of stream instead of throwing, so the length
    /// comparison is what detects truncation here.
    /// </summary>
    static byte[] Bytes(BinaryReader r, int max) { int n = Count(r, max); byte[] b = r.ReadBytes(n); if (b.Length != n) throw new InvalidDataException("Truncated"); return b; }
    /// <summary>
    /// Strings are a length-prefixed UTF-8 block of at most 4096 bytes.
    /// </summary>
    static string Str(BinaryReader r) => Encoding.UTF8.GetString(Bytes(r, 4096));
    static float F(BinaryReader r) { float f = r.ReadSingle(); if (Single.IsNaN(f) || Single.IsInfinity(f)) throw new InvalidDataException("Nonfinite float"); return f; }
    static float[] Fs(BinaryReader r, int n) { float[] v = new float[n]; for (int i=0;i<n;i++) v[i]=F(r); return v; }
    /// <summary>
    /// Only 0 and 1 are accepted, so any other byte pattern fails instead of being read as true.
    /// </summary>
    static bool Flag(BinaryReader r) { int v = r.ReadInt32(); if (v != 0 && v != 1) throw new InvalidDataException("Flag"); return v == 1; }

    public static UmaModelPack Load(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (BinaryReader r = new BinaryReader(stream))
        {
            // The 64 MiB cap and the four-byte "UMA1" tag are checked before any section is
            // parsed.
            if (stream.Length > 64 * 1024 * 1024 || stream.Length < 4 || Encoding.ASCII.GetString(r.ReadBytes(4)) != "UMA1") throw new InvalidDataException("Magic/size");
            // ReadInt32 and ReadSingle throw EndOfStreamException on short input, so callers see
            // InvalidDataException for every malformed pack.
            try
            {
                UmaModelPack p = new UmaModelPack();
                p.Nodes = new Node[Count(r, 512)];
                for (int i=0;i<p.Nodes.Length;i++)
                {
                    Node n = new Node(); n.Name = Str(r); n.Parent = r.ReadInt32();
                    // A parent may be any other index, including a later one, or −1 for a root.
                    // Self-parenting is rejected here; longer loops are caught below.
                    if (n.Parent < -1 || n.Parent >= p.Nodes.Length || n.Parent == i) throw new InvalidDataException("Parent");
                    // Each node carries three, four and three floats in P, Q and S.
                    n.P = Fs(r,3); n.Q = Fs(r,4); n.S = Fs(r,3); p.Nodes[i]=n;
                }
                for (int i=0;i<p.Nodes.Length;i++) // reject cycles during load, not first Update
                {
                    int c = i, limit = 0;
                    // A walk up to a root visits at most Nodes.Length nodes, so exceeding that
                    // proves a loop. With 0→1 and 1→0 in two nodes, starting at 0 the third step
                    // throws.
                    while (c >= 0) { if (++limit > p.Nodes.Length) throw new InvalidDataException("Cycle"); c = p.Nodes[c].Parent; }
                }
                p.Joints = new Joint[Count(r, 256)]; HashSet<int> skinNodes = new HashSet<int>();
                // Each node can be a joint only once. InverseBind is 16 floats.
                for (int i=0;i<p.Joints.Length;i++) { Joint j = new Joint(); j.Node = Index(r,p.Nodes.Length); if (!skinNodes.Add(j.Node)) throw new InvalidDataException("Duplicate joint"); j.InverseBind = Fs(r,16); p.Joints[i]=j; }
                p.Anchors = new Anchor[Count(r, 64)]; HashSet<string> anchorPaths = new HashSet<string>(); HashSet<int> anchorNodes = new HashSet<int>();
                // An anchor must be on a joint node, no node or path may repeat, and the path must
                // start with "Rigidbodies/".
                for (int i=0;i<p.Anchors.Length;i++) { Anchor a = new Anchor(); a.Node = Index(r,p.Nodes.Length); a.Path = Str(r); if (!skinNodes.Contains(a.Node) || !anchorNodes.Add(a.Node) || !anchorPaths.Add(a.Path) || !a.Path.StartsWith("Rigidbodies/")) throw new InvalidDataException("Anchor"); p.Anchors[i]=a; }
                p.Images = new byte[Count(r,64)][];
                // Each image must be at least 8 bytes and begin with the PNG signature bytes 137,
                // 'P', 'N', 'G'.
                for (int i=0;i<p.Images.Length;i++) { byte[] b = Bytes(r, 16*1024*1024); if (b.Length < 8 || b[0] != 137 || b[1] != 80 || b[2] != 78 || b[3] != 71) throw new InvalidDataException("PNG"); p.Images[i]=b; }
                p.Materials = new Mat[Count(r,64)];
                for (int i=0;i<p.Materials.Length;i++) p.Materials[i]=new Mat{Name=Str(r),Image=Index(r,p.Images.Length),Transparent=Flag(r)};
                p.Meshes = new Mesh[Count(r,64)];
                for (int i=0;i<p.Meshes.Length;i++)
                {
                    Mesh m = new Mesh(); m.Node = Index(r,p.Nodes.Length); m.Material = Index(r,p.Materials.Length); m.Skinned = Flag(r);
                    // Vertex counts run from 1 to 65535; an empty mesh is rejected.
                    int n = Count(r,ushort.MaxValue); if (n == 0) throw new InvalidDataException("Empty mesh");
                    m.Positions=new float[n*3]; m.Normals=new float[n*3]; m.UV=new float[n*2];
                    // Only skinned meshes get four joint slots and four weights per vertex;
                    // unskinned meshes leave Joints and Weights null.
                    if (m.Skinned) { m.Joints=new int[n*4]; m.Weights=new float[n*4]; }
                    for (int j=0;j<n;j++)
                    {
                        for (int k=0;k<3;k++) m.Positions[j*3+k]=F(r);
                        for (int k=0;k<3;k++) m.Normals[j*3+k]=F(r);
                        for (int k=0;k<2;k++) m.UV[j*2+k]=F(r);
                        // Each weight must lie in [0, 1.001], and the four must sum to 1 within
                        // 0.001. For example, 0.5, 0.5, 0, 0 passes, while 0.6, 0.6, 0, 0 fails
                        // the sum check.
                        if (m.Skinned) { for (int k=0;k<4;k++) m.Joints[j*4+k]=Index(r,p.Joints.Length); float sum=0; for (int k=0;k<4;k++) { float w=F(r); if (w<0||w>1.001f) throw new InvalidDataException("Weight"); m.Weights[j*4+k]=w; sum+=w; } if (Math.Abs(sum-1)>0.001f) throw new InvalidDataException("Weight sum"); }
                    }
                    // The index count must be a positive multiple of three, up to one million, and
                    // every index must be below the vertex count.
                    int ii=Count(r,1000000); if (ii==0 || ii%3!=0) throw new InvalidDataException("Triangles"); m.Indices=new int[ii];
                    for (int j=0;j<ii;j++) m.Indices[j]=Index(r,n);
                    p.Meshes[i]=m;
                }
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing bytes");
                return p;
            }
            catch (EndOfStreamException e) { throw new InvalidDataException("Truncated pack", e); }
        }
    }
    public sealed class Node { public string Name; public int Parent; public float[] P,Q,S; }
    public sealed class Joint { public int Node; public float[] InverseBind; }
    public sealed class Anchor { public int Node; public string Path; }
    public sealed class Mat { public string Name; public int Image; public bool Transparent; }
    /// <summary>
    /// Vertex data is flat: Positions and Normals use three floats per vertex, UV uses two, and
    /// Joints and Weights use four.
    /// </summary>
    public sealed class Mesh { public int Node, Material; public bool Skinned; public float[] Positions,Normals,UV,Weights; public int[] Joints,Indices; }
}
