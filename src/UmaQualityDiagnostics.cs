/*
 * Collects per-frame timing plus grip, foot and collision counters, and logs one averaged summary
 * line after at least three seconds of unscaled time. Callers wrap work in Begin and End, passing
 * Begin's timestamp to End. The first Begin in a new frame closes the previous frame. All counters
 * are static and shared, and they reset after each log line.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using Debug = UnityEngine.Debug;

internal static class UmaQualityDiagnostics {
    private static int frame = -1, active, peak, frames, grips, improved, feet, collisions;
    private static float elapsed, gripBefore, gripAfter, maxFrame;
    private static double workMs;
    private static readonly double ticksToMs = 1000.0 / Stopwatch.Frequency;

    internal static long Begin() {
        if (frame != Time.frameCount) {
            // A frame counts only if Begin ran in it (active > 0). peak is the most Begin calls
            // seen in any one counted frame.
            if (active > 0) { frames++; peak = Math.Max(peak, active); float dt = Time.unscaledDeltaTime; elapsed += dt; maxFrame = Math.Max(maxFrame, dt); }
            active = 0; frame = Time.frameCount;
            if (elapsed >= 3f && frames > 0) {
                // fps divides counted frames by summed frame time; for example, 180 frames over
                // 3.0 s logs 60.0. Grip averages fall back to 0 when there are no samples, which
                // avoids dividing by zero.
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "UMA_QUALITY frames={0} peakUnits={1} fps={2:F1} maxFrameMs={3:F1} visualMsPerFrame={4:F2} gripSamples={5} gripImproved={6} gripErrorBefore={7:F3} gripErrorAfter={8:F3} footSamples={9} collisionCorrections={10}", frames, peak, frames / elapsed, maxFrame * 1000f, workMs / frames, grips, improved, grips > 0 ? gripBefore / grips : 0f, grips > 0 ? gripAfter / grips : 0f, feet, collisions));
                collisions = feet = improved = grips = peak = frames = 0; maxFrame = gripAfter = gripBefore = elapsed = 0f; workMs = 0;
            }
        }
        active++; return Stopwatch.GetTimestamp();
    }
    internal static void End(long start) => workMs += (Stopwatch.GetTimestamp() - start) * ticksToMs;
    internal static void Grip(float before, float after) {
        // A non-finite pair is dropped whole, so the sums stay finite. A sample counts as improved
        // only when after is lower by more than 1e-5.
        if (float.IsNaN(before + after) || float.IsInfinity(before + after)) return; grips++; gripBefore += before; gripAfter += after; if (after + 0.00001f < before) improved++;
    }
    internal static void Foot() => feet++;
    internal static void Collision() => collisions++;
}
