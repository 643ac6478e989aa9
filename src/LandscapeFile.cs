/*
 * Holds the file name and version string of one landscape file.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;

public class LandscapeFile
{
    public LandscapeFile(string filename, string version)
    {
        this.FileName = filename;
		this.Version = version;
    }

    public string FileName {get;set;}
	public string Version {get;set;}
}
