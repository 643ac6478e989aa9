/*
 * Samples the boat's XZ position into a trail list every 0.2 seconds divided by
 * Timeline.m_iPlaybackSpeed, and Render draws the trail as a GL triangle strip that widens and
 * fades with age. Update only appends samples or clears the list. Render ages every sample and
 * removes at most the oldest one per call, so the trail's lifetime follows how often Render is
 * called.
 */
using UnityEngine;
using System.Collections.Generic;


public class BowWave : MonoBehaviour {
	
	/// <summary>
	/// One trail sample: XZ position and heading, remaining alpha, age used for widening
	/// (fAdvance), and the U texture coordinate along the strip.
	/// </summary>
	private class BowWaveGeom  {
		public Vector2 v2Position;
		public Vector2 v2Forward;
		public Vector2 v2Sideward;
		public float fAlpha;
		public float fAdvance;
		public float fTexCoord;
	}
	
	private Material m_MaterialBoatWave;
	private List<BowWaveGeom> m_lTrail = new List<BowWaveGeom>();
	private Camera m_MainCamera;
	private float m_fTrailUpdate = 2.0f;
	
	private float m_fWaveMix;
	
	void Start () {
		m_MaterialBoatWave = Resources.Load("BoatwaveMaterial") as Material;
		m_fWaveMix = Random.value * 3.14f;
	}
	
	void Update () {
		
		m_fTrailUpdate -= Time.deltaTime;
		if(m_fTrailUpdate <= 0f) {
			BowWaveGeom geom = new BowWaveGeom();
			geom.fTexCoord = 0f;
			Vector2 v2Forward = new Vector2(0f, 0f);
			if(m_lTrail.Count > 0) {
				Vector2 v2Pos = m_lTrail[m_lTrail.Count-1].v2Position;
				v2Forward.x = v2Pos.x - transform.position.x;
				v2Forward.y = v2Pos.y - transform.position.z;
				float fTex = m_lTrail[m_lTrail.Count-1].fTexCoord;
				if(fTex > 1f) {
					fTex -= 1f;
				}
				// U grows by 0.1 per world unit travelled, and the previous value is wrapped once
				// above 1. Example: a previous U of 1.0 plus a 3-unit step gives 1.3, and the next
				// sample then starts from 0.3.
				geom.fTexCoord = fTex + v2Forward.magnitude * 0.1f;
			} else {
				v2Forward = new Vector2(0.1f, 0.1f);
				geom.fTexCoord = Random.value;
			}
			// A step of 5 or more units since the last sample clears the whole trail instead of
			// adding a long stretched segment.
			if(v2Forward.magnitude < 5f) {
				geom.v2Forward = new Vector2(-transform.forward.x * v2Forward.magnitude, -transform.forward.z * v2Forward.magnitude);
				geom.v2Sideward = new Vector2(-geom.v2Forward.normalized.y, geom.v2Forward.normalized.x);
				geom.v2Position = new Vector2(transform.position.x, transform.position.z);
				geom.fAlpha = Mathf.Min(1f, v2Forward.magnitude * 0.2f / Time.deltaTime);
				geom.fAdvance = 0f;
			
				m_lTrail.Add(geom);
			} else {
				m_lTrail.Clear();
			}
			
			m_fTrailUpdate = 0.2f / Timeline.m_iPlaybackSpeed;
		}
	}
	
	public void Render() {
		GL.PushMatrix();
        m_MaterialBoatWave.SetPass(0);
		m_fWaveMix += 0.01f;
		m_MaterialBoatWave.SetFloat("_WaveMix", m_fWaveMix);
		if(m_lTrail.Count > 0) {
			GL.Begin(GL.TRIANGLE_STRIP);
			for(int a = 0; a < m_lTrail.Count; a++) {
				BowWaveGeom geom = m_lTrail[a];
				float fAlpha = Vector2.Distance(geom.v2Position, m_lTrail[0].v2Position) * 0.5f;
				GL.Color(new Color(1f, 1f, 1f, Mathf.Min(fAlpha, geom.fAlpha)));
				float fPosMod = 3f * Mathf.Pow(geom.fAdvance, 0.5f);
				Vector3 v3Vert = new Vector3(geom.v2Position.x - fPosMod * geom.v2Sideward.x, 0.02f, geom.v2Position.y - fPosMod * geom.v2Sideward.y);
				Vector3 v3Vert1 = new Vector3(geom.v2Position.x + fPosMod * geom.v2Sideward.x, 0.02f, geom.v2Position.y + fPosMod * geom.v2Sideward.y);
				
				GL.TexCoord2(geom.fTexCoord, 0f);
				GL.Vertex(v3Vert);
				GL.TexCoord2(geom.fTexCoord, 1f);
				GL.Vertex(v3Vert1);
				// When U passes 1, the strip is restarted with the same two vertices at U minus 1,
				// so the texture repeats instead of running back across the wrap.
				if(geom.fTexCoord > 1f) {
					GL.End(); GL.Begin(GL.TRIANGLE_STRIP);
					GL.TexCoord2(geom.fTexCoord - 1f, 0f);
					GL.Vertex(v3Vert);
					GL.TexCoord2(geom.fTexCoord - 1f, 1f);
					GL.Vertex(v3Vert1);
				}
				
				
				
				
				geom.fAlpha -= Time.deltaTime * (0.1f * Timeline.m_iPlaybackSpeed);
				geom.fAdvance += Time.deltaTime * (0.2f * Timeline.m_iPlaybackSpeed);
				
				
			}
			if(m_lTrail[0].fAlpha <= 0f) {
				m_lTrail.RemoveAt(0);
			}
			GL.End();
			
			
		}
        GL.PopMatrix();
	}
}
