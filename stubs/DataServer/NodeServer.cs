// Stand-in for the node.js socket.io 0.9 server: key request, WebSocket upgrade, frames, joinWithSync, channel pushes and heartbeats.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

public class NodeServer
{
    const string CachePath = "http://static.sailing-data.example/nodejs/cache";
    static readonly List<NodeServer> s_Sessions = new List<NodeServer>();
    readonly Stream m_Stream;
    readonly Dictionary<string, int> m_Joined = new Dictionary<string, int>();  // "APP|CHANNEL" -> last sync told

    NodeServer(Stream stream)
    {
        m_Stream = stream;
    }

    // One socket.io connection: key requests (chunked reply, as node sends it) until the upgrade, then messages until the client goes.
    public static void Run(Stream stream, string path)
    {
        while (!path.StartsWith("/socket.io/1/websocket/"))
        {
            string body = Guid.NewGuid().ToString("N").Substring(0, 20) + ":60:60:websocket";
            Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nTransfer-Encoding: chunked\r\n\r\n" + body.Length.ToString("x") + "\r\n" + body + "\r\n0\r\n\r\n");
            Dictionary<string, string> head = Program.ReadHead(stream);
            if (head == null)
                return;
            path = head["path"];
        }
        Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n\r\n");
        NodeServer session = new NodeServer(stream);
        lock (s_Sessions)
            s_Sessions.Add(session);
        try
        {
            session.Send("1::");
            for (string msg = ReadFrame(stream); msg != null && session.Receive(msg); msg = ReadFrame(stream)) { }
        }
        finally
        {
            lock (s_Sessions)
                s_Sessions.Remove(session);
            Console.Error.WriteLine("socket.io session closed");
        }
    }

    // Every 0.5 s: push new channel versions to the clients that joined them; every 10 s a heartbeat.
    public static void StartPoller()
    {
        new Thread(() =>
        {
            for (int tick = 1; ; tick++)
            {
                Thread.Sleep(500);
                NodeServer[] sessions;
                lock (s_Sessions)
                    sessions = s_Sessions.ToArray();
                foreach (NodeServer s in sessions)
                {
                    try
                    {
                        s.Poll(tick % 20 == 0);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("push: " + e.Message);
                    }
                }
            }
        }) { IsBackground = true }.Start();
    }

    void Poll(bool heartbeat)
    {
        lock (this)
        {
            foreach (string key in new List<string>(m_Joined.Keys))
            {
                string[] p = key.Split('|');
                for (int v = Channels.Version(p[0], p[1]); m_Joined[key] < v; )
                {
                    m_Joined[key]++;
                    Send("5:::{\"name\":\"channelUpdate\",\"args\":[{\"Channel\":" + JsonSerializer.Serialize(key) + ",\"sync\":" + m_Joined[key] + "}]}");
                }
            }
            if (heartbeat)
                Send("2::");
        }
    }

    // Handles one socket.io message ("type:id[+]:endpoint:data"); false ends the session.
    bool Receive(string msg)
    {
        Match m = Regex.Match(msg, @"^(\d):(\d*)\+?:[^:]*:?(.*)$", RegexOptions.Singleline);
        if (m.Success && m.Groups[1].Value == "2")
            Send("2::");
        else if (m.Success && m.Groups[1].Value == "5")
            Event(m.Groups[2].Value, JsonNode.Parse(m.Groups[3].Value));
        return !m.Success || m.Groups[1].Value != "0";
    }

    // joinWithSync answers the channel's current sync and subscribes; other events (clientinfo) are accepted silently.
    void Event(string id, JsonNode e)
    {
        if ((string)e["name"] != "joinWithSync")
            return;
        string key = (string)e["args"][0];
        string[] p = key.Split('|');
        int v = p.Length == 2 ? Channels.Version(p[0], p[1]) : -1;
        Console.Error.WriteLine("joinWithSync " + key + " -> " + v);
        if (v < 0)
            return;
        lock (this)
        {
            m_Joined[key] = v;
            if (id.Length > 0)
                Send("6:::" + id + "+[" + JsonSerializer.Serialize(key) + ",{\"ACK\":[{\"cachePath\":\"" + CachePath + "\",\"currentSync\":" + v + "}]}]");
        }
    }

    // One unmasked text frame with FIN set (messages are never empty).
    void Send(string msg)
    {
        byte[] p = Encoding.ASCII.GetBytes(msg);
        List<byte> f = new List<byte> { 0x81 };
        if (p.Length < 126)
            f.Add((byte)p.Length);
        else if (p.Length < 65536)
            f.AddRange(new byte[] { 126, (byte)(p.Length >> 8), (byte)p.Length });
        else
        {
            f.Add(127);
            for (int i = 56; i >= 0; i -= 8)
                f.Add((byte)((long)p.Length >> i));
        }
        f.AddRange(p);
        lock (this)
            m_Stream.Write(f.ToArray(), 0, f.Count);
    }

    // One client frame (masked, 7/16/64-bit length); null for a close frame.
    static string ReadFrame(Stream s)
    {
        byte[] h = new byte[2];
        s.ReadExactly(h);
        if ((h[0] & 0x0F) == 8)
            return null;
        long len = h[1] & 0x7F;
        if (len >= 126)
        {
            byte[] l = new byte[len == 126 ? 2 : 8];
            s.ReadExactly(l);
            len = 0;
            foreach (byte b in l)
                len = len * 256 + b;
        }
        byte[] mask = new byte[4];
        if ((h[1] & 0x80) != 0)
            s.ReadExactly(mask);
        byte[] p = new byte[len];
        s.ReadExactly(p);
        for (int i = 0; i < p.Length; i++)
            p[i] ^= mask[i % 4];
        return Encoding.ASCII.GetString(p);
    }

    static void Write(Stream s, string text)
    {
        byte[] b = Encoding.ASCII.GetBytes(text);
        s.Write(b, 0, b.Length);
    }
}
