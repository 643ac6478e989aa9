/*
 * Animates a water material during the racing stage: the wave mix swings between about 0.3 and
 * 0.7, both textures scroll, and the water is turned to the wind direction.
 */
using UnityEngine;

public class WaterscriptSimple : MonoBehaviour
{
    public Material water;
    private Material m_Watermat;
    private bool m_bSetRenderTexture = true;
    private float m_fOverlay = 0.40f;
    private float m_fOverlayDir = -0.005f;
    private Vector2 m_v2OffsetMain = new Vector2(0, 0);
    private Vector2 m_v2OffsetOverlay = new Vector2(0, 0);

    void Start()
    {  
        m_Watermat = renderer.material;                       
    }

    void Update()
    {
        if(MainGUI.m_GUIStage == MainGUI.GUIStage.RacingStage) {

            //Set wave mix
            if(m_fOverlay < 0.3f) m_fOverlayDir = 0.005f;
            // Mix rises 0.005 per frame and falls 0.01 per frame, so a climb from 0.3 to 0.7 takes
            // about 80 frames and the fall about 40.
            if(m_fOverlay > 0.7f) m_fOverlayDir = -0.01f;
            m_fOverlay += m_fOverlayDir;
            m_Watermat.SetFloat("_WaveMix", m_fOverlay); 
       
            //Scroll water
            m_v2OffsetMain.y += 0.0001f;
            // Offsets wrap to 0 once past 1; the main texture loops about every 10,000 frames and
            // the overlay about every 6,667.
            if(m_v2OffsetMain.y > 1) m_v2OffsetMain.y = 0;

            m_v2OffsetOverlay.y += 0.00015f;
            if(m_v2OffsetOverlay.y > 1) m_v2OffsetOverlay.y = 0;
            
            m_Watermat.SetTextureOffset("_MainTex", m_v2OffsetMain);
            m_Watermat.SetTextureOffset("_OverlayTex", m_v2OffsetOverlay);

            // Turns the water to RaceData.m_fWindDir around y, the same value the wind arrows use.
            transform.localEulerAngles = new Vector3(0, RaceData.m_fWindDir, 0);
        }
    }
}
