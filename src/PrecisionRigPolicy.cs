/*
 * Unity-free helpers: a clamped two-bone triangle solve, an update interval by distance, and
 * finger curl angles.
 */
using System;

// Pure, dependency-free decisions.
public static class PrecisionRigPolicy
{
    public static bool Solve(float a,float b,float goal,out float d,out float x,out float h)
    {
        d=x=h=0; if(a<=1e-4f||b<=1e-4f||goal<0||float.IsNaN(a+b+goal)||float.IsInfinity(a+b+goal))return false;
        // Keeps the reach strictly inside the range |a-b| to a+b by 0.5% of the shorter segment;
        // for example, a=0.3, b=0.25 and goal=1 give d=0.54875.
        float g=Math.Min(a,b)*.005f; d=Math.Max(Math.Abs(a-b)+g,Math.Min(a+b-g,goal));
        // By the law of cosines, x is the middle joint's projection along d and h its height off
        // that line.
        x=(a*a+d*d-b*b)/(2*d); h=(float)Math.Sqrt(Math.Max(0,a*a-x*x)); return true;
    }
    public static float Interval(float distance){return distance<20?0:distance<45?1/30f:distance<80?1/15f:.25f;}
    public static float GripAngle(string name,bool held,bool fist)
    {
        if(!held&&!fist)return 0;
        if(name.StartsWith("Thumb_"))return name.Contains("_01_")?18:25;
        if(name.StartsWith("Index_")||name.StartsWith("Ring_"))return name.Contains("_01_")?40:55;
        return 0;
    }
}
