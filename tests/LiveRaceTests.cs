/*
 * Drives the running app through Harness to test the live view of race 2. Each test opens "Alpine
 * Lake Regatta", taps "live", and polls the screen and scene, which are lists of string arrays
 * holding a kind, a text and a third field. Fast rewrites the race file in the harness data folder
 * before start so the race plays 20 times faster. The helpers read the clock, rank labels and boat
 * entries out of these lists. The tests cover the loading screen, live updates, switching between
 * replay and live, and going back to the race list.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

public class LiveRaceTests
{
    static readonly string[] Boats = { "AUT7", "GER12", "ITA3", "FRA21" };

    // Opens the event and taps the live race (rid 102); fast: the race runs 20 times faster (start after 3 s).
    static Harness Open(bool fast = false)
    {
        // The optional setup action receives the harness, so Fast can edit its data folder.
        var h = new Harness(fast ? Fast : null);
        h.Click("Alpine Lake Regatta", 60);
        h.Click("live");
        return h;
    }

    static void Fast(Harness h)
    {
        var f = Path.Combine(h.Data, "races/SADNG1M02.json");
        var d = JsonNode.Parse(File.ReadAllText(f));
        // Integer division by 20, so a key at t = 65 moves to 3. The start is moved to 11:00:03 to
        // match.
        foreach (var k in d["keys"].AsArray()) k["t"] = (int)k["t"] / 20;
        d["start"] = "11:00:03";
        File.WriteAllText(f, d.ToJsonString());
    }

    /// <summary>
    /// Returns the text of the first Label whose text matches the pattern, or null when none does.
    /// </summary>
    static string Label(List<string[]> s, string pattern) => s.FirstOrDefault(e => e[0] == "Label" && Regex.IsMatch(e[1], pattern))?[1];

    // Race time in seconds, negative before the start.
    static int Clock(List<string[]> s)
    {
        var t = Label(s, @"^\d\d:\d\d$");
        // A label like "02:35" gives 2 × 60 + 35 = 155, negated while "Preparing for start in" is
        // shown. With no mm:ss label, t is null and the slicing throws.
        return (Harness.Has(s, "Preparing for start in") ? -1 : 1) * (int.Parse(t[..2]) * 60 + int.Parse(t[3..]));
    }

    /// <summary>
    /// Joins the texts of all labels whose third field starts with "15," in screen order. The
    /// result is compared between two screens.
    /// </summary>
    static string Ranks(List<string[]> s) => string.Join(",", s.Where(e => e[0] == "Label" && e[2].StartsWith("15,")).Select(e => e[1]));

    /// <summary>
    /// Returns the third field of the scene entry Tracker/Boats/id, or null when that boat is not
    /// in the scene.
    /// </summary>
    static string Boat(List<string[]> scene, string id) => scene.SingleOrDefault(e => e[0] == "Tracker/Boats/" + id)?[2];

    static bool Has(List<string[]> s, string kind, string text) => s.Any(e => e[0] == kind && e[1] == text);

    // Live mode: the "replay" button and the live bar's mark boxes, no replay controls.
    static void AssertLive(List<string[]> s)
    {
        Assert.True(Has(s, "Button", "replay") && new[] { "S", "1", "F" }.All(m => Has(s, "Box", m)), "live bar");
        Assert.False(Harness.Has(s, "Icon_Play") || Harness.Has(s, "Icon_FFW"));
    }

    [Fact]
    public void OpeningLiveRaceShowsLoadingThenLiveRacing()
    {
        using var h = Open();
        var clock = Stopwatch.StartNew();
        var s = h.Screen();
        // Right after the tap, the screen has "back" and a loading animation but no "replay"
        // button yet.
        Assert.True(Harness.Has(s, "back") && s.Any(e => e[1].StartsWith("AnimLoad")) && !Harness.Has(s, "replay"), "loading screen");
        s = h.WaitFor("replay", 30);
        // The live view must appear only after more than 4 seconds.
        Assert.True(clock.Elapsed.TotalSeconds > 4, "racing before five increments");
        Assert.True(Harness.Has(s, "Race 2") && Harness.Has(s, "Preparing for start in"));
        AssertLive(s);
        var scene = h.Scene();
        Assert.All(Boats, b => Assert.NotNull(Boat(scene, b)));
    }

    [Fact]
    public void LiveUpdatesMoveTimeRanksBoatsAndWeather()
    {
        using var h = Open(true);
        var a = h.WaitFor("replay", 30);
        var sa = h.Scene();
        // Waits up to 40 s until the clock has advanced and the ranks, temperature label and
        // wind-speed label all differ from the first live screen.
        h.WaitFor(s => Clock(s) > Clock(a) && Ranks(s) != Ranks(a) && Label(s, "°C$") != Label(a, "°C$") && Label(s, "kts$") != Label(a, "kts$"), 40, "time, ranks and weather to move");
        var sb = h.Scene();
        // Each boat's scene value differs from its value on the first live screen.
        Assert.All(Boats, b => Assert.NotEqual(Boat(sa, b), Boat(sb, b)));
        AssertLive(h.Screen());
    }

    [Fact]
    public void ReplaySwitchPausesAndLiveJumpsBackAtOneX()
    {
        using var h = Open();
        h.WaitFor("replay", 30);
        h.Click("replay");
        var s = h.WaitFor("live");
        Assert.True(new[] { "Icon_Previous", "Icon_Play", "Icon_FFW", "Icon_Next", "S" }.All(b => Has(s, "Button", b)) && Harness.Has(s, "1x"), "replay controls");
        // While in replay, two seconds pass without the clock changing, which shows replay starts
        // paused.
        h.Send("wait 2");
        Assert.Equal(Clock(s), Clock(h.Screen()));
        h.Click("Icon_FFW");
        h.WaitFor("2x");
        h.Click("live");
        var l = h.WaitFor("replay");
        AssertLive(l);
        // Back in live, the clock has jumped at least the 2 paused seconds ahead of the replay
        // position.
        Assert.True(Clock(l) >= Clock(s) + 2, "live edge");
        h.WaitFor(x => Clock(x) > Clock(l), 5, "live play");
        h.Click("replay");
        // Switching to replay again shows 1x, even though 2x was chosen before going live.
        h.WaitFor("1x", 5);
    }

    [Fact]
    public void BackReturnsToRaceListAndReopens()
    {
        using var h = Open();
        h.WaitFor("replay", 30);
        h.Click("back");
        h.WaitFor(s => Harness.Has(s, "Filter by:") && Harness.Has(s, "live"), 10, "race list");
        var scene = h.Scene();
        // After going back, none of the four boats is left in the scene.
        Assert.All(Boats, b => Assert.Null(Boat(scene, b)));
        h.Click("live");
        AssertLive(h.WaitFor("replay", 30));
        scene = h.Scene();
        Assert.All(Boats, b => Assert.NotNull(Boat(scene, b)));
    }
}
