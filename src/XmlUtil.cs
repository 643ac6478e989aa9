/*
 * Turns server XML strings into event, boat and event-configuration objects. Each of the three
 * static methods loads its string into a new XmlDocument, rethrows any XmlException to the caller,
 * then walks only the direct children of the root element. Entries that lack required attributes
 * are skipped, sometimes with a debug log, so one bad entry does not fail the whole parse. Event
 * and boat-class parsing also start logo or image downloads while building their objects.
 */
using UnityEngine;
using System.Xml;
using System.Collections.Generic;

/// <summary>
/// Xml util.
/// Parses the received xml data of the current Event and its boats
/// </summary>
public class XmlUtil
{	
	private static Dictionary<string, int> layoutTable;
	private static Dictionary<string, int> labelTable;

	/// <summary>
	/// Parses the event list XML.
	/// </summary>
	/// <returns>The event list XML.</returns>
	/// <param name="xmlData">Xml data.</param>
	public static List<SailingEvent> ParseEventListXml(string xmlData)
	{
		XmlDocument xmlDoc = new XmlDocument(); 
		// A null resolver keeps the document from fetching external DTDs or entities while
		// loading.
		xmlDoc.XmlResolver = null;

		try{
			// Malformed input ends the method here with an XmlException, so no partial list is
			// returned.
			xmlDoc.LoadXml(xmlData);
		}catch(XmlException e){
			throw e;
		}

		List<SailingEvent> eventList = new List<SailingEvent>();

		// Only the root element of the document is scanned; an XML declaration or comment before it
		// is passed over.
		XmlNode xmlN = xmlDoc.DocumentElement;
		foreach(XmlNode event_node in xmlN.ChildNodes)
		{
			//start point event xml
			if(event_node.Name.Equals("event"))
			{
				// The node is skipped silently unless it has at least seven attributes; id plus
				// the six required fields give exactly seven.
				if(event_node.Attributes != null && event_node.Attributes.Count > 6)
				{
					int id = -1;
					string name = null;
					string code = null;
					string location = null;
					string start = null;
					string end= null;
					string xmlFile = null;
					string logo = null;
					string image = null;
					string country = null;

					// A missing or non-integer id drops the event without any log.
					if(event_node.Attributes["id"] != null && int.TryParse(event_node.Attributes["id"].Value,out id))
					{
						if(event_node.Attributes["name"] != null) name = event_node.Attributes["name"].Value;
						if(event_node.Attributes["code"] != null) code = event_node.Attributes["code"].Value;
						if(event_node.Attributes["location"] != null) location = event_node.Attributes["location"].Value;
						if(event_node.Attributes["start"] != null) start = event_node.Attributes["start"].Value;
						if(event_node.Attributes["end"] != null) end = event_node.Attributes["end"].Value;
						if(event_node.Attributes["file"] != null) xmlFile = event_node.Attributes["file"].Value;
						if(event_node.Attributes["logo"] != null) logo = event_node.Attributes["logo"].Value;
						if(event_node.Attributes["eventimage"] != null) image = event_node.Attributes["eventimage"].Value;
						if(event_node.Attributes["country"] != null) country = event_node.Attributes["country"].Value;
				
						// "code" is optional
						if(name != null && location != null && start != null && end != null && xmlFile != null && country != null)
						{
							// The event joins the list before its downloads are started.
							SailingEvent se = new SailingEvent(id,name,code,location,country,start,end,xmlFile);
							eventList.Add(se);
						
							// Logo and image values are joined to the base URL from NetworkUtil
							// before downloading.
							if(logo != null)
								se.DownloadLogo(NetworkUtil.GetBaseURL()+logo);
						
							if(image != null)
								se.DownloadImage(NetworkUtil.GetBaseURL()+image);
						}else DebugUtil.Log("some important information of an event is missing!");
					}
				}
			}
		}

		// The list is empty when the root has no valid event children.
		return eventList;
	}



	/// <summary>
	/// Parses the boat list XML.
	/// </summary>
	/// <returns>The boat list XML.</returns>
	/// <param name="xmlData">Xml data.</param>
	public static List<BoatDefinition> ParseBoatListXml(string xmlData)
	{
		XmlDocument xmlDoc = new XmlDocument(); 
		xmlDoc.XmlResolver = null;
		try{
			xmlDoc.LoadXml(xmlData);
		}catch(XmlException e){
			throw e;
		}

		List<BoatDefinition> boatList = new List<BoatDefinition>();
		
		XmlNode xmlN = xmlDoc.DocumentElement;
		foreach(XmlNode boat_node in xmlN.ChildNodes)
		{								
			if(boat_node.Name.Equals("boat"))
			{
				// A boat needs exactly one attribute; a boat with a second attribute of any name
				// is skipped without a log.
				if(boat_node.Attributes != null && boat_node.Attributes.Count == 1)
				{
					BoatDefinition boat = null;	

					string boatId = boat_node.Attributes["id"] != null ? boat_node.Attributes["id"].Value : null;
					// With a single attribute not named id, no boat is built and the else branch
					// logs the missing id.
					if(boat_node.Attributes["id"] != null )
					{
						boat = new BoatDefinition(boatId);
					}	

					if(boat != null)
					{
						//files
						XmlNode files_node = boat_node.FirstChild;
						// The files are read from the boat's first child node, whatever its name. A boat
						// without child nodes has no files and is left out.
						if(files_node == null) continue;
						foreach(XmlNode bf_node in files_node.ChildNodes)
						{
							XmlAttributeCollection attrCollection = bf_node.Attributes;
							// A file entry needs at least three attributes, though only name and
							// version are checked below.
							if(attrCollection != null && attrCollection.Count > 2)
							{
								string name = null;
								string version = null;
								string type = null;
								string id = null;
								string height = null;
								string length = null;

								// Attributes match by name in any order; unknown names are ignored
								// and a repeated name keeps its last value.
								foreach(XmlAttribute attr in attrCollection)
								{
									switch(attr.Name)
									{
										case "name": 	name = attr.Value; break;
										case "type": 	type = attr.Value; break;
										case "id": 		id = attr.Value; break;
										case "version": version = attr.Value; break;
										case "height": 	height = attr.Value; break;
										case "length":	length = attr.Value; break;
									}									
								}

								if(name != null && version != null)
								{
									// The type string, null when the attribute is absent, is
									// mapped by BoatFile.GetTypeFromString.
									BoatFile bf = new BoatFile(name,version,BoatFile.GetTypeFromString(type),id);
									// The server writes dot decimals whatever the device's culture;
									// float.Parse throws on bad input.
									if(height != null) bf.Height = float.Parse(height, System.Globalization.CultureInfo.InvariantCulture);
									if(length != null) bf.Length = float.Parse(length, System.Globalization.CultureInfo.InvariantCulture);

									// Boat files carry the object list, taken from the name
									// attribute of each child node.
									if(BoatFile.GetTypeFromString(type) == BoatFile.BoatFileType.Boat)
									{
										foreach (XmlNode obj_nodes in bf_node.ChildNodes)
										{
											if(obj_nodes.Attributes != null && obj_nodes.Attributes["name"] != null)
											{
												bf.ObjectList.Add(obj_nodes.Attributes["name"].Value);
											}
										}
									}

									// The file is added even without height or length, leaving
									// those properties as the constructor set them.
									boat.Files.Add(bf);
								}else DebugUtil.Log("some important information of an boat file is missing!");
							}
						}

						// A boat whose file entries all lacked name or version is dropped, so each
						// returned boat has at least one file.
						if(boat.Files.Count > 0)
							boatList.Add(boat);
					}else DebugUtil.Log("boat is missing an id!");
				}
			}
		}

		return boatList;
	}




	/// <summary>
	/// Parses the event config xml.
	/// </summary>
	/// <returns>The event config xml.</returns>
	/// <param name="currentEvent">Current event.</param>
	/// <param name="xmlData">Xml data.</param>
	public static SailingEvent ParseEventConfigXml(SailingEvent currentEvent, string xmlData)
	{
		XmlDocument xmlDoc = new XmlDocument(); 
		xmlDoc.XmlResolver = null;
		try{
			xmlDoc.LoadXml(xmlData);
		}catch(XmlException e){
			throw e;
		}
		
		// The same root-element rule as the event list applies here.
		XmlNode xmlN = xmlDoc.DocumentElement;
		// Elements other than landscape, label and boatlist are ignored.
		foreach(XmlNode event_nodes in xmlN.ChildNodes)
		{			
			// landscape 
			if(event_nodes.Name.Equals("landscape"))
			{
				XmlAttributeCollection attrCollection = event_nodes.Attributes;
				// Exactly two attributes are required; file and version are then read by name.
				if(attrCollection != null && attrCollection.Count == 2)
				{
					// A later landscape element overwrites one read earlier.
					currentEvent.LandscapeFile = new LandscapeFile(attrCollection["file"].Value,attrCollection["version"].Value);
				}
			}
			// label
			else if(event_nodes.Name.Equals("label"))
			{
				XmlAttributeCollection attrCollection = event_nodes.Attributes;
				if(attrCollection != null && attrCollection.Count == 2)
				{
					currentEvent.LabelFile = new LabelFile(attrCollection["file"].Value,attrCollection["version"].Value);
				}
			}
			else if(event_nodes.Name.Equals("boatlist"))
			{
				// Each boatlist element starts a fresh list, so with several only the last one's
				// classes remain.
				currentEvent.BoatClasses = new List<BoatClass>();

				foreach (XmlNode boat_nodes  in event_nodes.ChildNodes)
				{
					if(boat_nodes.Name.Equals("description"))
					{
						XmlAttributeCollection attrCollection = boat_nodes.Attributes;
						if(attrCollection != null && attrCollection.Count > 0)
						{
							string rsc = null;
							// These fields default to an empty string, while rsc stays null when
							// absent so that case can be told apart.
							string name = string.Empty;
							string boatid = string.Empty;
							string layout = string.Empty;
							string label = string.Empty;
							string logo = string.Empty;
							string typ = string.Empty;
							
							foreach(XmlAttribute attr in attrCollection)
							{
								switch(attr.Name)
								{
									case "rsc": rsc = attr.Value; break;
									case "name": name = attr.Value; break;	
									case "label": label = attr.Value; break;
									case "layout": layout = attr.Value; break;
									case "logo": logo = attr.Value; break;
									case "boatid": boatid = attr.Value; break;
									case "type": typ = attr.Value; break;
								}
							}
							
							// A description without rsc is skipped silently.
							if(rsc != null)
							{
								BoatClass boatCl = new BoatClass(rsc,name,boatid,layout,label,BoatClass.GetTypeFromString(typ));
								// Unlike event logos, this logo value is passed on without the
								// base URL.
								if(logo != null)
									boatCl.DownloadLogo(logo);

								currentEvent.BoatClasses.Add(boatCl);
							} 
						}
					}
				}
			}
		}

		// The same object passed in is returned, changed in place; properties whose elements are
		// absent keep their earlier values.
		return currentEvent;
	}

}
