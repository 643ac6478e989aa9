/*
 * End-to-end tests of the replay screen. Each test opens the first event's race replay through a
 * Harness, drives it with clicks and commands, and checks the screen text, the scene dump returned
 * by Scene and the app log. Tests edit the race file through EditRace before loading, and helpers
 * read the status caption and race clock, seek by clicking the progress bar, and find scene
 * objects by path. RacingSceneTests also uses Open and Obj. The last test checks the replay file
 * store directly through FileUtil.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;
using static Harness;

public class ReplayTests
{
    /// <summary>
    /// Path, under the harness's data folder, of the race file that the first event's replay loads.
    /// </summary>
    const string Race = "races/SADNG1M01.json";

    // Opens the replay "Race 1" of the first event and waits for the racing screen.
    internal static Harness Open(Action<Harness> prepare = null)
    {
        var h = new Harness(prepare);
        // No using statement owns the harness yet, so Open disposes it itself when a click or wait
        // fails.
        try
        {
            h.Click("Alpine Lake Regatta");
            OpenRace(h);
            return h;
        }
        catch
        {
            h.Dispose();
            throw;
        }
    }

    static void OpenRace(Harness h)
    {
        h.Click("replay");
        // The help button is part of the racing screen and is absent from the list, so it marks
        // the replay as loaded.
        h.WaitFor("Gui_Btn_Help_W");
    }

    // Edits the copy of the replay's race file.
    static Action<Harness> EditRace(Action<JsonNode> edit) => h =>
    {
        // The file is read, changed and written back in prepare, before the app reads the race.
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(h.Data, Race)));
        edit(json);
        File.WriteAllText(Path.Combine(h.Data, Race), json.ToJsonString());
    };

    /// <summary>
    /// Text of the entry drawn right after the one with this text; the race clock follows the
    /// caption this way, so a caption followed by 01:07 gives a Time of 67.
    /// </summary>
    static string After(List<string[]> s, string text) => s[s.FindIndex(e => e[1] == text) + 1][1];

    /// <summary>
    /// The status caption is the entry whose rectangle starts at x 550, y 30.
    /// </summary>
    static string Caption(List<string[]> s) => s.First(e => e[2].StartsWith("550,30,"))[1];

    // Race time on screen in seconds (after the status caption).
    static int Time(List<string[]> s) => (int)TimeSpan.ParseExact(After(s, Caption(s)), @"mm\:ss", null).TotalSeconds;

    /// <summary>
    /// Each scene entry starts with the object's path; the result is null when no object has that
    /// path.
    /// </summary>
    internal static string[] Obj(List<string[]> scene, string path) => scene.FirstOrDefault(e => e[0] == path);

    internal static void Tap(Harness h, string text)
    {
        // The click command takes a text or icon name, or an x and y pair such as "1300 220"; the
        // 0.2 s wait lets the tap take effect.
        h.Send("click " + text);
        h.Send("wait 0.2");
    }

    // Seeks by clicking the progress bar at race-file second t (bar: start offset 20 s to the last second 119).
    static void Seek(Harness h, float t)
    {
        // x runs linearly from 50 at second 20 to 1550 at second 119, along y 105; for t = 57 it
        // is 50 + 37 × 1500 / 99 ≈ 610.6, sent as 610.
        h.Send("click " + (int)(50 + (t - 20) * 1500 / 99) + " 105");
        h.Send("wait 0.2");
    }

    internal static void Pause(Harness h)
    {
        Tap(h, "Icon_Pause");
        // The play icon replaces pause once playback stops.
        h.WaitFor("Icon_Play");
    }

    [Fact]
    public void OpeningReplayShowsLoadingThenRacing()
    {
        using var h = new Harness();
        h.Click("Alpine Lake Regatta");
        h.WaitFor("replay");
        h.Send("click replay");
        // Collects the run of screens that follow the click, so the short loading state can be
        // found in order.
        var screens = h.Screens(40);
        // The first screen showing a status of Loading or Preparing, a word and a percentage
        // counts as the loading screen.
        int loading = screens.FindIndex(s => s.Any(e => Regex.IsMatch(e[1], @"^(Loading|Preparing) \w+ \d+%$")));
        Assert.True(loading >= 0, "no download status");
        Assert.True(Has(screens[loading], "back"));
        // The countdown must appear on that screen or a later one.
        Assert.Contains(screens.Skip(loading), s => Has(s, "Preparing for start in"));
    }

    [Fact]
    public void RacingScreenShowsRaceAndBoatsMove()
    {
        // Competitor status codes: 2 and 16 show nothing, 3 is DNS, 15 is ZFP.
        int[] codes = { 2, 3, 15, 16 };
        // The first four competitors each get one status code, in order.
        using var h = Open(EditRace(j => { for (int i = 0; i < 4; i++) j["competitors"][i]["status"] = codes[i]; }));
        var s = h.Screen();
        Assert.True(Has(s, "dng1") && Has(s, "Race 1") && Has(s, "Men - Course A - Windward-Leeward"));
        Assert.Equal("Preparing for start in", Caption(s));
        // The clock counts down to the start, so on arrival it reads between 1 and 10 seconds.
        Assert.InRange(Time(s), 1, 10);
        Assert.True(Has(s, "18°C") && Has(s, "60%") && Has(s, "N 12.0kts") && Has(s, "RaceFlag"));
        // The ranking ids, drawn at x 110, must reach this order within 5 s.
        h.WaitFor(x => x.Where(e => e[2].StartsWith("110,")).Select(e => e[1]).SequenceEqual(new[] { "AUT7", "GER12", "ITA3", "FRA21" }), 5, "ranking ids");
        var scene = h.Scene();
        Assert.Contains("audio playing", Obj(scene, "Horns/Horn_Short")); // the flag's horn: the race has not started
        foreach (var path in new[] { "Boats/AUT7", "Boats/FRA21", "CourseBoats/BUOY1", "CourseBoats/COMM1", "CourseBoats/JURY1" })
            Assert.NotNull(Obj(scene, "Tracker/" + path));
        // AUT7's scene field 2 is saved here and must differ after the start.
        string before = Obj(scene, "Tracker/Boats/AUT7")[2];

        // The running caption together with the RaceFlag gone marks the start.
        s = h.WaitFor(x => Caption(x) == "Race is running for" && !Has(x, "RaceFlag"), 20, "start");
        Assert.NotEqual(before, Obj(h.Scene(), "Tracker/Boats/AUT7")[2]);
        // At race second 57 the last gap is +11m; ranks at x 15 count only non-empty texts, while
        // statuses at x 275 and gaps at x 350 follow the codes set above.
        Seek(h, 57);
        s = h.WaitFor(x => Has(x, "+11m"), 10, "ranking");
        Assert.Equal(new[] { "1", "2", "3", "4" }, s.Where(e => e[2].StartsWith("15,") && e[1].Length > 0).Select(e => e[1]));
        Assert.Equal(new[] { "DNS", "ZFP" }, s.Where(e => e[2].StartsWith("275,")).Select(e => e[1]));
        Assert.Equal(new[] { "+4m", "+7m", "+11m" }, s.Where(e => e[2].StartsWith("350,")).Select(e => e[1]));
        Assert.True(Has(s, "17°C") && Has(s, "70%"));

        Seek(h, 112);
        // 112 lies past the finish, so the caption turns to finished, and the log must hold no
        // exception from the whole run.
        h.WaitFor(x => Caption(x) == "Race is finished!", 10, "finish");
        Assert.DoesNotContain(h.Log, l => l.Contains("Exception"));
    }

    [Fact]
    public void WeatherAndSoundFollowTheRace()
    {
        // Without the flag the first short horn is the start horn.
        using var h = Open(EditRace(j => { foreach (var k in j["keys"].AsArray()) k["flag"] = 0; }));
        var scene = h.Scene();
        // Before the start the short horn is silent, while waves and wind play and the water tile
        // uses the cloudy material.
        Assert.Contains("audio stopped", Obj(scene, "Horns/Horn_Short"));
        Assert.Contains("audio playing", Obj(scene, "Sound/Waves"));
        Assert.Contains("audio playing", Obj(scene, "Sound/WindSound"));
        Assert.Contains("renderer on Water4_Clouds", Obj(scene, "WATER/Water_Object/Tile"));
        h.WaitFor(x => Caption(x) == "Race is running for", 20, "start");
        Assert.Contains("audio playing", Obj(h.Scene(), "Horns/Horn_Short"));
        // Rain from second 90.
        Seek(h, 100);
        // Seeking to 100 lands 10 s into the rain; after 0.3 s the skybox, sun, rain camera and
        // raindrops must all have switched.
        h.Send("wait 0.3");
        scene = h.Scene();
        Assert.Contains("skybox OvercastSkybox", Obj(scene, "Main Camera"));
        Assert.Contains("light off", Obj(scene, "Sun"));
        Assert.Contains("camera on", Obj(scene, "Rain Camera"));
        Assert.Contains("audio playing", Obj(scene, "RainDrops"));
    }

    [Fact]
    public void WindShowsNearestOfSixteenCompassPoints()
    {
        // Key time, wind direction in degrees and expected label; each of the sixteen points
        // covers 22.5°, so 12° is NNE (11.25 to 33.75), 350° is N and 200° is SSW (191.25 to
        // 213.75).
        var winds = new[] { (30, 350, "N 14.0kts"), (40, 12, "NNE 14.0kts"), (50, 100, "E 14.0kts"), (60, 200, "SSW 14.0kts"), (70, 292, "WNW 14.0kts") };
        using var h = Open(EditRace(j =>
        {
            foreach (var k in j["keys"].AsArray())
                foreach (var (t, dir, _) in winds)
                    if ((int)k["t"] == t) { k["windSpeed"] = 14; k["windDir"] = dir; }
        }));
        foreach (var (t, _, label) in winds)
        {
            // Seeking 5 s past each key shows that key's wind.
            Seek(h, t + 5);
            h.WaitFor(label, 5);
        }
    }

    [Fact]
    public void TimelinePlaysPausesSpeedsAndSeeks()
    {
        using var h = Open();
        // While paused, the clock must hold still over 1.5 s.
        Pause(h);
        int t = Time(h.Screen());
        h.Send("wait 1.5");
        Assert.Equal(t, Time(h.Screen()));
        // Each FFW tap moves to the next speed, and after 32x it wraps back to 1x.
        foreach (var speed in new[] { "2x", "4x", "8x", "16x", "32x", "1x" })
        {
            Tap(h, "Icon_FFW");
            h.WaitFor(speed, 5);
        }
        // Events: start (race file second 30), mark 1 rounded (75), last mark (97).
        Tap(h, "Icon_Next");
        // The clock counts from the start at race second 30, so the start shows 0 and the mark
        // event at 75 shows 45.
        h.WaitFor(x => Time(x) == 0, 5, "start event");
        Tap(h, "Icon_Next");
        h.WaitFor(x => Time(x) == 45, 5, "mark event");
        Tap(h, "Icon_Previous");
        h.WaitFor(x => Time(x) == 0, 5, "previous event");
        // F jumps to clock 67, which is race second 97.
        Tap(h, "F");
        h.WaitFor(x => Time(x) == 67, 5, "finish marker");
        // Race second 60 is clock 30; the bar click is rounded to a whole pixel, so it may land a
        // second off.
        Seek(h, 60);
        h.WaitFor(x => Math.Abs(Time(x) - 30) <= 1, 5, "bar click");
        Tap(h, "Icon_Play");
        // Once playing again, the clock passes 32 within 5 s.
        h.WaitFor(x => Time(x) >= 32, 5, "playing");
    }

    [Fact]
    public void ToolbarButtonsWork()
    {
        using var h = Open();
        Pause(h);
        // Ranking list hides and shows; a row selects its boat and the info box shows it.
        Tap(h, "Gui_Btn_Ranking_B");
        h.WaitFor(x => Has(x, "Gui_Btn_Ranking_W") && !Has(x, "GER12"), 5, "ranking hidden");
        Tap(h, "Gui_Btn_Ranking_W");
        h.WaitFor("GER12", 5);
        // Seeking to 57 before selecting gives speed and distance to the mark known values.
        Seek(h, 57);
        Tap(h, "Gui_Btn_Info_W");
        // With info on, tapping GER12's row selects it; the box then shows the sailor, speed and
        // distance to the mark, and the view switches to the selected boat.
        Tap(h, "GER12");
        var s = h.WaitFor("Jonas Weber", 5);
        Assert.True(Has(s, "Gui_Btn_View_Sel_W") && HasPart(s, "Speed: 7.0kts") && Has(s, "to Mark: 80m"));
        // Compare: two slots filled by tapping rows.
        Tap(h, "Gui_Btn_Compare_W");
        // Compare mode shows two select slots; each is filled by tapping the slot at x 1300 and
        // then a ranking row.
        Assert.Equal(2, h.WaitFor("select", 5).Count(e => e[1] == "select"));
        Tap(h, "1300 220");
        Tap(h, "AUT7");
        Tap(h, "1300 255");
        Tap(h, "ITA3");
        // Filled slots show the boat ids as Labels at x 1290, in slot order.
        s = h.WaitFor(x => x.Count(e => e[0] == "Label" && e[2].StartsWith("1290,")) == 2, 5, "compare slots");
        Assert.Equal(new[] { "AUT7", "ITA3" }, s.Where(e => e[0] == "Label" && e[2].StartsWith("1290,")).Select(e => e[1]));
        Assert.True(Has(s, "Gui_Btn_View_Cmp_W"));
        Tap(h, "Gui_Btn_Compare_B");
        // Toggles: trails, leader line, distances and wind arrows (their renderers).
        foreach (var b in new[] { "Path", "Leader", "Distances", "Wind" })
        {
            Tap(h, "Gui_Btn_" + b + "_W");
            // Each toggle's button name must change from _W to _B once it is tapped.
            h.WaitFor(x => x.Any(e => e[0] == "Button" && e[1] == "Gui_Btn_" + b + "_B"), 5, b);
        }
        Assert.StartsWith("renderer on", Obj(h.Scene(), "WindArrows/Arrow_Wind")[3]);
        // Follow modes cycle 2 -> 0 -> 1 -> 2; overview is mode 3.
        foreach (var mode in new[] { "Gui_Btn_View_Sel_W", "Gui_Btn_View_Top3_B", "Gui_Btn_View_List_B" })
        {
            // The view button at 1230, 965 cycles the follow modes, and each tap shows the next
            // mode's icon.
            Tap(h, "1230 965");
            h.WaitFor(mode, 5);
        }
        Tap(h, "Gui_Btn_Overview_W");
        h.WaitFor("Gui_Btn_View_Trg_W", 5);
        // Help and close.
        Tap(h, "Gui_Btn_Help_W");
        s = h.WaitFor("Help", 5);
        // The help text includes the ranking button's description.
        Assert.True(Has(s, "Show and hide the ranking list."));
        Tap(h, "close");
        h.WaitFor(x => !Has(x, "Help"), 5, "help closed");
        // Sound mutes the six sources.
        Tap(h, "Gui_Btn_Sound_B");
        h.WaitFor("Gui_Btn_Sound_W", 5);
        // Scene entries with any field ending in " muted", in the order Scene lists them; there
        // must be exactly these six.
        var muted = h.Scene().Where(e => e.Any(c => c.EndsWith(" muted"))).Select(e => e[0]);
        Assert.Equal(new[] { "RainDrops", "Sound/SeaGull", "Sound/Waves", "Sound/WindSound", "Horns/Horn_Short", "Horns/Horn_Long" }, muted);
        Assert.DoesNotContain(h.Log, l => l.Contains("Exception"));
    }

    [Fact]
    public void MuteAndInfoLastOverRestart()
    {
        using var h = Open();
        Tap(h, "Gui_Btn_Sound_B");
        Tap(h, "Gui_Btn_Info_W");
        h.WaitFor(x => Has(x, "Gui_Btn_Sound_W") && Has(x, "Gui_Btn_Info_B"), 5, "toggled");
        // Quit must exit with code 0 before StartPlayer starts the app again on the same data.
        Assert.Equal(0, h.Quit());
        h.StartPlayer();
        h.Send("wait 0.5");
        // The mute setting already applies right after the restart, before any race opens.
        Assert.EndsWith(" muted", Obj(h.Scene(), "Sound/Waves").Last());
        h.Click("Alpine Lake Regatta");
        OpenRace(h);
        var s = h.Screen();
        // Both toggles come back as they were left before the quit.
        Assert.True(Has(s, "Gui_Btn_Sound_W") && Has(s, "Gui_Btn_Info_B"));
    }

    [Fact]
    public void BackRemovesBoatsAndOpeningLoadsAgain()
    {
        using var h = Open();
        Tap(h, "back");
        var s = h.WaitFor("Filter by:", 5);
        Assert.True(Has(s, "replay") && !Has(s, "Gui_Btn_Help_W"));
        // The short wait lets the scene drop the race's objects before it is read.
        h.Send("wait 0.2");
        var scene = h.Scene();
        // No boat, course boat or landscape object may remain after back.
        Assert.DoesNotContain(scene, e => e[0].StartsWith("Tracker/Boats/AUT7") || e[0].StartsWith("Tracker/CourseBoats/BUOY1") || e[0].StartsWith("Landscape"));
        OpenRace(h);
        // Opening the replay again must rebuild the boats and the landscape.
        h.Send("wait 0.5");
        scene = h.Scene();
        Assert.NotNull(Obj(scene, "Tracker/Boats/AUT7"));
        Assert.NotNull(Obj(scene, "Landscape"));
    }

    [Fact]
    public void BackDuringABoatDownloadLeavesNeitherReplayNorBoatFileBehind()
    {
        string boat = null;
        using var h = new Harness(x =>
        {
            // The dinghy model is moved aside and replaced by a FIFO, so its download stalls until
            // the test writes to it.
            boat = x.Res("android/dinghy.unity3d");
            File.Move(boat, boat + "~");
            Process.Start("mkfifo", boat).WaitForExit();
        });
        h.Click("Alpine Lake Regatta");
        h.Click("replay");
        h.WaitFor(x => HasPart(x, "Loading boats"), 10, "boat download");
        // back is pressed while the boat download still waits on the FIFO.
        Tap(h, "back");
        h.WaitFor("Filter by:", 5);
        // Writing the saved bytes into the FIFO ends the stalled read, and the move then replaces
        // the FIFO with the real file.
        File.WriteAllBytes(boat, File.ReadAllBytes(boat + "~"));
        File.Move(boat + "~", boat, true);
        h.WaitFor("live");
        var clock = Stopwatch.StartNew();
        Tap(h, "live");
        var s = h.WaitFor("replay", 30);
        // The live race must take more than 4 s to reach the screen checked here, and must show
        // Race 2.
        Assert.True(clock.Elapsed.TotalSeconds > 4 && Has(s, "Race 2"), "racing before five increments of the live race");
        // The boat model loads for the live race after the aborted download.
        Assert.NotNull(Obj(h.Scene(), "Tracker/Boats/AUT7/Geom/Boat"));
        Tap(h, "back");
        OpenRace(h);
        // Going back and opening the replay loads the boat model again.
        Assert.NotNull(Obj(h.Scene(), "Tracker/Boats/AUT7/Geom/Boat"));
    }

    [Fact]
    public void LoadingErrorsOfferRetryAndBack()
    {
        string race = null, boat = null;
        using var h = new Harness(x =>
        {
            race = Path.Combine(x.Data, Race);
            boat = x.Res("android/dinghy.unity3d");
            // Both the race file and the dinghy model are moved aside, so loading fails first at
            // the boats and then at the replay.
            File.Move(race, race + ".off");
            File.Move(boat, boat + ".off");
        });
        h.Click("Alpine Lake Regatta");
        h.Click("replay");
        var s = h.WaitFor("Error while downloading boats!");
        Assert.True(Has(s, "retry") && Has(s, "back"));
        // Restoring only the boat file lets retry reach the replay download, which still fails.
        File.Move(boat + ".off", boat);
        Tap(h, "retry");
        s = h.WaitFor("Error while downloading replay!");
        Assert.True(Has(s, "retry") && Has(s, "back"));
        File.Move(race + ".off", race);
        Tap(h, "retry");
        h.WaitFor("Gui_Btn_Help_W");
        // Once both files are restored, the course buoys have geometry.
        Assert.Contains(h.Scene(), e => e[0].StartsWith("Tracker/CourseBoats/BUOY1/Geom/"));
        Tap(h, "back");
        h.WaitFor("Filter by:", 5);
    }

    [Fact]
    public void ReplayFilesAreWrittenFoundAndDeleted()
    {
        // A fresh temporary folder serves as the persistent data path and is removed in finally,
        // where the previous path is also restored.
        string dir = Directory.CreateTempSubdirectory("sailing").FullName, old = Engine.PersistentDataPath;
        try
        {
            Engine.PersistentDataPath = dir;
            // Usage counters for replay r1, which deleting the file must remove.
            PlayerPrefs.SetInt("lastUsed_r1", 5);
            PlayerPrefs.SetInt("totalUsed_r1", 6);
            FileUtil.CreateReplayFile(dir, "r1", new byte[] { 1, 2, 3 });
            // The write may finish later, so the test polls for up to 5 s for the file under
            // Replay with its 3 bytes.
            Assert.True(SpinWait.SpinUntil(() => FileUtil.ReplayFileExists(dir, "r1") && new FileInfo(Path.Combine(dir, "Replay/r1.replay")).Length == 3, 5000));
            FileUtil.DeleteReplayFile(dir, "r1");
            Assert.True(SpinWait.SpinUntil(() => !FileUtil.ReplayFileExists(dir, "r1"), 5000));
            // GetInt returns the default of -1 for a missing key, so both counters were deleted
            // with the file.
            Assert.Equal(new[] { -1, -1 }, new[] { PlayerPrefs.GetInt("lastUsed_r1", -1), PlayerPrefs.GetInt("totalUsed_r1", -1) });
        }
        finally
        {
            Engine.PersistentDataPath = old;
            Directory.Delete(dir, true);
        }
    }
}
