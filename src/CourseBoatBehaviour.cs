/*
 * Rocks the parent boat in pitch: m_fWaveRot ping-pongs between about -1 and 1 in steps of 0.02
 * per frame, and the x euler angle is m_fMaxTrim times its sine.
 */
using UnityEngine;


public class CourseBoatBehaviour : MonoBehaviour {
	
	private float m_fWaveRot;
	private float m_fMod;
	
	public float m_fMaxBalance;
	public float m_fMaxTrim;
	
	// Use this for initialization
	void Start () {
		m_fWaveRot = 0f;
		m_fMod = 0.02f;
	}
	
	// Update is called once per frame
	void Update () {
		if(m_fWaveRot > 1) {
			m_fMod = -0.02f;
		}
		if(m_fWaveRot < -1) {
			m_fMod = 0.02f;
		}
		m_fWaveRot += m_fMod;
		Vector3 v3Euler = transform.parent.transform.localEulerAngles;
		v3Euler.x = m_fMaxTrim * Mathf.Sin(m_fWaveRot);
		transform.parent.transform.localEulerAngles = v3Euler;
		
	}
}
