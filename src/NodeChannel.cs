/*
 * Holds the state of one data channel (names, type, version counters, readiness flags, cache path
 * and latest JSON) and answers the server's acknowledgement of its join requests. When an
 * acknowledgement carries a cache path and a current sync, the nested Acknowledgement stores them
 * in the channel. It then asks the NodeCommunicator instance to queue an init download and marks
 * the channel established. Versions start at -1, meaning nothing has been synced yet.
 */
using UnityEngine;
using SimpleJSON;

public class NodeChannel {

	/// <summary>
	/// Created lazily by GetAcknowledgement and shared by every join request of this channel; a
	/// later request changes its event type, so an answer arriving after a second request is
	/// handled with the newer type.
	/// </summary>
	private Acknowledgement ack;

    /// <summary>
    /// Leaves m_sEventCode null; NodeCommunicator treats a null or empty event code as no linked
    /// course channel.
    /// </summary>
    public NodeChannel(string appName, string channelName, ChannelType type) {
        m_sAppName = appName;
        m_sChannelName = channelName;
        m_Type = type;
		// -1 marks a channel that has never synced; both update coroutines skip a channel whose
		// current version is -1.
		m_iCurrentVersion = -1;
        m_iCurrentTargetVersion = -1;
		m_bIsReady = false;
        m_bUpdatesPaused = false;
        m_bUpdatesRunning = false;
    }

    public NodeChannel(string appName, string channelName, string eventCode, ChannelType type) {
        m_sAppName = appName;
        m_sChannelName = channelName;
        m_sEventCode = eventCode;
        m_Type = type;
        m_iCurrentVersion = -1;
        m_iCurrentTargetVersion = -1;
        m_bIsReady = false;
        m_bUpdatesPaused = false;
        m_bUpdatesRunning = false;
    }

    public ChannelType m_Type { get; set; }
	/// <summary>
	/// Last version applied locally, while m_iCurrentTargetVersion holds the newest version the
	/// server reported.
	/// </summary>
	public int m_iCurrentVersion { get; set; }   
    public int m_iCurrentTargetVersion { get; set; }
    public bool m_bIsReady { get; set; }
    public bool m_bUpdatesPaused { get; set; }
    public bool m_bUpdatesRunning { get; set; }
    /// <summary>
    /// Stays true once set; JoinChannel then sends Rejoin instead of Join, and
    /// ConnectionEstablished rejoins such channels.
    /// </summary>
    public bool m_bWasConnected { get; set; }
    public string m_sEventCode { get; set; }
    public string m_sChannelName { get; set; }
    public string m_sAppName { get; set; }
    /// <summary>
    /// Base URL of every init and update download, taken from the acknowledgement.
    /// </summary>
    public string m_sCachePath { get; set; }

    /// <summary>
    /// Full content of an event or course channel, patched in place by update commands.
    /// </summary>
    public JSONNode m_JSONData { get; set; }

    /// <summary>
    /// A ready channel gets no new join request and is the only kind whose nonzero update pushes
    /// are taken; SetChannelsNotReady clears readiness but not m_bWasConnected.
    /// </summary>
    public void SetEstablished() {
        m_bIsReady = true;
        m_bWasConnected = true;
    }

    public Acknowledgement GetAcknowledgement(ChannelEventType type) {
        if (ack == null) {
            ack = new Acknowledgement(type, this);
        }
        else {
            ack.m_EventType = type;
        }
        return ack;
    }

    /// <summary>
    /// Called by the socket client, from its own thread, with the server's answer, which is why
    /// InitChannel only queues work under a lock.
    /// </summary>
    public class Acknowledgement : IOAcknowledge {

        private NodeChannel m_NodeChannel;

        public Acknowledgement(ChannelEventType type, NodeChannel channel) {
            m_EventType = type;
            m_NodeChannel = channel;
        }

        public ChannelEventType m_EventType { get; set; }

        public void ack(params object[] args) {
            foreach(object o in args) {
                if(o.ToString().Contains(m_NodeChannel.m_sChannelName))    //filter ack messages
                    continue;

                JSONNode ackNode = JSON.Parse(o.ToString());
                int key;
                // Both keys must be present, e.g. {"ACK":[{"cachePath":"...","currentSync":12}]}
                // stores the path and sets the target version to 12.
                if (ackNode["ACK"][0].HasKey("cachePath", out key) && ackNode["ACK"][0].HasKey("currentSync", out key)) {
                    DebugUtil.Log("cache path is " + (string)ackNode["ACK"][0]["cachePath"]);
                    DebugUtil.Log("current sync is " + (string)ackNode["ACK"][0]["currentSync"]);

                    m_NodeChannel.m_sCachePath = (string)ackNode["ACK"][0]["cachePath"];
                    m_NodeChannel.m_iCurrentTargetVersion = ackNode["ACK"][0]["currentSync"].AsInt;
                }

                switch (m_EventType) {
                    case ChannelEventType.Join :
                        // A join proceeds only once some current sync has been recorded, from this
                        // answer or an earlier one; otherwise the channel stays not ready.
                        if (m_NodeChannel.m_iCurrentTargetVersion > -1)
                        {
                            DebugUtil.Log("event code channel: " + m_NodeChannel.m_sEventCode);
                            NodeCommunicator.GetInstance("SAXT_PROD").InitChannel(m_NodeChannel, m_EventType);
                            // Marked ready right away, before the queued download has finished.
                            m_NodeChannel.SetEstablished();
                        }
                        break;
                    case ChannelEventType.Rejoin :
                        // A rejoin always queues an init, with or without a current sync in the
                        // answer.
                        NodeCommunicator.GetInstance("SAXT_PROD").InitChannel(m_NodeChannel, m_EventType);
                        m_NodeChannel.SetEstablished();
                        break;
                }
                
            }
        }
    }


	/// <summary>
	/// Event channels hold a "competitions" list, course channels a "Units" list, and race data
	/// goes to the live parser.
	/// </summary>
	public enum ChannelType {
        Event, Race, Course
	} 

    /// <summary>
    /// DownloadInitData treats Join and ChannelInit alike, while Rejoin only applies a snapshot
    /// newer than the current version.
    /// </summary>
    public enum ChannelEventType { 
		Join, ChannelInit, Rejoin, Leave, Insert, Update, Delete, Convert, Unknown
	}

}
