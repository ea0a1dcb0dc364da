/// <summary>
/// Never hides when custom is set or the path is empty. Otherwise hides when nativeSkin is true or
/// the path starts with one of the listed ordinal prefixes.
/// </summary>
public static class VisualPolicy {
    public static bool Hide(string path, bool nativeSkin, bool custom) {
        // Passing alternate as false leaves the unskinned skeleton prefix unhidden.
        return Hide(path, nativeSkin, custom, false);
    }
    public static bool Hide(string path, bool nativeSkin, bool custom, bool alternate) {
        if (custom || string.IsNullOrEmpty(path)) return false;
        return (alternate && path.StartsWith("TabsUnit_Skeleton_Unskinned/", System.StringComparison.Ordinal))
            || nativeSkin || path.StartsWith("Rigidbodies/Mesh/", System.StringComparison.Ordinal)
            || path.StartsWith("Rigidbodies/Head/SpawnEyes/", System.StringComparison.Ordinal)
            || path.StartsWith("CP_", System.StringComparison.Ordinal);
    }
}
