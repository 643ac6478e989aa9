/*
 * Animates a rain overlay by scrolling this object's texture and cycling child "Drop" objects that
 * fade, drift and shrink. Each drop respawns at random once its alpha reaches zero. The animation
 * and looping audio run only in MainGUI's racing stage while the rain camera is enabled; at any
 * other time the audio is stopped.
 */
using UnityEngine;
using System.Collections.Generic;

public class RainEffect : MonoBehaviour {
	Camera m_RainCam;
	float m_fSpeed = 1.0f;
	Vector2 m_v2Offset = Vector2.zero;
	
	AudioSource m_asRain;
	
	List<Transform> m_lDrops = new List<Transform>();
	// Use this for initialization
	void Start () {
		// Scroll speed between 1 and 2 texture units per second, picked once per instance.
		m_fSpeed = 1.0f + Random.value;
		foreach(Transform child in this.transform)
		{
			if(child.name.StartsWith("Drop"))
			{
				child.renderer.material.SetFloat("_Alpha", 0.5f + Random.value*0.5f);
				// Spawn box in local space: x in [-3, 3], y fixed at 1, z in [-1, 1]. Update
				// respawns drops with the same ranges.
				child.localPosition = new Vector3(-3 + 6*Random.value, 1, -1 + 2*Random.value);
				// Drop width is between 0.0075 and 0.0125 on x and z, while y stays 1.
				float fScale = (0.75f + Random.value*0.5f) * 0.01f;
				child.localScale = new Vector3(fScale, 1, fScale);
				m_lDrops.Add(child);
			}
		}
		
		m_RainCam = GameObject.Find("Rain Camera").camera;
		if (transform.audio != null)
		{
			m_asRain = transform.audio;
		}

	}
	
	// Update is called once per frame
	void Update () {
		if((MainGUI.m_GUIStage == MainGUI.GUIStage.RacingStage) && m_RainCam.enabled)
		{
			// Repeat wraps each frame's step into [0, 1), but the offset itself keeps growing and
			// relies on texture wrapping to repeat visually.
			m_v2Offset.y += Mathf.Repeat(m_fSpeed * Time.deltaTime, 1);
			m_v2Offset.x += Mathf.Repeat(m_fSpeed * 0.1f * Time.deltaTime, 1);
			renderer.material.SetTextureOffset("_MainTex", m_v2Offset);
			
			foreach(Transform drop in m_lDrops)
			{
				
				float fAlpha = drop.renderer.material.GetFloat("_Alpha");
				if(fAlpha > 0)
				{
					// The fade is a fixed 0.002 per frame, not per second, so a drop spawned at
					// alpha 1 lives 500 frames and one at 0.5 lives 250.
					drop.renderer.material.SetFloat("_Alpha", fAlpha - 0.002f);
					drop.localPosition += new Vector3(0.00005f, 0.0f, 0.0003f);
					drop.localScale = new Vector3(drop.localScale.x*0.999f, 1, drop.localScale.z);
				}
				else
				{
					drop.renderer.material.SetFloat("_Alpha", 0.5f + Random.value*0.5f);
					drop.localPosition = new Vector3(-3 + 6*Random.value, 1, -1 + 2*Random.value);
					float fScale = (0.75f + Random.value*0.5f) * 0.01f;
					drop.localScale = new Vector3(fScale, 1, fScale);
				}
			}
			
			if((m_asRain != null) && (!m_asRain.isPlaying))
			{
				m_asRain.Play();
			}			
		}
		else
		{
			if((m_asRain != null) && (m_asRain.isPlaying))
			{
				m_asRain.Stop();
			}
		}
	}
}
