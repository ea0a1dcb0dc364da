/*
 * Loads a 256×256 PNG named after the given file's stem from the root's icons folder and wraps it
 * in a sprite pivoted at its center. It installs the sprite as the entity's icon, then reads the
 * icon back to confirm the assignment took effect.
 */
using System.IO;
using UnityEngine;
using Landfall.TABS;

internal static class UmaIconRuntime
{
    internal static void Install(DatabaseEntity entity, string root, string file)
    {
        string stem = Path.GetFileNameWithoutExtension(file);
        string path = Path.Combine(Path.Combine(root, "icons"), stem + ".png");
        if (!File.Exists(path)) throw new FileNotFoundException("Icon missing", path);
        // LoadImage replaces the 2×2 size with the decoded image's size, so the 256×256 check can
        // only run after decoding; a failed or wrong-sized decode destroys the texture before
        // throwing.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false)
            || texture.width != 256 || texture.height != 256)
        { Object.Destroy(texture); throw new InvalidDataException("Icon decode"); }
        texture.name = "UmaIcon_" + stem; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(.5f, .5f), 100f);
        sprite.name = texture.name;
        // The getter prefers a non-empty path and would otherwise bypass memory.
        entity.SetSpriteIconPath(string.Empty);
        entity.SetSpriteIcon(sprite);
        if (entity.GetSpriteIcon() != sprite) throw new System.InvalidOperationException("Icon getter mismatch");
        Debug.Log("UMA_ICON_READY " + stem);
    }
}
