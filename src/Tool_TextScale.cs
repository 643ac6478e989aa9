/*
 * Shrinks a TextMesh along x each frame so its rendered width stays at or below MaxWidth, while y
 * and z keep the scale it had at Start.
 */
using System;
using UnityEngine;

/**
 * Scale the text to fit within the box ratio defined by the Console Box
 */
public class Tool_TextScale : MonoBehaviour {
    
    Vector3 m_v3OrigScale;
    /// <summary>
    /// Compared with renderer.bounds, which is in world units.
    /// </summary>
    public float MaxWidth = 0.4f;    

    // Use this for initialization
    void Start () {

        //Get the ConsoleBox local scale factor
        m_v3OrigScale = transform.localScale;                
    }
    
    // Update is called once per frame
    void Update () {

        // Without a TextMesh the object's scale is left untouched.
        TextMesh textMesh = GetComponent("TextMesh") as TextMesh;
        
        // Are we dealing with text
        if (textMesh != null) {

            //Restore scaling            
            transform.localScale = m_v3OrigScale;            
            
            //Calculate actual text width and scale accordingly
            Bounds bounds = renderer.bounds;

            // The original scale is restored first, so the width is measured without last frame's
            // shrink; e.g. width 0.8 with MaxWidth 0.4 gives an x scale of 0.5 × the original.
            if(bounds.size.x >= (MaxWidth)) {
                float fScale = (MaxWidth) / bounds.size.x;
                transform.localScale = new Vector3(fScale * m_v3OrigScale.x, m_v3OrigScale.y, m_v3OrigScale.z);
            }
        }        
    }
}
