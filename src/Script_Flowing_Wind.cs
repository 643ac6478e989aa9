/*
 * Keeps the Kompass object turned to the race wind direction and animates the Arrow_Wind children
 * as a looping stream of fading arrows around the camera target. Start collects the arrows and
 * staggers their phases. Update turns the compass first, then moves, fades, turns and scales each
 * arrow. Until the main camera, WindPlane and Kompass are all found, Update only searches for them
 * and moves no arrows.
 */
using UnityEngine;
using System.Collections.Generic;

public class Script_Flowing_Wind : MonoBehaviour {
  private Material m_Material;
  private Camera m_Camera;
  private GameObject m_goWindPlane;
  private GameObject m_goKompass;
  //! @brief Vector containing the arrows with wind direction
  private List<Transform> m_lArrows = new List<Transform>();
  /// <summary>
  /// One phase per arrow, from 0 up to the arrow count minus one; it drives both the fade and the
  /// moment the arrow respawns.
  /// </summary>
  private List<float> m_lArrow_Move = new List<float>();

  public static float m_fWindDirIN = 90;
  public static Vector3 m_v3WindDirIN = new Vector3(0, 0, 0);

  //Use this for initialization
  void Start () {
    GameObject goWindPlane = GameObject.Find("WindPlane");
    if (goWindPlane != null) m_Material = goWindPlane.renderer.material;

    // Get the arrows from Children
    foreach (Transform Child in transform) {
      if (Child.name == "Arrow_Wind") {
        m_lArrows.Add(Child);
        // Each arrow starts with its index as phase, so four arrows start at 0, 1, 2 and 3 and
        // respawn at different times.
        m_lArrow_Move.Add(m_lArrows.Count - 1);
      }
    }		
  }
	
  //Update is called once per frame
  void Update () {
    // Negative wind directions are clamped to 0.
    m_fWindDirIN = Mathf.Max(0, RaceData.m_fWindDir );

    if(m_goKompass != null) {        
      Vector3 eulerAngles = m_goKompass.transform.localEulerAngles;
      eulerAngles.y = m_fWindDirIN;   
      m_goKompass.transform.localEulerAngles = eulerAngles;
                
      // Taken after the turn, so it is the compass's forward vector for the current wind
      // direction.
      m_v3WindDirIN = m_goKompass.transform.forward;
    }
		
    if (m_Camera != null && m_goKompass != null && m_goWindPlane != null && CameraControl.m_goTarget != null)
    {
      float fCam2PlayerDistance = Vector3.Distance(CameraControl.m_goTarget.transform.position, m_Camera.transform.position);
      Vector3 v3Pos = CameraControl.m_goTarget.transform.position + new Vector3(0, 0.1f, 0);
			
      for(int i = 0; i < m_lArrows.Count; i++) {		
        m_lArrows[i].renderer.enabled = Timeline.m_bShowWind;

        if(m_lArrows[i].renderer.enabled) {
          // Moves the arrow 0.1 units backward along its own forward axis each frame.
          m_lArrows[i].position = m_lArrows[i].position - 0.1f * m_lArrows[i].forward;
          m_lArrow_Move[i] += 0.01f;
          // Phase grows 0.01 per frame, so with four arrows it passes 3 after 300 frames; the
          // arrow then jumps to a random spot up to 0.25 × camera distance from the target on x
          // and z, and its phase restarts at 0.
          if(m_lArrow_Move[i] > m_lArrows.Count - 1) {                                        
            m_lArrows[i].position = v3Pos + fCam2PlayerDistance * 0.1f * new Vector3(Random.value * 5 - 2.5f, 0, Random.value * 5 - 2.5f); 
            m_lArrow_Move[i] = 0;
          }
					
          // Alpha rises with phase up to 1, stays at 1, and falls to 0 over the last unit. With
          // four arrows, phase 0.5 gives 0.5, phase 1.5 gives 1, and phase 2.5 gives 3 − 2.5 =
          // 0.5.
          float fAlpha = m_lArrow_Move[i] > (m_lArrows.Count - 2) ? (m_lArrows.Count - 1) - m_lArrow_Move[i] : Mathf.Min(1, m_lArrow_Move[i]);
          m_lArrows[i].renderer.material.SetFloat("_Alpha", fAlpha);
					
          Vector3 vEuler = m_lArrows[i].localEulerAngles;
          vEuler.y = m_fWindDirIN;
          m_lArrows[i].localEulerAngles = vEuler;

          // Camera distance, clamped to 0.1..2000, sets the size, so arrows grow as the camera
          // moves away; at distance 800 the scale is (1, 1, 8).
          float fSize = Mathf.Max(0.1f, Mathf.Min(2000, Mathf.Abs(fCam2PlayerDistance)));
          m_lArrows[i].localScale = new Vector3(fSize * 0.00125f, 1, fSize * 0.01f);
        }
      }			
    }
    else {
      if(m_Camera == null) {
        foreach (Camera Cam in Camera.allCameras) {
          // If several cameras are named Main Camera, the last one listed wins.
          if(Cam.name.CompareTo("Main Camera") == 0) m_Camera = Cam;
        }
      }
      if (m_goWindPlane == null) m_goWindPlane = GameObject.Find("WindPlane");
      if(m_goKompass == null) m_goKompass = GameObject.Find("Kompass");
    }
  }
}
