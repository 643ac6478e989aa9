/*
 * Runs the program through a Harness over local copies of the server's files and checks what the
 * screen shows from startup onwards. A Harness can take an action that edits those files before
 * the program starts; Static maps a server path to its local copy. The failure tests break one
 * file, wait for the error text and its retry button, restore the file and check that retry
 * reaches the event list.
 */
using System.IO;
using Xunit;
using static Harness;

public class StartupTests
{
    [Fact]
    public void StartUpReachesTheEventList()
    {
        using var h = new Harness();
        // "recent events" marks the event list screen; the loop checks the title, version and the
        // sample events with their location and dates.
        var s = h.WaitFor("recent events");
        foreach (var text in new[] { "Sailviewer 3D", "Version 1.28.2", "Alpine Lake Regatta", "Lakeside", "2026-12-14 - 2026-12-20", "Harbour Cup", "Coastal Series" })
            Assert.True(Has(s, text), text);
    }

    [Fact]
    public void RefusedPermissionShowsItsTextAndRetryGetsIn()
    {
        const string limit = "federations/sailing/Sailing/limit.php";
        // The setup action runs before startup, so the first permission check already reads the
        // refusal.
        using var h = new Harness(x => File.WriteAllText(x.Static(limit), "{\"permit\": false, \"text\": \"Closed today\"}"));
        // The refusal's text appears under the fixed heading, with a retry button.
        Assert.True(Has(h.WaitFor(@"Connection refused:\nClosed today"), "retry"));
        File.WriteAllText(h.Static(limit), "{\"permit\": true}");
        h.Click("retry");
        h.WaitFor("recent events");
    }

    [Theory]
    [InlineData("federations/sailing/UnityData/unity4/resources/config.xml", null, "Error while downloading event list!")]
    [InlineData("federations/sailing/UnityData/unity4/resources/config.xml", "no xml", "Error while parsing event list!")]
    [InlineData("nodejs/status/js/node/config/cluster-conf.json", "{\"SERVER\": {\"Slaves\": []}}", "No server found to connect to!")]
    public void DownloadOrParseErrorShowsAndRetryRecovers(string file, string content, string message)
    {
        // The good content is saved inside the setup action so it can be put back before retrying.
        string good = null;
        using var h = new Harness(x =>
        {
            good = File.ReadAllText(x.Static(file));
            // A null content deletes the file to cause a download error; other content replaces it
            // to cause a parse error or, for the cluster file, an empty server list.
            if (content == null) File.Delete(x.Static(file)); else File.WriteAllText(x.Static(file), content);
        });
        Assert.True(Has(h.WaitFor(message), "retry"));
        File.WriteAllText(h.Static(file), good);
        h.Click("retry");
        h.WaitFor("recent events");
    }

    [Fact]
    public void RecentEventOpensItsRaceScreenAndBackReturns()
    {
        using var h = new Harness();
        h.Click("Harbour Cup");
        var s = h.WaitFor("back");
        // The race screen shows the event's location and no longer shows the event list.
        Assert.True(Has(s, "Harbour Cup") && Has(s, "Portside") && !Has(s, "recent events"));
        h.Click("back");
        h.WaitFor("recent events");
    }

    [Theory]
    [InlineData("key Escape")]
    [InlineData("quit")]
    public void EscapeAndQuitEndTheProgramThroughOnApplicationQuit(string command)
    {
        using var h = new Harness();
        h.WaitFor("recent events");
        var prefs = Path.Combine(h.PlayerData, "PlayerPrefs.txt");
        // The preferences file does not exist before quitting.
        Assert.False(File.Exists(prefs));
        // Quit returns the exit code, which must be 0, and only then is TL_Ranking written to the
        // preferences file.
        Assert.Equal(0, h.Quit(command));
        Assert.Contains("TL_Ranking\t1", File.ReadAllText(prefs));
    }
}
