using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;
using static ReplayTests;

/// <summary>The racing scene's objects: course marks and the behaviours on boats, wind and water.</summary>
public class RacingSceneTests
{
    [Fact]
    public void CourseMarksShowByTrackerId()
    {
        // The marks name their buoys by tracker ID; this buoy's name differs from its ID.
        using var h = Open(h =>
        {
            string file = Path.Combine(h.Data, "races/SADNG1M01.json");
            var replay = JsonNode.Parse(File.ReadAllText(file));
            replay["competitors"].AsArray().First(c => (string)c["id"] == "BUOY2")["name"] = "Windward";
            File.WriteAllText(file, replay.ToJsonString());
        });
        h.Send("wait 3");
        var scene = h.Scene();
        Assert.StartsWith("renderer on", Obj(scene, "Tracker/CourseBoats/BUOY2/Geom/Buoy")[3]);
        Assert.StartsWith("renderer off", Obj(scene, "Tracker/CourseBoats/JURY1/Geom/Rib")[3]);
    }
}
