/*
 * Hoists the spinnaker once the wind has been aft on a valid leg for a total of three seconds, and
 * drops it as soon as either condition fails. Every three seconds it re-reads the leg from
 * CurrentBoatData on the grandparent.
 */
using UnityEngine;


public class SpinnakerBehaviour : MonoBehaviour {
	
	
	private bool m_bSpinnakerDown;
	private float m_fSpinnakerDelay;
	private float m_fLegCheck = 3f;
	private bool m_bValidLeg;
	private CurrentBoatData m_BoatData;
	
	
	// Use this for initialization
	void Start () {
		animation.Play("Spinnaker_Down");
		m_BoatData = (CurrentBoatData) transform.parent.parent.GetComponent("CurrentBoatData");
	}
	
	// Update is called once per frame
	void Update () {
		// Retries the lookup each frame until the component is found; no animation logic runs in
		// the meantime.
		if(m_BoatData == null) {
			m_BoatData = (CurrentBoatData) transform.parent.parent.GetComponent("CurrentBoatData");
		} else {
			float fWindToBoat = Vector3.Angle(Script_Flowing_Wind.m_v3WindDirIN, transform.parent.parent.transform.forward);
			
			if(fWindToBoat < 80f && m_bValidLeg) { // Spinnaker gets hoisted only when the wind is more than 80 degrees aft.
				m_fSpinnakerDelay += Time.deltaTime;
				if(m_bSpinnakerDown && m_fSpinnakerDelay > 3f) {
					animation.Play("Spinnaker_Up");
					animation.PlayQueued("Spinnaker_Flying");
					m_bSpinnakerDown = false;
				}
			} else if(!m_bSpinnakerDown) {
				m_fSpinnakerDelay = 0f;
				animation.Play("Spinnaker_Down");
				m_bSpinnakerDown = true;
			}
			
			if(m_fLegCheck < 0f) {
				m_fLegCheck = 3f;
				if(m_BoatData != null) {
					// NextMark values of 1 or less, and 255, leave m_bValidLeg false, which keeps
					// the spinnaker down.
					m_bValidLeg = m_BoatData.NextMark > 1 && m_BoatData.NextMark != -1 && m_BoatData.NextMark != 255;
				}
			}
			m_fLegCheck -= Time.deltaTime;
		}
	}
}
