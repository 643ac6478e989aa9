using UnityEngine;

public class CameraControl : MonoBehaviour
{
		public static GameObject 	m_goTarget;					// Pointer to boat currently being followed
		public static GameObject 	m_goFreeTarget;				// Pointer to the "FreeTarget" which can be used for giving free fly control to any followed boat
		public static Vector3 		m_v3CameraPositionExt;		// External camera position for use in e.g. shadows, grass
		public static float			m_fCameraZoomExt;			// External camera zoom for use in e.g. shadow masks
		public static float			m_dTargetZoom 		= 70f;	// Requested distance to target
		public static float 		m_dTargetRotation;			// Requested view rotation
		public static float 		m_dTargetAngle		= 45f;	// Requested view angle
	
	private Vector2				m_v2TargetOffset;				// Target camera screen offset (used e.g. on mark hits)
	private Vector2				m_v2CurrentOffset;				// Current camera screen offset (used e.g. on mark hits)
		
	private static float 		m_dTargetZoomOld;
	private static float		m_dCurrentZoom 			= 70f;		// Current distance to target
	private static float 		m_dCurrentRotation 		= 5f;		// Current view rotation
	private static float 		m_dCurrentAngle 		= 45f;		// Current view angle
	
	private static Vector3 		m_v3CameraPosition;					// Internal camera position, never touches the camera
	private static Vector3 		m_v3CameraTarget;					// Internal target position, offset from target boat/position
	private Vector3				targetPosition;						// Holder for input target position
		
	
	private bool				bZoom; 								// Is the view zooming
	private bool				bRotate; 							// Is the view rotating
	private bool				bMove; 								// Is the view moving
	
	float						x;
	float						y;
	float						z;
	
	int							screenX;
	int							screenY;	
	bool						firstloop = true;
	
	static GameObject 			m_goTargetOld;
    static float 				m_dTargetAngleOld;
    static float 				m_dTargetRotationOld;
	
	void Start()
	{
		m_goFreeTarget = GameObject.Find("Tracker/Boats/FreeTarget");
	}
		
	public static float ClipValue(float val, float min, float max)
	{
		if (val < min)
			return min;
		if (val > max)
			return max;
		return val;		
	}
	
   	private float Keep360Angle(float val)
	{
		while (val < 0)
			val += 360;
		while (val >= 360)
			val -= 360;
		return val;
	}

	/// <summary>
	/// Switching the overview on saves the followed object and the three requested values so that
	/// switching it off can restore them. Turning it off without first turning it on restores
	/// whatever the saved fields still hold, which may be null.
	/// </summary>
	public static void SetOverview(bool overview)
    {
        if (overview)
        {
            m_goTargetOld = m_goTarget;
            m_dTargetAngleOld = m_dTargetAngle;
            m_dTargetZoomOld = m_dTargetZoom;
            m_dTargetRotationOld = m_dTargetRotation;
            // A followed boat is swapped for FreeTarget at the boat's position, so moving the
            // target to the course centre never moves the boat itself.
            if (!m_goTarget.name.Equals("FreeTarget"))
            {
                m_goFreeTarget.transform.position = m_goTarget.transform.position;
                m_goTarget = m_goFreeTarget;
                Timeline.m_iFollowType = 3;
                CompetitorList.SetSelectedBoat(string.Empty);
            }
            SetOverview();
        }
        else
        {
            m_goTarget = m_goTargetOld;
            m_dTargetAngle = m_dTargetAngleOld;
            m_dTargetZoom = m_dTargetZoomOld;
            m_dTargetRotation = m_dTargetRotationOld;
            if (!m_goTarget.name.Equals("FreeTarget"))
            {
                CompetitorList.SetSelectedBoat(m_goTarget.name);
            }
        }
	}
	
	/// <summary>
	/// Moves the current target to the leg line centre and sets the requested distance to the
	/// course width, so the whole course is in view.
	/// </summary>
	private static void SetOverview()
	{
		m_goTarget.transform.position 	= RaceData.m_v3LegLineCenter;
		m_dTargetZoom					= RaceData.m_fCourseWidth;
		m_dTargetAngle					= 45;		
	}
	
	public static void SetViewTop()
	{
		m_dTargetZoom					= 300;
		m_dTargetAngle					= 89;		
	}
	
	public static void SetViewMid()
	{
		m_dTargetZoom					= 100;
		m_dTargetAngle					= 30;		
	}
	
	public static void SetViewClose()
	{
		m_dTargetZoom					= 20;
		m_dTargetAngle					= 20;		
	}
	
		
	void Update()
	{	
		if(MainGUI.m_GUIStage == MainGUI.GUIStage.RacingStage)
		{
            // Set target to first boat that starts race

            if (CompetitorList.m_lRanking.Count > 0 && firstloop == true)
            {
                for (int i = 0; i < CompetitorList.m_lRanking.Count; i++)
                {
                    if (CompetitorList.m_lRanking[i].m_bValidPos == true)
                    {
                        m_goTarget = GameObject.Find("Tracker/Boats/" + CompetitorList.m_lRanking[i].m_sID);
                        firstloop = false;
                        break;
                    }
                }
            }

			if(m_goTarget)
			{
				// Set target position to the new target object position
				targetPosition = m_goTarget.transform.position; 		
					
				// If Timeline.m_bDirectMove is set - a new boat has been selected
				// and the camera jumps directly to the new target, otherwise it moves 40% of the way per frame.
                float fTimelineFactor = Timeline.m_bDirectMove == true ? 0.0f : 0.6f;
                // With a factor of 0.6 the camera target closes 40% of the remaining gap each
                // frame. At 100 units away it is 60, then 36 units away after two frames. A factor
                // of 0 snaps it there. Height is not smoothed here.
                m_v3CameraTarget.x = m_v3CameraTarget.x * fTimelineFactor + targetPosition.x * (1.0f - fTimelineFactor);
                m_v3CameraTarget.z = m_v3CameraTarget.z * fTimelineFactor + targetPosition.z * (1.0f - fTimelineFactor);

                // Cleared after one use, so a direct jump lasts for a single frame only.
                Timeline.m_bDirectMove = false;
					
                // Set rotation and angles by smoothing the current target values.

                m_dCurrentRotation = (m_dTargetRotation * 0.3f + m_dCurrentRotation * 0.7f);
                // Each frame keeps 70% of the current value. Going from 45 to 89 gives 58.2 after
                // one frame. The smoothing is frame-rate dependent.
                m_dCurrentAngle = (m_dTargetAngle * 0.3f + m_dCurrentAngle * 0.7f);
                m_dCurrentZoom = (m_dTargetZoom * 0.3f + m_dCurrentZoom * 0.7f);
                
				// Calculate projections of angle
				var horizProjection = Mathf.Cos(m_dCurrentAngle / 57.29f);

				// Calculate x, y, z
				m_v3CameraPosition.x = m_v3CameraTarget.x + m_dCurrentZoom * (Mathf.Sin((m_dCurrentRotation) / 57.29f)) * horizProjection;
				m_v3CameraPosition.z = m_v3CameraTarget.z + m_dCurrentZoom * (Mathf.Cos((m_dCurrentRotation) / 57.29f)) * horizProjection;
				// Height comes from the angle alone and is measured from y = 0, not from the
				// target's height.
				m_v3CameraPosition.y = m_dCurrentZoom * (Mathf.Sin((m_dCurrentAngle)  / 57.29f));
	
				// Calculate the vector from camera to target
	            Vector3 dirVector = m_v3CameraTarget - m_v3CameraPosition;
	            Vector3 horizDirVector = new Vector3(dirVector.x,0,dirVector.z);	
	
	            // Calculate percentage to which the target position should be moved downwards (smooth transisition)
	            float lookDownPercent = (90f-Mathf.Abs(Vector3.Angle(dirVector, horizDirVector)))*0.0111f;

	            // Calculate amount which the target should be lowered (offset from vector direction)	            
                float offsetAmount = dirVector.magnitude * (0.25f) * lookDownPercent; // distance percentage * 0.25 * downFacingPercent
				// The look point is raised by up to a quarter of the camera distance when looking
				// steeply down. At 100 units and 45 degrees that is about 12.5.
				Vector3 camLookTarget = new Vector3(m_v3CameraTarget.x,offsetAmount,m_v3CameraTarget.z);
				
				// Assign the camera position
				transform.position = m_v3CameraPosition;
					
				// Assign the camera direction vector to a position vector that the camera looks at
				transform.LookAt(camLookTarget);
				
				// Unwrap angles to 0 - 360 to avoid camera spinning
				if (((m_dCurrentRotation > 360) && (m_dTargetRotation > 360)) ||
					((m_dCurrentRotation < 0) && (m_dTargetRotation < 0)))
				{
					m_dCurrentRotation = Keep360Angle(m_dCurrentRotation);
					m_dTargetRotation 	= Keep360Angle(m_dTargetRotation); 			
				}

                m_v3CameraPositionExt = m_v3CameraPosition;
                // A distance of 200 maps to 1 for external users of the zoom.
                m_fCameraZoomExt = m_dCurrentZoom / 200f;
			}
			else
			{
			}
		}
		else
		{
			// Leaving the racing stage re-arms the pick of the first valid-position boat for the
			// next race.
			firstloop = true;
		}
			
	}
	
	/// <summary>
	/// The camera's viewing direction and its left-hand side, both flat on the water plane and normalized.
	/// </summary>
	public static void GetMotionAxis(out Vector3 forward, out Vector3 side)
	{
		Vector3 dirVector = m_v3CameraTarget - m_v3CameraPosition;
		forward = new Vector3(dirVector.x, 0f, dirVector.z).normalized;
		side = new Vector3(-forward.z, 0f, forward.x);
	}

	public static void ClearAllData()
	{

			m_dTargetZoom		= 70f;
			m_dCurrentZoom 		= 70f;
			m_dTargetRotation 	= 0f;
			m_dCurrentRotation 	= 5f;
			m_dTargetAngle 		= 45f;
			m_dCurrentAngle 	= 45f;
	}

}
