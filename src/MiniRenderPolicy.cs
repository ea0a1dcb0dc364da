/*
 * Maps material names and a distance to shader names, render queues and outline settings.
 */
using System;
public static class MiniRenderPolicy
{
    public static string Choose(bool transparent, Func<string, bool> available)
    {
        // The first name that `available` accepts wins; null if it accepts none.
        var names = transparent
            ? new[] { "Unlit/Transparent", "Particles/Standard Unlit", "Standard", "Legacy Shaders/Transparent/Diffuse" }
            : new[] { "Unlit/Texture", "Particles/Standard Unlit", "Standard", "Legacy Shaders/Diffuse" };
        foreach (var n in names) if (available(n)) return n;
        return null;
    }
    public static bool Outline(string n)
    {
        return n.StartsWith("M_Body", StringComparison.Ordinal) ||
            n.StartsWith("M_Face", StringComparison.Ordinal) ||
            n.StartsWith("M_Hair", StringComparison.Ordinal) ||
            n.StartsWith("M_Tail", StringComparison.Ordinal);
    }
    public static string OfficialName(string n)
    {
        return Outline(n) ? "Gallop/3D/Chara/MiniCharaBody" :
            n.StartsWith("M_Eye", StringComparison.Ordinal) ? "Gallop/3D/Chara/MiniCharaEye" :
            null;
    }
    public static int Queue(string n, bool transparent)
    {
        // Transparent gets 3001; opaque mouth, eye and other parts get 2002, 2001 and 2000, so
        // mouth draws after eyes, which draw after the rest.
        return transparent ? 3001 :
            n.StartsWith("M_Mouth", StringComparison.Ordinal) ? 2002 :
            n.StartsWith("M_Eye", StringComparison.Ordinal) ? 2001 : 2000;
    }
    public static float OutlineWidthGain() { return 1.25f; }
    public static float[] OutlineTint() { return new[] { .42f, .35f, .32f }; }
    public static float OutlineScale(float d)
    {
        if (float.IsNaN(d)) return 1.25f;
        // Smoothstep from 1.25 at d ≤ 8 to 3.0 at d ≥ 32; d = 20 gives t = 0.5 and a scale of
        // 2.125.
        float t = Math.Max(0, Math.Min(1, (d - 8) / 24f));
        return 1.25f + 1.75f * t * t * (3 - 2 * t);
    }
    /// <summary>
    /// Hysteresis: a visible outline stays visible until d reaches 120, and a hidden one reappears
    /// only below 100.
    /// </summary>
    public static bool OutlineVisible(bool current, float d) { return current ? d < 120f : d < 100f; }
}
