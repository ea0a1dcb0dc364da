/// <summary>
/// Pure helpers for procedural limb and creature motion. Each speed input is clamped to 0..1, so
/// amplitudes and periods move linearly between a standing value and a full-speed value. The class
/// keeps no state: callers store what SmoothSpeed and AdvanceTailPhase return and pass it back on
/// the next frame, and they pass the stored phase and speed to the tail and ear oscillators.
/// </summary>
public static class CombatMotionPolicy
{
    /// <summary>
    /// Returns how much to scale two segments so that they reach goal, limited to the range
    /// 1..1.65. Degenerate or non-finite input returns 1. For example, a=b=1 and goal=2.5 give
    /// 2.5/1.99, about 1.256.
    /// </summary>
    public static float ReachScale(float a, float b, float goal)
    {
        if (a <= 0.0001f || b <= 0.0001f ||
            goal < 0f ||
            float.IsNaN(a + b + goal) ||
            float.IsInfinity(a + b + goal))
            return 1f;
        float sourceReach = (a + b) * 0.995f;
        return System.Math.Max(1f, System.Math.Min(1.65f,
            goal / sourceReach));
    }
    private static float Clamp(float x, float a, float b)
    {
        return System.Math.Max(a, System.Math.Min(b, x));
    }
    public static float Tail(float time, float speed, float phase, int vertical)
    {
        speed = Clamp(speed, 0f, 1f);
        // The period shortens with speed. For example, a horizontal swing at speed 1 gives
        // 0.854-0.271, which is 0.583 s per cycle.
        float period = vertical != 0 ? 0.779f - 0.297f * speed
            : 0.854f - 0.27099997f * speed;
        float amplitude = vertical != 0 ? 17.3f + 18.400002f * speed
            : 24.9f + 20.6f * speed;
        float damping = 0.16f + 0.32f * speed;
        return Clamp((float)System.Math.Sin(
            2 * System.Math.PI * (time / period + phase)) * amplitude * damping,
            -24f, 24f);
    }
    public static float SmoothSpeed(float current, float target, float dt)
    {
        dt = Clamp(dt, 0f, 0.25f);
        // Framerate-independent exponential smoothing. For example, dt=0.1 gives a blend of
        // 1-e^-0.3, about 0.26 of the way to the target.
        float blend = 1f - (float)System.Math.Exp(-3f * dt);
        return Clamp(current + (Clamp(target, 0f, 1f) - current) * blend,
                     0f, 1f);
    }
    public static float AdvanceTailPhase(float phase, float speed, float dt)
    {
        float cycles = phase + Clamp(dt, 0f, 0.25f) * (0.28f + 0.37f *
            Clamp(speed, 0f, 1f));
        // Keeping only the fractional part holds the phase in 0..1. For example, 0.9+0.25*0.65 is
        // 1.0625, which wraps to 0.0625.
        return cycles - (float)System.Math.Floor(cycles);
    }
    public static float TailAngle(float phase, float speed, float lag, int vertical)
    {
        float s = Clamp(speed, 0f, 1f);
        float amp = vertical != 0 ? 2f + 4f * s : 3.5f + 8.5f * s;
        return (float)System.Math.Sin(2 * System.Math.PI *
            (phase - lag + (vertical != 0 ? 0.25f : 0f))) * amp;
    }
    public static float Ear(float time, float speed, float phase)
    {
        return (float)System.Math.Sin(2 * System.Math.PI *
            (time / 1.25f + phase)) * (3.5f + 5f * Clamp(speed, 0f, 1f));
    }
}
