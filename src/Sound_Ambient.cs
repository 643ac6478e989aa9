/*
 * Plays looping wave and wind sounds and random seagull calls while the GUI is in its racing
 * stage, and stops them in any other stage. Wind gets louder and waves quieter as the camera zooms
 * out. The static Click plays a click sound without an instance.
 */
using UnityEngine;

public class Sound_Ambient : MonoBehaviour
{
    private AudioSource m_audSeaGull;
    private AudioSource m_audWaves;
    private AudioSource m_audWind;
    /// <summary>
    /// Static so Click can reach it; it holds a source only after Start has run on an instance.
    /// </summary>
    private static AudioSource m_audClick;

    //Sound of Seagull randomly
    private float m_fSeaGullSound = 10;

    // Use this for initialization
    void Start()
    {
        m_audSeaGull = transform.FindChild("SeaGull").audio;
        m_audWaves = transform.FindChild("Waves").audio;
        m_audWind = transform.FindChild("WindSound").audio;
        m_audClick = transform.FindChild("Click").audio;
    }

    //! @brief Clicksound
    public static void Click() {
        m_audClick.Play();
    }
                        	
    // Update is called once per frame
    void Update()
    {
        if(MainGUI.m_GUIStage == MainGUI.GUIStage.RacingStage) {
            if(!m_audWaves.isPlaying) m_audWaves.Play();        
            if(!m_audWind.isPlaying) m_audWind.Play();
            
            // Zoom 1 gives wind 0.5 and waves 0; zoom 0 gives wind 0 and waves 1; zoom 2 or more
            // gives wind 1.
            m_audWind.volume = Mathf.Min(1, 0.5f * CameraControl.m_fCameraZoomExt);            
            m_audWaves.volume = Mathf.Max(0, 1 - CameraControl.m_fCameraZoomExt);
                        
            //Sound of Seagull randomly
            m_fSeaGullSound -= Time.deltaTime;
            if(m_fSeaGullSound < 0) {
                m_audSeaGull.Play();
                m_audSeaGull.volume = 0.5f * Random.value;
                // The next call comes 5 to 65 seconds later, at a random volume of up to 0.5.
                m_fSeaGullSound = 5 + 60 * Random.value;                    
            }
        }
        else {
            if(m_audWaves.isPlaying) m_audWaves.Stop ();        
            if(m_audWind.isPlaying) m_audWind.Stop ();
            if(m_audSeaGull.isPlaying) m_audSeaGull.Stop ();
        }
    }
}
