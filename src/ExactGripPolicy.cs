/// <summary>
/// Solves a two-segment reach. Both segments are stretched uniformly, up to MaxStretch, until 99.5%
/// of their length reaches reach. Then x is the distance along the reach line to the joint and h is
/// its perpendicular offset. For example, a=b=reach=1 gives x=0.5 and h of about 0.866. Bad input
/// returns false.
/// </summary>
public static class ExactGripPolicy
{
    public const float MaxStretch = 4.5f;
    public static bool Solve(float a, float b, float reach, out float stretch,
                             out float x, out float h)
    {
        stretch = 1f;
        x = h = 0f;
        if (a <= 0.0001f || b <= 0.0001f || reach <= 0.0001f ||
            float.IsNaN(a + b + reach) || float.IsInfinity(a + b + reach))
            return false;

        stretch = System.Math.Max(1f, reach / ((a + b) * 0.995f));
        if (stretch > MaxStretch) return false;
        a *= stretch;
        b *= stretch;
        if (reach <= System.Math.Abs(a - b) || reach >= a + b) return false;

        x = (a * a + reach * reach - b * b) / (2f * reach);
        h = (float)System.Math.Sqrt(System.Math.Max(0f, a * a - x * x));
        return true;
    }
}
