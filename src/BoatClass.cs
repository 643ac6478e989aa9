/*
 * Describes one tracked boat or object of a race: its race code, name, tracker type and the IDs
 * that pick a boat definition and layout. The geometry methods find the first entry in
 * GlobalData.m_lBoatDefs whose ID equals BoatID and pass the work to it, returning false when none
 * matches. The logo arrives asynchronously: DownloadLogo starts a WWW request, and GetLogo, called
 * repeatedly, returns a blank texture until that request finishes and the downloaded one after.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;

public class BoatClass
{
    private Texture m_texLogo = null;
    private WWW m_wwwLogo = null;

    public BoatClass(string raceCode, string name, string boat, string layout, string label, RaceData.TrackerType type)
    {
        // The race code is stored upper-cased, so an input of "abc" is kept as "ABC".
        this.RSC = raceCode.ToUpper();
        this.Name = name;        
        this.BoatID = boat;
        this.LayoutID = layout;
        this.LabelID = label;
        this.Type = type;
    }
    
    public string RSC {get;set;}
    public string Name {get;set;}
    public string BoatID {get;set;}
    public string LayoutID {get;set;}
    public string LabelID {get;set;}
	public RaceData.TrackerType Type {get;set;}
	
	public static RaceData.TrackerType GetTypeFromString( string type )
	{
		// Matching is exact and case-sensitive, so "competitor" falls through to Undefined.
		switch( type )
		{
			case "Competitor":
				return RaceData.TrackerType.Competitor;
			case "Jury":
				return RaceData.TrackerType.Jury;
			case "Committee":
				return RaceData.TrackerType.Committee;
			case "TimingScoring":
				return RaceData.TrackerType.TimingScoring;
			case "Buoy":
				return RaceData.TrackerType.Buoy;
		}
		
		return (RaceData.TrackerType.Undefined);
	}
	
	public bool LoadFiles(string sBaseUrl)
	{	
		foreach( BoatDefinition bd in GlobalData.m_lBoatDefs )
		{
			if( bd.ID == BoatID )
			{
				return bd.LoadGeometry(sBaseUrl);
			}
		}
		
		return false;
	}
	
	public bool LoadToParent(ref GameObject parent)
	{
		foreach( BoatDefinition bd in GlobalData.m_lBoatDefs )
		{
			if( bd.ID == BoatID )
			{
				return bd.LoadToParent(ref parent, LayoutID);
			}
		}
		
		return false;
	}
	
	public bool GetClassProperties( ref float height, ref float length )
	{	
		// get dimensions from boat definition - not class!
		foreach( BoatDefinition bd in GlobalData.m_lBoatDefs )
		{
			if( bd.ID == BoatID )
			{
				return bd.GetBoatProperties(BoatID, ref height, ref length);
			}
		}
		
		return false;
	}
        
    public void DownloadLogo(string logo)
    {
        // Only one request runs at a time and a call while one is pending does nothing; once
        // GetLogo has collected the result, a new call starts a fresh download.
        if (m_wwwLogo == null)
        {
            m_wwwLogo = new WWW(NetworkUtil.GetBaseURL() + logo);
        }
    }

    public Texture GetLogo()
    {
        if (m_texLogo == null)
        {
            m_texLogo = new Texture();
        }

        if (m_wwwLogo != null)
        {
            if (m_wwwLogo.isDone)
            {
                m_texLogo = m_wwwLogo.texture;
                m_texLogo.filterMode = FilterMode.Bilinear;
                m_texLogo.wrapMode = TextureWrapMode.Clamp;

                m_wwwLogo.Dispose();
                m_wwwLogo = null;
            }
        }

        return m_texLogo;
    }
}
