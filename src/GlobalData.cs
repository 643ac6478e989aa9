/*
 * Holds app-wide state as static fields: asset bundles, event and boat lists, current boat size,
 * weather, line colors and the active race. Start waits for the permission config. Only after the
 * "permission config granted" message does it download the node config and the event and boat
 * lists, get the NodeJS client and create both bundle dictionaries. AddBoatObject builds a tracker
 * GameObject for m_Race, loads its model through EventData.m_SailingEvent and sizes a collider for
 * competitor boats. ClearAllData drops the race and the bundles, and the client is disconnected on
 * quit.
 */
using UnityEngine;
using System.Collections.Generic;
using Array = System.Array;
using SimpleJSON;

public class GlobalData : MonoBehaviour 
{
    public const string APP_NAME = "SAXT_PROD";
    public const string APP_NAME_SAILING = "SAILING_PROD";
    
    private NodeJSClient client = null;
    public static Dictionary<RaceData.TrackerType, AssetBundle> m_dicBoatBundles;
    public static Dictionary<string, AssetBundle> m_dicBundleHelper;
    public NodeConfig m_NodeConfig;

    public static List<SailingEvent> m_lEvents;
    public static List<BoatDefinition> m_lBoatDefs;

    public static float m_fCurrentBoatLength = 5.0f;
    public static float m_fCurrentBoatHeight = 5.0f;

    public static WeatherType m_eCurrentWeather = WeatherType.Clear;
    public static string m_sCurrentWeather = "Clear";
    public static int m_iCurrentTemperature = 0;
    public static int m_iCurrentHumidity = 0;

    //config with default color
	public static Color m_coLegLineColor = Color.white;
    public static Color m_coDistanceLineColor = Color.white;
	public static Color m_coGateLineColor = Color.white;
    public static Color m_coBuoyRoomColor = Color.yellow;
	public static Color m_coLayLineColor = new Color(1f, 0.5f, 0f);
	public static Color m_coDistanceColor = Color.green;
	public static Color m_coLeadLineColor = Color.cyan;

    public static Race m_Race = null;

    void Start()
    {
        //downloading permisions config
        Messenger.AddListener("permission config granted", OnConnectionPermissionGranted);
        // The listener is registered before the download starts, so the grant message cannot be
        // broadcast before anything listens for it.
        NetworkUtil.DownloadPermissionConfig();
    }

    private void OnConnectionPermissionGranted()
    {
        //downloading node config
        NetworkUtil.DownloadNodeConfig();

        NetworkUtil.DownloadEventList();
        NetworkUtil.DownloadBoatList();
        
        client = NodeJSClient.GetInstance(APP_NAME);
        // The dictionaries exist only from this point on. ClearAllData enumerates
        // m_dicBundleHelper and needs it to have been created here.
        m_dicBoatBundles = new Dictionary<RaceData.TrackerType, AssetBundle>();
        m_dicBundleHelper = new Dictionary<string, AssetBundle>();
    }

    /// <summary>
    /// Returns false and leaves result untouched when no race is set. Otherwise it replaces result
    /// with a new root holding a child named Geom, and the class model is loaded into that child.
    /// </summary>
    public static bool AddBoatObject(string strID, ref GameObject result, RaceData.TrackerType boatType)
    {
        if (m_Race != null)
        {
            result = new GameObject(strID);
            GameObject geom = new GameObject("Geom");
            geom.transform.parent = result.transform;
            result.tag = "Boat";

            if (boatType == RaceData.TrackerType.Competitor)
            {
                result.transform.parent = GameObject.Find("Tracker/Boats").transform;
            }
            else
            {
                result.transform.parent = GameObject.Find("Tracker/CourseBoats").transform;
            }

            result.AddComponent<CurrentBoatData>();

            // Takes four characters starting at index 2 of the competition code and uppercases
            // them, so a code of abcdefgh gives CDEF. The code must be at least six characters
            // long.
            string s_CompCode = m_Race.CompetitionProperties.Code.Substring(2, 4).ToUpper();

            switch (boatType)
            {
                case RaceData.TrackerType.Competitor:
                    EventData.m_SailingEvent.LoadClassObjectToParent(ref geom, s_CompCode);
                    break;
                case RaceData.TrackerType.Buoy:
                    EventData.m_SailingEvent.LoadClassObjectToParent(ref geom, "SACB_B");
                    break;
                case RaceData.TrackerType.Jury:
                    EventData.m_SailingEvent.LoadClassObjectToParent(ref geom, "SACB_J");
                    break;
                case RaceData.TrackerType.TimingScoring:
                    EventData.m_SailingEvent.LoadClassObjectToParent(ref geom, "SACB_T");
                    break;
                case RaceData.TrackerType.Committee:
                    EventData.m_SailingEvent.LoadClassObjectToParent(ref geom, "SACB_C");
                    break;
                // Undefined and any other type get no model, so Geom stays empty.
                case RaceData.TrackerType.Undefined:
                    break;
                default:
                    break;
            }

            if (boatType == RaceData.TrackerType.Competitor)
            {
                //adding boxcollider
                BoatBehaviour mBehaviour = geom.transform.FindChild("Boat").GetComponent<BoatBehaviour>();
                if (mBehaviour != null)
                {

                    BoxCollider col = geom.AddComponent<BoxCollider>();

                    // Mast height is added to hull height, so width 2, height 1, mast 8 and length
                    // 6 give a box of 2 by 9 by 6.
                    col.size = new Vector3(mBehaviour.m_fWidthOA
                                            , mBehaviour.m_fHeightOA + mBehaviour.m_fMastHeight
                                            , mBehaviour.m_fLengthOA);
                }
                else
                {
                    BoatBehaviourV2 mBehaviour2 = geom.transform.FindChild("Boat").GetComponent<BoatBehaviourV2>();
                    if (mBehaviour2 != null)
                    {

                        BoxCollider col = geom.AddComponent<BoxCollider>();

                        col.size = new Vector3(mBehaviour2.m_fWidthOA
                                                , mBehaviour2.m_fHeightOA + mBehaviour2.m_fMastHeight
                                                , mBehaviour2.m_fLengthOA);
                    }
                    else
                    {
                        BoxCollider col = geom.AddComponent<BoxCollider>();
                        Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
                        MeshFilter[] meshes = geom.GetComponentsInChildren<MeshFilter>();
                        foreach (MeshFilter mesh in meshes)
                        {
                            // The bounds start at zero size on the origin and the center is reset
                            // after each mesh, so the box stays centered on Geom. For example,
                            // mesh bounds from 0 to 4 on x give a size of 4 spanning -2 to 2.
                            bounds.Encapsulate(mesh.sharedMesh.bounds);
                            bounds.center = Vector3.zero;
                        }

                        col.size = bounds.size;
                        col.center = bounds.center;
                    }
                }
            }
            return true;
        }

        return false;
    }

    public static void ClearAllData()
    {
        m_Race = null;

        foreach (KeyValuePair<string, AssetBundle> entry in m_dicBundleHelper)
        {
            // Unload(false) frees the bundle but leaves objects already loaded from it in place.
            // Only bundles in the helper dictionary are unloaded; the boat dictionary is just
            // cleared.
            entry.Value.Unload(false);
        }

        m_dicBoatBundles.Clear();
        m_dicBundleHelper.Clear();
    }

    void OnApplicationQuit()
    {
        if (client != null)
            client.Disconnect();
    }
}
