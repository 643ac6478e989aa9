/*
 * Picks one of four upwind/downwind and left/right animations from the wind's angle to the parent
 * boat, cross-fading only when the choice changes. It also heels the parent by the sine of the
 * wind angle, with the heel sign taken from the wind's side.
 */
using UnityEngine;


public class BoatBehaviourV2 : MonoBehaviour {
	
	
	public float m_fLengthOA;
	public float m_fWidthOA;
	public float m_fHeightOA;
	public float m_fMastHeight;
	public float m_fWeight;
	public float m_fSailArea;
	
	private bool m_bLeftSide = true;
	private bool m_bUpwindSide = true;
	private float m_fWindCheck;
	
	private float m_fWaveRot;
	private float m_fMod;
	private float m_fWindRot;
	
	public float m_fMaxBalance;
	public float m_fMaxTrim;
	
	// Use this for initialization
	void Start () {
		
		animation.Play("UpwindLeft");
		m_fWaveRot = 0f;
		m_fMod = 0.02f;
	}
	
	// Update is called once per frame
	void Update () {
		
		float fWindToBoat = Vector3.Angle(Script_Flowing_Wind.m_v3WindDirIN, transform.parent.transform.forward);
		float fBoatRight = Vector3.Angle(Script_Flowing_Wind.m_v3WindDirIN, transform.parent.transform.right);
		
		// The animation side splits at 100 degrees and the upwind test at 80, while the heel sign
		// below splits at 90. Near a beam reach the animation side and the heel direction can
		// therefore differ.
		bool bNewLeft = fBoatRight < 100f;
		bool bNewUpwind = fWindToBoat > 80f;
		
		m_fWindCheck += Time.deltaTime;
		if(m_fWindCheck > 2f) {
			if(bNewLeft != m_bLeftSide || bNewUpwind != m_bUpwindSide) {
				
					if(bNewLeft && bNewUpwind) {
						animation.CrossFade("UpwindLeft", 1f);
					}
					if(!bNewLeft && bNewUpwind) {
						animation.CrossFade("UpwindRight", 1f);
					}
					if(bNewLeft && !bNewUpwind) {
						animation.CrossFade("DownwindLeft", 1f);
					}
					if(!bNewLeft && !bNewUpwind) {
						animation.CrossFade("DownwindRight", 1f);
					}
				m_bLeftSide = bNewLeft;
				m_bUpwindSide = bNewUpwind;
			}
			// Holding the timer at 2 instead of zeroing it means the first check waits two
			// seconds, and every later frame is checked at once.
			m_fWindCheck = 2f;
		}
		
		Vector3 v3Euler = transform.parent.transform.localEulerAngles;
		float fRoll = Mathf.Sin(fWindToBoat*0.0174f) * m_fMaxBalance;
		v3Euler.z = (fBoatRight < 90d ? fRoll : -fRoll);
		transform.parent.transform.localEulerAngles = v3Euler;
		
	}
}
