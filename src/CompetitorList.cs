/*
 * Keeps a shared ranking of tracked boats, draws it as a fading, scrollable list, and turns taps
 * on its rows into either a single boat selection or a pick for one of two comparison slots.
 * Update runs only in the racing stage. It gives unranked boats places after the ranked ones,
 * eases each row toward its place, fades the panel and scrolls the list from touch input. Render
 * draws the list and a side panel, which shows either the selected boat's details or the two
 * comparison rows. Static state links all of this to Timeline (follow type, show flags) and
 * CameraControl.m_goTarget. A drag flagged in Update stops Render from treating the touched row's
 * button press as a tap.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Needs an object named "Main Camera" that carries a TouchControl component; most of the state
/// below is static, so every instance shares it.
/// </summary>
public class CompetitorList : MonoBehaviour
{
    /// <summary>
    /// Custom styles are picked by number, up to index 11, so this skin needs at least twelve
    /// custom styles.
    /// </summary>
    public GUISkin m_Skin_Menu;

	public class GUIEntry {
		public string m_sID = "";
		public string m_sName = "";
        public string m_sNation = "";
        public string m_sStatus = "";
		/// <summary>
		/// A value of 0 or less means unranked; Update then gives the entry an alternate rank after
		/// all ranked boats.
		/// </summary>
		public int m_iCurrentRank = 0;
        public int m_iCurrentDistToLeader = 0;
        public int m_iCurrentDistToMark = 0;
        public float m_fSpeed = 0.0f;
        public bool m_bSelected = false;

		public RaceData.TrackerType m_eType = RaceData.TrackerType.Undefined;
		public Color m_cCurrentColor = Color.gray;
		public Texture m_texFlag;

		/// <summary>
		/// Fractional 1-based row slot that UpdateGuiListPos eases toward the rank, so rows slide
		/// rather than jump; for example, going from slot 3 to rank 1 gives 2.8, then 2.62, and so
		/// on.
		/// </summary>
		public float m_fRankingPositionGUIList = 0.0f;
		public int m_iAlternateRank = 0;
        /// <summary>
        /// When false, the row is a plain box that cannot be pressed, and SetSelectedBoat will not
        /// select it.
        /// </summary>
        public bool m_bValidPos = false;

		/// <summary>
		/// Exponential smoothing that keeps 90% of the old slot each call; it is called from
		/// Update, so the speed of a slide depends on the frame rate, and a new entry starting at 0
		/// slides in from the top.
		/// </summary>
		public void UpdateGuiListPos() {
			if (m_iCurrentRank > 0)
				m_fRankingPositionGUIList = 0.1f*m_iCurrentRank + 0.9f*m_fRankingPositionGUIList;
			else
				m_fRankingPositionGUIList = 0.1f*m_iAlternateRank + 0.9f*m_fRankingPositionGUIList;
		}

        public bool RenderGUIEntry(GUISkin skin, float fstart, float height) {
            bool buttonPress = false;

            // Row shading alternates on the rounded slot: 2.4 rounds to 2, which is even and gives
            // style 1; 2.6 rounds to 3 and gives style 0.
            bool other = (int)(m_fRankingPositionGUIList + 0.5f) % 2 == 0;
            // Slot 1 sits at y 0 and each slot is 50 units tall, while the row itself is only 40,
            // which leaves a 10-unit gap; slot 2.5 gives y 75.
            float starty = (m_fRankingPositionGUIList - 1) * 50;
            if (fstart > starty + 50 && fstart + height < starty) {
                return buttonPress;
            }

            // The selected style 2 takes precedence over the alternating shade.
            if (m_bValidPos)
                buttonPress = GUI.Button(new Rect(0, starty, 425, 40), "", skin.customStyles[m_bSelected ? 2 : (other ? 1 : 0)]);
            else
                GUI.Box(new Rect(0, starty, 425, 40), "", skin.customStyles[9]);
            
            // Unranked boats get an empty rank label.
            if (m_bValidPos)
                GUI.Label(new Rect(5, starty + 5, 40, 30), "" + (m_iCurrentRank > 0 ? "" + m_iCurrentRank : ""), skin.customStyles[4]);
            
            if (m_texFlag != null)
                GUI.DrawTexture(new Rect(50, starty + 5, 45, 30), m_texFlag, ScaleMode.StretchToFill);
            GUI.Label(new Rect(100, starty + 5, 165, 30), m_sID, skin.customStyles[m_bSelected ? 7 : 5]);

            // Valid rows show status and distance to the leader in separate columns; other rows
            // put the status, or "no Data", in the distance column.
            if (m_bValidPos) {
                if (m_sStatus.Length > 0)
                    GUI.Label(new Rect(265, starty + 5, 65, 30), m_sStatus, skin.customStyles[6]);
                if (m_iCurrentDistToLeader > 0) {
                    // The distance is shown only when it is positive, so the leader (0) shows
                    // none; 125 prints as "+125m".
                    GUI.Label(new Rect(340, starty + 5, 65, 30), "" + m_iCurrentDistToLeader.ToString("+###0m"), skin.customStyles[6]);
                }
            } else
                if (m_sStatus.Length > 0)
                GUI.Label(new Rect(340, starty + 5, 65, 30), m_sStatus, skin.customStyles[6]);
            else
                GUI.Label(new Rect(340, starty + 5, 65, 30), "no Data", skin.customStyles[6]);

            // Tints the colour bar with the boat's colour while keeping the current GUI alpha, so
            // the list fade still applies. This writes the alpha into the stored colour, and the
            // previous GUI colour is restored afterwards.
            Color c = GUI.color;
            m_cCurrentColor.a = c.a;
            GUI.color = m_cCurrentColor;
            if (m_bValidPos)
            GUI.Box(new Rect(410, starty + 5, 10, 30), "", skin.customStyles[4]);
            GUI.color = c;

            return buttonPress;
        }

        /// <summary>
        /// Draws a 400x100 detail card at the origin of the caller's GUI group, including entries
        /// that have no rank.
        /// </summary>
        public void RenderGUIEntryInfo(GUISkin skin) {
            GUI.Box(new Rect(0, 0, 400, 100), "", skin.customStyles[9]);
            GUI.Label(new Rect(5, 5, 40, 30), "" + (m_iCurrentRank > 0 ? "" + m_iCurrentRank : ""), skin.customStyles[4]);
            if (m_texFlag != null)
                GUI.DrawTexture(new Rect(50, 5, 45, 30), m_texFlag, ScaleMode.StretchToFill);
            GUI.Label(new Rect(100, 5, 250, 30), m_sID, skin.customStyles[5]);
            Color c = GUI.color;
            m_cCurrentColor.a = c.a;
            GUI.color = m_cCurrentColor;
            GUI.Box(new Rect(385, 5, 10, 90), "", skin.customStyles[4]);
            GUI.color = c;
            GUI.Label(new Rect(5, 40, 390, 30), m_sName, skin.customStyles[5]);
            if (m_sStatus.Length > 0)
                GUI.Label(new Rect(315, 5, 65, 30), m_sStatus, skin.customStyles[6]);
            // The speed format gives one decimal place, for example 12.34 gives "12.3kts".
            GUI.Label(new Rect(5, 75, 65, 20), "Speed: " + m_fSpeed.ToString("#0.0kts"), skin.customStyles[10]);
            if (m_iCurrentDistToMark > 0)
                GUI.Label(new Rect(195, 75, 165, 20), "to Mark: " + m_iCurrentDistToMark.ToString("####0m"), skin.customStyles[10]);
            else
                GUI.Label(new Rect(195, 75, 165, 20), "to Mark: ", skin.customStyles[10]);
        }

        /// <summary>
        /// When first is true the row goes at y 5, otherwise at y 40; these match the two slot
        /// buttons Render places in the compare panel.
        /// </summary>
        public void RenderGUICompareInfo(GUISkin skin, bool first, float cmpSpeed, float cmpRank) {
            GUI.Label(new Rect(5, first ? 5 : 40, 40, 30), "" + (m_iCurrentRank > 0 ? "" + m_iCurrentRank : ""), skin.customStyles[4]);
            if (m_texFlag != null)
                GUI.DrawTexture(new Rect(50, first ? 5 : 40, 45, 30), m_texFlag, ScaleMode.StretchToFill);
            GUI.Label(new Rect(100, first ? 5 : 40, 200, 30), m_sID, skin.customStyles[5]);
            Color c = GUI.color;
            m_cCurrentColor.a = c.a;
            GUI.color = m_cCurrentColor;
            GUI.Box(new Rect(385, first ? 5 : 40, 10, 30), "", skin.customStyles[4]);
            GUI.color = c;
            GUI.Label(new Rect(280, first ? 5 : 40, 100, 30), m_fSpeed.ToString("#0.0kts"), skin.customStyles[11]);
        }
	}

	/// <summary>
	/// y is the list's scroll offset in GUI units; Render writes it back from the scroll view, and
	/// ClearAllData resets it.
	/// </summary>
	static Vector2   m_v2RankingScrollPosition = new Vector2(0,0);
    /// <summary>
    /// The first registered boat becomes the default here; each later single selection overwrites
    /// it.
    /// </summary>
    public static string m_sLastSelectedBoat = string.Empty;
    Rect m_ListRect = new Rect(50f, 200, 350f, 600f);
    /// <summary>
    /// Kept in registration order, not rank order, because each row's y comes from its own slot;
    /// the comparison IDs are indices into this list, which is why ClearAllData resets them
    /// together with the list.
    /// </summary>
    public static List<GUIEntry> m_lRanking = new List<GUIEntry>();

    /// <summary>
    /// -1 marks an empty comparison slot.
    /// </summary>
    static int m_iCompareID1 = -1, m_iCompareID2 = -1;
    /// <summary>
    /// A true flag means the slot is waiting for a pick, which the next SetSelectedBoat call fills.
    /// </summary>
    static bool m_bSelectedCompare1 = false, m_bSelectedCompare2 = false;
    public static string m_sCompare1 = string.Empty, m_sCompare2 = string.Empty;
	/// <summary>
	/// m_iRankingListHeight is the scroll content height, 50 units per row, and Update sets it.
	/// </summary>
	int m_iMaxRank = 0, m_iRankingListHeight = 0;
	/// <summary>
	/// The panel's opacity runs from 0 to 1 in steps of 0.05 per Update, so a full fade takes 20
	/// updates.
	/// </summary>
	float m_fAlpha = 0f;

	/// <summary>
	/// Set once a drag moves inside the list; while it is true, Render ignores row presses, so
	/// scrolling does not select a boat.
	/// </summary>
	public bool m_bTouchMoved = false;

	/// <summary>
	/// The last drag step in GUI units, kept between frames and passed by reference together with
	/// the scroll offset to TouchControl.MoveList.
	/// </summary>
	private static float m_fTouchDeltaY = 0;

	private TouchControl m_TouchControl;
	private GameObject m_goCameraMain;

	void Awake()
	{
		// GameObject.Find returns null when nothing has that name, and GetComponent on null
		// throws, so the scene must contain this object.
		m_goCameraMain = GameObject.Find("Main Camera");
		m_TouchControl = m_goCameraMain.GetComponent<TouchControl>();
	}

	/// <summary>
	/// ClearCompare(true) also hides the comparison view in Timeline, and the slot indices are
	/// cleared because they point into the list that was just emptied.
	/// </summary>
	public static void ClearAllData()
	{
		m_fTouchDeltaY = 0;
        m_v2RankingScrollPosition.y = 0;
        m_lRanking.Clear();
        ClearCompare(true);

        m_iCompareID1 = -1;
        m_iCompareID2 = -1;
        m_sCompare1 = string.Empty;
        m_sCompare2 = string.Empty;
	}

    /// <summary>
    /// A forced clear drops both pending picks and hides the comparison. Otherwise the comparison
    /// is hidden only when no slot is waiting for a pick, and pending picks are left as they are.
    /// </summary>
    public static void ClearCompare(bool force)
    {
        if (force) {
            m_bSelectedCompare1 = false;
            m_bSelectedCompare2 = false;
            Timeline.m_bShowCompare = false;
        }
        else {
            if (!m_bSelectedCompare1 && !m_bSelectedCompare2)
                Timeline.m_bShowCompare = false;
        }
    }

    /// <summary>
    /// Cancels pending picks and, if either slot holds a boat, switches to follow type 4 with the
    /// camera on the Top_3 object; otherwise the follow type stays as it was.
    /// </summary>
    public static void InitCompare()
    {
        m_bSelectedCompare1 = false;
        m_bSelectedCompare2 = false;

        Timeline.m_iFollowType = (m_iCompareID1 > -1 || m_iCompareID2 > -1) ? 4 : Timeline.m_iFollowType;

        if (Timeline.m_iFollowType == 4) {
            CameraControl.m_goTarget = GameObject.Find("Tracker/Boats/Top_3");
        }
    }

	/// <summary>
	/// A second entry with an ID already present is ignored, so the first registration wins; the
	/// scan is linear in the list length.
	/// </summary>
	public static void RegisterTracker(GUIEntry entry) {
        for (int i=0; i<m_lRanking.Count; i++)
        {
            if (m_lRanking[i].m_sID == entry.m_sID)
            {
                return;
            }
        }
		m_lRanking.Add(entry);
        if (m_sLastSelectedBoat.Length == 0)
        {
            m_sLastSelectedBoat = entry.m_sID;
        }
	}
	
	void Update () {
        if (MainGUI.m_GUIStage == MainGUI.GUIStage.RacingStage)
        {
            // Collects unranked entries in list order so they can be placed below the highest
            // rank.
            List<GUIEntry> GUIlNewRace = new List<GUIEntry>();

            int highestRank = 0;
            for (int i = 0; i < m_lRanking.Count; ++i)
            {
                if (m_lRanking[i].m_iCurrentRank < 1) {
                    GUIlNewRace.Add(m_lRanking[i]);
                }
                else {
                    highestRank = Mathf.Max(highestRank, m_lRanking[i].m_iCurrentRank);
                }
            }

            // For example, a highest rank of 8 and 3 unranked boats give 11 rows × 50 = 550 units;
            // those three get alternate ranks 9, 10 and 11.
            m_iRankingListHeight = (highestRank + GUIlNewRace.Count) * 50;

            for (int i = 0; i < GUIlNewRace.Count; ++i)
            {
                GUIlNewRace[i].m_iAlternateRank = highestRank + 1 + i;
            }

            for (int i = 0; i < m_lRanking.Count; ++i)
            {
                m_lRanking[i].UpdateGuiListPos();
            }

            if (Timeline.m_bShowRanking)
                m_fAlpha = Mathf.Min(1.0f, m_fAlpha + 0.05f);
            else
                m_fAlpha = Mathf.Max(0.0f, m_fAlpha - 0.05f);

            // The scroll limit is the content height minus the 600-unit visible list; 20 rows give
            // 1000 − 600 = 400.
            if (Input.touchCount == 0)
            {
                m_TouchControl.MoveList(ref m_fTouchDeltaY, ref m_v2RankingScrollPosition.y, Time.deltaTime, m_iRankingListHeight - 600);
            }
            else if (Input.touchCount > 0)
            {
				Touch touch = Input.GetTouch(0);
                
                Vector2 v2Pos = touch.position;
                // Touch y counts up from the bottom of the screen and GUI y counts down from the
                // top, so it is flipped, then scaled into GUI units before testing against
                // m_ListRect.
                v2Pos.y = Screen.height - v2Pos.y;

                if (touch.phase == TouchPhase.Began && m_ListRect.Contains(Vector2.Scale(v2Pos, MainGUI.m_v2GUIScaleInverse)))
                {
                    // A new touch inside the list stops any leftover scroll movement and counts as a
                    // tap until it moves; its end, which the GUI sees after this, is then no tap.
                    m_bTouchMoved = false;
                    m_fTouchDeltaY = 0;
                }
                else if (touch.phase == TouchPhase.Moved)
                {
                    if (m_ListRect.Contains(Vector2.Scale(v2Pos, MainGUI.m_v2GUIScaleInverse)))
                    {
                        m_bTouchMoved = true;

                        // The screen delta is converted to GUI units; an upward drag (positive y)
                        // raises the offset, so the content follows the finger.
                        m_fTouchDeltaY = touch.deltaPosition.y / MainGUI.m_v2GUIScale.y;

                        m_v2RankingScrollPosition.y += m_fTouchDeltaY;
                    }
                }
                else
                {
                    // Stationary, ended or cancelled touches, and touches that began outside the
                    // list, let MoveList run only while the finger is outside the list.
                    if (!m_ListRect.Contains(Vector2.Scale(v2Pos, MainGUI.m_v2GUIScaleInverse)))
                    {
                        m_TouchControl.MoveList(ref m_fTouchDeltaY, ref m_v2RankingScrollPosition.y, Time.deltaTime, m_iRankingListHeight - 600);
                    }
                }
            }

            // In follow type 2 the followed rank is the top visible row: an offset of 120 gives
            // 120/50 = 2, so rank 3.
            if (Timeline.m_iFollowType == 2) {
                Timeline.m_iFollowRank = (int)(m_v2RankingScrollPosition.y / 50) + 1;
            }
        }
	}
	
	/// <summary>
	/// Uses immediate-mode GUI calls, so it must be called during a GUI pass; the list is skipped
	/// entirely while fully faded out.
	/// </summary>
	public void Render()
	{
        if (MainGUI.m_GUIStage == MainGUI.GUIStage.RacingStage && m_fAlpha > 0)
        {
            Color BackUpColor = GUI.color;
            Color CurrentColor = new Color(BackUpColor.r, BackUpColor.g, BackUpColor.b, m_fAlpha);

            GUI.color = CurrentColor;

            // Rebuilt on every call from the aspect flag; Update uses the same rect to hit-test
            // touches.
            m_ListRect = new Rect(10f, MainGUI.m_bUse16_10 ? 200 : 300, 425f, 600f);

            GUI.BeginGroup(m_ListRect);
            // The 475x650 view is larger than the 425x600 group, so the group clips it.
            m_v2RankingScrollPosition = GUI.BeginScrollView(new Rect(0, 0, 475, 650), m_v2RankingScrollPosition, new Rect(0, 0, 425, m_iRankingListHeight));

            for (int i = 0; i < m_lRanking.Count; ++i)
            {
                if (m_lRanking[i].RenderGUIEntry(m_Skin_Menu, m_v2RankingScrollPosition.y, 800)) {
                    // A press counts only if the touch did not drag and help is hidden; it then
                    // switches to follow type 0 and asks for the zoom to be recalculated before
                    // selecting.
                    if (!m_bTouchMoved && !Timeline.m_bShowHelp)
                    {
                        Timeline.m_bRecalcZoom = true;
                        Timeline.m_iFollowType = 0;
                        SetSelectedBoat(m_lRanking[i].m_sID);
                    }
                }
            }

            GUI.EndScrollView();
            GUI.EndGroup();

            GUI.color = BackUpColor;
        }

        // The side panel shows either the info card of the selected boat (only in follow type 0)
        // or the two comparison rows.
        if (Timeline.m_bShowCompare == false)
        {
            if (Timeline.m_bShowInfo && Timeline.m_iFollowType == 0) {
                for (int i = 0; i < m_lRanking.Count; ++i) {
                    if (m_lRanking[i].m_bSelected) {
                        GUI.BeginGroup(new Rect(1190f, MainGUI.m_bUse16_10 ? 200 : 300, 400, 100));
                        m_lRanking[i].RenderGUIEntryInfo(m_Skin_Menu);
                        GUI.EndGroup();
                    }
                }
            }
        }
        else
        {
            GUI.BeginGroup(new Rect(1190f, MainGUI.m_bUse16_10 ? 200 : 300, 400, 75));
            GUI.Box(new Rect(0, 0, 400, 75), "", m_Skin_Menu.customStyles[9]);

            // For an empty slot, pressing toggles waiting for a pick and cancels the other slot's
            // wait; style 2 marks the waiting slot.
            if (m_iCompareID1 < 0) {
                if (GUI.Button(new Rect(5, 5, 390, 30), "select", m_Skin_Menu.customStyles[m_bSelectedCompare1 ? 2 : 0])) {
                    if (!Timeline.m_bShowHelp) {
                        Sound_Ambient.Click();
                        m_bSelectedCompare1 = !m_bSelectedCompare1;
                        m_bSelectedCompare2 = false;
                    }
                }
            }
            else {
                // For a filled slot, an invisible button covers the row. GUI.Button is evaluated
                // before the help check, so the press is always consumed; a press empties the slot
                // and makes it wait, and the row is skipped that frame.
                if (GUI.Button(new Rect(5, 5, 390, 30), "select", GUIStyle.none) && !Timeline.m_bShowHelp) {
                    Sound_Ambient.Click();
                    m_iCompareID1 = -1;
                    m_sCompare1 = string.Empty;
                    m_bSelectedCompare1 = true;
                    m_bSelectedCompare2 = false;
                }
                else {
                    m_lRanking[m_iCompareID1].RenderGUICompareInfo(m_Skin_Menu, true, 0, 0);
                }
            }

            if (m_iCompareID2 < 0) {
                if (GUI.Button(new Rect(5, 40, 390, 30), "select", m_Skin_Menu.customStyles[m_bSelectedCompare2 ? 2 : 0])) {
                	if (!Timeline.m_bShowHelp)
                	{
                    	Sound_Ambient.Click();
                    	m_bSelectedCompare1 = false;
                    	m_bSelectedCompare2 = !m_bSelectedCompare2;
                    }
                }
            }
            else {
                if (GUI.Button(new Rect(5, 40, 390, 30), "select", GUIStyle.none) && !Timeline.m_bShowHelp) {
                    Sound_Ambient.Click();
                    m_iCompareID2 = -1;
                    m_sCompare2 = string.Empty;
                    m_bSelectedCompare1 = false;
                    m_bSelectedCompare2 = true;
                }
                else {
					m_lRanking[m_iCompareID2].RenderGUICompareInfo(m_Skin_Menu, false, 0, 0);
                }
            }
            
            GUI.EndGroup();
        }
	}

	/// <summary>
	/// Every entry that does not match the ID, or has no valid position, is deselected, so an
	/// unknown ID clears the whole selection.
	/// </summary>
	public static void SetSelectedBoat(string boatId)
	{
		for (int i = 0 ; i < m_lRanking.Count ; i++)
		{
			if (boatId.Equals(m_lRanking[i].m_sID) && m_lRanking[i].m_bValidPos)
			{
                Sound_Ambient.Click();
                // If slot 2 is waiting, a boat other than the one in slot 1 fills slot 2. Any
                // other pick fills slot 1 unless that boat already sits in slot 2; a filled slot
                // turns its wait off and moves the camera to Top_3.
                if (m_bSelectedCompare2 || m_bSelectedCompare1) {
                    if (m_bSelectedCompare2 && i != m_iCompareID1) {
                            m_bSelectedCompare2 = false;
                            m_iCompareID2 = i;
                            m_sCompare2 = m_lRanking[i].m_sID;
                            Timeline.m_iFollowType = 4;
                            CameraControl.m_goTarget = GameObject.Find("Tracker/Boats/Top_3");
			            }
                    else if (i != m_iCompareID2) {
                            m_bSelectedCompare1 = false;
                            m_iCompareID1 = i;
                            m_sCompare1 = m_lRanking[i].m_sID;
                            Timeline.m_iFollowType = 4;
                            CameraControl.m_goTarget = GameObject.Find("Tracker/Boats/Top_3");
			            }
                }
                else {
                    // No slot is waiting here, so ClearCompare(false) always hides the comparison;
                    // the camera then targets the object named by the boat's ID under
                    // Tracker/Boats.
                    ClearCompare(false);
                    m_lRanking[i].m_bSelected = true;
                    m_sLastSelectedBoat = m_lRanking[i].m_sID;
				    CameraControl.m_goTarget = GameObject.Find("Tracker/Boats/" + boatId);
                }
            }
            else {
                    m_lRanking[i].m_bSelected = false;
            }
		}
	}
}
