/// <summary>
/// Returns soleOffset minus signedHeight, clamped to ±maxCorrection. For example, an offset of
/// 0.05, a height of 0.2 and a maximum of 0.1 give -0.1. The result is zero when the foot is
/// ungrounded, the input is invalid, or the height is out of range.
/// </summary>
public static class GroundPolicy
{
    public static float Correction(bool grounded, float signedHeight,
                                   float soleOffset, float contactRange,
                                   float maxCorrection)
    {
        if (!grounded || float.IsNaN(signedHeight) || float.IsInfinity(signedHeight) ||
            contactRange <= 0f || maxCorrection <= 0f ||
            System.Math.Abs(signedHeight) > contactRange)
            return 0f;
        return System.Math.Max(-maxCorrection,
            System.Math.Min(maxCorrection, soleOffset - signedHeight));
    }
}
