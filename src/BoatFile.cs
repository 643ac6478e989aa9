/*
 * Tracks one downloadable asset bundle of boat parts through three steps. Load queues a cached WWW
 * request in NetworkUtil.m_lWWWBoatFiles. Parse takes the finished request and loads every name in
 * ObjectList from the bundle. LoadToParent then instantiates the loaded prefabs under a parent
 * object. The flags m_bIsLoading and m_bIsLoaded carry the state between these calls, so
 * LoadToParent does nothing until Parse has succeeded.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

public class BoatFile
{
	// used to block multiple loads
	public bool m_bIsLoading = false;
	private bool m_bIsLoaded = false;

    private List<UnityEngine.Object> m_loObjects;
	
    public enum BoatFileType { Boat, Layout, Undefined };
    
    public BoatFile(string filename, string version, BoatFileType filetype, string contentid)
    {
        this.FileName = filename;
		this.Version = version;
		this.FileType = filetype;
		this.ContentID = contentid;
		
		m_bIsLoading = false;
		m_bIsLoaded = false;
		
		Height = 10.0f;
		Length = 5.0f;

        this.ObjectList = new List<string>();
        m_loObjects = new List<UnityEngine.Object>();
    }

    public string FileName {get;set;}
	public string Version {get;set;}
    public string ContentID {get;set;}
	public float Height {get;set;}
	public float Length {get;set;}
	public BoatFileType FileType {get; set;}
	
	public static BoatFileType GetTypeFromString( string type )
	{
		switch( type )
		{
			case "boat":
				return BoatFileType.Boat;
			case "layout":
				return BoatFileType.Layout;
		}
		
		return (BoatFileType.Undefined);
	}
	
	public List<string> ObjectList {get;set;}
	
	public bool Load( string sBaseUrl )
	{		
		// A second call while the file is queued or already loaded returns true without queuing it
		// again.
		if( m_bIsLoading ) return true;	
		m_bIsLoading = true;
		
		string basename = sBaseUrl + FileName;

		NetworkUtil.BoatFileRequest boatRequest = new NetworkUtil.BoatFileRequest();
        
		// Version is used as the bundle's cache version; int.Parse throws when it is not a whole
		// number.
		boatRequest.m_WWWFileRequest = WWW.LoadFromCacheOrDownload(basename, int.Parse(Version));
		
		boatRequest.m_File = this;
		
		NetworkUtil.m_lWWWBoatFiles.Add(boatRequest);
		
		return true;
	}
	
	public bool Parse( WWW wwwBoat )
    {  
		if( String.IsNullOrEmpty( wwwBoat.error ) )
		{
			foreach( string obj in ObjectList )
			{
				UnityEngine.Object o = wwwBoat.assetBundle.Load(obj);
				if(  o != null )
				{
					m_loObjects.Add(o);
				}
			}
			// The loaded objects stay; the bundle is released so that it can be loaded again.
			wwwBoat.assetBundle.Unload(false);

			// The file counts as loaded only when every listed name was found, which keeps
			// m_loObjects index-aligned with ObjectList. Otherwise the partial list is dropped
			// while m_bIsLoading stays set, so Load will not queue the file again.
			if( m_loObjects.Count == ObjectList.Count )
			{
                m_bIsLoaded = true;				
			}
			else
            {
                m_loObjects.Clear();
            }

            wwwBoat.Dispose();
            wwwBoat = null;
		}
		else
		{
			Messenger<string>.Broadcast("boat error", "Error while downloading boats!");
			Debug.LogError("error while downloading boat file: " + wwwBoat.error);
			
            if (wwwBoat != null)
            {
                wwwBoat.Dispose();
            }
            wwwBoat = null;
            
            // free up to redownload
			m_bIsLoading = false;
			m_bIsLoaded = false;
		}
		
		return m_bIsLoaded;
    }
	
	public bool LoadToParent(GameObject parent)
	{
		if( m_bIsLoaded )
		{
			// instantiate parts to parent
            for (int i = 0; i < m_loObjects.Count; i++)
            {
				// instantiate prefabs after successful load
                GameObject part = UnityEngine.Object.Instantiate(m_loObjects[i]) as GameObject;
                part.transform.parent = parent.transform;  
                // Each instance takes the list name at the same index, e.g. the third loaded
                // prefab is named ObjectList[2].
                part.name = ObjectList[i];
            }
			
			return true;
		}
		
		return false;
	}
}
