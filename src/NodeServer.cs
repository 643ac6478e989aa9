/*
 * Describes one server by domain, priority and name, plus a state parsed from text that IsAlive
 * reports.
 */
using UnityEngine;
using System;

public class NodeServer
{
    public enum ServerState { Active, Inactive };

    public NodeServer(string domain, int priority, string name, string state)
    {
        this.Domain = domain;        
        this.Priority = priority;
        this.Name = name;
		
        // Only the exact, case-sensitive "active" yields Active; "Active" or any other text gives
        // Inactive, and null throws.
        if (state.Equals("active"))
        {
            this.State = ServerState.Active;
        }
        else
        {
            this.State = ServerState.Inactive;
        }
    }

    public string Domain {get;set;}    
    public int Priority {get;set;}
    public string Name {get;set;}
    public ServerState State {get;set;}

    public bool IsAlive()
    {
        return (State == ServerState.Active);
    }
}
