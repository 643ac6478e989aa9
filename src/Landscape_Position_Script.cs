/*
 * Each frame, places the landscape at the metric offset of its map centre from a shared reference
 * coordinate and fades its CourseMap child in or out.
 */
using UnityEngine;

public class Landscape_Position_Script : MonoBehaviour {
  public static float m_fReferenceLatitude = 0;
  public static float m_fReferenceLongitude;
  public float m_fMapCenterLatitude;
  public float m_fMapCenterLongitude;

  public bool m_bShowCourseMap = false;    
  private float m_fMapAplha = 0;

  private Transform m_tCourseMap = null;

  //Use this for initialization
  void Start () {
    m_tCourseMap = transform.FindChild("CourseMap");        
  }
	
  //Update is called once per frame
  void Update () {
    float fX = 0, fY = 0;
    // The reference coordinate is static, so changing it moves every landscape using this script.
    GeodeticToKartesian(m_fReferenceLatitude, m_fReferenceLongitude, m_fMapCenterLatitude, m_fMapCenterLongitude, out fX, out fY);
    transform.position = new Vector3(fX, 0.5f, fY);
                
    if(m_tCourseMap != null) {
      // Alpha moves 0.05 per frame and stays within 0..1, so a full fade in or out takes 20
      // frames.
      if(m_bShowCourseMap) m_fMapAplha = Mathf.Clamp01( m_fMapAplha + 0.05f);
      else m_fMapAplha = Mathf.Clamp01( m_fMapAplha - 0.05f);

      m_tCourseMap.renderer.material.SetFloat("_Alpha", m_fMapAplha); //Mask texture alpha      
    }
  }
    
  //! @brief Conversion of longitude/latitude to x/y meters in a euklidian system
  private static void GeodeticToKartesian(float refLat, float refLon, float latitude, float longitude, out float x, out float z) {
    // Averages the two latitudes and multiplies by 0.01745 (about π/180) to give radians for
    // Mathf.Cos, so east-west distance shrinks with latitude. Example: refLat 0 and latitude 0.01
    // give z = 111.3 × (0 − 0.01) × 1000 = −1113. Points east or north of the reference get
    // negative x or z.
    float d = (refLat + latitude) / 2 * 0.01745f;
    x = 111.3f * Mathf.Cos(d) * (refLon - longitude);
    x = x * 1000;
    z = 111.3f * (refLat - latitude);       
    z = z * 1000;
  }
}
