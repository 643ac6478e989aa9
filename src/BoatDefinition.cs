/*
 * Groups the files of one boat model under an ID and passes loading, instancing and size queries
 * to the first file of type Boat; each method returns false when the list holds no such file.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;

public class BoatDefinition
{
	public BoatDefinition(string id)
    {
        this.ID = id;

        Files = new List<BoatFile>();
    }

    public string ID {get;set;}
    public List<BoatFile> Files {get;set;}
	
	public bool LoadGeometry( string sBaseUrl )
	{
		foreach( BoatFile bf in Files )
		{
			if( bf.FileType == BoatFile.BoatFileType.Boat )
			{
				return bf.Load(sBaseUrl);
			}
		}
		
		return false;
	}
	
	public bool LoadLayout( string sBaseUrl )
	{		
		// Always reports failure; no layout is loaded here.
		return false;
	}
	
	public bool LoadToParent( ref GameObject parent, string layout )
	{
		// simply try to load the first boat file, as they should only contain one...
		foreach( BoatFile bf in Files )
		{
			if( bf.FileType == BoatFile.BoatFileType.Boat )
			{
				return bf.LoadToParent(parent);
			}
		}
		
		return false;
	}

    public bool GetBoatProperties(string BoatID, ref float height, ref float length)
    {
		foreach( BoatFile bf in Files )
		{
			if( bf.FileType == BoatFile.BoatFileType.Boat )
			{
			    // These come from the file, which starts at a height of 10 and a length of 5.
			    height = bf.Height;
			    length = bf.Length;
			    return true;
			}
		}
		
		return false;
    }
}
