/*
 * Builds a clip name of the form JP_, model file name without extension, _kind, .wav for the kinds
 * select, battle and death, and throws otherwise; Replace is true only when all three flags are.
 */
using System;
using System.IO;
public static class JapaneseVoicePolicy
{
    public static string Path(string model, string kind)
    {
        if (kind != "select" && kind != "battle" && kind != "death") throw new ArgumentException("kind");
        return "JP_" + System.IO.Path.GetFileNameWithoutExtension(model) + "_" + kind + ".wav";
    }
    public static bool Replace(bool known, bool requested, bool unlocked) { return known && requested && unlocked; }
}
