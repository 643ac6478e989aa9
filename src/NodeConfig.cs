using UnityEngine;
using System;
using System.Collections.Generic;
using SimpleJSON;

public class NodeConfig : MonoBehaviour {

    public static System.Random m_Random;
    public static List<NodeServer> m_lNodeServers;
    public static NodeServer m_NodeServer;

    void Awake() {
        m_Random = new System.Random();
        m_lNodeServers = new List<NodeServer>();
    }

    /// <summary>
    /// Picks a random server in state Active that is not the current server. The existence check comes
    /// first, so the loop cannot spin forever when no such server exists.
    /// </summary>
    public static void SetAlternativeSlave() {
        if (m_lNodeServers.Count > 0) {
            if (!m_lNodeServers.Exists(s => IsAlternative(s))) {
                return;
            }
            while (true) {
                int randomIndex = m_Random.Next(m_lNodeServers.Count);
                NodeServer alternative = m_lNodeServers[randomIndex];
                if (IsAlternative(alternative)) {
                    m_NodeServer = alternative;
                    break;
                }
            }
        }
    }

    private static bool IsAlternative(NodeServer server) {
        // Only servers whose domain contains this host are considered alternatives.
        return server.State == NodeServer.ServerState.Active && !object.ReferenceEquals(server, m_NodeServer) && server.Domain.Contains("feedhost.example");
    }

}
