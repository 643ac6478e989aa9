/*
 * Checks XmlUtil's parsers of the event list, the boat list and an event's config, each given text
 * that begins with the XML declaration. They show which incomplete entries are skipped, that
 * numbers parse the same under a culture with a decimal comma, and how attributes map onto
 * SailingEvent, BoatDefinition and boat class fields.
 */
using System.Collections.Generic;
using System.Globalization;
using Xunit;

public class XmlUtilTests
{
    // Server files may begin with the standard XML declaration.
    const string Declaration = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";

    [Fact]
    public void EventListSkipsIncompleteEvents()
    {
        // Only the first event has all eight attributes; the second lacks code and country and the
        // third lacks country, so both are skipped.
        List<SailingEvent> events = XmlUtil.ParseEventListXml(
            Declaration + "<events>" +
            "<event id=\"12\" name=\"Alpine Lake Regatta\" code=\"ALR26\" location=\"Lakeside\" start=\"2026-12-14\" end=\"2026-12-20\" file=\"events/alr26.xml\" country=\"aut\"/>" +
            "<event id=\"13\" name=\"Six attributes\" location=\"Portside\" start=\"2026-11-02\" end=\"2026-11-08\" file=\"events/hc26.xml\"/>" +
            "<event id=\"14\" name=\"No country\" code=\"CS26\" location=\"Seaview\" start=\"2026-10-05\" end=\"2026-10-11\" file=\"events/cs26.xml\"/>" +
            "</events>");
        // Assert.Single also fails when no event is returned.
        SailingEvent e = Assert.Single(events);
        Assert.Equal(12, e.Id);
        Assert.Equal("ALR26", e.Code);
        Assert.Equal("events/alr26.xml", e.ConfigFile);
        Assert.Equal("aut", e.Country);
    }

    [Fact]
    public void BoatListKeepsTheObjectListOfBoatFilesAndDropsBoatsWithoutFiles()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // Under de-DE a culture-bound parse would read "6.5" differently, so the Height assert
        // shows the parser does not use the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a device whose decimal separator is a comma
        // "empty" has no files, and "nofile" has one file without a version attribute; both boats
        // are dropped.
        List<BoatDefinition> boats = XmlUtil.ParseBoatListXml(
            Declaration + "<boats><boat id=\"empty\"/><boat id=\"dinghy\"><files><!-- hull and crew -->" +
            "<file name=\"dinghy.unity3d\" version=\"3\" type=\"boat\" height=\"6.5\" length=\"4\"><object name=\"Boat\"/><!-- crew --><object name=\"Sailor\"/></file>" +
            "<file name=\"dinghy_layout.unity3d\" version=\"1\" type=\"layout\"><object name=\"Layout\"/></file>" +
            "</files></boat>" +
            "<boat id=\"nofile\"><files><file name=\"x.unity3d\" type=\"boat\"/></files></boat></boats>");
        // The culture is restored before the asserts, so a failing assert cannot leave it changed
        // for other tests.
        CultureInfo.CurrentCulture = culture;
        BoatDefinition boat = Assert.Single(boats);
        Assert.Equal("dinghy", boat.ID);
        // XML comments between files and objects are skipped, and the object names keep their
        // order.
        Assert.Equal(new[] { "Boat", "Sailor" }, boat.Files[0].ObjectList);
        Assert.Equal(BoatFile.BoatFileType.Boat, boat.Files[0].FileType);
        Assert.Equal(6.5f, boat.Files[0].Height);
        // The layout file names an object, yet its ObjectList is empty, so only the boat file
        // keeps its objects.
        Assert.Empty(boat.Files[1].ObjectList);
    }

    [Fact]
    public void EventConfigGivesLandscapeLabelAndClasses()
    {
        // ParseEventConfigXml returns the given event with the landscape, label and boat classes
        // filled in.
        SailingEvent e = XmlUtil.ParseEventConfigXml(new SailingEvent(12, "A", "C", "L", "aut", "2026-12-14", "2026-12-20", "f.xml"),
            Declaration + "<event><landscape file=\"lake.unity3d\" version=\"2\"/><label file=\"labels.unity3d\" version=\"1\"/><boatlist>" +
            "<description rsc=\"dng1\" name=\"Dinghy\" boatid=\"dinghy\" type=\"Competitor\"/>" +
            "<description rsc=\"SACB_B\" name=\"Buoy\" boatid=\"buoy\" type=\"Buoy\"/>" +
            "<description name=\"no rsc\" boatid=\"rib\" type=\"Jury\"/>" +
            "</boatlist></event>");
        Assert.Equal("lake.unity3d", e.LandscapeFile.FileName);
        Assert.Equal("2", e.LandscapeFile.Version);
        Assert.Equal("labels.unity3d", e.LabelFile.FileName);
        // The description without rsc is skipped, leaving two classes.
        Assert.Equal(2, e.BoatClasses.Count);
        // The rsc is stored upper case.
        Assert.Equal("DNG1", e.BoatClasses[0].RSC);
        Assert.Equal("dinghy", e.BoatClasses[0].BoatID);
        Assert.Equal(RaceData.TrackerType.Competitor, e.BoatClasses[0].Type);
        // The type attribute maps to the matching TrackerType value.
        Assert.Equal(RaceData.TrackerType.Buoy, e.BoatClasses[1].Type);
    }
}
