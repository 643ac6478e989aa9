using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using SimpleJSON;
 public class NetworkUtil : MonoBehaviour
{
    /// <summary>
    /// Pairs a pending boat file download with the BoatFile that will parse it. FixedUpdate waits
    /// until every request in m_lWWWBoatFiles is done, and then ParseBoats hands each WWW to its
    /// file.
    /// </summary>
    public class BoatFileRequest
    {
        public WWW m_WWWFileRequest;
        public BoatFile m_File;
    }

    //##################### WWW stuff ################################################

    private static WWW m_WWWConnectionPermission = null;
    /// <summary>
    /// One slot per download kind, together with the permission request above; null means nothing
    /// of that kind is in flight, and FixedUpdate only polls slots that are not null.
    /// </summary>
    private static WWW m_WWWNodeConfig = null;
    private static WWW m_WWWSailingConfig = null;
    private static WWW m_WWWEventConfig = null;
    private static WWW m_WWWBoatList = null;
    private static WWW m_WWWEventLandscape = null;
    private static WWW m_WWWEventLabels = null;
    private static WWW m_WWWReplayFile = null;
    /// <summary>
    /// Shared by all boat classes; while it is not empty, FixedUpdate treats the boat downloads as
    /// pending and averages their progress.
    /// </summary>
    public static List<BoatFileRequest> m_lWWWBoatFiles = new List<BoatFileRequest>();
  
    //##################### WWW stuff ################################################

    private static Import_2 m_ReplayParser = new Import_2();
    /// <summary>
    /// Set by FixedUpdate from the return value of ParseLandscape, and reset by DownloadLandscape
    /// and by a stop.
    /// </summary>
    private static bool m_bLandscapeLoaded = false;
    /// <summary>
    /// Gates the replay: FixedUpdate will not parse a finished replay download until this is true.
    /// </summary>
    private static bool m_bBoatsLoaded = false;
    /// <summary>
    /// True from the moment FixedUpdate starts ParseReplay until it sees the parser's done flag, so
    /// a second parse is not started while the worker thread runs.
    /// </summary>
    private static bool m_bParsingReplay = false;
    /// <summary>
    /// Can be set from anywhere; the next FixedUpdate cancels all pending work and then resets it
    /// to false.
    /// </summary>
    public static bool m_bStopAllDownloads = false;
    /// <summary>
    /// Cleared at the start of every FixedUpdate and overwritten by each running download in turn,
    /// so the text shown belongs to the last active download in polling order.
    /// </summary>
    public static string m_sDownloadStatus = string.Empty;

    private static string m_sConnectionPermissionUrl = "http://static.sailing-data.example/federations/sailing/Sailing/limit.php";
    private static string m_sNodeConfigUrl = "http://static.sailing-data.example/nodejs/status/js/node/config/cluster-conf.json";
    public static string m_sBaseUrlReplay = "http://replay.sailing-data.example/";
	private static string m_sBaseUrl = "http://static.sailing-data.example/federations/sailing/UnityData/unity4/resources/";
	 /// <summary>
	 /// Static field initializers run in textual order, so m_sBaseUrl must stay declared above
	 /// these two derived URLs, or they would be built from null.
	 /// </summary>
	 private static string m_sSailingConfigUrl = m_sBaseUrl + "config.xml";
    private static string m_sBoatConfigUrl = m_sBaseUrl + "boats.xml";
    /// <summary>
    /// Platform folder appended to the base URL for asset bundles and boat files, giving base +
    /// "android/".
    /// </summary>
    private static string m_sSailingOS = "android/";

    /// <summary>
    /// Remembered by DownloadEventConfig because ParseEventConfig runs in a later FixedUpdate and
    /// needs to know which event the XML belongs to.
    /// </summary>
    private static SailingEvent m_pCurrentEvent;
    /// <summary>
    /// Hands the replay bytes from the main thread to PrepareRaceData on the worker thread.
    /// </summary>
    private static byte[] m_byBinaryReplay;

    /// <summary>
    /// Kept so that a stop request can interrupt the worker that is decoding the replay.
    /// </summary>
    private Thread prepareThread;

    /// <summary>
    /// Looked up among the parents in Start; FixedUpdate calls FinalizeReplay on it after the
    /// worker has finished decoding.
    /// </summary>
    private RaceData m_RaceData;         // race container

    private void Start()
    {
        m_RaceData = gameObject.GetComponentInParent<RaceData>();
    }

	public static string GetBaseURL()
	{
		return m_sBaseUrl;
	}

	/// <summary>
	/// Folder for platform-specific downloads, used to build the landscape, label and boat file
	/// URLs.
	/// </summary>
	public static string GetOSURL()
{
		return m_sBaseUrl + m_sSailingOS;
}
    
    //##################### WWW stuff ################################################


    public static bool DownloadPermissionConfig()
    {
        // Clears both permission flags before the request starts; the method returns true
        // unconditionally, and the actual answer arrives later through Messenger from
        // ParsePermissionConfig.
        MainGUI.m_bPermissionConfigError = false;
        MainGUI.m_bPermissionRefused = false;

        // A single slot per kind, so a repeated call replaces the pending request instead of
        // running two at once.
        if (m_WWWConnectionPermission != null)
        {
            m_WWWConnectionPermission.Dispose();
            m_WWWConnectionPermission = null;
        }
        m_WWWConnectionPermission = new WWW(m_sConnectionPermissionUrl);

        return true;
    }

    /// <summary>
    /// Called by FixedUpdate once the permission request is done. A "permit" value of true
    /// broadcasts a grant; false broadcasts a refusal with the optional "text", so
    /// {"permit":false,"text":"Maintenance"} gives "Connection refused:\nMaintenance". Unparsable
    /// JSON or a missing key broadcasts an error instead.
    /// </summary>
    private void ParsePermissionConfig()
    {
        if (String.IsNullOrEmpty(m_WWWConnectionPermission.error))
        {
            DebugUtil.Log("permission config succesfully downloaded");
            DebugUtil.Log(m_WWWConnectionPermission.text);

            SimpleJSON.JSONNode mSailingConfig = SimpleJSON.JSON.Parse(m_WWWConnectionPermission.text);

            int iKeyPermit;
            // This HasKey overload also returns the key's index, which is then used to read the
            // value.
            if(mSailingConfig!=null && mSailingConfig.HasKey("permit", out iKeyPermit))
            {
                if (mSailingConfig[iKeyPermit].AsBool == true)
                {
                    Messenger.Broadcast("permission config granted");
                }
                else
                {
                    int iKeyText;
                    string text = string.Empty;

                    if (mSailingConfig.HasKey("text", out iKeyText))
                    {
                        text = (string)mSailingConfig[iKeyText];
                    }

                    // A missing or empty "text" falls back to the generic refusal message.
                    if (string.IsNullOrEmpty(text))
                    {
                        Messenger<string>.Broadcast("permission config refused", "Connection refused!");
                    }
                    else
                    {
                        Messenger<string>.Broadcast("permission config refused", string.Format("Connection refused:\n{0}", text));
                    }
                }
            }
            else
            {
                Messenger<string>.Broadcast("permission config error", "Error while parsing permission config!");
                DebugUtil.LogError("error while parsing permission config file: empty server config file or missing json information");
            }

            // Releasing the request on every outcome is what stops FixedUpdate from calling this
            // method again.
            if (m_WWWConnectionPermission != null)
            {
                m_WWWConnectionPermission.Dispose();
            }
            m_WWWConnectionPermission = null;
        }
        else
        {
            Messenger<string>.Broadcast("permission config error", "Error while downloading permission config!");
            DebugUtil.LogError("error while downloading permission config file: " + m_WWWConnectionPermission.error);

            if (m_WWWConnectionPermission != null)
            {
                m_WWWConnectionPermission.Dispose();
            }
            m_WWWConnectionPermission = null;
        }
    }

    public static bool DownloadNodeConfig()
    {
        MainGUI.m_bNodeConfigError = false;

        if (m_WWWNodeConfig != null)
        {
            m_WWWNodeConfig.Dispose();
            m_WWWNodeConfig = null;
        }
        m_WWWNodeConfig = new WWW(m_sNodeConfigUrl);
        return true;
    }

    /// <summary>
    /// Reads the SERVER.Slaves array. An entry missing any of name, domain, status or weight is
    /// skipped without a message, and valid entries are appended to whatever
    /// NodeConfig.m_lNodeServers already holds.
    /// </summary>
    private void ParseNodeConfig()
    {
        if (String.IsNullOrEmpty(m_WWWNodeConfig.error))
        {
            DebugUtil.Log("server config succesfully downloaded");

            SimpleJSON.JSONNode mNodeConfig = SimpleJSON.JSON.Parse(m_WWWNodeConfig.text);

            int iKeyServer, iKeyNodes;
            if (mNodeConfig != null && mNodeConfig.HasKey("SERVER", out iKeyServer) && mNodeConfig["SERVER"].HasKey("Slaves", out iKeyNodes))
            {
                SimpleJSON.JSONArray mNodes = mNodeConfig[iKeyServer][iKeyNodes].AsArray;
                for (int iNode = 0; iNode < mNodes.Count; iNode++)
                {
                    int iDomain, iName, iStatus, iWeight;
                    if (mNodes[iNode].HasKey("name", out iName) && mNodes[iNode].HasKey("domain", out iDomain) &&
                        mNodes[iNode].HasKey("status", out iStatus) &&
                        mNodes[iNode].HasKey("weight", out iWeight))
                    {
                        // The NodeServer constructor takes domain, weight, name and status in that
                        // order, which differs from the order of the key checks above.
                        NodeConfig.m_lNodeServers.Add(new NodeServer((string)mNodes[iNode][iDomain],
                            mNodes[iNode][iWeight].AsInt,
                            (string)mNodes[iNode][iName],
                            (string)mNodes[iNode][iStatus]));
                    }
                }

                // When no entry was usable, the server selection is reset and an error is
                // broadcast instead of connecting.
                if (NodeConfig.m_lNodeServers.Count == 0)
                {
                    NodeConfig.m_lNodeServers.Clear();
                    NodeConfig.m_NodeServer = null;
                    Messenger<string>.Broadcast("node config error", "No server found to connect to!");
                    DebugUtil.LogError("error while parsing node config file: empty server config file or missing json information");

                    if (m_WWWNodeConfig != null)
                    {
                        m_WWWNodeConfig.Dispose();
                    }
                    m_WWWNodeConfig = null;
                }
                else
                {
                    // The client connects only once at least one server entry exists in
                    // NodeConfig.
                    NodeJSClient.GetInstance("SAXT_PROD").Connect ();

                    if (m_WWWNodeConfig != null)
                    {
                        m_WWWNodeConfig.Dispose();
                    }
                    m_WWWNodeConfig = null;
                }
            }
            else
            {
                NodeConfig.m_lNodeServers.Clear();
                NodeConfig.m_NodeServer = null;
                Messenger<string>.Broadcast("node config error", "Error while parsing server config!");
                DebugUtil.LogError("error while parsing node config file: not all keys were found");

                if (m_WWWNodeConfig != null)
                {
                    m_WWWNodeConfig.Dispose();
                }
                m_WWWNodeConfig = null;
            }
        }
        else
        {
            Messenger<string>.Broadcast("node config error", "Error while downloading server config!");
            DebugUtil.LogError("error while downloading node config file: " + m_WWWNodeConfig.error);

            if (m_WWWNodeConfig != null)
            {
                m_WWWNodeConfig.Dispose();
            }
            m_WWWNodeConfig = null;
        }
    }

    public static bool DownloadEventList()
    {
        MainGUI.m_bEventListError = false;

        if (m_WWWSailingConfig != null)
        {
            m_WWWSailingConfig.Dispose();
            m_WWWSailingConfig = null;
        }
        m_WWWSailingConfig = new WWW(m_sSailingConfigUrl);
        return true;
    }

    /// <summary>
    /// Only an XmlException is caught here; any other exception propagates, but the finally block
    /// still releases the request. On a failure GlobalData.m_lEvents is set to null, which is what
    /// consumers see.
    /// </summary>
    private void ParseEventList()
    {
        if (String.IsNullOrEmpty(m_WWWSailingConfig.error))
        {
            try
            {
                GlobalData.m_lEvents = XmlUtil.ParseEventListXml(m_WWWSailingConfig.text);
            }
            catch (XmlException ex)
            {
                Messenger<string>.Broadcast("event list error", "Error while parsing event list!");
                GlobalData.m_lEvents = null;
                DebugUtil.LogError("error while parsing event xml file: " + ex.Message);
            }
            finally
            {
                // A finally block runs after success, after a caught exception and after an
                // uncaught one alike, so the slot is cleared in each case.
                m_WWWSailingConfig.Dispose();
                m_WWWSailingConfig = null;
            }
        }
        else
        {
            Messenger<string>.Broadcast("event list error", "Error while downloading event list!");
            DebugUtil.LogError("error while downloading event config file: " + m_WWWSailingConfig.error);

            if (m_WWWSailingConfig != null)
            {
                m_WWWSailingConfig.Dispose();
            }
            m_WWWSailingConfig = null;

            GlobalData.m_lEvents = null;
        }
    }

    /// <summary>
    /// The config path is relative to the base URL, and the event is stored in m_pCurrentEvent for
    /// ParseEventConfig to read later.
    /// </summary>
    public static bool DownloadEventConfig(SailingEvent currentEvent)
    {
        MainGUI.m_bEventConfigError = false;

        m_pCurrentEvent = currentEvent;

        if (m_WWWEventConfig != null)
        {
            m_WWWEventConfig.Dispose();
            m_WWWEventConfig = null;
        }
        m_WWWEventConfig = new WWW(m_sBaseUrl + currentEvent.ConfigFile);
        return true;
    }

    /// <summary>
    /// Fills m_pCurrentEvent from the XML and then starts the label download with the label file's
    /// version, so a Version of "3" gives DownloadLabels(name, 3). Any exception, including a
    /// FormatException from a version that is not numeric, lands in the catch block.
    /// </summary>
    private void ParseEventConfig()
    {
        if (String.IsNullOrEmpty(m_WWWEventConfig.error))
        {
            try
            {
                // PARSING
                XmlUtil.ParseEventConfigXml(m_pCurrentEvent, m_WWWEventConfig.text);

                // LABEL
                DownloadLabels(m_pCurrentEvent.LabelFile.FileName, int.Parse(m_pCurrentEvent.LabelFile.Version));
            }
            catch (Exception ex)
            {
                // On failure the landscape, label and boat class data of EventData.m_SailingEvent
                // are nulled, so no half-parsed event is used.
                Messenger<string>.Broadcast("event config error", "Error while parsing event config!");
                DebugUtil.LogError("error while parsing event xml file: " + ex.Message);

                // Delete data
                EventData.m_SailingEvent.LandscapeFile = null;
                EventData.m_SailingEvent.LabelFile = null;
                EventData.m_SailingEvent.BoatClasses = null;
            }
            finally
            {
                m_WWWEventConfig.Dispose();
                m_WWWEventConfig = null;
            }
        }
        else
        {
            Messenger<string>.Broadcast("event config error", "Error while downloading event config!");
            DebugUtil.LogError("error while downloading event config file: " + m_WWWEventConfig.error);

            if (m_WWWEventConfig != null)
            {
                m_WWWEventConfig.Dispose();
            }
            m_WWWEventConfig = null;

            // Delete data
            EventData.m_SailingEvent.LandscapeFile = null;
            EventData.m_SailingEvent.LabelFile = null;
            EventData.m_SailingEvent.BoatClasses = null;
        }
    }

    public static bool DownloadBoatList()
    {
        MainGUI.m_bBoatListError = false;

        if (m_WWWBoatList != null)
        {
            m_WWWBoatList.Dispose();
            m_WWWBoatList = null;
        }
        m_WWWBoatList = new WWW(m_sBoatConfigUrl);
        return true;
    }

    /// <summary>
    /// Mirrors ParseEventList: the boat definitions go to GlobalData.m_lBoatDefs, which becomes
    /// null on a download error or an XmlException.
    /// </summary>
    private void ParseBoatList()
    {
        if (String.IsNullOrEmpty(m_WWWBoatList.error))
        {
            try
            {
                GlobalData.m_lBoatDefs = XmlUtil.ParseBoatListXml(m_WWWBoatList.text);
            }
            catch (XmlException ex)
            {
                Messenger<string>.Broadcast("boat list error", "Error while parsing boat list!");
                GlobalData.m_lBoatDefs = null;
                DebugUtil.LogError("error while parsing boat xml file: " + ex.Message);

            }
            finally
            {
                m_WWWBoatList.Dispose();
                m_WWWBoatList = null;
            }
        }
        else
        {
            Messenger<string>.Broadcast("boat list error", "Error while downloading boat list!");
            DebugUtil.LogError("error while downloading boat config file: " + m_WWWBoatList.error);

            if (m_WWWBoatList != null)
            {
                m_WWWBoatList.Dispose();
            }
            m_WWWBoatList = null;

            GlobalData.m_lBoatDefs = null;
        }
    }

    
    /// <summary>
    /// LoadFromCacheOrDownload reuses a cached bundle when its version matches and downloads it
    /// again when the version differs, so raising the version forces a fresh copy.
    /// </summary>
    public static bool DownloadLandscape(string landscapeFileName, int version)
    {
        MainGUI.m_bLandscapeError = false;
        m_bLandscapeLoaded = false;

        if (m_WWWEventLandscape != null)
        {
            m_WWWEventLandscape.Dispose();
            m_WWWEventLandscape = null;
        }
        m_WWWEventLandscape = WWW.LoadFromCacheOrDownload(m_sBaseUrl + m_sSailingOS + landscapeFileName, version);
        return true;
    }

   

    /// <summary>
    /// Instantiates the bundle's "Landscape" prefab, names and tags it, and moves it to layer 10.
    /// The return value becomes m_bLandscapeLoaded in FixedUpdate, and on a download error it is
    /// false.
    /// </summary>
    private bool ParseLandscape()
    {
		DebugUtil.Log("load landscape from " + m_WWWEventLandscape.url);

        if (String.IsNullOrEmpty(m_WWWEventLandscape.error))
        {
			
            AssetBundle bundle = m_WWWEventLandscape.assetBundle;
            GameObject obj = Instantiate(bundle.Load("Landscape")) as GameObject;
            obj.name = "Landscape";
            obj.tag = "Landscape";
            foreach (Transform t in obj.transform)
            {
                 // Iterating a Transform visits only its direct children, so deeper descendants
                 // keep their own layer.
                 t.gameObject.layer = 10;
            }

            // Unload(false) frees the bundle but keeps the already loaded assets, so the
            // instantiated landscape survives.
            bundle.Unload(false);

            m_WWWEventLandscape.Dispose();
            m_WWWEventLandscape = null;

            return true;
        }
        else
        {
            Messenger<string>.Broadcast("landscape error", "Error while downloading landscape!");
            DebugUtil.LogError("error while downloading landscape file: " + m_WWWEventLandscape.error);
            if (m_WWWEventLandscape != null)
            {
                m_WWWEventLandscape.Dispose();
            }
            m_WWWEventLandscape = null;
        }
        return false;
    }

    /// <summary>
    /// Called from ParseEventConfig; it uses the same versioned cache as the landscape.
    /// </summary>
    public static bool DownloadLabels(string labelFileName, int version)
	{
		MainGUI.m_bLabelError = false;

        if (m_WWWEventLabels != null)
        {
			
            m_WWWEventLabels.Dispose();
            m_WWWEventLabels = null;
        }
        m_WWWEventLabels = WWW.LoadFromCacheOrDownload(m_sBaseUrl + m_sSailingOS + labelFileName, version);
		return true;
    }

    /// <summary>
    /// Stores the "LabelObject" and "LabelTemplate" assets on the current event, then swaps the
    /// "Template" child of Texturing/TexCamLabel for a fresh instance of the layout. If that render
    /// object does not exist, only the assets are stored.
    /// </summary>
    private void ParseLabels()
    {
        if (String.IsNullOrEmpty(m_WWWEventLabels.error))
        {
            AssetBundle bundle = m_WWWEventLabels.assetBundle;

            EventData.m_SailingEvent.m_EventLabelObject = bundle.Load("LabelObject");
            EventData.m_SailingEvent.m_EventLabelLayout = bundle.Load("LabelTemplate");

            // Reset label template
            GameObject labelRender = GameObject.Find("Texturing/TexCamLabel");
            if (labelRender != null)
            {
                Transform templateTransform = labelRender.transform.FindChild("Template");
                if (templateTransform != null)
                {
                    // Destroy takes effect at the end of the frame, so the old and the new
                    // Template coexist until then.
                    Destroy(templateTransform.gameObject);
                }
                GameObject template = Instantiate(EventData.m_SailingEvent.m_EventLabelLayout) as GameObject;
                template.transform.parent = labelRender.transform;
                template.name = "Template";
            }

            // Unload(false) keeps the assets referenced from EventData valid after the bundle is
            // released.
            bundle.Unload(false);
            m_WWWEventLabels.Dispose();
            m_WWWEventLabels = null;
        }
        else
        {
            Messenger<string>.Broadcast("label error", "Error while downloading labels!");
            DebugUtil.LogError("error while downloading label file: " + m_WWWEventLabels.error);
            if (m_WWWEventLabels != null)
            {
                m_WWWEventLabels.Dispose();
            }
            m_WWWEventLabels = null;
        }
    }

	/// <summary>
	/// The race category is four characters starting at index 2, upper-cased, so "01abcd99" gives
	/// "ABCD". A race code shorter than six characters throws ArgumentOutOfRangeException.
	/// </summary>
	public static bool DownloadBoats(string raceCode, List<BoatClass> bclasses)
    {
        MainGUI.m_bBoatError = false;
        m_bBoatsLoaded = false;

        // Determine race category code
        string raceType = raceCode.Substring(2, 4).ToUpper();

        // load the files of every course-boat class and of the class matching the race category
	    bool result = true;
       foreach(BoatClass bclass in bclasses)
        {
            
           // Every class that is not a competitor class loads its files; a competitor class loads
           // them only when its RSC matches the race category.
           if(bclass.Type != RaceData.TrackerType.Competitor || (bclass.RSC.Equals (raceType)))
           {

                // Because && short-circuits, once one LoadFiles call fails, the later classes'
                // LoadFiles is not called at all.
                result = result && bclass.LoadFiles(m_sBaseUrl + m_sSailingOS);
            }

        }

        // FixedUpdate sets the loaded flag only through ParseBoats while requests are pending, so
        // with no request queued and no failure the boats are marked loaded here.
        if(m_lWWWBoatFiles.Count == 0 && result==true)
        {
            m_bBoatsLoaded = true;
        }

        MainGUI.m_bBoatError = !result;

        return result;
    }

    /// <summary>
    /// Returns false for an empty list. Otherwise it parses every request and clears the list, so
    /// FixedUpdate stops polling; the result drives both the error flag and m_bBoatsLoaded.
    /// </summary>
    private bool ParseBoats()
    {
        bool result = false;

        if (m_lWWWBoatFiles.Count > 0)
        {
            result = true;
            foreach (BoatFileRequest fileRequest in m_lWWWBoatFiles)
            {
                // Parse is placed before && result so that every file is still parsed after an
                // earlier one has failed.
                result = fileRequest.m_File.Parse(fileRequest.m_WWWFileRequest) && result;
            }
        
            m_lWWWBoatFiles.Clear();
        }

        MainGUI.m_bBoatError = !result;

        return result;
    }

    
    
    public static bool DownloadReplay(int raceId, string raceCode, int version, int start)
    {
        MainGUI.m_bReplayError = false;
        string fileUrl = string.Empty;
       
        bool isValid = FileUtil.ReplayFileExists(Application.persistentDataPath, raceCode);

            // The query carries the id, version and start value, so raceId 12, version 3 and start
            // 0 give base + "Replay?id=12&v=3&_start=0".
            fileUrl = m_sBaseUrlReplay + string.Format("Replay?id={0}&v={1}&_start={2}", raceId, version,start);
        
        DebugUtil.Log("load replay from " + fileUrl);

        if (m_WWWReplayFile != null)
        {
            m_WWWReplayFile.Dispose();
            m_WWWReplayFile = null;
        }
        m_WWWReplayFile = new WWW(fileUrl);

        return true;
    }

    /// <summary>
    /// Reached only after the boats are loaded. The bytes are copied into the static field before
    /// the request is disposed, because the worker thread reads them after this method returns.
    /// </summary>
    private void ParseReplay()
    {
        if (String.IsNullOrEmpty(m_WWWReplayFile.error))
        {
            DebugUtil.Log("replay loaded");

            m_byBinaryReplay = m_WWWReplayFile.bytes;

            // A new thread is created for each replay, and the field keeps the latest one so a
            // stop can interrupt it.
            prepareThread = new Thread(PrepareRaceData);
            prepareThread.Start();

            if (m_WWWReplayFile != null)
            {
                m_WWWReplayFile.Dispose();
            }
            m_WWWReplayFile = null;
        }
        else
        {
            Messenger<string>.Broadcast("replay error", "Error while downloading replay!");
            DebugUtil.LogError("error while downloading replay file: " + m_WWWReplayFile.error);
            if (m_WWWReplayFile != null)
            {
                m_WWWReplayFile.Dispose();
            }
            m_WWWReplayFile = null;
        }
    }

    /// <summary>
    /// Runs on the worker thread. It clears previous parser data, then decodes; a parse failure is
    /// broadcast from this thread. FixedUpdate learns that the work has finished only through
    /// m_ReplayParser.m_bDone.
    /// </summary>
    private static void PrepareRaceData()
    {
        m_ReplayParser.ClearAllData();

        if (!m_ReplayParser.GetData(ref m_byBinaryReplay))
        {
            Messenger<string>.Broadcast("replay error", "Error while parsing replay!");
        }
    }

    /// <summary>
    /// Clears the parsing flag, switches the GUI to racing and drops any leftover replay request;
    /// it returns true unconditionally.
    /// </summary>
    public static bool StartReplay()
    {
        m_bParsingReplay = false;
        MainGUI.SwitchToRacing();

        if (m_WWWReplayFile != null)
        {
            m_WWWReplayFile.Dispose();
        }
        m_WWWReplayFile = null;
		
        return true;
    }

    /// <summary>
    /// Polls the downloads in a fixed order each physics step. Since each still running download
    /// overwrites the status, with both landscape and labels pending the text shows the label
    /// progress.
    /// </summary>
    void FixedUpdate()
    {
        m_sDownloadStatus = string.Empty;

        if (m_WWWConnectionPermission != null)
        {
            if (m_WWWConnectionPermission.isDone)
            {
                ParsePermissionConfig();
            }
            else
            {
                m_sDownloadStatus = "Checking permission...";
            }
        }

        if (m_WWWNodeConfig != null)
        {
            if (m_WWWNodeConfig.isDone)
            {
                ParseNodeConfig();
            }
            else
            {
                m_sDownloadStatus = "Loading server config " + m_WWWNodeConfig.progress.ToString("##0%");
            }
        }

        if (m_WWWSailingConfig != null)
        {
            if (m_WWWSailingConfig.isDone)
            {
                ParseEventList();
            }
            else
            {
                m_sDownloadStatus = "Loading events " + m_WWWSailingConfig.progress.ToString("##0%");
            }
        }
        
        if (m_WWWEventConfig != null)
        {
            if (m_WWWEventConfig.isDone)
            {
                ParseEventConfig();
            }
            else
            {
                m_sDownloadStatus = "Loading race list "+m_WWWEventConfig.progress.ToString("##0%");
            }
        }

        if (m_WWWBoatList != null)
        {
            if (m_WWWBoatList.isDone)
            {
                ParseBoatList();
            }
            else
            {
                m_sDownloadStatus = "Loading boat list " + m_WWWBoatList.progress.ToString("##0%");
            }
        }

        if (m_WWWEventLandscape != null)
        {
            if (m_WWWEventLandscape.isDone)
            {
                m_bLandscapeLoaded = ParseLandscape();
            }
            else
            {
                m_sDownloadStatus = "Loading landscape " + m_WWWEventLandscape.progress.ToString("##0%");
            }
        }

        if (m_WWWEventLabels != null)
        {
            if (m_WWWEventLabels.isDone)
            {
                ParseLabels();
            }
            else
            {
                m_sDownloadStatus = "Loading labels " + m_WWWEventLabels.progress.ToString("##0%");
            }
        }

        // the replay is only parsed once the boats are loaded
        if (m_bBoatsLoaded && m_WWWReplayFile != null)
        {
            if (m_WWWReplayFile.isDone  && m_bParsingReplay == false)
            {
                // The done flag is reset before the parse starts, so a value left over from an
                // earlier replay is not taken as the end of this one.
                m_ReplayParser.m_bDone = false;
                m_bParsingReplay = true;
                ParseReplay();
            }
            else
            {
                m_sDownloadStatus = "Loading replay " + m_WWWReplayFile.progress.ToString("##0%");
            }
        }

        if (m_bParsingReplay)
        {
            // The flag is set by the worker thread; race data is finalized here on the main
            // thread, before StartReplay switches the GUI.
            if (m_ReplayParser.m_bDone)
            {
                m_ReplayParser.m_bDone = false;
                m_bParsingReplay = false;
                m_RaceData.FinalizeReplay();
                StartReplay();
            }
            else
            {
                m_sDownloadStatus = "Preparing replay " + m_ReplayParser.m_fProgress.ToString("##0%");
            }
        }

        // boat file downloads
        if (m_lWWWBoatFiles.Count > 0)
        {
            // The boats count as done only when every request is done; the progress shown is the
            // mean, so 1.0, 0.5 and 0.0 give 1.5 / 3, shown as "Loading boats 50%".
            bool done = true;
            float progress = 0.0f;
            foreach (BoatFileRequest boatFileRequest in m_lWWWBoatFiles)
            {
                done = done && boatFileRequest.m_WWWFileRequest.isDone;
                progress = progress + boatFileRequest.m_WWWFileRequest.progress;
            }

            if (done)
            {
                m_bBoatsLoaded = ParseBoats();
            }
            else
            {
                progress = progress / m_lWWWBoatFiles.Count;
                m_sDownloadStatus = "Loading boats " + progress.ToString("##0%");
            }
        }

        // Cancels the pending requests, boat files and replay decoding, and clears the loaded and
        // parsing flags.
        if (m_bStopAllDownloads)
        {
            if (m_WWWNodeConfig != null)
            {
                m_WWWNodeConfig.Dispose();
                m_WWWNodeConfig = null;
            }
            if (m_WWWSailingConfig != null)
            {
                m_WWWSailingConfig.Dispose();
                m_WWWSailingConfig = null;
            }
            if (m_WWWEventConfig != null)
            {
                m_WWWEventConfig.Dispose();
                m_WWWEventConfig = null;
            }
            if (m_WWWBoatList != null)
            {
                m_WWWBoatList.Dispose();
                m_WWWBoatList = null;
            }
            if (m_WWWEventLandscape != null)
            {
                m_WWWEventLandscape.Dispose();
                m_WWWEventLandscape = null;
            }
            if (m_WWWEventLabels != null)
            {
                m_WWWEventLabels.Dispose();
                m_WWWEventLabels = null;
            }
            if (m_WWWReplayFile != null)
            {
                m_WWWReplayFile.Dispose();
                m_WWWReplayFile = null;
            }

            if (m_lWWWBoatFiles.Count > 0)
            {
                foreach (BoatFileRequest boatFileRequest in m_lWWWBoatFiles)
                {
                    boatFileRequest.m_WWWFileRequest.Dispose();
                    boatFileRequest.m_WWWFileRequest = null;
                    // free up to redownload
                    boatFileRequest.m_File.m_bIsLoading = false;
                }
                m_lWWWBoatFiles.Clear();
            }

            m_bLandscapeLoaded = false;
            m_bBoatsLoaded = false;
            m_bParsingReplay = false;

            // Thread.Interrupt only acts when the thread blocks in a wait, sleep or join, so the
            // parser is also told to stop, and m_bDone is cleared so a cancelled replay is not
            // finalized.
            m_ReplayParser.Stop();
            if (prepareThread != null)
            {
                prepareThread.Interrupt();
            }
            m_ReplayParser.m_bDone = false;

            // Reset after handling, so the cancel runs once per request.
            m_bStopAllDownloads = false;
        }
    }

    /// <summary>
    /// Only sets the stop flag; the cancelling itself is done in FixedUpdate.
    /// </summary>
    void OnApplicationQuit()
    {
        m_bStopAllDownloads = true;
    }
}
