/*
 * Tuning data for secondary bones: weighted blend entries, angle limits chosen by name prefix, and
 * an exponential smoothing step that depends on frame time.
 */
using System;

public static class RigMotionPolicy
{
    public sealed class Blend
    {
        public readonly string Name,A,B; public readonly float Weight;
        public Blend(string name,string a,string b,float weight){Name=name;A=a;B=b;Weight=weight;}
    }
    /// <summary>
    /// Three entries, each naming a target, two sources and a weight.
    /// </summary>
    public static readonly Blend[] Auxiliary=new[]{
        new Blend("Waist","Hip","Chest",.45f),new Blend("Shoulder_L","Chest","Arm_L",.23f),
        new Blend("Shoulder_R","Chest","Arm_R",.23f)};
    /// <summary>
    /// The first matching prefix wins, and unlisted names get 0, which makes Step clamp their
    /// target to 0.
    /// </summary>
    public static float Limit(string n)
    {
        if(n.StartsWith("Sp_He_Hair"))return 10;
        if(n.StartsWith("Sp_He_Ear")||n.StartsWith("Ear_"))return 7;
        if(n.StartsWith("Sp_Hi_Tail"))return 14;
        if(n.StartsWith("Sp_Hi_MSkirt"))return 5;
        if(n.StartsWith("Sp_Hi_Ribbon")||n.StartsWith("Sp_Ch_Ribbon")||n.StartsWith("Sp_He_Acc"))return 6;
        return 0;
    }
    public static float Step(float current,float target,float dt,float limit)
    {
        target=Math.Max(-limit,Math.Min(limit,target));
        dt=Math.Max(0,Math.Min(.25f,dt));
        // dt is capped at 0.25. At dt = 1/60 the value closes about 18% of the gap to target.
        return current+(target-current)*(1-(float)Math.Exp(-12f*dt));
    }
}
