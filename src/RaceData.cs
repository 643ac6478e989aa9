/*
 * Stores one race's tracking data in static lists and turns it into boat motion, GUI values and GL
 * overlays. The lists are race-wide frames with strictly rising times, per-tracker series kept
 * parallel to those frames, status and mark events, and mark courses. The feed calls AddTracker
 * and AddFrame, then SetTrackerData to fill the newest frame, and SetMark for course marks;
 * FinalizeReplay post-processes a loaded replay. SetCurrentTime chooses two neighbouring frames
 * and their blend weights, and every getter, Update and the Render methods read that shared
 * selection. Update eases boats toward their interpolated positions, refreshes GUI entries, labels
 * and camera zoom, and the Render methods issue GL immediate-mode draws.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Almost all state is static, so every instance shares one race; Start and Update fill
/// per-instance camera fields but work on the same static lists.
/// </summary>
public class RaceData : MonoBehaviour
{
  /// <summary>
  /// Only Competitor trackers enter the competitor list, ranking, labels and paths. RenderLeg draws
  /// buoy rooms only around Buoy trackers. Undefined is the default and also the fallback for a
  /// mark tracker ID that is empty or unknown.
  /// </summary>
  public enum TrackerType
  {
    Competitor,
    Buoy,
    Jury,
    TimingScoring,
    Committee,
    Undefined,
  };

  /// <summary>
  /// Stored per frame in Frame.eFlag; Update copies the current frame's value into m_eCurrentFlag.
  /// </summary>
  public enum RaceFlag
  {
    NONE,  // no flag
    AP,    // Answering Pennant
    APoH,  // Answering Pennant over H
    APoA,  // Answering Pennant over A
    APoP1, // Answering Pennant over P
    APoP2, // Answering Pennant singular H
    APoP3, // Answering Pennant singular A
    N,     // November
    NoH,   // November over H
    NoA,   // November over A    
    P,     // Preparatory signal flag
    I,     // India
    Z,     // Zulu
    IZ,    // India Zulu
    Black, // Black
    X,     // X-Ray
    FistSub, // First subses.
    S,     // Sierra
    //Auxillary signal
    C,     // Code Flag C
  };

  /// <summary>
  /// One race-wide sample. AddFrame stores fTime relative to the first frame's time, so the first
  /// frame sits at 0 and the list rises strictly.
  /// </summary>
  class Frame
  {
    public float fTime;  // Time in seconds
    public float fRacetime; // Racetime in seconds
    public int iRaceStatus; // race status (0-not started, 1-sequencing, etc)
    public float fDistanceToMark; // distance to the top
    public int iNextMark; // next mark of the course to reach
    public float fWindDirection; // wind direction
    public float fWindSpeed; // wind speed in kn
    public string sCurrentWeather; // current weather
    public int iCurrentTemperature; // current temperature
    public int iCurrentHumidity; // current humidity
    public float fRefLat; // reference latitude
    public float fRefLon; // reference longitude
    public RaceFlag eFlag; // flag
  }

  /// <summary>
  /// AddFrame records one of these whenever the next mark increases or the race status changes.
  /// iFrame is the index of the frame that triggered it, while fTime is the raw time passed to
  /// AddFrame rather than the frame-relative one.
  /// </summary>
  class RaceEvent
  {
    public float fTime;
    public int iFrame;
    public int iRaceStatus;
    public float fDistanceToMark;
    public int iNextMark;

    public RaceEvent(float time,
                     int frame,
                     int status,
                     float distance,
                     int next)
    {
      fTime = time;
      iFrame = frame;
      iRaceStatus = status;
      fDistanceToMark = distance;
      iNextMark = next;
    }
  }

  /// <summary>
  /// Every List below is parallel to m_lFrames, so index i holds this tracker's value at frame i.
  /// AddTracker pads a new tracker with one default per existing frame, and AddFrame appends a
  /// default to every tracker, so the lengths stay equal. Padded validity slots hold 255.
  /// SetTrackerData overwrites only the newest slot.
  /// </summary>
  class Tracker
  {
    // Basic properties
    public string			sID = string.Empty; // the tracker ID, must be a valid MAC address
    public TrackerType		eType = TrackerType.Undefined; // indicates if the tracker is a competitor or a race management team member
    public string			sNation = string.Empty; // nation code
    public string			sName = string.Empty; // competitor name
    public bool             bShowLabel = true;
    // Continous parameters
    public List<int>		iValid = new List<int>(); // if the GPS position is invalid
    public List<Vector3>	v3Position = new List<Vector3>(); // the boat position
    public List<float>		fSpeed = new List<float>(); // the boat's speed
    public List<int>		iNextMark = new List<int>(); // the boat's next mark, linked to the race course
    public List<float>		fDistanceToLeader = new List<float>(); // the boat's distance to race leader
    public List<float>		fDistanceToMark = new List<float>(); // the boat's distance to next mark
    public List<int>		iRank = new List<int>(); // the boat's current rank
    public List<string>		sBoatStatus = new List<string>(); // the boat's status, does not happen as long as finished, redress, etc is not set

    // RT parameters
    public Color			coColor = new Color(); // color of the boat and displayed information
    /// <summary>
    /// Overwritten from the class properties when the label is first created; Update then uses it
    /// as the label's local height above the boat.
    /// </summary>
    public float			fBoatHeight = 10f; // height of the label above the boat

    // Reference to the boat object
    public GameObject		goObject = null; // the boat object
    public GameObject		goLabel = null; // the label object
    public Script_Label		labelScript = null; // the label script
    /// <summary>
    /// Taken from the boat object after GlobalData.AddBoatObject creates it. Update writes
    /// interpolated values into it, and RenderCompare reads next mark and distances back from it.
    /// </summary>
    public CurrentBoatData	m_InterchangeData = null;

    public RenderTexture	tMainTexture = null; // render texture used for the boat
    public RenderTexture	tLabelTexture = null; // render texture used for the label

    /// <summary>
    /// Filled in AddTracker and refreshed by Update for competitors each frame; RenderPaths and
    /// RenderSelection read its rank and selection flag.
    /// </summary>
    public CompetitorList.GUIEntry m_GUIEntry = new CompetitorList.GUIEntry();
    /// <summary>
    /// Added once in Update when a competitor's boat object is first processed; RenderTrails
    /// renders each one that is set.
    /// </summary>
    public BowWave			bwTrail = null;
  }

  /// <summary>
  /// A course mark defined by one or two trackers. When sTracker_2 is empty, ResolveMarkPositions
  /// places the mark on tracker 1 alone.
  /// </summary>
  class Mark
  {
    public int iMarkID;
    public string sMarkName;
    public string sTracker_1;
    public string sTracker_2;
    public int iMarkType;
  }

  /// <summary>
  /// A mark list that Validate keeps in rising iMarkID order. fTime is the race time from which
  /// SetCurrentTime selects this course.
  /// </summary>
  class Course
  {
    public float fTime;
    public List<Mark> lMarks = new List<Mark>();

    /// <summary>
    /// Scans from the end for the first neighbouring pair whose IDs do not increase, removes the
    /// earlier mark of that pair and stops. Example: IDs [0,1,5,3] give i=3 with 5&gt;=3, so index
    /// 2 is removed and [0,1,3] remains; the newest mark displaces the out-of-order one before it.
    /// </summary>
    public void Validate()
    {
      bool run = false;
      do
      {
        for (int i = lMarks.Count - 1; i > 0; --i)
        {
          if (lMarks[i - 1].iMarkID >= lMarks[i].iMarkID)
          {
            lMarks.RemoveAt(i - 1);
            break;
          }
        }
      }
      while (run);
    }
  }

  /// <summary>
  /// Sorted by strictly rising fTime, because AddFrame drops any frame that is not later than the
  /// last one.
  /// </summary>
  static private List<Frame> m_lFrames = new List<Frame> (); // the race data
  static private List<Tracker> m_lTrackers = new List<Tracker> (); // the tracker data
  /// <summary>
  /// Status and next-mark transitions. FinalizeReplay trims this list and takes m_fStartOffset from
  /// its first entry.
  /// </summary>
  static private List<RaceEvent> m_lEvents = new List<RaceEvent>();
  /// <summary>
  /// Walked by time in SetCurrentTime. SetMark creates the first course at time 0 and always edits
  /// the last course in the list.
  /// </summary>
  static private List<Course> m_lCourses = new List<Course>(); // the course

  static private string m_sRSC = string.Empty; //represents a unique race id. Starts with Characters R,S,C. Consists of country code (AUT etc.) and 3 digit number (001-999) and a boat class abbreviation (KA2-KA5)  
  static public bool m_bLiveMode = false;
  static public string m_sShowLabelID = string.Empty;

  // Weather string
  static public string m_sWeather; // A current weather string
  static public float m_fTemperature; // Temperature in C
  static public float m_fHumidity; // Humidity in Rh%
  // Working variables
  static public float m_fCurrentTime = 0f; // the time where the race currently is at
  static private int m_iCurrentCourse = 0; // the course we are currently on
  /// <summary>
  /// FinalizeReplay sets this to ten seconds before the first kept event. It stays 0 when that
  /// value is not positive or when fewer than two events remain.
  /// </summary>
  static public float m_fStartOffset = 0f;
  /// <summary>
  /// Holds the raw time of the first frame once AddFrame has run.
  /// </summary>
  static public float m_fReferenceTime = -1f; // our zero time

  // Result values
  static public float m_fWindSpeed;
  /// <summary>
  /// Whole-degree value copied each Update from the current frame. It is separate from
  /// m_fTemperature, which only SetWeather sets.
  /// </summary>
  static public float m_fCurrentTemperature;
  static public float m_fCurrentHumidity;
  static public float m_fWindDir;

  // Working values
  static public RaceFlag m_eCurrentFlag = RaceFlag.NONE;
  /// <summary>
  /// Set by SetCurrentTime to the next index minus one, clamped at 0. Discrete values such as rank,
  /// status and next mark are read from this frame without blending.
  /// </summary>
  static public int m_iCurrentTimeFrame = 0; // current frame number
  static public int m_iNextTimeFrame = 0; // next time frame number
  /// <summary>
  /// Paired with the next weight for a linear blend between the two frames. Example: midway between
  /// two frames both weights are 0.5; when both indices coincide the weights are 0 and 1.
  /// </summary>
  static public float m_fPrevTimeWeight = 0f; // shift current frame
  static public float m_fNextTimeWeight = 1f; // shift current frame
  /// <summary>
  /// Overwritten from the class properties each time a label is created. It scales buoy rooms and
  /// selection spots.
  /// </summary>
  static public float m_fBoatLength = 5f; // boat length of the current class

  /// <summary>
  /// Cleared only by ClearAllData; until it is set, positions are converted against latitude and
  /// longitude 0.
  /// </summary>
  static private bool m_bReferenceSet = false; // set GPS reference once
  static private float m_fRefLatitude = 0f; // reference latitude
  static private float m_fRefLongitude = 0f; // reference longitude

  // Readability
  private int betweenRacetime;
  private int timehelper;
  /// <summary>
  /// Update moves this object to the centre of the bounding box of the followed boats.
  /// </summary>
  static private GameObject m_goTop3 = null;
  /// <summary>
  /// Update resets this to null each frame and then sets it to the boat whose interpolated rank is
  /// 1. RenderLeaderline draws nothing while it is null.
  /// </summary>
  static private GameObject m_goLeader = null;
  /// <summary>
  /// True while following is off, so the first follow frame jumps straight to the centre before
  /// smoothing takes over.
  /// </summary>
  static private bool m_bDirectTopSet = true;

  // Race data members
  static public string m_sRacetime = string.Empty;
  /// <summary>
  /// Copied from the current frame each Update.
  /// </summary>
  static public int m_iRaceStatus = 0;
  /// <summary>
  /// Set by Update from the rank-1 boat: true when its next mark is 255, false otherwise. It is
  /// left unchanged on frames where no boat has rank 1.
  /// </summary>
  static public bool m_bFinish = false;

  // Ref cams
  private Camera m_cMainCamera = null;
  private Camera m_camBoatTexture = null;
  /// <summary>
  /// Found in Start. RenderLabelTextures points it at one tracker's label texture per call.
  /// </summary>
  private Camera m_camLabelTexture = null;
  private int m_iRenderBoatTexID = 0;
  /// <summary>
  /// Round-robin index of the tracker whose label RenderLabelTextures fills next.
  /// </summary>
  private int m_iRenderBoatLabelID = 0;
  /// <summary>
  /// Time.time at which the two-second mark-visibility pass in Update runs next.
  /// </summary>
  private float m_fTime = 0f;
  private bool m_bStartClock = true;

  // Boat colors
  static public Color[] m_coBoatColors = new Color[] { Color.red, Color.white, Color.yellow,
                                                       Color.blue, Color.green, Color.cyan,
                                                       Color.magenta, };
  /// <summary>
  /// Latch that makes the start horn sound once when the condition in Update becomes true, rather
  /// than on every frame it holds.
  /// </summary>
  static bool m_bBlowHorn = false;
  static public string msg = "0";

  //Multiple Boats
  static private Dictionary<string, Texture> m_DicCountryFlags = new Dictionary<string, Texture>();

  // Boat trails
  static private Dictionary<string, Material> m_DicTrailLines = new Dictionary<string, Material>();

  // Geometry stuff
  public static Vector3 m_v3LegLineCenter = new Vector3(0f, 0f, 0f); // center of the current leg
  /// <summary>
  /// RenderLeg sets this to the current leg length, but only when the leg is shorter than 5000.
  /// </summary>
  public static float m_fCourseWidth = 0f; // course width
  public static int m_iPathMode = 0; // Visualize paths in different modes
  /// <summary>
  /// RenderLeg moves this point 1% per call toward the first mark on the start leg, or otherwise
  /// toward the leg's last mark.
  /// </summary>
  static private Vector3 m_v3StartFinishLookAt = Vector3.zero;

  // GUI elements
  static private GameObject m_goM1; // Mark 1 label
  static private GameObject m_goM2; // Mark 2 label
  static private GameObject m_goDistance; // Distance label
  /// <summary>
  /// Countdown in seconds. The compare distance text is rewritten only after it drops below zero
  /// and is then reset to 1, so the text changes about once per second.
  /// </summary>
  static private float m_fCompareUpdate = 0f;

  // GUI Textures
  static private Material m_MaterialCourse = null;
  static private Material m_MaterialLegLine = null;
  static private Material m_MaterialGateLine = null;
  static private Material m_MaterialLeadLine = null;
  static private Material m_MaterialSpot = null;
  static private Material m_MaterialBoatTrail = null;

  
  /// <summary>
  /// Resolves scene objects by path and loads overlay materials from Resources. The Render methods
  /// call SetPass on m_MaterialCourse and m_MaterialSpot, so those resources must load here.
  /// </summary>
  void Start ()
  { 
    // Get race start GameObject
    m_goTop3 = GameObject.Find("Tracker/Boats/Top_3");

    m_goM1 = GameObject.Find("Tracker/CourseBoats/Mark_ID1");
    m_goM2 = GameObject.Find("Tracker/CourseBoats/Mark_ID2");
    m_goDistance = GameObject.Find("Tracker/CourseBoats/DistanceTXT");

    // Render Stuff
    m_camLabelTexture = GameObject.Find("Texturing/TexCamLabel").camera;
    m_MaterialCourse = (Material)Resources.Load("CourseMaterial");
    m_MaterialSpot = (Material)Resources.Load("SpotMaterial");
    m_MaterialLegLine = (Material)Resources.Load("Mat_LegLine");
    m_MaterialGateLine = (Material)Resources.Load("Mat_GateLine");
    m_MaterialLeadLine = (Material)Resources.Load("Mat_LeadLine");
    m_MaterialBoatTrail = (Material)Resources.Load("Mat_BoatTrail");
  }

  /// <summary>
  /// Resets the static race store before a new race is loaded. Label render textures are released
  /// before the tracker list that holds them is cleared. The flag and trail-material caches are
  /// kept.
  /// </summary>
  static public void ClearAllData()
  {
    // Reset race timing variables
    m_fCurrentTime = 0f;
    m_fStartOffset = 0f;
    m_fReferenceTime = -1f;

    // Release the label render textures, then clear all data vectors
    foreach (Tracker t in m_lTrackers)
    {
      if (t.tLabelTexture != null)
        t.tLabelTexture.Release();
    }
    m_lFrames.Clear();
    m_lTrackers.Clear();
    m_lCourses.Clear();
    m_lEvents.Clear();

    // Reset race specific values
    m_sRSC = string.Empty;
    m_sWeather = string.Empty;
    m_fTemperature = 0f;
    m_fHumidity = 50f;
    m_fWindSpeed = 0f;
    m_fTemperature = 0f;
    m_fHumidity = 0f;
    m_sWeather = string.Empty;

    // Reset latitude, longitude tracking
    m_bReferenceSet = false;
    m_fRefLatitude = 0f;
    m_fRefLongitude = 0f;

    // Reset working values
    m_iCurrentCourse = 0;
    m_iCurrentTimeFrame = 0;
    m_iNextTimeFrame = 0;
    m_eCurrentFlag = RaceFlag.NONE;
  }

  /// <summary>
  /// Only SetMark reads live mode; when it is on, SetMark moves the current course to the newest
  /// one.
  /// </summary>
  static public void SetLiveMode(bool enable)
  {
    m_bLiveMode = enable;
  }

  static public bool GetLiveMode()
  {
    return m_bLiveMode;
  }

  /// <summary>
  /// Chooses the two frames around t and their blend weights, then the course valid at t. Every
  /// getter and the Render methods read these shared indices, so SetCurrentTime must run before
  /// them for a new time.
  /// </summary>
  static public void SetCurrentTime(float t)
  {
    // Safe time t
    m_fCurrentTime = t;

    // Not enough data, keep current and next time frame, else identify both
    if (m_lFrames.Count < 2)
    {
      m_iCurrentTimeFrame = 0;
      m_iNextTimeFrame = 0;
    }
    else
    {
      // Try to go forward and back to locate the correct number
      int i = m_iNextTimeFrame;
      // The search starts from the previous next-frame index, so steady playback moves only a step
      // or two. Example: frame times 0, 2, 4 and t=3 from index 0 run forward to i=2, where the
      // loop stops because i has reached the last frame.
      bool bMovedForward = false;

      // Identify next forward frame
      while (i < m_lFrames.Count - 1 && t > m_lFrames[i].fTime)
      {
        ++i;
        bMovedForward = true;
      }

      // If we did not move forward, try backward direction
      if (!bMovedForward)
      {
        // Moves back while the previous frame is not earlier than t. Example: from i=2 with times
        // 0, 2, 4 and t=1 the loop stops at i=1, so the frames are 0 and 1.
        while (i > 0 && t <= m_lFrames[i - 1].fTime)
        {
          --i;
        }
      }

      // Safe time frame indices
      m_iNextTimeFrame = i;
      // A t before the first frame leaves i at 0, so both indices are 0 and the weights become 0
      // and 1.
      m_iCurrentTimeFrame = Math.Max(0, i - 1);

      // Evaluate weights for interpolation
      if (m_iCurrentTimeFrame < m_iNextTimeFrame)
      {
        // Share of the current frame is (next time − t) / span. Example: times 2 and 4 with t=3
        // give 0.5; t=2 gives 1.
        m_fPrevTimeWeight = (m_lFrames[m_iNextTimeFrame].fTime - m_fCurrentTime) /
                            (m_lFrames[m_iNextTimeFrame].fTime - m_lFrames[m_iCurrentTimeFrame].fTime);
        // Clamped at zero, so a t before the current frame puts the whole weight on that frame.
        m_fNextTimeWeight = Math.Max(0f, 1f - m_fPrevTimeWeight);
      }
      else
      {
        m_fPrevTimeWeight = 0f;
        m_fNextTimeWeight = 1f;
      }
    }

    // Course selection mirrors the frame search: it steps back while t is before the course's
    // start, otherwise it steps forward while t is past it.
    if (m_lCourses.Count > 0)
    {
      if (t < m_lCourses[m_iCurrentCourse].fTime)
      {
        // Stops at course 0 even when t is earlier than its start.
        while (m_iCurrentCourse > 0 && t < m_lCourses[m_iCurrentCourse].fTime)
        {
          --m_iCurrentCourse;
        }
      }
      else 
      {
        while (m_iCurrentCourse < (m_lCourses.Count - 1) && t > m_lCourses[m_iCurrentCourse].fTime)
        {
          ++m_iCurrentCourse;
        }

        // Steps back only where the forward loop overshot by one course, never below 0, so a t
        // past the last course's start keeps the last course.
        if (t < m_lCourses[m_iCurrentCourse].fTime)
          m_iCurrentCourse = Math.Max(0, m_iCurrentCourse - 1);
      }
    }
  }

  static public float GetCurrentTime()
  {
    return m_fCurrentTime;
  }

  /// <summary>
  /// Frame times are relative to the first frame, so this is the recorded span in seconds; it is 0
  /// when there are no frames.
  /// </summary>
  static public float GetMaximumTime()
  {
    if (m_lFrames.Count > 0)
    {
      return m_lFrames[m_lFrames.Count - 1].fTime;
    }

    return 0f;
  }

  static public void SetRaceCode(string sRSC)
  {
    m_sRSC = sRSC;
  }

  static public void SetWeather(string sWeather, float fTemperature, float fHumidity)
  {
    m_sWeather = sWeather;
    m_fTemperature = fTemperature;
    m_fHumidity = fHumidity;
  }

  /// <summary>
  /// Adds a tracker or, for a known ID, updates the existing one in place and discards the tracker
  /// built here. A new tracker's colour cycles by insertion order through the seven palette
  /// entries, so the eighth tracker is red again. Its series are padded to the current frame count.
  /// </summary>
  static public void AddTracker(string sID, TrackerType eType, string sNation, string sName)
  {
    Tracker t = new Tracker();
    t.sID = sID;
    t.eType = eType;
    t.sNation = sNation;
    t.sName = sName;
    // Set boat and label color
    t.coColor = m_coBoatColors[(m_lTrackers.Count % 7)];

    // Add new GUIEntry
    t.m_GUIEntry.m_sID = sID;
    t.m_GUIEntry.m_sName = sName;
    // Nation stays empty here; Update sees that it differs from sNation and then loads the flag.
    t.m_GUIEntry.m_sNation = string.Empty;
    t.m_GUIEntry.m_eType = eType;
    t.m_GUIEntry.m_cCurrentColor = t.coColor;
    t.m_GUIEntry.m_iCurrentRank = 0;
    t.m_GUIEntry.m_iCurrentDistToLeader = 0;
    t.m_GUIEntry.m_texFlag = null;

    bool bFound = false;

    // Search tracker
    for (int i = 0; i < m_lTrackers.Count && !bFound; ++i)
    {
      // The first tracker whose ID compares equal is updated, and the loop stops there.
      if (m_lTrackers[i].sID.CompareTo(sID) == 0)
      {
        m_lTrackers[i].eType = eType;

        // An empty nation or name does not overwrite a known value, so partial updates keep
        // earlier data.
        if (sNation.Length > 0)
          m_lTrackers[i].sNation = sNation;

        if (sName.Length > 0)
          m_lTrackers[i].sName = sName;

        //Apply values to the listed GUI entry; its nation and flag follow in Update
        m_lTrackers[i].m_GUIEntry.m_sName = m_lTrackers[i].sName;
        m_lTrackers[i].m_GUIEntry.m_eType = eType;

        // Found tracker
        bFound = true;
      }
    }
    // Ensure tracker
    if (!bFound)
    {
      // Insert frames
      for (int i = 0; i < m_lFrames.Count; ++i)
      {
        // 255 marks a padded slot; Update shows no status for it.
        t.iValid.Add(255);
        t.v3Position.Add(new Vector3(0, 0, 0));
        t.fSpeed.Add(0);
        t.iNextMark.Add(0);
        t.fDistanceToLeader.Add(0);
        t.fDistanceToMark.Add(0);
        t.iRank.Add(0);
        t.sBoatStatus.Add(string.Empty);
      }
      
      // Only competitors are registered with CompetitorList; other types are stored but not
      // listed.
      if (t.eType == TrackerType.Competitor)
      {
        //Add competitor to list
        CompetitorList.RegisterTracker(t.m_GUIEntry);
      }

      // Add tracker
      m_lTrackers.Add(t);
    }
  }

  /// <summary>
  /// Appends a race-wide sample and gives every tracker an empty slot for it, which SetTrackerData
  /// then fills. A frame whose time is not later than the last frame is dropped entirely, and no
  /// tracker slots or events are added for it.
  /// </summary>
  static public void AddFrame(float fTime,
                              float fRacetime,
                              int iRaceStatus,
                              float fDistanceToMark,
                              int iNextMark,
                              float fWindDirection,
                              float fWindSpeed,
                              string sCurrentWeather, 
                              int iCurrentTemperature, 
                              int iCurrentHumidity, 
                              float fRefLat,
                              float fRefLon,
                              RaceFlag flag)
  {
    // The first frame defines time zero, and later frame times are stored as offsets from it.
    if (m_lFrames.Count == 0)
    {
      // Reference time - the time of the first frame
      m_fReferenceTime = fTime;
    }

    Frame f = new Frame();
    f.fTime = fTime - m_fReferenceTime;
    f.fRacetime = fRacetime;
    f.iRaceStatus = iRaceStatus;
    f.fDistanceToMark = fDistanceToMark;
    f.iNextMark = iNextMark;
    f.fWindDirection = fWindDirection;
    f.fWindSpeed = fWindSpeed;
    f.sCurrentWeather = sCurrentWeather;
    f.iCurrentHumidity = iCurrentHumidity;
    f.iCurrentTemperature = iCurrentTemperature;
    f.fRefLat = fRefLat;
    f.fRefLon = fRefLon;
    f.eFlag = flag;

    bool bAppend = m_lFrames.Count == 0;

    // Check frame order if not empty
    if (!bAppend)
    {
      // Only strictly later frames are kept. Example: with reference 1000 and the last frame at 4,
      // a raw time of 1004 is dropped and 1005 is appended as 5.
      bAppend = m_lFrames[m_lFrames.Count - 1].fTime < (fTime - m_fReferenceTime);
    }

    if (bAppend)
    {
      m_lFrames.Add(f);

      // Append default values to all trackers
      for (int i = 0; i < m_lTrackers.Count; ++i)
      {
        m_lTrackers[i].iValid.Add(255);
        m_lTrackers[i].v3Position.Add(new Vector3(0, 0, 0));
        m_lTrackers[i].fSpeed.Add(0);
        m_lTrackers[i].iNextMark.Add(0);
        m_lTrackers[i].fDistanceToLeader.Add(0);
        m_lTrackers[i].fDistanceToMark.Add(0);
        m_lTrackers[i].iRank.Add(0);
        m_lTrackers[i].sBoatStatus.Add(string.Empty);
      }

      // The first appended frame always starts an event.
      bool bAppendEvent = m_lEvents.Count == 0;

      if (m_lEvents.Count > 0)
      {
        // An event is added when the next mark rises or the status changes in either direction; a
        // falling next mark alone adds none.
        bAppendEvent = (m_lEvents[m_lEvents.Count - 1].iNextMark < iNextMark ||
          (m_lEvents[m_lEvents.Count - 1].iRaceStatus != iRaceStatus));
      }

      if (bAppendEvent)
      {
        // m_lFrames.Count - 1 is the index of the frame just appended.
        m_lEvents.Add(new RaceEvent(fTime, m_lFrames.Count - 1, iRaceStatus, fDistanceToMark, iNextMark));
      }
    }
  }

  /// <summary>
  /// Writes one tracker's sample into the newest frame's slot, so it belongs after the AddFrame for
  /// that time. It returns false for an unknown ID and stores nothing.
  /// </summary>
  static public bool SetTrackerData(string sID,
                                    int iValid,
                                    float fLatitude,
                                    float fLongitude,
                                    float fOrientation,
                                    float fSpeed,
                                    int iNextMark,
                                    float fDistanceToLeader,
                                    float fDistanceToMark,
                                    int iRank,
                                    string sBoatStatus,
                                    float fRefLat,
                                    float fRefLon)
  {
    for (int t = 0; t < m_lTrackers.Count; ++t)
    {
      if (m_lTrackers[t].sID.CompareTo(sID) == 0)
      {
        if (!m_bReferenceSet)
        {
          // A zero latitude or longitude counts as no fix. The reference is therefore taken from
          // the first update where both are non-zero, and it is shared with
          // Landscape_Position_Script so the scenery uses the same origin.
          if (fLatitude != 0f && fLongitude != 0f)
          {
            m_fRefLatitude = fLatitude;
            m_fRefLongitude = fLongitude;

            Landscape_Position_Script.m_fReferenceLatitude = fLatitude;
            Landscape_Position_Script.m_fReferenceLongitude = fLongitude;

            m_bReferenceSet = true;
          }
        }

        // Convert lat/long to kartesian
        float x, z;
        // Until the reference is set, this converts against latitude and longitude 0.
        GeodeticToKartesian(m_fRefLatitude, m_fRefLongitude, fLatitude, fLongitude, out x, out z);

        // Set values to the last frame
        int iF = m_lFrames.Count - 1;
        // Only the newest frame is written; older frames keep what they hold, including padded
        // defaults.
        m_lTrackers[t].iValid[iF] = iValid;
        m_lTrackers[t].v3Position[iF] = new Vector3(x, 0f, z);
        m_lTrackers[t].fSpeed[iF] = fSpeed;
        m_lTrackers[t].iNextMark[iF] = iNextMark;
        m_lTrackers[t].fDistanceToLeader[iF] = fDistanceToLeader;
        m_lTrackers[t].fDistanceToMark[iF] = fDistanceToMark;
        m_lTrackers[t].iRank[iF] = iRank;
        m_lTrackers[t].sBoatStatus[iF] = sBoatStatus;

        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Adds a mark to the newest course or updates it by ID, then lets Validate restore rising ID
  /// order. This method creates the first course at time 0 when none exists.
  /// </summary>
  static public void SetMark(string sMarkName, int iMarkID, string sTracker_1, string sTracker_2, int iMarkType)
  {
    // If course not exists, create it
    if (m_lCourses.Count == 0)
    {
      m_lCourses.Add(new Course());
      m_lCourses[0].fTime = 0f;
    }

    // If we are live and course ended, update current course
    if (m_lFrames.Count > 0)
    {
      // In live mode, once frames have passed the newest course's start time, the current course
      // jumps to the newest course.
      if (m_lCourses[m_lCourses.Count - 1].fTime < m_lFrames[m_lFrames.Count - 1].fTime && m_bLiveMode)
      {
        m_iCurrentCourse = m_lCourses.Count - 1;
      }
    }

    bool bFound = false;

    for (int i = 0; i < m_lCourses[m_lCourses.Count - 1].lMarks.Count && !bFound; ++i)
    {
      if (m_lCourses[m_lCourses.Count - 1].lMarks[i].iMarkID == iMarkID)
      {
        m_lCourses[m_lCourses.Count - 1].lMarks[i].sMarkName = sMarkName;
        m_lCourses[m_lCourses.Count - 1].lMarks[i].iMarkType = iMarkType;
        m_lCourses[m_lCourses.Count - 1].lMarks[i].sTracker_1 = sTracker_1;
        m_lCourses[m_lCourses.Count - 1].lMarks[i].sTracker_2 = sTracker_2;

        bFound = true;
      }
    }

    if (!bFound)
    {
      Mark m = new Mark();
      m.sMarkName = sMarkName;
      m.iMarkID = iMarkID;
      m.iMarkType = iMarkType;
      m.sTracker_1 = sTracker_1;
      m.sTracker_2 = sTracker_2;

      // The insert index is iMarkID clamped to the list size. Example: with two marks, ID 5 goes
      // to index 2. Validate then removes predecessors that break the rising order.
      m_lCourses[m_lCourses.Count - 1].lMarks.Insert(Math.Max(0, Math.Min(m_lCourses[m_lCourses.Count - 1].lMarks.Count,
                                                                               iMarkID)), m);
    }

    // Now validate the markorder, take last in a sequence of identical markIDs
    m_lCourses[m_lCourses.Count - 1].Validate();
  }

  private string GetRaceRSC()
  {
    return m_sRSC;
  }

  private void GetWeather(ref string sWeather, ref float fTemperature, ref float fHumidity)
  {
    sWeather = m_sWeather;
    fTemperature = m_fTemperature;
    fHumidity = m_fHumidity;
  }

  /// <summary>
  /// Looks up type, nation and name by ID and leaves the refs untouched when the ID is empty or
  /// unmatched. ResolveMarkPositions uses the returned type to decide on buoy rooms.
  /// </summary>
  private bool GetTracker(string sID, ref TrackerType eType, ref string sNation, ref string sName)
  {
    if (sID.Length == 0)
      return false;

    for (int t = 0; t < m_lTrackers.Count; ++t)
    {
      if (m_lTrackers[t].sID.CompareTo(sID) == 0)
      {
        eType = m_lTrackers[t].eType;
        sNation = m_lTrackers[t].sNation;
        sName = m_lTrackers[t].sName;

        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Continuous values are blended between the two frames SetCurrentTime chose. Status, next mark,
  /// weather, temperature, humidity and reference come from the current frame alone. Returns false
  /// without frames and leaves every ref untouched.
  /// </summary>
  static public bool GetCurrentFrame(ref float fTime,
                                     ref float fRacetime,
                                     ref int iRaceStatus,
                                     ref float fDistanceToMark,
                                     ref int iNextMark,
                                     ref float fWindDirection,
                                     ref float fWindSpeed,
                                     ref int iTemperatur,
                                     ref int iHumidity,
                                     ref string sWeather,
                                     ref float fRefLat,
                                     ref float fRefLon)
  {
    if (m_lFrames.Count > 0)
    {
      fTime = m_fCurrentTime;
      fRacetime = m_lFrames[m_iCurrentTimeFrame].fRacetime * m_fPrevTimeWeight +
        m_lFrames[m_iNextTimeFrame].fRacetime * m_fNextTimeWeight;
      iRaceStatus = m_lFrames[m_iCurrentTimeFrame].iRaceStatus;
      fDistanceToMark = m_lFrames[m_iCurrentTimeFrame].fDistanceToMark * m_fPrevTimeWeight +
        m_lFrames[m_iNextTimeFrame].fDistanceToMark * m_fNextTimeWeight;
      iNextMark = m_lFrames[m_iCurrentTimeFrame].iNextMark;
      fWindDirection = m_lFrames[m_iCurrentTimeFrame].fWindDirection * m_fPrevTimeWeight +
        m_lFrames[m_iNextTimeFrame].fWindDirection * m_fNextTimeWeight;
      fWindSpeed = m_lFrames[m_iCurrentTimeFrame].fWindSpeed * m_fPrevTimeWeight +
        m_lFrames[m_iNextTimeFrame].fWindSpeed * m_fNextTimeWeight;
      iTemperatur = m_lFrames[m_iCurrentTimeFrame].iCurrentTemperature;
      iHumidity = m_lFrames[m_iCurrentTimeFrame].iCurrentHumidity;
      sWeather = m_lFrames[m_iCurrentTimeFrame].sCurrentWeather;
      fRefLat = m_lFrames[m_iCurrentTimeFrame].fRefLat;
      fRefLon = m_lFrames[m_iCurrentTimeFrame].fRefLon;
      return true;
    }

    return false;
  }

  /// <summary>
  /// Finds the tracker by ID and delegates to the Tracker overload. It returns false when there are
  /// no frames or no such ID, and x and z then keep the caller's values.
  /// </summary>
  private bool GetTrackerData(string sID,
                              ref float x,
                              ref float z,
                              ref float fSpeed,
                              ref int iNextMark,
                              ref float fDistanceToLeader,
                              ref float fDistanceToMark,
                              ref int iRank,
                              ref string sBoatStatus)
  {
    if (m_lFrames.Count > 0)
    {
      for (int t = 0; t < m_lTrackers.Count; ++t)
      {
        if (m_lTrackers[t].sID.CompareTo(sID) == 0)
        {
          // Use bypass function
          GetTrackerData(m_lTrackers[t], ref x, ref z, ref fSpeed, ref iNextMark, ref fDistanceToLeader,
            ref fDistanceToMark, ref iRank, ref sBoatStatus);

          return true;
        }
      }
    }

    return false;
  }

  /// <summary>
  /// Position uses Lerp with the next-frame weight, which equals the weighted sum used for speed
  /// and distances whenever the two weights add up to 1. Next mark, rank and status come from the
  /// current frame.
  /// </summary>
  private void GetTrackerData(Tracker tracker,
                              ref float x,
                              ref float z,
                              ref float fSpeed,
                              ref int iNextMark,
                              ref float fDistanceToLeader,
                              ref float fDistanceToMark,
                              ref int iRank,
                              ref string sBoatStatus)
  {
    if (m_lFrames.Count > 0)
    {
      Vector3 vCurrentPosition = tracker.v3Position[m_iCurrentTimeFrame];
      Vector3 vNextPosition = tracker.v3Position[m_iNextTimeFrame];

      x = Mathf.Lerp(vCurrentPosition.x, vNextPosition.x, m_fNextTimeWeight);
      z = Mathf.Lerp(vCurrentPosition.z, vNextPosition.z, m_fNextTimeWeight);

      fSpeed = tracker.fSpeed[m_iCurrentTimeFrame] * m_fPrevTimeWeight +
      tracker.fSpeed[m_iNextTimeFrame] * m_fNextTimeWeight;
      fDistanceToLeader = tracker.fDistanceToLeader[m_iCurrentTimeFrame] * m_fPrevTimeWeight +
      tracker.fDistanceToLeader[m_iNextTimeFrame] * m_fNextTimeWeight;
      fDistanceToMark = tracker.fDistanceToMark[m_iCurrentTimeFrame] * m_fPrevTimeWeight +
      tracker.fDistanceToMark[m_iNextTimeFrame] * m_fNextTimeWeight;

      iNextMark = tracker.iNextMark[m_iCurrentTimeFrame];
      iRank = tracker.iRank[m_iCurrentTimeFrame];
      sBoatStatus = tracker.sBoatStatus[m_iCurrentTimeFrame];
    }
  }

  /// <summary>
  /// Counts the marks of the course SetCurrentTime selected, which is not necessarily the newest
  /// course.
  /// </summary>
  static public int GetMarkCount()
  {
    if (m_lCourses.Count > 0)
    {
      return m_lCourses[m_iCurrentCourse].lMarks.Count;
    }

    return 0;
  }

  static public int GetRaceEventCount()
  {
    return m_lEvents.Count;
  }

  /// <summary>
  /// Returns false for an index outside the list and leaves the refs untouched.
  /// </summary>
  static public bool GetRaceEvent(int i,
                                  ref float time,
                                  ref int status,
                                  ref float distance,
                                  ref int next)
  {
    if (i >= 0 && i < m_lEvents.Count)
    {
      time = m_lEvents[i].fTime;
      status = m_lEvents[i].iRaceStatus;
      distance = m_lEvents[i].fDistanceToMark;
      next = m_lEvents[i].iNextMark;

      return true;
    }

    return false;
  }

  /// <summary>
  /// Measures frames, not events: start gets the first frame's time and the result is the span to
  /// the last frame. With fewer than two frames, start is left unchanged and 0 is returned.
  /// </summary>
  static public float GetRaceEventSpan(ref float start)
  {
    if (m_lFrames.Count > 1)
    {
      start = m_lFrames[0].fTime;
      return m_lFrames[m_lFrames.Count - 1].fTime -
             m_lFrames[0].fTime;
    }

    return 0;
  }

  /// <summary>
  /// Searches the current course for the mark ID and fills its name and both tracker IDs. Returns
  /// false when there is no course or no matching mark.
  /// </summary>
  static public bool GetMark(int iMarkID, ref string sMarkName, ref string sTracker_1, ref string sTracker_2, int iMarkType)
  {
    if (m_lCourses.Count > 0)
    {
      for (int i = 0; i < m_lCourses[m_iCurrentCourse].lMarks.Count; ++i)
      {
        if (m_lCourses[m_iCurrentCourse].lMarks[i].iMarkID == iMarkID)
        {
          sMarkName = m_lCourses[m_iCurrentCourse].lMarks[i].sMarkName;
          iMarkType =  m_lCourses[m_iCurrentCourse].lMarks[i].iMarkType;
          sTracker_1 = m_lCourses[m_iCurrentCourse].lMarks[i].sTracker_1;
          sTracker_2 = m_lCourses[m_iCurrentCourse].lMarks[i].sTracker_2;

          return true;
        }
      }
    }

    return false;
  }

  /// <summary>
  /// Builds six parallel display lists for the current frame's competitors. Ranked boats take slot
  /// rank−1, gaps are filled with n.a. placeholders, and unranked boats follow after all ranked
  /// slots.
  /// </summary>
  static public void GetRanking(ref List<string> ranking, ref List<string> pos, ref List<Texture> tex,
                                ref List<string> names, ref List<string> dtl, ref List<string> dtm,
                                string flagPath)
  {
    // Clear lists
    ranking.Clear();
    pos.Clear();
    tex.Clear();
    names.Clear();
    dtl.Clear();
    dtm.Clear();

    // Unranked entries appended so far; they stay behind the ranked ones
    int iUnranked = 0;

    // Get data
    for (int t = 0; t < m_lTrackers.Count; ++t)
    {
      // Lists only competitors whose rank series reaches the current frame.
      if (m_lTrackers[t].eType == TrackerType.Competitor &&
          m_lTrackers[t].iRank.Count > m_iCurrentTimeFrame &&
          m_iCurrentTimeFrame >= 0)
      {
        int iRank = m_lTrackers[t].iRank[m_iCurrentTimeFrame];
        float fDTL = m_lTrackers[t].fDistanceToLeader[m_iCurrentTimeFrame];
        float fDTM = m_lTrackers[t].fDistanceToMark[m_iCurrentTimeFrame];

        // Ranks 1 to 254 are placed by slot; 0 and 255 count as unranked and are appended.
        if (iRank > 0 && iRank < 255)
        {
          // Pads before the unranked tail until slot rank−1 exists. Example: A with rank 2 gives
          // [n.a., A]; unranked B gives [n.a., A, B]; C with rank 3 pads at index 2 and fills it,
          // giving [n.a., A, C, B].
          while (ranking.Count - iUnranked < iRank)
          {
            int iPad = ranking.Count - iUnranked;
            ranking.Insert(iPad, "n.a.");
            pos.Insert(iPad, "  ");
            tex.Insert(iPad, null);
            names.Insert(iPad, "n.a.");
            dtl.Insert(iPad, "  ");
            dtm.Insert(iPad, "  ");
          }

          // A later tracker with the same rank overwrites this slot.
          ranking[iRank - 1] = m_lTrackers[t].sID;
          pos[iRank - 1] = " " + iRank.ToString();
          tex[iRank - 1] = GetCountryFlag(flagPath, m_lTrackers[t].sNation);
          names[iRank - 1] = m_lTrackers[t].sName;
          // Distances use the current frame's raw values, not the blended ones.
          dtl[iRank - 1] = " +" + fDTL.ToString() + "m";
          dtm[iRank - 1] = " +" + fDTM.ToString() + "m";
        }
        else
        {
          ranking.Add(m_lTrackers[t].sID);
          pos.Add(" ");
          tex.Add(GetCountryFlag(flagPath, m_lTrackers[t].sNation));
          names.Add(m_lTrackers[t].sName);
          dtl.Add(" ");
          dtm.Add(" ");
          ++iUnranked;
        }
      }
    }
  }

  /// <summary>
  /// Caches the Resources.Load result per nation, including a null result, so each nation is loaded
  /// at most once.
  /// </summary>
  static private Texture GetCountryFlag(string path, string nation)
  {
    if (m_DicCountryFlags.ContainsKey(nation))
      return m_DicCountryFlags[nation];

    // Load
    Texture t = (Texture)Resources.Load(path + nation);
    // Add texture to dictionary
    m_DicCountryFlags.Add(nation, t);

    return t;
  }

  /// <summary>
  /// Loads the trail material on the first call and returns the cached one from m_DicTrailLines
  /// afterwards.
  /// </summary>
  static private Material GetTrailLine(int type)
  {
    string sResource = "Mat_Trail_00";

    // If material already exists, return it
    if (m_DicTrailLines.ContainsKey(sResource))
      return m_DicTrailLines[sResource];

    // Load
    Material m = (Material)Resources.Load(sResource);

    // Add material to dictionary
    m_DicTrailLines.Add(sResource, m);

    // Return material
    return m;
  }

  /// <summary>
  /// Runs only in the racing GUI stage and only with frames. It copies current-frame weather,
  /// status and flag into statics and formats the race clock. It eases each boat toward its
  /// interpolated position and refreshes GUI entries and labels, then fits zoom and centre to the
  /// followed boats. Every two seconds it sets the visibility of mark trackers, and at the end it
  /// refreshes one label texture.
  /// </summary>
  void Update()
  {
    // Race data update
    if (m_lFrames.Count > 0 && MainGUI.m_GUIStage == MainGUI.GUIStage.RacingStage)
    {
      // Get gui camera
      if (m_cMainCamera == null)
      {
        // The camera named Main Camera is cached once found; until one exists, the search repeats
        // every frame.
        foreach (Camera c in Camera.allCameras)
        {
          if (c.name.CompareTo("Main Camera") == 0)
          {
            m_cMainCamera = c;
          }
        }
      }

      // Cleared every frame so that a leader exists only while some boat currently has rank 1.
      m_goLeader = null;

      // Set race wide values from my time frame
      m_fWindSpeed = m_lFrames[m_iCurrentTimeFrame].fWindSpeed;
      m_fWindDir = m_lFrames[m_iCurrentTimeFrame].fWindDirection;
      m_sWeather = m_lFrames[m_iCurrentTimeFrame].sCurrentWeather;
      m_fCurrentTemperature = m_lFrames[m_iCurrentTimeFrame].iCurrentTemperature;
      m_fCurrentHumidity = m_lFrames[m_iCurrentTimeFrame].iCurrentHumidity;
      m_iRaceStatus = m_lFrames[m_iCurrentTimeFrame].iRaceStatus;
      m_eCurrentFlag = m_lFrames[m_iCurrentTimeFrame].eFlag;

      // Followed rank window: follow type 2 covers m_iFollowRank through 11 ranks above it (12
      // boats); every other type covers ranks 1 to 3.
      int iFrom = Timeline.m_iFollowType == 2 ? Timeline.m_iFollowRank : 1;
      int iTo = Timeline.m_iFollowType == 2 ? Timeline.m_iFollowRank + 11 : 3;

      // Race time blended between the two frames; it is negative during the countdown before the
      // start.
      float fTime = m_fPrevTimeWeight * m_lFrames[m_iCurrentTimeFrame].fRacetime + 
        m_fNextTimeWeight * m_lFrames[m_iNextTimeFrame].fRacetime;
      TimeSpan tsRacetime = TimeSpan.FromSeconds(fTime);
      // Status 0 shows the countdown with hours. Abs removes the sign of the negative TimeSpan
      // parts, so −125 s reads 00:02:05.
      if (m_lFrames[m_iCurrentTimeFrame].iRaceStatus == 0)
      {
        m_sRacetime = string.Format("{0:D2}:{1:D2}:{2:D2}", Mathf.Abs(tsRacetime.Hours), Mathf.Abs(tsRacetime.Minutes), Mathf.Abs(tsRacetime.Seconds));
      }
      else
      {
        // A running clock under one hour omits the hours, so 754 s reads 12:34.
        if (fTime < 3600f)
        {
          m_sRacetime = string.Format("{0:D2}:{1:D2}", Mathf.Abs(tsRacetime.Minutes), Mathf.Abs(tsRacetime.Seconds));
        }
        else
        {
          m_sRacetime = string.Format("{0:D2}:{1:D2}:{2:D2}", Mathf.Abs(tsRacetime.Hours), Mathf.Abs(tsRacetime.Minutes), Mathf.Abs(tsRacetime.Seconds));
        }
      }

      // Check if we have trackers
      if (m_lTrackers.Count > 0)
      {
        // Get for v camera
        float x = 0f;
        float z = 0f;
        float spd = 0f;
        int iNextMark = 0;
        float ltl = 0f;
        float dtm = 0f;
        int rank = 0;
        string sBoatStatus = string.Empty;

        // Region
        Vector3 min = new Vector3(99999, 0, 99999);
        // The first boat in range replaces both corners. If no boat is in range, the corners stay
        // at ±99999.
        Vector3 max = new Vector3(-99999, 0, -99999);

        // Easing by playback speed: fMultWeight is the share of the remaining gap a boat closes
        // per frame, 0.1 at speed 1 and 0.9 at speed 32. Any other speed closes 99.9% of the gap.
        float fAddWeight = 0.001f;
        switch (Timeline.m_iPlaybackSpeed)
        {
          case 1:   { fAddWeight = 0.9f; } break;
          case 2:   { fAddWeight = 0.7f; } break;
          case 4:   { fAddWeight = 0.5f; } break;
          case 8:   { fAddWeight = 0.3f; } break;
          case 16:  { fAddWeight = 0.2f; } break;
          case 32:  { fAddWeight = 0.1f; } break;
        }

        float fMultWeight = 1f - fAddWeight;

        // Update tracker positions
        for (int t = 0; t < m_lTrackers.Count; ++t)
        {
          if (m_lTrackers[t].goObject != null)
          {
            // Interpolated values for this tracker at the current time; the same locals are reused
            // for every tracker.
            GetTrackerData(m_lTrackers[t], ref x, ref z, ref spd, ref iNextMark, ref ltl, ref dtm, ref rank, ref sBoatStatus);

            // Safe old position
            Vector3 v3LastPosition = m_lTrackers[t].goObject.transform.position;

            //Extend BoatData if exists
            if (m_lTrackers[t].m_InterchangeData != null)
            {
              m_lTrackers[t].m_InterchangeData.DistanceToLeader = ltl;
              m_lTrackers[t].m_InterchangeData.DistanceToMark = dtm;
              m_lTrackers[t].m_InterchangeData.NextMark = iNextMark;
              m_lTrackers[t].m_InterchangeData.Rank = rank;
              m_lTrackers[t].m_InterchangeData.Speed = spd;
              m_lTrackers[t].m_InterchangeData.Status = sBoatStatus;
              m_lTrackers[t].m_InterchangeData.X = x;
              m_lTrackers[t].m_InterchangeData.Z = z;
            }

            // Set stuff
            m_lTrackers[t].goObject.transform.position = Vector3.Lerp(m_lTrackers[t].goObject.transform.position,
                                                                      new Vector3(x, 0f, z),
                                                                       fMultWeight);

            // The leader comes from the interpolated rank; if several trackers have rank 1, the
            // last one in the list wins.
            if (rank == 1)
            {
              m_goLeader = m_lTrackers[t].goObject;
            }

            bool bInRange = false;

            // Range for GUI
            if (m_lTrackers[t].eType == TrackerType.Competitor)
            {
              // GUI entries get the current frame's raw values, while the boat object moves on
              // blended values.
              m_lTrackers[t].m_GUIEntry.m_iCurrentRank = m_lTrackers[t].iRank[m_iCurrentTimeFrame];
              m_lTrackers[t].m_GUIEntry.m_iCurrentDistToLeader = (int)m_lTrackers[t].fDistanceToLeader[m_iCurrentTimeFrame];
              m_lTrackers[t].m_GUIEntry.m_fSpeed = m_lTrackers[t].fSpeed[m_iCurrentTimeFrame];
              m_lTrackers[t].m_GUIEntry.m_iCurrentDistToMark = (int)m_lTrackers[t].fDistanceToMark[m_iCurrentTimeFrame];
              // A boat more than 10000 from the scene origin is flagged invalid and kept out of
              // the follow window.
              m_lTrackers[t].m_GUIEntry.m_bValidPos = m_lTrackers[t].goObject.transform.position.magnitude < 10000f;
              // Without a rank, the boat's position in the GUI list stands in, so unranked boats
              // can still fall inside the window.
              int iRank = m_lTrackers[t].m_GUIEntry.m_iCurrentRank > 0 ? m_lTrackers[t].m_GUIEntry.m_iCurrentRank : (int)m_lTrackers[t].m_GUIEntry.m_fRankingPositionGUIList;
              bInRange = (iRank >= iFrom && iRank <= iTo && m_lTrackers[t].m_GUIEntry.m_bValidPos);
              
              //Apply Country Flag
              if (m_lTrackers[t].m_GUIEntry.m_sNation != m_lTrackers[t].sNation)
              {
                // The flag reloads only when the nation differs from the entry's, which also
                // covers the empty nation set in AddTracker.
                m_lTrackers[t].m_GUIEntry.m_sNation = m_lTrackers[t].sNation;
                m_lTrackers[t].m_GUIEntry.m_texFlag = (Texture)Resources.Load("Flags/" + m_lTrackers[t].sNation);
              }

              // Validity values up to 2 carry no status. Values 3 to 15 map to scoring
              // abbreviations, and larger values, including the padded 255, show nothing.
              if (m_lTrackers[t].iValid[m_iCurrentTimeFrame] > 0x02)
              {
                switch (m_lTrackers[t].iValid[m_iCurrentTimeFrame])
                {
                  case 0x03: { m_lTrackers[t].m_GUIEntry.m_sStatus = "DNS"; } break;
                  case 0x04: { m_lTrackers[t].m_GUIEntry.m_sStatus = "DNF"; } break;
                  case 0x05: { m_lTrackers[t].m_GUIEntry.m_sStatus = "DNC"; } break;
                  case 0x06: { m_lTrackers[t].m_GUIEntry.m_sStatus = "OCS"; } break;
                  case 0x07: { m_lTrackers[t].m_GUIEntry.m_sStatus = "BFD"; } break;
                  case 0x08: { m_lTrackers[t].m_GUIEntry.m_sStatus = "DGM"; } break;
                  case 0x09: { m_lTrackers[t].m_GUIEntry.m_sStatus = "DNE"; } break;
                  case 0x0A: { m_lTrackers[t].m_GUIEntry.m_sStatus = "DPI"; } break;
                  case 0x0B: { m_lTrackers[t].m_GUIEntry.m_sStatus = "DSQ"; } break;
                  case 0x0C: { m_lTrackers[t].m_GUIEntry.m_sStatus = "RAF"; } break;
                  case 0x0D: { m_lTrackers[t].m_GUIEntry.m_sStatus = "RGD"; } break;
                  case 0x0E: { m_lTrackers[t].m_GUIEntry.m_sStatus = "SCP"; } break;
                  case 0x0F: { m_lTrackers[t].m_GUIEntry.m_sStatus = "ZFP"; } break;
                  default: { m_lTrackers[t].m_GUIEntry.m_sStatus = string.Empty; } break;
                }
              }
              else
              {
                m_lTrackers[t].m_GUIEntry.m_sStatus = string.Empty;
              }

              // No trail - but add it
              if (m_lTrackers[t].bwTrail == null)
              {
                // One BowWave is attached per competitor boat, and RenderTrails draws it.
                m_lTrackers[t].bwTrail = m_lTrackers[t].goObject.AddComponent<BowWave>();
              }

              // Show/hide labels depen on view
              if (m_lTrackers[t].goLabel != null)
              {
                // Label visibility by follow type: types 1 and 2 show only the rank window. Type 4
                // shows the two compared boats, or every label while either compare slot is empty.
                // Any other type shows all labels.
                switch (Timeline.m_iFollowType)
                {
                  case 1:
                    {
                      m_lTrackers[t].labelScript.Enable = bInRange;
                    }
                    break;
                  case 2:
                    {
                      m_lTrackers[t].labelScript.Enable = bInRange;
                    }
                    break;
                  case 4:
                    {
                      m_lTrackers[t].labelScript.Enable = CompetitorList.m_sCompare1 == m_lTrackers[t].sID ||
                                                          CompetitorList.m_sCompare2 == m_lTrackers[t].sID ||
                                                          CompetitorList.m_sCompare2.Length == 0 ||
                                                          CompetitorList.m_sCompare1.Length == 0;
                    }
                    break;
                  default:
                    {
                      m_lTrackers[t].labelScript.Enable = true;
                    }
                    break;
                }

                if (m_lTrackers[t].labelScript.Enable)
                {
                  // Places the label fBoatHeight above the boat in the parent's local space.
                  m_lTrackers[t].goLabel.transform.localPosition = new Vector3(0f, m_lTrackers[t].fBoatHeight, 0f);
                }
              }
              else // not exist, add it
              {
                // On the first pass the label is created: an instance of the event's label prefab
                // with Script_Label and a 256×256 render texture for RenderLabelTextures. It is
                // parented to the boat so it follows it.
                m_lTrackers[t].goLabel = Instantiate(EventData.m_SailingEvent.m_EventLabelObject) as GameObject;
                m_lTrackers[t].labelScript = m_lTrackers[t].goLabel.AddComponent<Script_Label>();
                m_lTrackers[t].goLabel.name = "Label";

                // Characters 2 to 5 of the race code give the class name, so the race code must
                // have at least six characters once labels are created.
                string sClassName = m_sRSC.Substring(2, 4).ToUpper();
                float boatHeight = 10f;
                float boatLength = 5f;

                // The class height is written straight into the tracker, while the class length
                // goes to the shared m_fBoatLength, so the last label created sets it for every
                // boat.
                EventData.m_SailingEvent.GetClassProperties(sClassName, ref m_lTrackers[t].fBoatHeight, ref boatLength);

                // Set boat length
                m_fBoatLength = boatLength;

                // Create render texture
                m_lTrackers[t].tLabelTexture = new RenderTexture(256, 256, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);

                // Attach to boat object
                m_lTrackers[t].goLabel.transform.parent = m_lTrackers[t].goObject.transform;
              }
            }

            // Rotate boat object - but smooth it, so no random orientations
            Vector3 lastForward = m_lTrackers[t].goObject.transform.forward;
            // The heading blends the previous forward vector with the vector from the new target
            // back to the boat's last position, using the same weights as the position easing.
            m_lTrackers[t].goObject.transform.forward = new Vector3(fAddWeight * lastForward.x + fMultWeight * (v3LastPosition.x - x),
                                                                    0,
                                                                    fAddWeight * lastForward.z + fMultWeight * (v3LastPosition.z - z));

            // Builds the bounding box used for zoom and centring: types 1 and 2 use the rank
            // window, type 4 uses the two compared boats.
            if (Timeline.m_iFollowType == 1 || Timeline.m_iFollowType == 2)
            {
              if (bInRange)
              {
                min.x = Math.Min(min.x, x);
                min.z = Math.Min(min.z, z);

                max.x = Math.Max(max.x, x);
                max.z = Math.Max(max.z, z);
              }
            }
            else if (Timeline.m_iFollowType == 4)
            {
              if (CompetitorList.m_sCompare1 == m_lTrackers[t].sID ||
                  CompetitorList.m_sCompare2 == m_lTrackers[t].sID)
              {
                min.x = Math.Min(min.x, x);
                min.z = Math.Min(min.z, z);

                max.x = Math.Max(max.x, x);
                max.z = Math.Max(max.z, z);
              }
            }

            // Update race end variables
            if (rank == 1)
            {
              // A leader whose next mark is 255 sets m_bFinish; any other value clears it.
              if (iNextMark == 0xFF)
              {
                m_bFinish = true;
              }
              else
              {
                m_bFinish = false;
              }
            }
          }
          else
          {
            // No object yet, create it
            if (GlobalData.AddBoatObject(m_lTrackers[t].sID, ref m_lTrackers[t].goObject, m_lTrackers[t].eType))
            {
              // Boat objects are created here on demand, so a tracker is animated starting with
              // the next frame.
              m_lTrackers[t].m_InterchangeData = m_lTrackers[t].goObject.GetComponent<CurrentBoatData>();
            }
          }
        }

        // Zoom spans 1.5 times the box diagonal, capped at 2000. A single boat in range gives a
        // zero diameter, which leaves the zoom unchanged. No boat in range leaves the ±99999
        // corners in place, so the zoom hits the cap.
        float diameter = 1.5f * Vector3.Distance(min, max);
        diameter = Mathf.Min(diameter, 2000f);

        switch (Timeline.m_iFollowType)
        {
          case 0: // free
            {
              // Free mode resets zoom to 50 once after a follow mode; m_bRecalcZoom acts as a
              // one-shot flag, and the follow modes set it again.
              if (Timeline.m_bRecalcZoom)
              {
                CameraControl.m_dTargetZoom = 50;
              }
              Timeline.m_bRecalcZoom = false;
            }
            break;
          case 1: // top 3
            {
              // Must be valid to set new values
              if (diameter > 0 && TouchControl.m_fZoomTimeout < 0.1f)
              {
                // The target zoom changes only while TouchControl's zoom timeout is below 0.1, and
                // it never drops below 50.
                CameraControl.m_dTargetZoom = Mathf.Max(50, diameter);
              }
              // MaxZoom follows the target zoom whether or not the target was updated this frame.
              TouchControl.MaxZoom = CameraControl.m_dTargetZoom;
              Timeline.m_bRecalcZoom = true;
            }
            break;
          case 2: // ranking
            {
              // Must be valid to set new values
              if (diameter > 0 && TouchControl.m_fZoomTimeout < 0.1f)
              {
                CameraControl.m_dTargetZoom = Mathf.Max(50, diameter);
              }
              TouchControl.MaxZoom = CameraControl.m_dTargetZoom;
              Timeline.m_bRecalcZoom = true;
            }
            break;
          case 4: // compare
            {
              // Must be valid to set new values
              if (diameter > 0 && TouchControl.m_fZoomTimeout < 0.1f)
              {
                CameraControl.m_dTargetZoom = Mathf.Max(50, diameter);
              }
              TouchControl.MaxZoom = CameraControl.m_dTargetZoom;
              Timeline.m_bRecalcZoom = true;
            }
            break;
        }

        // Center already calculated along the way - but save it for compass
        if (Timeline.m_iFollowType > 0)
        {
          // Centre of the box. The first follow frame jumps there, and later frames move 20% of
          // the way each frame.
          Vector3 v3Dest = new Vector3((min.x + max.x) * 0.5f, 0, (min.z + max.z) * 0.5f);

          Vector3 v3LastPos = m_goTop3.transform.position;
          // Smooth only, when not set firstly
          if (!m_bDirectTopSet)
          {
            v3Dest.x = v3LastPos.x * 0.8f + v3Dest.x * 0.2f;
            v3Dest.z = v3LastPos.z * 0.8f + v3Dest.z * 0.2f;
          }

          m_goTop3.transform.position = v3Dest;
          m_bDirectTopSet = false;
        }
        else
        {
          // Not following, so the direct jump is armed again for the next time following starts.
          m_bDirectTopSet = true;
        }
      }

      // Got 2 seconds?
      if (Time.time >= m_fTime)
      {
        // We get another 2 seconds
        m_fTime = Time.time + 2f;

        // Update labels
        foreach (Tracker t in m_lTrackers)
        {
          // Only non-competitors
          if (t.eType != TrackerType.Competitor)
          {
            // Display labels with course mark
            if (m_lCourses.Count > 0)
            {
              // A non-competitor stays visible only if it is tracker 1 or 2 of some mark in the
              // current course. The loop stops at the first match; without a match, the last
              // assignment hides it.
              for (int i = 0; i < m_lCourses[m_iCurrentCourse].lMarks.Count; ++i)
              {
                if (t.sID.CompareTo(m_lCourses[m_iCurrentCourse].lMarks[i].sTracker_1) == 0)
                {
                  Renderer rd = t.goObject.GetComponentInChildren(typeof(Renderer)) as Renderer;
                  rd.enabled = true;

                  break;
                }
                else if (t.sID.CompareTo(m_lCourses[m_iCurrentCourse].lMarks[i].sTracker_2) == 0)
                {
                  Renderer rd = t.goObject.GetComponentInChildren(typeof(Renderer)) as Renderer;
                  rd.enabled = true;

                  break;
                }
                else
                {
                  Renderer rd = t.goObject.GetComponentInChildren(typeof(Renderer)) as Renderer;
                  rd.enabled = false;
                }
              }
            }
            else
            {
              // No labels
              Renderer rd = t.goObject.GetComponentInChildren(typeof(Renderer)) as Renderer;
              // Without any course, every non-competitor is hidden.
              rd.enabled = false;
            }
          }
        }
      }

      // Race running
      if (fTime < 1.0f)
      {
        // The horn sounds when the blended race time is between 0 and 1 s and the next frame
        // reports status 2. The latch allows one horn each time this state is entered.
        bool bOverStarter = fTime >= 0 && m_lFrames[m_iNextTimeFrame].iRaceStatus == 2;

        if (bOverStarter)
        {
          if (!m_bBlowHorn)
            HornSignals.SoundHorn(true, 1);

          m_bBlowHorn = true;
        }
        else
        {
          m_bBlowHorn = false;
        }
      }

      // Check for render objects
      RenderLabelTextures();
    }
  }

  /// <summary>
  /// Draws every BowWave attached in Update.
  /// </summary>
  public void RenderTrails()
  {
    for (int t = 0; t < m_lTrackers.Count; ++t)
    {
      if (m_lTrackers[t].bwTrail != null)
      {
        m_lTrackers[t].bwTrail.Render();
      }
    }
  }

  /// <summary>
  /// Draws a fading ribbon behind each followed competitor. The ribbon follows a smoothed curve
  /// through the boat's eased position and up to pathLength earlier frame positions, emitted as a
  /// GL triangle strip with the course material.
  /// </summary>
  public void RenderPaths(int pathLength)
  {
    int iFrom = Timeline.m_iFollowType == 2 ? Timeline.m_iFollowRank : 1;
    int iTo = Timeline.m_iFollowType == 2 ? Timeline.m_iFollowRank + 11 : 3;

    // Update tracker positions using the interpolation 
    for (int t = 0; t < m_lTrackers.Count; ++t)
    {
      if (m_lTrackers[t].eType == TrackerType.Competitor && m_lTrackers[t].bShowLabel)
      {
        bool bInRange = false;

        // Follow type 0 uses the selected entries, types 1 and 2 the rank window, and type 4 the
        // boats whose label is enabled; other types draw nothing.
        switch (Timeline.m_iFollowType)
        {
          case 0: { bInRange = m_lTrackers[t].m_GUIEntry.m_bSelected; } break;
          case 1: { bInRange = m_lTrackers[t].m_GUIEntry.m_iCurrentRank >= iFrom && 
                               m_lTrackers[t].m_GUIEntry.m_iCurrentRank <= iTo; } break;
          case 2: { bInRange = m_lTrackers[t].m_GUIEntry.m_iCurrentRank >= iFrom &&
                               m_lTrackers[t].m_GUIEntry.m_iCurrentRank <= iTo; } break;
          case 4: { bInRange = m_lTrackers[t].labelScript != null && m_lTrackers[t].labelScript.Enable; } break;
        }

        // Path start
        if (m_iCurrentTimeFrame > 0 && m_lTrackers[t].goObject != null && bInRange)
        {
          // make path curve
          AnimationCurve acX = new AnimationCurve();
          AnimationCurve acZ = new AnimationCurve();

          // series stuff
          float s = 0f;
          // Curve parameter s counts the keys added: key 0 is the boat's eased position, and each
          // later key steps one frame further back.
          Vector3 v3LocalPos = m_lTrackers[t].goObject.transform.localPosition;

          // Add start
          acX.AddKey(s, v3LocalPos.x);
          acZ.AddKey(s, v3LocalPos.z);

          // add keys backwards
          for (int f = 0; f < Math.Min(pathLength, m_iCurrentTimeFrame); ++f)
          {
            // Walks back from the current frame. pathLength is capped at the current index, so
            // frame 0 is never used.
            Vector3 v3Pos = m_lTrackers[t].v3Position[m_iCurrentTimeFrame - f];

            // do not duplicate nodes
            if (v3Pos.x == acX[0].value && v3Pos.z == acZ[0].value)
            {
              // Skips stored positions equal to the boat's current position, so the curve does not
              // start with zero-length steps.
              continue;
            }

            ++s;

            // add node
            acX.AddKey(s, v3Pos.x);
            acZ.AddKey(s, v3Pos.z);
          }

          // smooth it
          acX.SmoothTangents(0, 0f);
          acZ.SmoothTangents(0, 0f);

          // The material pass is set right before GL.Begin because GL draws use the last pass set.
          GL.PushMatrix();

          m_MaterialCourse.SetPass(0);
          GL.Begin(GL.TRIANGLE_STRIP);

          Vector3 v3LastPos = new Vector3(acX.Evaluate(0), 0.05f, acZ.Evaluate(0));
          Vector3 v3PrevPos = new Vector3();

          // Sampling every 0.1 along s gives ten strip segments per stored node.
          for (float f = 0f; f < s; f += 0.1f)
          {
            // Linear fade out of the trail, last 20 frames
            float fAlpha = System.Math.Min((s - f) * 0.05f, 1.0f);

            // fAlpha ramps up over the last 20 units of s; for example, s−f = 10 gives 0.5.
            Vector3 v3Pos = new Vector3(acX.Evaluate(f), 0.05f, acZ.Evaluate(f));

            if (f > 0)
            {
              Vector3 v3Norm = (v3Pos - v3PrevPos).normalized * 0.250f;
              // Rotating the step direction 90° in the ground plane gives a 0.25 half-width, so
              // the ribbon is 0.5 wide.
              v3Norm = new Vector3(v3Norm.z, v3Norm.y, -v3Norm.x);

              float fDist = (v3LastPos - v3Pos).magnitude - 3f;
              Color c = m_lTrackers[t].coColor;
              // Near the boat the ribbon is transparent within 3 of it and fully opaque from 13.
              // Example: a sample 8 away gets alpha 0.5 × fAlpha.
              c.a = fAlpha * (float)System.Math.Max(0, System.Math.Min(fDist * 0.1, 1));

              GL.Color(c);
              GL.TexCoord2(0.5f, 0);
              GL.Vertex(new Vector3(v3Pos.x + v3Norm.x, v3Pos.y, v3Pos.z + v3Norm.z));
              GL.TexCoord2(0.5f, 1);
              GL.Vertex(new Vector3(v3Pos.x - v3Norm.x, v3Pos.y, v3Pos.z - v3Norm.z));
            }
            else
            {
              // The first sample only sets the strip's transparent starting edge, oriented toward
              // the sample at 0.1.
              Vector3 v3NextPos = new Vector3(acX.Evaluate(0.1f), 0.05f, acZ.Evaluate(0.1f));
              Vector3 v3Norm = (v3NextPos - v3LastPos).normalized * 0.250f;
              v3Norm = new Vector3(v3Norm.z, v3Norm.y, -v3Norm.x);

              Color c = m_lTrackers[t].coColor;
              c.a = 0.0f;

              GL.Color(c);
              GL.TexCoord2(0.5f, 0);
              GL.Vertex(new Vector3(v3LastPos.x + v3Norm.x, v3LastPos.y, v3LastPos.z + v3Norm.z));
              GL.TexCoord2(0.5f, 1);
              GL.Vertex(new Vector3(v3LastPos.x - v3Norm.x, v3LastPos.y, v3LastPos.z - v3Norm.z));
            }

            v3PrevPos = v3Pos;
          }

          GL.End();
          GL.PopMatrix();
        }
      }
    }
  }

  /// <summary>
  /// Draws a coloured spot under each followed competitor that has a label, using the same
  /// follow-type rules as RenderPaths.
  /// </summary>
  public void RenderSelection()
  {
    if (m_lFrames.Count > 0)
    {
      int iFrom = Timeline.m_iFollowType == 2 ? Timeline.m_iFollowRank : 1;
      int iTo = Timeline.m_iFollowType == 2 ? Timeline.m_iFollowRank + 11 : 3;

      for (int t = 0; t < m_lTrackers.Count; ++t)
      {
        if (m_lTrackers[t].eType == TrackerType.Competitor && m_lTrackers[t].labelScript != null)
        {
          bool bInRange = false;

          switch (Timeline.m_iFollowType)
          {
            case 0: { bInRange = m_lTrackers[t].m_GUIEntry.m_bSelected; } break;
            case 1:
              {
                bInRange = m_lTrackers[t].m_GUIEntry.m_iCurrentRank >= iFrom &&
                           m_lTrackers[t].m_GUIEntry.m_iCurrentRank <= iTo;
              } break;
            case 2: { bInRange = m_lTrackers[t].m_GUIEntry.m_iCurrentRank >= iFrom &&
                                 m_lTrackers[t].m_GUIEntry.m_iCurrentRank <= iTo; } break;
              case 4: { bInRange = m_lTrackers[t].labelScript.Enable; } break;
          }

          if (bInRange)
          {
            m_MaterialSpot.SetPass(0);
            
            Vector3 v = m_lTrackers[t].goObject.transform.position;
            v.y = 0.05f;

            // Width follows the camera zoom factor clamped to [0.07, 1] and halved, so it ranges
            // from 0.035 to 0.5; the course renderers use the same formula.
            float fWidth = 0.5f * Math.Max(0.07f, Math.Min(1, CameraControl.m_fCameraZoomExt));
            // Spot radius is 0.75 boat lengths, which is 3.75 with the default length of 5.
            GLRenderSpot(v, 0.75f * m_fBoatLength, fWidth, m_lTrackers[t].coColor);
          }
        }
      }
    }
  }

  /// <summary>
  /// Draws the leg given by legID when it is inside the course, otherwise the leg the current frame
  /// is sailing.
  /// </summary>
  public void RenderCourse(int legID,
                           bool drawLegLine,
                           bool drawLayLines)
  {
    if (m_lFrames.Count > 0 && GetMarkCount() > 1)
    {
      // Both mark labels are hidden first, and RenderLeg enables them again only when it can place
      // them.
      m_goM1.renderer.enabled = false;
      m_goM2.renderer.enabled = false;

      // Pick the desired leg to draw, use latest if out of range
      int iNextMark = 1;

      if (legID > 0 && legID < GetMarkCount())
      {
        iNextMark = legID;
      }
      else
      {
        // The frame's next mark is clamped to [1, count−1]. Example: with four marks, next mark 0
        // gives leg 0→1 and next mark 255 gives leg 2→3.
        iNextMark = Math.Min(GetMarkCount() - 1, Math.Max(1, m_lFrames[m_iCurrentTimeFrame].iNextMark));
      }
      int iLastMark = iNextMark - 1;

      RenderLeg(iLastMark, iNextMark, drawLegLine, drawLayLines, m_goM2, m_goM1);
    }
  }

  /// <summary>
  /// Draws the leg line, distance ticks, gate lines, buoy rooms, mark labels and laylines between
  /// two marks of the current course. In follow type 3 it also frames the camera on the leg.
  /// Nothing is drawn when either mark ID is missing.
  /// </summary>
  public void RenderLeg(int lastMark,
                        int nextMark,
                        bool drawLegLine,
                        bool drawLayLines,
                        GameObject goMarkID2,
                        GameObject goMarkID1)
  {
    // Store last/next mark positions
    Vector3 v3LastMark_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3LastTracker_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3LastTracker_2 = new Vector3(0f, 0.05f, 0f);

    Vector3 v3NextMark_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3NextTracker_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3NextTracker_2 = new Vector3(0f, 0.05f, 0f);
    // Holds the types of the last mark's trackers 1 and 2, then the next mark's trackers 1 and 2;
    // ResolveMarkPositions fills them.
    TrackerType[] types = new TrackerType[4]; // extend

    if (ResolveMarkPositions(lastMark, nextMark, ref v3LastTracker_1, ref v3LastTracker_2,
                             ref v3NextTracker_1, ref v3NextTracker_2, ref v3LastMark_1,
                             ref v3NextMark_1, ref types))
    {
      // Set look at
      if (nextMark == 1)
      {
        // Exponential smoothing: each call moves the point 1% of the way, toward the first mark on
        // the start leg and toward the leg's start mark otherwise.
        m_v3StartFinishLookAt = 0.99f * m_v3StartFinishLookAt + 0.01f * v3NextMark_1;
      }
      else
      {
        m_v3StartFinishLookAt = 0.99f * m_v3StartFinishLookAt + 0.01f * v3LastMark_1;
      }

      m_MaterialCourse.SetPass(0);
      float fCourseWidth = 0.5f * Math.Max(0.07f, Math.Min(1, CameraControl.m_fCameraZoomExt));
      m_v3LegLineCenter = Vector3.Lerp(v3LastMark_1, v3NextMark_1, 0.5f);

      // Render leg line
      if (drawLegLine)
      {
        GLRenderLine(v3LastMark_1, v3NextMark_1, fCourseWidth, GlobalData.m_coLegLineColor, GlobalData.m_coLegLineColor);
      }

      // Points from the next mark back to the last one; legs of 5000 or more are treated as broken
      // positions.
      Vector3 toLastMark = v3LastMark_1 - v3NextMark_1;

      // Do not allow too long lines - handle broken positions
      if (toLastMark.magnitude < 5000)
      {
        // Buoy room can not be applied - limit to buoy mark only
        m_fCourseWidth = toLastMark.magnitude;

        // Render triangles every 25m
        Quaternion rot = Quaternion.AngleAxis(90, Vector3.up);
        Vector3 v90 = rot * toLastMark;

        // Line colors
        Color c = GlobalData.m_coDistanceLineColor;
        Color c0 = GlobalData.m_coDistanceLineColor;

        // Render triangles only when switched on
        if (Timeline.m_bShowDistance)
        {
          float fTextOffset = Vector3.Distance(v3NextTracker_1, v3NextTracker_2);

          // Tick pairs every 25 along the leg, starting at the next mark. Each arm is d plus half
          // the next gate's width, and alpha falls from 0.75 toward 0 at the last mark. Example: a
          // 100-long leg gives ticks at 25, 50 and 75 with alpha 0.56, 0.38 and 0.19.
          for (float d = 25; d < toLastMark.magnitude; d += 25)
          {
            c.a = 0.75f * (1 - d/toLastMark.magnitude);
            c0.a = 0.0f;

            float realX = d + fTextOffset * 0.5f;
            Vector3 v3Pos = v3NextMark_1 + d * toLastMark.normalized;

            Vector3 v3Tri = v3Pos + realX * v90.normalized;
            // The tip extends the arm by 20% and fades to transparent.
            Vector3 v3Tip = v3Tri + 0.2f * (v3Tri - v3Pos);

            // Render a line
            GLRenderLine(v3Pos, v3Tri, 1.5f * fCourseWidth, c, c);
            GLRenderLine(v3Tri, v3Tip, 1.5f * fCourseWidth, c, c0);

            v3Tri = v3Pos - realX * v90.normalized;
            v3Tip = v3Tri + 0.2f * (v3Tri - v3Pos);

            // Render the same on the other side
            GLRenderLine(v3Pos, v3Tri, 1.5f * fCourseWidth, c, c);
            GLRenderLine(v3Tri, v3Tip, 1.5f * fCourseWidth, c, c0);
          }
        }
      }

      // Only display next mark when distance < 1000m ~ 1 sm 
      if (Vector3.Distance(v3LastTracker_1, v3LastTracker_2) < 1000)
      {
        // Render gate lines
        GLRenderLine(v3LastTracker_1, v3LastTracker_2, fCourseWidth, GlobalData.m_coGateLineColor, GlobalData.m_coGateLineColor);
      }
      // A gate whose two trackers are 1000 or more apart is not drawn.
      if (Vector3.Distance(v3NextTracker_1, v3NextTracker_2) < 1000)
      {
        GLRenderLine(v3NextTracker_1, v3NextTracker_2, fCourseWidth, GlobalData.m_coGateLineColor, GlobalData.m_coGateLineColor);
      }

      // Draw buoy rooms
      if (lastMark > 0)
      {
        // Buoy rooms of two boat lengths are drawn around buoy trackers, but not for the start
        // mark (lastMark 0).
        if (types[0] == TrackerType.Buoy)
        {
          GLRenderCircle(v3LastTracker_1, 2f * m_fBoatLength, fCourseWidth, GlobalData.m_coBuoyRoomColor);
        }
        if (types[1] == TrackerType.Buoy)
        {
          GLRenderCircle(v3LastTracker_2, 2f * m_fBoatLength, fCourseWidth, GlobalData.m_coBuoyRoomColor);
        }
      }

      // No buoy rooms for the finish either, which is the course's last mark.
      if (nextMark+1 < GetMarkCount())
      {
        if (types[2] == TrackerType.Buoy)
        {
          GLRenderCircle(v3NextTracker_1, 2f * m_fBoatLength, fCourseWidth, GlobalData.m_coBuoyRoomColor);
        }
        if (types[3] == TrackerType.Buoy)
        {
          GLRenderCircle(v3NextTracker_2, 2f * m_fBoatLength, fCourseWidth, GlobalData.m_coBuoyRoomColor);
        }
      }

      // Draw label of next gate
      if (goMarkID2 != null && m_cMainCamera != null)
      {
        Vector3 toNextMark = v3NextMark_1 - v3LastMark_1;

        if (toNextMark.magnitude < 5000)
        {
          goMarkID2.renderer.enabled = true;
          // The label sits four boat lengths beyond the next mark along the leg and faces the
          // camera. Its scale is camera distance / 200, so its on-screen size stays about
          // constant.
          goMarkID2.transform.position = v3NextMark_1 + 4f * GlobalData.m_fCurrentBoatLength * toNextMark.normalized;
          float fLength = Vector3.Distance(m_cMainCamera.transform.position, goMarkID2.transform.position) / 200f;
          goMarkID2.transform.forward = m_cMainCamera.transform.forward;
          goMarkID2.transform.localScale = new Vector3(fLength, fLength, fLength);
          goMarkID2.GetComponent<TextMesh>().text =
            (nextMark == GetMarkCount() - 1) ? "Finish" : "Mark " + nextMark.ToString();
        }
      }

      // Draw label of last gate, start/mark x
      if (goMarkID1 != null && m_cMainCamera != null)
      {
        Vector3 toPrevMark = v3LastMark_1 - v3NextMark_1;

        if (toPrevMark.magnitude < 5000)
        {
          goMarkID1.renderer.enabled = true;
          // Mark labels sit four boat lengths beyond the last mark, away from the next mark; the
          // start label sits four lengths toward the next mark instead.
          goMarkID1.transform.position = v3LastMark_1 + (lastMark == 0 ? -4f : 4f) * GlobalData.m_fCurrentBoatLength * toPrevMark.normalized;
          float fLength = Vector3.Distance(m_cMainCamera.transform.position, goMarkID1.transform.position) / 200f;
          goMarkID1.transform.forward = m_cMainCamera.transform.forward;
          goMarkID1.transform.localScale = new Vector3(fLength, fLength, fLength);
          goMarkID1.GetComponent<TextMesh>().text = (lastMark == 0) ? "Start" : "Mark " + lastMark.ToString();
        }
      }

      // Render layline
      if (drawLayLines)
      {
        Vector3 dirSide = v3LastMark_1 - v3NextMark_1;

        // Do not allow too long lines - handle broken positions
        if (dirSide.magnitude < 5000)
        {
          // Perpendicular to the leg in the ground plane.
          Vector3 toSide = new Vector3(dirSide.z, dirSide.y, -dirSide.x);

          // Check direction according to position
          Plane pStart = new Plane(v3LastMark_1, v3NextMark_1, v3LastMark_1 + Vector3.up);
          Ray r = new Ray(v3NextTracker_1, toSide);

          float d = 0f;
          // Plane.Raycast reports a negative distance when the ray points away from the plane. The
          // sign of d, which shows the side of the leg's vertical plane where the next mark's
          // tracker 1 lies, flips both ±45° rotations; Mathf.Sign treats 0 as positive.
          bool outside = pStart.Raycast(r, out d);

          // Determine angle for which layline to draw
          Quaternion r45_1 = Quaternion.AngleAxis(Mathf.Sign(d) * -45f, Vector3.up);
          Quaternion r45_2 = Quaternion.AngleAxis(Mathf.Sign(d) * 45f, Vector3.up);

          Vector3 v45_1 = r45_1 * dirSide;
          Vector3 v45_2 = r45_2 * dirSide;

          Color c_2 = GlobalData.m_coLayLineColor;
          c_2.a = 0;

          // Laylines are as long as the leg, start at the next gate's trackers and fade to
          // transparent.
          GLRenderLine(v3NextTracker_1, v3NextTracker_1 + v45_1, fCourseWidth, GlobalData.m_coLayLineColor, c_2);
          GLRenderLine(v3NextTracker_2, v3NextTracker_2 + v45_2, fCourseWidth, GlobalData.m_coLayLineColor, c_2); 
        }
      }

      // Zoom to the leg when following it
      if (Timeline.m_bRecalcZoom && Timeline.m_iFollowType == 3)
      {
        // In follow type 3 the camera is fitted once per m_bRecalcZoom: zoom equals the leg
        // length, the target is the leg's centre and the angle is 60.
        Vector3 legDir = v3NextMark_1 - v3LastMark_1;

        if (legDir.magnitude > 0f)
        {
          CameraControl.m_dTargetZoom = legDir.magnitude;
          CameraControl.m_goFreeTarget.transform.position = v3LastMark_1 + 0.5f * legDir;
          CameraControl.m_dTargetAngle = 60f;
        }
        Timeline.m_bRecalcZoom = false;
      }
    }
  }

  /// <summary>
  /// Draws a line across the course through a point 0.3 boat lengths behind the leader,
  /// perpendicular to the current leg and as long as the leg on each side. The right side continues
  /// to 1.25 leg lengths, fading out. It needs the leader that Update found this frame.
  /// </summary>
  public void RenderLeaderline()
  {
    if (m_lFrames.Count > 0 && GetMarkCount() > 1)
    {
      // Pick the desired leg to draw, use latest if out of range
      int iNextMark = Math.Min(GetMarkCount() - 1, Math.Max(1, m_lFrames[m_iCurrentTimeFrame].iNextMark));
      int iLastMark = iNextMark - 1;

      // Store last/next mark positions
      Vector3 v3LastMark_1 = new Vector3(0f, 0.05f, 0f);
      Vector3 v3LastTracker_1 = new Vector3(0f, 0.05f, 0f);
      Vector3 v3LastTracker_2 = new Vector3(0f, 0.05f, 0f);

      Vector3 v3NextMark_1 = new Vector3(0f, 0.05f, 0f);
      Vector3 v3NextTracker_1 = new Vector3(0f, 0.05f, 0f);
      Vector3 v3NextTracker_2 = new Vector3(0f, 0.05f, 0f);
      TrackerType[] types = new TrackerType[4]; // extend

      if (ResolveMarkPositions(iLastMark, iNextMark, ref v3LastTracker_1, ref v3LastTracker_2,
                               ref v3NextTracker_1, ref v3NextTracker_2, ref v3LastMark_1,
                               ref v3NextMark_1, ref types) && m_goLeader)
      {
        m_MaterialCourse.SetPass(0);
        float fCourseWidth = 0.5f * Math.Max(0.07f, Math.Min(1, CameraControl.m_fCameraZoomExt));

        // Layline for leader may be incomplete
        Vector3 dirSide = v3LastMark_1 - v3NextMark_1;

        // Do not allow too long lines - handle broken positions
        if (dirSide.magnitude < 5000)
        {
          // Get the perpendicular
          Vector3 v90R = new Vector3(dirSide.z, dirSide.y, -dirSide.x);
          Vector3 v90L = new Vector3(-dirSide.z, dirSide.y, dirSide.x);

          Vector3 v3LeaderPos = new Vector3(m_goLeader.transform.position.x, 0.05f,
                                            m_goLeader.transform.position.z) +
                                            m_goLeader.transform.forward * -0.3f * GlobalData.m_fCurrentBoatLength; // Use some backwards stern pos

          Color c_2 = GlobalData.m_coLeadLineColor;
          c_2.a = 0;

          GLRenderLine(v3LeaderPos + v90R, v3LeaderPos + 1.25f * v90R, fCourseWidth, GlobalData.m_coLeadLineColor, c_2);
          GLRenderLine(v3LeaderPos, v3LeaderPos + v90R, fCourseWidth, GlobalData.m_coLeadLineColor, GlobalData.m_coLeadLineColor);
          GLRenderLine(v3LeaderPos, v3LeaderPos + v90L, fCourseWidth, GlobalData.m_coLeadLineColor, GlobalData.m_coLeadLineColor);
        }
      }
    }
  }

  /// <summary>
  /// Compares the two boats picked in CompetitorList when comparing is on. Boats on the same leg
  /// get their cross-course separation drawn, while boats one leg apart are each measured against
  /// the mark between them. The distance label is hidden when comparing is off.
  /// </summary>
  public void RenderCompare()
  {
    if (!Timeline.m_bShowCompare)
    {
      m_goDistance.renderer.enabled = false;
    }
    else
    {
      if (m_lFrames.Count > 0 && GetMarkCount() > 1)
      {
        // Initialize local variables
        bool bSetTracker1 = false;
        bool bSetTracker2 = false;
        Vector3 v3TrackerPos1 = Vector3.zero;
        Vector3 v3TrackerPos2 = Vector3.zero;
        int iNextMark1 = 0;
        int iNextMark2 = 0;
        float fToLeader1 = 0f;
        float fToLeader2 = 0f;
        float fToMark1 = 0f;
        float fToMark2 = 0f;

        for (int t = 0; t < m_lTrackers.Count; ++t)
        {
          // Both compare IDs are matched in one pass. Positions are stern points 0.3 boat lengths
          // behind each boat, and values come from the interchange data filled in Update.
          if (m_lTrackers[t].sID == CompetitorList.m_sCompare1)
          {
            v3TrackerPos1 = m_lTrackers[t].goObject.transform.position +
                            m_lTrackers[t].goObject.transform.forward * -0.3f * GlobalData.m_fCurrentBoatLength; // Use some backwards stern pos

            bSetTracker1 = true;
            iNextMark1 = m_lTrackers[t].m_InterchangeData.NextMark;
            fToLeader1 = m_lTrackers[t].m_InterchangeData.DistanceToLeader;
            fToMark1 = m_lTrackers[t].m_InterchangeData.DistanceToMark;
          }
          else if (m_lTrackers[t].sID == CompetitorList.m_sCompare2)
          {
            v3TrackerPos2 = m_lTrackers[t].goObject.transform.position +
                            m_lTrackers[t].goObject.transform.forward * -0.3f * GlobalData.m_fCurrentBoatLength; // Use some backwards stern pos

            bSetTracker2 = true;
            iNextMark2 = m_lTrackers[t].m_InterchangeData.NextMark;
            fToLeader2 = m_lTrackers[t].m_InterchangeData.DistanceToLeader;
            fToMark2 = m_lTrackers[t].m_InterchangeData.DistanceToMark;
          }

          if (bSetTracker1 && bSetTracker2)
            break;
        }

        // Only boats on the same leg or on adjacent legs are compared.
        if (bSetTracker1 && bSetTracker2 && Mathf.Abs(iNextMark1 - iNextMark2) < 2)
        {
          if (iNextMark1 == iNextMark2)
          {
            if (iNextMark1 > 0 && iNextMark1 <= GetMarkCount())
            {
              // Show distance to to leader always
              bool bResult = RenderCompareSingleLeg(v3TrackerPos1, v3TrackerPos2, iNextMark1, fToLeader1, fToLeader2);

              m_goDistance.renderer.enabled = bResult;
            }
          }
          else
          {
            // Boats on adjacent legs: the boat with the smaller distance to the leader is ahead
            // and has rounded the mark the other is still heading for, so both are measured
            // against that shared mark.
            float fDist = Mathf.Abs(fToLeader1 - fToLeader2);

            // Move to next mark
            if (fToLeader2 > fToLeader1)
            {
              // Use total distance for same court distance line
              bool bSmall = fDist * 0.5f < fToMark2;
              // The label goes on the trailing boat's line when half the gap is less than that
              // boat's distance to the mark, and on the leader's line otherwise; −1 suppresses a
              // label. Example: a gap of 300 with the trailer 200 from the mark gives 150 < 200,
              // so the trailer's call gets 300. The second call runs only if the first one
              // succeeds.
              m_goDistance.renderer.enabled = RenderCompareToMark(v3TrackerPos1, iNextMark1 - 1, iNextMark1, (bSmall) ? -1f : fDist) &&
                                              RenderCompareToMark(v3TrackerPos2, iNextMark2, iNextMark2 - 1, (!bSmall) ? -1f : fDist);
            }
            else
            {
              // Use total distance for same court distance line
              bool bSmall = fDist * 0.5f < fToMark1;
              m_goDistance.renderer.enabled = RenderCompareToMark(v3TrackerPos2, iNextMark2 - 1, iNextMark2, (bSmall) ? -1f : fDist) &&
                                              RenderCompareToMark(v3TrackerPos1, iNextMark1, iNextMark1 - 1, (!bSmall) ? -1f : fDist);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// For two boats on one leg, draws perpendicular stubs from each boat, joins them at their
  /// midpoints and labels the difference of their distances to the leader. Returns false when
  /// either mark is missing.
  /// </summary>
  private bool RenderCompareSingleLeg(Vector3 v3Pos1, Vector3 v3Pos2,
                                      int nextMark, float fToLeader1, float fToLeader2)
  {
    int lastMark = nextMark - 1;

    // Store last/next mark position
    Vector3 v3LastMark_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3LastTracker_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3LastTracker_2 = new Vector3(0f, 0.05f, 0f);

    Vector3 v3NextMark_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3NextTracker_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3NextTracker_2 = new Vector3(0f, 0.05f, 0f);
    TrackerType[] eType = new TrackerType[4]; // extend

    if (ResolveMarkPositions(lastMark, nextMark, ref v3LastTracker_1, ref v3LastTracker_2,
                             ref v3NextTracker_1, ref v3NextTracker_2, ref v3LastMark_1,
                             ref v3NextMark_1, ref eType))
    {
      Vector3 toTracker2 = v3Pos2 - v3Pos1;
      Vector3 v3CenterPos = Vector3.Lerp(v3Pos2, v3Pos1, 0.5f);
      m_MaterialCourse.SetPass(0);
      float fCourseWidth = 0.5f * Math.Max(0.07f, Math.Min(1, CameraControl.m_fCameraZoomExt));

      // Calc horizontal distance by using the triangle with 90deg angle
      Vector3 toLastMark = v3LastMark_1 - v3NextMark_1;
      // Lateral separation is the separation times the sine of its angle to the leg. Example:
      // boats 100 apart at 30° give 50.
      float fAngle = Vector3.Angle(toLastMark, toTracker2);
      // Folding the angle into 0 to 90 gives the same lateral value whichever boat is ahead.
      if (fAngle > 90f)
      {
        fAngle = 180f - fAngle;
      }

      // Now use fAngle with the hypotenuse of the triangle
      float fHorDistance = Mathf.Sin(fAngle * Mathf.Deg2Rad) * toTracker2.magnitude;
      Vector3 v90R = new Vector3(toLastMark.z, toLastMark.y, -toLastMark.x);
      Vector3 v90L = new Vector3(-toLastMark.z, toLastMark.y, toLastMark.x);

      // Select only one 90deg vector which does not float trough toLastMarkLine
      if (Vector3.Distance(v3Pos2, v3Pos1 + v90R.normalized) > Vector3.Distance(v3Pos2, v3Pos1 + v90L.normalized))
      {
        // The stubs point toward each other: boat 1 uses the perpendicular that brings it closer
        // to boat 2, and boat 2 uses the opposite one.
        GLRenderLine(v3Pos1, v3Pos1 + fHorDistance * v90L.normalized, fCourseWidth, GlobalData.m_coDistanceColor, GlobalData.m_coDistanceColor);
        GLRenderLine(v3Pos2, v3Pos2 + fHorDistance * v90R.normalized, fCourseWidth, GlobalData.m_coDistanceColor, GlobalData.m_coDistanceColor);

        // Connect the two points
        Vector3 mid1 = v3Pos1 + 0.5f * (fHorDistance * v90L.normalized);
        Vector3 mid2 = v3Pos2 + 0.5f * (fHorDistance * v90R.normalized);
        GLRenderLine(mid1, mid2, fCourseWidth, GlobalData.m_coDistanceColor, GlobalData.m_coDistanceColor);
      }
      else
      {
        GLRenderLine(v3Pos1, v3Pos1 + fHorDistance * v90R.normalized, fCourseWidth, GlobalData.m_coDistanceColor, GlobalData.m_coDistanceColor);
        GLRenderLine(v3Pos2, v3Pos2 + fHorDistance * v90L.normalized, fCourseWidth, GlobalData.m_coDistanceColor, GlobalData.m_coDistanceColor);

        // Connect the two points
        Vector3 mid1 = v3Pos1 + 0.5f * (fHorDistance * v90R.normalized);
        Vector3 mid2 = v3Pos2 + 0.5f * (fHorDistance * v90L.normalized);
        GLRenderLine(mid1, mid2, fCourseWidth, GlobalData.m_coDistanceColor, GlobalData.m_coDistanceColor);
      }

      // Render distance label
      m_goDistance.renderer.enabled = true;
      m_goDistance.transform.position = v3CenterPos;
      if (m_cMainCamera != null)
      {
        float fLength = Vector3.Distance(m_cMainCamera.transform.position, v3CenterPos) / 200f;
        m_goDistance.transform.forward = m_cMainCamera.transform.forward;
        m_goDistance.transform.localScale = new Vector3(fLength, fLength, fLength);
      }
      // Text updates are throttled by m_fCompareUpdate; the format ###0m rounds to whole units, so
      // 42.7 shows 43m.
      if (m_fCompareUpdate < 0f)
      {
        m_fCompareUpdate = 1f;
        m_goDistance.GetComponent<TextMesh>().text = Mathf.Abs(fToLeader1 - fToLeader2).ToString("###0m");
      }
      else
      {
        m_fCompareUpdate -= Time.deltaTime;
      }

      return true;
    }

    return false;
  }

  /// <summary>
  /// Shows a boat's offset across the leg from the centre of lastMark. One line runs from the mark
  /// out past the boat's foot point, and a second runs from the foot point to the boat. The label
  /// goes at the second line's midpoint when fDistance is not negative. Returns false when either
  /// mark is missing.
  /// </summary>
  private bool RenderCompareToMark(Vector3 v3Pos,
                                   int lastMark, int nextMark,
                                   float fDistance)
  {
    // Store last/next mark position
    Vector3 v3LastMark_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3LastTracker_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3LastTracker_2 = new Vector3(0f, 0.05f, 0f);

    Vector3 v3NextMark_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3NextTracker_1 = new Vector3(0f, 0.05f, 0f);
    Vector3 v3NextTracker_2 = new Vector3(0f, 0.05f, 0f);
    TrackerType[] eType = new TrackerType[4]; // extend

    if (ResolveMarkPositions(lastMark, nextMark, ref v3LastTracker_1, ref v3LastTracker_2,
                             ref v3NextTracker_1, ref v3NextTracker_2, ref v3LastMark_1,
                             ref v3NextMark_1, ref eType))
    {
      Vector3 toTracker = v3Pos - v3LastMark_1;
      Vector3 v3CenterPos = Vector3.zero;

      m_MaterialCourse.SetPass(0);
      float fCourseWidth = 0.5f * Math.Max(0.07f, Math.Min(1, CameraControl.m_fCameraZoomExt));

      // Calc horizontal distance by using the triangle with 90deg angle
      Vector3 toLastMark = v3LastMark_1 - v3NextMark_1;
      float fAngle = Vector3.Angle(toLastMark, toTracker);

      if (fAngle > 90f) // Correct angle to be <= 90deg, so the constructed triangle is 90deg
      {
        fAngle = 180f - fAngle;
      }

      // Now use fAngle with the hypotenuse of the triangle
      float fHorDistance = Mathf.Sin(fAngle * Mathf.Deg2Rad) * toTracker.magnitude;

      // Get only one perpendicular that points away from the court
      Vector3 v90R = new Vector3(toLastMark.z, toLastMark.y, -toLastMark.x);
      Vector3 v90L = new Vector3(-toLastMark.z, toLastMark.y, toLastMark.x);

      // Chooses the perpendicular on the boat's side of the mark.
      if (Vector3.Distance(v3LastMark_1, v3Pos + v90R.normalized) > Vector3.Distance(v3LastMark_1, v3Pos + v90L.normalized))
      {
        Vector3 start = v3LastMark_1 + fHorDistance * v90R.normalized;

        // The line from the mark runs 2 past the foot point.
        GLRenderLine(v3LastMark_1, start + 2f * v90R.normalized, fCourseWidth, GlobalData.m_coDistanceColor, GlobalData.m_coDistanceColor);
        GLRenderLine(start, v3Pos, fCourseWidth, GlobalData.m_coDistanceColor, GlobalData.m_coDistanceColor);

        v3CenterPos = Vector3.Lerp(v3Pos, start, 0.5f);
      }
      else
      {
        Vector3 start = v3LastMark_1 + fHorDistance * v90L.normalized;

        GLRenderLine(v3LastMark_1, start + 2f * v90L.normalized, fCourseWidth, GlobalData.m_coDistanceColor, GlobalData.m_coDistanceColor);
        GLRenderLine(start, v3Pos, fCourseWidth, GlobalData.m_coDistanceColor, GlobalData.m_coDistanceColor);

        v3CenterPos = Vector3.Lerp(v3Pos, start, 0.5f);
      }

      // Close distance - return success, but no distance
      if (fDistance >= 0f)
      {
        // Render distance label
        m_goDistance.renderer.enabled = true;
        m_goDistance.transform.position = v3CenterPos;
        if (m_cMainCamera != null)
        {
          float fLength = Vector3.Distance(m_cMainCamera.transform.position, v3CenterPos) / 200f;
          m_goDistance.transform.forward = m_cMainCamera.transform.forward;
          m_goDistance.transform.localScale = new Vector3(fLength, fLength, fLength);
        }
        if (m_fCompareUpdate < 0f)
        {
          m_fCompareUpdate = 1f;
          m_goDistance.GetComponent<TextMesh>().text = fDistance.ToString("###0m");
        }
        else
        {
          m_fCompareUpdate -= Time.deltaTime;
        }
      }

      return true;
    }

    return false;
  }

  /// <summary>
  /// Post-processes a loaded replay: it fills in unknown wind directions, trims the race events to
  /// the start sequence and then sets m_fStartOffset.
  /// </summary>
  public void FinalizeReplay()
  {
    // try to complete all wind directions
    if (m_lFrames.Count > 0)
    {
      // Store last/next mark position
      Vector3 v3LastMark_1 = new Vector3(0f, 0.05f, 0f);
      Vector3 v3LastTracker_1 = new Vector3(0f, 0.05f, 0f);
      Vector3 v3LastTracker_2 = new Vector3(0f, 0.05f, 0f);

      Vector3 v3NextMark_1 = new Vector3(0f, 0.05f, 0f);
      Vector3 v3NextTracker_1 = new Vector3(0f, 0.05f, 0f);
      Vector3 v3NextTracker_2 = new Vector3(0f, 0.05f, 0f);
      TrackerType[] eType = new TrackerType[4]; // extend

      // Get wind direction from start
      if (ResolveMarkPositions(0, 1, ref v3LastTracker_1, ref v3LastTracker_2,
                               ref v3NextTracker_1, ref v3NextTracker_2, ref v3LastMark_1,
                               ref v3NextMark_1, ref eType))
      {
        // Create helper object and determine orientation angle by looking to the start marker
        GameObject goTempHelper = new GameObject("Helper");

        // First point:
        goTempHelper.transform.position = v3NextMark_1;
        // The base wind direction is the yaw from the first mark's centre looking at the start. It
        // is used until the first frame with a known wind direction.
        goTempHelper.transform.LookAt(v3LastMark_1);
        float fBaseOrientation = goTempHelper.transform.localEulerAngles.y;

        Destroy(goTempHelper);

        // Negative directions count as unknown and take the last known value carried forward; each
        // known value updates it.
        for (int i = 0; i < m_lFrames.Count; ++i)
        {
          if (m_lFrames[i].fWindDirection >= 0f)
          {
            fBaseOrientation = m_lFrames[i].fWindDirection;
          }
          else // Otherwise not determined
          {
            m_lFrames[i].fWindDirection = fBaseOrientation;
          }
        }
      }
    }

    // Find proper race start and finish
    int iFirstStatus2 = 0;
    int iLastStatus2 = 0;
    int iFirstStatus3 = 0;

    // Each of the three indices keeps its last match: a rise from below 2 to status 2, a status-2
    // event with next mark 255, and a step from 2 to 3.
    for (int i = 1; i < m_lEvents.Count; ++i)
    {
      // get first start status
      if (m_lEvents[i - 1].iRaceStatus < 2 && m_lEvents[i].iRaceStatus == 2)
        iFirstStatus2 = i;
      // get last start status
      if (m_lEvents[i].iRaceStatus == 2 &&
        m_lEvents[i].iNextMark == 255)
        iLastStatus2 = i;
      // get actual start
      if (m_lEvents[i - 1].iRaceStatus == 2 && m_lEvents[i].iRaceStatus == 3)
        iFirstStatus3 = i;
    }

    // When the 2/255 event comes before the 2→3 step and that step is past index 1, events from
    // the step onward are removed.
    if (iLastStatus2 < iFirstStatus3 && iFirstStatus3 > 1)
    {
      while (m_lEvents.Count > iFirstStatus3)
      {
        m_lEvents.RemoveAt(iFirstStatus3);
      }
    }

    // When a 2/255 event follows the rise into status 2, the events before that rise are removed.
    if (iFirstStatus2 < iLastStatus2)
    {
      m_lEvents.RemoveRange(0, iFirstStatus2);
    }

    m_fStartOffset = 0f;

    // Identify start offset by 10s
    if (m_lEvents.Count > 1)
    {
      // Allows ten seconds of lead-in before the first kept event, so an event at 130 gives an
      // offset of 120. Event times are the raw values passed to AddFrame.
      float offset = m_lEvents[0].fTime - 10f; // 10s

      if (offset > 0f)
      {
        m_fStartOffset = offset;
      }
    }
  }

  /// <summary>
  /// Looks up two marks of the current course and returns their tracker positions and centres at
  /// the current time, plus the four tracker types. Returns true whenever both marks exist, even if
  /// their trackers have no data; the positions then keep the caller's values.
  /// </summary>
  private bool ResolveMarkPositions(int iFirstMark,
                                    int iSecondMark,
                                    ref Vector3 v3Tracker1_1,
                                    ref Vector3 v3Tracker1_2,
                                    ref Vector3 v3Tracker2_1,
                                    ref Vector3 v3Tracker2_2,
                                    ref Vector3 v3Mark1,
                                    ref Vector3 v3Mark2,
                                    ref TrackerType[] boattypes)
  {
    string sLastMarkName = string.Empty;
    string pLast = string.Empty;
    string pLast2 = string.Empty;
    string sNextMarkName = string.Empty;
    string pNext = string.Empty;
    string pNext2 = string.Empty;
    string sBoatNat = string.Empty;
    string sBoatName = string.Empty;

    // Mark types
    int iLastType = 0;
    int iNextType = 0;

    // Resolve mark 
    if (GetMark(iFirstMark, ref sLastMarkName, ref pLast, ref pLast2, iLastType) &&
        GetMark(iSecondMark, ref sNextMarkName, ref pNext, ref pNext2, iNextType))
    {
      float speed = 0;
      float ltl = 0;
      float dtm = 0;
      int iNextMark = 0;
      int iRank = 0;
      string sBoatStatus = string.Empty;

      // Determine boat types to display buoy rooms
      if (!GetTracker(pLast, ref boattypes[0], ref sBoatNat, ref sBoatName))
      {
        // Empty or unknown tracker IDs fall back to Undefined, so no buoy room is drawn for them.
        boattypes[0] = TrackerType.Undefined;
      }

      if (!GetTracker(pLast2, ref boattypes[1], ref sBoatNat, ref sBoatName))
      {
        boattypes[1] = TrackerType.Undefined;
      }

      if (!GetTracker(pNext, ref boattypes[2], ref sBoatNat, ref sBoatName))
      {
        boattypes[2] = TrackerType.Undefined;
      }

      if (!GetTracker(pNext2, ref boattypes[3], ref sBoatNat, ref sBoatName))
      {
        boattypes[3] = TrackerType.Undefined;
      }

      // Determine positions
      if (GetTrackerData(pLast, ref v3Tracker1_1.x, ref v3Tracker1_1.z, ref speed, ref iNextMark, ref ltl, ref dtm, ref iRank, ref sBoatStatus))
      {
        // A second tracker that is named but not found, or not named at all, collapses the gate
        // onto tracker 1, so the centre becomes tracker 1's position.
        if (pLast2.Length > 0 && !GetTrackerData(pLast2, ref v3Tracker1_2.x, ref v3Tracker1_2.z, ref speed, ref iNextMark, ref ltl, ref dtm, ref iRank, ref sBoatStatus))
        {
          v3Tracker1_2.x = v3Tracker1_1.x;
          v3Tracker1_2.z = v3Tracker1_1.z;
        }

        if (pLast2.Length == 0 && iLastType == 2)
        {
          v3Tracker1_2.x = v3Tracker1_1.x;
          v3Tracker1_2.z = v3Tracker1_1.z;
        }

        if (pLast2.Length == 0)
        {
          v3Tracker1_2.x = v3Tracker1_1.x;
          v3Tracker1_2.z = v3Tracker1_1.z;
        }

        // Calculate the middle of both boats
        v3Mark1.x = (v3Tracker1_2.x + v3Tracker1_1.x) * 0.5f;
        // The centre is the mean of both trackers: (10,0) and (30,40) give (20,20).
        v3Mark1.z = (v3Tracker1_2.z + v3Tracker1_1.z) * 0.5f;
      }

      if (GetTrackerData(pNext, ref v3Tracker2_1.x, ref v3Tracker2_1.z, ref speed, ref iNextMark, ref ltl, ref dtm, ref iRank, ref sBoatStatus))
      {
        if (pNext2.Length > 0 && !GetTrackerData(pNext2, ref v3Tracker2_2.x, ref v3Tracker2_2.z, ref speed, ref iNextMark, ref ltl, ref dtm, ref iRank, ref sBoatStatus))
        {
          v3Tracker2_2.x = v3Tracker2_1.x;
          v3Tracker2_2.z = v3Tracker2_1.z;
        }

        if (pNext2.Length == 0 && iNextType == 2)
        {
          v3Tracker2_2.x = v3Tracker2_1.x;
          v3Tracker2_2.z = v3Tracker2_1.z;
        }

        if (pNext2.Length == 0)
        {
          v3Tracker2_2.x = v3Tracker2_1.x;
          v3Tracker2_2.z = v3Tracker2_1.z;
        }

        // Calculate the middle of both boats
        v3Mark2.x = (v3Tracker2_2.x + v3Tracker2_1.x) * 0.5f;
        v3Mark2.z = (v3Tracker2_2.z + v3Tracker2_1.z) * 0.5f;
      }

      return true;
    }

    return false;
  }

  /// <summary>
  /// Fills one tracker's label per call. It points the label camera at that competitor's render
  /// texture and sets the template's Name, Number, Rank, Flag and Color children, so with n
  /// trackers each label refreshes every n frames.
  /// </summary>
  void RenderLabelTextures()
  {
    if (m_lFrames.Count < 1)
      return;

    // The camera is disabled while it is retargeted and enabled afterwards. Non-competitors and
    // trackers without a texture only advance the index.
    m_camLabelTexture.enabled = false;
    // Boat to render
    if (m_iRenderBoatLabelID < m_lTrackers.Count)
    {
      // Check competitor
      if (m_lTrackers[m_iRenderBoatLabelID].eType == TrackerType.Competitor && m_lTrackers[m_iRenderBoatLabelID].tLabelTexture != null)
      {
        // Set texture
        m_camLabelTexture.targetTexture = m_lTrackers[m_iRenderBoatLabelID].tLabelTexture;

        // Set material texture
        if (m_lTrackers[m_iRenderBoatLabelID].goLabel != null)
        {
          // Every child of the label object gets this render texture as its main texture.
          foreach (Transform t in m_lTrackers[m_iRenderBoatLabelID].goLabel.transform)
          {
            t.renderer.material.mainTexture = m_lTrackers[m_iRenderBoatLabelID].tLabelTexture;
          }
        }

        // Set text elements
        Transform goTemplate = m_camLabelTexture.transform.FindChild("Template");
        if (goTemplate != null)
        {
          foreach (Transform c in goTemplate)
          {
            if (c.name.StartsWith("Name"))
            {
              (c.GetComponent("TextMesh") as TextMesh).text = m_lTrackers[m_iRenderBoatLabelID].sName;
            }

            if (c.name.StartsWith("Number"))
            {
              (c.GetComponent("TextMesh") as TextMesh).text = m_lTrackers[m_iRenderBoatLabelID].sID;
            }

            if (c.name.StartsWith("Rank"))
            {
              // Ranks below 1 show as blank.
              int iReplayRank = m_lTrackers[m_iRenderBoatLabelID].iRank[m_iCurrentTimeFrame];
              (c.GetComponent("TextMesh") as TextMesh).text = iReplayRank < 1 ? string.Empty : iReplayRank.ToString();
            }

            if (c.name.StartsWith("Flag"))
            {
              // The flag texture is loaded from Resources on every pass.
              c.renderer.material.mainTexture = (Texture)Resources.Load("Flags/" + m_lTrackers[m_iRenderBoatLabelID].sNation);
            }

            if (c.name.StartsWith("Color"))
            {
              c.renderer.material.color = m_lTrackers[m_iRenderBoatLabelID].coColor;
            }
          }
        }
      }
    }

    // Render texture
    m_camLabelTexture.enabled = true;

    // Washing strategy
    ++m_iRenderBoatLabelID;

    // Mod list count
    if (m_iRenderBoatLabelID >= m_lTrackers.Count)
    {
      m_iRenderBoatLabelID = 0;
    }
  }

  /// <summary>
  /// Flat-earth approximation around the reference: 111.3 km per degree of latitude, with longitude
  /// scaled by the cosine of the mean latitude; 0.01745 converts degrees to radians. Example: a
  /// point 0.001° north of the reference gives z = −111.3, so north and east map to negative z and
  /// negative x.
  /// </summary>
  static private void GeodeticToKartesian(float refLat, float refLon,
                                          float latitude, float longitude,
                                          out float x, out float z)
  {
    // Resolve conversion
    float fLatAverage = ((refLat + latitude) / 2f) * 0.01745f;

    x = (float)111.3 * Mathf.Cos(fLatAverage) * (refLon - longitude);
    x = x * 1000f; // Kilometer to meter
    z = (float)111.3 * (refLat - latitude);
    z = z* 1000f; // Kilometer to meter
  }

  /// <summary>
  /// Emits one quad from p1 to p2, offset by width on both sides of the ground-plane normal, so the
  /// line is 2·width wide. Each end gets its own colour for a gradient, and a material pass must
  /// already be set.
  /// </summary>
  private void GLRenderLine(Vector3 p1, Vector3 p2, float width, Color colorP1, Color colorP2)
  {
    // Generate normal
    Vector3 v3Normal = new Vector3(-(p2.z - p1.z), 0, p2.x - p1.x);

    // Fill buffers
    GL.Begin(GL.QUADS);

    GL.Color(colorP1);
    GL.TexCoord2(0,0);
    GL.Vertex3(p1.x - width * v3Normal.normalized.x, p1.y, p1.z - width * v3Normal.normalized.z);
    GL.TexCoord2(0,1);
    GL.Vertex3(p1.x + width * v3Normal.normalized.x, p1.y, p1.z + width * v3Normal.normalized.z);

    GL.Color(colorP2);
    GL.TexCoord2(1,1);
    GL.Vertex3(p2.x + width * v3Normal.normalized.x, p2.y, p2.z + width * v3Normal.normalized.z);
    GL.TexCoord2(1,0);
    GL.Vertex3(p2.x - width * v3Normal.normalized.x, p2.y, p2.z - width * v3Normal.normalized.z);

    GL.End();
  }

  /// <summary>
  /// Draws a quad over the middle 80% of p1–p2, plus a triangle at each end from the tip to a base
  /// reaching three widths to either side.
  /// </summary>
  private void GLRenderArrow(Vector3 p1, Vector3 p2, float width, Color color)
  {
    // Generate normal and triangle part
    Vector3 v3Normal = new Vector3(-(p2.z - p1.z), 0, p2.x - p1.x);
    Vector3 v3P1New = Vector3.Lerp(p1, p2, 0.1f);
    Vector3 v3P2New = Vector3.Lerp(p1, p2, 0.9f);

    // Fill buffers
    GL.Begin(GL.QUADS);

    GL.Color(color);
    GL.TexCoord2(0,0);
    GL.Vertex3(v3P1New.x - width * v3Normal.normalized.x, v3P1New.y, v3P1New.z - width * v3Normal.normalized.z);
    GL.TexCoord2(0,1);
    GL.Vertex3(v3P1New.x + width * v3Normal.normalized.x, v3P1New.y, v3P1New.z + width * v3Normal.normalized.z);

    GL.TexCoord2(1, 1);
    GL.Vertex3(v3P2New.x + width * v3Normal.normalized.x, v3P2New.y, v3P2New.z + width * v3Normal.normalized.z);
    GL.TexCoord2(1,0);
    GL.Vertex3(v3P2New.x - width * v3Normal.normalized.x, v3P2New.y, v3P2New.z - width * v3Normal.normalized.z);

    GL.End();

    // Add triangle at the beginning and ending of the line
    GL.Begin(GL.TRIANGLES);

    GL.Color(color);

    // Draw triangles
    GL.TexCoord2(0.5f, 0.5f);
    GL.Vertex3(p1.x, p1.y, p1.z);
    GL.Vertex3(v3P1New.x + 3f* width * v3Normal.normalized.x, v3P1New.y, v3P1New.z + 3f* width * v3Normal.normalized.z);
    GL.Vertex3(v3P1New.x - 3f* width * v3Normal.normalized.x, v3P1New.y, v3P1New.z - 3f* width * v3Normal.normalized.z);

    // Draw triangles
    GL.Vertex3(p2.x, p2.y, p2.z);
    GL.Vertex3(v3P2New.x - 3f* width * v3Normal.normalized.x, v3P2New.y, v3P2New.z - 3f* width * v3Normal.normalized.z);
    GL.Vertex3(v3P2New.x + 3f* width * v3Normal.normalized.x, v3P2New.y, v3P2New.z + 3f* width * v3Normal.normalized.z);

    GL.End();
  }

  /// <summary>
  /// Ring built from 64 strip steps of about π/32, one full turn, with inner and outer radii of
  /// radius ± width/2. The closing pair returns the outer edge to angle 0 to close the seam.
  /// </summary>
  private void GLRenderCircle(Vector3 pC, float radius, float width, Color color)
  {
    float step = 1.57075f / 16f;
    float rad = 0;
    float iR = radius - width * 0.5f;
    float oR = radius + width * 0.5f;

    GL.Begin(GL.TRIANGLE_STRIP);

    GL.Color(color);
    for (int i = 0; i < 64; ++i)
    {
      GL.TexCoord2(rad, 0);
      GL.Vertex3(pC.x + iR * Mathf.Sin(rad), pC.y, pC.z + iR * Mathf.Cos(rad));
      GL.TexCoord2(rad, 1);
      GL.Vertex3(pC.x + oR * Mathf.Sin(rad), pC.y, pC.z + oR * Mathf.Cos(rad));
      rad += step;
    }

    // Fix seam
    GL.TexCoord2(rad, 0);
    GL.Vertex3(pC.x + iR * Mathf.Sin(rad), pC.y, pC.z + iR * Mathf.Cos(rad));
    GL.TexCoord2(rad, 1);
    GL.Vertex3(pC.x + oR * Mathf.Sin(0), pC.y, pC.z + oR * Mathf.Cos(0));

    GL.End();
  }

  /// <summary>
  /// Filled disc: the strip alternates the centre and points on the outer radius, so each
  /// consecutive triple forms a wedge, and 64 steps cover a full turn.
  /// </summary>
  private void GLRenderSpot(Vector3 pC, float radius, float width, Color color)
  {
    float step = 1.57075f / 16f;
    float rad = 0;
    float iR = radius - width * 0.5f;
    float oR = radius + width * 0.5f;

    GL.Begin(GL.TRIANGLE_STRIP);

    GL.Color(color);
    for (int i = 0; i < 64; ++i)
    {
      // First vertex in center
      GL.TexCoord2(rad, 0);
      GL.Vertex(pC);
      GL.TexCoord2(rad, 1);
      GL.Vertex3(pC.x + oR * Mathf.Sin(rad), pC.y, pC.z + oR * Mathf.Cos(rad));
      rad += step;
    }

    // Fix seam
    GL.TexCoord2(rad, 0);
    GL.Vertex(pC);
    GL.TexCoord2(rad, 1);
    GL.Vertex3(pC.x + oR * Mathf.Sin(0), pC.y, pC.z + oR * Mathf.Cos(0));

    GL.End();
  }
}
