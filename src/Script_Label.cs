/*
 * Turns a label to face the same way as the main camera and scales it with distance so its
 * on-screen size stays about the same; Enable hides or shows its child renderers.
 */
using UnityEngine;

public class Script_Label : MonoBehaviour {
  private Camera m_cMainCamera; 
  private bool m_bEnabled = true;

  // Use this for initialization
  void Start () {
        
  }

  //! @brief Makes label visible
  public bool Enable { 
    get { return m_bEnabled; }
    set { 
      // Child renderers are touched only when the state actually changes.
      if(m_bEnabled != value) {
        foreach (Transform Child in transform) {
          if(Child.renderer != null) Child.renderer.enabled = value;	
        }
        m_bEnabled = value;    
      }        
    }
  }
	
  // Update is called once per frame
  void Update () {
    if (m_cMainCamera != null) {					
      transform.forward = -m_cMainCamera.transform.forward;

      // At 10 units from the camera the label gets x and y scale 0.5 × 10 = 5, while z stays 1.
      float fScale = 0.5f * Vector3.Distance(transform.position, m_cMainCamera.transform.position);
      transform.localScale = new Vector3(fScale,fScale,1);
    }
    else {
      foreach (Camera Cam in Camera.allCameras) {
        if(Cam.name.CompareTo("Main Camera") == 0) m_cMainCamera = Cam;
      }
    }
  }
}
