/*
 * Turns touch input, or the mouse when touch is off, into per-frame gesture state: one-finger
 * swipe, two-finger swipe, pinch, and single or double tap. Update rewrites the private flags and
 * vectors each frame, and the public Get methods only read them, so callers see the state from the
 * latest Update. All positions are normalized by screen size to 0..1. Each "start" flag is true
 * only on the first frame its gesture becomes active. Start selects the touch path, so the mouse
 * path runs only while m_bUseTouches is false.
 */
using UnityEngine;

public class ScreenInput : MonoBehaviour {
	private bool m_bSingle = false;
	private bool m_bSingleStart = false;
	private bool m_bDouble = false;
	private bool m_bDoubleStart = false;
	private bool m_bPinch = false;
	private bool m_bPinchStart = false;
	private float m_fPinchAmount = 0.0f;
	private bool m_bSingleTab = false;
	private bool m_bDoubleTab = false;
	private bool m_bUseTouches = false;
	/// <summary>
	/// Set once two fingers are down and cleared only when no finger remains, so lifting one finger
	/// after a two-finger gesture does not turn into a single swipe.
	/// </summary>
	private bool m_bZeroTouchRequired = false;
	private bool m_bSingleClick = false;
	private bool m_bDoubleClick = false;
	
	Vector2 m_v2SingleStart = Vector2.zero;
	Vector2 m_v2SingleDirection = Vector2.zero;
	
	Vector2 m_v2DoubleStartT0 = Vector2.zero;
	Vector2 m_v2DoubleStartT1 = Vector2.zero;
	Vector2 m_v2DoubleDirection = Vector2.zero;
	
	Vector2 m_v2TabPoint = Vector2.zero;

	/// <summary>
	/// Seconds left to turn a pending click into a double click; reset to 0.2 on each first click.
	/// </summary>
	float m_fClickTimeOut = 0.05f;

	public bool GetSingleSwipe(out Vector2 direction, out bool start)
	{
		direction = m_v2SingleDirection;
		start = m_bSingleStart;
		return m_bSingle;
	}
	/// <summary>
	/// Rebuilds the current position from the start point plus the swipe vector, both normalized.
	/// </summary>
	public bool GetSingleSwipe(out Vector2 startPoint, out Vector2 currentPoint, out bool start)
	{
		startPoint = m_v2SingleStart;
		currentPoint = m_v2SingleStart + m_v2SingleDirection;
		start = m_bSingleStart;
		return m_bSingle;
	}
	
	public bool GetDoubleSwipe(out Vector2 direction, out bool start)
	{
		direction = m_v2DoubleDirection;
		start = m_bDoubleStart;
		return m_bDouble;
	}
	public bool GetDoubleSwipe(out Vector2 startPoint, out Vector2 currentPoint, out bool start)
	{
		// The start point of a two-finger swipe is the midpoint of both fingers' start positions.
		startPoint = Vector2.Lerp(m_v2DoubleStartT0, m_v2DoubleStartT1, 0.5f);
		currentPoint = startPoint + m_v2DoubleDirection;
		start = m_bDoubleStart;
		return m_bDouble;
	}
	
	public bool GetPinch(out float amount, out bool start)
	{
		amount = m_fPinchAmount;
		start = m_bPinchStart;
		return m_bPinch;
	}
	
	public bool GetSingleTab(out Vector2 Point)
	{
		Point = m_v2TabPoint;
		
		return m_bSingleTab;
	}
	
	public bool GetDoubleTab(out Vector2 Point)
	{
		Point = m_v2TabPoint;
		
		return m_bDoubleTab;
	}
	
	// Use this for initialization
	void Start () {
		m_bUseTouches = true;
	}
	
	// Update is called once per frame
	void Update () {
		if (m_bUseTouches)
		{
			UpdateByTouchControls();
		}
		else
		{
			UpdateByMouseControls();
		}
	}
	
	void UpdateByTouchControls()
	{
		int iTouchCount = Input.touches.Length;

		if (iTouchCount == 0)
		{
			m_bZeroTouchRequired = false;
		}

		//Parse touch data...
		foreach (Touch touch in Input.touches)
		{
			//One finger data
			if ((touch.fingerId == 0) && (touch.phase == TouchPhase.Began))
			{
				// Finger 0's start position also serves as the first anchor for two-finger swipes
				// and pinches.
				m_v2SingleStart = ConvertToScreen(touch.position);
				m_v2DoubleStartT0 = ConvertToScreen(touch.position);
			}
			
			//Two finger data
			if ((touch.fingerId == 1) && (touch.phase == TouchPhase.Began))
			{
				m_v2DoubleStartT1 = ConvertToScreen(touch.position);
			}
		}

		//Single Touch detection...
		if (iTouchCount == 1 && !m_bZeroTouchRequired)
		{
			//Store previous data
			m_bSingleStart = m_bSingle;
			//Calculate single swipe...
			m_v2SingleDirection = ConvertToScreen(Input.touches[0].position) - m_v2SingleStart;

			// The threshold is 1% of screen size in normalized units, so small jitter does not
			// count as a swipe.
			m_bSingle = (m_v2SingleDirection.magnitude > 0.01f);
			// m_bSingleStart holds the previous frame's m_bSingle here, so it ends true only on
			// the false-to-true transition.
			if (!m_bSingleStart && m_bSingle)
			{
				m_bSingleStart = true;
			}
			else
			{
				m_bSingleStart = false;
			}
		}
		else
		{
			m_bSingle = false;
			m_bSingleStart = false;
		}

		//Multi-Touch detection...
		if (iTouchCount == 2)
		{
			m_bZeroTouchRequired = true;

			Vector2 vNow0 = Vector2.zero;
			Vector2 vNow1 = Vector2.zero;
			foreach(Touch touch in Input.touches)
			{
				if (touch.fingerId == 0)
				{
					vNow0 = ConvertToScreen(touch.position);
				}
				if (touch.fingerId == 1)
				{
					vNow1 = ConvertToScreen(touch.position);
				}
			}
			
			Vector2 vDirection0 = (vNow0 - m_v2DoubleStartT0);
			Vector2 vDirection1 = (vNow1 - m_v2DoubleStartT1);
			
			// The angle between the fingers' displacements picks the gesture: under 30 degrees
			// they move together (double swipe), and over 120 they move apart or toward each other
			// (pinch). In between, neither state is updated and the previous values remain.
			float fAngle = Vector2.Angle(vDirection0, vDirection1);
			
			if (fAngle < 30)
			{
				//Calculate double swipe...
				m_bDoubleStart = m_bDouble;
				m_v2DoubleDirection = Vector2.Lerp(vDirection0, vDirection1, 0.5f);

				m_bDouble = (m_v2DoubleDirection.magnitude > 0.01f);
				if (!m_bDoubleStart && m_bDouble)
				{
					m_bDoubleStart = true;
				}
				else
				{
					m_bDoubleStart = false;
				}
			}
			if (fAngle > 120)
			{
				//Calculate pinch amount...
				m_bPinchStart = m_bPinch;
				float fDistanceBeginning = Vector2.Distance(m_v2DoubleStartT0, m_v2DoubleStartT1);				
				float fDistanceNow = Vector2.Distance(vNow0, vNow1);
				// Positive when the fingers close and negative when they spread. For example,
				// starting 0.4 apart, a current distance of 0.2 gives 2 and 0.8 gives -2. Equal
				// distances take the else branch and give -1.
				if (fDistanceBeginning > fDistanceNow)
				{
					m_fPinchAmount = fDistanceBeginning / fDistanceNow;
				}
				else
				{
					m_fPinchAmount = -1.0f * (fDistanceNow / fDistanceBeginning);
				}
				// Neither branch gives zero for any distances, so m_bPinch is true whenever this
				// block runs.
				m_bPinch = (m_fPinchAmount != 0);
				if (!m_bPinchStart && m_bPinch)
				{
					m_bPinchStart = true;
				}
				else
				{
					m_bPinchStart = false;
				}
			}
		}
		else
		{
			m_bDouble = false;
			m_bDoubleStart = false;
			m_bPinch = false;
			m_bPinchStart = false;
		}

		//Tap Detection...

		//Single Tap detection...
		if (iTouchCount == 1)
		{
			// A release counts as a tap only if the finger did not swipe; Unity's tapCount
			// separates single from double taps.
			if (!m_bSingle && Input.touches[0].phase == TouchPhase.Ended)
			{
				if (Input.touches[0].tapCount == 1)
				{
					m_bSingleTab = true;
				}
				if (Input.touches[0].tapCount == 2)
				{
					m_bDoubleTab = true;
				}
				m_v2TabPoint = ConvertToScreen(Input.touches[0].position);
			}
		}
		else
		{
			// Tap flags persist through later one-finger frames and are cleared only when the
			// touch count is not one.
			m_bSingleTab = false;
			m_bDoubleTab = false;
		}

	}
	
	void UpdateByMouseControls()
	{
		//Single input (touch)
		
		//Start...
		if (Input.GetMouseButtonDown(0))
		{
			m_v2SingleStart = ConvertToScreen(Input.mousePosition);
		}
		
		//Update/end...
		if (Input.GetMouseButton(0) || (m_bSingle && Input.GetMouseButtonUp(0)))
		{
			//Store previous data
			m_bSingleStart = m_bSingle;
			//Calculate single swipe...
			m_v2SingleDirection = ConvertToScreen(Input.mousePosition) - m_v2SingleStart;
			
			// Unlike the touch path there is no threshold: any mouse movement while held counts as
			// a swipe and also cancels the click on release.
			m_bSingle = (m_v2SingleDirection.magnitude > 0.0f);			
			if (!m_bSingleStart && m_bSingle)
			{
				m_bSingleStart = true;
			}
			else
			{
				m_bSingleStart = false;
			}
		}
		else
		{
			m_bSingle = false;
			m_bSingleStart = false;
		}
		
		//Double input (take the right button to simulate) via mouse
		if (Input.GetMouseButtonDown(1))
		{
			// The right button behaves like two fingers on one spot, so the double swipe is simply
			// the mouse displacement.
			m_v2DoubleStartT0 = ConvertToScreen(Input.mousePosition);
			m_v2DoubleStartT1 = m_v2DoubleStartT0;
		}
		if (Input.GetMouseButton(1))
		{
			//Store previous data
			m_bDoubleStart = m_bDouble;
			//Calculate double swipe...
			m_v2DoubleDirection = ConvertToScreen(Input.mousePosition) - m_v2DoubleStartT0;//Same as T1...
			
			m_bDouble = (m_v2DoubleDirection.magnitude > 0);
			if (!m_bDoubleStart && m_bDouble)
			{
				m_bDoubleStart = true;
			}
			else
			{
				m_bDoubleStart = false;
			}
		}
		else
		{
			m_bDouble = false;
			m_bDoubleStart = false;
		}
		
		//Pinch (mouse wheel)
		m_fPinchAmount = Input.GetAxis("Mouse ScrollWheel") * 10;
		
		// Every frame with wheel movement reports both pinch and start, and the amount is the
		// wheel delta times 10.
		if (m_fPinchAmount != 0)
		{
			m_bPinchStart = true;
			m_bPinch = true;
		}
		else
		{
			m_bPinch = false;
			m_bPinchStart = false;
		}
		
		//Maybe this hack can allow to simulate the "Tap" of one or two fingers

		if (Input.GetMouseButtonUp(0) && !m_bSingle)
		{
			// The first release records the point and arms a 0.2 s window. A second release inside
			// that window becomes a double tap; otherwise the window expiring yields a single tap.
			if (!m_bSingleClick)
			{
				m_v2TabPoint = ConvertToScreen(Input.mousePosition);
				m_bSingleClick = true;
				m_fClickTimeOut = 0.2f;
			}
			else if (m_fClickTimeOut > 0)
			{
				m_bDoubleClick = true;
			}
		}
		else
		{
			// Clearing here, before the checks below set the flags, makes each tap flag last
			// exactly one frame.
			m_bSingleTab = false;
			m_bDoubleTab = false;
		}

		if (m_bSingleClick && (m_fClickTimeOut <= 0))
		{
			m_bSingleTab = true;
			m_bSingleClick = false;
			m_bDoubleClick = false;
		}
		if (m_bDoubleClick)
		{
			m_bDoubleTab = true;
			m_bSingleClick = false;
			m_bDoubleClick = false;
		}
		
		if (m_bSingleClick)
		{
			// The countdown runs only while a first click waits, and it ticks after this frame's
			// checks, so expiry is seen on a later frame.
			m_fClickTimeOut -= Time.deltaTime;
		}

	}
	
	Vector2 ConvertToScreen(Vector2 pos)
	{
		// For example, on a 1920x1080 screen the pixel (960, 270) becomes (0.5, 0.25).
		return new Vector2(pos.x / Screen.width, pos.y / Screen.height);
	}
}
