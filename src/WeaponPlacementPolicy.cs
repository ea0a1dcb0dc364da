/*
 * Pure placement gates built from flags and finite measurements.
 */
using System;
public static class WeaponPlacementPolicy {
    private static bool Finite(float x){ return !float.IsNaN(x) && !float.IsInfinity(x); }
    public static bool Direct(bool roster,bool ranged,bool holdable,bool physical,bool nativeHand) { return roster && ranged && !holdable && !physical && nativeHand; }
    /// <summary>
    /// Shift may reach 80% of height; with height 1, shift can be at most 0.8.
    /// </summary>
    public static bool Physical(bool placement,bool kinematic,bool joints,int count,float shift,float height) { return placement && kinematic && joints && (count==1||count==2) && Finite(shift) && Finite(height) && height>0.1f && shift>=0 && shift<=height*.8f; }
    /// <summary>
    /// Overlap may rise by at most 0.005 but is always allowed up to 0.01, and never above 0.015;
    /// with beforeOverlap 0, afterOverlap must be at most 0.01.
    /// </summary>
    public static bool Accept(float joint,float grip,float beforeOverlap,float afterOverlap) { return Finite(joint)&&Finite(grip)&&Finite(beforeOverlap)&&Finite(afterOverlap)&&joint<=.005f&&grip<=.01f&&afterOverlap<=.015f&&afterOverlap<=Math.Max(.01f,beforeOverlap+.005f); }
}
