/// <summary>
/// Pure grip checks: a joint needs all three flags, the visual proxy stays off, and reach may
/// exceed arm by at most 12%.
/// </summary>
public static class UnifiedGripPolicy {
    public static bool UseJoint(bool correctWeapon,bool connected,bool active){return correctWeapon&&connected&&active;}
    public static bool UseVisualProxy(){return false;}
    public static bool Reachable(float arm,float reach){return arm>0f&&reach>=0f&&!float.IsNaN(arm+reach)&&!float.IsInfinity(arm+reach)&&reach<=arm*1.12f;}
}
