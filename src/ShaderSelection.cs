/*
 * Returns the first shader name in a fixed fallback order that the callback accepts, or null when
 * none is available.
 */
using System;

public static class ShaderSelection
{
    public static string Choose(bool transparent, Func<string, bool> available)
    {
        var names = transparent
            ? new[] { "Unlit/Transparent", "Standard", "Legacy Shaders/Transparent/Diffuse", "Particles/Standard Unlit" }
            : new[] { "Unlit/Texture", "Standard", "Legacy Shaders/Diffuse", "Particles/Standard Unlit" };
        foreach (var name in names) if (available(name)) return name;
        return null;
    }
}
