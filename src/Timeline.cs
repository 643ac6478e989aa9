/*
 * Runs race playback and draws the bottom control bar for a Unity race viewer. Update moves the
 * playback position each frame while the GUI is in the racing stage, clamps it between RaceData's
 * start offset and maximum time, and pushes it to RaceData; it also scrolls the help panel by
 * touch and slides the bar in or out. Render draws either a mark-progress bar (live mode) or a
 * seekable time slider (replay), then the toggle buttons, and only queues seeks that Update
 * applies on the next frame. Display flags live in public statics, and six of them are loaded from
 * PlayerPrefs in Start and saved in OnApplicationQuit.
 */
using UnityEngine;
using System;

public class Timeline : MonoBehaviour {
	
	public GUISkin m_GUISkin_Menu;

	/// <summary>
	/// Playback multiplier applied to frame time in Update; the fast-forward button cycles it 1, 2,
	/// 4, 8, 16, 32 and back to 1, and live mode forces it to 1.
	/// </summary>
	public static int		m_iPlaybackSpeed = 1;
	public static bool 		m_bPlay = true;
	/// <summary>
	/// Current playback time, on the same timebase as RaceData.m_fStartOffset and
	/// RaceData.GetMaximumTime(); Update keeps it within that range.
	/// </summary>
	public static float		m_fPosition;
	
	public static float		m_fMaxPlayTime;
	public static bool 		m_bLiveMode;
	public static bool		m_bIsLiveRace;
	public static bool		m_bForceShow;
	
	/// <summary>
	/// Advances with real frame time whether or not playback is paused, so switching back to live
	/// resumes where live data would now be, capped at the maximum time.
	/// </summary>
	public static float		m_fLastLivePosition;
	/// <summary>
	/// Set on every seek and whenever speed exceeds 1x; this class only ever sets it to true.
	/// </summary>
	public static bool		m_bDirectMove;
	public static bool		m_bMuteAudio;
	public static bool 		m_bRecalcZoom;
	public static bool 		m_bShowDistance;
	public static bool		m_bShowTrails;
	public static bool		m_bShowLead;
	public static bool		m_bShowWind;
	public static bool		m_bShowInfo;
	public static bool		m_bShowCompare;
	public static bool		m_bShowHelp;
	
	private Texture			m_IconPlay;
	private Texture			m_IconPause;
	private Texture			m_IconReset;
	private Texture 		m_IconNext;
	private Texture 		m_IconPrevious;
	private Texture 		m_IconFFW;
	private Texture			m_IconTLshow;
	private Texture			m_IconTLhide;
	private Texture			m_IconHelp;
	
	/// <summary>
	/// Icons for the toggle buttons; from 0 to 23 they come in pairs with the "_B" variant at the
	/// even index. Render shows the even one while a flag is on, except for mute, which shows 19
	/// while muted.
	/// </summary>
	private Texture[]		m_texButtons = new Texture[27];
	
	public static bool 		m_bShowCourse = true;
	public static bool 		m_bShowRanking = true;
	
	/// <summary>
	/// Selects the follow-button icon (0 to 4); that button cycles 0, 1, 2 and back to 0, and the
	/// overview button sets 3.
	/// </summary>
	public static int 		m_iFollowType = 2;
	public static int 		m_iFollowRank = 1;
	
	private bool 			m_bTimelineShow = true;
	/// <summary>
	/// Vertical offset of the control bar in GUI units, 0 (shown) to 80 (hidden). Update moves it 2
	/// units per frame, so a full slide takes 40 frames.
	/// </summary>
	private float 			m_fTimelinePos;
	
	/// <summary>
	/// One-shot requests from the previous/next buttons; the replay branch of Render consumes them
	/// on its next pass through the event list.
	/// </summary>
	private bool 			m_bGotoNextMark = false;
	private bool 			m_bGotoPreviousMark = false;
	
	/// <summary>
	/// Controls are skipped below 0.01, and each button acts only above 0.75; this class only
	/// initializes it.
	/// </summary>
	private float			m_fAlpha = 1.0f;
	private float			m_fFadeOut = 1.0f;
	
	private AudioSource 	m_audSeaGull;
	private AudioSource 	m_audWaves;
	private AudioSource 	m_audWind;
	private AudioSource 	m_audHornLong;
	private AudioSource 	m_audHornShort;
	private AudioSource 	m_audRain;
	
	private Vector2			m_v2HelpScrollPosition = new Vector2();
	/// <summary>
	/// Hit area for help-panel touch scrolling in unscaled GUI units; ShowHelpScreen overwrites it
	/// with the drawn panel size.
	/// </summary>
	private Rect			m_HelpRect = new Rect(50, 150, 1500, MainGUI.m_bUse16_10 ? 770 : 970);
	
	private TouchControl 	m_TouchControl;
	private bool			m_bTouchMoved;
	/// <summary>
	/// Last drag step of the help list, handed by ref to TouchControl.MoveList together with the
	/// scroll offset whenever no drag is in progress.
	/// </summary>
	private static float	m_fTouchDeltaY;

	// Use this for initialization
	void Start () {
		// Every object is looked up by name, so a renamed or missing object makes the chained
		// GetComponent call throw a NullReferenceException.
		GameObject GO_mainCamera = GameObject.Find("Main Camera");
		m_TouchControl = GO_mainCamera.GetComponent<TouchControl>();
		
		m_audSeaGull = GameObject.Find("SeaGull").GetComponent<AudioSource>();
		m_audWaves = GameObject.Find("Waves").GetComponent<AudioSource>();
		m_audWind = GameObject.Find("WindSound").GetComponent<AudioSource>();
		m_audHornLong = GameObject.Find("Horn_Long").GetComponent<AudioSource>();
		m_audHornShort = GameObject.Find("Horn_Short").GetComponent<AudioSource>();
		m_audRain = GameObject.Find("RainDrops").GetComponent<AudioSource>();
		
		m_IconPlay = Resources.Load("PlayerControl/Icon_Play") as Texture;
		m_IconPause = Resources.Load("PlayerControl/Icon_Pause") as Texture;
		m_IconReset = Resources.Load("PlayerControl/Icon_Reset") as Texture;
		m_IconNext = Resources.Load("PlayerControl/Icon_Next") as Texture;
		m_IconPrevious = Resources.Load("PlayerControl/Icon_Previous") as Texture;
		m_IconFFW = Resources.Load("PlayerControl/Icon_FFW") as Texture;
		m_IconHelp = Resources.Load("GUI/Gui_Btn_Help_W") as Texture;
		
		m_texButtons[0] = Resources.Load("GUI/Gui_Btn_Leader_B") as Texture;
		m_texButtons[1] = Resources.Load("GUI/Gui_Btn_Leader_W") as Texture;
		m_texButtons[2] = Resources.Load("GUI/Gui_Btn_Path_B") as Texture;
		m_texButtons[3] = Resources.Load("GUI/Gui_Btn_Path_W") as Texture;
		m_texButtons[4] = Resources.Load("GUI/Gui_Btn_Ranking_B") as Texture;
		m_texButtons[5] = Resources.Load("GUI/Gui_Btn_Ranking_W") as Texture;
		m_texButtons[6] = Resources.Load("GUI/Gui_Btn_View_List_B") as Texture;
		m_texButtons[7] = Resources.Load("GUI/Gui_Btn_View_List_W") as Texture;
		m_texButtons[8] = Resources.Load("GUI/Gui_Btn_View_Sel_B") as Texture;
		m_texButtons[9] = Resources.Load("GUI/Gui_Btn_View_Sel_W") as Texture;
		m_texButtons[10] = Resources.Load("GUI/Gui_Btn_View_Top3_B") as Texture;
		m_texButtons[11] = Resources.Load("GUI/Gui_Btn_View_Top3_W") as Texture;
		m_texButtons[12] = Resources.Load("GUI/Gui_Btn_Wind_B") as Texture;
		m_texButtons[13] = Resources.Load("GUI/Gui_Btn_Wind_W") as Texture;
		m_texButtons[14] = Resources.Load("GUI/Gui_Btn_Info_B") as Texture;
		m_texButtons[15] = Resources.Load("GUI/Gui_Btn_Info_W") as Texture;
		m_texButtons[16] = Resources.Load("GUI/Gui_Btn_View_Trg_B") as Texture;
		m_texButtons[17] = Resources.Load("GUI/Gui_Btn_View_Trg_W") as Texture;
		m_texButtons[18] = Resources.Load("GUI/Gui_Btn_Sound_B") as Texture;
		m_texButtons[19] = Resources.Load("GUI/Gui_Btn_Sound_W") as Texture;
		m_texButtons[20] = Resources.Load("GUI/Gui_Btn_Overview_B") as Texture;
		m_texButtons[21] = Resources.Load("GUI/Gui_Btn_Overview_W") as Texture;
		m_texButtons[22] = Resources.Load("GUI/Gui_Btn_Distances_B") as Texture;
		m_texButtons[23] = Resources.Load("GUI/Gui_Btn_Distances_W") as Texture;
		m_texButtons[24] = Resources.Load("GUI/Gui_Btn_View_Cmp_W") as Texture;
		m_texButtons[25] = Resources.Load("GUI/Gui_Btn_Compare_W") as Texture;
		m_texButtons[26] = Resources.Load("GUI/Gui_Btn_Compare_B") as Texture;
		
		m_IconTLshow = Resources.Load("GUI/Gui_Btn_In_W") as Texture;
		m_IconTLhide = Resources.Load("GUI/Gui_Btn_Out_W") as Texture;
		
		// Flags are stored as 1/0 ints. All of them default to off except ranking, and mute is
		// applied at once so the audio sources match the saved setting.
		m_bMuteAudio = PlayerPrefs.GetInt("TL_MuteAudio", 0) == 1 ? true : false;
		m_bShowDistance = PlayerPrefs.GetInt("TL_Distance", 0) == 1 ? true : false;
		m_bShowTrails = PlayerPrefs.GetInt("TL_Trails", 0) == 1 ? true : false;
		m_bShowLead = PlayerPrefs.GetInt("TL_Lead", 0) == 1 ? true : false;
		m_bShowInfo = PlayerPrefs.GetInt("TL_Info", 0) == 1 ? true : false;
		m_bShowRanking = PlayerPrefs.GetInt("TL_Ranking", 1) == 1 ? true : false;
		
		MuteAudio(m_bMuteAudio);
	}
	/// <summary>
	/// Saves the same six flags that Start loads; the wind, compare and follow settings are not
	/// persisted.
	/// </summary>
	void OnApplicationQuit () {
		PlayerPrefs.SetInt("TL_MuteAudio", m_bMuteAudio ? 1 : 0);
		PlayerPrefs.SetInt("TL_Distance", m_bShowDistance ? 1 : 0);
		PlayerPrefs.SetInt("TL_Trails", m_bShowTrails ? 1 : 0);
		PlayerPrefs.SetInt("TL_Lead", m_bShowLead ? 1 : 0);
		PlayerPrefs.SetInt("TL_Info", m_bShowInfo ? 1 : 0);
		PlayerPrefs.SetInt("TL_Ranking", m_bShowRanking ? 1 : 0);
	}
	
	/// <summary>
	/// Resets the shared playback state for a new race and enters live mode at position 0. Info,
	/// compare, mute and the follow rank are left as they are.
	/// </summary>
	public static void ClearAllData() {
		// Setup timeline/player states
		m_fLastLivePosition = 0;
		m_fPosition = 0;
		m_iPlaybackSpeed = 1;
		m_bPlay = true;
		m_fMaxPlayTime = 0;
		m_bLiveMode = true;
		m_bIsLiveRace = false;
		
		m_bRecalcZoom = false;
		m_bShowDistance = false;
		m_bShowTrails = false;
		m_bShowLead = false;
		m_bShowCourse = true;
		m_bShowWind = false;
		m_bShowRanking = true;
		m_bShowHelp = false;
		
		m_fTouchDeltaY = 0;
		
		m_iFollowType = 2;
	}
	// Update is called once per frame
	void Update () {
		if (MainGUI.m_GUIStage == MainGUI.GUIStage.RacingStage) {
			// The floor at the start offset means the first frame jumps straight to the start
			// offset when it is above zero.
			m_fLastLivePosition = Mathf.Max(RaceData.m_fStartOffset, (m_fLastLivePosition + Time.deltaTime));
			
			if (m_bPlay) {
				// Example: speed 4 with a 0.02 s frame adds 0.08 s. The max is applied last, so if
				// the maximum time were below the start offset, the start offset would win.
				m_fPosition = Mathf.Max(RaceData.m_fStartOffset, Math.Min(RaceData.GetMaximumTime(), m_fPosition + Time.deltaTime * m_iPlaybackSpeed));
			}
			
			// Sent every frame, even when paused, so that seeks made in Render reach RaceData on
			// the next Update.
			RaceData.SetCurrentTime(m_fPosition);
			
			// Stays set once any frame runs faster than 1x.
			m_bDirectMove = m_bDirectMove || m_iPlaybackSpeed > 1;

			// With no touch, MoveList continues the help-list scroll; 1400 matches the height of
			// the help scroll content.
			if (Input.touchCount == 0) {
				m_TouchControl.MoveList(ref m_fTouchDeltaY, ref m_v2HelpScrollPosition.y, Time.deltaTime, 1400);
			} else {
				if (Input.touchCount > 0) {
					Touch	firstTouch = Input.GetTouch(0);
					Vector2	touchPos = firstTouch.position;
					
					// Touch y counts from the bottom and GUI y from the top; the position is
					// flipped here and then scaled into GUI units before being tested against
					// m_HelpRect.
					touchPos.y = Screen.height - touchPos.y;
					
					if (firstTouch.phase == TouchPhase.Began && m_HelpRect.Contains(Vector2.Scale(touchPos, MainGUI.m_v2GUIScaleInverse))) {
						// A new touch inside the panel zeroes the drag step, which stops any
						// continuing scroll.
						m_fTouchDeltaY = 0;
					} else if (firstTouch.phase == TouchPhase.Moved) {
						if (m_HelpRect.Contains(Vector2.Scale(touchPos, MainGUI.m_v2GUIScaleInverse))) {
							m_bTouchMoved 			= true;
							// The drag is converted to GUI units and added straight to the scroll
							// offset, so dragging upward raises the offset.
							m_fTouchDeltaY 			= firstTouch.deltaPosition.y / MainGUI.m_v2GUIScale.y;
							m_v2HelpScrollPosition.y += m_fTouchDeltaY;
						}
					} else {
						// Stationary, ended and cancelled touches land here; outside the panel the
						// list keeps moving through MoveList.
						m_bTouchMoved = false;
						if (!m_HelpRect.Contains(Vector2.Scale(touchPos, MainGUI.m_v2GUIScaleInverse))) {
							m_TouchControl.MoveList(ref m_fTouchDeltaY, ref m_v2HelpScrollPosition.y, Time.deltaTime, 1400);
						}
					}
				}
			}
			
			// Slides toward 0 (shown) or 80 (hidden) by 2 units per frame and clamps at the ends.
			if (m_bTimelineShow){
				m_fTimelinePos = Mathf.Max(0, m_fTimelinePos - 2);
			} else {
				m_fTimelinePos = Mathf.Min(80, m_fTimelinePos + 2);
			}
		}
	}
	
	/// <summary>
	/// Draws the progress bar and the control bar with immediate-mode GUI calls, so it has to run
	/// during a GUI pass. Clicks only change fields, which Update applies to RaceData on the next
	/// frame.
	/// </summary>
	public void Render() {
		// Live branch: progress is measured in marks rounded, not in time.
		if (m_bLiveMode) {
			float fTime = 0, fRacetime = 0, fWindDirection = 0, fDistToNext = 0, fWindSpeed = 0, fRefLat = 0, fRefLon = 0, fTargetAngle = 0;
			int iRaceStatus = 0, iNextMarkRound = 0, iMarkCount = 0, iTemperature = 0, iHumidity = 0;
			string sWeather = string.Empty;

			// Of the frame data, the bar uses only the next-mark index and the distance to the
			// next mark.
			RaceData.GetCurrentFrame(ref fTime, ref fRacetime, ref iRaceStatus, ref fDistToNext, ref iNextMarkRound, ref fWindDirection, ref fWindSpeed, ref iTemperature, ref iHumidity, ref sWeather, ref fRefLat, ref fRefLon);
			iMarkCount = RaceData.GetMarkCount();
			
			GUI.BeginGroup(new Rect(50, 90, 1500, 30));
				// Example: 5 marks give 1496 / 4 = 374 units per step; Max(1, ...) prevents a
				// division by zero with 0 or 1 marks.
				float fStepSize = 1496f / Mathf.Max(1,(iMarkCount - 1));
				// Example: with iNextMarkRound 3 and a 374-unit step, 2 * 374 = 748 units are
				// filled.
				float fProgress = Mathf.Max(0, iNextMarkRound - 1) * fStepSize;
							
				GUI.Box(new Rect(0, 5, 1500, 20), string.Empty, m_GUISkin_Menu.customStyles[16]);
				
				GUI.Box(new Rect(2, 7, 1496, 16), string.Empty, m_GUISkin_Menu.customStyles[14]);
				GUI.Box(new Rect(2, 7, fProgress, 16), string.Empty, m_GUISkin_Menu.customStyles[15]);
			
				float 	fMarkTime = 0;
				float 	fMarkDist2 = 0;
				int 	iMarkAction = 0, iNextMark2 = 0;
				
				int 	iRaceStatus2 = 0;
				
				// Fetches the event at iNextMarkRound - 1 and uses its distance in the partial
				// fill below.
				bool	bCurrMark = RaceData.GetRaceEvent(iNextMarkRound - 1, ref fMarkTime, ref iRaceStatus2, ref fMarkDist2, ref iNextMark2);
				
				if (bCurrMark) {
					// Example: an event distance of 200 against a current distance of 800 gives
					// 374 * (1 - 0.25) = 280.5 units. The fill is clamped at 0 when the event
					// distance is the larger one.
					float dist = fStepSize * Mathf.Max(0, 1.0f - fMarkDist2/fDistToNext);
					// Drawn in the group's space, right after the filled steps of the bar.
					GUI.Box(new Rect(2 + fProgress, 7, dist, 16), string.Empty, m_GUISkin_Menu.customStyles[15]);	
				}
				
							
				for (int i = 0; i < iMarkCount; ++i) {
					// Marks below the next-mark index count as rounded and use style 13.
					bool isVisited = iNextMarkRound > i;
					
					string text = i == 0 ? "S" : i == iMarkCount - 1 ? "F" : i.ToString();
					
					// Centers a 30-unit badge on the step and clamps it to 0–1470 so it stays
					// inside the 1500-wide group; step 2 at 374 gives 748 - 15 = 733.
					int pos = Mathf.Min(1470, Mathf.Max(0, (int)(fStepSize * i + 0.5f) - 15));
					
					GUI.Box(new Rect(pos, 0, 30, 30), string.Empty, m_GUISkin_Menu.customStyles[16]);
					GUI.Box(new Rect(pos+2, 2, 26, 26), text, m_GUISkin_Menu.customStyles[isVisited ? 13 : 17]);
				}
			GUI.EndGroup();
		} else {
			GUI.BeginGroup(new Rect(50, 90, 1500, 30));
				float	fMarkTime = 0;
				// The replay slider and its mark buttons are drawn only when this span is
				// positive.
				float 	fLength = RaceData.GetRaceEventSpan(ref fMarkTime);
				
				if (fLength > 0) {
					// GUI units per second of race; a 3000 s race gives 0.5 units per second.
					float fFrameCoeff = 1500.0f / (RaceData.GetMaximumTime() - RaceData.m_fStartOffset);
					float	fTime = m_fPosition - RaceData.m_fStartOffset;
					
					GUI.Box(new Rect(0, 5, 1500, 20), string.Empty, m_GUISkin_Menu.customStyles[16]);
					
					GUI.Box(new Rect(2, 7, 1496, 16), string.Empty, m_GUISkin_Menu.customStyles[14]);
					// Filled width is the elapsed time times the scale, less the 2-unit inset.
					GUI.Box(new Rect(2, 7, fFrameCoeff * fTime - 2, 16), string.Empty, m_GUISkin_Menu.customStyles[15]);
				
					float 	fMarkDist = 0;
					int 	iMarkAction = 0, iNextMark = 0;
					
					int 	iRaceStatus = 0;
					
					bool	bGotoMarker			 	= false;
					float	fGotoTimeOffset 		= 0;
					
					for (int i = 0; i < RaceData.GetRaceEventCount(); ++i) {
						if (RaceData.GetRaceEvent(i, ref fMarkTime, ref iRaceStatus, ref fMarkDist, ref iNextMark)) {
							// Event times are rebased to the start offset so they share the
							// slider's scale.
							fMarkTime -= RaceData.m_fStartOffset;

							string text;
							// The first event is labelled "S" and status 2 with next mark 255 is
							// "F"; otherwise the label is the next mark minus one, and a next mark
							// of 1 or less gives an empty label, which hides the badge.
							if (i == 0)
								text = "S";
							else if (iRaceStatus == 2 && iNextMark == 255)
								text = "F";
							else
								text = iNextMark > 1 ? (iNextMark - 1) + string.Empty : string.Empty;
							
							if (iRaceStatus < 3 && text.Length > 0) {
								int pos = Mathf.Min(1470, Mathf.Max(0, (int)(fFrameCoeff * fMarkTime + 0.5f) - 15));
								
								GUI.Box(new Rect(pos, 0, 30, 30), string.Empty, m_GUISkin_Menu.customStyles[16]);
								// Events already passed use style 13. Clicking a badge seeks to
								// that event.
								if (GUI.Button(new Rect(pos+2, 2, 26, 26), text, m_GUISkin_Menu.customStyles[fTime > fMarkTime ? 13 : 17])) {
									bGotoMarker = true;
									fGotoTimeOffset = fMarkTime;
									
									Sound_Ambient.Click();
								}
							}
							
							// Each event that qualifies overwrites the target, so the last one in
							// list order lying more than 5 s behind the position wins. The margin
							// steps past a mark the playhead has just reached.
							if (m_bGotoPreviousMark && m_fPosition - 5 > fMarkTime + RaceData.m_fStartOffset) {
								bGotoMarker = true;
								fGotoTimeOffset = fMarkTime;
							}
							
							// Clearing the flag here lets only the first event in list order that
							// lies ahead of the position become the target.
							if (m_bGotoNextMark && m_fPosition < fMarkTime + RaceData.m_fStartOffset) {
								bGotoMarker = true;
								fGotoTimeOffset = fMarkTime;
								
								m_bGotoNextMark = false;
							}
						}
					}
					// Both requests are dropped after one pass; when the span is not positive this
					// code is skipped and they stay pending.
					m_bGotoPreviousMark = false;
					m_bGotoNextMark = false;
					
					if (bGotoMarker) {
						m_fPosition = fGotoTimeOffset + RaceData.m_fStartOffset;
												
						m_bDirectMove = true;
					} else {
						// Holding the mouse over the slider scrubs. The mouse is mapped to
						// unscaled GUI space, so at 0.5 units per second an x of 800 gives (800 -
						// 50) / 0.5 = 1500 s after the start offset.
						if (Input.GetMouseButton(0)) {
							//Update Player Time Slider
							Rect 	sliderRect 	= new Rect(50, 90, 1500, 30);
							Vector2	mousePos	= new Vector2(Input.mousePosition.x*MainGUI.m_v2GUIScaleInverse.x, (Screen.height - Input.mousePosition.y)*MainGUI.m_v2GUIScaleInverse.y);
							
							
							if (sliderRect.Contains(mousePos)) {
								m_fPosition = ((mousePos.x-50) / fFrameCoeff) + RaceData.m_fStartOffset;
								m_bDirectMove = true;
							}
						}
					}
				}
			GUI.EndGroup();
		}

		if (m_fAlpha < 0.01f) {
			return;
		}
		
		// Tints every control drawn after this point by m_fAlpha and keeps the current RGB.
		Color colorBefore = GUI.color;
		// Next Color...
		Color colorNext = new Color(colorBefore.r, colorBefore.g, colorBefore.b, m_fAlpha);
		GUI.color = colorNext;
		
		// The show/hide button stays in place; the y position depends on the 16:10 layout.
		GUI.BeginGroup(new Rect(0, MainGUI.m_bUse16_10 ? 930 : 1130, 1600, 80));
			GUI.Box(new Rect(1510, 0, 100, 80), string.Empty, m_GUISkin_Menu.customStyles[12]);
			
			if (GUI.Button(new Rect(1530, 10, 50, 50), !m_bTimelineShow ? m_IconTLshow : m_IconTLhide, m_GUISkin_Menu.customStyles[17])) {
				Sound_Ambient.Click();
				m_bTimelineShow = !m_bTimelineShow;
			}
		GUI.EndGroup();
		
		// The main bar drops by m_fTimelinePos, and the full 80 units move it below its own
		// 80-unit height.
		GUI.BeginGroup(new Rect(0, MainGUI.m_bUse16_10 ? 930 + m_fTimelinePos : 1130 + m_fTimelinePos, 1600, 80));
			GUI.Box(new Rect(-5, 0, 1515, 80), string.Empty, m_GUISkin_Menu.customStyles[12]);
		
			if (m_bIsLiveRace) {
				// Only live races get this toggle. Leaving live pauses playback; entering live
				// resets the speed to 1x and jumps to the last live position, capped at the
				// maximum time.
				if (GUI.Button(new Rect(20, 10, 80, 50), m_bLiveMode ? "replay" : "live", m_GUISkin_Menu.customStyles[17]) && m_fAlpha > 0.75f) {
					
					m_bLiveMode = !m_bLiveMode;
					m_bPlay = m_bLiveMode;
					RaceData.SetLiveMode(m_bLiveMode);
					
					if (m_bLiveMode) {
						m_iPlaybackSpeed = 1;
						m_fPosition = Math.Min(RaceData.GetMaximumTime(), m_fLastLivePosition);
					}
				}
			}
			
			
			// The transport controls shift 100 units right when the live/replay toggle occupies
			// the left slot.
			GUI.BeginGroup(new Rect(m_bIsLiveRace ? 120 : 20, 10, 2000, 70));
			if (!m_bLiveMode) {
				if(GUI.Button (new Rect(0, 0, 50, 50), m_IconPrevious, m_GUISkin_Menu.customStyles[18]) && m_fAlpha > 0.75f) {
					m_bGotoPreviousMark = true;
					Sound_Ambient.Click();
				}
							
				if(GUI.Button (new Rect(60, 0, 50, 50), (m_bPlay && m_iPlaybackSpeed == 1) ? m_IconPause : m_IconPlay, m_GUISkin_Menu.customStyles[18]) && m_fAlpha > 0.75f) {
					// At 1x this toggles pause. At a higher speed, a click while playing drops
					// back to 1x and a click while paused resumes at the current speed.
					if (m_iPlaybackSpeed == 1) {
						m_bPlay = !m_bPlay;
					} else {
						if (m_bPlay) {
							m_iPlaybackSpeed = 1;
						} else {
							m_bPlay = true;
						}
					}

					Sound_Ambient.Click();
				}
				
				if(GUI.Button (new Rect(120, 0, 50, 50), m_IconFFW, m_GUISkin_Menu.customStyles[18]) && m_fAlpha > 0.75f) {
					// Doubles up to 32x; a click at 32x wraps back to 1x.
					m_iPlaybackSpeed = m_iPlaybackSpeed < 32 ? Math.Min(32, m_iPlaybackSpeed * 2) : 1;
					
					Sound_Ambient.Click();
				}
							
				if(GUI.Button (new Rect(180, 0, 50, 50), m_IconNext, m_GUISkin_Menu.customStyles[18]) && m_fAlpha > 0.75f) {
					m_bGotoNextMark = true;
					
					Sound_Ambient.Click();
				}
				GUI.Label(new Rect(240, 10, 50, 50), m_iPlaybackSpeed + "x", m_GUISkin_Menu.customStyles[6]);
			} else {
				// Live mode always plays in real time.
				m_iPlaybackSpeed = 1;
			}
			GUI.EndGroup();
						
			if( GUI.Button (new Rect(440, 10, 50, 50), m_bShowRanking ? m_texButtons[4] : m_texButtons[5], m_GUISkin_Menu.customStyles[m_bShowRanking ? 19 : 18]) && m_fAlpha > 0.75f) {
				
				m_bShowRanking = !m_bShowRanking;
				
				Sound_Ambient.Click();
			}
						
			if( GUI.Button (new Rect(500, 10, 50, 50), m_bShowInfo ? m_texButtons[14] : m_texButtons[15], m_GUISkin_Menu.customStyles[m_bShowInfo ? 19 : 18]) && m_fAlpha > 0.75f) {
				m_bShowInfo = !m_bShowInfo;
				Sound_Ambient.Click();
			}
			
			if( GUI.Button (new Rect(560, 10, 50, 50), m_bShowCompare ? m_texButtons[26] : m_texButtons[25], m_GUISkin_Menu.customStyles[m_bShowCompare ? 19 : 18]) && m_fAlpha > 0.75f) {
				m_bShowCompare = !m_bShowCompare;
				
				// Turning comparison off clears the selection and returns to follow mode 2.
				if (!m_bShowCompare) {
					CompetitorList.ClearCompare(true);
					m_iFollowType = 2;
				} else {
					CompetitorList.InitCompare();
				}
				Sound_Ambient.Click();
			}
			
			if( GUI.Button (new Rect(760, 10, 50, 50), m_bShowTrails ? m_texButtons[2] : m_texButtons[3], m_GUISkin_Menu.customStyles[m_bShowTrails ? 19 : 18]) && m_fAlpha > 0.75f) {
				
				m_bShowTrails = !m_bShowTrails;

				Sound_Ambient.Click();
			}
			
			if (GUI.Button (new Rect(820, 10, 50, 50), m_bShowLead ? m_texButtons[0] : m_texButtons[1], m_GUISkin_Menu.customStyles[m_bShowLead ? 19 : 18]) && m_fAlpha > 0.75f) {
				
				m_bShowLead = !m_bShowLead;
				Sound_Ambient.Click();
			}
						
			if (GUI.Button (new Rect(880, 10, 50, 50), m_bShowWind ? m_texButtons[12] : m_texButtons[13], m_GUISkin_Menu.customStyles[m_bShowWind ? 19 : 18]) && m_fAlpha > 0.75f) {
				m_bShowWind = !m_bShowWind;
				Sound_Ambient.Click();
			}
			
			if (GUI.Button (new Rect(940, 10, 50, 50), m_bShowDistance ? m_texButtons[22] : m_texButtons[23], m_GUISkin_Menu.customStyles[m_bShowDistance ? 19 : 18]) && m_fAlpha > 0.75f) {
				m_bShowDistance = !m_bShowDistance;
				Sound_Ambient.Click();
			}
			
			Texture currType = null;
			switch(m_iFollowType) {
				case 0: currType = m_texButtons[9]; break;
				case 1: currType = m_texButtons[10]; break;
				case 2: currType = m_texButtons[6]; break;
				case 3: currType = m_texButtons[17]; break;
				case 4: currType = m_texButtons[24]; break;
			}
			if (GUI.Button(new Rect(1180, 10, 100, 50),  currType,
				m_GUISkin_Menu.customStyles[m_iFollowType == 1 || m_iFollowType == 2 ? 19 : 18]) && m_fAlpha > 0.75f) {
				m_bRecalcZoom = true;
				CompetitorList.ClearCompare(true);
				// From 0 or 1 the next mode targets the Tracker/Boats/Top_3 object and clears the
				// selection; from 2 or above it wraps to 0 and reselects the last selected boat.
				m_iFollowType++;
				if (m_iFollowType > 2) {
					
					m_iFollowType = 0;
					
					CompetitorList.SetSelectedBoat(CompetitorList.m_sLastSelectedBoat);
				} else {
					CompetitorList.SetSelectedBoat(string.Empty);
					CameraControl.m_goTarget = GameObject.Find("Tracker/Boats/Top_3");
				}
				Sound_Ambient.Click();
			}
			
			if (GUI.Button (new Rect(1290, 10, 50, 50), m_texButtons[21], m_GUISkin_Menu.customStyles[18]) && m_fAlpha > 0.75f) {
				CompetitorList.ClearCompare(true);
				CompetitorList.SetSelectedBoat(string.Empty);
				// Overview mode: no boat is selected and the camera goes to its free target.
				m_iFollowType = 3;
				m_bRecalcZoom = true;
				CameraControl.m_goTarget = CameraControl.m_goFreeTarget;
				
				Sound_Ambient.Click();
			}
			
			// The styles run the other way round here: the highlighted style marks audio that is
			// on.
			if (GUI.Button (new Rect(1450, 10, 50, 50), m_bMuteAudio ? m_texButtons[19] : m_texButtons[18], m_GUISkin_Menu.customStyles[m_bMuteAudio ? 18 : 19]) && m_fAlpha > 0.75f) {
				m_bMuteAudio = !m_bMuteAudio;
				
				MuteAudio(m_bMuteAudio);
				
				Sound_Ambient.Click();
			}
			
			if (GUI.Button (new Rect(1390, 10, 50, 50), m_IconHelp, m_GUISkin_Menu.customStyles[18]) && m_fAlpha > 0.75f) {
				m_bShowHelp = !m_bShowHelp;
				Sound_Ambient.Click();
			}
		GUI.EndGroup();
		
		// While help is closed, its scroll and drag step stay at zero, so the panel reopens at the
		// top.
		if (m_bShowHelp) {
			ShowHelpScreen();
		} else {
			m_v2HelpScrollPosition.y = 0;
			m_fTouchDeltaY = 0;
		}
				
		// Mirrors RaceData's maximum time into a static once per Render.
		m_fMaxPlayTime = RaceData.GetMaximumTime();
	}
	
	/// <summary>
	/// Draws the modal help panel with a scrollable list of button descriptions, a slider bound to
	/// the same scroll offset, and a close button that resets the scroll.
	/// </summary>
	private void ShowHelpScreen() {
		
		m_HelpRect = new Rect(50, 150, 1500, MainGUI.m_bUse16_10 ? 760 : 960);
		
		GUI.BeginGroup(m_HelpRect);
		
		GUI.Box(new Rect(0, 0, 1500, MainGUI.m_bUse16_10 ? 760 : 960), string.Empty, m_GUISkin_Menu.box);
		
		GUI.Label(new Rect(700, 30, 100, 60), "Help", m_GUISkin_Menu.label);
		
		// The content is 1400 units tall, the same height that Update passes to MoveList.
		m_v2HelpScrollPosition = GUI.BeginScrollView(new Rect(50, 100, 1700, MainGUI.m_bUse16_10 ? 550 : 750), m_v2HelpScrollPosition, new Rect(0, 0, 1500, 1400));
		
			GUI.Label(new Rect(0, 0, 100, 100), m_texButtons[5], m_GUISkin_Menu.customStyles[18]);
			GUI.Label(new Rect(150, 0, 1175, 160), "Show and hide the ranking list.", m_GUISkin_Menu.label);
			
			GUI.Label(new Rect(0, 140, 100, 100), m_texButtons[15], m_GUISkin_Menu.customStyles[18]);
			GUI.Label(new Rect(150, 140, 1175, 160), "Show and hide information about the current selected boat, e.g. name of the sailor(s), current speed or distance to the next mark.", m_GUISkin_Menu.label);
			
			GUI.Label(new Rect(0, 280, 100, 100), m_texButtons[25], m_GUISkin_Menu.customStyles[18]);
			GUI.Label(new Rect(150, 280, 1175, 160), "Enable and disable comparison mode. In comparison mode, you can select two boats and compare them based on their distance to each other.", m_GUISkin_Menu.label);
					
			GUI.Label(new Rect(0, 420, 100, 100), m_texButtons[3], m_GUISkin_Menu.customStyles[18]);
			GUI.Label(new Rect(150, 420, 1175, 160), "Show and hide the path(s) of the current selected boat(s).", m_GUISkin_Menu.label);
			
			GUI.Label(new Rect(0, 560, 100, 100), m_texButtons[1], m_GUISkin_Menu.customStyles[18]);
			GUI.Label(new Rect(150, 560, 1175, 160), "Show and hide the leader line. The leader line indicates which boat is in the lead currently.", m_GUISkin_Menu.label);
			
			GUI.Label(new Rect(0, 700, 100, 100), m_texButtons[13], m_GUISkin_Menu.customStyles[18]);
			GUI.Label(new Rect(150, 700, 1175, 160), "Show and hide arrows which determine the current wind direction.", m_GUISkin_Menu.label);
			
			GUI.Label(new Rect(0, 840, 100, 100), m_texButtons[23], m_GUISkin_Menu.customStyles[18]);
			GUI.Label(new Rect(150, 840, 1175, 160), "Show and hide distance lines for the current leg. The distance between two lines is 25 meters.", m_GUISkin_Menu.label);
			
			GUI.Label(new Rect(0, 980, 100, 100), m_texButtons[9], m_GUISkin_Menu.customStyles[18]);
			GUI.Label(new Rect(150, 980, 1175, 240), "Switch between different follow modes.\nMode 1: Follow the top ten boats.\nMode 2: Follow the current selected boat.\nMode 3: Follow the top three boats.\n\nUse this button to switch back from overview or comparison mode.", m_GUISkin_Menu.label);
			
			GUI.Label(new Rect(0, 1260, 100, 100), m_texButtons[21], m_GUISkin_Menu.customStyles[18]);
			GUI.Label(new Rect(150, 1260, 1175, 160), "Switch to a top view to get an overview of the current course.", m_GUISkin_Menu.label);
			
		GUI.EndScrollView();
		
		// The slider range is 0–825 on the 16:10 layout and 0–625 otherwise.
		m_v2HelpScrollPosition.y = GUI.VerticalSlider(new Rect(1400, 100, 50, MainGUI.m_bUse16_10 ? 550 : 750), m_v2HelpScrollPosition.y, 0, 1625 - (MainGUI.m_bUse16_10 ? 800 : 1000), m_GUISkin_Menu.verticalSlider, m_GUISkin_Menu.verticalSliderThumb);
		
		if (GUI.Button(new Rect(675, MainGUI.m_bUse16_10 ? 670 : 870, 150, 60), "close", m_GUISkin_Menu.customStyles[0])) {
			m_v2HelpScrollPosition.y = 0;
			m_fTouchDeltaY = 0;
			
			m_bShowHelp = false;
			Sound_Ambient.Click();
		}
		
		GUI.EndGroup();
	}
	
	/// <summary>
	/// Applies one mute state to all six ambient sources from Start; click sounds are played
	/// through Sound_Ambient and are not touched here.
	/// </summary>
	private void MuteAudio(bool mute) {
		m_audSeaGull.mute = mute;
		m_audWaves.mute = mute;
		m_audWind.mute = mute;
		m_audHornLong.mute = mute;
		m_audHornShort.mute = mute;
		m_audRain.mute = mute;
	}
}
