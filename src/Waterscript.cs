/*
 * Once at Start, sets the water tile materials, the skybox camera's skybox, the sun and the fog
 * colour from the static weather name, then waits in Update for the water reflection camera to
 * appear so it can give it a render texture. Every Tile child gets the water material for the
 * weather, and the skybox, sun and fog are set again for each tile with the same values. A weather
 * name other than Clear, Cloudy or Overcasted changes nothing.
 */
using UnityEngine;

public class Waterscript : MonoBehaviour
{
    public Material water;
    /// <summary>
    /// Read only in Start, so it must be set before this component starts; later changes have no
    /// effect here.
    /// </summary>
    public static string m_sWeather = "Cloudy";
    private bool m_bSetRenderTexture = true;

    void Start()
    {
        //Find skybox camera
        GameObject goSkybox = GameObject.Find("Skybox Camera");
        Camera camSkybox = goSkybox != null ? goSkybox.camera : null;

        Transform tTiles = transform.Find("Water_Object");        
        foreach (Transform tChild in tTiles)
        {
            // Only children named exactly Tile are changed.
            if(tChild.name.CompareTo("Tile") == 0) {
                if (m_sWeather.CompareTo("Clear") == 0) {
                  tChild.renderer.material = Resources.Load("Weather/Water/Water4_Sunny") as Material;
                  
                  // The skybox is changed only when a Skybox Camera object exists.
                  if(camSkybox != null) {
                      camSkybox.GetComponent<Skybox>().material = Resources.Load("Weather/Skybox/ClearSkybox") as Material;
                  }
                  
                  GameObject.Find("Sun").light.enabled = true;
                  RenderSettings.fogColor = new Color(0.78f, 0.811f, 0.823f);         
                }

                if (m_sWeather.CompareTo("Cloudy") == 0) {
                  tChild.renderer.material = Resources.Load("Weather/Water/Water4_Clouds") as Material;
                  
                  if(camSkybox != null) {
                      camSkybox.GetComponent<Skybox>().material = Resources.Load("Weather/Skybox/SunnySkybox") as Material;
                  }
                  
                  GameObject.Find("Sun").light.enabled = true;
                  RenderSettings.fogColor = new Color(0.953f, 0.921f, 0.859f);                 
                }
              
                if (m_sWeather.CompareTo("Overcasted") == 0) { 
                  tChild.renderer.material = Resources.Load("Weather/Water/Water4_Overcasted") as Material;
                  
                  if(camSkybox != null) {
                      camSkybox.GetComponent<Skybox>().material = Resources.Load("Weather/Skybox/OvercastSkybox") as Material;
                  }

                  GameObject.Find("Sun").light.enabled = false;
                  RenderSettings.fogColor = new Color(0.235f, 0.27f, 0.309f);         
                } 
            }
        }
    }

    void Update()
    {
        //Because the render texture is created at start the render texture attachment will be postponed
        if(m_bSetRenderTexture) {
            // Looked up by name every frame until found; clearing the flag then stops the search.
            GameObject goWaterReflection = GameObject.Find("Water_ObjectReflectionMain Camera");
            if(goWaterReflection != null) {
              goWaterReflection.camera.targetTexture = Resources.Load("Weather/Water/WaterReflection") as RenderTexture;
              m_bSetRenderTexture = false;
            }          
        }
    }
}
