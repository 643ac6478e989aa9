// Stands in for the maker's replay/live race data server: encodes a readable race file into the binary stream Import_2 reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

public class RaceFile
{
    public class Mark { public string Code; public int Id; public int Status; public string Tracker1 = ""; public string Tracker2 = ""; public int WindSpeed = -1; public int WindDir = -1; }
    public class Tracker { public string Nation; public string Id; public string Name; public int Type; public int Status; }
    public class Pos { public double Lat; public double Lon; public double Cog; public double Sog; public int Next; public int Rank; public int Dtl; public int Dtm; }
    public class Key
    {
        public int T; public int Status; public int Weather; public int Temp; public int Hum; public int Flag; public int Next; public int Dist;
        public int? WindSpeed; public int? WindDir;
        public Dictionary<string, Pos> Trackers = new Dictionary<string, Pos>();
    }
    public class Data
    {
        public string Code; public int Rid; public double RefLat; public double RefLon; public string T0; public string Start;
        public List<Mark> Marks; public List<Tracker> Competitors; public List<Key> Keys;
    }

    public int Rid;
    public string Code;
    public int Length; // number of seconds
    Data m_Data;
    long m_lT0; // ms of second 0
    int m_iStart; // start as time of day, seconds
    int m_iStartSecond; // start as stream second

    public static RaceFile Load(string path)
    {
        Data d = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true });
        DateTime t0 = DateTime.Parse(d.T0, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        d.Keys.Sort((a, b) => a.T.CompareTo(b.T));
        RaceFile r = new RaceFile { Rid = d.Rid, Code = d.Code, Length = d.Keys[d.Keys.Count - 1].T + 1, m_Data = d };
        r.m_lT0 = (long)(t0 - DateTime.UnixEpoch).TotalMilliseconds;
        r.m_iStart = (int)TimeSpan.Parse(d.Start, CultureInfo.InvariantCulture).TotalSeconds;
        r.m_iStartSecond = r.m_iStart - (int)t0.TimeOfDay.TotalSeconds;
        return r;
    }

    // Header (timestamp, location, race code, competitors, marks) and seconds 0..lastSecond.
    public byte[] Stream(int lastSecond)
    {
        List<byte> o = new List<byte>();
        Stamp(o, 0);
        List<byte> b = new List<byte>();
        Num(b, (long)Math.Round(m_Data.RefLat * 1e7), 4);
        Num(b, (long)Math.Round(m_Data.RefLon * 1e7), 4);
        Msg(o, 0x01, b);
        Msg(o, 0x0A, new List<byte>(Encoding.UTF8.GetBytes(Code)));
        b = new List<byte>();
        Num(b, m_Data.Competitors.Count, 2);
        for (int i = 0; i < m_Data.Competitors.Count; i++)
        {
            Tracker c = m_Data.Competitors[i];
            Num(b, i + 1, 4);
            b.AddRange(Encoding.UTF8.GetBytes(c.Nation.PadRight(3).Substring(0, 3)));
            Str(b, c.Id);
            Str(b, c.Name);
            b.Add((byte)c.Status);
            b.Add((byte)c.Type);
            b.AddRange(new byte[6]);
        }
        Msg(o, 0x79, b);
        Marks(o, 0);
        for (int k = 0; k <= lastSecond; k++)
            o.AddRange(Second(k));
        return o.ToArray();
    }

    // Timestamp, Marks when the wind changed, Frame, Trackers.
    public byte[] Second(int k)
    {
        List<byte> o = new List<byte>();
        Stamp(o, k);
        if (k > 0 && !Wind(k).SequenceEqual(Wind(k - 1)))
            Marks(o, k);
        Key key = m_Data.Keys.LastOrDefault(x => x.T <= k) ?? m_Data.Keys[0];
        List<byte> b = new List<byte> { 0 };
        int start = key.Status < 3 ? m_iStart : 0; // a finished race sends no start time, so Import_2 takes its status
        Num(b, k - m_iStartSecond, 3);
        Num(b, start, 3);
        Num(b, start, 3);
        b.Add((byte)key.Status);
        Num(b, key.Dist, 2);
        b.Add((byte)key.Weather);
        Num(b, key.Hum, 2);
        Num(b, key.Temp, 2);
        b.AddRange(new byte[] { 0, 0, (byte)key.Flag, 0 }); // no text, ab, flag, flag_ext
        Num(b, key.Next, 2);
        Msg(o, 0x7A, b);
        b = new List<byte> { 0, 0 };
        int n = 0;
        for (int i = 0; i < m_Data.Competitors.Count; i++)
        {
            string id = m_Data.Competitors[i].Id;
            List<Key> track = m_Data.Keys.Where(x => x.Trackers.ContainsKey(id)).ToList();
            if (track.Count == 0)
                continue;
            int a = Math.Max(0, track.FindLastIndex(x => x.T <= k));
            Key q = a + 1 < track.Count && track[a].T <= k ? track[a + 1] : track[a];
            Pos p = track[a].Trackers[id], pq = q.Trackers[id];
            double f = q.T > track[a].T ? (k - track[a].T) / (double)(q.T - track[a].T) : 0;
            Num(b, i + 1, 4);
            Num(b, (long)Math.Round((p.Lat + (pq.Lat - p.Lat) * f) * 1e7), 4);
            Num(b, (long)Math.Round((p.Lon + (pq.Lon - p.Lon) * f) * 1e7), 4);
            Num(b, (long)Math.Round(p.Cog), 2);
            Num(b, (long)Math.Round(p.Sog * 10), 2);
            Num(b, (long)Math.Round(p.Cog), 2); // heading
            Num(b, 0, 2); // rate of turn
            b.Add(0); // status
            Num(b, p.Rank, 2); // "mark distance", read as rank
            Num(b, p.Dtm, 2); // "mark direction", read as distance to mark
            Num(b, p.Dtl, 2); // "package age", read as distance to leader
            Num(b, p.Next, 2); // mark ID, read as next mark
            b.AddRange(new byte[6]);
            n++;
        }
        b[0] = (byte)(n >> 8);
        b[1] = (byte)n;
        Msg(o, 0x7C, b);
        return o.ToArray();
    }

    // Wind at second k: the last key up to k that sets it, else none (the marks' own values).
    int[] Wind(int k)
    {
        Key w = m_Data.Keys.LastOrDefault(x => x.T <= k && x.WindSpeed != null);
        return w == null ? new int[0] : new[] { w.WindSpeed.Value, w.WindDir ?? -1 };
    }

    void Marks(List<byte> o, int k)
    {
        int[] w = Wind(k);
        List<byte> b = new List<byte>();
        foreach (Mark m in m_Data.Marks)
        {
            b.Add((byte)m.Status);
            Pad(b, m.Code);
            b.Add((byte)m.Id);
            Pad(b, m.Tracker1);
            Pad(b, m.Tracker2);
            Num(b, w.Length > 0 && m.WindSpeed >= 0 ? w[0] : m.WindSpeed, 2);
            Num(b, w.Length > 0 && m.WindDir >= 0 ? w[1] : m.WindDir, 2);
        }
        Msg(o, 0x71, b);
    }

    void Stamp(List<byte> o, int k)
    {
        List<byte> b = new List<byte>();
        Num(b, m_lT0 + k * 1000L, 8);
        Msg(o, 0x00, b);
    }

    // STX, id, size of the whole message (2 bytes, big-endian), body, ETX.
    static void Msg(List<byte> o, byte id, List<byte> body)
    {
        o.Add(0x02);
        o.Add(id);
        Num(o, body.Count + 5, 2);
        o.AddRange(body);
        o.Add(0x03);
    }

    static void Num(List<byte> b, long v, int bytes)
    {
        for (int i = bytes - 1; i >= 0; i--)
            b.Add((byte)(v >> (8 * i)));
    }

    static void Str(List<byte> b, string s)
    {
        byte[] t = Encoding.UTF8.GetBytes(s);
        b.Add((byte)t.Length);
        b.AddRange(t);
    }

    // 8 characters, space-padded (Import_2 Trim()s them; NULs would stay).
    static void Pad(List<byte> b, string s)
    {
        b.AddRange(Encoding.UTF8.GetBytes((s ?? "").PadRight(8).Substring(0, 8)));
    }
}
