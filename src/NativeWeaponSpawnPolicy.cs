/*
 * Gives the scale factor for a weapon name on one hand of a single unit id, with 1 meaning
 * unchanged.
 */
using System;
public static class NativeWeaponSpawnPolicy
{
    public static float Factor(int id,string name,bool left)
    {
        if(id!=196260109 || string.IsNullOrEmpty(name)) return 1f;
        // Removes the seven-character "(Clone)" suffix so instance names match prefab names.
        if(name.EndsWith("(Clone)",StringComparison.Ordinal))
            name=name.Substring(0,name.Length-7);
        if(!left && name=="KnightSword_1 Weapons_VB") return 0.55f;
        if(left && (name=="KnightShieldNew_1 Weapons_VB" ||
                    name=="KnightShield_1 Weapons_VB")) return 0.5f;
        return 1f;
    }
}
