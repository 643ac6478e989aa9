/*
 * Animates a translucent wave background and a version label on every GUI stage except racing.
 * Update advances the phase and samples one sine curve, OnPostRender draws it five times with GL,
 * and OnGUI draws the label on a scaled virtual screen.
 */
using UnityEngine;
using System;

public class GUIBackground : MonoBehaviour
{
	// Private members
	private Material m_MaterialGUI;
	private float m_fProgress = 0.0f;
	/// <summary>
	/// 41 samples at x = -4, -3.8, … 4.
	/// </summary>
	private float[] m_fWave = new float[41];

	// Public members
	public GUISkin m_Skin;

	// Start	
	void Start () 
	{
		m_MaterialGUI = Resources.Load("GUIMaterial") as Material;
		useGUILayout = false;
	}

	// Update
	void Update () 
	{		
		if (MainGUI.m_GUIStage != MainGUI.GUIStage.RacingStage)
		{
			m_fProgress += 0.005f;

			float fPos = -4.0f;
			for (int i = 0; i < 41; ++i)
			{
				m_fWave[i] = Mathf.Sin(fPos + m_fProgress);
				fPos += 0.2f;
			}
		}
		else
		{
			// Resetting makes the waves restart at the same phase once the racing stage ends.
			m_fProgress = 0.0f;
		}
	}

	void RenderWave(float offsetX, float offsetY, float scaleY)
	{
		GL.Begin (GL.TRIANGLE_STRIP);
		float fPos = -4.0f;
		for (int i = 0; i < 41; ++i)
		{
			float y = scaleY * m_fWave[i] + offsetY;

			GL.Vertex3 (fPos + offsetX, y, 0.0f);
			// Two vertices 0.02 apart per sample form a thin ribbon that follows the curve.
			GL.Vertex3 (fPos + offsetX, y + 0.02f, 0.0f);

			fPos += 0.2f;
		}
		GL.End ();
	}

	void OnPostRender ()
 	{
		if (MainGUI.m_GUIStage != MainGUI.GUIStage.RacingStage)
		{
			m_MaterialGUI.SetPass (0);

			GL.Color(new Color(1.0f, 1.0f, 1.0f, 0.05f));
			RenderWave(0, 0.5f, 0.2f);
			RenderWave(0.25f, 0.25f, 0.25f);
			RenderWave(0.5f, 0.0f, 0.3f);
			RenderWave(0.75f, -0.25f, 0.35f);
			RenderWave(1, -0.5f, 0.4f);

		}
	}

	void OnGUI() 
	{
		if (MainGUI.m_GUIStage != MainGUI.GUIStage.RacingStage)
		{
			// The virtual screen is 1600 wide and 1000 or 1200 high; either way the label sits 40
			// units above the bottom.
			GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1600.0f, Screen.height / (MainGUI.m_bUse16_10 ? 1000.0f : 1200.0f), 1));
			GUI.Label(new Rect(1365, (MainGUI.m_bUse16_10 ? 960 : 1160), 200, 40), "Version 1.28.2", m_Skin.label);
		}
	}
}
