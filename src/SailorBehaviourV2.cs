/*
 * Switches the crew between left and right poses when the wind crosses 100 degrees from the
 * parent's right axis. After a first two-second wait, it checks on every frame.
 */
using UnityEngine;


public class SailorBehaviourV2 : MonoBehaviour {
	
	private bool m_bLeftSide = true;
	private float m_fWindCheck;
	
	// Use this for initialization
	void Start () {
		animation.Play("Left");
	}
	
	// Update is called once per frame
	void Update () {
		
		float fWindToBoat = Vector3.Angle(Script_Flowing_Wind.m_v3WindDirIN, transform.parent.transform.right);
		bool bNew = fWindToBoat < 100f;
		
		m_fWindCheck += Time.deltaTime;
		if(m_fWindCheck > 2f) {
			if(bNew != m_bLeftSide) {
				if(bNew) {
					animation.Play("ToLeft");
					animation.PlayQueued("Left");
				} else {
					animation.Play("ToRight");
					animation.PlayQueued("Right");
				}
				m_bLeftSide = bNew;
			}
			m_fWindCheck = 2f;
		}
	}
}
