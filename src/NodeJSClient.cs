using System.Linq;
using SimpleJSON;
using SocketIOClient;
using SocketIOClient.Messages;

/// <summary>
/// The one socket.io connection to the node.js server. It hands the connection, the join
/// acknowledgements and the server's channel pushes to NodeCommunicator.
/// </summary>
public class NodeJSClient
{
    public enum NodeStates { Disconnected, Ready }

    private static NodeJSClient m_Client;

    public NodeStates m_State;

    private string m_sAppName;
    private SocketIOCClient m_SocketClient;

    private NodeJSClient(string appName) {
        m_sAppName = appName;
        m_State = NodeStates.Disconnected;
    }

    /// <summary>
    /// Every app name reaches the same client; the client keeps the name it was first asked for.
    /// </summary>
    public static NodeJSClient GetInstance(string appName) {
        if (m_Client == null) {
            m_Client = new NodeJSClient(appName);
        }
        return m_Client;
    }

    /// <summary>
    /// Drops any previous connection and connects to another active server from the node config.
    /// </summary>
    public void Connect() {
        Disconnect();
        NodeConfig.SetAlternativeSlave();
        if (NodeConfig.m_NodeServer == null) {
            Messenger<string>.Broadcast("socketio error", "Error while connecting to sailing server!");
            return;
        }
        // The same socket client is kept, so that a failed reconnect still counts as a lost connection.
        if (m_SocketClient == null) {
            m_SocketClient = new SocketIOCClient();
            m_SocketClient.OnOpened += OnOpened;
            m_SocketClient.OnAcknowledge += OnAcknowledge;
            m_SocketClient.OnMessage += OnMessage;
        }
        m_SocketClient.StartConnection(NodeConfig.m_NodeServer.Domain);
    }

    public void Disconnect() {
        if (m_SocketClient != null) {
            m_SocketClient.Disconnect();
        }
        m_State = NodeStates.Disconnected;
    }

    public void JoinChannel(string appName, string channelName, string eventCodeChannelName, NodeChannel.ChannelType type) {
        NodeCommunicator.GetInstance(m_sAppName).JoinChannel(appName, channelName, eventCodeChannelName, type, m_SocketClient);
    }

    private void OnOpened(object sender, Message msg) {
        SocketIOCClient client = (SocketIOCClient)sender;
        NodeCommunicator.GetInstance(m_sAppName).ConnectionEstablished(client);
        // SocketIOCClient.Disconnect asks for another app name, so the own name is set again
        // before it is announced.
        NodeCommunicator.GetInstance(m_sAppName).SendClientInfo(client);
        m_State = NodeStates.Ready;
    }

    private void OnAcknowledge(object sender, AcknowledgementEventArgs e) {
        e.Acknowledgment.ack(e.Message.Args.Childs.ToArray<object>());
    }

    /// <summary>
    /// The server pushes new channel versions as the event "channelUpdate" with one argument
    /// {"Channel":"app|channel","sync":N}.
    /// </summary>
    private void OnMessage(object sender, Message msg) {
        JSONNode data = JSON.Parse(msg.MessageText);
        if (data != null && data["name"].Value == "channelUpdate") {
            NodeCommunicator.GetInstance(m_sAppName).UpdateChannel(data["args"][0]);
        }
    }
}
