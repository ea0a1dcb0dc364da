/*
 * Checks the loaders for the model pack, its outline side file, voice WAV data and mouth layers
 * against generated sample files. Each test writes bytes into its own temporary directory, runs a
 * loader on them and asserts either the loaded content or an InvalidDataException. The refusal
 * tests build a bad file in one of two ways: by cutting or padding the good sample's bytes, or by
 * letting SampleFiles edit one field of the model before it is written.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The file-format checks that registration rests on: each refusal is an InvalidDataException
/// (or the documented result), so a bad file is skipped instead of half-loaded.
/// </summary>
public sealed class PackFormatTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test gets a fresh directory
    /// named with a new GUID, and Dispose deletes it with all its contents.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "umachibi-format-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Tests that pass no name reuse model.umabin, so within one test a later write replaces the
    /// earlier file.
    /// </summary>
    string Write(byte[] bytes, string name = "model.umabin")
    {
        string path = Path.Combine(dir, name); File.WriteAllBytes(path, bytes); return path;
    }

    [Fact]
    public void PackLoadsTheSample()
    {
        var p = UmaModelPack.Load(Write(SampleFiles.Pack()));
        Assert.Equal(SampleFiles.AnchorNames, p.Anchors.Select(a => p.Nodes[a.Node].Name));
        Assert.Equal("Rigidbodies/Skeleton/Hip/Chest/Arm_L/Elbow_L", p.Anchors[5].Path);
        Assert.Equal(6, p.Meshes.Length);
        // At least 20 joints must get a positive limit from RigMotionPolicy, by the name of the
        // node each joint sits on.
        Assert.True(p.Joints.Count(j => RigMotionPolicy.Limit(p.Nodes[j.Node].Name) > 0) >= 20);
        // Positions is a flat x, y, z array, so the indices where i % 3 == 1 (1, 4, 7, ...) pick
        // every y; across the skinned meshes the lowest must be 0 to three decimals and the
        // highest between .95 and 1.05.
        var ys = p.Meshes.Where(m => m.Skinned).SelectMany(m => m.Positions.Where((_, i) => i % 3 == 1)).ToArray();
        Assert.Equal(0f, ys.Min(), 3); Assert.InRange(ys.Max(), .95f, 1.05f);
    }

    [Theory]
    [InlineData("magic", "Magic")]
    [InlineData("too short", "Magic")]
    [InlineData("truncated", "Truncated")]
    [InlineData("trailing", "Trailing")]
    [InlineData("cycle", "Cycle")]
    [InlineData("anchor not a joint", "Anchor")]
    [InlineData("anchor path", "Anchor")]
    [InlineData("nan", "Nonfinite")]
    [InlineData("weight sum", "Weight sum")]
    public void PackRefuses(string what, string reason)
    {
        byte[] ok = SampleFiles.Pack();
        // Each case changes one thing in the good sample: "magic" swaps the first four bytes, "too
        // short" keeps 3 bytes, which is still refused with the Magic reason, "truncated" keeps
        // half the bytes, and "trailing" appends one zero byte.
        byte[] bad = what switch
        {
            "magic" => new byte[] { (byte)'U', (byte)'M', (byte)'A', (byte)'2' }.Concat(ok.Skip(4)).ToArray(),
            "too short" => ok.Take(3).ToArray(),
            "truncated" => ok.Take(ok.Length / 2).ToArray(),
            "trailing" => ok.Concat(new byte[1]).ToArray(),
            "cycle" => SampleFiles.Pack(m => m.Nodes[0].Parent = m.Find("Head")),
            "anchor not a joint" => SampleFiles.Pack(m => m.Anchors[3].Node = m.Find("M_Face")),
            "anchor path" => SampleFiles.Pack(m => m.Anchors[0].Path = "Skeleton/Hip"),
            "nan" => SampleFiles.Pack(m => m.Nodes[5].P[1] = float.NaN),
            "weight sum" => SampleFiles.Pack(m => m.Parts[0].W[1] = .002f),
            _ => throw new ArgumentException(what)
        };
        // Only the start of the message is compared, so the reason strings above are prefixes of
        // the loader's messages.
        Assert.StartsWith(reason, Assert.Throws<InvalidDataException>(() => UmaModelPack.Load(Write(bad))).Message);
    }

    [Fact]
    public void PackAcceptsWeightSumWithinTolerance()
    {
        // The same field set to .002 is refused in PackRefuses, so the weight-sum tolerance lies
        // between the two values.
        Assert.NotNull(UmaModelPack.Load(Write(SampleFiles.Pack(m => m.Parts[0].W[1] = .0005f))));
    }

    [Fact]
    public void OutlineMissingIsEmptyAndValidHasFourEntries()
    {
        string pack = Write(SampleFiles.Pack());
        var p = UmaModelPack.Load(pack);
        // Before WriteOutline there is no outline file and the result is an empty map rather than
        // an exception; after it, the keys are node indices whose names match OutlineMeshes, with
        // one value per vertex (Positions length / 3).
        Assert.Empty(NativeOutline.Load(pack, p));
        SampleFiles.WriteOutline(pack);
        var map = NativeOutline.Load(pack, p);
        Assert.Equal(SampleFiles.OutlineMeshes, map.Keys.Select(k => p.Nodes[k].Name));
        foreach (var kv in map) Assert.Equal(p.Meshes.Single(m => m.Node == kv.Key).Positions.Length / 3, kv.Value.Length);
    }

    [Fact]
    public void OutlineRefusesAPackChangedAfterwards()
    {
        string pack = Write(SampleFiles.Pack());
        SampleFiles.WriteOutline(pack);
        // The pack is rewritten after the outline with one tiny coordinate change, and the outline
        // must then refuse to load against the changed pack.
        SampleFiles.WritePack(pack, m => m.Nodes[0].P[0] = .001f);
        Assert.Throws<InvalidDataException>(() => NativeOutline.Load(pack, UmaModelPack.Load(pack)));
    }

    [Theory]
    [InlineData(3, 1f)]
    [InlineData(5, 1f)]
    [InlineData(4, 1.5f)]
    [InlineData(4, -.1f)]
    [InlineData(4, float.NaN)]
    public void OutlineRefusesCountOrRange(int count, float first)
    {
        string pack = Write(SampleFiles.Pack());
        // Count 3 or 5 is refused even with an in-range first value of 1; with count 4, a first
        // value of 1.5, -.1 or NaN is refused.
        SampleFiles.WriteOutline(pack, count, first);
        Assert.Throws<InvalidDataException>(() => NativeOutline.Load(pack, UmaModelPack.Load(pack)));
    }

    [Fact]
    public void VoiceDecodesTheSample()
    {
        // One second at 22050 Hz gives 22050 samples, and the peak must pass .1, so the decoded
        // audio is not silent.
        var v = VoiceWave.Decode(SampleFiles.Wav(22050, 1f));
        Assert.Equal(22050, v.Rate); Assert.Equal(22050, v.Samples.Length);
        Assert.True(v.Samples.Max(Math.Abs) > .1f);
    }

    /// <summary>Overwrites `size` bytes at `offset` of the 44-byte header with `value`.</summary>
    [Theory]
    [InlineData(0, 0, 4)]        // not RIFF
    [InlineData(8, 0, 4)]        // not WAVE
    [InlineData(20, 3, 2)]       // float, not PCM
    [InlineData(22, 2, 2)]       // stereo
    [InlineData(34, 8, 2)]       // 8-bit
    [InlineData(40, 1 << 20, 4)] // data chunk longer than the file
    [InlineData(24, 4000, 4)]    // rate too low
    [InlineData(24, 100000, 4)]  // rate too high
    public void VoiceRefuses(int offset, int value, int size)
    {
        byte[] b = SampleFiles.Wav(22050, .1f);
        // On a little-endian machine this writes the low size bytes of value, e.g. 3 with size 2
        // puts 03 00 at offset 20, which is the format field in the 44-byte header.
        Array.Copy(BitConverter.GetBytes(value), 0, b, offset, size);
        Assert.Throws<InvalidDataException>(() => VoiceWave.Decode(b));
    }

    /// <summary>One disjoint quad per layer with the given normal z, plus an optional triangle (0, 1, extra).</summary>
    static (int[], float[]) Mouth(float[] layers, int extra = 0)
    {
        // Layer k uses vertices 4k to 4k + 3 as triangles (0, 1, 2) and (0, 2, 3); e.g. layers {
        // -1, 1 } give indices 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7, with four normals (0, 0, z) per
        // layer.
        var idx = layers.SelectMany((_, k) => new[] { 0, 1, 2, 0, 2, 3 }.Select(i => i + 4 * k));
        // With two layers there are vertices 0 to 7, so an extra of 4 joins the first layer to the
        // second, 8 points past the last vertex, and -1 is negative.
        if (extra != 0) idx = idx.Concat(new[] { 0, 1, extra });
        return (idx.ToArray(), layers.SelectMany(z => Enumerable.Repeat(new[] { 0, 0, z }, 4).SelectMany(n => n)).ToArray());
    }

    [Fact]
    public void MouthKeepsOnlyTheFrontLayer()
    {
        var p = UmaModelPack.Load(Write(SampleFiles.Pack()));
        var mouth = p.Meshes.Single(m => p.Nodes[m.Node].Name == "M_Mouth");
        // Six indices is one quad, and every kept vertex has normal z = 1, so only the +z layer
        // survives.
        var kept = MouthLayers.OuterTriangles(mouth.Indices, mouth.Normals);
        Assert.Equal(6, kept.Length);
        Assert.All(kept, i => Assert.Equal(1f, mouth.Normals[i * 3 + 2]));
        var (idx, nor) = Mouth(new[] { -1f, 1f });
        // Here the front layer is the second quad, so its vertices 4 to 7 are returned even though
        // it comes last in the index list.
        Assert.Equal(new[] { 4, 5, 6, 4, 6, 7 }, MouthLayers.OuterTriangles(idx, nor));
    }

    [Theory]
    [InlineData(new[] { 1f, 1f, -1f }, 0)] // two front layers
    [InlineData(new[] { 1f }, 0)]          // no inner layer
    [InlineData(new[] { 1f, -1f, 0f }, 0)] // a layer with ambiguous normals
    [InlineData(new[] { 1f, -1f }, 4)]     // a triangle joining front and inner
    [InlineData(new[] { 1f, -1f }, 8)]     // index past the vertices
    [InlineData(new[] { 1f, -1f }, -1)]    // negative index
    public void MouthRefuses(float[] layers, int extra)
    {
        var (idx, nor) = Mouth(layers, extra);
        Assert.Throws<InvalidDataException>(() => MouthLayers.OuterTriangles(idx, nor));
    }
}
