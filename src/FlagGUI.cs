/*
 * Shows the race flag held in RaceData.m_eCurrentFlag as a fading GUI image. Start finds a flag
 * plane and the camera that renders it into a texture. When the global flag changes, Update copies
 * it, sounds the horn, loads the matching texture onto the plane and picks an x position; every
 * frame it also steps the fade alpha. RenderFlag must run inside a GUI pass and draws the camera's
 * target texture with that alpha.
 */
using System;
using UnityEngine;

public class FlagGUI : MonoBehaviour
{
	// Private members
	private RaceData.RaceFlag m_eCurrentFlag;
	/// <summary>
	/// Fade level from 0 to 1, stepped once per frame rather than per second.
	/// </summary>
	private float m_fAlpha = 0.0f;
	private GameObject m_goFlag;
	private Camera m_CamFlag;
	/// <summary>
	/// Left edge of the drawn flag in GUI units; IZ, NoA and NoH use 1420 instead of 1300.
	/// </summary>
	private int m_X = 1300;

	// Start	
	void Start () 
	{
		m_goFlag = GameObject.Find("Texturing/TexRaceFlag/Flag/Plane001");
		m_CamFlag = GameObject.Find("Texturing/TexRaceFlag").camera;
	}

	// Update
	void Update () 
	{		
		// Fade out when no flag is raised, fade in otherwise
		if (m_eCurrentFlag == default(RaceData.RaceFlag))
		{
			// Fading out takes 10 frames from full opacity; fading in takes 40 frames at 0.025 per
			// step.
			m_fAlpha = Mathf.Max(0, m_fAlpha - 0.1f);
		}
		else
		{
			m_fAlpha = Mathf.Min(1, m_fAlpha + 0.025f);
		}
		// The flag camera renders only while some of the flag is visible.
		m_CamFlag.enabled = (m_fAlpha > 0.0f);

		if (m_eCurrentFlag != RaceData.m_eCurrentFlag)
		{
			m_eCurrentFlag = RaceData.m_eCurrentFlag;

			string sTexture = "Flags/";
			switch (m_eCurrentFlag)
			{
				case RaceData.RaceFlag.AP:
					HornSignals.SoundHorn(true, 2); sTexture += "R_AP"; m_X = 1300; break;
				case RaceData.RaceFlag.APoP1:
					HornSignals.SoundHorn(true, 2); sTexture += "R_APoP1"; m_X = 1300; break;
				case RaceData.RaceFlag.APoP2:
					HornSignals.SoundHorn(true, 2); sTexture += "R_APoP2"; m_X = 1300; break;
				case RaceData.RaceFlag.APoP3:
					HornSignals.SoundHorn(true, 2); sTexture += "R_APoP3"; m_X = 1300; break;
				case RaceData.RaceFlag.APoA:
					HornSignals.SoundHorn(true, 2); sTexture += "R_APoA"; m_X = 1300; break;
				case RaceData.RaceFlag.APoH:
					HornSignals.SoundHorn(true, 2); sTexture += "R_APoH"; m_X = 1300; break;
				case RaceData.RaceFlag.P:
					HornSignals.SoundHorn(true, 1); sTexture += "R_P"; m_X = 1300; break;
				case RaceData.RaceFlag.I:
					HornSignals.SoundHorn(true, 1); sTexture += "R_I"; m_X = 1300; break;
				case RaceData.RaceFlag.Z:
					HornSignals.SoundHorn(true, 1); sTexture += "R_Z"; m_X = 1300; break;
				case RaceData.RaceFlag.IZ:
					HornSignals.SoundHorn(true, 1); sTexture += "R_IZ"; m_X = 1300+120; break;
				case RaceData.RaceFlag.Black:
					HornSignals.SoundHorn(true, 1); sTexture += "R_Black"; m_X = 1300; break;
				case RaceData.RaceFlag.X:
					HornSignals.SoundHorn(true, 1); sTexture += "R_X"; m_X = 1300; break;
				case RaceData.RaceFlag.FistSub:
					HornSignals.SoundHorn(true, 2); sTexture += "R_FirstSub"; 
					m_X = 1300; 
					break;
				case RaceData.RaceFlag.S:
					HornSignals.SoundHorn(true, 2); sTexture += "R_S"; m_X = 1300; break;
				case RaceData.RaceFlag.C:
					HornSignals.SoundHorn(true, 5); sTexture += "R_C"; m_X = 1300; break;
				case RaceData.RaceFlag.N:
					HornSignals.SoundHorn(true, 3); sTexture += "R_N"; m_X = 1300; break;
				case RaceData.RaceFlag.NoA:
					HornSignals.SoundHorn(true, 3); sTexture += "R_NoA"; m_X = 1300+120; break;
				case RaceData.RaceFlag.NoH:
					HornSignals.SoundHorn(true, 3); sTexture += "R_NoH"; m_X = 1300+120; break;		
				// A flag without a case here keeps the previous texture, so the old flag stays on
				// the plane while it fades out.
				default:
					sTexture = string.Empty;
					break;
			}
			if (sTexture.Length > 0)
			{
				m_goFlag.renderer.material.mainTexture = Resources.Load(sTexture) as Texture;
			}
		}
	}

	public void RenderFlag()
	{
		if (m_fAlpha > 0.0f)
		{
			// The GUI color is saved and restored so that only this texture is drawn with the fade
			// alpha.
			Color color = GUI.color;
			Color newColor = new Color(color.r, color.g, color.b, m_fAlpha);
			GUI.color = newColor;
			GUI.DrawTexture(new Rect(m_X,150,256,256), m_CamFlag.targetTexture, ScaleMode.ScaleToFit);
			GUI.color = color;
		}
	}
}
