using UnityEngine;

public class TouchControl : MonoBehaviour
{
    public static float MaxZoom
    {
        get { return m_fMaxZoom; }

        set { m_fMaxZoom = Mathf.Max(value, m_fMaxZoom); }
    }

    public static float m_fZoomTimeout = 0.0f;

    // used for comparison between last and current
    // and updated in both
    private float m_dCurrentRotation = 5.0f;
    private float m_dCurrentAngle = 45.0f;
    private float m_fCurrentZoom = 70.0f;
    private float m_fMinDistDiff = 5.0f;
    private Vector2 m_tLastTouch0 = Vector2.zero;
    private Vector2 m_tLastTouch1 = Vector2.zero;
    private float m_fLastDist;
    private float m_fMaxDistDiff = 5.0f;
    private static float m_fMaxZoom = 600.0f;
	private float m_fLastTouchDist = float.MaxValue;
    private float m_fSelectionDelay = 0.5f;
    private int m_iListMovementSpeed = 30;

    // States for gesture actions
    private bool m_bSelectionActive;
    private bool m_bRotationActive;
    private bool m_bMoveActive;
    private bool m_bZoomActive;
    private Vector2 v2LastSwipePoint = Vector2.zero;

    // tells whether the device supports single, double or pinch gestures
    private ScreenInput m_ScreenInput;


    // initialize component
    void Start()
    {
        m_ScreenInput = gameObject.GetComponent<ScreenInput> ();
    }

    void Update()
    {
        m_fZoomTimeout = Mathf.Max(0.0f, m_fZoomTimeout - Time.deltaTime);

     if(MainGUI.m_GUIStage == MainGUI.GUIStage.RacingStage && m_ScreenInput!=null)
    {

     // touch area within the race view
            Rect tRect = new Rect((Timeline.m_bShowRanking) ? 400 : 0, 130, (Timeline.m_bShowRanking) ? 1200 : 1600,  (MainGUI.m_bUse16_10)?770:970    );

            // first get tap to select boats
            Vector2 tTap = Vector2.zero;
            if(m_ScreenInput.GetSingleTab(out tTap) && !Timeline.m_bShowHelp)
            {
                // dont forget, we have to scale those static values and get rid of inverted y, too
                tTap = Vector2.Scale(tTap, new Vector2(Screen.width, Screen.height));
                Vector2 t_v2Point = Vector2.Scale(new Vector2(tTap.x, Screen.height - tTap.y), MainGUI.m_v2GUIScaleInverse);

                // only react within the clip window
                if(tRect.Contains(t_v2Point))
                {
                    // now convert to in-world coordinates
                    Ray tHitRay = camera.ScreenPointToRay(new Vector3(tTap.x, tTap.y));

                    // if a boat was hit, switch to that competitor
                    RaycastHit tHitResult;
                    if(Physics.Raycast(tHitRay, out tHitResult) && tHitResult.transform.parent != null)
                    {
                        // set selection
                        CompetitorList.ClearCompare(false);
                        Timeline.m_iFollowType = 0;
                        Timeline.m_bRecalcZoom = true;    // let clicking a boat also switch back to following the boat from free-cam
                        CompetitorList.SetSelectedBoat(tHitResult.transform.parent.name);
                    }
                }
            }
            // next look for single finger gestures
            else
            {
                // then look for flick one finger
                Vector2 tStart = Vector2.zero;
                Vector2 tFinish = Vector2.zero;
                bool t_bEndNow = false;
                if(m_ScreenInput.GetSingleSwipe(out tStart, out tFinish, out t_bEndNow) && !Timeline.m_bShowHelp)
                {
                    // dont forget, we have to scale those static values and get rid of inverted y, too
                    tStart = Vector2.Scale(tStart, new Vector2(Screen.width, Screen.height));
                    tFinish = Vector2.Scale(tFinish, new Vector2(Screen.width, Screen.height));
                    Vector2 t_v2Point = Vector2.Scale(new Vector2(tFinish.x, Screen.height - tFinish.y), MainGUI.m_v2GUIScaleInverse);

                    // discard if we are not within the clip window
                    if(tRect.Contains(t_v2Point) )
                    {
                        // finish swipe if needed
                        Vector2 t_v2SwipeMovement = (t_bEndNow) ? tFinish - tStart : tFinish - v2LastSwipePoint;

                        // convert to camera movements
                        m_dCurrentAngle = t_v2SwipeMovement.y * MainGUI.m_v2GUIScaleInverse.y / 5.0f;
                        CameraControl.m_dTargetAngle = CameraControl.ClipValue(CameraControl.m_dTargetAngle - m_dCurrentAngle, 10.0f, 89.0f);
                        CameraControl.m_dTargetRotation += t_v2SwipeMovement.x * MainGUI.m_v2GUIScaleInverse.x / 5.0f;
                        v2LastSwipePoint = tFinish;
                        m_fZoomTimeout = (m_fZoomTimeout > 0.0f) ? 5.0f : 0.0f; // keep waiting if a timeout is running
                    }
                }
                // no movement detected? then look for pinch gesture ("zoom")
                else
                {
                    float t_fPinchAmount = 0.0f;
                    bool t_bPinchEnding = false;
                    bool t_bExtendedGestures = true;
                    float t_fSpeedFactor = Mathf.Max(10.0f, CameraControl.m_dTargetZoom / 10.0f);

                    if(m_ScreenInput.GetPinch(out t_fPinchAmount, out t_bPinchEnding) && t_bExtendedGestures && !Timeline.m_bShowHelp)
                    {
                        if(t_bPinchEnding==true)
                        {
                            m_fCurrentZoom = CameraControl.m_dTargetZoom;
                        }

                        float t_fValue = m_fCurrentZoom + t_fPinchAmount * t_fSpeedFactor;
                        CameraControl.m_dTargetZoom = CameraControl.ClipValue(t_fValue, 10.0f, m_fMaxZoom);
                        m_fZoomTimeout = 5.0f;
                    }
                }
            }


            // look for two finger touch
            Vector2 vStart = Vector2.zero;
            Vector2 vEnd = Vector2.zero;
            bool t_bDoubleEnd = false;
            if(m_ScreenInput.GetDoubleSwipe(out vStart,out vEnd, out t_bDoubleEnd)  && !Timeline.m_bShowHelp)
            {
                // dont forget, we have to scale those static values and get rid of inverted y, too
                vEnd = Vector2.Scale(vEnd, new Vector2(Screen.width, Screen.height));
                vStart = Vector2.Scale(vStart, new Vector2(Screen.width, Screen.height));
                Vector2 t_v2Point = Vector2.Scale(new Vector2(vEnd.x, Screen.height - vEnd.y), MainGUI.m_v2GUIScaleInverse);

                // discard if we are not within the clip window
                if(tRect.Contains(t_v2Point))
                {
                    Vector2 t_v2SwipeMovement = (t_bDoubleEnd) ? vEnd - vStart : vEnd - v2LastSwipePoint;

                    if(CameraControl.m_goTarget.name.Equals("FreeTarget")== false)
                    {
                        // copy main camera position
                        CameraControl.m_goFreeTarget.transform.position = CameraControl.m_goTarget.transform.position;
                        // remember to select focus target
                        CameraControl.m_goTarget = CameraControl.m_goFreeTarget;
                        // remember not to recalc boat-based zoom
                        Timeline.m_bRecalcZoom = false;
                        // remember not to zoom to a single boat
                        CompetitorList.ClearCompare(false);
                    }

                    // movement scales with the zoom level
                    float t_fEnlargement = CameraControl.m_dTargetZoom / 1200.0f;
                    float t_fFarConstant = CameraControl.m_dTargetZoom / ( (MainGUI.m_bUse16_10)? 900.0f : 1200.0f);

                    // get camera movement vectors
                    Vector3 tAxis, vAxis;
                    CameraControl.GetMotionAxis(out tAxis,out vAxis);

                    // convert movement of finger into world movement on the water plane
                    float tOutX = 0.0f; float tOutZ = 0.0f;
                    //translate forward
                    tOutX -= t_v2SwipeMovement.y * MainGUI.m_v2GUIScaleInverse.y * t_fFarConstant * tAxis.normalized.x ;
                    tOutZ -= t_v2SwipeMovement.y * MainGUI.m_v2GUIScaleInverse.y * t_fFarConstant * tAxis.normalized.z ;
                    //translate sideways
                    tOutX += t_v2SwipeMovement.x * MainGUI.m_v2GUIScaleInverse.x * t_fEnlargement * vAxis.normalized.x ;
                    tOutZ += t_v2SwipeMovement.x * MainGUI.m_v2GUIScaleInverse.x * t_fEnlargement * vAxis.normalized.z ;

                    // then update the free position
                    CameraControl.m_goFreeTarget.transform.Translate(new Vector3(tOutX, 0.0f, tOutZ));


                    v2LastSwipePoint = vEnd;
                }
            }
            }
    }

    public void MoveList(ref float touchDeltaY, ref float scrollPosition, float movementDiff, float scrollEndPoint)
    {
        if(touchDeltaY< 0.0f)
        {
            if(scrollPosition > 0.0f)
            {
                touchDeltaY = Mathf.Min(0.0f, touchDeltaY + movementDiff*m_iListMovementSpeed );
            }
            else
            {
                touchDeltaY = 0.0f;
            }
        }
        else if(touchDeltaY > 0.0f)
        {
            if(scrollPosition < scrollEndPoint)
            {
                touchDeltaY = Mathf.Max(0.0f, touchDeltaY - movementDiff*m_iListMovementSpeed );
            }
            else
            {
                touchDeltaY = 0.0f;
            }
        }

        scrollPosition += touchDeltaY  * MainGUI.m_v2GUIScaleInverse.y;
    }
}
