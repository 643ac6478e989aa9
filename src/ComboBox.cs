/*
 * Draws a dropdown with immediate-mode GUI calls, so Show runs once per GUI pass and returns the
 * selected index. Each pass draws the main button, a square "X" button beside it and, while open,
 * a boxed scroll view holding a one-column selection grid plus a vertical slider. Touch drags and
 * TouchControl.MoveList flicking share the scroll offset with the slider. While open, it turns GUI
 * off for controls drawn after it, and a later call with enabled false turns it back on.
 */
using UnityEngine;
using System.Collections.Generic;

public class ComboBox
{
    private bool m_bIsComboButtonClicked;
	private bool m_bTouchMoved;
	private float m_fTouchDeltaY;
    private int m_iSelectedItemIndex;
    private Rect m_rectButton;
    private GUIContent m_gcButtonContent;
    private List<GUIContent> m_lListContent;
    private GUIStyle m_gsButtonStyle;
    private GUIStyle m_gsBoxStyle;
    private GUIStyle m_gsListStyle;
    private GUIStyle m_gsSliderStyle;
    private GUIStyle m_gsSliderThumbStyle; 
    private TouchControl m_TouchControl;
    private float listRectY;
    private Rect listRect;
    private float maxRectHeight;
    private Rect scrollRect;
    private Vector2 m_v2ScrollPos = new Vector2();

    private Rect m_ClassFilterListRect = new Rect(50, 200, 1500, 750);

    public ComboBox(Rect rect, GUIContent buttonContent, List<GUIContent> listContent, GUIStyle buttonStyle,
        GUIStyle boxStyle, GUIStyle listStyle, GUIStyle sliderStyle, GUIStyle sliderThumbStyle, TouchControl touchControl)
    {
        m_rectButton = rect;
        m_gcButtonContent = buttonContent;
        m_lListContent = listContent;
        m_gsButtonStyle = buttonStyle;
        m_gsBoxStyle = boxStyle;
        m_gsListStyle = listStyle;
        m_gsSliderStyle = sliderStyle;
        m_gsSliderThumbStyle = sliderThumbStyle;
        m_TouchControl = touchControl; 
    }

    /// <summary>
    /// Shared by all instances: when true, the next Show call on any box closes that box's list and
    /// clears the flag.
    /// </summary>
    static private bool m_bForceToUnshow = false;
    public int Show(bool enabled)
    {
        // Skipped while the socket connection is lost, so GUI stays disabled then.
        if (!MainGUI.m_bSocketIOConnectionLost &&
            !enabled)
        {
            MainGUI.m_bGuiEnabled = true;
            GUI.enabled = true;
        }
       
        if (m_bForceToUnshow)
        {
            m_bForceToUnshow = false;
            m_bIsComboButtonClicked = false;
        }
        bool bCloseList = false;
        if (GUI.Button(m_rectButton, m_gcButtonContent, m_gsButtonStyle))
        {
            m_bIsComboButtonClicked = !m_bIsComboButtonClicked;
            // Closing by the main button also resets the scroll offset below.
            bCloseList = !m_bIsComboButtonClicked;
        }
        // The "X" button is square, as wide as the main button is tall, placed 10 units to its
        // right, and resets the selection to the first item.
        if (GUI.Button(new Rect(m_rectButton.x + m_rectButton.width + 10, m_rectButton.y, m_rectButton.height, m_rectButton.height), "X", m_gsButtonStyle))
        {
            m_bIsComboButtonClicked = false;
            bCloseList = true;
			SelectedItemIndex = 0;
        }

        if (m_bIsComboButtonClicked)
        {
			// With no finger down, the last drag delta keeps moving the list, bounded by the
			// scroll range listRect.height - maxRectHeight.
			if(Input.touchCount == 0) {
				// Move list continously after it has been moved to make a fading flickable list
				m_TouchControl.MoveList(ref m_fTouchDeltaY, ref m_v2ScrollPos.y, Time.deltaTime, listRect.height - maxRectHeight);
			} 
			else if(Input.touchCount > 0) {
				Touch touch = Input.GetTouch(0);
				Vector2 pos = touch.position;
				// Touch y counts up from the screen bottom and GUI y counts down from the top, so
				// it is flipped and then scaled into GUI units before hit tests.
				pos.y = Screen.height - pos.y;
				
				// Check first touch phase
				if(touch.phase == TouchPhase.Began) {
					// Disable flicking if the list is touched
					if(scrollRect.Contains(Vector2.Scale(pos,MainGUI.m_v2GUIScaleInverse))) {
						m_bTouchMoved = false;
						m_fTouchDeltaY = 0.0f;
					}
                } 
				else if(touch.phase == TouchPhase.Moved) {
                    if(scrollRect.Contains(Vector2.Scale(pos,MainGUI.m_v2GUIScaleInverse))) {
						m_bTouchMoved = true;
						
						// The drag delta is converted from screen pixels to GUI units before
						// moving the scroll offset.
						m_fTouchDeltaY = touch.deltaPosition.y / MainGUI.m_v2GUIScale.y;
						m_v2ScrollPos.y += m_fTouchDeltaY;
					}
				}
				else {
					// Move list continously
					if(!scrollRect.Contains(Vector2.Scale(pos,MainGUI.m_v2GUIScaleInverse))) {
						m_TouchControl.MoveList(ref m_fTouchDeltaY, ref m_v2ScrollPos.y, Time.deltaTime, listRect.height - maxRectHeight);
					}
				}
			}
			
            // Row height comes from the first item, so the list needs at least one item and
            // assumes equal rows. Example: rows 50 high and 20 items give a 1000 list height, a
            // visible height of min(1000, 800) = 800 (600 when 16:10), and a scroll range of 200.
            listRectY = m_rectButton.y + m_gsListStyle.CalcHeight(m_lListContent[0], 1);
            listRect = new Rect(m_rectButton.x, listRectY, m_rectButton.width, (m_gsListStyle.CalcHeight(m_lListContent[0], 1) * m_lListContent.Count));
            maxRectHeight = Mathf.Min(m_gsListStyle.CalcHeight(m_lListContent[0], 1) * m_lListContent.Count, (MainGUI.m_bUse16_10) ? 600.0f : 800.0f);

            scrollRect = new Rect(m_rectButton.x, m_rectButton.y + m_gsListStyle.CalcHeight(m_lListContent[0], 1),  m_rectButton.width, maxRectHeight);
            GUI.Box(scrollRect, string.Empty, m_gsBoxStyle);

            m_v2ScrollPos = GUI.BeginScrollView(new Rect(m_rectButton.x, listRectY, m_rectButton.width, maxRectHeight),
                       m_v2ScrollPos, listRect, GUIStyle.none, GUIStyle.none);

            int newSelectedItemIndex = GUI.SelectionGrid(listRect, m_iSelectedItemIndex, m_lListContent.ToArray(), 1, m_gsListStyle);

            GUI.EndScrollView();

            // The slider and touch dragging write the same scroll value.
            m_v2ScrollPos.y = GUI.VerticalSlider(new Rect(m_rectButton.x + m_rectButton.width + 10, listRectY, 50, maxRectHeight),
                       m_v2ScrollPos.y, 0f, (listRect.height - maxRectHeight), m_gsSliderStyle, m_gsSliderThumbStyle);
                 
            if (newSelectedItemIndex != m_iSelectedItemIndex)
            {
				// A change made while the finger has moved is ignored; m_bTouchMoved is cleared
				// only when a touch begins inside the list.
				if(m_bTouchMoved == false) {
					bCloseList = true;
					m_iSelectedItemIndex = newSelectedItemIndex;
					m_gcButtonContent = m_lListContent[m_iSelectedItemIndex];
				}
            }

            // Disables every control drawn after this one this pass, so taps over the open list
            // cannot reach controls beneath it.
            MainGUI.m_bGuiEnabled = false;
            GUI.enabled = false;
        }
        if (bCloseList)
        {
            m_v2ScrollPos.y = 0;
            m_bIsComboButtonClicked = false;
        }

        return m_iSelectedItemIndex;
    }

    public int SelectedItemIndex
    {
        get { return m_iSelectedItemIndex; }
        set
        {
            m_iSelectedItemIndex = value;
            // Also updates the button label, so the value must be a valid list index.
            m_gcButtonContent = m_lListContent[m_iSelectedItemIndex];
        }
    }

    public bool IsOpened
    {
        get { return m_bIsComboButtonClicked; }
    }

    public List<GUIContent> listContent
    {
        get { return m_lListContent; }
        // Replacing the list leaves the selected index and button label unchanged.
        set { m_lListContent = value; }
    }
}
