/// <summary>
/// Picks eye and mouth tiles from a four-column atlas, where U steps 0.25 per column and V steps
/// -0.125 per row. For example, tile 8 maps to U=0 and V=-0.25. Eyes show tile 8 when dead, or for
/// 0.22 s of each 3.6 s cycle. A speaking mouth alternates between tiles 2 and 5 eight times a
/// second. Name rules hide cheek meshes, shift mouth U by 0.25, and drop transparency for eye,
/// mouth and hair materials.
/// </summary>
public static class FacePolicy
{
    public static float EyeU(int tile) { return 0.25f * (tile % 4); }
    public static float EyeV(int tile) { return -0.125f * (tile / 4); }
    public static int EyeTile(float time, float phase, bool dead)
    {
        if (dead) return 8;
        float t = (time + phase) % 3.6f;
        return t >= 3f && t < 3.22f ? 8 : 0;
    }
    public static int MouthTile(float elapsed, bool speaking, bool dead)
    {
        if (speaking)
        {
            int frame = (int)(System.Math.Max(0f, elapsed) * 8f) % 2;
            return frame != 0 ? 2 : 5;
        }
        return dead ? 3 : 1;
    }
    public static float MouthU(int tile) { return 0.25f * (tile % 4 - 1); }
    public static float MouthV(int tile) { return -0.125f * (tile / 4); }
    public static bool Render(string name)
    {
        return !name.StartsWith("M_Cheek", System.StringComparison.Ordinal);
    }
    public static float U(string name, float u)
    {
        return name.StartsWith("M_Mouth", System.StringComparison.Ordinal) ? u + 0.25f : u;
    }
    public static bool Transparent(string name, bool original)
    {
        return original && !name.Contains("_eye") && !name.Contains("_mouth") &&
               !name.Contains("_hair");
    }
}
