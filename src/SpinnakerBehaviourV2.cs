/*
 * Controls the spinnaker's hoist, drop and flying side from wind angles to the parent's forward
 * and right axes. A shared delay timer spaces hoists and drops by more than three seconds. A side
 * timer re-checks the flying side every three seconds. Leg eligibility is refreshed from
 * CurrentBoatData on the grandparent every three seconds, and m_bValidLeg starts false.
 */
using UnityEngine;


public class SpinnakerBehaviourV2 : MonoBehaviour {
	
	private bool m_bSpinnakerDown;
	private bool m_bSpinnakerFlyingLeft = true;
	private float m_fSpinnakerDelay;
	private float m_fSideCheck;
	private float m_fLegCheck = 3f;
	public bool m_bValidLeg;
	private CurrentBoatData m_BoatData;
	
	// Use this for initialization
	void Start () {
		animation.Play("Down");
		m_BoatData = (CurrentBoatData) transform.parent.parent.GetComponent("CurrentBoatData");
	}
	
	// Update is called once per frame
	void Update () {
		
		float fWindToBoat = Vector3.Angle(Script_Flowing_Wind.m_v3WindDirIN, transform.parent.transform.forward);
		float fWindToRight = Vector3.Angle(Script_Flowing_Wind.m_v3WindDirIN, transform.parent.transform.right);
		m_fSpinnakerDelay += Time.deltaTime;
		
		if(fWindToBoat < 80f && m_bValidLeg) { // Spinnaker gets hoisted only when the wind is more than 80 degrees aft.
			m_fSideCheck += Time.deltaTime;
			if(m_bSpinnakerDown && m_fSpinnakerDelay > 3f) {
				animation.Play("Up");
				// The first flying side is right when the wind is within 90 degrees of the right
				// axis.
				if(fWindToRight < 90f) {
					animation.CrossFade("FlyingRight", 0.6f);
					m_bSpinnakerFlyingLeft = false;
				} else {
					animation.CrossFade("FlyingLeft", 0.6f);
					m_bSpinnakerFlyingLeft = true;
				}
				m_fSpinnakerDelay = 0f;
				m_bSpinnakerDown = false;
			}
			if(!m_bSpinnakerDown && m_fSideCheck > 3f) {
				// The 80/100-degree band around the beam stops the spinnaker from flipping sides
				// while the wind hovers near 90 degrees.
				if(fWindToRight < 80f && m_bSpinnakerFlyingLeft) {
					animation.CrossFade("FlyingRight", 0.6f);
					m_bSpinnakerFlyingLeft = false;
				}
				if(fWindToRight > 100f && !m_bSpinnakerFlyingLeft) {
					animation.CrossFade("FlyingLeft", 0.6f);
					m_bSpinnakerFlyingLeft = true;
				}
				m_fSideCheck = 0f;
			}
		} else if(!m_bSpinnakerDown) {
			if(m_fSpinnakerDelay > 3f) {
				m_fSpinnakerDelay = 0f;
				animation.CrossFade("Down", 0.6f);
				m_bSpinnakerDown = true;
			}
		}
		
		if(m_fLegCheck < 0f) {
			m_fLegCheck = 3f;
			// If the component is missing, this is skipped and m_bValidLeg keeps its current or
			// inspector value.
			if(m_BoatData != null) {
				m_bValidLeg = m_BoatData.NextMark > 1 && m_BoatData.NextMark != -1 && m_BoatData.NextMark != 255;
			}
		}
		m_fLegCheck -= Time.deltaTime;
	}
}
