/*
 * Applies the global weather to the scene when it changes: skybox material, fog colour, the
 * water's _Ambience colour, the Sun light (on only for Clear and Cloudy) and the Rain Camera (on
 * only for Rain and Thunderstorm). FixedUpdate compares its stored weather with
 * GlobalData.m_eCurrentWeather and does all the work only on a difference, so each weather is
 * applied once.
 */
using UnityEngine;

public class SkyboxUtil : MonoBehaviour {

    /// <summary>
    /// Starting from Undefined makes the first FixedUpdate apply the current weather even if it
    /// never changes afterwards.
    /// </summary>
    private WeatherType m_eCurWeather = WeatherType.Undefined;
	
    // Update is called once per frame
    void Update ()
    {
    }

    void FixedUpdate() {
        if(m_eCurWeather != GlobalData.m_eCurrentWeather) {

            // Stored before applying, so the next FixedUpdate sees no difference and does nothing.
            m_eCurWeather = GlobalData.m_eCurrentWeather;

            // A weather value with no case here leaves the skybox material as it was; Overcasted
            // and Rain share one skybox.
            switch (m_eCurWeather) {
                case WeatherType.Clear: 
                    // GetComponent looks for the Skybox on this same object, so the script has to
                    // sit beside that component.
                    GetComponent<Skybox>().material = Resources.Load("Weather/Skybox/ClearSkybox") as Material; 
                    break;
                case WeatherType.Cloudy: 
                    // Cloudy loads the asset named SunnySkybox, the same pairing Waterscript uses
                    // for Cloudy.
                    GetComponent<Skybox>().material = Resources.Load("Weather/Skybox/SunnySkybox") as Material;     
                    break;            
                case WeatherType.Overcasted: 
				        GetComponent<Skybox>().material = Resources.Load("Weather/Skybox/OvercastSkybox") as Material;     
                    break;                       
                case WeatherType.Rain: 
                    GetComponent<Skybox>().material = Resources.Load("Weather/Skybox/OvercastSkybox") as Material;     
                    break;                                                
                case WeatherType.Thunderstorm:         
                    GetComponent<Skybox>().material = Resources.Load("Weather/Skybox/StormSkybox") as Material;         
                    break;            
            }

            //Sun
            GameObject.Find("Sun").light.enabled = (m_eCurWeather == WeatherType.Clear || m_eCurWeather == WeatherType.Cloudy);

            //Fog color
            switch (m_eCurWeather) {
                // The fog colours for Clear, Cloudy and Overcasted match those Waterscript sets;
                // Rain and Thunderstorm reuse the Overcasted colour.
                case WeatherType.Clear: 
                    RenderSettings.fogColor = new Color(0.78f, 0.811f, 0.823f);                             
                    break;
                case WeatherType.Cloudy: 
                    RenderSettings.fogColor = new Color(0.953f, 0.921f, 0.859f);                 
                    break;            
                case WeatherType.Overcasted: 
                    RenderSettings.fogColor = new Color(0.235f, 0.27f, 0.309f);         
                    break;                       
                case WeatherType.Rain: 
                    RenderSettings.fogColor = new Color(0.235f, 0.27f, 0.309f);         
                    break;                                                
                case WeatherType.Thunderstorm:         
                    RenderSettings.fogColor = new Color(0.235f, 0.27f, 0.309f);         
                    break;            
            }

            //Change mix effect on water
            switch (m_eCurWeather) {
                case WeatherType.Clear: 
                    // The _Ambience colour steps from 1 for Cloudy through 0.9 for Overcasted and
                    // Rain down to 0.59 for Thunderstorm.
                    GameObject.Find("Water").renderer.material.SetColor("_Ambience", new Color(0.8f,0.92f,1)); 
                    break;
                case WeatherType.Cloudy: 
                    GameObject.Find("Water").renderer.material.SetColor("_Ambience", new Color(1,1,1)); 
                    break;            
                case WeatherType.Overcasted: 
                    GameObject.Find("Water").renderer.material.SetColor("_Ambience", new Color(0.9f,0.9f,0.9f)); 
                    break;                       
                case WeatherType.Rain: 
                    GameObject.Find("Water").renderer.material.SetColor("_Ambience", new Color(0.9f,0.9f,0.9f)); 
                    break;                                                
                case WeatherType.Thunderstorm:         
                    GameObject.Find("Water").renderer.material.SetColor("_Ambience", new Color(0.59f,0.59f,0.59f)); 
                    break;            
            }

            //Rain camera
            GameObject.Find("Rain Camera").camera.enabled = ((m_eCurWeather == WeatherType.Rain) || (m_eCurWeather == WeatherType.Thunderstorm));
        }
    }
}
