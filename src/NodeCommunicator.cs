/*
 * Keeps socket channel subscriptions and downloads their data over HTTP for a Unity scene.
 * JoinChannel queues channels until ConnectionEstablished joins them, and acknowledgements and
 * server pushes reach InitChannel and UpdateChannel, which only set flags and queues. Update then
 * starts the coroutines on the main thread: DownloadInitData for full snapshots,
 * DownloadUpdateData for one race version per run, and DownloadScheduleUpdateData looping through
 * event or course versions. Race data, snapshot and increments alike, goes as base64 strings into
 * a version-sorted cache that FixedUpdate feeds one at a time to the live parser. Event and course
 * data are patched in place and broadcast as "channel data changed". Much of the state is static
 * and reset by ClearAllData; Awake must run first, since GetInstance returns the instance stored
 * there.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using SocketIOClient;
using SocketIOClient.Messages;
using SimpleJSON;


public class NodeCommunicator : MonoBehaviour {

    /// <summary>
    /// Set in Awake; GetInstance returns null until then.
    /// </summary>
    private static NodeCommunicator m_Communicator;
    /// <summary>
    /// Overwritten by every GetInstance call and used by SendClientInfo and the update downloads.
    /// </summary>
    private static string m_sAppName = null;

    /// <summary>
    /// Set in ConnectionEstablished; while false, JoinChannel only queues channels.
    /// </summary>
    public static bool m_bConnectionEstablished = false;
    private bool m_bDownloadInitData = false;
    private bool m_bDownloadUpdateData = false;
    private bool m_bDownloadScheduleUpdateData = false;

    /// <summary>
    /// Per app, channels waiting for a connection; ConnectionEstablished joins and empties them.
    /// </summary>
    public Dictionary<string, HashSet<NodeChannel>> m_dicInitChannels;
    /// <summary>
    /// App name to channel name to channel; UpdateChannel finds pushed channels here.
    /// </summary>
    public Dictionary<string, Dictionary<string, NodeChannel>> m_dicEstablishedChannels;

    /// <summary>
    /// Channel served by the live update loop; a failed download or a detected gap sets it again.
    /// </summary>
    private NodeChannel m_CurrentChannel;
    private NodeChannel m_CurrentScheduleChannel;
    /// <summary>
    /// Filled from the socket thread and emptied in Update, so every access takes its lock.
    /// </summary>
    private List<KeyValuePair<NodeChannel, NodeChannel.ChannelEventType>> m_lChannelsToInit;
    private int m_iUpdateTargetSync;
    private int m_iScheduleUpdateTargetSync;

    /// <summary>
    /// Keyed by version, so the first key is always the lowest pending version; values are base64
    /// race data.
    /// </summary>
    private static SortedDictionary<int, string> m_dicCachedLiveMessages;
    private static Import_2 m_LiveParser = new Import_2();

    private static byte[] m_byBinaryLive;

    /// <summary>
    /// Counts increments added by UpdateChannelData; parsing waits until it exceeds 4, so at least
    /// five must have arrived.
    /// </summary>
    private static int m_iLiveDataCounter = 0;

    private static bool m_bDownloadError = false;
    /// <summary>
    /// Seconds of frame time that live downloads pause after a failed download.
    /// </summary>
    private static float m_fErrorTimeout = 10f;

    /// <summary>
    /// Null means no coroutine of that kind is running; Update starts a live download only when
    /// both handles are null.
    /// </summary>
    private static Coroutine m_CurrentUpdateCoroutine = null;
    private static Coroutine m_CurrentInitCoroutine = null;

    /// <summary>
    /// Makes the switch to the racing view happen once, before the first parse; ClearAllData resets
    /// it.
    /// </summary>
    private static bool m_bRaceInit = false;

    /// <summary>
    /// Target versions pushed while a download was busy, kept unique and ascending.
    /// </summary>
    private static List<int> m_lVersionsToDownload;

    void Awake() {
        m_Communicator = this;
        m_dicInitChannels = new Dictionary<string, HashSet<NodeChannel>>();
        m_dicEstablishedChannels = new Dictionary<string, Dictionary<string, NodeChannel>>();
        m_lChannelsToInit = new List<KeyValuePair<NodeChannel, NodeChannel.ChannelEventType>>();
        m_bConnectionEstablished = false;
        m_bDownloadInitData = false;
        m_bDownloadUpdateData = false;
        m_iLiveDataCounter = 0;
        m_dicCachedLiveMessages = new SortedDictionary<int, string>();
        m_lVersionsToDownload = new List<int>();
        m_bDownloadError = false;
        m_fErrorTimeout = 10f;
    }


    void Update() {

        // Init downloads start on the frames after InitChannel queues them, one a frame in the order
        // asked; DownloadInitData clears the flag once the queue is empty, so each request starts one
        // coroutine.
        if (m_bDownloadInitData) {
            KeyValuePair<NodeChannel, NodeChannel.ChannelEventType> init;
            lock (m_lChannelsToInit) {
                init = m_lChannelsToInit[0];
                m_lChannelsToInit.RemoveAt(0);
            }
            m_CurrentInitCoroutine = StartCoroutine(DownloadInitData(init.Key, init.Value));
        }

        // The flag stays set after each live run, so runs keep starting on later frames, each
        // fetching at most one version until the channel reaches its target.
        if (m_bDownloadUpdateData && !m_bDownloadInitData && !m_bDownloadError) {
            m_fErrorTimeout = 10f;
            if (m_CurrentUpdateCoroutine == null && m_CurrentInitCoroutine == null) {
                int downloadVersion = m_iUpdateTargetSync;
                // A queued target is served before the newest one; e.g. with 20 queued and the
                // newest target 22, this run aims at 20.
                if (m_lVersionsToDownload.Count > 0) {
                    downloadVersion = m_lVersionsToDownload[0];
                    m_lVersionsToDownload.RemoveAt(0);
                }
                m_CurrentUpdateCoroutine = StartCoroutine(DownloadUpdateData(m_CurrentChannel, downloadVersion, m_sAppName));
            }
            else {
                // A busy frame records the newest target once; it is picked up by the first free
                // frame.
                if (!m_lVersionsToDownload.Contains(m_iUpdateTargetSync)) {
                    m_lVersionsToDownload.Add(m_iUpdateTargetSync);
                    m_lVersionsToDownload.Sort();
                }
            }
        }

        // After an error, live downloads pause until 10 seconds of frame time have passed, e.g.
        // about 600 frames at 60 per second.
        if (m_bDownloadError) {
            m_fErrorTimeout -= Time.deltaTime;
        }

        if (m_fErrorTimeout <= 0f) {
            m_fErrorTimeout = 10f;
            m_bDownloadError = false;
        }

        // Schedule updates run beside live updates; a channel's next one waits until its running one
        // has ended, so that its versions are fetched and applied in turn.
        if (m_bDownloadScheduleUpdateData && !m_CurrentScheduleChannel.m_bUpdatesRunning) {
            // Not tracked by a handle; the channel's m_bUpdatesRunning guard and the flag cleared
            // at the start of the coroutine keep it from starting twice.
            StartCoroutine(DownloadScheduleUpdateData(m_CurrentScheduleChannel, m_iScheduleUpdateTargetSync, m_sAppName));
        }
    }


    void FixedUpdate() {
        // At most one cached message is parsed per physics step.
        ParseFirstCachedMessage();
    }


    void OnApplicationQuit() {
        StopAllCoroutines();
    }


    /// <summary>
    /// Returns the same instance for any name, but stores the name for later requests.
    /// </summary>
    public static NodeCommunicator GetInstance(string appName) {
        m_sAppName = appName;
        return m_Communicator;
    }


    private void ParseFirstCachedMessage() {
        // Parsing waits while m_bDownloadUpdateData is set, so messages are parsed in the frames
        // while a live run is in flight or before any race push.
        if (m_dicCachedLiveMessages.Keys.Count > 0 && m_iLiveDataCounter > 4 && !m_bDownloadUpdateData) {
            if (!m_bRaceInit) {
                MainGUI.SwitchToRacing();
                m_bRaceInit = true;
            }
            // The lowest version goes first, so a snapshot keyed by its uid is parsed before the
            // increments that follow it.
            int firstKey = m_dicCachedLiveMessages.Keys.First();
            string message;
            if (m_dicCachedLiveMessages.ContainsKey(firstKey) && m_dicCachedLiveMessages.TryGetValue(firstKey, out message)) {
                DebugUtil.Log("start parsing message " + firstKey);
                m_byBinaryLive = System.Convert.FromBase64String(message);
                m_LiveParser.GetData(ref m_byBinaryLive);
                // Removed only after the parser has returned.
                m_dicCachedLiveMessages.Remove(firstKey);
                DebugUtil.Log("finished parsing message " + firstKey);
            }
        }
    }


    public void ConnectionEstablished(SocketIOClient.SocketIOCClient client) {
        m_bConnectionEstablished = true;
        // Channels connected before are joined again; one still marked ready gets a broadcast or
        // re-init from JoinChannel instead of a rejoin.
        foreach (Dictionary<string, NodeChannel> channels in m_dicEstablishedChannels.Values){
            foreach(NodeChannel channel in channels.Values) {
                if(channel.m_bWasConnected) {
                    DebugUtil.Log("rejoin after lost connection for channel " + channel.m_sAppName + "|" + channel.m_sChannelName);
                    JoinChannel(channel.m_sAppName, channel.m_sChannelName, channel.m_sEventCode, channel.m_Type, client);
                }
            }
        }
        foreach (HashSet<NodeChannel> channelSet in m_dicInitChannels.Values) {
            foreach (NodeChannel channel in channelSet) {
                DebugUtil.Log("initial join for channel " + channel.m_sAppName + "|" + channel.m_sChannelName);
                // A queued channel never added before is not found by JoinChannel, which creates
                // and stores a fresh channel object; the check below then finds that one, so the
                // queued object itself is dropped.
                JoinChannel(channel.m_sAppName, channel.m_sChannelName, channel.m_sEventCode, channel.m_Type, client);
                if (!m_dicEstablishedChannels[channel.m_sAppName].ContainsKey(channel.m_sChannelName)) {
                    m_dicEstablishedChannels[channel.m_sAppName].Add(channel.m_sChannelName, channel);
                }
            }
            // Emptied after joining, so a later reconnect does not send initial joins again.
            channelSet.Clear();
        }
    }


    public void SendClientInfo(SocketIOClient.SocketIOCClient client) {
        // The message body is {"args":[{"appID":<app name>,"mobile":true}]}, using the name from
        // the last GetInstance call.
        JSONNode messageNode = JSON.Create();
        JSONNode argNode = JSON.Create();
        argNode["appID"] = m_sAppName;
        argNode["mobile"].AsBool = true;
        messageNode["args"][0] = argNode;
        EventMessage message = new EventMessage("clientinfo", messageNode, string.Empty, false);
        DebugUtil.Log(message.Encoded);
        client.SendMessage(message);

    }


    /// <summary>
    /// Before connection, the channel is only queued in m_dicInitChannels. After connection, a new
    /// channel is joined; a known channel is joined, rejoined or, if already ready, its data is
    /// rebroadcast (an event) or initialised again (a race).
    /// </summary>
    public void JoinChannel(string appName, string channelName, string eventCodeChannelName, NodeChannel.ChannelType type, SocketIOClient.SocketIOCClient client) {
        // Both per-app containers are created first, so indexing by appName below cannot fail.
        CheckAppChannelStructure(appName);
        CheckAppChannelSetStructure(appName);

        NodeChannel newChannel = null;

        if (m_dicEstablishedChannels.ContainsKey(appName) && m_dicEstablishedChannels[appName].ContainsKey(channelName)) {
            newChannel = m_dicEstablishedChannels[appName][channelName];
            if (!m_bConnectionEstablished) {
                // The set keeps one entry per channel object, however often it is queued.
                m_dicInitChannels[appName].Add(newChannel);
            }
            else {
                if (!newChannel.m_bWasConnected && !newChannel.m_bIsReady) {
                    SendJoinRequest(appName, newChannel, NodeChannel.ChannelEventType.Join, client);
                }
                else if(newChannel.m_bWasConnected && !newChannel.m_bIsReady) {
                    SendJoinRequest(appName, newChannel, NodeChannel.ChannelEventType.Rejoin, client);
                }
                else if (type == NodeChannel.ChannelType.Event) {
                    Messenger<NodeChannel>.Broadcast("channel data changed", newChannel);
                }
                else if (type == NodeChannel.ChannelType.Race) {
                    InitChannel(newChannel, NodeChannel.ChannelEventType.ChannelInit);
                }
            }
        }
        else {
            newChannel = new NodeChannel(appName, channelName, eventCodeChannelName, type);
            if (!m_bConnectionEstablished) {
                m_dicInitChannels[appName].Add(newChannel);
            }
            else {
                SendJoinRequest(appName, newChannel, NodeChannel.ChannelEventType.Join, client);
                // Stored before the acknowledgement arrives, so pushes can already find the
                // channel.
                m_dicEstablishedChannels[appName].Add(channelName, newChannel);
            }
        }
    }


    private void SendJoinRequest(string appName, NodeChannel channel, NodeChannel.ChannelEventType eventType, SocketIOClient.SocketIOCClient client) {
        JSONNode argNode = JSON.Create();
        // The server acknowledges this event, and the channel's shared Acknowledgement handles the
        // answer with the given event type.
        argNode["args"][0] = appName + "|" + channel.m_sChannelName;     //appName|channelName
        client.SendMessage(
                new EventMessage("joinWithSync", argNode, string.Empty, true),
                channel.GetAcknowledgement(eventType)
                );
    }


    private void CheckAppChannelStructure(string appName) {
        if (!m_dicEstablishedChannels.ContainsKey(appName)) {
            m_dicEstablishedChannels.Add(appName, new Dictionary<string, NodeChannel>());
        }
    }

    private void CheckAppChannelSetStructure(string appName) {
        if (!m_dicInitChannels.ContainsKey(appName)) {
            m_dicInitChannels.Add(appName, new HashSet<NodeChannel>());
        }
    }

    /// <summary>
    /// Readiness is cleared but m_bWasConnected kept, so the next JoinChannel after connecting
    /// sends Rejoin.
    /// </summary>
    public void SetChannelsNotReady() {
        foreach (Dictionary<string, NodeChannel> channels in m_dicEstablishedChannels.Values) {
            foreach (NodeChannel channel in channels.Values) {
                channel.m_bIsReady = false;
            }
        }
    }


    /// <summary>
    /// Requests are queued, so that neither a second request nor a live update push before the next
    /// frame replaces one that has not started; acknowledgements and pushes call this from the socket
    /// thread.
    /// </summary>
    public void InitChannel(NodeChannel channel, NodeChannel.ChannelEventType type) {
        lock (m_lChannelsToInit) {
            // The item is added before the flag is set, so Update never sees the flag without a
            // queued item.
            m_lChannelsToInit.Add(new KeyValuePair<NodeChannel, NodeChannel.ChannelEventType>(channel, type));
            m_bDownloadInitData = true;
        }
    }


    /// <summary>
    /// A failed download queues the request again, so it is retried on a later frame with no limit.
    /// </summary>
    private IEnumerator DownloadInitData(NodeChannel channel, NodeChannel.ChannelEventType type) {
        lock (m_lChannelsToInit) {
            // This part runs inside StartCoroutine, before the first yield, so the flag is already
            // correct when Update finishes that frame.
            m_bDownloadInitData = m_lChannelsToInit.Count > 0;
        }

        if (channel != null) {

            string callBack = string.Format("Request.JSONPnode.request_map['request_{0}_{1}']", channel.m_sAppName, channel.m_sChannelName);
            // Asks the cache server for the snapshot at the channel's target version.
            string initDataUrl = string.Format("{0}?cacheCallBack={1}&tryOut=false&type=init&appname={2}&channel={3}&sync={4}&mode=3d", channel.m_sCachePath, callBack, channel.m_sAppName, channel.m_sChannelName, channel.m_iCurrentTargetVersion);
            DebugUtil.Log(initDataUrl);
            WWW initData = new WWW(initDataUrl);
            yield return initData;

            if (!string.IsNullOrEmpty(initData.error)) {
                DebugUtil.Log("error while downloading init / rejoin data for channel " + channel.m_sAppName + "|" + channel.m_sChannelName + ": " + initData.error);
                InitChannel(channel, type);
            }
            else {
                JSONNode jsonData = JSON.Parse(initData.text);
                DebugUtil.Log("init data: " + jsonData.ToString());
                if (type == NodeChannel.ChannelEventType.Join || type == NodeChannel.ChannelEventType.ChannelInit) {
                    // Both versions jump to the snapshot uid, so later updates continue from
                    // there.
                    channel.m_iCurrentTargetVersion = jsonData["uid"].AsInt;
                    channel.m_iCurrentVersion = jsonData["uid"].AsInt;
                    if (channel.m_Type == NodeChannel.ChannelType.Event) {
                        channel.m_JSONData = jsonData["content"]["full"];
                        Messenger<NodeChannel>.Broadcast("channel data changed", channel);
                        // An event channel with an event code also joins the course channel of
                        // that name through NodeJSClient.
                        if (!string.IsNullOrEmpty(channel.m_sEventCode)) {
                            NodeJSClient.GetInstance("SAXT_PROD").JoinChannel("SAXT_PROD", channel.m_sEventCode, string.Empty, NodeChannel.ChannelType.Course);
                        }
                    }
                    else if (channel.m_Type == NodeChannel.ChannelType.Race) {
                        // The full snapshot of a race channel is queued as a live message under
                        // its uid, so it is parsed before later increments; it replaces a message of
                        // the same uid still cached from before a reset.
                        m_dicCachedLiveMessages[channel.m_iCurrentVersion] = (string)jsonData["content"]["full"]["data"];
                    }
                    else if (channel.m_Type == NodeChannel.ChannelType.Course) {
                        channel.m_JSONData = jsonData["content"]["full"];
                        // Looks for the event channel whose event code equals this course
                        // channel's name, then writes course values into that event channel's
                        // competitions and broadcasts it.
                        NodeChannel eventChannel = getChannelByEventCode(channel.m_sAppName, channel.m_sChannelName);
                        if (eventChannel != null) {
                            Messenger<NodeChannel>.Broadcast("channel data changed", mergeChannelData(eventChannel, channel));
                        }
                    }
                }
                else if (type == NodeChannel.ChannelEventType.Rejoin) {
                    int channelInitSync = jsonData["uid"].AsInt;
                    // A rejoin keeps local data unless the snapshot is newer, e.g. current version
                    // 15 and uid 12 leaves the channel unchanged.
                    if (channel.m_iCurrentVersion < channelInitSync) {
                        channel.m_iCurrentVersion = channelInitSync;
                        channel.m_JSONData = jsonData["content"]["full"];
                        Messenger<NodeChannel>.Broadcast("channel data changed", channel);
                    }
                }
            }
        }
        // Cleared on every path, success or failure, so Update may then start a live download.
        m_CurrentInitCoroutine = null;
        yield return null;
        DebugUtil.Log("finished init stuff");
    }

    
    public void UpdateChannel(JSONNode dataUpdateNode) {

        // The node text includes its quotes, which are stripped; e.g. "app|race_json" splits into
        // the app and channel names.
        string[] channelData = dataUpdateNode["Channel"].ToString().Replace("\"", string.Empty).Split('|');  //appName|channelName
        // Any name with more or fewer than one '|' is rejected.
        if (channelData.Length == 2) {


            if (m_dicEstablishedChannels.ContainsKey(channelData[0]) && m_dicEstablishedChannels[channelData[0]].ContainsKey(channelData[1])) {
                //update saved channel
                NodeChannel channel = m_dicEstablishedChannels[channelData[0]][channelData[1]];
                DebugUtil.Log("saved channel: " + channel.m_sAppName + " " + channel.m_sChannelName);
                // The current channel is the live update channel; it stays null until a race push is taken.
                DebugUtil.Log("current channel: " + (m_CurrentChannel != null ? m_CurrentChannel.m_sAppName + " " + m_CurrentChannel.m_sChannelName : "none"));
                // Taken for the channel of the loaded race, whose name is the competition code
                // plus "_json", and for every course or event channel.
                if ((GlobalData.m_Race != null && channel.m_sChannelName.Equals(GlobalData.m_Race.CompetitionProperties.Code + "_json")) || channel.m_Type == NodeChannel.ChannelType.Course || channel.m_Type == NodeChannel.ChannelType.Event) {
                    DebugUtil.Log("update for channel " + channel.m_sChannelName);
                    int targetSync = dataUpdateNode["sync"].AsInt;
                    // Sync 0 triggers a fresh init at target 0 and marks the channel ready at
                    // once.
                    if (targetSync == 0) {
                        DebugUtil.Log("init channel " + channel.m_sChannelName);
                        channel.m_iCurrentTargetVersion = targetSync;
                        InitChannel(channel, NodeChannel.ChannelEventType.ChannelInit);
                        channel.SetEstablished();
                    }
                    else if (channel.m_bIsReady) {
                        channel.m_iCurrentTargetVersion = targetSync;
                        if (channel.m_Type == NodeChannel.ChannelType.Course || channel.m_Type == NodeChannel.ChannelType.Event) {
                            // Only the latest schedule push is held; a push for another channel
                            // arriving before Update starts this one replaces it.
                            m_CurrentScheduleChannel = channel;
                            m_iScheduleUpdateTargetSync = targetSync;
                            m_bDownloadScheduleUpdateData = true;
                        }
                        else {
                            // Taken also while an update download runs; Update then queues the target.
                            m_CurrentChannel = channel;
                            m_iUpdateTargetSync = targetSync;
                            m_bDownloadUpdateData = true;
                        }
                    }
                }
                else if (channel.m_Type == NodeChannel.ChannelType.Race) {
                    // Any other race channel just records the pushed sync as both versions; no
                    // data is downloaded for it.
                    int currentSync = dataUpdateNode["sync"].AsInt;
                    channel.m_iCurrentVersion = currentSync;
                    channel.m_iCurrentTargetVersion = currentSync;
                }
            }
            else {
                DebugUtil.Log("could not find channel " + dataUpdateNode["Channel"].ToString());
            }
        }
        else {
            DebugUtil.Log("channel has invalid name: " + dataUpdateNode["Channel"].ToString());
        }
    }


    private IEnumerator DownloadUpdateData(NodeChannel channel, int targetSync, string appName) {

        // Cleared at once, which also lets ParseFirstCachedMessage run while this download is in
        // flight.
        m_bDownloadUpdateData = false;

        if (channel != null) {

            // Kept both to roll back on failure and to spot a channel initialised again meanwhile.
            int lastDownloadedVersion = channel.m_iCurrentVersion;

            // Needs a synced channel behind its target and a loaded race.
            if (channel.m_iCurrentVersion > -1 && channel.m_iCurrentVersion < targetSync && GlobalData.m_Race != null) {

                // The next version is claimed before downloading; each run fetches at most one.
                channel.m_iCurrentVersion++;

                // A version already cached is counted as done without a download; e.g. with 40, 41
                // and 44 cached and the version reset to 41, runs fetch 42 and 43, then pass 44
                // over.
                if (!m_dicCachedLiveMessages.ContainsKey(channel.m_iCurrentVersion) && channel.m_Type == NodeChannel.ChannelType.Race) {

                    string callBack = string.Format("Request.JSONPnode.request_map['request_{0}_{1}']", channel.m_sAppName, channel.m_sChannelName);
                    string updateDataUrl = string.Format("{0}?cacheCallBack={1}&tryOut=false&type=getUpdate&appname={2}&channel={3}&sync={4}&mode=3d", channel.m_sCachePath, callBack, channel.m_sAppName, channel.m_sChannelName, channel.m_iCurrentVersion);
                    DebugUtil.Log(updateDataUrl);
                    WWW updateData = new WWW(updateDataUrl);
                    yield return updateData;

                    // A race left and opened again while this version was downloading counts from
                    // a new init, so the answer of the old count is dropped.
                    if (channel.m_iCurrentVersion != lastDownloadedVersion + 1) {
                        DebugUtil.Log("update for channel " + channel.m_sChannelName + " dropped, the channel was initialised again");
                    }
                    else if (!string.IsNullOrEmpty(updateData.error)) {
                        // The version is rolled back so the same one is fetched again once the
                        // error pause ends.
                        m_bDownloadError = true;
                        channel.m_iCurrentVersion = lastDownloadedVersion;
                        m_CurrentChannel = channel;
                        DebugUtil.Log("error while downloading update data for channel " + channel.m_sAppName + "|" + channel.m_sChannelName + ": " + updateData.error);
                    }
                    else {
                        m_bDownloadError = false;
                        lastDownloadedVersion = channel.m_iCurrentVersion;
                        DebugUtil.Log("update for channel " + channel.m_sChannelName + " (version " + channel.m_iCurrentVersion + ") successfully downloaded");
                        JSONNode jsonData = JSON.Parse(updateData.text);
                        UpdateChannelData(channel, jsonData);
                    }
                }
            }
        }

        yield return null;
        // Set again after one frame so Update continues the loop; the handle is cleared last.
        m_bDownloadUpdateData = true;
        m_CurrentUpdateCoroutine = null;
    }


    private IEnumerator DownloadScheduleUpdateData(NodeChannel channel, int targetSync, string appName) {

        // Cleared during StartCoroutine, so Update does not start this push a second time.
        m_bDownloadScheduleUpdateData = false;

        if (channel != null) {

            // Set before the first yield, which is what Update checks before starting another run.
            channel.m_bUpdatesRunning = true;
            int lastDownloadedVersion = channel.m_iCurrentVersion;

            // Every version is fetched in turn up to the target. A failed download rolls back and
            // is retried after about 10 seconds of frame time, the pause of a failed live update.
            while (channel.m_iCurrentVersion > -1 && channel.m_iCurrentVersion < targetSync) {

                channel.m_iCurrentVersion++;

                // For other channel types, the loop only advances the version to the target
                // without downloading.
                if (channel.m_Type == NodeChannel.ChannelType.Course || channel.m_Type == NodeChannel.ChannelType.Event) {

                    string callBack = string.Format("Request.JSONPnode.request_map['request_{0}_{1}']", channel.m_sAppName, channel.m_sChannelName);
                    string updateDataUrl = string.Format("{0}?cacheCallBack={1}&tryOut=false&type=getUpdate&appname={2}&channel={3}&sync={4}&mode=3d", channel.m_sCachePath, callBack, channel.m_sAppName, channel.m_sChannelName, channel.m_iCurrentVersion);
                    DebugUtil.Log(updateDataUrl);
                    WWW updateData = new WWW(updateDataUrl);
                    yield return updateData;

                    if (!string.IsNullOrEmpty(updateData.error)) {
                        channel.m_iCurrentVersion = lastDownloadedVersion;
                        m_CurrentScheduleChannel = channel;
                        DebugUtil.Log("error while downloading update data for channel " + channel.m_sAppName + "|" + channel.m_sChannelName + ": " + updateData.error);
                        for (float pause = 10f; pause > 0f; pause -= Time.deltaTime) {
                            yield return null;
                        }
                    }
                    else {
                        lastDownloadedVersion = channel.m_iCurrentVersion;
                        DebugUtil.Log("update for channel " + channel.m_sChannelName + " successfully downloaded");
                        JSONNode jsonData = JSON.Parse(updateData.text);
                        UpdateChannelData(channel, jsonData);
                    }
                }
            }
            // Cleared after the loop, even when the version was -1, so a later push for this
            // channel can start.
            channel.m_bUpdatesRunning = false;
        }
        yield return null;
        // This flag restarts the live update cycle, even though this coroutine only handles
        // schedule channels; the handle of a live download that still runs is left to it, so that
        // no second one starts beside it.
        m_bDownloadUpdateData = true;
    }


    private void UpdateChannelData(NodeChannel channel, JSONNode updatedData) {
        bool eventOrCourseChannel = false;
        bool hasUnits = false;
        // Each entry is either live race data, marked "bypass", or a command that patches
        // m_JSONData, marked "cmd".
        foreach (JSONNode o in updatedData.Childs) {
            int key;

            if (o.HasKey("bypass", out key)) {
                // A later bypass entry clears the mark set by an earlier cmd entry, so the
                // broadcast below follows the last entry of either kind.
                eventOrCourseChannel = false;
                if (GlobalData.m_Race != null && channel.m_sChannelName.Equals(GlobalData.m_Race.CompetitionProperties.Code + "_json")) {
                    DebugUtil.Log(channel.m_iCurrentVersion + " about to be added");
                    // SortedDictionary.Add throws on a version already cached, which ends this
                    // update's processing.
                    m_dicCachedLiveMessages.Add(channel.m_iCurrentVersion, (string)o[key]["data"]);
                    m_iLiveDataCounter++;

                    // E.g. cached versions 40, 41 and 44 return 41; the current version is reset
                    // to 41, so the next live run fetches 42.
                    int versionWithMissingMessage = getVersionWithMissingMessage();
                    if (versionWithMissingMessage != -1) {
                        channel.m_iCurrentVersion = versionWithMissingMessage;
                        m_CurrentChannel = channel;
                        DebugUtil.Log("Message of version " + versionWithMissingMessage + " missing. New download is being tried");
                        m_bDownloadUpdateData = true;
                    }
                    
                }
            }
            else if (o.HasKey("cmd", out key)) {
                eventOrCourseChannel = true;
                JSONNode channelJSON = channel.m_JSONData;
                string cmd = (string)o[key];
                // The second segment names the record (an integer rid under "competitions", a
                // case-insensitive UnitRsc under "Units"), and later segments name fields; e.g.
                // "x.12.status" sets status of rid 12. The first segment is not read.
                string path = o["path"].ToString().Replace("\"", string.Empty);
                string[] pathArray = path.Split('.');
                if (pathArray.Length >= 2) {
                    switch (cmd) {
                        case "u": {
                                int key2; 
                                if (channelJSON.HasKey("competitions", out key2)) {
                                    foreach (JSONNode o2 in channelJSON[key2].Childs) {
                                        // int.Parse throws on a non-numeric record segment.
                                        if (o2["rid"].AsInt.Equals(int.Parse(pathArray[1]))) {
                                            if (pathArray.Length == 3) {
                                                o2[pathArray[2]] = o["value"];
                                            }
                                            else if (pathArray.Length == 4) {
                                                o2[pathArray[2]][pathArray[3]] = o["value"];
                                            }
                                            else {
                                                DebugUtil.Log("Cannot update path " + path);
                                            }
                                            // Only the first matching record is changed.
                                            break;
                                        }
                                    }
                                } else if(channelJSON.HasKey("Units", out key2)) {
                                    // Records that a unit changed, so the linked event channel is
                                    // merged and broadcast afterwards.
                                    hasUnits = true;
                                    foreach (JSONNode o2 in channelJSON[key2].Childs) {
                                        if (o2["UnitRsc"].Value.Equals(pathArray[1], StringComparison.InvariantCultureIgnoreCase)) {
                                            if (pathArray.Length == 3) {
                                                    o2[pathArray[2]] = o["value"];
                                            }
                                            else {
                                                DebugUtil.Log("Cannot update path " + path);
                                            }
                                            break;
                                        }
                                    }
                                    }
                                break;}
                        case "i": {
                                // The value is parsed again as its own node and added under its
                                // rid or UnitRsc as the key.
                                JSONNode childToInsert = JSON.Parse(o["value"].ToString());
                                DebugUtil.Log("JSONNode inserted: " + childToInsert.ToString());
                                int key2;
                                if (channelJSON.HasKey("competitions", out key2)) {
                                    channelJSON[key2].Add((string)childToInsert["rid"], childToInsert);
                                }
                                else if (channelJSON.HasKey("Units", out key2)) {
                                    hasUnits = true;
                                    channelJSON[key2].Add((string)childToInsert["UnitRsc"], childToInsert);
                                }
                                break;}
                        case "d": {
                                int key2;
                                if (channelJSON.HasKey("competitions", out key2)) {
                                    foreach (JSONNode o2 in channelJSON[key2].Childs) {
                                        if (o2["rid"].AsInt.Equals(int.Parse(pathArray[1]))) {
                                            // Leaving the loop right after removing avoids
                                            // continuing an enumeration of the changed list.
                                            JSONNode deletedNode = channelJSON[key2].Remove(o2);
                                            DebugUtil.Log("JSONNode removed: " + deletedNode.ToString());
                                            break;
                                        }
                                    }
                                }
                                else if (channelJSON.HasKey("Units", out key2)) {
                                    hasUnits = true;
                                    foreach (JSONNode o2 in channelJSON[key2].Childs) {
                                        if (o2["UnitRsc"].Value.Equals(pathArray[1], StringComparison.InvariantCultureIgnoreCase)) {
                                            JSONNode deletedNode = channelJSON[key2].Remove(o2);
                                            DebugUtil.Log("JSONNode removed: " + deletedNode.ToString());
                                            break;
                                        }
                                    }
                                }
                                break;}
                        case "c" : {
                                // Accepted without any change.
                                break; }
                        default:
                            DebugUtil.Log("unknown command: " + cmd);
                            break;
                    }
                }
            }
        }
        if (eventOrCourseChannel) {
            if (hasUnits) {
                NodeChannel eventChannel = getChannelByEventCode(channel.m_sAppName, channel.m_sChannelName);
                if (eventChannel != null) {
                    // Unit changes are written into the linked event channel, which is broadcast
                    // instead of the course channel.
                    channel = mergeChannelData(eventChannel, channel);
                }
            }
            // Only the channel currently shown by EventData is broadcast.
            if (EventData.m_CurrentChannel != null && EventData.m_CurrentChannel.m_sAppName.Equals(channel.m_sAppName) && EventData.m_CurrentChannel.m_sChannelName.Equals(channel.m_sChannelName)) {
                Messenger<NodeChannel>.Broadcast("channel data changed", channel);
            }
        }
    }


    /// <summary>
    /// Resets the static live race state; the update handle is forgotten, not stopped, so Update
    /// may start a new live run while an earlier one is still waiting.
    /// </summary>
    public static void ClearAllData() {
        m_LiveParser.ClearAllData();
        m_dicCachedLiveMessages.Clear();
        m_iLiveDataCounter = 0;
        m_bRaceInit = false;
        m_CurrentUpdateCoroutine = null;
        m_fErrorTimeout = 10f;
        m_bDownloadError = false;
        m_lVersionsToDownload.Clear();
    }


    /// <summary>
    /// Searches the channels of every app and returns the first one whose event code matches, or
    /// null.
    /// </summary>
    private NodeChannel getChannelByEventCode(string appName, string eventCode) {
        foreach (Dictionary<string, NodeChannel> dic in m_dicEstablishedChannels.Values) {
            foreach (NodeChannel channel in dic.Values) {
                if (!string.IsNullOrEmpty(channel.m_sEventCode) && channel.m_sEventCode.Equals(eventCode)) {
                    return channel;
                }
            }
        }
        return null;
    }


    /// <summary>
    /// For each competition, the first unit whose UnitRsc equals its rsc, ignoring case, supplies
    /// "course"; the event channel is changed in place and returned.
    /// </summary>
    private NodeChannel mergeChannelData(NodeChannel eventChannel, NodeChannel courseChannel) {
        foreach (JSONNode competitionNode in eventChannel.m_JSONData["competitions"].Childs) {
            foreach (JSONNode unitNode in courseChannel.m_JSONData["Units"].Childs) {
                if (competitionNode["rsc"].Value.Equals(unitNode["UnitRsc"].Value, StringComparison.InvariantCultureIgnoreCase)) {
                    competitionNode["course"] = unitNode["Course"].Value;
                    break;
                }
            }
        }
        return eventChannel;
    }


    /// <summary>
    /// Keys come in ascending order; returns the version just before the first gap, or -1 when
    /// versions are contiguous or fewer than two are cached.
    /// </summary>
    private int getVersionWithMissingMessage() {
        List<int> lKeys = new List<int>();
        foreach (int iKey in m_dicCachedLiveMessages.Keys) {
            lKeys.Add(iKey);
        }
        for (int i = 0; i < lKeys.Count - 1; i++) {
            if (lKeys[i + 1] - lKeys[i] > 1) {
                return lKeys[i];
            }
        }
        return -1;
    }

} // NodeCommunicator
