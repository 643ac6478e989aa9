/*
 * Tests the menu flow and error handling through Harness. Each test changes the resource folder
 * before start, by hiding a bundle, trimming the config or deleting an event file. It then checks
 * that the app shows the matching error and recovers once the cause is undone. Racing recognises
 * the race screen by its back button, the "Race 1" label and a status line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Harness;

public class MenuTests
{
    /// <summary>
    /// The race screen shows one of three status texts, depending on whether the race is running,
    /// preparing or has no start.
    /// </summary>
    static bool Racing(List<string[]> s) => Has(s, "back") && Has(s, "Race 1") && s.Any(e => e.Length > 1 && (e[1].StartsWith("Race is") || e[1].StartsWith("Preparing") || e[1].StartsWith("No start")));

    /// <summary>
    /// Renames the bundle with a trailing "~" before the app starts, so loading it fails.
    /// ErrorThenRetryLoadsTheRace moves it back.
    /// </summary>
    static Harness Without(string bundle) => new Harness(x => File.Move(x.Res(bundle), x.Res(bundle) + "~"));

    // Opens the replay "Race 1" of Alpine Lake Regatta, expects the error, puts the bundle back and retries.
    static void ErrorThenRetryLoadsTheRace(Harness h, string bundle, string error)
    {
        h.Click("Alpine Lake Regatta");
        h.Click("replay");
        Assert.True(Has(h.WaitFor(error), "retry"));
        File.Move(h.Res(bundle) + "~", h.Res(bundle));
        h.Click("retry");
        h.WaitFor(Racing, 60, "racing screen");
    }

    [Fact]
    public void SingleEventOpens()
    {
        // Drops the config lines for events 13 and 14, so the app offers a single event.
        using var h = new Harness(x => File.WriteAllLines(x.Res("config.xml"), File.ReadAllLines(x.Res("config.xml")).Where(l => !l.Contains("id=\"13\"") && !l.Contains("id=\"14\""))));
        h.Click("Alpine Lake Regatta");
        Assert.True(Has(h.WaitFor("back", 10), "Lakeside"));
    }

    [Fact]
    public void LandscapeErrorShowsAndRetryLoadsTheRace()
    {
        using var h = Without("android/landscape.unity3d");
        ErrorThenRetryLoadsTheRace(h, "android/landscape.unity3d", "Error while downloading landscape!");
    }

    [Fact]
    public void LabelErrorShowsAndRetryDownloadsTheLabels()
    {
        using var h = Without("android/labels.unity3d");
        ErrorThenRetryLoadsTheRace(h, "android/labels.unity3d", "Error while downloading labels!");
        Assert.Contains(h.Scene(), e => e[0] == "Texturing/TexCamLabel/Template");
    }

    [Fact]
    public void FailedReconnectShowsTheErrorAgainAndReconnectOnceBackRestores()
    {
        // With this event file deleted, opening the event ends on its config error, which the last
        // steps of the test rely on.
        using var h = new Harness(x => File.Delete(x.Res("events/alr26.xml")));
        h.WaitFor("recent events");
        h.StopServer();
        h.Click("reconnect", 60);
        // With the server stopped, reconnecting fails again and the screen shows the
        // lost-connection error with both "reconnect" and "quit app".
        Assert.True(Has(h.WaitFor(s => Has(s, "Lost connection to sailing server!") && Has(s, "reconnect"), 30, "lost connection"), "quit app"));
        h.StartServer();
        h.Click("reconnect");
        // After the server restarts, the next reconnect clears both the error and the reconnect
        // button.
        h.WaitFor(s => Has(s, "recent events") && !Has(s, "Lost connection to sailing server!") && !Has(s, "reconnect"), 30, "connection back");
        // An event that stays on its error still lets the user go back.
        h.Click("Alpine Lake Regatta");
        h.WaitFor("Error while downloading event config!");
        h.Click("back");
        h.WaitFor("recent events", 10);
    }
}
