/*
 * Tests that build small scenes from bare GameObjects, add one behaviour at a time and step the
 * engine with Engine.Frame, plus one test that opens a full replay through ReplayTests.Open.
 * Objects made with Make are recorded so Dispose can destroy them. Dispose then clears the static
 * wind direction, camera target and timeline data that the behaviours read, keeping one test's
 * scene out of the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static ReplayTests;

/// <summary>The racing scene's objects: course marks and the behaviours on boats, wind and water.</summary>
public class RacingSceneTests : IDisposable
{
    /// <summary>
    /// Every object made by Make, children included, so Dispose destroys all of them.
    /// </summary>
    readonly List<GameObject> m_Objects = new List<GameObject>();

    // A scene object for this test, under the parent if one is given.
    GameObject Make(string name, GameObject parent = null)
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.parent = parent.transform;
        m_Objects.Add(go);
        return go;
    }

    public void Dispose()
    {
        // In Unity, Destroy takes effect only at the end of a frame, so a zero-length frame runs
        // before the statics are reset.
        foreach (GameObject go in m_Objects) UnityEngine.Object.Destroy(go);
        Engine.Frame(0f);
        // These statics outlive the test instance; a wind left set here would steer the next
        // test's boat.
        Script_Flowing_Wind.m_v3WindDirIN = Vector3.zero;
        CameraControl.m_goTarget = null;
        Timeline.ClearAllData();
    }

    [Fact]
    public void CourseMarksShowByTrackerId()
    {
        // The marks name their buoys by tracker ID; this buoy's name differs from its ID.
        using var h = Open(h =>
        {
            // The test's copy of the race file is edited in prepare, before the replay loads it.
            string file = Path.Combine(h.Data, "races/SADNG1M01.json");
            var replay = JsonNode.Parse(File.ReadAllText(file));
            replay["competitors"].AsArray().First(c => (string)c["id"] == "BUOY2")["name"] = "Windward";
            File.WriteAllText(file, replay.ToJsonString());
        });
        h.Send("wait 3");
        var scene = h.Scene();
        // The buoy's renderer is on even though its name no longer matches BUOY2, while the jury
        // boat's Rib renderer is off.
        Assert.StartsWith("renderer on", Obj(scene, "Tracker/CourseBoats/BUOY2/Geom/Buoy")[3]);
        Assert.StartsWith("renderer off", Obj(scene, "Tracker/CourseBoats/JURY1/Geom/Rib")[3]);
    }

    [Fact]
    public void BoatTakesTheRightSetWhenTheWindComesFromTheRight()
    {
        GameObject geom = Make("Geom");
        GameObject boat = Make("Boat", geom);
        // The clip is read back from this Animation component once the behaviour has run.
        Animation animation = boat.AddComponent<Animation>();
        boat.AddComponent<BoatBehaviour>();
        // Wind along the parent Geom's right axis, set before the first frame.
        Script_Flowing_Wind.m_v3WindDirIN = geom.transform.right;
        Engine.Frame(0.03f);
        Assert.Equal("Right_Idle", animation.currentClip);
    }

    [Fact]
    public void WindArrowsMoveWhenTheWindPlaneComesAfterStart()
    {
        GameObject arrows = Make("WindArrows");
        Renderer arrow = Make("Arrow_Wind", arrows).AddComponent<Renderer>();
        arrow.material = new Material("Arrow_Wind");
        arrows.AddComponent<Script_Flowing_Wind>();
        // One frame runs with no wind plane, camera or target in the scene; the behaviour must
        // still pick them up once they exist.
        Engine.Frame(0.03f);
        Make("WindPlane").AddComponent<Renderer>().material = new Material("WindPlane");
        Make("Kompass");
        Make("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0, 100, 0);
        CameraControl.m_goTarget = Make("Target");
        // Wind display is switched on, so the arrows are drawn and scaled.
        Timeline.m_bShowWind = true;
        Engine.Frame(0.03f);
        // Two frames run after the objects appear, before the scale is checked.
        Engine.Frame(0.03f);
        // The arrow is scaled to the camera's distance of 100 from the target.
        Assert.Equal(0.125f, arrow.transform.localScale.x, 0.001f);
    }

    [Fact]
    public void WaterTakesTheWeatherWithoutSkyboxCamera()
    {
        GameObject water = Make("WATER");
        // The tile sits two levels under WATER, at WATER/Water_Object/Tile, the same path the
        // replay scene checks.
        Renderer tile = Make("Tile", Make("Water_Object", water)).AddComponent<Renderer>();
        tile.material = new Material("Tile");
        // A Sun light exists but no camera at all, so the water has no skybox camera to take its
        // look from.
        Make("Sun").AddComponent<Light>();
        water.AddComponent<Waterscript>();
        Engine.Frame(0.03f);
        // Water4_Clouds is also the material the full replay shows before rain.
        Assert.Equal("Water4_Clouds", tile.sharedMaterial.name);
    }
}
