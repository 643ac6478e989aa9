/*
 * Builds a small binary race stream in memory, message by message, and feeds it to
 * Import_2.GetData on a worker task. It then checks that RaceData holds the race code, marks,
 * frames, weather and tracker data the stream carried, using public getters and reflection on
 * private static fields. The helpers pack fixed-width big-endian numbers and space-padded ASCII
 * text so that each body matches the layout the parser reads. The read has five seconds to finish,
 * and Stop ends it if it hangs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class Import2Tests
{
    // One stream message: STX, id, size (whole message, big-endian), body, ETX.
    static void Msg(List<byte> s, byte id, params byte[][] body)
    {
        byte[] b = body.SelectMany(p => p).ToArray();
        // The size counts the whole message, which is the body plus 5 bytes for STX, id, the two
        // size bytes and ETX. For example, an 8-byte body gives size 13, written as 0, 13. Sizes
        // from 65536 on wrap, because only two bytes are kept.
        s.AddRange(new byte[] { 2, id, (byte)((b.Length + 5) >> 8), (byte)(b.Length + 5) });
        s.AddRange(b);
        s.Add(3);
    }

    static byte[] BE(long v, int n)
    {
        byte[] b = new byte[n];
        // Fills the array from its last byte backwards, shifting v right by 8 each step. For
        // example, BE(500, 2) gives 0x01, 0xF4. Higher bytes are dropped, and negatives come out
        // in two's complement, so BE(-1, 2) gives FF FF.
        for (int i = n - 1; i >= 0; i--, v >>= 8)
            b[i] = (byte)v;
        return b;
    }

    /// <summary>
    /// PadRight fills with spaces up to n but never cuts a longer string. With n = 0 the text is
    /// written as it is.
    /// </summary>
    static byte[] Text(string t, int n = 0) { return Encoding.ASCII.GetBytes(t.PadRight(n)); }
    static byte[] B(params byte[] b) { return b; }

    static byte[] Boat(int hash, string nation, string id, string name, byte type)
    {
        // Layout: a 4-byte hash and the nation with no length byte. Then the id and name, each
        // after a one-byte length. Then a zero byte, the type byte and six zero bytes.
        return new[] { BE(hash, 4), Text(nation), B((byte)id.Length), Text(id), B((byte)name.Length), Text(name), B(0, type), new byte[6] }
            .SelectMany(p => p).ToArray();
    }

    static byte[] Mark(string code, byte type, string tracker, int windSpeed, int windDir)
    {
        // The tracker name fills both 8-byte tracker fields. The wind speed and direction follow
        // as 2-byte values.
        return new[] { B(0), Text(code, 8), B(type), Text(tracker, 8), Text(tracker, 8), BE(windSpeed, 2), BE(windDir, 2) }
            .SelectMany(p => p).ToArray();
    }

    static byte[] Tracker(int hash, int lat, int lon, int sog, int markId)
    {
        // Fields in order: hash, latitude and longitude (4 bytes each), a fixed 90, speed over
        // ground, zero fillers, the mark id and six trailing zero bytes.
        return new[] { BE(hash, 4), BE(lat, 4), BE(lon, 4), BE(90, 2), BE(sog, 2), BE(0, 4), B(0), BE(0, 6), BE(markId, 2), new byte[6] }
            .SelectMany(p => p).ToArray();
    }

    static object Field(object owner, string name)
    {
        // A Type reads a static field and any other object reads an instance field. GetField
        // returns null for an unknown name, so the GetValue call then throws.
        Type type = owner as Type ?? owner.GetType();
        return type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
            .GetValue(owner is Type ? null : owner);
    }

    [Fact]
    public void SmallStreamFillsRaceData()
    {
        // Ten hours in milliseconds: 10 × 3600 × 1000 = 36,000,000.
        const long t0 = 10 * 3600 * 1000L;
        List<byte> s = new List<byte>();
        Msg(s, 0x00, BE(t0, 8));
        // Reference position. The asserts below show 470000000 and 130000000 coming out as 47 and
        // 13.
        Msg(s, 0x01, BE(470000000, 4), BE(130000000, 4));
        s.Add(0); // a padding byte between two messages
        Msg(s, 0x0A, Text("SADNG1M01"));
        // A count of 2, then two boats. Type 1 becomes a Competitor and type 3 a Buoy, as the
        // tracker asserts check.
        Msg(s, 0x79, BE(2, 2), Boat(11, "AUT", "AUT1", "Anna", 1), Boat(22, "XXX", "MK1", "Pin", 3));
        // The Start mark carries wind 12 at 270. The Finish mark sends -1 for both, which BE
        // writes as FF FF.
        Msg(s, 0x71, Mark("Start", 0, "MK1", 12, 270), Mark("Finish", 1, "MK1", -1, -1));
        // Frame: race time 30 s, no start time, running, 500 m to mark, cloudy, humidity 60, 21 degrees, flag P, next mark 255 (not known yet).
        Msg(s, 0x7A, B(0), BE(30, 3), BE(0, 3), BE(0, 3), B(2), BE(500, 2), B(186), BE(60, 2), BE(21, 2), B(0, 0, 41, 0), BE(255, 2));
        // One tracker record for boat hash 11, with speed 55.
        Msg(s, 0x7C, BE(1, 2), Tracker(11, 470010000, 130010000, 55, 1));
        // A second time message 1000 ms after t0. The frames that follow belong to race second 1,
        // which makes the maximum time 1.
        Msg(s, 0x00, BE(t0 + 1000, 8));
        // Same frame as before, but with race time 31 and next mark 1.
        Msg(s, 0x7A, B(0), BE(31, 3), BE(0, 3), BE(0, 3), B(2), BE(500, 2), B(186), BE(60, 2), BE(21, 2), B(0, 0, 41, 0), BE(1, 2));
        Msg(s, 0x7C, BE(1, 2), Tracker(11, 470020000, 130020000, 60, 1));

        RaceData.ClearAllData();
        byte[] data = s.ToArray();
        Import_2 parser = new Import_2();
        // GetData takes its argument by ref, so the lambda passes the captured local data.
        Task<bool> read = Task.Run(() => parser.GetData(ref data));
        if (!read.Wait(5000))
            parser.Stop(); // ends a read loop that hangs
        Assert.True(read.IsCompletedSuccessfully && read.Result);

        Assert.Equal("SADNG1M01", Field(typeof(RaceData), "m_sRSC"));

        string name = null, tracker1 = null, tracker2 = null;
        Assert.Equal(2, RaceData.GetMarkCount());
        Assert.True(RaceData.GetMark(1, ref name, ref tracker1, ref tracker2, 0));
        Assert.Equal(new[] { "Finish", "MK1", "MK1" }, new[] { name, tracker1, tracker2 });

        // The two time messages are 1000 ms apart, so the stream spans 1 s.
        Assert.Equal(1f, RaceData.GetMaximumTime());
        RaceData.SetCurrentTime(0f);
        float time = 0, raceTime = 0, distance = 0, windDir = 0, windSpeed = 0, refLat = 0, refLon = 0;
        int status = 0, nextMark = 0, temperature = 0, humidity = 0;
        string weather = null;
        Assert.True(RaceData.GetCurrentFrame(ref time, ref raceTime, ref status, ref distance, ref nextMark, ref windDir, ref windSpeed,
            ref temperature, ref humidity, ref weather, ref refLat, ref refLon));
        // Frame 0's values. Wind comes from the Start mark's 12 and 270, and the reference
        // position is divided down to 47 and 13.
        Assert.Equal(new object[] { 30f, 2, 500f, 0, 270f, 12f, 21, 60, "Cloudy", 47f, 13f },
            new object[] { raceTime, status, distance, nextMark, windDir, windSpeed, temperature, humidity, weather, refLat, refLon });
        Assert.Equal(WeatherType.Cloudy, GlobalData.m_eCurrentWeather);
        IList frames = (IList)Field(typeof(RaceData), "m_lFrames");
        Assert.Equal(RaceData.RaceFlag.P, Field(frames[0], "eFlag"));
        // The 255 sent in the first frame is stored as next mark 0. The second frame's 1 is kept.
        Assert.Equal(new object[] { 0, 1 }, new[] { Field(frames[0], "iNextMark"), Field(frames[1], "iNextMark") });

        IList trackers = (IList)Field(typeof(RaceData), "m_lTrackers");
        Assert.Equal(new object[] { "AUT1", "AUT", "Anna", RaceData.TrackerType.Competitor, "MK1", RaceData.TrackerType.Buoy },
            new[] { Field(trackers[0], "sID"), Field(trackers[0], "sNation"), Field(trackers[0], "sName"), Field(trackers[0], "eType"),
                    Field(trackers[1], "sID"), Field(trackers[1], "eType") });
        // Speeds 55 and 60 are stored as 5.5 and 6, one entry per frame.
        Assert.Equal(new[] { 5.5f, 6f }, (List<float>)Field(trackers[0], "fSpeed"));
        // The buoy gets one iValid entry per frame, two in all.
        Assert.Equal(new[] { 255, 255 }, (List<int>)Field(trackers[1], "iValid"));
    }
}
