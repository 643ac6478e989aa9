/*
 * After this camera renders, draws race overlays through the RaceData on the Data object:
 * selection, trails and comparison every time, and paths, course and leader line only while their
 * Timeline flags are set.
 */
using UnityEngine;

public class WaterCamera : MonoBehaviour {

  private RaceData m_RaceData;

  // Use this for initialization
  void Start () {
    m_RaceData = GameObject.Find("Data").GetComponent<RaceData>();
  }
    
  void OnPostRender() {  
    m_RaceData.RenderSelection();
                
    m_RaceData.RenderTrails();

    if(Timeline.m_bShowTrails) {
      m_RaceData.RenderPaths(30);
    }
    if(Timeline.m_bShowCourse) {
      m_RaceData.RenderCourse(-1, true, true);
    }
    if(Timeline.m_bShowLead) {
      m_RaceData.RenderLeaderline();
    }
    
    m_RaceData.RenderCompare();    
  }
}
