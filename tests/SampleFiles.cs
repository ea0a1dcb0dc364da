/*
 * Builds a small humanoid model in memory and writes it, along with its outline weights, icons and
 * voices, as the files the plug-in loads from a folder. Sample() fills a Model with nodes,
 * skeleton anchors, material names and box-shaped mesh parts. Pack serialises a fresh Sample,
 * optionally changed by a tweak, into the UMA1 byte layout. WriteOutline reads the finished pack
 * back through UmaModelPack.Load and hashes its current bytes, so it must run after the pack is
 * written. WriteSample runs these steps for each stem, and Png and Wav encode their formats by
 * hand, including PNG chunk CRCs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Writes small valid plug-in files in the formats src/ reads: a chibi model pack about 1.0 tall
/// (the native skeleton at half scale, x mirrored into pack space), its outline weights, a PNG
/// icon and mono PCM16 voices. Pack(tweak) lets a test break one part of an otherwise valid pack.
/// </summary>
public static class SampleFiles
{
    /// <summary>
    /// File stems of the sample characters; the registration tests match roster entries by these
    /// stems.
    /// </summary>
    public static readonly string[] Stems = { "tokai_teio", "mejiro_mcqueen", "oguri_cap", "special_week" };
    /// <summary>
    /// The sixteen bones that get anchors, each pointing to a path under Rigidbodies/Skeleton.
    /// </summary>
    public static readonly string[] AnchorNames = { "Hip", "Chest", "Neck", "Head", "Arm_L", "Elbow_L", "Wrist_L",
        "Arm_R", "Elbow_R", "Wrist_R", "Thigh_L", "Knee_L", "Ankle_L", "Thigh_R", "Knee_R", "Ankle_R" };
    /// <summary>
    /// Outline entries cycle through this order by entry number modulo 4.
    /// </summary>
    public static readonly string[] OutlineMeshes = { "M_Body", "M_Face", "M_Hair", "M_Tail" };

    /// <summary>
    /// P is the offset from the parent, World is the position in pack space, Parent is -1 for a
    /// root, and Joint marks bones that are written as skin joints.
    /// </summary>
    public sealed class Node { public string Name; public int Parent; public float[] P, World; public bool Joint; }
    public sealed class Anchor { public int Node; public string Path; }

    /// <summary>One mesh; Joint/Weight hold four influences per vertex when skinned.</summary>
    public sealed class Part
    {
        /// <summary>
        /// Node is the index of the part's own node; Mat indexes Model.Mats.
        /// </summary>
        public int Node, Mat; public bool Skinned;
        /// <summary>
        /// Flat lists: three floats per vertex for Pos and Nor, two for UV, and four per vertex for
        /// W and J when skinned.
        /// </summary>
        public readonly List<float> Pos = new List<float>(), Nor = new List<float>(), UV = new List<float>(), W = new List<float>();
        public readonly List<int> J = new List<int>(), Idx = new List<int>();

        /// <summary>Quad centred at c spanning ±u, ±v, facing n (counter-clockwise seen from n).</summary>
        public void Quad(float[] c, float[] u, float[] v, float[] n, int joint = 0)
        {
            // b is the index of the first of the four new vertices.
            int b = Pos.Count / 3;
            for (int k = 0; k < 4; k++)
            {
                // The corners go (-u,-v), (+u,-v), (+u,+v), (-u,+v), once around the quad.
                float su = k == 1 || k == 2 ? 1 : -1, sv = k >= 2 ? 1 : -1;
                for (int a = 0; a < 3; a++) Pos.Add(c[a] + su * u[a] + sv * v[a]);
                // UVs map each corner to 0 or .25 across and 0 or .125 up, so every quad samples
                // the same corner cell of the texture.
                Nor.AddRange(n); UV.Add((su + 1) * .125f); UV.Add((sv + 1) * .0625f);
                // One influence per vertex: the given joint with weight 1, and three empty slots.
                if (Skinned) { J.AddRange(new[] { joint, 0, 0, 0 }); W.AddRange(new[] { 1f, 0, 0, 0 }); }
            }
            // Two triangles, 0-1-2 and 0-2-3, which keep the corners' winding.
            Idx.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }

        /// <summary>Axis-aligned box of six quads, every vertex weighted 1 to one joint.</summary>
        public void Box(float x, float y, float z, float hx, float hy, float hz, int joint)
        {
            float[] c = { x, y, z }, h = { hx, hy, hz };
            for (int a = 0; a < 3; a++) for (int s = -1; s <= 1; s += 2)
            {
                float[] n = new float[3], u = new float[3], v = new float[3], f = (float[])c.Clone();
                // For the face on axis a with sign s, the centre moves out by the half extent, and
                // u is multiplied by s so that u × v points along n. For example a=0, s=1 gives
                // u=(0,hy,0), v=(0,0,hz) and u × v along +x.
                n[a] = s; f[a] += s * h[a]; u[(a + 1) % 3] = s * h[(a + 1) % 3]; v[(a + 2) % 3] = h[(a + 2) % 3];
                Quad(f, u, v, n, joint);
            }
        }
    }

    public sealed class Model
    {
        public readonly List<Node> Nodes = new List<Node>();
        public readonly List<Anchor> Anchors = new List<Anchor>();
        public readonly List<string> Mats = new List<string> { "mat_body", "mat_face", "mat_hair", "mat_eye", "mat_mouth" };
        public readonly List<Part> Parts = new List<Part>();
        /// <summary>
        /// Returns -1 when no node has that name.
        /// </summary>
        public int Find(string name) { return Nodes.FindIndex(n => n.Name == name); }
        /// <summary>Joint index of a bone: joints are the joint-flagged nodes in node order.</summary>
        public int JointOf(string name) { return Nodes.Take(Find(name)).Count(n => n.Joint); }

        /// <summary>Adds a node at a pack-space world position (all rotations identity).</summary>
        public int Add(string name, string parent, float x, float y, float z, bool joint = true)
        {
            // A null parent, or a name that is not found, makes the node a root with parent -1.
            int p = parent == null ? -1 : Find(parent);
            float[] pw = p < 0 ? new float[3] : Nodes[p].World;
            // Every rotation is identity and every scale is 1, so the local offset is simply the
            // world position minus the parent's.
            Nodes.Add(new Node { Name = name, Parent = p, World = new[] { x, y, z }, P = new[] { x - pw[0], y - pw[1], z - pw[2] }, Joint = joint });
            return Nodes.Count - 1;
        }

        /// <summary>A spring chain prefix_00.. of n bones, stepping by d, ending in a non-joint tip.</summary>
        public void Chain(string prefix, string parent, float x, float y, float z, float dx, float dy, float dz, int n)
        {
            // The loop runs n + 1 times. For "Sp_He_Hair_F" with n=3 it adds Sp_He_Hair_F_00 to
            // _02 as joints and then the non-joint "Tip_He_Hair_F"; each node becomes the parent
            // of the next.
            for (int k = 0; k <= n; k++)
            {
                string name = k < n ? prefix + "_0" + k : "Tip" + prefix.Substring(2);
                Add(name, parent, x + dx * k, y + dy * k, z + dz * k, k < n);
                parent = name;
            }
        }

        public Part Mesh(string name, string parent, int mat, bool skinned, float x = 0, float y = 0, float z = 0)
        {
            // A mesh's own node is never a joint, so adding one does not shift the joint indices
            // of bones added before it.
            var part = new Part { Node = Add(name, parent, x, y, z, false), Mat = mat, Skinned = skinned };
            Parts.Add(part); return part;
        }
    }

    /// <summary>
    /// The sample model. Pack space mirrors the engine's x, so the left side sits at +x; heights
    /// are half the native skeleton's, arms hang down.
    /// </summary>
    public static Model Sample()
    {
        var m = new Model();
        m.Add("Hip", null, 0, .5f, 0); m.Add("Chest", "Hip", 0, .675f, 0); m.Add("Neck", "Chest", 0, .81f, 0); m.Add("Head", "Neck", 0, .875f, 0);
        foreach (var (s, x) in new[] { ("L", .125f), ("R", -.125f) })
        { m.Add("Arm_" + s, "Chest", x, .775f, 0); m.Add("Elbow_" + s, "Arm_" + s, x, .625f, 0); m.Add("Wrist_" + s, "Elbow_" + s, x, .49f, 0); }
        foreach (var (s, x) in new[] { ("L", .06f), ("R", -.06f) })
        { m.Add("Thigh_" + s, "Hip", x, .475f, 0); m.Add("Knee_" + s, "Thigh_" + s, x, .25f, 0); m.Add("Ankle_" + s, "Knee_" + s, x, .04f, 0); }
        foreach (string a in AnchorNames)
        {
            var chain = new List<string>();
            // Walks the parents up to the root, putting each name in front; Wrist_L gives
            // "Hip/Chest/Arm_L/Elbow_L/Wrist_L".
            for (int i = m.Find(a); i >= 0; i = m.Nodes[i].Parent) chain.Insert(0, m.Nodes[i].Name);
            m.Anchors.Add(new Anchor { Node = m.Find(a), Path = "Rigidbodies/Skeleton/" + string.Join("/", chain) });
        }
        // These bones are added after the anchors are built, so they get no anchor.
        m.Add("Waist", "Hip", 0, .58f, 0); m.Add("Shoulder_L", "Chest", .07f, .77f, 0); m.Add("Shoulder_R", "Chest", -.07f, .77f, 0);
        foreach (var (s, x) in new[] { ("L", .125f), ("R", -.125f) })
        {
            // k is the side's sign, so the thumb is moved .012 toward the body's centre line.
            string hand = "Hand_Attach_" + s; float k = Math.Sign(x);
            m.Add(hand, "Wrist_" + s, x, .465f, 0);
            m.Add("Index_01_" + s, hand, x, .45f, .015f); m.Add("Index_03_" + s, "Index_01_" + s, x, .43f, .03f);
            m.Add("Ring_01_" + s, hand, x, .45f, -.01f); m.Add("Thumb_01_" + s, hand, x - k * .012f, .46f, .02f);
        }
        // The hair, ear, tail and skirt chains hang from Head or Hip, each ending in a tip node.
        m.Chain("Sp_He_Hair_F", "Head", 0, .97f, .1f, 0, -.04f, .015f, 3);
        m.Chain("Sp_He_Hair_L", "Head", .1f, .95f, 0, .012f, -.05f, 0, 3);
        m.Chain("Sp_He_Hair_R", "Head", -.1f, .95f, 0, -.012f, -.05f, 0, 3);
        m.Chain("Sp_He_Ear_L", "Head", .07f, 1f, 0, .01f, .03f, 0, 2);
        m.Chain("Sp_He_Ear_R", "Head", -.07f, 1f, 0, -.01f, .03f, 0, 2);
        m.Chain("Sp_Hi_Tail", "Hip", 0, .45f, -.08f, 0, -.03f, -.04f, 3);
        m.Chain("Sp_Hi_MSkirt_F", "Hip", 0, .45f, .07f, 0, -.05f, .01f, 2);
        m.Chain("Sp_Hi_MSkirt_B", "Hip", 0, .45f, -.07f, 0, -.05f, -.01f, 2);
        m.Chain("Sp_Hi_MSkirt_L", "Hip", .08f, .45f, 0, .01f, -.05f, 0, 2);
        m.Chain("Sp_Hi_MSkirt_R", "Hip", -.08f, .45f, 0, -.01f, -.05f, 0, 2);

        // The body mesh hangs from the root and is skinned; each box below follows exactly one
        // limb joint.
        var body = m.Mesh("M_Body", null, 0, true);
        body.Box(0, .5625f, 0, .1f, .1125f, .065f, m.JointOf("Hip"));
        body.Box(0, .7425f, 0, .09f, .0675f, .06f, m.JointOf("Chest"));
        body.Box(0, .8f, 0, .03f, .03f, .03f, m.JointOf("Neck"));
        foreach (var (s, x, l) in new[] { ("L", .125f, .06f), ("R", -.125f, -.06f) })
        {
            body.Box(x, .7f, 0, .03f, .075f, .03f, m.JointOf("Arm_" + s));
            body.Box(x, .5575f, 0, .027f, .0675f, .027f, m.JointOf("Elbow_" + s));
            body.Box(x, .46f, 0, .025f, .03f, .02f, m.JointOf("Wrist_" + s));
            // Legs use their own x offset, l, which is narrower than the arms'.
            body.Box(l, .3625f, 0, .045f, .1125f, .045f, m.JointOf("Thigh_" + s));
            body.Box(l, .145f, 0, .04f, .105f, .04f, m.JointOf("Knee_" + s));
            body.Box(l, .02f, .02f, .04f, .02f, .06f, m.JointOf("Ankle_" + s));
        }
        // Face and hair boxes both follow Head, and hair and tail share material 2.
        m.Mesh("M_Face", null, 1, true).Box(0, .88f, 0, .12f, .12f, .12f, m.JointOf("Head"));
        m.Mesh("M_Hair", null, 2, true).Box(0, .95f, -.01f, .13f, .06f, .13f, m.JointOf("Head"));
        var tail = m.Mesh("M_Tail", null, 2, true);
        // Each tail box is centred on its chain bone's world position and weighted to that bone.
        for (int k = 0; k < 3; k++) { var w = m.Nodes[m.Find("Sp_Hi_Tail_0" + k)].World; tail.Box(w[0], w[1], w[2], .02f, .02f, .02f, m.JointOf("Sp_Hi_Tail_0" + k)); }
        float[] zero = { 0, 0, 0 }, front = { 0, 0, 1 };
        // Eye and mouth are unskinned quads at their own node's position, in front of the head and
        // facing +z.
        m.Mesh("M_Eye", "Head", 3, false, 0, .9f, .125f).Quad(zero, new[] { .08f, 0, 0 }, new[] { 0, .03f, 0 }, front);
        var mouth = m.Mesh("M_Mouth", "Head", 4, false, 0, .83f, .125f);
        mouth.Quad(zero, new[] { .03f, 0, 0 }, new[] { 0, .015f, 0 }, front);
        // The second mouth quad faces -z, and u is reversed so its winding still agrees with that
        // normal.
        mouth.Quad(new[] { 0, 0, -.005f }, new[] { -.03f, 0, 0 }, new[] { 0, .015f, 0 }, new[] { 0, 0, -1f });
        return m;
    }

    /// <summary>The sample pack's bytes; tweak may change the model first (tests break one part).</summary>
    public static byte[] Pack(Action<Model> tweak = null)
    {
        // A new model is built on each call, so a tweak never carries over to later packs.
        var m = Sample(); if (tweak != null) tweak(m);
        var s = new MemoryStream(); var w = new BinaryWriter(s);
        // Strings are written as an int32 byte count followed by the UTF-8 bytes.
        Action<string> str = t => { var b = Encoding.UTF8.GetBytes(t); w.Write(b.Length); w.Write(b); };
        Action<IEnumerable<float>> fs = v => { foreach (float f in v) w.Write(f); };
        w.Write(Encoding.ASCII.GetBytes("UMA1"));
        w.Write(m.Nodes.Count);
        // Each node record holds name, parent, local translation, an identity rotation written x,
        // y, z, w, and a unit scale.
        foreach (var n in m.Nodes) { str(n.Name); w.Write(n.Parent); fs(n.P); fs(new[] { 0f, 0, 0, 1 }); fs(new[] { 1f, 1, 1 }); }
        // Joints are listed in node order, so a joint's position in this list equals Model.JointOf
        // for that bone.
        var joints = m.Nodes.Where(n => n.Joint).ToList();
        w.Write(joints.Count);
        // Inverse bind of an unrotated bone: a translation by minus its world position, column-major.
        foreach (var n in joints) { w.Write(m.Nodes.IndexOf(n)); fs(new[] { 1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -n.World[0], -n.World[1], -n.World[2], 1 }); }
        w.Write(m.Anchors.Count);
        foreach (var a in m.Anchors) { w.Write(a.Node); str(a.Path); }
        // One embedded texture: the count 1, the byte length, then a 16×16 PNG.
        var png = Png(16, 16); w.Write(1); w.Write(png.Length); w.Write(png);
        w.Write(m.Mats.Count);
        // Each material name is followed by two zero ints.
        foreach (string mat in m.Mats) { str(mat); w.Write(0); w.Write(0); }
        w.Write(m.Parts.Count);
        foreach (var p in m.Parts)
        {
            int count = p.Pos.Count / 3;
            // Part header: node index, material index, skinned flag, vertex count.
            w.Write(p.Node); w.Write(p.Mat); w.Write(p.Skinned ? 1 : 0); w.Write(count);
            for (int i = 0; i < count; i++)
            {
                // Vertex data is interleaved: position, normal, UV, then four joint indices and
                // four weights when skinned.
                fs(p.Pos.GetRange(i * 3, 3)); fs(p.Nor.GetRange(i * 3, 3)); fs(p.UV.GetRange(i * 2, 2));
                if (p.Skinned) { foreach (int j in p.J.GetRange(i * 4, 4)) w.Write(j); fs(p.W.GetRange(i * 4, 4)); }
            }
            w.Write(p.Idx.Count); foreach (int i in p.Idx) w.Write(i);
        }
        return s.ToArray();
    }

    public static void WritePack(string path, Action<Model> tweak = null) { File.WriteAllBytes(path, Pack(tweak)); }

    /// <summary>
    /// Writes &lt;pack&gt;.umaoutline for the pack file as it is now. count and first (the first
    /// vertex's weight) let tests write a wrong count or an out-of-range value.
    /// </summary>
    public static void WriteOutline(string packPath, int count = 4, float first = 1f)
    {
        // The pack is loaded back to find each outline mesh's node index and vertex count as the
        // loader sees them.
        var p = UmaModelPack.Load(packPath);
        var s = new MemoryStream(); var w = new BinaryWriter(s);
        // The header holds the SHA-256 of the pack's bytes on disk now, which ties the outline to
        // this exact pack file.
        w.Write(Encoding.ASCII.GetBytes("UOL1")); w.Write(SHA256.HashData(File.ReadAllBytes(packPath))); w.Write(count);
        // Count 4 writes each outline mesh once; a larger count repeats the meshes, since i % 4
        // cycles through them.
        for (int i = 0; i < count; i++)
        {
            int node = Array.FindIndex(p.Nodes, n => n.Name == OutlineMeshes[i % 4]);
            // Single throws unless exactly one mesh hangs from that node.
            int n = p.Meshes.Single(x => x.Node == node).Positions.Length / 3;
            w.Write(node); w.Write(n);
            // Weights are first, then (j % 4) / 3, so vertices 1 to 4 get 1/3, 2/3, 1 and 0.
            for (int j = 0; j < n; j++) w.Write(j == 0 ? first : (j % 4) / 3f);
        }
        File.WriteAllBytes(Path.ChangeExtension(packPath, ".umaoutline"), s.ToArray());
    }

    /// <summary>An RGBA PNG with a gradient: signature, IHDR, one zlib IDAT, IEND, real CRCs.</summary>
    public static byte[] Png(int w, int h)
    {
        // Each row is one filter-type byte plus four bytes per pixel; the array starts zeroed, so
        // every row has filter 0.
        var raw = new byte[h * (w * 4 + 1)];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            int o = y * (w * 4 + 1) + 1 + x * 4;
            // Red rises with x and green with y, up to 255 at the last pixel (the Math.Max guard
            // covers a width or height of 1); blue is 160 and alpha is opaque.
            raw[o] = (byte)(x * 255 / Math.Max(1, w - 1)); raw[o + 1] = (byte)(y * 255 / Math.Max(1, h - 1)); raw[o + 2] = 160; raw[o + 3] = 255;
        }
        var z = new MemoryStream();
        // The stream is left open so that z can still be read after disposal flushes the
        // compressed data.
        using (var c = new ZLibStream(z, CompressionLevel.Optimal, true)) c.Write(raw, 0, raw.Length);
        var png = new MemoryStream(); png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // IHDR: big-endian width and height, then bit depth 8, colour type 6 (RGBA) and zero
        // compression, filter and interlace methods.
        Chunk(png, "IHDR", BE(w).Concat(BE(h)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
        Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }
    static byte[] BE(int v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }
    static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        // Bitwise CRC-32 with the reflected polynomial 0xEDB88320 over type and data: it starts at
        // all ones and is inverted when written.
        foreach (byte b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
        s.Write(BE(data.Length)); s.Write(body); s.Write(BE((int)~crc));
    }

    /// <summary>RIFF/WAVE, PCM tag 1, mono, 16 bits: a fading 440 Hz tone.</summary>
    public static byte[] Wav(int rate, float seconds)
    {
        int n = (int)(rate * seconds);
        var s = new MemoryStream(); var w = new BinaryWriter(s);
        // The RIFF size is 36 + n × 2, which is the file length minus the first 8 bytes.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // fmt chunk: size 16, PCM tag 1, one channel, the sample rate, byte rate rate × 2, block
        // align 2 and 16 bits.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
        // Amplitude 12000 fades linearly to 0 at the last sample; 22050 Hz × .8 s gives 17640
        // samples.
        for (int i = 0; i < n; i++) w.Write((short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 12000 * (1 - (double)i / n)));
        return s.ToArray();
    }

    /// <summary>
    /// The four sample characters' packs, icons and voices; an outline for tokai_teio only (the
    /// others take the missing-file path, so a stale one is removed).
    /// </summary>
    public static void WriteSample(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "icons")); Directory.CreateDirectory(Path.Combine(folder, "voice_official"));
        // One 256×256 icon is shared by all four characters.
        var icon = Png(256, 256);
        foreach (string stem in Stems)
        {
            string pack = Path.Combine(folder, stem + ".umabin");
            WritePack(pack);
            // Only tokai_teio gets an outline file; for the others any outline left from an
            // earlier run is deleted.
            if (stem == "tokai_teio") WriteOutline(pack); else File.Delete(Path.ChangeExtension(pack, ".umaoutline"));
            File.WriteAllBytes(Path.Combine(folder, "icons", stem + ".png"), icon);
            // Each character gets select, battle and death clips named JP_<stem>_<kind>.wav at
            // 22050 Hz.
            foreach (var (kind, seconds) in new[] { ("select", .8f), ("battle", 1f), ("death", 1.2f) })
                File.WriteAllBytes(Path.Combine(folder, "voice_official", "JP_" + stem + "_" + kind + ".wav"), Wav(22050, seconds));
        }
    }
}
