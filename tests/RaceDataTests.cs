/*
 * Tests RaceData's frame interpolation, course choice, replay finishing, ranking, path drawing and
 * flag timeout. RaceData, CompetitorList and Timeline keep their data in static fields, so the
 * constructor and Dispose both clear all three. Frames come from AddFrame with fixed weather. At
 * reads the interpolated frame back through SetCurrentTime and GetCurrentFrame. Private lists and
 * the nested Course type are reached through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class RaceDataTests : IDisposable
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>
    /// Clears the static data before the test as well as after it, in case an earlier test left
    /// data behind.
    /// </summary>
    public RaceDataTests() => Dispose();

    public void Dispose()
    {
        RaceData.ClearAllData();
        CompetitorList.ClearAllData();
        Timeline.ClearAllData();
    }

    static object Field(object owner, string name) => (owner as Type ?? owner.GetType()).GetField(name, Any).GetValue(owner is Type ? null : owner);

    /// <summary>
    /// t is passed as both frame time and race time. Wind speed 10, weather Clear, 20 degrees,
    /// humidity 50, reference 0,0 and no flag are fixed.
    /// </summary>
    static void Frame(float t, int status, float dist, int next, float wind) =>
        RaceData.AddFrame(t, t, status, dist, next, wind, 10, "Clear", 20, 50, 0, 0, RaceData.RaceFlag.NONE);

    // Race time, status, distance to mark and wind direction at time t.
    static object[] At(float t)
    {
        // Sets the time first, because GetCurrentFrame reads the frame at the current time.
        RaceData.SetCurrentTime(t);
        float time = 0, race = 0, dist = 0, dir = 0, speed = 0, lat = 0, lon = 0;
        int status = 0, next = 0, temp = 0, hum = 0;
        string weather = null;
        RaceData.GetCurrentFrame(ref time, ref race, ref status, ref dist, ref next, ref dir, ref speed, ref temp, ref hum, ref weather, ref lat, ref lon);
        return new object[] { race, status, dist, dir };
    }

    static string MarkName()
    {
        string name = null, t1 = null, t2 = null;
        RaceData.GetMark(0, ref name, ref t1, ref t2, 0);
        return name;
    }

    [Fact]
    public void CurrentTimeInterpolatesFramesAndPicksCourse()
    {
        Frame(0, 1, 100, 0, 0);
        Frame(10, 2, 50, 1, 20);
        Frame(20, 2, 0, 1, 40);
        Frame(20, 3, 0, 1, 40); // not later than the last frame: dropped
        // At 5 s, halfway between the frames at 0 and 10, distance 100→50 gives 75 and wind 0→20
        // gives 10. The status, 1, is the earlier frame's.
        Assert.Equal(new object[] { 5f, 1, 75f, 10f }, At(5));
        // At 17.5 s, three quarters of the way from 10 to 20, distance 50→0 gives 12.5 and wind
        // 20→40 gives 35.
        Assert.Equal(new object[] { 17.5f, 2, 12.5f, 35f }, At(17.5f));
        // At 2 s, distance 100 − 0.2 × 50 = 90 and wind 0.2 × 20 = 4. Rounding to three places
        // removes float noise.
        Assert.Equal(new object[] { 2f, 1, 90f, 4f }, At(2).Select(v => v is float f ? MathF.Round(f, 3) : v));
        // The dropped duplicate frame at 20 does not change the maximum.
        Assert.Equal(20f, RaceData.GetMaximumTime());

        // Courses starting at 0, 100 and 200 (marks go into the newest).
        RaceData.SetMark("A", 0, "", "", 0);
        IList courses = (IList)Field(typeof(RaceData), "m_lCourses");
        Type course = typeof(RaceData).GetNestedType("Course", Any);
        // Each Course is built through its non-public constructor and appended with its start
        // time. The SetMark right after it puts the mark into that newest course.
        foreach (var (t, name) in new[] { (100f, "B"), (200f, "C") })
        {
            object c = Activator.CreateInstance(course, true);
            course.GetField("fTime").SetValue(c, t);
            courses.Add(c);
            RaceData.SetMark(name, 0, "", "", 0);
        }
        // 150 → B, 50 → A, 150 → B and 250 → C. Moving back and forth picks the course with the
        // latest start before the time.
        Assert.Equal(new[] { "B", "A", "B", "C" }, new[] { 150f, 50f, 150f, 250f }.Select(t => { RaceData.SetCurrentTime(t); return MarkName(); }));
    }

    [Fact]
    public void FinalizeReplayFillsWindAndFindsStart()
    {
        RaceData.AddTracker("S", RaceData.TrackerType.Buoy, "AUT", "S");
        RaceData.AddTracker("M", RaceData.TrackerType.Buoy, "AUT", "M");
        RaceData.SetMark("Start", 0, "S", "", 0);
        RaceData.SetMark("Mark1", 1, "M", "", 0);
        // Status 1, start, mark 1 rounded, last mark (255), finished; wind known only at 20 s.
        foreach (var (t, st, nx, wind) in new[] { (0f, 1, 0, -1f), (15f, 2, 1, -1f), (20f, 2, 2, 200f), (25f, 2, 255, -1f), (30f, 3, 255, -1f) })
        {
            // A wind of -1 stands for unknown. Only the frame at 20 s has a known wind, 200.
            Frame(t, st, 0, nx, wind);
            RaceData.SetTrackerData("S", 0, 47f, 9f, 0, 0, 0, 0, 0, 0, "", 0, 0);
            RaceData.SetTrackerData("M", 0, 47f, 9.001f, 0, 0, 0, 0, 0, 0, "", 0, 0); // west of the start in the scene
        }
        RaceData.SetCurrentTime(0);
        // FinalizeReplay runs on a RaceData component, after all frames and tracker data are in.
        new GameObject("Data").AddComponent<RaceData>().FinalizeReplay();

        // Before the first known wind: the heading from mark 1 to the start (east); after it: the last known.
        Assert.Equal(new[] { 90f, 90f, 200f, 200f, 200f }, new[] { 0f, 15f, 20f, 25f, 30f }.Select(t => (float)Math.Round((float)At(t)[3])));
        // Events from the start on, up to the last-mark event; the replay starts 10 s before the start.
        float time = 0, dist = 0;
        int status = 0, next = 0;
        var events = Enumerable.Range(0, RaceData.GetRaceEventCount()).Select(i => { RaceData.GetRaceEvent(i, ref time, ref status, ref dist, ref next); return (time, status, next); });
        // The frames at 0 s (status 1) and 30 s (finished) give no event. The three frames from
        // the start at 15 s to the last-mark frame at 25 s do.
        Assert.Equal(new[] { (15f, 2, 1), (20f, 2, 2), (25f, 2, 255) }, events);
        // The start at 15 s minus 10 s gives an offset of 5.
        Assert.Equal(5f, RaceData.m_fStartOffset);
    }

    [Fact]
    public void RankingPadsGapsAndAppendsUnranked()
    {
        foreach (var (id, nation) in new[] { ("A", "AUT"), ("B", "GER"), ("C", "ITA"), ("D", "FRA") })
            RaceData.AddTracker(id, RaceData.TrackerType.Competitor, nation, "Name" + id);
        Frame(0, 2, 0, 1, 0);
        // B, unranked, comes before C and D in the tracker list.
        foreach (var (id, rank, dtl) in new[] { ("A", 3, 12f), ("B", 0, 0f), ("C", 1, 0f), ("D", 4, 20f) })
            RaceData.SetTrackerData(id, 0, 47f, 9f, 0, 5, 1, dtl, 30, rank, "", 0, 0);
        // The ranking is read for the frame at time 0.
        RaceData.SetCurrentTime(0);
        List<string> ranking = new(), pos = new(), names = new(), dtl2 = new(), dtm = new();
        List<Texture> tex = new();
        RaceData.GetRanking(ref ranking, ref pos, ref tex, ref names, ref dtl2, ref dtm, "Flags/");
        // Ranks 1, 3 and 4 leave a gap at 2, filled with "n.a.". B, with rank 0, is appended after
        // the ranked boats.
        Assert.Equal(new[] { "C", "n.a.", "A", "D", "B" }, ranking);
        Assert.Equal(new[] { "NameC", "n.a.", "NameA", "NameD", "NameB" }, names);
        // Ranked positions are right-aligned numbers. The gap gets two spaces and the unranked
        // boat a single space.
        Assert.Equal(new[] { " 1", "  ", " 3", " 4", " " }, pos);
        // A's distance 12 is shown as " +12m".
        Assert.Equal(" +12m", dtl2[2]);
        // Flag textures are loaded under "Flags/" by nation. The gap gets none.
        Assert.Equal(new[] { "ITA", null, "AUT", "FRA", "GER" }, tex.Select(t => t?.name));
    }

    [Fact]
    public void ComparePathsSkipABoatWithoutLabel()
    {
        RaceData.AddTracker("A", RaceData.TrackerType.Competitor, "AUT", "NameA");
        Frame(0, 2, 0, 1, 0);
        Frame(1, 2, 0, 1, 0);
        RaceData.SetCurrentTime(1);
        // The test passes if RenderPaths finishes without throwing, although the only boat has no
        // label.
        Timeline.m_iFollowType = 4;
        new GameObject("Data").AddComponent<RaceData>().RenderPaths(30);
    }

    [Fact]
    public void FlagClearsAfterItsTimeout()
    {
        // The sample replay sends flag P (10 s timeout) in seconds 0 to 19, then no flag.
        Type raceFile = Assembly.LoadFrom(Harness.Bin("DataServer")).GetType("RaceFile");
        // Loads the sample race with RaceFile from the DataServer build.
        object race = raceFile.GetMethod("Load").Invoke(null, new object[] { System.IO.Path.Combine(Harness.Root, "stubs/DataServer/data/races/SADNG1M01.json") });
        // Streams 40 seconds of the race, which the parser turns into 41 frames.
        byte[] data = (byte[])raceFile.GetMethod("Stream").Invoke(race, new object[] { 40 });
        Assert.True(new Import_2().GetData(ref data));
        var flags = ((IList)Field(typeof(RaceData), "m_lFrames")).Cast<object>().Select(f => (RaceData.RaceFlag)Field(f, "eFlag")).ToList();
        Assert.Equal(41, flags.Count);
        // Flag P is sent in seconds 0 to 19 and its 10 s timeout keeps it through second 29,
        // giving 30 P frames. The remaining 11 frames have no flag.
        Assert.Equal(Enumerable.Repeat(RaceData.RaceFlag.P, 30).Concat(Enumerable.Repeat(RaceData.RaceFlag.NONE, 11)), flags);
    }
}
