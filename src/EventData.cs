/*
 * Keeps the race schedule of the current sailing event in static fields that other classes read.
 * When a "channel data changed" message arrives, the channel is stored and its JSON is parsed into
 * a fresh race list on m_SailingEvent: an optional local offset is read, and one Race is added for
 * each entry under "competitions". Parsing does nothing until m_SailingEvent holds a non-null
 * event. Afterward both MainGUI change flags are raised so the interface picks up the new list.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJSON;
using System;

public class EventData : MonoBehaviour 
{
    public static SailingEvent m_SailingEvent;
    public static JSONNode m_jsonEventData;
    public static NodeChannel m_CurrentChannel;

    private NodeCommunicator communicator = null;
    private NodeJSClient client = null;

    private void Start()
    {
        ResetData();
        Messenger<NodeChannel>.AddListener("channel data changed", OnChannelDataChange);
        
    }

    public static void ResetData()
    {
        m_jsonEventData = null;
        
        m_SailingEvent = null;
    }

    private void InitScheduleData(JSONNode eventNode)
    {
        if (m_SailingEvent != null && eventNode != null)
        {
            // The list is replaced rather than cleared, so races from the previous channel data
            // are dropped before the new ones are added.
            m_SailingEvent.Races = new List<Race>();
            DebugUtil.Log(eventNode.ToString());
            
            int n_LocalOffsetID;
            int n_LocalOffset = 0;
            if (eventNode.HasKey("localoffset", out n_LocalOffsetID))
            {
                String s_LocalOffset = eventNode[n_LocalOffsetID];
                // The implicit string conversion yields the bare text, so a JSON null arrives here
                // as the word null without quotes. A value such as 120 is stored as 120, while
                // null or non-numeric text leaves LocalOffset unchanged.
                if(!s_LocalOffset.Equals("null"))
                    if(int.TryParse(s_LocalOffset, out n_LocalOffset))
                        m_SailingEvent.LocalOffset = n_LocalOffset;
            }
            
            foreach (JSONNode race in eventNode["competitions"].Childs)
            {
                AddRaceToList(race);
            }

            MainGUI.m_bdataChanged = true;
            MainGUI.m_bdataChangedRacing = true;
        }
    }

    private bool AddRaceToList(JSONNode raceNode)
    {
        if (m_SailingEvent != null && m_SailingEvent.Races != null)
        {
            // ToString keeps the quotes of a string value, hence the quoted null in this check.
            // The race is added only when Ext.In returns false for these seventeen fields. The
            // course field is read below but is not part of this check.
            if (!Ext.In("\"null\"", raceNode["rsc"].ToString(), raceNode["kind"].ToString(), raceNode["group"].ToString(), raceNode["gender"].ToString()
                , raceNode["location"].ToString(), raceNode["classname"].ToString(), raceNode["date"].ToString(), raceNode["duration"].ToString()
                , raceNode["status"].ToString(), raceNode["statusimg"].ToString(), raceNode["locked"].ToString(), raceNode["sortorder"]["class"].ToString()
                , raceNode["sortorder"]["date"].ToString(), raceNode["sortorder"]["group"].ToString(), raceNode["sortorder"]["location"].ToString()
                , raceNode["sortorder"]["status"].ToString(), raceNode["rid"].ToString()))
            {

                Race.RaceCompetitionProperties cpp = new Race.RaceCompetitionProperties((string)raceNode["rsc"], (string)raceNode["kind"], (string)raceNode["group"], (string)raceNode["gender"]
                    , (string)raceNode["location"], (string)raceNode["course"]);
                Race.RaceBoatProperties bp = new Race.RaceBoatProperties((string)raceNode["classname"]);
                Race.RaceTime t = new Race.RaceTime(raceNode["date"].AsInt, raceNode["duration"].AsInt);
                Race.RaceStatus s = new Race.RaceStatus((string)raceNode["status"], (string)raceNode["statusimg"], raceNode["locked"].AsBool);
                Race.RaceSortOrder o = new Race.RaceSortOrder(raceNode["sortorder"]["class"].AsInt, raceNode["sortorder"]["date"].AsInt
                    , raceNode["sortorder"]["group"].AsInt, raceNode["sortorder"]["location"].AsInt, raceNode["sortorder"]["status"].AsInt);

                m_SailingEvent.Races.Add(new Race(raceNode["rid"].AsInt, cpp, bp, t, s, o));
                return true;
            }
            return false;
        }
        return false;
    }

    private void OnChannelDataChange(NodeChannel channel)
    {
        // Stored before parsing, so the channel whose JSON produced the current race list stays
        // readable as m_CurrentChannel.
        m_CurrentChannel = channel;
        InitScheduleData(m_CurrentChannel.m_JSONData);
        DebugUtil.Log("OnChannelDataChange");
    }
}
