/*
 * Pure weapon-fit helpers. Eligible accepts seven hard-coded names. Scale clamps chibi/native to
 * 0.45–0.75, falling back to 0.6; for example, 0.5/1 gives 0.5. BoxDistanceSquared measures a
 * point's squared distance to an origin-centred box with the given half-extents.
 */
using System;
public static class WeaponFitPolicy {
    public static bool Eligible(string name) {
        switch(name){case "Oguri Cap":case "Mejiro McQueen":case "Gold Ship":case "Daiwa Scarlet":case "Haru Urara":case "Symboli Rudolf":case "Vodka":return true;default:return false;}
    }
    public static float Scale(float chibi,float native){if(chibi<=0||native<=0||float.IsNaN(chibi+native)||float.IsInfinity(chibi+native))return .6f;return Math.Max(.45f,Math.Min(.75f,chibi/native));}
    public static float BoxDistanceSquared(float x,float y,float z,float ex,float ey,float ez){x=Math.Max(0,Math.Abs(x)-ex);y=Math.Max(0,Math.Abs(y)-ey);z=Math.Max(0,Math.Abs(z)-ez);return x*x+y*y+z*z;}
    /// <summary>
    /// Prefer applies only while current is negative and needs a gain of more than 0.0001.
    /// </summary>
    public static bool Prefer(float candidate,float current){return current<0&&candidate>current+.0001f;}
}
