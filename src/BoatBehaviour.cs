/*
 * Each frame measures the wind direction from Script_Flowing_Wind against the parent boat's
 * heading. It switches the model between its left and right animation sets when the wind changes
 * sides, and heels the parent around z in proportion to the sine of the wind angle.
 */
using UnityEngine;


public class BoatBehaviour : MonoBehaviour {
	
	
	public float m_fLengthOA;
	public float m_fWidthOA;
	public float m_fHeightOA;
	public float m_fMastHeight;
	public float m_fWeight;
	public float m_fSailArea;
	private bool m_bLastState;
	private float m_fWindRot;
	
	public float m_fMaxBalance;
	public float m_fMaxTrim;
	
	// Use this for initialization
	void Start () {
		
		animation.Play("Move_To_Left");
		animation.PlayQueued("Left_Idle");
		m_bLastState = true;
		
	}
	
	// Update is called once per frame
	void Update () {
		float fWindToBoat = Vector3.Angle(Script_Flowing_Wind.m_v3WindDirIN, transform.parent.transform.forward);
		float fBoatRight = Vector3.Angle(Script_Flowing_Wind.m_v3WindDirIN, transform.parent.transform.right);
		if(fBoatRight < 90f) {
			// Wind less than 90 degrees from the boat's right axis makes the angle negative, so it
			// spans -180 to 180. The 10-degree bands at bow and stern below never switch sides.
			fWindToBoat = -fWindToBoat;
		}
		if(fWindToBoat < -10f && fWindToBoat > -170f) {
			if(m_bLastState) {
				animation.Play("Move_To_Right");
				animation.PlayQueued("Right_Idle");
				m_bLastState = false;
			}
		} else if(fWindToBoat > 10f && fWindToBoat < 170f) {
			if(!m_bLastState) {
				animation.Play("Move_To_Left");
				animation.PlayQueued("Left_Idle");
				m_bLastState = true;
			}
		}
		
		
		Vector3 v3Euler = transform.parent.transform.localEulerAngles;
		v3Euler.z = Mathf.Sin(fWindToBoat*0.0174f) *- m_fMaxBalance;
		transform.parent.transform.localEulerAngles = v3Euler;
		
	}
}
