/*
 * Checks touch gestures on the race replay by sending taps, swipes and pinches through a Harness
 * and reading back scene and screen dumps. Scene entries give an object's position at index 2 and
 * the camera's direction in a "forward " entry; screen entries give a drawn text at index 1 and
 * its rectangle at index 2. From these the helpers derive the camera's orbit around a boat and
 * where an object is drawn, so tests can assert orbit, zoom and pan changes, scrolling lists, and
 * gestures being ignored under Help. Follow and After let the camera settle before each reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static Harness;
using static ReplayTests;

public class TouchTests
{
    static Vector3 V(string xyz)
    {
        // Invariant culture keeps "x,y,z" parsing independent of the device's decimal separator.
        float[] v = xyz.Split(',').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(v[0], v[1], v[2]);
    }

    static Vector3 Pos(List<string[]> scene, string path) => V(Obj(scene, path)[2]);

    // The main camera's orbit around a point on the water: tilt and rotation in degrees, zoom as the distance
    // (CameraControl counts the camera's height from the water).
    static (double Tilt, double Rotation, double Zoom) Orbit(List<string[]> scene, Vector3 target)
    {
        // The target's height is ignored, since the camera's height counts from the water.
        // Example: camera at (0,10,10) over a target at the origin gives h 10, tilt 45, rotation 0
        // and zoom about 14.14.
        Vector3 c = Pos(scene, "Main Camera");
        double dx = c.x - target.x, dz = c.z - target.z, h = Math.Sqrt(dx * dx + dz * dz);
        return (Math.Atan2(c.y, h) * 180 / Math.PI, Math.Atan2(dx, dz) * 180 / Math.PI, Math.Sqrt(h * h + c.y * c.y));
    }

    static (double Tilt, double Rotation, double Zoom) Orbit(List<string[]> scene) => Orbit(scene, Pos(scene, "Tracker/Boats/AUT7"));

    // Where the main camera shows an object: screen pixels, y from the bottom, for a view 60 degrees high.
    static string ScreenPoint(List<string[]> scene, string path)
    {
        string[] camera = Obj(scene, "Main Camera");
        // [8..] skips the "forward " prefix; d points from the camera to the object.
        Vector3 f = V(camera.First(e => e.StartsWith("forward "))[8..]).normalized, d = Pos(scene, path) - V(camera[2]);
        // Builds the camera's right and up axes on the assumption of a camera without roll.
        Vector3 right = Vector3.Cross(Vector3.up, f).normalized, up = Vector3.Cross(f, right);
        float z = Vector3.Dot(d, f), h = (float)Math.Tan(Math.PI / 6);
        // The screen is taken as 1600 by 1000 pixels, so the horizontal half-extent is 1.6 times
        // tan 30 degrees; an object straight ahead gives "800 500".
        return (int)(800 * (1 + Vector3.Dot(d, right) / z / (h * 1.6f))) + " " + (int)(500 * (1 + Vector3.Dot(d, up) / z / h));
    }

    // The replay, paused, with a boat picked in the ranking list, so the camera settles on a boat that stands still.
    static Harness Follow(string boat = "AUT7")
    {
        var h = Open();
        Pause(h);
        Tap(h, boat);
        h.Send("wait 1.5");
        return h;
    }

    // Sends the gestures and returns the scene once the camera has settled.
    static List<string[]> After(Harness h, params string[] gestures)
    {
        foreach (string g in gestures) h.Send(g);
        h.Send("wait 1.5");
        return h.Scene();
    }

    // Longer menu lists than the sample data's: six more events, 80 more replay races of as many classes.
    static void MenuLists(Harness h)
    {
        string config = h.Res("config.xml"), xml = File.ReadAllText(config);
        // The Harbour Cup event line, id 13, is the template for the copies.
        string harbour = xml.Split('\n').First(l => l.Contains("id=\"13\""));
        // Adds six copies with ids 20 to 25 named Cup 20 to Cup 25 before the closing tag.
        File.WriteAllText(config, xml.Replace("</events>", string.Concat(Enumerable.Range(20, 6).Select(i => harbour.Replace("\"13\"", $"\"{i}\"").Replace("Harbour Cup", "Cup " + i) + "\n")) + "</events>"));
        string channel = Path.Combine(h.Data, "channels/SAXT_PROD/12schedule_json/full.json");
        var schedule = JsonNode.Parse(File.ReadAllText(channel));
        var races = schedule["competitions"].AsArray();
        for (int i = 1; i <= 80; i++)
        {
            var race = races[0].DeepClone();
            (race["rid"], race["rsc"], race["group"], race["classname"]) = (200 + i, $"SAC{i:000}M01", "Race " + (10 + i), "Class " + i);
            races.Add(race);
        }
        File.WriteAllText(channel, schedule.ToJsonString());
    }

    // A longer ranking list: 20 more boats in the replay.
    static void MoreBoats(Harness h)
    {
        string file = Path.Combine(h.Data, "races/SADNG1M01.json");
        var replay = JsonNode.Parse(File.ReadAllText(file));
        for (int i = 1; i <= 20; i++)
        {
            replay["competitors"].AsArray().Add(new JsonObject { ["nation"] = "SUI", ["id"] = "SUI" + i, ["name"] = "Sailor " + i, ["type"] = 1, ["status"] = 0 });
            foreach (var key in replay["keys"].AsArray())
            {
                // At each key every new boat copies FRA21's tracker, with its latitude lowered by
                // 0.00003 per index and ranks 5 to 24.
                var tracker = key["trackers"]["FRA21"].DeepClone();
                (tracker["lat"], tracker["rank"]) = ((double)tracker["lat"] - 0.00003 * i, 4 + i);
                key["trackers"]["SUI" + i] = tracker;
            }
        }
        File.WriteAllText(file, replay.ToJsonString());
    }

    // Drags a list upwards by 150 pixels from a GUI point and checks that the row drawn with the text follows the
    // finger and goes on coasting once the finger is lifted.
    static void Flick(Harness h, string row, int x, int y)
    {
        // Reads the y of the last entry drawn with that text, and fails with the whole screen dump
        // when it is not drawn.
        float Y(List<string[]> s) => float.Parse((s.LastOrDefault(e => e[1] == row) ?? throw new Exception(row + " not drawn:\n" + string.Join("\n", s.Select(e => string.Join(" | ", e)))))[2].Split(',')[1], CultureInfo.InvariantCulture);
        float before = Y(h.Screen());
        // GUI y counts from the top and touch y from the bottom of a 1000-pixel screen, so this
        // drags from GUI y to y - 150, upwards.
        h.Send($"swipe {x} {1000 - y} {x} {1150 - y}");
        float dragged = Y(h.Screen());
        h.Send("wait 1");
        float coasted = Y(h.Screen());
        // The row must follow at least 120 of the 150 pixels, then move more than 30 further
        // during the second after release.
        Assert.True(dragged <= before - 120 && coasted < dragged - 30, $"{row}: {before}, dragged {dragged}, coasted {coasted}");
    }

    [Fact]
    public void TappingABoatSelectsAndFollowsIt()
    {
        using var h = Follow("FRA21");
        Tap(h, "Gui_Btn_Info_W");
        // The info panel first names FRA21's sailor; the tap on ITA3's screen point must switch
        // it.
        h.WaitFor("Claire Martin", 5);
        h.Send("tap " + ScreenPoint(h.Scene(), "Tracker/Boats/ITA3"));
        h.WaitFor("Luca Bianchi", 5);
        h.Send("wait 1.5");
        var s = h.Scene();
        // Rotation 0 means the camera has settled on ITA3's +z side, as it does when following a
        // boat.
        Assert.Equal(0, Orbit(s, Pos(s, "Tracker/Boats/ITA3")).Rotation, 1);
    }

    [Fact]
    public void OneFingerSwipeOrbitsWithinTheTiltLimits()
    {
        using var h = Follow();
        var before = Orbit(h.Scene());
        var after = Orbit(After(h, "swipe 900 300 1100 400"));
        // Per these asserts, 200 pixels right turn the orbit by 40 degrees and 100 pixels up lower
        // the tilt by 20, 0.2 degrees per pixel.
        Assert.Equal(before.Rotation + 40, after.Rotation, 0.5);
        Assert.Equal(before.Tilt - 20, after.Tilt, 0.5);
        // A long swipe down stops the tilt at 10 degrees, and a long swipe up at 89.
        Assert.Equal(10, Orbit(After(h, "swipe 900 200 900 800")).Tilt, 0.5);
        Assert.Equal(89, Orbit(After(h, "swipe 900 800 900 200")).Tilt, 0.5);
    }

    [Fact]
    public void PinchZoomsWithinTheZoomLimits()
    {
        using var h = Follow();
        double zoom = Orbit(h.Scene()).Zoom;
        // The first pinch must zoom in by at least 10 while staying above the minimum; the next
        // one stops at 10.
        Assert.InRange(Orbit(After(h, "pinch 1000 500 100 300")).Zoom, 10.5, zoom - 10);
        Assert.Equal(10, Orbit(After(h, "pinch 1000 500 50 1000")).Zoom, 0.5);
        // Two strong outward pinches reach the far limit, and a third must leave the zoom
        // unchanged.
        double farthest = Orbit(After(h, "pinch 1000 500 1000 10", "pinch 1000 500 1000 10")).Zoom;
        Assert.True(farthest > zoom * 2, "zoomed out to " + farthest);
        Assert.Equal(farthest, Orbit(After(h, "pinch 1000 500 1000 10")).Zoom, 0.5);
    }

    [Fact]
    public void TwoFingerSwipePansTheFreeTarget()
    {
        using var h = Follow();
        var before = Orbit(h.Scene());
        var s = After(h, "swipe2 1000 400 1000 600");
        Vector3 free = Pos(s, "Tracker/Boats/FreeTarget");
        // The two-finger swipe moves the free target more than 5 units away from the boat, while
        // tilt and zoom around it stay the same.
        Assert.True(Vector3.Distance(free, Pos(s, "Tracker/Boats/AUT7")) > 5, "free target at " + free);
        var after = Orbit(s, free);
        Assert.Equal(before.Tilt, after.Tilt, 0.5);
        Assert.Equal(before.Zoom, after.Zoom, 0.5);
        int x = int.Parse(ScreenPoint(s, "Tracker/Boats/AUT7").Split(' ')[0]);
        string moved = ScreenPoint(After(h, "swipe2 800 500 1000 500"), "Tracker/Boats/AUT7");
        // A second pan to the right must move the boat's drawn x by more than 50 pixels.
        Assert.True(int.Parse(moved.Split(' ')[0]) > x + 50, $"boat drawn at x {x} went to {moved}");
    }

    [Fact]
    public void FlickingMenuListsScrollsAndPicksNothing()
    {
        using var h = new Harness(MenuLists);
        // The longer lists are written before startup, so the list can take up to 60 seconds to
        // appear.
        h.WaitFor("Cup 21", 60);
        Flick(h, "Cup 21", 1200, 700);
        // The flick must not pick an event: no race screen with its "Filter by:" row opens.
        Assert.False(Has(h.Screen(), "Filter by:"));
        h.Click("Alpine Lake Regatta");
        // The race list is recognised by a row drawn at x 240, y 600, whatever its text.
        h.WaitFor(x => x.Any(e => e[2].StartsWith("240,600,")), 30, "race list");
        h.Send("wait 2");
        Flick(h, h.Screen().First(e => e[2].StartsWith("240,600,"))[1], 700, 800);
        Assert.True(Has(h.Screen(), "Filter by:"));
        h.Click("All");
        h.WaitFor("Class 16", 5);
        Flick(h, "Class 16", 1065, 600);
        // The All button is still drawn at its place, so the flick picked no class.
        Assert.Contains(h.Screen(), e => e[1] == "All" && e[2] == "965,140,200,60");
    }

    [Fact]
    public void FlickingRankingAndHelpScrollsAndPicksNothing()
    {
        using var h = Open(MoreBoats);
        Pause(h);
        h.Send("wait 2");
        Flick(h, "SUI5", 200, 700);
        // The list view button is still shown after the flick.
        Assert.True(Has(h.Screen(), "Gui_Btn_View_List_B"));
        Tap(h, "Gui_Btn_Help_W");
        h.WaitFor("Help", 5);
        Flick(h, "Show and hide the path(s) of the current selected boat(s).", 800, 700);
    }

    [Fact]
    public void GesturesAreOffUnderHelpAndOutsideTheRaceView()
    {
        using var h = Follow();
        var before = Orbit(h.Scene());
        // This swipe lies near the top of the screen, outside the race view, and the next two come
        // under Help; none may move the camera.
        h.Send("swipe 900 900 1200 960");
        Tap(h, "Gui_Btn_Help_W");
        h.WaitFor("Help", 5);
        var after = Orbit(After(h, "swipe 900 300 1100 500", "pinch 1000 500 100 800"));
        Assert.Equal(before.Tilt, after.Tilt, 0.5);
        Assert.Equal(before.Rotation, after.Rotation, 0.5);
        Assert.Equal(before.Zoom, after.Zoom, 0.5);
    }
}
