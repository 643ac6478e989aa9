/*
 * Pairs a label file's name with its version string.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;

public class LabelFile
{
    public LabelFile(string filename, string version)
    {
        this.FileName = filename;
		this.Version = version;
    }

    public string FileName {get;set;}
	public string Version {get;set;}
}
