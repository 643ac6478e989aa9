/*
 * Holds one sailing event's details along with its races and boat classes, and serves textures for
 * it. The class lookups scan BoatClasses for the first entry whose RSC matches and hand the call
 * to it, giving false or null when none matches. The download methods only start WWW requests;
 * GetLogo and GetImage must then be polled until the request is done, at which point they keep its
 * texture and release the request. GetFlag loads a bundled resource on first use and caches it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class SailingEvent
{
	public UnityEngine.Object m_EventLabelObject;
	public UnityEngine.Object m_EventLabelLayout;
	
	private Texture m_texFlag = null;
	private Texture m_texLogo = new Texture();
	private Texture m_texImage = new Texture();
	private WWW m_wwwLogo;
	private WWW m_wwwImage;
		
	public SailingEvent( int id, string name, string code, string location, string country, string start, string end, string configFile)
	{
		Id = id;
		Name = name;
		Code = code;
		Location = location;
		Start = start;
		End = end;
		ConfigFile = configFile;
		Country = country;
	}
	
	public int Id{get; set;}
	/// <summary>
	/// Set only outside the constructor; it starts at zero.
	/// </summary>
	public int LocalOffset { get; set; }
	public string Name{ get; set; }
	public string Code{ get; set; }
	public string Location{ get; set; }
	public string Country { get; set; }
	public string Start{ get; set; }
	public string End{ get; set; }
	public string ConfigFile{get; set;}
	
	public LandscapeFile LandscapeFile{get; set;}
	public LabelFile LabelFile{get; set;}
	public List<Race> Races { get; set; }
	public List<BoatClass> BoatClasses { get; set; }
	
	
	/// <summary>
	/// BoatClasses must be assigned before this and the other lookups, since foreach over a null
	/// list throws NullReferenceException.
	/// </summary>
	public bool LoadClassObjectToParent(ref GameObject parent, string rsc)
	{
		foreach(BoatClass bc in BoatClasses) {
			if(bc.RSC == rsc) {
				return bc.LoadToParent(ref parent);
			}
		}
		return false;
	}
	
	public bool GetClassProperties(string rsc, ref float height, ref float length)
	{
		foreach(BoatClass bc in BoatClasses) {
			if(bc.RSC == rsc) {
				return bc.GetClassProperties(ref height, ref length);
			}
		}
		return false;
	}
	
	public Texture GetClassLogo(string rsc)
	{
		foreach(BoatClass bc in BoatClasses) {
			if(bc.RSC == rsc) {
				return bc.GetLogo();
			}
		}
		return null;
	}
	
	public void DownloadLogo(string url)
	{
		// Replaces any request still pending in m_wwwLogo with the new one.
		m_wwwLogo = new WWW(url);
	}
		
	public void DownloadImage(string url)
	{
		m_wwwImage = new WWW(url);
	}
	
	/// <summary>
	/// Returns a blank placeholder texture until the download finishes, so calling it every frame
	/// shows the logo as soon as it arrives.
	/// </summary>
	public Texture GetLogo()
	{
		if(m_texLogo == null)
			m_texLogo = new Texture();
			
		// Clearing m_wwwLogo after taking its texture makes later calls skip this block and return
		// the cached texture.
		if(m_wwwLogo != null && m_wwwLogo.isDone) {
			m_texLogo = m_wwwLogo.texture;
			m_texLogo.filterMode  = FilterMode.Bilinear;
			m_texLogo.wrapMode = TextureWrapMode.Clamp;
			m_wwwLogo.Dispose();
			m_wwwLogo = null; 
		}		
		return m_texLogo;
	}
	
	public Texture GetImage()
	{		
		if(m_wwwImage != null && m_wwwImage.isDone) {
			m_texImage = m_wwwImage.texture;
			m_wwwImage.Dispose();
			m_wwwImage = null; 
		}
		return m_texImage;
	}
	
	public Texture GetFlag()
	{
		if(m_texFlag == null) {
			// When no resource exists under this name the field stays null, so every later call
			// tries the load again.
			m_texFlag = Resources.Load("Flags/" + Country.ToLower()) as Texture;
		}
		return m_texFlag;
	}
}
