/*
 * Computes a per-channel shading multiplier from a direction vector. The direction is compared
 * with a fixed light direction, remapped to 0–1, and smoothstepped. Lit sides stay near white, and
 * shaded sides lose up to 9%, 10% and 6% of red, green and blue. HairRgb scales that darkening by
 * 2.3, 2.4 and 2. Enabled accepts only the profile "soft" in any case, with surrounding spaces
 * allowed.
 */
using System;

public static class SoftLight
{
    private const float Kx = 0.45f, Ky = 0.5f, Kz = 0.7f;
    /// <summary>
    /// Length of (Kx, Ky, Kz): 0.2025 + 0.25 + 0.49 = 0.9425, which makes the dot a true cosine.
    /// </summary>
    private static readonly float length = (float)Math.Sqrt(Kx * Kx + Ky * Ky + Kz * Kz);

    public static bool Enabled(string profile)
    { return string.Equals((profile ?? "").Trim(), "soft", StringComparison.OrdinalIgnoreCase); }

    public static bool Part(string n)
    {
        return n.StartsWith("M_Body", StringComparison.Ordinal)
            || n.StartsWith("M_Hair", StringComparison.Ordinal) || n.StartsWith("M_Tail", StringComparison.Ordinal);
    }

    public static float[] HairRgb(float x, float y, float z)
    {
        var nominal = Rgb(x, y, z);
        // Fully shaded hair gives 1 − 0.09·2.3 = 0.793, 0.76 and 0.88.
        return new[] { 1f - (1f - nominal[0]) * 2.3f, 1f - (1f - nominal[1]) * 2.4f, 1f - (1f - nominal[2]) * 2f };
    }

    public static float[] Rgb(float x, float y, float z)
    {
        var g = (float)Math.Sqrt(x * x + y * y + z * z);
        // A zero, NaN or infinite vector gets no shading.
        if (g < 1e-6f || float.IsNaN(g) || float.IsInfinity(g)) return new[] { 1f, 1f, 1f };
        // Maps the cosine from −1..1 onto 0..1.
        var dot = 0.5f + 0.5f * (x * Kx + y * Ky + z * Kz) / (length * g);
        // Clamps to the 0.3–0.74 window; a dot of 0.52 gives 0.5, which the smoothstep keeps at
        // 0.5.
        var raw = Math.Max(0f, Math.Min(1f, (dot - 0.3f) / 0.44f));
        var t = raw * raw * (3f - 2f * raw);
        float sh = 1f - t;
        return new[] { 1f - 0.09f * sh, 1f - 0.1f * sh, 1f - 0.06f * sh };
    }
}
