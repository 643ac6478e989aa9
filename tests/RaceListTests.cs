/*
 * End-to-end tests of the race list that opens after an event is picked. Each test drives the app
 * through a Harness that starts it on stub data, sends clicks and waits, and returns the screen as
 * entries of type, text and a comma-separated rectangle. The schedule fixture is read once into
 * Comps, and helpers map what the screen shows back to competitions: When formats a date the way
 * the list shows it, Rids recovers race IDs from the date column, and Row collects one row's
 * texts. Push writes new channel versions into the data folder, so tests can change data while the
 * app runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

public class RaceListTests
{
    /// <summary>
    /// Path, relative to the harness's static folder, of the cluster config that the connection
    /// tests overwrite with Servers.
    /// </summary>
    const string Conf = "nodejs/status/js/node/config/cluster-conf.json";
    /// <summary>
    /// Parsed once when the class is first used, from the fixture under Harness.Root rather than a
    /// test's own data copy, so edits made in a prepare step do not show here.
    /// </summary>
    static readonly JsonArray Comps = (JsonArray)JsonNode.Parse(File.ReadAllText(Path.Combine(Harness.Root, "stubs/DataServer/data/channels/SAXT_PROD/12schedule_json/full.json")))["competitions"];

    static string When(long date)
    {
        // Date is in Unix seconds and the DateTime is not converted to local time, so the text
        // reads in UTC, in the current culture's short date and time format; a date of 0 gives
        // midnight of the epoch day.
        DateTime d = new DateTime(1970, 1, 1).AddSeconds(date);
        return d.ToShortDateString() + " " + d.ToShortTimeString();
    }

    /// <summary>
    /// First throws when no competition has this rid, which fails the test.
    /// </summary>
    static JsonNode Comp(int rid) => Comps.First(c => (int)c["rid"] == rid);

    static string When(int rid) => When((long)Comp(rid)["date"]);

    // The races of event 12 on screen, top to bottom, found by their date column.
    static int[] Rids(List<string[]> s) => s.Where(e => e[2].StartsWith("790,")).Select(e => (int)Comps.First(c => When((int)c["rid"]) == e[1])["rid"]).ToArray();

    /// <summary>
    /// e[2] holds the entry's rectangle as comma-separated numbers; index 0 is x and index 1 is y,
    /// the two values Row and the click tests use.
    /// </summary>
    static float[] Rect(string[] e) => e[2].Split(',').Select(float.Parse).ToArray();

    // What the row with this date column shows, in drawing order (the row button left out).
    static string[] Row(List<string[]> s, string when)
    {
        // The y of the first entry showing this date marks the row; every non-button entry whose y
        // lies from 20 above it to just under 45 below it belongs to the row, in screen order.
        float y = Rect(s.First(e => e[1] == when))[1];
        return s.Where(e => e[0] != "Button" && Rect(e)[1] >= y - 20 && Rect(e)[1] < y + 45).Select(e => e[1]).ToArray();
    }

    static void ClickAt(Harness h, float x, float y)
    {
        h.Send("click " + x + " " + y);
        // The 0.3 s wait gives the app time to redraw before the next Screen reads it.
        h.Send("wait 0.3");
    }

    // A new channel version, written beside the folder and moved in (the server polls the folder).
    internal static void Push(Harness h, string channel, int n, string json, string app = "SAXT_PROD")
    {
        // The channel's folder under this test's data copy, created if the channel has no versions
        // yet.
        string dir = Path.Combine(h.Data, "channels", app, channel);
        Directory.CreateDirectory(dir);
        // The file is written first as a .tmp file beside the folder, not inside it, so the
        // polling server never finds a half-written version; the move then gives it its final
        // name, n.json, inside the folder.
        File.WriteAllText(dir + ".tmp", json);
        File.Move(dir + ".tmp", Path.Combine(dir, n + ".json"));
    }

    /// <summary>
    /// Builds the cluster config body with one active entry of weight 1 per name, each at a domain
    /// built from its name; Servers("dead", "node1") lists two entries, in that order.
    /// </summary>
    static string Servers(params string[] names) => "{\"SERVER\":{\"Slaves\":[" + string.Join(",", names.Select(n =>
        "{\"name\":\"" + n + "\",\"domain\":\"" + n + ".feedhost.example\",\"status\":\"active\",\"weight\":1}")) + "]}}";

    static Harness Open(Action<Harness> prepare = null)
    {
        // Tests pass prepare to edit the harness's data or resource copies before the event is
        // clicked.
        Harness h = new Harness(prepare);
        h.Click("Alpine Lake Regatta");
        // "Local time:" belongs to the race list screen, so its appearance within 30 s marks the
        // list as loaded.
        h.WaitFor(s => Harness.HasPart(s, "Local time:"), 30, "race list");
        return h;
    }

    [Fact]
    public void PickingAnEventShowsItsRaceList()
    {
        // Race 107 copies race 101 but has its own class name, code and date; prepare adds it to
        // the data copy, so the list must show it beside the fixture's races.
        JsonNode open = Comp(101).DeepClone();
        open["rid"] = 107;
        open["rsc"] = "SAOPN1M01";
        open["classname"] = "Open";
        open["date"] = 1797685200;
        using Harness h = Open(x =>
        {
            string full = Path.Combine(x.Data, "channels/SAXT_PROD/12schedule_json/full.json");
            JsonNode data = JsonNode.Parse(File.ReadAllText(full));
            data["competitions"].AsArray().Add(open);
            File.WriteAllText(full, data.ToJsonString());
        });
        List<string[]> s = h.Screen();
        // Texts in drawing order: class, group, gender, date, location, and a last column holding
        // the tracking state or the replay link.
        Assert.Equal(new[] { "dng1", "Race 1", "Men", When(101), "Course A", "replay" }, Row(s, When(101)));
        Assert.Equal(new[] { "Open", "Race 1", "Men", When(1797685200L), "Course A", "replay" }, Row(s, When(1797685200L)));
        Assert.Equal("no tracking", Row(s, When(104))[5]);
        string local = s.First(e => e[1].StartsWith("Local time: "))[1];
        // The screen is expected to show UTC plus one hour; the minute before is accepted too, in
        // case the clock turned over between the capture and this check.
        Assert.Contains(local, new[] { 0, -1 }.Select(m => "Local time: " + DateTime.UtcNow.AddMinutes(60 + m).ToShortTimeString()));
    }

    [Fact]
    public void SortButtonsSortAndReverseGenderDoesNothing()
    {
        using Harness h = Open();
        // Clicking the header at x 640 must leave the order unchanged.
        int[] before = Rids(h.Screen());
        ClickAt(h, 640, 250);
        Assert.Equal(before, Rids(h.Screen()));
        // Each header's x position, paired with the key in a competition's sortorder object that
        // its column is expected to sort by.
        foreach ((float x, string key) in new[] { (125f, "class"), (365f, "group"), (905f, "date"), (1165f, "location"), (1375f, "status") })
        {
            ClickAt(h, x, 250);
            int[] k1 = Rids(h.Screen()).Select(r => (int)Comp(r)["sortorder"][key]).ToArray();
            ClickAt(h, x, 250);
            int[] k2 = Rids(h.Screen()).Select(r => (int)Comp(r)["sortorder"][key]).ToArray();
            int[] up = k1.OrderBy(k => k).ToArray(), down = up.Reverse().ToArray();
            // The first click may sort either way, but the second must reverse it; with keys
            // 3,1,2, for example, 1,2,3 then 3,2,1 passes, and so does 3,2,1 then 1,2,3.
            Assert.True(k1.SequenceEqual(up) ? k2.SequenceEqual(down) : k1.SequenceEqual(down) && k2.SequenceEqual(up), key + ": " + string.Join(",", k1) + " then " + string.Join(",", k2));
        }
    }

    [Fact]
    public void ClassAndDateFiltersNarrowTheListAndTheirXResets()
    {
        using Harness h = Open();
        // Every rid in the fixture, sorted, to compare against the list once a filter is cleared.
        int[] all = Comps.Select(c => (int)c["rid"]).OrderBy(r => r).ToArray();
        h.Click("All");
        // Clicking All opens the class chooser, whose SelectionGrid entries must be exactly these
        // three, in this order.
        Assert.Equal(new[] { "All", "Dinghy", "Keelboat" }, h.WaitFor("Keelboat").Where(e => e[0] == "SelectionGrid").Select(e => e[1]));
        h.Click("Dinghy");
        // Only races 101 to 103 remain; waiting on the count lets the list settle after the click.
        Assert.Equal(new[] { 101, 102, 103 }, Rids(h.WaitFor(s => Rids(s).Length == 3)).OrderBy(r => r));
        // A click at x 1205 on the filter row clears the class filter and brings back every race.
        ClickAt(h, 1205, 170);
        Assert.Equal(all, Rids(h.WaitFor(s => Rids(s).Length == all.Length)).OrderBy(r => r));
        // A click at x 1380 opens the date picker; the test pages forward one month and picks day
        // 16, which has no race.
        ClickAt(h, 1380, 170);
        h.WaitFor("December 2026");
        h.Click(">");
        h.WaitFor("January 2027");
        h.Click("16");
        Assert.Empty(Rids(h.WaitFor("No competitions available!")));
        // Reopened, the picker pages back one month, where day 16 holds races 103 and 104.
        ClickAt(h, 1380, 170);
        h.Click("<");
        h.WaitFor("December 2026");
        h.Click("16");
        Assert.Equal(new[] { 103, 104 }, Rids(h.WaitFor(s => Rids(s).Length == 2)).OrderBy(r => r));
        // January 13th sits at the grid position of December 16th.
        ClickAt(h, 1380, 170);
        h.Click(">");
        h.WaitFor("January 2027");
        // This day has no race, so the empty list shows that the pick follows the new month's day
        // and not the grid cell chosen before.
        h.Click("13");
        Assert.Empty(Rids(h.WaitFor("No competitions available!")));
        // A click at x 1520 clears the date filter.
        ClickAt(h, 1520, 170);
        Assert.Equal(all, Rids(h.WaitFor(s => Rids(s).Length == all.Length)).OrderBy(r => r));
    }

    [Fact]
    public void PushedVersionsChangeTheListAndTheCourseWithoutAClick()
    {
        using Harness h = Open();
        // Race 108 copies race 105 but has group Race 3, so its row can be recognised by that
        // text.
        JsonNode added = Comp(105).DeepClone();
        added["rid"] = 108;
        added["group"] = "Race 3";
        // Version 1 of the schedule channel carries three commands at dotted paths: u sets 104's
        // status to live, i inserts 108 and d deletes 106.
        Push(h, "12schedule_json", 1, new JsonArray(
            new JsonObject { ["cmd"] = "u", ["path"] = "competitions.104.status", ["value"] = "live" },
            new JsonObject { ["cmd"] = "i", ["path"] = "competitions.108", ["value"] = added },
            new JsonObject { ["cmd"] = "d", ["path"] = "competitions.106" }).ToJsonString());
        // Each part of the condition checks one command: Race 3 for the insert, Medal gone for the
        // delete of 106, and "no tracking" gone for 104's new status.
        List<string[]> s = h.WaitFor(x => Harness.Has(x, "Race 3") && !Harness.Has(x, "Medal") && !Harness.Has(x, "no tracking"), 30, "u, i and d");
        Assert.Equal("live", Row(s, When(104))[5]);
        // Clicking 10 below the top of race 101's date text selects that row, and its header then
        // names the course.
        float[] r = Rect(s.First(e => e[1] == When(101)));
        ClickAt(h, r[0], r[1] + 10);
        h.WaitFor("Men - Course A - Windward-Leeward", 60);
        // A push to the event's own schedule channel changes the course of unit SADNG1M01, and the
        // header must follow without another click.
        Push(h, "ALR26_schedule_json", 1, "[{\"cmd\":\"u\",\"path\":\"Units.SADNG1M01.Course\",\"value\":\"Olympic\"}]");
        h.WaitFor("Men - Course A - Olympic");
    }

    [Fact]
    public void LostConnectionOffersReconnectThatRejoinsTheChannels()
    {
        using Harness h = Open();
        // Stopping the server while the list is open must bring up the lost-connection message
        // with both of its buttons.
        h.StopServer();
        List<string[]> s = h.WaitFor("Lost connection to sailing server!", 60);
        Assert.True(Harness.Has(s, "reconnect") && Harness.Has(s, "quit app"));
        h.StartServer();
        h.Click("reconnect");
        // The fragment "onnect" matches the lost-connection message and the reconnect button, so
        // neither may remain once the list is back.
        h.WaitFor(x => !Harness.HasPart(x, "onnect") && Harness.HasPart(x, "Local time:"), 30, "reconnected");
        // Deleting race 106 after the reconnect reaches the screen only if the app joined the
        // schedule channel again.
        Push(h, "12schedule_json", 1, "[{\"cmd\":\"d\",\"path\":\"competitions.106\"}]");
        h.WaitFor(x => !Harness.Has(x, "Medal"), 30, "race 106 removed");
    }

    [Fact]
    public void RetryConnectsOnceTheServerConfigNamesAnAnsweringServer()
    {
        using Harness h = new Harness(x => File.WriteAllText(x.Static(Conf), Servers("dead")));
        h.WaitFor("Error while connecting to sailing server!", 60);
        // The answer to the retry's config request comes some frames later, as over a real network (a FIFO the server reads).
        File.Delete(h.Static(Conf));
        // mkfifo creates a named pipe at the config path; a read of it waits until a writer opens
        // it.
        Process.Start("mkfifo", h.Static(Conf)).WaitForExit();
        h.Click("retry");
        // Half a second of running plus a Screen call make sure retry has sent its request before
        // the answer is written.
        h.Send("wait 0.5");
        h.Screen();
        // Opening a FIFO for writing blocks until a reader opens it, so the write runs on another
        // task and is waited on for at most 10 seconds.
        Task.Run(() => File.WriteAllText(h.Static(Conf), Servers("node1"))).Wait(10000);
        h.WaitFor("Alpine Lake Regatta");
    }

    [Fact]
    public void WithOneOfTwoServersDeadConnectingEndsOnTheOneThatAnswers()
    {
        using Harness h = new Harness(x => File.WriteAllText(x.Static(Conf), Servers("dead", "node1")));
        h.WaitFor(s =>
        {
            // The retry button is clicked from inside the wait whenever it shows, and the wait
            // ends only when the event list appears, within 90 s.
            if (Harness.Has(s, "retry")) h.Send("click retry");
            return Harness.Has(s, "Alpine Lake Regatta");
        }, 90, "event list");
    }

    [Fact]
    public void BackKeyLeavesAnEventWhoseRacesCameButNotItsConfig()
    {
        using Harness h = new Harness(x => File.Delete(x.Res("events/alr26.xml")));
        h.Click("Alpine Lake Regatta");
        h.WaitFor("Error while downloading event config!");
        // This log line shows the races reached the app, so Escape is pressed in the state the
        // test name describes.
        h.WaitFor(s => h.Log.Any(l => l.Contains("OnChannelDataChange")), 30, "the races");
        h.Send("key Escape");
        // "recent events" is text of the event list, so seeing it within 10 s means Escape left
        // the event.
        h.WaitFor("recent events", 10);
    }

    [Fact]
    public void BackReturnsToTheEventListAndAnotherEventShowsItsRaces()
    {
        using Harness h = Open();
        // back leaves the race list, and then a different event is picked.
        h.Click("back");
        h.Click("Harbour Cup");
        List<string[]> s = h.WaitFor(x => Harness.Has(x, "Outer Bay"), 30, "Harbour Cup races");
        // The title at rectangle 175,60 must name the new event, and no row with the first event's
        // location may remain.
        Assert.Equal("Harbour Cup", s.First(e => e[2].StartsWith("175,60,"))[1]);
        Assert.False(Harness.Has(s, "Course A"));
    }
}
