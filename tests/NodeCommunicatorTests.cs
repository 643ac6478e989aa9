/*
 * Tests NodeCommunicator's channel handling without a real server connection. Each test puts
 * NodeChannels straight into m_dicEstablishedChannels. It fakes the server's join or rejoin
 * acknowledgement through GetAcknowledgement(type).ack and announces new versions through
 * UpdateChannel. It then steps the engine frame by frame until a private field, read by
 * reflection, shows the expected state. RaceListTests.Push writes channel versions into the
 * harness data, and HeldCache stands in for a cache that holds each request until the test answers
 * it. The constructor records every "channel data changed" broadcast, and Dispose undoes the
 * listener, component and static state so each test starts from nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using SimpleJSON;
using UnityEngine;
using Xunit;
using Type = NodeChannel.ChannelType;
using Ev = NodeChannel.ChannelEventType;

public class NodeCommunicatorTests : IDisposable
{
    readonly Harness h = new Harness(null, false);
    readonly GameObject m_Go = new GameObject("Node");
    readonly NodeCommunicator m_Node;
    readonly List<NodeChannel> m_Broadcasts = new List<NodeChannel>();
    readonly Callback<NodeChannel> m_Listener;

    public NodeCommunicatorTests()
    {
        m_Node = m_Go.AddComponent<NodeCommunicator>();
        m_Listener = c => m_Broadcasts.Add(c);
        Messenger<NodeChannel>.AddListener("channel data changed", m_Listener);
    }

    public void Dispose()
    {
        Messenger<NodeChannel>.RemoveListener("channel data changed", m_Listener);
        UnityEngine.Object.Destroy(m_Go);
        // One frame lets the Destroy take effect before the static data is cleared.
        Engine.Frame(0f);
        NodeCommunicator.ClearAllData();
        GlobalData.m_Race = null;
        EventData.m_CurrentChannel = null;
        h.Dispose();
    }

    // A channel cache whose answers wait until the test gives them, as a slow server's do.
    sealed class HeldCache : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port. Url reads it back from LocalEndpoint.
        /// </summary>
        readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Each accepted connection is paired with the sync number taken from its request line.
        /// </summary>
        readonly List<(int sync, Socket socket)> m_Waiting = new List<(int, Socket)>();

        public HeldCache()
        {
            m_Listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket s = m_Listener.AcceptSocket();
                        string head = string.Empty;
                        // Reads the request one byte at a time until the blank line that ends the
                        // headers.
                        while (!head.EndsWith("\r\n\r\n"))
                            head += (char)new NetworkStream(s).ReadByte();
                        lock (m_Waiting)
                            m_Waiting.Add((int.Parse(Regex.Match(head, @"sync=(\d+)").Groups[1].Value), s));
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        public int Waiting { get { lock (m_Waiting) return m_Waiting.Count; } }

        public string Url => "http://127.0.0.1:" + ((IPEndPoint)m_Listener.LocalEndpoint).Port + "/cache";

        // Answers the request that came last with the body for its version.
        public void AnswerNewest(Func<int, string> body)
        {
            lock (m_Waiting)
            {
                // The newest request is the last one added. Calling this with nothing waiting
                // throws.
                var (sync, s) = m_Waiting[m_Waiting.Count - 1];
                m_Waiting.RemoveAt(m_Waiting.Count - 1);
                string b = body(sync);
                // Content-Length uses the string length, which equals the byte count only because
                // the body is ASCII.
                s.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + b.Length + "\r\nConnection: close\r\n\r\n" + b));
                s.Close();
            }
        }

        public void Dispose()
        {
            m_Listener.Stop();
            lock (m_Waiting)
                m_Waiting.ForEach(w => w.socket.Close());
        }
    }

    /// <summary>
    /// Reads a non-public field of NodeCommunicator. Pass no owner for a static field.
    /// </summary>
    static object Field(string name, object owner = null) => typeof(NodeCommunicator).GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(owner);

    static void Run(Func<bool> done, string what)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Steps the engine 0.03 s at a time with 10 ms pauses so background downloads can
        // progress. The test fails after 10 s.
        while (!done())
        {
            Assert.True(watch.Elapsed.TotalSeconds < 10, "timed out: " + what);
            Engine.Frame(0.03f);
            Thread.Sleep(10);
        }
    }

    // No init download pending or running.
    bool Idle() => !(bool)Field("m_bDownloadInitData", m_Node) && Field("m_CurrentInitCoroutine") == null;

    // What the server's joinWithSync acknowledgement does, then frames until the init data is in.
    void Ack(NodeChannel c, Ev type, int sync)
    {
        AckOnly(c, type, sync);
        Run(Idle, "init of " + c.m_sChannelName);
    }

    /// <summary>
    /// The fake acknowledgement names a cache path and currentSync, the channel version the server
    /// reports.
    /// </summary>
    static void AckOnly(NodeChannel c, Ev type, int sync) => c.GetAcknowledgement(type).ack("{\"ACK\":[{\"cachePath\":\"http://static.sailing-data.example/nodejs/cache\",\"currentSync\":" + sync + "}]}");

    static void Frames(int n, int sleep = 0)
    {
        // The pause comes after each frame, so n frames take at least n × sleep ms.
        for (int i = 0; i < n; i++, Thread.Sleep(sleep))
            Engine.Frame(0.03f);
    }

    NodeChannel Register(string app, string name, Type type)
    {
        NodeChannel c = new NodeChannel(app, name, string.Empty, type);
        // Creates the app's inner dictionary on first use. A channel with the same name replaces
        // the earlier one.
        if (!m_Node.m_dicEstablishedChannels.ContainsKey(app))
            m_Node.m_dicEstablishedChannels[app] = new Dictionary<string, NodeChannel>();
        m_Node.m_dicEstablishedChannels[app][name] = c;
        return c;
    }

    static void LiveRace()
    {
        // Creates a Race without running its constructor. Only its competition properties are
        // filled, with the race code SADNG1M02 that the race channel name carries.
        GlobalData.m_Race = (Race)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(Race));
        GlobalData.m_Race.CompetitionProperties = new Race.RaceCompetitionProperties("SADNG1M02", "", "Race 2", "Men", "", "");
    }

    NodeChannel Join(string app, string name, Type type, int sync)
    {
        NodeChannel c = Register(app, name, type);
        Ack(c, Ev.Join, sync);
        return c;
    }

    /// <summary>
    /// Builds the server notice {"Channel":"app|name","sync":n} that UpdateChannel handles.
    /// </summary>
    void Push(NodeChannel c, int sync) => m_Node.UpdateChannel(JSON.Parse("{\"Channel\":\"" + c.m_sAppName + "|" + c.m_sChannelName + "\",\"sync\":" + sync + "}"));

    /// <summary>
    /// One "u" command that sets the value at a dotted path.
    /// </summary>
    static string Update(string path, string value) => "[{\"cmd\":\"u\",\"path\":\"" + path + "\",\"value\":\"" + value + "\"}]";

    [Fact]
    public void ARejoinMovesAChannelOnlyForward()
    {
        // Version 1 is written before the join, so joining at sync 1 loads data that already has
        // competition 106 deleted.
        RaceListTests.Push(h, "12schedule_json", 1, "[{\"cmd\":\"d\",\"path\":\"competitions.106\"}]");
        NodeChannel c = Join("SAXT_PROD", "12schedule_json", Type.Event, 1);
        JSONNode data = c.m_JSONData;
        File.Delete(Path.Combine(h.Data, "channels/SAXT_PROD/12schedule_json/1.json"));
        int broadcasts = m_Broadcasts.Count;
        // A rejoin at 0, below the applied version 1, must leave the version, the data object and
        // the broadcast count unchanged.
        Ack(c, Ev.Rejoin, 0);
        Assert.Equal(1, c.m_iCurrentVersion);
        Assert.Same(data, c.m_JSONData);
        Assert.Equal(broadcasts, m_Broadcasts.Count);

        RaceListTests.Push(h, "12schedule_json", 1, "[]");
        RaceListTests.Push(h, "12schedule_json", 2, Update("competitions.101.status", "finished"));
        // A rejoin at 2 moves the channel forward. It applies version 2's update and broadcasts
        // the channel.
        Ack(c, Ev.Rejoin, 2);
        Assert.Equal(2, c.m_iCurrentVersion);
        Assert.Equal("finished", c.m_JSONData["competitions"][0]["status"].Value);
        Assert.Same(c, m_Broadcasts.Last());
    }

    [Fact]
    public void AGapInCachedRaceVersionsIsFetchedAgain()
    {
        LiveRace();
        NodeChannel c = Join("SAILING_PROD", "SADNG1M02_json", Type.Race, 0);
        // The cache of live race messages, keyed by version number.
        var cache = (SortedDictionary<int, string>)Field("m_dicCachedLiveMessages");
        Assert.Equal(new[] { 0 }, cache.Keys);
        c.m_iCurrentVersion = 1; // version 1 counts as applied but is not cached
        Thread.Sleep(3000);
        Push(c, 2);
        Engine.Frame(0.03f);
        Push(c, 3); // arrives while version 2 downloads
        // Version 1 counted as applied but was missing, so it is fetched again and the versions
        // run 0 to 3 with no gap.
        Run(() => cache.Count == 4, "versions 0 to 3 cached");
        Assert.Equal(new[] { 0, 1, 2, 3 }, cache.Keys);
    }

    [Fact]
    public void ARaceChannelResetIsInitialisedAgain()
    {
        // A race of one second: every init answers version 0.
        string f = Path.Combine(h.Data, "races/SADNG1M02.json");
        JsonNode d = JsonNode.Parse(File.ReadAllText(f));
        // Keeps only the first key, so the race file holds a single snapshot.
        d["keys"] = new JsonArray(d["keys"][0].DeepClone());
        File.WriteAllText(f, d.ToJsonString());
        LiveRace();
        NodeChannel race = Join("SAILING_PROD", "SADNG1M02_json", Type.Race, 0);
        Push(race, 0); // reset while the snapshot of version 0 is cached
        Run(Idle, "init after the reset");
        // After the reset the cache again holds only version 0.
        Assert.Equal(new[] { 0 }, ((SortedDictionary<int, string>)Field("m_dicCachedLiveMessages")).Keys);
    }

    [Fact]
    public void EventChannelsJoinedDuringLiveUpdatesAreInitialisedAndUpdated()
    {
        LiveRace();
        NodeChannel race = Join("SAILING_PROD", "SADNG1M02_json", Type.Race, 0);
        var cache = (SortedDictionary<int, string>)Field("m_dicCachedLiveMessages");
        Thread.Sleep(3000);
        Push(race, 3);
        Run(() => cache.Count == 4, "versions 0 to 3 cached");
        // Two acknowledgements with a race push between them, all before the next frame.
        NodeChannel a = Register("SAXT_PROD", "12schedule_json", Type.Event), b = Register("SAXT_PROD", "13schedule_json", Type.Event);
        AckOnly(a, Ev.Join, 0);
        Push(race, 3);
        AckOnly(b, Ev.Join, 0);
        Run(() => a.m_JSONData != null && b.m_JSONData != null, "init of both event channels");
        Frames(10); // live updates go on
        RaceListTests.Push(h, "13schedule_json", 1, Update("competitions.202.status", "live"));
        Push(b, 1);
        // Event 13's channel keeps getting its own updates while race updates continue.
        Run(() => b.m_JSONData["competitions"][1]["status"].Value == "live", "update of event 13");
    }

    [Fact]
    public void AScheduleUpdateStartsNoSecondLiveDownload()
    {
        using HeldCache held = new HeldCache();
        LiveRace();
        NodeChannel race = Join("SAILING_PROD", "SADNG1M02_json", Type.Race, 0), ev = Join("SAXT_PROD", "12schedule_json", Type.Event, 0);
        // Race downloads now go to HeldCache, where they wait until answered.
        race.m_sCachePath = held.Url;
        Push(race, 3);
        // One request is waiting, for version 1, the version after the applied 0.
        Run(() => held.Waiting == 1, "download of version 1");
        RaceListTests.Push(h, "12schedule_json", 1, "[]");
        Push(ev, 1);
        Run(() => ev.m_iCurrentVersion == 1, "schedule update");
        // Frames with 30 ms pauses give a second download time to ask before the count is checked.
        Frames(10, 30);
        Assert.Equal(1, held.Waiting);
    }

    [Fact]
    public void AnEventChannelsUpdatesAreAppliedInTurnWhenAnswersComeLate()
    {
        using HeldCache held = new HeldCache();
        NodeChannel ev = Join("SAXT_PROD", "12schedule_json", Type.Event, 0);
        // Downloads for this event channel now wait in HeldCache.
        ev.m_sCachePath = held.Url;
        Push(ev, 1);
        Run(() => held.Waiting == 1, "download of version 1");
        Push(ev, 2); // while version 1 downloads
        // The waiting requests are answered newest first, each once a second download had time to ask.
        for (int i = 0; i < 2; i++)
        {
            Frames(10, 30);
            Run(() => held.Waiting > 0, "a download");
            string before = ev.m_JSONData["competitions"][0]["status"].Value;
            // Version 1's answer sets "live" and version 2's sets "finished".
            held.AnswerNewest(sync => Update("competitions.101.status", sync == 1 ? "live" : "finished"));
            Run(() => ev.m_JSONData["competitions"][0]["status"].Value != before, "the answer applied");
        }
        // Whatever order the answers came in, the channel ends at version 2 with version 2's
        // value.
        Assert.Equal(2, ev.m_iCurrentVersion);
        Assert.Equal("finished", ev.m_JSONData["competitions"][0]["status"].Value);
    }

    [Fact]
    public void UpdatesOfChannelsNotShownAreKeptButNotBroadcast()
    {
        NodeChannel shown = Join("SAXT_PROD", "12schedule_json", Type.Event, 0), other = Join("SAXT_PROD", "13schedule_json", Type.Event, 0);
        // Marks this channel as the one shown, so only its updates are broadcast.
        EventData.m_CurrentChannel = shown;
        int broadcasts = m_Broadcasts.Count;
        RaceListTests.Push(h, "13schedule_json", 1, Update("competitions.202.status", "live"));
        Push(other, 1);
        Run(() => other.m_JSONData["competitions"][1]["status"].Value == "live", "update of event 13");
        // Event 13's update was applied without a broadcast.
        Assert.Equal(broadcasts, m_Broadcasts.Count);
        RaceListTests.Push(h, "12schedule_json", 1, Update("competitions.104.status", "live"));
        Push(shown, 1);
        Run(() => m_Broadcasts.Count > broadcasts, "broadcast of event 12");
        Assert.Same(shown, m_Broadcasts.Last());

        NodeChannel race = new NodeChannel("SAILING_PROD", "SADNG1M02_json", string.Empty, Type.Race);
        m_Node.m_dicEstablishedChannels["SAILING_PROD"] = new Dictionary<string, NodeChannel> { [race.m_sChannelName] = race };
        // No live race is set up here. Version 7 is recorded, but no race message is cached.
        Push(race, 7);
        Assert.Equal(7, race.m_iCurrentVersion);
        Assert.Empty((SortedDictionary<int, string>)Field("m_dicCachedLiveMessages"));
    }

    [Fact]
    public void EachConnectPicksAnotherActiveServer()
    {
        List<string> errors = new List<string>();
        Callback<string> onError = e => errors.Add(e);
        Messenger<string>.AddListener("socketio error", onError);
        // Both servers are marked "active". The "gone" server, set just below, has a name that
        // does not resolve.
        NodeServer live = new NodeServer("node1.feedhost.example", 1, "node1", "active"), dead = new NodeServer("dead.feedhost.example", 1, "dead", "active");
        NodeConfig.m_lNodeServers = new List<NodeServer> { new NodeServer("gone.feedhost.example", 1, "gone", "active") };
        NodeConfig.m_NodeServer = null;
        // Searches for a seed whose first Next(2) returns 1, so the first pick from the two-server
        // list lands on index 1, the dead server.
        int deadFirst = Enumerable.Range(0, 100).First(s => new System.Random(s).Next(2) == 1);
        NodeConfig.m_Random = new System.Random(deadFirst);
        NodeJSClient client = NodeJSClient.GetInstance("SAXT_PROD");
        try
        {
            client.Connect(); // a name that does not resolve
            Run(() => errors.Count > 0, "resolve error");
            NodeConfig.m_lNodeServers = new List<NodeServer> { live, dead };
            // Reseeding repeats that pick, so this connect goes to the dead server.
            NodeConfig.m_Random = new System.Random(deadFirst);
            client.Connect();
            Assert.Same(dead, NodeConfig.m_NodeServer);
            Run(() => errors.Count > 1, "connect error");
            Assert.All(errors, e => Assert.Equal("Error while connecting to sailing server!", e));
            client.Connect();
            // After the failed connect, the next connect uses the other active server and reaches
            // the Ready state.
            Assert.Same(live, NodeConfig.m_NodeServer);
            Run(() => client.m_State == NodeJSClient.NodeStates.Ready, "connected");
        }
        finally
        {
            // Disconnects and undoes the listener and the server choice even if an assertion
            // failed.
            client.Disconnect();
            Messenger<string>.RemoveListener("socketio error", onError);
            NodeConfig.m_NodeServer = null;
        }
    }
}
