/*
 * Maps a repacked flag to reference bundle and probe result file names. Soft staging is flagged
 * only for SoftLight parts, and a 0.5 alpha cutoff only for transparent M_Mayu nodes.
 */
using System;

public static class ShaderPackagePolicy
{
    public const string CustomFile = "uma_mini_2019.unity3d";
    public const string CustomName = "UmaChibi/MiniSurface";

    public static string Reference(bool repacked)
    {
        return repacked ? "render_reference_v7.unity3d" : "render_reference.unity3d";
    }

    public static string Marker(bool repacked)
    {
        return repacked ? "official_shader_probe_v7.result.txt" : "official_shader_probe.result.txt";
    }

    public static float Stage(bool soft, string node)
    {
        return soft && SoftLight.Part(node) ? 1f : 0f;
    }

    public static float Cutoff(string node, bool transparent)
    {
        return transparent && node.StartsWith("M_Mayu", StringComparison.Ordinal) ? 0.5f : 0f;
    }
}
