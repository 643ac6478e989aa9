/*
 * Runs the app's menu and race screen as a four-stage state machine: event list, race list, a
 * loading screen while race data downloads, and the live or replay view. Update computes scroll
 * bounds and visible rows, rebuilds the boat-class filter and handles touch and Escape. OnGUI
 * scales a 1600-wide virtual canvas, calls the current stage's Show method and overlays a
 * reconnect dialog. Messenger listeners set static error flags that the Show methods turn into
 * messages and retry buttons. InitializeEvent and InitializeRace start downloads, only
 * SwitchToRacing enters the racing stage, and back buttons and Escape return through the Reset
 * methods.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

public class MainGUI : MonoBehaviour
{
    /// <summary>
    /// Both Update and OnGUI switch on this value, so it decides which Show method draws and which
    /// list the touch and scroll logic acts on.
    /// </summary>
    public enum GUIStage
    {
        EventSelectionStage,
        RaceSelectionStage,
        DataLoadingStage,
        RacingStage
    }

    /// <summary>
    /// Remembers the last sort column, so that a rebuilt filtered race list can be sorted again by
    /// the same column through its force flag.
    /// </summary>
    public enum Sorting
    {
        Class,
        Race,
        Date,
        Location,
        Status
    }

    /// <summary>
    /// Factor from the virtual canvas (1600 wide, 1000 or 1200 tall) to screen pixels, recomputed
    /// in every OnGUI pass; the inverse maps touch positions back into virtual coordinates for hit
    /// tests. Example: a 1920x1200 screen is 16:10, so the scale is (1.2, 1.2) and the inverse
    /// about (0.833, 0.833).
    /// </summary>
    public static Vector2 m_v2GUIScale = new Vector2(1, 1);
    public static Vector2 m_v2GUIScaleInverse = new Vector2(1, 1);

    /// <summary>
    /// Set in OnGUI when width/height exceeds 1.45: 16:10 (1.6), 16:9 (1.78) and 3:2 (1.5) give
    /// true and a 1000-unit-tall canvas, while 4:3 (1.33) gives false and a 1200-unit-tall canvas
    /// with longer list viewports.
    /// </summary>
    public static bool m_bUse16_10 = true;
    /// <summary>
    /// Copied into GUI.enabled before the race list's back button is drawn; the connection-lost
    /// overlay in OnGUI sets it to false and sets it back to true once the client is Ready.
    /// </summary>
    public static bool m_bGuiEnabled = true;

    public GUISkin m_GUISkin;
    public GUISkin m_GUISkin_Menu;

    /// <summary>
    /// Static so that the static SwitchToRacing can change the stage without an instance.
    /// </summary>
    public static MainGUI.GUIStage m_GUIStage;
    public static MainGUI.Sorting m_Sorting;

    private SailingEvent sailingEvent;

    /// <summary>
    /// Looked up by name in Awake; static because the static SetSceneryState switches them on and
    /// off.
    /// </summary>
    private static Camera m_cCameraGUI = null;
    private static Camera m_cCameraMain = null;
    private static Camera m_cCameraWater = null;

    /// <summary>
    /// Scroll offsets and list rectangles are in virtual canvas units; the rectangles are
    /// reassigned while each list is drawn, and Update hit-tests touches against the last values
    /// drawn.
    /// </summary>
    private Vector2 m_v2EventScrollPosition = new Vector2();
    private Rect m_EventListRect = new Rect(950, 150, 600, 800);
    private Vector2 m_v2RaceScrollPosition = new Vector2();
    private Rect m_RaceListRect = new Rect(50, 200, 1500, 750);
    /// <summary>
    /// Sort direction per column: when true the comparator orders by ascending RaceOrder value (p1
    /// against p2), and each click on the column header inverts it.
    /// </summary>
    private bool m_bClassDesc = true;
    private bool m_bRaceDesc = true;
    private bool m_bDateDesc = true;
    private bool m_bLocactionDesc = true;
    private bool m_bStatusDesc = true;
    /// <summary>
    /// When set, the matching sort branch in ShowRaceSelectionStage runs without a click and
    /// without inverting the direction, then clears the flag; set after a filter rebuild and when
    /// an event is picked or a retry is pressed.
    /// </summary>
    public static bool m_bForceSortClass = false;
    public static bool m_bForceSortStatus = false;
    public static bool m_bForceSortRace = false;
    public static bool m_bForceSortDate = false;
    public static bool m_bForceSortLocation = false;

    /// <summary>
    /// Set by InitializeRace from the race status and read by SwitchToRacing to choose between
    /// replay and live mode.
    /// </summary>
    private static bool m_bInReplay;
    private Timeline m_Timeline;
    private CompetitorList m_CompetitorList;
    /// <summary>
    /// When set, ShowRaceSelectionStage rebuilds the filtered race list on its next pass; the
    /// racing flag makes ShowRacingStage look the selected race up again by Id.
    /// </summary>
    public static bool m_bdataChanged = false;
    public static bool m_bdataChangedRacing = false;
    /// <summary>
    /// True after the reconnect button is pressed, so OnGUI shows only the connecting spinner
    /// instead of the error dialog.
    /// </summary>
    private bool m_bTryReconnect = false;

    private FlagGUI m_Flags;

    /// <summary>
    /// Advanced by 0.1 in every Update and wrapped at 8; its integer part (0 to 7) picks one of the
    /// eight loading textures, so each animation frame lasts ten Update calls.
    /// </summary>
    private float m_fLoadingTextureTime = 0;
    private Texture[] m_tLoadingTextures;

    /// <summary>
    /// Passed to the list button helpers; cleared when a new touch begins and set once a touch
    /// moves inside the visible list.
    /// </summary>
    private bool m_bTouchMoved = false;
    /// <summary>
    /// Last drag distance in virtual units, handed by reference to TouchControl.MoveList together
    /// with the list's scroll offset whenever no finger is dragging the list.
    /// </summary>
    private float m_fTouchDeltaY = 0;
    private TouchControl m_TouchControl;

    /// <summary>
    /// Index windows of the rows actually drawn and content heights of the two scroll views, all
    /// computed in Update from the scroll offsets and list sizes.
    /// </summary>
    private int m_iEventScrollStartIndex;
    private int m_iEventScrollEndIndex;
    private int m_iEventScrollViewHeight;
    private int m_iRaceScrollStartIndex;
    private int m_iRaceScrollEndIndex;
    private int m_iRaceScrollViewHeight;

    private Texture m_IconTemp;
    private Texture m_IconHum;
    private Texture m_IconWind;
    private Texture m_TexFlag;
    private Texture m_SortingArrows;

    /// <summary>
    /// Looked up by name in Awake; neither is read again in this class.
    /// </summary>
    private static GameObject waterObject;
    private static GameObject sun;

    // Error Flags
    public static bool m_bPermissionRefused = false;
    /// <summary>
    /// Set by the Messenger handlers at the end of the class; the Show method of each stage reads
    /// its own group of flags to choose between spinner and error text, and the retry and Reset
    /// paths clear some of them.
    /// </summary>
    public static bool m_bPermissionConfigError = false;
    public static bool m_bNodeConfigError = false;
    public static bool m_bEventListError = false;
    public static bool m_bBoatListError = false;
    public static bool m_bEventConfigError = false;
    public static bool m_bLandscapeError = false;
    public static bool m_bLabelError = false;
    public static bool m_bBoatError = false;
    public static bool m_bReplayError = false;
    public static bool m_bSocketIOError = false;
    public static bool m_bSocketIOConnectionLost = false;

    /// <summary>
    /// Shared by all error handlers except the connection-lost one, so the last error reported
    /// replaces the earlier text; the lost-connection text is kept apart so the overlay does not
    /// overwrite a stage's error.
    /// </summary>
    private string m_sErrorMessage = string.Empty;
    private string m_sErrorMessageLost = string.Empty;

    public NodeConfig m_NodeConfig;

    private void Awake()
    {
        // Awake runs before Start, so the cameras and TouchControl exist by the time Start builds
        // the combo box that needs them.
        waterObject = GameObject.Find("Water");
        sun = GameObject.Find("Sun");

        m_cCameraMain = GameObject.Find("Main Camera").camera;
        m_cCameraWater = GameObject.Find("Water Camera").camera;
        m_cCameraGUI = GameObject.Find("GUI Camera").camera;

        // Starts with the 3D scenery off so only the GUI camera renders, clearing to a solid color
        // behind the menus.
        SetSceneryState(false);

        m_TouchControl = m_cCameraMain.GetComponent<TouchControl>();
    }

    private void Start()
    {
        // Date filter starts at today; its start and end dates are replaced with the event's range
        // when an event is picked.
        m_DatePicker = new DatePicker(DateTime.Today, new Rect(1280, 140, 200, 60), new GUIContent("Date"), m_GUISkin_Menu.customStyles[22], m_GUISkin_Menu.customStyles[23], m_GUISkin_Menu.customStyles[24], m_GUISkin_Menu.customStyles[25]);

        // "All" sits at index 0 of both lists, so combo box index 0 means no class filter; Update
        // rebuilds both lists with "All" first again.
        m_lBoatClassList = new List<string>();
        m_lBoatClassList.Add("All");

        m_gcClass = new List<GUIContent>();
        m_gcClass.Add(new GUIContent("All"));

        m_cbClass = new ComboBox(new Rect(965, 140, 200, 60), new GUIContent("Class"), m_gcClass, m_GUISkin_Menu.customStyles[22], m_GUISkin_Menu.customStyles[23], m_GUISkin_Menu.customStyles[24], m_GUISkin_Menu.verticalSlider, m_GUISkin_Menu.verticalSliderThumb, m_TouchControl);

        // Keeps the device screen awake for the whole session, since races are watched without
        // touching the screen.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        // Turns off Unity's GUILayout pass for this behaviour, which is possible because every
        // control here uses fixed GUI rectangles.
        useGUILayout = false;

        m_Timeline = this.gameObject.GetComponent<Timeline>();
        m_CompetitorList = this.gameObject.GetComponent<CompetitorList>();
        m_Flags = this.gameObject.GetComponent<FlagGUI>();

        m_bTouchMoved = false;
        m_iRaceScrollStartIndex = 0;

        m_fLoadingTextureTime = 0;

        // Eight frames, matching the wrap at 8 in Update, so the truncated timer always indexes
        // inside the array.
        m_tLoadingTextures = new Texture[8];

        for (int i = 0; i < m_tLoadingTextures.Length; i++)
        {
            m_tLoadingTextures[i] = Resources.Load("DataLoading/AnimLoad" + i) as Texture;
        }

        m_bInReplay = false;

        m_IconTemp = Resources.Load("GUI/Icon_Temp") as Texture;
        m_IconHum = Resources.Load("GUI/Icon_Hum") as Texture;
        m_IconWind = Resources.Load("GUI/Gui_Btn_Wind_W") as Texture;
        m_SortingArrows = Resources.Load("GUI/Icon_Sorting") as Texture;

        m_TexFlag = GameObject.Find("Texturing/TexRaceFlag").camera.targetTexture;

        // Each listener stores the message text and raises one error flag; the Show methods react
        // on their next pass.
        Messenger<string>.AddListener("event list error", OnEventListError);
        Messenger<string>.AddListener("boat list error", OnBoatListError);
        Messenger<string>.AddListener("event config error", OnEventConfigError);
        Messenger<string>.AddListener("landscape error", OnLandscapeError);
        Messenger<string>.AddListener("label error", OnLabelError);
        Messenger<string>.AddListener("boat error", OnBoatError);
        Messenger<string>.AddListener("replay error", OnReplayError);
        Messenger<string>.AddListener("socketio error", OnSocketIOError);
        Messenger<string>.AddListener("node config error", OnNodeConfigError);
        Messenger<string>.AddListener("socketio connection lost", OnSocketIOConnectionLost);
        Messenger<string>.AddListener("permission config error", OnPermissionConfigError);
        Messenger<string>.AddListener("permission config refused", OnConnectionPermissionRefused);
    }

    private void Update()
    {
        // Frame-based, not time-based: the spinner runs faster on devices with a higher frame
        // rate.
        m_fLoadingTextureTime += 0.1f;
        if (m_fLoadingTextureTime >= 8)
        {
            m_fLoadingTextureTime = 0;
        }
        if (GlobalData.m_lEvents != null)
        {
            // The first event is drawn as the large main button outside the list, so the list
            // holds Count - 1 entries of 230 units each; five events give a content height of 920.
            m_iEventScrollViewHeight = (GlobalData.m_lEvents.Count - 1) * 230;

            if (EventData.m_SailingEvent != null && EventData.m_SailingEvent.Races != null)
            {
                // Rebuilt on every frame while an event with races is loaded: the distinct boat
                // classes are collected, sorted alphabetically and "All" is put back at index 0,
                // so combo index i matches m_gcClass[i] used by the race filter.
                m_lBoatClassList.Clear();
                m_gcClass.Clear();

                foreach (Race race in EventData.m_SailingEvent.Races)
                {
                    if (!m_lBoatClassList.Contains(race.BoatProperties.BoatClass))
                    {
                        m_lBoatClassList.Add(race.BoatProperties.BoatClass);
                    }
                }
                m_lBoatClassList.Sort();
                m_lBoatClassList.Insert(0, "All");
                foreach (string classs in m_lBoatClassList)
                {
                    m_gcClass.Add(new GUIContent(classs));
                }
                m_cbClass.listContent = m_gcClass;

                // Uses m_FilteredRaceList, which is only assigned in ShowRaceSelectionStage;
                // before the first filter pass it is still null when an event already has races,
                // and the scroll values wait for that pass.
                if (m_FilteredRaceList != null)
                {
                    // Each race row is 75 units tall, so 20 filtered races give a content height
                    // of 1500; the end index set here is replaced later in the same Update while
                    // the race list is showing.
                    m_iRaceScrollEndIndex = m_FilteredRaceList.Count;
                    m_iRaceScrollViewHeight = m_FilteredRaceList.Count * 75;
                }
            }
        }

        // With no finger down, MoveList gets the list's maximum scroll offset: content height
        // minus viewport height (850 or 1050 for events, 675 or 875 for races). Example: 920 - 850
        // = 70 units of event scrolling on a 16:10 screen.
        if (Input.touchCount == 0)
        {
            switch (m_GUIStage)
            {
                case GUIStage.EventSelectionStage:
                    m_TouchControl.MoveList(ref m_fTouchDeltaY, ref m_v2EventScrollPosition.y, Time.deltaTime, m_iEventScrollViewHeight - (m_bUse16_10 ? 850 : 1050));
                    break;
                case GUIStage.RaceSelectionStage:
                    m_TouchControl.MoveList(ref m_fTouchDeltaY, ref m_v2RaceScrollPosition.y, Time.deltaTime, m_iRaceScrollViewHeight - (m_bUse16_10 ? 675 : 875));
                    break;
            }
        }
        else if (Input.touchCount > 0 && !m_cbClass.IsOpened && !m_DatePicker.IsOpened)
        {
            // Only the first touch is used, and none at all while the class combo box or the date
            // picker is open, so scrolling their drop-downs does not move the list behind them.
            Touch touch = Input.GetTouch(0);
            Vector2 v2TouchPos = touch.position;
            // Unity reports touch positions from the bottom-left corner, while GUI rectangles
            // count from the top-left, so y is flipped before the hit test.
            v2TouchPos.y = Screen.height - v2TouchPos.y;

            if (touch.phase == TouchPhase.Began)
            {
                m_bTouchMoved = false;

                switch (m_GUIStage)
                {
                    case GUIStage.EventSelectionStage:
                        // A new touch inside the list stops any carried-over drag distance, so the
                        // list does not keep moving under the finger.
                        if (m_EventListRect.Contains(Vector2.Scale(v2TouchPos, m_v2GUIScaleInverse)))
                        {
                            m_fTouchDeltaY = 0;
                        }
                        break;
                    case GUIStage.RaceSelectionStage:
                        if (m_RaceListRect.Contains(Vector2.Scale(v2TouchPos, m_v2GUIScaleInverse)))
                        {
                            m_fTouchDeltaY = 0;
                        }
                        break;
                }
            }
            else if (touch.phase == TouchPhase.Moved)
            {
                switch (m_GUIStage)
                {
                    case GUIStage.EventSelectionStage:
                        if (m_EventListRect.Contains(Vector2.Scale(v2TouchPos, m_v2GUIScaleInverse)))
                        {
                            m_bTouchMoved = true;
                            // The pixel delta is divided by the GUI scale to get virtual units; at
                            // a scale of 1.2, a 24-pixel upward drag adds 20 to the scroll offset,
                            // moving the content up with the finger.
                            m_fTouchDeltaY = touch.deltaPosition.y / m_v2GUIScale.y;

                            m_v2EventScrollPosition.y += m_fTouchDeltaY;
                        }
                        break;
                    case GUIStage.RaceSelectionStage:
                        if (m_RaceListRect.Contains(Vector2.Scale(v2TouchPos, m_v2GUIScaleInverse)))
                        {
                            m_bTouchMoved = true;
                            m_fTouchDeltaY = touch.deltaPosition.y / m_v2GUIScale.y;

                            m_v2RaceScrollPosition.y += m_fTouchDeltaY;
                        }
                        break;
                }
            }
            else
            {
                // For stationary, ended or cancelled touches, MoveList runs only when the finger
                // is outside the list; a finger resting inside the list holds it still.
                switch (m_GUIStage)
                {
                    case GUIStage.EventSelectionStage:
                        if (!m_EventListRect.Contains(Vector2.Scale(v2TouchPos, m_v2GUIScaleInverse)))
                        {
                            m_TouchControl.MoveList(ref m_fTouchDeltaY, ref m_v2EventScrollPosition.y, Time.deltaTime, m_iEventScrollViewHeight - (m_bUse16_10 ? 850 : 1050));
                        }
                        break;
                    case GUIStage.RaceSelectionStage:
                        if (!m_RaceListRect.Contains(Vector2.Scale(v2TouchPos, m_v2GUIScaleInverse)))
                        {
                            // The same view height (675/875) as the race list's scroll view.
                            m_TouchControl.MoveList(ref m_fTouchDeltaY, ref m_v2RaceScrollPosition.y, Time.deltaTime, m_iRaceScrollViewHeight - (m_bUse16_10 ? 675 : 875));
                        }
                        break;
                }
            }
        }

        switch (m_GUIStage)
        {
            case GUIStage.EventSelectionStage:
                if (GlobalData.m_lEvents != null)
                {
                    // Visible event window: start is scroll/225 minus two rows of margin, clamped
                    // at 0, and end is start plus 7 (16:10) or 8, capped at Count - 1. Example:
                    // offset 900 gives start 2 and, with 20 events, end 9.
                    m_iEventScrollStartIndex = (int)Mathf.Max(0, (m_v2EventScrollPosition.y / 225) - 2);
                    m_iEventScrollEndIndex = Mathf.Min(m_iEventScrollStartIndex + (m_bUse16_10 ? 7 : 8), GlobalData.m_lEvents.Count - 1);
                }
                break;
            case GUIStage.RaceSelectionStage:
                if (EventData.m_SailingEvent != null && EventData.m_SailingEvent.Races != null)
                {
                    // Visible race window: start is scroll/75 minus four rows, clamped at 0, and
                    // end is start plus 14 or 18, capped by the full race count; the draw loop
                    // also caps at the filtered count. Example: offset 750 gives start 6 and end
                    // 20 on a 16:10 screen.
                    m_iRaceScrollStartIndex = (int)Mathf.Max(0, (m_v2RaceScrollPosition.y / 75) - 4);
                    m_iRaceScrollEndIndex = Mathf.Min(m_iRaceScrollStartIndex + (m_bUse16_10 ? 14 : 18), EventData.m_SailingEvent.Races.Count);
                }
                break;
        }

        // Android back button handling
        switch (m_GUIStage)
        {
            case GUIStage.EventSelectionStage:
                // Escape quits from the event list; in the other stages it acts like that stage's
                // back button.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    Sound_Ambient.Click();
                    Application.Quit();
                }
                break;
            case GUIStage.RaceSelectionStage:
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    this.ResetRaceSelectionStage();
                }
                break;
            case GUIStage.DataLoadingStage:
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    this.ResetDataLoadingsStage();                    
                }
                break;
            case GUIStage.RacingStage:
                if (Input.GetKeyDown(KeyCode.Escape))
                {                    
                    this.ResetRacingStage();
                }
                break;
        }
    }

    private void OnGUI()
    {
        // Chosen every OnGUI pass, so rotating the device or resizing the window switches the
        // canvas height straight away.
        m_bUse16_10 = ((float)Screen.width / (float)Screen.height) - 1.45f > 0;

        m_v2GUIScale = new Vector2((float)Screen.width / (float)(1600), (float)Screen.height / (float)(m_bUse16_10 ? 1000 : 1200));
        m_v2GUIScaleInverse = new Vector2(1 / m_v2GUIScale.x, 1 / m_v2GUIScale.y);

        // All rectangles below are in virtual units; this matrix stretches them to the screen,
        // non-uniformly when the aspect ratio differs from the canvas.
        GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1600.0f, Screen.height / (m_bUse16_10 ? 1000.0f : 1200.0f), 1.0f)); // allways build for 16:10 aspect ratio

        switch (m_GUIStage)
        {
            case GUIStage.EventSelectionStage:
                ShowEventSelectionStage();
                break;
            case GUIStage.RaceSelectionStage:
                ShowRaceSelectionStage();
                break;
            case GUIStage.DataLoadingStage:
                ShowDataLoadingStage();
                break;
            case GUIStage.RacingStage:
                ShowRacingStage();
                break;
        }

        // Drawn after the stage so it sits on top of it; while the connection stays lost, all
        // downloads are told to stop on every pass.
        if (m_bSocketIOConnectionLost)
        {
            GUI.enabled = true;
            NetworkUtil.m_bStopAllDownloads = true;
            // The overlay clears itself as soon as the client reports Ready, whether the reconnect
            // came from the button or from elsewhere.
            if (NodeJSClient.GetInstance("SAXT_PROD").m_State == NodeJSClient.NodeStates.Ready)
            {
                m_bSocketIOConnectionLost = false;
            }
            else
            {
                // After the reconnect button is pressed, only the connecting spinner shows, until
                // the client becomes Ready or the reconnect fails and the error shows again.
                if (m_bTryReconnect)
                {
                    // Connecting displayed
                    CompoundControls.CenterLoadingLabel("Connecting to server...", m_tLoadingTextures[(int)(m_fLoadingTextureTime)], m_GUISkin_Menu);
                }
                else
                {
                    // Error and button displayed
                    GUI.Box(new Rect(300, (m_bUse16_10 ? 400 : 500), 1000, 275), string.Empty, m_GUISkin_Menu.customStyles[20]);
                    // Uses the separate lost-connection message so that a stage error text under
                    // the overlay is left intact.
                    GUI.Label(new Rect(0, (m_bUse16_10 ? 450 : 550), 1600, 50), m_sErrorMessageLost, m_GUISkin_Menu.customStyles[3]);
                    if (GUI.Button(new Rect(525, (m_bUse16_10 ? 550 : 650), 250, 75), "reconnect", m_GUISkin_Menu.customStyles[0]))
                    {
                        // Lets downloads run again and asks the client to connect;
                        // OnSocketIOConnectionLost resets m_bTryReconnect, so a failed attempt
                        // brings this dialog back.
                        m_bTryReconnect = true;
                        NetworkUtil.m_bStopAllDownloads = false;
                        NodeJSClient.GetInstance("SAXT_PROD").Connect();                    
                        Sound_Ambient.Click();
                    }
                    if (GUI.Button(new Rect(800, (m_bUse16_10 ? 550 : 650), 250, 75), "quit app", m_GUISkin_Menu.customStyles[0]))                    
                    {
                        Application.Quit();
                    }
                                        
                }
            }
            // Disables the stage back button from the next frame on while the connection is lost,
            // and enables it again in the pass that finds the connection back.
            m_bGuiEnabled = !m_bSocketIOConnectionLost;
        }
        else
        {
            // Clears the reconnect state once the connection is back, so a later loss shows the
            // error dialog first rather than the spinner.
            m_bTryReconnect = false;
        }
    }

    private void ShowEventSelectionStage()
    {
        // Header
        GUI.Label(new Rect(100, 50, 500, 75), "Sailviewer 3D", m_GUISkin_Menu.customStyles[27]);
        
        // RecentEvents
        if (GlobalData.m_lEvents == null ||
            GlobalData.m_lBoatDefs == null ||
            NodeJSClient.GetInstance("SAXT_PROD").m_State != NodeJSClient.NodeStates.Ready)
        {            
            // Shows the spinner as long as none of the startup error flags is set. These flags are
            // kept on retry, except m_bSocketIOError, so the retry button stays on screen even while
            // the retry is loading.
            if(!m_bNodeConfigError && !m_bEventListError && !m_bBoatListError && !m_bSocketIOError && !m_bPermissionConfigError && !m_bPermissionRefused)
            {
                // Shows the download status text when there is one, otherwise a generic
                // "Loading..." label.
                CompoundControls.CenterLoadingLabel(NetworkUtil.m_sDownloadStatus.Length == 0 ? "Loading..." : NetworkUtil.m_sDownloadStatus, m_tLoadingTextures[(int)(m_fLoadingTextureTime)], m_GUISkin_Menu);
            }
            else
            {
                // Downloads are held stopped for as long as the error is shown, until retry clears
                // this flag.
                NetworkUtil.m_bStopAllDownloads = true;
                GUI.Label(new Rect(0, (m_bUse16_10 ? 450 : 550), 1600, 50), m_sErrorMessage, m_GUISkin_Menu.customStyles[3]);

                if (GUI.Button(new Rect(725, (m_bUse16_10 ? 600 : 700), 150, 75), "retry", m_GUISkin_Menu.customStyles[0]))
                {          
                    NetworkUtil.m_bStopAllDownloads = false;
                    
                    // A permission problem re-fetches only the permission configuration; any other
                    // startup error re-fetches node config, event list and boat list together.
                    if (m_bPermissionConfigError || m_bPermissionRefused)
                    {
                        NetworkUtil.DownloadPermissionConfig();
                    }
                    else
                    {
                        m_bSocketIOError = false;
                        NetworkUtil.DownloadNodeConfig();
                        NetworkUtil.DownloadEventList();
                        NetworkUtil.DownloadBoatList();
                    }
                    // Makes the race list open sorted by status in the default direction after the
                    // retry brings the data in.
                    m_bStatusDesc = true;
                    m_bForceSortStatus = true;
                    Sound_Ambient.Click();
                }
            }
        }
        else if (GlobalData.m_lEvents.Count > 0)
        {
            // Passed to the main button so it can lay itself out differently when there is no list
            // of recent events beside it.
            bool bOnlyEvent = (GlobalData.m_lEvents.Count == 1);
            int iPressedEvent = -1;

            // The first event gets the large main button; any further events appear in the
            // scrolling list on the right.
            if (CompoundControls.MainEventButton(GlobalData.m_lEvents[0].Name, GlobalData.m_lEvents[0].Location, GlobalData.m_lEvents[0].Start + " - " + GlobalData.m_lEvents[0].End, GlobalData.m_lEvents[0].GetFlag(), GlobalData.m_lEvents[0].GetLogo(), GlobalData.m_lEvents[0].GetImage(), m_GUISkin_Menu, m_bTouchMoved, bOnlyEvent))
            {
                iPressedEvent = 0;

                m_bStatusDesc = true;
                m_bForceSortStatus = true;
            }

            if (GlobalData.m_lEvents.Count > 1)
            {
                // Last Events 
                GUI.Label(new Rect(1105, 100, 600, 50), "recent events", m_GUISkin_Menu.customStyles[8]);

                // Reassigned every pass so the list height follows the aspect ratio; Update
                // hit-tests touches against this rectangle.
                m_EventListRect = new Rect(930, 150, 600, (m_bUse16_10 ? 800 : 1000));
                GUI.BeginGroup(m_EventListRect);

                // Viewport is 650 by 850 or 1050 units, content height comes from Update, and the
                // scroll offset written back here is also driven by touch and the slider.
                m_v2EventScrollPosition = GUI.BeginScrollView(new Rect(0, 0, 650, (m_bUse16_10 ? 850 : 1050)), m_v2EventScrollPosition, new Rect(0, 0, 600, m_iEventScrollViewHeight));                
                          
                // Draws events start+1 through end inclusive (index 0 is the main button) and
                // gives ListEventButton i - 1 so the first list row has row index 0.
                for (int i = m_iEventScrollStartIndex + 1; i < m_iEventScrollEndIndex + 1; i++)
                {                   
                    if (CompoundControls.ListEventButton(i - 1, GlobalData.m_lEvents[i].Name, GlobalData.m_lEvents[i].Location, GlobalData.m_lEvents[i].Start + " - " + GlobalData.m_lEvents[i].End, GlobalData.m_lEvents[i].GetFlag(), GlobalData.m_lEvents[i].GetLogo(), m_GUISkin_Menu, m_bTouchMoved))
                    {
                       iPressedEvent = i;
                    }
                }

                GUI.EndScrollView();
                GUI.EndGroup();

                // Event List Slider (needed for Windows Platform)
                m_v2EventScrollPosition.y = GUI.VerticalSlider(new Rect(1500, 150, 50, (m_bUse16_10 ? 800 : 1000)), m_v2EventScrollPosition.y, 0, m_iEventScrollViewHeight - (m_bUse16_10 ? 850 : 1050), m_GUISkin_Menu.verticalSlider, m_GUISkin_Menu.verticalSliderThumb);
            }

            // Handling if one event was clicked
            if (iPressedEvent != -1)
            {
                // The event list starts at the top again when the user comes back from the race
                // list.
                m_v2EventScrollPosition.y = 0;               

                Sound_Ambient.Click();
                // Clears the previous event's data before the new event is set, so no races from
                // another event show while the new configuration downloads.
                EventData.ResetData();
                EventData.m_SailingEvent = GlobalData.m_lEvents[iPressedEvent];

                // intialize the event
                InitializeEvent(EventData.m_SailingEvent);

                // reset filter
                this.m_cbClass.SelectedItemIndex = 0;
                // -1 cannot match the combo box index, so the next race-list pass always rebuilds
                // m_FilteredRaceList for the new event.
                this.m_iCurrentSelectedClassIndex = -1;
                this.m_DatePicker.SelectedItemIndex = -1;

                m_bStatusDesc = true;
                m_bForceSortStatus = true;
                m_GUIStage = GUIStage.RaceSelectionStage;
                
                // DateTime.Parse throws a FormatException when the event's start or end text is
                // not a date the current culture can read.
                m_DatePicker.StartDate = DateTime.Parse(EventData.m_SailingEvent.Start);
                m_DatePicker.EndDate = DateTime.Parse(EventData.m_SailingEvent.End);

                // The calendar is rebuilt only after both range ends are set.
                m_DatePicker.CreateCalendar();
            }
        }
        else
        {
            // Reached when the event list downloaded but holds no entries.
            GUI.Label(new Rect(0, (m_bUse16_10 ? 450 : 550), 1600, 50), "No events available!", m_GUISkin_Menu.customStyles[3]);
        }
    }

    /// <summary>
    /// Combo box index returned in the last pass; compared with m_iCurrentSelectedClassIndex, the
    /// index the filtered list was last built with, to detect a new choice.
    /// </summary>
    private int m_iSelectedClassIndex;
    private List<GUIContent> m_gcClass;
    private ComboBox m_cbClass;
    private int m_iCurrentSelectedClassIndex = -1;
    /// <summary>
    /// Null until the first filter pass; with class index 0 it is the event's own Races list, not a
    /// copy, so the in-place sorts below also reorder EventData.m_SailingEvent.Races.
    /// </summary>
    private List<Race> m_FilteredRaceList;
    List<string> m_lBoatClassList;

    private DatePicker m_DatePicker;
    /// <summary>
    /// DateTime.MinValue stands for no date selected; the Current variant holds the value the
    /// filtered list was last built with.
    /// </summary>
    DateTime m_dtSelected;
    DateTime m_dtCurrentSelected;


    /// <summary>
    /// The race opened from the list; retry in the loading stage and the racing view both read it.
    /// </summary>
    private Race m_SelectedRace;
    private int m_iEventId;

    private void ShowRaceSelectionStage()
    {
        // Event Info
        GUI.Label(new Rect(175, 60, 1200, 50), EventData.m_SailingEvent.Name, GUITools.CalcAndSetFontSizeToTextWidth(m_GUISkin_Menu.customStyles[28], EventData.m_SailingEvent.Name, 1200));
        // The event name above uses a style whose font size is fitted to 1200 units of width, so
        // long names shrink rather than overflow.
        GUI.Label(new Rect(220, 110, 1150, 25), EventData.m_SailingEvent.Location, m_GUISkin_Menu.customStyles[29]);
        if (EventData.m_SailingEvent.GetLogo() != null)
        {
            GUI.DrawTexture(new Rect(50, 50, 75, 100), EventData.m_SailingEvent.GetLogo(), ScaleMode.ScaleToFit);
        }        
        if (EventData.m_SailingEvent.GetFlag() != null)
        {
            GUI.DrawTexture(new Rect(175, 110, 36, 25), EventData.m_SailingEvent.GetFlag(), ScaleMode.StretchToFill);
        }

        // Back Button
        GUI.enabled = m_bGuiEnabled;
        // Drawn with GUI.enabled from m_bGuiEnabled, so it does nothing while the connection-lost
        // overlay is up.
        if (GUI.Button(new Rect(1400, 15, 150, 60), "back", m_GUISkin_Menu.customStyles[0]))
        {
            this.ResetRaceSelectionStage();
        }

        //CategoryEvent Info (and fileloads) not availalbel yet
        if (EventData.m_SailingEvent.LandscapeFile == null ||
            EventData.m_SailingEvent.LabelFile == null ||
            EventData.m_SailingEvent.Races == null)
        {
            // The race list needs landscape file, label file and races; until all three exist a
            // spinner shows, unless an event-config or socket error arrived.
            if (!m_bEventConfigError && !m_bSocketIOError)
            {
                CompoundControls.CenterLoadingLabel(NetworkUtil.m_sDownloadStatus.Length == 0 ? "Loading..." : NetworkUtil.m_sDownloadStatus, m_tLoadingTextures[(int)(m_fLoadingTextureTime)], m_GUISkin_Menu);
            }
            else
            {
                // Runs on every pass while the error is shown, stopping downloads and all
                // coroutines of this behaviour.
                NetworkUtil.m_bStopAllDownloads = true;

                // Stop Loading CategoryEvent Configuration
                StopAllCoroutines();

                GUI.Label(new Rect(0, (m_bUse16_10 ? 450 : 550), 1600, 50), m_sErrorMessage, m_GUISkin_Menu.customStyles[3]);

                if (GUI.Button(new Rect(725, (m_bUse16_10 ? 550 : 650), 150, 75), "retry", m_GUISkin_Menu.customStyles[0]))
                {
                    NetworkUtil.m_bStopAllDownloads = false;

                    // Joins the event channel again and re-requests the event configuration.
                    InitializeEvent(EventData.m_SailingEvent);

                    Sound_Ambient.Click();
                }
            }
        }
         // CategoryEvent configs are downloaded
        else
        {
            // Sorting & Filter
            if (m_bdataChanged || m_iCurrentSelectedClassIndex != m_iSelectedClassIndex || m_dtCurrentSelected != m_dtSelected)
            {
                // Rebuilds on new data, a different class choice or a different date; the class
                // filter runs first and the date filter works on its result.
                m_bdataChanged = false;
                m_iCurrentSelectedClassIndex = m_iSelectedClassIndex;

                // Class Selected
                if (m_iCurrentSelectedClassIndex == 0)
                {
                    // All
                    m_FilteredRaceList = EventData.m_SailingEvent.Races;
                }
                else
                {
                    // Filtered
                    m_FilteredRaceList = EventData.m_SailingEvent.Races.Where(race => race.BoatProperties.BoatClass.Equals(m_gcClass[m_iCurrentSelectedClassIndex].text)).ToList();
                }

                // Date Selected

                m_dtCurrentSelected = m_dtSelected;
                // A date filter applies only when a real date was picked, and compares just the
                // calendar day, ignoring the race's time of day.
                if (m_dtCurrentSelected > DateTime.MinValue)
                {
                    m_FilteredRaceList = m_FilteredRaceList.Where(race => race.Time.DateAsDatetime().Date.Equals(m_dtCurrentSelected.Date)).ToList();
                }

                // Raises the force flag of the column that was sorted last, so the rebuilt list is
                // sorted again in the same direction without a click.
                switch (m_Sorting)
                {
                    case Sorting.Class:
                        m_bForceSortClass = true;
                        break;

                    case Sorting.Date:
                        m_bForceSortDate = true;
                        break;

                    case Sorting.Location:
                        m_bForceSortLocation = true;
                        break;

                    case Sorting.Race:
                        m_bForceSortRace = true;
                        break;

                    case Sorting.Status:
                        m_bForceSortStatus = true;
                        break;

                }
            }

            //Sort
            if (GUI.Button(new Rect(50, 225, 150, 45), "Class", m_GUISkin_Menu.customStyles[21]) || m_bForceSortClass)
            {
                // The button call comes before the force flag in the condition, so the header is
                // always drawn; when a branch fires, the headers after it in the else-if chain are
                // skipped for that pass.
                m_Sorting = Sorting.Class;

                // A forced sort keeps the current direction and makes no sound; only a real click
                // inverts the direction.
                if (m_bForceSortClass)
                {
                    m_bForceSortClass = false;
                }
                else
                {
                    m_bClassDesc = !m_bClassDesc;
                    Sound_Ambient.Click();
                }

                // Orders by the race's RaceOrder value under the "class" key; the Race, Date,
                // Location and Status branches below do the same with their own keys.
                m_FilteredRaceList.Sort(delegate(Race p1, Race p2)
                {
                    if (m_bClassDesc)
                        return p1.Order.RaceOrder["class"].CompareTo(p2.Order.RaceOrder["class"]);
                    else
                        return p2.Order.RaceOrder["class"].CompareTo(p1.Order.RaceOrder["class"]);
                });
            }
            else if (GUI.Button(new Rect(240, 225, 250, 50), "Race", m_GUISkin_Menu.customStyles[21]) || m_bForceSortRace)
            {
                m_Sorting = Sorting.Race;

                if (m_bForceSortRace)
                {
                    m_bForceSortRace = false;
                }
                else
                {
                    m_bRaceDesc = !m_bRaceDesc;
                    Sound_Ambient.Click();
                }

                m_FilteredRaceList.Sort(delegate(Race p1, Race p2)
                {
                    if (m_bRaceDesc)
                        return p1.Order.RaceOrder["group"].CompareTo(p2.Order.RaceOrder["group"]);
                    else
                        return p2.Order.RaceOrder["group"].CompareTo(p1.Order.RaceOrder["group"]);
                });
            }
            else if (GUI.Button(new Rect(540, 225, 200, 50), "Gender", m_GUISkin_Menu.customStyles[21]))
            {

            }
            else if (GUI.Button(new Rect(800, 225, 210, 50), "Date", m_GUISkin_Menu.customStyles[21]) || m_bForceSortDate)
            {
                m_Sorting = Sorting.Date;

                if (m_bForceSortDate)
                {
                    m_bForceSortDate = false;
                }
                else
                {
                    m_bDateDesc = !m_bDateDesc;
                    Sound_Ambient.Click();
                }

                m_FilteredRaceList.Sort(delegate(Race p1, Race p2)
                {
                    if (m_bDateDesc)
                        return p1.Order.RaceOrder["date"].CompareTo(p2.Order.RaceOrder["date"]);
                    else
                        return p2.Order.RaceOrder["date"].CompareTo(p1.Order.RaceOrder["date"]);
                });
            }
            else if (GUI.Button(new Rect(1080, 225, 170, 50), "Location", m_GUISkin_Menu.customStyles[21]) || m_bForceSortLocation)
            {
                m_Sorting = Sorting.Location;

                if (m_bForceSortLocation)
                {
                    m_bForceSortLocation = false;
                }
                else
                {
                    m_bLocactionDesc = !m_bLocactionDesc;
                    Sound_Ambient.Click();
                }

                m_FilteredRaceList.Sort(delegate(Race p1, Race p2)
                {
                    if (m_bLocactionDesc)
                        return p1.Order.RaceOrder["location"].CompareTo(p2.Order.RaceOrder["location"]);
                    else
                        return p2.Order.RaceOrder["location"].CompareTo(p1.Order.RaceOrder["location"]);
                });
            }
            else if (GUI.Button(new Rect(1290, 225, 170, 50), "Status", m_GUISkin_Menu.customStyles[21]) || m_bForceSortStatus)
            {
                m_Sorting = Sorting.Status;

                if (m_bForceSortStatus)
                {
                    m_bForceSortStatus = false;
                }
                else
                {
                    m_bStatusDesc = !m_bStatusDesc;
                    Sound_Ambient.Click();
                }

                m_FilteredRaceList.Sort(delegate(Race p1, Race p2)
                {
                    if (m_bStatusDesc)
                        return p1.Order.RaceOrder["status"].CompareTo(p2.Order.RaceOrder["status"]);
                    else
                        return p2.Order.RaceOrder["status"].CompareTo(p1.Order.RaceOrder["status"]);
                });
            }

            // Sort arrow icons beside the Class, Race, Date, Location and Status headers.
            GUI.DrawTexture(new Rect(160, 230, 30, 30), m_SortingArrows);
            GUI.DrawTexture(new Rect(400, 230, 30, 30), m_SortingArrows);
            GUI.DrawTexture(new Rect(940, 230, 30, 30), m_SortingArrows);
            GUI.DrawTexture(new Rect(1220, 230, 30, 30), m_SortingArrows);
            GUI.DrawTexture(new Rect(1420, 230, 30, 30), m_SortingArrows);
           
            // Reassigned every pass so Update hit-tests touches against the current list area.
            m_RaceListRect = new Rect(50, 275, 1430, (m_bUse16_10 ? 675 : 875));
            GUI.BeginGroup(m_RaceListRect);

            m_v2RaceScrollPosition = GUI.BeginScrollView(new Rect(0, 0, 1550, (m_bUse16_10 ? 675 : 875)), m_v2RaceScrollPosition, new Rect(0, 0, 1500, m_iRaceScrollViewHeight));
            
            // The window end comes from the full race count, so the loop also stops at the
            // filtered count to stay inside m_FilteredRaceList.
            for (int i = m_iRaceScrollStartIndex; i < m_iRaceScrollEndIndex && i < m_FilteredRaceList.Count; i++)
            {
                Race race = m_FilteredRaceList[i];
                // cut of the Club postfix, as there is not logo for those
                string sClassCode = race.CompetitionProperties.Code.Substring(2, 4).ToUpper();
                // Substring(2, 4) needs a code of at least six characters, otherwise it throws
                // ArgumentOutOfRangeException; the four characters are uppercased before the class
                // logo lookup.
                Texture tClassLogo = EventData.m_SailingEvent.GetClassLogo(sClassCode);

                bool bRaceButtonPressed = CompoundControls.ListRaceButton(i, tClassLogo, race.BoatProperties.BoatClass, race.CompetitionProperties.Name, race.CompetitionProperties.Gender, race.Time.DateAsDatetime().ToShortDateString() + " " + race.Time.DateAsDatetime().ToShortTimeString(), race.CompetitionProperties.Location, race.Status.Status , m_GUISkin_Menu, m_bTouchMoved);
                
                // Only races whose status is "replay" or "live" can be opened; presses on rows
                // with any other status do nothing.
                if (bRaceButtonPressed && Ext.In(race.Status.Status, new string[] { "replay", "live" }))
                {
                    m_fTouchDeltaY = 0;

                    // Stops any drag carried into the loading stage and starts the downloads for
                    // the chosen race.
                    m_GUIStage = GUIStage.DataLoadingStage;
                    InitializeRace(EventData.m_SailingEvent, race);
                    m_SelectedRace = race;
                    Sound_Ambient.Click();
                }
            }

            GUI.EndScrollView();

            GUI.EndGroup();

            // Time
            GUI.Label(new Rect(50, (m_bUse16_10 ? 960 : 1160), 300, 40), "Local time: " + DateTime.UtcNow.AddMinutes(EventData.m_SailingEvent.LocalOffset).ToShortTimeString(), m_GUISkin_Menu.customStyles[26]);
            
            // Race List Slider (needed for Windows Platform)
            m_v2RaceScrollPosition.y = GUI.VerticalSlider(new Rect(1500, 275, 50, (m_bUse16_10 ? 675 : 875)), m_v2RaceScrollPosition.y, 0, m_iRaceScrollViewHeight - (m_bUse16_10 ? 675 : 875), m_GUISkin_Menu.verticalSlider, m_GUISkin_Menu.verticalSliderThumb);

            // The combo box and date picker are drawn after the list so their drop-downs appear on
            // top of it.
            GUI.Label(new Rect(840, 150, 100, 45), "Filter by:", m_GUISkin_Menu.customStyles[21]);
            // Each control is told whether the other is open; the returned selection is compared
            // at the top of the next pass to decide on a rebuild.
            m_iSelectedClassIndex = m_cbClass.Show(m_DatePicker.IsOpened);

            m_dtSelected = m_DatePicker.Show(m_cbClass.IsOpened);


        }

        if (m_FilteredRaceList != null && m_FilteredRaceList.Count == 0)
        {
            // Shown when the current filter leaves no races.
            GUI.Label(new Rect(0, m_bUse16_10 ? 450 : 550, 1600, 50), "No competitions available!", m_GUISkin_Menu.customStyles[3]);
        }
    }

    void OnApplicationQuit()
    {
        // stop the download latest event info
        StopAllCoroutines();
    }

    private void ShowDataLoadingStage()
    {
        // Back Button
        if (GUI.Button(new Rect(1400, 15, 150, 60), "back", m_GUISkin_Menu.customStyles[0]))
        {
            // Unlike the race list's back button, this one is not tied to m_bGuiEnabled.
            ResetDataLoadingsStage();
        }

        // Spinner until a landscape, label, boat or replay error arrives; before any status text
        // exists it reads "Connecting to server...".
        if (!m_bLandscapeError && !m_bLabelError && !m_bBoatError && !m_bReplayError)
        {
            CompoundControls.CenterLoadingLabel(NetworkUtil.m_sDownloadStatus.Length == 0 ? "Connecting to server..." : NetworkUtil.m_sDownloadStatus, m_tLoadingTextures[(int)(m_fLoadingTextureTime)], m_GUISkin_Menu);
        }
        else
        {
            // Error Downloading Boats or Replays
            NetworkUtil.m_bStopAllDownloads = true;

            // While the error is shown, every pass clears race data, destroys boats and landscapes
            // and turns the scenery off, so a retry starts from an empty scene.
            ResetData();

            // Stop Loading Data
            StopAllCoroutines(); // to make sure the forwarder for the info is disabled

            // Error Message
            GUI.Label(new Rect(0, (m_bUse16_10 ? 450 : 550), 1600, 50), m_sErrorMessage, m_GUISkin_Menu.customStyles[3]);

            if (GUI.Button(new Rect(725, (m_bUse16_10 ? 550 : 650), 150, 75), "retry", m_GUISkin_Menu.customStyles[0]))
            {
                NetworkUtil.m_bStopAllDownloads = false;
                
                // Starts all race downloads again for the race picked from the list.
                InitializeRace(EventData.m_SailingEvent, m_SelectedRace);

                Sound_Ambient.Click();
            }
        }
    }

    /// <summary>
    /// Initializes the event.
    /// 
    /// + Downloads the event configuration
    /// + Enables the node channel to receive the latest information about the event
    /// </summary>
    /// <param name="_sailingEvent">The _sailing event.</param>
    private void InitializeEvent(SailingEvent _sailingEvent)
    {
        // generate channel to receive general event information
        string sCode = string.Empty;
        // Without an event code the second channel name stays empty.
        if (!String.IsNullOrEmpty(_sailingEvent.Code))
        {
            sCode = _sailingEvent.Code + "_schedule_json";
        }

        // Joins an Event channel on the SAXT_PROD client with an Id-based name and a Code-based
        // name; Id 12 and Code "X" give "12schedule_json" and "X_schedule_json".
        NodeJSClient.GetInstance("SAXT_PROD").JoinChannel("SAXT_PROD", _sailingEvent.Id + "schedule_json", sCode, NodeChannel.ChannelType.Event);

        // Once this download fills in the landscape file, label file and races,
        // ShowRaceSelectionStage switches from spinner to race list.
        NetworkUtil.DownloadEventConfig(_sailingEvent);

        // A newly chosen event's race list starts at the top.
        m_v2RaceScrollPosition.y = 0;
    }

    private void InitializeRace(SailingEvent sailingEvent, Race race)
    {       
        // download the race configuration
        NetworkUtil.DownloadBoats(race.CompetitionProperties.Code, sailingEvent.BoatClasses);

        // download landscape and label configuration file
        NetworkUtil.DownloadLandscape(sailingEvent.LandscapeFile.FileName, int.Parse(sailingEvent.LandscapeFile.Version));
        if (m_bLabelError)
            NetworkUtil.DownloadLabels(sailingEvent.LabelFile.FileName, int.Parse(sailingEvent.LabelFile.Version));

        // Enable Node Channel to receive the race updates        
        GlobalData.m_Race = race;

        // Only "replay" and "live" are handled, matching the statuses the race list lets the user
        // open; any other status starts no race data.
        switch (race.Status.Status)
        {
            case "replay":
                m_bInReplay = true;
                // A replay downloads recorded data by race id and code and marks the session as
                // replay for SwitchToRacing.
                NetworkUtil.DownloadReplay(race.Id, race.CompetitionProperties.Code, 104, 0);
                break;

            case "live":
                m_bInReplay = false;
                // A live race joins a Race channel named after the competition code plus "_json"
                // on the SAXT_PROD client.
                NodeJSClient.GetInstance("SAXT_PROD").JoinChannel("SAILING_PROD", race.CompetitionProperties.Code + "_json", string.Empty, NodeChannel.ChannelType.Race);
                break;
        }
    }

    private void ShowRacingStage()
    {
        // When new event data arrives, the selected race is replaced by the entry with the same
        // Id, so its status and details stay current; if the race is gone the old object is kept.
        if (m_bdataChangedRacing)
        {
            var newRace = EventData.m_SailingEvent.Races.Where(race => race.Id.Equals(m_SelectedRace.Id)).FirstOrDefault();
            if (newRace != null)
            {
                this.m_SelectedRace = newRace;
            }
            m_bdataChangedRacing = false;
        }
        
        //Top Info
        GUI.Box(new Rect(0, 0, 1600, 130), "", m_GUISkin_Menu.customStyles[12]);

        // cut of the Club postfix, as there is not logo for those
        string sClassCode = m_SelectedRace.CompetitionProperties.Code.Substring(2, 4).ToUpper();
        // Same code slicing as the race list, with the same six-character minimum.
        Texture tClassLogo = EventData.m_SailingEvent.GetClassLogo(sClassCode);
        // Without a logo the boat class name is written in its place.
        if (tClassLogo != null)
        {
            GUI.DrawTexture(new Rect(10, 15, 100, 50), tClassLogo, ScaleMode.ScaleToFit);
        }
        else
        {
            GUI.Label(new Rect(10, 30, 80, 40), m_SelectedRace.BoatProperties.BoatClass, m_GUISkin_Menu.customStyles[8]);
        }        

        // calculate the optimal width for the name text
        Vector2 nameTextSize = m_GUISkin_Menu.GetStyle("Header Event Medium").CalcSize(new GUIContent(m_SelectedRace.CompetitionProperties.Name));
        // name
        GUI.Label(new Rect(120, 25, nameTextSize.x, 75), m_SelectedRace.CompetitionProperties.Name, m_GUISkin_Menu.customStyles[6]);

        // additional info
        string sLocation = m_SelectedRace.CompetitionProperties.Gender + " - " + m_SelectedRace.CompetitionProperties.Location;
        // to avoid the " - " at the end if there is no course
        if (!string.IsNullOrEmpty(m_SelectedRace.CompetitionProperties.Course))
        {
            // The course is appended only when present, so the line never ends in a dangling
            // separator.
            sLocation += " - " + m_SelectedRace.CompetitionProperties.Course;
        }
        Vector2 locationTextSize = m_GUISkin_Menu.GetStyle("Location Event Medium").CalcSize(new GUIContent(sLocation));        
        GUI.Label(new Rect(120, 60, locationTextSize.x, 30), sLocation, m_GUISkin_Menu.customStyles[7]);

        // Time
        string sInfo = "Status: not started";        
        // Status codes 0 to 3 choose the heading; any other value keeps "Status: not started".
        switch (RaceData.m_iRaceStatus)
        {
            case 0:
                sInfo = "No start information yet.";
                break;
            case 1:
                sInfo = "Preparing for start in";
                break;
            case 2:
                sInfo = "Race is running for";
                break;
            case 3:
                sInfo = "Race is finished!";
                break;
        }
        GUI.Label(new Rect(550, 30, 300, 30), sInfo, m_GUISkin_Menu.customStyles[8]);
              
        // The race time is shown only for statuses 0 to 2, its x position moved to follow the
        // length of each heading; a finished race shows no time.
        switch (RaceData.m_iRaceStatus)
        {
            case 0:
                GUI.Label(new Rect(810, 30, 300, 30), RaceData.m_sRacetime, m_GUISkin_Menu.customStyles[7]);
                break;
            case 1:
                GUI.Label(new Rect(790, 30, 300, 30), RaceData.m_sRacetime, m_GUISkin_Menu.customStyles[7]);
                break;
            case 2:
                GUI.Label(new Rect(770, 30, 300, 30), RaceData.m_sRacetime, m_GUISkin_Menu.customStyles[7]);
                break;
        }

        // Weather
        if (RaceData.m_fCurrentTemperature >= 0)
        {
            // Drawn only for temperatures of zero or more, so a negative value hides the reading.
            GUI.DrawTexture(new Rect(940, 25, 32, 32), m_IconTemp, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(975, 30, 80, 30), RaceData.m_fCurrentTemperature.ToString() + "°" + "C", m_GUISkin_Menu.customStyles[7]);
        }
        
        // A negative humidity value hides the humidity reading.
        if (RaceData.m_fCurrentHumidity >= 0)
        {
            GUI.DrawTexture(new Rect(1065, 25, 32, 32), m_IconHum, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(1105, 30, 80, 30), RaceData.m_fCurrentHumidity.ToString() + "%", m_GUISkin_Menu.customStyles[7]);
        }

        // Wind is shown only when both direction and speed are above -1.
        if (RaceData.m_fWindDir > -1 && RaceData.m_fWindSpeed > -1)
        {
            string sWindDirection = string.Empty;
            // Splits the circle into 16 sectors of 22.5 degrees and rounds to the nearest: 100
            // degrees gives 4.44 + 0.5, truncated to 4, "E"; 350 degrees gives 16, which maps back
            // to "N"; 371.25 or more matches no case and leaves the direction empty.
            int iWindDirection = (int)((RaceData.m_fWindDir / 22.5f) + 0.5f);

            switch (iWindDirection)
            {
                case 0:
                    sWindDirection = "N";
                    break;
                case 1:
                    sWindDirection = "NNE";
                    break;
                case 2:
                    sWindDirection = "NE";
                    break;
                case 3:
                    sWindDirection = "ENE";
                    break;
                case 4:
                    sWindDirection = "E";
                    break;
                case 5:
                    sWindDirection = "ESE";
                    break;
                case 6:
                    sWindDirection = "SE";
                    break;
                case 7:
                    sWindDirection = "SSE";
                    break;
                case 8:
                    sWindDirection = "S";
                    break;
                case 9:
                    sWindDirection = "SSW";
                    break;
                case 10:
                    sWindDirection = "SW";
                    break;
                case 11:
                    sWindDirection = "WSW";
                    break;
                case 12:
                    sWindDirection = "W";
                    break;
                case 13:
                    sWindDirection = "WNW";
                    break;
                case 14:
                    sWindDirection = "NW";
                    break;
                case 15:
                    sWindDirection = "NNW";
                    break;
                case 16:
                    sWindDirection = "N";
                    break;
            }

            GUI.DrawTexture(new Rect(1190, 25, 32, 32), m_IconWind, ScaleMode.ScaleToFit);
            // Speed is written with one decimal place, so 12.34 shows as "12.3kts".
            GUI.Label(new Rect(1230, 30, 100, 30), sWindDirection + " " + RaceData.m_fWindSpeed.ToString("#0.0") + "kts", m_GUISkin_Menu.customStyles[7]);
        }

        m_Flags.RenderFlag();

        // The competitor list and timeline render only if Start found those components on this
        // object.
        if (m_CompetitorList != null)
        {
            m_CompetitorList.Render();
        }

        if (m_Timeline != null)
        {
            m_Timeline.Render();
        }             

        // Back here clears all race data and returns to the race list.
        if (GUI.Button(new Rect(1400, 15, 150, 60), "back", m_GUISkin_Menu.customStyles[0]))
        {
            ResetRacingStage();
        }
    }

    /// <summary>
    /// The only place in this class that enters the racing stage; live and replay follow from
    /// m_bInReplay as set by InitializeRace.
    /// </summary>
    public static void SwitchToRacing()
    {
        m_GUIStage = GUIStage.RacingStage;

        Timeline.m_bIsLiveRace = !m_bInReplay;
        Timeline.m_bLiveMode = !m_bInReplay;

        // Race data is put into live or replay mode to match the timeline flags just set.
        RaceData.SetLiveMode(Timeline.m_bLiveMode);

        SetSceneryState(true);

        // Forces the timeline to be shown when the racing view opens.
        Timeline.m_bForceShow = true;
    }

    /// <summary>
    /// Turns the main and water cameras on or off; with scenery on, the GUI camera clears nothing
    /// so it draws over the 3D view, with scenery off it clears to a solid color behind the menus.
    /// Missing cameras are skipped.
    /// </summary>
    private static void SetSceneryState(bool active)
    {
        if (m_cCameraMain != null)
        {
            m_cCameraMain.enabled = active;
        }
        if (m_cCameraWater != null)
        {
            m_cCameraWater.enabled = active;
        }
        if (m_cCameraGUI != null)
        {
            m_cCameraGUI.clearFlags = active ? CameraClearFlags.Nothing : CameraClearFlags.SolidColor;
        }
    }

    private void ResetData()
    {
        // Clears the static data holders of race, timeline, camera, competitor list, node
        // communicator and global data before the scene objects are removed.
        RaceData.ClearAllData();

        Timeline.ClearAllData();
        CameraControl.ClearAllData();
        CompetitorList.ClearAllData();

        NodeCommunicator.ClearAllData();

        GlobalData.ClearAllData();

        // Destroys every object tagged Boat and then every one tagged Landscape; Unity carries out
        // Destroy at the end of the frame, not at once.
        GameObject[] objectsGO = GameObject.FindGameObjectsWithTag("Boat");

        for (int i = 0; i < objectsGO.Length; i++)
        {
            GameObject.Destroy(objectsGO[i]);
        }

        GameObject[] objectsGOLandscape = GameObject.FindGameObjectsWithTag("Landscape");

        for (int i = 0; i < objectsGOLandscape.Length; i++)
        {
            GameObject.Destroy(objectsGOLandscape[i]);
        }

        // Ends with the scenery off, as on startup.
        SetSceneryState(false);
    }

    private void OnNodeConfigError(string errorMessage)
    {
        // Each handler below raises its own flag and stores the text in m_sErrorMessage for the
        // stage that shows it.
        m_bNodeConfigError = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void OnEventListError(string errorMessage)
    {
        m_bEventListError = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void OnBoatListError(string errorMessage)
    {
        m_bBoatListError = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void OnEventConfigError(string errorMessage)
    {
        m_bEventConfigError = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void OnLandscapeError(string errorMessage)
    {
        m_bLandscapeError = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void OnLabelError(string errorMessage)
    {
        m_bLabelError = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void OnBoatError(string errorMessage)
    {
        m_bBoatError = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void OnReplayError(string errorMessage)
    {
        m_bReplayError = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void OnSocketIOError(string errorMessage)
    {
        m_bSocketIOError = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void OnSocketIOConnectionLost(string errorMessage)
    {
        // Uses its own message field and clears m_bTryReconnect, so a failed reconnect shows the
        // error dialog again instead of the spinner.
        m_bSocketIOConnectionLost = true;
        m_bTryReconnect = false;
        this.m_sErrorMessageLost = errorMessage;
    }

    private void OnPermissionConfigError(string errorMessage) 
    {
        m_bPermissionConfigError = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void OnConnectionPermissionRefused(string errorMessage) 
    {
        m_bPermissionRefused = true;
        this.m_sErrorMessage = errorMessage;
    }

    private void ResetRaceSelectionStage()
    {
        // Clears only the race-list errors and stops downloads and coroutines; the event list and
        // its data stay as they were.
        m_bEventConfigError = false;
        m_bSocketIOError = false;
        NetworkUtil.m_bStopAllDownloads = true;

        StopAllCoroutines();
        // Drops any drag left over and resets the race window start, so the race list opens again
        // at its first row.
        m_fTouchDeltaY = 0;
        m_iRaceScrollStartIndex = 0;
        m_GUIStage = GUIStage.EventSelectionStage;

        Sound_Ambient.Click();
    }

    private void ResetDataLoadingsStage()
    {
        // Clears the four race download errors so a later race starts with the spinner, then wipes
        // the scene before going back to the race list.
        m_bLandscapeError = false;
        m_bLabelError = false;
        m_bBoatError = false;
        m_bReplayError = false;
        NetworkUtil.m_bStopAllDownloads = true;

        ResetData();

        StopAllCoroutines(); // to make sure the forwarder for the info is disabled

        m_GUIStage = GUIStage.RaceSelectionStage;

        Sound_Ambient.Click();
    }

    private void ResetRacingStage()
    {
        // Only ResetData runs here; downloads are not told to stop, unlike the loading-stage
        // reset.
        ResetData();

        m_GUIStage = GUIStage.RaceSelectionStage;

        Sound_Ambient.Click();
    }
}
