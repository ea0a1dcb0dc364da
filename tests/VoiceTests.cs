/*
 * Tests that plugin characters speak their own clips through AudioSource, while other units keep
 * the game's stock sounds recorded in UnitSounds.Played. Each test first notes how many entries
 * both play lists hold and compares only what was added after that, so earlier tests do not affect
 * the result. Units are spawned at their own x positions. Tests destroy what they made and usually
 * step a frame before the next test runs.
 */
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Japanese voices: the selection line, battle and death lines with their limits, and stock sounds for other units.
/// </summary>
[Collection("Plugin")]
public sealed class VoiceTests
{
    public VoiceTests(PluginFixture fixture) { }

    // Lines last at most 1.2 s: waiting 1.5 s lets earlier ones end, freeing the five-line cap.
    static void Quiet() { PluginFixture.Frames(90); }
    /// <summary>
    /// Each index gets its own spot along x, e.g. i = 6 gives x = 184.
    /// </summary>
    static Unit At(string name, int i) { return PluginFixture.Spawn(name, new Vector3(160 + 4 * i, 0, 0)); }
    /// <summary>
    /// Skip drops the history recorded before `from`, so only clips played during the test are
    /// returned.
    /// </summary>
    static string[] Clips(int from) { return AudioSource.Played.Skip(from).Select(p => p.clip.name).ToArray(); }
    static string[] Stock(int from) { return UnitSounds.Played.Skip(from).Select(p => p.kind).ToArray(); }
    /// <summary>
    /// Searches inactive children too, and treats a shared mesh whose name ends in _Tile2 or _Tile5
    /// as the talking face.
    /// </summary>
    static bool Talking(Unit u) { return u.GetComponentsInChildren<MeshFilter>(true).Any(f => f.sharedMesh != null && (f.sharedMesh.name.EndsWith("_Tile2") || f.sharedMesh.name.EndsWith("_Tile5"))); }

    /// <summary>
    /// Unlocked with sound plays the character line and no stock sound, locked falls back to the
    /// stock "select", and no sound plays nothing at all.
    /// </summary>
    [Theory]
    [InlineData(true, true, "JP_special_week_select", "")]
    [InlineData(false, true, "", "select")]
    [InlineData(true, false, "", "")]
    public void SelectingARosterUnitPlaysItsLineInsteadOfTheGameSound(bool unlocked, bool sound, string line, string stock)
    {
        int clips = AudioSource.Played.Count, stocks = UnitSounds.Played.Count;
        var button = new GameObject("button").AddComponent<UnitButton>();
        button.Show(new DatabaseID(0, 196260103), unlocked);
        button.SelectUnit(sound);
        Assert.Equal(line, string.Concat(Clips(clips)));
        Assert.Equal(stock, string.Concat(Stock(stocks)));
        // The log entry is checked only in the case where a line was expected.
        if (line != "") Assert.True(PluginFixture.Logged("UMA_SELECTION_JP " + line));
        Object.Destroy(button.gameObject);
    }

    [Fact]
    public void BattleLinesWaitTheirCooldownAndDeathEndsThem()
    {
        // Clears lines left by earlier tests so the five-line cap cannot drop this unit's first
        // line.
        Quiet();
        Unit week = At("Special Week", 0);
        var sounds = week.GetComponent<UnitSounds>();
        int clips = AudioSource.Played.Count, stocks = UnitSounds.Played.Count;
        sounds.PlayVocalSound();
        PluginFixture.Frames(1);
        Assert.True(Talking(week));
        // The clip's source sits at the speaking unit's position.
        Assert.Equal(week.transform.position, AudioSource.Played.Last().source.transform.position);
        PluginFixture.Frames(90);
        // 90 frames outlasts the longest line, so the talking mesh must be gone.
        Assert.False(Talking(week));
        sounds.PlayVocalSound();
        PluginFixture.Frames(75);
        // Only 75 frames after the last accepted battle line, so this call is expected to be
        // dropped, and the second death call and the later battle call are too; the list shows
        // just two battle clips and one death clip.
        sounds.PlayVocalSound();
        sounds.PlayDeathSound();
        sounds.PlayDeathSound();
        PluginFixture.Frames(200);
        sounds.PlayVocalSound();
        Assert.Equal(new[] { "JP_special_week_battle", "JP_special_week_battle", "JP_special_week_death" }, Clips(clips));
        Assert.Empty(Stock(stocks));
        Object.Destroy(week.gameObject);
        // Lets the destroy take effect before the next test spawns anything.
        PluginFixture.Frames(1);
    }

    [Fact]
    public void AtMostFiveLinesSoundAtOnce()
    {
        Quiet();
        var units = Enumerable.Range(1, 6).Select(i => At("Special Week", i)).ToArray();
        int clips = AudioSource.Played.Count;
        foreach (var u in units) u.GetComponent<UnitSounds>().PlayVocalSound();
        // Six calls in a row while five lines are still sounding, so the sixth is refused.
        Assert.Equal(5, Clips(clips).Length);
        foreach (var u in units) Object.Destroy(u.gameObject);
        // Waits out the five lines so they do not count against the cap in later tests.
        Quiet();
    }

    [Fact]
    public void OtherUnitsKeepTheGameSounds()
    {
        Unit knight = At("UNIT_KNIGHT", 7);
        var sounds = knight.GetComponent<UnitSounds>();
        int clips = AudioSource.Played.Count, stocks = UnitSounds.Played.Count;
        sounds.PlayVocalSound();
        sounds.PlayDeathSound();
        // Both calls reach the stock handler in order and no clip is played.
        Assert.Equal(new[] { "vocal", "death" }, Stock(stocks));
        Assert.Empty(Clips(clips));
        Object.Destroy(knight.gameObject);
        PluginFixture.Frames(1);
    }
}
